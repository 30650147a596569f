// Stand-in for the engine's particle systems (UnityEngine): a playing system emits at its rate after
// its start delay, within its duration or looping, ages its particles, moves them by their velocity
// in local or world space, and removes the dead, each frame before LateUpdate. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Settings live in private fields on the ParticleSystem, and the MainModule and EmissionModule
    /// handles read and write them through their back-reference, so setting a member on a copied
    /// module still changes the system. Each frame Simulate ages and moves the live particles,
    /// then, while playing, turns the emission time that falls inside the delay-to-end window into
    /// whole particles and carries the leftover fraction into the next frame.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position, velocity, rotation3D;
            public float startLifetime, remainingLifetime, startSize, rotation;
            public Color32 startColor;
            public uint randomSeed;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A handle on the system's main settings, as in the engine: setting a member changes the system.</summary>
        public struct MainModule
        {
            internal ParticleSystem m_ps;
            public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.m_space; set => m_ps.m_space = value; }
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
            public MinMaxCurve startDelay { get => m_ps.m_startDelay; set => m_ps.m_startDelay = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
            public MinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ps;
            public bool enabled { get => m_ps.m_emission; set => m_ps.m_emission = value; }
            public MinMaxCurve rateOverTime { get => m_ps.m_rate; set => m_ps.m_rate = value; }
        }

        public bool playOnAwake = true;
        private int m_maxParticles = 1000;
        private ParticleSystemSimulationSpace m_space;
        private bool m_loop = true;
        private float m_duration = 5f;
        private MinMaxCurve m_startDelay;
        private MinMaxCurve m_startLifetime = 5f;
        private MinMaxCurve m_startSpeed = 5f;
        private MinMaxCurve m_startSize = 1f;
        private bool m_emission = true;
        private MinMaxCurve m_rate = 10f;

        [NonSerialized] private readonly List<Particle> m_particles = new List<Particle>();
        [NonSerialized] private bool m_playing;
        [NonSerialized] private float m_elapsed;
        [NonSerialized] private float m_emitCarry;
        private static uint s_seed = 1000;

        public MainModule main => new MainModule { m_ps = this };
        public EmissionModule emission => new EmissionModule { m_ps = this };
        public bool isPlaying => m_playing;
        public int particleCount => m_particles.Count;
        private float End => m_startDelay.constant + m_duration;

        /// <summary>Playback position: from Play, start delay included; held at the end once a one-shot system is through.</summary>
        public float time
        {
            get
            {
                float delay = m_startDelay.constant;
                if (!m_loop || m_elapsed < delay) return Mathf.Min(m_elapsed, End);
                return delay + (m_elapsed - delay) % Mathf.Max(0.0001f, m_duration);
            }
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (ps.m_playing) continue;
                ps.m_playing = true;
                ps.m_elapsed = 0f;
                ps.m_emitCarry = 0f;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>StopEmitting lets live particles run out; StopEmittingAndClear removes them too.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_particles.Clear();
            }
        }

        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) =>
            Systems(withChildren).Any(ps => ps.m_particles.Count > 0 || (ps.m_playing && (ps.m_loop || ps.m_elapsed < ps.End)));

        public void Emit(int count)
        {
            bool world = m_space == ParticleSystemSimulationSpace.World;
            for (int i = 0; i < count && m_particles.Count < m_maxParticles; i++)
            {
                // Only the constant of each MinMaxCurve is read, so the Curve, TwoCurves and
                // TwoConstants modes act as their constant field in this stub, unlike Unity, which
                // evaluates or randomises between them.
                float speed = m_startSpeed.constant, life = m_startLifetime.constant;
                // Every particle heads straight along forward at one speed, with no shape module,
                // whereas Unity sets each particle's start position and direction through its
                // shape module.
                m_particles.Add(new Particle
                {
                    position = world ? transform.position : Vector3.zero,
                    velocity = (world ? transform.forward : Vector3.forward) * speed,
                    startLifetime = life,
                    remainingLifetime = life,
                    startSize = m_startSize.constant,
                    startColor = new Color32(255, 255, 255, 255),
                    randomSeed = ++s_seed,
                });
            }
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_particles.Count);
            m_particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            m_particles.Clear();
            for (int i = 0; i < size; i++) m_particles.Add(particles[i]);
        }

        internal override void EngineAwake()
        {
            if (playOnAwake && Application.isPlaying) Play(false);
        }

        internal void Simulate(float dt)
        {
            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_particles.RemoveAt(i); continue; }
                p.position += p.velocity * dt;
                m_particles[i] = p;
            }
            if (!m_playing) return;
            float from = m_elapsed;
            m_elapsed += dt;
            float windowEnd = m_loop ? float.MaxValue : End;
            float active = Mathf.Min(m_elapsed, windowEnd) - Mathf.Max(from, m_startDelay.constant);
            if (m_emission && active > 0f)
            {
                m_emitCarry += m_rate.constant * active;
                int n = (int)m_emitCarry;
                m_emitCarry -= n;
                Emit(n);
            }
            if (!m_loop && m_elapsed >= End && m_particles.Count == 0) m_playing = false;
        }
    }
}
