using ROUK.Net;
using ROUK.Weapons;
using RoR2;
using UnityEngine;

namespace ROUK.Style {
  // The local player's style meter. Hits and kills (graded by the server, see ClientStyleEvent) earn
  // points, being hit costs some, and the points drain away over time, the faster the higher the
  // rank. The rank, 0 to V1StyleStats.TopRank, goes to the server whenever it changes.
  //
  // A gun used over and over goes stale and earns less (down to half); the others freshen up as it
  // is used, and all of them with time (up to one and a half).
  public class V1Style : MonoBehaviour {
    // Where ranks 1 to 7 begin; the meter stops a little above the last.
    static readonly float[] rankStarts = { 100f, 250f, 450f, 700f, 1000f, 1350f, 1750f };
    const float MaxPoints = 2100f;
    const float DrainBase = 10f, DrainPerRank = 10f;   // points per second
    const float KillPoints = 50f;
    const float WeakMultiplier = 1.5f, BossMultiplier = 2f;
    const float RicoshotPoints = 50f, CoinPunchPoints = 100f;
    const float HitCost = 150f;
    const float ConductorPoints = 15f;                  // per spark
    const float BoostPoints = 60f;
    // Freshness runs 0 (stale) to 1 (fresh); the multiplier is 0.5 + freshness.
    const float UseCost = 0.002f, OthersRecover = 0.001f; // per point earned
    const float TimeRecover = 0.02f;                    // per second

    CharacterBody body;
    float points;
    int rank = -1;
    float[] freshness;

    public static void Ensure(CharacterBody body) {
      if (!body || body.GetComponent<V1Style>()) return;
      body.gameObject.AddComponent<V1Style>();
    }

    void Awake() => body = GetComponent<CharacterBody>();

    // kind 0 a hit, 1 a kill, 2 the player was hit.
    public void OnEvent(byte kind, string hitter, bool boss, byte coin, bool weak, int weapon) {
      if (kind == 2) {
        points = Mathf.Max(0f, points - HitCost);
        return;
      }
      float pts = HitPoints(hitter) * (weak ? WeakMultiplier : 1f);
      if (kind == 1) pts += KillPoints;
      if (boss) pts *= BossMultiplier;
      if (coin == ClientStyleEvent.Ricoshot) pts += RicoshotPoints;
      else if (coin == ClientStyleEvent.CoinPunch) pts += CoinPunchPoints;
      Add(pts, weapon, hitter);
    }

    // Nails set off by the conductor, counted in sparks.
    public void Conductor(float amount) => Add(ConductorPoints * Mathf.Max(0f, amount), -1, "conductor");

    // A punch-boosted shotgun shot that hits.
    public void ProjectileBoost() => Add(BoostPoints, -1, "boost");

    public float DebugFreshness(WeaponDef def) {
      Fill();
      return def != null && def.index >= 0 && def.index < freshness.Length ? freshness[def.index] : 1f;
    }

    // Many-a-second hitters (nails, drill, fire) are worth little each.
    static float HitPoints(string hitter) {
      switch (hitter) {
        case "": return 0f;
        case "weapon": return 10f;
        case "punch": return 25f;
        case "drill": return 2f;
        case "drillpunch": return 40f;
        case "fire": return 2f;
        case "chainsawprojectile": return 10f;
        case "chainsawbounce": return 20f;
        case "sawblade": return 6f;
        case "nail": return 3f;
        case "zapper": return 4f;
        case "cannonball": return 40f;
        case "explosion": return 15f;
        case "chargeback": return 60f;
        default: return 5f;
      }
    }

    void Fill() {
      if (freshness != null && freshness.Length == WeaponCatalog.all.Count) return;
      var old = freshness;
      freshness = new float[WeaponCatalog.all.Count];
      for (int i = 0; i < freshness.Length; i++) freshness[i] = old != null && i < old.Length ? old[i] : 1f;
    }

    // Each award, in whole points, with what earned it (for the debug auto test).
    internal static System.Action<int, string> debugPoints;

    void Add(float pts, int weapon, string id) {
      if (pts <= 0f) return;
      Fill();
      if (weapon >= 0 && weapon < freshness.Length) {
        pts *= 0.5f + freshness[weapon];
        // the gun that scored goes stale by what it earned, the others freshen by half that
        for (int i = 0; i < freshness.Length; i++)
          freshness[i] = Mathf.Clamp01(freshness[i] + (i == weapon ? -UseCost : OthersRecover) * pts);
      }
      points = Mathf.Min(MaxPoints, points + pts);
      debugPoints?.Invoke(Mathf.RoundToInt(pts), id);
    }

    void Update() {
      float dt = Time.deltaTime;
      Fill();
      for (int i = 0; i < freshness.Length; i++) freshness[i] = Mathf.Min(1f, freshness[i] + TimeRecover * dt);

      int now = 0;
      while (now < rankStarts.Length && points >= rankStarts[now]) now++;
      points = Mathf.Max(0f, points - (DrainBase + DrainPerRank * now) * dt);
      // The server's stats follow the rank; it is keyed by the body's network identity.
      if (now == rank || !body || !body.networkIdentity) return;
      rank = now;
      NetMessages.Send(new ServerStyleRank { body = body.networkIdentity.netId, rank = rank });
    }
  }
}
