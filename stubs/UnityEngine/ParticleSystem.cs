// Stand-in for the Unity engine: ParticleSystem and its modules (values held, nothing simulated), ParticleSystemRenderer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum ParticleSystemVertexStream { Position, Normal, Tangent, Color, UV, UV2, UV3, UV4, AnimBlend, AnimFrame, Center, VertexID, SizeX, SizeXY, SizeXYZ, Rotation, Rotation3D, RotationSpeed, Rotation3DSpeed, Velocity, Speed, AgePercent, InvStartLifetime, StableRandomX, Custom1X = 34, Custom1XY, Custom1XYZ, Custom1XYZW, Custom2X, Custom2XY, Custom2XYZ, Custom2XYZW }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        // Module values by "module.property"; the module structs read and write through to here.
        Dictionary<string, object> m_values = new Dictionary<string, object>();
        bool m_playing;
        internal T Get<T>(string key, T fallback) => m_values.TryGetValue(key, out var v) ? (T)v : fallback;
        internal void Set(string key, object value) => m_values[key] = value;

        /// <summary>
        /// This version holds only a single constant, whereas Unity's MinMaxCurve also has curve,
        /// two-curve and two-constant modes with a multiplier.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>
        /// This version holds only a single colour, whereas Unity's MinMaxGradient also supports
        /// gradient and random-between modes.
        /// </summary>
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public bool isPlaying => m_playing;
        public void Play() => Play(true);
        public void Play(bool withChildren) { m_playing = true; if (withChildren) foreach (var c in Children()) c.m_playing = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored here, so StopEmittingAndClear acts like StopEmitting and only
        /// clears the playing flag, whereas Unity also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { m_playing = false; if (withChildren) foreach (var c in Children()) c.m_playing = false; }
        /// <summary>
        /// This stub has an empty body, whereas Unity's Clear removes every live particle, and
        /// those of child systems when withChildren is true.
        /// </summary>
        public void Clear(bool withChildren = true) { }
        IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true);

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { s = this };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { s = this };
        public NoiseModule noise => new NoiseModule { s = this };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { s = this };
        public CustomDataModule customData => new CustomDataModule { s = this };
        public TrailModule trails => new TrailModule { s = this };
        public CollisionModule collision => new CollisionModule { s = this };
        public TriggerModule trigger => new TriggerModule { s = this };
        public SubEmittersModule subEmitters => new SubEmittersModule { s = this };
        public LightsModule lights => new LightsModule { s = this };

        /// <summary>
        /// A burst here keeps only its time and count range, whereas Unity's Burst also carries
        /// cycle count, repeat interval and probability, and stores its count as a MinMaxCurve.
        /// </summary>
        public struct Burst
        {
            public float time;
            public short minCount, maxCount;
            public Burst(float time, short count) : this(time, count, count) { }
            public Burst(float time, short minCount, short maxCount) { this.time = time; this.minCount = minCount; this.maxCount = maxCount; }
        }

        public partial struct MainModule
        {
            internal ParticleSystem s;
            T G<T>(T d, [CallerMemberName] string n = "") => s.Get("main." + n, d);
            void S(object v, [CallerMemberName] string n = "") => s.Set("main." + n, v);
            public bool playOnAwake { get => G(true); set => S(value); }
            public int maxParticles { get => G(1000); set => S(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => G(ParticleSystemSimulationSpace.Local); set => S(value); }
            public ParticleSystemScalingMode scalingMode { get => G(ParticleSystemScalingMode.Local); set => S(value); }
            public ParticleSystemStopAction stopAction { get => G(ParticleSystemStopAction.None); set => S(value); }
        }
        public partial struct EmissionModule
        {
            internal ParticleSystem s;
            T G<T>(T d, [CallerMemberName] string n = "") => s.Get("emission." + n, d);
            void S(object v, [CallerMemberName] string n = "") => s.Set("emission." + n, v);
            public bool enabled { get => G(true); set => S(value); }
            public float rateOverTimeMultiplier { get => G(10f); set => S(value); }
            public float rateOverDistanceMultiplier { get => G(0f); set => S(value); }
            public int burstCount => s.Get("emission.bursts", new Burst[0]).Length;
            public int GetBursts(Burst[] bursts)
            {
                var held = s.Get("emission.bursts", new Burst[0]);
                int n = System.Math.Min(bursts.Length, held.Length);
                System.Array.Copy(held, bursts, n);
                return n;
            }
            public void SetBursts(Burst[] bursts) => s.Set("emission.bursts", (Burst[])bursts.Clone());
            public void SetBursts(Burst[] bursts, int size) { var b = new Burst[size]; System.Array.Copy(bursts, b, size); s.Set("emission.bursts", b); }
        }
        public partial struct CustomDataModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("customData.enabled", false); set => s.Set("customData.enabled", value); }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => s.Get("customData.mode" + stream, ParticleSystemCustomDataMode.Disabled);
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => s.Set("customData.mode" + stream, mode);
            public int GetVectorComponentCount(ParticleSystemCustomData stream) => s.Get("customData.count" + stream, 4);
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => s.Set("customData.count" + stream, count);
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => s.Get("customData.vector" + stream + component, new MinMaxCurve(0f));
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => s.Set("customData.vector" + stream + component, curve);
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => s.Get("customData.color" + stream, new MinMaxGradient(Color.white));
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => s.Set("customData.color" + stream, gradient);
        }
        public partial struct TrailModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("trails.enabled", false); set => s.Set("trails.enabled", value); }
            public bool worldSpace { get => s.Get("trails.worldSpace", false); set => s.Set("trails.worldSpace", value); }
        }
        // Modules the code only copies or switches on and off.
        public partial struct ShapeModule { internal ParticleSystem s; public bool enabled { get => s.Get("shape.enabled", true); set => s.Set("shape.enabled", value); } }
        public partial struct ColorOverLifetimeModule { internal ParticleSystem s; public bool enabled { get => s.Get("colorOverLifetime.enabled", false); set => s.Set("colorOverLifetime.enabled", value); } }
        public partial struct ColorBySpeedModule { internal ParticleSystem s; public bool enabled { get => s.Get("colorBySpeed.enabled", false); set => s.Set("colorBySpeed.enabled", value); } }
        public partial struct RotationOverLifetimeModule { internal ParticleSystem s; public bool enabled { get => s.Get("rotationOverLifetime.enabled", false); set => s.Set("rotationOverLifetime.enabled", value); } }
        public partial struct VelocityOverLifetimeModule { internal ParticleSystem s; public bool enabled { get => s.Get("velocityOverLifetime.enabled", false); set => s.Set("velocityOverLifetime.enabled", value); } }
        public partial struct SizeOverLifetimeModule { internal ParticleSystem s; public bool enabled { get => s.Get("sizeOverLifetime.enabled", false); set => s.Set("sizeOverLifetime.enabled", value); } }
        public partial struct LimitVelocityOverLifetimeModule { internal ParticleSystem s; public bool enabled { get => s.Get("limitVelocityOverLifetime.enabled", false); set => s.Set("limitVelocityOverLifetime.enabled", value); } }
        public partial struct NoiseModule { internal ParticleSystem s; public bool enabled { get => s.Get("noise.enabled", false); set => s.Set("noise.enabled", value); } }
        public partial struct TextureSheetAnimationModule { internal ParticleSystem s; public bool enabled { get => s.Get("textureSheetAnimation.enabled", false); set => s.Set("textureSheetAnimation.enabled", value); } }
        public partial struct CollisionModule { internal ParticleSystem s; public bool enabled { get => s.Get("collision.enabled", false); set => s.Set("collision.enabled", value); } }
        public partial struct TriggerModule { internal ParticleSystem s; public bool enabled { get => s.Get("trigger.enabled", false); set => s.Set("trigger.enabled", value); } }
        public partial struct SubEmittersModule { internal ParticleSystem s; public bool enabled { get => s.Get("subEmitters.enabled", false); set => s.Set("subEmitters.enabled", value); } }
        public partial struct LightsModule { internal ParticleSystem s; public bool enabled { get => s.Get("lights.enabled", false); set => s.Set("lights.enabled", value); } }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        List<ParticleSystemVertexStream> m_streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        List<ParticleSystemVertexStream> m_trailStreams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { streams.Clear(); streams.AddRange(m_streams); }
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) => m_streams = new List<ParticleSystemVertexStream>(streams);
        public void GetActiveTrailVertexStreams(List<ParticleSystemVertexStream> streams) { streams.Clear(); streams.AddRange(m_trailStreams); }
        public void SetActiveTrailVertexStreams(List<ParticleSystemVertexStream> streams) => m_trailStreams = new List<ParticleSystemVertexStream>(streams);
    }
}
