// Stand-in for Unity Netcode for GameObjects: NetworkManager, NetworkObject, NetworkBehaviour, messaging and buffers.
namespace Unity.Netcode
{
	public partial class NetworkManager : UnityEngine.MonoBehaviour { }
	public partial class NetworkConfig { }
	public partial class NetworkObject : UnityEngine.MonoBehaviour { }
	public partial class NetworkBehaviour : UnityEngine.MonoBehaviour { }
	public partial struct NetworkObjectReference { }
	public partial class CustomMessagingManager { }
	public partial struct FastBufferWriter : System.IDisposable { public void Dispose() { } }
	public partial struct FastBufferReader : System.IDisposable { public void Dispose() { } }
	public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
}
namespace Unity.Netcode.Components
{
	public partial class NetworkTransform : Unity.Netcode.NetworkBehaviour { }
	public partial class NetworkRigidbodyModifiable : Unity.Netcode.NetworkBehaviour { }
}
namespace Unity.Netcode.Samples
{
	public partial class ClientNetworkTransform : Unity.Netcode.Components.NetworkTransform { }
}
namespace Unity.Collections
{
	public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
