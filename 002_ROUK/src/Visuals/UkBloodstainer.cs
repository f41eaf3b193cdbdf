using System.Collections.Generic;
using ROUK.Shop;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// Turns the collisions of the particle system it sits next to into blood stains, at a configured chance per hit.
    /// </summary>
    public class UkBloodStainer : MonoBehaviour
    {
        ParticleSystem ps;

        void Awake() => ps = GetComponent<ParticleSystem>();

        static readonly List<ParticleCollisionEvent> events = new List<ParticleCollisionEvent>();

        void OnParticleCollision(GameObject other)
        {
            if (!ps) return;
            // The shared list is refilled on every call. Events are fetched before the shop check.
            int count = ps.GetCollisionEvents(other, events);
            if (other && other.GetComponentInParent<V1Shop>()) return;   // none on the shop
            // A percentage. Random.Range gives 0 to 99, so 0 never leaves a stain and 100 always
            // does.
            float chance = V1Config.BloodstainChance != null ? V1Config.BloodstainChance.Value : 50;
            for (int i = 0; i < count; i++)
                if (Random.Range(0, 100) < chance) UkBloodStains.Add(events[i].intersection, events[i].normal);
        }
    }
}
