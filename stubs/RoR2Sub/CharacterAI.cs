// Stand-in for the game's monster AI (RoR2.CharacterAI: BaseAI, AISkillDriver): on the server, each fixed step the
// AI takes the nearest living body of another team as its enemy, and the first of its master's skill drivers whose
// conditions hold (the skill slot ready if required, the distance to the enemy within the driver's range) moves,
// aims and presses its skill through the body's inputs. A disabled AI does nothing.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.CharacterAI
{
    public partial class BaseAI : MonoBehaviour
    {
        public partial class Target
        {
            internal readonly BaseAI owner;
            private GameObject _gameObject;
            public Target(BaseAI owner) { this.owner = owner; }
            public GameObject gameObject
            {
                get => _gameObject;
                set { _gameObject = value; characterBody = value ? value.GetComponent<CharacterBody>() : null; }
            }
            public CharacterBody characterBody { get; private set; }
        }

        private Target _currentEnemy;
        public Target currentEnemy => _currentEnemy != null && _currentEnemy.owner == this ? _currentEnemy : (_currentEnemy = new Target(this));

        void FixedUpdate()
        {
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (!NetworkServer.active || !body || !body.inputBank) return;
            var enemy = Nearest(body);
            currentEnemy.gameObject = enemy ? enemy.gameObject : null;
            var toEnemy = enemy ? enemy.corePosition - body.corePosition : Vector3.zero;
            AISkillDriver chosen = null;
            if (enemy)
                foreach (var driver in GetComponents<AISkillDriver>())
                    if (driver.Holds(body, toEnemy.magnitude)) { chosen = driver; break; }

            var bank = body.inputBank;
            var slot = chosen ? chosen.skillSlot : SkillSlot.None;
            bank.skill1.PushState(slot == SkillSlot.Primary);
            bank.skill2.PushState(slot == SkillSlot.Secondary);
            bank.skill3.PushState(slot == SkillSlot.Utility);
            bank.skill4.PushState(slot == SkillSlot.Special);
            var flat = new Vector3(toEnemy.x, 0f, toEnemy.z).normalized;
            // Only ChaseMoveTarget moves the body here, straight along the flat line to the enemy.
            // Stop, strafe and flee all stand still, and moveTargetType and ignoreNodeGraph are
            // ignored. The game's AI steers along its node graph and can strafe around or flee
            // from its target.
            bank.moveVector = chosen && chosen.movementType == AISkillDriver.MovementType.ChaseMoveTarget ? flat : Vector3.zero;
            if (!chosen) return;
            if (chosen.aimType == AISkillDriver.AimType.AtMoveTarget || chosen.aimType == AISkillDriver.AimType.AtCurrentEnemy) bank.aimDirection = toEnemy;
            else if (chosen.aimType == AISkillDriver.AimType.MoveDirection && bank.moveVector != Vector3.zero) bank.aimDirection = bank.moveVector;
        }

        static CharacterBody Nearest(CharacterBody self)
        {
            var team = self.teamComponent ? self.teamComponent.teamIndex : TeamIndex.Neutral;
            CharacterBody best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == self || !other.healthComponent || !other.healthComponent.alive) continue;
                if (!other.teamComponent || other.teamComponent.teamIndex == team) continue;
                float d = (other.corePosition - self.corePosition).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = other; }
            }
            return best;
        }
    }

    public partial class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public enum AimType { None, MoveDirection, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }

        public string customName;
        public SkillSlot skillSlot;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public TargetType moveTargetType;
        public AimType aimType;
        public MovementType movementType;
        public bool ignoreNodeGraph;

        // Whether this driver's conditions hold for the body at this distance from its enemy.
        internal bool Holds(CharacterBody body, float distance)
        {
            // Only the distance range and skill readiness are checked in this stub; the game's
            // drivers also weigh further conditions, such as the user's health fraction and line
            // of sight to the target.
            if (!enabled || distance < minDistance || distance > maxDistance) return false;
            if (!requireSkillReady || skillSlot == SkillSlot.None) return true;
            var skills = body.skillLocator;
            var skill = !skills ? null : skillSlot == SkillSlot.Primary ? skills.primary : skillSlot == SkillSlot.Secondary ? skills.secondary
                : skillSlot == SkillSlot.Utility ? skills.utility : skills.special;
            return skill && skill.skillDef && skill.skillDef.IsReady(skill);
        }
    }
}
