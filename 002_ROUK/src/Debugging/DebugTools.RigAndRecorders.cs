/*
 * Supplies the debug harness with small formatting helpers, predicates, factories for weapon and
 * monster entity states, and nested helper objects that carry test state. TestRig holds the body,
 * skill locator, weapon controller, look direction and the home and enemy spots for a run. Its
 * hook handlers write hit counts and blast descriptions into fields of the owning DebugTools
 * instance, and its coroutines set up a weapon scenario, fire, and log what happened. Each
 * recorder and probe class wraps one list or value, which its Add or Describe method fills or
 * reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EntityStates;
using ROUK.Hook;
using ROUK.Projectiles;
using ROUK.Style;
using ROUK.Weapons;
using ROUK.Weapons.States;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using TMPro;
using UnityEngine;
namespace ROUK.Debugging {
  internal partial class DebugTools : MonoBehaviour {
    /// <summary>
    /// Radius is reported as -1 for any collider that is not a SphereCollider, and only the x
    /// component of the world scale is shown, so non-uniform scale is not visible here.
    /// </summary>
    static string DescribeCollider(Collider c) {
      return string.Format("{0} on {1} r={2:F2} scale {3:F2} trigger={4}",
        c.GetType().Name, c.name, c is SphereCollider sphere ? sphere.radius : -1f, c.transform.lossyScale.x, c.isTrigger);
    }
    /// <summary>
    /// Uses the default float formatting with no fixed decimals, so 0.25 becomes "25%".
    /// </summary>
    static string Percent(float d) => (d * 100f).ToString() + "%";
    /// <summary>
    /// Each call builds a new state object, so one factory can be passed as a
    /// Func&lt;EntityState&gt; and invoked for every shot without reusing an instance.
    /// </summary>
    static EntityState FireElectricState() => new RailcannonStates.FireElectric();
    static EntityState FireScrewdriverState() => new RailcannonStates.FireScrewdriver();
    static EntityState FireMaliciousState() => new RailcannonStates.FireMalicious();
    static string Vector1(Vector3 o) => o.ToString("F1");
    /// <summary>
    /// The local player's camera, or the aim origin of the local body when no camera follows it.
    /// </summary>
    static Vector3 EyePosition() {
      // With no local body the camera-based position is used instead of searching the rigs.
      var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
      if (!body) return CameraPosition();
      // The first rig that targets this body and has a scene camera wins; rigs without a scene
      // camera are skipped.
      foreach (var rig in CameraRigController.readOnlyInstancesList) {
        if (rig && rig.target == body.gameObject && rig.sceneCam) {
          return rig.sceneCam.transform.position;
        }
      }
      return body.aimOrigin;
    }
    /// <summary>
    /// Hook for IsKeyDownAuthority: any Loader FireHook state reports its key as held, and every
    /// other state gets the original answer.
    /// </summary>
    static bool HoldHookKey(On.EntityStates.BaseSkillState.orig_IsKeyDownAuthority orig, BaseSkillState self) {
      return self is EntityStates.Loader.FireHook || orig(self);
    }
    static string DescribeBox(BoxCollider b) => string.Format("{0} world {1:F2}", b.name, b.bounds.size);
    static string SkinnedSize(SkinnedMeshRenderer r) => r.bounds.size.ToString("F2");
    static float HitDistance(RaycastHit h) => h.distance;
    static string DescribeAudio(AudioSource a) {
      return string.Format("{0}(p{1:F1} v{2:F2} loop={3})", a.clip.name, a.pitch, a.volume, a.loop);
    }
    /// <summary>
    /// Only a playing, non-looping source with a clip counts, so looped ambience is excluded.
    /// </summary>
    static bool IsOneShot(AudioSource a) => a.isPlaying && a.clip && !a.loop;
    static string ClipName(AudioSource a) => a.clip.name;
    static string SkinnedHeight(SkinnedMeshRenderer r) => r.name + "=" + r.bounds.size.y.ToString("F1");
    static string SkinnedBounds(SkinnedMeshRenderer r) => r.name + "=" + r.bounds.size.ToString("F1");
    static bool IsImportButton(MPButton b) => b.name.Contains("Import ULTRAKILL");
    static string TextOf(TextMeshProUGUI x) => x.text;
    static string ButtonName(MPButton b) => b.name;
    /// <summary>
    /// Null-conditional reads let a report without damage info print blanks instead of throwing,
    /// and a missing inflictor prints "-".
    /// </summary>
    static void LogDeath(DamageReport r) {
      Log(string.Format("DEATH {0} godMode={1} attacker={2} inflictor={3} damage={4:F0} type={5} rejected={6}\n{7}",
        r.victimBody?.name,
        r.victim ? r.victim.godMode : false,
        r.attackerBody?.name,
        r.damageInfo?.inflictor ? r.damageInfo.inflictor.name : "-",
        r.damageInfo?.damage,
        r.damageInfo?.damageType.damageType,
        r.damageInfo?.rejected,
        r.victimBody && !r.attackerBody ? "" : ""));
    }
    /// <summary>
    /// The Unity bool conversion makes a destroyed coin count as not live, as well as one already
    /// consumed.
    /// </summary>
    static bool IsLiveCoin(V1Coin c) => c && !c.consumed;
    static EntityState RevolverFire() => new RevolverStates.Fire();
    static EntityState RevolverSlabFire() => new RevolverStates.Fire { slab = true };
    /// <summary>
    /// Relies on Unity's implicit bool, which is false for a destroyed rocket even when the
    /// reference is not null.
    /// </summary>
    static bool RocketExists(V1Rocket r) => r;
    /// <summary>
    /// Returns null when the rocket has no ProjectileDamage component; otherwise damage is rounded
    /// to whole units.
    /// </summary>
    static string RocketDamage(V1Rocket r) => r.GetComponent<ProjectileDamage>()?.damage.ToString("F0");
    static EntityState JellyNovaState() => new EntityStates.JellyfishMonster.JellyNova();
    static EntityState ChargeMegaNovaState() => new EntityStates.VagrantMonster.ChargeMegaNova();
    /// <summary>
    /// Matches the state machine by its exact custom name, so case or spacing differences do not
    /// match.
    /// </summary>
    static bool IsWeaponMachine(EntityStateMachine e) => e.customName == "Weapon";
    static bool IsBodyMachine(EntityStateMachine e) => e.customName == "Body";
    /// <summary>
    /// Plain substring test on "r=0"; the number that follows is not parsed.
    /// </summary>
    static bool HasRadius(string b) => !b.Contains("r=0");
    /// <summary>
    /// Walks up i parents and stops early if the chain ends. With i = 0 it returns tp's own name,
    /// with i = 2 the grandparent's, and "-" once there is no transform left.
    /// </summary>
    static string AncestorName(Transform tp, int i) {
      var t = tp;
      for (var n = 0; n < i && t; n++) {
        t = t.parent;
      }
      return t ? t.name : "-";
    }
    /// <summary>
    /// Holds what one test scenario needs and reaches back into its DebugTools owner for the dummy,
    /// hit counters and blast list.
    /// </summary>
    sealed class TestRig {
      public DebugTools owner;
      public CharacterBody body;
      public SkillLocator sl;
      public Vector3 look;
      public V1WeaponController w;
      public Vector3 home;
      public EntityStateMachine weaponMachine;
      public Vector3 foeSpot;
      /// <summary>
      /// Counts only damage aimed at the current dummy, and counts it before the original
      /// processing runs, so a hit is tallied whatever that processing then does with it.
      /// </summary>
      internal void CountDummyHits(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent hc, DamageInfo info) {
        if (owner.dummy && hc == owner.dummy.healthComponent) {
          owner.dummyHits = owner.dummyHits + 1;
          owner.dummyDamage = owner.dummyDamage + info.damage;
        }
        orig(hc, info);
      }
      /// <summary>
      /// Every blast is recorded with its radius and base damage before it fires, whoever owns it.
      /// </summary>
      internal BlastAttack.Result LogBlast(On.RoR2.BlastAttack.orig_Fire orig, BlastAttack self) {
        owner.blasts.Add(string.Format("r={0:F1} dmg={1:F0}", self.radius, self.baseDamage));
        return orig(self);
      }
      /// <summary>
      /// Each fixed step resets position and velocity; the loop ends once the body is destroyed or
      /// dead, or once the owner's dummy points at another body.
      /// </summary>
      internal IEnumerator PinBody(CharacterBody b, Vector3 p) {
        while (b && b.healthComponent.alive && owner.dummy == b) {
          b.characterMotor.Motor.SetPosition(p, true);
          b.characterMotor.velocity = Vector3.zero;
          yield return new WaitForFixedUpdate();
        }
      }
      internal string ChargeSummary() {
        return string.Format("coins {0}, magnets {1}, heatsinks {2}", w.charges.MaxStock(WeaponCharges.Pool.Coins),
          w.charges.MaxStock(WeaponCharges.Pool.Magnets), w.charges.MaxStock(WeaponCharges.Pool.Heatsinks));
      }
      /// <summary>
      /// Fired at zero speed so the coin stays where it appears. The last entry of V1Coin.instances
      /// is taken as the coin just fired, and it is only handed to HoldCoin when that entry exists.
      /// </summary>
      internal V1Coin SpawnCoin(Vector3 at, FieldInfo velocityField) {
        ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
          projectilePrefab = V1Projectiles.coin, position = at, rotation = Quaternion.identity,
          owner = body.gameObject, damage = 0f, useSpeedOverride = true, speedOverride = 0f });
        var coin = V1Coin.instances.LastOrDefault();
        if (coin) {
          owner.StartCoroutine(owner.HoldCoin(coin, velocityField));
        }
        return coin;
      }
      internal int PrimaryBuffs() => body.GetBuffCount(DLC2Content.Buffs.IncreasePrimaryDamageBuff);
      /// <summary>
      /// All primary-damage buffs are stripped first, so the count logged at the end reflects only
      /// this charge. With hold = 2 the whole run takes about 1 + 2 + 0.8 = 3.8 seconds.
      /// </summary>
      internal IEnumerator ChargeSecondary(string id, float hold, string label) {
        while (body.GetBuffCount(DLC2Content.Buffs.IncreasePrimaryDamageBuff) > 0) {
          body.RemoveBuff(DLC2Content.Buffs.IncreasePrimaryDamageBuff);
        }
        w.debugWeapon = FindWeapon(id);
        w.charges.RefillAll();
        // This weapon also starts from zero heat so earlier firing does not cut the charge short.
        if (id == "NailgunOverheat") {
          w.nailHeat = 0f;
        }
        yield return new WaitForSeconds(1f);
        // The secondary stays held for exactly the hold time, then is released before the result
        // is read.
        holdSecondary = true;
        sl.secondary.ExecuteIfReady();
        yield return new WaitForSeconds(hold);
        holdSecondary = false;
        yield return new WaitForSeconds(0.8f);
        Log(string.Format("R luminous, {0}: {1} charge(s)", label, PrimaryBuffs()));
      }
      internal bool IsTestV1Bar(HealthBar b) => b.source == owner.testV1.healthComponent;
      internal string DescribeSkill(GenericSkill g) {
        return string.Format("{0}[{1}] {2} = {3} of {4}", g.skillName, sl.FindSkillSlot(g), g.loadoutTitleToken,
          g.skillDef ? g.skillDef.skillName : "-",
          g.skillFamily ? string.Join("/", g.skillFamily.variants.Select(v => v.skillDef.skillName)) : "-");
      }
      /// <summary>
      /// A hook without a ProjectileController yields null, which never equals the body object, so
      /// it is not owned.
      /// </summary>
      internal bool OwnsHook(SpikedWhiplash h) => h.GetComponent<ProjectileController>()?.owner == body.gameObject;
      /// <summary>
      /// Yaw of the rocket relative to the look direction in whole degrees; the rocket's heading is
      /// flattened onto the horizontal plane before measuring.
      /// </summary>
      internal string RocketHeading(V1Rocket r) {
        return Vector3.SignedAngle(look, Vector3.ProjectOnPlane(r.transform.forward, Vector3.up), Vector3.up).ToString("F0");
      }
      /// <summary>
      /// Needs coins of at least 1, because spots[0] and the last spot are read. The steps clear
      /// old coins, hang new ones, age them in place, optionally add a rocket or core, make sure a
      /// dummy exists, fire, then log and clean up.
      /// </summary>
      internal IEnumerator RunCoinTest(string label, string gun, Func<EntityState> fire, int coins, float age, bool withRocket, bool withCore) {
        w.debugWeapon = FindWeapon(gun);
        w.charges.RefillAll();
        yield return new WaitForSeconds(0.9f);
        // Existing coins are destroyed so the snapshot below only holds coins from this run.
        foreach (var coin in V1Coin.instances.ToList()) {
          if (coin) {
            UnityEngine.Object.Destroy(coin.gameObject);
          }
        }
        // Destroy takes effect at the end of the frame, so one frame passes before new coins are
        // hung.
        yield return null;
        for (var i = 0; i < coins; i++) {
          // Coins are staggered forward and up: coin 0 at 5 units ahead and 3 up, coin 1 at 7
          // ahead and 4 up, and so on.
          owner.HangCoin(EyePosition() + look * (5f + i * 2f) + Vector3.up * (3f + i));
        }
        // Two physics steps let the new coins settle before their positions are captured.
        yield return new WaitForFixedUpdate();
        yield return new WaitForFixedUpdate();
        var spots = new Vector3[coins];
        var hung = V1Coin.instances.ToList();
        var start = Time.time;
        for (var i = 0; i < hung.Count && i < coins; i++) {
          spots[i] = hung[i].transform.position;
        }
        // Coins are held still for the given age, and the body faces the first coin with zero
        // velocity.
        while (Time.time - start < age) {
          for (var i = 0; i < hung.Count && i < coins; i++) {
            if (hung[i]) {
              hung[i].GetComponent<V1Ballistic>()?.HoldAt(spots[i]);
              hung[i].transform.position = spots[i];
            }
          }
          FaceCamera(spots[0] - EyePosition());
          body.characterMotor.velocity = Vector3.zero;
          yield return null;
        }
        // Rockets are frozen and one is fired 3 units past the first coin along the look direction
        // at speed 60.
        if (withRocket) {
          w.rocketsFrozen = true;
          V1Rocket.SetFrozen(body.gameObject, true);
          ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
            projectilePrefab = V1Projectiles.rocket, position = spots[0] + look * 3f, rotation = Quaternion.LookRotation(look),
            owner = body.gameObject, damage = 1f, useSpeedOverride = true, speedOverride = 60f });
        }
        // The core starts one unit above the rocket spot at a near-zero speed, so it stays close
        // to the coins.
        if (withCore) {
          ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
            projectilePrefab = V1Projectiles.core, position = spots[0] + look * 3f + Vector3.up, rotation = Quaternion.identity,
            owner = body.gameObject, damage = 1f, useSpeedOverride = true, speedOverride = 0.1f });
        }
        // For 0.12 seconds after launch the coins are pinned again, so the new projectiles cannot
        // push them off their spots.
        if (withRocket | withCore) {
          var launched = Time.time;
          while (Time.time - launched < 0.12f) {
            for (var i = 0; i < hung.Count && i < coins; i++) {
              if (hung[i]) {
                hung[i].transform.position = spots[i];
              }
            }
            yield return null;
          }
        }
        // Rocket count, live coins and whether the first coin splits are all read before the shot,
        // so the log compares before and after.
        var rocketsBefore = V1Rocket.instances.Count;
        var liveCoins = V1Coin.instances.Count(c => c && !c.consumed);
        var charged = hung.Count > 0 && hung[0] && hung[0].splits;
        // A missing or dead dummy is replaced by a pinned Lemurian at the enemy spot, with a
        // second's wait for it to appear.
        if (!owner.dummy || !owner.dummy.healthComponent.alive) {
          owner.dummy = owner.Summon("LemurianMaster", foeSpot, true);
          owner.StartCoroutine(owner.HoldDummy(foeSpot));
          yield return new WaitForSeconds(1f);
        }
        yield return new WaitForFixedUpdate();
        var lastCoin = spots[spots.Length - 1];
        var distance = Vector3.Distance(lastCoin, owner.dummy.corePosition);
        // Sight is tested only against world geometry, with triggers ignored, from the last coin
        // to the dummy's core.
        var inSight = !Physics.Linecast(lastCoin, owner.dummy.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        // Counters reset just before firing so only this shot's hits and blasts are logged.
        owner.dummyHits = 0;
        owner.dummyDamage = 0f;
        owner.blasts.Clear();
        weaponMachine.SetInterruptState(fire(), InterruptPriority.PrioritySkill);
        var shot = Time.time;
        // For half a second only unconsumed coins are pinned, so a coin the shot uses is free to
        // move.
        while (Time.time - shot < 0.5f) {
          FaceCamera(spots[0] - EyePosition());
          for (var i = 0; i < hung.Count && i < coins; i++) {
            if (hung[i] && !hung[i].consumed) {
              hung[i].transform.position = spots[i];
            }
          }
          yield return null;
        }
        Log(string.Format("T {0}: enemy {1:F0}m from the last coin, in sight={2}; coins={3} charged={4} hits on enemy={5} rockets {6}->{7} blasts=[{8}]",
          label, distance, inSight, liveCoins, charged, owner.dummyHits, rocketsBefore, V1Rocket.instances.Count, string.Join("; ", owner.blasts)));
        // Rockets are unfrozen before every rocket and coin is destroyed, and the body is sent
        // back home.
        V1Rocket.SetFrozen(body.gameObject, false);
        w.rocketsFrozen = false;
        foreach (var rocket in V1Rocket.instances.ToList()) {
          if (rocket) {
            UnityEngine.Object.Destroy(rocket.gameObject);
          }
        }
        foreach (var coin in V1Coin.instances.ToList()) {
          if (coin) {
            UnityEngine.Object.Destroy(coin.gameObject);
          }
        }
        yield return owner.Home(home, look);
      }
    }
    sealed class ChainsawRecorder {
      public List<string> clips;
      public List<string> events;
      public float tEv;
      public float K;
      public PointRecorder scoring;
      internal void AddClip(string c, float p) => clips.Add(string.Format("{0}@{1:F2}", c, p));
      /// <summary>
      /// Event times are seconds since tEv with two decimals.
      /// </summary>
      internal void AddEvent(string e) => events.Add(string.Format("{0:F2} {1}", Time.time - tEv, e));
      internal V1ChainsawState FireChainsaw() {
        var rig = scoring.rig;
        // Snapshot of the saws that already exist, so the new one can be told apart. Launch speed
        // is 105 × K × 0.5, which gives 52.5 when K is 1.
        var before = UnityEngine.Object.FindObjectsOfType<V1ChainsawState>();
        ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
          projectilePrefab = V1Projectiles.chainsaw, position = EyePosition() + rig.look * 0.5f, rotation = Quaternion.LookRotation(rig.look),
          owner = rig.body.gameObject, damage = rig.body.damage, force = 200f, useSpeedOverride = true, speedOverride = 105f * K * 0.5f });
        // The saw just fired is the one that was not there before.
        return UnityEngine.Object.FindObjectsOfType<V1ChainsawState>().FirstOrDefault(s => !before.Contains(s));
      }
    }
    sealed class LineRecorder {
      public List<string> lines;
      internal void Add(string text) => lines.Add(text);
    }
    sealed class ShakeRecorder {
      public float shook;
      /// <summary>
      /// Only the largest amplitude seen is kept; shook starts at 0, so negative values never
      /// replace it.
      /// </summary>
      internal void Add(float a) => shook = Mathf.Max(shook, a);
    }
    sealed class SprintBinding {
      public Rewired.InputAction sprint;
      internal bool IsSprint(Rewired.ActionElementMap m) => m.actionId == sprint.id;
      /// <summary>
      /// Any binding that is neither sprint nor one of the V1 actions counts as another game
      /// action.
      /// </summary>
      internal bool IsOtherGameAction(Rewired.ActionElementMap x) => x.actionId != sprint.id && !V1Keybinds.IsV1Action(x.actionId);
    }
    sealed class TimeRecorder {
      public List<string> times;
      public float t0;
      /// <summary>
      /// Each line is prefixed with seconds since t0, for example "1.25s text".
      /// </summary>
      internal void Add(string text) => times.Add(string.Format("{0:F2}s {1}", Time.time - t0, text));
    }
    sealed class PointRecorder {
      public List<string> points;
      public TestRig rig;
      /// <summary>
      /// Entries read as id, a plus sign, then the points, such as "Kill+100".
      /// </summary>
      internal void Add(int pts, string id) => points.Add(id + "+" + pts.ToString());
    }
    sealed class CircleRecorder {
      public List<string> circle;
      /// <summary>
      /// A null text is stored as an empty string, so the list holds no null entries.
      /// </summary>
      internal void Add(string text) => circle.Add(text ?? "");
    }
    sealed class MaterialProbe {
      public MaterialPropertyBlock block;
      internal string Describe(MeshRenderer r) {
        r.GetPropertyBlock(block);
        var mat = r.sharedMaterial;
        // Each alpha prints "-" when the material is missing or lacks that property, instead of
        // throwing.
        return r.name + " " + mat?.name + " [" + mat?.shader?.name + "] color a "
          + (!mat || !mat.HasProperty("_Color") ? "-" : mat.color.a.ToString("F2"))
          + " tint a " + (!mat || !mat.HasProperty("_TintColor") ? "-" : mat.GetColor("_TintColor").a.ToString("F2"));
      }
    }
    sealed class FreshnessProbe {
      public List<WeaponDef> tracked;
      public V1Style style;
      internal string Describe() {
        // One "id=value" pair per tracked weapon, freshness to two decimals, separated by spaces.
        return string.Join(" ", tracked.Select(d => string.Format("{0}={1:F2}", d.id, style.DebugFreshness(d))));
      }
    }
    sealed class WriteTimeFilter {
      public DateTime started;
      /// <summary>
      /// Strictly newer only: a file last written at exactly the start time is not counted.
      /// </summary>
      internal bool IsNewer(string f) => File.GetLastWriteTime(f) > started;
    }
  }
}
