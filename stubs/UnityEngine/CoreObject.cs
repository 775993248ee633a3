// Stand-in for the engine's UnityEngine.Object, ScriptableObject and HideFlags: destroyed-is-null comparison,
// bool conversion, Instantiate (deep clone of a hierarchy with references remapped), Destroy, FindObjectsOfType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Only None and HideAndDontSave are defined. Unity's HideFlags has further members, such as
    /// HideInHierarchy and DontSave.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int nextId;
        [NonSerialized] internal int m_Id = ++nextId;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyPending;
        [NonSerialized] private string m_Name = "";

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        [field: NonSerialized]
        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";
        public int GetInstanceID() => m_Id;
        public override int GetHashCode() => m_Id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // Takes effect at the end of the frame (or t seconds later), as in the engine.
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            obj.m_DestroyPending |= t <= 0f;
            EngineLoop.pendingDestroy.Add(new KeyValuePair<Object, double>(obj, EngineLoop.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => m_Destroyed = true;

        /// <summary>
        /// The body is empty, so the call has no effect. Unity moves the object into a special
        /// scene that persists across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);

        internal Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.m_Id = ++nextId;
            c.m_DestroyPending = false;
            Cloner.CopyFields(this, c, new Dictionary<object, object>(Cloner.RefEq.Instance), 0);
            c.name = name + "(Clone)";
            return c;
        }

        // Components (and GameObjects) on active objects; templates kept under inactive holders are not found.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) result.Add(g);
                result.AddRange(go.components.OfType<T>().Where(c => c));
            }
            return result.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            so.Wake();
            return so;
        }

        internal void Wake()
        {
            Messages.Send(this, Msg.Awake);
            Messages.Send(this, Msg.OnEnable);
        }
    }

    // Instantiate's copy: what the engine would serialize of each component (public and private fields, not
    // readonly, [NonSerialized] or delegates), arrays/lists/serializable classes copied deeply, references to
    // objects inside the cloned hierarchy remapped to their clones, references outside it kept.
    internal static class Cloner
    {
        internal sealed class RefEq : IEqualityComparer<object>
        {
            internal static readonly RefEq Instance = new RefEq();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly object Skip = new object();
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly Type[] engineBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject), typeof(object), typeof(ValueType) };

        internal static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && Array.IndexOf(engineBases, t) < 0; t = t.BaseType)
            {
                list.AddRange(t.GetFields(All | BindingFlags.DeclaredOnly).Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
            }
            return fieldCache[type] = list.ToArray();
        }

        private static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Vector3) || t == typeof(Quaternion) || t == typeof(Color);

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                object v = CloneValue(f.GetValue(src), map, depth);
                if (v != Skip) f.SetValue(dst, v);
            }
        }

        private static object CloneValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (Plain(t)) return v;
            if (v is Delegate) return Skip;
            if (depth > 12) return v;
            if (t.IsValueType)
            {
                object copy = RuntimeHelpers.GetObjectValue(v);
                foreach (FieldInfo f in t.GetFields(All))
                {
                    object fv = CloneValue(f.GetValue(v), map, depth + 1);
                    if (fv != Skip) f.SetValue(copy, fv);
                }
                return copy;
            }
            if (v is Array a && a.Rank == 1)
            {
                Array r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(CloneValue(a.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (object x in (IList)v) l.Add(CloneValue(x, map, depth + 1));
                return l;
            }
            if (v is IEnumerable)
            {
                try
                {
                    return Activator.CreateInstance(t, v);
                }
                catch (Exception)
                {
                    return v;
                }
            }
            if (t.Assembly == typeof(object).Assembly || !t.IsDefined(typeof(SerializableAttribute), false)) return v;
            object c = t.GetConstructor(All, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(t, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            CopyFields(v, c, map, depth + 1);
            return c;
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object asset = original.CloneAsset();
                (asset as ScriptableObject)?.Wake();
                return asset;
            }
            var map = new Dictionary<object, object>(RefEq.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject go = CloneTree(srcGo, parent, map, pairs);
            go.name = srcGo.name + "(Clone)";
            foreach (var p in pairs)
            {
                CopyFields(p.Key, p.Value, map, 0);
                if (p.Key is Behaviour b) ((Behaviour)p.Value).m_Enabled = b.m_Enabled;
            }
            if (pos.HasValue) go.transform.SetPositionAndRotation(pos.Value, rot.Value);
            else if (parent == null || worldStays) go.transform.SetPositionAndRotation(srcGo.transform.position, srcGo.transform.rotation);
            if (go.activeInHierarchy) go.Activate();
            return original is GameObject ? go : (Object)map[original];
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            Transform st = src.transform;
            var go = new GameObject(src.name, st.GetType()) { m_Active = src.m_Active, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            Transform t = go.transform;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            t.m_Parent = parent;
            parent?.m_Children.Add(t);
            map[src] = go;
            map[st] = t;
            if (st.GetType() != typeof(Transform)) pairs.Add(new KeyValuePair<Component, Component>(st, t));
            foreach (Component c in src.components.ToArray())
            {
                if (c is Transform || !c) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                map[c] = nc;
                pairs.Add(new KeyValuePair<Component, Component>(c, nc));
            }
            foreach (Transform child in st.m_Children.ToArray()) CloneTree(child.gameObject, t, map, pairs);
            return go;
        }
    }
}
