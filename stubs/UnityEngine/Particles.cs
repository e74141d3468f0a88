// Stand-in for the Unity engine: particle systems. Particles come from Emit and are moved each
// frame (age, gravity, drag, speed limit, motion); the modules that only change how particles
// look keep their settings for the renderer, which is not rebuilt. Also the curves and gradients
// they take, and the particle jobs.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
    }

    public enum ParticleSystemSortMode
    {
        None,
        Distance,
    }

    public enum ParticleSystemAnimationMode
    {
        Grid,
    }

    public enum ParticleSystemAnimationType
    {
        WholeSheet,
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; }

        public float value { get; }
    }

    public class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])keys.Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        // Keys made from a time and a value are flat, so between two of them the curve eases
        // from one value to the next; before the first and after the last it holds.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time < keys[i].time)
                {
                    float s = (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time);
                    return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * s * s * (3f - 2f * s);
                }
            return keys[keys.Length - 1].value;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] colorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public sealed class ParticleSystem : Component
    {
        // Every particle system made, so the frame loop can move them.
        private static readonly List<ParticleSystem> all = new List<ParticleSystem>();

        private struct Particle
        {
            public Vector3 Position, Velocity;
            public float SizeX, SizeY, SizeZ, Lifetime, Age;
            public Color32 Colour;
            public uint Seed;

            // A fixed number in [0, 1) from the seed, for settings that pick between two values.
            public float Chance
            {
                get
                {
                    uint x = Seed * 2654435761u;
                    x ^= x >> 15;
                    return (x & 0xFFFFFF) / 16777216f;
                }
            }
        }

        private readonly List<Particle> particles = new List<Particle>();
        private readonly System.Random seeds = new System.Random(1);

        // main
        private ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        private int maxParticles = 1000;
        private bool playOnAwake = true;
        private bool loop = true;
        private MinMaxCurve gravityModifier = 0f;
        private MinMaxCurve startSpeed = 5f;
        // the other modules
        private bool emissionEnabled = true;
        private bool shapeEnabled = true;
        private bool sizeEnabled;
        private MinMaxCurve size = 1f;
        private bool colourEnabled;
        private MinMaxGradient colour;
        private bool rotationEnabled;
        private MinMaxCurve rotationZ = 0f;
        private bool sheetEnabled;
        private ParticleSystemAnimationMode sheetMode;
        private int tilesX = 1, tilesY = 1;
        private ParticleSystemAnimationType sheetAnimation;
        private MinMaxCurve frameOverTime = 0f;
        private int cycleCount = 1;
        private bool limitEnabled;
        private MinMaxCurve drag = 0f;
        private MinMaxCurve limit = 1f;
        private float dampen;

        public bool isPlaying { get; private set; }

        public int particleCount => particles.Count;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        // A particle system comes with its renderer, and plays at once while playOnAwake is on.
        internal override void Added()
        {
            gameObject.AddComponent<ParticleSystemRenderer>();
            all.Add(this);
            isPlaying = playOnAwake;
        }

        public void Play(bool withChildren)
        {
            // withChildren is ignored here, and playing never emits: particles come only from
            // Emit. Unity's playing system also emits at its emission module's rate and, with
            // withChildren, plays its child systems too.
            isPlaying = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // Both arguments are ignored here, so child systems are not stopped even with
            // withChildren true, unlike Unity. Stopping and clearing this one system matches
            // Unity's StopEmittingAndClear.
            isPlaying = false;
            particles.Clear();
        }

        // count particles as the parameters give them, as far as maxParticles allows.
        public void Emit(EmitParams emitParams, int count)
        {
            // Fields of emitParams left unset count as zero here, so a particle whose
            // startLifetime was never set dies in its first Step. Unity takes any unset value from
            // the system's main module instead.
            for (int n = 0; n < count && particles.Count < maxParticles; n++)
            {
                float s = emitParams.startSize;
                particles.Add(new Particle
                {
                    Position = emitParams.position,
                    Velocity = emitParams.velocity,
                    SizeX = s,
                    SizeY = s,
                    SizeZ = s,
                    Lifetime = emitParams.startLifetime,
                    Colour = emitParams.startColor,
                    Seed = emitParams.seedSet ? emitParams.randomSeed : (uint)seeds.Next() ^ (uint)seeds.Next() << 16,
                });
            }
        }

        // One frame for every playing system: particles age and the dead go, the living fall,
        // are slowed and move; then the behaviours beside the system hear that its update is
        // scheduled.
        internal static void StepAll(float dt)
        {
            all.RemoveAll(s => s == null);
            foreach (ParticleSystem system in all.ToArray())
            {
                if (system == null || !system.isPlaying) continue;
                system.Step(dt);
                system.Scheduled();
            }
        }

        private void Step(float dt)
        {
            Vector3 gravity = Physics.gravity;
            int kept = 0;
            for (int i = 0; i < particles.Count; i++)
            {
                Particle p = particles[i];
                p.Age += dt;
                if (p.Age >= p.Lifetime) continue;
                float lived = p.Age / p.Lifetime, chance = p.Chance;
                p.Velocity += gravity * (gravityModifier.Evaluate(lived, chance) * dt);
                if (limitEnabled)
                {
                    p.Velocity *= Mathf.Max(0f, 1f - drag.Evaluate(lived, chance) * dt);
                    // Dampen is the share of the speed above the limit taken off.
                    float speed = p.Velocity.magnitude, most = limit.Evaluate(lived, chance);
                    if (speed > most) p.Velocity *= (speed - (speed - most) * dampen) / speed;
                }
                p.Position += p.Velocity * dt;
                particles[kept++] = p;
            }
            particles.RemoveRange(kept, particles.Count - kept);
        }

        private void Scheduled()
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
            {
                if (behaviour != null) Loop.Tell(behaviour, "OnParticleUpdateJobScheduled");
            }
        }

        // The particles as arrays a job reads and writes, and back.
        internal ParticleSystemJobs.ParticleSystemJobData Views(out float[][] floats, out Color32[] colours, out uint[] seeds)
        {
            int n = particles.Count;
            floats = new float[6][];
            for (int k = 0; k < 6; k++) floats[k] = new float[n];
            colours = new Color32[n];
            seeds = new uint[n];
            for (int i = 0; i < n; i++)
            {
                Particle p = particles[i];
                floats[0][i] = p.Position.x;
                floats[1][i] = p.Position.y;
                floats[2][i] = p.Position.z;
                floats[3][i] = p.SizeX;
                floats[4][i] = p.SizeY;
                floats[5][i] = p.SizeZ;
                colours[i] = p.Colour;
                seeds[i] = p.Seed;
            }
            return new ParticleSystemJobs.ParticleSystemJobData(n,
                new ParticleSystemJobs.ParticleSystemNativeArray3(floats[0], floats[1], floats[2]),
                new ParticleSystemJobs.ParticleSystemNativeArray3(floats[3], floats[4], floats[5]),
                new NativeArray<Color32>(colours), new NativeArray<uint>(seeds));
        }

        internal void Keep(float[][] floats, Color32[] colours, uint[] seeds)
        {
            for (int i = 0; i < particles.Count; i++)
            {
                Particle p = particles[i];
                p.Position = new Vector3(floats[0][i], floats[1][i], floats[2][i]);
                p.SizeX = floats[3][i];
                p.SizeY = floats[4][i];
                p.SizeZ = floats[5][i];
                p.Colour = colours[i];
                p.Seed = seeds[i];
                particles[i] = p;
            }
        }

        // A curve given as one value, two values to pick between, or a curve over the particle's
        // life times a multiplier.
        public struct MinMaxCurve
        {
            private readonly float min, max;
            private readonly AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                min = max = constant;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                min = max = multiplier;
                this.curve = curve;
            }

            public MinMaxCurve(float min, float max)
            {
                this.min = min;
                this.max = max;
                curve = null;
            }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }

            // The value at a share of the particle's life, for a particle's own chance in [0, 1).
            internal float Evaluate(float lived, float chance)
            {
                if (curve != null) return min * curve.Evaluate(lived);
                return min + (max - min) * chance;
            }
        }

        public struct MinMaxGradient
        {
            private readonly Gradient gradient;

            public MinMaxGradient(Gradient gradient)
            {
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        // What one emitted particle starts with. A seed left unset is drawn afresh for each.
        public struct EmitParams
        {
            private uint seed;
            internal bool seedSet;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            /// <summary>
            /// Stored but never read in this stub, whereas Unity starts the emitted particle turned
            /// by this rotation.
            /// </summary>
            public float rotation { get; set; }
            public Color32 startColor { get; set; }

            public uint randomSeed
            {
                get { return seed; }
                set
                {
                    seed = value;
                    seedSet = true;
                }
            }

            public void ResetRandomSeed()
            {
                seed = 0;
                seedSet = false;
            }
        }

        // The modules write their system's own settings.
        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public ParticleSystemSimulationSpace simulationSpace { set { system.simulationSpace = value; } }
            public int maxParticles { set { system.maxParticles = value; } }
            public bool playOnAwake { set { system.playOnAwake = value; } }
            public bool loop { set { system.loop = value; } }
            public MinMaxCurve gravityModifier { set { system.gravityModifier = value; } }
            public MinMaxCurve startSpeed { set { system.startSpeed = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system) { this.system = system; }

            public bool enabled { set { system.emissionEnabled = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { set { system.shapeEnabled = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal SizeOverLifetimeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { set { system.sizeEnabled = value; } }
            public MinMaxCurve size { set { system.size = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { set { system.colourEnabled = value; } }
            public MinMaxGradient color { set { system.colour = value; } }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal RotationOverLifetimeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { set { system.rotationEnabled = value; } }
            public MinMaxCurve z { set { system.rotationZ = value; } }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem system;

            internal TextureSheetAnimationModule(ParticleSystem system) { this.system = system; }

            public bool enabled { set { system.sheetEnabled = value; } }
            public ParticleSystemAnimationMode mode { set { system.sheetMode = value; } }
            public int numTilesX { set { system.tilesX = value; } }
            public int numTilesY { set { system.tilesY = value; } }
            public ParticleSystemAnimationType animation { set { system.sheetAnimation = value; } }
            public MinMaxCurve frameOverTime { set { system.frameOverTime = value; } }
            public int cycleCount { set { system.cycleCount = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { set { system.limitEnabled = value; } }
            public MinMaxCurve drag { set { system.drag = value; } }
            public MinMaxCurve limit { set { system.limit = value; } }
            public float dampen { set { system.dampen = value; } }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;

        public float velocityScale { get; set; }

        public float lengthScale { get; set; } = 2f;

        public ParticleSystemSortMode sortMode { get; set; } = ParticleSystemSortMode.None;
    }
}

namespace UnityEngine.ParticleSystemJobs
{
    public interface IJobParticleSystem
    {
        void Execute(ParticleSystemJobData jobData);
    }

    public struct ParticleSystemNativeArray3
    {
        public NativeArray<float> x;
        public NativeArray<float> y;
        public NativeArray<float> z;

        internal ParticleSystemNativeArray3(float[] x, float[] y, float[] z)
        {
            this.x = new NativeArray<float>(x);
            this.y = new NativeArray<float>(y);
            this.z = new NativeArray<float>(z);
        }
    }

    // A system's particles as arrays, one entry a particle.
    public struct ParticleSystemJobData
    {
        internal ParticleSystemJobData(int count, ParticleSystemNativeArray3 positions, ParticleSystemNativeArray3 sizes,
            NativeArray<Color32> startColors, NativeArray<uint> randomSeeds)
        {
            this.count = count;
            this.positions = positions;
            this.sizes = sizes;
            this.startColors = startColors;
            this.randomSeeds = randomSeeds;
        }

        public int count { get; }
        public ParticleSystemNativeArray3 positions { get; }
        public ParticleSystemNativeArray3 sizes { get; }
        public NativeArray<Color32> startColors { get; }
        public NativeArray<uint> randomSeeds { get; }
    }

    public static class IJobParticleSystemExtensions
    {
        // The job runs at once over the system's particles, and what it writes is kept.
        public static void Schedule<T>(this T jobData, ParticleSystem ps) where T : struct, IJobParticleSystem
        {
            float[][] floats;
            Color32[] colours;
            uint[] seeds;
            // Unity's Schedule returns a JobHandle and runs the job later on a worker thread. This
            // one returns nothing, and the job has finished and its writes are kept by the time it
            // returns.
            ParticleSystemJobData data = ps.Views(out floats, out colours, out seeds);
            jobData.Execute(data);
            ps.Keep(floats, colours, seeds);
        }
    }
}
