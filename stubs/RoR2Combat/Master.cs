// Stand-in for the game's masters, items and buffs (RoR2.CharacterMaster, Inventory, ItemDef/ItemIndex,
// BuffDef/BuffIndex, the RoR2Content/DLC content lists) and CharacterMaster's hook class: a master keeps its
// money, luck, inventory and body; each item and buff def gets its own index when created.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum BuffIndex { None = -1 }

    public partial class ItemDef : ScriptableObject
    {
        static readonly List<ItemDef> all = new List<ItemDef>();
        public ItemIndex itemIndex;
        /// <summary>
        /// Each def takes the next free index here as soon as it is created, while the game gives
        /// out item indexes only when its ItemCatalog is built.
        /// </summary>
        public ItemDef() { itemIndex = (ItemIndex)all.Count; all.Add(this); }
        internal static ItemDef Named(string name) { var d = CreateInstance<ItemDef>(); d.name = name; return d; }
    }

    public partial class BuffDef : ScriptableObject
    {
        static readonly List<BuffDef> all = new List<BuffDef>();
        public BuffIndex buffIndex;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        /// <summary>
        /// As with items, the index here comes from the order the defs are created, while the
        /// game's BuffCatalog gives out buff indexes when it is built.
        /// </summary>
        public BuffDef() { buffIndex = (BuffIndex)all.Count; all.Add(this); }
        internal static BuffDef Get(BuffIndex index) => index >= 0 && (int)index < all.Count ? all[(int)index] : null;
        internal static BuffDef Named(string name, bool canStack = false) { var d = CreateInstance<BuffDef>(); d.name = name; d.canStack = canStack; return d; }
    }

    public static partial class RoR2Content
    {
        public static partial class Items
        {
            public static ItemDef AlienHead = ItemDef.Named("AlienHead");
            public static ItemDef Behemoth = ItemDef.Named("Behemoth");
            public static ItemDef JumpBoost = ItemDef.Named("JumpBoost");
            public static ItemDef LunarBadLuck = ItemDef.Named("LunarBadLuck");
        }
        public static partial class Buffs
        {
            public static BuffDef ClayGoo = BuffDef.Named("bdClayGoo", true);
            public static BuffDef HiddenInvincibility = BuffDef.Named("bdHiddenInvincibility", true);
            public static BuffDef Slow80 = BuffDef.Named("bdSlow80");
        }
    }

    public static partial class DLC1Content
    {
        public static partial class Items { public static ItemDef HalfAttackSpeedHalfCooldowns = ItemDef.Named("HalfAttackSpeedHalfCooldowns"); }
    }

    public static partial class DLC2Content
    {
        public static partial class Items { public static ItemDef IncreasePrimaryDamage = ItemDef.Named("IncreasePrimaryDamage"); }
        public static partial class Buffs { public static BuffDef IncreasePrimaryDamageBuff = BuffDef.Named("bdIncreasePrimaryDamageBuff", true); }
    }

    public static partial class DLC3Content
    {
        public static partial class Items { public static ItemDef BarrierOnCooldown = ItemDef.Named("BarrierOnCooldown"); }
    }

    public partial class Inventory : NetworkBehaviour
    {
        readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>();

        public int GetItemCountEffective(ItemIndex index) => permanent.TryGetValue(index, out var n) ? n : 0;
        public int GetItemCountEffective(ItemDef def) => def ? GetItemCountEffective(def.itemIndex) : 0;

        public void GiveItemPermanent(ItemIndex index, int count = 1)
        {
            if (index == ItemIndex.None || count == 0) return;
            int n = Mathf.Max(0, GetItemCountEffective(index) + count);
            if (n == 0) permanent.Remove(index); else permanent[index] = n;
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            // This stub has no onInventoryChanged event and marks the master's body dirty
            // directly, while the game's Inventory raises that event and the body listens to it.
            if (body) body.MarkAllStatsDirty();
        }
        public void GiveItemPermanent(ItemDef def, int count = 1) { if (def) GiveItemPermanent(def.itemIndex, count); }
        public void RemoveItemPermanent(ItemIndex index, int count = 1) => GiveItemPermanent(index, -count);
    }

    public partial class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public uint money;
        public float luck;
        Inventory _inventory; PlayerCharacterMasterController _pcmc;
        public Inventory inventory => _inventory ? _inventory : (_inventory = GetComponent<Inventory>());
        public PlayerCharacterMasterController playerCharacterMasterController => _pcmc ? _pcmc : (_pcmc = GetComponent<PlayerCharacterMasterController>());
        public TeamIndex teamIndex = TeamIndex.Neutral;
        GameObject bodyInstanceObject;
        GameObject _originalBodyPrefab;
        public GameObject originalBodyPrefab { get => _originalBodyPrefab ? _originalBodyPrefab : bodyPrefab; set => _originalBodyPrefab = value; }

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        // Host side: creates the body from bodyPrefab, its feet at the position (a spawn point or node on the ground), and
        // ties it to this master.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            if (!_originalBodyPrefab) _originalBodyPrefab = bodyPrefab;
            var go = Object.Instantiate(bodyPrefab, position, rotation);
            var body = go.GetComponent<CharacterBody>();
            if (body)
            {
                go.transform.position += position - body.footPosition;
                body.master = this;
                var team = go.GetComponent<TeamComponent>();
                if (team) team.teamIndex = teamIndex;
                body.MarkAllStatsDirty();
            }
            bodyInstanceObject = go;
            // A player who joined from a client's connection owns its body; the local user's stays the host's.
            var user = playerCharacterMasterController ? playerCharacterMasterController.networkUser : null;
            // Bodies without a network user are never spawned on the network in this stub, while
            // the game's SpawnBody spawns them with NetworkServer.Spawn.
            if (user) NetworkServer.SpawnWithClientAuthority(go, user.gameObject);
            return body;
        }

        // Runs through On.RoR2.CharacterMaster.GiveMoney_uint_bool's hooks, then adds the money.
        public void GiveMoney(uint amount, bool bypassMultipliers)
            => On.HookChain.Build(On.RoR2.CharacterMaster._GiveMoney_uint_bool, (On.RoR2.CharacterMaster.orig_GiveMoney_uint_bool)((s, a, b) => s.money += a),
                (h, next) => (s, a, b) => h(next, s, a, b))(this, amount, bypassMultipliers);
    }
}

namespace On.RoR2
{
    public static partial class CharacterMaster
    {
        public delegate void orig_GiveMoney_uint_bool(global::RoR2.CharacterMaster self, uint amount, bool bypassMultipliers);
        public delegate void hook_GiveMoney_uint_bool(orig_GiveMoney_uint_bool orig, global::RoR2.CharacterMaster self, uint amount, bool bypassMultipliers);
        internal static readonly System.Collections.Generic.List<hook_GiveMoney_uint_bool> _GiveMoney_uint_bool = new System.Collections.Generic.List<hook_GiveMoney_uint_bool>();
        public static event hook_GiveMoney_uint_bool GiveMoney_uint_bool { add => _GiveMoney_uint_bool.Add(value); remove => _GiveMoney_uint_bool.Remove(value); }
    }
}
