// Stand-in for Unity (UnityEngine), written for JallaFen: Transform hierarchy with local and world position, rotation and scale. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentInternal;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent
        {
            get { return parentInternal; }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentInternal != null) t = t.parentInternal;
                return t;
            }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentInternal) return;
            for (Transform t = parent; t != null; t = t.parentInternal)
            {
                if (t == this) return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            List<Component> before = Lifecycle.ActiveBehaviours(gameObject);
            if (parentInternal != null) parentInternal.children.Remove(this);
            parentInternal = parent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays)
            {
                Quaternion parentRotation = parent == null ? Quaternion.identity : parent.rotation;
                Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
                m_LocalRotation = Quaternion.Inverse(parentRotation) * worldRotation;
                m_LocalScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
                position = worldPosition;
            }
            Lifecycle.Transition(gameObject, before);
        }

        private static float Divide(float a, float b)
        {
            return b == 0f ? a : a / b;
        }

        internal void RemoveChild(Transform child)
        {
            children.Remove(child);
            child.parentInternal = null;
        }

        public Vector3 localPosition
        {
            get { return GetLocalPosition(); }
            set { SetLocalPosition(value); }
        }

        internal virtual Vector3 GetLocalPosition()
        {
            return m_LocalPosition;
        }

        internal virtual void SetLocalPosition(Vector3 value)
        {
            m_LocalPosition = value;
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = Quaternion.Normalize(value); }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, m_LocalRotation, m_LocalScale);
                return parentInternal == null ? local : parentInternal.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get { return localToWorldMatrix.inverse; }
        }

        public Vector3 position
        {
            get { return parentInternal == null ? localPosition : parentInternal.TransformPoint(localPosition); }
            set { localPosition = parentInternal == null ? value : parentInternal.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentInternal == null ? m_LocalRotation : parentInternal.rotation * m_LocalRotation; }
            set { m_LocalRotation = Quaternion.Normalize(parentInternal == null ? value : Quaternion.Inverse(parentInternal.rotation) * value); }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_LocalScale;
                // Scales are multiplied axis by axis up the chain, and rotation is ignored. Unity
                // derives lossyScale from the world matrix, so under rotated parents with uneven
                // scale the two give different values.
                for (Transform t = parentInternal; t != null; t = t.parentInternal) s = Vector3.Scale(s, t.m_LocalScale);
                return s;
            }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            return localToWorldMatrix.MultiplyPoint3x4(position);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            return worldToLocalMatrix.MultiplyPoint3x4(position);
        }

        public Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            return localToWorldMatrix.MultiplyVector(vector);
        }

        // Unity's Find: a name or a path ("a/b/c") of children below this transform.
        public Transform Find(string n)
        {
            if (n == null) throw new ArgumentNullException("name");
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                if (part == "..")
                {
                    next = current.parentInternal;
                }
                else
                {
                    foreach (Transform child in current.children)
                    {
                        if (child.gameObject.name == part)
                        {
                            next = child;
                            break;
                        }
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentInternal)
            {
                if (t == parent) return true;
            }
            return false;
        }

        public int GetSiblingIndex()
        {
            // A root transform always reports 0 here, while Unity gives its place among the
            // scene's root objects.
            return parentInternal == null ? 0 : parentInternal.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            // Reordering a root transform does nothing in this stub, while Unity moves it among
            // the scene's root objects.
            if (parentInternal == null) return;
            List<Transform> list = parentInternal.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling()
        {
            if (parentInternal != null) SetSiblingIndex(parentInternal.children.Count - 1);
        }

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        // Like Unity's: walks by index, so it sees the children as they are at each step.
        private sealed class Enumerator : IEnumerator
        {
            private readonly Transform outer;
            private int currentIndex = -1;

            internal Enumerator(Transform outer)
            {
                this.outer = outer;
            }

            public object Current
            {
                get { return outer.GetChild(currentIndex); }
            }

            public bool MoveNext()
            {
                return ++currentIndex < outer.childCount;
            }

            public void Reset()
            {
                currentIndex = -1;
            }
        }
    }

    public class UnityException : SystemException
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
