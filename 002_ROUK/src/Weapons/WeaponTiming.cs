using ROUK.Common;

namespace ROUK.Weapons
{
    /// <summary>
    /// Per-clip cue times for every gun sound, measured from the imported V1_Sound assets. Each state fires
    /// its cue where the animation's trigger frame lands (trigger seconds + cue seconds), blended with the
    /// reload/switch speed so the sound tracks the moving hand.
    /// </summary>
    public static class WeaponTiming
    {
        // Play_revolver_* (72f, SFX ep.3); trigger frame 15.
        public const float RevolverShot    = 0.514f;   // 37f "shoot"
        public const float SlabShot        = 1.189f;   // 85f giant cock / cylinder spin
        public const float SlabClick       = 0.890f;   // 64f "empty" dry-fire (shorter 40-frame dry clip)

        public const float SlabTwirlClick  = 0.123f;   // 14f chamber-click while twirling — the first "ready" cue

        public const float SharpshooterShot= 0.467f;   // 34f reload-opening shot

        // Play_shotgun_* (87f); trigger frame 17.
        public const float ShotgunShot     = 1.212f;   // 68f cock/reset (shells "secured in chamber")
        public const float ShotgunHeat     = 0.386f;   // 23f chamber casing pops out
        public const float ShotgunClick    = 1.057f;   // 58f reset done

        // Play_pump_* (87f); trigger frame 15.
        public const float PumpShot        = 0.903f;   // 67f pump down
        public const float PumpShotPump1   = 0.402f;   // 27f shell pops out
        public const float PumpShotPump2   = 0.677f;   // 50f shell loaded / racked

        /// <summary>
        /// Equip also returns this as the SlabRevolver's swap delay, so editing it changes that
        /// delay too.
        /// </summary>
        public const float Pump            = 0.388f;   // idle pump cycle
        public const float PumpPump1       = 0.061f;
        public const float PumpPump2       = 0.305f;

        // Play_slug_* (75f); trigger frame 15.
        public const float CoreThrow       = 2.057f;   // 63f fling
        public const float CoreHeat        = 0.279f;   // 18f heat exhaust
        public const float CoreSmack1      = 1.507f;   // 50f core hits the wall
        public const float CoreSmack2      = 1.543f;   // 54f slam wave
        public const float CoreClick       = 1.708f;   // 60f coin pull / reload click

        // Play_sawblade (SFX, 44f); launch frame 34.
        public const float SawThrow        = 0.667f;   // launch (long fling animation)

        /// <summary>
        /// A playback speed multiplier, not a cue time in seconds.
        /// </summary>
        public const float HammerSwingRate = 2.0f;     // nail-hammer slam animation plays at 2x
        public const float HammerCooldown  = 0.500f;   // SFX: "hammer cooldown" (instant)
        public const float HammerPumpReady = 0.500f;   // SFX: "pump = ready to fire"
        public const float HammerPump2     = 0.127f;
        public const float HammerOverheat  = 7.000f;   // SFX: "overheat above normal range" (alt fire)
        /// <summary>
        /// FireRate in NailgunStates writes its own 4 and 24 rather than reading these, so the two
        /// must be kept in step by hand.
        /// </summary>
        public const float NailgunFireRate = 4f, SawFireRate = 24f; // clips·s (M1 speeds; Ultrakill M1 = 5/20)

        public const float Rocket          = 1.000f;   // heatup + inject + ready
        public const float RocketClunk1    = 0.043f;   // 3f
        public const float RocketClunk2    = 0.759f;   // 54f

        public const float FeedbackerReady = 0.330f;   // heatup + ready

        public const float KnuckleBlastCheck = 0.489f; // pull string -> blast strength check
        public const float KnuckleReady      = 0.880f; // 40f reload + eject done -> can punch
        public const float KnuckleEject      = 0.783f; // loaded eject plays alongside reload/fire
        public const float KnuckleBlastReady = 1.391f; // loaded blast strength indication

        /// <summary>Active-pick time: the seconds the switch animation takes. Selection in the wheel is instant, so this only delays firing.</summary>
        public static float Equip(WeaponDef w)
        {
            // A missing weapon adds no firing delay.
            if (w == null) return 0f;
            switch (w.type)
            {
                case WeaponType.Revolver:          return 0.364f; // Switch_Revolver: swap motion + cylinder twirl + ready
                case WeaponType.SlabRevolver:      return Pump;
                case WeaponType.Shotgun:           return 0.438f; // Switch_Shotgun
                case WeaponType.Jackhammer:        return 0.500f;
                case WeaponType.Nailgun:           return 0.308f;
                case WeaponType.SawbladeLauncher:  return 0.300f;
                case WeaponType.RocketLauncher:    return 0.250f; // Switch_Rocket_launcher
                // Types without an entry can fire at once after a swap.
                default:                           return 0f;
            }
        }
    }
}
