// Stand-in for Unity's UnityEngine.Object, GameObject, Component and MonoBehaviour (not the real engine):
// identity, Unity's null rules, Destroy, and Instantiate deep-copying a tree of objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{

    public class Object
    {
        static int nextId;
        internal readonly int instanceId = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            // Two destroyed objects compare equal here even when they are different objects; Unity
            // compares them by instance id, so they are equal only if they are the same object.
            if (!Alive(a) && !Alive(b)) return true;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => instanceId;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            Engine.destroyQueue.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// The allowAssets argument is ignored in this stub, so anything is destroyed at once;
        /// Unity refuses to destroy assets unless allowAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowAssets) => Engine.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);
        public static GameObject Instantiate(GameObject original, Transform parent) => Instantiate(original, parent, false);
        /// <summary>
        /// The worldPositionStays argument is ignored in this stub, and the copy always keeps its
        /// local transform under the new parent; Unity keeps the world position when it is true.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = (GameObject)Clone(original, parent, false);
            Engine.Awaken(copy);
            return copy;
        }
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copy = (GameObject)Clone(original, parent, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Engine.Awaken(copy);
            return copy;
        }

        static Object Clone(Object original, Transform parent, bool awaken)
        {
            if (original is GameObject go)
            {
                var copy = Cloner.CloneTree(go, go.name + "(Clone)", false);
                if (parent) copy.transform.SetParent(parent, false);
                if (awaken) Engine.Awaken(copy);
                return copy;
            }
            if (original is Component c)
            {
                var copy = Cloner.CloneTree(c.gameObject, c.gameObject.name + "(Clone)", false);
                if (parent) copy.transform.SetParent(parent, false);
                if (awaken) Engine.Awaken(copy);
                int index = Array.IndexOf(c.gameObject.GetComponents<Component>(), c);
                return copy.GetComponents<Component>()[index];
            }
            // A copy of any other object is a memberwise copy that keeps the original's name in
            // this stub, while Unity appends "(Clone)" to the name.
            return original.CloneAsset();
        }

        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(instanceId), BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, ++nextId);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.liveObjects.ToArray())
            {
                if (!go || !go.isLiveAndActive) continue;
                if (typeof(T) == typeof(GameObject)) { found.Add(go as T); continue; }
                foreach (var c in go.components) if (c is T t && c && (!(c is Behaviour b) || b.enabled)) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public struct Scene
    {
        internal GameObject owner;
        public bool isLoaded => owner && !owner.isPrefab;
        /// <summary>
        /// Every object outside a prefab counts as loaded in one scene with the fixed name "Scene"
        /// in this stub; Unity reports the real scene's load state and name.
        /// </summary>
        public string name => isLoaded ? "Scene" : "";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool isPrefabRoot;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub, while Unity throws when a tag that is not
        /// defined is set.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] types) : this(name, true)
        {
            foreach (var type in types) AddComponent(type);
        }
        internal GameObject(string name, bool live)
        {
            this.name = name;
            AttachComponent(new Transform());
            Engine.liveObjects.Add(this);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public Scene scene => new Scene { owner = this };
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool isPrefab
        {
            get
            {
                var t = transform;
                while (t.parent != null) t = t.parent;
                return t.gameObject.isPrefabRoot;
            }
        }
        internal bool isLiveAndActive => !destroyed && activeInHierarchy && !isPrefab;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool wasActive = isLiveAndActive;
            activeSelfValue = value;
            bool nowActive = isLiveAndActive;
            if (wasActive && !nowActive) Engine.Deactivate(this);
            else if (!wasActive && nowActive) Engine.Awaken(this);
        }

        internal void AttachComponent(Component component)
        {
            component.gameObject = this;
            if (component is Transform t)
            {
                if (transform != null)
                {
                    t.CopyFrom(transform);
                    components[components.IndexOf(transform)] = t;
                    foreach (var child in transform.children.ToArray()) child.parentTransform = t;
                    t.children.AddRange(transform.children);
                    transform.children.Clear();
                    transform.destroyed = true;
                }
                else components.Add(t);
                transform = t;
                return;
            }
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && !GetComponent(needed)) AddComponent(needed);
            var component = (Component)Activator.CreateInstance(type, true);
            AttachComponent(component);
            if (component is ParticleSystem && !GetComponent<ParticleSystemRenderer>()) AttachComponent(new ParticleSystemRenderer());
            if (isLiveAndActive) Engine.Awaken(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && c) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (component as Object); }
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            // Only the starting object's own active flag is checked in this stub, so an active
            // object under an inactive parent still yields components; in Unity, includeInactive
            // false drops every object that is not active in the hierarchy.
            if (!includeInactive && !go.activeSelfValue) return;
            foreach (var c in go.components) if (c is T t && c) found.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        /// <summary>
        /// The includeInactive argument is ignored in this stub, so components on inactive parents
        /// are always included; Unity leaves them out when it is false.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components) if (c is T x && c) found.Add(x);
            return found.ToArray();
        }

        /// <summary>
        /// The name is matched as a whole string only in this stub; Unity also accepts a path with
        /// "/" separators.
        /// </summary>
        public static GameObject Find(string name) => Engine.liveObjects.FirstOrDefault(g => g && g.name == name && g.isLiveAndActive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject ? gameObject.name : base.name; set { if (gameObject) gameObject.name = value; else base.name = value; } }
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour m && gameObject && gameObject.isLiveAndActive)
                {
                    if (value) { Engine.Awaken(m); }
                    else if (Engine.enabledCalled.Remove(m)) Engine.Call(m, "OnDisable");
                }
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.isLiveAndActive;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        /// <summary>
        /// In this stub this stops every coroutine running the given enumerator, whatever behaviour
        /// owns it; Unity stops only the ones started on this MonoBehaviour.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Engine.coroutines) if (c.routine == routine) c.stopped = true; }
        public void Invoke(string methodName, float time) => StartCoroutine(Delayed(methodName, time));
        IEnumerator Delayed(string methodName, float time) { yield return new WaitForSeconds(time); Engine.Call(this, methodName); }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool stopped, done;
        internal object waitingOn;
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type type) { m_Type0 = type; }
        public RequireComponent(Type type, Type type2) { m_Type0 = type; m_Type1 = type2; }
        public RequireComponent(Type type, Type type2, Type type3) { m_Type0 = type; m_Type1 = type2; m_Type2 = type3; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("[Exception] " + e);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Stand-in only: the player loop that a host drives. One Step is one fixed step and one frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> liveObjects = new List<GameObject>();
        internal static readonly HashSet<MonoBehaviour> awoken = new HashSet<MonoBehaviour>();
        internal static readonly HashSet<MonoBehaviour> enabledCalled = new HashSet<MonoBehaviour>();
        internal static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        internal static readonly List<(Object obj, float time)> destroyQueue = new List<(Object, float)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        /// <summary>Runs after FixedUpdate and the physics simulation each step, for what the game stand-in adds.</summary>
        public static event Action onPhysicsStep;

        /// <summary>A copy of original that is a prefab: not live in the scene, no messages run on it.</summary>
        public static GameObject CloneAsPrefab(GameObject original, string name) => Cloner.CloneTree(original, name, true);
        /// <summary>A new empty prefab root.</summary>
        public static GameObject NewPrefab(string name) => new GameObject(name, true) { isPrefabRoot = true };

        /// <summary>Runs n fixed steps, each followed by one frame (Update, coroutines, LateUpdate, end-of-frame destroys).</summary>
        public static void RunFixedSteps(int n)
        {
            for (int i = 0; i < n; i++) Step();
        }

        static void Step()
        {
            Time.fixedTime += Time.fixedDeltaTime;
            Time.time = Time.fixedTime;
            Time.deltaTime = Time.fixedDeltaTime;
            Time.frameCount++;
            var behaviours = Running();
            foreach (var b in behaviours) if (b.isActiveAndEnabled && started.Add(b)) Call(b, "Start");
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Call(b, "FixedUpdate");
            Physics.Simulate();
            onPhysicsStep?.Invoke();
            ResumeCoroutines(y => y is WaitForFixedUpdate);
            behaviours = Running();
            foreach (var b in behaviours) if (b.isActiveAndEnabled && started.Add(b)) Call(b, "Start");
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Call(b, "Update");
            ResumeCoroutines(y => y == null || (y is WaitForSeconds w && Time.time >= w.seconds - 0.0001f) || (y is Coroutine c && c.done));
            // Only LateUpdate is sorted by DefaultExecutionOrder in this stub; Start, FixedUpdate
            // and Update run in creation order, while Unity applies the order to all of them.
            foreach (var b in behaviours.OrderBy(Order)) if (b.isActiveAndEnabled) Call(b, "LateUpdate");
            ResumeCoroutines(y => y is WaitForEndOfFrame);
            foreach (var entry in destroyQueue.ToArray())
            {
                if (entry.time > Time.time + 0.0001f) continue;
                destroyQueue.Remove(entry);
                DestroyNow(entry.obj);
            }
        }

        static int Order(MonoBehaviour b)
        {
            var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder), true);
            return attribute?.order ?? 0;
        }

        static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in liveObjects.ToArray())
                if (go && go.isLiveAndActive)
                    foreach (var c in go.components.ToArray()) if (c is MonoBehaviour m && m && awoken.Contains(m)) list.Add(m);
            return list;
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var method)) return method;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = method;
        }

        internal static void Call(MonoBehaviour target, string name)
        {
            var method = Find(target.GetType(), name);
            if (method == null) return;
            try
            {
                var result = method.Invoke(target, null);
                if (result is IEnumerator routine) StartCoroutine(target, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awaken(GameObject go)
        {
            if (!go.isLiveAndActive) return;
            foreach (var c in go.components.ToArray()) if (c is MonoBehaviour m) Awaken(m);
            foreach (var child in go.transform.children.ToArray()) Awaken(child.gameObject);
        }

        internal static void Awaken(Component component)
        {
            if (!(component is MonoBehaviour m) || !m || !m.gameObject.isLiveAndActive) return;
            if (awoken.Add(m)) Call(m, "Awake");
            if (m && m.enabled && enabledCalled.Add(m)) Call(m, "OnEnable");
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray()) if (c is MonoBehaviour m && enabledCalled.Remove(m)) Call(m, "OnDisable");
            foreach (var child in go.transform.children.ToArray()) if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                // As in Unity, every component gets OnDisable, then OnDestroy, while the others can still be found.
                var components = go.components.ToArray();
                foreach (var c in components) if (c is MonoBehaviour m && enabledCalled.Remove(m)) Call(m, "OnDisable");
                foreach (var c in components) if (c is MonoBehaviour m && awoken.Remove(m)) Call(m, "OnDestroy");
                foreach (var c in components) if (!(c is Transform)) DestroyNow(c);
                go.transform.SetParent(null, false);
                go.destroyed = true;
                go.transform.destroyed = true;
                liveObjects.Remove(go);
                return;
            }
            if (obj is Transform t) { DestroyNow(t.gameObject); return; }
            if (obj is Component component)
            {
                if (component is MonoBehaviour m)
                {
                    if (enabledCalled.Remove(m)) Call(m, "OnDisable");
                    if (awoken.Remove(m)) Call(m, "OnDestroy");
                    started.Remove(m);
                    foreach (var c in coroutines) if (c.owner == m) c.stopped = true;
                }
                component.gameObject.components.Remove(component);
                component.destroyed = true;
                return;
            }
            obj.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        static void Advance(Coroutine c)
        {
            try
            {
                if (c.stopped || !c.owner || !c.routine.MoveNext()) { Finish(c); return; }
            }
            catch (Exception e) { Debug.LogException(e); Finish(c); return; }
            var yielded = c.routine.Current;
            if (yielded is WaitForSeconds w) yielded = new WaitForSeconds(Time.time + w.seconds);
            if (yielded is IEnumerator nested) yielded = StartCoroutine(c.owner, nested);
            c.waitingOn = yielded;
        }

        static void Finish(Coroutine c) { c.done = true; coroutines.Remove(c); }

        static void ResumeCoroutines(Func<object, bool> ready)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.stopped || !c.owner) { Finish(c); continue; }
                // A coroutine whose owner is disabled or inactive is paused here and resumes once
                // the owner is active and enabled again; in Unity, disabling a behaviour leaves
                // its coroutines running, and deactivating its object stops them for good.
                if (c.owner.isActiveAndEnabled && ready(c.waitingOn)) Advance(c);
            }
        }
    }

    /// <summary>Copies a GameObject tree with its components' serialized fields, pointing references inside the tree at the copies.</summary>
    internal static class Cloner
    {
        internal static GameObject CloneTree(GameObject original, string name, bool asPrefab)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyObjects(original, map);
            copy.name = name;
            copy.isPrefabRoot = asPrefab;
            foreach (var pair in map)
                if (pair.Key is Component source && !(source is Transform))
                    CopyFields(source, (Component)pair.Value, map);
            return copy;
        }

        static GameObject CopyObjects(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, true) { layer = original.layer, tag = original.tag };
            copy.activeSelfValue = original.activeSelfValue;
            map[original] = copy;
            foreach (var c in original.components)
            {
                if (!c) continue;
                Component cc;
                if (c is Transform t)
                {
                    if (t is RectTransform) copy.AttachComponent(new RectTransform());
                    copy.transform.CopyFrom(t);
                    cc = copy.transform;
                }
                else
                {
                    cc = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.AttachComponent(cc);
                    if (c is Behaviour b) ((Behaviour)cc).enabledValue = b.enabledValue;
                }
                map[c] = cc;
            }
            foreach (var child in original.transform.children)
            {
                var childCopy = CopyObjects(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Copyable(f.FieldType)) continue;
                    list.Add(f);
                }
            return fieldCache[type] = list.ToArray();
        }

        static bool Copyable(Type type)
        {
            // Every struct counts as copyable in this stub; Unity serializes custom structs only
            // when they are marked [Serializable].
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return Copyable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(type.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(type) || type.IsInterface) return false;
            return type.IsSerializable;
        }

        static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), map, 0));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // Nesting deeper than 7 levels is shared with the original rather than copied, and a
            // null field stays null; Unity's serializer goes 10 levels deep and gives a null field
            // of a serializable class a new instance.
            if (value == null || depth > 7) return value;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : value;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(CopyValue(item, map, depth + 1));
                return copy;
            }
            if (type.IsValueType)
            {
                if (!HasReferences(type)) return value;
                object boxed = value;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(boxed, CopyValue(f.GetValue(boxed), map, depth + 1));
                return boxed;
            }
            if (type.IsSerializable && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                var copy = Activator.CreateInstance(type, true);
                // Only the public fields of a nested class are copied in this stub, so its private
                // [SerializeField] fields keep their defaults; Unity copies those too.
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (!f.IsInitOnly) f.SetValue(copy, CopyValue(f.GetValue(value), map, depth + 1));
                return copy;
            }
            return value;
        }

        static readonly Dictionary<Type, bool> referenceCache = new Dictionary<Type, bool>();
        static bool HasReferences(Type type)
        {
            if (referenceCache.TryGetValue(type, out var has)) return has;
            referenceCache[type] = false;
            has = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasReferences(f.FieldType)));
            return referenceCache[type] = has;
        }
    }
}
