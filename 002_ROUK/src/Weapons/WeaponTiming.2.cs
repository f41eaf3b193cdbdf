/*
 * Collects fixed timing values for weapon actions as constants, and maps each weapon type to an
 * equip duration through Equip, which reads only the definition's type and not its variant.
 */
using ROUK.Weapons.States;

namespace ROUK.Weapons
{
    // Animation timings in seconds.
    public static class WeaponTiming
    {
        /// <summary>
        /// The slab shot's 1.189 is a little over twice the revolver's 0.514, in line with the
        /// slab's slower cycle.
        /// </summary>
        public const float RevolverShot = 0.514f;
        public const float SlabShot = 1.189f;
        public const float SlabClick = 0.89f;
        public const float SharpshooterShot = 0.467f;

        public const float ShotgunShot = 1.212f;
        public const float ShotgunHeat = 0.386f;
        public const float ShotgunClick = 1.057f;

        public const float PumpShot = 0.903f;
        public const float PumpShotPump1 = 0.402f;
        public const float PumpShotPump2 = 0.677f;

        public const float Pump = 0.388f;
        public const float PumpPump1 = 0.061f;
        public const float PumpPump2 = 0.305f;

        public const float CoreThrow = 2.057f;
        public const float CoreHeat = 0.279f;
        public const float CoreSmack1 = 1.507f;
        public const float CoreSmack2 = 1.543f;
        public const float CoreClick = 1.708f;

        public const float SawThrow = 0.667f;

        public const float HammerSwingRate = 2f;
        public const float HammerCooldown = 0.5f;

        public const float HammerPumpReady = 0.5f;
        public const float HammerPump2 = 0.127f;

        public const float HammerOverheat = 7f;
        public const float NailgunFireRate = 4f;
        public const float SawFireRate = 24f;

        public const float Rocket = 1f;
        public const float RocketClunk1 = 0.043f;
        public const float RocketClunk2 = 0.759f;

        public const float FeedbackerReady = 0.33f;

        public const float KnuckleBlastCheck = 0.489f;
        public const float KnuckleReady = 0.88f;
        public const float KnuckleEject = 0.783f;
        public const float KnuckleBlastReady = 1.391f;

        /// <summary>
        /// A null definition yields 0 instead of throwing. Railcannon has no arm, so it falls to
        /// the default and also gets 0, while SlabRevolver reuses the Pump constant, 0.388.
        /// </summary>
        public static float Equip(WeaponDef w)
        {
            if (w == null) return 0f;
            return w.type switch
            {
                WeaponType.Revolver => 0.364f,
                WeaponType.SlabRevolver => Pump,
                WeaponType.Shotgun => 0.438f,
                WeaponType.Jackhammer => 0.5f,
                WeaponType.Nailgun => 0.308f,
                WeaponType.SawbladeLauncher => 0.3f,
                WeaponType.RocketLauncher => 0.25f,
                _ => 0f,
            };
        }
    }
}
