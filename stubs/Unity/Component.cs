// Stand-in for Unity (UnityEngine), written for JallaFen: Component, Behaviour, MonoBehaviour and the message calls. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Started;

        public GameObject gameObject
        {
            get { return m_GameObject; }
        }

        public Transform transform
        {
            get { return m_GameObject == null ? null : m_GameObject.transform; }
        }

        public override string name
        {
            get { return m_GameObject == null ? base.name : m_GameObject.name; }
            set
            {
                if (m_GameObject == null) base.name = value;
                else m_GameObject.name = value;
            }
        }

        // The stand-in's own reaction to becoming active and enabled, or ceasing to be (after OnEnable, with OnDisable).
        internal virtual void OnBecameActive()
        {
        }

        internal virtual void OnBecameInactive()
        {
        }

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }

        public bool TryGetComponent<T>(out T component)
        {
            return m_GameObject.TryGetComponent(out component);
        }

        public T[] GetComponents<T>()
        {
            return m_GameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_GameObject.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_GameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_GameObject.GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentInParent<T>(includeInactive);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentsInParent<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed)
                {
                    if (value)
                    {
                        if (!m_Awoken) Lifecycle.Awake(this);
                        Lifecycle.Send(this, "OnEnable");
                        OnBecameActive();
                    }
                    else
                    {
                        Lifecycle.Send(this, "OnDisable");
                        OnBecameInactive();
                    }
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // Finds and sends Unity's messages (Awake, OnEnable, Start, Update, ...) by reflection, public or private.
    internal static class Lifecycle
    {
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> cache = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, message);
            if (cache.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                // A message matches here only as a parameterless method, on the type or a base
                // class below Behaviour, whereas Unity also delivers some messages with an
                // argument, such as OnApplicationPause(bool), which this lookup never finds.
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    found = m;
                    break;
                }
            }
            cache[key] = found;
            return found;
        }

        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception thrown by a message and goes on with the next one.
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Awake(Component c)
        {
            if (c.m_Awoken) return;
            c.m_Awoken = true;
            Send(c, "Awake");
        }

        // A component attached to an active object: Awake, then OnEnable if enabled.
        internal static void Activate(Component c)
        {
            if (c.m_Destroyed) return;
            Awake(c);
            if (c.m_Destroyed || !c.gameObject.activeInHierarchy) return;
            if (c is Behaviour b)
            {
                if (!b.enabled) return;
                Send(c, "OnEnable");
            }
            if (!c.m_Destroyed) c.OnBecameActive();
        }

        // The components of this object and its children that are active in the hierarchy.
        internal static List<Component> ActiveBehaviours(GameObject root)
        {
            List<Component> result = new List<Component>();
            if (root.activeInHierarchy) Collect(root, result);
            return result;
        }

        private static void Collect(GameObject go, List<Component> result)
        {
            if (!go.activeSelf) return;
            foreach (Component c in go.m_Components)
            {
                if (!c.m_Destroyed) result.Add(c);
            }
            for (int i = 0; i < go.transform.childCount; i++) Collect(go.transform.GetChild(i).gameObject, result);
        }

        // After an active-state change: OnDisable for what stopped being active, Awake/OnEnable for what started.
        internal static void Transition(GameObject root, List<Component> before)
        {
            List<Component> after = ActiveBehaviours(root);
            HashSet<Component> beforeSet = new HashSet<Component>(before);
            HashSet<Component> afterSet = new HashSet<Component>(after);
            foreach (Component c in before)
            {
                if (afterSet.Contains(c) || c.m_Destroyed) continue;
                if (c is Behaviour b)
                {
                    if (!b.enabled) continue;
                    Send(c, "OnDisable");
                }
                c.OnBecameInactive();
            }
            foreach (Component c in after)
            {
                if (beforeSet.Contains(c) || c.m_Destroyed) continue;
                if (!c.gameObject.activeInHierarchy) continue;
                Activate(c);
            }
        }
    }
}
