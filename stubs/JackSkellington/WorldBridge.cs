// Stand-in for the optional JackSkellington mod's WorldBridge: it keeps the worlds registered with it.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace JackSkellington
{
	public static partial class WorldBridge
	{
		public sealed class World
		{
			public string Name;
			public int Seed;
			public Transform Root;
			public Vector3[] SpawnPoints;
			public Vector3 MainArrival;
			public Vector3[] Arrivals;
			public Func<Vector3, bool> IsSafeGround;
			public Func<Vector3, bool> IsSafeConnector;
			public Func<PlayerControllerB, bool> IsRiding;
			public int Priority;
		}

		private static readonly List<World> worlds = new List<World>();
		public static IReadOnlyList<World> Worlds => worlds;

		public static string Status => worlds.Count == 0 ? "no worlds registered" : string.Join("; ", worlds.Select(w => "world=" + w.Name + " seed=" + w.Seed + " spawns=" + w.SpawnPoints.Length + " arrivals=" + w.Arrivals.Length + " priority=" + w.Priority));

		public static void Register(string name, int seed, Transform root, Vector3[] spawnPoints, Vector3 mainArrival, Vector3[] arrivals, Func<Vector3, bool> isSafeGround, Func<Vector3, bool> isSafeConnector, Func<PlayerControllerB, bool> isRiding, int priority)
		{
			Unregister(root);
			worlds.Add(new World { Name = name, Seed = seed, Root = root, SpawnPoints = spawnPoints, MainArrival = mainArrival, Arrivals = arrivals, IsSafeGround = isSafeGround, IsSafeConnector = isSafeConnector, IsRiding = isRiding, Priority = priority });
		}

		public static void Unregister(Transform root) => worlds.RemoveAll(w => w.Root == root);
	}
}
