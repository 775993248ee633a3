// Stand-in for the engine's GameObject, Component and Behaviour (UnityEngine): components, activity with
// Awake/OnEnable/OnDisable on activation, component lookup in children/parents, primitives, destruction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_Active = true;
        /// <summary>
        /// The layer is a plain field with no range check, so any int is stored. Unity reports an
        /// error for layers outside 0 to 31.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, typeof(Transform))
        {
        }

        public GameObject(string name, params Type[] components) : this(name, components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform))
        {
            foreach (Type t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            m_Transform = (Transform)Activator.CreateInstance(transformType, true);
            Attach(m_Transform);
            all.Add(this);
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && !m_Destroyed && (m_Transform.m_Parent == null || m_Transform.m_Parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            m_Active = value;
            Changed(was);
        }

        internal void Changed(bool was)
        {
            bool now = activeInHierarchy;
            if (was && !now) Deactivate();
            else if (!was && now) Activate();
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
        }

        internal void Activate()
        {
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToArray())
            {
                if (mb && activeInHierarchy) mb.Wake();
            }
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                if (child.gameObject.activeInHierarchy) child.gameObject.Activate();
            }
        }

        internal void Deactivate()
        {
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToArray()) mb.Sleep();
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                if (child.gameObject.m_Active) child.gameObject.Deactivate();
            }
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            bool was = activeInHierarchy;
            m_Transform.m_Parent?.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            Teardown(was);
        }

        private void Teardown(bool wasActive)
        {
            foreach (Component c in components.ToArray()) c.Teardown(wasActive);
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.gameObject.Teardown(wasActive && child.gameObject.m_Active);
            m_Destroyed = true;
            all.Remove(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // [RequireComponent] ones first; Awake and OnEnable at once when the object is active in the hierarchy.
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return m_Transform.GetType() == type ? m_Transform : ReplaceTransform(type);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!GetComponent(rc.m_Type0)) AddComponent(rc.m_Type0);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        private Transform ReplaceTransform(Type type)
        {
            Transform old = m_Transform, t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (t.m_Parent != null) t.m_Parent.m_Children[t.m_Parent.m_Children.IndexOf(old)] = t;
            t.m_Children.AddRange(old.m_Children);
            t.m_Children.ForEach(child => child.m_Parent = t);
            components[components.IndexOf(old)] = t;
            old.m_Destroyed = true;
            return m_Transform = t;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public Component GetComponent(Type type) => GetComponents(type).FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).OfType<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(this, type, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents(type));
            foreach (Transform child in go.m_Transform.m_Children) Collect(child.gameObject, type, includeInactive, list);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            }
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 size = Vector3.one;
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>().size = size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : size;
            if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) size = new Vector3(1f, 2f, 1f);
            // The mesh has only a name and bounds, with no vertices or triangles. Unity assigns
            // its built-in primitive meshes.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : "";

        internal override void SetName(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
        }

        /// <summary>
        /// An undefined tag just compares false here. Unity also logs an error naming the undefined
        /// tag.
        /// </summary>
        public bool CompareTag(string t) => m_GameObject.tag == t;
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            // A request to destroy a Transform is ignored without any message. Unity refuses it
            // and logs an error telling you to destroy the GameObject instead.
            if (m_Destroyed || this is Transform) return;
            Teardown(m_GameObject != null && m_GameObject.activeInHierarchy);
            m_GameObject?.components.Remove(this);
        }

        internal virtual void Teardown(bool wasActive) => m_Destroyed = true;
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && mb.m_Awoken && !m_Destroyed && m_GameObject.activeInHierarchy) Messages.Send(mb, value ? Msg.OnEnable : Msg.OnDisable);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }
}
