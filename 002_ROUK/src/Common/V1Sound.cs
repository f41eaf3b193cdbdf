using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using RoR2;
using UnityEngine;

namespace ROUK.Common;

// ULTRAKILL dress-up for V1: swaps vanilla sounds for the matching ULTRAKILL sounds,
// played through Unity's own audio.

internal static class V1Sound {
    /// <summary>
    /// One replacement cue: one or more clip names, a base volume and pitch, and a random pitch
    /// spread. The clips array needs at least one name, since index 0 is always read.
    /// </summary>
    struct Def {
        public string[] clips;
        public float volume;
        public float pitch;
        public float pitchJitter;
        public Def(float volume, float pitch, params string[] clips) {
            this.clips = clips;
            this.volume = volume;
            this.pitch = pitch;
            pitchJitter = 0;
        }
        /// <summary>
        /// Def is a struct, so this sets the spread on the copy it returns, which lets it chain on
        /// a new Def in the table. Zero means no variation; otherwise the pitch moves by up to plus
        /// or minus the amount.
        /// </summary>
        public Def Jitter(float amount) { pitchJitter = amount; return this; }
    }

    // Vanilla sound key -> replacement
    static readonly Dictionary<string, Def> defs = new Dictionary<string, Def> {
        {"Play_bandit2_m1_rifle", new Def(0.55f, 1.0f, "Shoot1c4").Jitter(0.10f)}, // Revolver primary
        {"ROUK_RevolverMarksman", new Def(0.55f, 1.0f, "Shoot1c3").Jitter(0.10f)}, // Marksman shot
        {"Play_bandit2_m1_rifle#SlabShot", new Def(0.55f, 1.0f, "AltRevolverShoot1D").Jitter(0.10f)}, // Slab
        {"Play_railgunner_m2_fire", new Def(0.50f, 1.00f, "Shoot2b3")}, // Slab charged
        {"ROUK_SlabSuper", new Def(0.50f, 1.00f, "AltRevolverShoot2D")}, // Supercharged slab
        {"Play_captain_m1_chargeStart", new Def(0.25f, 0.5f, "PierceCharge")}, // Pierce (nail) shot
        {"ROUK_BatteryCharging", new Def(0.55f, 1.00f, "Charging")}, // Battery charge
        {"ROUK_ChargedBeep", new Def(0.20f, 1.00f, "BeepBeep_high")}, // At 4 charges
        {"ROUK_TwirlLoop", new Def(0.25f, 1.00f, "Twirling")}, // Spinning revolver
        {"Play_railgunner_m2_alt_fire", new Def(0.75f, 1.00f, "TwirlShot")}, // Spin shot
        {"ROUK_QuickTwirl", new Def(1, 1.00f, "QuickTwirl")}, // Spin queued while charging
        {"Play_bandit2_m2_alt_throw", new Def(1f, 1.00f, "coinflip")}, // Coin spent
        {"ROUK_CoinSpin", new Def(0.1f, 1.00f, "coinspin")}, // Each spin as the charge builds
        {"ROUK_CoinFlash", new Def(0.5f, 1.25f, "coinflip")}, // The coin comes down
        {"ROUK_CoinCharge", new Def(0.25f, 2.00f, "coinflashloop")}, // Charged
        {"Play_railgunner_m2_headshot", new Def(0.35f, 0.65f, "Ricochet")}, // Revolver impact
        {"ROUK_NailHitWall", new Def(0.20f, 1.00f, "Ricochet").Jitter(0.10f)}, // Nail on a wall / rocket mid-flight
        {"ROUK_BeamRicochet", new Def(0.50f, 1.00f, "Ricochet").Jitter(0.10f)}, // Blood beam bouncing
        {"ROUK_CoinHitRing", new Def(1, 1.10f, "coinflip")}, // Coin chain spreading
        {"ROUK_CoinBreak", new Def(0.5f, 1.00f, "319630__vehicle__coinflip-01")}, // Coin's last reflection
        {"Play_bandit2_m1_shotgun", new Def(0.45f, 1.00f, "Steampunk Weapons - Shotgun 2 - Shot - 03")}, // Shotgun
        {"Play_captain_m1_shotgun_shootTight", new Def(0.45f, 0.8f, "Steampunk Weapons - Shotgun 2 - Shot - 03")}, // Nailgun
        {"ROUK_GrenadeLaunch", new Def(0.45f, 1.00f, "Steampunk Weapons - Shotgun 2 - Shot - 05")}, // Grenade loaded
        {"Play_bandit2_m1_reload_bullet", new Def(1f, 1.00f, "shotgunpump1").Jitter(0.05f)}, // Pump, first
        {"ROUK_Pump2", new Def(1f, 1.00f, "shotgunpump2").Jitter(0.05f)}, // Second pump
        {"ROUK_PumpCharge", new Def(0.45f, 1.00f, "pumpCharge")}, // Shotgun loading a blast
        {"Play_commando_M2_grenade_throw", new Def(0.45f, 1.00f, "Steampunk Weapons - Shotgun 2 - Shot - 05")}, // Grenade out
        {"ROUK_WarningBeep", new Def(0.25f, 1.00f, "CSFX-2_Mechanics_45")}, // Grenade countdown
        {"ROUK_ShotgunHeat", new Def(0.25f, 1.00f, "Mechanism -  Designed Mega Steam Lever-002")}, // Shotgun overheating
        {"ROUK_ShotgunClick", new Def(0.5f, 1.00f, "Mechanism -  Designed Mega Steam Lever-004b").Jitter(0.05f)}, // Grenadegun opening
        {"ROUK_ShotgunClickCharge", new Def(0.5f, 1.00f, "Mechanism -  Designed Mega Steam Lever-005b").Jitter(0.05f)}, // Closing, charged
        {"ROUK_ShotgunSmack", new Def(0.75f, 2.1f, "click").Jitter(0.1f)}, // Grenadegun smack
        {"ROUK_CoreCharge", new Def(0.5f, 1.00f, "electricCharge")}, // Saber's core charging
        {"ROUK_ChainsawCharge", new Def(0.5f, 1.00f, "ChainsawLoop")}, // Chainsaw build-up
        {"ROUK_ChainsawIdle", new Def(0.35f, 1.00f, "ChainsawIdle")}, // Idling
        {"ROUK_ChainsawLoop", new Def(0.75f, 1.00f, "ChainsawLoop")}, // Sustained hits
        {"ROUK_ChainsawSnap", new Def(0.5f, 1.00f, "RopeSnap")}, // Overheat snap
        {"Play_MULT_m1_sawblade_start", new Def(0.45f, 1.00f, "Steampunk Weapons - Shotgun 2 - Shot - 05")}, // Grenadegun out
        {"Play_loader_m1_swing", new Def(1, 1.00f, "HammerPull")}, // Torrent winding up
        {"ROUK_HammerMotor", new Def(1, 1.00f, "HammerMotorLoop")}, // Torrent motor
        {"Play_loader_m2_impact", new Def(1, 1.00f, "HammerImpact")}, // Big hit
        {"ROUK_HammerHitLight", new Def(1, 1.00f, "HammerExplosion1")}, // Little hit
        {"ROUK_HammerHitMedium", new Def(1, 1.00f, "HammerExplosion2")}, // Mid-sized hit
        {"ROUK_HammerHitHeavy", new Def(1, 1.00f, "HammerExplosion3")}, // Big hit
        {"ROUK_HammerOverheat", new Def(0.75f, 0.75f, "steamLoop3")}, // Overheating
        {"ROUK_HammerNadeReady", new Def(0.75f, 1.00f, "HammerNadeReady")}, // Nail grenade ready
        {"Play_MULT_m1_smg_shoot", new Def(0.65f, 1.00f, "MachineGun3B")}, // Heater spinning up
        {"Play_MULT_m1_sawblade_start#SawShot", new Def(0.45f, 1.00f, "PlasmaFire")}, // Saw thrown
        {"ROUK_SawShotHeated", new Def(0.25f, 1.00f, "harpoonShoot")}, // Saw thrown heated
        {"Play_engi_M2_throw", new Def(0.35f, 1.00f, "harpoonShoot")}, // Sparkster charge drop
        {"ROUK_NailNoAmmo", new Def(0.5f, 3.00f, "click")}, // Sawblade on cooldown
        {"ROUK_NailLastShot", new Def(0.5f, 1.25f, "harpoonStop")}, // Saw returning
        {"ROUK_BarrelSpin", new Def(0.2f, 1.00f, "MachineGunSpin")}, // Saw returning
        {"Play_MULT_R_variant_activate", new Def(0.75f, 2.00f, "steamLoop3")}, // Saw spun up
        {"ROUK_SawSnap", new Def(0.5f, 1.00f, "RevolverClick")}, // Saw got caught; lost a nail
        {"ROUK_RevolverClick", new Def(0.5f, 2.00f, "RevolverClick")}, // Empty chambers
        {"ROUK_CannonballHit", new Def(0.85f, 1.00f, "Metal_Hit_Crash_199")}, // Cannonball hit
        {"ROUK_FilthSwing", new Def(0.4f, 1.00f, "Zombie Weak Death Reverse")}, // Small Filth
        {"ROUK_FilthHit", new Def(0.6f, 2.00f, "Dodge")}, // His swing lands
        {"ROUK_FilthDeath", new Def(0.35f, 1.00f, "Zombie Weak Death")}, // Small Filth died
        {"ROUK_FilthSpawn", new Def(0.6f, 1.00f, "Portal3")}, // Small Filth spawning
        {"ROUK_FilthScream", new Def(1f, 1.00f, "Screams&Shouts_human_male_093")}, // He popped
        {"ROUK_HeavySpawn", new Def(0.6f, 0.5f, "PortalHeavy")}, // Heavy enemy spawning
        {"ROUK_Shockwave", new Def(1f, 0.75f, "Impacts_PROCESSED_001")}, // Juggernaut's blast
        {"ROUK_StoneStep", new Def(0.75f, 1.00f, "stonestep")}, // Stone lids slamming
        {"ROUK_StoneStepLight", new Def(0.35f, 1.00f, "stonestep")}, // Small steps
        {"ROUK_CerberusCharge", new Def(0.8f, 1.00f, "statuecharge")}, // Cerberus
        {"ROUK_CerberusCharge2", new Def(0.65f, 1.00f, "statuecharge2")}, // Cerberus after parrying
        {"ROUK_CerberusCharge3", new Def(0.65f, 1.00f, "statuecharge3")}, // Cerberus at full charge
        {"ROUK_CerberusDash", new Def(1f, 1.00f, "Door 2 Open")}, // Cerberus gliding in
        {"ROUK_CerberusDeath", new Def(1f, 1.00f, "Statuedeath")}, // Cerberus back to stone
        {"ROUK_EnemyProjectileFire", new Def(1f, 1.00f, "Door 2 Close")}, // Magmamalleus
        {"ROUK_EnemyProjectileLoop", new Def(1f, 1.00f, "Twirling")}, // Magmamalleus
        {"ROUK_MassWindup", new Def(1f, 1.00f, "MassWindup")}, // The Mass winding up
        {"ROUK_MassBigPain", new Def(0.65f, 1.00f, "MassBigPain")},
        {"ROUK_MassRegurgitate", new Def(0.65f, 1.00f, "MassRegurgitate")}, // Spitting
        {"ROUK_MassLoop", new Def(0.5f, 1.00f, "MassLoop")}, // The Mass's grumbling
        {"ROUK_MassDeath", new Def(1f, 1.00f, "MassDeath")}, // The Mass dying
        {"ROUK_SpearShoot", new Def(0.5f, 1.00f, "harpoonShoot")}, // Aerialist
        {"ROUK_SpearHit", new Def(0.75f, 1.00f, "harpoonPierce")}, // Spear hitting flesh
        {"ROUK_SpearStop", new Def(0.75f, 1.00f, "harpoonStop")}, // Spear hitting ground
        {"Play_loader_R_shock", new Def(0.75f, 1.00f, "ElectricityBig", "nailZap")}, // Electric Pistol
        {"ROUK_ElectricLine", new Def(1f, 1.00f, "Zap").Jitter(0.10f)}, // Arcs of electricity
        {"Play_railgunner_R_fire", new Def(0.65f, 1.00f, "RailcannonFire4")}, // Ascendant / Heads Up Display
        {"Play_railgunner_R_alt_fire", new Def(0.65f, 1.00f, "RailcannonFire4")}, // Ascendant pierce shot
        {"Play_railgunner_R_gun_ready", new Def(0.35f, 1.00f, "RailcannonFullClickAndCharge")}, // Ascendant charging
        {"ROUK_RailPip", new Def(0.35f, 1.00f, "RailcannonPipClick")}, // Each pip of charge
        {"ROUK_RailFullElectric", new Def(0.35f, 1.00f, "RailcannonFull")}, // Ascendant at full charge
        {"ROUK_RailFullHarpoon", new Def(0.35f, 1.00f, "HarpoonCharged")}, // Heads Up Display at full charge
        {"ROUK_RailFullMalicious", new Def(0.45f, 2.00f, "Throat Drone Stereo")}, // Ascendant's cannon charging
        {"ROUK_RailMaliciousFire", new Def(1f, 3f, "Bluezone-Autobots-shutdown-003")}, // Cannon fires
        {"ROUK_RailMaliciousBoom", new Def(1f, 1.00f, "Explosion 1")}, // Cannon lands
        {"ROUK_RailMaliciousBoomHigh", new Def(1f, 2.00f, "Explosion 1")}, // Charger-nailed
        {"ROUK_HarpoonPierce", new Def(0.4f, 1.00f, "harpoonPierce").Jitter(0.1f)}, // Harpoon out
        {"ROUK_HarpoonStop", new Def(0.4f, 1.00f, "harpoonStop").Jitter(0.1f)}, // Harpoon stuck
        {"ROUK_DrillLoop", new Def(0.5f, 1.00f, "Drill")}, // Drill spinning
        {"Play_MULT_m1_grenade_launcher_shoot", new Def(0.85f, 1.00f, "RocketFire5").Jitter(0.1f)}, // Rocket launcher
        {"ROUK_RocketClunk", new Def(0.5f, 1.00f, "Impacts_PROCESSED_179").Jitter(0.1f)}, // Railcannon charge rack disengage
        {"ROUK_RocketLoop", new Def(0.2f, 0.5f, "RocketLoop")}, // Rocket in flight
        {"ROUK_RocketRide", new Def(0.75f, 0.5f, "Mechanism - AssaultRifle_PickUp_004")}, // Riding a rocket
        {"ROUK_Death", new Def(0.66f, 1.00f, "DeathSequence")}, // Death
        {"ROUK_ZapperLoop", new Def(0.75f, 1.00f, "ElectricitySurgeContinuous")}, // Zapping the terminals
        {"ROUK_ZapperAttach", new Def(0.66f, 2.5f, "harpoonPierce")}, // The zapper's line snapping onto its next terminal
        {"ROUK_ZapperWarning", new Def(0.85f, 1.5f, "ZapperWarning")}, // Sparkster attached to a terminal
        {"ROUK_ZapperTighten", new Def(1, 1.00f, "RopeTighten")}, // The rope pulled taut
        {"ROUK_ZapperBoost", new Def(0.85f, 1.00f, "ZapperBoost")}, // Pulling through the wall
        {"ROUK_ZapperSnap", new Def(1, 1.00f, "RopeSnap")}, // Sparkster released
        {"ROUK_ZapperBreak", new Def(0.45f, 1.00f, "sawBreak")}, // Breaking through a wall
        {"ROUK_ZapperZap", new Def(0.5f, 1.00f, "nailZap")}, // The wall's monitor zapped
        {"ROUK_Footstep", new Def(0.25f, 1.00f, "footstep_heavy1", "footstep_heavy2", "footstep_heavy3", "footstep_heavy4").Jitter(0.1f)}, // Stomps
        {"Play_MULT_m2_throw", new Def(0.85f, 0.7f, "RocketFire5").Jitter(0.1f)}, // Cannonball launcher
        {"ROUK_CannonCharge", new Def(0.4f, 1.00f, "MachinePumpLoop")}, // Cannonball charging
        {"Play_UI_cooldownRefresh", new Def(1, 1.00f, "ClockStart")}, // Cannonball charged
        {"ROUK_Unfreeze", new Def(1, 1.00f, "ClockStop")}, // Cannonball unfrozen
        {"ROUK_FreezeTick", new Def(0.5f, 1.00f, "ClockTickTock")}, // Clock ticking
        {"ROUK_FreezeWindup", new Def(0.5f, 1.00f, "ClockWindup")}, // Freeze-potential ticking
        {"ROUK_NapalmStart", new Def(1, 1.00f, "RocketSprayStart")}, // Molotov launcher
        {"ROUK_NapalmLoop", new Def(0.75f, 1.00f, "RocketSprayLoop")}, // Molotov launcher loop
        {"ROUK_GasolineFire", new Def(0.3f, 1.00f, "FireBig")}, // Napalm burning on the ground
        {"ROUK_NapalmStop", new Def(0.66f, 1.00f, "RocketSprayStop").Jitter(0.1f)}, // Napalm launcher stop
        {"ROUK_NapalmNoAmmo", new Def(0.66f, 0.5f, "Click1b")}, // Tank empty
        {"ROUK_Explosion", new Def(1f, 1.00f, "Explosion 1")}, // Big explosions
        {"Play_loader_m1_swing#Punch", new Def(0.5f, 1.00f, "PunchSwoosh").Jitter(0.1f)}, // Fist pull
        {"Play_loader_m1_swing#PunchHeavySwing", new Def(0.5f, 1.00f, "PunchSwooshHeavy").Jitter(0.1f)}, // Heavy punch pull
        {"Play_loader_m2_impact#PunchHit", new Def(0.6f, 1.00f, "punch_grit_wet_impact_05")}, // Fist impact
        {"Play_merc_sword_impact", new Def(0.6f, 1.00f, "punch_projectile")},
        {"ROUK_ParryTink", new Def(0.6f, 1.00f, "Ricochet")}, // Deflecting something
        {"ROUK_ShopClick", new Def(0.33f, 1.00f, "smileOSclick3")}, // Bonk
        {"ROUK_ShopSuccess", new Def(0.4f, 1.00f, "smileOS2Ok")}, // Items eating
        {"ROUK_ShopError", new Def(0.4f, 1.00f, "smileOS2Error")}, // Not enough money
        {"ROUK_ShopStartup", new Def(0.3f, 1.00f, "smileOS2Startup")}, // Box opening
        {"Play_loader_R_variant_slam", new Def(0.8f, 1.00f, "punch_heavy")}, // Earthshatter out (vanilla's ready chime)
        {"ROUK_KnuckleHeavy", new Def(0.8f, 1.00f, "punch_heavy 1")},// Knuckleblaster hit (vanilla's slam land)
        {"ROUK_FistReload", new Def(0.5f, 1.00f, "fistReload")}, // Knuckleblaster loading in
        {"Play_bandit2_m2_alt_throw#WhipThrow", new Def(1f, 1.00f, "Whiplash Throw Start")}, // Shoving the whiplash out
        {"ROUK_WhipThrowLoop", new Def(0.35f, 1.00f, "Whiplash Throw Loop")}, // Flying out
        {"Play_captain_m2_tazer_impact", new Def(0.65f, 1.50f, "harpoonPierce")}, // Whip latching
        {"ROUK_WhipPull", new Def(0.75f, 1.00f, "Whiplash Pull Start")}, // Pulling it back
        {"ROUK_WhipPullLoop", new Def(0.35f, 1.00f, "Whiplash Pull Loop")}, // Pulling it back
        {"ROUK_WhipWoosh", new Def(0.5f, 1.00f, "Whiplash Whoosh")}, // Whooshing
        {"ROUK_WhipPullDone", new Def(1, 2.00f, "Whiplash Catch")}, // Done pulling the whip
        {"ROUK_WhipCatch", new Def(0.65f, 1.00f, "Whiplash Catch")}, // Whip catching
        {"ROUK_WhipClink", new Def(0.65f, 1.00f, "Whiplash Clink")}, // Whip making contact
        {"Play_huntress_shift_mini_blink", new Def(0.8f, 1.00f, "Dodge3")}, // Dash
        {"ROUK_DashJump", new Def(0.8f, 1.50f, "Dodge")}, // Double Jump
        {"Play_merc_shift_start", new Def(0.4f, 1.00f, "QuickWhoosh")}, // Dash, second charge
        {"Play_loader_R_variant_whooshDown", new Def(0.5f, 1.00f, "HeavyWhoosh")}, // Earthshatter charging
        {"Play_loader_R_variant_slam#SlamLand", new Def(0.5f, 0.75f, "Impacts_PROCESSED_001", "LandingHeavy")}, // Ground pound hitting
        {"Play_UI_insufficient_funds", new Def(0.5f, 1.00f, "Error")}, // Error
        {"Play_railgunner_R_gun_swap", new Def(0.35f, 3.00f, "Impacts_SIMPLE_003")}, // Weapon switching
        {"ROUK_Jump", new Def(0.5f, 1.00f, "Bluezone-Autobots-footstep-013")}, // Jump
        {"ROUK_Land", new Def(0.5f, 1.00f, "Landing")}, // Landing
        {"ROUK_WallJump", new Def(0.5f, 1.25f, "Bluezone-Autobots-footstep-013")}, // Wall jump
    };

    static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    static readonly string[] extensions = {".wav", ".ogg", ".mp3", ".aiff"};
    /// <summary>
    /// Unscaled time before which a clip name that wasn't found is not searched again.
    /// </summary>
    static readonly Dictionary<string, float> retryAt = new Dictionary<string, float>();

    /// <summary>
    /// Music plays at half the game's music level; see MusicScale.
    /// </summary>
    internal const float MusicLevel = 0.5f;

    /// <summary>
    /// When set, this is called with the clip name and final pitch for every source made.
    /// </summary>
    internal static Action<string, float> debugClip;

    // Whether Unity's audio output runs on this machine, checked once
    static int engineState;
    internal static bool engineRunning {
        get {
            // 0 means not yet checked, 1 running, -1 not running. An output sample rate of zero
            // means Unity has no audio output. The result is kept for the session.
            if (engineState == 0) engineState = AudioSettings.outputSampleRate > 0 ? 1 : -1;
            return engineState > 0;
        }
    }

    // Whether the ULTRAKILL sounds play: enabled in the config, the assets found, and Unity's audio running.
    internal static bool unityAudio => V1Config.EnableUltrakillAudio.Value && UkAssets.UkAssetLoader.available && engineRunning;

    // Sets the listener from the game's master and sfx levels, and pauses Unity's audio while time is frozen outside a hit stop.
    internal static void UpdateVolume() {
        if (!engineRunning) return;
        float master = ReadVolume("volume_master"), sfx = ReadVolume("volume_sfx");
        // Master 80 and sfx 50 with the config volume at 1 give 0.8 × 0.5 × 1 = 0.4. Music sources
        // ignore this value, so turning the switch off leaves them audible.
        AudioListener.volume = V1Config.EnableUltrakillAudio.Value ? master * sfx * V1Config.UltrakillVolume.Value : 0;
        // Time is frozen during a hit stop too, but only other freezes pause the audio. The check
        // avoids setting the flag again on every call.
        bool photoMode = Time.timeScale <= 0 && !HitStop.active;
        if (AudioListener.pause != photoMode) AudioListener.pause = photoMode;
    }

    // Music sources ignore the listener volume, so they take the game's master and music levels themselves.
    internal static float MusicScale => MusicLevel * ReadVolume("volume_master") * ReadVolume("parent_volume_music");
    /// <summary>
    /// With master 100 and music 60, MusicScale is 0.5 × 1 × 0.6 = 0.3, and this gives 60 on the
    /// convars' 0–100 scale.
    /// </summary>
    internal static float GameMusicVolume => 100 * ReadVolume("volume_master") * ReadVolume("parent_volume_music");
    static float ReadVolume(string convar) {
        var cv = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(convar) : null;
        // Convars hold 0–100, and 150 clamps to 1. A missing console or convar, or a value that
        // doesn't parse, reads as full volume. The invariant culture lets "50.5" parse whatever
        // the locale.
        return cv == null || !float.TryParse(cv.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? 1 : Mathf.Clamp01(v / 100);
    }

    internal static AudioClip Clip(string name) {
        if (string.IsNullOrEmpty(name)) return null;
        // Found clips stay cached for the rest of the session; nothing is evicted.
        if (clips.TryGetValue(name, out var c)) return c;
        // Within two seconds of a failed search, the name returns null without searching again.
        if (retryAt.TryGetValue(name, out var at) && Time.unscaledTime < at) return null;
        // Extensions are tried in order, and the first file that loads wins.
        foreach (var ext in extensions) {
            string path = UkAssets.UkAssetLoader.FindPath(name, ext);
            if (path is null) continue;
            c = UkAssets.UkAssetLoader.Load<AudioClip>(path);
            // Starts loading the sample data ahead of the first play.
            if (c) { c.LoadAudioData(); break; }
        }
        // Falls back to any AudioClip already loaded with exactly this name.
        if (!c) foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            if (clip && clip.name == name) { c = clip; c.LoadAudioData(); break; }
        if (!c) {
            if (!retryAt.ContainsKey(name)) Plugin.Log.LogDebug($"ULTRAKILL sound not found: {name}");
            // A miss at 10 s returns null straight away until 12 s. Only the first miss is logged,
            // since the name stays in retryAt afterwards.
            retryAt[name] = Time.unscaledTime + 2f;
            return null;
        }
        clips[name] = c;
        return c;
    }

    // Whether the sound comes from a locally controlled player body; those play in 2D.
    internal static bool IsLocal(GameObject go) {
        if (!go) return false;
        var body = go.GetComponentInParent<CharacterBody>();
        // Only the body controlled on this machine counts; other players' bodies are heard in 3D.
        return body && body.isPlayerControlled && body.hasEffectiveAuthority;
    }

    // Takes a music source out of the listener volume and tracks it for hit stops.
    internal static AudioSource RegisterMusic(AudioSource src) {
        if (!src) return src;
        // Otherwise music would also be scaled by the listener volume, which carries the sfx
        // level. The set holds each source once, however often it is registered.
        src.ignoreListenerVolume = true;
        musicSources.Add(src);
        return src;
    }

    // While a hit stop lasts, the music sources are held at pitch zero, then given their pitch back.
    static readonly HashSet<AudioSource> musicSources = new HashSet<AudioSource>();
    static readonly Dictionary<AudioSource, float> stoppedPitch = new Dictionary<AudioSource, float>();
    static float musicStopEnd;
    static Coroutine musicStop;

    internal static bool musicStopped => musicStop != null;

    internal static void MusicHitStop(float seconds) {
        if (!unityAudio) return;
        // Overlapping hit stops don't add up: the stop lasts until the latest requested end. A 0.3
        // s stop at 5 s and a 0.1 s stop at 5.1 s both end at 5.3 s. Unscaled time keeps counting
        // while the time scale is zero.
        musicStopEnd = Mathf.Max(musicStopEnd, Time.unscaledTime + seconds);
        // Only one routine runs at a time; later calls just move its end.
        musicStop ??= Runner.instance.StartCoroutine(MusicStopRoutine());
    }

    static IEnumerator MusicStopRoutine() {
        // Destroyed sources are dropped first so they aren't touched.
        musicSources.RemoveWhere(s => !s);
        // Sources registered after the stop began are neither frozen nor restored.
        foreach (var src in musicSources) { stoppedPitch[src] = src.pitch; src.pitch = 0; }
        while (Time.unscaledTime < musicStopEnd) yield return null;
        // Only the ones still ours: a track that changed meanwhile brought its own state with it.
        foreach (var kv in stoppedPitch) if (kv.Key && kv.Key.pitch == 0) kv.Key.pitch = kv.Value;
        stoppedPitch.Clear();
        // Clearing this lets the next MusicHitStop start a fresh routine and turns musicStopped
        // false.
        musicStop = null;
    }

    // A 2D music source under the parent, registered as music; not started.
    internal static AudioSource MakeMusic(AudioClip clip, Transform parent, bool loop) {
        if (!unityAudio || !clip) return null;
        // Starts loading the data if needed, so it's ready when the caller plays it.
        if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        var go = new GameObject($"V1Music {clip.name}");
        go.transform.SetParent(parent, false);
        var src = go.AddComponent<AudioSource>();
        // 2D with no doppler, so position and movement don't change the music. Playing is left to
        // the caller.
        src.clip = clip; src.loop = loop; src.spatialBlend = 0;
        src.dopplerLevel = 0; src.playOnAwake = false;
        return RegisterMusic(src);
    }

    // V2's intro cue, pulled out of ULTRAKILL's soundtrack asset once.
    internal static AudioClip V2IntroCue() {
        // Tried once per session. After a failure, null comes back from then on without retrying.
        if (triedV2IntroCue) return v2IntroCue;
        triedV2IntroCue = true;
        try {
            // The asset is loaded so its clips are in memory for the search by name below.
            UkAssets.UkAssetLoader.Load<UnityEngine.Object>("Assets/Data/Soundtrack/Levels/Act 1/Limbo/Versus.asset");
            foreach (var any in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (any && any.name == "V2 Intro") { v2IntroCue = any; break; }
        } catch (Exception e) { Plugin.Log.LogWarning($"ROUK: couldn't load V2's intro cue: {e.Message}"); }
        if (!v2IntroCue) Plugin.Log.LogWarning("ROUK: V2's intro cue wasn't found.");
        return v2IntroCue;
    }
    static AudioClip v2IntroCue;
    static bool triedV2IntroCue;

    // A one-shot on the game's music level.
    internal static AudioSource PlayMusicOnce(AudioClip clip, float volume) {
        if (!unityAudio || !clip) return null;
        if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        // Volume is capped at 1: 1.5 at a MusicScale of 0.5 gives 0.75. The position is ignored
        // because the source is 2D.
        return RegisterMusic(MakeSource(clip, Mathf.Min(1, volume * MusicScale), 1, Vector3.zero, null, false, true));
    }

    static AudioSource MakeSource(AudioClip clip, float volume, float pitch,
            Vector3 position, Transform parent, bool loop, bool twoD) {
        // A missing clip gives null, which is what sends Play on to the vanilla sound.
        if (!clip) return null;
        var go = new GameObject("V1Sound");
        // With a parent, the sound sits at the parent's origin and follows it; the position only
        // counts without one.
        if (parent) go.transform.SetParent(parent, false);
        else go.transform.position = position;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.loop = loop;
        src.spatialBlend = twoD ? 0 : 1;
        // Linear rolloff: full volume within 8 units, silent past 150.
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 8;
        src.maxDistance = 150;
        src.dopplerLevel = 0;
        src.volume = volume;
        src.pitch = pitch;
        src.Play();
        // Non-looping sources remove themselves after their playing time plus a tenth of a second.
        // Pitch is taken as absolute, since negative pitch plays backwards, and floored at 0.1 so
        // that pitch zero can't make the lifetime endless. A 2 s clip at pitch 0.5 lives 4.1 s,
        // and at pitch 0 it lives 20.1 s. Looping sources are never destroyed here.
        if (!loop) UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch)) + 0.1f);
        debugClip?.Invoke(clip.name, pitch);
        return src;
    }

    // Plays the dressed-up version of a vanilla sound at the source; returns null if this one isn't dressed up.
    internal static AudioSource Play(string key, GameObject source, float volume = 1, float pitch = 1, bool absolutePitch = false) {
        if (unityAudio && defs.TryGetValue(key, out var def)) {
            // Pitch is the cue's pitch times the caller's, or the caller's alone with
            // absolutePitch. The jitter is added afterwards in both cases, so a cue at 1.0 with
            // jitter 0.1 played at pitch 1.2 comes out between 1.1 and 1.3.
            float p = (absolutePitch ? pitch : def.pitch * pitch) + (def.pitchJitter > 0f ? UnityEngine.Random.Range(-def.pitchJitter, def.pitchJitter) : 0f);
            var src = MakeSource(Clip(def.clips[UnityEngine.Random.Range(0, def.clips.Length)]), def.volume * volume, p,
                source ? source.transform.position : Vector3.zero, null, false, IsLocal(source));
            if (src) return src;
        }
        // Not dressed up: play the vanilla sound, without any "#" variant suffix.
        if (source && !string.IsNullOrEmpty(key) && key.StartsWith("Play_"))
            Util.PlaySound(key.Split('#')[0], source);
        return null;
    }

    internal static AudioSource PlayAt(string key, Vector3 position, float volume = 1) {
        if (!unityAudio || !defs.TryGetValue(key, out var def)) return null;
        // Always 3D, with no vanilla fallback.
        float p = def.pitch + (def.pitchJitter > 0f ? UnityEngine.Random.Range(-def.pitchJitter, def.pitchJitter) : 0f);
        return MakeSource(Clip(def.clips[UnityEngine.Random.Range(0, def.clips.Length)]), def.volume * volume, p, position, null, false, false);
    }

    /// <summary>
    /// Plays a clip directly, outside the cue table, so no cue volume, pitch or jitter applies.
    /// </summary>
    internal static AudioSource PlayClip(AudioClip clip, Vector3 position, float volume, float pitch, bool twoD = false) {
        if (!unityAudio || !clip) return null;
        if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        return MakeSource(clip, volume, pitch, position, null, false, twoD);
    }

    internal static void PlayDelayed(string key, GameObject source, float delay,
            float volume = 1, float pitch = 1, bool absolutePitch = false) {
        // With the ULTRAKILL sounds off, this returns without playing anything, not even the
        // vanilla sound.
        if (!unityAudio) return;
        // A zero or negative delay plays at once.
        if (delay <= 0) { Play(key, source, volume, pitch, absolutePitch); return; }
        Runner.instance.StartCoroutine(Delayed(key, source, delay, volume, pitch, absolutePitch));
    }

    static IEnumerator Delayed(string key, GameObject source, float delay,
            float volume, float pitch, bool absolutePitch) {
        // WaitForSeconds counts scaled time, so the delay stretches with slow motion and holds
        // while time is frozen.
        yield return new WaitForSeconds(delay);
        // Skipped if the source was destroyed while waiting.
        if (source) Play(key, source, volume, pitch, absolutePitch);
    }

    // A looped bed for a weapon; the returned player (optionally cleared with StopLoop) lives under the parent.
    internal static AudioSource StartLoop(string key, Transform parent, float pitch = 1, float volume = 1, bool absolutePitch = false) {
        if (!unityAudio || !parent || !defs.TryGetValue(key, out var def)) return null;
        // Loops always use the first clip and no jitter. The source is a child of the parent, so
        // it follows the parent and goes when the parent is destroyed.
        return MakeSource(Clip(def.clips[0]), def.volume * volume, absolutePitch ? pitch : def.pitch * pitch,
            parent.position, parent, true, IsLocal(parent.gameObject));
    }

    internal static float BaseVolume(string key) =>
        defs.TryGetValue(key, out var def) ? def.volume : 1;

    internal static void StopLoop(ref AudioSource loop) {
        // Also clears the caller's field, so a second call does nothing.
        if (loop) UnityEngine.Object.Destroy(loop.gameObject);
        loop = null;
    }

    internal static void AttachLoop(GameObject ghost, string key) { if (ghost) ghost.AddComponent<GhostLoop>().key = key; }
    internal static void AttachOneShot(GameObject ghost, string key) { if (ghost) ghost.AddComponent<GhostOneShot>().key = key; }

    class GhostLoop : MonoBehaviour {
        public string key;
        AudioSource loop;
        void OnEnable() { loop = StartLoop(key, transform); }
        /// <summary>
        /// The loop stops whenever the ghost is disabled or destroyed, and starts again on each
        /// enable.
        /// </summary>
        void OnDisable() { StopLoop(ref loop); }
    }

    class GhostOneShot : MonoBehaviour {
        public string key;
        void OnEnable() { PlayAt(key, transform.position); }
    }

    // Runs the coroutines from a host that survives scene loads
    internal class Runner : MonoBehaviour {
        static Runner _instance;
        internal static Runner instance {
            get {
                // Unity's null check also recreates the host if it was destroyed.
                if (!_instance) {
                    var go = new GameObject("ROUK_SoundRunner");
                    // Kept across scene loads, so delayed sounds and music stops aren't cut off by
                    // a scene change.
                    GameObject.DontDestroyOnLoad(go);
                    _instance = go.AddComponent<Runner>();
                }
                return _instance;
            }
        }
    }
}
