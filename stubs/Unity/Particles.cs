// Stand-in for Unity's particle system: its modules keep their values. No particle is simulated or drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the settings of a particle system and its modules as plain fields, so code that sets
    /// up effects can run and read them back. Each module property builds a new small struct that
    /// holds the system itself, and every module setter writes straight into that system's fields,
    /// as Unity's module structs do. So a module copy taken earlier still sees later changes.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemRenderMode { Billboard }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = Sorted(value, k => k.time); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var copy = keys == null ? new T[0] : (T[])keys.Clone();
            Array.Sort(copy, (a, b) => time(a).CompareTo(time(b)));
            return copy;
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            /// <summary>
            /// Unlike Unity's curve, which records a mode, this stub keeps only two constants. A
            /// single constant of 3 is stored as min 0 and max 3, the same as the range (0, 3), so
            /// the two cannot be told apart here.
            /// </summary>
            [SerializeField] private float m_ConstantMin;
            [SerializeField] private float m_ConstantMax;

            public MinMaxCurve(float constant) { m_ConstantMin = 0f; m_ConstantMax = constant; }
            public MinMaxCurve(float min, float max) { m_ConstantMin = min; m_ConstantMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            /// <summary>
            /// This stub keeps no mode, unlike Unity's, so a single colour and a two-colour range
            /// are stored alike. A gradient is kept beside two fixed colours rather than replacing
            /// them.
            /// </summary>
            [SerializeField] private Color m_ColorMin;
            [SerializeField] private Color m_ColorMax;
            [SerializeField] private Gradient m_Gradient;

            public MinMaxGradient(Color color) { m_ColorMin = Color.black; m_ColorMax = color; m_Gradient = null; }
            public MinMaxGradient(Color min, Color max) { m_ColorMin = min; m_ColorMax = max; m_Gradient = null; }
            public MinMaxGradient(Gradient gradient) { m_ColorMin = Color.black; m_ColorMax = Color.white; m_Gradient = gradient; }
        }

        [Serializable]
        public struct Burst
        {
            /// <summary>
            /// Unity's burst also carries a cycle count, a repeat interval and a probability, but
            /// this stub keeps only the time and the count.
            /// </summary>
            [SerializeField] private float m_Time;
            [SerializeField] private MinMaxCurve m_Count;

            public Burst(float _time, short _count) { m_Time = _time; m_Count = _count; }

            public MinMaxCurve count { get => m_Count; set => m_Count = value; }
        }

        // main
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private bool m_Loop = true;
        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private MinMaxCurve m_StartLifetime = 5f;
        [SerializeField] private MinMaxCurve m_StartSpeed = 5f;
        [SerializeField] private MinMaxCurve m_StartSize = 1f;
        [SerializeField] private MinMaxCurve m_StartRotation = 0f;
        [SerializeField] private MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        [SerializeField] private MinMaxCurve m_GravityModifier = 0f;
        [SerializeField] private ParticleSystemSimulationSpace m_SimulationSpace;
        [SerializeField] private int m_MaxParticles = 1000;
        // emission
        [SerializeField] private bool m_EmissionEnabled = true;
        [SerializeField] private MinMaxCurve m_RateOverTime = 10f;
        [SerializeField] private Burst[] m_Bursts = new Burst[0];
        // shape
        [SerializeField] private bool m_ShapeEnabled = true;
        [SerializeField] private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        [SerializeField] private float m_Radius = 1f;
        // colorOverLifetime
        [SerializeField] private bool m_ColorEnabled;
        [SerializeField] private MinMaxGradient m_ColorOverLifetime = new MinMaxGradient(Color.white);
        // rotationOverLifetime
        [SerializeField] private bool m_RotationEnabled;
        [SerializeField] private MinMaxCurve m_RotationZ = 0f;
        // limitVelocityOverLifetime
        [SerializeField] private bool m_LimitEnabled;
        [SerializeField] private float m_Dampen;
        [SerializeField] private MinMaxCurve m_Limit = 1f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        // Nothing is emitted, so there is nothing to start.
        public void Play() { }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }

            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxCurve startRotation { get => s.m_StartRotation; set => s.m_StartRotation = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityModifier; set => s.m_GravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.m_Bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float radius { get => s.m_Radius; set => s.m_Radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_ColorEnabled; set => s.m_ColorEnabled = value; }
            public MinMaxGradient color { get => s.m_ColorOverLifetime; set => s.m_ColorOverLifetime = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_RotationEnabled; set => s.m_RotationEnabled = value; }
            public MinMaxCurve z { get => s.m_RotationZ; set => s.m_RotationZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_LimitEnabled; set => s.m_LimitEnabled = value; }
            public float dampen { get => s.m_Dampen; set => s.m_Dampen = value; }
            public MinMaxCurve limit { get => s.m_Limit; set => s.m_Limit = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode m_RenderMode = ParticleSystemRenderMode.Billboard;

        public ParticleSystemRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
    }
}
