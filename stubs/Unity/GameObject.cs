// Stand-in for Unity (UnityEngine), written for JallaFen: GameObject with its components and active state. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] private bool m_ActiveSelf = true;
        [NonSerialized] private int m_Layer;
        [NonSerialized] private Transform m_Transform;
        // Set while the clone of a prefab is being built, so no messages run before it is complete.
        [NonSerialized] internal bool m_Building;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, new Type[0])
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Transform = new Transform();
            AttachComponent(m_Transform);
            foreach (Type type in components) AddComponent(type);
        }

        internal GameObject(string name, bool rectTransform, bool building)
        {
            this.name = name;
            m_Building = building;
            m_Transform = rectTransform ? new RectTransform() : new Transform();
            AttachComponent(m_Transform);
        }

        public Transform transform
        {
            get { return m_Transform; }
        }

        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and reports an error for
        /// any other value.
        /// </summary>
        public int layer
        {
            get { return m_Layer; }
            set { m_Layer = value; }
        }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || m_Building) return false;
                Transform t = m_Transform;
                while (t != null)
                {
                    if (!t.gameObject.m_ActiveSelf || t.gameObject.m_Building) return false;
                    t = t.parentInternal;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            List<Component> before = Lifecycle.ActiveBehaviours(this);
            m_ActiveSelf = value;
            Lifecycle.Transition(this, before);
        }

        internal void SetActiveSilently(bool value)
        {
            m_ActiveSelf = value;
        }

        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is Transform t) m_Transform = t;
        }

        internal void ReplaceTransform(Transform t)
        {
            int index = m_Components.IndexOf(m_Transform);
            t.m_GameObject = this;
            m_Components[index] = t;
            m_Transform = t;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform rt) return rt;
                Transform old = m_Transform;
                RectTransform r = new RectTransform();
                r.TakeOver(old);
                ReplaceTransform(r);
                Registry.MarkDestroyed(old);
                return r;
            }
            if (componentType == typeof(Transform) || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                return null;
            }
            foreach (object attr in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                RequireComponent req = (RequireComponent)attr;
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            if (activeInHierarchy) Lifecycle.Activate(c);
            return c;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            GetComponents(result);
            return result.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t) results.Add(t);
            }
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component own = GetComponent(type);
            if (own != null) return own;
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                Component found = m_Transform.GetChild(i).gameObject.GetComponentInChildren(type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            List<Component> found = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, found);
            foreach (Component c in found) results.Add((T)(object)c);
        }

        private void CollectInChildren(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                m_Transform.GetChild(i).gameObject.CollectInChildren(type, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInParent(typeof(T), includeInactive);
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            Transform t = m_Transform;
            while (t != null)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    Component c = t.gameObject.GetComponent(type);
                    if (c != null) return c;
                }
                t = t.parentInternal;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            Transform t = m_Transform;
            while (t != null)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    foreach (Component c in t.gameObject.m_Components)
                    {
                        if (!c.m_Destroyed && c is T x) result.Add(x);
                    }
                }
                t = t.parentInternal;
            }
            return result.ToArray();
        }

        internal void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            bool wasActive = c is Behaviour b && b.enabled && activeInHierarchy;
            if (wasActive)
            {
                Lifecycle.Send(c, "OnDisable");
                c.OnBecameInactive();
            }
            if (c.m_Awoken) Lifecycle.Send(c, "OnDestroy");
            m_Components.Remove(c);
            Registry.MarkDestroyed(c);
        }

        internal void DestroyGameObject()
        {
            if (m_Destroyed) return;
            bool active = activeInHierarchy;
            if (active)
            {
                List<Component> before = Lifecycle.ActiveBehaviours(this);
                foreach (Component c in before)
                {
                    if (c is Behaviour b && !b.enabled) continue;
                    Lifecycle.Send(c, "OnDisable");
                    c.OnBecameInactive();
                }
            }
            DestroyTree();
            Transform parent = m_Transform.parentInternal;
            if (parent != null) parent.RemoveChild(m_Transform);
        }

        private void DestroyTree()
        {
            foreach (Component c in m_Components.ToArray())
            {
                if (c.m_Awoken && !c.m_Destroyed) Lifecycle.Send(c, "OnDestroy");
            }
            for (int i = m_Transform.childCount - 1; i >= 0; i--)
            {
                m_Transform.GetChild(i).gameObject.DestroyTree();
            }
            foreach (Component c in m_Components.ToArray())
            {
                    Registry.MarkDestroyed(c);
            }
            Registry.MarkDestroyed(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        /// <summary>
        /// This stub takes one type. Unity's RequireComponent also has constructors for two and
        /// three types, which are missing here, so each attribute makes AddComponent add at most
        /// one required type.
        /// </summary>
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
