using ROUK.Common;
using ROUK.Movement;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    internal static class V1Gasoline
    {
        public static BuffDef soaked;

        public const float SoakDuration = 10f;

        /// <summary>The burn's tick, and what each soaked stack adds to it.</summary>
        private const float BurnTick = 0.2f;
        private const float BurnTickCoefficient = 0.1f;
        private const float BurnTicksPerGlob = 1f;

        public const int MaxStacks = 20;
        public const float BurnPerGlob = 0.2f;

        public static void Init()
        {
            soaked = ScriptableObject.CreateInstance<BuffDef>();
            soaked.name = "ROUK_GasolineSoaked";
            soaked.canStack = true;
            soaked.isDebuff = true;
            soaked.buffColor = new Color(0.55f, 0.35f, 0.10f);
            ContentAddition.AddBuffDef(soaked);
            RoR2Application.onLoad += () =>
            {
                // The icon is copied once content has loaded, when the source buff can be read.
                if (RoR2Content.Buffs.ClayGoo) soaked.iconSprite = RoR2Content.Buffs.ClayGoo.iconSprite;
            };

            // Any blast from the player lights the soaked bodies inside it.
            On.RoR2.BlastAttack.Fire += (orig, self) =>
            {
                // The blast resolves first. Burning is added on top of its result.
                BlastAttack.Result result = orig(self);
                if (NetworkServer.active && self.attacker && self.attacker.GetComponent<V1Motor>())
                {
                    IgniteSoaked(self.attacker, self.position, self.radius);
                    // Puddles catch on the same contact the soaked bodies do.
                    V1Oil.IgniteAt(self.attacker, self.position, self.radius);
                }
                return result;
            };
        }

        /// <summary>
        /// Soaks a body the way Gasoline does, adding a stack up to <see cref="MaxStacks"/>.
        /// Those stacks are what <see cref="IgniteBody"/> turns into burn.
        /// </summary>
        public static void Soak(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !soaked) return;
            // At twenty stacks no stack is added, but a burn already going is still refuelled.
            if (body.GetBuffCount(soaked) < MaxStacks)
                body.AddTimedBuff(soaked, SoakDuration);

            // One already burning is refuelled with whatever this body just picked up.
            V1OilBurn current = body.GetComponent<V1OilBurn>();
            if (current) current.Refuel();
        }

        /// <summary>Lights every soaked body inside a blast's radius.</summary>
        public static void IgniteSoaked(GameObject attacker, Vector3 position, float radius)
        {
            // A body with several hurtboxes is reached more than once. IgniteBody ignores it once
            // it has a V1OilBurn, which exists as soon as it's added.
            foreach (Collider col in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = col.GetComponent<HurtBox>();
                IgniteBody(attacker, box && box.healthComponent ? box.healthComponent.body : null);
            }
        }

        /// <summary>
        /// Sets a soaked body burning for as long as its stacks last, unless it's already burning
        /// from this.
        /// </summary>
        public static void IgniteBody(GameObject attacker, CharacterBody body)
        {
            if (!NetworkServer.active || !body || !soaked || !body.HasBuff(soaked)) return;
            if (body.GetComponent<V1OilBurn>()) return;

            int stacks = body.GetBuffCount(soaked);
            // The burn lasts 0.2 s per stack plus 0.05, as long as V1OilBurn's ticks take to use
            // the stacks up: five stacks burn for 1.05 s, at SoakDuration times the damage.
            // Refuel uses the same 0.05.
            DotController.InflictDot(body.gameObject, attacker, DotController.DotIndex.Burn,
                BurnPerGlob * stacks + BurnTickCoefficient * BurnTicksPerGlob * 0.5f, SoakDuration);
            // Holds the soaked stacks and keeps the burn topped up while they last.
            body.gameObject.AddComponent<V1OilBurn>().attacker = attacker;
        }

    }
}
