/*
 * Server-side source for the style system. Each damage report can yield a "hit taken" event for a
 * hurt V1 body, and a hit or kill event for a player-controlled V1 attacker, each sent as a
 * ClientStyleEvent. A TakeDamage hook scales outgoing damage by the attacker's V1StyleStats
 * multiplier before the original runs. The killed set keeps kill credit to one per victim and is
 * cleared at each stage start. Conducted lets other server code send conductor events through the
 * same message.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace ROUK.Style
{
    // Server side: turns damage reports involving V1 players into ClientStyleEvents for their clients
    internal static class V1StyleServer
    {
        /// <summary>
        /// Victims already credited with a kill. Entries for destroyed components stay until the
        /// pruning step below runs.
        /// </summary>
        private static readonly HashSet<HealthComponent> killed = new HashSet<HealthComponent>();

        /// <summary>
        /// When non-empty, every event's hitter takes this name instead of the one Hitter derives.
        /// </summary>
        public static string hitterOverride;

        public static void Init()
        {
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;

            // Style rank scales the damage its holder deals to others
            On.RoR2.HealthComponent.TakeDamage += (orig, self, info) =>
            {
                // Damage with no attacker, with no victim body, or dealt to oneself is left
                // unscaled. For example, at rank 7 the multiplier is 1.5, so 20 damage becomes 30
                // before the original TakeDamage runs.
                if (info != null && info.attacker && self && self.body && info.attacker != self.gameObject)
                {
                    V1StyleStats damager = info.attacker.GetComponent<V1StyleStats>();
                    if (damager)
                        info.damage *= damager.DamageMultiplier;
                }

                orig(self, info);
            };

            // Game reloaded for the next stage: drop the previous one's dying victims
            On.RoR2.Run.BeginStage += (orig, self) =>
            {
                killed.Clear();
                orig(self);
            };
        }

        private static void OnDamageDealt(DamageReport report)
        {
            if (!UnityEngine.Networking.NetworkServer.active || report == null)
                return;

            // A V1 player taking a real hit (at least 2% of max health, no DoT, not self-inflicted)
            CharacterBody victimBody = report.victimBody;
            // Kind 2 marks a hit taken, and the victim need not be player controlled. For example,
            // a body with 500 max health must lose at least 10 in a single non-DoT hit.
            if (victimBody
                && victimBody.GetComponent<Movement.V1Motor>()
                && victimBody.networkIdentity
                && report.damageInfo != null
                && report.damageInfo.dotIndex == DotController.DotIndex.None
                && report.damageDealt >= victimBody.maxHealth * 0.02f
                && report.attackerBody != victimBody)
                Send(victimBody, 2, "", false, 0, false);

            CharacterBody owner = report.attackerBody;
            // Everything below concerns the attacker, which must be a player-controlled V1 body
            // with a network identity to address.
            if (!owner || !owner.isPlayerControlled || !owner.GetComponent<Movement.V1Motor>() || !owner.networkIdentity)
                return;

            CharacterBody victim = victimBody;
            // Hits on oneself or on the attacker's own team give no style.
            if (!victim || victim == owner || report.victimTeamIndex == owner.teamComponent.teamIndex)
                return;

            // Only the first report of a victim's death counts; later ones for the same victim are dropped
            HealthComponent victimHealth = report.victim;
            bool killingBlow = victimHealth && !victimHealth.alive;
            if (killingBlow && !killed.Add(victimHealth))
                return;
            // Past 256 entries, only destroyed components are pruned, and live ones stay until the
            // next stage starts.
            if (killed.Count > 256)
                killed.RemoveWhere(h => !h);

            DamageInfo info = report.damageInfo;
            // CoinPunch is checked before CoinShot, so damage carrying both counts as a coin
            // punch.
            byte coin = info != null
                ? (R2API.DamageAPI.HasModdedDamageType(info, Common.ItemCompat.CoinPunch) ? ClientStyleEvent.CoinPunch
                    : R2API.DamageAPI.HasModdedDamageType(info, Common.ItemCompat.CoinShot) ? ClientStyleEvent.Ricoshot : ClientStyleEvent.NoCoin)
                : ClientStyleEvent.NoCoin;
            bool weak = info != null
                && (info.damageType.damageType & DamageType.WeakPointHit) != 0;

            // Kind 1 is a kill and kind 0 a plain hit, and either a champion or a boss victim sets
            // boss.
            Send(owner, killingBlow ? (byte)1 : (byte)0, Hitter(info, owner), victim.isChampion || victim.isBoss, coin, weak);
        }

        private static string Hitter(DamageInfo info, CharacterBody attacker)
        {
            if (!string.IsNullOrEmpty(hitterOverride))
                return hitterOverride;

            if (info == null)
                return "weapon";
            // Checks run from most to least specific: burn DoTs name "fire", other DoTs an empty
            // name, a missing inflictor or the attacker itself "weapon", then projectile
            // components, with "explosion" as the catch-all.
            if (info.dotIndex == DotController.DotIndex.Burn || info.dotIndex == DotController.DotIndex.StrongerBurn)
                return "fire";
            if (info.dotIndex != DotController.DotIndex.None)
                return "";

            GameObject inflictor = info.inflictor;
            if (!inflictor || inflictor == attacker.gameObject)
                return "weapon";

            if (inflictor.GetComponent<Projectiles.V1ChainsawState>())
                return "chainsawprojectile";

            Projectiles.V1Bullet v1b = inflictor.GetComponent<Projectiles.V1Bullet>();
            if (v1b)
            {
                RoR2.Projectile.ProjectileController ctrl = inflictor.GetComponent<RoR2.Projectile.ProjectileController>();
                // A V1Bullet from the chainsawFree prefab counts as a bounced chainsaw before the
                // sawblade/nail split applies.
                if (ctrl
                    && RoR2.ProjectileCatalog.GetProjectilePrefab(ctrl.catalogIndex) == Projectiles.V1Projectiles.chainsawFree)
                    return "chainsawbounce";
                return v1b.sawblade ? "sawblade" : "nail";
            }

            if (inflictor.GetComponent<Projectiles.V1Zapper>())
                return "zapper";

            RoR2.Projectile.ProjectileController c = inflictor.GetComponent<RoR2.Projectile.ProjectileController>();
            if (c
                && RoR2.ProjectileCatalog.GetProjectilePrefab(c.catalogIndex) == Projectiles.V1Projectiles.cannonball)
                return "cannonball";

            return "explosion";
        }

        // Sends a conductor event of the given strength to a V1 player's client
        public static void Conducted(GameObject attacker, float strength)
        {
            CharacterBody body = attacker ? attacker.GetComponent<CharacterBody>() : null;

            // Uses the same eligibility as attacker events: server only, and a player-controlled
            // V1 body with a network identity.
            if (!UnityEngine.Networking.NetworkServer.active || !body || !body.isPlayerControlled || !body.GetComponent<Movement.V1Motor>() || !body.networkIdentity)
                return;

            Net.NetMessages.Send(new ClientStyleEvent
            {
                owner = body.networkIdentity.netId,
                kind = 3,
                hitter = "",
                amount = strength
            });
        }

        private static void Send(CharacterBody owner, byte kind, string hitter, bool boss, byte coin, bool weak)
        {
            Net.NetMessages.Send(new ClientStyleEvent
            {
                owner = owner.networkIdentity.netId,
                kind = kind,
                hitter = hitter ?? "",
                boss = boss,
                coin = coin,
                weak = weak
            });
        }
    }
}
