/*
 * Tests of the style meter, run on the shared host. Each test spawns V1 and steps the engine so
 * the meter component is attached. Hits go through HealthComponent.TakeDamage, so the server's
 * damage report grades them, and the rank is read from V1StyleStats on the body. The passive tests
 * skip grading: they send a ServerStyleRank message and then check money, damage and luck. Helpers
 * destroy the monsters and shot objects they create, so later tests in the collection start from a
 * clean world.
 */
using System.Linq;
using R2API;
using RoR2;
using ROUK.Common;
using ROUK.Net;
using ROUK.Style;
using ROUK.Weapons;
using UnityEngine;
using Xunit;

namespace ROUK.Tests
{
    /// <summary>The style meter: the server grades V1's hits, the meter ranks them, the rank drives the blood passives.</summary>
    [Collection("host")]
    public class StyleTests
    {
        /// <summary>
        /// Every test starts the plugin host first. The host collection keeps these tests from
        /// running in parallel with others that share it.
        /// </summary>
        public StyleTests() => PluginHost.Start();

        // V1 as the local player, one frame on so that its first-person view has put the meter on it.
        static (CharacterBody body, V1Style style) V1()
        {
            var body = PluginHost.SpawnV1();
            Engine.Step();
            return (body, body.GetComponent<V1Style>());
        }

        static HealthComponent Beetle(bool boss = false)
        {
            var body = TestWorld.Monster(Vector3.zero);
            // Setting isBoss before the step makes the kill count as a boss kill, which the 180
            // points of KillABoss depend on.
            body.isBoss = boss;
            Engine.Step();
            return body.healthComponent;
        }

        // A hit as the game deals it; the server's damage report grades it.
        static void Hit(Component attacker, HealthComponent victim, float damage, int weapon = -1, bool weak = false, bool ricoshot = false)
        {
            GameObject shot = null;
            // A negative weapon index, the default, sends the hit with a null inflictor, so it
            // carries no V1ShotWeapon.
            if (weapon >= 0)
            {
                shot = new GameObject("Shot");
                shot.AddComponent<V1ShotWeapon>().weaponIndex = weapon;
            }
            // The hit lands at the victim's own position, with a proc coefficient of 1 as a normal
            // landed shot has.
            var info = new DamageInfo { attacker = attacker.gameObject, inflictor = shot, damage = damage, procCoefficient = 1f, position = victim.transform.position };
            if (weak) info.damageType |= DamageType.WeakPointHit;
            if (ricoshot) info.AddModdedDamageType(ItemCompat.CoinShot);
            victim.TakeDamage(info);
            // The shot object is removed right after the hit so inflictors never pile up across
            // calls. When no weapon was given it is null, and Unity's bool conversion skips the
            // destroy.
            if (shot) Object.DestroyImmediate(shot);
        }

        // A boss killed by a weak-point ricoshot: (15 + 50) x 2 + 50 = 180 points, rank 1.
        static void KillABoss(CharacterBody v1)
        {
            var boss = Beetle(boss: true);
            // 1000 damage outkills the beetle, and the weak-point and ricoshot flags add the
            // bonuses in the points sum above.
            Hit(v1, boss, 1000f, weak: true, ricoshot: true);
            Object.DestroyImmediate(boss.gameObject);
        }

        /// <summary>
        /// This is the rank as the server holds it, read from V1StyleStats rather than from the
        /// client's meter.
        /// </summary>
        static int ServerRank(CharacterBody body) => body.GetComponent<V1StyleStats>().rank;

        [Fact]
        public void V1sKillsClimbTheRankOnTheServerAndRaiseItsArmor()
        {
            var (body, style) = V1();
            Assert.NotNull(style);
            Assert.Equal(0, ServerRank(body));
            float armor = body.armor;

            for (int i = 0; i < 3; i++) KillABoss(body);
            Engine.Step();
            Engine.Step();

            Assert.Equal(3, ServerRank(body));
            // Armor grows linearly with rank, 35 at the top rank 7. Rank 3 therefore adds 35 × 3/7
            // = 15 over the starting armor.
            Assert.Equal(armor + 35f * 3f / 7f, body.armor, 3);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void PointsFallAwayOverTime()
        {
            var (body, _) = V1();
            KillABoss(body);
            Engine.Step();
            Assert.Equal(1, ServerRank(body));

            // Five seconds of decay drain the 180 points of a single boss kill back below rank 1.
            Engine.Run(5f);
            Assert.Equal(0, ServerRank(body));
        }

        [Fact]
        public void AnEnemysShotHurtsV1AndCostsItsStyle()
        {
            var (body, _) = V1();
            KillABoss(body);
            Engine.Step();
            Assert.Equal(1, ServerRank(body));
            float health = body.healthComponent.health;

            var beetle = TestWorld.Monster(body.corePosition + Vector3.forward * 10f);
            Engine.Step();
            // Forcing the beetle's Weapon state machine into ShootAt aims a real enemy shot at
            // V1's core. The two steps let it fire and land.
            EntityStateMachine.FindByCustomName(beetle.gameObject, "Weapon").SetNextState(new ShootAt { at = body.corePosition });
            Engine.Step();
            Engine.Step();
            Assert.True(body.healthComponent.health < health);
            // Being hurt drops the rank from 1 back to 0.
            Assert.Equal(0, ServerRank(body));
            Object.DestroyImmediate(beetle.gameObject);
        }

        [Fact]
        public void AGunUsedOverAndOverGoesStaleWhileTheOthersFreshen()
        {
            var (body, style) = V1();
            WeaponDef a = WeaponCatalog.all[0], b = WeaponCatalog.all[1];
            var beetle = Beetle();
            // The huge health pool keeps the beetle alive through all ten one-damage hits, so
            // freshness is measured without any kill points.
            beetle.health = 1e6f;

            for (int i = 0; i < 5; i++) Hit(body, beetle, 1f, weapon: a.index);
            // An unused weapon reads freshness 1. Five hits with a should bring a below 0.9 while
            // b stays at 1.
            float stale = style.DebugFreshness(a);
            Assert.True(stale < 0.9f, $"freshness {stale}");
            Assert.Equal(1f, style.DebugFreshness(b));

            for (int i = 0; i < 5; i++) Hit(body, beetle, 1f, weapon: b.index);
            // Switching to b restores some of a's freshness and starts wearing b down.
            Assert.True(style.DebugFreshness(a) > stale);
            Assert.True(style.DebugFreshness(b) < 1f);
            Object.DestroyImmediate(beetle.gameObject);
        }

        // The passive picked at character select, and the rank the meter reports to the server.
        static (CharacterBody body, CharacterMaster master) V1With(string passive, int rank)
        {
            var (body, _) = V1();
            // Replacing the base skill in the blood-passive slot matches a pick at character
            // select.
            body.GetComponent<SkillLocator>().FindSkill(V1BloodPassives.SlotName)
                .SetBaseSkill(ContentAddition.SkillDefs.Single(d => d.skillName == passive));
            // ServerStyleRank sets the server's rank directly, with no hits graded. The step
            // delivers it before the caller checks anything.
            NetMessages.Send(new ServerStyleRank { body = body.networkIdentity.netId, rank = rank });
            Engine.Step();
            return (body, body.master);
        }

        [Theory]
        [InlineData("V1BloodMoney", 0, 40u)]
        [InlineData("V1BloodMoney", 7, 60u)]
        [InlineData("V1BloodHealing", 7, 40u)]
        public void BloodMoneyPaysMoreByRank(string passive, int rank, uint paid)
        {
            var (_, master) = V1With(passive, rank);
            // Money is zeroed first, so the total is exactly what GiveMoney(40) paid. That is 40
            // at rank 0, 40 × 1.5 = 60 at rank 7, and 40 when another passive is chosen.
            master.money = 0;
            master.GiveMoney(40, false);
            Assert.Equal(paid, master.money);
        }

        [Theory]
        [InlineData("V1BloodDamage", 0, 10f)]
        [InlineData("V1BloodDamage", 7, 15f)]
        [InlineData("V1BloodHealing", 7, 10f)]
        public void BloodDamageHitsHarderByRank(string passive, int rank, float dealt)
        {
            var (body, _) = V1With(passive, rank);
            var beetle = Beetle();
            float before = beetle.health;
            Hit(body, beetle, 10f);
            // A 10-damage hit takes 10 health normally and 15 (×1.5) with blood damage at rank 7,
            // compared to three decimal places.
            Assert.Equal(dealt, before - beetle.health, 3);
            Object.DestroyImmediate(beetle.gameObject);
        }

        [Theory]
        [InlineData("V1BloodOmen", 0, 0f)]
        [InlineData("V1BloodOmen", 7, 1f)]
        [InlineData("V1BloodMoney", 7, 0f)]
        public void BloodOmenAddsLuckAtTheTopRank(string passive, int rank, float luck)
        {
            var (body, master) = V1With(passive, rank);
            // Stats are recalculated so the passive's luck has been applied before master.luck is
            // read. Only blood omen at rank 7 gives 1.
            body.RecalculateStats();
            Assert.Equal(luck, master.luck);
        }
    }
}
