using System;
using System.Linq;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// A fire-and-forget visual from the bundle, spawned at the effect's origin and rotation,
    /// optionally scaled by the effect data, and optionally playing the prefab's sound.
    /// </summary>
    public class UkOneShotEffect : MonoBehaviour
    {
        public string ukPrefab;
        public float lifetime = 3f;
        public bool useDataScale;
        public string soundClip;

        /// <summary>
        /// Random pitch offset for the prefab's sound; a negative value plays no sound.
        /// </summary>
        public float soundJitter = -1f;

        internal static Action<string, Vector3> debugStart;

        private void Start()
        {
            var effect = GetComponent<EffectComponent>();
            Vector3 pos = effect && effect.effectData != null ? effect.effectData.origin : transform.position;
            Quaternion rotation = effect && effect.effectData != null ? effect.effectData.rotation : transform.rotation;
            // Missing or non-positive data scale falls back to 1.
            float scale = useDataScale && effect && effect.effectData != null && effect.effectData.scale > 0
                ? effect.effectData.scale : 1f;

            GameObject go = UkFx.Spawn(ukPrefab, pos, rotation, ROUK.Movement.V1Motor.Scale * scale, lifetime, null, true);

            // A negative jitter skips the AudioSource lookup, so no sound plays.
            AudioSource source = soundJitter >= 0f && go ? go.GetComponent<AudioSource>() : null;
            debugStart?.Invoke(ukPrefab
                + " visual " + (bool)go
                + " aud " + (bool)source
                + " clip " + (source && source.clip ? source.clip.name + " " + source.clip.loadState.ToString() : "none")
                + " unity " + ROUK.Common.V1Sound.unityAudio, pos);

            AudioClip clip = source ? source.clip : null;
            // The named clip is used only when the prefab has an AudioSource with no clip. That
            // source's volume and pitch still apply.
            if (!clip && source && !string.IsNullOrEmpty(soundClip)) clip = ROUK.Common.V1Sound.Clip(soundClip);
            if (clip) ROUK.Common.V1Sound.PlayClip(clip, pos, source.volume,
                source.pitch + UnityEngine.Random.Range(-soundJitter, soundJitter));

            Destroy(gameObject, 0.1f);
        }
    }
}
