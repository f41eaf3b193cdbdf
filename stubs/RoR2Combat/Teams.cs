// Stand-in for the game's teams (RoR2.TeamIndex, TeamComponent, TeamMask, TeamFilter, FriendlyFireManager): a body's team,
// the live members of each team, and friendly fire (off).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }

    public partial class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent>[] members = NewLists();
        static readonly ReadOnlyCollection<TeamComponent>[] readOnly = ReadOnlyLists();
        static readonly ReadOnlyCollection<TeamComponent> none = new List<TeamComponent>().AsReadOnly();
        static List<TeamComponent>[] NewLists() { var a = new List<TeamComponent>[(int)TeamIndex.Count]; for (int i = 0; i < a.Length; i++) a[i] = new List<TeamComponent>(); return a; }
        static ReadOnlyCollection<TeamComponent>[] ReadOnlyLists() { var a = new ReadOnlyCollection<TeamComponent>[members.Length]; for (int i = 0; i < a.Length; i++) a[i] = members[i].AsReadOnly(); return a; }

        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        [System.NonSerialized] bool listed;
        CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set { if (_teamIndex == value) return; Unlist(); _teamIndex = value; if (isActiveAndEnabled) List(); }
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
            => teamIndex >= 0 && teamIndex < TeamIndex.Count ? readOnly[(int)teamIndex] : none;

        void OnEnable() => List();
        void OnDisable() => Unlist();
        void OnDestroy() => Unlist();
        void List() { if (!listed && _teamIndex >= 0 && _teamIndex < TeamIndex.Count) { members[(int)_teamIndex].Add(this); listed = true; } }
        void Unlist() { if (listed) { members[(int)_teamIndex].Remove(this); listed = false; } }
    }

    public partial struct TeamMask
    {
        public byte a;
        internal static readonly TeamMask all = new TeamMask { a = 0x1F };
        internal bool HasTeam(TeamIndex t) => t >= 0 && (a & (1 << (int)t)) != 0;
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex) { var m = all; if (teamIndex >= 0) m.a &= (byte)~(1 << (int)teamIndex); return m; }
    }

    public partial class TeamFilter : MonoBehaviour
    {
        /// <summary>
        /// A plain field here. The game's TeamFilter is a NetworkBehaviour that syncs its team to
        /// clients.
        /// </summary>
        public TeamIndex teamIndex = TeamIndex.None;
    }
}

namespace RoR2
{
    // Stand-in for the game's friendly-fire rules (RoR2.FriendlyFireManager): friendly fire is off, so a direct
    // hit goes through only against another team.
    public static partial class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            var tc = victim ? victim.GetComponent<TeamComponent>() : null;
            return !tc || attackerTeamIndex == TeamIndex.None || tc.teamIndex != attackerTeamIndex;
        }
    }
}
