/*
 * Plays this mod's ULTRAKILL sound effects and music through Unity AudioSources, and for "Play_"
 * keys falls back to the game's own sound events when nothing was played. A sound key is looked up
 * in a fixed table giving clip names, volume, pitch and pitch jitter. Clips load lazily from the
 * asset bundle and are cached, and each playback spawns its own GameObject carrying an
 * AudioSource. UpdateVolume drives the listener volume from the game's convars; music sources opt
 * out of that, are scaled separately, and can be frozen during hit-stop. Delayed sounds and music
 * freezes run as coroutines on one persistent Runner object, created on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ROUK.Common
{
    /// <summary>
    /// All state is static and shared by every caller: the engine check, the clip cache and retry
    /// times, the registered music sources and the active music freeze.
    /// </summary>
    static class V1Sound
    {
        // === Unity audio engine presence check ===========================
        // A positive output sample rate means Unity's audio output is up.
        // The result is cached after the first check.

        static int engineState;

        /// <summary>
        /// engineState is 0 until the first read, then 1 or -1. The sample rate is read only once,
        /// so an engine that was down at that moment keeps reading as down afterwards.
        /// </summary>
        public static bool engineRunning
        {
            get
            {
                if (engineState == 0) engineState = AudioSettings.outputSampleRate > 0 ? 1 : -1;
                return engineState > 0;
            }
        }

        // ULTRAKILL sounds should play: the options toggle is on, the
        // content bundle is loaded, and Unity's engine is up.
        public static bool unityAudio
        {
            // The playback methods below check this first and return null or do nothing when it is
            // false. Play can still reach the vanilla event in that case.
            get { return V1Config.EnableUltrakillAudio.Value && UkAssets.UkAssetLoader.available && engineRunning; }
        }

        // === Volume mapping ==============================================
        // The listener volume follows the game's own master and sfx
        // settings (read live from its convars), scaled by our own
        // volume option:
        //   AudioListener.volume = master x sfx x UltrakillVolume
        public static void UpdateVolume()
        {
            // With no audio output there is no listener to drive, so volume and pause state are
            // left untouched.
            if (!engineRunning) return;
            float master = ReadVolume("volume_master"), sfx = ReadVolume("volume_sfx");
            // With the toggle on, master 0.8, sfx 0.5 and UltrakillVolume 1 give a listener volume
            // of 0.4. With the toggle off the listener is muted. Registered music is not affected,
            // because it ignores the listener volume.
            AudioListener.volume = V1Config.EnableUltrakillAudio.Value
                ? master * sfx * V1Config.UltrakillVolume.Value
                : 0f;
            // Game paused (and not in hit-stop) -> the Unity output is paused too.
            bool paused = Time.timeScale <= 0f && !HitStop.active;
            // Pause is written only when it changes. A timeScale of 0 during hit-stop keeps the
            // output running, so the stop itself can still be heard.
            if (AudioListener.pause != paused) AudioListener.pause = paused;
        }

        // Hit-stop freezes the registered music sources by zeroing their
        // pitch until the stop ends, then restores the saved pitch.
        static float musicStopEnd;
        /// <summary>
        /// Non-null exactly while MusicStopRoutine is running; it is cleared as that routine's last
        /// step.
        /// </summary>
        static Coroutine musicStop;
        public static bool musicStopped
        {
            get { return musicStop != null; }
        }
        /// <summary>
        /// Calls only extend the freeze, never shorten it. If the end is at 10.0 and a call comes
        /// at 9.8 with 0.1 s, the end stays at 10.0; with 0.5 s it moves to 10.3. A call made while
        /// the routine is already running only pushes the end time, so a single coroutine serves
        /// overlapping stops.
        /// </summary>
        public static void MusicHitStop(float seconds)
        {
            if (!unityAudio) return;
            musicStopEnd = Mathf.Max(musicStopEnd, Time.unscaledTime + seconds);
            if (musicStop == null)
                musicStop = Runner.instance.StartCoroutine(MusicStopRoutine());
        }
        /// <summary>
        /// Only sources registered before the freeze starts get frozen. The wait uses unscaled
        /// time, so the freeze still ends while timeScale is 0.
        /// </summary>
        static IEnumerator MusicStopRoutine()
        {
            // Destroyed sources compare as null under Unity's check and are pruned here, before
            // their pitch is read.
            musicSources.RemoveWhere(delegate (AudioSource s) { return !s; });
            foreach (AudioSource s in musicSources)
            {
                stoppedPitch[s] = s.pitch;
                s.pitch = 0f;
            }
            // musicStopEnd can keep moving while this loop waits, which is how later MusicHitStop
            // calls lengthen the freeze.
            while (Time.unscaledTime < musicStopEnd)
                yield return null;
            foreach (KeyValuePair<AudioSource, float> kvp in stoppedPitch)
                if (kvp.Key && kvp.Key.pitch == 0f) kvp.Key.pitch = kvp.Value;
            // Clearing the saved pitches before nulling musicStop lets the next MusicHitStop start
            // a fresh routine with an empty table.
            stoppedPitch.Clear();
            musicStop = null;
        }
        // A 2D music source parented to `parent`, registered as music so it
        // ignores the listener volume. Not started here.
        public static AudioSource MakeMusic(AudioClip clip, Transform parent, bool loop)
        {
            // Audio data is loaded up front if needed, so the first Play on the returned source
            // doesn't wait for it.
            if (!unityAudio || !clip) return null;
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            GameObject g = new GameObject("V1Music " + clip.name);
            // Passing false keeps the local transform, so the new object sits at the parent's
            // origin and moves with it.
            g.transform.SetParent(parent, false);
            AudioSource s = g.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = loop;
            s.spatialBlend = 0f; s.dopplerLevel = 0f;
            s.playOnAwake = false;
            // Returned through RegisterMusic, so the caller gets the same source, now exempt from
            // listener volume and included in hit-stop freezes.
            return RegisterMusic(s);
        }

        // V2's intro cue: loads the soundtrack asset that holds it, then
        // finds the clip by name. Tried once; the result is cached.
        static AudioClip v2IntroCue;
        static bool triedV2IntroCue;
        public static AudioClip V2IntroCue()
        {
            // triedV2IntroCue is set before the attempt, so a failed load or search is not
            // repeated and every later call returns null.
            if (triedV2IntroCue) return v2IntroCue;
            triedV2IntroCue = true;
            try
            {
                // The loaded object is not kept. Loading it only brings the clip into memory so
                // the scan below can find it among all loaded AudioClips.
                UkAssets.UkAssetLoader.Load<UnityEngine.Object>("Assets/Data/Soundtrack/Levels/Act 1/Limbo/Versus.asset");
                foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
                    if (c && c.name == "V2 Intro") { v2IntroCue = c; break; }
            }
            catch (Exception e)
            {
                // After an exception the cue is still null, so the "wasn't found" warning below is
                // logged as well.
                Plugin.Log.LogWarning("ROUK: couldn't load V2's intro cue: " + e.Message);
            }
            if (!v2IntroCue) Plugin.Log.LogWarning("ROUK: V2's intro cue wasn't found.");
            return v2IntroCue;
        }

        // Plays a music clip once as a 2D source at the game's music volume.
        public static AudioSource PlayMusicOnce(AudioClip clip, float volume)
        {
            if (!unityAudio || !clip) return null;
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            // volume is multiplied by the game's master and music settings and capped at 1. For
            // example, volume 1.5 with master 0.8 and music 0.5 gives 0.6. The scaling is applied
            // here because registered music ignores the listener volume. The source is 2D and
            // non-looping, so its position is irrelevant and it destroys itself when the clip
            // ends.
            return RegisterMusic(MakeSource(clip, Mathf.Min(1f, volume * MusicScale), 1f, Vector3.zero, null, false, true));
        }

        // === Softcode ====================================================
        // name -> clip + mix. Keys are the game's sound event names (with
        // an optional "#variant" suffix) or our own ROUK_ names.
        struct Def
        {
            /// <summary>
            /// Candidate clip names. Play and PlayAt pick one at random per call, while StartLoop
            /// always uses the first.
            /// </summary>
            public string[] clips;
            /// <summary>
            /// Multiplied by the caller's volume.
            /// </summary>
            public float volume;
            /// <summary>
            /// Multiplied by the caller's pitch unless absolutePitch is set.
            /// </summary>
            public float pitch;
            public float pitchJitter; // +/- random on pitch, cheap variety
            public Def(float volume, float pitch, params string[] clips)
            {
                // pitchJitter starts at 0, meaning no random offset, until Jitter is called.
                this.clips = clips; this.volume = volume; this.pitch = pitch;
                this.pitchJitter = 0f;
            }
            /// <summary>
            /// Def is a struct, so this sets the field on the value it is called on and returns
            /// that value. That lets a table entry be built and jittered in one expression.
            /// </summary>
            public Def Jitter(float amount) { this.pitchJitter = amount; return this; }
        }
        /// <summary>
        /// Entries use the indexer, so a repeated key would silently keep its last value rather
        /// than throw. Several keys share one clip with a different volume or pitch, for example
        /// "coinflip" at pitch 1, 1.25 and 1.1.
        /// </summary>
        static readonly Dictionary<string, Def> defs = new Dictionary<string, Def>
        {
            // Revolver
            ["Play_bandit2_m1_rifle"] = new Def(0.55f, 1f,           
            "Shoot1c4").Jitter(0.1f),
            ["ROUK_RevolverMarksman"] = new Def(0.55f, 1f,
            "Shoot1c3").Jitter(0.1f),
            ["Play_bandit2_m1_rifle#SlabShot"] = new Def(0.55f, 1f,
            "AltRevolverShoot1D").Jitter(0.1f),
            ["Play_railgunner_m2_fire"] = new Def(0.5f, 1f, 
            "Shoot2b3"),
            ["ROUK_SlabSuper"] = new Def(0.5f, 1f,
            "AltRevolverShoot2D"),
            ["Play_captain_m1_chargeStart"] = new Def(0.25f, 0.5f,
            "PierceCharge"),
            ["ROUK_BatteryCharging"] = new Def(0.55f, 1f,
            "Charging"),
            ["ROUK_ChargedBeep"] = new Def(0.2f, 1f,
            "BeepBeep_high"),
            ["ROUK_TwirlLoop"] = new Def(0.25f, 1f,
            "Twirling"),
            ["Play_railgunner_m2_alt_fire"] = new Def(0.75f, 1f,
            "TwirlShot"),
            ["ROUK_QuickTwirl"] = new Def(1f, 1f,
            "QuickTwirl"),
            // Coins
            ["Play_bandit2_m2_alt_throw"] = new Def(1f, 1f,
            "coinflip"),
            ["ROUK_CoinSpin"] = new Def(0.1f, 1f,
            "coinspin"),
            ["ROUK_CoinFlash"] = new Def(0.5f, 1.25f,
            "coinflip"),
            ["ROUK_CoinCharge"] = new Def(0.25f, 2f,
            "coinflashloop"),
            ["Play_railgunner_m2_headshot"] = new Def(0.35f, 0.65f, 
            "Ricochet"),
            ["ROUK_NailHitWall"] = new Def(0.2f, 1f,
            "Ricochet").Jitter(0.1f),
            ["ROUK_BeamRicochet"] = new Def(0.5f, 1f,
            "Ricochet").Jitter(0.1f),
            ["ROUK_CoinHitRing"] = new Def(1f, 1.1f,
            "coinflip"),
            ["ROUK_CoinBreak"] = new Def(0.5f, 1f,
            "319630__vehicle__coinflip-01"),
            // Shotgun
            ["Play_bandit2_m1_shotgun"] = new Def(0.45f, 1f,
            "Steampunk Weapons - Shotgun 2 - Shot - 03"),
            ["Play_captain_m1_shotgun_shootTight"] = new Def(0.45f, 0.8f,
            "Steampunk Weapons - Shotgun 2 - Shot - 03"),
            ["ROUK_GrenadeLaunch"] = new Def(0.45f, 1f,
            "Steampunk Weapons - Shotgun 2 - Shot - 05"),
            //Shotty pumps
            ["Play_bandit2_m1_reload_bullet"] = new Def(1f, 1f,
            "shotgunpump1").Jitter(0.05f),
            ["ROUK_Pump2"] = new Def(1f, 1f,
            "shotgunpump2").Jitter(0.05f),
            ["ROUK_PumpCharge"] = new Def(0.45f, 1f,
            "pumpCharge"),
            ["ROUK_WarningBeep"] = new Def(0.25f, 1f,
            "CSFX-2_Mechanics_45"),
            ["ROUK_ShotgunHeat"] = new Def(0.25f, 1f,
            "Mechanism -  Designed Mega Steam Lever-002"),
            ["ROUK_ShotgunClick"] = new Def(0.5f, 1f,
            "Mechanism -  Designed Mega Steam Lever-004b").Jitter(0.05f),
            ["ROUK_ShotgunClickCharge"] = new Def(0.5f, 1f,
            "Mechanism -  Designed Mega Steam Lever-005b").Jitter(0.05f),
            ["ROUK_ShotgunSmack"] = new Def(0.75f, 2.1f,
            "click").Jitter(0.1f),
            ["ROUK_CoreCharge"] = new Def(0.5f, 1f,
            "electricCharge"), 
            // Chainsaw
            ["ROUK_ChainsawCharge"] = new Def(0.5f, 1f, 
            "ChainsawLoop"),
            ["ROUK_ChainsawIdle"] = new Def(0.35f, 1f, 
            "ChainsawIdle"),
            ["ROUK_ChainsawLoop"] = new Def(0.75f, 1f, 
            "ChainsawLoop"),
            ["Play_commando_M2_grenade_throw"] = new Def(0.45f, 1f,
            "Steampunk Weapons - Shotgun 2 - Shot - 05"),
            ["Play_MULT_m1_sawblade_start"] = new Def(0.45f, 1f,
            "Steampunk Weapons - Shotgun 2 - Shot - 05"),
            // Hammer
            ["Play_loader_m1_swing"] = new Def(1f, 1f,
            "HammerPull"), 
            ["ROUK_HammerMotor"] = new Def(1f, 1f,
            "HammerMotorLoop"),
            ["Play_loader_m2_impact"] = new Def(1f, 1f,
            "HammerImpact"), 
            ["ROUK_HammerHitLight"] = new Def(1f, 1f,
            "HammerExplosion1"), 
            ["ROUK_HammerHitMedium"] = new Def(1f, 1f,
            "HammerExplosion2"), 
            ["ROUK_HammerHitHeavy"] = new Def(1f, 1f,
            "HammerExplosion3"), 
            ["ROUK_HammerOverheat"] = new Def(0.75f, 0.75f,
            "steamLoop3"), 
            ["ROUK_HammerNadeReady"] = new Def(0.75f, 1f,
            "HammerNadeReady"), 
            // Nailgun
            ["Play_MULT_m1_smg_shoot"] = new Def(0.65f, 1f,
            "MachineGun3B"),
            ["Play_MULT_m1_sawblade_start#SawShot"] = new Def(0.45f, 1f, 
            "PlasmaFire"),
            ["ROUK_SawShotHeated"] = new Def(0.25f, 1f, 
            "harpoonShoot"),
            ["Play_engi_M2_throw"] = new Def(0.35f, 1f, 
            "harpoonShoot"),
            ["ROUK_NailNoAmmo"] = new Def(0.5f, 3f,
            "click"),
            ["ROUK_NailLastShot"] = new Def(0.5f, 1.25f,
            "harpoonStop"),
            ["ROUK_BarrelSpin"] = new Def(0.2f, 1f,
            "MachineGunSpin"),
            ["Play_MULT_R_variant_activate"] = new Def(0.75f, 2f,
            "steamLoop3"),
            ["ROUK_SawSnap"] = new Def(0.5f, 1f,
            "RevolverClick"),
            // Railcannon
            ["Play_loader_R_shock"] = new Def(0.75f, 1f,
            "ElectricityBig", "nailZap"),
            ["Play_railgunner_R_fire"] = new Def(0.65f, 1f,
            "RailcannonFire4"),
            ["Play_railgunner_R_alt_fire"] = new Def(0.65f, 1f,
            "RailcannonFire4"),
            ["Play_railgunner_R_gun_ready"] =  new Def(0.35f, 1f,
             "RailcannonFullClickAndCharge"),
            ["ROUK_RailPip"] = new Def(0.35f, 1f,
            "RailcannonPipClick"),
            ["ROUK_RailFullElectric"] = new Def(0.35f, 1f,
            "RailcannonFull"),
            ["ROUK_RailFullHarpoon"] = new Def(0.35f, 1f,
            "HarpoonCharged"),
            ["ROUK_RailFullMalicious"] = new Def(0.45f, 2f,
            "Throat Drone Stereo"),
            ["ROUK_RailMaliciousFire"] = new Def(1f, 3f,
            "Bluezone-Autobots-shutdown-003"), 
            ["ROUK_RailMaliciousBoom"] = new Def(1f, 1f,
            "Explosion 1"),
            ["ROUK_RailMaliciousBoomHigh"] = new Def(1f, 2f,
            "Explosion 1"),
            ["ROUK_HarpoonPierce"] = new Def(0.4f, 1f,
            "harpoonPierce").Jitter(0.1f),
            ["ROUK_HarpoonStop"] = new Def(0.4f, 1f,
            "harpoonStop").Jitter(0.1f),
            ["ROUK_DrillLoop"] = new Def(0.5f, 1f,
            "Drill"), 
            // Rocket launcher
            ["Play_MULT_m1_grenade_launcher_shoot"] = new Def(0.85f, 1f,
            "RocketFire5").Jitter(0.1f), 
            ["ROUK_RocketClunk"] = new Def(0.5f, 1f,
            "Impacts_PROCESSED_179").Jitter(0.1f), 
            ["ROUK_RocketLoop"] = new Def(0.2f, 0.5f,
            "RocketLoop"),
            ["ROUK_RocketRide"] = new Def(0.75f, 0.5f,
            "Mechanism - AssaultRifle_PickUp_004"),
            ["ROUK_Death"] = new Def(0.66f, 1f,
            "DeathSequence"),
            ["ROUK_ZapperLoop"] = new Def(0.75f, 1f,
            "ElectricitySurgeContinuous"),
            ["ROUK_ZapperAttach"] = new Def(0.66f, 2.5f,
            "harpoonPierce"),
            ["ROUK_ZapperWarning"] = new Def(0.85f, 1.5f,
            "ZapperWarning"),
            ["ROUK_ZapperTighten"] = new Def(1f, 1f,
            "RopeTighten"),
            ["ROUK_ZapperBoost"] = new Def(0.85f, 1f,
            "ZapperBoost"),
            ["ROUK_ZapperSnap"] = new Def(1f, 1f,
            "RopeSnap"),
            ["ROUK_ZapperBreak"] = new Def(0.45f, 1f,
            "sawBreak"),
            ["ROUK_ZapperZap"] = new Def(0.5f, 1f,
            "nailZap"),
            // Footsteps, one of four picked at random.
            ["ROUK_Footstep"] = new Def(0.25f, 1f,
            "footstep_heavy1", "footstep_heavy2", "footstep_heavy3", "footstep_heavy4").Jitter(0.1f),
            ["Play_MULT_m2_throw"] = new Def(0.85f, 0.7f,
            "RocketFire5").Jitter(0.1f),
            ["ROUK_CannonCharge"] = new Def(0.4f, 1f,
            "MachinePumpLoop"),
            // Freeze
            ["Play_UI_cooldownRefresh"] = new Def(1f, 1f,
            "ClockStart"),
            ["ROUK_Unfreeze"] = new Def(1f, 1f,
            "ClockStop"),
            ["ROUK_FreezeTick"] = new Def(0.5f, 1f,
            "ClockTickTock"),
            ["ROUK_FreezeWindup"] = new Def(0.5f, 1f,
            "ClockWindup"),
            // Napalm
            ["ROUK_NapalmStart"] = new Def(1f, 1f,
            "RocketSprayStart"),
            ["ROUK_NapalmLoop"] = new Def(0.75f, 1f,
            "RocketSprayLoop"),
            ["ROUK_NapalmStop"] = new Def(0.66f, 1f,
            "RocketSprayStop").Jitter(0.1f),
            ["ROUK_NapalmNoAmmo"] = new Def(0.66f, 0.5f,
            "Click1b"),
            ["ROUK_Explosion"] = new Def(1f, 1f,
            "Explosion 1"),
            // Punches
            ["Play_loader_m1_swing#Punch"] = new Def(0.5f, 1f,
            "PunchSwoosh").Jitter(0.1f),
            ["Play_loader_m1_swing#PunchHeavySwing"] = new Def(0.5f, 1f,
            "PunchSwooshHeavy").Jitter(0.1f),
            ["Play_loader_m2_impact#PunchHit"] = new Def(0.6f, 1f,
            "punch_grit_wet_impact_05"),
            ["Play_merc_sword_impact"] = new Def(0.6f, 1f,
            "punch_projectile"),
            ["ROUK_ParryTink"] = new Def(0.6f, 1f,
            "Ricochet"),
            // Shop
            ["ROUK_ShopClick"] = new Def(0.33f, 1f,
            "smileOSclick3"),
            ["ROUK_ShopSuccess"] = new Def(0.4f, 1f,
            "smileOS2Ok"),
            ["ROUK_ShopError"] = new Def(0.4f, 1f,
            "smileOS2Error"),
            ["ROUK_ShopStartup"] = new Def(0.3f, 1f,
            "smileOS2Startup"),
            // Heavy punches
            ["Play_loader_R_variant_slam"] = new Def(0.8f, 1f,
            "punch_heavy"),
            ["ROUK_KnuckleHeavy"] = new Def(0.8f, 1f,
            "punch_heavy 1"),
            ["ROUK_FistReload"] = new Def(0.5f, 1f,
             "fistReload"),
            // Whiplash
            ["Play_bandit2_m2_alt_throw#WhipThrow"] = new Def(1f, 1f,
            "Whiplash Throw Start"),
            ["ROUK_WhipThrowLoop"] = new Def(0.35f, 1f,
            "Whiplash Throw Loop"),
            ["Play_captain_m2_tazer_impact"] = new Def(0.65f, 1.5f,
            "harpoonPierce"),
            ["ROUK_WhipPull"] = new Def(0.75f, 1f,
            "Whiplash Pull Start"),
            ["ROUK_WhipPullLoop"] = new Def(0.35f, 1f,
            "Whiplash Pull Loop"),
            ["ROUK_WhipWoosh"] = new Def(0.5f, 1f,
            "Whiplash Whoosh"),
            ["ROUK_WhipPullDone"] = new Def(1f, 2f,
            "Whiplash Catch"),
            ["ROUK_WhipCatch"] = new Def(0.65f, 1f,
            "Whiplash Catch"),
            ["ROUK_WhipClink"] = new Def(0.65f, 1f,
            "Whiplash Clink"),
            // Movement
            ["Play_huntress_shift_mini_blink"] = new Def(0.8f, 1f,
            "Dodge3"),
            ["ROUK_DashJump"] = new Def(0.8f, 1.5f,
            "Dodge"),
            ["Play_merc_shift_start"] = new Def(0.4f, 1f,
            "QuickWhoosh"),
            ["Play_loader_R_variant_whooshDown"] = new Def(0.5f, 1f,
            "HeavyWhoosh"),
            ["Play_loader_R_variant_slam#SlamLand"] = new Def(0.5f, 0.75f,
            "Impacts_PROCESSED_001", "LandingHeavy"),
            ["Play_UI_insufficient_funds"] = new Def(0.5f, 1f,
            "Error"),
            ["Play_railgunner_R_gun_swap"] = new Def(0.35f, 3f, 
            "Impacts_SIMPLE_003"),
            ["ROUK_Jump"] = new Def(0.5f, 1f, 
            "Bluezone-Autobots-footstep-013"),
            ["ROUK_Land"] = new Def(0.5f, 1f,
            "Landing"),
            ["ROUK_WallJump"] = new Def(0.5f, 1.25f,
            "Bluezone-Autobots-footstep-013"),
        };

        // === Loading =====================================================
        // AudioClips load on demand by file name from the asset bundle,
        // then are cached by name. Extensions are tried in order; a miss
        // logs once and is retried after a short wait.
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Tried in this order; the first extension with a path that loads a clip wins.
        /// </summary>
        static readonly string[] extensions = new[] { ".wav", ".ogg", ".mp3", ".aiff" };
        /// <summary>
        /// Name to the unscaled time before which a missed name is not searched again.
        /// </summary>
        static readonly Dictionary<string, float> retryAt = new Dictionary<string, float>();

        public static AudioClip Clip(string name)
        {
            // A null or empty name returns null before any lookup or logging.
            if (string.IsNullOrEmpty(name)) return null;
            AudioClip c;
            // TryGetValue leaves c null on a miss, which the checks below rely on when no path is
            // found.
            if (clips.TryGetValue(name, out c)) return c;
            // A miss lapses after 2s of unscaled time, so a timeScale 0 pause doesn't stall the recheck.
            float t;
            // A name that missed at t = 5 returns null straight away until t = 7; the first call
            // after that runs the full search again.
            if (retryAt.TryGetValue(name, out t) && Time.unscaledTime < t) return null;
            foreach (string ext in extensions)
            {
                string path = UkAssets.UkAssetLoader.FindPath(name, ext, null);
                if (path == null) continue;
                c = UkAssets.UkAssetLoader.Load<AudioClip>(path);
                // The first loaded clip ends the extension loop and has its sample data loaded.
                if (c) { c.LoadAudioData(); break; }
            }
            // Last resort: any already loaded clip with that name.
            if (!c)
            {
                foreach (AudioClip probe in Resources.FindObjectsOfTypeAll<AudioClip>())
                    if (probe && probe.name == name) { c = probe; c.LoadAudioData(); break; }
            }
            if (!c)
            {
                // A debug line is logged only on the first miss for a name; retries that keep
                // failing just push the retry time forward.
                if (!retryAt.ContainsKey(name)) Plugin.Log.LogDebug("ULTRAKILL sound not found: " + name);
                retryAt[name] = Time.unscaledTime + 2f;
                return null;
            }
            // A found clip is cached for good and is returned from the dictionary before the retry
            // table is consulted again.
            clips[name] = c;
            return c;
        }

        // True when the object belongs to a player-controlled body this
        // machine has authority over; such sounds play 2D.
        public static bool IsLocal(GameObject go)
        {
            // A destroyed or null object counts as not local, so sounds attached to it play in 3D.
            if (!go) return false;
            // GetComponentInParent searches the object itself and then its ancestors, so child
            // objects of a body count too.
            CharacterBody body = go.GetComponentInParent<CharacterBody>();
            return body && body.isPlayerControlled && body.hasEffectiveAuthority;
        }

        // Registered music sources ignore the listener volume and are
        // frozen by MusicHitStop.
        static readonly HashSet<AudioSource> musicSources = new HashSet<AudioSource>();
        static readonly Dictionary<AudioSource, float> stoppedPitch = new Dictionary<AudioSource, float>();

        public static AudioSource RegisterMusic(AudioSource src)
        {
            // A null or destroyed source is passed straight back without being registered.
            if (!src) return src;
            // Exempts the source from the master × sfx × UltrakillVolume listener volume. Callers
            // scale it with MusicScale instead.
            src.ignoreListenerVolume = true;
            musicSources.Add(src);
            return src;
        }
        public static float MusicScale
        {
            // Master 0.8 and music 0.5 give 0.4, used as a 0..1 volume multiplier.
            get { return ReadVolume("volume_master") * ReadVolume("parent_volume_music"); }
        }
        public static float GameMusicVolume
        {
            // The same product as MusicScale on a 0..100 scale, so master 0.8 and music 0.5 give
            // 40.
            get { return 100f * ReadVolume("volume_master") * ReadVolume("parent_volume_music"); }
        }

        // The game's settings, read straight from its ConVars (0..100 ->
        // 0..1). Missing or unparsable values count as full volume.
        static float ReadVolume(string convar)
        {
            // Before the console exists the convar is treated as missing, which means full volume.
            var v = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(convar) : null;
            float f;
            // Parsed with the invariant culture, so "75.5" reads the same under every system
            // locale.
            if (v == null || !float.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f)) return 1f;
            // "75" gives 0.75. Values above 100 clamp to 1 and negative values clamp to 0.
            return Mathf.Clamp01(f / 100f);
        }

        // Spawns an object with a 2D/3D AudioSource and plays the clip.
        // Non-looping sources destroy themselves when the clip ends.
        // Parented to `parent` if given, else placed at `position`.
        static AudioSource MakeSource(AudioClip clip, float volume, float pitch, Vector3 position, Transform parent, bool loop, bool twoD)
        {
            if (!clip) return null;
            GameObject g = new GameObject("V1Sound");
            // With a parent the object sits at the parent's origin and follows it, and position is
            // ignored. Without one it is placed at position in world space.
            if (parent) g.transform.SetParent(parent, false); else g.transform.position = position;
            AudioSource s = g.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = loop;
            // twoD gives a 0 spatial blend, so the sound plays at full level whatever the
            // distance. Otherwise the linear rolloff below applies between 8 and 150 units.
            s.spatialBlend = twoD ? 0f : 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 8f;
            s.maxDistance = 150f;
            s.dopplerLevel = 0f;
            s.volume = volume; s.pitch = pitch;
            s.Play();
            // The lifetime is the clip length divided by |pitch| plus 0.1 s. A 2 s clip at pitch
            // 0.5 lives 4.1 s. Pitch near 0 is floored at 0.1, so the object is still destroyed
            // eventually. Looping sources are never destroyed here; callers end them with
            // StopLoop.
            if (!loop) UnityEngine.Object.Destroy(g, clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch)) + 0.1f);
            return s;
        }

        // Softcode playback. Returns the routed source; if nothing was
        // played, a "Play_" key falls back to the game's own sound event
        // (without the "#variant" suffix). `source` positions the emitter.
        public static AudioSource Play(string key, GameObject source, float volume = 1f, float pitch = 1f, bool absolutePitch = false)
        {
            if (unityAudio)
            {
                Def d;
                if (defs.TryGetValue(key, out d))
                {
                    // With def pitch 1, caller pitch 1.2 and jitter 0.1, the result falls between
                    // 1.1 and 1.3. absolutePitch uses the caller's pitch in place of def pitch ×
                    // pitch, and jitter is still added.
                    float p = (absolutePitch ? pitch : d.pitch * pitch) + (d.pitchJitter > 0 ? UnityEngine.Random.Range(-d.pitchJitter, d.pitchJitter) : 0f);
                    // The integer Random.Range excludes its upper bound, so any clip in the list
                    // can be chosen. A clip that fails to load makes MakeSource return null, which
                    // leads to the fallback below.
                    AudioSource s = MakeSource(Clip(d.clips[UnityEngine.Random.Range(0, d.clips.Length)]), d.volume * volume, p,
                        (source ? source.transform.position : Vector3.zero), null, false, IsLocal(source));
                    if (s) return s;
                }
            }
            // Reached when audio is off, the key is unknown, or the clip is missing.
            // "Play_loader_m1_swing#Punch" falls back to "Play_loader_m1_swing". The vanilla path
            // returns null even when it plays, and "ROUK_" keys have no fallback.
            if (source && !string.IsNullOrEmpty(key) && key.StartsWith("Play_"))
                RoR2.Util.PlaySound(key.Split('#')[0], source);
            return null;
        }

        // Unparented 3D one-shot at a world position. No vanilla fallback.
        public static AudioSource PlayAt(string key, Vector3 position, float volume = 1f)
        {
            Def d;
            if (!unityAudio || !defs.TryGetValue(key, out d)) return null;
            // PlayAt takes no caller pitch, so only the def pitch and its jitter apply. The sound
            // is always 3D.
            float p = d.pitch + (d.pitchJitter > 0 ? UnityEngine.Random.Range(-d.pitchJitter, d.pitchJitter) : 0f);
            return MakeSource(Clip(d.clips[UnityEngine.Random.Range(0, d.clips.Length)]), d.volume * volume, p,
                position, null, false, false);
        }

        // Play a specific clip exactly once (for callers holding their own clip, not a def).
        public static AudioSource PlayClip(AudioClip clip, Vector3 position, float volume, float pitch, bool twoD = false)
        {
            if (!unityAudio || !clip) return null;
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            // Not registered as music, so the listener volume applies on top of the given volume.
            return MakeSource(clip, volume, pitch, position, null, false, twoD);
        }

        // Delayed Play. If the emitter is gone when the wait ends, nothing plays.
        public static void PlayDelayed(string key, GameObject source, float delay, float volume = 1f, float pitch = 1f, bool absolutePitch = false)
        {
            if (!unityAudio) return;
            // A zero or negative delay plays at once, without starting a coroutine.
            if (delay <= 0f)
            {
                Play(key, source, volume, pitch, absolutePitch);
                return;
            }
            // Runner.instance creates the host object on first use, so this works before anything
            // else has started a coroutine.
            Runner.instance.StartCoroutine(Delayed(key, source, delay, volume, pitch, absolutePitch));
        }

        static IEnumerator Delayed(string key, GameObject source, float delay, float volume, float pitch, bool absolutePitch)
        {
            // WaitForSeconds counts scaled time, so the wait stalls while timeScale is 0.
            yield return new WaitForSeconds(delay);
            // A destroyed emitter fails Unity's null check, and the sound is dropped rather than
            // played at the origin.
            if (!source) yield break;
            // Play checks unityAudio again, so a sound whose audio was switched off during the
            // wait can only reach the vanilla fallback.
            Play(key, source, volume, pitch, absolutePitch);
        }

        public static AudioSource StartLoop(string key, Transform parent, float pitch = 1f, float volume = 1f, bool absolutePitch = false)
        {
            Def d;
            if (!unityAudio || !parent || !defs.TryGetValue(key, out d)) return null;
            // Loops always use the first clip and get no jitter. The source follows parent and
            // stays alive until StopLoop destroys it.
            return MakeSource(Clip(d.clips[0]), d.volume * volume, absolutePitch ? pitch : d.pitch * pitch,
                parent.position, parent, true, IsLocal(parent.gameObject));
        }

        // The configured volume for a key, or 1 if the key is unknown.
        public static float BaseVolume(string key)
        {
            Def d;
            // A known key returns its table volume, which the playback methods also multiply by
            // the caller's volume.
            return defs.TryGetValue(key, out d) ? d.volume : 1f;
        }

        public static void StopLoop(ref AudioSource loop)
        {
            // The whole spawned object is destroyed, not just the AudioSource component.
            if (loop) UnityEngine.Object.Destroy(loop.gameObject);
            // Taking the field by ref lets this clear the caller's reference, so a repeated
            // StopLoop is harmless.
            loop = null;
        }

        // Gives an object a loop that runs while the object is enabled.
        public static void AttachLoop(GameObject ghost, string key)
        {
            // A null ghost does nothing; otherwise a GhostLoop component is added and given the
            // key.
            if (ghost) ghost.AddComponent<GhostLoop>().key = key;
        }

        /// <summary>
        /// Each enable starts a new loop on this transform, and each disable destroys it and clears
        /// the field. A re-enabled object therefore gets a fresh loop rather than two.
        /// </summary>
        class GhostLoop : MonoBehaviour
        {
            public string key;
            AudioSource loop;
            void OnEnable() { loop = V1Sound.StartLoop(key, transform); }
            void OnDisable() { V1Sound.StopLoop(ref loop); }
        }

        // Persistent host for the sound coroutines.
        internal class Runner : MonoBehaviour
        {
            /// <summary>
            /// Unity's null check treats a destroyed runner as missing, so the getter builds a new
            /// one.
            /// </summary>
            static Runner _instance;
            public static Runner instance
            {
                get
                {
                    if (!_instance)
                    {
                        GameObject g = new GameObject("ROUK_SoundRunner");
                        // Kept across scene loads, so delayed sounds and music freezes are not cut
                        // off when a scene is unloaded.
                        UnityEngine.Object.DontDestroyOnLoad(g);
                        _instance = g.AddComponent<Runner>();
                    }
                    return _instance;
                }
            }
        }
    }
}
