// Stand-in for the game's damage description types (RoR2.DamageInfo, DamageType, DamageTypeCombo,
// DamageTypeExtended, DamageSource, DamageReport, DamageColorIndex, ProcChainMask): plain values.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1u << 0, BypassArmor = 1u << 1, ResetCooldownsOnKill = 1u << 2, SlowOnHit = 1u << 3,
        WeakPointHit = 1u << 4, Stun1s = 1u << 5, BypassBlock = 1u << 6, IgniteOnHit = 1u << 7, Freeze2s = 1u << 8,
        ClayGoo = 1u << 9, BleedOnHit = 1u << 10, Silent = 1u << 11, PoisonOnHit = 1u << 12, PercentIgniteOnHit = 1u << 13,
        BypassOneShotProtection = 1u << 14, BlightOnHit = 1u << 15, Shock5s = 1u << 16, AOE = 1u << 17,
        DoT = 1u << 18, FallDamage = 1u << 19,
    }

    [Flags]
    public enum DamageTypeExtended : ulong { Generic = 0 }

    public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, Hazard = 64, DOT = 128 }

    public enum DamageColorIndex : byte { Default, Poison, CritHeal, Heal, Bleed, WeakPoint, Item, Fragile, Void, Count }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public static readonly DamageTypeCombo Generic = default;
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source)
        { damageType = type; damageTypeExtended = extended; damageSource = source; }
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) { a.damageType |= b; return a; }
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b)
        { a.damageType |= b.damageType; a.damageTypeExtended |= b.damageTypeExtended; a.damageSource |= b.damageSource; return a; }
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageType b) { a.damageType &= b; return a; }
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.damageType == b.damageType && a.damageTypeExtended == b.damageTypeExtended && a.damageSource == b.damageSource;
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !(a == b);
        public override bool Equals(object o) => o is DamageTypeCombo c && c == this;
        public override int GetHashCode() => damageType.GetHashCode() ^ damageSource.GetHashCode();
        public override string ToString() => $"{damageType}|{damageTypeExtended}|{damageSource}";
    }

    public partial struct ProcChainMask
    {
        public ulong mask;
    }

    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public float damage;
        public bool crit;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public bool rejected;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public partial class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public GameObject attacker;
        public TeamIndex victimTeamIndex = TeamIndex.None, attackerTeamIndex = TeamIndex.None;
        public float damageDealt;
        /// <summary>
        /// combinedHealthBeforeDamage is ignored in this stub, while the game's DamageReport keeps
        /// it in a field of that name; attacker, bodies and teams are read here once, when the
        /// report is made.
        /// </summary>
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            attacker = damageInfo?.attacker;
            victimBody = victim ? victim.body : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
        }
    }
}
