/*
 * Stores a body's style rank as a component and derives a damage multiplier and an armor bonus
 * from it, both rising linearly to their maximums at rank 7.
 */
using RoR2;
using UnityEngine;

namespace ROUK.Style
{
    // A body's style rank and the damage and armor bonus it grants
    public class V1StyleStats : MonoBehaviour
    {
        public int rank = -1;
        public const float MaxDamageBonus = 0.5f;
        public const float MaxArmor = 25f;
        public const float TopRank = 7f;

        /// <summary>
        /// Ranks of zero or below give nothing and ranks above 7 are capped. For example, rank 3
        /// gives a fraction of 3/7 ≈ 0.43, a damage multiplier of about 1.21 and about 10.7 armor.
        /// </summary>
        public float Fraction => rank <= 0 ? 0f : Mathf.Clamp01(rank / TopRank);
        public float DamageMultiplier => 1f + MaxDamageBonus * Fraction;
        public float Armor => MaxArmor * Fraction;

        // Stores the rank on the body and recalculates its stats when it changes
        public static void SetRank(GameObject body, int rank)
        {
            if (!body)
                return;

            V1StyleStats stats = body.GetComponent<V1StyleStats>() ?? body.AddComponent<V1StyleStats>();
            // An unchanged rank returns early, so stats are only marked dirty on a real change.
            if (stats.rank == rank)
                return;

            stats.rank = rank;
            CharacterBody cb = body.GetComponent<CharacterBody>();
            if (cb)
                cb.MarkAllStatsDirty();
        }
    }
}
