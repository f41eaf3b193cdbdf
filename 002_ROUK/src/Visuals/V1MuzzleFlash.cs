using ROUK.Movement;
using ROUK.UkAssets;
using RoR2;
using System;
using UnityEngine;

namespace ROUK.Visuals
{
	// The flash at the weapon muzzle in V1's own first-person view, spawned only on her client.
	internal static class V1MuzzleFlash
	{
		public const string Shotgun = "Assets/Particles/Flashes/ShotgunMuzzleFlash.prefab";
		public const string Nailgun = "Assets/Particles/Flashes/NailgunMuzzleFlash.prefab";
		public const string NailgunHeated = "Assets/Particles/Flashes/NailgunMuzzleFlash 2.prefab";
		public const string Sawblade = "Assets/Particles/Flashes/NailgunMuzzleFlash 3.prefab";
		public const string SawbladeHeated = "Assets/Particles/Flashes/NailgunMuzzleFlash 4.prefab";
		public const string Rocket = "Assets/Particles/RocketLauncherFire.prefab";
		public const string FromBeam = "beam";

		// Reports every flash this class spawns
		internal static Action<string> debugFlash;

		/// <summary>
		/// Every flash is drawn at its prefab size; only V1Motor.Scale sizes it.
		/// </summary>
		private static float SizeOf(string ukPrefab) => 1f;

		/// <summary>
		/// Nailgun flashes last 0.1 s, the rocket's 2 s, everything else 1 s.
		/// </summary>
		private static float LifetimeOf(string ukPrefab)
		{
			switch (ukPrefab)
			{
				case Nailgun:
				case NailgunHeated:
					return 0.1f;
				case Rocket:
					return 2f;
				default:
					return 1f;
			}
		}

		// Plays the flash at the first-person viewmodel's muzzle; returns false when there is
		// no viewmodel showing, so the caller can fall back to the stock flash
		public static bool Play(GameObject shooter, string ukPrefab)
		{
			V1FirstPerson fp = shooter ? shooter.GetComponent<V1FirstPerson>() : null;
			V1ViewModel vm = fp ? fp.viewModel : null;
			// Gated on what is on screen: a viewmodel the player has switched off gets her
			// third person back, stock flash included
			if (!vm || !vm.vmCameraEnabled || !vm.TryMuzzle(out Vector3 at)) return false;

			// Spawns nothing; the result is UkEffects.revolverBeam.
			if (ukPrefab == FromBeam) return UkEffects.revolverBeam;

			// Faces the aim direction
			var bank = shooter.GetComponent<InputBankTest>();
			Vector3 ahead = bank ? bank.aimDirection : shooter.transform.forward;
			GameObject go = UkFx.Spawn(ukPrefab, at, Util.QuaternionSafeLookRotation(ahead), V1Motor.Scale * SizeOf(ukPrefab), LifetimeOf(ukPrefab), null, false);
			// A failed spawn also returns false, so the stock flash is used.
			if (!go) return false;
			// Flashes are silent here, and their sprites are forced visible.
			foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
			foreach (SpriteRenderer sr in go.GetComponentsInChildren<SpriteRenderer>(true)) sr.enabled = true;
			debugFlash?.Invoke($"{go.name} at {at}");
			return true;
		}
	}
}
