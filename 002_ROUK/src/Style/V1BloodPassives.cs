namespace ROUK.Style {
    using RoR2;
    using RoR2.Skills;
    using UnityEngine;
    using UnityEngine.Networking;
    using ROUK.Movement;

    //   V1. The blood passives. Only one equips at a time, on V1's passive
    // slot: Blood Damage, Blood Healing, Blood Money and Blood Omen are four
    // different SkillDefs in that slot, and whichever is on it is the one in
    // effect. The character select screen swaps it.
    //
    // Blood Money pays more, and Blood Omen raises proc chances and luck.
    internal static class V1BloodPassives {
        /// <summary>
        /// This must match the skillName of V1's passive GenericSkill. Otherwise FindSkill finds
        /// nothing and every body reads as Blood Damage.
        /// </summary>
        public const string SlotName = "V1Passive";

        // the four passives; whichever is on the slot is the one in effect
        public static SkillDef bloodDamage;
        public static SkillDef bloodHealing;
        public static SkillDef bloodMoney;
        public static SkillDef bloodOmen;

        //   Blood Money's extra money at a full rank, as a share of the amount.
        public const float MaxMoneyBonus = 0.5f;
        //   Blood Omen at a full rank adds one luck to whatever V1 already has.
        public const float TopRankLuck = 1f;

        internal static System.Action<string> debugGain;
        internal static System.Action<string, float, float> debugProc;

        // whichever passive is on the slot, defaulting to Blood Damage
        private static SkillDef Chosen(GameObject body) {
            SkillLocator locator = body ? body.GetComponent<SkillLocator>() : null;
            GenericSkill slot = locator ? locator.FindSkill(SlotName) : null;
            // A null body, a body without the slot, or an empty slot all count as Blood Damage.
            return slot && slot.skillDef ? slot.skillDef : bloodDamage;
        }

        public static bool HasBloodDamage(GameObject body) => Chosen(body) == bloodDamage;
        /// <summary>
        /// The null check keeps an unset def from matching: if Chosen also returned null, null ==
        /// null would be true.
        /// </summary>
        public static bool HasBloodHealing(GameObject body) => bloodHealing && Chosen(body) == bloodHealing;
        public static bool HasBloodMoney(GameObject body) => bloodMoney && Chosen(body) == bloodMoney;
        public static bool HasBloodOmen(GameObject body) => bloodOmen && Chosen(body) == bloodOmen;

        private static float Fraction(GameObject body) {
            V1StyleStats stats = body ? body.GetComponent<V1StyleStats>() : null;
            // With no style stats the fraction is 0, so the passives act as at the lowest rank.
            return stats ? stats.Fraction : 0f;
        }

        // V1 takes its winnings in ranks: each finished rank claims a share
        // bigger than the last one did.
        public static float MoneyMultiplier(GameObject body) {
            // With MaxMoneyBonus 0.5 and a step share of 1, the multiplier is 1.5, so 40 money
            // becomes 60.
            return 1f + (MaxMoneyBonus * V1StyleStats.StepShare(Fraction(body)));
        }
        // below a full rank Blood Omen raises the proc chance; at a full rank it
        // turns into luck instead
        public static float ProcMultiplier(GameObject body) {
            float fraction = Fraction(body);
            // At fraction 0.5 a proc coefficient of 1 becomes 1.5. At 1 or more it drops back to
            // 1, and RecalculateStats adds luck instead.
            return fraction < 1f ? 1f + fraction : 1f;
        }

        //   How much a hit is worth to Blood Omen. Chained procs and DoT ticks
        // stay at their usual chance, so the extra only ever acts on V1's own
        // blows.
        private static float OmenFor(DamageInfo info) {
            if (info == null || !info.attacker) {
                return 1f;
            }
            if (info.procCoefficient <= 0f || info.dotIndex != DotController.DotIndex.None) {
                return 1f;
            }
            // A non-zero chain mask means the hit was itself caused by a proc.
            if (info.procChainMask.mask != 0u) {
                return 1f;
            }
            // The attacker must also carry V1Motor, so Blood Omen only scales V1 bodies.
            return !HasBloodOmen(info.attacker) ||
                   !info.attacker.GetComponent<V1Motor>()
                ? 1f
                : ProcMultiplier(info.attacker);
        }
        // Returns the coefficient to put back with Restore, or -1 when nothing
        // was changed.
        private static float Scale(DamageInfo info, string where) {
            // Only the server scales. On clients the omen is 1 and the info is left as it is.
            float omen = NetworkServer.active ? OmenFor(info) : 1f;
            // -1 can never be a real coefficient here, because OmenFor returns 1 for any
            // coefficient of 0 or below.
            if (omen <= 1f) {
                return -1f;
            }
            float before = info.procCoefficient;
            info.procCoefficient = before * omen;
            debugProc?.Invoke(where, before, info.procCoefficient);
            return before;
        }

        /// <summary>
        /// Putting the old value back keeps the boost from outliving the one call that needed it.
        /// </summary>
        private static void Restore(DamageInfo info, float before) {
            if (before >= 0f) {
                info.procCoefficient = before;
            }
        }

        public static void Init() {
            On.RoR2.CharacterMaster.GiveMoney_uint_bool += (orig, self, amount, bypass) => {
                // Zero amounts, clients and null masters pass through unchanged.
                if (NetworkServer.active && amount > 0u && self) {
                    CharacterBody body = self.GetBody();
                    if (body && HasBloodMoney(body.gameObject)) {
                        // Adding 0.5 before flooring rounds halves up: 25 × 1.5 = 37.5 pays 38.
                        uint boosted = (uint)Mathf.FloorToInt((amount * MoneyMultiplier(body.gameObject)) + 0.5f);
                        debugGain?.Invoke($"money {amount} -> {boosted}");
                        amount = boosted;
                    }
                }
                orig(self, amount, bypass);
            };

            // the owner's own luck is read when stats are recalculated, so Blood
            // Omen is added there rather than at every one of the game's checks
            On.RoR2.CharacterBody.RecalculateStats += (orig, self) => {
                orig(self);
                // The luck is added after orig, on top of whatever it worked out, and only for a
                // V1 body with a master and Blood Omen.
                if (!self || !self.master || !HasBloodOmen(self.gameObject) || !self.GetComponent<V1Motor>()) {
                    return;
                }
                // only a full rank adds the luck
                if (Fraction(self.gameObject) >= 1f) {
                    self.master.luck += TopRankLuck;
                }
            };

            // damage: the victim's TakeDamageProcess reads procCoefficient, so
            // the boost has to be in place before it runs
            On.RoR2.HealthComponent.TakeDamageProcess += (orig, self, info) => {
                // The finally puts the coefficient back even if orig throws, so a failed hit
                // cannot leave it boosted.
                float before = Scale(info, "damage");
                try {
                    orig(self, info);
                } finally {
                    Restore(info, before);
                }
            };
            On.RoR2.GlobalEventManager.OnHitEnemy += (orig, self, info, victim) => {
                float before = Scale(info, "on hit");
                try {
                    orig(self, info, victim);
                } finally {
                    Restore(info, before);
                }
            };
            On.RoR2.GlobalEventManager.OnHitAll += (orig, self, info, hit) => {
                float before = Scale(info, "on hit all");
                try {
                    orig(self, info, hit);
                } finally {
                    Restore(info, before);
                }
            };
        }
    }
}
