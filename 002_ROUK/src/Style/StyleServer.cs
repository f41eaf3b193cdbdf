/*
 * Server-side scoring. A damage-dealt hook grades hits and kills by V1 players and sends them as
 * ClientStyleEvent messages, and only the client with authority over that body applies them to its
 * V1Style. A TakeDamage hook scales outgoing damage by the attacker's style multiplier.
 * Projectiles are tagged at Start with the owner's visible weapon index. A killed set, cleared at
 * each stage, lets each death score only once. Conducted sends a separate kind 3 event that
 * carries a strength.
 */
using System.Collections.Generic;
using System.Linq;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Net;
using ROUK.Weapons;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Style {
  internal struct ClientStyleEvent : INetMessage, ISerializableObject {
    /// <summary>
    /// Values for the coin field. Kind 3 is the conductor event, which uses amount instead of the
    /// hit fields.
    /// </summary>
    public const byte NoCoin = 0, Ricoshot = 1, CoinPunch = 2;

    public NetworkInstanceId owner;
    public byte kind;
    public string hitter;
    public bool boss;
    public bool weak;
    public byte coin;
    public float amount;
    public int weapon;

    /// <summary>
    /// Reads must mirror writes field for field, and boss, coin and weak are written in that order.
    /// </summary>
    public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(kind); w.Write(hitter); w.Write(boss); w.Write(coin); w.Write(weak); w.Write(amount); w.Write(weapon); }
    public void Deserialize(NetworkReader r) { owner = r.ReadNetworkId(); kind = r.ReadByte(); hitter = r.ReadString(); boss = r.ReadBoolean(); coin = r.ReadByte(); weak = r.ReadBoolean(); amount = r.ReadSingle(); weapon = r.ReadInt32(); }

    // Style only counts for yourself.
    public void OnReceived() {
      var obj = NetMessages.Find(owner);
      var body = obj ? obj.GetComponent<CharacterBody>() : null;
      // Dropped unless this peer has authority over a player body, so other peers ignore it.
      if (!body || !body.hasEffectiveAuthority || !body.isPlayerControlled) return;
      var style = obj.GetComponent<V1Style>();
      if (!style) return;

      if (kind == 3) style.Conductor(amount);
      else style.OnEvent(kind, hitter, boss, coin, weak, weapon);
    }
  }

  // Remembers which weapon fired a projectile.
  public class V1ShotWeapon : MonoBehaviour {
    /// <summary>
    /// -1 means no weapon was recorded.
    /// </summary>
    public int weaponIndex = -1;
  }

  /// <summary>Server-side scoring: turns damage reports into style events sent to the
  /// player involved. Also applies the style damage bonus.</summary>
  internal static class V1StyleServer {
    /// <summary>
    /// KIND_CONDUCT matches the 3 tested in ClientStyleEvent.OnReceived.
    /// </summary>
    const byte KIND_HIT = 0, KIND_KILL = 1, KIND_SELF = 2, KIND_CONDUCT = 3;

    // While set, every graded hit uses this hitter name.
    public static string hitterOverride;

    internal static bool selfDamage; // debug aid: suppresses self-damage events

    /// <summary>
    /// Victims already credited with a kill. A failed Add means the death has already been scored.
    /// </summary>
    static readonly HashSet<HealthComponent> killed = new HashSet<HealthComponent>();

    public static void Init() {
      GlobalEventManager.onServerDamageDealt += OnDamageDealt;

      On.RoR2.HealthComponent.TakeDamage += (orig, self, info) => {
        // attackers with blood damage hit harder by their style rank
        if (info != null && info.attacker && self && self.body
            && info.attacker != self.gameObject) {
          // Only attackers that carry V1StyleStats and blood damage are scaled, and self-hits were
          // excluded above.
          var stats = info.attacker.GetComponent<V1StyleStats>();
          if (stats && V1BloodPassives.HasBloodDamage(info.attacker))
            info.damage *= stats.DamageMultiplier;
        }

        orig(self, info);
      };

      // Cleared before the stage begins, so a kill is remembered only within one stage.
      On.RoR2.Run.BeginStage += (orig, self) => { killed.Clear(); orig(self); };

      // projectiles remember which weapon fired them
      On.RoR2.Projectile.ProjectileController.Start += (orig, self) => {
        orig(self);
        // Skips clients, projectiles with no owner and projectiles already tagged. The index is
        // the weapon visible when the projectile spawns.
        if (!NetworkServer.active || !self || !self.owner || self.GetComponent<V1ShotWeapon>()) return;

        var weapon = self.owner.GetComponent<V1WeaponController>();
        var def = weapon ? weapon.visibleWeapon : null;
        if (def != null) self.gameObject.AddComponent<V1ShotWeapon>().weaponIndex = def.index;
      };
    }

    static void OnDamageDealt(DamageReport report) {
      if (!NetworkServer.active || report == null) return;

      // A player taking a real hit (not a damage-over-time tick, at least 2% of max
      // health, not from itself) gets a self event.
      var victim = report.victimBody;
      // For example, a body with 500 max health needs at least 10 damage from one hit that is not
      // a damage-over-time tick.
      if (victim && victim.GetComponent<Movement.V1Motor>() && victim.networkIdentity
          && report.damageInfo != null && report.damageInfo.dotIndex == DotController.DotIndex.None
          && report.damageDealt >= victim.maxHealth * 0.02f
          && report.attackerBody != victim && !selfDamage)
        Send(victim, KIND_SELF, "", false, ClientStyleEvent.NoCoin, false);

      var attacker = report.attackerBody;
      // Only player-controlled V1 attackers with a network identity score. Hits on themselves or
      // on their own team never count.
      if (!attacker || !attacker.isPlayerControlled || !attacker.GetComponent<Movement.V1Motor>() || !attacker.networkIdentity) return;
      if (!victim || victim == attacker || report.victimTeamIndex == attacker.teamComponent.teamIndex) return;

      var health = report.victim;
      bool dead = health && !health.alive;
      // Later reports on a victim that is already dead return here, so each kill is sent only
      // once.
      if (dead && !killed.Add(health)) return;
      // Above 256 entries, the set prunes components that Unity reports as destroyed.
      if (killed.Count > 256) killed.RemoveWhere(h => !h);

      var damageInfo = report.damageInfo;
      bool boss = victim.isChampion || victim.isBoss;
      // CoinPunch is checked first, so a hit that carries both types counts as a punch.
      byte coin = damageInfo == null ? ClientStyleEvent.NoCoin
          : damageInfo.HasModdedDamageType(ItemCompat.CoinPunch) ? ClientStyleEvent.CoinPunch
          : damageInfo.HasModdedDamageType(ItemCompat.CoinShot) ? ClientStyleEvent.Ricoshot
          : ClientStyleEvent.NoCoin;
      bool weak = damageInfo != null && (damageInfo.damageType.damageType & DamageType.WeakPointHit) != 0; // weak-point hits
      string hitter = Hitter(damageInfo, attacker);
      // The same hitter name and weak flag are also passed to blood healing and to the blood
      // visuals.
      Send(attacker, dead ? KIND_KILL : KIND_HIT, hitter, boss, coin, weak, ShotWeapon(damageInfo));
      V1BloodHealing.OnHit(attacker, report, hitter, weak);
      Visuals.UkBlood.OnHit(attacker, report, hitter, weak, dead);
    }

    // index of the weapon that made the hit; -1 where the hit carries none
    static int ShotWeapon(DamageInfo info) {
      // drill hits count as the Rail Screwdriver
      if (info != null && (info.HasModdedDamageType(ItemCompat.Drill) || info.HasModdedDamageType(ItemCompat.DrillPunch))) {
        // Looked up by id on every drill hit. If the entry is missing, the inflictor's tag decides
        // instead.
        var rail = System.Linq.Enumerable.FirstOrDefault(WeaponCatalog.all, d => d.id == "RailScrewdriver");
        if (rail != null) return rail.index;
      }

      var attackerObject = info?.inflictor;
      var shot = attackerObject ? attackerObject.GetComponent<V1ShotWeapon>() : null;
      // Direct hits and untagged inflictors give -1.
      return shot ? shot.weaponIndex : -1;
    }

    static string Hitter(DamageInfo info, CharacterBody attacker) {
      // The first match wins, checked in this order: the override, the modded types, burn, other
      // damage-over-time ticks (an empty name), then the inflictor's components.
      if (!string.IsNullOrEmpty(hitterOverride)) return hitterOverride;

      if (info == null) return "weapon";

      if (info.HasModdedDamageType(ItemCompat.Drill)) return "drill";
      if (info.HasModdedDamageType(ItemCompat.DrillPunch)) return "drillpunch";
      if (info.HasModdedDamageType(ItemCompat.Punch)) return "punch";
      if (info.dotIndex == DotController.DotIndex.Burn || info.dotIndex == DotController.DotIndex.StrongerBurn) return "fire";
      if (info.dotIndex != DotController.DotIndex.None) return "";

      // no separate inflictor: the attacker's own weapon
      var inflictor = info.inflictor;
      if (!inflictor || inflictor == attacker.gameObject) return "weapon";
      if (inflictor.GetComponent<Projectiles.V1ChainsawState>() != null) return "chainsawprojectile";

      var bullet = inflictor.GetComponent<Projectiles.V1Bullet>();
      if (bullet) {
        var controller = inflictor.GetComponent<ProjectileController>();
        // A bullet from the free chainsaw prefab counts as a bounce, and this is checked before
        // sawblade and nail.
        if (controller && ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex) == Projectiles.V1Projectiles.chainsawFree) return "chainsawbounce";
        return bullet.sawblade ? "sawblade" : "nail";
      }

      if (inflictor.GetComponent<Projectiles.V1Zapper>()) return "zapper";

      var projectile = inflictor.GetComponent<ProjectileController>();
      if (projectile && ProjectileCatalog.GetProjectilePrefab(projectile.catalogIndex) == Projectiles.V1Projectiles.cannonball) return "cannonball";

      // Any other separate inflictor is graded as an explosion.
      return "explosion";
    }

    // Sends a conductor event of the given strength to a player.
    public static void Conducted(GameObject attacker, float strength) {
      var body = attacker ? attacker.GetComponent<CharacterBody>() : null;
      // Uses the same gate as damage events: the server only, and a player-controlled V1 body with
      // a network identity.
      if (!NetworkServer.active || !body || !body.isPlayerControlled || !body.GetComponent<Movement.V1Motor>() || !body.networkIdentity) return;

      NetMessages.Send(new ClientStyleEvent { owner = body.networkIdentity.netId, kind = KIND_CONDUCT, hitter = "", amount = strength }, false);
    }

    /// <summary>
    /// A null hitter is sent as an empty string.
    /// </summary>
    static void Send(CharacterBody owner, byte kind, string hitter, bool boss, byte coin, bool weak, int weapon = -1) {
      NetMessages.Send(new ClientStyleEvent {
        owner = owner.networkIdentity.netId, kind = kind, hitter = hitter ?? "",
        boss = boss, coin = coin, weak = weak, weapon = weapon,
      }, false);
    }
  }
}
