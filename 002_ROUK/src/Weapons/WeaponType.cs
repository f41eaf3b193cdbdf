/*
 * Eight weapon types, each with Blue, Green or Red variants.
 */
namespace ROUK.Weapons
{
    public enum WeaponType { Revolver, SlabRevolver, Shotgun, Jackhammer, Nailgun, SawbladeLauncher, Railcannon, RocketLauncher }
    public enum WeaponVariant { Blue, Green, Red }
}
