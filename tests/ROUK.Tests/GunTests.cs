/*
 * Drives V1's weapons end to end on a stepped engine. A Gunner fixture spawns V1 as the local
 * player and pins it in the air. Every frame it pushes the held skill buttons into the input bank,
 * and Shots records the bullets, projectiles and blasts the guns produce. Each test equips a gun,
 * presses or holds a button, runs frames, then checks the recorded shots, the charge pools, the
 * HUD skill values and the enemies' health. Spawned helpers go through Keep so Dispose can destroy
 * them, along with V1's leftover projectiles, after any hit-stop has run out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Weapons;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>V1 as the local player owning every gun (progression off), with its weapon controller, held still
    /// in the air where it spawned (the world has no floor) unless spawned with its feet at a point; what it spawns
    /// is destroyed and the setting restored at the end.</summary>
    internal sealed class Gunner : IDisposable
    {
        /// <summary>
        /// Built by the field initializer, so it exists before the constructor writes the
        /// progression and loadout config values; Dispose restores it last.
        /// </summary>
        readonly GunSettings settings = new GunSettings();
        /// <summary>
        /// Holds every object passed to Keep; Dispose destroys them all before V1 itself.
        /// </summary>
        readonly Made made = new Made();
        /// <summary>
        /// The engine's exception count taken before V1 spawns, so NoneThrew counts exceptions from
        /// the spawn onward but not from earlier tests.
        /// </summary>
        readonly int errors = Engine.Exceptions.Count;
        public readonly CharacterBody Body;
        public readonly V1WeaponController Weapons;
        public readonly Shots Shots = new Shots();
        /// <summary>
        /// The point V1 is pinned to when spawned without feet; some tests also place enemies
        /// relative to it.
        /// </summary>
        public readonly Vector3 At = new Vector3(0f, 10f, 0f);
        /// <summary>The velocity V1 is held at each frame (zero: standing still).</summary>
        public Vector3 Velocity;
        /// <summary>
        /// Written only through Hold; Run pushes them into the input bank on every frame it steps.
        /// </summary>
        bool primaryHeld, secondaryHeld;
        /// <summary>
        /// True only when no feet point was given; then Run resets position and velocity every
        /// frame, otherwise physics moves V1 freely, for example onto a floor.
        /// </summary>
        readonly bool held;

        /// <summary>
        /// ownsAll false turns weapon progression on, so only the starting guns are owned. The
        /// closing Run(0.5f) steps 30 frames so the spawn settles before a test starts.
        /// </summary>
        public Gunner(bool ownsAll = true, Vector3? feet = null)
        {
            V1Config.WeaponProgression.Value = !ownsAll;
            // The standard guns in every slot, as a first start has them.
            V1Config.SavedLoadout.Value = "0,0,0";
            // Must be set before the first Run, which reads it on every frame.
            held = !feet.HasValue;
            Body = PluginHost.SpawnV1(feet ?? At);
            Weapons = Body.GetComponent<V1WeaponController>();
            Run(0.5f);
        }

        /// <summary>
        /// Single throws when no gun, or more than one, has the id, so a mistyped id fails the test
        /// here.
        /// </summary>
        public static WeaponDef Gun(string id) => WeaponCatalog.all.Single(w => w.id == id);

        /// <summary>Switches to a gun as its slot and variant keys do, waits out the equip and fills the pools.</summary>
        public void Equip(string id)
        {
            var gun = Gun(id);
            int slot = WeaponCatalog.SlotOf(gun.type);
            // A slot shows the alternate of a variant once the terminal has equipped it.
            if (!Weapons.Owned(slot).Contains(gun)) V1Arsenal.TryEquip(Body.master, slot, gun.variant, V1Arsenal.BaseOf(gun.type).HasValue);
            Weapons.SelectSlot(slot);
            // SelectVariant takes an index into the owned list of the slot just selected; the
            // Assert.Same after it catches a gun still missing from that list.
            Weapons.SelectVariant(Weapons.Owned(Weapons.slot).IndexOf(gun));
            Assert.Same(gun, Weapons.active);
            // Waits out the equip delay plus three frames, e.g. ShotgunCoreEject: 0.438 + 0.05 =
            // 0.488 s, about 30 frames.
            Run(WeaponTiming.Equip(gun) + 0.05f);
            // Every test starts from full pools and an empty record, whatever the switch itself
            // fired or spent.
            Weapons.charges.RefillAll();
            Shots.Clear();
        }

        public EntityStateMachine Machine(string name) => EntityStateMachine.FindByCustomName(Body.gameObject, name);

        /// <summary>Steps the frames, the held skill buttons pushed into V1's input bank each frame as the player's
        /// master controller does.</summary>
        public void Run(float seconds)
        {
            // One step per 1/60 s. The 1e-4 margin keeps float drift from adding a frame:
            // Run(1f/60f) steps exactly once and Run(0.05f) exactly three times.
            for (float t = 0f; t < seconds - 1e-4f; t += 1f / 60f)
            {
                // Pushing every frame, even when unchanged, lets the button read as held over time
                // and register press and release on the frame edges.
                Body.inputBank.skill1.PushState(primaryHeld);
                Body.inputBank.skill2.PushState(secondaryHeld);
                // The world has no floor, so a pinned V1 would fall without this; the velocity is
                // still set so speed-driven mechanics such as the jackhammer meter see the test's
                // value.
                if (held)
                {
                    Body.transform.position = At;
                    Body.characterMotor.velocity = Velocity;
                }
                Engine.Step();
            }
        }

        /// <summary>
        /// Only changes the stored flag; it reaches the input bank on the next frame Run steps.
        /// </summary>
        public void Hold(bool primary, bool held) { if (primary) primaryHeld = held; else secondaryHeld = held; }

        /// <summary>Holds a skill button for a while, then lets go for a few frames.</summary>
        public void Press(bool primary, float seconds = 0.05f)
        {
            Hold(primary, true);
            Run(seconds);
            Hold(primary, false);
            Run(0.05f);
        }

        public Ray AimRay => Body.inputBank.GetAimRay();

        /// <summary>
        /// Points the aim from the input bank's aim origin toward the point; the vector is not
        /// normalised here.
        /// </summary>
        public void Aim(Vector3 at) => Body.inputBank.aimDirection = at - Body.inputBank.aimOrigin;

        /// <summary>A beetle on the monster team standing where asked, with one hurt box the casts and searches find.</summary>
        public CharacterBody Enemy(Vector3 at, float health = 0f)
        {
            // A health of zero or less passes null, so TestWorld.Beetle keeps its own value.
            // Gravity is off so the beetle stays put in the floorless world.
            var body = TestWorld.Beetle(at, health > 0f ? health : null, gravity: false);
            Keep(body.gameObject);
            return body;
        }

        public GameObject Keep(GameObject go) => made.Keep(go);

        /// <summary>No behaviour threw since V1 spawned.</summary>
        public void NoneThrew() => Assert.Empty(Engine.Exceptions.Skip(errors));

        /// <summary>
        /// Order matters: recording stops first, any hit-stop runs out, kept objects go, then V1's
        /// own projectiles, then V1, and the settings come back last.
        /// </summary>
        public void Dispose()
        {
            Shots.Dispose();
            // A hit-stop still holding the game ends first.
            for (int i = 0; i < 120 && ROUK.Common.HitStop.active; i++) Engine.Step();
            made.DestroyAll();
            // Projectiles V1 fired were never passed to Keep, so they are found by owner; the pc
            // check skips ones already destroyed.
            foreach (var pc in Object.FindObjectsOfType<ProjectileController>()) if (pc && pc.owner == Body.gameObject) Object.DestroyImmediate(pc.gameObject);
            if (Body) Object.DestroyImmediate(Body.gameObject);
            settings.Restore();
        }
    }

    /// <summary>V1's guns fired through their skills, from the plug-in's start (issue 10).</summary>
    [Collection("host")]
    public class GunTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so the host start runs before every test in the
        /// class.
        /// </summary>
        public GunTests() => PluginHost.Start();

        /// <summary>
        /// One frame down and one frame up gives the bind exactly one press edge.
        /// </summary>
        static void Key(Gunner g, Rebindables.ModKeybind bind)
        {
            Rebindables.RebindAPI.SetHeld(bind, true);
            g.Run(1f / 60f);
            Rebindables.RebindAPI.SetHeld(bind, false);
            g.Run(1f / 60f);
        }

        [Fact]
        public void TheKeysAndTheWheelSwitchBetweenOwnedGunsAndSendTheVisual()
        {
            // The "0,0,0" loadout starts V1 on RevolverPiercer, so the first shotgun key lands on
            // ShotgunCoreEject and a second press of the same key moves on to ShotgunPump.
            using var g = new Gunner();
            string Active() => g.Weapons.active.id;
            // Captures the SyncWeaponVisual messages sent to clients while the key is pressed; one
            // switch must send exactly one.
            var sent = TestWorld.ToClients<SyncWeaponVisual>(() => Key(g, V1Keybinds.Weapons[1]));
            Assert.Equal("ShotgunCoreEject", Active());
            var visual = Assert.Single(sent);
            Assert.Equal(g.Body.networkIdentity.netId, visual.body);
            Assert.Equal(Gunner.Gun("ShotgunCoreEject").index, visual.weaponIndex);

            Key(g, V1Keybinds.Weapons[1]);
            Assert.Equal("ShotgunPump", Active());
            // LastWeapon returns to the gun of the previously held slot, the revolver's
            // RevolverPiercer.
            Key(g, V1Keybinds.LastWeapon);
            Assert.Equal("RevolverPiercer", Active());
            // Variations[2] picks the revolver's third variant, RevolverSharpshooter. Next and
            // Previous Weapon then cross slots and come back to it, while Next and Previous
            // Variation stay within the revolver.
            Key(g, V1Keybinds.Variations[2]);
            Assert.Equal("RevolverSharpshooter", Active());
            Key(g, V1Keybinds.NextWeapon);
            Assert.Equal("ShotgunCoreEject", Active());
            Key(g, V1Keybinds.PreviousWeapon);
            Assert.Equal("RevolverSharpshooter", Active());
            Key(g, V1Keybinds.NextVariation);
            Assert.Equal("RevolverPiercer", Active());
            Key(g, V1Keybinds.PreviousVariation);
            Assert.Equal("RevolverSharpshooter", Active());
            Key(g, V1Keybinds.Weapons[4]);
            Assert.Equal("RocketFreezeframe", Active());

            // mouseScrollDelta is static, so the finally puts it back to zero and later tests see
            // no scroll. Scrolling up moves from RocketFreezeframe to RocketCannonball and
            // scrolling down moves back.
            try
            {
                Input.mouseScrollDelta = new Vector2(0f, 1f);
                g.Run(1f / 60f);
                Assert.Equal("RocketCannonball", Active());
                Input.mouseScrollDelta = new Vector2(0f, -1f);
                g.Run(1f / 60f);
                Assert.Equal("RocketFreezeframe", Active());
            }
            finally { Input.mouseScrollDelta = Vector2.zero; }

            // A hit-stop holds the game's steps, not the switch keys.
            ROUK.Common.HitStop.TrueStop(0.5f);
            // Under a 0.5 s hit-stop the switch key still changes the gun and sends its visual.
            sent = TestWorld.ToClients<SyncWeaponVisual>(() => Key(g, V1Keybinds.Weapons[0]));
            Assert.True(ROUK.Common.HitStop.active);
            Assert.Equal("RevolverPiercer", Active());
            Assert.Equal(Gunner.Gun("RevolverPiercer").index, Assert.Single(sent).weaponIndex);
            // 0.6 s outlasts the 0.5 s hit-stop, and the switch made during it stays in place.
            g.Run(0.6f);
            Assert.False(ROUK.Common.HitStop.active);
            Assert.Equal("RevolverPiercer", Active());
            g.NoneThrew();
        }

        [Fact]
        public void TheHostShowsTheGunsAnotherPlayersClientSwitchesTo()
        {
            using var g = new Gunner();
            // A second player joins from a client's connection and spawns as V1.
            var user = g.Keep(new GameObject("NetworkUser")).AddComponent<NetworkUser>();
            // Registers the NetworkUser as a player object on a connection built here, which
            // stands for the remote client.
            NetworkServer.AddPlayerForConnection(new NetworkConnection { connectionId = 1, address = "client" }, user.gameObject, 0);
            var other = PluginHost.SpawnPlayer(user, new Vector3(5f, 10f, 0f));
            g.Keep(other.master.gameObject);
            g.Keep(other.gameObject);
            // The host has no authority over the other player's body, so only messages can change
            // its visible gun.
            Assert.False(other.hasEffectiveAuthority);
            var weapons = other.GetComponent<V1WeaponController>();
            var shown = new List<WeaponDef>();
            // Records every visual change in order, so the two messages must show exactly two
            // guns.
            weapons.onWeaponChanged += shown.Add;

            // Its client switches and sends the visual; the host relays it to every client, this one too.
            var guns = new[] { Gunner.Gun("ShotgunCoreEject"), Gunner.Gun("RocketFreezeframe") };
            // Sent to the server as that client would; onWeaponChanged firing for both, in order,
            // shows the host applied the relayed messages.
            foreach (var gun in guns) new SyncWeaponVisual { body = other.networkIdentity.netId, weaponIndex = gun.index }.Send(NetworkDestination.Server);
            Assert.Equal(guns, shown);
            Assert.Same(guns[1], weapons.visibleWeapon);

            // The host's own V1 still switches by its keys.
            Key(g, V1Keybinds.Weapons[1]);
            Assert.Equal("ShotgunCoreEject", g.Weapons.active.id);
            Assert.Same(guns[1], weapons.visibleWeapon);
            g.NoneThrew();
        }

        [Fact]
        public void OnlyAGunThePlayerOwnsCanBeSwitchedTo()
        {
            // With progression on, only RevolverPiercer is owned, so the shotgun key and the
            // second variant key leave it active.
            using var g = new Gunner(ownsAll: false);
            Key(g, V1Keybinds.Weapons[1]);
            Key(g, V1Keybinds.Variations[1]);
            Assert.Equal("RevolverPiercer", g.Weapons.active.id);

            // After ShotgunCoreEject is given, the shotgun key reaches it. Pressing the key again
            // keeps it because it is the only shotgun owned.
            V1Arsenal.DebugGive(g.Body.master, Gunner.Gun("ShotgunCoreEject"));
            Key(g, V1Keybinds.Weapons[1]);
            Assert.Equal("ShotgunCoreEject", g.Weapons.active.id);
            Key(g, V1Keybinds.Weapons[1]);
            Assert.Equal("ShotgunCoreEject", g.Weapons.active.id);
        }

        [Theory]
        [InlineData("ShotgunCoreEject", 0.438f)]
        [InlineData("RocketFreezeframe", 0.25f)]
        [InlineData("NailgunAttractor", 0.308f)]
        public void TheEquipDelayHoldsFireUntilTheSwitchEnds(string id, float delay)
        {
            using var g = new Gunner();
            var gun = Gunner.Gun(id);
            // SelectSlot is called directly instead of Equip, so the equip delay has not been
            // waited out when the trigger goes down.
            g.Weapons.SelectSlot(WeaponCatalog.SlotOf(gun.type));
            float switched = Time.time;
            g.Hold(true, true);
            g.Run(delay + 0.1f);
            // Pins the delay in the data row to WeaponTiming, so the timing check below uses the
            // real value.
            Assert.Equal(delay, WeaponTiming.Equip(gun));
            // Bullets and projectiles are both searched because the three guns fire different
            // kinds.
            float first = g.Shots.BulletTimes.Concat(g.Shots.ProjectileTimes).Min();
            // The first shot must come no earlier than the delay and at most two frames after it,
            // e.g. 0.25 gives a window of 0.249 to about 0.283 s.
            Assert.InRange(first - switched, delay - 0.001f, delay + 2f / 60f);
        }

        [Fact]
        public void APoolIsSpentByItsShotRegeneratesAtItsRateAndTheHudShowsIt()
        {
            using var g = new Gunner();
            // The coin pool refills at 25 per second, and the HUD shows it through the secondary
            // skill: stock 1 and a 4 s recharge interval.
            var charges = g.Weapons.charges;
            var secondary = g.Body.skillLocator.secondary;
            g.Equip("RevolverMarksman");
            g.Run(1f / 60f);
            Assert.Equal(Gunner.Gun("RevolverMarksman").altNameToken, secondary.skillDef.GetCurrentNameToken(secondary));
            Assert.Equal(1, secondary.stock);
            Assert.Equal(4f, secondary.GetFinalRechargeInterval(), 0.001f);
            g.Press(false);
            Assert.Single(g.Shots.Projectiles);
            float spent = charges.Value(WeaponCharges.Pool.Coins);
            // Just after the toss the pool is at most a tenth of a second of refill, 2.5.
            Assert.InRange(spent, 0f, 25f * 0.1f);
            g.Run(2f);
            // Two seconds later the pool is spent + 50, still short of a unit, so stock stays 0.
            // The stopwatch is that value divided by 25, about 2 of the 4 s; two more seconds
            // bring the stock back to 1.
            Assert.Equal(spent + 25f * 2f, charges.Value(WeaponCharges.Pool.Coins), 0.01f);
            Assert.Equal(0, secondary.stock);
            Assert.Equal(charges.Value(WeaponCharges.Pool.Coins) / 25f, secondary.rechargeStopwatch, 0.02f);
            g.Run(2f);
            Assert.Equal(1, secondary.stock);

            var primary = g.Body.skillLocator.primary;
            g.Equip("RailElectric");
            g.Run(1f / 60f);
            Assert.Equal(Gunner.Gun("RailElectric").nameToken, primary.skillDef.GetCurrentNameToken(primary));
            Assert.Equal(1, primary.stock);
            // The railcannon pool fills by 0.0625 per second, and the HUD's stopwatch is its value
            // times 16 on a 16 s interval. After 2 s the value is about 0.125; the 2.1 bound
            // allows the press's extra frames.
            Assert.Equal(16f, primary.GetFinalRechargeInterval(), 0.001f);
            g.Press(true);
            Assert.Single(g.Shots.Bullets);
            g.Run(2f);
            Assert.Equal(0, primary.stock);
            Assert.InRange(charges.Value(WeaponCharges.Pool.Railcannon), 0.0625f * 2f - 0.01f, 0.0625f * 2.1f + 0.01f);
            Assert.Equal(charges.Value(WeaponCharges.Pool.Railcannon) * 16f, primary.rechargeStopwatch, 0.02f);
            g.NoneThrew();
        }

        [Fact]
        public void NailFireHeatsTheGunAndTheHeatsinkBurnsOutUntilTheHeatIsGone()
        {
            using var g = new Gunner();
            var w = g.Weapons;
            g.Equip("NailgunOverheat");
            g.Hold(true, true);
            // One second of held fire brings the heat to about 0.55, with only plain nails fired.
            g.Run(1f);
            Assert.Equal(0.55f, w.nailHeat, 0.01f);
            Assert.All(g.Shots.Projectiles, p => Assert.Same(V1Projectiles.nail, p.projectilePrefab));
            g.Hold(true, false);
            g.Run(1f / 60f);
            // The heat is read after release so the time run below can be measured against it.
            float heat = w.nailHeat;
            g.Shots.Clear();

            // A one-frame secondary press starts the burnout and spends the whole heatsink pool.
            g.Press(false, 1f / 60f);
            Assert.True(w.nailBurnout);
            Assert.Equal(0f, w.charges.Value(WeaponCharges.Pool.Heatsinks), 0.01f);
            // Runs 0.2 s less than the heat value. The burnout is still on, and nails come out
            // while no button is held: heated ones that ignite on hit.
            g.Run(heat - 0.2f);
            Assert.True(w.nailBurnout);
            Assert.NotEmpty(g.Shots.Projectiles);
            Assert.All(g.Shots.Projectiles, p => Assert.Same(V1Projectiles.nailHeated, p.projectilePrefab));
            Assert.All(g.Shots.Projectiles, p => Assert.Equal(DamageType.IgniteOnHit, p.damageTypeOverride.Value.damageType));
            // Two equips and the 0.4 s run are still needed before the burnout is over and the
            // heat reaches zero.
            g.Equip("RevolverMarksman");        // with another gun out the burnout waits for the nailgun's heat
            Assert.True(w.nailBurnout);
            g.Equip("NailgunOverheat");
            g.Run(0.4f);
            Assert.False(w.nailBurnout);
            Assert.Equal(0f, w.nailHeat);
            // With the burnout over and no button held, no more nails may appear in the next 0.3
            // s.
            int fired = g.Shots.Projectiles.Count;
            g.Run(0.3f);
            Assert.Equal(fired, g.Shots.Projectiles.Count);
            g.NoneThrew();
        }

        [Theory]
        [InlineData("RevolverMarksman", WeaponCharges.Pool.Coins)]
        [InlineData("ShotgunCoreEject", WeaponCharges.Pool.ShotgunCore)]
        [InlineData("NailgunAttractor", WeaponCharges.Pool.Magnets)]
        [InlineData("RocketCannonball", WeaponCharges.Pool.Cannonball)]
        public void APoolSpentToEmptyBlocksItsAlternateUntilAUnitComesBack(string id, WeaponCharges.Pool pool)
        {
            using var g = new Gunner();
            var charges = g.Weapons.charges;
            var secondary = g.Body.skillLocator.secondary;
            g.Equip(id);
            // The first toss empties the pool, so the skill is not ready and a second press adds
            // no projectile.
            g.Press(false, 0.1f);
            g.Run(0.6f);
            Assert.Single(g.Shots.Projectiles);
            Assert.False(charges.HasUnit(pool));
            Assert.False(secondary.skillDef.IsReady(secondary));
            g.Press(false, 0.1f);
            Assert.Single(g.Shots.Projectiles);
            // Waiting exactly one unit's refill time makes the skill ready again, and the third
            // press fires the second projectile.
            g.Run(charges.SecondsPerUnit(pool));
            Assert.True(secondary.skillDef.IsReady(secondary));
            g.Press(false, 0.1f);
            Assert.Equal(2, g.Shots.Projectiles.Count);
        }

        [Fact]
        public void V1SpawnedOnTheFloorStandsOnItAndThrowsItsCoreIntoAnEnemy()
        {
            // A floor exists here, so V1 is spawned with its feet on it and left unpinned;
            // footPosition.y must be 0 to one decimal.
            var floor = TestWorld.Floor();
            using var g = new Gunner(feet: Vector3.zero);
            g.Keep(floor);
            Assert.True(g.Body.characterMotor.isGrounded);
            Assert.Equal(0f, g.Body.footPosition.y, 1);

            g.Equip("ShotgunCoreEject");
            var enemy = g.Enemy(new Vector3(0f, 1f, 15f));
            g.Aim(enemy.corePosition);
            // The secondary is held 1.1 s before release, then 1 s more is run so the thrown core
            // can reach the beetle 15 units ahead and hurt it.
            g.Press(false, 1.1f);
            g.Run(1f);
            Assert.True(Hurt(enemy));
            g.NoneThrew();
        }

        /// <summary>Enemies standing on V1's aim line at these distances.</summary>
        static CharacterBody[] Row(Gunner g, params float[] distances) => distances.Select(d => g.Enemy(g.AimRay.GetPoint(d))).ToArray();

        static bool Hurt(CharacterBody enemy) => enemy.healthComponent.health < enemy.healthComponent.fullHealth;

        /// <summary>A wall on the world layer across V1's aim line at this distance.</summary>
        static void Wall(Gunner g, float distance)
        {
            // The box is 1 unit deep, so its centre is pushed half a unit away from V1 along the
            // line and the near face sits at the given distance: 20 gives a centre at 20.5, and
            // -20 gives one at -20.5 behind V1.
            var wall = g.Keep(TestWorld.Box("Wall", g.AimRay.GetPoint(distance + Math.Sign(distance) * 0.5f), new Vector3(40f, 40f, 1f)));
            // Turns the 40 by 40 face across the aim line.
            wall.transform.rotation = Quaternion.LookRotation(g.AimRay.direction);
        }

        [Fact]
        public void TheRevolverFiresItsBeamThePiercerTheCoinAndTheSharpshooter()
        {
            using var g = new Gunner();
            float damage = g.Body.damage * V1Config.DamageScale.Value;
            g.Equip("RevolverPiercer");
            var row = Row(g, 10f, 12f, 14f, 16f);
            g.Press(true);
            var beam = Assert.Single(g.Shots.Bullets);
            // The plain beam does 2.5 times the scaled damage, leaves from the aim ray, and hurts
            // only the first of the four enemies.
            Assert.Equal(damage * 2.5f, beam.damage);
            Assert.Equal(g.AimRay.origin, beam.origin);
            Assert.Equal(g.AimRay.direction, beam.aimVector);
            // The next shot is ready 0.514 s after this one.
            Assert.Equal(0.514f, g.Weapons.readyAt - g.Shots.BulletTimes[0], 0.001f);
            Assert.Equal(new[] { true, false, false, false }, row.Select(Hurt));

            g.Run(0.6f);
            g.Shots.Clear();
            // Holding 0.3 s fires nothing; holding 0.6 s fires the piercer. It does 8 times the
            // damage, only the world layer stops it, and it hurts the enemies at 10, 12 and 14 but
            // not 16.
            g.Press(false, 0.3f);
            Assert.Empty(g.Shots.Bullets);
            g.Press(false, 0.6f);
            var pierce = Assert.Single(g.Shots.Bullets);
            Assert.Equal(damage * 8f, pierce.damage);
            Assert.Equal((int)LayerIndex.world.mask, pierce.stopperMask.value);
            Assert.Equal(new[] { true, true, true, false }, row.Select(Hurt));
            Assert.Equal(0f, g.Weapons.charges.Value(WeaponCharges.Pool.Piercer), 40f * 0.1f);

            g.Equip("RevolverMarksman");
            g.Press(false);
            // A farther factor of 1 is the plain revolver's coin throw; the slab revolver's uses
            // 1.5.
            Coin(g, 1f);
            Assert.Equal(0f, g.Weapons.charges.Value(WeaponCharges.Pool.Coins), 25f * 0.1f);

            // The Sharpshooter between two walls: its ricochets hit an enemy off the line.
            g.Equip("RevolverSharpshooter");
            Wall(g, 20f);
            Wall(g, -20f);
            // This enemy sits 2.5 units to the side of the line at 12 units, so the straight shot
            // misses it and only a ricochet can hurt it.
            var aside = g.Enemy(g.AimRay.GetPoint(12f) + Vector3.Cross(g.AimRay.direction, Vector3.up).normalized * 2.5f);
            g.Press(false, 1.5f);
            g.Run(0.5f);
            Assert.True(Hurt(aside));
            // Four bullets: the shot and three ricochets, all at 4 times the damage.
            Assert.Equal(4, g.Shots.Bullets.Count);
            Assert.All(g.Shots.Bullets, b => Assert.Equal(damage * 4f, b.damage));
            // Each ricochet starts 19.9 units along the aim axis from V1, just short of a wall
            // face at 20; Abs folds the wall behind V1 onto the one ahead.
            Assert.Equal(new[] { 19.9f, 19.9f, 19.9f }, g.Shots.Bullets.Skip(1).Select(b => (float)Math.Round(Math.Abs(Vector3.Dot(b.origin - g.AimRay.origin, g.AimRay.direction)), 1)));
            Assert.Equal(0f, g.Weapons.charges.Value(WeaponCharges.Pool.Sharpshooter), 15f * 0.6f);
            g.NoneThrew();
        }

        /// <summary>A coin toss: V1's coin projectile thrown up and forward along the aim (farther by the factor).</summary>
        static void Coin(Gunner g, float farther)
        {
            // Exactly one projectile must be recorded, so callers clear the shots before the toss.
            var toss = Assert.Single(g.Shots.Projectiles);
            float k = V1Config.WorldScale.Value;
            // Expected launch velocity: 20 units forward times the world scale and the factor,
            // plus 15 up times the world scale, plus V1's velocity recorded at the shot.
            var velocity = g.AimRay.direction * 20f * k * farther + Vector3.up * 15f * k + g.Shots.ShooterVelocities[0];
            Assert.Same(V1Projectiles.coin, toss.projectilePrefab);
            Assert.Equal(velocity.magnitude, toss.speedOverride, 0.1f);
            // The projectile's forward must point within 1° of that velocity.
            Assert.True(Vector3.Angle(velocity, toss.rotation * Vector3.forward) < 1f);
            Assert.Same(g.Body.gameObject, toss.owner);
        }

        [Fact]
        public void TheSlabRevolverFiresItsHeavyShotThePiercerTheCoinAndTheSharpshooter()
        {
            using var g = new Gunner();
            float damage = g.Body.damage * V1Config.DamageScale.Value;
            g.Equip("SlabPiercer");
            var row = Row(g, 10f, 12f, 14f, 16f, 18f, 20f, 22f, 24f);
            g.Press(true);
            var shot = Assert.Single(g.Shots.Bullets);
            // The slab's main shot does 3.5 times the damage, is ready again after 1.189 s, and
            // hurts the first two of the eight enemies.
            Assert.Equal(damage * 3.5f, shot.damage);
            Assert.Equal(1.189f, g.Weapons.readyAt - g.Shots.BulletTimes[0], 0.001f);
            Assert.Equal(new[] { true, true, false, false, false, false, false, false }, row.Select(Hurt));

            g.Run(1.2f);
            g.Shots.Clear();
            g.Press(false, 0.6f);
            // The slab's piercer does 8 times the damage and reaches the sixth enemy, at 20 units.
            var pierce = Assert.Single(g.Shots.Bullets);
            Assert.Equal(damage * 8f, pierce.damage);
            Assert.Equal(new[] { true, true, true, true, true, true, false, false }, row.Select(Hurt));
            Assert.Equal(0f, g.Weapons.charges.Value(WeaponCharges.Pool.Piercer), 40f * 0.1f);

            g.Equip("SlabMarksman");
            g.Press(false);
            Coin(g, 1.5f);

            // Once the coin has dropped off the aim line (the shot would go to it).
            g.Run(1f);
            g.Equip("SlabSharpshooter");
            g.Press(false, 0.2f);
            // The slab's Sharpshooter fires one 6-times shot from its own pool, leaving the
            // revolver's Sharpshooter pool at 100.
            Assert.Equal(damage * 6f, Assert.Single(g.Shots.Bullets).damage);
            Assert.Equal(0f, g.Weapons.charges.Value(WeaponCharges.Pool.SlabSharpshooter), 35f * 0.1f);
            Assert.Equal(100f, g.Weapons.charges.Value(WeaponCharges.Pool.Sharpshooter));
            g.NoneThrew();
        }

        [Theory]
        [InlineData(1, 1.25f)]
        [InlineData(2, 1.5f)]
        public void AShotAtACoinRicochetsOffEachCoinToTheNearestEnemyWithTheChainBonus(int coins, float bonus)
        {
            using var g = new Gunner();
            // The beam's base damage; each coin in the chain raises the bonus by 0.25, so one coin
            // gives 1.25 and two give 1.5.
            float damage = g.Body.damage * V1Config.DamageScale.Value * 2.5f;
            g.Equip("RevolverMarksman");
            // One frame after a Run is created, Stage.instance exists and is kept for cleanup, so
            // the card spawn below has a stage.
            g.Keep(new GameObject("Run").AddComponent<Run>().gameObject);
            g.Run(1f / 60f);
            g.Keep(Stage.instance.gameObject);
            // A far enemy, 30 units to the side, that the ricochet must not choose first.
            var far = g.Enemy(g.At + new Vector3(-30f, 0f, 10f));
            for (int i = 0; i < coins; i++)
            {
                // The pool is refilled before each toss so a second coin can be thrown right after
                // the first.
                g.Weapons.charges.RefillAll();
                g.Press(false, 1f / 60f);
                g.Run(0.2f);
            }
            var thrown = V1Coin.instances.Where(c => c.owner == g.Body.gameObject).ToList();
            Assert.Equal(coins, thrown.Count);
            // The near enemy is a Filth the stage's card spawns on a ledge while the coins fly, still in its spawn.
            var ledge = g.At + new Vector3(15f, 0f, 10f);
            g.Keep(TestWorld.Box("Ledge", ledge + Vector3.down * 0.5f, new Vector3(4f, 1f, 4f)));
            var master = TestWorld.FromCard("cscROUKFilth", ledge);
            var near = master.GetBody();
            g.Keep(master.gameObject);
            g.Keep(near.gameObject);
            g.Run(1f / 60f);
            // The Filth's main hurt box position and health are taken after one frame, while it is
            // still in its spawn, as the targets for the checks.
            var (nearAt, nearHealth) = (near.modelLocator.modelTransform.GetComponent<HurtBoxGroup>().mainHurtBox.transform.position, near.healthComponent);
            var hurt = new List<HealthComponent>();
            // Records each victim as server damage is dealt, so the first entry is the first enemy
            // hurt.
            Action<DamageReport> hit = r => hurt.Add(r.victim);
            GlobalEventManager.onServerDamageDealt += hit;
            g.Aim(thrown[0].transform.position);
            g.Shots.Clear();
            g.Press(true, 1f / 60f);
            // Gives each coin in the chain 0.1 s, plus 0.1 s, for example 0.3 s for two coins.
            g.Run(0.1f * coins + 0.1f);
            GlobalEventManager.onServerDamageDealt -= hit;
            Assert.All(thrown, c => Assert.True(c.consumed));
            // Every shot comes off a coin (the beam itself fires none), with the bonus of the whole chain; the
            // first goes to the nearest enemy, the first one hurt.
            Assert.NotEmpty(g.Shots.Bullets);
            Assert.All(g.Shots.Bullets, b => Assert.Equal(damage * bonus, b.damage, 0.001f));
            // The first ricochet must aim within 1° of the Filth's hurt box, the nearest enemy.
            Assert.True(Vector3.Angle(nearAt - g.Shots.Bullets[0].origin, g.Shots.Bullets[0].aimVector) < 1f);
            Assert.Same(nearHealth, hurt.First());
        }

        [Fact]
        public void TheShotgunFiresPelletsTheCoreThePumpedShotsAndTheChainsaw()
        {
            using var g = new Gunner();
            float damage = g.Body.damage * V1Config.DamageScale.Value, k = V1Config.WorldScale.Value;
            g.Equip("ShotgunCoreEject");
            g.Press(true);
            var pellets = Assert.Single(g.Shots.Bullets);
            // The pellets fire as a single BulletAttack: 12 buckshot pellets within 9°, each doing
            // 0.45 times the damage, ready again after 1.212 s.
            Assert.Equal((12u, 9f, BulletAttack.FalloffModel.Buckshot), (pellets.bulletCount, pellets.maxSpread, pellets.falloffModel));
            Assert.Equal(damage * 0.45f, pellets.damage);
            Assert.Equal(1.212f, g.Weapons.readyAt - g.Shots.BulletTimes[0], 0.001f);

            g.Press(false, 1.1f);
            var core = Assert.Single(g.Shots.Projectiles);
            Assert.Same(V1Projectiles.core, core.projectilePrefab);
            Assert.Equal(damage * 4f, core.damage);
            // The core is thrown at 70 units per second times the world scale and empties its
            // pool.
            Assert.Equal(70f * k, core.speedOverride, 0.01f);
            Assert.False(g.Weapons.charges.HasUnit(WeaponCharges.Pool.ShotgunCore));

            g.Equip("ShotgunPump");
            // Pumps against pellets and spread: none gives 10 within 6.67°, one gives 16 within
            // 10°, two give 24 within 20°. The hold time 0.388 × (pumps − 1) + 0.05 means the hold
            // adds a pump every 0.388 s.
            foreach (var (pumps, count, spread) in new[] { (0, 10u, 20f / 3f), (1, 16u, 10f), (2, 24u, 20f) })
            {
                g.Shots.Clear();
                if (pumps > 0) g.Press(false, 0.388f * (pumps - 1) + 0.05f);
                g.Run(0.4f);
                Assert.Equal(pumps, g.Weapons.pumpCount);
                g.Press(true);
                var shot = Assert.Single(g.Shots.Bullets);
                Assert.Equal((count, spread), (shot.bulletCount, shot.maxSpread));
                g.Run(0.9f);
            }
            g.Shots.Clear();
            float health = g.Body.healthComponent.health;
            // A 0.826 s hold gives the third pump.
            g.Press(false, 0.388f * 2f + 0.05f);
            g.Run(0.4f);
            Assert.Equal(3, g.Weapons.pumpCount);
            g.Press(true);
            // A three-pump shot fires no pellets. It fires one 10-times blast of radius 9 times
            // the world scale, 1.5 world-scaled units ahead on the aim line, and it also hurts V1.
            Assert.Empty(g.Shots.Bullets);
            var overload = Assert.Single(g.Shots.Blasts);
            Assert.Equal(damage * 10f, overload.baseDamage);
            Assert.Equal(9f * k, overload.radius);
            Assert.Equal(g.AimRay.GetPoint(1.5f * k), overload.position);
            Assert.True(g.Body.healthComponent.health < health);

            g.Equip("ShotgunSawedOn");
            // Holding the chainsaw 0.5 s fires about ten short revs of 0.75 times the damage and
            // throws one chainsaw projectile, emptying the saw pool.
            g.Press(false, 0.5f);
            var revs = g.Shots.Bullets;
            Assert.InRange(revs.Count, 9, 11);
            Assert.All(revs, b => Assert.Equal((damage * 0.75f, 3f * k + 1f, 1.5f), (b.damage, b.maxDistance, b.radius)));
            var saw = Assert.Single(g.Shots.Projectiles);
            Assert.Same(V1Projectiles.chainsaw, saw.projectilePrefab);
            Assert.Equal(damage * 0.75f, saw.damage);
            // The expected throw speed is (30 + 10) × 1.5 times the world scale, within 1.5.
            Assert.Equal((30f + 10f) * 1.5f * k, saw.speedOverride, 1.5f);
            Assert.False(g.Weapons.charges.HasUnit(WeaponCharges.Pool.ShotgunSaw));
            g.NoneThrew();
        }

        [Theory]
        [InlineData(0f, 0)]
        [InlineData(15f, 1)]
        [InlineData(30f, 2)]
        public void TheJackhammerSmashesByItsSpeedTier(float speed, int tier)
        {
            using var g = new Gunner();
            float damage = g.Body.damage * V1Config.DamageScale.Value, k = V1Config.WorldScale.Value;
            g.Equip("HammerCoreEject");
            // Its huge health keeps the enemy alive through every smash, 3 world-scaled units
            // ahead.
            var enemy = g.Enemy(g.AimRay.GetPoint(3f * k), 100000f);
            g.Velocity = new Vector3(speed, 0f, 0f);
            // One second at the given sideways speed fills the meter: 0 gives tier 0, 15 gives
            // tier 1, 30 gives tier 2.
            g.Run(1f);
            Assert.Equal(tier, g.Weapons.hammerMeterTier);
            g.Press(true, 0.6f);
            g.Run(0.6f);
            var smash = Assert.Single(g.Shots.Bullets);
            // Smash damage by tier: 6, 13 or 20 times the scaled damage.
            Assert.Equal(damage * new[] { 6f, 13f, 20f }[tier], smash.damage);
            Assert.True(Hurt(enemy));
        }

        [Fact]
        public void TheJackhammerOverheatsOnAFastHitAndThrowsTheCorePumpsAndTheChainsaw()
        {
            using var g = new Gunner();
            float damage = g.Body.damage * V1Config.DamageScale.Value, k = V1Config.WorldScale.Value;
            g.Equip("HammerCoreEject");
            var enemy = g.Enemy(g.AimRay.GetPoint(3f * k), 100000f);
            g.Velocity = new Vector3(30f, 0f, 0f);
            g.Run(1f);
            g.Press(true, 0.6f);
            g.Run(0.6f);
            Assert.Single(g.Shots.Bullets);
            // A fast hit leaves the overheat between 6 and 7, and the second smash press adds no
            // bullet while it lasts.
            Assert.InRange(g.Weapons.hammerOverheat, 6f, 7f);
            g.Press(true, 0.6f);
            g.Run(0.6f);
            Assert.Single(g.Shots.Bullets);

            g.Velocity = Vector3.zero;
            g.Shots.Clear();
            g.Press(false);
            var core = Assert.Single(g.Shots.Projectiles);
            Assert.Same(V1Projectiles.core, core.projectilePrefab);
            // The core is tossed with (3 forward + 7.5 up) times the world scale plus V1's
            // recorded velocity.
            Assert.Equal(((g.AimRay.direction * 3f + Vector3.up * 7.5f) * k + g.Shots.ShooterVelocities[0]).magnitude, core.speedOverride, 0.01f);

            g.Equip("HammerPump");
            // Switching to another hammer variant clears the overheat.
            Assert.Equal(0f, g.Weapons.hammerOverheat);
            // The smash knocked the enemy away: it comes back.
            enemy.characterMotor.velocity = Vector3.zero;
            enemy.transform.position = g.AimRay.GetPoint(3f * k);
            g.Press(false);
            g.Run(0.5f);
            g.Press(true, 0.6f);
            g.Run(0.6f);
            // One pump adds 1 to the tier 0 factor of 6. The pump also sets off a blast of half
            // the smash's base (3 times the damage) with radius 4 times the world scale.
            Assert.Equal(damage * (6f + 1f), Assert.Single(g.Shots.Bullets).damage);
            var blast = Assert.Single(g.Shots.Blasts);
            Assert.Equal((damage * 6f * 0.5f, 4f * k), (blast.baseDamage, blast.radius));

            g.Equip("HammerSawedOn");
            g.Press(false, 0.1f);
            Assert.Same(V1Projectiles.chainsaw, Assert.Single(g.Shots.Projectiles).projectilePrefab);
            Assert.True(Hurt(enemy));
            g.NoneThrew();
        }

        /// <summary>A fire interval as the rapid fire keeps it: the controller counts it down each fixed step and
        /// stops at zero, so a shot waits for the whole step that ends it.</summary>
        static float Interval(float seconds) => (float)Math.Ceiling(seconds / Time.fixedDeltaTime - 1e-3f) * Time.fixedDeltaTime;

        [Fact]
        public void TheNailgunFiresNailsFromItsAmmoTheMagnetAndTheZapper()
        {
            using var g = new Gunner();
            float damage = g.Body.damage * V1Config.DamageScale.Value, k = V1Config.WorldScale.Value;
            g.Equip("NailgunAttractor");
            g.Hold(true, true);
            g.Run(1f);
            g.Hold(true, false);
            g.Run(0.45f);
            var nails = g.Shots.Projectiles;
            // The gap between the fifth and sixth nails is the rapid-fire interval on the
            // fixed-step grid.
            Assert.Equal(Interval(0.04f), g.Shots.ProjectileTimes[5] - g.Shots.ProjectileTimes[4], 0.001f);
            // One second of fire at 0.05 s per nail gives about 20 nails: 0.25 times the damage
            // each, 200 units per second times the world scale.
            Assert.InRange(nails.Count, 19, 21);
            Assert.All(nails, n => Assert.Equal((V1Projectiles.nail, damage * 0.25f, 200f * k), (n.projectilePrefab, n.damage, n.speedOverride)));
            // Each nail takes one unit from the 100-unit ammo pool.
            Assert.Equal(100f - nails.Count, g.Weapons.charges.Value(WeaponCharges.Pool.NailAmmo), 0.01f);
            g.Run(1f);
            // One idle second later the pool has gained 5 × (1 − 0.05) = 4.75, e.g. 100 − 20 +
            // 4.75 = 84.75, within 0.2.
            Assert.Equal(100f - nails.Count + 5f * (1f - 0.05f), g.Weapons.charges.Value(WeaponCharges.Pool.NailAmmo), 0.2f);

            g.Shots.Clear();
            g.Press(false);
            var magnet = Assert.Single(g.Shots.Projectiles);
            Assert.Equal((V1Projectiles.magnet, 100f * k), (magnet.projectilePrefab, magnet.speedOverride));
            Assert.False(g.Weapons.charges.HasUnit(WeaponCharges.Pool.Magnets));

            g.Equip("NailgunJumpStart");
            g.Press(false);
            var zapper = Assert.Single(g.Shots.Projectiles);
            Assert.Equal((V1Projectiles.zapper, g.Body.gameObject), (zapper.projectilePrefab, zapper.owner));
            // After the zapper is thrown, the WeaponAlt state machine is in its Cooldown state.
            Assert.IsType<ROUK.Weapons.States.Cooldown>(g.Machine("WeaponAlt").state);
            g.NoneThrew();
        }

        [Fact]
        public void TheSawbladeLauncherFiresSawsFromItsStockTheHeatedSawAndTheZapper()
        {
            using var g = new Gunner();
            float damage = g.Body.damage * V1Config.DamageScale.Value;
            g.Equip("SawAttractor");
            g.Hold(true, true);
            g.Run(3f);
            g.Hold(true, false);
            g.Run(0.1f);
            var saws = g.Shots.Projectiles;
            // Three seconds of fire use up the stock of ten saws, each doing 0.4 times the damage.
            Assert.Equal(10, saws.Count);
            Assert.All(saws, n => Assert.Equal((V1Projectiles.saw, damage * 0.4f), (n.projectilePrefab, n.damage)));
            // 0.24 s rounds to 15 steps of 1/60 s, 0.25 s, between the last two saws.
            Assert.Equal(Interval(0.24f), g.Shots.ProjectileTimes[9] - g.Shots.ProjectileTimes[8], 0.001f);
            Assert.False(g.Weapons.charges.HasUnit(WeaponCharges.Pool.Saws));

            g.Equip("SawOverheat");
            g.Hold(true, true);
            g.Run(0.5f);
            g.Hold(true, false);
            g.Run(0.1f);
            // Half a second of fire leaves at least 0.1 heat, enough for the heatsink press to
            // fire a heated saw at 8 times the damage.
            Assert.True(g.Weapons.nailHeat >= 0.1f);
            g.Shots.Clear();
            g.Press(false, 1f / 60f);
            var heated = Assert.Single(g.Shots.Projectiles);
            Assert.Equal((V1Projectiles.sawHeated, damage * 8f), (heated.projectilePrefab, heated.damage));
            Assert.False(g.Weapons.charges.HasUnit(WeaponCharges.Pool.Heatsinks));

            g.Equip("SawJumpStart");
            g.Press(false);
            Assert.Same(V1Projectiles.zapper, Assert.Single(g.Shots.Projectiles).projectilePrefab);
            g.NoneThrew();
        }

        [Fact]
        public void TheRailcannonsFireTheElectricBeamTheDrillTheMaliciousBlastAndZoomFromOnePool()
        {
            using var g = new Gunner();
            float damage = g.Body.damage * V1Config.DamageScale.Value, k = V1Config.WorldScale.Value;
            var charges = g.Weapons.charges;
            g.Equip("RailElectric");
            var row = Row(g, 10f, 20f);
            g.Press(true);
            var electric = Assert.Single(g.Shots.Bullets);
            // The electric beam does 25 times the damage with proc coefficient 3 and shocks. Only
            // the world layer stops it, so both enemies at 10 and 20 are hurt, and the shared pool
            // empties.
            Assert.Equal((damage * 25f, (int)LayerIndex.world.mask, true, 3f), (electric.damage, electric.stopperMask.value, electric.sniper, electric.procCoefficient));
            Assert.Equal(DamageType.Shock5s, electric.damageType.damageType);
            Assert.All(row, e => Assert.True(Hurt(e)));
            Assert.False(charges.HasUnit(WeaponCharges.Pool.Railcannon));

            // The pool is the railcannons': another one cannot fire either.
            g.Run(1f);
            // Variant 2 of the rail slot is RailMalicious. The Single check below finds only the
            // electric beam's bullet, so this press fired nothing from the empty pool.
            g.Weapons.SelectVariant(2);
            g.Run(0.5f);
            Assert.Equal("RailMalicious", g.Weapons.active.id);
            g.Press(true);
            Assert.Single(g.Shots.Bullets);

            g.Equip("RailScrewdriver");
            var drilled = g.Enemy(g.AimRay.GetPoint(20f), 100000f);
            g.Press(true);
            // The harpoon is the first bullet; the drill ticks after it add more bullets to the
            // list.
            var harpoon = g.Shots.Bullets[0];
            Assert.Equal((damage * 3f, 5f), (harpoon.damage, harpoon.procCoefficient));
            var drill = g.Body.GetComponent<V1Drill>();
            Assert.Same(drilled.mainHurtBox, drill.target);
            float health = drilled.healthComponent.health;
            g.Run(1f);
            Assert.True(drilled.healthComponent.health < health);
            // After a second the drill has used about 20 of its 116 ticks.
            Assert.InRange(drill.ticksLeft, 116 - 22, 116 - 18);

            g.Equip("RailMalicious");
            var blasted = g.Enemy(g.AimRay.GetPoint(15f), 100000f);
            g.Press(true);
            // (The drill still ticks on the first enemy.)
            Assert.Single(g.Shots.Bullets, b => b.damage == damage * 8f && b.sniper && b.radius == 1f);
            var blast = Assert.Single(g.Shots.Blasts);
            // Its blast does 12 times the damage, has radius 20.25 times the world scale, and
            // lands within 1.5 units of the struck enemy.
            Assert.Equal((damage * 12f, 20.25f * k), (blast.baseDamage, blast.radius));
            Assert.True((blast.position - blasted.transform.position).magnitude < 1.5f);

            // Holding the secondary zooms: the zoom ramps partway in 0.1 s, reaches 1 by 0.3 s,
            // and drops to 0 within 0.05 s of release.
            g.Hold(false, true);
            g.Run(0.1f);
            Assert.InRange(g.Weapons.zoomAmount, 0.4f, 0.7f);
            g.Run(0.2f);
            Assert.Equal(1f, g.Weapons.zoomAmount);
            g.Hold(false, false);
            g.Run(0.05f);
            Assert.Equal(0f, g.Weapons.zoomAmount);
            g.NoneThrew();
        }

        [Fact]
        public void TheRocketLauncherFiresRocketsFreezesThemFiresTheCannonballAndSpraysNapalm()
        {
            using var g = new Gunner();
            float damage = g.Body.damage * V1Config.DamageScale.Value, k = V1Config.WorldScale.Value;
            var charges = g.Weapons.charges;
            g.Equip("RocketFreezeframe");
            g.Press(true);
            var fired = Assert.Single(g.Shots.Projectiles);
            // The rocket does 4 times the damage at 100 times the world scale, leaves from 1 unit
            // along the aim ray, and the launcher is ready again 1 s later.
            Assert.Equal((V1Projectiles.rocket, damage * 4f, 100f * k), (fired.projectilePrefab, fired.damage, fired.speedOverride));
            Assert.Equal(g.AimRay.GetPoint(1f), fired.position);
            Assert.Equal(1f, g.Weapons.readyAt - g.Shots.ProjectileTimes[0], 0.001f);
            var rocket = V1Rocket.instances.Single(r => r.owner == g.Body.gameObject);

            g.Press(false);
            Assert.True(rocket.frozen);
            var at = rocket.transform.position;
            // While frozen the rocket doesn't move, and the freeze pool of 5 drains 1 per second.
            g.Run(1f);
            Assert.Equal(at, rocket.transform.position);
            Assert.Equal(5f - 1f, charges.Value(WeaponCharges.Pool.Freeze), 0.1f);
            g.Press(false);
            Assert.False(rocket.frozen);
            Assert.False(g.Weapons.rocketsFrozen);
            g.Run(0.1f);
            // After unfreezing, the rocket is more than a unit away within 0.1 s.
            Assert.True((rocket.transform.position - at).magnitude > 1f);

            g.Equip("RocketCannonball");
            g.Press(false, 1.1f);
            var ball = Assert.Single(g.Shots.Projectiles);
            // The cannonball does 10 times the damage at 150 times the world scale and empties its
            // pool.
            Assert.Equal((V1Projectiles.cannonball, damage * 10f, 150f * k), (ball.projectilePrefab, ball.damage, ball.speedOverride));
            Assert.False(charges.HasUnit(WeaponCharges.Pool.Cannonball));

            g.Equip("RocketFirestarter");
            g.Press(false, 0.5f);
            var globs = g.Shots.Projectiles;
            // About 25 globs come from half a second of napalm, each taking 0.015 from a pool of
            // 1.
            Assert.InRange(globs.Count, 24, 27);
            Assert.All(globs, p => Assert.Equal((V1Projectiles.gasoline, 150f * k), (p.projectilePrefab, p.speedOverride)));
            Assert.Equal(1f - globs.Count * 0.015f, charges.Value(WeaponCharges.Pool.Napalm), 0.001f);
            g.NoneThrew();
        }

        /// <summary>A projectile at rest on V1's aim line, fired through the manager for its owner.</summary>
        static ProjectileController Place(Gunner g, GameObject prefab, float distance, GameObject owner)
        {
            // Snapshot of existing projectiles, so the one fired next can be told apart.
            var before = new HashSet<ProjectileController>(InstanceTracker.GetInstancesList<ProjectileController>());
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab, position = g.AimRay.GetPoint(distance), rotation = Quaternion.LookRotation(Vector3.up),
                owner = owner, damage = 10f, speedOverride = 0f,
            });
            // The p check skips instances already destroyed.
            var placed = InstanceTracker.GetInstancesList<ProjectileController>().Single(p => p && !before.Contains(p));
            g.Keep(placed.gameObject);
            // Clears the shots so the placement itself isn't counted as V1 firing.
            g.Shots.Clear();
            return placed;
        }

        [Fact]
        public void ABeamBlowsUpV1sCoreAndRocketOnItAndShootsDownAnEnemyShot()
        {
            using var g = new Gunner();
            float damage = g.Body.damage * V1Config.DamageScale.Value, k = V1Config.WorldScale.Value;
            g.Equip("RevolverPiercer");
            var core = Place(g, V1Projectiles.core, 12f, g.Body.gameObject);
            g.Aim(core.transform.position);
            g.Press(true, 1f / 60f);
            // A beam onto V1's own core fires no bullet. It detonates the core in a 10-times
            // blast, radius 12 times the world scale plus 2, at the core's spot, and the core
            // object is gone 0.1 s later.
            Assert.Empty(g.Shots.Bullets);
            var blast = Assert.Single(g.Shots.Blasts);
            Assert.Equal((damage * 10f, 12f * k + 2f), (blast.baseDamage, blast.radius));
            Assert.True((blast.position - g.AimRay.GetPoint(12f)).magnitude < 0.5f);
            g.Run(0.1f);
            Assert.False(core);

            // (Past the hit-stop and the revolver's delay.)
            g.Run(1f);
            Place(g, V1Projectiles.rocket, 15f, g.Body.gameObject);
            var rocket = V1Rocket.instances.Single(r => r.owner == g.Body.gameObject);
            g.Press(true, 1f / 60f);
            Assert.Empty(g.Shots.Bullets);
            // A beam onto V1's rocket detonates it into a 5-times blast of radius 9, again with no
            // bullet.
            Assert.True(rocket.detonated);
            Assert.Equal((damage * 5f, 9f), (g.Shots.Blasts[0].baseDamage, g.Shots.Blasts[0].radius));

            g.Run(1f);
            var enemy = g.Enemy(g.At + new Vector3(0f, 0f, 40f));
            var grenade = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion();
            // The piercing shot hits enemy shots on its way (the plain one passes them).
            g.Hold(false, true);
            g.Run(0.6f);
            var shot = Place(g, grenade, 8f, enemy.gameObject);
            g.Hold(false, false);
            g.Run(1f / 60f);
            Assert.Equal(damage * 8f, Assert.Single(g.Shots.Bullets).damage);
            var down = Assert.Single(g.Shots.Blasts);
            // Shooting the grenade down makes a 2.5-times blast with radius 5 times the world
            // scale plus 1, and the grenade object is gone 0.1 s later.
            Assert.Equal((damage * 2.5f, 5f * k + 1f), (down.baseDamage, down.radius));
            g.Run(0.1f);
            Assert.False(shot);
            g.NoneThrew();
        }

        [Fact]
        public void AnEnemyBulletCrossingV1sCoinStopsThereAndTheCoinFiresBack()
        {
            using var g = new Gunner();
            g.Equip("RevolverMarksman");
            g.Press(false, 1f / 60f);
            g.Run(0.2f);
            var coin = V1Coin.instances.Single(c => c.owner == g.Body.gameObject);
            // An enemy beyond the coin, shooting at V1 through it.
            var from = coin.transform.position;
            // The enemy stands 20 units beyond the coin on the line from V1's core through it, so
            // its shot at V1 crosses the coin.
            var enemy = g.Enemy(from + (from - g.Body.corePosition).normalized * 20f, 100000f);
            var main = EntityStateMachine.FindByCustomName(enemy.gameObject, "Body");
            // Limits the machines SetStateOnHurt idles to the Body machine, which must be Idle
            // after the coin's return shot.
            enemy.GetComponent<SetStateOnHurt>().idleStateMachine = new[] { main };
            float health = g.Body.healthComponent.health;
            var attack = new ShootAt { at = g.Body.corePosition };
            EntityStateMachine.FindByCustomName(enemy.gameObject, "Weapon").SetNextState(attack);
            g.Run(1f / 60f);

            // (The coin moves on for a frame before the shot.)
            Assert.Equal((from - enemy.corePosition).magnitude, attack.shot.maxDistance, 0.5f);
            Assert.True(coin.consumed);
            var back = g.Shots.Bullets.Last();
            // The coin fires back as V1: a crit from within half a unit of where the coin was,
            // aimed within 1° of the enemy, at 5 times V1's scaled damage.
            Assert.Equal((g.Body.gameObject, true), (back.owner, back.isCrit));
            Assert.True((back.origin - from).magnitude < 0.5f);
            Assert.Equal(g.Body.damage * 5f * V1Config.DamageScale.Value, back.damage);
            Assert.True(Vector3.Angle(enemy.corePosition - back.origin, back.aimVector) < 1f);
            Assert.True(Hurt(enemy));
            g.Run(1f / 60f);
            Assert.IsType<EntityStates.Idle>(main.state);
            // V1's health is unchanged, so the enemy's shot stopped at the coin.
            Assert.Equal(health, g.Body.healthComponent.health);
            g.NoneThrew();
        }
    }
}
