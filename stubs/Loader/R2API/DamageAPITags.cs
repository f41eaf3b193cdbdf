// Stand-in for the modding library's damage tags on the game's attacks (R2API.DamageAPI extension
// methods): tag a DamageInfo, BulletAttack, BlastAttack or OverlapAttack, held in DamageAPI's side table.
using RoR2;

namespace R2API
{
    public static partial class DamageAPI
    {
        public static void AddModdedDamageType(this DamageInfo damageInfo, ModdedDamageType moddedDamageType) => Add(damageInfo, moddedDamageType);
        public static void AddModdedDamageType(this BulletAttack bulletAttack, ModdedDamageType moddedDamageType) => Add(bulletAttack, moddedDamageType);
        public static void AddModdedDamageType(this BlastAttack blastAttack, ModdedDamageType moddedDamageType) => Add(blastAttack, moddedDamageType);
        public static void AddModdedDamageType(this OverlapAttack overlapAttack, ModdedDamageType moddedDamageType) => Add(overlapAttack, moddedDamageType);

        public static bool HasModdedDamageType(this DamageInfo damageInfo, ModdedDamageType moddedDamageType) => Has(damageInfo, moddedDamageType);
        public static bool HasModdedDamageType(this BulletAttack bulletAttack, ModdedDamageType moddedDamageType) => Has(bulletAttack, moddedDamageType);
        public static bool HasModdedDamageType(this BlastAttack blastAttack, ModdedDamageType moddedDamageType) => Has(blastAttack, moddedDamageType);
        public static bool HasModdedDamageType(this OverlapAttack overlapAttack, ModdedDamageType moddedDamageType) => Has(overlapAttack, moddedDamageType);

        public static bool RemoveModdedDamageType(this DamageInfo damageInfo, ModdedDamageType moddedDamageType) => Remove(damageInfo, moddedDamageType);
        public static bool RemoveModdedDamageType(this BulletAttack bulletAttack, ModdedDamageType moddedDamageType) => Remove(bulletAttack, moddedDamageType);
        public static bool RemoveModdedDamageType(this BlastAttack blastAttack, ModdedDamageType moddedDamageType) => Remove(blastAttack, moddedDamageType);
        public static bool RemoveModdedDamageType(this OverlapAttack overlapAttack, ModdedDamageType moddedDamageType) => Remove(overlapAttack, moddedDamageType);
    }
}
