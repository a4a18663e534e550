// Stand-in for UnityEngine.Events: actions, and events whose listeners Invoke calls in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	[Serializable]
	public abstract class UnityEventBase
	{
		// An instantiated copy keeps the listeners, re-aimed at the copies of the objects they were bound to.
		internal abstract UnityEventBase CopyFor(Dictionary<object, object> map);
		internal static T Retarget<T>(T action, Dictionary<object, object> map) where T : Delegate
			=> action.Target != null && map.TryGetValue(action.Target, out var copy) ? (T)Delegate.CreateDelegate(typeof(T), copy, action.Method) : action;
	}

	[Serializable]
	public partial class UnityEvent<T0> : UnityEventBase
	{
		readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
		public void AddListener(UnityAction<T0> call) => listeners.Add(call);
		public void Invoke(T0 arg0)
		{
			foreach (var call in listeners.ToArray()) call(arg0);
		}
		internal override UnityEventBase CopyFor(Dictionary<object, object> map)
		{
			var copy = (UnityEvent<T0>)Activator.CreateInstance(GetType(), true);
			foreach (var call in listeners) copy.listeners.Add(Retarget(call, map));
			return copy;
		}
	}
}
