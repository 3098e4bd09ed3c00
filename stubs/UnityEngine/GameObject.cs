// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour (components, activation and the script lifecycle).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            CreateTransform(components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform));
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        // A bare object for cloning: no lifecycle runs until the copy is complete.
        internal GameObject(string name, Type transformType, bool bare) { this.name = name; CreateTransform(transformType); }

        void CreateTransform(Type type)
        {
            m_transform = (Transform)Activator.CreateInstance(type, true);
            m_transform.m_gameObject = this;
            m_components.Insert(0, m_transform);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here, while Unity logs an error and rejects a layer outside the range
        /// 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set and compared here, while Unity throws when a tag that is not
        /// defined is assigned and logs an error when CompareTag is given one.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was == activeInHierarchy) return;
            if (value) RunActivation(); else RunDeactivation();
        }

        // Awake (once) and OnEnable for every script now active in this hierarchy, parents first.
        internal void RunActivation()
        {
            if (!activeInHierarchy) return;
            foreach (var c in m_components.ToArray())
            {
                if (!activeInHierarchy) return;
                if (c is MonoBehaviour mb && !mb.m_destroyed) mb.Activate();
            }
            foreach (var child in m_transform.m_children.ToArray()) if (child.gameObject.m_activeSelf) child.gameObject.RunActivation();
        }
        internal void RunDeactivation()
        {
            foreach (var c in m_components.ToArray()) if (c is MonoBehaviour mb && !mb.m_destroyed) mb.Deactivate(true);
            foreach (var child in m_transform.m_children.ToArray()) if (child.gameObject.m_activeSelf) child.gameObject.RunDeactivation();
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) RunDeactivation();
            DestroyTree();
            m_transform.Detach();
        }
        void DestroyTree()
        {
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in m_components.ToArray()) if (!c.m_destroyed) c.DestroyComponent();
            MarkDestroyed();
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_transform)) return null;
                var old = m_transform;
                CreateTransform(type);
                m_components.Remove(old);
                m_transform.TakeOver(old);
                old.MarkDestroyed();
                return m_transform;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => Collect(typeof(T), 0, true).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => Collect(type, 0, true).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Collect(type, 1, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect(typeof(T), 1, includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Collect(type, 1, includeInactive).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Collect(type, -1, includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Collect(typeof(T), -1, includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => Collect(type, -1, includeInactive).ToArray();

        // direction: 0 = this object, 1 = this and children (depth first), -1 = this and parents.
        // Without includeInactive, objects switched off inside the searched part are skipped (with
        // what is under them); objects above the search root do not count, so a prefab kept under an
        // inactive holder is searched like the engine's prefab assets.
        IEnumerable<Component> Collect(Type type, int direction, bool includeInactive)
        {
            bool skip = direction != 0 && !includeInactive && !m_activeSelf;
            if (skip && direction > 0) yield break;
            if (!skip) foreach (var c in m_components.ToArray()) if (!c.m_destroyed && type.IsInstanceOfType(c)) yield return c;
            if (direction > 0)
            {
                foreach (var child in m_transform.m_children.ToArray())
                    foreach (var c in child.gameObject.Collect(type, 1, includeInactive)) yield return c;
            }
            else if (direction < 0 && m_transform.m_parent != null)
                foreach (var c in m_transform.m_parent.gameObject.Collect(type, -1, includeInactive)) yield return c;
        }

        /// <summary>
        /// This stub always adds a BoxCollider sized to the mesh bounds, while Unity chooses the
        /// collider by shape: a SphereCollider for a sphere, a CapsuleCollider for a capsule or
        /// cylinder, and a MeshCollider for a plane or quad.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<BoxCollider>().size = go.GetComponent<MeshFilter>().sharedMesh.bounds.size;
            return go;
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored in this stub, while Unity also refuses
            // but logs an error that points to destroying the game object instead.
            if (m_destroyed || this is Transform) return;
            DestroyComponent();
        }
        internal virtual void DestroyComponent()
        {
            if (this is MonoBehaviour mb) { mb.Deactivate(true); if (mb.m_awoken) mb.Message("OnDestroy"); }
            m_gameObject?.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && !m_destroyed && m_gameObject.activeInHierarchy && mb.m_awoken)
                { if (value) mb.Activate(); else mb.Deactivate(false); }
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_onEnabled, m_started;
        internal static readonly List<MonoBehaviour> s_scripts = new List<MonoBehaviour>();

        internal void Activate()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                s_scripts.Add(this);
                Message("Awake");
                if (m_destroyed || !m_gameObject.activeInHierarchy) return;
            }
            if (m_enabled && !m_onEnabled) { m_onEnabled = true; Message("OnEnable"); }
        }
        internal void Deactivate(bool objectGoesInactive)
        {
            if (objectGoesInactive) StopAllCoroutines();
            if (m_onEnabled) { m_onEnabled = false; Message("OnDisable"); }
        }

        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[(type, name)] = m;
        }
        internal void Message(string name)
        {
            var m = FindMethod(GetType(), name);
            if (m == null) return;
            try
            {
                var result = m.Invoke(this, null);
                if (result is IEnumerator routine) StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // ---- coroutines and invokes ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            // Nothing here checks whether the object is active, so the routine is registered and
            // stepped anyway; Unity logs an error and starts no coroutine on an inactive game
            // object.
            var co = new Coroutine(this, routine);
            EngineHost.s_coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines()
        {
            foreach (var co in EngineHost.s_coroutines.ToArray()) if (co.m_owner == this) co.Stop();
        }
        public void Invoke(string methodName, float time) => EngineHost.s_invokes.Add(new EngineHost.Invocation { owner = this, method = methodName, at = Time.time + time });
    }
}
