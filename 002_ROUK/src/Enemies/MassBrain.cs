using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Enemies
{
    // Picks a Hideous Mass's attacks on the server. It stands still: in its scout stance it shoots
    // from afar and turns to battle once the target comes near; in battle it swings up close, slams
    // and shoots further off, and goes back to scout when the target is out of the slam's reach.
    // The tail spear goes out in either stance, one at a time.
    //
    // Below 7/12 of its health it goes crazy once: from then on it only shoots, a hand at a time,
    // and throws its spear.
    public class MassBrain : MonoBehaviour
    {
        // Ranges, in U: the swing reaches about 20, the slam's shockwave grows to 100.
        private const float SwingRange = 20f, BattleRange = 60f, ScoutRange = 100f;
        // The health share below which it goes crazy; the model stops its turning walk there too.
        private const float CrazyBelow = 0.5833333f;
        private const float Pause = 0.5f;           // between two attacks
        private const float SpearEvery = 8f;        // from one throw to the next, at the least
        private const float CrazyShotEvery = 0.6f;  // crazy: one hand, then the other

        // Set by the spear: whether it is out, and which one.
        public bool spearOut;
        public UkMassSpear spear;

        private CharacterBody body;
        private EntityStateMachine machine;
        private MassModel look;
        private float attackCheck = 1f;     // the first look waits a second
        private float spearReadyAt, crazyShot;
        private bool crazy, crazyStarted, leftHand;
        private System.Type last;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            look = GetComponent<MassModel>();
            // Attacks are set on the "Body" state machine. Without one, FixedUpdate does nothing.
            machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        // Called as the crazy stance begins (MassCrazyStart's exit): shooting only from here on.
        public void GoCrazy()
        {
            if (!NetworkServer.active) return;
            crazy = crazyStarted = true;
            crazyShot = CrazyShotEvery;
        }

        // The homing explosive, from a hand at the target. Off the server, or without the hand,
        // nothing is fired.
        public void FireShot(Transform shootPoint, CharacterBody target)
        {
            if (!NetworkServer.active || !shootPoint || !HideousMass.shotPrefab || !body) return;
            Vector3 from = shootPoint.position;
            Vector3 aim = target ? target.corePosition - from : (body.inputBank ? body.inputBank.aimDirection : transform.forward);
            if (target)
            {
                // The shot flies at 80 K and falls at 40 K (V1Ballistic), so it is aimed above the
                // target by the drop over its flight time.
                float time = aim.magnitude / (80f * UkHeavy.K);
                aim += Vector3.up * 20f * UkHeavy.K * time * time;
            }
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = HideousMass.shotPrefab,
                position = from,
                rotation = Util.QuaternionSafeLookRotation(aim),
                owner = gameObject,
                damage = body.damage * UkHeavy.Damage(20f),
                force = 2000f,
                crit = body.RollCrit(),
            });
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !machine) return;
            if (!body.healthComponent || !body.healthComponent.alive) return;
            float dt = Time.fixedDeltaTime;

            CharacterBody target = UkHeavy.Target(body);
            if (!target) return;

            // A choice is made only from the main state: it waits for each attack to end.
            if (!(machine.state is GenericCharacterMain)) return;

            if (crazy)
            {
                // The shots run on their own clock, a hand at a time.
                crazyShot -= dt;
                if (crazyShot <= 0f)
                {
                    crazyShot = CrazyShotEvery;
                    leftHand = !leftHand;
                    FireShot(look ? (leftHand ? look.shootL : look.shootR) : transform, target);
                }
            }

            if (attackCheck > 0f) { attackCheck -= dt; return; }
            attackCheck = Pause;

            EntityState next = Pick(target);
            if (next == null) return;
            last = next.GetType();
            if (next is MassSpearWindup) spearReadyAt = Time.fixedTime + SpearEvery;
            machine.SetNextState(next);
        }

        private EntityState Pick(CharacterBody target)
        {
            float u = UkHeavy.U;
            float distance = Vector3.Distance(target.corePosition, body.corePosition);
            bool spearReady = !spearOut && Time.fixedTime >= spearReadyAt;

            if (!crazyStarted && body.healthComponent.combinedHealthFraction < CrazyBelow)
            {
                crazyStarted = true;
                return new MassCrazyStart();
            }
            if (crazy) return spearReady ? new MassSpearWindup() : null;

            bool battle = look && look.battle;
            // Changes of stance come first: battle when the target is near, scout when it is far.
            if (!battle && distance < BattleRange * u) return new MassToBattle();
            if (battle && distance > ScoutRange * u) return new MassToScout();

            var choices = new List<EntityState>();
            if (spearReady) choices.Add(new MassSpearWindup());
            if (!battle) choices.Add(new MassExplosive());
            else if (distance < SwingRange * u) { choices.Add(new MassSwing()); choices.Add(new MassBattleSlam()); }
            else { choices.Add(new MassBattleSlam()); choices.Add(new MassExplosive()); }
            // Never the same attack twice running, when there is another.
            if (choices.Count > 1) choices.RemoveAll(c => c.GetType() == last);
            return choices[Random.Range(0, choices.Count)];
        }
    }
}
