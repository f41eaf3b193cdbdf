/*
 * Adds extra character spawn cards to the director's pools. The first Add hooks weighted-selection
 * generation, and the hook calls Apply on the pool before the original builds its selection. When
 * the pool is allowed, Apply adds each recorded card with weight 1 to its named category unless it
 * is already there; otherwise it removes the recorded cards.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using ROUK.Survivor;

namespace ROUK.Enemies
{
    // Adds extra character spawn cards to director card selections when their weighted selection is generated,
    // and strips them out again from selections where they are not allowed.
    internal static class UkSpawnPool
    {
        private struct Entry
        {
            public CharacterSpawnCard card;
            public string category;
        }

        private static readonly List<Entry> entries = new List<Entry>();
        private static bool hooked;

        public static void Add(CharacterSpawnCard card, string category)
        {
            if (!card) { return; }
            entries.Add(new Entry { card = card, category = category });

            // Only the first Add subscribes; later entries are read by the same hook.
            if (hooked) { return; }
            hooked = true;
            On.RoR2.DirectorCardCategorySelection.GenerateDirectorCardWeightedSelection += (orig, self) =>
            {
                if (self) { Apply(self); }
                // Apply runs first, so the selection is built from the edited pool.
                return orig(self);
            };
        }

        // Family events never get these cards, and they only appear while every player is V1.
        public static bool Allowed(DirectorCardCategorySelection pool)
        {
            return !(pool is FamilyDirectorCardCategorySelection) && OnlyV1Players();
        }

        private static void Apply(DirectorCardCategorySelection pool)
        {
            if (!Allowed(pool))
            {
                // Keeps only cards that IsOurs rejects, which removes any recorded card already in
                // the pool.
                pool.RemoveCardsThatFailFilter(c => !IsOurs(c));
                return;
            }

            foreach (Entry e in entries)
            {
                int index = pool.FindCategoryIndexByName(e.category);
                // A pool without the named category gets no card for that entry.
                if (index < 0) { continue; }

                var category = pool.categories[index];
                // Skipping cards already present stops a pool that is generated again from
                // collecting duplicates.
                bool present = category.cards.Any(c => c != null && c.spawnCard == e.card);
                if (present) { continue; }

                pool.AddCard(index, new DirectorCard
                {
                    spawnCard = e.card,
                    selectionWeight = 1,
                    spawnDistance = DirectorCore.MonsterSpawnDistance.Standard
                });
            }
        }

        private static bool IsOurs(DirectorCard c)
        {
            if (c == null || !c.spawnCard) { return false; }
            foreach (Entry e in entries)
            {
                if (e.card == c.spawnCard) { return true; }
            }
            return false;
        }

        // True when every player's master uses the V1 body, started as it, or has it set as the preferred body.
        public static bool OnlyV1Players()
        {
            GameObject v1 = V1Content.bodyPrefab;
            // Without the V1 prefab the cards are never allowed.
            if (!v1) { return false; }

            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pcmc ? pcmc.master : null;
                // Controllers with no master are skipped, so having no players at all gives true.
                if (!master) { continue; }

                NetworkUser user = pcmc.networkUser;
                bool isV1 = Same(master.bodyPrefab, v1)
                    || Same(master.originalBodyPrefab, v1)
                    || (user && user.bodyIndexPreference != BodyIndex.None && Same(BodyCatalog.GetBodyPrefab(user.bodyIndexPreference), v1));

                if (!isV1) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Prefabs are matched by name, not by reference.
        /// </summary>
        private static bool Same(GameObject prefab, GameObject v1) => prefab && prefab.name == v1.name;
    }
}
