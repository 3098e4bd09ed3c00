// Stand-in for the Unity engine: Object (identity, destroyed == null, Destroy/DestroyImmediate, Instantiate, Find*) and small attributes/enums.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Field)] public partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t0, Type t1) { m_Type0 = t0; m_Type1 = t1; }
        public RequireComponent(Type t0, Type t1, Type t2) { m_Type0 = t0; m_Type1 = t1; m_Type2 = t2; }
    }

    public partial class Object
    {
        static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();
        int m_id;
        internal bool m_destroyed;
        internal bool m_builtin;
        string m_name = "";

        /// <summary>
        /// IDs here count up from 1 in creation order, whereas Unity gives objects created at
        /// runtime negative instance IDs.
        /// </summary>
        public Object() { m_id = ++s_nextId; s_live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            bool la = Alive(a), lb = Alive(b);
            if (!la && !lb) return true;
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // ---- destruction ----
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        internal static readonly List<(Object obj, float at)> s_timedDestroy = new List<(Object, float)>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { s_timedDestroy.Add((obj, Time.time + t)); return; }
            if (!s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so an asset is destroyed like any other object,
        /// whereas Unity refuses to destroy assets unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }
        /// <summary>
        /// This stub has an empty body, so the target is left where it is, whereas Unity moves the
        /// target's root object into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Subclasses release their own state (hierarchy, components) here; base marks it dead.
        internal virtual void DestroyNow() => MarkDestroyed();
        // Dead entries leave the live list in batches (keeps creation order, avoids O(n) removals).
        static int s_dead;
        internal void MarkDestroyed()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            if (++s_dead > 64 && s_dead > s_live.Count / 2) { s_live.RemoveAll(o => o.m_destroyed); s_dead = 0; }
        }
        internal static void ClearRegistry() { s_live.Clear(); s_dead = 0; s_pendingDestroy.Clear(); s_timedDestroy.Clear(); }

        internal static void FlushDestroys()
        {
            for (int i = s_timedDestroy.Count - 1; i >= 0; i--)
                if (s_timedDestroy[i].at <= Time.time) { Destroy(s_timedDestroy[i].obj); s_timedDestroy.RemoveAt(i); }
            while (s_pendingDestroy.Count > 0)
            {
                var list = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (var o in list) if (Alive(o)) o.DestroyNow();
            }
        }

        // ---- finding ----
        // Like the engine, the Find functions skip objects flagged DontSave (Resources.FindObjectsOfTypeAll does not).
        static IEnumerable<T> LiveOfType<T>(Type type, bool includeInactive, bool includeDontSave = false) where T : Object
        {
            foreach (var o in s_live.ToArray())
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeDontSave && ((o.hideFlags & HideFlags.DontSave) != 0 || o is Component k && (k.gameObject.hideFlags & HideFlags.DontSave) != 0)) continue;
                if (!includeInactive && o is Component c && !c.gameObject.activeInHierarchy) continue;
                if (!includeInactive && o is GameObject g && !g.activeInHierarchy) continue;
                yield return (T)o;
            }
        }
        public static T[] FindObjectsOfType<T>() where T : Object => LiveOfType<T>(typeof(T), false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => LiveOfType<T>(typeof(T), includeInactive).ToArray();
        public static Object[] FindObjectsOfType(Type type) => LiveOfType<Object>(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => LiveOfType<Object>(type, includeInactive).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = LiveOfType<T>(typeof(T), inactive == FindObjectsInactive.Include);
            return (sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.m_id) : found).ToArray();
        }
        internal static T[] AllOfType<T>() where T : Object => LiveOfType<T>(typeof(T), true, true).ToArray();
        internal static Object[] AllOfType(Type type) => LiveOfType<Object>(type, true, true).ToArray();
        // Active, live objects of a type whatever their flags (physics, cameras).
        internal static IEnumerable<T> ActiveOfType<T>() where T : Object => LiveOfType<T>(typeof(T), false, true);

        // ---- instantiation ----
        // Non-hierarchy objects (meshes, materials, textures...) copy their own data here.
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }
        // Gives a MemberwiseClone'd object its own identity.
        internal void Register()
        {
            m_id = ++s_nextId;
            m_destroyed = false;
            s_live.Add(this);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original) => CloneAny(original, null, true, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneAny(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneAny(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneAny(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneAny(original, parent, true, position, rotation);

        static Object CloneAny(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null)
            {
                var copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var clone = Cloner.CloneHierarchy(root, map);
            clone.name = root.name + "(Clone)";
            Transform ot = root.transform, ct = clone.transform;
            Vector3 wp = ot.position, ws = ot.lossyScale; Quaternion wr = ot.rotation;
            ct.AttachTo(parent);
            if (position.HasValue) { ct.position = position.Value; ct.rotation = rotation.Value; }
            else if (worldStays) { ct.position = wp; ct.rotation = wr; if (parent != null) ct.SetLossyScale(ws); }
            if (clone.activeInHierarchy) clone.RunActivation();
            return map[original];
        }
    }

    // Copies a GameObject hierarchy: fresh components with their serialized fields copied and
    // references into the copied hierarchy pointed at the copies.
    static class Cloner
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject CloneHierarchy(GameObject root, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            var clone = CreateCopies(root, null, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return clone;
        }

        static GameObject CreateCopies(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform.GetType(), true);
            go.hideFlags = src.hideFlags; go.layer = src.layer; go.tag = src.tag; go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            Transform st = src.transform, gt = go.transform;
            map[st] = gt;
            gt.m_localPosition = st.m_localPosition; gt.m_localRotation = st.m_localRotation; gt.m_localScale = st.m_localScale;
            if (parent != null) { gt.m_parent = parent; parent.m_children.Add(gt); }
            pairs.Add((st, gt));
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.hideFlags = c.hideFlags;
                copy.m_gameObject = go;
                if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
                go.m_components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in st.m_children.ToArray()) CreateCopies(child.gameObject, gt, map, pairs);
            return go;
        }

        static bool CopyAll(Type t) => t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));

        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool all = CopyAll(t);
                foreach (var f in t.GetFields(Inst))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (all || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                }
            }
            if (type.IsSubclassOf(typeof(Transform)) || type == typeof(Transform))
                list.RemoveAll(f => f.DeclaringType == typeof(Transform));
            return s_fields[type] = list.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(from.GetType()))
            {
                bool all = CopyAll(f.DeclaringType);
                // Each event field on the copy gets a fresh, empty instance of the same type, so
                // persistent listeners are not carried over, whereas Unity's Instantiate copies an
                // event's serialized listeners to the clone.
                if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType))
                {
                    var ev = f.GetValue(from);
                    f.SetValue(to, ev == null ? null : Activator.CreateInstance(ev.GetType(), true));
                    continue;
                }
                var v = Copy(f.GetValue(from), map, all);
                if (v != Skip) f.SetValue(to, v);
            }
        }

        // Marks a value the engine would not serialize: the copy keeps its own (constructed) value.
        static readonly object Skip = new object();

        internal static object Copy(object value, Dictionary<Object, Object> map, bool keepUnknown)
        {
            switch (value)
            {
                case null: return null;
                case string _: return value;
                case Object o: return map != null && map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(Element(a.GetValue(i), map, keepUnknown), i);
                    return copy;
                }
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)value; var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in src) copy.Add(Element(item, map, keepUnknown));
                return copy;
            }
            if (type.IsValueType)
            {
                if (!HasReferences(type)) return value;
                object boxed = value;
                foreach (var f in AllFields(type)) { var v = Copy(f.GetValue(value), map, keepUnknown); if (v != Skip) f.SetValue(boxed, v); }
                return boxed;
            }
            if (keepUnknown && value is IDictionary dict && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry e in dict) copy[Element(e.Key, map, true)] = Element(e.Value, map, true);
                return copy;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System") && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                var copy = Activator.CreateInstance(type, true);
                foreach (var f in AllFields(type))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType) || !(keepUnknown || f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    var v = Copy(f.GetValue(value), map, keepUnknown);
                    if (v != Skip) f.SetValue(copy, v);
                }
                return copy;
            }
            return keepUnknown ? value : Skip;
        }
        static object Element(object value, Dictionary<Object, Object> map, bool keepUnknown)
        {
            var v = Copy(value, map, keepUnknown);
            return v == Skip ? null : v;
        }

        static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(Inst)) if (!f.IsLiteral) yield return f;
        }
        static readonly Dictionary<Type, bool> s_refs = new Dictionary<Type, bool>();
        static bool HasReferences(Type t)
        {
            if (s_refs.TryGetValue(t, out var r)) return r;
            s_refs[t] = false;
            r = AllFields(t).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasReferences(f.FieldType)));
            return s_refs[t] = r;
        }
    }
}
