// Stand-in for the save-game mod (ProperSave: SaveFile, Loading): saving gathers every mod's data
// into a save's modded data, keyed by name; loading hands the save to the mods, which read their
// entries back (converted through JSON, as a save read from disk would be).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ProperSave
{
    public partial class SaveFile
    {
        /// <summary>Mods add their data here, by key, when a save is made.</summary>
        public static event Action<Dictionary<string, object>> OnGatherSaveData;

        public Dictionary<string, string> ModdedData { get; set; } = new Dictionary<string, string>();

        public T GetModdedData<T>(string key) => JsonConvert.DeserializeObject<T>(ModdedData[key]);

        public T TryGetModdedData<T>(string key)
            => key != null && ModdedData.TryGetValue(key, out var json) ? JsonConvert.DeserializeObject<T>(json) : default;

        /// <summary>Makes a save the way the mod does at the end of a stage: gathers every mod's data. (Host member.)</summary>
        public static SaveFile Gather()
        {
            var data = new Dictionary<string, object>();
            OnGatherSaveData?.Invoke(data);
            var save = new SaveFile();
            foreach (var kv in data) save.ModdedData[kv.Key] = JsonConvert.SerializeObject(kv.Value);
            return save;
        }
    }

    public static partial class Loading
    {
        public static bool IsLoading { get; private set; }
        public static SaveFile CurrentSave { get; private set; }
        /// <summary>Raised with the save being loaded, before the run starts.</summary>
        public static event Action<SaveFile> OnLoadingStarted;
        public static event Action<SaveFile> OnLoadingEnded;

        /// <summary>Loads a save the way the mod does when the player continues a run. (Host member.)</summary>
        public static void Load(SaveFile save)
        {
            IsLoading = true;
            CurrentSave = save;
            try { OnLoadingStarted?.Invoke(save); }
            finally { IsLoading = false; }
            OnLoadingEnded?.Invoke(save);
        }
    }
}
