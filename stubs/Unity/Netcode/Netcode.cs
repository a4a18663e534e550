// Stand-in for Unity Netcode for GameObjects: NetworkManager, NetworkObject, NetworkBehaviour, messaging and buffers
// (values are copied in memory layout, which is little-endian on every platform Netcode runs on).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Netcode
{
	public partial class NetworkManager : MonoBehaviour
	{
		public const ulong ServerClientId = 0;
		public static NetworkManager Singleton { get; private set; }
		public NetworkConfig NetworkConfig = new NetworkConfig();
		public bool IsServer { get; private set; }
		public bool IsHost { get; private set; }
		public bool IsListening { get; private set; }
		public CustomMessagingManager CustomMessagingManager { get; private set; }
		private double listenStart;

		/// <summary>
		/// Counts plain seconds since StartHost, while Netcode's ServerTime is tick-based time kept
		/// in step with the server.
		/// </summary>
		public NetworkTime ServerTime => new NetworkTime(IsListening ? Time.timeAsDouble - listenStart : 0);

		private void Awake()
		{
			if (Singleton == null) Singleton = this;
		}

		private void OnDestroy()
		{
			if (Singleton == this) Singleton = null;
		}

		public void AddNetworkPrefab(GameObject prefab)
		{
			if (prefab == null || prefab.GetComponent<NetworkObject>() == null) throw new Exception("All NetworkPrefabs must contain a NetworkObject component.");
			NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
		}

		/// <summary>
		/// Only sets the flags and creates a fresh CustomMessagingManager; the real StartHost also
		/// starts the transport and connects the host as a client.
		/// </summary>
		public bool StartHost()
		{
			if (IsListening) return false;
			if (Singleton == null) Singleton = this;
			IsServer = IsHost = IsListening = true;
			listenStart = Time.timeAsDouble;
			CustomMessagingManager = new CustomMessagingManager();
			return true;
		}
	}

	public readonly struct NetworkTime
	{
		public double Time { get; }
		public NetworkTime(double time) { Time = time; }
	}

	public partial class NetworkConfig
	{
		public NetworkPrefabs Prefabs = new NetworkPrefabs();
	}

	public class NetworkPrefabs
	{
		private readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();
		public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;

		public bool Add(NetworkPrefab prefab)
		{
			if (prefabs.Exists(p => p.Prefab == prefab.Prefab)) return false;
			prefabs.Add(prefab);
			return true;
		}
	}

	[Serializable]
	public class NetworkPrefab
	{
		public GameObject Prefab;
	}

	public partial class NetworkObject : MonoBehaviour
	{
		internal static readonly Dictionary<ulong, NetworkObject> Spawned = new Dictionary<ulong, NetworkObject>();
		private static ulong nextId = 1;
		public uint GlobalObjectIdHash;
		public ulong NetworkObjectId { get; private set; }
		public bool IsSpawned { get; private set; }

		public void Spawn(bool destroyWithScene = false)
		{
			var manager = NetworkManager.Singleton;
			if (manager == null || !manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
			if (!manager.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects");
			if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
			NetworkObjectId = nextId++;
			IsSpawned = true;
			Spawned[NetworkObjectId] = this;
		}

		private void OnDestroy()
		{
			if (IsSpawned) Spawned.Remove(NetworkObjectId);
			IsSpawned = false;
		}
	}

	public partial class NetworkBehaviour : MonoBehaviour
	{
		public NetworkManager NetworkManager => NetworkManager.Singleton;
		public NetworkObject NetworkObject
		{
			get
			{
				for (var t = transform; t != null; t = t.parent) if (t.GetComponent<NetworkObject>() is var found && found != null) return found;
				return null;
			}
		}
		public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
		public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
	}

	public partial struct NetworkObjectReference
	{
		public ulong NetworkObjectId { get; }

		public NetworkObjectReference(NetworkObject networkObject)
		{
			if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
			if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
			NetworkObjectId = networkObject.NetworkObjectId;
		}

		/// <summary>
		/// The networkManager argument is ignored and one static table is searched, whereas Netcode
		/// looks the id up in the given manager's spawned objects, or the singleton's.
		/// </summary>
		public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
		{
			return NetworkObject.Spawned.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null;
		}
	}

	public partial class CustomMessagingManager
	{
		public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
		public readonly List<(string Name, ulong Target, byte[] Data)> Sent = new List<(string Name, ulong Target, byte[] Data)>();
		public const ulong AllClients = ulong.MaxValue;
		private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

		public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
		public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

		/// <summary>
		/// Nothing is transmitted and the delivery mode is ignored: the bytes are only recorded in
		/// Sent, and a registered handler runs only when Deliver, which Netcode's
		/// CustomMessagingManager does not have, is called by hand.
		/// </summary>
		public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
		{
			Sent.Add((messageName, clientId, messageStream.ToArray()));
		}

		public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
		{
			Sent.Add((messageName, AllClients, messageStream.ToArray()));
		}

		public bool Deliver(string name, ulong senderId, byte[] data)
		{
			if (!handlers.TryGetValue(name, out var handler)) return false;
			using (var reader = new FastBufferReader(data, Collections.Allocator.Temp)) handler(senderId, reader);
			return true;
		}
	}

	public partial struct FastBufferWriter : IDisposable
	{
		private sealed class Handle
		{
			public byte[] Buffer;
			public int Position, MaxCapacity;
		}

		private readonly Handle handle;

		public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
		{
			handle = new Handle { Buffer = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
		}

		public void WriteValueSafe<T>(in T value) where T : unmanaged
		{
			T copy = value;
			var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1));
			int end = handle.Position + bytes.Length;
			if (end > handle.Buffer.Length)
			{
				if (end > handle.MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
				Array.Resize(ref handle.Buffer, Math.Min(handle.MaxCapacity, Math.Max(end, handle.Buffer.Length * 2)));
			}
			bytes.CopyTo(handle.Buffer.AsSpan(handle.Position));
			handle.Position = end;
		}

		public byte[] ToArray() => handle.Buffer.AsSpan(0, handle.Position).ToArray();

		/// <summary>
		/// Empty, and the allocator is ignored since the buffer is a managed array, whereas
		/// Netcode's writer frees its native allocation on Dispose.
		/// </summary>
		public void Dispose() { }
	}

	public partial struct FastBufferReader : IDisposable
	{
		private sealed class Handle
		{
			public byte[] Buffer;
			public int Position;
		}

		private readonly Handle handle;

		public FastBufferReader(byte[] buffer, Collections.Allocator allocator, int length = -1, int offset = 0)
		{
			handle = new Handle { Buffer = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray() };
		}

		public void ReadValueSafe<T>(out T value) where T : unmanaged
		{
			value = default;
			var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
			if (handle.Position + bytes.Length > handle.Buffer.Length) throw new OverflowException("Reading past the end of the buffer");
			handle.Buffer.AsSpan(handle.Position, bytes.Length).CopyTo(bytes);
			handle.Position += bytes.Length;
		}

		public void Dispose() { }
	}

	public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
}
namespace Unity.Netcode.Components
{
	public partial class NetworkTransform : Unity.Netcode.NetworkBehaviour
	{
		public bool InLocalSpace;
		public bool Interpolate = true;
	}

	public partial class NetworkRigidbodyModifiable : Unity.Netcode.NetworkBehaviour
	{
		public bool kinematicOnOwner;
	}
}
namespace Unity.Netcode.Samples
{
	public partial class ClientNetworkTransform : Unity.Netcode.Components.NetworkTransform { }
}
namespace Unity.Collections
{
	public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
