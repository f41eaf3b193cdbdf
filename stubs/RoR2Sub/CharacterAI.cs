// Stand-in for the game's monster AI (RoR2.CharacterAI: BaseAI, AISkillDriver): components holding the
// AI's settings and its current enemy; no decision making runs in the empty world.
using RoR2;
using UnityEngine;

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
    }
}
