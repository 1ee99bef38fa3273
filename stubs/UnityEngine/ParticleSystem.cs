// Stand-in for Unity's ParticleSystem and its renderer: the modules are structs that read and write
// the system's own stored values; no particle is simulated.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemStopAction { None }
    /// <summary>
    /// Unity's ParticleSystemCullingMode puts Pause at 2, after Automatic and PauseAndCatchup, so
    /// the value stored for it here (0) does not match Unity's.
    /// </summary>
    public enum ParticleSystemCullingMode { Pause }
    public enum ParticleSystemScalingMode { Hierarchy }
    public enum ParticleSystemShapeType { Sphere }
    /// <summary>
    /// Unity also has HorizontalBillboard, VerticalBillboard and None, so Mesh is 4 in Unity but 2
    /// in this stub.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh }
    /// <summary>
    /// Unity's ParticleSystemRenderSpace begins with View and World, which puts Local at 2 there
    /// rather than 0.
    /// </summary>
    public enum ParticleSystemRenderSpace { Local }
    /// <summary>
    /// Unity puts Tangent between Normal and Color in ParticleSystemVertexStream, so Color and UV
    /// have other numbers there than here.
    /// </summary>
    public enum ParticleSystemVertexStream { Position, Normal, Color, UV }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [SerializeField] private MinMaxGradient m_StartColor, m_ColorOverLifetime;
        [SerializeField] private MinMaxCurve m_StartSize = 1f, m_StartSizeX, m_StartSizeY, m_StartSizeZ;
        [SerializeField] private MinMaxCurve m_StartLifetime = 5f, m_StartSpeed, m_GravityModifier;
        [SerializeField] private MinMaxCurve m_StartRotationX, m_StartRotationY, m_StartRotationZ;
        [SerializeField] private MinMaxCurve m_RateOverTime = 10f, m_RateOverDistance;
        [SerializeField] private MinMaxCurve m_VelocityY, m_VelocityZ;
        [SerializeField] private MinMaxCurve m_RotationX, m_RotationY, m_RotationZ;
        /// <summary>
        /// In this stub, loop, play on awake, duration, start speed and max particles start at
        /// false or zero. A new Unity system loops and plays on awake, with a five-second duration,
        /// a start speed of 5 and at most 1000 particles.
        /// </summary>
        [SerializeField] private bool m_StartSize3D = false, m_StartRotation3D, m_Loop, m_PlayOnAwake, m_Prewarm;
        [SerializeField] private bool m_EmissionEnabled, m_ShapeEnabled, m_ColorEnabled, m_VelocityEnabled;
        [SerializeField] private bool m_RotationEnabled, m_RotationSeparateAxes;
        [SerializeField] private float m_Duration, m_ShapeRadius;
        [SerializeField] private int m_MaxParticles;
        [SerializeField] private ParticleSystemSimulationSpace m_SimulationSpace, m_VelocitySpace;
        [SerializeField] private ParticleSystemStopAction m_StopAction;
        [SerializeField] private ParticleSystemCullingMode m_CullingMode;
        [SerializeField] private ParticleSystemScalingMode m_ScalingMode;
        [SerializeField] private ParticleSystemShapeType m_ShapeType;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        /// <summary>Nothing plays here, so stopping has nothing to clear.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            /// <summary>
            /// Unity's constant constructor sets only constantMax and marks the curve as constant.
            /// This stub also copies the value into constantMin, and it keeps no mode or curves.
            /// </summary>
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>A multiplier reads the upper constant and scales both constants when set.</summary>
            internal float Multiplier
            {
                get => constantMax;
                set
                {
                    constantMin *= value / constantMax;
                    constantMax = value;
                }
            }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public float startSizeMultiplier { get => s.m_StartSize.Multiplier; set => s.m_StartSize.Multiplier = value; }
            public float startSizeXMultiplier { get => s.m_StartSizeX.Multiplier; set => s.m_StartSizeX.Multiplier = value; }
            public float startSizeYMultiplier { get => s.m_StartSizeY.Multiplier; set => s.m_StartSizeY.Multiplier = value; }
            public float startSizeZMultiplier { get => s.m_StartSizeZ.Multiplier; set => s.m_StartSizeZ.Multiplier = value; }
            /// <summary>
            /// This is read-only here, while Unity's startSize3D can also be set.
            /// </summary>
            public bool startSize3D => s.m_StartSize3D;
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public float startLifetimeMultiplier { get => s.m_StartLifetime.Multiplier; set => s.m_StartLifetime.Multiplier = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityModifier; set => s.m_GravityModifier = value; }
            public bool startRotation3D { get => s.m_StartRotation3D; set => s.m_StartRotation3D = value; }
            public MinMaxCurve startRotationX { get => s.m_StartRotationX; set => s.m_StartRotationX = value; }
            public MinMaxCurve startRotationY { get => s.m_StartRotationY; set => s.m_StartRotationY = value; }
            public MinMaxCurve startRotationZ { get => s.m_StartRotationZ; set => s.m_StartRotationZ = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public bool prewarm { get => s.m_Prewarm; set => s.m_Prewarm = value; }
            public ParticleSystemStopAction stopAction { get => s.m_StopAction; set => s.m_StopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => s.m_CullingMode; set => s.m_CullingMode = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_ScalingMode; set => s.m_ScalingMode = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.m_RateOverTime.Multiplier; set => s.m_RateOverTime.Multiplier = value; }
            public MinMaxCurve rateOverDistance { get => s.m_RateOverDistance; set => s.m_RateOverDistance = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float radius { get => s.m_ShapeRadius; set => s.m_ShapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_ColorEnabled; set => s.m_ColorEnabled = value; }
            public MinMaxGradient color { get => s.m_ColorOverLifetime; set => s.m_ColorOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_VelocityEnabled; set => s.m_VelocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.m_VelocitySpace; set => s.m_VelocitySpace = value; }
            public MinMaxCurve y { get => s.m_VelocityY; set => s.m_VelocityY = value; }
            public MinMaxCurve z { get => s.m_VelocityZ; set => s.m_VelocityZ = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_RotationEnabled; set => s.m_RotationEnabled = value; }
            public bool separateAxes { get => s.m_RotationSeparateAxes; set => s.m_RotationSeparateAxes = value; }
            public MinMaxCurve x { get => s.m_RotationX; set => s.m_RotationX = value; }
            public MinMaxCurve y { get => s.m_RotationY; set => s.m_RotationY = value; }
            public MinMaxCurve z { get => s.m_RotationZ; set => s.m_RotationZ = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public float lengthScale { get; set; } = 2f;
        [field: SerializeField] public float velocityScale { get; set; }
        [field: SerializeField] public float cameraVelocityScale { get; set; }
        [field: SerializeField] public ParticleSystemRenderSpace alignment { get; set; }
        [field: SerializeField] public Mesh mesh { get; set; }
        [field: SerializeField] private List<ParticleSystemVertexStream> activeVertexStreams { get; set; }

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) =>
            activeVertexStreams = new List<ParticleSystemVertexStream>(streams);
    }
}
