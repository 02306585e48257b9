// Stand-in for Unity's player loop (Engine is stand-in-only: the host ticks frames), coroutines
// (Coroutine, YieldInstruction, WaitForSeconds), Time and Instantiate's cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_wait;
        private int m_frame;
        private double m_wake;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal bool Due
        {
            get { return m_wait is Coroutine c ? c.m_done : Time.frameCount > m_frame && Time.s_time >= m_wake; }
        }

        internal void Stop()
        {
            m_done = true;
            m_owner.m_routines.Remove(this);
        }

        internal void Step()
        {
            while (!m_done)
            {
                IEnumerator top = m_stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        m_stack.Pop();
                        if (m_stack.Count == 0)
                        {
                            Stop();
                        }
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e, m_owner);
                    Stop();
                    return;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    m_stack.Push(nested);
                }
                else if (!(y is Coroutine c && c.m_done))
                {
                    m_wait = y;
                    m_frame = Time.frameCount;
                    m_wake = Time.s_time + (y is WaitForSeconds w ? w.m_seconds : 0);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        internal static double s_time;

        public static float time
        {
            get { return (float)s_time; }
        }

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            s_time += dt;
            // There is no time scale here, so deltaTime always equals unscaledDeltaTime and
            // WaitForSeconds runs on plain frame time; in Unity deltaTime and WaitForSeconds
            // follow Time.timeScale.
            deltaTime = unscaledDeltaTime = dt;
            frameCount++;
        }

        internal static void Reset()
        {
            s_time = 0;
            deltaTime = unscaledDeltaTime = 0;
            frameCount = 0;
        }
    }

    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Coroutine> s_routines = new List<Coroutine>();
        private static readonly List<(double At, Action Act)> s_later = new List<(double, Action)>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Tick(float deltaTime = 1f / 30f)
        {
            Time.Advance(deltaTime);
            foreach (var later in s_later.Where(l => l.At <= Time.s_time).ToList())
            {
                s_later.Remove(later);
                later.Act();
            }
            List<MonoBehaviour> all = Behaviours();
            foreach (MonoBehaviour b in all)
            {
                if (b.m_on && !b.m_started)
                {
                    b.m_started = true;
                    if (Send(b, "Start") is IEnumerator routine)
                    {
                        StartCoroutine(b, routine);
                    }
                }
            }
            // Only Update and OnGUI are sent, with coroutines resumed between them; unlike Unity,
            // FixedUpdate and LateUpdate are never called, and OnGUI runs once per tick rather
            // than once for each GUI event.
            Run(all, true, "Update");
            foreach (Coroutine c in s_routines.ToArray())
            {
                if (!c.m_done && c.Due)
                {
                    c.Step();
                }
            }
            s_routines.RemoveAll(c => c.m_done);
            Run(all, true, "OnGUI");
        }

        public static bool RunUntil(Func<bool> done, float timeoutSeconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < timeoutSeconds)
            {
                Tick();
                Thread.Sleep(2);
            }
            return done();
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Tick();
            }
        }

        public static void SendMessageToAll(string message, object arg)
        {
            Run(Behaviours(), false, message, arg);
        }

        public static void MakePrefab(GameObject go)
        {
            go.m_template = true;
            foreach (Transform child in go.transform.m_children)
            {
                MakePrefab(child.gameObject);
            }
            Sync(go);
        }

        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                Object.Destroy(go);
            }
            s_objects.Clear();
            s_routines.Clear();
            s_later.Clear();
            Time.Reset();
            PlayerPrefs.DeleteAll();
            Application.OpenedURLs.Clear();
            Input.Reset();
            Screen.width = 1080;
            Screen.height = 1920;
            TouchScreenKeyboard.Reset();
            EventSystems.EventSystem.current = null;
        }

        internal static void Later(float seconds, Action act)
        {
            s_later.Add((Time.s_time + seconds, act));
        }

        private static List<MonoBehaviour> Behaviours()
        {
            return s_objects.Where(go => go.Live).SelectMany(go => go.m_components.OfType<MonoBehaviour>()).ToList();
        }

        private static void Run(List<MonoBehaviour> all, bool started, string message, params object[] args)
        {
            foreach (MonoBehaviour b in all)
            {
                if (b.m_on && (b.m_started || !started))
                {
                    Send(b, message, args);
                }
            }
        }

        internal static object Send(MonoBehaviour b, string message, params object[] args)
        {
            var key = (b.GetType(), message, args.Length);
            if (!s_methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = key.Item1; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == message && x.GetParameters().Length == args.Length);
                }
                s_methods[key] = m;
            }
            try
            {
                return m?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, b);
                return null;
            }
        }

        internal static void Sync(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                SyncOne(c);
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                Sync(child.gameObject);
            }
        }

        internal static void SyncOne(Component c)
        {
            if (!(c is MonoBehaviour b) || b.m_destroyed)
            {
                return;
            }
            if (b.gameObject.Live && !b.m_awoken)
            {
                b.m_awoken = true;
                Send(b, "Awake");
            }
            bool on = b.enabled && !b.m_destroyed && b.gameObject.Live;
            if (on != b.m_on)
            {
                b.m_on = on;
                Send(b, on ? "OnEnable" : "OnDisable");
            }
            if (!b.gameObject.Live)
            {
                b.StopAllCoroutines();
            }
        }

        internal static void Kill(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (b.m_on)
                {
                    b.m_on = false;
                    Send(b, "OnDisable");
                }
                b.StopAllCoroutines();
                if (b.m_awoken)
                {
                    Send(b, "OnDestroy");
                }
            }
            c.m_destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.Live)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!", owner);
                return null;
            }
            var c = new Coroutine(owner, routine);
            owner.m_routines.Add(c);
            s_routines.Add(c);
            c.Step();
            return c;
        }

        internal static Object Clone(Object original)
        {
            GameObject go = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(go, null, map);
            root.name = go.name + "(Clone)";
            foreach (var pair in map.Where(p => p.Key is Component).ToList())
            {
                for (Type t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serialized(f.FieldType))
                        {
                            f.SetValue(pair.Value, Remap(f.GetValue(pair.Key), map));
                        }
                    }
                }
            }
            Sync(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { m_activeSelf = src.m_activeSelf };
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.m_parent = parent;
            parent?.m_children.Add(dst.transform);
            foreach (Component c in src.m_components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = dst;
                dst.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.m_children)
            {
                CloneTree(child.gameObject, dst.transform, map);
            }
            return dst;
        }

        private static bool Serialized(Type t)
        {
            if (t.IsArray)
            {
                // Arrays of arrays and lists of lists pass this test and are copied into the
                // clone; Unity's serializer does not handle them, so in Unity the clone keeps the
                // values its own constructor gave.
                return t.GetArrayRank() == 1 && Serialized(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Serialized(t.GetGenericArguments()[0]);
            }
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && t.Namespace?.StartsWith("System") != true;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null field stays null in the clone; Unity's serializer gives a null field of a
                // [Serializable] class type a new instance.
                case null:
                case string _:
                case ValueType _:
                    return value;
                case Object o:
                    return map.TryGetValue(o, out Object copy) ? copy : o;
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < a.Length; i++)
                    {
                        array.SetValue(Remap(a.GetValue(i), map), i);
                    }
                    return array;
                case IList list:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        newList.Add(Remap(item, map));
                    }
                    return newList;
                default:
                    // Instances of [Serializable] classes land here and get a shallow
                    // MemberwiseClone, so lists or objects inside them stay shared with the
                    // original, and references inside them to objects of the copied tree are not
                    // redirected to the copies; Unity's Instantiate copies such objects in depth
                    // and redirects those references.
                    return s_memberwiseClone.Invoke(value, null);
            }
        }
    }
}
