/*
 * Keeps each player master's V1 weapon state for the current run and changes it only on the
 * server, sending every change to clients with a ClientArsenal message. Each state holds a mask of
 * owned weapons, a per-slot mask of which variants use the alternate family, and a per-slot choice
 * among six orderings. A new state owns only the Blue Revolver. Guns are added by buying them with
 * money or by the random unlock after each boss fight. Slot turns the stored state into the list
 * of guns a weapon button cycles through.
 */
using System;
using System.Collections.Generic;
using RoR2;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using ROUK.Net;
using ROUK.Survivor;

namespace ROUK.Weapons
{
    internal static class V1Arsenal
    {
        /// <summary>
        /// Base prices before PriceOf applies difficulty scaling; only the Railcannon uses the
        /// legendary price.
        /// </summary>
        public const int LargeChestCost = 50;
        public const int LegendaryChestCost = 400;

        /// <summary>
        /// owned holds one bit per catalog index, alternates holds one bit at slot*3+variant, and
        /// orders holds a 3-bit index into permutations for each slot.
        /// </summary>
        private class Loadout
        { public ulong owned; public int alternates; public int orders; }

        /// <summary>
        /// Keyed by the master's netId, emptied when a run starts, and filled lazily by Of or
        /// wholesale by Received.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, Loadout> loadouts =
            new Dictionary<NetworkInstanceId, Loadout>();
        /// <summary>
        /// The six orderings of the three variant indices; the index of one is what orders stores
        /// for a slot.
        /// </summary>
        private static readonly int[][] permutations =
        {
            new[]{0,1,2}, new[]{0,2,1}, new[]{1,0,2}, new[]{1,2,0}, new[]{2,0,1}, new[]{2,1,0},
        };
        /// <summary>
        /// When this is false, Owns treats every weapon as owned, and TryBuy and UnlockForAll do
        /// nothing.
        /// </summary>
        public static bool enabled => V1Config.WeaponProgression.Value;

        public static void Init()
        {
            // Each call to Init subscribes both handlers again, so it is meant to run once.
            Run.onRunStartGlobal += _ => loadouts.Clear();
            BossGroup.onBossGroupDefeatedServer += _ => UnlockForAll();
        }

        private static ulong Bit(WeaponDef w)
        {
            // Bit positions come from the catalog index, so the 64-bit mask has room for indices 0
            // to 63.
            return 1UL << w.index;
        }

        public static WeaponDef Find(WeaponType type, WeaponVariant variant)
        {
            // A linear scan where the first match wins; null when no weapon has that type and
            // variant.
            foreach (var w in WeaponCatalog.all)
                if (w.type == type && w.variant == variant) return w;
            return null;
        }

        // A new loadout always begins with the same weapon, whatever the catalog's order.
        private static ulong Starting => Bit(Find(WeaponType.Revolver, WeaponVariant.Blue));

        /// <summary>
        /// Any read through here, even from Owns or Order, creates the entry with only the starting
        /// weapon, so a master is never seen without a loadout.
        /// </summary>
        private static Loadout Of(CharacterMaster master)
        {
            if (!master) return null;
            if (!loadouts.TryGetValue(master.netId, out var l))
                loadouts[master.netId] = l = new Loadout { owned = Starting };
            return l;
        }

        public static bool Owns(CharacterMaster master, WeaponDef w)
        {
            if (!enabled || w == null) return true;
            var o = Of(master);
            // With no master there is no loadout, so only the starting weapon counts as owned.
            return o != null ? (o.owned & Bit(w)) != 0 : (Starting & Bit(w)) != 0;
        }

        /// <summary>
        /// Inverse of AlternateOf; every other type has no base and is treated as its own family.
        /// </summary>
        public static WeaponType? BaseOf(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.SlabRevolver: return WeaponType.Revolver;
                case WeaponType.Jackhammer: return WeaponType.Shotgun;
                case WeaponType.SawbladeLauncher: return WeaponType.Nailgun;
            }
            return null;
        }

        public static WeaponType? AlternateOf(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.Revolver: return WeaponType.SlabRevolver;
                case WeaponType.Shotgun: return WeaponType.Jackhammer;
                case WeaponType.Nailgun: return WeaponType.SawbladeLauncher;
            }
            return null;
        }

        /// <summary>
        /// Slots 0 to 4 map to the five standard families; any other number also falls to
        /// RocketLauncher.
        /// </summary>
        public static WeaponType StandardOf(int slot)
        {
            switch (slot)
            {
                case 0: return WeaponType.Revolver;
                case 1: return WeaponType.Shotgun;
                case 2: return WeaponType.Nailgun;
                case 3: return WeaponType.Railcannon;
                default: return WeaponType.RocketLauncher;
            }
        }

        // Chest-shop stock: the three alternates and every variant above Blue.
        public static bool ForSale(WeaponDef w)
        {
            // For example, a Blue Slab Revolver is for sale because it is an alternate, a Green
            // Shotgun because it is above Blue, but a Blue Shotgun is not and comes only from
            // UnlockForAll.
            return BaseOf(w.type) != null || w.variant != WeaponVariant.Blue;
        }

        // The Blue of the standard family is the prerequisite for every other gun in that family.
        public static WeaponDef Prerequisite(WeaponDef w)
        {
            // For example, a Green Jackhammer maps to the Shotgun family and needs the Blue
            // Shotgun, while the Blue Shotgun itself needs nothing.
            var family = BaseOf(w.type) ?? w.type;
            if (w.type == family && w.variant == WeaponVariant.Blue) return null;
            return Find(family, WeaponVariant.Blue);
        }

        public static int PriceOf(WeaponDef w)
        {
            int cost = w != null && w.type == WeaponType.Railcannon
                ? LegendaryChestCost : LargeChestCost;
            // Outside a run the unscaled price is returned.
            return Run.instance ? Run.instance.GetDifficultyScaledCost(cost) : cost;
        }

        public static bool AlternateEquipped(CharacterMaster master, int slot, WeaponVariant variant)
        {
            var o = Of(master);
            // Slot 1 with variant 2 reads bit 1*3+2 = 5.
            return o != null && (o.alternates & (1 << (slot * 3 + (int)variant))) != 0;
        }

        public static int[] Order(CharacterMaster master, int slot)
        {
            var o = Of(master);
            // Slot 1 with orders = 0b011000 gives code 3, which is {1,2,0}; codes 6 and 7 fall
            // back to the identity order.
            int code = o != null ? (o.orders >> (slot * 3)) & 7 : 0;
            return permutations[code < permutations.Length ? code : 0];
        }

        // The owned selectable weapons for one button, in the player's chosen order.
        public static void Slot(CharacterMaster master, int slot, List<WeaponDef> into)
        {
            into.Clear();
            var standard = StandardOf(slot);
            var alternate = AlternateOf(standard);
            // Each variant picks the alternate family if its bit is set, else the standard one, so
            // a button lists at most three guns and drops the unowned ones.
            foreach (int v in Order(master, slot))
            {
                var variant = (WeaponVariant)v;
                var family = alternate != null && AlternateEquipped(master, slot, variant)
                    ? alternate.Value : standard;
                var w = Find(family, variant);
                if (w != null && Owns(master, w)) into.Add(w);
            }
        }

        /// <summary>
        /// Callers check master first, because Of returns null for a missing master and its fields
        /// are read right away.
        /// </summary>
        private static void Send(CharacterMaster master)
        {
            var o = Of(master);
            NetMessages.Send(new ClientArsenal
            {
                master = master.netId, mask = o.owned, alternates = o.alternates, orders = o.orders,
            }, false);
        }

        public static void Sync(CharacterMaster master)
        {
            if (!NetworkServer.active || !master) return;
            Send(master);
        }

        public static bool TryEquip(CharacterMaster master, int slot, WeaponVariant variant, bool alternate)
        {
            // Only slots 0 to 2 have alternate families, so only they have alternate bits.
            if (!NetworkServer.active || !master || slot < 0 || slot > 2) return false;
            var standard = StandardOf(slot);
            var family = alternate ? AlternateOf(standard) : standard;
            if (family == null || !Owns(master, Find(family.Value, variant))) return false;
            var o = Of(master);
            int bit = 1 << (slot * 3 + (int)variant);
            // Setting the bit switches that variant to the alternate family and clearing it
            // switches back; the other slots' bits stay as they were.
            o.alternates = alternate ? o.alternates | bit : o.alternates & ~bit;
            Send(master);
            return true;
        }

        public static bool TryMove(CharacterMaster master, int slot, WeaponVariant variant, int direction)
        {
            if (!NetworkServer.active || !master || slot < 0 || slot > 4) return false;
            // Order returns a shared row of permutations, so it is cloned before the swap to keep
            // the table unchanged.
            var order = (int[])Order(master, slot).Clone();
            int from = Array.IndexOf(order, (int)variant), to = from + direction;
            // A move that would leave positions 0 to 2 is refused.
            if (from < 0 || to < 0 || to > 2) return false;
            (order[from], order[to]) = (order[to], order[from]);
            int code = 0;
            for (int i = 0; i < permutations.Length; i++)
                if (permutations[i][0] == order[0] && permutations[i][1] == order[1]) { code = i; break; }
            var o = Of(master);
            // Only this slot's three bits are replaced, at bit slot*3, so slots 0 to 4 take up 15
            // bits.
            o.orders = (o.orders & ~(7 << (slot * 3))) | (code << (slot * 3));
            Send(master);
            return true;
        }

        /// <summary>
        /// A player master counts as V1 if its current body, its original body, or its user's
        /// chosen body is the V1 prefab; nothing is yielded if that prefab is not loaded.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<RoR2.CharacterMaster> V1Masters()
        {
            var v1 = V1Content.bodyPrefab;
            if (!v1) yield break;
            foreach (var controller in PlayerCharacterMasterController.instances)
            {
                var master = controller ? controller.master : null;
                if (!master) continue;
                var player = controller.networkUser;
                if (IsV1(master.bodyPrefab, v1) || IsV1(master.originalBodyPrefab, v1) ||
                    (player && player.bodyIndexPreference != BodyIndex.None &&
                     IsV1(BodyCatalog.GetBodyPrefab(player.bodyIndexPreference), v1)))
                    yield return master;
            }
        }

        private static bool IsV1(GameObject prefab, GameObject v1)
        {
            // Prefabs are matched by name.
            return (bool)prefab && prefab.name == v1.name;
        }

        public static void DebugUnlockForAll() { UnlockForAll(); }

        private static void UnlockForAll()
        {
            // Runs after each boss group is defeated; every V1 master wins at most one gun per
            // call.
            if (!enabled || !NetworkServer.active) return;
            foreach (var master in V1Masters())
            {
                var owned = Of(master);
                var locked = new List<WeaponDef>();
                // Only these four Blue guns can be won; the Blue Revolver is the starting gun and
                // the rest are bought.
                foreach (var type in new[] {
                    WeaponType.Shotgun, WeaponType.Nailgun,
                    WeaponType.Railcannon, WeaponType.RocketLauncher })
                {
                    var w = Find(type, WeaponVariant.Blue);
                    if (w != null && (owned.owned & Bit(w)) == 0) locked.Add(w);
                }
                // A master who already owns all four gets nothing and no chat message.
                if (locked.Count == 0) continue;
                var won = locked[UnityEngine.Random.Range(0, locked.Count)];
                owned.owned |= Bit(won);
                Send(master);
                // The chat names the player's user, or "V1" when there is no network user.
                var player = master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#40e7ff>{0}</color> unlocked the <color=#40e7ff>{1}</color>!",
                    paramTokens = new[] { player ? player.userName : "V1", won.name },
                });
            }
        }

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
                // RocketLauncher and any type not listed above get this name.
                default: return "Rocket Launcher";
            }
        }

        public static bool TryBuy(CharacterMaster master, WeaponDef w)
        {
            // Blue standard guns are not for sale, so only alternates and higher variants can be
            // bought.
            if (!NetworkServer.active || !enabled || !master || w == null || !ForSale(w)) return false;
            var owned = Of(master);
            if ((owned.owned & Bit(w)) != 0) return false;
            var prerequisite = Prerequisite(w);
            // For example, a Green Railcannon needs the Blue Railcannon, costs 400 after scaling,
            // and is refused when money is short.
            if (prerequisite != null && (owned.owned & Bit(prerequisite)) == 0) return false;
            uint price = (uint)PriceOf(w);
            if (master.money < price) return false;
            master.money -= price;
            owned.owned |= Bit(w);
            Send(master);
            return true;
        }

        public static void Received(NetworkInstanceId master, ulong mask, int alternates, int orders)
        {
            // Replaces the whole entry, so the given values become the full state for that master.
            loadouts[master] = new Loadout { owned = mask, alternates = alternates, orders = orders };
        }
    }
}
