// Stand-in for the game's helpers (RoR2.Util): safe look rotations, authority checks, crit rolls and sound calls
// (the sound engine plays nothing; a call gives a fresh id and is listed).
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class Util
    {
        static uint nextSoundId = 1;

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
            => forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards)
            => forward.sqrMagnitude > 1e-10f && upwards.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;

        // One process is both host and client here: the host (or an object with no network identity) has authority,
        // but not over an object a client's connection owns.
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity)
            => !networkIdentity || networkIdentity.hasAuthority;
        public static bool HasEffectiveAuthority(GameObject gameObject)
            => gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());

        internal static bool CheckRoll(float percentChance, float luck, CharacterMaster effectOriginMaster)
        {
            if (percentChance <= 0f) return false;
            if (percentChance >= 100f) return true;
            bool Roll() => Random.Range(0f, 100f) < percentChance;
            bool result = Roll();
            for (int i = 0; i < Mathf.Abs(Mathf.RoundToInt(luck)); i++) result = luck > 0f ? result || Roll() : result && Roll();
            return result;
        }
        internal static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster)
            => CheckRoll(percentChance, effectOriginMaster ? effectOriginMaster.luck : 0f, effectOriginMaster);

        // The sounds asked for, with the object each was played on, in order (the host reads them).
        public static readonly System.Collections.Generic.List<(string sound, GameObject source)> playedSounds = new System.Collections.Generic.List<(string, GameObject)>();

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0u;
            lock (playedSounds) playedSounds.Add((soundString, gameObject));
            return nextSoundId++;
        }
    }
}
