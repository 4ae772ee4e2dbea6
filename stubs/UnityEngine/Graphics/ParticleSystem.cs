// Stand-in for Unity's ParticleSystem (UnityEngine): module settings kept per system, particles counted with their lifetimes against Time.time; nothing drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }

    public enum ParticleSystemCollisionQuality { High, Medium, Low }

    public enum ParticleSystemCollisionType { Planes, World }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    /// <summary>
    /// Each particle is only a death time here: no position, velocity, size or colour is simulated,
    /// while Unity simulates every particle each frame.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal MainData _main;
        internal EmissionData _emission;
        internal ShapeData _shape;
        /// <summary>
        /// Shape, the over-lifetime modules, noise and collision, like simulationSpace, are only
        /// stored so the module structs can read them back; nothing in this stub acts on them,
        /// while Unity applies each enabled one to its particles.
        /// </summary>
        internal VelocityOverLifetimeData _velocityOverLifetime;
        internal ColorOverLifetimeData _colorOverLifetime;
        internal SizeOverLifetimeData _sizeOverLifetime;
        internal RotationOverLifetimeData _rotationOverLifetime;
        internal NoiseData _noise;
        internal CollisionData _collision;
        internal Burst[] _bursts = new Burst[0];

        // Death times (in Time.time) of the live particles; replaced, never changed in place, so clones keep their own.
        private float[] _deaths = new float[0];
        private bool _playing;
        private bool _paused;
        private bool _emitting;
        private float _playStart;
        private float _lastAdvance;
        private float _emitCarry;
        private int _burstsDone;

        public ParticleSystem()
        {
            ResetModules();
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public bool isPlaying
        {
            get
            {
                Advance();
                return _playing && !_paused;
            }
        }

        public bool isEmitting
        {
            get
            {
                Advance();
                return _playing && _emitting && !_paused;
            }
        }

        public int particleCount
        {
            get
            {
                Advance();
                return _deaths.Length;
            }
        }

        // Like Unity: an enabled system set to play on awake starts playing.
        private void OnEnable()
        {
            if (_main.playOnAwake && !_playing)
            {
                PlaySelf();
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.PlaySelf();
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.Advance();
                system._playing = false;
                system._paused = false;
                system._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system._deaths = new float[0];
                }
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.Advance();
                system._paused = true;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system._deaths = new float[0];
            }
        }

        public bool IsAlive() => IsAlive(true);

        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.Advance();
                if (system._deaths.Length > 0 || (system._playing && system._emitting))
                {
                    return true;
                }
            }
            return false;
        }

        public void Emit(int count)
        {
            Advance();
            Spawn(count, _main.startLifetime.Sample());
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Advance();
            // Only startLifetime is taken from the params; position, velocity, size, colour and
            // applyShapeToPosition are ignored, while Unity gives the emitted particles those
            // values.
            Spawn(count, emitParams.HasLifetime ? emitParams.startLifetime : _main.startLifetime.Sample());
        }

        private void PlaySelf()
        {
            if (_paused)
            {
                _paused = false;
                _lastAdvance = Time.time;
                return;
            }
            if (!_playing)
            {
                _playStart = Time.time;
                _lastAdvance = _playStart;
                _emitCarry = 0f;
                _burstsDone = 0;
            }
            _playing = true;
            _emitting = true;
        }

        private List<ParticleSystem> Systems(bool withChildren)
        {
            var systems = new List<ParticleSystem>();
            if (withChildren && gameObject != null)
            {
                systems.AddRange(GetComponentsInChildren<ParticleSystem>(true));
            }
            if (!systems.Contains(this))
            {
                systems.Insert(0, this);
            }
            return systems;
        }

        private void Spawn(int count, float lifetime)
        {
            int room = Mathf.Max(0, _main.maxParticles - _deaths.Length);
            count = Mathf.Min(count, room);
            if (count <= 0)
            {
                return;
            }
            var next = new float[_deaths.Length + count];
            System.Array.Copy(_deaths, next, _deaths.Length);
            for (int i = _deaths.Length; i < next.Length; i++)
            {
                // Every particle of one Spawn call gets the same lifetime, sampled once by the
                // caller, while Unity samples a random start lifetime for each particle.
                next[i] = Time.time + lifetime;
            }
            _deaths = next;
        }

        // Brings emission and particle deaths up to Time.time.
        private void Advance()
        {
            // This catch-up runs only when a caller reads isPlaying, isEmitting or particleCount
            // or calls Stop, Pause, IsAlive or Emit; Unity advances the simulation every frame by
            // itself.
            float now = Time.time;
            if (_playing && !_paused && _emitting && now > _lastAdvance)
            {
                float end = _main.loop ? now : Mathf.Min(now, _playStart + _main.duration);
                float dt = Mathf.Max(0f, end - _lastAdvance);
                if (_emission.enabled)
                {
                    // The rate is sampled once per catch-up at curve time 0, so a curve rate does
                    // not follow the system's time as it does in Unity; a rate of 10 over a dt of
                    // 0.25 adds 2.5, spawning 2 and carrying 0.5.
                    _emitCarry += _emission.rateOverTime.Sample() * dt;
                    int whole = Mathf.FloorToInt(_emitCarry);
                    _emitCarry -= whole;
                    Spawn(whole, _main.startLifetime.Sample());
                    // Each burst fires at most once per Play, since _burstsDone is reset only in
                    // PlaySelf; in a looping Unity system bursts fire again every cycle, and Unity
                    // bursts also have cycle count, interval and probability, which this Burst
                    // lacks.
                    while (_burstsDone < _bursts.Length && _playStart + _bursts[_burstsDone].time <= end)
                    {
                        Spawn((int)_bursts[_burstsDone].count.Sample(), _main.startLifetime.Sample());
                        _burstsDone++;
                    }
                }
                if (!_main.loop && now >= _playStart + _main.duration)
                {
                    _emitting = false;
                }
            }
            if (!_paused)
            {
                _lastAdvance = now;
            }
            int alive = 0;
            foreach (float death in _deaths)
            {
                if (death > now)
                {
                    alive++;
                }
            }
            if (alive != _deaths.Length)
            {
                var next = new float[alive];
                int i = 0;
                foreach (float death in _deaths)
                {
                    if (death > now)
                    {
                        next[i++] = death;
                    }
                }
                _deaths = next;
            }
            if (_playing && !_emitting && !_main.loop && _deaths.Length == 0 && now >= _playStart + _main.duration)
            {
                _playing = false;
            }
        }

        private void ResetModules()
        {
            _main.loop = true;
            _main.playOnAwake = true;
            _main.duration = 5f;
            _main.startLifetime = 5f;
            _main.startSpeed = 5f;
            _main.startSize = 1f;
            _main.startColor = Color.white;
            _main.maxParticles = 1000;
            _emission.enabled = true;
            _emission.rateOverTime = 10f;
            _shape.enabled = true;
            _shape.shapeType = ParticleSystemShapeType.Cone;
            _shape.radius = 1f;
            _shape.radiusThickness = 1f;
            _shape.angle = 25f;
            _colorOverLifetime.color = Color.white;
            _sizeOverLifetime.size = 1f;
            _noise.strength = 1f;
            _noise.frequency = 0.5f;
            _collision.bounce = 1f;
            _collision.collidesWith = (LayerMask)(-1);
        }

        internal struct MainData
        {
            public bool loop;
            public bool playOnAwake;
            public float duration;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime;
            public MinMaxCurve startSpeed;
            public MinMaxCurve startSize;
            public MinMaxCurve startRotation;
            public MinMaxGradient startColor;
            public MinMaxCurve gravityModifier;
            public int maxParticles;
        }

        internal struct EmissionData
        {
            public bool enabled;
            public MinMaxCurve rateOverTime;
        }

        internal struct ShapeData
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float radius;
            public float radiusThickness;
            public float angle;
            public Vector3 rotation;
        }

        internal struct VelocityOverLifetimeData
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
        }

        internal struct ColorOverLifetimeData
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        internal struct SizeOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        internal struct RotationOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
        }

        internal struct NoiseData
        {
            public bool enabled;
            public MinMaxCurve strength;
            public float frequency;
        }

        internal struct CollisionData
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public MinMaxCurve dampen;
            public MinMaxCurve bounce;
            public MinMaxCurve lifetimeLoss;
            public LayerMask collidesWith;
            public ParticleSystemCollisionQuality quality;
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool loop
            {
                get => _system._main.loop;
                set => _system._main.loop = value;
            }

            public bool playOnAwake
            {
                get => _system._main.playOnAwake;
                set => _system._main.playOnAwake = value;
            }

            public float duration
            {
                get => _system._main.duration;
                set => _system._main.duration = value;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => _system._main.simulationSpace;
                set => _system._main.simulationSpace = value;
            }

            public MinMaxCurve startLifetime
            {
                get => _system._main.startLifetime;
                set => _system._main.startLifetime = value;
            }

            public MinMaxCurve startSpeed
            {
                get => _system._main.startSpeed;
                set => _system._main.startSpeed = value;
            }

            public float startSpeedMultiplier
            {
                get => _system._main.startSpeed.Multiplier;
                set => _system._main.startSpeed.Multiplier = value;
            }

            public MinMaxCurve startSize
            {
                get => _system._main.startSize;
                set => _system._main.startSize = value;
            }

            public MinMaxCurve startRotation
            {
                get => _system._main.startRotation;
                set => _system._main.startRotation = value;
            }

            public MinMaxGradient startColor
            {
                get => _system._main.startColor;
                set => _system._main.startColor = value;
            }

            public MinMaxCurve gravityModifier
            {
                get => _system._main.gravityModifier;
                set => _system._main.gravityModifier = value;
            }

            public int maxParticles
            {
                get => _system._main.maxParticles;
                set => _system._main.maxParticles = value;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._emission.enabled;
                set => _system._emission.enabled = value;
            }

            public MinMaxCurve rateOverTime
            {
                get => _system._emission.rateOverTime;
                set => _system._emission.rateOverTime = value;
            }

            public void SetBursts(Burst[] bursts) => _system._bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _system;

            internal ShapeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._shape.enabled;
                set => _system._shape.enabled = value;
            }

            public ParticleSystemShapeType shapeType
            {
                get => _system._shape.shapeType;
                set => _system._shape.shapeType = value;
            }

            public float radius
            {
                get => _system._shape.radius;
                set => _system._shape.radius = value;
            }

            public float radiusThickness
            {
                get => _system._shape.radiusThickness;
                set => _system._shape.radiusThickness = value;
            }

            public float angle
            {
                get => _system._shape.angle;
                set => _system._shape.angle = value;
            }

            public Vector3 rotation
            {
                get => _system._shape.rotation;
                set => _system._shape.rotation = value;
            }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal VelocityOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._velocityOverLifetime.enabled;
                set => _system._velocityOverLifetime.enabled = value;
            }

            public ParticleSystemSimulationSpace space
            {
                get => _system._velocityOverLifetime.space;
                set => _system._velocityOverLifetime.space = value;
            }

            public MinMaxCurve x
            {
                get => _system._velocityOverLifetime.x;
                set => _system._velocityOverLifetime.x = value;
            }

            public MinMaxCurve y
            {
                get => _system._velocityOverLifetime.y;
                set => _system._velocityOverLifetime.y = value;
            }

            public MinMaxCurve z
            {
                get => _system._velocityOverLifetime.z;
                set => _system._velocityOverLifetime.z = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._colorOverLifetime.enabled;
                set => _system._colorOverLifetime.enabled = value;
            }

            public MinMaxGradient color
            {
                get => _system._colorOverLifetime.color;
                set => _system._colorOverLifetime.color = value;
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal SizeOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._sizeOverLifetime.enabled;
                set => _system._sizeOverLifetime.enabled = value;
            }

            public MinMaxCurve size
            {
                get => _system._sizeOverLifetime.size;
                set => _system._sizeOverLifetime.size = value;
            }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal RotationOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._rotationOverLifetime.enabled;
                set => _system._rotationOverLifetime.enabled = value;
            }

            public MinMaxCurve x
            {
                get => _system._rotationOverLifetime.x;
                set => _system._rotationOverLifetime.x = value;
            }

            public MinMaxCurve y
            {
                get => _system._rotationOverLifetime.y;
                set => _system._rotationOverLifetime.y = value;
            }

            public MinMaxCurve z
            {
                get => _system._rotationOverLifetime.z;
                set => _system._rotationOverLifetime.z = value;
            }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _system;

            internal NoiseModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._noise.enabled;
                set => _system._noise.enabled = value;
            }

            public MinMaxCurve strength
            {
                get => _system._noise.strength;
                set => _system._noise.strength = value;
            }

            public float frequency
            {
                get => _system._noise.frequency;
                set => _system._noise.frequency = value;
            }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem _system;

            internal CollisionModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._collision.enabled;
                set => _system._collision.enabled = value;
            }

            public ParticleSystemCollisionType type
            {
                get => _system._collision.type;
                set => _system._collision.type = value;
            }

            public ParticleSystemCollisionMode mode
            {
                get => _system._collision.mode;
                set => _system._collision.mode = value;
            }

            public MinMaxCurve dampen
            {
                get => _system._collision.dampen;
                set => _system._collision.dampen = value;
            }

            public MinMaxCurve bounce
            {
                get => _system._collision.bounce;
                set => _system._collision.bounce = value;
            }

            public MinMaxCurve lifetimeLoss
            {
                get => _system._collision.lifetimeLoss;
                set => _system._collision.lifetimeLoss = value;
            }

            public LayerMask collidesWith
            {
                get => _system._collision.collidesWith;
                set => _system._collision.collidesWith = value;
            }

            public ParticleSystemCollisionQuality quality
            {
                get => _system._collision.quality;
                set => _system._collision.quality = value;
            }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public float constantMin;
            public float constantMax;
            public AnimationCurve curve;
            public AnimationCurve curveMin;
            public AnimationCurve curveMax;
            public float curveMultiplier;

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

            // What Unity's xxxMultiplier properties read and scale.
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant ? constant
                    : mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.Constant)
                    {
                        constant = value;
                    }
                    else if (mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        float scale = constantMax != 0f ? value / constantMax : 0f;
                        constantMin *= scale;
                        constantMax = value;
                    }
                    else
                    {
                        curveMultiplier = value;
                    }
                }
            }

            public float Evaluate(float time) => Evaluate(time, 1f);

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant:
                        return constant;
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        return (curve != null ? curve.Evaluate(time) : 0f) * curveMultiplier;
                    default:
                        float min = curveMin != null ? curveMin.Evaluate(time) : 0f;
                        float max = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(min, max, lerpFactor) * curveMultiplier;
                }
            }

            /// <summary>
            /// Start values are always read at curve time 0 here, while Unity evaluates curve-based
            /// start values at the system's normalised time when a particle is born.
            /// </summary>
            internal float Sample() => Evaluate(0f, Random.value);

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;
            public Gradient gradientMin;
            public Gradient gradientMax;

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

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public Color Evaluate(float time) => Evaluate(time, 1f);

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color:
                        return color;
                    case ParticleSystemGradientMode.TwoColors:
                        return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor:
                        // RandomColor evaluates the gradient at the given time here, while Unity
                        // picks a random colour from the gradient for each particle.
                        return gradient != null ? gradient.Evaluate(time) : Color.white;
                    default:
                        Color min = gradientMin != null ? gradientMin.Evaluate(time) : Color.white;
                        Color max = gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(min, max, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;

            public Burst(float time, short count) : this(time, (float)count) { }

            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }

            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public struct EmitParams
        {
            private float _startLifetime;

            internal bool HasLifetime { get; private set; }

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }

            public float startLifetime
            {
                get => _startLifetime;
                set
                {
                    _startLifetime = value;
                    HasLifetime = true;
                }
            }
        }
    }

    /// <summary>
    /// These values are only stored and nothing reads them, while Unity's renderer uses them to
    /// draw the particles, velocityScale and lengthScale in Stretch mode.
    /// </summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
