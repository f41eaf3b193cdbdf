/*
 * Builds every ROUK effect prefab once, through Init. Each factory asks UkFx.Template for the
 * source asset path and gives up with null when nothing comes back. Otherwise it clones an empty
 * GameObject, adds EffectComponent and VFXAttributes with a chosen priority, then adds one Uk
 * component that is handed the asset path or settings. Finally it registers the clone with
 * ContentAddition.AddEffect. The public fields hold the results for other code to spawn, and
 * CannonballBreakColours changes the particle template that the cannonball break effect uses.
 */
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
	// Builds the ROUK effect prefabs: each a fresh empty prefab carrying
	// EffectComponent + VFXAttributes + a UkXxx component, not pooled.
	internal static class UkEffects
	{
		/// <summary>
		/// Any field whose template lookup fails stays null, so spawning code must check it first;
		/// nailHitWall and electricLine are built without a lookup and are always set after Init.
		/// </summary>
		public static GameObject explosion, explosionBig, explosionSuper, explosionMalicious, explosionKnuckle, explosionHammer, explosionRocketHarmless;
		public static GameObject revolverBeam, revolverBeamSuper, revolverBeamSharp, slabBeam, slabBeamSuper, railBeam, railBeamMalicious;
		public static GameObject shotgunPellet, coinBeam;
		public static GameObject railHit, harpoon, sawBounce, sawBreak;
		public static GameObject filthImpact, filthRubble;
		public static GameObject cannonballBreak, groundShockwave;
		/// <summary>
		/// The slots are filled by Init in light, medium, heavy order as indices 0, 1, 2, and stay
		/// null until then or if their template is missing.
		/// </summary>
		public static GameObject[] hammerHit = new GameObject[3];
		public static GameObject nailHitWall, zapSparks, electricLine;

		/// <summary>
		/// Shared path prefix for assets under the attacks and projectiles folder; the shockwave
		/// path below spells the same prefix out in full.
		/// </summary>
		private const string P = "Assets/Prefabs/Attacks and Projectiles/";

		public static void Init()
		{
			// Init has no guard, so a second call would build and register a second set of prefabs
			// and overwrite these fields.
			revolverBeam = Beam("V1RevolverBeam", P + "Hitscan Beams/Revolver Beam.prefab", gunFlash: true);
			revolverBeamSuper = Beam("V1RevolverBeamSuper", P + "Hitscan Beams/Revolver Beam Super.prefab", gunFlash: true);
			revolverBeamSharp = Beam("V1RevolverBeamSharp", P + "Hitscan Beams/Revolver Beam Sharp.prefab", gunFlash: true);
			slabBeam = Beam("V1SlabBeam", P + "Hitscan Beams/Revolver Beam Alternative.prefab", gunFlash: true);
			slabBeamSuper = Beam("V1SlabBeamSuper", P + "Hitscan Beams/Revolver Beam Super Alternative.prefab", gunFlash: true);
			railBeam = Beam("V1RailcannonBeam", P + "Hitscan Beams/Railcannon Beam.prefab", muzzleFlash: true);
			railBeamMalicious = Beam("V1RailcannonBeamMalicious", P + "Hitscan Beams/Railcannon Beam Malicious.prefab", muzzleFlash: true);
			coinBeam = Beam("V1CoinBeam", "Assets/Particles/ReflectedBeamPoint.prefab");
			railHit = OneShot("V1RailcannonHit", "Assets/Particles/SuperLaserHitParticle.prefab", 3f);
			sawBounce = OneShot("V1SawBounce", "Assets/Particles/SparksSawblade.prefab", 1f, 0.15f);
			nailHitWall = Sound("V1NailHitWall", "ROUK_NailHitWall");
			zapSparks = OneShot("V1ZapSparks", "Assets/Particles/SparksNail.prefab", 1f, 0.2f);
			// OneShot always adds UkOneShotEffect and VFXAttributes, so once zapSparks is non-null
			// these GetComponent calls cannot return null.
			if (zapSparks)
			{
				zapSparks.GetComponent<UkOneShotEffect>().useDataScale = true;
				zapSparks.GetComponent<UkOneShotEffect>().soundClip = "nailZap";
				zapSparks.GetComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
			}
			electricLine = ElectricLine("V1ElectricLine");
			sawBreak = OneShot("V1SawBreak", "Assets/Particles/Breaks/BreakParticleMetalSaw.prefab", 3f, 0f);
			filthImpact = OneShot("ROUKFilthImpact", "Assets/Particles/FilthImpact.prefab", 3f, 0f);
			filthRubble = OneShot("ROUKFilthRubble", "Assets/Particles/RubbleFilth.prefab", 3f, 0f);
			groundShockwave = MakeGroundShockwave("V1GroundShockwave");
			hammerHit[0] = OneShot("V1HammerHitLight", "Assets/Particles/HammerHitLight.prefab", 2f);
			hammerHit[1] = OneShot("V1HammerHitMedium", "Assets/Particles/HammerHitMedium.prefab", 2f);
			hammerHit[2] = OneShot("V1HammerHitHeavy", "Assets/Particles/HammerHitHeavy.prefab", 5f);
			cannonballBreak = OneShot("V1CannonballBreak", "Assets/Particles/Breaks/BreakParticleBig.prefab", 3f, 0f);
			// Recolours what UkFx.Template returns for the same asset path that cannonballBreak
			// was built from, not the cannonballBreak prefab itself.
			CannonballBreakColours();
			// The gib component goes only onto a prefab that was actually built.
			if (cannonballBreak)
				cannonballBreak.AddComponent<UkEnviroGibs>();
			harpoon = Harpoon("V1ScrewdriverHarpoon");
			shotgunPellet = Flying("V1ShotgunPellet", P + "Shotgun Projectile.prefab", 150f);
			explosion = Explosion("V1Explosion", P + "Explosions/Explosion.prefab");
			explosionBig = Explosion("V1ExplosionBig", P + "Explosions/Explosion Big.prefab");
			explosionSuper = Explosion("V1ExplosionSuper", P + "Explosions/Explosion Super.prefab");
			explosionMalicious = Explosion("V1ExplosionMalicious", P + "Explosions/Explosion Malicious Railcannon.prefab");
			explosionKnuckle = Explosion("V1ExplosionKnuckleblaster", P + "Explosions/Explosion Wave Knuckleblaster.prefab");
			explosionHammer = Explosion("V1ExplosionHammer", P + "Explosions/Explosion Hammer Weak.prefab");
			explosionRocketHarmless = Explosion("V1ExplosionRocketHarmless", P + "Explosions/Explosion Rocket Harmless.prefab");
		}

		// Recolours the cannonball break template: the "Dust" system gets a pale grey start colour
		// and fades out, every other system gets a brightened multiply texture, a white start
		// colour and a fade over its lifetime.
		private static void CannonballBreakColours()
		{
			// Passes true as the second argument, the same way OneShot looks up this path, and
			// returns early when nothing comes back.
			GameObject p = UkFx.Template("Assets/Particles/Breaks/BreakParticleBig.prefab", true);
			if (!p)
				return;
			foreach (ParticleSystem ps in p.GetComponentsInChildren<ParticleSystem>(true))
			{
				ParticleSystem.MainModule main = ps.main;
				ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
				Gradient gradient = new Gradient();
				// The match is on the exact child name, so a system named differently takes the
				// else branch.
				if (ps.name == "Dust")
				{
					main.startColor = new Color(0.877f, 0.877f, 0.877f, 0.235f);
					// White colour keys leave the start colour alone, and the alpha falls from 1
					// to 0 over the particle's life.
					gradient.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
						new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
				}
				else
				{
					main.startColor = new Color(0.726f, 0.726f, 0.726f, 1f);
					// This bakes the same 0.726 factor into the texture, so particles keep the
					// darkening while the start colour is set to white on the next line.
					DoubleMultiply(ps.GetComponent<ParticleSystemRenderer>(), 0.726f);
					main.startColor = Color.white;
					// The alpha holds at 0.784 through the first half of the lifetime and then
					// falls to 0.
					gradient.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
						new GradientAlphaKey[] { new GradientAlphaKey(0.784f, 0f), new GradientAlphaKey(0.784f, 0.5f), new GradientAlphaKey(0f, 1f) });
				}
				// Colour over lifetime is enabled explicitly, because setting its gradient alone
				// would not show when the module is off.
				col.enabled = true;
				col.color = new ParticleSystem.MinMaxGradient(gradient);
			}
		}

		// For a Legacy Particles/Multiply material: bakes 4*color into a copy of its texture (clamped to 255) and gives the renderer a material using that copy.
		private static void DoubleMultiply(ParticleSystemRenderer r, float color)
		{
			Material src = r ? r.sharedMaterial : null;
			// Any other shader, or a missing renderer, material or texture, leaves the renderer
			// untouched.
			if (!src || !src.shader || src.shader.name != "Legacy Shaders/Particles/Multiply" || !src.mainTexture)
				return;
			Texture tex = src.mainTexture;
			Color32[] px = Projectiles.V1GasolineSplat.Read(tex);
			float k = 4f * color;
			// With color 0.726, k is 2.904: a channel of 80 becomes 232.32 and the byte cast
			// truncates it to 232, while 100 gives 290.4, which is clamped to 255; alpha is copied
			// unchanged.
			for (int i = 0; i < px.Length; i++)
				px[i] = new Color32((byte)Mathf.Min(255f, px[i].r * k), (byte)Mathf.Min(255f, px[i].g * k), (byte)Mathf.Min(255f, px[i].b * k), px[i].a);
			Texture2D copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false, false) { name = tex.name + " (ROUK double multiply)" };
			copy.filterMode = tex.filterMode;
			copy.wrapMode = tex.wrapMode;
			copy.SetPixels32(px);
			// No mipmaps are generated, and the CPU-side pixel copy is released after upload.
			copy.Apply(updateMipmaps: false, makeNoLongerReadable: true);
			// A new material is made so the source material is left as it was, and only this
			// renderer points at the brightened texture.
			r.sharedMaterial = new Material(src) { name = src.name + " (double)", mainTexture = copy };
		}

		// Beam effects carry a UkBeamEffect for the given template; muzzle-flash beams are drawn at a fifth of the width.
		private static GameObject Beam(string name, string ukPrefab, bool muzzleFlash = false, bool gunFlash = false)
		{
			// Unlike OneShot, this lookup passes no second argument.
			if (!UkFx.Template(ukPrefab))
				return null;
			// The false argument skips network registration, and the empty GameObject only serves
			// as the source of the clone.
			GameObject fx = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
			// With applyScale off, the EffectData scale is not applied to the effect's transform.
			fx.AddComponent<EffectComponent>().applyScale = false;
			VFXAttributes vfx = fx.AddComponent<VFXAttributes>();
			vfx.DoNotPool = true;
			vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
			UkBeamEffect ne = fx.AddComponent<UkBeamEffect>();
			ne.ukPrefab = ukPrefab;
			ne.muzzleFlash = muzzleFlash;
			ne.gunFlash = gunFlash;
			// For example, the railcannon beams set muzzleFlash and get 0.2, while revolver beams
			// keep 1.
			ne.widthScale = muzzleFlash ? 0.2f : 1f;
			ContentAddition.AddEffect(fx);
			return fx;
		}

		/// <summary>
		/// A soundJitter of -1 is the default; Init passes 0 or small positive values for some
		/// effects.
		/// </summary>
		private static GameObject OneShot(string name, string ukPrefab, float lifetime, float soundJitter = -1f)
		{
			if (!UkFx.Template(ukPrefab, true))
				return null;
			GameObject fx = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
			fx.AddComponent<EffectComponent>().applyScale = false;
			VFXAttributes vfx = fx.AddComponent<VFXAttributes>();
			vfx.DoNotPool = true;
			vfx.vfxPriority = VFXAttributes.VFXPriority.Medium;
			UkOneShotEffect ne = fx.AddComponent<UkOneShotEffect>();
			ne.ukPrefab = ukPrefab;
			ne.lifetime = lifetime;
			ne.soundJitter = soundJitter;
			ContentAddition.AddEffect(fx);
			return fx;
		}

		/// <summary>
		/// No template is needed here, so this prefab is always created and registered.
		/// </summary>
		private static GameObject ElectricLine(string name)
		{
			GameObject fx = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
			fx.AddComponent<EffectComponent>().applyScale = false;
			VFXAttributes vfx = fx.AddComponent<VFXAttributes>();
			vfx.DoNotPool = true;
			vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
			fx.AddComponent<UkElectricLine>();
			ContentAddition.AddEffect(fx);
			return fx;
		}

		/// <summary>
		/// Only the sound key is stored, and the Low priority sets it apart from the visual
		/// effects.
		/// </summary>
		private static GameObject Sound(string name, string key)
		{
			GameObject fx = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
			fx.AddComponent<EffectComponent>().applyScale = false;
			VFXAttributes vfx = fx.AddComponent<VFXAttributes>();
			vfx.DoNotPool = true;
			vfx.vfxPriority = VFXAttributes.VFXPriority.Low;
			fx.AddComponent<UkSoundEffect>().key = key;
			ContentAddition.AddEffect(fx);
			return fx;
		}

		private static GameObject Harpoon(string name)
		{
			// The harpoon's template path is fixed and is not passed on to UkHarpoonEffect.
			if (!UkFx.Template(P + "Harpoon Malicious.prefab", true))
				return null;
			GameObject fx = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
			fx.AddComponent<EffectComponent>().applyScale = false;
			VFXAttributes vfx = fx.AddComponent<VFXAttributes>();
			vfx.DoNotPool = true;
			vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
			fx.AddComponent<UkHarpoonEffect>();
			ContentAddition.AddEffect(fx);
			return fx;
		}

		// Logs which template and ring sprite the ground shockwave is built from.
		private static GameObject MakeGroundShockwave(string name)
		{
			GameObject p = UkFx.Template("Assets/Prefabs/Attacks and Projectiles/PhysicalShockwavePlayer.prefab");
			// The search includes inactive children and takes the first SpriteRenderer that has a
			// sprite; the result is used only in the log line.
			SpriteRenderer ring = p ? p.GetComponentsInChildren<SpriteRenderer>(true).FirstOrDefault(r => r.sprite) : null;
			Plugin.Log.LogInfo("ROUK: ground shockwave from " + (p ? p.name : "nothing") + ", ring sprite " + (ring ? ring.sprite.name : "none"));
			// The log is written before this check, so a missing template is still reported as
			// "nothing".
			if (!p)
				return null;
			GameObject fx = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
			fx.AddComponent<EffectComponent>().applyScale = false;
			VFXAttributes vfx = fx.AddComponent<VFXAttributes>();
			vfx.DoNotPool = true;
			vfx.vfxPriority = VFXAttributes.VFXPriority.Medium;
			fx.AddComponent<UkGroundShockwaveEffect>();
			ContentAddition.AddEffect(fx);
			return fx;
		}

		private static GameObject Explosion(string name, string ukPrefab)
		{
			// Explosions use the Always priority and pass their asset path to UkExplosionEffect.
			if (!UkFx.Template(ukPrefab))
				return null;
			GameObject fx = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
			fx.AddComponent<EffectComponent>().applyScale = false;
			VFXAttributes vfx = fx.AddComponent<VFXAttributes>();
			vfx.DoNotPool = true;
			vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
			fx.AddComponent<UkExplosionEffect>().ukPrefab = ukPrefab;
			ContentAddition.AddEffect(fx);
			return fx;
		}

		private static GameObject Flying(string name, string ukPrefab, float speed)
		{
			if (!UkFx.Template(ukPrefab))
				return null;
			GameObject fx = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
			fx.AddComponent<EffectComponent>().applyScale = false;
			VFXAttributes vfx = fx.AddComponent<VFXAttributes>();
			vfx.DoNotPool = true;
			vfx.vfxPriority = VFXAttributes.VFXPriority.Medium;
			// The speed is given in the caller's units, and Init passes 150 for the shotgun
			// pellet.
			UkFlyingEffect ne = fx.AddComponent<UkFlyingEffect>();
			ne.ukPrefab = ukPrefab;
			ne.speed = speed;
			ContentAddition.AddEffect(fx);
			return fx;
		}
	}
}
