// Stand-in for the engine's player loop: frame stepping, time, messages, coroutines, Instantiate cloning, Random.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float Step = 0.02f;
        internal static List<GameObject> objects = new List<GameObject>();
        internal static List<(Object o, float t)> doomed = new List<(Object, float)>();
        internal static List<Coroutine> routines = new List<Coroutine>();
        static Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / Step); i > 0; i--)
                Frame();
        }

        public static void Frame()
        {
            Time.frameCount++;
            // Computed from the count so that long runs do not drift.
            Time.time = Time.frameCount * Step;
            Time.deltaTime = Step;
            var live = objects.SelectMany(g => g.comps).OfType<Behaviour>().ToList();
            foreach (var b in live.Where(b => !b.started && Alive(b)))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in live.Where(b => b.started && Alive(b)))
                Call(b, "Update");
            foreach (var c in routines.ToList())
            {
                if (c.done || c.owner == null || !c.owner.gameObject.activeInHierarchy)
                    c.done = true;
                else if (Time.frameCount > c.frame && Ready(c.wait))
                    Advance(c);
            }
            routines.RemoveAll(c => c.done);
            foreach (var b in live.Where(b => b.started && Alive(b)))
                Call(b, "LateUpdate");
            var due = doomed.Where(d => d.t <= Time.time + 1e-4f).ToList();
            doomed.RemoveAll(due.Contains);
            foreach (var d in due)
                Kill(d.o);
        }

        static bool Alive(Behaviour b) => !b.destroyed && b.isActiveAndEnabled;

        internal static void Call(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, Any, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try
            {
                m?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("Exception in " + b.GetType().Name + "." + message + ": " + e.InnerException);
            }
        }

        internal static void Awake(Behaviour b)
        {
            b.awoken = true;
            Call(b, "Awake");
            if (b.enabled && !b.destroyed)
                Call(b, "OnEnable");
        }

        internal static void Activate(GameObject g, bool on)
        {
            foreach (var b in g.comps.OfType<Behaviour>().ToList())
            {
                if (on && !b.awoken)
                    Awake(b);
                else if (b.enabled && b.awoken)
                    Call(b, on ? "OnEnable" : "OnDisable");
            }
            foreach (var k in g.transform.kids.ToList().Where(k => k.gameObject.active))
                Activate(k.gameObject, on);
        }

        /// <summary>
        /// Destroying a Transform is silently ignored in this stub, unlike Unity, which logs an
        /// error and leaves the Transform in place.
        /// </summary>
        static void Kill(Object o)
        {
            // A transform goes only with its GameObject.
            if (o.destroyed || o is Transform)
                return;
            if (o is GameObject g)
            {
                foreach (var c in g.comps.ToList())
                    KillComponent(c);
                foreach (var k in g.transform.kids.ToList())
                    Kill(k.gameObject);
                g.transform.parent?.kids.Remove(g.transform);
                objects.Remove(g);
            }
            else if (o is Component c)
            {
                KillComponent(c);
                c.gameObject.comps.Remove(c);
            }
            o.destroyed = true;
        }

        static void KillComponent(Component c)
        {
            if (c is Behaviour b && b.awoken)
            {
                if (b.isActiveAndEnabled)
                    Call(b, "OnDisable");
                Call(b, "OnDestroy");
            }
            c.destroyed = true;
        }

        internal static IEnumerable<T> Find<T>(bool all) where T : Object =>
            objects.Where(g => all || g.activeInHierarchy).SelectMany(g => g.comps.Cast<Object>().Prepend(g)).OfType<T>();

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            // The engine refuses to start a coroutine on an inactive object.
            if (!owner.gameObject.activeInHierarchy)
                return null;
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            routines.Add(c);
            Advance(c);
            return c;
        }

        static bool Ready(object w) => w switch
        {
            float t => Time.time >= t - 1e-4f,
            Coroutine k => k.done,
            AsyncOperation a => a.isDone,
            _ => true,
        };

        static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Exception in coroutine: " + e);
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    c.done = c.stack.Count == 0;
                    continue;
                }
                if (top.Current is IEnumerator e2)
                {
                    c.stack.Push(e2);
                    continue;
                }
                c.wait = top.Current is WaitForSeconds w ? Time.time + w.seconds : top.Current;
                c.frame = Time.frameCount;
                return;
            }
        }

        internal static T Clone<T>(T original, Transform parent, (Vector3 p, Quaternion r)? pose) where T : Object
        {
            var src = original is Component oc ? oc.gameObject : original as GameObject;
            var map = new Dictionary<Object, Object>();
            var root = Build(src, map);
            // The engine's own bookkeeping is internal or private, so it is skipped like any unserialized field.
            foreach (var pair in map.ToList())
                for (var t = pair.Key.GetType(); t != typeof(Object); t = t.BaseType)
                    CopyFields(t, pair.Key, pair.Value, map);
            root.name = src.name + "(Clone)";
            var rt = root.transform;
            if (parent != null)
                rt.SetParentQuiet(parent);
            if (pose != null)
            {
                rt.position = pose.Value.p;
                rt.rotation = pose.Value.r;
            }
            if (root.activeInHierarchy)
                Activate(root, true);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, true) { active = src.active, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            map[src] = g;
            foreach (var c in src.comps)
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = g;
                g.comps.Add(n);
                map[c] = n;
                if (n is Transform t)
                    g.transform = t;
                else if (n is Behaviour b)
                    b.enabled = ((Behaviour)c).enabled;
            }
            objects.Add(g);
            foreach (var k in src.transform.kids)
                Build(k.gameObject, map).transform.SetParentQuiet(g.transform);
            return g;
        }

        static void CopyFields(Type t, object from, object to, Dictionary<Object, Object> map)
        {
            // Engine-side stand-ins keep their serialized state in public auto-properties too.
            bool engine = t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace == "TMPro");
            foreach (var f in t.GetFields(Any))
            {
                bool auto = engine && f.Name.EndsWith(">k__BackingField") && t.GetProperty(f.Name[1..f.Name.IndexOf('>')], Any)?.SetMethod?.IsPublic == true;
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || auto || f.IsDefined(typeof(SerializeField))))
                    continue;
                if (TryCopy(f.GetValue(from), map, out var v))
                    f.SetValue(to, v);
            }
        }

        static bool TryCopy(object v, Dictionary<Object, Object> map, out object copy)
        {
            // A null field of a [Serializable] class type stays null in the clone in this stub,
            // unlike Unity, whose serializer gives the clone a fresh default instance.
            copy = v;
            if (v is Object o)
                copy = map.TryGetValue(o, out var m) ? m : o;
            else if (v is Array a)
            {
                var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                    if (TryCopy(a.GetValue(i), map, out var e))
                        na.SetValue(e, i);
                copy = na;
            }
            else if (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in (IList)v)
                    nl.Add(TryCopy(x, map, out var e) ? e : null);
                copy = nl;
            }
            else if (v != null && !(v is string) && !v.GetType().IsValueType)
            {
                if (v is Delegate || v.GetType().IsGenericType || !v.GetType().IsDefined(typeof(SerializableAttribute), false))
                    return false;
                copy = Activator.CreateInstance(v.GetType(), true);
                for (var t = v.GetType(); t != typeof(object); t = t.BaseType)
                    CopyFields(t, v, copy, map);
            }
            return true;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Frame sets deltaTime to the fixed Step of 0.02 and time to frameCount × 0.02, so, unlike
        /// Unity, neither depends on real elapsed time.
        /// </summary>
        public static float time, deltaTime;
        public static int frameCount;
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object wait;
        internal int frame;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public static class Random
    {
        static System.Random rng = new System.Random();

        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
        /// <summary>
        /// The result never equals max in this stub, since NextDouble is always below 1, unlike
        /// Unity, where max is inclusive for floats.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * (float)rng.NextDouble();

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                // Points closer than 0.001 to the centre (sqrMagnitude below 1e-6) are redrawn in
                // this stub, unlike Unity, which can return any point inside the sphere.
                do
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                while (v.sqrMagnitude > 1f || v.sqrMagnitude < 1e-6f);
                return v;
            }
        }
    }
}
