/*
 * Keeps each player's gun loadout in a dictionary keyed by the master's network id, creating a
 * record on first lookup that owns only the blue Revolver. Server methods that buy, unlock, equip,
 * hide or reorder a gun change that record's bit fields and then call Send. Send pushes the whole
 * record to clients, and Received replaces the client's copy and, for the local player, writes the
 * bar layout to config. Owned guns use one bit per catalog index, while alternates and unequipped
 * use bit slot*3+variant, and orders packs a 3-bit permutation index per slot. Export writes saves
 * keyed by user, and SetPendingRestore arms them so the next run start keeps them and Sync gives
 * them back once per master.
 */
using System.Collections.Generic;
using ROUK.Net;
using ROUK.Survivor;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Weapons
{
    /// <summary>
    /// V1's guns, per player: which ones are owned, which of a slot's guns is equipped (standard or
    /// alternate), the order of a slot's variants, and which are unequipped. STARTS WITH THE REVOLVER.
    /// Every other gun is unlocked by a defeated boss group or bought with money, when that player's
    /// progression is on.
    /// </summary>
    internal static class V1Arsenal
    {
        /// <summary>The price before it is scaled by difficulty.</summary>
        public const int BaseCost = 25;

        // Per player, keyed by the master's network id.
        static readonly Dictionary<NetworkInstanceId, Loadout> loadouts = new Dictionary<NetworkInstanceId, Loadout>();

        /// <summary>
        /// Set by SetPendingRestore when a save has entries. The next run-start handler spends it
        /// instead of clearing pendingRestore, so a loaded save survives exactly one run start.
        /// </summary>
        static bool restoreArmed;

        /// <summary>If this player's progression is on. Everything that asks goes through here, because
        /// a player with progression off owns every gun.</summary>
        public static bool ProgressionFor(CharacterMaster master)
        {
            // Of returns null only for a missing master, and then the config setting decides.
            // Asking also creates a record for the master, on clients too.
            var l = Of(master);
            return l != null ? l.progression : V1Config.WeaponProgression.Value;
        }

        public static void Init()
        {
            // A run start clears everything, except a restore that was just armed from a save.
            Run.onRunStartGlobal += _ => { loadouts.Clear(); restored.Clear(); if (restoreArmed) restoreArmed = false; else pendingRestore.Clear(); };
            // Each defeated boss group unlocks one random gun the player doesn't own yet.
            BossGroup.onBossGroupDefeatedServer += _ => UnlockForAll();
        }

        // One bit per WeaponCatalog index.
        static ulong Bit(WeaponDef w) => 1uL << w.index;

        // The definition of a type in a variant. Null when there is none.
        public static WeaponDef Find(WeaponType type, WeaponVariant variant)
        {
            // A linear scan over the catalog that returns the first match.
            foreach (var w in WeaponCatalog.all)
                if (w.type == type && w.variant == variant) return w;
            return null;
        }

        /// <summary>
        /// Rebuilt on every access. It needs the catalog to hold a blue Revolver, since Bit reads
        /// the index of what Find returns.
        /// </summary>
        static ulong Starting => Bit(Find(WeaponType.Revolver, WeaponVariant.Blue));

        /// <summary>
        /// Records are created lazily, so any query about a live master leaves one behind until the
        /// next run start.
        /// </summary>
        static Loadout Of(CharacterMaster master)
        {
            if (!master) return null;
            if (!loadouts.TryGetValue(master.netId, out var l))
                loadouts[master.netId] = l = new Loadout { owned = Starting };
            return l;
        }

        /// <summary>
        /// Alternates are priced and owned through their standard gun of the same variant, so
        /// owning the green Shotgun also means owning the green Jackhammer.
        /// </summary>
        public static bool Owns(CharacterMaster master, WeaponDef w)
        {
            if (w == null || !ProgressionFor(master)) return true;
            w = Purchase(w);
            var l = Of(master);
            return l == null ? (Starting & Bit(w)) != 0 : (l.owned & Bit(w)) != 0;
        }

        /// <summary>
        /// Maps each alternate to its standard family. AlternateOf is its exact inverse for the
        /// three pairs, and every other type has neither.
        /// </summary>
        public static WeaponType? BaseOf(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.SlabRevolver:      return WeaponType.Revolver;
                case WeaponType.Jackhammer:        return WeaponType.Shotgun;
                case WeaponType.SawbladeLauncher:  return WeaponType.Nailgun;
                default:                           return null;
            }
        }

        public static WeaponType? AlternateOf(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.Revolver: return WeaponType.SlabRevolver;
                case WeaponType.Shotgun:  return WeaponType.Jackhammer;
                case WeaponType.Nailgun:  return WeaponType.SawbladeLauncher;
                default:                  return null;
            }
        }

        /// <summary>
        /// Any slot outside 0–3, including negatives, falls to the Rocket Launcher.
        /// </summary>
        public static WeaponType StandardOf(int slot)
        {
            switch (slot)
            {
                case 0:  return WeaponType.Revolver;
                case 1:  return WeaponType.Shotgun;
                case 2:  return WeaponType.Nailgun;
                case 3:  return WeaponType.Railcannon;
                default: return WeaponType.RocketLauncher;
            }
        }

        /// <summary>
        /// Maps an alternate to the standard gun of the same variant, so a red Sawblade Launcher
        /// becomes the red Nailgun. If the catalog has no such gun, the alternate itself is
        /// returned.
        /// </summary>
        public static WeaponDef Purchase(WeaponDef w) => w != null && BaseOf(w.type).HasValue
            ? (Find(BaseOf(w.type).Value, w.variant) ?? w) : w;

        /// <summary>
        /// Blue guns are never sold: the Revolver is owned from the start, and the others come from
        /// boss unlocks.
        /// </summary>
        public static bool ForSale(WeaponDef w) => w != null && w.variant != WeaponVariant.Blue;

        /// <summary>
        /// Any non-blue gun needs the blue gun of its standard family, so a red Jackhammer needs
        /// the blue Shotgun. Blue guns need nothing.
        /// </summary>
        public static WeaponDef Prerequisite(WeaponDef w)
        {
            var standard = BaseOf(w.type) ?? w.type;
            return w.variant == WeaponVariant.Blue ? null : Find(standard, WeaponVariant.Blue);
        }

        /// <summary>
        /// The gun passed in does not change the price, so every gun costs the same at a given
        /// moment. Inside a stage the stage's entry coefficient is used, so the price holds steady
        /// through the stage. It is clamped to at least 1 before scaling, and with no run the price
        /// is BaseCost.
        /// </summary>
        public static int PriceOf(WeaponDef w)
        {
            if (!Run.instance) return BaseCost;
            float stages = Stage.instance ? Stage.instance.entryDifficultyCoefficient : Run.instance.difficultyCoefficient;
            return Run.instance.GetDifficultyScaledCost(BaseCost, Mathf.Max(stages, 1f));
        }

        public static bool AlternateEquipped(CharacterMaster master, int slot, WeaponVariant variant)
        {
            var l = Of(master);
            // The bit for slot 1 and variant 2 is 1 << 5.
            return l != null && (l.alternates & (1 << (slot * 3 + (int)variant))) != 0;
        }

        public static bool Unequipped(CharacterMaster master, int slot, WeaponVariant variant)
        {
            var l = Of(master);
            return l != null && (l.unequipped & (1 << (slot * 3 + (int)variant))) != 0;
        }

        /// <summary>
        /// All six orders of three variants. A slot's 3-bit field in orders holds an index into
        /// this table, and the values 6 and 7 fall back to the first entry.
        /// </summary>
        static readonly int[][] permutations =
            { new[] { 0, 1, 2 }, new[] { 0, 2, 1 }, new[] { 1, 0, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 2, 1, 0 } };

        /// <summary>The order a slot's three variants appear in.</summary>
        public static int[] Order(CharacterMaster master, int slot)
        {
            var l = Of(master);
            // With orders = 0b011000, slot 1 reads 3 and gets {1, 2, 0}. The returned array is
            // shared, so callers that change it must clone it first, as TryMove does.
            int n = l != null ? (l.orders >> (slot * 3)) & 0b111 : 0;
            return permutations[n < permutations.Length ? n : 0];
        }

        /// <summary>The guns a slot cycles between, in bar order.</summary>
        public static void Slot(CharacterMaster master, int slot, List<WeaponDef> into)
        {
            // For each variant in the slot's order, the gun is skipped if its slot and variant are
            // hidden. Otherwise the alternate is taken if its bit is set, and the gun is added
            // only if owned. Slots 3 and 4 have no alternate, so their alternate bits have no
            // effect.
            into.Clear();
            var standard = StandardOf(slot);
            var alt = AlternateOf(standard);
            foreach (var v in Order(master, slot))
            {
                var variant = (WeaponVariant)v;
                if (Unequipped(master, slot, variant)) continue;
                var shown = Find(alt.HasValue && AlternateEquipped(master, slot, variant) ? alt.Value : standard, variant);
                if (shown != null && Owns(master, shown)) into.Add(shown);
            }
        }

        // Pushes this player's loadout out to the clients.
        static void Send(CharacterMaster master)
        {
            // Master must be non-null here, because its net id is read. Of then always returns a
            // record.
            var l = Of(master);
            NetMessages.Send(new ClientArsenal
            {
                master = master.netId, mask = l.owned, alternates = l.alternates,
                orders = l.orders, unequipped = l.unequipped, prefs = l.prefsApplied,
                progression = l.progression
            }, false);
        }

        /// <summary>The client's saved loadout, applied once per player; after that the server owns it.</summary>
        public static void ApplyPrefs(CharacterMaster master, int alternates, int orders, int unequipped, bool progression)
        {
            // The first call sets the layout and progression. Any later call only resends the
            // server's state, so the client snaps back to it. A save restored before this also
            // marks prefs as applied, so the saved layout wins over the client's.
            if (!NetworkServer.active || !master) return;
            var l = Of(master);
            if (l.prefsApplied) { Send(master); return; }
            l.alternates = alternates; l.orders = orders; l.unequipped = unequipped; l.progression = progression; l.prefsApplied = true;
            Send(master);
        }

        public static void SendPrefs(CharacterBody body)
        {
            if (!body || !body.networkIdentity) return;
            // The config value is read as "alternates,orders,unequipped".
            ParsePrefs(V1Config.SavedLoadout.Value, out int alts, out int ord, out int unq);
            NetMessages.Send(new ServerLoadoutPrefs
                { body = body.networkIdentity.netId, alternates = alts, orders = ord, unequipped = unq,
                  progression = V1Config.WeaponProgression.Value }, true);
        }

        static void ParsePrefs(string text, out int alternates, out int orders, out int unequipped)
        {
            // Text without exactly three comma-separated parts leaves all three at zero. A field
            // that fails to parse also becomes zero, as int.TryParse sets its output to 0 on
            // failure.
            alternates = orders = unequipped = 0;
            var parts = (text ?? "").Split(',');
            if (parts.Length != 3) return;
            int.TryParse(parts[0], out alternates);
            int.TryParse(parts[1], out orders);
            int.TryParse(parts[2], out unequipped);
        }

        static void SavePrefs(Loadout l)
        {
            string text = l.alternates + "," + l.orders + "," + l.unequipped;
            // The config is written only when the text changed.
            if (V1Config.SavedLoadout.Value != text) V1Config.SavedLoadout.Value = text;
        }

        /// <summary>Server. Gives back anything saved for this player and syncs the client.</summary>
        public static void Sync(CharacterMaster master)
        {
            if (!NetworkServer.active || !master) return;
            // Restore runs before Send, so the first sync already carries the saved guns.
            Restore(master);
            Send(master);
        }

        // --- progression, saved per player ------------------------------------------------------
        // Each player's loadout goes into the save keyed by their network user id.

        public static string UserKey(NetworkUser user) =>
            user ? user.id.value + ":" + user.id.strValue + ":" + user.id.subId : null;

        /// <summary>
        /// A key for a master exists only when it has a player controller with a network user.
        /// Otherwise the result is null and the player is left out of saves and restores.
        /// </summary>
        static string UserKey(CharacterMaster master) =>
            UserKey(master && master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null);

        public static Dictionary<string, V1SavedLoadout> Export()
        {
            var saved = new Dictionary<string, V1SavedLoadout>();
            // Only players with a user key and an existing record are written. Guns are stored by
            // id, and Restore matches the ids back against the catalog.
            foreach (var controller in PlayerCharacterMasterController.instances)
            {
                var master = controller ? controller.master : null;
                string key = UserKey(master);
                if (key == null || !loadouts.TryGetValue(master.netId, out var l)) continue;
                var s = new V1SavedLoadout { alternates = l.alternates, orders = l.orders, unequipped = l.unequipped };
                foreach (var w in WeaponCatalog.all)
                    if ((l.owned & Bit(w)) != 0) s.owned.Add(w.id);
                saved[key] = s;
            }
            return saved;
        }

        /// <summary>
        /// Saved loadouts keyed by UserKey, waiting to be given back. restored holds the masters
        /// that have already received theirs this run.
        /// </summary>
        static readonly Dictionary<string, V1SavedLoadout> pendingRestore = new Dictionary<string, V1SavedLoadout>();
        static readonly HashSet<NetworkInstanceId> restored = new HashSet<NetworkInstanceId>();

        // Called with a loaded save; the next run start keeps it instead of clearing it.
        public static void SetPendingRestore(Dictionary<string, V1SavedLoadout> saved)
        {
            pendingRestore.Clear();
            restored.Clear();
            // Null entries are dropped, so a save made only of them arms nothing.
            if (saved != null) foreach (var p in saved) if (p.Value != null) pendingRestore[p.Key] = p.Value;
            restoreArmed = pendingRestore.Count > 0;
            Plugin.Log.LogInfo($"ROUK: restoring {pendingRestore.Count} player(s)' weapons from the save");
        }

        // Once per player: ownership becomes the starting gun plus the saved guns, and the saved
        // prefs count as applied.
        static void Restore(CharacterMaster master)
        {
            // Each master is restored at most once per run, since restored is cleared at run start
            // and by SetPendingRestore. A user key missing from the save leaves the record
            // untouched.
            if (pendingRestore.Count == 0 || restored.Contains(master.netId)) return;
            var key = UserKey(master);
            if (key == null || !pendingRestore.TryGetValue(key, out var s)) return;
            restored.Add(master.netId);

            var l = Of(master);
            l.owned = Starting;
            // Saved ids that match no catalog gun are ignored. The progression flag is not part of
            // the save and keeps its current value.
            foreach (var id in s.owned)
                foreach (var w in WeaponCatalog.all)
                    if (w.id == id) l.owned |= Bit(w);
            l.alternates = s.alternates;
            l.orders = s.orders;
            l.unequipped = s.unequipped;
            l.prefsApplied = true;
            Plugin.Log.LogInfo($"ROUK: gave back {s.owned.Count} weapon(s) from the save");
        }

        // --- equipping ---

        /// <summary>Server. slot: 0 revolver, 1 shotgun, 2 nailgun. Equips that variant's standard or
        /// alternate gun.</summary>
        public static bool TryEquip(CharacterMaster master, int slot, WeaponVariant variant, bool alternate)
        {
            // Only slots 0–2 are accepted, the three with alternate guns.
            if (!NetworkServer.active || !master || slot < 0 || slot > 2) return false;
            var standard = StandardOf(slot);
            // With alternate false, the slot's standard type is used, so the null check below only
            // fails when an alternate is asked for.
            var alt = alternate ? AlternateOf(standard) : standard;
            if (alt == null || !Owns(master, Find(alt.Value, variant))) return false; // a base type with no alternate

            var l = Of(master);
            int bit = 1 << (slot * 3 + (int)variant);
            // Equipping also clears the hidden bit for this slot and variant, so the gun reappears
            // on the bar.
            l.alternates = alternate ? l.alternates | bit : l.alternates & ~bit;
            l.unequipped &= ~bit;
            Send(master);
            return true;
        }

        /// <summary>Server. A just-bought gun gets equipped in its own slot.</summary>
        public static void EquipBought(CharacterMaster master, WeaponDef shown)
        {
            if (!master || shown == null) return;
            // A bought alternate, which BaseOf recognises, is equipped as the alternate. Slots 3
            // and 4 have no alternate and go through TryEquipStandard.
            int slot = WeaponCatalog.SlotOf(shown.type);
            if (AlternateOf(StandardOf(slot)).HasValue) TryEquip(master, slot, shown.variant, BaseOf(shown.type).HasValue);
            else TryEquipStandard(master, slot, shown.variant);
        }

        public static bool TryUnequip(CharacterMaster master, int slot, WeaponVariant variant)
        {
            // Hiding does not check ownership.
            if (!NetworkServer.active || !master || slot < 0 || slot >= WeaponCatalog.slots.Length) return false;
            var l = Of(master);
            if (l == null) return false;
            l.unequipped |= 1 << (slot * 3 + (int)variant);
            Send(master);
            return true;
        }

        /// <summary>Server. Equips the slot's standard gun of that variant again.</summary>
        public static bool TryEquipStandard(CharacterMaster master, int slot, WeaponVariant variant)
        {
            if (!NetworkServer.active || !master || slot < 0 || slot >= WeaponCatalog.slots.Length) return false;
            // Ownership of the standard gun is checked, and then only the hidden bit is cleared.
            // The alternate bit for this variant keeps its value.
            if (!Owns(master, Find(StandardOf(slot), variant))) return false;
            var l = Of(master);
            if (l == null) return false;
            l.unequipped &= ~(1 << (slot * 3 + (int)variant));
            Send(master);
            return true;
        }

        /// <summary>Server. Swaps the variant with its neighbour in the given direction.</summary>
        public static bool TryMove(CharacterMaster master, int slot, WeaponVariant variant, int direction)
        {
            if (!NetworkServer.active || !master || slot < 0 || slot > 4) return false;
            // A clone, because Order returns a shared row of permutations.
            var order = (int[])Order(master, slot).Clone();
            // Direction is meant to be -1 or +1. A move past either end of the three positions is
            // refused.
            int i = System.Array.IndexOf(order, (int)variant), j = i + direction;
            if (i < 0 || j < 0 || j > 2) return false;
            (order[i], order[j]) = (order[j], order[i]);
            int packed = 0;
            // The first two entries decide the third. Moving variant 2 left in {0, 1, 2} gives {0,
            // 2, 1}, which packs as 1.
            for (int k = 0; k < permutations.Length; k++)
                if (permutations[k][0] == order[0] && permutations[k][1] == order[1]) { packed = k; break; }
            var l = Of(master);
            // & binds tighter than |, so the slot's old 3 bits are cleared before the new index is
            // or-ed in.
            l.orders = l.orders & ~(0b111 << (slot * 3)) | (packed << (slot * 3));
            Send(master);
            return true;
        }

        /// <summary>
        /// A player counts as V1 by current body, original body, or the body chosen in the lobby,
        /// which covers masters that have not spawned yet.
        /// </summary>
        static IEnumerable<CharacterMaster> V1Masters()
        {
            var v1 = V1Content.bodyPrefab;
            if (!v1) yield break;
            foreach (var controller in PlayerCharacterMasterController.instances)
            {
                var master = controller ? controller.master : null;
                if (!master) continue; // controllers live independently of a body, and .master is null then
                var user = controller.networkUser;
                if (IsV1(master.bodyPrefab, v1) || IsV1(master.originalBodyPrefab, v1)
                    || (user && user.bodyIndexPreference != BodyIndex.None && IsV1(BodyCatalog.GetBodyPrefab(user.bodyIndexPreference), v1))) yield return master;
            }
        }

        // Matched by name, so copies of the body prefab count too.
        static bool IsV1(GameObject prefab, GameObject v1) => prefab && prefab.name == v1.name;

        /// <summary>Test helpers.</summary>
        public static void DebugUnlockForAll() { UnlockForAll(); }
        /// <summary>
        /// Adds the gun straight to the owned mask, with no progression, prerequisite or price
        /// check.
        /// </summary>
        public static void DebugGive(CharacterMaster master, WeaponDef w)
        {
            var l = Of(master);
            if (l == null || w == null) return;
            l.owned |= Bit(w);
            Send(master);
        }
        /// <summary>
        /// Lists owned gun ids, then the raw bit fields as integers.
        /// </summary>
        public static string DebugDescribe(CharacterMaster master)
        {
            var l = Of(master);
            if (l == null) return "none";
            var owned = new List<string>();
            foreach (var w in WeaponCatalog.all)
                if ((l.owned & Bit(w)) != 0) owned.Add(w.id);
            return $"owned [{string.Join(",", owned)}] alternates {l.alternates} orders {l.orders} unequipped {l.unequipped} prefs {l.prefsApplied}";
        }

        // Server. Every V1 player with progression on gets one random standard gun they don't own yet,
        // announced in chat.
        static void UnlockForAll()
        {
            // Only the blue guns of the four non-Revolver families can be drawn. A player who owns
            // all four gets nothing and no message. Random.Range with ints excludes its upper
            // bound.
            if (!NetworkServer.active) return;
            foreach (var master in V1Masters())
            {
                if (!ProgressionFor(master)) continue;
                var l = Of(master);
                var picks = new List<WeaponDef>();
                foreach (var type in new[] { WeaponType.Shotgun, WeaponType.Nailgun, WeaponType.Railcannon, WeaponType.RocketLauncher })
                {
                    var w = Find(type, WeaponVariant.Blue);
                    if (w != null && (l.owned & Bit(w)) == 0) picks.Add(w);
                }
                if (picks.Count == 0) continue;
                var it = picks[Random.Range(0, picks.Count)];
                l.owned |= Bit(it);
                Send(master);
                // If the master has no network user, the chat line names "V1".
                var user = master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#40e7ff>{0}</color> unlocked the <color=#40e7ff>{1}</color>!",
                    paramTokens = new[] { user ? user.userName : "V1", it.name }
                });
            }
        }

        /// <summary>
        /// Every type not listed, the Rocket Launcher included, reads "Rocket Launcher".
        /// </summary>
        public static string WeaponFamilyName(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.Revolver: return "Revolver";
                case WeaponType.SlabRevolver: return "Slab Revolver";
                case WeaponType.Shotgun: return "Shotgun";
                case WeaponType.Jackhammer: return "Jackhammer";
                case WeaponType.Nailgun: return "Nailgun";
                case WeaponType.SawbladeLauncher: return "Sawblade Launcher";
                case WeaponType.Railcannon: return "Railcannon";
                default: return "Rocket Launcher";
            }
        }

        // owned: one bit per WeaponCatalog index. The others: one bit per slot and variant.
        class Loadout
        {
            public ulong owned;
            public int alternates;
            public int orders;
            public int unequipped;
            public bool prefsApplied;
            /// <summary>
            /// Taken from the config when the record is made. ApplyPrefs on the server and Received
            /// on clients overwrite it.
            /// </summary>
            public bool progression = V1Config.WeaponProgression.Value;
        }

        /// <summary>Server. Buys a gun (an alternate buys its standard gun) if you own its
        /// prerequisite and can afford it.</summary>
        public static bool TryBuy(CharacterMaster master, WeaponDef w)
        {
            // Mapped before any check, so asking for an alternate buys its standard gun.
            w = Purchase(w);
            if (!NetworkServer.active || !master || w == null || !ProgressionFor(master) || !ForSale(w)) return false;
            var l = Of(master);
            if ((l.owned & Bit(w)) != 0) return false;
            var prereq = Prerequisite(w);
            // The blue gun of the family must be owned first.
            if (prereq != null && (l.owned & Bit(prereq)) == 0) return false;
            // Every gun costs the same amount, and money is deducted only after all checks pass.
            uint cost = (uint)PriceOf(w);
            if (master.money < cost) return false;
            master.money -= cost;
            l.owned |= Bit(w);
            Send(master);
            return true;
        }

        public static void Received(NetworkInstanceId master, ulong mask, int alternates, int orders, int unequipped, bool prefs, bool progression)
        {
            // Client side: the whole record is replaced with the server's copy.
            loadouts[master] = new Loadout { owned = mask, alternates = alternates, orders = orders, unequipped = unequipped, prefsApplied = prefs, progression = progression };
            var l = loadouts[master];
            var local = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            // The layout is written to config only once the server has settled it and only for the
            // local player's own master, so other players' layouts never reach this config.
            if (prefs && local && local.netId == master) SavePrefs(l);
        }
    }
}
