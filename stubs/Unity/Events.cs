// Stand-in for UnityEngine.Events: UnityEvent with its persistent (serialized, switchable) listeners.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    /// <summary>
    /// Unity also has EditorAndRuntime = 1.
    /// </summary>
    public enum UnityEventCallState { Off = 0, RuntimeOnly = 2 }

    [Serializable]
    public class UnityEvent
    {
        [Serializable]
        private class PersistentCall
        {
            [SerializeField] internal Object m_Target;
            [SerializeField] internal string m_MethodName;
            [SerializeField] internal UnityEventCallState m_CallState = UnityEventCallState.RuntimeOnly;
        }

        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public UnityEvent() { }

        internal void AddPersistentListener(Object target, string methodName)
            => m_PersistentCalls.Add(new PersistentCall { m_Target = target, m_MethodName = methodName });

        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_PersistentCalls[index].m_CallState = state;

        // The persistent calls that are on and whose target lives.
        public void Invoke()
        {
            // Unity also calls runtime AddListener listeners, but this stub has none.
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
            {
                if (call.m_CallState == UnityEventCallState.Off || call.m_Target == null || string.IsNullOrEmpty(call.m_MethodName)) continue;
                MethodInfo method = Find(call.m_Target.GetType(), call.m_MethodName);
                if (method == null) continue;
                try { method.Invoke(call.m_Target, null); }
                catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
        }

        /// <summary>
        /// Only parameterless methods are matched here, whereas Unity persistent calls can also
        /// pass one fixed argument.
        /// </summary>
        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }
}
