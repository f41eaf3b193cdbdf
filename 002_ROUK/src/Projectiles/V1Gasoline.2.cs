/*
 * Defines a stackable debuff and, on the server, hooks every BlastAttack. A blast from an attacker
 * with a V1Motor then burns the soaked bodies in its radius and lights any oil there too. Soak
 * adds one ten-second stack, up to 20 stacks. IgniteSoaked strips all stacks from each soaked body
 * it finds and applies a burn that grows stronger with the stack count.
 */
using ROUK.Common;
using ROUK.Movement;
using RoR2;
using RoR2.Orbs;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    /// <summary>A stacking soak on bodies. When one of V1's blasts
    /// catches a soaked body, the soak is spent and it burns, harder the
    /// more stacks it had; oil in the blast is set alight too.</summary>
    internal static class V1Gasoline
    {
        public static BuffDef soaked;
        public const float SoakDuration = 10f;
        public const float BurnDuration = 4f;
        public const float BurnPerStack = 0.25f;
        public const int MaxStacks = 20;

        public static void Init()
        {
            soaked = ScriptableObject.CreateInstance<BuffDef>();
            soaked.name = "ROUK_GasolineSoaked";
            soaked.canStack = true;
            soaked.isDebuff = true;
            soaked.buffColor = new Color(0.55f, 0.35f, 0.1f);
            ContentAddition.AddBuffDef(soaked);
            // The icon is borrowed from ClayGoo once the game has loaded; if that buff is missing,
            // soaked has no icon.
            RoR2Application.onLoad += () =>
            {
                if (RoR2Content.Buffs.ClayGoo)
                {
                    soaked.iconSprite = RoR2Content.Buffs.ClayGoo.iconSprite;
                }
            };

            On.RoR2.BlastAttack.Fire += (orig, self) =>
            {
                // The blast resolves first, so the burn and ignition follow its damage, and the
                // result is returned unchanged.
                BlastAttack.Result result = orig(self);
                if (NetworkServer.active && self.attacker
                    && self.attacker.GetComponent<V1Motor>())
                {
                    IgniteSoaked(self.attacker, self.position, self.radius);
                    V1Oil.IgniteAt(self.attacker, self.position, self.radius);
                }
                return result;
            };
        }

        public static void Soak(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !soaked)
            {
                return;
            }
            // Each call adds its own timed stack, so each stack expires ten seconds after its own
            // soak. Once at 20 stacks, further soaks are ignored and refresh nothing.
            if (body.GetBuffCount(soaked) < MaxStacks)
            {
                body.AddTimedBuff(soaked, SoakDuration);
            }
        }

        /// <summary>Soaked bodies caught in the blast lose the soak and
        /// burn, harder the more stacks they had.</summary>
        public static void IgniteSoaked(GameObject attacker, Vector3 position, float radius)
        {
            // Hurtboxes are queried with triggers included. A body with several hurtboxes is found
            // more than once, but its soak is gone after the first, so it burns only once.
            foreach (Collider collider in Physics.OverlapSphere(position, radius,
                         LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                CharacterBody body = hurtBox && hurtBox.healthComponent
                                         ? hurtBox.healthComponent.body
                                         : null;
                if (!body || !body.HasBuff(soaked))
                {
                    continue;
                }
                int stacks = body.GetBuffCount(soaked);
                // Timed stacks are cleared first, then any stacks still left are removed one at a
                // time.
                body.ClearTimedBuffs(soaked);
                while (body.HasBuff(soaked))
                {
                    body.RemoveBuff(soaked);
                }
                // The burn multiplier is 0.25 per stack, lasting four seconds: 8 stacks give 2,
                // and the 20-stack cap gives 5.
                DotController.InflictDot(body.gameObject, attacker, DotController.DotIndex.Burn,
                                         BurnDuration, BurnPerStack * stacks);
            }
        }
    }
}
