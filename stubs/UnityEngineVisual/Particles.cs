// Stand-in for the engine's particle systems (UnityEngine.ParticleSystem, its modules, ParticleSystemRenderer):
// a system holds its settings (the struct modules write through to the system, as the engine's do) and
// whether it plays; it simulates no particles, so it has none and reports no collisions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, Donut = 17, Rectangle = 18 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }
    public enum ParticleSystemTrailTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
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
        public Vector3 velocity { get; internal set; }
        public Component colliderComponent { get; internal set; }
    }

    public static partial class ParticlePhysicsExtensions
    {
        // No particles are simulated, so there are no collisions to report.
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            return 0;
        }
        public static int GetSafeCollisionEventSize(this ParticleSystem ps) => 0;
    }

    public partial class ParticleSystem : Component
    {
        [Serializable]
        public partial struct MinMaxCurve
        {
            ParticleSystemCurveMode m;
            float cMin, cMax, mult;
            AnimationCurve cur, curMin;
            public MinMaxCurve(float constant) { m = ParticleSystemCurveMode.Constant; cMin = 0f; cMax = constant; mult = 1f; cur = null; curMin = null; }
            public MinMaxCurve(float min, float max) { m = ParticleSystemCurveMode.TwoConstants; cMin = min; cMax = max; mult = 1f; cur = null; curMin = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m = ParticleSystemCurveMode.Curve; cMin = 0f; cMax = 0f; mult = multiplier; cur = curve; curMin = null; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { m = ParticleSystemCurveMode.TwoCurves; cMin = 0f; cMax = 0f; mult = multiplier; cur = max; curMin = min; }
            public ParticleSystemCurveMode mode { get => m; set => m = value; }
            public float constant { get => cMax; set => cMax = value; }
            public float constantMin { get => cMin; set => cMin = value; }
            public float constantMax { get => cMax; set => cMax = value; }
            public float curveMultiplier { get => mult; set => mult = value; }
            public AnimationCurve curve { get => cur; set => cur = value; }
            public AnimationCurve curveMax { get => cur; set => cur = value; }
            public AnimationCurve curveMin { get => curMin; set => curMin = value; }
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m)
                {
                    case ParticleSystemCurveMode.Constant: return cMax;
                    case ParticleSystemCurveMode.TwoConstants: return cMin + (cMax - cMin) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return (cur?.Evaluate(time) ?? 0f) * mult;
                    default:
                        float a = curMin?.Evaluate(time) ?? 0f, b = cur?.Evaluate(time) ?? 0f;
                        return (a + (b - a) * lerpFactor) * mult;
                }
            }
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
            public Gradient gradient { get => gMax; set => gMax = value; }
            public Gradient gradientMin { get => gMin; set => gMin = value; }
            public Gradient gradientMax { get => gMax; set => gMax = value; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (m)
                {
                    case ParticleSystemGradientMode.Color: return cMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(cMin, cMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients:
                        return Color.Lerp(gMin?.Evaluate(time) ?? Color.white, gMax?.Evaluate(time) ?? Color.white, lerpFactor);
                    default: return gMax?.Evaluate(lerpFactor) ?? Color.white;
                }
            }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct Burst
        {
            public Burst(float time, short count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
        }

        // The settings each module writes through to (kept as value fields, so a cloned system gets its own).
        internal struct MainData
        {
            public float duration, simulationSpeed, startDelay, startSizeMultiplier, startLifetimeMultiplier, startSpeedMultiplier;
            public bool loop, prewarm, playOnAwake, startSize3D, startRotation3D, useUnscaledTime;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, gravityModifier, startSizeX, startSizeY, startSizeZ;
            public MinMaxGradient startColor;
            public int maxParticles;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemCullingMode cullingMode;
            public Transform customSimulationSpace;
            public float flipRotation;
        }
        internal struct EmissionData { public bool enabled; public MinMaxCurve rateOverTime, rateOverDistance; public Burst[] bursts; }
        internal struct ShapeData
        {
            public bool enabled; public ParticleSystemShapeType shapeType; public float radius, angle, arc, radiusThickness, length;
            public Vector3 position, rotation, scale; public Mesh mesh; public MeshRenderer meshRenderer; public SkinnedMeshRenderer skinnedMeshRenderer;
        }
        internal struct ColorData { public bool enabled; public MinMaxGradient color; }
        internal struct SizeData { public bool enabled, separateAxes; public MinMaxCurve size, x, y, z; public float sizeMultiplier; }
        internal struct VelocityData { public bool enabled; public MinMaxCurve x, y, z, speedModifier, radial, orbitalX, orbitalY, orbitalZ; public ParticleSystemSimulationSpace space; }
        internal struct TrailData
        {
            public bool enabled, inheritParticleColor, dieWithParticles, sizeAffectsWidth, sizeAffectsLifetime, worldSpace, generateLightingData;
            public ParticleSystemTrailMode mode; public ParticleSystemTrailTextureMode textureMode;
            public float ratio, minVertexDistance, widthOverTrailMultiplier, lifetimeMultiplier; public int ribbonCount;
            public MinMaxCurve lifetime, widthOverTrail; public MinMaxGradient colorOverLifetime, colorOverTrail;
        }
        internal struct CollisionData
        {
            public bool enabled, sendCollisionMessages, enableDynamicColliders; public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode; public ParticleSystemCollisionQuality quality; public LayerMask collidesWith;
            public MinMaxCurve lifetimeLoss, bounce, dampen; public float radiusScale, minKillSpeed, maxKillSpeed;
            public int maxCollisionShapes;
        }
        internal struct NoiseData { public bool enabled; public MinMaxCurve strength; public float frequency; public MinMaxCurve scrollSpeed; public int octaveCount; }
        internal struct RotationData { public bool enabled; public MinMaxCurve z; }
        internal struct SheetData { public bool enabled; public int numTilesX, numTilesY, cycleCount; public MinMaxCurve frameOverTime, startFrame; }
        internal struct LightsData { public bool enabled; public Light light; public float ratio; public bool useParticleColor; public MinMaxCurve rangeMultiplier, intensityMultiplier; }

        internal MainData mainD = new MainData
        {
            duration = 5f, simulationSpeed = 1f, loop = true, playOnAwake = true, maxParticles = 1000,
            startLifetime = 5f, startSpeed = 5f, startSize = 1f, startColor = new Color(1f, 1f, 1f, 1f), gravityModifier = 0f,
            startSizeMultiplier = 1f, startLifetimeMultiplier = 1f, startSpeedMultiplier = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f,
            scalingMode = ParticleSystemScalingMode.Local
        };
        internal EmissionData emissionD = new EmissionData { enabled = true, rateOverTime = 10f, rateOverDistance = 0f, bursts = new Burst[0] };
        internal ShapeData shapeD = new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, radius = 1f, angle = 25f, arc = 360f, radiusThickness = 1f, length = 5f, scale = new Vector3(1f, 1f, 1f) };
        internal ColorData colorD = new ColorData { color = new Color(1f, 1f, 1f, 1f) };
        internal SizeData sizeD = new SizeData { size = 1f, x = 1f, y = 1f, z = 1f, sizeMultiplier = 1f };
        internal VelocityData velocityD = new VelocityData { speedModifier = 1f };
        internal TrailData trailD = new TrailData
        {
            ratio = 1f, lifetime = 1f, lifetimeMultiplier = 1f, minVertexDistance = 0.2f, widthOverTrail = 1f, widthOverTrailMultiplier = 1f,
            colorOverLifetime = new Color(1f, 1f, 1f, 1f), colorOverTrail = new Color(1f, 1f, 1f, 1f), dieWithParticles = true,
            sizeAffectsWidth = true, ribbonCount = 1
        };
        internal CollisionData collisionD = new CollisionData
        {
            lifetimeLoss = 0f, bounce = 1f, dampen = 0f, radiusScale = 1f, maxKillSpeed = 10000f, maxCollisionShapes = 256,
            quality = ParticleSystemCollisionQuality.High, type = ParticleSystemCollisionType.Planes, enableDynamicColliders = true
        };
        internal NoiseData noiseD = new NoiseData { strength = 1f, frequency = 0.5f, octaveCount = 1 };
        internal RotationData rotationD = new RotationData { z = 0f };
        internal SheetData sheetD = new SheetData { numTilesX = 1, numTilesY = 1, cycleCount = 1 };
        internal LightsData lightsD = new LightsData { ratio = 0f, rangeMultiplier = 1f, intensityMultiplier = 1f };

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public LightsModule lights => new LightsModule(this);

        public partial struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.mainD.duration; set => s.mainD.duration = value; }
            public bool loop { get => s.mainD.loop; set => s.mainD.loop = value; }
            public bool prewarm { get => s.mainD.prewarm; set => s.mainD.prewarm = value; }
            public bool playOnAwake { get => s.mainD.playOnAwake; set => s.mainD.playOnAwake = value; }
            public MinMaxCurve startDelay { get => s.mainD.startDelay; set => s.mainD.startDelay = value.constant; }
            public MinMaxCurve startLifetime { get => s.mainD.startLifetime; set => s.mainD.startLifetime = value; }
            public float startLifetimeMultiplier { get => s.mainD.startLifetimeMultiplier; set => s.mainD.startLifetimeMultiplier = value; }
            public MinMaxCurve startSpeed { get => s.mainD.startSpeed; set => s.mainD.startSpeed = value; }
            public float startSpeedMultiplier { get => s.mainD.startSpeedMultiplier; set => s.mainD.startSpeedMultiplier = value; }
            public bool startSize3D { get => s.mainD.startSize3D; set => s.mainD.startSize3D = value; }
            public MinMaxCurve startSize { get => s.mainD.startSize; set => s.mainD.startSize = value; }
            public float startSizeMultiplier { get => s.mainD.startSizeMultiplier; set => s.mainD.startSizeMultiplier = value; }
            public MinMaxCurve startSizeX { get => s.mainD.startSizeX; set => s.mainD.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.mainD.startSizeY; set => s.mainD.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.mainD.startSizeZ; set => s.mainD.startSizeZ = value; }
            public bool startRotation3D { get => s.mainD.startRotation3D; set => s.mainD.startRotation3D = value; }
            public MinMaxCurve startRotation { get => s.mainD.startRotation; set => s.mainD.startRotation = value; }
            public float flipRotation { get => s.mainD.flipRotation; set => s.mainD.flipRotation = value; }
            public MinMaxGradient startColor { get => s.mainD.startColor; set => s.mainD.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.mainD.gravityModifier; set => s.mainD.gravityModifier = value; }
            public float gravityModifierMultiplier { get => s.mainD.gravityModifier.curveMultiplier; set { var g = s.mainD.gravityModifier; g.curveMultiplier = value; s.mainD.gravityModifier = g; } }
            public ParticleSystemSimulationSpace simulationSpace { get => s.mainD.simulationSpace; set => s.mainD.simulationSpace = value; }
            public Transform customSimulationSpace { get => s.mainD.customSimulationSpace; set => s.mainD.customSimulationSpace = value; }
            public float simulationSpeed { get => s.mainD.simulationSpeed; set => s.mainD.simulationSpeed = value; }
            public bool useUnscaledTime { get => s.mainD.useUnscaledTime; set => s.mainD.useUnscaledTime = value; }
            public ParticleSystemScalingMode scalingMode { get => s.mainD.scalingMode; set => s.mainD.scalingMode = value; }
            public int maxParticles { get => s.mainD.maxParticles; set => s.mainD.maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => s.mainD.stopAction; set => s.mainD.stopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => s.mainD.cullingMode; set => s.mainD.cullingMode = value; }
        }
        public partial struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionD.enabled; set => s.emissionD.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.emissionD.rateOverTime; set => s.emissionD.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.emissionD.rateOverTime.constant; set { var c = s.emissionD.rateOverTime; c.constant = value; s.emissionD.rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => s.emissionD.rateOverDistance; set => s.emissionD.rateOverDistance = value; }
            public float rateOverDistanceMultiplier { get => s.emissionD.rateOverDistance.constant; set { var c = s.emissionD.rateOverDistance; c.constant = value; s.emissionD.rateOverDistance = c; } }
            public int burstCount { get => s.emissionD.bursts.Length; set { var b = (Burst[])s.emissionD.bursts.Clone(); Array.Resize(ref b, value); s.emissionD.bursts = b; } }
            public void SetBursts(Burst[] bursts) => s.emissionD.bursts = (Burst[])bursts.Clone();
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, s.emissionD.bursts.Length); Array.Copy(s.emissionD.bursts, bursts, n); return n; }
            public Burst GetBurst(int index) => s.emissionD.bursts[index];
            public void SetBurst(int index, Burst burst) { var b = (Burst[])s.emissionD.bursts.Clone(); b[index] = burst; s.emissionD.bursts = b; }
        }
        public partial struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeD.enabled; set => s.shapeD.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeD.shapeType; set => s.shapeD.shapeType = value; }
            public float radius { get => s.shapeD.radius; set => s.shapeD.radius = value; }
            public float radiusThickness { get => s.shapeD.radiusThickness; set => s.shapeD.radiusThickness = value; }
            public float angle { get => s.shapeD.angle; set => s.shapeD.angle = value; }
            public float arc { get => s.shapeD.arc; set => s.shapeD.arc = value; }
            public float length { get => s.shapeD.length; set => s.shapeD.length = value; }
            public Vector3 position { get => s.shapeD.position; set => s.shapeD.position = value; }
            public Vector3 rotation { get => s.shapeD.rotation; set => s.shapeD.rotation = value; }
            public Vector3 scale { get => s.shapeD.scale; set => s.shapeD.scale = value; }
            public Mesh mesh { get => s.shapeD.mesh; set => s.shapeD.mesh = value; }
            public MeshRenderer meshRenderer { get => s.shapeD.meshRenderer; set => s.shapeD.meshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.shapeD.skinnedMeshRenderer; set => s.shapeD.skinnedMeshRenderer = value; }
        }
        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorD.enabled; set => s.colorD.enabled = value; }
            public MinMaxGradient color { get => s.colorD.color; set => s.colorD.color = value; }
        }
        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeD.enabled; set => s.sizeD.enabled = value; }
            public bool separateAxes { get => s.sizeD.separateAxes; set => s.sizeD.separateAxes = value; }
            public MinMaxCurve size { get => s.sizeD.size; set => s.sizeD.size = value; }
            public float sizeMultiplier { get => s.sizeD.sizeMultiplier; set => s.sizeD.sizeMultiplier = value; }
            public MinMaxCurve x { get => s.sizeD.x; set => s.sizeD.x = value; }
            public MinMaxCurve y { get => s.sizeD.y; set => s.sizeD.y = value; }
            public MinMaxCurve z { get => s.sizeD.z; set => s.sizeD.z = value; }
        }
        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.velocityD.enabled; set => s.velocityD.enabled = value; }
            public MinMaxCurve x { get => s.velocityD.x; set => s.velocityD.x = value; }
            public MinMaxCurve y { get => s.velocityD.y; set => s.velocityD.y = value; }
            public MinMaxCurve z { get => s.velocityD.z; set => s.velocityD.z = value; }
            public MinMaxCurve radial { get => s.velocityD.radial; set => s.velocityD.radial = value; }
            public MinMaxCurve speedModifier { get => s.velocityD.speedModifier; set => s.velocityD.speedModifier = value; }
            public MinMaxCurve orbitalX { get => s.velocityD.orbitalX; set => s.velocityD.orbitalX = value; }
            public MinMaxCurve orbitalY { get => s.velocityD.orbitalY; set => s.velocityD.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => s.velocityD.orbitalZ; set => s.velocityD.orbitalZ = value; }
            public ParticleSystemSimulationSpace space { get => s.velocityD.space; set => s.velocityD.space = value; }
        }
        public partial struct TrailModule
        {
            readonly ParticleSystem s; internal TrailModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.trailD.enabled; set => s.trailD.enabled = value; }
            public ParticleSystemTrailMode mode { get => s.trailD.mode; set => s.trailD.mode = value; }
            public float ratio { get => s.trailD.ratio; set => s.trailD.ratio = value; }
            public MinMaxCurve lifetime { get => s.trailD.lifetime; set => s.trailD.lifetime = value; }
            public float lifetimeMultiplier { get => s.trailD.lifetimeMultiplier; set => s.trailD.lifetimeMultiplier = value; }
            public float minVertexDistance { get => s.trailD.minVertexDistance; set => s.trailD.minVertexDistance = value; }
            public ParticleSystemTrailTextureMode textureMode { get => s.trailD.textureMode; set => s.trailD.textureMode = value; }
            public bool worldSpace { get => s.trailD.worldSpace; set => s.trailD.worldSpace = value; }
            public bool dieWithParticles { get => s.trailD.dieWithParticles; set => s.trailD.dieWithParticles = value; }
            public bool sizeAffectsWidth { get => s.trailD.sizeAffectsWidth; set => s.trailD.sizeAffectsWidth = value; }
            public bool sizeAffectsLifetime { get => s.trailD.sizeAffectsLifetime; set => s.trailD.sizeAffectsLifetime = value; }
            public bool inheritParticleColor { get => s.trailD.inheritParticleColor; set => s.trailD.inheritParticleColor = value; }
            public bool generateLightingData { get => s.trailD.generateLightingData; set => s.trailD.generateLightingData = value; }
            public int ribbonCount { get => s.trailD.ribbonCount; set => s.trailD.ribbonCount = value; }
            public MinMaxGradient colorOverLifetime { get => s.trailD.colorOverLifetime; set => s.trailD.colorOverLifetime = value; }
            public MinMaxGradient colorOverTrail { get => s.trailD.colorOverTrail; set => s.trailD.colorOverTrail = value; }
            public MinMaxCurve widthOverTrail { get => s.trailD.widthOverTrail; set => s.trailD.widthOverTrail = value; }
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
            public float minKillSpeed { get => s.collisionD.minKillSpeed; set => s.collisionD.minKillSpeed = value; }
            public float maxKillSpeed { get => s.collisionD.maxKillSpeed; set => s.collisionD.maxKillSpeed = value; }
            public int maxCollisionShapes { get => s.collisionD.maxCollisionShapes; set => s.collisionD.maxCollisionShapes = value; }
            public bool enableDynamicColliders { get => s.collisionD.enableDynamicColliders; set => s.collisionD.enableDynamicColliders = value; }
            public bool sendCollisionMessages { get => s.collisionD.sendCollisionMessages; set => s.collisionD.sendCollisionMessages = value; }
        }
        public partial struct NoiseModule
        {
            readonly ParticleSystem s; internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.noiseD.enabled; set => s.noiseD.enabled = value; }
            public MinMaxCurve strength { get => s.noiseD.strength; set => s.noiseD.strength = value; }
            public float frequency { get => s.noiseD.frequency; set => s.noiseD.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseD.scrollSpeed; set => s.noiseD.scrollSpeed = value; }
            public int octaveCount { get => s.noiseD.octaveCount; set => s.noiseD.octaveCount = value; }
        }
        public partial struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s; internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.rotationD.enabled; set => s.rotationD.enabled = value; }
            public MinMaxCurve z { get => s.rotationD.z; set => s.rotationD.z = value; }
        }
        public partial struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s; internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sheetD.enabled; set => s.sheetD.enabled = value; }
            public int numTilesX { get => s.sheetD.numTilesX; set => s.sheetD.numTilesX = value; }
            public int numTilesY { get => s.sheetD.numTilesY; set => s.sheetD.numTilesY = value; }
            public int cycleCount { get => s.sheetD.cycleCount; set => s.sheetD.cycleCount = value; }
            public MinMaxCurve frameOverTime { get => s.sheetD.frameOverTime; set => s.sheetD.frameOverTime = value; }
            public MinMaxCurve startFrame { get => s.sheetD.startFrame; set => s.sheetD.startFrame = value; }
        }
        public partial struct LightsModule
        {
            readonly ParticleSystem s; internal LightsModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.lightsD.enabled; set => s.lightsD.enabled = value; }
            public Light light { get => s.lightsD.light; set => s.lightsD.light = value; }
            public float ratio { get => s.lightsD.ratio; set => s.lightsD.ratio = value; }
            public bool useParticleColor { get => s.lightsD.useParticleColor; set => s.lightsD.useParticleColor = value; }
            public MinMaxCurve rangeMultiplier { get => s.lightsD.rangeMultiplier; set => s.lightsD.rangeMultiplier = value; }
            public MinMaxCurve intensityMultiplier { get => s.lightsD.intensityMultiplier; set => s.lightsD.intensityMultiplier = value; }
        }

        // Play state. A system that was never told to play or stop plays on its own while active if playOnAwake.
        [NonSerialized] bool? told;
        [NonSerialized] bool paused;
        [NonSerialized] float started = float.NaN, pausedAt;
        bool Live => gameObject && gameObject.activeInHierarchy;
        float Elapsed => paused ? pausedAt : float.IsNaN(started) ? 0f : (Time.time - started) * mainD.simulationSpeed;
        bool Running
        {
            get
            {
                bool on = told ?? mainD.playOnAwake;
                if (!on || !Live) return false;
                if (float.IsNaN(started)) started = Time.time; // playing on its own since first seen live
                return mainD.loop || Elapsed < mainD.duration + mainD.startLifetime.constantMax * mainD.startLifetimeMultiplier;
            }
        }
        public bool isPlaying => Running && !paused;
        public bool isPaused => paused && Live;
        public bool isStopped => !Running && !paused;
        public bool isEmitting => isPlaying && (mainD.loop || Elapsed < mainD.duration);
        public int particleCount => 0;
        public float time { get => isStopped ? 0f : Elapsed % Math.Max(1e-6f, mainD.duration); set { started = Time.time - value; pausedAt = value; } }
        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public float totalTime => Elapsed;

        IEnumerable<ParticleSystem> Family(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var p in Family(withChildren))
            {
                if (p.paused) { p.paused = false; p.started = Time.time - p.pausedAt / Math.Max(1e-6f, p.mainD.simulationSpeed); }
                else if (!p.isPlaying) p.started = Time.time;
                p.told = true;
            }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Family(withChildren)) { p.told = false; p.paused = false; }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren)
        {
            foreach (var p in Family(withChildren)) if (p.isPlaying) { p.pausedAt = p.Elapsed; p.paused = true; }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => Family(withChildren).Any(p => p.isPlaying);
        public void Emit(int count) { }
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var p in Family(withChildren))
            {
                float at = restart ? t : p.Elapsed + t;
                p.told = true; p.paused = true; p.pausedAt = at;
            }
        }
        public int GetParticles(Particle[] particles) => 0;
        public void SetParticles(Particle[] particles, int size) { }
        public void SetParticles(Particle[] particles) { }

        public partial struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream>
            { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public float sortingFudge { get; set; }
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        public int activeVertexStreamsCount => streams.Count;
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> s) { s.Clear(); s.AddRange(streams); }
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> s) => streams = new List<ParticleSystemVertexStream>(s);
    }
}
