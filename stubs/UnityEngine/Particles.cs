// Stand-in for the engine's particle system (UnityEngine.ParticleSystem and its renderer): keeps, emits (rate, bursts, Emit), moves and ages particles each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, ConeVolume = 8, Circle = 10 }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private static readonly System.Random Rng = new System.Random();
        private Settings _s = new Settings();
        private List<Particle> _particles = new List<Particle>();
        private bool _started, _playing, _emitting;
        private float _time, _carry;

        public ParticleSystem()
        {
            GfxTicker.Ensure();
        }

        private Settings S => _s;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public int particleCount => _particles.Count;

        public void Play(bool withChildren = true)
        {
            GfxTicker.Ensure();
            _started = true;
            if (!_playing || !_emitting)
            {
                _playing = _emitting = true;
                _time = _carry = 0f;
            }
            if (withChildren) ForChildren(p => p.Play(false));
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            _started = true;
            _emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                _particles.Clear();
                _playing = false;
            }
            if (withChildren) ForChildren(p => p.Stop(false, stopBehavior));
        }

        private void ForChildren(Action<ParticleSystem> action)
        {
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true))
                if (!ReferenceEquals(p, this)) action(p);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            GfxTicker.Ensure();
            for (int i = 0; i < count; i++) Spawn(emitParams);
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, _particles.Count);
            _particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size = -1)
        {
            var s = S;
            if (size < 0 || size > particles.Length) size = particles.Length;
            _particles.Clear();
            for (int i = 0; i < size && _particles.Count < s.maxParticles; i++)
                if (particles[i].remainingLifetime > 0f) _particles.Add(particles[i]);
        }

        private float Rand() => (float)Rng.NextDouble();

        private void Spawn(EmitParams? ep)
        {
            var s = S;
            if (_particles.Count >= s.maxParticles) return;
            float t = s.duration > 0f ? Mathf.Clamp01(_time / s.duration) : 0f;
            var localPos = Vector3.zero;
            var dir = new Vector3(0f, 0f, 1f);
            if (s.shapeEnabled && (!ep.HasValue || ep.Value.applyShapeToPosition))
            {
                float a = Rand() * Mathf.PI * 2f, r = Mathf.Sqrt(Rand()) * s.radius;
                switch (s.shapeType)
                {
                    case ParticleSystemShapeType.Sphere:
                    case ParticleSystemShapeType.Hemisphere:
                        dir = new Vector3(Rand() * 2f - 1f, Rand() * 2f - 1f, Rand() * 2f - 1f).normalized;
                        if (dir == Vector3.zero) dir = Vector3.up;
                        if (s.shapeType == ParticleSystemShapeType.Hemisphere) dir.z = Mathf.Abs(dir.z);
                        localPos = dir * (s.radius * Rand());
                        break;
                    case ParticleSystemShapeType.Cone:
                    case ParticleSystemShapeType.ConeVolume:
                        localPos = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f);
                        float spread = Mathf.Tan(s.angle * Mathf.Deg2Rad) / Mathf.Max(1e-4f, s.radius);
                        dir = new Vector3(localPos.x * spread, localPos.y * spread, 1f).normalized;
                        if (s.shapeType == ParticleSystemShapeType.ConeVolume) localPos += dir * (s.length * Rand());
                        break;
                    case ParticleSystemShapeType.Circle:
                        localPos = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f);
                        dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                        break;
                }
            }
            float speed = s.startSpeed.Evaluate(t, Rand());
            bool world = s.simulationSpace == ParticleSystemSimulationSpace.World;
            var p = new Particle
            {
                position = world ? transform.TransformPoint(localPos) : localPos,
                velocity = (world ? transform.TransformDirection(dir) : dir) * speed,
                startLifetime = s.startLifetime.Evaluate(t, Rand()),
                startSize = s.startSize.Evaluate(t, Rand()),
                startColor = s.startColor.Evaluate(t, Rand())
            };
            if (ep.HasValue && ep.Value.positionSet)
            {
                var e = ep.Value;
                p.position = e.applyShapeToPosition ? p.position + e.position : e.position;
            }
            p.remainingLifetime = p.startLifetime;
            _particles.Add(p);
        }

        /// <summary>
        /// Starts a play-on-awake system at its first Step, not when the object awakes as in Unity;
        /// a Play or Stop before that step sets _started, so the automatic Play is skipped.
        /// </summary>
        internal void Step(float dt)
        {
            var s = S;
            if (!_started)
            {
                _started = true;
                if (s.playOnAwake) Play(false);
            }
            // Uses a fixed downward 9.81 rather than Physics.gravity, which Unity scales by
            // gravityModifier; the modifier is read once per step at time 0, and two constants
            // give their midpoint.
            var gravity = new Vector3(0f, -9.81f, 0f) * s.gravityModifier.Evaluate(0f, 0.5f);
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f)
                {
                    _particles.RemoveAt(i);
                    continue;
                }
                p.velocity += gravity * dt;
                p.position += p.velocity * dt;
                _particles[i] = p;
            }
            if (!_playing) return;
            if (_emitting)
            {
                // Takes the midpoint of two constant delays every step, while Unity picks a random
                // delay between them.
                float delay = s.startDelay.Evaluate(0f, 0.5f);
                float t0 = _time - delay, t1 = _time + dt - delay;
                _time += dt;
                if (t1 >= 0f && s.emissionEnabled)
                {
                    _carry += s.rateOverTime.Evaluate(s.duration > 0f ? t1 / s.duration : 0f, Rand()) * (t1 - Mathf.Max(0f, t0));
                    int n = (int)_carry;
                    _carry -= n;
                    foreach (var b in s.bursts)
                        if (b.time >= t0 && b.time < t1) n += Mathf.RoundToInt(b.count.Evaluate(0f, Rand()));
                    for (int i = 0; i < n; i++) Spawn(null);
                }
                if (t1 >= s.duration)
                {
                    if (s.loop) _time -= s.duration;
                    else _emitting = false;
                }
            }
            if (!_emitting && _particles.Count == 0) _playing = false;
        }

        [Serializable]
        private sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startDelay = 0f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public List<Burst> bursts = new List<Burst>();
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, length = 5f;
            public bool colorEnabled, sizeEnabled;
            public MinMaxGradient color = Color.white;
            public MinMaxCurve size = 1f;
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) => _ps = ps;
            public float duration { get => _ps.S.duration; set => _ps.S.duration = value; }
            public bool loop { get => _ps.S.loop; set => _ps.S.loop = value; }
            public bool playOnAwake { get => _ps.S.playOnAwake; set => _ps.S.playOnAwake = value; }
            public MinMaxCurve startDelay { get => _ps.S.startDelay; set => _ps.S.startDelay = value; }
            public MinMaxCurve startLifetime { get => _ps.S.startLifetime; set => _ps.S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps.S.startSpeed; set => _ps.S.startSpeed = value; }
            public MinMaxCurve startSize { get => _ps.S.startSize; set => _ps.S.startSize = value; }
            public MinMaxCurve gravityModifier { get => _ps.S.gravityModifier; set => _ps.S.gravityModifier = value; }
            public MinMaxGradient startColor { get => _ps.S.startColor; set => _ps.S.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps.S.simulationSpace; set => _ps.S.simulationSpace = value; }
            public int maxParticles { get => _ps.S.maxParticles; set => _ps.S.maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps.S.emissionEnabled; set => _ps.S.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps.S.rateOverTime; set => _ps.S.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => _ps.S.bursts = new List<Burst>(bursts ?? new Burst[0]);
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps.S.shapeEnabled; set => _ps.S.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _ps.S.shapeType; set => _ps.S.shapeType = value; }
            public float angle { get => _ps.S.angle; set => _ps.S.angle = value; }
            public float radius { get => _ps.S.radius; set => _ps.S.radius = value; }
            public float length { get => _ps.S.length; set => _ps.S.length = value; }
        }

        /// <summary>
        /// Colour and size over lifetime are only stored: Spawn and Step never read them, whereas
        /// Unity changes each particle's colour and size as it ages.
        /// </summary>
        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps.S.colorEnabled; set => _ps.S.colorEnabled = value; }
            public MinMaxGradient color { get => _ps.S.color; set => _ps.S.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps.S.sizeEnabled; set => _ps.S.sizeEnabled = value; }
            public MinMaxCurve size { get => _ps.S.size; set => _ps.S.size = value; }
        }

        public struct MinMaxCurve
        {
            private float _min, _max, _multiplier;
            public ParticleSystemCurveMode mode { get; set; }
            public AnimationCurve curve { get; set; }
            public float constantMax { get => _max; set => _max = value; }

            public MinMaxCurve(float constant) : this()
            {
                _max = _min = constant;
                mode = ParticleSystemCurveMode.Constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                _min = min;
                _max = max;
                mode = ParticleSystemCurveMode.TwoConstants;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                _multiplier = multiplier;
                this.curve = curve;
                mode = ParticleSystemCurveMode.Curve;
            }

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(_min, _max, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                    // TwoCurves uses the single curve and ignores lerpFactor here, unlike Unity,
                    // which blends curveMin and curveMax.
                    case ParticleSystemCurveMode.TwoCurves: return curve != null ? curve.Evaluate(time) * _multiplier : _multiplier;
                    default: return _max;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color) : this()
            {
                colorMin = colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                this.gradient = gradient;
            }

            public Color Evaluate(float time, float lerpFactor) =>
                gradient != null ? gradient.Evaluate(time) : Color.Lerp(colorMin, colorMax, lerpFactor);

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        /// <summary>
        /// Fires once per cycle at its time; Unity's cycle count and repeat interval have no
        /// counterpart here.
        /// </summary>
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }

            public Burst(float time, short count) : this(time, new MinMaxCurve(count))
            {
            }

            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }

        /// <summary>
        /// Only a position can be set here; Spawn takes speed, size, lifetime and colour from the
        /// main settings, whereas Unity's EmitParams can override those as well.
        /// </summary>
        public struct EmitParams
        {
            private Vector3 _position;
            internal bool positionSet;
            public bool applyShapeToPosition { get; set; }
            public Vector3 position { get => _position; set { _position = value; positionSet = true; } }
        }
    }
}
