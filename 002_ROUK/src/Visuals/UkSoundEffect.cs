using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// One-shot sound carried by an effect: plays its key at the effect's origin and goes away.
    /// </summary>
    public class UkSoundEffect : MonoBehaviour
    {
        public string key;
        private void Start()
        {
            var ec = GetComponent<EffectComponent>();
            Vector3 origin = ec && ec.effectData != null ? ec.effectData.origin : transform.position;

            ROUK.Common.V1Sound.PlayAt(key, origin);
            // The sound plays once at Start, and the carrier object is removed 0.1 s later.
            Destroy(gameObject, 0.1f);
        }
    }
}
