// Stand-in for Unity (UnityEngine), written for JallaFen: Object with liveness, Instantiate and Destroy. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] private int m_InstanceID;
        [NonSerialized] private string m_Name = "";
        [NonSerialized] private HideFlags m_HideFlags;
        private static int nextInstanceID;

        public Object()
        {
            Register();
        }

        // Also used for copies made without running a constructor.
        internal void Register()
        {
            m_InstanceID = ++nextInstanceID;
            m_Name = m_Name ?? "";
            Registry.Live.Add(this);
        }

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value ?? ""; }
        }

        public HideFlags hideFlags
        {
            get { return m_HideFlags; }
            set { m_HideFlags = value; }
        }

        public int GetInstanceID()
        {
            return m_InstanceID;
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, o);
        }

        public override string ToString()
        {
            return m_Name + " (" + GetType().FullName + ")";
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lnull = (object)lhs == null;
            bool rnull = (object)rhs == null;
            if (lnull && rnull) return true;
            if (rnull) return lhs.m_Destroyed;
            if (lnull) return rhs.m_Destroyed;
            return ReferenceEquals(lhs, rhs);
        }

        public static implicit operator bool(Object exists)
        {
            return !CompareBaseObjects(exists, null);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareBaseObjects(x, y);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, position, rotation);
        }

        // Like Unity, Destroy takes effect at the end of the current frame (Host.Step); DestroyImmediate at once.
        public static void Destroy(Object obj, float t = 0f)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            Registry.ScheduleDestroy(obj, Time.time + t);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored here. Unity refuses to destroy an asset unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            Registry.DestroyNow(obj);
        }

        // There is one scene and it is never unloaded.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    // Every live Object, and the Destroy requests waiting for the end of a frame.
    internal static class Registry
    {
        internal static readonly HashSet<Object> Live = new HashSet<Object>();
        private static readonly List<KeyValuePair<Object, float>> pending = new List<KeyValuePair<Object, float>>();

        internal static List<Object> Snapshot()
        {
            return new List<Object>(Live);
        }

        internal static void ScheduleDestroy(Object obj, float when)
        {
            pending.Add(new KeyValuePair<Object, float>(obj, when));
        }

        internal static void FlushDestroys()
        {
            List<KeyValuePair<Object, float>> due = new List<KeyValuePair<Object, float>>();
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (pending[i].Value <= Time.time + 0.00001f)
                {
                    due.Insert(0, pending[i]);
                    pending.RemoveAt(i);
                }
            }
            foreach (KeyValuePair<Object, float> entry in due)
            {
                if (!entry.Key.m_Destroyed) DestroyNow(entry.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                go.DestroyGameObject();
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                c.gameObject.DestroyComponent(c);
            }
            else
            {
                MarkDestroyed(obj);
            }
        }

        internal static void MarkDestroyed(Object obj)
        {
            obj.m_Destroyed = true;
            Live.Remove(obj);
        }

        internal static void Reset()
        {
            pending.Clear();
            foreach (Object o in Snapshot())
            {
                if (o is GameObject go && !go.m_Destroyed && go.transform.parent == null) DestroyNow(go);
            }
            foreach (Object o in Snapshot())
            {
                if (o.m_Destroyed) continue;
                if (o is Component c && (c.gameObject == null || c is Transform)) MarkDestroyed(o);
                else DestroyNow(o);
            }
            Live.Clear();
        }
    }
}
