// Plain stand-in for the Unity engine, written from the mod's calls.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a particle system as stored settings and counters, without simulating it. Play, Stop
    /// and Clear set flags or zero particleCount on the system and, by default, on its child
    /// systems. Emit adds to particleCount and emittedCount at once. The modules read and write the
    /// ParticleSystem's fields directly. Unlike Unity, particles never age or die, so particleCount
    /// only drops through Clear or a clearing Stop.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, TwoColors }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemEmitterVelocityMode { Rigidbody, Transform }

    // Keeps its settings and counts; no particle simulation. Modules are handles that write
    // through to the fields below.
    public class ParticleSystem : Component
    {
        internal MinMaxCurve startSize = 1f, startSpeed = 5f, rateOverTime = 10f, rateOverDistance = 0f;
        internal float startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
        internal MinMaxGradient startColor = new Color(1f, 1f, 1f, 1f);
        internal ParticleSystemSimulationSpace simulationSpace;
        internal ParticleSystemEmitterVelocityMode emitterVelocityMode;
        internal bool playOnAwake = true, loop = true, emissionEnabled = true;
        internal Burst[] bursts = new Burst[0];

        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        // Host side: particles emitted in total, and the last EmitParams given.
        public int emittedCount;
        public EmitParams lastEmitParams;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        private ParticleSystem[] Family(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        /// <summary>
        /// Only sets isPlaying. Unlike Unity, a playing system emits nothing over time, whatever
        /// its emission rates or bursts.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Family(withChildren)) p.isPlaying = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                p.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particleCount = 0;
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem p in Family(withChildren)) p.particleCount = 0;
        }

        public void Emit(int count)
        {
            emittedCount += count;
            particleCount += count;
        }

        public void Emit(EmitParams emitParams, int count)
        {
            // Unlike Unity, the params reach no particle. They are only kept in lastEmitParams,
            // and the count is added as for Emit(count).
            lastEmitParams = emitParams;
            Emit(count);
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin, curveMax;

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            // The multiplier is the constant itself in constant mode, else curveMultiplier.
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant ? constant : curveMultiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.Constant) constant = value;
                    else curveMultiplier = value;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
        }

        public struct EmitParams
        {
            public Vector3 position, velocity, rotation3D;
            public float startSize, rotation;
            public Color startColor;
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public float startSizeMultiplier { get => ps.startSize.Multiplier; set => ps.startSize.Multiplier = value; }
            public float startSpeedMultiplier { get => ps.startSpeed.Multiplier; set => ps.startSpeed.Multiplier = value; }
            public float startSizeXMultiplier { get => ps.startSizeX; set => ps.startSizeX = value; }
            public float startSizeYMultiplier { get => ps.startSizeY; set => ps.startSizeY = value; }
            public float startSizeZMultiplier { get => ps.startSizeZ; set => ps.startSizeZ = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => ps.emitterVelocityMode; set => ps.emitterVelocityMode = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => ps.rateOverDistance; set => ps.rateOverDistance = value; }
            public float rateOverTimeMultiplier { get => ps.rateOverTime.Multiplier; set => ps.rateOverTime.Multiplier = value; }
            public float rateOverDistanceMultiplier { get => ps.rateOverDistance.Multiplier; set => ps.rateOverDistance.Multiplier = value; }
            public int burstCount => ps.bursts.Length;

            public int GetBursts(Burst[] bursts)
            {
                int n = Math.Min(bursts.Length, ps.bursts.Length);
                Array.Copy(ps.bursts, bursts, n);
                return n;
            }

            public void SetBursts(Burst[] bursts)
            {
                ps.bursts = (Burst[])bursts.Clone();
            }
        }
    }
}
