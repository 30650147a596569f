// Stand-in for the engine's player loop and its static services (UnityEngine): EngineHost steps
// frames in the engine's order and resets the static world between runs; Time, Application, Debug,
// Screen and LayerMask; Instantiate's cloner.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// The host's side of the engine: builds nothing itself, but steps frames (Start, FixedUpdate and
    /// physics, Update, invokes and coroutines, particles, LateUpdate, deferred destroys), makes prefab
    /// assets, names layers and resets the world.
    /// </summary>
    public static class EngineHost
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly List<(MonoBehaviour mb, string name, double due)> s_invokes = new List<(MonoBehaviour, string, double)>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string, Type), MethodInfo> s_methods = new Dictionary<(Type, string, Type), MethodInfo>();
        internal static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>();
        private static double s_time, s_fixedTime;

        /// <summary>Destroys every object without messages and resets time, random seed, layers and physics.</summary>
        public static void Reset(int seed = 0)
        {
            foreach (GameObject go in s_objects)
            {
                go.m_destroyed = true;
                foreach (Component c in go.m_components) c.m_destroyed = true;
            }
            s_objects.Clear();
            s_pendingDestroy.Clear();
            s_invokes.Clear();
            s_coroutines.Clear();
            s_layers.Clear();
            s_time = s_fixedTime = 0;
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
            Random.InitState(seed);
            Application.isPlaying = true;
            Physics.ResetWorld();
            Graphics.s_drawCalls.Clear();
        }

        /// <summary>A prefab asset: outside the scene, its scene invalid, no messages until instantiated.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { m_prefab = true };

        /// <summary>Names a layer, as the project's settings do.</summary>
        public static void NameLayer(int layer, string name) => s_layers[name] = layer;

        public static void Run(float seconds, float dt = 0.02f)
        {
            for (int i = Mathf.RoundToInt(seconds / dt); i > 0; i--) Step(dt);
        }

        /// <summary>One frame in the engine's order.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.frameCount++;
            s_time += dt;
            Graphics.s_drawCalls.Clear();
            RunStarts();
            // Nothing here caps how many fixed steps one frame may run, unlike Unity, whose
            // Time.maximumDeltaTime limits how much fixed time a single frame catches up.
            while (s_fixedTime + Time.fixedDeltaTime <= s_time + 1e-6)
            {
                s_fixedTime += Time.fixedDeltaTime;
                Time.time = (float)s_fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.time = (float)s_time;
            Time.deltaTime = dt;
            Broadcast("Update");
            RunInvokes();
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_owner.m_destroyed || !co.m_owner.gameObject.activeInHierarchy) s_coroutines.Remove(co);
                else if (Time.frameCount >= co.m_resumeFrame && s_time + 1e-6 >= co.m_resumeAt) Resume(co);
            }
            foreach (ParticleSystem ps in Live<ParticleSystem>()) ps.Simulate(dt);
            Broadcast("LateUpdate");
            while (s_pendingDestroy.Count > 0)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void Register(GameObject go) => s_objects.Add(go);

        internal static IEnumerable<T> Live<T>() =>
            s_objects.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();

        private static bool CanRun(Component c) =>
            Application.isPlaying || !(c is MonoBehaviour) || c.GetType().IsDefined(typeof(ExecuteInEditMode), true);

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
            {
                if (mb.m_started || !mb.m_enableSent || !mb.isActiveAndEnabled || !CanRun(mb)) continue;
                mb.m_started = true;
                if (Call(mb, "Start", null, out object result) && result is IEnumerator routine) mb.StartCoroutine(routine);
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
                if (mb.m_started && mb.m_enableSent && mb.isActiveAndEnabled && !mb.m_destroyed && CanRun(mb))
                    Send(mb, message);
        }

        /// <summary>Calls the most-derived method of that name, whatever its access; a throw is logged.</summary>
        internal static bool Send(Component c, string name, object arg = null) => Call(c, name, arg, out _);

        private static bool Call(Component c, string name, object arg, out object result)
        {
            result = null;
            Type argType = arg?.GetType();
            var key = (c.GetType(), name, argType);
            if (!s_methods.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = c.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && Fits(m.GetParameters(), argType));
                s_methods[key] = method;
            }
            if (method == null) return false;
            try
            {
                result = method.Invoke(c, method.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
            return true;
        }

        private static bool Fits(ParameterInfo[] ps, Type argType) =>
            ps.Length == 0 || (ps.Length == 1 && argType != null && ps[0].ParameterType.IsAssignableFrom(argType));

        /// <summary>Awake on first activation, then OnEnable when enabled.</summary>
        internal static void Wake(Component c)
        {
            if (c.m_destroyed || !CanRun(c)) return;
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                Send(c, "Awake");
                c.EngineAwake();
            }
            if (c is Behaviour b && b.enabled && !b.m_enableSent && !c.m_destroyed && c.gameObject.activeInHierarchy)
            {
                b.m_enableSent = true;
                Send(b, "OnEnable");
                b.EngineEnable();
            }
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.m_enableSent) return;
            b.m_enableSent = false;
            Send(b, "OnDisable");
            b.EngineDisable();
        }

        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                Wake(c);
            }
            foreach (Transform child in go.transform.m_children.ToArray())
                if (child.gameObject.activeInHierarchy) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
                if (c is Behaviour b) Disable(b);
            s_coroutines.RemoveAll(co => co.m_owner.m_go == go);
            foreach (Transform child in go.transform.m_children.ToArray()) Deactivate(child.gameObject);
        }

        internal static void AddInvoke(MonoBehaviour mb, string name, float delay) => s_invokes.Add((mb, name, s_time + delay));
        internal static void CancelInvokes(MonoBehaviour mb) => s_invokes.RemoveAll(i => i.mb == (object)mb);

        private static void RunInvokes()
        {
            foreach (var inv in s_invokes.Where(i => i.due <= s_time + 1e-6).OrderBy(i => i.due).ToArray())
            {
                if (!s_invokes.Remove(inv) || inv.mb.m_destroyed) continue;
                Send(inv.mb, inv.name);
            }
        }

        internal static void Resume(Coroutine co)
        {
            bool more;
            try { more = co.m_routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { s_coroutines.Remove(co); return; }
            co.m_resumeFrame = Time.frameCount + 1;
            // Any yield other than WaitForSeconds resumes on the next frame after Update in this
            // stub. Unity differs: WaitForEndOfFrame resumes at the end of the same frame,
            // WaitForFixedUpdate after the fixed step, and a yielded IEnumerator or Coroutine
            // waits until that routine finishes.
            co.m_resumeAt = co.m_routine.Current is WaitForSeconds w ? s_time + w.m_seconds : 0;
            if (!s_coroutines.Contains(co)) s_coroutines.Add(co);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj && !s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) DestroyTree(go);
            else if (obj is Component c && !(c is Transform))
            {
                if (c is Behaviour b) Disable(b);
                Forget(c);
                if (c.m_awoken) Send(c, "OnDestroy");
                c.m_go.m_components.Remove(c);
                c.m_destroyed = true;
            }
            else if (obj is Transform t) DestroyTree(t.gameObject);
            else obj.m_destroyed = true;
        }

        private static void Forget(Component c)
        {
            s_invokes.RemoveAll(i => i.mb == (object)c);
            s_coroutines.RemoveAll(co => co.m_owner == (object)c);
        }

        // A child that leaves the tree during its parent's OnDestroy survives it.
        private static void DestroyTree(GameObject go)
        {
            Component[] comps = go.m_components.ToArray();
            foreach (Component c in comps)
            {
                if (c is Behaviour b) Disable(b);
                Forget(c);
            }
            foreach (Component c in comps)
                if (c.m_awoken) Send(c, "OnDestroy");
            go.m_destroyed = true;
            foreach (Component c in comps) c.m_destroyed = true;
            foreach (Transform child in go.transform.m_children.ToArray()) DestroyTree(child.gameObject);
            go.transform.m_parent?.m_children.Remove(go.transform);
            s_objects.Remove(go);
        }
    }

    /// <summary>Instantiate: clones a tree and its components' serialized fields, pointing references inside the tree at the clones.</summary>
    internal static class Cloner
    {
        internal static bool Busy;
        private static readonly object Skip = new object();

        internal static GameObject Clone(GameObject source, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root;
            Busy = true;
            try
            {
                root = CloneTree(source, null, map);
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            }
            finally { Busy = false; }
            root.name = source.name + "(Clone)";
            root.transform.position = position;
            root.transform.rotation = rotation;
            if (root.activeInHierarchy) EngineHost.Activate(root);
            return root;
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, m_active = src.m_active };
            map[src] = go;
            map[src.transform] = go.transform;
            Transform t = go.transform, s = src.transform;
            t.localPosition = s.localPosition;
            t.localRotation = s.localRotation;
            t.localScale = s.localScale;
            if (parent != null) { t.m_parent = parent; parent.m_children.Add(t); }
            foreach (Component c in src.m_components)
                if (!(c is Transform)) map[c] = go.AddComponent(c.GetType());
            foreach (Transform child in s.m_children) CloneTree(child.gameObject, t, map);
            return go;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly || !Serialized(f)) continue;
                    object v = CloneValue(f.GetValue(src), map);
                    // Serialization leaves no null array: an unset one comes back empty.
                    if (v == null && f.FieldType.IsArray) v = Array.CreateInstance(f.FieldType.GetElementType(), 0);
                    if (v != Skip) f.SetValue(dst, v);
                }
        }

        // Engine types keep all their state but what is marked [NonSerialized]; other types keep public and [SerializeField] fields.
        private static bool Serialized(FieldInfo f)
        {
            string ns = f.DeclaringType.Namespace ?? "";
            return ns == "UnityEngine" || ns.StartsWith("UnityEngine.") || f.IsPublic || f.IsDefined(typeof(SerializeField));
        }

        private static object CloneValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
                case Array a:
                    Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CloneValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when v.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in list) copy.Add(CloneValue(item, map));
                    return copy;
            }
            Type type = v.GetType();
            if (type.IsPrimitive || type.IsEnum) return v;
            if (!type.IsValueType && !type.IsDefined(typeof(SerializableAttribute), false)) return Skip;
            object clone = RuntimeHelpers.GetUninitializedObject(type);
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object fv = CloneValue(f.GetValue(v), map);
                    f.SetValue(clone, fv == Skip ? null : fv);
                }
            return clone;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// isPlaying can be set here. In Unity it is read-only and reports whether play mode is
    /// running.
    /// </summary>
    public static class Application
    {
        /// <summary>Set false by the host's part to play the editor: only [ExecuteInEditMode] behaviours get messages then.</summary>
        public static bool isPlaying { get; set; } = true;
    }

    /// <summary>
    /// Only three log calls exist here, and they write to standard output with a prefix. Unity
    /// writes them to its Console window and log file.
    /// </summary>
    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }

    public static class Screen
    {
        /// <summary>
        /// Here the height is a settable fixed 1080. Unity's Screen.height is read-only and gives
        /// the current screen or window height in pixels.
        /// </summary>
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// NameToLayer knows only the names given through EngineHost.NameLayer, so even built-in names
    /// such as Default give -1 here, where Unity gives their layer numbers.
    /// </summary>
    public struct LayerMask
    {
        private int m_mask;
        public int value { get => m_mask; set => m_mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_mask;
        public static implicit operator LayerMask(int value) => new LayerMask { m_mask = value };
        /// <summary>The layer the host named (EngineHost.NameLayer), or -1.</summary>
        public static int NameToLayer(string name) => EngineHost.s_layers.TryGetValue(name, out int l) ? l : -1;
    }
}
