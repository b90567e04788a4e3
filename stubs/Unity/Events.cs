// Stand-in for Unity (UnityEngine.Events), written for JallaFen: UnityEvent and UnityAction (runtime listeners). Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        // Listeners added at runtime are not copied by Instantiate, as in Unity.
        [NonSerialized] internal List<Delegate> m_Calls = new List<Delegate>();

        internal void Add(Delegate call)
        {
            if (call != null) m_Calls.Add(call);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            Add(call);
        }

        public void Invoke()
        {
            foreach (Delegate call in m_Calls.ToArray()) ((UnityAction)call)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            Add(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in m_Calls.ToArray()) ((UnityAction<T0>)call)(arg0);
        }
    }
}
