/*
 * Plays the spin loop of a coin ghost and its timed cues. Age comes from the V1Coin on the ghost's
 * authority or prediction transform, or is advanced locally when no coin is found. At 0.35 s one
 * flash sound and sprite play; from 1 s a charge loop and effect start.
 */
using ROUK.Common;
using ROUK.Visuals;
using RoR2.Projectile;
using UnityEngine;

namespace ROUK.Projectiles;

public class CoinGhostSounds : MonoBehaviour
{
	private AudioSource spin;
	private AudioSource charge;
	private float age;
	private bool flashed;
	private GameObject chargeFx;
	private V1Coin coin;
	private ProjectileGhostController ghost;

	private void OnEnable()
	{
		age = 0f;
		flashed = false;
		spin = V1Sound.StartLoop("ROUK_CoinSpin", transform);
	}

	private void Update()
	{
		if (!ghost)
		{
			ghost = GetComponent<ProjectileGhostController>();
		}

		if (!coin && ghost)
		{
			var t = ghost.authorityTransform ? ghost.authorityTransform : ghost.predictionTransform;
			coin = t ? t.GetComponent<V1Coin>() : null;
		}

		float a = coin ? coin.age : age + Time.deltaTime;
		// If the coin's age drops by more than 0.05 s, the flash and charge reset so they fire
		// again.
		if (a < age - 0.05f)
		{
			flashed = false;
			V1Sound.StopLoop(ref charge);
			if (chargeFx)
			{
				Destroy(chargeFx);
			}
		}

		age = a;

		if (!flashed && age >= 0.35f)
		{
			flashed = true;
			V1Sound.Play("ROUK_CoinFlash", gameObject);
			var flash = UkFx.Spawn("CoinFlash", transform.position, Quaternion.identity, 1f, 0.5f, transform);
			if (flash)
			{
				flash.AddComponent<UkSpriteFlash>();
			}
		}

		if (!charge && age >= 1f)
		{
			charge = V1Sound.StartLoop("ROUK_CoinCharge", transform);
			if (!chargeFx)
			{
				chargeFx = UkFx.Spawn("CoinCharge", transform.position, transform.rotation, 1f, 0f, transform);
			}
		}
	}

	private void OnDisable()
	{
		V1Sound.StopLoop(ref spin);
		V1Sound.StopLoop(ref charge);
		if (chargeFx)
		{
			Destroy(chargeFx);
		}
	}
}
