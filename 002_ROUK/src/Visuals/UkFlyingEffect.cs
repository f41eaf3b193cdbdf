/*
 * Spawns its visual at the effect data's start, aimed at its origin; Update then slides it along
 * that line and destroys it on arrival. Without effect data the visual flies 30 units along this
 * object's forward. The visual and this object both get the travel time plus one second as their
 * lifetime.
 */
using ROUK.Movement;
using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
    // Moves a spawned visual in a straight line from the effect's start to its origin at a fixed speed.
    public class UkFlyingEffect : MonoBehaviour
    {
        /// <summary>
        /// Units per second; the length is also divided by it to get the lifetimes passed to Spawn
        /// and Destroy.
        /// </summary>
        public float speed = 150f;

        // Asset path of the visual to spawn.
        public string ukPrefab;

        private Transform visual;
        private Vector3 start, end;
        /// <summary>
        /// travel is the distance covered so far; length is the full path.
        /// </summary>
        private float travel, length;

        void Start()
        {
            EffectComponent ec = GetComponent<EffectComponent>();
            start = ec && ec.effectData != null ? ec.effectData.start : transform.position;
            end = ec && ec.effectData != null ? ec.effectData.origin : transform.position + transform.forward * 30f;

            length = Vector3.Distance(start, end);

            GameObject prefab = UkFx.Spawn(ukPrefab, start,
                Util.QuaternionSafeLookRotation(end - start), 1f, length / speed + 1f, null, false);
            if (!prefab)
            {
                Destroy(gameObject);
                return;
            }
            visual = prefab.transform;

            Destroy(gameObject, length / speed + 1f);
        }

        void Update()
        {
            if (!visual)
                return;
            travel += speed * Time.deltaTime;
            // A zero-length path jumps straight to the end instead of dividing by zero.
            visual.position = Vector3.Lerp(start, end, length > 0f ? Mathf.Clamp01(travel / length) : 1f);
            if (travel >= length)
            {
                Destroy(visual.gameObject);
                visual = null;
            }
        }
    }
}
