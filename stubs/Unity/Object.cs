// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour): lifetime, hierarchy, component lookup and behaviour messages, written
// from how ValheimCore calls them. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int nextId = 1;
        private readonly int id = nextId++;
        internal bool destroyed;
        private string nameValue = "";
        /// <summary>A component's name is its GameObject's name.</summary>
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : nameValue;
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else nameValue = value; }
        }
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool da = Dead(a), db = Dead(b);
            return da || db ? da && db : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// Destruction here happens during the call itself, with OnDisable and OnDestroy sent at
        /// once. Unity only marks the object and destroys it after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object o) { if (!Dead(o)) o.DestroyNow(); }
        /// <summary>
        /// The delay is ignored and the object is destroyed at once, unlike Unity, which waits the
        /// given number of seconds first.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// Does nothing in this stub; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored, so the clone is always parented keeping its local pose.
        /// Unity does that only when the flag is false and keeps the world pose when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Clone(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, position, rotation);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetParent(parent, true);
            return copy;
        }
        public static Object Instantiate(Object original) => Clone(original, null);

        private static Object Clone(Object original, Transform parent)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object plain = (Object)original.MemberwiseClone();
                plain.destroyed = false; Live.Add(plain); plain.name = original.name + "(Clone)";
                return plain;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map, parent);
            copy.name = source.name + "(Clone)";
            foreach (Object value in map.Values) if (value is Component c) RemapFields(c, map);
            copy.ActivateTree();
            return original is GameObject ? copy : map[original];
        }

        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType) continue;
                    object value = f.GetValue(c);
                    if (value is Object o) { if (map.TryGetValue(o, out Object m)) f.SetValue(c, m); }
                    else if (value is IList list && !f.IsInitOnly)
                    {
                        IList fresh = value is Array a ? (IList)a.Clone() : (IList)Activator.CreateInstance(value.GetType());
                        if (!(value is Array)) foreach (object item in list) fresh.Add(item);
                        for (int i = 0; i < fresh.Count; i++)
                            if (fresh[i] is Object e && map.TryGetValue(e, out Object me)) fresh[i] = me;
                        f.SetValue(c, fresh);
                    }
                }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Live.OfType<T>().Where(o => !o.destroyed && (includeInactive || Active(o))).ToArray();
        public static Object[] FindObjectsOfType(Type type) =>
            Live.Where(o => type.IsInstanceOfType(o) && !o.destroyed && Active(o)).ToArray();
        private static bool Active(Object o) => o is GameObject g ? g.activeInHierarchy : !(o is Component c) || c.gameObject.activeInHierarchy;
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types.Any(t => t == typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        public Scene scene => default;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            if (before && !activeInHierarchy) DeactivateTree();
            else if (!before && activeInHierarchy) ActivateTree();
        }

        private T Attach<T>(T c) where T : Component { c.gameObject = this; c.name = name; components.Add(c); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy && c is Behaviour b) b.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (object)component is Component c && c; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        private static void Collect<T>(GameObject g, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            result.AddRange(g.GetComponents<T>());
            foreach (Transform child in g.transform.children.ToArray()) Collect(child.gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var result = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }
        /// <summary>
        /// The options argument is ignored, so a message that no component handles is silently
        /// dropped. Unity logs an error for RequireReceiver.
        /// </summary>
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (Component c in components.ToArray()) Behaviour.Message(c, method, value == null ? new object[0] : new[] { value });
        }
        /// <summary>
        /// Matches on the whole name only, so a path such as "a/b" finds an object only if it is
        /// literally named that way. Unity treats '/' as a step down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) if (c is Behaviour b && !b.destroyed) b.Wake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.ActivateTree();
        }
        private void DeactivateTree()
        {
            foreach (Transform child in transform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.DeactivateTree();
            foreach (Component c in components.ToArray()) if (c is Behaviour b && b.awoken && b.enabled) Behaviour.Message(b, "OnDisable");
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.activeSelfValue = activeSelfValue; copy.layer = layer; copy.tag = tag;
            map[this] = copy;
            copy.transform.CopyPose(transform);
            map[transform] = copy.transform;
            if (parent != null) copy.transform.SetParent(parent, false);
            // Components are copied inactive; the clone's root wakes the whole tree once remapped.
            copy.activeSelfValue = false;
            foreach (Component c in components.Skip(1))
            {
                if (c.destroyed) continue;
                Component clone = c.CloneInto(copy);
                map[c] = clone;
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.CloneTree(map, copy.transform);
            copy.activeSelfValue = activeSelfValue;
            return copy;
        }

        internal override void DestroyNow()
        {
            if (transform.parent != null) transform.parent.children.Remove(transform);
            DestroyTree();
        }
        private void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            bool wasActive = activeInHierarchy;
            foreach (Component c in components.ToArray().Reverse())
            {
                if (c is Behaviour b && b.awoken)
                {
                    if (wasActive && b.enabled) Behaviour.Message(b, "OnDisable");
                    Behaviour.Message(b, "OnDestroy");
                }
                c.destroyed = true; Live.Remove(c);
            }
            base.DestroyNow();
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    /// <summary>
    /// Every Scene, the default one included, reports itself valid and named "main". In Unity a
    /// default Scene is not valid.
    /// </summary>
    public struct Scene { public string name => "main"; public bool IsValid() => true; }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(gameObject.GetComponentsInChildren<T>()); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(gameObject.GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string t) => gameObject.tag == t;
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.SendMessage(method, value, options);

        internal virtual Component CloneInto(GameObject target)
        {
            Component clone = (Component)MemberwiseClone();
            clone.destroyed = false; clone.gameObject = target; Live.Add(clone);
            // Only serialized data is copied: the original's run-time listeners stay with it.
            for (Type t = clone.GetType(); t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(clone) is Events.UnityEventBase e) f.SetValue(clone, Activator.CreateInstance(e.GetType()));
            if (clone is Behaviour b) b.ResetLifecycle();
            if (clone is MonoBehaviour mb) mb.coroutines = new List<Coroutine>();
            target.components.Add(clone);
            return clone;
        }
        internal override void DestroyNow()
        {
            if (this is Transform) return;
            if (this is Behaviour b && b.awoken)
            {
                if (b.enabled && gameObject.activeInHierarchy) Behaviour.Message(b, "OnDisable");
                Behaviour.Message(b, "OnDestroy");
            }
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        internal bool awoken, started, enabledOnce;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (!awoken || !gameObject.activeInHierarchy) return;
                Message(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => this && enabledValue && gameObject.activeInHierarchy;
        internal void ResetLifecycle() { awoken = started = false; }

        internal void Wake()
        {
            if (!awoken) { awoken = true; Message(this, "Awake"); }
            if (!destroyed && enabledValue && gameObject.activeInHierarchy) Message(this, "OnEnable");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string method)
        {
            if (cache.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == method && !m.IsAbstract);
            return cache[(type, method)] = found;
        }
        internal static object Message(Component target, string method, params object[] args)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return null;
            ParameterInfo[] p = m.GetParameters();
            object[] call = p.Length == args.Length ? args : p.Select((x, i) => i < args.Length ? args[i] : x.HasDefaultValue ? x.DefaultValue : null).ToArray();
            try { return m.Invoke(target, call); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> coroutines = new List<Coroutine>();
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in coroutines) if (c.Runs(routine)) c.done = true; }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines) c.done = true; }
        public void Invoke(string method, float time) => StartCoroutine(Later(method, time));
        private IEnumerator Later(string method, float time) { yield return new WaitForSeconds(time); Message(this, method); }
        public void InvokeRepeating(string method, float time, float repeat) => StartCoroutine(Repeat(method, time, repeat));
        private IEnumerator Repeat(string method, float time, float repeat)
        {
            yield return new WaitForSeconds(time);
            while (true) { Message(this, method); yield return new WaitForSeconds(repeat); }
        }
        /// <summary>
        /// Stops every coroutine of the behaviour, not only pending Invoke calls; Unity's
        /// CancelInvoke leaves coroutines started with StartCoroutine running.
        /// </summary>
        public void CancelInvoke() => StopAllCoroutines();
        /// <summary>
        /// The method name is ignored: this is true while any coroutine of the behaviour is
        /// unfinished, including ones from StartCoroutine. Unity checks only pending invokes of the
        /// named method.
        /// </summary>
        public bool IsInvoking(string method) => coroutines.Any(c => !c.done);
        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitUntil : YieldInstruction { internal readonly Func<bool> until; public WaitUntil(Func<bool> until) { this.until = until; } }
    public sealed class WaitWhile : YieldInstruction { internal readonly Func<bool> whileTrue; public WaitWhile(Func<bool> whileTrue) { this.whileTrue = whileTrue; } }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float waitUntil = -1f; private Func<bool> condition;
        internal bool done;
        internal Coroutine(IEnumerator routine) { stack.Push(routine); }
        internal bool Runs(IEnumerator routine) => stack.Contains(routine);
        /// <summary>Runs the routine up to its next yield, unless it is still waiting.</summary>
        internal void Step()
        {
            if (done) return;
            if (waitUntil >= 0f && Time.time < waitUntil) return;
            if (condition != null && !condition()) return;
            waitUntil = -1f; condition = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                // WaitForSecondsRealtime is timed against Time.time here, so it follows the time
                // scale. Unity measures it in unscaled real time.
                if (current is WaitForSeconds w) waitUntil = Time.time + w.seconds;
                else if (current is WaitForSecondsRealtime r) waitUntil = Time.time + r.seconds;
                else if (current is WaitUntil u) condition = u.until;
                else if (current is WaitWhile ww) condition = () => !ww.whileTrue();
                else if (current is Coroutine other) condition = () => other.done;
                return;
            }
            done = true;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
}
