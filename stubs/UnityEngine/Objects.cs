// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects and their
// components, so the project's components run without the engine. Engine.cs runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int GetInstanceID()
        {
            return m_id;
        }

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj != null)
                Engine.QueueDestroy(obj);
        }

        /// <summary>Copies a game object with its children and what Unity serializes, then wakes the copy.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a GameObject can be copied here: the original is cast to GameObject, so passing
            // a component throws InvalidCastException. Unity also clones a component, by copying
            // its game object and returning the copy's matching component.
            return (T)(Object)Cloner.Clone((GameObject)(Object)original, position, rotation);
        }

        /// <summary>As in Unity, a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.m_destroyed;
            bool bn = (object)b == null || b.m_destroyed;
            if (an || bn)
                return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Equals here is plain reference identity, so a destroyed object's Equals(null) is false.
        /// In Unity, Equals compares like the == operator and treats a destroyed object as equal to
        /// null.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return m_id; }
        public override string ToString() { return name; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform m_transform;
        private bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
            Engine.Register(this);
        }

        public Transform transform { get { return m_transform; } }
        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = m_transform.parent;
                return m_activeSelf && !m_destroyed && ((object)parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (activeInHierarchy != was)
                Engine.HierarchyActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
        }

        internal Component Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null && activeInHierarchy)
                Engine.Wake(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T)
                    return (T)(object)c;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c))
                    return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(m_transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
                return;
            foreach (Component c in t.gameObject.m_components)
            {
                if (c is T)
                    found.Add((T)(object)c);
            }
            for (int i = 0; i < t.childCount; i++)
                Collect(t.GetChild(i), includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }

        /// <summary>Calls the named one-argument method on every script of this game object.</summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in m_gameObject.m_components.ToArray())
            {
                MonoBehaviour behaviour = c as MonoBehaviour;
                if (behaviour != null)
                    Engine.Send(behaviour, methodName, value);
            }
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                    return;
                m_enabled = value;
                MonoBehaviour behaviour = this as MonoBehaviour;
                if (behaviour != null && behaviour.m_awoken && gameObject.activeInHierarchy)
                    Engine.Send(behaviour, value ? "OnEnable" : "OnDisable", null);
            }
        }

        public bool isActiveAndEnabled { get { return m_enabled && !m_destroyed && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;

        public void Invoke(string methodName, float time)
        {
            Engine.AddTimer(this, methodName, null, time);
        }

        public void CancelInvoke()
        {
            Engine.RemoveTimers(this, false);
        }

        /// <summary>Runs the routine up to its first yield now, and on from there in later frames.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Engine.AddTimer(this, null, routine, 0f);
            // The returned Coroutine is empty and not tied to the routine. In Unity, it can be
            // yielded on by another coroutine or passed to StopCoroutine, which this stub does not
            // offer.
            return new Coroutine();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return Activator.CreateInstance<T>();
        }
    }

    public sealed class Coroutine
    {
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    /// <summary>Holds the curve's end keys; nothing here evaluates it.</summary>
    public class AnimationCurve
    {
        public float StartTime;
        public float StartValue;
        public float EndTime;
        public float EndValue;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            AnimationCurve curve = new AnimationCurve();
            curve.StartTime = timeStart;
            curve.StartValue = valueStart;
            curve.EndTime = timeEnd;
            curve.EndValue = valueEnd;
            return curve;
        }
    }
}
