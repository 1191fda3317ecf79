// Stand-in for the Unity engine: object model, life cycle, coroutines, Invoke and the frame loop.
// Unity cannot run here; this runs the project's scripts the way the engine orders their calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        string _name;
        internal bool destroyed;
        internal bool dontDestroy;

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = Cloner.CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            if (parent != null) clone.transform.SetParentSilently(parent);
            Cloner.Remap(map);
            Engine.ActivateTree(clone);
            return (T)map[original];
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            if (t > 0f) Engine.destroyTimers.Add((obj, Time.time + t));
            else if (!Engine.destroyQueue.Contains(obj)) Engine.destroyQueue.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Unity applies DontDestroyOnLoad only to root objects and warns for any other; here a
            // child's root is found and kept instead.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            while (go.transform.parent != null) go = go.transform.parent.gameObject;
            go.dontDestroy = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in Engine.AllObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) return g;
                foreach (Component c in go.components) if (c is T t) return t;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool asset;
        readonly Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            // Every object gets a RectTransform here, where Unity gives a plain Transform to
            // objects outside the UI.
            _transform = new RectTransform();
            _transform.attachedTo = this;
            components.Add(_transform);
            Engine.roots.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && !asset && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Engine.Snapshot(this);
            active = value;
            Engine.ApplyActivation(before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.attachedTo = this;
            components.Add(c);
            if (activeInHierarchy && !Engine.loading) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);

        public static GameObject Find(string name)
        {
            // The name must match exactly; Unity's Find also treats a name containing '/' as a
            // path through the hierarchy.
            foreach (GameObject go in Engine.AllObjects())
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject attachedTo;
        public GameObject gameObject => attachedTo;
        public Transform transform => attachedTo.transform;
        public override string name { get => attachedTo.name; set => attachedTo.name = value; }
        public T GetComponent<T>() => attachedTo.GetComponent<T>();
        public Component GetComponent(Type type) => attachedTo.GetComponent(type);
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Position is a plain field: no world or local space is worked out, and SetParent ignores
        /// worldPositionStays, unlike Unity.
        /// </summary>
        public Vector3 position;

        public Transform parent { get => parentT; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var before = Engine.Snapshot(gameObject);
            SetParentSilently(p);
            Engine.ApplyActivation(before);
        }

        internal void SetParentSilently(Transform p)
        {
            if (parentT != null) parentT.children.Remove(this); else Engine.roots.Remove(gameObject);
            parentT = p;
            if (p != null) p.children.Add(this); else if (!gameObject.asset) Engine.roots.Add(gameObject);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        List<Transform> Siblings => parentT != null ? parentT.children : null;
        public int GetSiblingIndex() => Siblings?.IndexOf(this) ?? Engine.roots.IndexOf(gameObject);
        public void SetSiblingIndex(int index)
        {
            var s = Siblings;
            // A root object keeps its place, whereas Unity reorders root objects within the scene.
            if (s == null) return;
            s.Remove(this);
            s.Insert(Math.Max(0, Math.Min(index, s.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public new T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public new T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            if (gameObject.GetComponent<T>() is T own && own != null) return own;
            foreach (Transform c in children.ToList())
            {
                T found = c.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These are plain values: no layout is computed, and offsetMin and offsetMax do not follow
        /// from anchors, size and pivot as they do in Unity.
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        internal bool awoken, started;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (awoken && gameObject.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledFlag && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (this == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{(attachedTo != null ? name : "")}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = this, routine = routine };
            Engine.coroutines.Add(c);
            c.Step();
            return c;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Engine.FindMethod(GetType(), methodName);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in Engine.coroutines.Where(c => c.routine == routine)) c.done = true;
        }
        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine c in Engine.coroutines.Where(c => c.owner == this && c.routine.GetType().Name.Contains("<" + methodName + ">"))) c.done = true;
        }
        public void StopAllCoroutines() => Engine.StopCoroutines(this);

        /// <summary>
        /// A method name that is not found is skipped silently when its time comes, where Unity
        /// logs an error.
        /// </summary>
        public void Invoke(string methodName, float time) => Engine.invokes.Add(new Engine.Invocation { target = this, method = methodName, at = Time.time + time, repeat = -1f });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.invokes.Add(new Engine.Invocation { target = this, method = methodName, at = Time.time + time, repeat = repeatRate });
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        Func<bool> ready;

        internal bool Ready => ready == null || ready();

        internal void Step()
        {
            try
            {
                if (!routine.MoveNext()) { done = true; return; }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                done = true;
                return;
            }
            object current = routine.Current;
            int frame = Time.frameCount;
            switch (current)
            {
                case WaitForSeconds w: { float at = Time.time + w.seconds; ready = () => Time.time >= at; break; }
                case WaitForSecondsRealtime w: { float at = Time.realtimeSinceStartup + w.seconds; ready = () => Time.realtimeSinceStartup >= at; break; }
                case Coroutine c: ready = () => c.done; break;
                case IEnumerator e:
                    {
                        Coroutine child = owner.StartCoroutine(e);
                        ready = () => child == null || child.done;
                        break;
                    }
                case AsyncOperation op: ready = () => op.isDone; break;
                default: ready = () => Time.frameCount > frame; break;
            }
        }
    }

    /// <summary>The engine's main loop, for the host and the tests.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<(Object obj, float at)> destroyTimers = new List<(Object, float)>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static bool loading;
        internal static Thread mainThread;
        internal static readonly MainThreadContext context = new MainThreadContext();
        static readonly Stopwatch clock = new Stopwatch();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static object pendingScene;
        public static bool quitRequested;
        /// <summary>Lines typed at the console device wait here until the loop reads them.</summary>
        public static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();

        internal class Invocation { public MonoBehaviour target; public string method; public float at, repeat; }

        internal static float Now => (float)clock.Elapsed.TotalSeconds;

        /// <summary>Clears every object and all engine state, then runs the start-up methods and loads scene 0.</summary>
        public static void Boot()
        {
            Clear();
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManagement.SceneManager.Build(0);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Destroys every object and clears the engine's state.</summary>
        public static void Clear()
        {
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(context);
            foreach (GameObject go in roots.ToList()) DestroyNow(go);
            coroutines.Clear(); destroyQueue.Clear(); destroyTimers.Clear(); invokes.Clear();
            context.Clear();
            pendingScene = null; quitRequested = false; loading = false;
            clock.Restart();
            Time.frameCount = 0; Time.time = 0; Time.deltaTime = 0;
            Application.ClearLogListeners();
            PlayerPrefs.Load();
            Input.Reset();
            Microphone.Reset();
            GUIUtility.systemCopyBuffer = "";
            Microsoft.CognitiveServices.Speech.SpeechRecognizer.running.Clear();
            ConsoleDevice.Reset();
        }

        static void RunInitializers(RuntimeInitializeLoadType when)
        {
            // Assemblies load lazily; the scripts' assembly may not be loaded before its first scene.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies().ToList())
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                    if (!r.Name.StartsWith("System") && !r.Name.StartsWith("Microsoft") && !r.Name.StartsWith("xunit") && r.Name != "netstandard")
                        try { Assembly.Load(r); } catch (Exception) { }
            string engine = typeof(Engine).Assembly.GetName().Name;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == engine)))
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && attr.loadType == when) Guard(() => m.Invoke(null, null));
                    }
            }
        }

        /// <summary>Runs the loop until quit, reading console lines from the queue.</summary>
        public static void Run()
        {
            Boot();
            while (!quitRequested) Step();
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            float frameStart = Now;
            Time.frameCount++;
            Time.deltaTime = Now - Time.time;
            Time.time = Now;
            Input.BeginFrame();
            ConsoleDevice.Poll();
            context.RunPending();
            List<Behaviour> behaviours = Behaviours();
            foreach (Behaviour b in behaviours)
            {
                if (b.started || !b.awoken || !b.isActiveAndEnabled) continue;
                b.started = true;
                Call(b, "Start");
            }
            // Only Start and Update are run by the loop each frame; LateUpdate, FixedUpdate and
            // the rendering callbacks are never called here.
            foreach (Behaviour b in behaviours)
                if (b.started && b.isActiveAndEnabled) Call(b, "Update");
            foreach (Invocation i in invokes.ToList())
            {
                if (i.target == null) { invokes.Remove(i); continue; }
                if (Time.time < i.at) continue;
                if (i.repeat >= 0f) i.at += i.repeat; else invokes.Remove(i);
                Call(i.target, i.method);
            }
            foreach (Coroutine c in coroutines.ToList())
                if (!c.done && c.Ready) c.Step();
            coroutines.RemoveAll(c => c.done);
            context.RunPending();
            foreach (var t in destroyTimers.ToList())
                if (Time.time >= t.at) { destroyTimers.Remove(t); Object.Destroy(t.obj); }
            while (destroyQueue.Count > 0)
            {
                Object o = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
            if (pendingScene != null)
            {
                object scene = pendingScene;
                pendingScene = null;
                foreach (GameObject go in roots.ToList()) if (!go.dontDestroy) DestroyNow(go);
                SceneManagement.SceneManager.Build(scene);
            }
            // Frames are held to targetFrameRate, or to 60 when it is not set;
            // QualitySettings.vSyncCount plays no part here.
            int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            int sleep = (int)((1f / rate - (Now - frameStart)) * 1000f);
            if (sleep > 0) Thread.Sleep(sleep);
        }

        /// <summary>Steps frames until the condition holds or the time (seconds) passes; returns the condition.</summary>
        public static bool RunUntil(Func<bool> condition, float seconds = 10f)
        {
            float end = Now + seconds;
            while (Now < end)
            {
                if (condition()) return true;
                Step();
            }
            return condition();
        }

        public static void RunFor(float seconds) => RunUntil(() => false, seconds);

        /// <summary>Raises OnApplicationQuit on every behaviour and ends the loop.</summary>
        public static void Quit()
        {
            Broadcast("OnApplicationQuit");
            context.RunPending();
            quitRequested = true;
        }

        public static void Broadcast(string message, params object[] args)
        {
            foreach (Behaviour b in Behaviours()) if (b.awoken && b.gameObject.activeInHierarchy) Call(b, message, args);
        }

        internal static void RequestScene(object scene) => pendingScene = scene;

        internal static IEnumerable<GameObject> AllObjects()
        {
            var result = new List<GameObject>();
            void Walk(Transform t) { result.Add(t.gameObject); foreach (Transform c in t.children) Walk(c); }
            foreach (GameObject r in roots.ToList()) Walk(r.transform);
            return result;
        }

        static List<Behaviour> Behaviours() => AllObjects().SelectMany(g => g.components.OfType<Behaviour>()).ToList();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name);
            return methods[(type, name)] = m;
        }

        internal static void Call(Component target, string name, params object[] args)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null) return;
            object[] pass = m.GetParameters().Length == 0 ? null : args;
            Guard(() => m.Invoke(target, pass));
        }

        internal static void Guard(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is Behaviour b) || b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
            if (b.enabledFlag && b.gameObject.activeInHierarchy && !b.destroyed) Call(b, "OnEnable");
        }

        internal static List<(GameObject go, bool was)> Snapshot(GameObject root)
        {
            var list = new List<(GameObject, bool)>();
            void Walk(Transform t) { list.Add((t.gameObject, t.gameObject.activeInHierarchy)); foreach (Transform c in t.children) Walk(c); }
            Walk(root.transform);
            return list;
        }

        internal static void ApplyActivation(List<(GameObject go, bool was)> before)
        {
            if (loading) return;
            foreach (var (go, was) in before)
            {
                bool now = go.activeInHierarchy;
                if (now == was) continue;
                foreach (Behaviour b in go.components.OfType<Behaviour>().ToList())
                {
                    if (now)
                    {
                        if (!b.awoken) Awaken(b);
                        else if (b.enabledFlag) Call(b, "OnEnable");
                    }
                    else if (b.awoken)
                    {
                        if (b.enabledFlag) Call(b, "OnDisable");
                        if (b is MonoBehaviour mb) StopCoroutines(mb);
                    }
                }
            }
        }

        /// <summary>Wakes every active component in a tree that has not woken yet (after a clone or a scene build).</summary>
        internal static void ActivateTree(GameObject root)
        {
            if (loading) return;
            foreach (var (go, _) in Snapshot(root))
                if (go.activeInHierarchy)
                    foreach (Component c in go.components.ToList()) Awaken(c);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.Where(c => c.owner == (object)owner)) c.done = true;
        }

        /// <summary>Builds a scene: no component wakes until the whole scene stands, as in Unity.</summary>
        public static void BuildScene(Action build)
        {
            loading = true;
            var existing = new HashSet<GameObject>(roots);
            try { build(); }
            finally { loading = false; }
            foreach (GameObject go in roots.Where(r => !existing.Contains(r)).ToList()) ActivateTree(go);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform c in go.transform.children.ToList()) DestroyNow(c.gameObject);
                foreach (Component c in go.components.ToList()) DestroyComponent(c);
                go.destroyed = true;
                if (go.transform.parentT != null) go.transform.parentT.children.Remove(go.transform);
                roots.Remove(go);
            }
            else if (o is Component c) DestroyComponent(c);
        }

        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b && b.awoken)
            {
                if (b.enabledFlag && b.gameObject.activeInHierarchy) Call(b, "OnDisable");
                if (b is MonoBehaviour mb) StopCoroutines(mb);
                Call(b, "OnDestroy");
            }
            invokes.RemoveAll(i => i.target == (object)c);
            c.destroyed = true;
            if (!(c is Transform)) c.gameObject.components.Remove(c);
        }

        /// <summary>Turns a GameObject into an asset: outside every scene, never woken, only cloned.</summary>
        public static void MakeAsset(GameObject go)
        {
            go.asset = true;
            roots.Remove(go);
        }
    }

    /// <summary>Main-thread SynchronizationContext: async continuations run inside the frame loop.</summary>
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Engine.mainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Clear() { while (queue.TryDequeue(out _)) { } }

        internal void RunPending()
        {
            int n = queue.Count;
            while (n-- > 0 && queue.TryDequeue(out var item)) Engine.Guard(() => item.Item1(item.Item2));
        }
    }

    /// <summary>Instantiate: copies components field by field and re-points references inside the copied tree.</summary>
    internal static class Cloner
    {
        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            bool wasLoading = Engine.loading;
            var go = new GameObject(source.name) { active = source.active };
            map[source] = go;
            map[source.transform] = go.transform;
            CopyFields(source.transform, go.transform);
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.attachedTo = go;
                go.components.Add(copy);
                if (c is Behaviour b) ((Behaviour)copy).enabledFlag = b.enabledFlag;
                CopyFields(c, copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, map).transform.SetParentSilently(go.transform);
            return go;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engineType = t.Assembly == typeof(Object).Assembly;
                    if (f.IsInitOnly && !engineType) continue;
                    if (engineType || f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)
                        if (f.GetCustomAttribute<NonSerializedAttribute>() == null) yield return f;
                }
        }

        static void CopyFields(object from, object to)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                if (f.DeclaringType == typeof(Transform) && (f.Name == "parentT" || f.Name == "children")) continue;
                object v = f.GetValue(from);
                if (v is Events.UnityEventBase ev) v = ev.Copy();
                else if (v is Array arr && !(v is string)) v = arr.Clone();
                else if (v is IList list && v.GetType().IsGenericType) { var l = (IList)Activator.CreateInstance(v.GetType()); foreach (object x in list) l.Add(x); v = l; }
                // A dictionary or a plain class instance is shared with the original here; Unity's
                // Instantiate gives a Serializable class field its own copy and leaves an
                // unserialized dictionary as the new object's constructor made it.
                f.SetValue(to, v);
            }
            targets.Add(to);
        }

        static readonly List<object> targets = new List<object>();

        internal static void Remap(Dictionary<Object, Object> map)
        {
            object Map(object v) => v is Object o && !(o is null) && map.TryGetValue(o, out Object n) ? n : v;
            foreach (object target in targets)
                foreach (FieldInfo f in Fields(target.GetType()))
                {
                    if (f.DeclaringType == typeof(Transform) && (f.Name == "parentT" || f.Name == "children")) continue;
                    object v = f.GetValue(target);
                    if (v is Object) f.SetValue(target, Map(v));
                    else if (v is Events.UnityEventBase ev) ev.Remap(Map);
                    else if (v is Array arr) { for (int i = 0; i < arr.Length; i++) arr.SetValue(Map(arr.GetValue(i)), i); }
                    else if (v is IList list && v.GetType().IsGenericType) { for (int i = 0; i < list.Count; i++) list[i] = Map(list[i]); }
                }
            targets.Clear();
        }
    }
}
