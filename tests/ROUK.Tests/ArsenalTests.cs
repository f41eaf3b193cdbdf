/*
 * Tests V1's per-player gun arsenal against the shared test host. The constructor starts the host,
 * records how many engine exceptions already exist and clears the saved loadout so each test
 * starts from the defaults. Dispose restores the gun settings and ends any run. Buy and Equip go
 * through the real network path: each sends a server message and reads back the one
 * ClientBuyResult that reaches the clients. DefeatBoss fights a summoned boss so that unlocks can
 * trigger. Each test then reads the guns back through the weapon controller's slots and through
 * V1Arsenal's queries.
 */
using System;
using System.Linq;
using ProperSave;
using RoR2;
using RoR2.UI;
using ROUK.Compat;
using ROUK.Net;
using ROUK.Survivor;
using ROUK.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>V1's guns per player: the start, boss unlocks, buying, equipping, the saved loadout,
    /// run saves and the progression toggle at character select (issue 13).</summary>
    [Collection("host")]
    public class ArsenalTests : IDisposable
    {
        readonly int thrown;
        readonly GunSettings settings;

        public ArsenalTests()
        {
            PluginHost.Start();
            // The host is shared across the "host" collection, so only exceptions past this count
            // are blamed on the current test.
            thrown = Engine.Exceptions.Count;
            // Dispose calls Restore on this, so it is created before any test flips the
            // progression or other config values.
            settings = new GunSettings();
            V1Config.SavedLoadout.Value = ""; // no saved preferences: the defaults
        }

        public void Dispose()
        {
            settings.Restore();
            // This is called whether or not the test started a run.
            TestWorld.EndRun();
        }

        // A run, started as the game starts one: its first stage begins with it.
        void StartRun()
        {
            // One engine step after adding Run lets the run start its first stage, so
            // Stage.instance exists afterwards, which the price test relies on.
            new GameObject("Run").AddComponent<Run>();
            Engine.Step();
        }

        static WeaponDef Gun(WeaponType type, WeaponVariant variant) => V1Arsenal.Find(type, variant);

        /// <summary>
        /// Returns the ids of the guns in one slot, in the controller's order, or an empty array
        /// when the slot holds none.
        /// </summary>
        static string[] Slot(CharacterBody body, int slot) => body.GetComponent<V1WeaponController>().Owned(slot).Select(w => w.id).ToArray();

        // A boss group whose one member, a Filth summoned on a floor, V1 shoots down with the gun in his hand.
        static void DefeatBoss(Gunner g)
        {
            // The floor gives the summoned Filth something to stand on.
            g.Keep(TestWorld.Floor());
            var group = g.Keep(new GameObject("BossGroup"));
            var squad = group.AddComponent<CombatSquad>();
            group.AddComponent<BossGroup>();
            // The boss is summoned 15 units ahead on the Monster team so V1's shots hurt it.
            // Adding it to the CombatSquad of a BossGroup makes its death count as a boss defeat.
            var boss = new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab("ROUKFilthMaster"), position = new Vector3(0f, 0f, 15f), teamIndexOverride = TeamIndex.Monster }.Perform();
            squad.AddMember(boss);
            var health = boss.GetBody().healthComponent;
            var aim = health.body.modelLocator.modelTransform.GetComponent<HurtBoxGroup>().mainHurtBox.transform;
            // Fires at most 30 half-second bursts and re-aims at the main hurt box before each
            // one, because the Filth can move. The loop stops as soon as the boss dies, and the
            // assert fails the test if 30 bursts were not enough.
            for (int shot = 0; shot < 30 && health.alive; shot++)
            {
                g.Aim(aim.position);
                g.Press(true, 0.5f);
            }
            Assert.False(health.alive);
        }

        /// <summary>
        /// Single throws on zero or several replies, so a missing or duplicated ClientBuyResult
        /// fails the test, as does a refused buy.
        /// </summary>
        static bool Buy(CharacterBody body, WeaponDef gun)
            => TestWorld.ToClients<ClientBuyResult>(() => NetMessages.Send(new ServerBuyWeapon { buyer = body.networkIdentity.netId, weapon = gun.index }, true)).Single().success;

        /// <summary>
        /// Judging by the tests below, value 0 picks the base gun, 1 the alternate and 2 unequips
        /// it. With move set, value is the step by which the gun shifts in the slot's order, and a
        /// step past the top is refused.
        /// </summary>
        static bool Equip(CharacterBody body, int slot, WeaponVariant variant, int value, bool move = false)
            => TestWorld.ToClients<ClientBuyResult>(() => NetMessages.Send(new ServerEquipAlternate
                { buyer = body.networkIdentity.netId, slot = slot, variant = (int)variant, value = value, move = move }, true)).Single().success;

        [Fact]
        public void EachPlayerStartsWithTheBlueRevolverAndABossV1KillsUnlocksOneBlueGun()
        {
            using var g = new Gunner(ownsAll: false);
            var body = g.Body;
            Assert.Equal(new[] { "RevolverPiercer" }, Slot(body, 0));
            // With progression on, only the first slot has a gun at the start.
            Assert.All(new[] { 1, 2, 3, 4 }, s => Assert.Empty(Slot(body, s)));

            DefeatBoss(g);

            // Assert.Single below fails unless the boss unlocked exactly one gun across the four
            // other slots.
            var unlocked = new[] { 1, 2, 3, 4 }.SelectMany(s => Slot(body, s)).ToArray();
            var gun = WeaponCatalog.all.Single(w => w.id == Assert.Single(unlocked));
            Assert.Equal(WeaponVariant.Blue, gun.variant);
            Assert.Contains("unlocked the <color=#40e7ff>" + gun.name + "</color>!", Chat.readOnlyLog.Last());
            Assert.Empty(Engine.Exceptions.Skip(thrown));
        }

        [Fact]
        public void WithProgressionOffEveryGunIsOwnedAndNoBossUnlocks()
        {
            using var g = new Gunner();
            var body = g.Body;
            int chat = Chat.readOnlyLog.Count;

            DefeatBoss(g);

            // With progression off, each of the five slots already holds its three guns, so the
            // boss adds none.
            Assert.Equal(new[] { 3, 3, 3, 3, 3 }, Enumerable.Range(0, 5).Select(s => Slot(body, s).Length));
            // No unlock message is added to the chat log.
            Assert.Equal(chat, Chat.readOnlyLog.Count);
            // Buying is refused for a gun that is already owned.
            Assert.False(V1Arsenal.TryBuy(body.master, Gun(WeaponType.Shotgun, WeaponVariant.Red)));
        }

        [Fact]
        public void BuyingAVariantTakesTheScaledPriceEquipsItAndSyncsTheClient()
        {
            V1Config.WeaponProgression.Value = true;
            var body = PluginHost.SpawnV1();
            var master = body.master;
            master.money = 100;
            var slab = Gun(WeaponType.SlabRevolver, WeaponVariant.Green);

            // Captures every ClientArsenal message sent during the buy. The last one carries the
            // final state.
            var synced = TestWorld.ToClients<ClientArsenal>(() => Assert.True(Buy(body, slab)));

            // 25 is the base price, the same as when there is no run and the coefficient is
            // clamped to 1.
            Assert.Equal(100u - 25u, master.money);
            Assert.True(V1Arsenal.Owns(master, Gun(WeaponType.Revolver, WeaponVariant.Green)));
            Assert.True(V1Arsenal.AlternateEquipped(master, 0, WeaponVariant.Green));
            Assert.Equal(new[] { "RevolverPiercer", "SlabMarksman" }, Slot(body, 0));
            var last = synced.Last();
            Assert.Equal(master.netId, last.master);
            // The mask sets one bit per owned gun, at that gun's catalog index: the starting blue
            // revolver and the green revolver just bought.
            Assert.Equal((1uL << Gun(WeaponType.Revolver, WeaponVariant.Blue).index) | (1uL << Gun(WeaponType.Revolver, WeaponVariant.Green).index), last.mask);
            // Only bit 1 is set, the green alternate now equipped in slot 0.
            Assert.Equal(1 << 1, last.alternates);
        }

        [Theory]
        [InlineData(WeaponType.Shotgun, WeaponVariant.Green, 1000u, false)] // the shotgun's blue gun isn't owned
        [InlineData(WeaponType.Revolver, WeaponVariant.Red, 24u, false)]    // not enough money
        [InlineData(WeaponType.Revolver, WeaponVariant.Blue, 1000u, false)] // blue guns aren't sold
        [InlineData(WeaponType.Revolver, WeaponVariant.Red, 25u, true)]
        public void ABuyNeedsTheFamilysBlueGunAndTheMoney(WeaponType type, WeaponVariant variant, uint money, bool bought)
        {
            V1Config.WeaponProgression.Value = true;
            var body = PluginHost.SpawnV1();
            body.master.money = money;

            // At 24 money the red revolver is refused, and at 25 it is bought and leaves nothing.
            // Owning the blue gun is checked before the money.
            Assert.Equal(bought, Buy(body, Gun(type, variant)));

            Assert.Equal(bought ? money - 25u : money, body.master.money);
            // A gun is owned afterwards if it was bought, or if it is the blue revolver every
            // player starts with.
            Assert.Equal(bought || variant == WeaponVariant.Blue && type == WeaponType.Revolver, V1Arsenal.Owns(body.master, Gun(type, variant)));
        }

        [Theory]
        [InlineData(0f, 25)]  // no run: the base price
        [InlineData(0.5f, 25)] // clamped to a coefficient of 1
        [InlineData(2f, 59)]
        [InlineData(3f, 98)]
        public void ThePriceScalesWithTheStagesEntryDifficulty(float coefficient, int price)
        {
            // A zero coefficient skips starting a run, so there is no Stage.instance and PriceOf
            // falls back to the base price.
            if (coefficient > 0f)
            {
                StartRun();
                Stage.instance.entryDifficultyCoefficient = coefficient;
            }
            Assert.Equal(price, V1Arsenal.PriceOf(Gun(WeaponType.Nailgun, WeaponVariant.Red)));
        }

        [Fact]
        public void TheTerminalsEquipMessageEquipsUnequipsFlipsAndReorders()
        {
            V1Config.WeaponProgression.Value = false;
            var body = PluginHost.SpawnV1();
            var master = body.master;

            Assert.True(Equip(body, 1, WeaponVariant.Red, 1));  // alternate: the jackhammer
            Assert.True(V1Arsenal.AlternateEquipped(master, 1, WeaponVariant.Red));
            Assert.True(Equip(body, 1, WeaponVariant.Red, 0));  // back to the shotgun
            Assert.False(V1Arsenal.AlternateEquipped(master, 1, WeaponVariant.Red));
            Assert.True(Equip(body, 1, WeaponVariant.Blue, 2)); // unequip
            Assert.True(V1Arsenal.Unequipped(master, 1, WeaponVariant.Blue));
            Assert.True(Equip(body, 1, WeaponVariant.Blue, 0)); // equipped again
            Assert.True(Equip(body, 3, WeaponVariant.Blue, 1, move: true));
            // Moving the blue gun down by one swaps the first two entries, so the green gun now
            // comes first, as the slot's ids show.
            Assert.Equal(new[] { 1, 0, 2 }, V1Arsenal.Order(master, 3));
            Assert.Equal(new[] { "RailScrewdriver", "RailElectric", "RailMalicious" }, Slot(body, 3));

            // The green gun is already first, so a step of -1 would move it past the top.
            Assert.False(Equip(body, 3, WeaponVariant.Green, -1, move: true)); // past the top
        }

        [Fact]
        public void UnequippingTheLastGunOfASlotMovesV1ToTheNextSlotWithOne()
        {
            V1Config.WeaponProgression.Value = true;
            var body = PluginHost.SpawnV1();
            // Gives the blue nailgun so that slot 2 has a gun, while slot 1 stays empty.
            V1Arsenal.DebugGive(body.master, Gun(WeaponType.Nailgun, WeaponVariant.Blue));
            var weapons = body.GetComponent<V1WeaponController>();
            Assert.Equal(0, weapons.slot);

            Assert.True(Equip(body, 0, WeaponVariant.Blue, 2));
            // The slot switch happens as time passes, so the engine is run a little before
            // checking.
            Engine.Run(0.1f);

            Assert.Empty(Slot(body, 0));
            // Slot 1 holds nothing, so it is skipped and V1 lands in slot 2.
            Assert.Equal(2, weapons.slot);
            Assert.Equal("NailgunAttractor", weapons.active.id);
        }

        [Fact]
        public void TheFirstBodySendsItsSavedLoadoutOnceAndTheClientWritesBackWhatItGets()
        {
            V1Config.WeaponProgression.Value = true;
            V1Config.SavedLoadout.Value = "1,2,4"; // the slab revolver, order green-blue-red, red unequipped
            var body = PluginHost.SpawnV1();
            var master = body.master;
            // "prefs True" shows the preferences were received. The red unequip and the green
            // alternate from the saved value have been applied.
            Assert.Equal("owned [RevolverPiercer] alternates 1 orders 2 unequipped 4 prefs True", V1Arsenal.DebugDescribe(master));
            Assert.Equal(new[] { "SlabPiercer" }, Slot(body, 0));

            Assert.True(Equip(body, 0, WeaponVariant.Blue, 0));
            // The client writes the loadout it received back into the config, so the first value
            // changes from 1 to 0 after the equip.
            Assert.Equal("0,2,4", V1Config.SavedLoadout.Value);

            // Preferences sent again, as each later body of the run sends them: the server keeps its own.
            V1Config.SavedLoadout.Value = "0,0,0";
            V1Arsenal.SendPrefs(body);
            // The server already has preferences for this player and ignores the later ones, so
            // the config keeps what the server last sent.
            Assert.Equal("0,2,4", V1Config.SavedLoadout.Value);
        }

        /// <summary>
        /// Static, so ProperSaveCompat.Init runs only once per test process and its hooks are not
        /// added twice.
        /// </summary>
        static bool properSave;

        [Fact]
        public void ARunSaveKeepsTheGunsAndLoadingItGivesThemBack()
        {
            // The start hooks ProperSave only when it is loaded; the test host doesn't list it.
            if (!properSave) { ProperSaveCompat.Init(); properSave = true; }
            V1Config.WeaponProgression.Value = true;
            var body = PluginHost.SpawnV1();
            V1Arsenal.DebugGive(body.master, Gun(WeaponType.Shotgun, WeaponVariant.Blue));
            V1Arsenal.TryMove(body.master, 1, WeaponVariant.Blue, 1);

            var save = SaveFile.Gather();
            // The arsenal is saved under its own key in the modded data, including the shotgun
            // just given.
            Assert.Contains("ShotgunCoreEject", save.ModdedData["ROUK_V1Arsenal"]);

            // The finally clears the pending restore that loading sets, so bodies spawned in later
            // tests don't pick up this save.
            try
            {
                Loading.Load(save);
                StartRun();
                body = PluginHost.SpawnV1();

                // The new body gets back both owned guns and the moved order from the save.
                Assert.Equal("owned [RevolverPiercer,ShotgunCoreEject] alternates 0 orders 16 unequipped 0 prefs True", V1Arsenal.DebugDescribe(body.master));
                Assert.Equal(new[] { "ShotgunCoreEject" }, Slot(body, 1));
            }
            finally { V1Arsenal.SetPendingRestore(null); }
        }

        [Fact]
        public void TheProgressionToggleShowsWithV1AtCharacterSelectAndWritesTheSetting()
        {
            V1Config.WeaponProgression.Value = true;
            PluginHost.SpawnV1();
            var user = PluginHost.User.currentNetworkUser;
            // The finally resets the body preference so later tests don't start with Commando
            // chosen.
            try
            {
                var ready = TestWorld.Lobby(V1Content.survivorDef).readyButton;

                var toggle = ready.transform.parent.Find("ROUK_WeaponProgressionContainer").gameObject;
                // The toggle is inserted as the sibling directly before the ready button.
                Assert.Equal(ready.transform.GetSiblingIndex() - 1, toggle.transform.GetSiblingIndex());
                Assert.True(toggle.activeSelf);
                Assert.Equal("Weapon Progression", toggle.GetComponentInChildren<TMP_Text>().text);
                // The toggle carries no gamepad input events and no glyph, so it is driven only by
                // clicking.
                Assert.Empty(toggle.GetComponentsInChildren<HGGamepadInputEvent>(true));
                Assert.Null(toggle.transform.Find("GenericGlyph"));
                Assert.NotNull(Object.FindObjectOfType<Visuals.V1DisplaySwap>());

                // One click turns progression off and writes "0" into the matching console
                // variable.
                toggle.GetComponentInChildren<HGButton>().onClick.Invoke();
                Assert.False(V1Config.WeaponProgression.Value);
                Assert.Equal("0", RoR2.Console.instance.FindConVar("rouk_v1_weapon_progression").GetString());
                // The tutorial console variable still reads 1 after the click.
                Assert.Equal("1", RoR2.Console.instance.FindConVar("enable_tutorial").GetString());

                // Picking Commando, then stepping once, hides the toggle and removes V1's display
                // swap.
                user.bodyIndexPreference = BodyCatalog.Register(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion());
                Engine.Step();
                Assert.False(toggle.activeSelf);
                Assert.Null(Object.FindObjectOfType<Visuals.V1DisplaySwap>());
                Assert.Empty(Engine.Exceptions.Skip(thrown));
            }
            finally { user.bodyIndexPreference = BodyIndex.None; }
        }
    }
}
