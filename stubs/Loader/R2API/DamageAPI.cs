// Stand-in for the modding library's extra damage types (R2API.DamageAPI): ReserveDamageType hands
// out distinct ModdedDamageType values; the Add/Has/Remove calls tag a DamageInfo, BulletAttack,
// BlastAttack or OverlapAttack through a side table (the attack classes are the game's own).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace R2API
{
    public static partial class DamageAPI
    {
        public enum ModdedDamageType { }

        static int reserved;
        static readonly ConditionalWeakTable<object, HashSet<ModdedDamageType>> tags = new ConditionalWeakTable<object, HashSet<ModdedDamageType>>();

        /// <summary>How many types have been reserved.</summary>
        public static int ModdedDamageTypeCount => reserved;

        /// <summary>A new modded damage type, distinct from every other (values start at 1, so an unset field matches none).</summary>
        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)(++reserved);

        static void Add(object target, ModdedDamageType type) { if (target != null) tags.GetOrCreateValue(target).Add(type); }
        static bool Has(object target, ModdedDamageType type) => target != null && tags.TryGetValue(target, out var set) && set.Contains(type);
        static bool Remove(object target, ModdedDamageType type) => target != null && tags.TryGetValue(target, out var set) && set.Remove(type);

        /// <summary>The modded types held by an object (the game's attacks call this to pass them on to the DamageInfo they make).</summary>
        internal static ModdedDamageType[] Get(object source)
        {
            if (source == null || !tags.TryGetValue(source, out var set)) return new ModdedDamageType[0];
            var a = new ModdedDamageType[set.Count]; set.CopyTo(a); return a;
        }
        /// <summary>Copies every modded type held by one object onto another (an attack onto the DamageInfo it makes).</summary>
        internal static void CopyModdedDamageTypes(object from, object to)
        {
            if (from == null || to == null) return;
            foreach (var t in Get(from)) Add(to, t);
        }
    }
}
