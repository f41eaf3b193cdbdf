/*
 * Keeps V1's weapon loadouts in ProperSave saves: gathering a save writes the exported loadouts
 * under one fixed key, and the start of loading queues the stored dictionary in V1Arsenal as a
 * pending restore.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ProperSave;
using ROUK.Weapons;

namespace ROUK.Compat
{
    /// <summary>Save-file integration via ProperSave: stores V1's weapon loadouts in the
    /// modded data of the save and hands them back for restoring when a save is loaded.</summary>
    internal static class ProperSaveCompat
    {
        public const string Guid = "com.KingEnderBrine.ProperSave";
        private const string Key = "ROUK_V1Arsenal";

        /// <summary>
        /// NoInlining keeps the ProperSave types out of the calling method, so the JIT only
        /// resolves them when Init itself runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            SaveFile.OnGatherSaveData += data => data[Key] = V1Arsenal.Export();
            Loading.OnLoadingStarted += save => V1Arsenal.SetPendingRestore(save?.TryGetModdedData<Dictionary<string, V1SavedLoadout>>(Key));
            Plugin.Log.LogInfo("ROUK: ProperSave found: V1's weapons are kept in its saves");
        }
    }
}
