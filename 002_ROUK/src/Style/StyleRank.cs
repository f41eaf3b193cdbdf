/*
 * Turns a body's style rank into a damage multiplier and an armor value. The rank arrives in a
 * ServerStyleRank message. On the server, SetRank stores it on a V1StyleStats component, adding
 * one if needed, and marks the body's stats dirty so they are recomputed.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using ROUK.Net;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Style {
  // A player's rank, reported to the server and keyed by the body's network identity.
  internal struct ServerStyleRank : INetMessage, ISerializableObject {
    public NetworkInstanceId body;
    public int rank;

    public void Serialize(NetworkWriter w) { w.Write(body); w.Write(rank); }
    public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); rank = r.ReadInt32(); }
    public void OnReceived() { if (NetworkServer.active) V1StyleStats.SetRank(NetMessages.Find(body), rank); }
  }

  public class V1StyleStats : MonoBehaviour {
    public const float MaxDamageBonus = 0.5f;
    public const float MaxArmor = 25f;
    public const float TopRank = 7f;
    internal static int? debugRank; // debug override

    public int rank = -1;
    /// <summary>
    /// A rank of -1 (unset) gives 0. When debugRank is set, it replaces the rank.
    /// </summary>
    public float Fraction => Mathf.Clamp01((debugRank ?? rank) / TopRank);
    /// <summary>
    /// Rank 3 gives Fraction 3/7, StepShare 0.25 and a multiplier of 1.125. Rank 6 gives 1.25, and
    /// rank 7 gives 1.5.
    /// </summary>
    public float DamageMultiplier => 1f + MaxDamageBonus * StepShare(Fraction);

    // Climbs linearly up to the second-highest rank, then doubles at the top rank.
    public static float StepShare(float fraction) =>
      fraction < 1f ? MaxDamageBonus * Mathf.Clamp01(fraction * TopRank / 6f) :
      1f;

    public float Armor => 35f * Fraction;

    public static void SetRank(GameObject body, int rank) {
      if (!body) return;
      var stats = body.GetComponent<V1StyleStats>() ?? body.AddComponent<V1StyleStats>();
      // An unchanged rank returns here and skips the stats refresh.
      if (stats.rank == rank) return;

      stats.rank = rank;
      var characterBody = body.GetComponent<CharacterBody>();
      if (characterBody) characterBody.MarkAllStatsDirty();
    }
  }
}
