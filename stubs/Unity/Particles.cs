// Stand-in for Unity (UnityEngine), written for JallaFen: ParticleSystem with its modules (settings kept as data, nothing simulated). Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's four curve modes exist here, since Curve and TwoCurves are missing, so
    /// no MinMaxCurve in this stub can hold an actual curve.
    /// </summary>
    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        TwoConstants = 3
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1
    }

    /// <summary>
    /// None is the only stop action here, whereas Unity also offers Disable, Destroy and Callback,
    /// so nothing happens when playback ends.
    /// </summary>
    public enum ParticleSystemStopAction
    {
        None = 0
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemInheritVelocityMode
    {
        Initial = 0
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        ConeVolume = 8,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        BoxShell = 15,
        BoxEdge = 16,
        Donut = 17,
        Rectangle = 18,
        SpriteRenderer = 20
    }

    public enum ParticleSystemMeshShapeType
    {
        Vertex = 0,
        Triangle = 2
    }

    /// <summary>
    /// Adds nothing to Renderer, while Unity's ParticleSystemRenderer has its own settings such as
    /// renderMode.
    /// </summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    // A ParticleSystem keeps its module settings and play state; the modules are views that write through to it.
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Only constant values can be built here, and mode, curveMultiplier and the constants have
        /// only getters, whereas Unity's MinMaxCurve also holds curves and lets each of these be
        /// set.
        /// </summary>
        [Serializable]
        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_CurveMultiplier;
            private float m_ConstantMin;
            private float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_CurveMultiplier = 0f;
                m_ConstantMin = 0f;
                m_ConstantMax = constant;
            }

            public ParticleSystemCurveMode mode
            {
                get { return m_Mode; }
            }

            public float curveMultiplier
            {
                get { return m_CurveMultiplier; }
            }

            public float constantMax
            {
                get { return m_ConstantMax; }
            }

            public float constantMin
            {
                get { return m_ConstantMin; }
            }

            public float constant
            {
                get { return m_ConstantMax; }
            }

            // What a module's "...Multiplier" property reads and writes: the constant, or the curves' scale.
            internal float Scalar
            {
                get { return m_Mode == ParticleSystemCurveMode.Constant || m_Mode == ParticleSystemCurveMode.TwoConstants ? m_ConstantMax : m_CurveMultiplier; }
                set
                {
                    if (m_Mode == ParticleSystemCurveMode.Constant || m_Mode == ParticleSystemCurveMode.TwoConstants) m_ConstantMax = value;
                    else m_CurveMultiplier = value;
                }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        internal sealed class MainData
        {
            internal float duration = 5f;
            internal bool loop = true;
            internal bool playOnAwake = true;
            internal ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            internal float simulationSpeed = 1f;
            internal MinMaxCurve startDelay = 0f;
            internal MinMaxCurve startLifetime = 5f;
            internal MinMaxCurve startSpeed = 5f;
            internal bool startSize3D;
            internal MinMaxCurve startSize = 1f;
            internal MinMaxCurve startSizeY = 1f;
            internal MinMaxCurve startSizeZ = 1f;
            internal ParticleSystemStopAction stopAction = ParticleSystemStopAction.None;
            internal bool useUnscaledTime;
            internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            internal int maxParticles = 1000;
        }

        internal sealed class EmissionData
        {
            internal bool enabled = true;
            internal MinMaxCurve rateOverTime = 10f;
            internal MinMaxCurve rateOverDistance = 0f;
            internal int burstCount;
        }

        internal sealed class ShapeData
        {
            internal bool enabled = true;
            internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            internal float angle = 25f;
            internal float radius = 1f;
            internal float donutRadius = 0.2f;
            internal float length = 5f;
            internal Mesh mesh;
            internal MeshRenderer meshRenderer;
            internal SkinnedMeshRenderer skinnedMeshRenderer;
            internal ParticleSystemMeshShapeType meshShapeType = ParticleSystemMeshShapeType.Vertex;
            internal Vector3 position = Vector3.zero;
            internal Vector3 rotation = Vector3.zero;
            internal Vector3 scale = Vector3.one;
        }

        internal sealed class AxesData
        {
            internal bool enabled;
            internal bool separateAxes;
            internal MinMaxCurve x = 0f;
            internal MinMaxCurve y = 0f;
            internal MinMaxCurve z = 0f;
            internal MinMaxCurve radial = 0f;
        }

        internal sealed class InheritData
        {
            internal bool enabled;
            internal ParticleSystemInheritVelocityMode mode = ParticleSystemInheritVelocityMode.Initial;
            internal MinMaxCurve curve = 0f;
        }

        internal sealed class ToggleData
        {
            internal bool enabled;
            internal bool sendCollisionMessages;
        }

        internal sealed class SubEmitterData
        {
            internal bool enabled;
            internal List<ParticleSystem> systems = new List<ParticleSystem>();
        }

        internal MainData m_Main = new MainData();
        internal EmissionData m_Emission = new EmissionData();
        internal ShapeData m_Shape = new ShapeData();
        internal AxesData m_Velocity = new AxesData();
        internal AxesData m_Force = new AxesData();
        internal AxesData m_Limit = new AxesData { x = 1f, y = 1f, z = 1f };
        internal AxesData m_Noise = new AxesData { x = 1f, y = 1f, z = 1f };
        internal InheritData m_Inherit = new InheritData();
        internal ToggleData m_Collision = new ToggleData();
        internal ToggleData m_Trigger = new ToggleData();
        internal ToggleData m_Lights = new ToggleData();
        internal ToggleData m_Trails = new ToggleData();
        internal SubEmitterData m_SubEmitters = new SubEmitterData();
        [NonSerialized] private bool m_Playing;
        [NonSerialized] private bool m_Emitting;
        [NonSerialized] private bool m_Paused;
        [NonSerialized] private float m_Time;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(this); } }
        public ForceOverLifetimeModule forceOverLifetime { get { return new ForceOverLifetimeModule(this); } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule(this); } }
        public NoiseModule noise { get { return new NoiseModule(this); } }
        public InheritVelocityModule inheritVelocity { get { return new InheritVelocityModule(this); } }
        public CollisionModule collision { get { return new CollisionModule(this); } }
        public TriggerModule trigger { get { return new TriggerModule(this); } }
        public LightsModule lights { get { return new LightsModule(this); } }
        public TrailModule trails { get { return new TrailModule(this); } }
        public SubEmittersModule subEmitters { get { return new SubEmittersModule(this); } }

        public bool isPlaying
        {
            get { return m_Playing; }
        }

        public float time
        {
            get { return m_Time; }
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                // A paused system (Simulate leaves one so) resumes where it is; a stopped one starts afresh.
                if (!ps.m_Playing && !ps.m_Paused) ps.m_Time = 0f;
                ps.m_Paused = false;
                ps.m_Playing = true;
                ps.m_Emitting = true;
            }
        }

        // StopEmitting leaves the system playing until its last particles would have died (see Advance).
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_Emitting = false;
                ps.m_Paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.m_Playing = false;
                    ps.m_Time = 0f;
                }
            }
        }

        // Unity leaves a simulated system paused at the time reached.
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            // Only the clock moves: no particles are spawned or stepped, and fixedTimeStep is
            // ignored, whereas Unity advances its simulation in fixed steps when that flag is
            // true.
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                float start = restart ? 0f : ps.m_Time;
                float total = start + t * ps.m_Main.simulationSpeed;
                float duration = ps.m_Main.duration;
                ps.m_Time = ps.m_Main.loop && duration > 0f ? total % duration : Math.Min(total, duration);
                ps.m_Playing = false;
                ps.m_Emitting = false;
                ps.m_Paused = true;
            }
        }

        /// <summary>
        /// No particles are tracked, so a stopped or non-looping system stays playing for a full
        /// startLifetime after duration even if nothing was emitted, and startDelay is never waited
        /// out, whereas Unity ends playback once its live particles are gone.
        /// </summary>
        internal void Advance(float deltaTime, float unscaledDeltaTime)
        {
            if (!m_Playing) return;
            m_Time += (m_Main.useUnscaledTime ? unscaledDeltaTime : deltaTime) * m_Main.simulationSpeed;
            if (m_Time < m_Main.duration) return;
            if (m_Main.loop && m_Emitting)
            {
                m_Time = m_Main.duration > 0f ? m_Time % m_Main.duration : 0f;
                return;
            }
            m_Emitting = false;
            if (m_Time >= m_Main.duration + m_Main.startLifetime.Scalar)
            {
                m_Playing = false;
                m_Time = 0f;
            }
        }

        internal override void OnBecameActive()
        {
            if (m_Main.playOnAwake) Play(false);
        }

        internal override void OnBecameInactive()
        {
            m_Playing = false;
            m_Emitting = false;
            m_Paused = false;
            m_Time = 0f;
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal MainModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private MainData D { get { return m_ParticleSystem.m_Main; } }

            /// <summary>
            /// duration, simulationSpeed, startDelay, startSize3D, stopAction, useUnscaledTime,
            /// scalingMode and maxParticles have only getters here, whereas Unity's MainModule lets
            /// them be set.
            /// </summary>
            public float duration { get { return D.duration; } }
            public bool loop { get { return D.loop; } set { D.loop = value; } }
            public bool playOnAwake { get { return D.playOnAwake; } set { D.playOnAwake = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return D.simulationSpace; } set { D.simulationSpace = value; } }
            public float simulationSpeed { get { return D.simulationSpeed; } }
            public MinMaxCurve startDelay { get { return D.startDelay; } }
            public MinMaxCurve startLifetime { get { return D.startLifetime; } }
            public float startLifetimeMultiplier { get { return D.startLifetime.Scalar; } set { D.startLifetime.Scalar = value; } }
            public float startSpeedMultiplier { get { return D.startSpeed.Scalar; } set { D.startSpeed.Scalar = value; } }
            public bool startSize3D { get { return D.startSize3D; } }
            public float startSizeMultiplier { get { return D.startSize.Scalar; } set { D.startSize.Scalar = value; } }
            public float startSizeXMultiplier { get { return D.startSize.Scalar; } set { D.startSize.Scalar = value; } }
            public float startSizeYMultiplier { get { return D.startSizeY.Scalar; } set { D.startSizeY.Scalar = value; } }
            public float startSizeZMultiplier { get { return D.startSizeZ.Scalar; } set { D.startSizeZ.Scalar = value; } }
            public ParticleSystemStopAction stopAction { get { return D.stopAction; } }
            public bool useUnscaledTime { get { return D.useUnscaledTime; } }
            public ParticleSystemScalingMode scalingMode { get { return D.scalingMode; } }
            public int maxParticles { get { return D.maxParticles; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal EmissionModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private EmissionData D { get { return m_ParticleSystem.m_Emission; } }

            public bool enabled { get { return D.enabled; } set { D.enabled = value; } }
            public float rateOverTimeMultiplier { get { return D.rateOverTime.Scalar; } set { D.rateOverTime.Scalar = value; } }
            /// <summary>
            /// rateOverDistance, rateOverDistanceMultiplier and burstCount can only be read here,
            /// and rateOverTime has no curve property, whereas Unity exposes and sets all of them.
            /// </summary>
            public MinMaxCurve rateOverDistance { get { return D.rateOverDistance; } }
            public float rateOverDistanceMultiplier { get { return D.rateOverDistance.Scalar; } }
            public int burstCount { get { return D.burstCount; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal ShapeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private ShapeData D { get { return m_ParticleSystem.m_Shape; } }

            public bool enabled { get { return D.enabled; } set { D.enabled = value; } }
            public ParticleSystemShapeType shapeType { get { return D.shapeType; } set { D.shapeType = value; } }
            /// <summary>
            /// angle, radius, length and meshRenderer have only getters here, whereas Unity's
            /// ShapeModule lets them be set.
            /// </summary>
            public float angle { get { return D.angle; } }
            public float radius { get { return D.radius; } }
            public float donutRadius { get { return D.donutRadius; } set { D.donutRadius = value; } }
            public float length { get { return D.length; } }
            public Mesh mesh { get { return D.mesh; } set { D.mesh = value; } }
            public MeshRenderer meshRenderer { get { return D.meshRenderer; } }
            public SkinnedMeshRenderer skinnedMeshRenderer { get { return D.skinnedMeshRenderer; } set { D.skinnedMeshRenderer = value; } }
            public ParticleSystemMeshShapeType meshShapeType { get { return D.meshShapeType; } set { D.meshShapeType = value; } }
            public Vector3 position { get { return D.position; } set { D.position = value; } }
            public Vector3 rotation { get { return D.rotation; } set { D.rotation = value; } }
            public Vector3 scale { get { return D.scale; } set { D.scale = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal VelocityOverLifetimeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private AxesData D { get { return m_ParticleSystem.m_Velocity; } }

            /// <summary>
            /// enabled can only be read here, and the axis curves are reachable only through their
            /// multipliers, whereas Unity lets enabled and each curve be set.
            /// </summary>
            public bool enabled { get { return D.enabled; } }
            public float xMultiplier { get { return D.x.Scalar; } set { D.x.Scalar = value; } }
            public float yMultiplier { get { return D.y.Scalar; } set { D.y.Scalar = value; } }
            public float zMultiplier { get { return D.z.Scalar; } set { D.z.Scalar = value; } }
            public float radialMultiplier { get { return D.radial.Scalar; } set { D.radial.Scalar = value; } }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal ForceOverLifetimeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private AxesData D { get { return m_ParticleSystem.m_Force; } }

            public bool enabled { get { return D.enabled; } }
            public float xMultiplier { get { return D.x.Scalar; } set { D.x.Scalar = value; } }
            public float yMultiplier { get { return D.y.Scalar; } set { D.y.Scalar = value; } }
            public float zMultiplier { get { return D.z.Scalar; } set { D.z.Scalar = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal LimitVelocityOverLifetimeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private AxesData D { get { return m_ParticleSystem.m_Limit; } }

            public bool enabled { get { return D.enabled; } }
            public bool separateAxes { get { return D.separateAxes; } }
            public float limitMultiplier { get { return D.x.Scalar; } set { D.x.Scalar = value; } }
            public float limitXMultiplier { get { return D.x.Scalar; } set { D.x.Scalar = value; } }
            public float limitYMultiplier { get { return D.y.Scalar; } set { D.y.Scalar = value; } }
            public float limitZMultiplier { get { return D.z.Scalar; } set { D.z.Scalar = value; } }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal NoiseModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private AxesData D { get { return m_ParticleSystem.m_Noise; } }

            public bool enabled { get { return D.enabled; } }
            public bool separateAxes { get { return D.separateAxes; } }
            public float strengthMultiplier { get { return D.x.Scalar; } set { D.x.Scalar = value; } }
            public float strengthXMultiplier { get { return D.x.Scalar; } set { D.x.Scalar = value; } }
            public float strengthYMultiplier { get { return D.y.Scalar; } set { D.y.Scalar = value; } }
            public float strengthZMultiplier { get { return D.z.Scalar; } set { D.z.Scalar = value; } }
        }

        public struct InheritVelocityModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal InheritVelocityModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private InheritData D { get { return m_ParticleSystem.m_Inherit; } }

            public bool enabled { get { return D.enabled; } set { D.enabled = value; } }
            public ParticleSystemInheritVelocityMode mode { get { return D.mode; } set { D.mode = value; } }
            public float curveMultiplier { get { return D.curve.Scalar; } set { D.curve.Scalar = value; } }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal CollisionModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled { get { return m_ParticleSystem.m_Collision.enabled; } set { m_ParticleSystem.m_Collision.enabled = value; } }
            public bool sendCollisionMessages { get { return m_ParticleSystem.m_Collision.sendCollisionMessages; } set { m_ParticleSystem.m_Collision.sendCollisionMessages = value; } }
        }

        public struct TriggerModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal TriggerModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled { get { return m_ParticleSystem.m_Trigger.enabled; } set { m_ParticleSystem.m_Trigger.enabled = value; } }
        }

        public struct LightsModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal LightsModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled { get { return m_ParticleSystem.m_Lights.enabled; } set { m_ParticleSystem.m_Lights.enabled = value; } }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal TrailModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled { get { return m_ParticleSystem.m_Trails.enabled; } set { m_ParticleSystem.m_Trails.enabled = value; } }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal SubEmittersModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private SubEmitterData D { get { return m_ParticleSystem.m_SubEmitters; } }

            /// <summary>
            /// enabled is read-only here and sub-emitters can only be listed, with no way to add or
            /// remove them as Unity's SubEmittersModule allows.
            /// </summary>
            public bool enabled { get { return D.enabled; } }

            public int subEmittersCount
            {
                get { return D.systems.Count; }
            }

            public ParticleSystem GetSubEmitterSystem(int index)
            {
                return D.systems[index];
            }
        }
    }
}
