/*
 * Tracks which weapon a body has equipped and the per-weapon firing state that weapon states and
 * skill defs read and write. The active weapon is picked from the arsenal's owned list for the
 * current slot by a per-slot variant index, and every switch path ends in the same reset of pumps,
 * zoom, the equip delay, both weapon state machines and the skill values. Fixed updates tick the
 * charge pools, overheat timers, shared heat and the rocket freeze, then broadcast the equipped
 * weapon if it changed. Frame updates handle switching during hit-stop, scroll-wheel cycling and
 * the jackhammer speed meter. Peers without authority learn the owner's weapon through remote
 * notifications instead.
 */
using System.Collections.Generic;
using EntityStates;
using R2API.Networking;
using ROUK.Common;
using ROUK.Net;
using Rebindables;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Weapons;

public class V1WeaponController : MonoBehaviour
{
    public CharacterBody body { get; private set; }
    public SkillLocator skillLocator { get; private set; }
    public event System.Action<WeaponDef> onWeaponChanged;
    public event System.Action<WeaponDef> onPrimaryFired;
    public event System.Action<WeaponDef> onAltFired;
    public event System.Action onShopTap;

    public readonly WeaponCharges charges = new WeaponCharges();
    /// <summary>
    /// readyAt is only pushed later by Delay and is overwritten with the equip time on each switch,
    /// so this turns true once the longer of those waits has passed.
    /// </summary>
    public bool gunReady => Time.time >= readyAt;

    public bool hasAuthority => body && body.hasEffectiveAuthority;

    // A fire delay also holds the rocket launcher's own clock.
    public void Delay(float seconds)
    {
        // Max keeps the later deadline, so a short delay never cuts a longer one: with readyAt at
        // 5 and the time at 4, Delay(0.5) leaves it at 5.
        readyAt = Mathf.Max(readyAt, Time.time + seconds);
        // Copying to rocketReadyAt lets the launcher's wait survive a switch away and back, since
        // OnSwitched raises readyAt to it again.
        if (active != null && active.type == WeaponType.RocketLauncher)
            rocketReadyAt = Mathf.Max(rocketReadyAt, readyAt);
    }
    /// <summary>
    /// One variant index per slot, five entries; active takes it modulo the owned count, so an
    /// index left over after losing variants still lands in range.
    /// </summary>
    private readonly int[] variantInSlot = new int[5];
    /// <summary>
    /// -1 means no earlier slot yet, which LastWeapon refuses.
    /// </summary>
    private int lastSlot = -1;
    public int slot { get; private set; }
    // Weapon index last reported by the owning peer; -1 until one arrives.
    public int remoteWeaponIndex { get; private set; } = -1;

    [System.NonSerialized] public int pumpCount;
    [System.NonSerialized] public float lastShotgunTime = -10f;
    /// <summary>
    /// While set on the authority, FixedUpdate drains the Freeze pool and clears this when the pool
    /// runs out; it also lets the blue rocket launcher's alt fire regardless of its pool.
    /// </summary>
    [System.NonSerialized] public bool rocketsFrozen;
    [System.NonSerialized] public float overheatTimer;
    [System.NonSerialized] public float zoomAmount;
    [System.NonSerialized] public float altCharge;

    [System.NonSerialized] public bool hammerCharging;
    [System.NonSerialized] public bool sawCharging;
    [System.NonSerialized] public bool napalmSpraying;
    private float nextWarningBeep;
    [System.NonSerialized] public int hammerTier;
    /// <summary>
    /// One overheat timer per jackhammer variant, indexed by the variant's integer value and
    /// counted down in seconds each fixed step.
    /// </summary>
    [System.NonSerialized] public readonly float[] hammerOverheats = new float[3];
    [System.NonSerialized] public int lastShotgunPumps;
    [System.NonSerialized] public float readyAt;
    [System.NonSerialized] public float rocketReadyAt;
    [System.NonSerialized] public float hammerSpeed;
    [System.NonSerialized] public float hammerSwing;
    [System.NonSerialized] public int hammerYellows;
    [System.NonSerialized] public float hammerYellowTimer;
    [System.NonSerialized] public float hammerCooldownUntil;
    private float hammerTierDownTime;
    /// <summary>
    /// Heat per key from HeatKey; heatKeys is a reused buffer for snapshotting these keys.
    /// </summary>
    private readonly Dictionary<WeaponDef, float> nailHeats = new Dictionary<WeaponDef, float>();
    private readonly List<WeaponDef> heatKeys = new List<WeaponDef>();
    private WeaponDef sharedNailgunHeat;
    private WeaponDef lastHeatWeapon;

    [System.NonSerialized] public bool nailBurnout;
    [System.NonSerialized] public float nailFireCooldown;
    [System.NonSerialized] public bool nailFiring;
    [System.NonSerialized] public bool zapperAttached;
    [System.NonSerialized] public float zapperCharge;
    [System.NonSerialized] public bool instaClickPending;
    /// <summary>
    /// Reads 0 and ignores writes unless the active weapon is a jackhammer, so callers can use it
    /// without checking the type.
    /// </summary>
    public float hammerOverheat { get => active != null && active.type == WeaponType.Jackhammer ? hammerOverheats[(int)active.variant] : 0f; set { if (active != null && active.type == WeaponType.Jackhammer) hammerOverheats[(int)active.variant] = value; } }
    public int hammerMeterTier { get; private set; }
    // heat of the active weapon's heat meter
    public float nailHeat { get { WeaponDef k = HeatKey(active); return k != null && nailHeats.TryGetValue(k, out float v) ? v : 0f; } set { WeaponDef k = HeatKey(active); if (k != null) nailHeats[k] = value; } }
    private static bool UsesHeat(WeaponDef w) => w != null && (w.type == WeaponType.Nailgun || w.type == WeaponType.SawbladeLauncher);

    // Nailgun and sawblade launcher share one heat meter, keyed on the first heat
    // weapon equipped.
    private WeaponDef HeatKey(WeaponDef w)
    {
        // Non-heat weapons, and null, come back unchanged.
        if (!UsesHeat(w)) return w;
        // The first heat weapon seen becomes the shared key for the controller's lifetime, and
        // every later nailgun or sawblade launcher maps onto it.
        if (sharedNailgunHeat == null) sharedNailgunHeat = w;
        return sharedNailgunHeat;
    }

    // pins a weapon for debugging, null restores normal selection
    [System.NonSerialized] public WeaponDef debugWeapon;

    public WeaponDef active
    {
        get
        {
            // A pinned debug weapon wins over the slot selection.
            if (debugWeapon != null) return debugWeapon;
            List<WeaponDef> owned = Owned(slot);
            return owned.Count == 0 ? null : owned[variantInSlot[slot] % owned.Count];
        }
    }

    private readonly List<WeaponDef> ownedBuffer = new List<WeaponDef>();
    public List<WeaponDef> Owned(int s)
    {
        // The same buffer is returned on every call and refilled by the next, so callers read what
        // they need before calling Owned again.
        ownedBuffer.Clear();
        // With no body the arsenal is asked for a null master.
        V1Arsenal.Slot(body ? body.master : null, s, ownedBuffer);
        return ownedBuffer;
    }

    // peers without authority show the weapon the owner reported, once one has arrived
    public WeaponDef visibleWeapon => !hasAuthority && remoteWeaponIndex >= 0 ? WeaponCatalog.Get(remoteWeaponIndex) : active;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        skillLocator = GetComponent<SkillLocator>();
        // Restocks feed the item hooks only on the authority, so item effects don't run twice.
        charges.onRestock += (pool, units, seconds) => { if (hasAuthority) ItemCompat.SkillRecharged(body, seconds, units); };
    }

    // The server syncs the arsenal; the owning player sends its preferences.
    private void Start()
    {
        if (NetworkServer.active && body) V1Arsenal.Sync(body.master);
        if (hasAuthority && body && body.isPlayerControlled) V1Arsenal.SendPrefs(body);
    }

    internal void DebugSyncActive() => SyncActive();

    private void FixedUpdate()
    {
        if (!body) return;
        // Items and the body's bonus stock are applied before Tick so this step's regen uses them.
        ItemCompat.ApplyCooldownItems(body, charges);
        // mirrors the secondary skill's bonus stock from the body
        charges.bonusAltStock = skillLocator && skillLocator.secondary ? skillLocator.secondary.bonusStockFromBody : 0;
        // Readiness is sampled before the tick so the ready sound plays only on the step the
        // railcannon gains its unit.
        bool railcannonWasReady = charges.HasUnit(WeaponCharges.Pool.Railcannon);
        charges.Tick(Time.fixedDeltaTime);
        if (hasAuthority && !railcannonWasReady && charges.HasUnit(WeaponCharges.Pool.Railcannon))
            ROUK.Common.V1Sound.Play("Play_railgunner_R_gun_ready", gameObject);
        if (overheatTimer > 0f) overheatTimer -= Time.fixedDeltaTime;
        // Every variant's timer cools, including ones not equipped.
        for (int h = 0; h < hammerOverheats.Length; h++)
            if (hammerOverheats[h] > 0f) hammerOverheats[h] = Mathf.Max(0f, hammerOverheats[h] - Time.fixedDeltaTime);
        if (hammerYellowTimer > 0f)
        {
            hammerYellowTimer -= Time.fixedDeltaTime;
            // The yellow count clears once its timer runs out.
            if (hammerYellowTimer <= 0f) hammerYellows = 0;
        }
        if (nailFireCooldown > 0f)
            nailFireCooldown = Mathf.Max(0f, nailFireCooldown - Time.fixedDeltaTime);
        // Losing your last weapon must not strand you on an empty slot: skip to the next
        // slot that still has one.
        if (hasAuthority && debugWeapon == null && Owned(slot).Count == 0)
            for (int step = 1; step < WeaponCatalog.slots.Length; step++)
            {
                // Slots after the current one are tried in wrapping order: with five slots and
                // slot 3 empty, it tries 4, 0, 1, 2, and the found slot starts at its first
                // variant.
                int fallback = (slot + step) % WeaponCatalog.slots.Length;
                if (Owned(fallback).Count != 0) { SetSlot(fallback); variantInSlot[fallback] = 0; OnSwitched(); break; }
            }
        // Heat ticks after any fallback switch so it sees the weapon now equipped.
        TickNailHeat(Time.fixedDeltaTime);
        if (rocketsFrozen && hasAuthority)
        {
            charges.Drain(WeaponCharges.Pool.Freeze, Time.fixedDeltaTime);
            // Blocking regen keeps the Freeze pool from refilling while it is being drained.
            charges.BlockRegen(WeaponCharges.Pool.Freeze, 0.1f);
            // Once less than 0.01 remains the freeze ends and the server is told.
            if (!charges.Has(WeaponCharges.Pool.Freeze, 0.01f))
            {
                rocketsFrozen = false;
                NetMessages.Send(new ServerFreezeRockets { owner = body.networkIdentity.netId, frozen = false }, true);
            }
        }
        // Runs last so the broadcast reflects any switch made earlier in this step.
        SyncActive();
    }

    // Sends the equipped weapon to the other peers whenever it changes.
    private void SyncActive()
    {
        // Compared by reference, so only a different WeaponDef instance, or a change to or from
        // none, is sent; a weapon of none goes out as index -1.
        if (!hasAuthority || ReferenceEquals(active, lastSent)) return;
        lastSent = active;
        NetMessages.Send(new SyncWeaponVisual
        {
            body = body.networkIdentity ? body.networkIdentity.netId : NetworkInstanceId.Invalid,
            weaponIndex = active != null ? active.index : -1
        }, true);
        // On the authority the change event fires here; other peers get it from
        // OnRemoteWeaponChanged.
        onWeaponChanged?.Invoke(active);
    }
    private WeaponDef lastSent;

    // Keybinds pressed while hit-stop was active.
    public readonly HashSet<ModKeybind> switchedDuringStop = new HashSet<ModKeybind>();

    // Weapon switching keeps working during hit-stop: the switch keybinds are polled here.
    private void SwitchDuringStop()
    {
        Rewired.Player input = RoR2.LocalUserManager.GetFirstLocalUser()?.inputPlayer;
        bool Pressed(ModKeybind bind)
        {
            if (bind == null) return false;
            // The Rewired action is looked up by the keybind's display token with underscores
            // removed.
            Rewired.InputAction action = Rewired.ReInput.mapping.GetAction(bind.DisplayToken.Replace("_", ""));
            if (action == null || !input.GetButtonDown(action.id)) return false;
            switchedDuringStop.Add(bind);
            return true;
        }
        if (input == null) return;
        bool switched = false;
        // Every slot key is polled, so several pressed in one frame each select in turn; of the
        // binds below, only the first pressed in this order is handled.
        for (int slot = 0; slot < V1Keybinds.Weapons.Length; slot++) if (Pressed(V1Keybinds.Weapons[slot])) { SelectSlot(slot); switched = true; }
        if (Pressed(V1Keybinds.NextWeapon)) { Cycle(1); switched = true; }
        else if (Pressed(V1Keybinds.PreviousWeapon)) { Cycle(-1); switched = true; }
        else if (Pressed(V1Keybinds.LastWeapon)) switched |= LastWeapon();
        else if (Pressed(V1Keybinds.NextVariation)) switched |= CycleVariant(1);
        else if (Pressed(V1Keybinds.PreviousVariation)) switched |= CycleVariant(-1);
        else for (int i = 0; i < V1Keybinds.Variations.Length; i++) if (Pressed(V1Keybinds.Variations[i])) { switched |= SelectVariant(i); break; }
        // One swap sound per frame, however many binds fired.
        if (switched) ROUK.Common.V1Sound.Play("Play_railgunner_R_gun_swap", gameObject);
    }

    private void Update()
    {
        if (!body) return;
        // hit-stop freezes fixed updates but not Update, so switching is handled here meanwhile
        if (hasAuthority && Common.HitStop.active && !inShop && !RoR2.PauseManager.isPaused) { SwitchDuringStop(); SyncActive(); }
        // Scroll-wheel cycle; the config decides the direction. Held while paused, in a
        // shop or while the UI has focus.
        if (hasAuthority && V1Config.ScrollWheelWeapons.Value && !RoR2.PauseManager.isPaused && !inShop
            && RoR2.LocalUserManager.GetFirstLocalUser() is { isUIFocused: false } && Input.mouseScrollDelta.y is var scroll && scroll != 0f)
        {
            // Scrolling up gives +1 and down gives -1, swapped when the reverse option is on.
            Cycle(scroll > 0f ? V1Config.ScrollWheelReverse.Value ? -1 : 1 : V1Config.ScrollWheelReverse.Value ? 1 : -1);
            ROUK.Common.V1Sound.Play("Play_railgunner_R_gun_swap", gameObject);
            if (Common.HitStop.active) SyncActive();
        }
        // Speed is normalised to 60 motor units and capped at 1: moving at 30 times Scale gives
        // 0.5.
        float speed = body.characterMotor ? Mathf.Min(body.characterMotor.velocity.magnitude / (60f * Movement.V1Motor.Scale), 1f) : 0f;
        // While the current jackhammer is overheated the meter drops to 0; otherwise it moves
        // toward the speed at 2 per second.
        hammerSpeed = hammerOverheat > 0f ? 0f : Mathf.MoveTowards(hammerSpeed, speed, Time.deltaTime * 2f);
        // Tiers split at 0.33 and 0.66 of the meter.
        int newTier = hammerSpeed > 0.66f ? 2 : hammerSpeed > 0.33f ? 1 : 0;
        // A lower tier is held off for 0.5 seconds after the meter was last at or above the shown
        // tier: falling from 0.7 to 0.5 keeps tier 2 for that half second.
        if (newTier < hammerMeterTier && Time.time - hammerTierDownTime <= 0.5f) newTier = hammerMeterTier;
        else if (newTier >= hammerMeterTier) hammerTierDownTime = Time.time;
        hammerMeterTier = newTier;
        WeaponDef gun = active;
        // Beeps at most every 0.2 seconds while a green shotgun or jackhammer has three or more
        // pumps.
        if (hasAuthority && pumpCount >= 3 && gun != null && gun.variant == WeaponVariant.Green && (gun.type == WeaponType.Shotgun || gun.type == WeaponType.Jackhammer) && Time.time >= nextWarningBeep) { nextWarningBeep = Time.time + 0.2f; ROUK.Common.V1Sound.Play("ROUK_WarningBeep", gameObject); }
    }

    // A heat weapon keeps its heat while you're on a different one, cooling at the
    // stash rate until the weapon returns.
    private void TickNailHeat(float dt)
    {
        WeaponDef gun = active;
        bool heatType = UsesHeat(gun);
        if (heatType) lastHeatWeapon = gun;
        bool saw = gun != null && gun.type == WeaponType.SawbladeLauncher;
        if (nailBurnout)
        {
            // Burnout cools at 1 per second and clears only once a heat weapon is equipped and its
            // heat is empty.
            nailHeat = Mathf.MoveTowards(nailHeat, 0f, dt);
            if (heatType && nailHeat <= 0f) nailBurnout = false;
        }
        else if (heatType && nailFiring && gunReady)
        {
            // Red jumps to full with the zapper attached and otherwise to at least 0.33, blue
            // jumps to full, and other nailguns rise by 0.55 per second; a sawblade launcher of
            // another variant doesn't heat here.
            if (gun.variant == WeaponVariant.Red)
                nailHeat = zapperAttached ? 1f : Mathf.Max(nailHeat, 0.33f);
            else if (gun.variant == WeaponVariant.Blue) nailHeat = 1f;
            else if (!saw) nailHeat = Mathf.MoveTowards(nailHeat, 1f, dt * 0.55f);
        }
        else if (nailHeat > 0f)
            nailHeat = Mathf.MoveTowards(nailHeat, 0f, dt * (!saw ? 0.3f : nailFireCooldown <= 0f ? 0.2f : 0.03f));
        // no iteration-safe way to edit values, snapshot the keys first
        heatKeys.Clear();
        heatKeys.AddRange(nailHeats.Keys);
        // Stashed heat cools at the rate of the last heat weapon equipped.
        float stashCool = lastHeatWeapon != null && lastHeatWeapon.type == WeaponType.SawbladeLauncher ? 0.2f : 0.3f;
        foreach (WeaponDef key in heatKeys)
            if (!ReferenceEquals(key, HeatKey(gun)) && nailHeats[key] > 0f)
                nailHeats[key] = Mathf.MoveTowards(nailHeats[key], 0f, dt * stashCool);
    }
    public void SelectSlot(int newSlot)
    {
        // Out-of-range or empty slots are ignored.
        if (newSlot < 0 || newSlot >= WeaponCatalog.slots.Length) return;
        int count = Owned(newSlot).Count;
        if (count == 0) return;
        if (newSlot == slot)
        {
            // Pressing the current slot steps to its next variant, wrapping; with one variant
            // nothing happens.
            if (count < 2) return;
            variantInSlot[slot] = (variantInSlot[slot] + 1) % count;
        }
        else { SetSlot(newSlot); variantInSlot[slot] = 0; }
        OnSwitched();
    }
    // Every current-slot move routes here so the previous slot is remembered.
    private void SetSlot(int newSlot) { if (newSlot != slot) lastSlot = slot; slot = newSlot; }

    // Swaps back to the previously equipped slot.
    public bool LastWeapon()
    {
        // Fails with no earlier slot, when it is the current one, out of range or now empty.
        if (lastSlot < 0 || lastSlot == slot || lastSlot >= WeaponCatalog.slots.Length || Owned(lastSlot).Count == 0) return false;
        SetSlot(lastSlot);
        OnSwitched();
        return true;
    }

    // Steps through the variants owned in the current slot, wrapping around.
    public bool CycleVariant(int direction)
    {
        int count = Owned(slot).Count;
        if (count < 2) return false;
        // The double modulo keeps the index non-negative: with three variants at 0, stepping -1
        // gives (-1 + 3) % 3 = 2.
        variantInSlot[slot] = ((variantInSlot[slot] + direction) % count + count) % count;
        OnSwitched();
        return true;
    }

    // Picks a variant of the current slot by its index.
    public bool SelectVariant(int index)
    {
        int count = Owned(slot).Count;
        if (index < 0 || index >= count) return false;
        variantInSlot[slot] = index;
        OnSwitched();
        return true;
    }

    public void Cycle(int direction)
    {
        // Flattens every owned weapon into one list of slot and variant pairs in slot order, so
        // cycling crosses slot boundaries.
        List<(int slot, int variant)> loadouts = new List<(int, int)>();
        for (int s = 0; s < WeaponCatalog.slots.Length; s++)
        {
            int count = Owned(s).Count;
            for (int v = 0; v < count; v++) loadouts.Add((s, v));
        }
        // With fewer than two weapons there is nothing to cycle to.
        if (loadouts.Count < 2) return;
        int current = Owned(slot).Count;
        // The current variant is normalised like active does; an empty current slot gives index
        // -1.
        int index = loadouts.IndexOf((slot, current > 0 ? variantInSlot[slot] % current : 0));
        // an unlisted current loadout counts as the first one
        var target = loadouts[((index < 0 ? 0 : index) + direction + loadouts.Count) % loadouts.Count];
        // Wraps both ways: with four loadouts at index 3, direction 1 gives (3 + 1 + 4) % 4 = 0.
        SetSlot(target.slot);
        variantInSlot[slot] = target.variant;
        OnSwitched();
    }

    public event System.Action<WeaponDef> onInstaClick;

    public int drawCount { get; private set; }
    private void OnSwitched()
    {
        // Counts every switch, whatever its path.
        drawCount++;
        pumpCount = 0;
        hammerSwing = 0f;
        // The equip delay replaces any pending fire delay of the weapon just left.
        readyAt = Time.time + WeaponTiming.Equip(active);
        // A rocket launcher still inside its own delay keeps it.
        if (active != null && active.type == WeaponType.RocketLauncher) readyAt = Mathf.Max(readyAt, rocketReadyAt);
        zoomAmount = 0f;
        // Equipping resets both weapon state machines.
        EntityStateMachine wepSwap = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        // Returning both machines to their main state drops whatever the old weapon was doing.
        if (wepSwap) wepSwap.SetNextStateToMain();
        EntityStateMachine altSwap = EntityStateMachine.FindByCustomName(gameObject, "WeaponAlt");
        if (altSwap) altSwap.SetNextStateToMain();
        if (skillLocator)
        {
            // Recalculating lets stock, recharge and icons follow the new weapon's pools.
            skillLocator.primary?.RecalculateValues();
            skillLocator.secondary?.RecalculateValues();
        }
    }

    public void OnRemoteWeaponChanged(int index)
    {
        if (hasAuthority) return; // remote clients only
        remoteWeaponIndex = index;
        // The index is the one sent in SyncWeaponVisual by the owner.
        onWeaponChanged?.Invoke(WeaponCatalog.Get(index));
    }

    public void NotifyPrimaryFired()
    {
        onPrimaryFired?.Invoke(active);
    }

    public void NotifyInstaClick() => onInstaClick?.Invoke(active);

    public void NotifyAltFired()
    {
        onAltFired?.Invoke(active);
        // Item hooks run only on the authority.
        if (hasAuthority) ItemCompat.AltFired(body, active);
    }

    [System.NonSerialized] public bool inShop;

    public void NotifyShopTap() => onShopTap?.Invoke();

    /// <summary>
    /// Nailguns and sawblade launchers ignore their primary pool, a jackhammer is blocked while its
    /// variant is overheated, and others need one whole unit of any pool they have.
    /// </summary>
    public bool CanFirePrimary(WeaponDef w)
        => w != null && !inShop
            && (w.type != WeaponType.Jackhammer || hammerOverheat <= 0f)
            && (w.type == WeaponType.Nailgun || w.type == WeaponType.SawbladeLauncher
                || w.primaryPool == null || charges.HasUnit(w.primaryPool.Value));

    public bool CanFireAlt(WeaponDef w)
    {
        if (inShop) return false;
        if (w == null) return false;
        // The blue rocket launcher can always trigger its alt while rockets are frozen, whatever
        // its pool holds.
        if (w.type == WeaponType.RocketLauncher && w.variant == WeaponVariant.Blue && rocketsFrozen)
            return true;
        // A weapon with no alt pool always may fire.
        if (w.altPool == null) return true;
        // Without a cost one whole unit is needed; with one, at least that amount.
        return w.altCost == null ? charges.HasUnit(w.altPool.Value) : charges.Has(w.altPool.Value, w.altCost.Value);
    }
}
