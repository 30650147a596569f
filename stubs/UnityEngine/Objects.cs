// Stand-in for the engine's object model (UnityEngine): Object, GameObject, Component, Transform,
// Behaviour and MonoBehaviour, with the hierarchy, activation, messages, Invoke and coroutines.
// The frame loop that drives them is EngineHost (Engine.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        private static int s_nextId;
        [NonSerialized] private readonly int m_id = ++s_nextId;
        [NonSerialized] private string m_name = "";
        [NonSerialized] internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;

        private static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && IsNull(this);
        public override int GetHashCode() => m_id;
        public override string ToString() => name;

        /// <summary>Clones a GameObject tree (or a component's tree) with its components' serialized fields.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            GameObject clone = Cloner.Clone(source, position, rotation);
            return original is Component oc ? (T)(Object)clone.GetComponent(oc.GetType()) : (T)(Object)clone;
        }

        /// <summary>Every such component on an active object in the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => EngineHost.Live<T>().ToArray();

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj) => EngineHost.QueueDestroy(obj);
        public static void DestroyImmediate(Object obj) => EngineHost.DestroyNow(obj);
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_active = true;
        [NonSerialized] internal bool m_prefab;
        public int layer;
        /// <summary>
        /// Tag and layer are plain fields here, so any string or int is accepted. Unity's tag
        /// setter throws for a tag that is not defined, and its layer must lie in 0..31.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { m_go = this };
            m_components.Add(transform);
            EngineHost.Register(this);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy =>
            m_active && !m_destroyed && (transform.m_parent == null ? !m_prefab : transform.m_parent.gameObject.activeInHierarchy);
        /// <summary>Valid in the scene; invalid for a prefab asset (EngineHost.Prefab) and what lies under it.</summary>
        public Scene scene => new Scene { m_valid = !m_destroyed && !transform.root.gameObject.m_prefab };

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (!was && activeInHierarchy) EngineHost.Activate(this);
            else if (was && !activeInHierarchy) EngineHost.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_go = this;
            m_components.Add(c);
            if (activeInHierarchy && !Cloner.Busy) EngineHost.Wake(c);
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children) Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            // This walk also returns components found on inactive objects, whereas Unity's
            // GetComponentInParent skips inactive objects unless includeInactive is passed.
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_go;
        [NonSerialized] internal bool m_awoken;

        public GameObject gameObject => m_go;
        public Transform transform => m_go.transform;
        public override string name { get => m_go.name; set => m_go.name = value; }

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();

        /// <summary>Calls the named method on every MonoBehaviour of the object, with the value when it takes one.</summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (var mb in m_go.m_components.OfType<MonoBehaviour>().ToArray())
                received |= EngineHost.Send(mb, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        // Engine-side hooks for the stand-in's own components (audio, particles).
        internal virtual void EngineAwake() { }
        internal virtual void EngineEnable() { }
        internal virtual void EngineDisable() { }
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value); }
        public Transform root => m_parent == null ? this : m_parent.root;
        public Transform GetChild(int i) => m_children[i];

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            bool now = gameObject.activeInHierarchy;
            if (!was && now) EngineHost.Activate(gameObject);
            else if (was && !now) EngineHost.Deactivate(gameObject);
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent == null ? q : m_parent.TransformPoint(q);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 q = localRotation * Vector3.Scale(localScale, v);
            return m_parent == null ? q : m_parent.TransformVector(q);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            q = Quaternion.Inverse(localRotation) * (q - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        [NonSerialized] internal bool m_enableSent;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_go.activeInHierarchy && !Cloner.Busy)
                {
                    if (value) EngineHost.Wake(this);
                    else EngineHost.Disable(this);
                }
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal double m_resumeAt;
        internal int m_resumeFrame;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_started;

        /// <summary>Runs the named method after delay seconds of scaled time.</summary>
        public void Invoke(string methodName, float time) => EngineHost.AddInvoke(this, methodName, time);
        public void CancelInvoke() => EngineHost.CancelInvokes(this);

        /// <summary>Runs the routine up to its first yield now; the rest is resumed by the frame loop.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_owner = this, m_routine = routine };
            EngineHost.Resume(co);
            return co;
        }
    }

    /// <summary>
    /// These attributes drop their arguments, while Unity's keep the tooltip, header text and range
    /// limits as fields that can be read back.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>Behaviours with this attribute also get their messages outside play mode.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)] public sealed class ExecuteInEditMode : Attribute { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal bool m_valid;
        public bool IsValid() => m_valid;
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// CreateInstance only calls the constructor here, while Unity's CreateInstance also sends
        /// Awake and OnEnable to the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
