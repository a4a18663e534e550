// Stand-in for UnityEngine.Events: listeners that Invoke calls in order.
namespace UnityEngine.Events
{
	public partial class UnityEvent<T0> { }
}
