// Stand-in for the Unity engine (UnityEngine.CoreModule): Object registry and lifecycle, GameObject,
// Component, Behaviour, MonoBehaviour (messages by reflection), ScriptableObject, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        // Every live object, keyed (and so ordered) by creation id.
        internal static readonly SortedDictionary<int, Object> s_Live = new SortedDictionary<int, Object>();
        // Deferred destroys: due time (NegativeInfinity = end of the current frame step).
        internal static readonly List<KeyValuePair<Object, double>> s_Pending = new List<KeyValuePair<Object, double>>();
        int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = "";

        public Object() { Register(); }
        void Register()
        {
            m_InstanceID = ++s_NextId;
            m_Destroyed = false;
            s_Live.Add(m_InstanceID, this);
            OnRegistered();
        }
        internal virtual void OnRegistered() { }
        internal virtual void OnUnregistered() { }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) { m_Name = value ?? ""; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name;

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;
        public static implicit operator bool(Object exists) => IsAlive(exists);
        static bool Compare(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null), bNull = ReferenceEquals(b, null);
            if (aNull && bNull) return true;
            if (bNull) return !IsAlive(a);
            if (aNull) return !IsAlive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object x, Object y) => Compare(x, y);
        public static bool operator !=(Object x, Object y) => !Compare(x, y);
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Compare(this, other as Object);
        }

        // ---- destruction ----
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            s_Pending.Add(new KeyValuePair<Object, double>(obj, t > 0f ? Time.timeAsDouble + t : double.NegativeInfinity));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            DestroyNow(obj);
        }
        /// <summary>
        /// This stub's body is empty, so the target is treated like any other object and is
        /// destroyed or kept just as it would be without the call. In Unity, the call keeps a root
        /// GameObject, or the root holding a component, alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                case Transform t: if (t.m_GameObject != null) t.m_GameObject.DestroyHierarchy(); else obj.MarkDestroyed(); break;
                case Component c: c.DestroyComponent(); break;
                default: obj.OnObjectDestroy(); obj.MarkDestroyed(); break;
            }
        }
        internal virtual void OnObjectDestroy() { }
        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            s_Live.Remove(m_InstanceID);
            OnUnregistered();
        }
        // Runs due deferred destroys (end of frame ones and timed ones whose time has come).
        internal static void ProcessPendingDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = new List<Object>();
                double now = Time.timeAsDouble;
                for (int i = 0; i < s_Pending.Count; i++)
                    if (s_Pending[i].Value <= now) { due.Add(s_Pending[i].Key); s_Pending.RemoveAt(i); i--; }
                if (due.Count == 0) return;
                foreach (var o in due) DestroyNow(o);
            }
        }

        // ---- instantiation ----
        static void CheckOriginal(Object original)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        }
        public static T Instantiate<T>(T original) where T : Object
        {
            CheckOriginal(original);
            return (T)Clone(original, null, false, false, default, default);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            CheckOriginal(original);
            return (T)Clone(original, null, false, true, position, rotation);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            CheckOriginal(original);
            return (T)Clone(original, parent, false, true, position, rotation);
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            CheckOriginal(original);
            return (T)Clone(original, parent, worldPositionStays, false, default, default);
        }

        static Object Clone(Object original, Transform parent, bool worldPositionStays, bool placed, Vector3 position, Quaternion rotation)
        {
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
            if (srcGo == null)
            {
                Object copy = original.CloneRaw();
                copy.SetName(original.GetName() + "(Clone)");
                copy.OnCloned(original, null);
                (copy as ScriptableObject)?.Wake();
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = GameObject.CloneTree(srcGo, map);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            root.SetName(srcGo.GetName() + "(Clone)");
            Transform src = srcGo.transform, dst = root.transform;
            if (placed)
            {
                if (parent) dst.SetParentRaw(parent);
                dst.position = position;
                dst.rotation = rotation;
            }
            else if (parent)
            {
                if (worldPositionStays) { dst.position = src.position; dst.rotation = src.rotation; }
                dst.SetParent(parent, worldPositionStays);
            }
            else if (src.m_Parent != null)
            {
                dst.position = src.position;
                dst.rotation = src.rotation;
            }
            if (root.activeInHierarchy) GameObject.ActivateTree(root);
            return map[original];
        }
        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }
        // Called on a fresh shallow copy so it can detach mutable state from the original.
        internal virtual void OnCloned(Object original, Dictionary<Object, Object> map) { }

        static readonly Dictionary<Type, FieldInfo[]> s_RemapFields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] RemapFields(Type t)
        {
            if (s_RemapFields.TryGetValue(t, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type k = t; k != null && k != typeof(Component) && k != typeof(Object); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type ft = f.FieldType;
                    if (typeof(Object).IsAssignableFrom(ft) || ft.IsArray && typeof(Object).IsAssignableFrom(ft.GetElementType())
                        || ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(ft.GetGenericArguments()[0])
                        || ft == typeof(object))
                        list.Add(f);
                }
            return s_RemapFields[t] = list.ToArray();
        }
        // References to GameObjects/components inside the copied hierarchy point to their copies.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in RemapFields(c.GetType()))
            {
                object v = f.GetValue(c);
                if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                else if (v is Array arr && !(v is byte[]))
                {
                    Array copy = null;
                    for (int i = 0; i < arr.Length; i++)
                        if (arr.GetValue(i) is Object e && map.TryGetValue(e, out var n))
                        {
                            if (copy == null) copy = (Array)arr.Clone();
                            copy.SetValue(n, i);
                        }
                    if (copy != null) f.SetValue(c, copy);
                }
                else if (v is IList list && v.GetType().IsGenericType)
                {
                    IList copy = null;
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] is Object e && map.TryGetValue(e, out var n))
                        {
                            if (copy == null) { copy = (IList)Activator.CreateInstance(v.GetType()); foreach (var x in list) copy.Add(x); }
                            copy[i] = n;
                        }
                    if (copy != null) f.SetValue(c, copy);
                }
            }
        }

        // ---- queries ----
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in s_Live.Values) if (o is T t && IsActiveObject(o)) list.Add(t);
            return list.ToArray();
        }
        static bool IsActiveObject(Object o) => o is GameObject go ? go.activeInHierarchy : o is Component c ? c.m_GameObject != null && c.m_GameObject.activeInHierarchy : true;
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var list = new List<Object>();
            foreach (var o in Object.s_Live.Values) if (type.IsInstanceOfType(o)) list.Add(o);
            return list.ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.s_Live.Values) if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        readonly Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            SetName(name);
            m_Transform = new Transform { m_GameObject = this };
            m_Components.Add(m_Transform);
        }
        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            ActivationChanged(this, was);
        }

        // ---- activation walk ----
        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            if (now) ActivateTree(go); else DeactivateTree(go);
        }
        internal static void ActivateTree(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (IsAlive(c) && c.m_GameObject == go) c.OnActivated();
            }
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf && go.activeInHierarchy) ActivateTree(child.m_GameObject);
        }
        internal static void DeactivateTree(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
                if (IsAlive(c)) c.OnDeactivated();
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) DeactivateTree(child.m_GameObject);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new InvalidOperationException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType == typeof(Transform))
            {
                Debug.LogError("AddComponent: cannot add component of type " + componentType);
                return null;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            c.OnAdded();
            if (activeInHierarchy && IsAlive(c)) c.OnActivated();
            return c;
        }
        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, false);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components)
                if (c is T t) { list.Add(t); if (firstOnly) return; }
            foreach (var child in m_Transform.m_Children)
            {
                if (!includeInactive && !child.m_GameObject.m_ActiveSelf) continue;
                child.m_GameObject.Collect(list, includeInactive, firstOnly);
                if (firstOnly && list.Count > 0) return;
            }
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                foreach (var c in t.m_GameObject.m_Components) if (c is T r) return r;
            }
            return default;
        }
        /// <summary>
        /// A name containing '/' is compared literally against each object's own name here. Unity
        /// instead treats such a name as a path and walks down the hierarchy one name at a time.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var o in s_Live.Values) if (o is GameObject go && go.activeInHierarchy && go.GetName() == name) return go;
            return null;
        }

        // ---- clone / destroy ----
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(src.GetName()) { m_ActiveSelf = src.m_ActiveSelf };
            map[src] = copy;
            map[src.m_Transform] = copy.m_Transform;
            copy.m_Transform.m_LocalPosition = src.m_Transform.m_LocalPosition;
            copy.m_Transform.m_LocalRotation = src.m_Transform.m_LocalRotation;
            copy.m_Transform.m_LocalScale = src.m_Transform.m_LocalScale;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || !IsAlive(c)) continue;
                var cc = (Component)c.CloneRaw();
                cc.m_GameObject = copy;
                cc.ResetLifecycle();
                copy.m_Components.Add(cc);
                map[c] = cc;
            }
            foreach (var c in src.m_Components)
                if (map.TryGetValue(c, out var cc) && cc != copy.m_Transform) cc.OnCloned(c, map);
            foreach (var child in src.m_Transform.m_Children)
            {
                var cc = CloneTree(child.m_GameObject, map);
                cc.m_Transform.m_Parent = copy.m_Transform;
                copy.m_Transform.m_Children.Add(cc.m_Transform);
            }
            return copy;
        }
        internal void DestroyHierarchy()
        {
            if (m_Destroyed) return;
            var all = new List<GameObject>();
            Gather(all);
            if (activeInHierarchy)
                foreach (var go in all)
                    foreach (var c in go.m_Components.ToArray()) if (IsAlive(c)) c.OnDeactivated();
            foreach (var go in all)
                foreach (var c in go.m_Components.ToArray()) if (IsAlive(c)) c.OnComponentDestroy();
            m_Transform.m_Parent?.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            foreach (var go in all)
            {
                foreach (var c in go.m_Components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }
        void Gather(List<GameObject> all)
        {
            all.Add(this);
            foreach (var child in m_Transform.m_Children) child.m_GameObject.Gather(all);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        internal override string GetName() => m_GameObject != null ? m_GameObject.GetName() : base.GetName();
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.SetName(value); else base.SetName(value); }

        // lifecycle hooks (overridden by behaviours and built-in components)
        internal virtual void OnAdded() { }
        internal virtual void OnActivated() { }
        internal virtual void OnDeactivated() { }
        internal virtual void OnComponentDestroy() { }
        internal virtual void ResetLifecycle() { }
        internal void DestroyComponent()
        {
            if (m_GameObject != null && m_GameObject.activeInHierarchy) OnDeactivated();
            OnComponentDestroy();
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() => m_GameObject != null ? m_GameObject.GetComponent<T>() : default;
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject != null ? m_GameObject.GetComponentInChildren<T>(includeInactive) : default;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject != null ? m_GameObject.GetComponentsInChildren<T>(includeInactive) : new T[0];
        public T GetComponentInParent<T>() => m_GameObject != null ? m_GameObject.GetComponentInParent<T>() : default;
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (IsAlive(this) && m_GameObject != null && m_GameObject.activeInHierarchy) OnEnabledChanged();
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
        internal virtual void OnEnabledChanged() { }
    }

    // Reflection lookup of Unity messages (any access level, inherited).
    internal static class Messages
    {
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_Cache = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        internal static MethodInfo Find(Type type, string name, Type stop)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            if (s_Cache.TryGetValue(key, out var m)) return m;
            for (Type k = type; k != null && k != stop; k = k.BaseType)
            {
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return s_Cache[key] = m;
        }
        // Unity logs a script exception and carries on with the next object.
        internal static bool Send(Object target, string name, Type stop)
        {
            MethodInfo m = Find(target.GetType(), name, stop);
            if (m == null) return false;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            return true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly SortedDictionary<int, MonoBehaviour> s_All = new SortedDictionary<int, MonoBehaviour>();
        internal bool m_Awoken, m_EnableCalled, m_Started;
        internal override void OnRegistered() { s_All[GetInstanceID()] = this; }
        internal override void OnUnregistered() { s_All.Remove(GetInstanceID()); }
        internal override void ResetLifecycle() { m_Awoken = m_EnableCalled = m_Started = false; }
        internal void Send(string message) => Messages.Send(this, message, typeof(MonoBehaviour));

        internal override void OnActivated()
        {
            if (!m_Awoken) { m_Awoken = true; Send("Awake"); }
            if (m_Enabled && !m_EnableCalled && IsAlive(this) && m_GameObject.activeInHierarchy) { m_EnableCalled = true; Send("OnEnable"); }
        }
        internal override void OnDeactivated()
        {
            if (m_EnableCalled) { m_EnableCalled = false; Send("OnDisable"); }
        }
        internal override void OnEnabledChanged()
        {
            if (m_Enabled) OnActivated();
            else OnDeactivated();
        }
        internal override void OnComponentDestroy()
        {
            if (m_Awoken) Send("OnDestroy");
        }
        internal bool Runnable => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && m_Awoken;
        internal void StepMessage(string message)
        {
            if (!Runnable) return;
            if (!m_Started)
            {
                m_Started = true;
                Send("Start");
                if (!Runnable) return;
            }
            Send(message);
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { SetName(""); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Wake();
            return so;
        }
        internal void Wake()
        {
            Messages.Send(this, "Awake", typeof(ScriptableObject));
            Messages.Send(this, "OnEnable", typeof(ScriptableObject));
        }
        internal override void OnObjectDestroy()
        {
            Messages.Send(this, "OnDisable", typeof(ScriptableObject));
            Messages.Send(this, "OnDestroy", typeof(ScriptableObject));
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        /// <summary>
        /// All output goes to standard output through Console.WriteLine, with the log type used as
        /// a prefix for everything except plain logs. Unity routes these calls to its own log
        /// handlers and the editor console instead.
        /// </summary>
        static void Write(LogType type, string text) => Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
        /// <summary>
        /// The context argument is ignored in this stub. Unity uses it to link the logged message
        /// to that object in the editor.
        /// </summary>
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }
}
