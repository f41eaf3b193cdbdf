using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Survivor;
using ROUK.UkAssets;
using ROUK.Visuals;
using EntityStates.FalseSon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ROUK.Music
{
    // The player's playlist: songs from the soundtrack and audio files from disk, looped one at a time
    // or all of them, shuffled or not. The song's icon and name show for a few seconds whenever a new
    // track starts. The list is kept in playlist.json in the config folder.
    public class V1Jukebox : MonoBehaviour
    {  
        const float Volume  = 0.75f;

        public enum LoopMode { Loop, LoopOne }

        // Enabled: always (the old Music setting).
        // Event: only while the teleporter is charging or a boss fight is going (the old musicEvent).
        // Disabled: never.
        public enum Mode { Enabled, Event, Disabled }
        public static Mode mode { get; private set; } = Mode.Disabled;

        // Index of the selected playlist entry - the one LoopOne plays.
        public static int selected = 0;
        public static readonly List<Entry> playlist = new List<Entry>();
        public static bool enabled => mode != Mode.Disabled;
        public static LoopMode loopMode = LoopMode.LoopOne;
        public static bool shuffled = true;

        // File extensions that can be played from disk, and how to decode them.
        public static readonly Dictionary<string, AudioType> extensionTypes = new Dictionary<string, AudioType>
        {
            { ".wav", AudioType.WAV },
            { ".mp3", AudioType.MPEG },
            { ".ogg", AudioType.OGGVORBIS },
            { ".flac", (AudioType)7 }, // AudioType has no named member for FLAC
        };

        public class Entry
        {
            public string path;
            public bool file;
        }

        static V1Jukebox instance;
        public static event Action onChanged;

        public static void Init()
        {
            GameObject holder = new GameObject("ROUK_Jukebox");
            // Survives scene loads, so music carries across stages.
            DontDestroyOnLoad(holder);
            instance = holder.AddComponent<V1Jukebox>();
            Load();
        }

        // playlist.json in the config folder.
        static string SavePath => Path.Combine(Paths.ConfigPath, "ROUK", "playlist.json");

        [Serializable]
        class Saved
        {
            public List<string> paths = new List<string>();
            public List<bool> files = new List<bool>();     // whether path is a file on disk
            public int selected;
            public int loopMode = (int)LoopMode.LoopOne;
            public bool shuffled = true;
            public bool enabled; // legacy; mode takes over when present
            public int mode = -1;
        }

        static void Load()
        {
            playlist.Clear();
            try
            {
                if (File.Exists(SavePath))
                {
                    Saved saved = JsonUtility.FromJson<Saved>(File.ReadAllText(SavePath));
                    if (saved != null)
                    {
                        int droppedBefore = 0;
                        for (int i = 0; i < saved.paths.Count; i++)
                        {
                            // A files list shorter than paths counts the extra entries as
                            // soundtrack songs.
                            bool file = i < saved.files.Count && saved.files[i];
                            // Soundtrack entries the soundtrack no longer knows are dropped. Disk
                            // entries are kept even if the file is gone, and LoadFile copes when
                            // it is missing.
                            // The selection stays on its song: entries dropped before it move it back.
                            if (!file && V1Soundtrack.Find(saved.paths[i]) == null) { if (i < saved.selected) droppedBefore++; continue; }
                            playlist.Add(new Entry { path = saved.paths[i], file = file });
                        }
                        // Values out of range are clamped into the two LoopMode values.
                        loopMode = (LoopMode)Mathf.Clamp(saved.loopMode, 0, 1);
                        shuffled = saved.shuffled;
                        selected = saved.selected - droppedBefore;
                        // A mode below 0 (the field's default) means the save has no mode, so the
                        // legacy enabled flag decides.
                        mode = saved.mode >= 0 ? (Mode)Mathf.Clamp(saved.mode, 0, 2) : saved.enabled ? Mode.Enabled : Mode.Disabled; // an old playlist keeps its state
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ROUK music: couldn't read the playlist, starting a new one: " + e.Message);
            }
            // If there was no save, the read failed or every entry was dropped, the default
            // playlist is used.
            if (playlist.Count == 0)
                foreach (V1Soundtrack.Song song in V1Soundtrack.DefaultPlaylist)
                    playlist.Add(new Entry { path = song.path });
            selected = Mathf.Clamp(selected, 0, playlist.Count - 1);
        }

        static void Changed()
        {
            try
            {
                // enabled is still written alongside mode.
                Saved saved = new Saved { loopMode = (int)loopMode, selected = selected, shuffled = shuffled, enabled = enabled, mode = (int)mode };
                foreach (Entry entry in playlist)
                {
                    saved.paths.Add(entry.path);
                    saved.files.Add(entry.file);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                File.WriteAllText(SavePath, JsonUtility.ToJson(saved, true));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ROUK music: couldn't save the playlist: " + e.Message);
            }
            // Listeners are told even when the save failed.
            onChanged?.Invoke();
        }

        public static void Add(Entry entry)
        {
            playlist.Add(entry);
            Changed();
        }

        public static void Remove(int index)
        {
            // The last entry can never be removed, so the playlist always keeps at least one song.
            if (playlist.Count <= 1 || index < 0 || index >= playlist.Count) return;
            playlist.RemoveAt(index);
            // Removing an entry before the selected one keeps the selection on the same song.
            if (index < selected) selected--;
            if (selected >= playlist.Count) selected = playlist.Count - 1;
            Changed();
        }

        public static void Swap(int a, int b)
        {
            // selected isn't moved, so it now points at whatever entry sits in that slot.
            if (a < 0 || b < 0 || a >= playlist.Count || b >= playlist.Count) return;
            (playlist[a], playlist[b]) = (playlist[b], playlist[a]);
            Changed();
        }

        // The song LoopOne plays.
        public static void Select(int index)
        {
            if (index < 0 || index >= playlist.Count) return;
            selected = index;
            Changed();
        }

        public static void ToggleLoopMode()
        {
            loopMode = loopMode == LoopMode.Loop ? LoopMode.LoopOne : LoopMode.Loop;
            Changed();
        }

        public static void ToggleShuffle()
        {
            shuffled = !shuffled;
            Changed();
        }

        public static void SetMode(Mode value)
        {
            mode = value;
            Changed();
        }

        public static void CycleMode()
        {
            // Cycles Enabled, then Event, then Disabled, then back to Enabled.
            SetMode(mode == Mode.Enabled ? Mode.Event : mode == Mode.Event ? Mode.Disabled : Mode.Enabled);
        }

        // Same test the old Music Event setting used: the teleporter charging, or a boss fight.
        public static bool EventOn()
        {
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            if (teleporter && teleporter.isCharging) return true;
            // A boss group counts only while its squad still has members.
            foreach (BossGroup boss in InstanceTracker.GetInstancesList<BossGroup>())
                if (boss && boss.combatSquad && boss.combatSquad.memberCount > 0) return true;
            return false;
        }

        public static string DisplayName(Entry e)
        {
            if (e == null) return "";
            if (e.file) return Path.GetFileName(e.path);
            V1Soundtrack.Song song = V1Soundtrack.Find(e.path);
            return song != null ? song.name : e.path;
        }

        public const string MusicNote = "Assets/Textures/UI/Music/music_note.png";

        public static Sprite DisplayIcon(Entry e)
        {
            Sprite icon = e != null && !e.file ? V1Soundtrack.Icon(V1Soundtrack.Find(e.path)) : null;
            // Disk files, and songs without an icon, get the music note.
            return icon ? icon : V1Soundtrack.Sprite(MusicNote);
        }

        // A one-line dump of the jukebox state, for debugging.
        public static string DebugDescribe()
        {
            AudioSource src = instance ? instance.source : null;
            return "mode=" + mode + " event=" + EventOn()
                + " fade=" + (instance ? instance.fade : 0f).ToString("F2")
                + " playing=" + playing + " count=" + playlist.Count + " selected=" + selected
                + " loop=" + loopMode + " shuffled=" + shuffled
                + " clip=" + (src && src.clip ? src.clip.name : "none")
                + " isPlaying=" + (src && src.isPlaying)
                + " t=" + (src ? src.time : 0f).ToString("F1")
                + " vol=" + (src ? src.volume : 0f).ToString("F2")
                + " panel=" + (instance && instance.panel ? instance.panel.alpha : -1f).ToString("F2")
                + " '" + (instance && instance.panelText ? instance.panelText.text : "") + "'"
                + " levelMusic=" + appliedLevelMusic.ToString("F2");
        }

        // Re-reads the playlist.json from disk.
        public static void DebugReload()
        {
            Load();
            onChanged?.Invoke();
        }

        // Scales both the jukebox and the game's own music; set from outside.
        static float shopFraction = 1f;
        static float appliedLevelMusic = 1f;

        public static void SetShopFraction(float fraction)
        {
            shopFraction = Mathf.Clamp01(fraction);
        }

        // The game's own music is silenced through its Volume_MSX RTPC while the jukebox plays;
        // otherwise it follows the shop fraction.
        static void ApplyLevelMusic()
        {
            // Example: with shopFraction 0.5 and a game music setting of 80, Volume_MSX is set to
            // 40. While the jukebox plays it is set to 0.
            float level = playing ? 0f : shopFraction; // playing down here is last frame's, which is fine for a fade
            // The RTPC is written once on the way back to full and then left alone while both
            // values stay at 1.
            if (level >= 1f && appliedLevelMusic >= 1f) return;
            appliedLevelMusic = level;
            AkSoundEngine.SetRTPCValue("Volume_MSX", Mathf.Clamp(V1Sound.GameMusicVolume, 0f, 100f) * level);
        }

        void OnDestroy()
        {
            // Left at 0 it would carry over - give the settings value back.
            AkSoundEngine.SetRTPCValue("Volume_MSX", Mathf.Clamp(V1Sound.GameMusicVolume, 0f, 100f));
        }

        public static bool playing => instance && instance.active;

        // On while the music is wanted but V1 is still arriving - the playlist holds off until it's done.
        bool holding;

        // Drops to 0 while V1FirstPerson's intro cue is playing.
        float duck = 1f;

        // Fades the music in and out as Event mode turns on and off.
        float fade = 1f;
        const float EventFadeSeconds = 2f;

        bool active;

        AudioSource source;
        Coroutine routine;
        static bool wasV1;

        // Set when the source was paused for holding, so it's resumed once the hold is over.
        bool pausedForHold;

        // Whether the local player is V1 in a run; keeps the last answer while the user or the prefab isn't there.
        static bool LocalV1InRun()
        {
            // With no run, the remembered answer is reset to false.
            if (!Run.instance) return wasV1 = false;
            NetworkUser user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            // Without a network user or the prefab the last answer stands, so music doesn't
            // flicker off.
            if (!user || !V1Content.bodyPrefab) return wasV1;
            CharacterBody body = user.GetCurrentBody();
            // A body - or, while none's been spawned yet, the prefab of the chosen survivor.
            bool v1 = body
                ? body.GetComponent<V1Motor>() != null
                : user.bodyIndexPreference != BodyIndex.None && BodyCatalog.GetBodyPrefab(user.bodyIndexPreference)
                    ? BodyCatalog.GetBodyPrefab(user.bodyIndexPreference).name == V1Content.bodyPrefab.name
                    : false;
            return wasV1 = v1;
        }

        // V1 isn't standing in the world yet: no body, riding a vehicle, still arriving in first person,
        // or in one of the landing and spawn states.
        static bool Arriving()
        {
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // With no body yet, the music holds.
            if (!body) return true;
            if (body.currentVehicle) return true;
            V1FirstPerson fp = body.GetComponent<V1FirstPerson>();
            if (fp && fp.arriving) return true;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            return machine && (
                machine.state is States.V1Landing
                || machine.state is Spawn
                || machine.state is PostSpawn);
        }

        void Update()
        {
            // Without Unity audio the jukebox never wants to play.
            bool v1 = V1Sound.unityAudio && LocalV1InRun();
            bool desired = v1 && (mode == Mode.Enabled || (mode == Mode.Event && EventOn()));

            // When an event ends while a track is going, the track keeps playing and fades out over
            // EventFadeSeconds before the routine stops. Otherwise it stops at once.
            bool fadeOut = !desired && v1 && mode == Mode.Event && routine != null && fade > 0f;
            // Three cases. While wanted, a fresh start jumps straight to full and a running
            // routine eases back up. During an Event fade-out the level falls at
            // 1/EventFadeSeconds per second, so from 1 it takes 2s to reach 0. Anything else cuts
            // it to 0.
            fade = desired
                ? routine == null ? 1f : Mathf.MoveTowards(fade, 1f, Time.unscaledDeltaTime / EventFadeSeconds)
                : fadeOut ? Mathf.MoveTowards(fade, 0f, Time.unscaledDeltaTime / EventFadeSeconds)
                : 0f;
            // Stays true through the fade-out so playing stays true, the game's music stays
            // silenced and Stop waits until the fade reaches 0.
            active = desired || (fadeOut && fade > 0f);

            // Holding stops a new routine from starting. If one is already running, the source is
            // paused below instead.
            holding = desired && Arriving();
            if (desired && routine == null && !holding) routine = StartCoroutine(PlaylistRoutine());
            else if (!active && routine != null) Stop();

            // Pause while holding, resume once the hold is over.
            if (source)
            {
                // pausedForHold makes sure only pauses made here get undone, never a pause made
                // elsewhere.
                if (holding && source.isPlaying) { source.Pause(); pausedForHold = true; }
                else if (!holding && pausedForHold) { source.UnPause(); pausedForHold = false; }
            }

            if (source)
            {
                bool opening = V1FirstPerson.activeIntroCue && V1FirstPerson.activeIntroCue.isPlaying;
                // Moves 2 per second, so going fully down or fully up takes half a second.
                duck = Mathf.MoveTowards(duck, opening ? 0f : 1f, Time.unscaledDeltaTime * 2f); // half a second either way
                // Example: with MusicScale 1 the base is 0.75. With MusicScale 2 it is min(1, 1.5)
                // = 1. That base is then scaled by shop, duck and fade.
                source.volume = Mathf.Min(1f, Volume * V1Sound.MusicScale) * shopFraction * duck * fade;
            }
            ApplyLevelMusic();

            UpdatePanel();
        }

        void Stop()
        {
            // Also drops any clip loaded from disk. The next start runs a whole new routine.
            if (routine != null) StopCoroutine(routine);
            routine = null;
            if (source) source.Stop();
            pausedForHold = false;
            ReleaseFileClip();
        }

        AudioSource Source()
        {
            // The source is made once and registered as music the first time it is needed.
            if (source) return source;
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // The routine moves from clip to clip itself, and Finished spots when a clip has
            // ended.
            source.loop = false;
            source.spatialBlend = 0f; // 2D - it's everywhere V1 is
            source.dopplerLevel = 0f;
            V1Sound.RegisterMusic(source);
            return source;
        }

        // The clip's really out - not paused for holding, the listener or lost focus.
        bool Finished => Application.isFocused && !holding && !AudioListener.pause && !source.isPlaying;

        IEnumerator PlaylistRoutine()
        {
            AudioSource src = Source();
            Entry last = null;
            bool first = true;
            List<Entry> order = new List<Entry>();
            List<AudioClip> clips = new List<AudioClip>(); // an intro and its loop, played back to back

            while (true)
            {
                order.Clear();
                // With an empty playlist it waits a frame and checks again.
                if (playlist.Count == 0) { yield return null; continue; }

                if (loopMode == LoopMode.LoopOne)
                    order.Add(playlist[Mathf.Clamp(selected, 0, playlist.Count - 1)]);
                else
                {
                    order.AddRange(playlist);
                    // Random.Range's int maximum is exclusive, so order_i + 1 lets an entry stay
                    // where it is. With 3 entries the first swap picks j from 0 to 2.
                    if (shuffled) // fresh each pass, so a repeat of the playlist isn't the same order again
                        for (int order_i = order.Count - 1; order_i > 0; order_i--)
                        {
                            int j = UnityEngine.Random.Range(0, order_i + 1);
                            (order[order_i], order[j]) = (order[j], order[order_i]);
                        }
                }

                foreach (Entry entry in order)
                {
                    // order is a snapshot taken at the top of the pass, so entries removed since
                    // then are skipped here.
                    if (!playlist.Contains(entry)) continue; // removed while we were on another track
                    // A song repeating under LoopOne doesn't bring the panel back.
                    if (entry != last) ShowPanel(entry);
                    last = entry;

                    if (entry.file)
                    {
                        yield return LoadFile(entry.path);
                        if (fileClip)
                        {
                            src.clip = fileClip;
                            src.Play();
                            yield return null;
                            while (!Finished) yield return null;
                            // Each disk clip is destroyed once it ends, so only one is ever held.
                            ReleaseFileClip();
                        }
                        else yield return new WaitForSecondsRealtime(1f); // tried and failed - skip it rather than spin on it
                    }
                    else
                    {
                        V1Soundtrack.Song song = V1Soundtrack.Find(entry.path);
                        if (!V1Soundtrack.LoadClips(song, out AudioClip intro, clips))
                        {
                            // Waits before moving on, so a song that can't load doesn't retry
                            // every frame.
                            yield return new WaitForSecondsRealtime(1f);
                            continue;
                        }
                        // The intro plays only when the first entry of a routine is a soundtrack
                        // song. After Stop a new routine starts with first set again, so the intro
                        // comes back.
                        if (first && intro) yield return PlayClip(src, intro);
                        int played = 0;
                        foreach (AudioClip clip in clips)
                        {
                            yield return PlayClip(src, clip);
                            played++;
                            // maxClips limits a song only in Loop mode. In LoopOne every clip
                            // plays and then the song starts over.
                            if (loopMode != LoopMode.LoopOne && song.maxClips > 0 && played >= song.maxClips) break;
                        }
                    }

                    first = false;
                    // The bounds check comes before indexing, in case the playlist shrank while
                    // this song was going.
                    if (loopMode == LoopMode.LoopOne && (selected >= playlist.Count || playlist[selected] != entry))
                        break; // the selected song changed while this one was going - back to the top of the loop
                }
            }
        }

        IEnumerator PlayClip(AudioSource src, AudioClip clip)
        {
            // Audio data is loaded on demand, and playback waits until the load has finished.
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            while (clip.loadState == AudioDataLoadState.Loading) yield return null;
            src.clip = clip;
            src.Play();
            // Lets a frame pass after Play before Finished is first checked.
            yield return null;
            while (!Finished) yield return null;
        }

        // CyberGrind's Music folder in ULTRAKILL's install.
        public static string CustomMusicFolder
        {
            get
            {
                string ultra = UltrakillLocator.Find();
                return ultra != null ? Path.Combine(ultra, "CyberGrind", "Music") : null;
            }
        }

        IEnumerator LoadFile(string path)
        {
            // fileClip is cleared first, so every early exit below leaves it null and the caller
            // treats the file as failed.
            ReleaseFileClip();
            if (!File.Exists(path)) yield break;
            if (!extensionTypes.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out AudioType type)) yield break;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true; // a whole track in memory is wasteful
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("ROUK music: couldn't play " + path + ": " + request.error);
                    yield break;
                }
                fileClip = DownloadHandlerAudioClip.GetContent(request);
            }
        }

        void ReleaseFileClip()
        {
            if (fileClip) Destroy(fileClip);
            fileClip = null;
        }

        AudioClip fileClip;

        CanvasGroup panel;
        Text panelText;
        Image panelIcon;
        float panelTime = -1f;
        const float PanelApproachTime = 0.2f;
        const float PanelStayTime = 2.5f; // fully shown between the fade in and the fade out

        // 350x50, 0.5 black, centred near the top of the screen - fades in over 0.2s, holds 2.5s,
        // fades out over 0.2s.
        void BuildPanel()
        {
            GameObject canvasObject = new GameObject("ROUK_SongPanelCanvas");
            canvasObject.transform.SetParent(transform, false);
            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;
            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.matchWidthOrHeight = 0.5f;

            // The plate, screen-centred against the top edge.
            RectTransform plate = new GameObject("SongPanel", typeof(RectTransform)).GetComponent<RectTransform>();
            plate.SetParent(canvasObject.transform, false);
            plate.anchorMin = plate.anchorMax = new Vector2(0.5f, 1f);
            plate.pivot = new Vector2(0.5f, 0.5f);
            plate.anchoredPosition = new Vector2(0f, -30f);
            plate.sizeDelta = new Vector2(350f, 50f);
            plate.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            panel = plate.gameObject.AddComponent<CanvasGroup>();
            panel.alpha = 0f;
            panel.blocksRaycasts = false;

            // The icon and the name, side by side.
            RectTransform content = new GameObject("Panel", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(plate, false);
            content.sizeDelta = new Vector2(350f, 50f);
            HorizontalLayoutGroup layout = content.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = layout.childControlHeight = false;
            layout.childForceExpandWidth = layout.childForceExpandHeight = true;

            RectTransform iconObject = new GameObject("Image", typeof(RectTransform)).GetComponent<RectTransform>();
            iconObject.SetParent(content, false);
            iconObject.sizeDelta = new Vector2(44.6f, 44.2f);
            panelIcon = iconObject.gameObject.AddComponent<Image>();
            panelIcon.preserveAspect = true;

            RectTransform textObject = new GameObject("Text", typeof(RectTransform)).GetComponent<RectTransform>();
            textObject.SetParent(content, false);
            textObject.sizeDelta = new Vector2(281.6f, 38.5f);
            panelText = textObject.gameObject.AddComponent<Text>();
            // Falls back to the built-in Arial font when the game font can't be loaded.
            panelText.font = UkAssetLoader.Load<Font>("Assets/Fonts/VCR_OSD_MONO_1.001.ttf") ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            panelText.resizeTextForBestFit = true;
            panelText.resizeTextMinSize = 0;
            panelText.resizeTextMaxSize = 18;
            panelText.alignment = TextAnchor.MiddleLeft;
            panelText.color = Color.white;
        }

        void ShowPanel(Entry e)
        {
            if (!panel) BuildPanel();
            panelText.text = DisplayName(e).ToUpperInvariant();
            panelIcon.sprite = DisplayIcon(e);
            panelTime = 0f;
        }

        void UpdatePanel()
        {
            if (!panel || panelTime < 0f) return;
            panelTime += Time.unscaledDeltaTime;
            float t = panelTime;
            float end = PanelApproachTime + PanelStayTime + PanelApproachTime;
            // The panel vanishes at once when the routine stops, even in the middle of the fade.
            if (t >= end || routine == null) { panel.alpha = 0f; panelTime = -1f; return; }
            // end is 2.9s. Example: at t = 0.1 alpha is 0.5, at 1.0 it is 1, at 2.8 it is (2.9 -
            // 2.8) / 0.2 = 0.5.
            panel.alpha = t < PanelApproachTime ? t / PanelApproachTime
                : t < PanelApproachTime + PanelStayTime ? 1f
                : (end - t) / PanelApproachTime;
        }
    }
}
