using EntityStates;
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace ROUK.Enemies
{
    // Picks a Cerberus's attacks on the server: a stomp or a tackle up close once its melee has
    // charged, its orb from afar or at a target standing above it. The recharges run on the ranges
    // it reads (15 and 9 metres).
    //
    // When one dies, the others enrage.
    public class CerberusBrain : MonoBehaviour
    {
        private CharacterBody body;
        private EntityStateMachine machine;

        private float meleeRecharge = 1f, rangedRecharge = 1f;
        private float attackCheck = 1f;     // the first look waits a second
        private int tackleChance = 50;
        private float closeRange;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            // Attacks are set on the "Body" state machine. Without one, FixedUpdate does nothing.
            machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        // Whether it has been enraged; its animations play faster then.
        public bool IsEnraged { get { return enraged; } }
        public float AnimSpeed { get { return enraged ? 1.2f : 1f; } }

        // When one dies, every other Cerberus still alive enrages a second later.
        public static void OthersEnrage(CharacterBody died)
        {
            // It loops over a snapshot, so bodies added or removed meanwhile don't disturb the
            // loop.
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!other || other == died || !other.healthComponent
                    || !other.healthComponent.alive) continue;
                CerberusBrain brain = other.GetComponent<CerberusBrain>();
                // This is delayed a second. Enrage's own checks ignore repeats and anything off
                // the server.
                if (brain) brain.Invoke(nameof(Enrage), 1f);
            }

        }

        // Enraged for good: the buff, and a faster walk.
        public void Enrage()
        {
            // Repeat calls are no-ops, so several deaths enrage a Cerberus only once.
            if (enraged || !NetworkServer.active || !body) return;
            enraged = true;
            body.AddBuff(Cerberus.enragedBuff);
            body.baseMoveSpeed = 25f * UkHeavy.K;
            body.baseAcceleration = 120f * UkHeavy.K;
            body.MarkAllStatsDirty();
        }

        private bool enraged;

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !machine) return;
            float dt = Time.fixedDeltaTime;
            float size = UkHeavy.U;

            CharacterBody target = UkHeavy.Target(body);
            if (!target) return;
            // The distance is flat, because the target is moved to its own height first.
            float distance = Vector3.Distance(Flat(target.corePosition), transform.position);

            // Recharges tick every frame, even mid-attack.
            Cooldowns(dt, distance);

            // An attack is picked only from the main state, never mid-attack.
            if (!(machine.state is GenericCharacterMain)) return;
            if (attackCheck > 0f) { attackCheck -= dt; return; }

            // Only while it stands on the ground.
            if (!body.characterMotor || !body.characterMotor.isGrounded) return;

            // After the first wait, it checks every 0.2 s while grounded.
            attackCheck = 0.2f;
            // Only a target it can see from a little above its core.
            if (Physics.Linecast(body.corePosition + Vector3.up * 2f * size, target.corePosition,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return;
            float height = target.corePosition.y - body.footPosition.y;
            // The target is "above" when its core sits more than 3U higher than the Cerberus's own
            // core.
            bool above = height > 3f * size + (body.corePosition.y - body.footPosition.y);

            // Melee, unless the target stands well above it: once fully charged, or early when close
            // enough. A stomp only reaches a target near its own height; otherwise it tackles.
            if (!above && (meleeRecharge >= 2f || EarlyMelee(distance, target)))
            {
                meleeRecharge = 0f;
                // The roll is 0–99 and it stomps when the roll beats tackleChance. At 50, that is
                // a 49% stomp.
                if (height < 5f * size + (target.corePosition.y - target.footPosition.y)
                    && Random.Range(0, 100) > tackleChance)
                {
                    // A switch of attack first resets the chance to 50. Then a stomp makes it 70
                    // (29% stomp next) and a tackle makes it 30 (69%), which biases against
                    // repeats.
                    if (tackleChance < 50) tackleChance = 50;
                    tackleChance += 20;
                    machine.SetNextState(new CerberusStomp());
                }
                else
                {
                    if (tackleChance > 50) tackleChance = 50;
                    tackleChance -= 20;
                    machine.SetNextState(new CerberusTackle());
                }
            }
            else if (rangedRecharge >= 1f && (distance >= 9f * size || above))
            {
                rangedRecharge = 0f;
                machine.SetNextState(new CerberusThrow());
            }
        }

        private Vector3 Flat(Vector3 point)
        {
            point.y = transform.position.y;
            return point;
        }

        // Early melee: charged at least halfway, within 15 metres, and either about level with the
        // target or the target moving up or down fast and not too far off.
        private bool EarlyMelee(float distance, CharacterBody target)
        {
            float u = UkHeavy.U;
            if (meleeRecharge < 1f || distance >= 15f * u) return false;
            float height = Mathf.Abs(body.footPosition.y - target.footPosition.y);
            // Level enough is anything under 9U of height difference at the feet.
            if (height < 9f * u) return true;    // within a step of level

            float rise = target.characterMotor ? Mathf.Abs(target.characterMotor.velocity.y) : 0f;
            // Otherwise the target must be moving vertically faster than 2 K and be under 19U off.
            return rise > 2f * UkHeavy.K && height < 19f * u;
        }

        private void Cooldowns(float dt, float distance)
        {
            float u = UkHeavy.U;

            // The ranged charge: slower up close, faster while enraged.
            if (rangedRecharge < 1f)
            {
                // Far and calm, the throw recharges in about 6.7 s, or 13.3 s up close. Enraged,
                // that becomes 2.5 s far and 5 s close.
                float rate = distance < 15f * u ? 0.5f : 1f;
                rate *= enraged ? 0.4f : 0.15f;
                rangedRecharge = Mathf.MoveTowards(rangedRecharge, 1f, dt * rate);
            }

            // The melee charge stops once full. Enraged, it's at least half charged at once. With the
            // target close for a second, it charges twice as fast.
            if (meleeRecharge >= 1f && !enraged && meleeRecharge >= 2f) return;
            if (enraged)
            {
                // Enraged, it is lifted to the halfway mark and gets no further charging here.
                if (meleeRecharge < 1f) meleeRecharge = 1f;
                return;
            }
            float meleeRate = 1f;
            if (distance < 9f * u)
            {
                // After a full second within 9U, it charges at double rate. Stepping out drains
                // that back at the same pace.
                closeRange = Mathf.MoveTowards(closeRange, 1f, dt);
                if (closeRange >= 1f) meleeRate = 2f;
            }
            else closeRange = Mathf.MoveTowards(closeRange, 0f, dt);
            // From empty to full (2) takes 8 s, or 4 s at double rate. Early melee becomes
            // possible at 1, after 4 s.
            meleeRecharge = Mathf.MoveTowards(meleeRecharge, 2f, dt * meleeRate * 0.25f);
        }
    }
}
