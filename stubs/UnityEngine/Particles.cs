// Stand-in for the Unity engine (UnityEngine.ParticleSystemModule): ParticleSystem with struct modules
// that write through to the system, and a plain particle counter (lifetimes only, nothing drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }

    public sealed class ParticleSystem : Component
    {
        internal static readonly SortedDictionary<int, ParticleSystem> s_All = new SortedDictionary<int, ParticleSystem>();
        internal override void OnRegistered() { s_All[GetInstanceID()] = this; }
        internal override void OnUnregistered() { s_All.Remove(GetInstanceID()); }

        // module state
        internal float m_Duration = 5f;
        internal bool m_Loop = true, m_PlayOnAwake = true;
        internal int m_MaxParticles = 1000;
        internal MinMaxCurve m_StartLifetime = new MinMaxCurve(5f), m_StartSize = new MinMaxCurve(1f), m_StartSpeed = new MinMaxCurve(5f);
        internal MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        internal bool m_EmissionEnabled = true;
        internal MinMaxCurve m_RateOverTime = new MinMaxCurve(10f);
        internal bool m_ShapeEnabled = true;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal Vector3 m_ShapeScale = Vector3.one;
        internal bool m_ColorOverLifetimeEnabled;

        // simulation state: remaining life of each particle
        List<float> m_Particles = new List<float>();
        bool m_Playing;
        float m_Elapsed, m_EmitCarry;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        IEnumerable<ParticleSystem> Targets(bool withChildren) =>
            withChildren && m_GameObject != null ? (IEnumerable<ParticleSystem>)m_GameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var ps in Targets(withChildren)) ps.PlaySelf(); }
        void PlaySelf()
        {
            if (m_Playing) return;
            m_Playing = true;
            m_Elapsed = 0f;
            m_EmitCarry = 0f;
        }
        public void Clear(bool withChildren) { foreach (var ps in Targets(withChildren)) ps.m_Particles.Clear(); }
        public void Emit(int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
                m_Particles.Add(m_StartLifetime.Sample());
        }

        internal void Step(float dt)
        {
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                m_Particles[i] -= dt;
                if (m_Particles[i] <= 0f) m_Particles.RemoveAt(i);
            }
            if (!m_Playing) return;
            float before = m_Elapsed;
            m_Elapsed += dt;
            if (m_EmissionEnabled)
            {
                float span = m_Loop ? dt : Math.Max(0f, Math.Min(m_Elapsed, m_Duration) - before);
                m_EmitCarry += m_RateOverTime.Sample() * span;
                int n = (int)Math.Floor(m_EmitCarry);
                m_EmitCarry -= n;
                Emit(n);
            }
            if (!m_Loop && m_Elapsed >= m_Duration && m_Particles.Count == 0) m_Playing = false;
        }
        internal static void SimulateAll(float dt)
        {
            foreach (var ps in new List<ParticleSystem>(s_All.Values))
                if (!ps.m_Destroyed && ps.m_GameObject != null && ps.m_GameObject.activeInHierarchy) ps.Step(dt);
        }

        internal override void OnAdded()
        {
            if (m_GameObject.GetComponent<ParticleSystemRenderer>() == null) m_GameObject.AddComponent<ParticleSystemRenderer>();
        }
        internal override void OnActivated() { if (m_PlayOnAwake) PlaySelf(); }
        internal override void OnCloned(Object original, Dictionary<Object, Object> map)
        {
            m_Particles = new List<float>();
            m_Playing = false;
            m_Elapsed = m_EmitCarry = 0f;
        }

        public struct MainModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            public bool loop { get => m_ParticleSystem.m_Loop; set => m_ParticleSystem.m_Loop = value; }
            public bool playOnAwake { get => m_ParticleSystem.m_PlayOnAwake; set => m_ParticleSystem.m_PlayOnAwake = value; }
            public int maxParticles { get => m_ParticleSystem.m_MaxParticles; set => m_ParticleSystem.m_MaxParticles = Math.Max(0, value); }
            public MinMaxCurve startLifetime { get => m_ParticleSystem.m_StartLifetime; set => m_ParticleSystem.m_StartLifetime = value; }
            public MinMaxCurve startSize { get => m_ParticleSystem.m_StartSize; set => m_ParticleSystem.m_StartSize = value; }
            public MinMaxCurve startSpeed { get => m_ParticleSystem.m_StartSpeed; set => m_ParticleSystem.m_StartSpeed = value; }
            public MinMaxGradient startColor { get => m_ParticleSystem.m_StartColor; set => m_ParticleSystem.m_StartColor = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            public bool enabled { get => m_ParticleSystem.m_EmissionEnabled; set => m_ParticleSystem.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_ParticleSystem.m_RateOverTime; set => m_ParticleSystem.m_RateOverTime = value; }
        }
        /// <summary>
        /// Shape settings are only stored here. Particles in this stub have no position, so shape
        /// type and scale never affect emission as they do in Unity.
        /// </summary>
        public struct ShapeModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal ShapeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            public bool enabled { get => m_ParticleSystem.m_ShapeEnabled; set => m_ParticleSystem.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_ParticleSystem.m_ShapeType; set => m_ParticleSystem.m_ShapeType = value; }
            public Vector3 scale { get => m_ParticleSystem.m_ShapeScale; set => m_ParticleSystem.m_ShapeScale = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            /// <summary>
            /// The flag is only stored. Particles here are just lifetimes, so it changes nothing,
            /// unlike Unity, where it tints particles as they age.
            /// </summary>
            public bool enabled { get => m_ParticleSystem.m_ColorOverLifetimeEnabled; set => m_ParticleSystem.m_ColorOverLifetimeEnabled = value; }
        }

        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>
            /// Only the constant is ever read, so Unity's curve and random-between-two-constants
            /// modes have no effect in this stub: every particle gets the same start lifetime, and
            /// the emission rate never varies.
            /// </summary>
            internal float Sample() => constant;
        }
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) { this.color = color; colorMin = Color.clear; colorMax = Color.clear; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
