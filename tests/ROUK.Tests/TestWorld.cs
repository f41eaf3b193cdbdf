using System;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using Rebindables;
using RoR2;
using RoR2.Projectile;
using ROUK.Music;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace ROUK.Tests
{
    /// <summary>
    /// What the tests build their worlds from: world-layer boxes to stand on and hit, beetles standing in for
    /// enemies, projectiles fired through the manager, the lobby opened from the console, keys pressed, and the
    /// messages sent to the clients.
    /// </summary>
    internal static class TestWorld
    {
        /// <summary>A box on the World layer, centred where asked.</summary>
        public static GameObject Box(string name, Vector3 at, Vector3 size)
        {
            var go = new GameObject(name) { layer = LayerIndex.world.intVal };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>A flat square floor of the World layer, its top's centre at <paramref name="top"/> (height 0 by default).</summary>
        public static GameObject Floor(float size = 600f, Vector3 top = default) => Box("Floor", top + Vector3.down * 0.5f, new Vector3(size, 1f, size));

        /// <summary>A beetle of the monster team placed at this point, as its prefab has it; not yet stepped.</summary>
        public static CharacterBody Monster(Vector3 at)
        {
            var go = Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleBody.prefab").WaitForCompletion(), at, Quaternion.identity);
            go.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            return go.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// A beetle of the monster team placed at <paramref name="at"/>, with the host beetle's own hurt box.
        /// <paramref name="health"/> (if given) replaces its health at every level. Stepped a frame.
        /// </summary>
        public static CharacterBody Beetle(Vector3 at, float? health = null, bool regen = true, bool gravity = true)
        {
            var body = Monster(at);
            var go = body.gameObject;
            if (!gravity) go.GetComponent<CharacterMotor>().useGravity = false;
            if (health.HasValue)
            {
                body.baseMaxHealth = health.Value;
                body.levelMaxHealth = 0f;
            }
            if (!regen) body.baseRegen = body.levelRegen = 0f;
            Engine.Step();
            return body;
        }

        /// <summary>The stage's card of this name, as the director draws it, spawned with its feet at this point.</summary>
        public static CharacterMaster FromCard(string card, Vector3 at)
        {
            var selection = ClassicStageInfo.instance.monsterSelection;
            var choice = Enumerable.Range(0, selection.Count).Select(i => selection.GetChoice(i).value.spawnCard).Single(c => c.name == card);
            return ((CharacterSpawnCard)choice).DoSpawn(at, Quaternion.identity);
        }

        /// <summary>Ends a run (one started from the lobby too): its masters with their bodies, the pods, terminals, stage, run and lobby go.</summary>
        public static void EndRun()
        {
            foreach (var master in Object.FindObjectsOfType<CharacterMaster>())
            {
                if (master.GetBody()) Object.DestroyImmediate(master.GetBody().gameObject);
                Object.DestroyImmediate(master.gameObject);
            }
            foreach (var pod in Object.FindObjectsOfType<SurvivorPodController>()) Object.DestroyImmediate(pod.gameObject);
            if (Run.instance) Object.DestroyImmediate(Run.instance.gameObject);
            foreach (var shop in Object.FindObjectsOfType<ROUK.Shop.V1Shop>()) Object.DestroyImmediate(shop.gameObject);
            if (Stage.instance) Object.DestroyImmediate(Stage.instance.gameObject);
            if (PreGameController.instance) Object.DestroyImmediate(PreGameController.instance.gameObject);
        }

        /// <summary>The lobby opened from the console ("host") with the local player's pick this survivor, stepped
        /// two frames; gives its character select screen.</summary>
        public static RoR2.UI.CharacterSelectController Lobby(SurvivorDef pick)
        {
            UkInstall.Console().SubmitCmd(null, "host 0");
            PluginHost.User.currentNetworkUser.SetSurvivorPreferenceClient(pick);
            Engine.Step();
            Engine.Step();
            return Object.FindObjectOfType<RoR2.UI.CharacterSelectController>();
        }

        /// <summary>Fires a projectile through the projectile manager and gives the one new projectile (of those
        /// <paramref name="which"/> admits, if given).</summary>
        public static GameObject Launch(FireProjectileInfo info, Func<ProjectileController, bool> which = null)
        {
            var before = new HashSet<ProjectileController>(Object.FindObjectsOfType<ProjectileController>());
            ProjectileManager.instance.FireProjectile(info);
            return Object.FindObjectsOfType<ProjectileController>().Single(p => !before.Contains(p) && (which == null || which(p))).gameObject;
        }

        /// <summary>A key held for some frames, then let go for one.</summary>
        public static void Key(ModKeybind bind, int frames = 1)
        {
            RebindAPI.SetHeld(bind, true);
            for (int i = 0; i < frames; i++) Engine.Step();
            RebindAPI.SetHeld(bind, false);
            Engine.Step();
        }

        /// <summary>The messages of one kind that reached the clients' side while the action ran.</summary>
        public static List<T> ToClients<T>(Action action) where T : INetMessage
        {
            var got = new List<T>();
            Action<INetMessage, NetworkDestination> on = (m, to) => { if (m is T t && to == NetworkDestination.Clients) got.Add(t); };
            NetworkingAPI.Received += on;
            try { action(); } finally { NetworkingAPI.Received -= on; }
            return got;
        }
    }

    /// <summary>What a test made, destroyed at its end (a component with its object).</summary>
    internal sealed class Made
    {
        readonly List<Object> objects = new List<Object>();

        public T Keep<T>(T o) where T : Object { objects.Add(o); return o; }

        public bool Contains(Object o) => objects.Contains(o);

        public void DestroyAll()
        {
            foreach (var o in objects) if (o) Object.DestroyImmediate(o is Component c ? c.gameObject : o);
        }
    }

    /// <summary>What V1's guns fire, seen where the game takes it: bullets and blasts through their Fire hooks,
    /// projectiles through the projectile manager.</summary>
    internal sealed class Shots : IDisposable
    {
        public readonly List<BulletAttack> Bullets = new List<BulletAttack>();
        public readonly List<BlastAttack> Blasts = new List<BlastAttack>();
        public readonly List<FireProjectileInfo> Projectiles = new List<FireProjectileInfo>();
        public readonly List<float> BulletTimes = new List<float>();
        public readonly List<float> ProjectileTimes = new List<float>();
        /// <summary>The shooter's velocity as each projectile was fired (a throw adds it).</summary>
        public readonly List<Vector3> ShooterVelocities = new List<Vector3>();
        readonly On.RoR2.BulletAttack.hook_Fire bullet;
        readonly On.RoR2.BlastAttack.hook_Fire blast;
        readonly On.RoR2.Projectile.ProjectileManager.hook_FireProjectile_FireProjectileInfo projectile;

        public Shots()
        {
            bullet = (orig, self) => { Bullets.Add(self); BulletTimes.Add(Time.time); orig(self); };
            blast = (orig, self) => { Blasts.Add(self); return orig(self); };
            projectile = (orig, self, info) => { Projectiles.Add(info); ProjectileTimes.Add(Time.time); ShooterVelocities.Add(info.owner && info.owner.GetComponent<CharacterMotor>() is CharacterMotor motor ? motor.velocity : default); orig(self, info); };
            On.RoR2.BulletAttack.Fire += bullet;
            On.RoR2.BlastAttack.Fire += blast;
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += projectile;
        }

        public void Clear() { Bullets.Clear(); Blasts.Clear(); Projectiles.Clear(); BulletTimes.Clear(); ProjectileTimes.Clear(); ShooterVelocities.Clear(); }

        public void Dispose()
        {
            On.RoR2.BulletAttack.Fire -= bullet;
            On.RoR2.BlastAttack.Fire -= blast;
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= projectile;
        }
    }

    /// <summary>V1's gun settings as they were when this was made (whether guns are earned, and the saved
    /// loadout), put back by Restore.</summary>
    internal sealed class GunSettings
    {
        readonly bool progression = V1Config.WeaponProgression.Value;
        readonly string loadout = V1Config.SavedLoadout.Value;

        public void Restore()
        {
            V1Config.WeaponProgression.Value = progression;
            V1Config.SavedLoadout.Value = loadout;
        }
    }

    /// <summary>The jukebox as it was when this was made (its playlist, song, loop, shuffle and mode), put back
    /// by Restore, the mode last.</summary>
    internal sealed class JukeboxState
    {
        readonly List<V1Jukebox.Entry> playlist = new List<V1Jukebox.Entry>(V1Jukebox.playlist);
        readonly int selected = V1Jukebox.selected;
        readonly V1Jukebox.LoopMode loop = V1Jukebox.loopMode;
        readonly bool shuffled = V1Jukebox.shuffled;
        readonly V1Jukebox.Mode mode = V1Jukebox.mode;

        public void Restore()
        {
            V1Jukebox.playlist.Clear();
            V1Jukebox.playlist.AddRange(playlist);
            V1Jukebox.selected = selected;
            V1Jukebox.loopMode = loop;
            V1Jukebox.shuffled = shuffled;
            V1Jukebox.SetMode(mode);
        }
    }

    /// <summary>An enemy's shot at a point, fired as its weapon state enters.</summary>
    internal sealed class ShootAt : EntityStates.BaseState
    {
        public Vector3 at;
        public BulletAttack shot;

        public override void OnEnter()
        {
            base.OnEnter();
            var from = characterBody.corePosition;
            shot = new BulletAttack
            {
                owner = gameObject, weapon = gameObject, origin = from, aimVector = at - from,
                damage = damageStat, maxDistance = 200f, radius = 0.3f,
            };
            shot.Fire();
            outer.SetNextStateToMain();
        }
    }
}
