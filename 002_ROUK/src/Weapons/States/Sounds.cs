/*
 * Holds sound-event names as string constants in one static class, so that states can name a sound
 * by an identifier instead of repeating the literal text. The class holds no state and needs no
 * setup or call order. Each member is const, so its value is copied into the calling code when
 * that code compiles. Because the class is internal, only this assembly can use these names. The
 * values take two forms: names starting with Play_ and names starting with ROUK_. A few Play_
 * names also end in a '#' suffix.
 */
using RoR2;

namespace ROUK.Weapons.States {
    /// <summary>
    /// The class is static, so it only groups constants and can't be created. If you rename a
    /// member, every caller fails to compile until it is updated. If you change a value, every
    /// caller quietly uses the new string after the next build.
    /// </summary>
    internal static class Sounds {
        // Revolver
        public const string Revolver        = "Play_bandit2_m1_rifle";
        public const string RevolverSuper   = "Play_railgunner_m2_fire";
        public const string RevolverCharge  = "Play_captain_m1_chargeStart";

        // Sharpshooter (revolver alt variant)
        public const string Sharpshooter    = "Play_railgunner_m2_alt_fire";
        /// <summary>
        /// This is the first ROUK_ name in the class. Most entries further down use this prefix
        /// instead of Play_.
        /// </summary>
        public const string BeamRicochet    = "ROUK_BeamRicochet";

        // Coin
        public const string CoinToss        = "Play_bandit2_m2_alt_throw";
        public const string CoinHit         = "Play_railgunner_m2_headshot";

        // Shotgun
        public const string Shotgun         = "Play_bandit2_m1_shotgun";
        public const string ShotgunBig      = "Play_captain_m1_shotgun_shootTight";
        public const string Pump            = "Play_bandit2_m1_reload_bullet";

        // Saw
        public const string Throw           = "Play_commando_M2_grenade_throw";
        /// <summary>
        /// SawShot repeats this text and adds '#SawShot'. The two constants start the same but are
        /// never equal strings.
        /// </summary>
        public const string SawThrow        = "Play_MULT_m1_sawblade_start";

        // Hammer
        public const string HammerSwing     = "Play_loader_m1_swing";
        /// <summary>
        /// PunchHit has this same base text with '#PunchHit' added. The two must be kept in step by
        /// hand if the base changes.
        /// </summary>
        public const string HammerImpact    = "Play_loader_m2_impact";

        // Nail gun
        public const string Nail            = "Play_MULT_m1_smg_shoot";
        public const string Heatsink        = "Play_MULT_R_variant_activate";

        // Zapper
        public const string Zap             = "Play_loader_R_shock";

        // Rail
        public const string Rail            = "Play_railgunner_R_fire";
        public const string RailAlt         = "Play_railgunner_R_alt_fire";
        public const string RailReady       = "Play_railgunner_R_gun_ready";

        // Rocket
        public const string Rocket          = "Play_MULT_m1_grenade_launcher_shoot";
        public const string Cannon          = "Play_MULT_m2_throw";
        public const string Freeze          = "Play_UI_cooldownRefresh";

        // Fists
        public const string Punch           = "Play_loader_m1_swing#Punch";
        public const string PunchHit        = "Play_loader_m2_impact#PunchHit";
        public const string Parry           = "Play_merc_sword_impact";
        /// <summary>
        /// SlamLand further down repeats this text with '#SlamLand' added. This is one more pair
        /// that shares a base but differs in its full value.
        /// </summary>
        public const string Knuckle         = "Play_loader_R_variant_slam";

        // Whip
        public const string WhipThrow       = "Play_bandit2_m2_alt_throw#WhipThrow";
        public const string WhipHit         = "Play_captain_m2_tazer_impact";

        // Movement
        public const string Dash            = "Play_huntress_shift_mini_blink";
        public const string Slide           = "Play_merc_shift_start";
        public const string Slam            = "Play_loader_R_variant_whooshDown";
        public const string SlamLand        = "Play_loader_R_variant_slam#SlamLand";

        // Misc
        public const string Fail            = "Play_UI_insufficient_funds";
        public const string Swap            = "Play_railgunner_R_gun_swap";

        /// <summary>
        /// From here to the end, almost every entry uses the ROUK_ prefix. The exceptions are
        /// SlabShot, SawShot, MagnetThrow and PunchHeavySwing.
        /// </summary>
        public const string Jump            = "ROUK_Jump";
        public const string SlabShot        = "Play_bandit2_m1_rifle#SlabShot";
        
        public const string ChargedBeep     = "ROUK_ChargedBeep";
        public const string TwirlLoop       = "ROUK_TwirlLoop";
        public const string CoinSpin        = "ROUK_CoinSpin";
        public const string PumpCharge      = "ROUK_PumpCharge";
        public const string CoreCharge      = "ROUK_CoreCharge";

        // Sawblade
        public const string ChainsawLoop    = "ROUK_ChainsawLoop";
        public const string SawShot         = "Play_MULT_m1_sawblade_start#SawShot";

        public const string MagnetThrow     = "Play_engi_M2_throw";

        // Grenade launcher and napalm
        public const string RocketLoop      = "ROUK_RocketLoop";
        public const string NapalmStart     = "ROUK_NapalmStart";
        public const string NapalmLoop      = "ROUK_NapalmLoop";
        public const string NapalmStop      = "ROUK_NapalmStop";

        public const string Explosion       = "ROUK_Explosion";

        // Punches
        public const string PunchHeavySwing  = "Play_loader_m1_swing#PunchHeavySwing";

        // Whip
        public const string WhipThrowLoop    = "ROUK_WhipThrowLoop";
        public const string WhipPull         = "ROUK_WhipPull";
        public const string WhipPullLoop     = "ROUK_WhipPullLoop";

        // Movement
        public const string DashJump         = "ROUK_DashJump";
        public const string Land             = "ROUK_Land";
        public const string WallJump         = "ROUK_WallJump";
        public const string RevolverMarksman = "ROUK_RevolverMarksman";
        public const string SlabSuper        = "ROUK_SlabSuper";
        public const string BatteryCharging  = "ROUK_BatteryCharging";
        public const string QuickTwirl       = "ROUK_QuickTwirl";
        public const string CoinFlash        = "ROUK_CoinFlash";
        public const string CoinCharge       = "ROUK_CoinCharge";
        public const string CoinHitRing      = "ROUK_CoinHitRing";
        public const string CoinBreak        = "ROUK_CoinBreak";
        public const string GrenadeLaunch    = "ROUK_GrenadeLaunch";
        public const string Pump2            = "ROUK_Pump2";
        public const string WarningBeep      = "ROUK_WarningBeep";
        public const string ShotgunHeat      = "ROUK_ShotgunHeat";
        public const string ShotgunClick     = "ROUK_ShotgunClick";
        public const string ShotgunClickCharge = "ROUK_ShotgunClickCharge";
        public const string ShotgunSmack     = "ROUK_ShotgunSmack";
        public const string ChainsawCharge   = "ROUK_ChainsawCharge";
        public const string ChainsawIdle     = "ROUK_ChainsawIdle";
        public const string HammerMotor      = "ROUK_HammerMotor";
        public const string HammerHitLight   = "ROUK_HammerHitLight";
        public const string HammerHitMedium  = "ROUK_HammerHitMedium";
        public const string HammerHitHeavy   = "ROUK_HammerHitHeavy";
        public const string HammerOverheat   = "ROUK_HammerOverheat";
        public const string HammerNadeReady  = "ROUK_HammerNadeReady";
        public const string SawShotHeated    = "ROUK_SawShotHeated";
        public const string NailNoAmmo       = "ROUK_NailNoAmmo";
        public const string NailLastShot     = "ROUK_NailLastShot";
        public const string BarrelSpin       = "ROUK_BarrelSpin";
        public const string SawSnap          = "ROUK_SawSnap";
        public const string RailPip          = "ROUK_RailPip";
        public const string RailFullElectric = "ROUK_RailFullElectric";
        public const string RailFullHarpoon  = "ROUK_RailFullHarpoon";
        public const string RailFullMalicious = "ROUK_RailFullMalicious";
        public const string RailMaliciousFire = "ROUK_RailMaliciousFire";
        public const string RailMaliciousBoom = "ROUK_RailMaliciousBoom";
        public const string RailMaliciousBoomHigh = "ROUK_RailMaliciousBoomHigh";
        public const string HarpoonPierce    = "ROUK_HarpoonPierce";
        public const string HarpoonStop      = "ROUK_HarpoonStop";
        public const string DrillLoop        = "ROUK_DrillLoop";
        public const string RocketClunk      = "ROUK_RocketClunk";
        public const string CannonCharge     = "ROUK_CannonCharge";
        public const string Unfreeze         = "ROUK_Unfreeze";
        public const string FreezeTick       = "ROUK_FreezeTick";
        public const string FreezeWindup     = "ROUK_FreezeWindup";
        public const string NapalmNoAmmo     = "ROUK_NapalmNoAmmo";
        public const string KnuckleHeavy     = "ROUK_KnuckleHeavy";
        public const string FistReload       = "ROUK_FistReload";
        public const string WhipWoosh        = "ROUK_WhipWoosh";
        public const string RocketRide       = "ROUK_RocketRide";
        public const string Death            = "ROUK_Death";
        public const string Footstep         = "ROUK_Footstep";
        public const string ParryTink        = "ROUK_ParryTink";

        // Shop
        public const string ShopClick        = "ROUK_ShopClick";
        public const string ShopSuccess      = "ROUK_ShopSuccess";
        public const string ShopError        = "ROUK_ShopError";
        public const string ShopStartup      = "ROUK_ShopStartup";

        // Zapper
        public const string ZapperLoop       = "ROUK_ZapperLoop";
        public const string ZapperAttach     = "ROUK_ZapperAttach";
        public const string ZapperWarning    = "ROUK_ZapperWarning";
        public const string ZapperTighten    = "ROUK_ZapperTighten";
        public const string ZapperBoost      = "ROUK_ZapperBoost";
        public const string ZapperSnap       = "ROUK_ZapperSnap";
        public const string ZapperBreak      = "ROUK_ZapperBreak";
        public const string ZapperZap        = "ROUK_ZapperZap";

        /// <summary>
        /// These whip and nail entries come after the Zapper block, not in the earlier Whip and
        /// Nail gun groups. Where a constant sits in the class has no effect on its value or on who
        /// can use it.
        /// </summary>
        public const string WhipPullDone     = "ROUK_WhipPullDone";
        public const string WhipCatch        = "ROUK_WhipCatch";
        public const string WhipClink        = "ROUK_WhipClink";
        /// <summary>
        /// This is the last constant. A new name can go anywhere in the class, as long as its
        /// identifier doesn't clash with an existing one.
        /// </summary>
        public const string NailHitWall      = "ROUK_NailHitWall";
    }
}
