/*
 * Polls each frame whether the first local user has picked the V1 body in the pregame lobby. While
 * that holds, it holds the game's music at zero through the Volume_MSX RTPC and plays a soundtrack
 * song on its own AudioSource, fading in and out over a quarter second. Begin loads the song at
 * most once per lobby visit and starts either an intro clip or a looping clip; Update later swaps
 * to the loop when the intro ends. Leaving the lobby destroys the source, re-arms Begin and
 * restores the configured game music volume. Init must run once, because Update, OnDestroy and
 * DebugState all depend on the instance it creates.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using ROUK.Common;
using ROUK.Survivor;

namespace ROUK.Music {
    /// <summary>Plays The Fire Is Gone in character select while the local
    /// player has V1 picked, muting the game's music meanwhile. It fades out
    /// and pauses when another survivor is picked, and stops and gives the
    /// game's music back once the menu is left.</summary>
    class V1CharacterSelectMusic : MonoBehaviour {
        const string SongPath = "Assets/Data/Soundtrack/Misc/The Fire Is Gone.asset";

        static V1CharacterSelectMusic instance;
        /// <summary>
        /// Diagnostic summary; it reads "none" until Init has created the instance.
        /// </summary>
        internal static string DebugState => instance
            ? $"V1 picked {V1Picked()}, playing {(instance.source && instance.source.isPlaying ? instance.source.clip.name : "nothing")}, game music muted {instance.muted}"
            : "none";

        /// <summary>
        /// The holder object survives scene loads, so one component follows the player from the
        /// lobby into a run and back.
        /// </summary>
        public static void Init() {
            var go = new GameObject("ROUK_CharacterSelectMusic");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<V1CharacterSelectMusic>();
        }

        /// <summary>
        /// True only in the lobby, where a PreGameController exists and no Run has started, and
        /// only when the first local user's preferred body prefab has the same name as V1's; it is
        /// false when nothing is picked or V1's prefab is missing.
        /// </summary>
        internal static bool V1Picked() {
            if (!PreGameController.instance || Run.instance) return false;
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            var v1 = V1Content.bodyPrefab;
            if (!user || !v1 || user.bodyIndexPreference == BodyIndex.None) return false;
            var picked = BodyCatalog.GetBodyPrefab(user.bodyIndexPreference);
            return picked && picked.name == v1.name;
        }

        AudioSource source;
        AudioClip loop;
        /// <summary>
        /// Set while this component holds Volume_MSX at zero, so the game volume is restored once
        /// and only if it was taken.
        /// </summary>
        bool muted;
        /// <summary>
        /// Limits Begin to one load attempt per lobby visit, so a missing song logs one warning
        /// instead of one every frame.
        /// </summary>
        bool tried;

        const float FadeSeconds = 0.25f;
        /// <summary>
        /// Volume multiplier from 0 to 1, applied on top of the music scale.
        /// </summary>
        float fade;
        bool paused;

        void Update() {
            if (V1Sound.unityAudio && V1Picked()) {
                AkSoundEngine.SetRTPCValue("Volume_MSX", 0);
                muted = true;
                if (paused && source) { source.UnPause(); paused = false; }
                // No source, or an idle source with loop cleared, goes to Begin, which does
                // nothing after its first try; an idle source with loop still set means the intro
                // has ended, so the loop clip takes over and repeats.
                if (!source || !source.isPlaying && !loop) Begin();
                else if (!source.isPlaying) {
                    source.clip = loop;
                    source.loop = true;
                    source.Play();
                }
                // At 60 fps each step is about 0.0167 / 0.25 ≈ 0.067, so a full fade takes about
                // 15 frames; unscaled time keeps it moving when timeScale is 0.
                fade = Mathf.MoveTowards(fade, 1, Time.unscaledDeltaTime / FadeSeconds);
                if (source) source.volume = Mathf.Min(1, V1Sound.MusicScale) * fade;
                return;
            }

            // While still in the lobby the song fades out over the same quarter second before
            // anything is paused.
            fade = Mathf.MoveTowards(fade, 0, Time.unscaledDeltaTime / FadeSeconds);
            bool inMenu = PreGameController.instance && !Run.instance;
            if (source && fade > 0 && inMenu) {
                source.volume = Mathf.Min(1, V1Sound.MusicScale) * fade;
                return;
            }

            // Leaving the lobby skips the fade, and the source is destroyed along with its
            // GameObject.
            fade = 0;
            if (source && inMenu) {
                // A quick switch back to another survivor keeps the fade-out playback position.
                if (!paused) {
                    source.Pause();
                    paused = true;
                }
            } else {
                if (source) {
                    Destroy(source.gameObject);
                    source = null;
                    loop = null;
                }
                paused = false;
                tried = false; // the picker can get opened again
            }

            // Game music comes back only after the fade-out has finished or the lobby was left.
            if (muted) {
                muted = false;
                AkSoundEngine.SetRTPCValue("Volume_MSX", Mathf.Clamp(V1Sound.GameMusicVolume, 0, 100));
            }
        }

        readonly List<AudioClip> clips = new List<AudioClip>();

        void Begin() {
            if (tried) return;
            tried = true;
            var song = V1Soundtrack.Find(SongPath);
            AudioClip intro;
            // A missing song, a failed load or an empty clip list all end here, and tried keeps
            // the attempt from repeating.
            if (song == null || !V1Soundtrack.LoadClips(song, out intro, clips) || clips.Count == 0) {
                Plugin.Log.LogWarning("ROUK: The Fire Is Gone wasn't found for character select.");
                return;
            }
            if (!source) {
                var go = new GameObject("ROUK_TheFireIsGone");
                DontDestroyOnLoad(go);
                source = go.AddComponent<AudioSource>();
                source.spatialBlend = 0;
                source.playOnAwake = false;
                V1Sound.RegisterMusic(source);
            }
            loop = clips[0];
            foreach (var part in clips)
                if (part && part.loadState == AudioDataLoadState.Unloaded) part.LoadAudioData();
            if (intro && intro.loadState == AudioDataLoadState.Unloaded) intro.LoadAudioData();
            // With an intro, it plays once and loop stays set, so Update switches to clips[0] when
            // it ends; without one, clips[0] loops on the source and loop is cleared.
            source.clip = intro ? intro : loop;
            source.loop = !intro;
            if (!intro) loop = null;
            // Starts silent so Update's fade brings the volume in.
            source.volume = 0;
            source.Play();
            Plugin.Log.LogInfo($"ROUK: character select plays {song.name} ({(intro ? intro.name + " then " : "")}{clips[0].name})");
        }

        /// <summary>
        /// Gives the game its music volume back if this component is destroyed while it still holds
        /// it at zero.
        /// </summary>
        void OnDestroy() {
            if (muted) AkSoundEngine.SetRTPCValue("Volume_MSX", Mathf.Clamp(V1Sound.GameMusicVolume, 0, 100));
        }
    }
}
