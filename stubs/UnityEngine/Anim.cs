// Stand-in for the engine's animation system (UnityEngine.Animator, RuntimeAnimatorController, AnimationClip, Avatar): layered state machines with timed states, parameters, transitions and weights, advanced every frame.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum AnimatorCullingMode { AlwaysAnimate }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public class AnimationClip : Object
    {
        internal readonly List<KeyValuePair<string, KeyValuePair<Vector3, Quaternion>>> pose = new List<KeyValuePair<string, KeyValuePair<Vector3, Quaternion>>>();

        public float length { get; internal set; }
        public bool isLooping { get; internal set; }

        /// <summary>
        /// The time argument is ignored here: every call writes the same single stored pose.
        /// Unity's SampleAnimation instead evaluates the clip's curves at that time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var p in pose)
            {
                var t = string.IsNullOrEmpty(p.Key) ? go.transform : go.transform.Find(p.Key);
                if (t != null) t.SetLocalPositionAndRotation(p.Value.Key, p.Value.Value);
            }
        }
    }

    public class Avatar : Object
    {
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimationClip> clips = new List<AnimationClip>();
        internal readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        internal readonly List<Layer> layers = new List<Layer>();

        public AnimationClip[] animationClips => clips.ToArray();

        internal sealed class Layer
        {
            public string name;
            public float weight;
            public string defaultState;
            public readonly List<State> states = new List<State>();
        }

        internal sealed class State
        {
            public string name, speedParameter;
            public int hash, fullHash;
            public float length = 1f, speed = 1f;
            public bool loop;
            public readonly List<Transition> transitions = new List<Transition>();
        }

        internal sealed class Transition
        {
            public string to, parameter, mode;
            public float threshold, duration, exitTime = -1f;
        }
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath, m_Name;
        internal float m_NormalizedTime, m_Length;

        public int shortNameHash => m_Name;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;

        public bool IsName(string name)
        {
            int h = Animator.StringToHash(name);
            return h == m_FullPath || h == m_Name;
        }
    }

    public class Animator : Behaviour
    {
        private RuntimeAnimatorController _controller;
        private Runtime _run;

        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        public Animator()
        {
            GfxTicker.Ensure();
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                _run = null;
                GfxTicker.Ensure();
            }
        }

        public bool isInitialized => Run() != null;
        public int layerCount => _controller != null ? _controller.layers.Count : 0;
        public int parameterCount => _controller != null ? _controller.parameters.Count : 0;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                if (_controller != null)
                    foreach (var p in _controller.parameters)
                        list.Add(new AnimatorControllerParameter { name = p.name, type = p.type, defaultBool = p.defaultBool, defaultFloat = p.defaultFloat, defaultInt = p.defaultInt });
                return list.ToArray();
            }
        }

        private sealed class LayerRun
        {
            public RuntimeAnimatorController.Layer def;
            public RuntimeAnimatorController.State cur, next, pending;
            public float curTime, nextTime, transTime, transDuration, pendingTime, weight;
        }

        private sealed class Runtime
        {
            public Animator owner;
            public RuntimeAnimatorController controller;
            public readonly Dictionary<int, float> values = new Dictionary<int, float>();
            public readonly Dictionary<int, AnimatorControllerParameterType> types = new Dictionary<int, AnimatorControllerParameterType>();
            public readonly List<LayerRun> layers = new List<LayerRun>();
        }

        private Runtime Run()
        {
            if (_controller == null) return null;
            if (_run != null && ReferenceEquals(_run.owner, this) && ReferenceEquals(_run.controller, _controller)) return _run;
            var run = new Runtime { owner = this, controller = _controller };
            foreach (var p in _controller.parameters)
            {
                int h = StringToHash(p.name);
                run.types[h] = p.type;
                run.values[h] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                    : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : (p.defaultBool ? 1f : 0f);
            }
            foreach (var l in _controller.layers)
                run.layers.Add(new LayerRun { def = l, weight = l.weight, cur = Find(l, StringToHash(l.defaultState ?? "")) ?? (l.states.Count > 0 ? l.states[0] : null) });
            return _run = run;
        }

        private static RuntimeAnimatorController.State Find(RuntimeAnimatorController.Layer layer, int hash)
        {
            foreach (var s in layer.states)
                if (s.hash == hash || s.fullHash == hash) return s;
            return null;
        }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        private float Value(int hash) => Run() != null && _run.values.TryGetValue(hash, out float v) ? v : 0f;

        private void Set(int hash, float value, AnimatorControllerParameterType type)
        {
            var run = Run();
            // A hash that names no parameter is dropped silently here, where Unity logs a warning
            // that the parameter does not exist.
            if (run == null || !run.types.TryGetValue(hash, out var t)) return;
            if (t == type || (type == AnimatorControllerParameterType.Bool && t == AnimatorControllerParameterType.Trigger))
                run.values[hash] = value;
        }

        public bool GetBool(int id) => Value(id) != 0f;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f, AnimatorControllerParameterType.Bool);
        public float GetFloat(string name) => Value(StringToHash(name));
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => Set(id, value, AnimatorControllerParameterType.Float);

        public int GetLayerIndex(string layerName)
        {
            if (_controller != null)
                for (int i = 0; i < _controller.layers.Count; i++)
                    if (_controller.layers[i].name == layerName) return i;
            return -1;
        }

        private LayerRun LayerAt(int layerIndex)
        {
            var run = Run();
            return run != null && layerIndex >= 0 && layerIndex < run.layers.Count ? run.layers[layerIndex] : null;
        }

        public float GetLayerWeight(int layerIndex) => LayerAt(layerIndex)?.weight ?? 0f;

        public void SetLayerWeight(int layerIndex, float weight)
        {
            var l = LayerAt(layerIndex);
            if (l != null) l.weight = Mathf.Clamp01(weight);
        }

        public bool HasState(int layerIndex, int stateID)
        {
            var l = LayerAt(layerIndex);
            return l != null && Find(l.def, stateID) != null;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int stateNameHash = StringToHash(stateName);
            var run = Run();
            if (run == null) return;
            for (int i = 0; i < run.layers.Count; i++)
            {
                if (layer >= 0 && i != layer) continue;
                var l = run.layers[i];
                var s = Find(l.def, stateNameHash);
                if (s == null) continue;
                l.pending = s;
                l.pendingTime = normalizedTime;
                return;
            }
            Debug.LogWarning("Animator.GotoState: State could not be found");
        }

        public bool IsInTransition(int layerIndex) => LayerAt(layerIndex)?.next != null;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = LayerAt(layerIndex);
            return l != null ? Info(l.cur, l.curTime) : default(AnimatorStateInfo);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            var l = LayerAt(layerIndex);
            return l != null && l.next != null ? Info(l.next, l.nextTime) : default(AnimatorStateInfo);
        }

        private float Multiplier(RuntimeAnimatorController.State s) =>
            string.IsNullOrEmpty(s.speedParameter) ? 1f : Value(StringToHash(s.speedParameter));

        private AnimatorStateInfo Info(RuntimeAnimatorController.State s, float time)
        {
            if (s == null) return default(AnimatorStateInfo);
            float rate = Mathf.Abs(s.speed * Multiplier(s));
            return new AnimatorStateInfo
            {
                m_FullPath = s.fullHash, m_Name = s.hash, m_NormalizedTime = time,
                m_Length = rate > 0f ? s.length / rate : s.length
            };
        }

        /// <summary>
        /// This only advances state times, transitions and trigger resets. Unlike Unity's Animator,
        /// nothing here samples a clip into the transforms, so bones keep whatever pose they
        /// already have.
        /// </summary>
        public void Update(float deltaTime)
        {
            var run = Run();
            if (run == null) return;
            foreach (var l in run.layers)
            {
                if (l.pending != null)
                {
                    bool keep = float.IsNegativeInfinity(l.pendingTime) && l.cur == l.pending;
                    l.curTime = keep ? l.curTime : float.IsNegativeInfinity(l.pendingTime) ? 0f : l.pendingTime;
                    l.cur = l.pending;
                    l.next = l.pending = null;
                }
                if (l.cur == null) continue;
                l.curTime += Advance(l.cur, deltaTime);
                if (l.next != null)
                {
                    l.nextTime += Advance(l.next, deltaTime);
                    l.transTime += deltaTime * speed;
                    if (l.transTime >= l.transDuration)
                    {
                        l.cur = l.next;
                        l.curTime = l.nextTime;
                        l.next = null;
                    }
                    continue;
                }
                foreach (var t in l.cur.transitions)
                {
                    if (t.exitTime >= 0f && l.curTime < t.exitTime) continue;
                    if (!Holds(run, t)) continue;
                    var target = Find(l.def, StringToHash(t.to));
                    if (target == null) continue;
                    if (t.duration <= 0f)
                    {
                        l.cur = target;
                        l.curTime = 0f;
                    }
                    else
                    {
                        l.next = target;
                        l.nextTime = l.transTime = 0f;
                        l.transDuration = t.duration;
                    }
                    break;
                }
            }
        }

        private float Advance(RuntimeAnimatorController.State s, float dt) =>
            s.length > 0f ? dt * speed * s.speed * Multiplier(s) / s.length : 0f;

        private static bool Holds(Runtime run, RuntimeAnimatorController.Transition t)
        {
            if (string.IsNullOrEmpty(t.parameter)) return t.exitTime >= 0f;
            int h = StringToHash(t.parameter);
            if (!run.values.TryGetValue(h, out float v)) return false;
            bool ok;
            switch (t.mode)
            {
                case "IfNot": ok = v == 0f; break;
                case "Greater": ok = v > t.threshold; break;
                case "Less": ok = v < t.threshold; break;
                case "Equals": ok = v == t.threshold; break;
                case "NotEqual": ok = v != t.threshold; break;
                default: ok = v != 0f; break;
            }
            if (ok && run.types[h] == AnimatorControllerParameterType.Trigger) run.values[h] = 0f;
            return ok;
        }
    }

    [DefaultExecutionOrder(-32000)]
    internal sealed class GfxTicker : MonoBehaviour
    {
        private static GfxTicker s_instance;
        private static bool s_creating;

        internal static void Ensure()
        {
            if (s_creating || s_instance) return;
            s_creating = true;
            try
            {
                var go = new GameObject("GfxTicker") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<GfxTicker>();
            }
            finally
            {
                s_creating = false;
            }
        }

        /// <summary>
        /// Unity advances animators itself, after Update and before LateUpdate. This stub does it
        /// instead from this hidden object's LateUpdate, ordered early, and the same pass also
        /// steps every particle system that is active in the hierarchy.
        /// </summary>
        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            foreach (var a in FindObjectsOfType<Animator>())
                if (a && a.isActiveAndEnabled) a.Update(dt);
            foreach (var p in FindObjectsOfType<ParticleSystem>())
                if (p && p.gameObject.activeInHierarchy) p.Step(dt);
        }
    }
}
