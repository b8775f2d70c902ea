// Stand-in for Unity's particle system (UnityEngine.ParticleSystemModule): ParticleSystem with its modules, MinMaxCurve, MinMaxGradient, Burst, EmitParams; ParticleSystemRenderer. Settings are kept (modules write through to their system as in Unity); nothing is simulated or drawn.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public ParticleSystemRenderSpace alignment { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]   // Unity gives every ParticleSystem its renderer
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public float constant { get => constantMax; set { constantMin = constantMax = value; } }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public float Evaluate(float time, float lerp = 1f)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerp);
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerp) * curveMultiplier;
                }
            }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = c; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = g; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Color Evaluate(float time, float lerp = 1f)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerp);
                    case ParticleSystemGradientMode.Gradient: return gradientMax?.Evaluate(time) ?? Color.white;
                    default: return Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerp);
                }
            }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }

        [Serializable]
        public struct Burst
        {
            public float time, repeatInterval, probability;
            public int cycleCount;
            public MinMaxCurve count;
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }

        // Every module's settings live here; the module structs are views onto it.
        [Serializable]
        internal sealed class Data
        {
            public float duration = 5f;
            public bool loop = true, prewarm, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public bool emissionOn = true; public MinMaxCurve rateOverTime = 10f; public Burst[] bursts = new Burst[0];
            public bool shapeOn = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f, radiusThickness = 1f, angle = 25f;
            public Vector3 shapeScale = Vector3.one, shapePosition, shapeRotation;
            public bool velOn; public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f; public ParticleSystemSimulationSpace velSpace;
            public bool colOn; public MinMaxGradient colColor = Color.white;
            public bool sizeOn; public MinMaxCurve size = 1f;
            public bool rotOn; public MinMaxCurve rotX = 0f, rotY = 0f, rotZ = 0f;
            public bool noiseOn; public MinMaxCurve noiseStrength = 1f, scrollSpeed = 0f; public float frequency = 0.5f; public bool damping = true; public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
        }
        readonly Data d = new Data();

        public struct MainModule
        {
            internal Data d;
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool prewarm { get => d.prewarm; set => d.prewarm = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
        }
        public struct EmissionModule
        {
            internal Data d;
            public bool enabled { get => d.emissionOn; set => d.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => d.bursts = (Burst[])(bursts ?? new Burst[0]).Clone();
        }
        public struct ShapeModule
        {
            internal Data d;
            public bool enabled { get => d.shapeOn; set => d.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public Vector3 scale { get => d.shapeScale; set => d.shapeScale = value; }
            public Vector3 position { get => d.shapePosition; set => d.shapePosition = value; }
            public Vector3 rotation { get => d.shapeRotation; set => d.shapeRotation = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            internal Data d;
            public bool enabled { get => d.velOn; set => d.velOn = value; }
            public MinMaxCurve x { get => d.velX; set => d.velX = value; }
            public MinMaxCurve y { get => d.velY; set => d.velY = value; }
            public MinMaxCurve z { get => d.velZ; set => d.velZ = value; }
            public ParticleSystemSimulationSpace space { get => d.velSpace; set => d.velSpace = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal Data d;
            public bool enabled { get => d.colOn; set => d.colOn = value; }
            public MinMaxGradient color { get => d.colColor; set => d.colColor = value; }
        }
        public struct SizeOverLifetimeModule
        {
            internal Data d;
            public bool enabled { get => d.sizeOn; set => d.sizeOn = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
        }
        public struct RotationOverLifetimeModule
        {
            internal Data d;
            public bool enabled { get => d.rotOn; set => d.rotOn = value; }
            public MinMaxCurve x { get => d.rotX; set => d.rotX = value; }
            public MinMaxCurve y { get => d.rotY; set => d.rotY = value; }
            public MinMaxCurve z { get => d.rotZ; set => d.rotZ = value; }
        }
        public struct NoiseModule
        {
            internal Data d;
            public bool enabled { get => d.noiseOn; set => d.noiseOn = value; }
            public MinMaxCurve strength { get => d.noiseStrength; set => d.noiseStrength = value; }
            public float frequency { get => d.frequency; set => d.frequency = value; }
            public MinMaxCurve scrollSpeed { get => d.scrollSpeed; set => d.scrollSpeed = value; }
            public bool damping { get => d.damping; set => d.damping = value; }
            public ParticleSystemNoiseQuality quality { get => d.quality; set => d.quality = value; }
        }

        public MainModule main => new MainModule { d = d };
        public EmissionModule emission => new EmissionModule { d = d };
        public ShapeModule shape => new ShapeModule { d = d };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { d = d };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = d };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { d = d };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { d = d };
        public NoiseModule noise => new NoiseModule { d = d };

        bool started, playing;
        // Until Play or Stop is called, a system plays when it is set to play on awake, as Unity starts it.
        public bool isPlaying => started ? playing : d.playOnAwake;
        /// <summary>
        /// The value is only stored and nothing advances it, unlike Unity, where it counts up while
        /// the system plays.
        /// </summary>
        public float time { get; set; }
        /// <summary>
        /// After Play, isPlaying stays true until Stop even with loop off, whereas Unity's system
        /// stops by itself once a non-looping duration and its particles run out. withChildren is
        /// ignored, where Unity also plays child systems.
        /// </summary>
        public void Play(bool withChildren = true) { started = true; playing = true; }
        /// <summary>
        /// Both arguments are ignored. Unity stops child systems too when withChildren is true and,
        /// with StopEmittingAndClear, removes live particles, but here nothing is ever simulated or
        /// emitted.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            started = true; playing = false; time = 0f;
        }
        /// <summary>
        /// This removes nothing, as none exist; Unity removes every live particle, and those of
        /// child systems when withChildren is true.
        /// </summary>
        public void Clear(bool withChildren = true) { }
        /// <summary>
        /// This spawns no particles, where Unity emits n of them at once.
        /// </summary>
        public void Emit(int n) { }
        /// <summary>
        /// The position, velocity, size, lifetime, colour and rotation in emitParams are dropped
        /// along with the particles, while Unity applies them to each emitted particle.
        /// </summary>
        public void Emit(EmitParams emitParams, int n) => Emit(n);
    }
}
