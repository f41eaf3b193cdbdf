using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Visuals;
using ROUK.Net;
using System.Collections.Generic;
using System.Linq;

namespace ROUK.Weapons
{
    public class V1WeaponController : MonoBehaviour
    {
        public readonly WeaponCharges charges = new WeaponCharges();
        private readonly int[] variantInSlot = new int[5];

        [System.NonSerialized] public int pumpCount;
        [System.NonSerialized] public bool rocketsFrozen;
        [System.NonSerialized] public float overheatTimer;
        [System.NonSerialized] public float zoomAmount;
        [System.NonSerialized] public float altCharge;
        [System.NonSerialized] public bool hammerCharging;
        [System.NonSerialized] public bool sawCharging;
        [System.NonSerialized] public bool napalmSpraying;
        float nextWarningBeep;
        // Which load of the hammer was chambered. hammerOverheat resolves per variant, so each variant cools on its own.
        [System.NonSerialized] public int hammerTier;
        [System.NonSerialized] public readonly float[] hammerOverheats = new float[3];
        public float hammerOverheat
        {
            // Reads 0 and ignores writes unless a hammer is active, so other weapons never see or
            // change hammer heat. The variant value indexes the three-entry array.
            get => active != null && active.type == WeaponType.Jackhammer ? hammerOverheats[(int)active.variant] : 0f;
            set { if (active != null && active.type == WeaponType.Jackhammer) hammerOverheats[(int)active.variant] = value; }
        }
        // How many pumps the last shotgun shot used.
        [System.NonSerialized] public int lastShotgunPumps;
        /// <summary>
        /// Starts well in the past so the first shot isn't treated as recent.
        /// </summary>
        [System.NonSerialized] public float lastShotgunTime = -10f;
        // When the equipped weapon can next fire. Equipping sets it; Delay pushes it back.
        [System.NonSerialized] public float readyAt;
        public bool gunReady => Time.time >= readyAt;
        public void Delay(float seconds) => readyAt = Mathf.Max(readyAt, Time.time + seconds);

        // Cocking meter fill, driven by movement speed.
        [System.NonSerialized] public float hammerSpeed;
        [System.NonSerialized] public float hammerSwing;
        public int hammerMeterTier { get; private set; }
        [System.NonSerialized] public int hammerYellows;
        [System.NonSerialized] public float hammerYellowTimer;
        [System.NonSerialized] public float hammerCooldownUntil;
        float hammerTierDownTime;
        // Set on burnout; clears once the heat has fully drained.
        [System.NonSerialized] public bool nailBurnout;
        [System.NonSerialized] public float nailFireCooldown;
        // Heat per weapon, so each gun keeps its own; idle entries cool down on their own.
        readonly Dictionary<WeaponDef, float> nailHeats = new Dictionary<WeaponDef, float>();
        [System.NonSerialized] public bool nailFiring;
        public float nailHeat
        {
            get => active != null && nailHeats.TryGetValue(active, out float h) ? h : 0f;
            // Writes go to the active weapon's own entry and are dropped when nothing is equipped;
            // reads return 0 for a weapon with no entry yet.
            set { if (active != null) nailHeats[active] = value; }
        }
        // While attached, the red variant's shot takes the heat straight to full.
        [System.NonSerialized] public bool zapperAttached;
        [System.NonSerialized] public float zapperCharge;
        readonly List<WeaponDef> heatKeys = new List<WeaponDef>();
        // Dev-menu override: pins the held weapon without disturbing slots or variants.
        [System.NonSerialized] public WeaponDef debugWeapon;
        // While set: no firing, no wheel scroll.
        [System.NonSerialized] public bool inShop;
        WeaponDef lastSent;

        public CharacterBody body { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public int slot { get; private set; }
        int lastSlot = -1;

        public event System.Action<WeaponDef> onWeaponChanged;
        public event System.Action<WeaponDef> onPrimaryFired;
        public event System.Action<WeaponDef> onAltFired;
        public event System.Action onShopTap;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            skillLocator = GetComponent<SkillLocator>();
            charges.onRestock += (pool, units, seconds) =>
            {
                // Recharge callbacks fire only on the owner, so item effects aren't applied twice
                // across clients.
                if (hasAuthority) ItemCompat.SkillRecharged(body, seconds, units);
            };
        }

        void Start()
        {
            if (NetworkServer.active && body)
            {
                // Server only: pushes this master's arsenal once when the body spawns.
                V1Arsenal.Sync(body.master);
            }
        }

        void FixedUpdate()
        {
            if (!body) return;

            // Cooldown scale is floored at 0.05 so regen is at most 20 times normal and never
            // divides by zero.
            float scale = skillLocator && skillLocator.secondary ? Mathf.Max(skillLocator.secondary.cooldownScale, 0.05f) : 1f;
            charges.regenMultiplier = 1f / scale;
            // Extra stocks on the secondary skill carry over to the alt pool.
            charges.bonusAltStock = skillLocator && skillLocator.secondary ? skillLocator.secondary.bonusStockFromBody : 0;
            // Sampled before Tick so the ready sound plays only on the tick where a railcannon
            // unit first becomes available.
            bool hadRail = charges.HasUnit(WeaponCharges.Pool.Railcannon);
            charges.Tick(Time.fixedDeltaTime);
            if (hasAuthority && !hadRail && charges.HasUnit(WeaponCharges.Pool.Railcannon))
            {
                V1Sound.Play("Play_railgunner_R_gun_ready", gameObject);
            }
            if (overheatTimer > 0f) overheatTimer -= Time.fixedDeltaTime;
            // Each hammer variant cools on its own.
            for (int c = 0; c < hammerOverheats.Length; c++)
                if (hammerOverheats[c] > 0f) hammerOverheats[c] = Mathf.Max(0f, hammerOverheats[c] - Time.fixedDeltaTime);
            // Yellows reset once their timer runs out.
            if (hammerYellowTimer > 0f && (hammerYellowTimer -= Time.fixedDeltaTime) <= 0f) hammerYellows = 0;
            if (nailFireCooldown > 0f) nailFireCooldown = Mathf.Max(0f, nailFireCooldown - Time.fixedDeltaTime);
            TickNailHeat(Time.fixedDeltaTime);
            if (rocketsFrozen && hasAuthority)
            {
                charges.Drain(WeaponCharges.Pool.Freeze, Time.fixedDeltaTime);
                // Hold off regen briefly while the freeze drains.
                charges.BlockRegen(WeaponCharges.Pool.Freeze, 0.1f);
                // Freeze ends once the pool drops below 0.01, and every client is told.
                if (!charges.Has(WeaponCharges.Pool.Freeze, 0.01f))
                {
                    rocketsFrozen = false;
                    NetMessages.Send(new ServerFreezeRockets { owner = body.networkIdentity.netId, frozen = false }, true);
                }
            }
            // Only the owning client broadcasts the active weapon; everyone else applies the received state.
            if (hasAuthority && active != lastSent)
            {
                lastSent = active;
                // Invalid id is sent when the body has no network identity.
                NetMessages.Send(new SyncWeaponVisual { body = body.networkIdentity ? body.networkIdentity.netId : NetworkInstanceId.Invalid, weaponIndex = active != null ? active.index : -1 }, true);
                onWeaponChanged?.Invoke(active);
            }
        }

        void Update()
        {
            if (!body) return;

            // Scroll wheel cycles through every owned weapon, unless paused or in the shop.
            if (hasAuthority && V1Config.ScrollWheelWeapons.Value && !PauseManager.isPaused && !inShop)
            {
                var user = LocalUserManager.GetFirstLocalUser();
                // Scroll is ignored while the UI has focus, so menus can scroll without switching
                // weapons.
                float scroll = user != null && !user.isUIFocused ? Input.mouseScrollDelta.y : 0f;
                if (scroll != 0f)
                {
                    Cycle(scroll > 0f ? (V1Config.ScrollWheelReverse.Value ? -1 : 1) : (V1Config.ScrollWheelReverse.Value ? 1 : -1));
                    V1Sound.Play("Play_railgunner_R_gun_swap", gameObject);
                }
            }

            // Always-on cocking meter, filled by movement speed.
            float speed = body.characterMotor ? Mathf.Min(body.characterMotor.velocity.magnitude / (60f * V1Motor.Scale), 1f) : 0f;
            // An overheated hammer zeroes the fill at once; otherwise fill moves toward the target
            // at 2 per second, so empty to full takes half a second.
            hammerSpeed = hammerOverheat > 0 ? 0 : Mathf.MoveTowards(hammerSpeed, speed, Time.deltaTime * 2f);
            int tier = hammerSpeed > 0.66f ? 2 : (hammerSpeed > 0.33f ? 1 : 0);
            // A tier drop is held back for 0.5 s after the last time the tier held or rose, so the
            // meter doesn't flicker when speed hovers near a threshold.
            if (tier < hammerMeterTier && Time.time - hammerTierDownTime <= 0.5f) tier = hammerMeterTier;
            else if (tier >= hammerMeterTier) hammerTierDownTime = Time.time;
            hammerMeterTier = tier;
            var currentWeapon = active;
            // Warning beep: three or more pumps on the green shotgun or hammer.
            if (hasAuthority && pumpCount >= 3 && currentWeapon != null && currentWeapon.variant == WeaponVariant.Green && (currentWeapon.type == WeaponType.Shotgun || currentWeapon.type == WeaponType.Jackhammer))
            {
                if (Time.time >= nextWarningBeep)
                {
                    // Beeps repeat at most every 0.2 s while the condition holds.
                    nextWarningBeep = Time.time + 0.2f;
                    V1Sound.Play("ROUK_WarningBeep", gameObject);
                }
            }
        }

        // Heat for the nailgun and sawblade launcher: builds while firing, burns out and drains back to zero.
        void TickNailHeat(float dt)
        {
            var w = active;
            bool isGun = w != null && (w.type == WeaponType.Nailgun || w.type == WeaponType.SawbladeLauncher);
            bool core = w != null && w.type == WeaponType.SawbladeLauncher;
            // Burnout overrides firing: heat only drains, at 1 per second, until it reaches zero.
            if (nailBurnout)
            {
                nailHeat = Mathf.MoveTowards(nailHeat, 0f, dt);
                if (nailHeats.Values.All(h => h <= 0f)) nailBurnout = false;
            }
            else if (isGun && nailFiring && gunReady)
            {
                if (w.variant == WeaponVariant.Red)
                {
                    // Full heat with the zapper attached, a third without.
                    nailHeat = zapperAttached ? 1f : 0.33f;
                }
                else if (w.variant == WeaponVariant.Blue) nailHeat = 1f;
                else if (!core) nailHeat = Mathf.MoveTowards(nailHeat, 1f, dt * 0.55f);
            }
            else if (nailHeat > 0f)
            {
                // The sawblade cools slowly while its fire cooldown is still running.
                nailHeat = Mathf.MoveTowards(nailHeat, 0f, dt * (!core ? 0.3f : nailFireCooldown <= 0f ? 0.2f : 0.03f));
            }
            // Keys are copied to a reusable list first, because writing to the dictionary while
            // enumerating its Keys would throw.
            heatKeys.Clear();
            heatKeys.AddRange(nailHeats.Keys);
            foreach (var key in heatKeys)
            {
                // The active weapon was already handled above; entries at zero are skipped so they
                // don't need writing.
                if (key == w || nailHeats[key] <= 0f) continue;
                nailHeats[key] = Mathf.MoveTowards(nailHeats[key], 0f, dt * (key.type == WeaponType.SawbladeLauncher ? 0.2f : 0.3f));
            }
        }

        public WeaponDef active
        {
            get
            {
                // The debug weapon overrides slot and variant, so switching while it is set
                // changes stored selection but not what is held.
                if (debugWeapon != null) return debugWeapon;
                var owned = Owned(slot);
                // The stored variant index is taken modulo the owned count, so it stays valid if
                // the slot's owned list shrinks after it was set.
                return owned.Count > 0 ? owned[variantInSlot[slot] % owned.Count] : null;
            }
        }

        public List<WeaponDef> Owned(int s)
        {
            ownedBuffer.Clear();
            // Fills and returns one shared buffer: the result is overwritten by the next Owned
            // call, so callers must not keep it across calls.
            V1Arsenal.Slot(body ? body.master : null, s, ownedBuffer);
            return ownedBuffer;
        }
        readonly List<WeaponDef> ownedBuffer = new List<WeaponDef>();

        // Client copy of another player's active weapon, applied from a received sync.
        public int remoteWeaponIndex { get; private set; } = -1;
        /// <summary>
        /// Remote players show the last received weapon; before any sync arrives, index is -1 and
        /// the locally resolved weapon is used.
        /// </summary>
        public WeaponDef visibleWeapon => !hasAuthority && remoteWeaponIndex >= 0 ? WeaponCatalog.Get(remoteWeaponIndex) : active;
        public bool hasAuthority => body && body.hasEffectiveAuthority;

        public void SelectSlot(int newSlot)
        {
            if (newSlot < 0 || newSlot >= WeaponCatalog.slots.Length) return;
            var owned = Owned(newSlot);
            if (owned.Count == 0) return;

            if (newSlot == slot)
            {
                // Pressing the current slot's key cycles its variants; with one owned it does
                // nothing.
                if (owned.Count < 2) return;
                variantInSlot[slot] = (variantInSlot[slot] + 1) % owned.Count;
            }
            else
            {
                SetSlot(newSlot);
                // Entering a different slot always starts at its first variant.
                variantInSlot[slot] = 0;
            }
            OnSwitched();
        }

        void SetSlot(int newSlot)
        {
            // Only a real change records lastSlot, so reselecting the current slot never makes
            // LastWeapon a no-op target.
            if (newSlot != slot) lastSlot = slot;
            slot = newSlot;
        }

        // Swaps back to the previously used slot. lastSlot records every change that goes through SetSlot.
        public bool LastWeapon()
        {
            // False when there is no earlier slot, it is current, out of range, or now empty.
            if (lastSlot < 0 || lastSlot == slot || lastSlot >= WeaponCatalog.slots.Length || Owned(lastSlot).Count == 0) return false;
            SetSlot(lastSlot);
            OnSwitched();
            return true;
        }

        // +1 cycles forward; -1 cycles back. No-op with fewer than two owned.
        public bool CycleVariant(int direction)
        {
            var owned = Owned(slot);
            if (owned.Count < 2) return false;
            // Doubled modulo keeps a backward step in range: with 3 owned and index 0, (0 - 1) % 3
            // is -1, plus 3 gives 2.
            variantInSlot[slot] = ((variantInSlot[slot] + direction) % owned.Count + owned.Count) % owned.Count;
            OnSwitched();
            return true;
        }

        // Direct pick of a variant in the current slot by index.
        public bool SelectVariant(int index)
        {
            var owned = Owned(slot);
            // Returns false when the index is already the resolved selection, so reselecting the
            // current variant neither resets state nor restarts the equip delay. Max(…, 1) avoids
            // a modulo by zero on an empty slot.
            if (index < 0 || index >= owned.Count || variantInSlot[slot] % Mathf.Max(owned.Count, 1) == index) return false;
            variantInSlot[slot] = index;
            OnSwitched();
            return true;
        }

        // Steps through every owned weapon in slot order, wrapping around.
        public void Cycle(int direction)
        {
            var owned = new List<(int slot, int variant)>();
            for (int s = 0; s < WeaponCatalog.slots.Length; s++)
                for (int v = 0, n = Owned(s).Count; v < n; v++) owned.Add((s, v));
            if (owned.Count < 2) return;
            int n2 = Owned(slot).Count;
            int i = owned.IndexOf((slot, n2 > 0 ? variantInSlot[slot] % n2 : 0));
            // Doubled modulo keeps the index non-negative when direction is -1 (C# % keeps the
            // sign). An entry not found (i = -1) starts from the first owned weapon, so -1 at
            // index 0 wraps to the last.
            var next = owned[(((i < 0 ? 0 : i) + direction) % owned.Count + owned.Count) % owned.Count];
            SetSlot(next.slot);
            variantInSlot[slot] = next.variant;
            OnSwitched();
        }

        void OnSwitched()
        {
            // Every switch resets the per-weapon state and imposes the equip delay.
            pumpCount = 0;
            hammerSwing = 0f;
            // Assigned, not Delay, so switching away from a weapon also cancels any longer delay
            // it had pushed.
            readyAt = Time.time + WeaponTiming.Equip(active);
            zoomAmount = 0f;
            // State machines go back to main so a firing state from the previous weapon doesn't
            // continue on the new one.
            var sm = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (sm) sm.SetNextStateToMain();
            var altSm = EntityStateMachine.FindByCustomName(gameObject, "WeaponAlt");
            if (altSm) altSm.SetNextStateToMain();
            if (skillLocator)
            {
                // Skill values are recalculated since they depend on the active weapon.
                skillLocator.primary?.RecalculateValues();
                skillLocator.secondary?.RecalculateValues();
            }
        }

        // Client copy of another player's active weapon, applied from a received sync.
        public void OnRemoteWeaponChanged(int index)
        {
            // The authoritative owner keeps its own active weapon and ignores echoes.
            if (hasAuthority) return;
            remoteWeaponIndex = index;
            onWeaponChanged?.Invoke(WeaponCatalog.Get(index));
        }

        public void NotifyPrimaryFired() { onPrimaryFired?.Invoke(active); }
        public void NotifyAltFired() { onAltFired?.Invoke(active); }
        public void NotifyShopTap() { onShopTap?.Invoke(); }
        // An overheated hammer can be equipped and aimed, but won't fire until
        // it has cooled down.
        public bool CanFirePrimary(WeaponDef w)
        {
            if (w == null || inShop) return false;
            if (w.type == WeaponType.Jackhammer && hammerOverheat > 0) return false;
            // Nailgun and sawblade are limited by heat, not by charges.
            if (w.type == WeaponType.Nailgun || w.type == WeaponType.SawbladeLauncher) return true;
            // Weapons without a primary pool always fire, given the checks above.
            return !w.primaryPool.HasValue || charges.HasUnit(w.primaryPool.Value);
        }
        public bool CanFireAlt(WeaponDef w)
        {
            if (inShop) return false;
            if (w == null) return false;
            // While rockets are frozen the alt can always fire.
            if (w.type == WeaponType.RocketLauncher && w.variant == WeaponVariant.Blue && rocketsFrozen) return true;
            if (!w.altPool.HasValue) return true;
            // With a cost set, a partial charge is enough.
            return w.altCost.HasValue ? charges.Has(w.altPool.Value, w.altCost.Value) : charges.HasUnit(w.altPool.Value);
        }
    }

    public class WeaponDef
    {
        public int index;
        public string id;
        public WeaponType type;
        public WeaponVariant variant;
        public string name;
        public string description;
        public string altName;
        public string altDescription;
        public System.Func<EntityStates.EntityState> primaryState;
        public System.Func<EntityStates.EntityState> altState;
        public WeaponCharges.Pool? altPool;
        public WeaponCharges.Pool? primaryPool;
        public float? altCost;
        public Sprite icon;
        public Sprite altIcon;
        // Language tokens derive from id.
        public string nameToken => "ROUK_WEAPON_" + id.ToUpperInvariant() + "_NAME";
        public string descToken => "ROUK_WEAPON_" + id.ToUpperInvariant() + "_DESC";
        public string altNameToken => "ROUK_WEAPON_" + id.ToUpperInvariant() + "_ALT_NAME";
        public string altDescToken => "ROUK_WEAPON_" + id.ToUpperInvariant() + "_ALT_DESC";
        // Shared per-variant tint.
        public Color color => V1WeaponScreens.variantColors[(int)variant];
    }
}
