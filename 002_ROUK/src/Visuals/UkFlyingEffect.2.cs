/*
 * Moves a spawned spark prefab in a straight line from the effect's start to its origin at a fixed
 * speed, then destroys it. Start fixes both endpoints and the path length, then spawns the visual,
 * and Update advances it each frame. The visual and this object both live for the travel time plus
 * one second: 75 units at 150 per second gives 1.5 seconds.
 */
using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// Displacement spark effect: an UltraKill spark prefab instantiated at the start
    /// point and moved along the EffectData ray at a constant speed, then destroyed.
    /// </summary>
    public class UkFlyingEffect : MonoBehaviour
    {
        public string ukPrefab;
        public float speed = 150f;

        private Transform visual;
        private Vector3 start;
        private Vector3 end;
        private float travel;
        private float length;

        private void Start()
        {
            EffectComponent ec = GetComponent<EffectComponent>();
            start = ec && ec.effectData != null ? ec.effectData.start : transform.position;
            // Without effect data, the path runs 30 units along this object's forward axis.
            end = ec && ec.effectData != null
                ? ec.effectData.origin
                : transform.position + transform.forward * 30f;
            length = Vector3.Distance(start, end);

            GameObject g = UkFx.Spawn(
                ukPrefab,
                start,
                Util.QuaternionSafeLookRotation(end - start),
                worldScale: 1f,
                duration: length / speed + 1f);
            if (!g)
            {
                Destroy(gameObject);
                return;
            }
            visual = g.transform;
            Destroy(gameObject, length / speed + 1f);
        }

        private void Update()
        {
            if (!visual)
                return;
            travel += speed * Time.deltaTime;
            // A zero-length path places the visual at the end at once instead of dividing by zero.
            visual.position = Vector3.Lerp(start, end, length > 0f ? Mathf.Clamp01(travel / length) : 1f);
            // Once the end is reached, the visual is destroyed and cleared, so later frames return
            // early.
            if (travel >= length)
            {
                Destroy(visual.gameObject);
                visual = null;
            }
        }
    }
}
