// Stand-in for the engine's AnimationCurve and Gradient (UnityEngine): Hermite keyframe curves and colour/alpha key gradients, evaluated for real.
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public sealed class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set
            {
                _keys = value != null ? (Keyframe[])value.Clone() : new Keyframe[0];
                Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            var last = _keys[_keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (_keys[i].time < time) i++;
            var a = _keys[i - 1];
            var b = _keys[i];
            float dt = b.time - a.time;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * a.outTangent * dt +
                   (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * b.inTangent * dt;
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

    public sealed class Gradient
    {
        /// <summary>
        /// The arrays set or read through colorKeys and alphaKeys are shared with the caller and
        /// are not sorted. The engine returns and stores copies.
        /// </summary>
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(this.colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(this.alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            var c = Color.white;
            var ck = colorKeys;
            if (ck.Length > 0)
            {
                float f = Locate(Array.ConvertAll(ck, k => k.time), time, out int lo, out int hi);
                c = Color.Lerp(ck[lo].color, ck[hi].color, f);
            }
            var ak = alphaKeys;
            c.a = 1f;
            if (ak.Length > 0)
            {
                float f = Locate(Array.ConvertAll(ak, k => k.time), time, out int lo, out int hi);
                c.a = Mathf.Lerp(ak[lo].alpha, ak[hi].alpha, f);
            }
            return c;
        }

        // The keys around time (the first or last one on both sides outside them) and the fraction between them.
        private static float Locate(float[] times, float time, out int lo, out int hi)
        {
            lo = hi = time <= times[0] ? 0 : times.Length - 1;
            for (int i = 1; i < times.Length && hi > 0; i++)
                if (time <= times[i])
                {
                    lo = i - 1;
                    hi = i;
                    return (time - times[lo]) / Mathf.Max(1e-6f, times[hi] - times[lo]);
                }
            return 0f;
        }
    }
}
