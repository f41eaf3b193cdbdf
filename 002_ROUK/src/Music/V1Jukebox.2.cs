/*
 * plays a saved playlist of built-in songs and custom audio files through one local AudioSource,
 * but only while the local player is v1 in a run. Init must run once first: it makes the
 * persistent object and calls Load. The settings screen calls the static edit methods, and each
 * one saves the json file through Changed and raises onChanged. Every frame Update decides whether
 * the playlist should run, starts or stops PlaylistRoutine, and pauses it through the arrival. It
 * also ducks the music under intro cues and turns the game's own music down to match. Each new
 * song flashes its title on a panel that fades in and out.
 */
using BepInEx;
using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Net;
using ROUK.States;
using ROUK.UkAssets;
using ROUK.Visuals;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using EntityStates.FalseSon;

namespace ROUK.Music
{
    //v1's music as one playlist. the settings screen picks which songs run and adds
    //files of your own. plays locally, on the music mixer
    public class V1Jukebox : MonoBehaviour
    {
        /// <summary>
        /// index into playlist of the song LoopOne plays. Load, Remove and Select keep it inside
        /// 0..Count-1.
        /// </summary>
        public static int selected;
        public static readonly List<Entry> playlist = new List<Entry>();
        /// <summary>
        /// stored as a plain enum here and as an int in the save file.
        /// </summary>
        public static LoopMode loopMode = LoopMode.LoopOne;
        public static bool shuffled = true;

        //base volume, scaled by the game's music setting
        private const float Volume = 0.75f;
        private const float PanelApproachTime = 0.2f;          //seconds to fade in and out
        private const float PanelStayTime = 2.5f;               //seconds displayed between them
        /// <summary>
        /// the one component Init makes. The static members reach the audio source and the panel
        /// through it, and playing stays false until it exists.
        /// </summary>
        private static V1Jukebox instance;
        public const string MusicNote = "Assets/Textures/UI/Music/music_note.png";
        private bool active;
        private AudioSource source;
        private Coroutine routine;
        /// <summary>
        /// goes back to false whenever there's no run.
        /// </summary>
        private static bool wasV1;              //last answer, for while the user or the body prefab isn't there
        private bool holding;
        private bool pausedForHold;             //our own pause, so it doesn't fight the game's focus pause
        /// <summary>
        /// moves at 2 per second of real time, so a full duck or recovery takes half a second.
        /// </summary>
        private float duck = 1f;                //0..1, down while an intro cue plays

        private CanvasGroup panel;
        private Text panelText;
        private Image panelIcon;
        private float panelTime = -1f;          //<0: panel hidden

        /// <summary>
        /// set through SetShopFraction. It scales both this source's volume and the game's own
        /// music.
        /// </summary>
        private static float shopFraction = 1f;
        /// <summary>
        /// the scale last written to Volume_MSX, so ApplyLevelMusic can stop writing once it's back
        /// at 1.
        /// </summary>
        private static float appliedLevelMusic = 1f;

        public class Entry
        {
            public string path;     //a key from V1Soundtrack, or a file's path
            /// <summary>
            /// true: path is a file on disk, loaded through LoadFile. false: path is a soundtrack
            /// key for V1Soundtrack.Find.
            /// </summary>
            public bool file;
        }

        public enum LoopMode
        {
            /// <summary>
            /// the whole playlist, shuffled when shuffled is set, with a new order built on every
            /// pass.
            /// </summary>
            Loop,
            /// <summary>
            /// repeats playlist[selected], and moves to a newly selected song at the end of the
            /// current one.
            /// </summary>
            LoopOne,
        }

        /// <summary>
        /// the settings switch. Update also needs V1Sound.unityAudio and v1 in a run before
        /// anything plays.
        /// </summary>
        public static bool enabled { get; private set; }
        /// <summary>
        /// raised after every edit, even when saving failed, and after DebugReload.
        /// </summary>
        public static event Action onChanged;

        /// <summary>
        /// the object survives scene loads. Everything static that touches audio or the panel
        /// relies on instance being set here.
        /// </summary>
        public static void Init()
        {
            var go = new GameObject("ROUK_Jukebox");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<V1Jukebox>();
            Load();
        }

        //saving

        static string SavePath =>
            Path.Combine(Paths.ConfigPath, "ROUK", "playlist.json");

        [Serializable]
        class Saved          //paths and files in lock step, which is as close to a list of pairs as JsonUtility will go
        {
            public int selected;
            public bool enabled;
            public List<string> paths = new List<string>();
            public List<bool> files = new List<bool>();
            /// <summary>
            /// saved as an int. Load clamps it back into the enum's range.
            /// </summary>
            public int loopMode = (int)LoopMode.LoopOne;
            public bool shuffled = true;
        }

        /// <summary>
        /// rebuilds playlist from the json file. A missing file, a read or parse error, or a list
        /// that comes out empty all end with V1Soundtrack.DefaultPlaylist.
        /// </summary>
        static void Load()
        {
            playlist.Clear();
            try
            {
                if (File.Exists(SavePath))
                {
                    var s = JsonUtility.FromJson<Saved>(File.ReadAllText(SavePath));
                    if (s != null)
                    {
                        for (int i = 0; i < s.paths.Count; i++)
                        {
                            // a files list shorter than paths leaves the entries past its end as
                            // built-ins.
                            bool isFile = i < s.files.Count && s.files[i];
                            //built-ins only while they still exist, a removed song shouldn't come back as a dead entry
                            if (isFile || V1Soundtrack.Find(s.paths[i]) != null)
                                playlist.Add(new Entry { path = s.paths[i], file = isFile });
                        }
                        // out-of-range numbers land on the nearest mode, e.g. 5 becomes LoopOne
                        // and -2 becomes Loop.
                        loopMode = (LoopMode)Mathf.Clamp(s.loopMode, 0, (int)LoopMode.LoopOne);
                        shuffled = s.shuffled;
                        // taken as saved here and clamped at the end, once dropped songs have
                        // settled the list's length.
                        selected = s.selected;
                        enabled = s.enabled;
                    }
                }
            }
            catch (Exception e)
            {
                // entries read before the failure stay in the list. The fallback below only
                // applies if none were read.
                Plugin.Log.LogWarning("ROUK music: couldn't read the playlist, starting a new one: " + e.Message);
            }
            if (playlist.Count == 0)
                foreach (var s in V1Soundtrack.DefaultPlaylist) playlist.Add(new Entry { path = s.path });
            // e.g. a saved 7 with 3 songs becomes 2.
            selected = Mathf.Clamp(selected, 0, playlist.Count - 1);
        }

        /// <summary>
        /// writes the whole state after every edit and creates the config folder if needed. A
        /// failed write is only logged, and the in-memory playlist keeps the edit.
        /// </summary>
        static void Changed()
        {
            try
            {
                var s = new Saved { loopMode = (int)loopMode, selected = selected, shuffled = shuffled, enabled = enabled };
                // filled together, so index i in paths and in files describes the same entry.
                foreach (var e in playlist) { s.paths.Add(e.path); s.files.Add(e.file); }
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                File.WriteAllText(SavePath, JsonUtility.ToJson(s, true));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ROUK music: couldn't save the playlist: " + e.Message);
            }
            onChanged?.Invoke();
        }

        //the settings screen's side of things

        public static void Add(Entry e)
        {
            // appended at the end, so selected keeps pointing at the same song. PlaylistRoutine
            // only sees it when it builds its next order.
            playlist.Add(e);
            Changed();
        }

        public static void Remove(int index)
        {
            // refuses to remove the last song, so the list can't be emptied from here.
            if (playlist.Count <= 1 || index < 0 || index >= playlist.Count) return;
            playlist.RemoveAt(index);
            // keeps selected on the same song: with selected 3, removing index 1 makes it 2.
            // Removing the selected song itself leaves the index on the song that slid into its
            // place.
            if (index < selected) selected--;
            // covers removing the selected last song, e.g. removing index 4 of 5 with selected 4
            // makes it 3.
            if (selected >= playlist.Count) selected = playlist.Count - 1;
            Changed();
        }

        public static void Swap(int a, int b)
        {
            // selected isn't moved, so after a swap it points at whatever song now sits in that
            // slot.
            if (a < 0 || b < 0 || a >= playlist.Count || b >= playlist.Count) return;
            (playlist[a], playlist[b]) = (playlist[b], playlist[a]);
            Changed();
        }

        public static void Select(int index)
        {
            if (index < 0 || index >= playlist.Count) return;
            selected = index;
            Changed();
        }

        public static void ToggleLoopMode()
        {
            // with only two modes this flips between them.
            loopMode = loopMode == LoopMode.Loop ? LoopMode.LoopOne : LoopMode.Loop;
            Changed();
        }

        public static void ToggleShuffle()
        {
            shuffled = !shuffled;
            Changed();
        }

        public static void SetEnabled(bool value)
        {
            enabled = value;
            Changed();
        }

        /// <summary>
        /// only these extensions are loaded. LoadFile looks them up by the lowercased extension, so
        /// .MP3 matches too.
        /// </summary>
        public static readonly Dictionary<string, AudioType> extensionTypes = new Dictionary<string, AudioType>
        {
            { ".wav", AudioType.WAV }, { ".mp3", AudioType.MPEG },
            { ".ogg", AudioType.OGGVORBIS }, { ".flac", (AudioType)7 },
        };

        /// <summary>
        /// files show their file name and built-ins their soundtrack name. A key the soundtrack no
        /// longer has shows the raw key.
        /// </summary>
        public static string DisplayName(Entry e)
            => e == null ? "" : e.file ? Path.GetFileName(e.path) : V1Soundtrack.Find(e.path)?.name ?? e.path;

        public static Sprite DisplayIcon(Entry e)
        {
            var icon = e != null && !e.file ? V1Soundtrack.Icon(V1Soundtrack.Find(e.path)) : null;
            // files, nulls and built-ins without an icon all get the music note sprite.
            return icon ? icon : V1Soundtrack.Sprite(MusicNote);
        }

        /// <summary>
        /// one line of state for debugging. Every part copes with a missing instance, source, clip
        /// or panel, and shows panel -1 when there's no panel.
        /// </summary>
        public static string DebugDescribe()
        {
            var a = instance ? instance.source : null;
            return $"enabled={enabled} playing={playing} count={playlist.Count} selected={selected} loop={loopMode} shuffled={shuffled} clip={(a && a.clip ? a.clip.name : "none")} isPlaying={(a && a.isPlaying)} t={(a ? a.time : 0f):F1} vol={(a ? a.volume : 0f):F2} panel={(instance && instance.panel ? instance.panel.alpha : -1f):F2} '{(instance && instance.panelText ? instance.panelText.text : "")}' levelMusic={appliedLevelMusic:F2}";
        }

        public static void DebugReload()
        {
            // rereads the file without saving it back, then tells listeners.
            Load();
            onChanged?.Invoke();
        }

        //0..1, how much of the music the shop screen leaves
        public static void SetShopFraction(float fraction)
        {
            // e.g. 1.5 becomes 1 and -0.2 becomes 0.
            shopFraction = Mathf.Clamp01(fraction);
        }

        /// <summary>
        /// true from the frame Update finds the playlist should run, including while it's held for
        /// the arrival.
        /// </summary>
        public static bool playing => instance && instance.active;

        //scales the game's own Volume_MSX. 1 means leave it alone, 0 silence
        private static void ApplyLevelMusic()
        {
            // while v1's playlist is on, the game's own music is silenced entirely. Otherwise it
            // follows the shop fraction.
            float scale = playing ? 0f : shopFraction;
            // once both are 1 nothing is written, so the game's own changes to the setting aren't
            // overwritten every frame. The frame the scale comes back to 1 still writes the full
            // volume once.
            if (scale >= 1f && appliedLevelMusic >= 1f) return;
            appliedLevelMusic = scale;
            // e.g. a game music volume of 80 with a shop fraction of 0.5 writes 40.
            AkSoundEngine.SetRTPCValue("Volume_MSX",
                Mathf.Clamp(V1Sound.GameMusicVolume, 0, 100) * scale);
        }

        static bool LocalV1InRun()     //without a body, the chosen survivor decides
        {
            // outside a run the answer and the memory both go false.
            if (!Run.instance) return wasV1 = false;
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            var proto = Survivor.V1Content.bodyPrefab;
            if (!user || !proto) return wasV1;
            var body = user.GetCurrentBody();
            // v1 is recognised by the V1Motor component on the live body.
            if (body) return wasV1 = body.GetComponent<V1Motor>();       //alive: know

            var preference = user.bodyIndexPreference;
            // -1 means no preference, which counts as not v1.
            var wanted = (int)preference != -1 ? BodyCatalog.GetBodyPrefab(preference) : null;
            // compared by prefab name, not by reference.
            bool result = wanted && wanted.name == proto.name;
            wasV1 = result;
            return result;
        }

        //the start of the run, which the playlist sits out: no body yet, riding a vehicle,
        //v1's arrival flight, or the landing and spawn states
        static bool Arriving()
        {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // cachedBody, so this follows whichever body the local user has right now.
            if (!body) return true;             //no body yet
            if (body.currentVehicle) return true;
            var lm = body.GetComponent<V1FirstPerson>();
            if (lm && lm.arriving) return true; //the whole flight
            var state = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            // a body without a Body state machine isn't treated as arriving.
            if (!state) return false;
            return state.state is V1Landing || state.state is Spawn || state.state is PostSpawn;
        }

        /// <summary>
        /// runs every frame even while disabled, since the game's music volume and the panel fade
        /// still need updating.
        /// </summary>
        void Update()
        {
            // should means play now. holding means it should play, but the arrival isn't over.
            bool should = enabled && V1Sound.unityAudio && LocalV1InRun();
            active = should;
            holding = should && Arriving();
            // the routine only starts once the arrival is over, so the first song and its intro
            // aren't spent on the landing. Losing should tears everything down, even mid-song.
            if (should && (object)routine == null && !holding) routine = StartCoroutine(PlaylistRoutine());
            else if (!should && (object)routine != null) Stop();

            if (source)
            {
                //pause rather than Stop, so each song picks up where it was when the landing's over
                if (holding && source.isPlaying) { source.Pause(); pausedForHold = true; }
                else if (!holding && pausedForHold) { source.UnPause(); pausedForHold = false; }
            }

            if (source)
            {
                bool cue = V1FirstPerson.activeIntroCue && V1FirstPerson.activeIntroCue.isPlaying;
                // uses unscaled time, so slow motion or a paused time scale don't stall the duck.
                duck = Mathf.MoveTowards(duck, cue ? 0f : 1f, Time.unscaledDeltaTime * 2f);
                // e.g. a music scale of 0.8, shop fraction 1 and no duck give 0.75 * 0.8 = 0.6.
                // The first product is capped at 1.
                source.volume = Mathf.Min(1f, Volume * V1Sound.MusicScale) * shopFraction * duck;
            }
            // after the source volume, so playing and shopFraction are the same values the source
            // just used.
            ApplyLevelMusic();
            UpdatePanel();
        }

        /// <summary>
        /// ends the routine and the current song, clears the hold flag and frees a loaded file. A
        /// later start begins a fresh routine, where first is true again, so a built-in's intro
        /// plays again.
        /// </summary>
        void Stop()
        {
            if ((object)routine != null) StopCoroutine(routine);
            routine = null;
            if (source) source.Stop();
            pausedForHold = false;
            ReleaseFileClip();
        }

        /// <summary>
        /// puts the game's music back at its full setting, so losing this object can't leave it
        /// muted.
        /// </summary>
        void OnDestroy()
        {
            AkSoundEngine.SetRTPCValue("Volume_MSX", Mathf.Clamp(V1Sound.GameMusicVolume, 0, 100));
        }

        /// <summary>
        /// made the first time the routine runs, then reused. It's handed to V1Sound.RegisterMusic
        /// once, when created.
        /// </summary>
        AudioSource Source()
        {
            if (source) return source;
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // looping is off because the routine decides what plays next by waiting for Finished.
            source.loop = false;
            source.spatialBlend = 0f;           //music isn't a place, it's where you are
            source.dopplerLevel = 0f;
            V1Sound.RegisterMusic(source);
            return source;
        }

        //the clip is over. only counted while focused, not holding and not paused, so an
        //alt-tab or a landing doesn't skip to the next song
        bool Finished => Application.isFocused && !holding && !AudioListener.pause && !source.isPlaying;

        /// <summary>
        /// each pass builds an order, plays every entry still in the playlist, then starts over. It
        /// never ends by itself; only Stop ends it.
        /// </summary>
        IEnumerator PlaylistRoutine()   //the entry being played and the clips inside it, since one song can come in several files
        {
            var src = Source();
            Entry last = null;
            // nothing has played yet in this routine, so a built-in's intro clip is still due.
            bool first = true;
            var order = new List<Entry>();
            var clips = new List<AudioClip>();
            while (true)
            {
                order.Clear();
                // waits a frame rather than spinning while the list is empty.
                if (playlist.Count == 0) { yield return null; continue; }
                if (loopMode == LoopMode.LoopOne)
                    order.Add(playlist[Mathf.Clamp(selected, 0, playlist.Count - 1)]);
                else
                {
                    order.AddRange(playlist);
                    if (shuffled)
                        for (int i = order.Count - 1; i > 0; i--)
                        {
                            // a Fisher-Yates shuffle over a copy, so the player's own order in
                            // playlist is untouched. Range's upper bound is exclusive here, so j
                            // can equal i.
                            int j = UnityEngine.Random.Range(0, i + 1);
                            (order[i], order[j]) = (order[j], order[i]);
                        }
                }

                foreach (var entry in order)
                {
                    // order is a snapshot, so songs removed on the settings screen during a pass
                    // are skipped.
                    if (!playlist.Contains(entry)) continue;
                    // the panel only shows when the song changes, so LoopOne repeating one entry
                    // shows its title once.
                    if ((object)entry != (object)last) ShowPanel(entry);
                    last = entry;

                    if (entry.file)
                    {
                        // leaves fileClip set on success and null on any failure.
                        yield return LoadFile(entry.path);
                        if (fileClip)
                        {
                            src.clip = fileClip;
                            src.Play();
                            yield return null;      //let isPlaying turn true before we start asking whether it's over
                            while (!Finished) yield return null;
                            // a file is loaded again on every play and destroyed after it, so at
                            // most one streamed file is held at a time.
                            ReleaseFileClip();
                        }
                        else yield return new WaitForSecondsRealtime(1f);           //somehow nothing there, tiny wait so it can't spin
                    }
                    else
                    {
                        var song = V1Soundtrack.Find(entry.path);
                        // fills clips with the song's parts and may hand back an intro as well.
                        if (!V1Soundtrack.LoadClips(song, out AudioClip intro, clips))
                        {
                            // a song that won't load waits a second and moves on, so a bad entry
                            // can't spin the loop.
                            yield return new WaitForSecondsRealtime(1f);
                            continue;
                        }
                        if (first && intro) yield return PlayClip(src, intro);      //once, not on every pass
                        int played = 0;
                        foreach (var clip in clips)
                        {
                            yield return PlayClip(src, clip);
                            // in Loop mode a song with maxClips set plays at most that many parts,
                            // e.g. maxClips 2 moves on after the second clip. LoopOne plays them
                            // all.
                            if (loopMode != LoopMode.LoopOne && song.maxClips > 0 && ++played >= song.maxClips)
                                break;
                        }
                    }
                    // cleared after any entry that gets this far, a failed file included, so later
                    // built-ins skip their intro.
                    first = false;
                    //back to looking at the one the player picked
                    if (loopMode == LoopMode.LoopOne && (selected >= playlist.Count || playlist[selected] != entry)) break;
                }
            }
        }

        /// <summary>
        /// a clip whose data isn't loaded yet is loaded first, and play waits until loading ends.
        /// Then the clip plays, and this waits for Finished.
        /// </summary>
        IEnumerator PlayClip(AudioSource src, AudioClip clip)
        {
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            while (clip.loadState == AudioDataLoadState.Loading) yield return null;
            src.clip = clip;
            src.Play();
            yield return null;      //let isPlaying turn true before we start asking whether it's over
            while (!Finished) yield return null;
        }

        //ULTRAKILL's own custom music folder, when the game can be found
        public static string CustomMusicFolder
        {
            get
            {
                // null when UltrakillLocator finds no root, so callers must check before using the
                // folder.
                var root = UltrakillLocator.Find();
                return root == null ? null : Path.Combine(root, "CyberGrind", "Music");
            }
        }

        //the custom file being played, streamed and destroyed once it's done
        AudioClip fileClip;

        /// <summary>
        /// always releases the previous file first. It quietly ends with fileClip null for a
        /// missing file or an unknown extension, and logs a failed request.
        /// </summary>
        IEnumerator LoadFile(string path)
        {
            ReleaseFileClip();
            if (!File.Exists(path)) yield break;
            if (!extensionTypes.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out AudioType type
                )) yield break;
            // the local path becomes a file uri for UnityWebRequest. Streaming lets the clip start
            // while the file is still being read.
            using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
            ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning("ROUK music: couldn't play " + path + ": " + request.error);
                yield break;
            }
            fileClip = DownloadHandlerAudioClip.GetContent(request);
        }

        void ReleaseFileClip()
        {
            // clips made at runtime stay in memory until they're destroyed, not just dropped.
            if (fileClip) Destroy(fileClip);
            fileClip = null;
        }

        //the song title panel at the top of the screen

        void BuildPanel()
        {
            // built on first use under this object, so it lives as long as the jukebox.
            // sortingOrder 50 draws it above canvases with lower orders.
            var canvasObject = new GameObject("ROUK_SongPanelCanvas");
            canvasObject.transform.SetParent(transform, false);
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;
            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // laid out for 1280x720 and scaled from there, weighing width and height equally.
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = 0.5f;

            var root = new GameObject("SongPanel", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(canvasObject.transform, false);
            // pinned to the top centre, 30 units down, 350 by 50.
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = new Vector2(0f, -30f);
            root.sizeDelta = new Vector2(350f, 50f);
            root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            panel = root.gameObject.AddComponent<CanvasGroup>();
            panel.alpha = 0f;
            // raycasts off, so the panel never catches clicks.
            panel.blocksRaycasts = false;

            var row = new GameObject("Panel", typeof(RectTransform)).GetComponent<RectTransform>();
            row.SetParent(root, false);
            row.sizeDelta = new Vector2(350f, 50f);
            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            // the layout centres icon and text but keeps the sizes set below.
            layout.childControlWidth = layout.childControlHeight = false;
            layout.childForceExpandWidth = layout.childForceExpandHeight = true;

            var iconRect = new GameObject("Image", typeof(RectTransform)).GetComponent<RectTransform>();
            iconRect.SetParent(row, false);
            iconRect.sizeDelta = new Vector2(44.6f, 44.2f);
            panelIcon = iconRect.gameObject.AddComponent<Image>();
            panelIcon.preserveAspect = true;

            var textRect = new GameObject("Text", typeof(RectTransform)).GetComponent<RectTransform>();
            textRect.SetParent(row, false);
            textRect.sizeDelta = new Vector2(281.6f, 38.5f);
            panelText = textRect.gameObject.AddComponent<Text>();
            // the built-in Arial is used when the asset font isn't found.
            panelText.font = UkAssetLoader.Load<Font>("Assets/Fonts/VCR_OSD_MONO_1.001.ttf") ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            panelText.resizeTextForBestFit = true;
            // best fit shrinks long titles as far as needed, up to 18 at most.
            panelText.resizeTextMinSize = 0;
            panelText.resizeTextMaxSize = 18;
            panelText.alignment = TextAnchor.MiddleLeft;
            panelText.color = Color.white;
        }

        /// <summary>
        /// restarts the fade from zero, so a new song mid-fade snaps back to fading in.
        /// </summary>
        void ShowPanel(Entry e)
        {
            if (!panel) BuildPanel();
            // titles show in upper case.
            panelText.text = DisplayName(e).ToUpperInvariant();
            panelIcon.sprite = DisplayIcon(e);
            panelTime = 0f;
        }

        /// <summary>
        /// fades in over 0.2 s, holds for 2.5 s and fades out over 0.2 s, 2.9 s in all, in unscaled
        /// time. E.g. at t=0.1 alpha is 0.5; at 2.8 it is (2.9-2.8)/0.2 = 0.5.
        /// </summary>
        void UpdatePanel()
        {
            if (!panel || panelTime < 0f) return;
            panelTime += Time.unscaledDeltaTime;
            float t = panelTime;
            const float total = PanelApproachTime + PanelStayTime + PanelApproachTime;
            // a stopped routine hides the panel at once, even mid-fade.
            if (t >= total || (object)routine == null)
            {
                panel.alpha = 0f;
                panelTime = -1f;
                return;
            }
            panel.alpha = t < PanelApproachTime ? t / PanelApproachTime
                : t < PanelApproachTime + PanelStayTime ? 1f
                : (total - t) / PanelApproachTime;
        }
    }
}
