// Stand-in for the engine's particle systems (UnityEngine.ParticleSystem, its modules, ParticleSystemRenderer):
// a system holds its settings (the struct modules write through to the system, as the engine's do) and
// whether it plays; it simulates no particles, save that a system set to collide with the world and report
// it has its particles fall, as it is played, onto the first collider of those layers below it, which it
// reports (OnParticleCollision, one collision event there).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Settings live in the system's own data fields and are read and written through short-lived
    /// module structs; play state is worked out from Time.time each time isPlaying is read, and
    /// starting a system runs one downward raycast whose hit is kept for GetCollisionEvents and
    /// sent to OnParticleCollision.
    /// </summary>
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemVertexStream
    {
        Position = 0, Normal = 1, Tangent = 2, Color = 3, UV = 4, UV2 = 5, UV3 = 6, UV4 = 7, AnimBlend = 8, AnimFrame = 9,
        Center = 10, VertexID = 11, SizeX = 12, SizeXY = 13, SizeXYZ = 14, Rotation = 15, Rotation3D = 16, RotationSpeed = 17,
        RotationSpeed3D = 18, Velocity = 19, Speed = 20, AgePercent = 21, InvStartLifetime = 22, StableRandomX = 23
    }

    public partial struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public static partial class ParticlePhysicsExtensions
    {
        /// <summary>
        /// The go argument is ignored, so every stored hit comes back whatever object is passed,
        /// unlike Unity, which gives only the events for collisions with that GameObject.
        /// </summary>
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            collisionEvents.AddRange(ps.hits);
            return collisionEvents.Count;
        }
    }

    public partial class ParticleSystem : Component
    {
        [Serializable]
        public partial struct MinMaxCurve
        {
            ParticleSystemCurveMode m;
            float cMin, cMax, mult;
            public MinMaxCurve(float constant) { m = ParticleSystemCurveMode.Constant; cMin = 0f; cMax = constant; mult = 1f; }
            public MinMaxCurve(float min, float max) { m = ParticleSystemCurveMode.TwoConstants; cMin = min; cMax = max; mult = 1f; }
            public ParticleSystemCurveMode mode { get => m; set => m = value; }
            public float constant { get => cMax; set => cMax = value; }
            public float constantMin { get => cMin; set => cMin = value; }
            public float constantMax { get => cMax; set => cMax = value; }
            public float curveMultiplier { get => mult; set => mult = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            ParticleSystemGradientMode m;
            Color cMin, cMax;
            Gradient gMin, gMax;
            public MinMaxGradient(Color color) { m = ParticleSystemGradientMode.Color; cMin = default; cMax = color; gMin = null; gMax = null; }
            public MinMaxGradient(Gradient gradient) { m = ParticleSystemGradientMode.Gradient; cMin = default; cMax = default; gMin = null; gMax = gradient; }
            public MinMaxGradient(Color min, Color max) { m = ParticleSystemGradientMode.TwoColors; cMin = min; cMax = max; gMin = null; gMax = null; }
            public MinMaxGradient(Gradient min, Gradient max) { m = ParticleSystemGradientMode.TwoGradients; cMin = default; cMax = default; gMin = min; gMax = max; }
            public ParticleSystemGradientMode mode { get => m; set => m = value; }
            public Color color { get => cMax; set => cMax = value; }
            public Color colorMin { get => cMin; set => cMin = value; }
            public Color colorMax { get => cMax; set => cMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // The settings each module writes through to (value fields, so a cloned system gets its own).
        internal struct MainData
        {
            public bool loop, playOnAwake;
            public float duration, simulationSpeed, startSizeMultiplier;
            public MinMaxCurve startLifetime, startSpeed, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
        }
        internal struct TrailData
        {
            public bool enabled, inheritParticleColor;
            public float widthOverTrailMultiplier;
            public MinMaxGradient colorOverLifetime, colorOverTrail;
        }
        internal struct CollisionData
        {
            public bool enabled, sendCollisionMessages, enableDynamicColliders;
            public ParticleSystemCollisionType type; public ParticleSystemCollisionMode mode; public ParticleSystemCollisionQuality quality;
            public LayerMask collidesWith; public MinMaxCurve lifetimeLoss, bounce, dampen; public float radiusScale;
        }

        internal MainData mainD = new MainData
        {
            duration = 5f, simulationSpeed = 1f, loop = true, playOnAwake = true, startLifetime = 5f, startSpeed = 5f,
            startColor = Color.white, gravityModifier = 0f, startSizeMultiplier = 1f, scalingMode = ParticleSystemScalingMode.Local
        };
        internal bool colorEnabled;
        internal MinMaxGradient colorOverTime = Color.white;
        internal float rateOverDistanceMultiplier;
        internal TrailData trailD = new TrailData { widthOverTrailMultiplier = 1f, colorOverLifetime = Color.white, colorOverTrail = Color.white };
        internal CollisionData collisionD = new CollisionData
        {
            lifetimeLoss = 0f, bounce = 1f, dampen = 0f, radiusScale = 1f, enableDynamicColliders = true,
            quality = ParticleSystemCollisionQuality.High, type = ParticleSystemCollisionType.Planes
        };

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public partial struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.mainD.loop; set => s.mainD.loop = value; }
            public bool playOnAwake { get => s.mainD.playOnAwake; set => s.mainD.playOnAwake = value; }
            public MinMaxCurve startSpeed { get => s.mainD.startSpeed; set => s.mainD.startSpeed = value; }
            public float startSizeMultiplier { get => s.mainD.startSizeMultiplier; set => s.mainD.startSizeMultiplier = value; }
            public MinMaxGradient startColor { get => s.mainD.startColor; set => s.mainD.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.mainD.gravityModifier; set => s.mainD.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.mainD.simulationSpace; set => s.mainD.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.mainD.scalingMode; set => s.mainD.scalingMode = value; }
        }
        public partial struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public float rateOverDistanceMultiplier { get => s.rateOverDistanceMultiplier; set => s.rateOverDistanceMultiplier = value; }
        }
        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverTime; set => s.colorOverTime = value; }
        }
        public partial struct TrailModule
        {
            readonly ParticleSystem s; internal TrailModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.trailD.enabled; set => s.trailD.enabled = value; }
            public bool inheritParticleColor { get => s.trailD.inheritParticleColor; set => s.trailD.inheritParticleColor = value; }
            public MinMaxGradient colorOverLifetime { get => s.trailD.colorOverLifetime; set => s.trailD.colorOverLifetime = value; }
            public MinMaxGradient colorOverTrail { get => s.trailD.colorOverTrail; set => s.trailD.colorOverTrail = value; }
            public float widthOverTrailMultiplier { get => s.trailD.widthOverTrailMultiplier; set => s.trailD.widthOverTrailMultiplier = value; }
        }
        public partial struct CollisionModule
        {
            readonly ParticleSystem s; internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.collisionD.enabled; set => s.collisionD.enabled = value; }
            public ParticleSystemCollisionType type { get => s.collisionD.type; set => s.collisionD.type = value; }
            public ParticleSystemCollisionMode mode { get => s.collisionD.mode; set => s.collisionD.mode = value; }
            public ParticleSystemCollisionQuality quality { get => s.collisionD.quality; set => s.collisionD.quality = value; }
            public LayerMask collidesWith { get => s.collisionD.collidesWith; set => s.collisionD.collidesWith = value; }
            public MinMaxCurve lifetimeLoss { get => s.collisionD.lifetimeLoss; set => s.collisionD.lifetimeLoss = value; }
            public MinMaxCurve bounce { get => s.collisionD.bounce; set => s.collisionD.bounce = value; }
            public MinMaxCurve dampen { get => s.collisionD.dampen; set => s.collisionD.dampen = value; }
            public float radiusScale { get => s.collisionD.radiusScale; set => s.collisionD.radiusScale = value; }
            public bool enableDynamicColliders { get => s.collisionD.enableDynamicColliders; set => s.collisionD.enableDynamicColliders = value; }
            public bool sendCollisionMessages { get => s.collisionD.sendCollisionMessages; set => s.collisionD.sendCollisionMessages = value; }
        }

        // Play state (not copied to clones). A system never told to play or stop plays on its own while
        // live if playOnAwake, from when it is first seen live; a non-looping one stops after its duration
        // and its particles' lifetime.
        [NonSerialized] bool? told;
        [NonSerialized] float started = float.NaN;
        bool Live => gameObject && gameObject.activeInHierarchy;
        public bool isPlaying
        {
            get
            {
                bool on = told ?? mainD.playOnAwake;
                if (!on || !Live) return false;
                if (float.IsNaN(started)) started = Time.time;
                // Unity stops a non-looping system when its last particle dies; here that moment
                // is taken as duration plus startLifetime.constantMax in simulated seconds, so
                // with the defaults of 5 and 5 at speed 1 it stops 10 s after starting.
                return mainD.loop || (Time.time - started) * mainD.simulationSpeed < mainD.duration + mainD.startLifetime.constantMax;
            }
        }

        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var p in Family(withChildren))
            {
                bool starts = !p.isPlaying;
                if (starts) p.started = Time.time;
                p.told = true;
                if (starts) p.Collide();
            }
        }

        // The collisions of the particles falling from here onto the world, as last played.
        [NonSerialized] internal readonly List<ParticleCollisionEvent> hits = new List<ParticleCollisionEvent>();
        void Collide()
        {
            hits.Clear();
            var c = collisionD;
            if (!c.enabled || !c.sendCollisionMessages || c.type != ParticleSystemCollisionType.World || !Live) return;
            // A single ray 100 units straight down from the system stands for all particles,
            // whatever startSpeed, gravity, radius or simulation space say, where Unity collides
            // each particle along its own path.
            if (!Physics.Raycast(transform.position, Vector3.down, out var hit, 100f, c.collidesWith)) return;
            hits.Add(new ParticleCollisionEvent { intersection = hit.point, normal = hit.normal });
            foreach (var mb in GetComponents<MonoBehaviour>())
                Messages.Find(mb.GetType(), "OnParticleCollision", typeof(GameObject))?.Invoke(mb, new object[] { hit.collider.gameObject });
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored here, so StopEmittingAndClear and StopEmitting do the same
        /// thing.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Family(withChildren)) p.told = false;
        }
        // There are no particles to clear.
        public void Clear(bool withChildren) { }
    }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    public partial class ParticleSystemRenderer : Renderer
    {
        List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream>
            { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> s) { s.Clear(); s.AddRange(streams); }
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> s) => streams = new List<ParticleSystemVertexStream>(s);
    }
}
