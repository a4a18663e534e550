// Stand-in for Lethal Company's round flow: StartOfRound, RoundManager (generation, props, scrap) and GameNetworkManager.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public partial class StartOfRound : NetworkBehaviour
{
	public static StartOfRound Instance { get; private set; }
	public SelectableLevel[] levels = new SelectableLevel[0];
	public SelectableLevel currentLevel;
	public PlayerControllerB localPlayerController;
	public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
	public bool shipHasLanded;
	public int randomMapSeed;
	public Transform elevatorTransform;
	public Transform outsideDoorPosition;
	public Transform shipLandingPosition;
	public Behaviour occlusionCuller;
	public int collidersAndRoomMaskAndDefault = 2305;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Awake()
	{
		// This only sets Instance, while the game's Awake does much more setup.
		Instance = this;
	}
}

public partial class RoundManager : NetworkBehaviour
{
	public static RoundManager Instance { get; private set; }
	public RuntimeDungeon dungeonGenerator;
	public float scrapValueMultiplier = 1f;
	public List<GameObject> spawnedSyncedObjects = new List<GameObject>();
	public GameObject[] insideAINodes = new GameObject[0];
	public GameObject[] outsideAINodes = new GameObject[0];
	public GameObject[] outsideAIWaterNodes = new GameObject[0];
	public GameObject mapPropsContainer;
	public int currentDungeonType = -1;
	public bool dungeonCompletedGenerating;
	public bool dungeonFinishedGeneratingForAllPlayers;

	private void Awake()
	{
		Instance = this;
	}

	public GameObject[] GetOutsideAINodes(bool forceUpdate = false)
	{
		if (forceUpdate || outsideAINodes == null || outsideAINodes.Length == 0 || outsideAINodes[0] == null)
			outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode").OrderBy(x => Vector3.Distance(x.transform.position, Vector3.zero)).ToArray();
		return outsideAINodes;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void FinishGeneratingLevel()
	{
		insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
		outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
		dungeonCompletedGenerating = true;
		// With the host as the only player, every player has now finished generating.
		dungeonFinishedGeneratingForAllPlayers = true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SpawnSyncedProps()
	{
		// This spawns nothing. The game's version spawns the level's synced objects here.
		if (!IsServer) return;
		spawnedSyncedObjects.Clear();
		mapPropsContainer = GameObject.FindGameObjectWithTag("MapPropsContainer");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetExitIDs(Vector3 mainEntrancePosition)
	{
		// Fire exits inside the dungeon are numbered from 1 outwards, nearest to the main entrance first.
		int id = 1;
		foreach (var entrance in Object.FindObjectsOfType<EntranceTeleport>().OrderBy(x => Vector3.Distance(x.transform.position, mainEntrancePosition)))
			if (entrance.entranceId == 1 && !entrance.isEntranceToBuilding) entrance.entranceId = id++;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void BakeDunGenNavMesh()
	{
		var dungeon = dungeonGenerator != null ? dungeonGenerator.Generator.CurrentDungeon : null;
		if (dungeon == null) return;
		var surface = dungeon.GetComponent<NavMeshSurface>() ?? dungeon.gameObject.AddComponent<NavMeshSurface>();
		surface.collectObjects = CollectObjects.Children;
		surface.BuildNavMesh();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SpawnScrapInLevel()
	{
		var level = StartOfRound.Instance.currentLevel;
		var random = new System.Random(StartOfRound.Instance.randomMapSeed + 5);
		var weights = level.spawnableScrap.Select(s => s.rarity).ToArray();
		int count = random.Next(level.minScrap, level.maxScrap);
		var toSpawn = new List<Item>();
		if (weights.Sum() > 0) for (int i = 0; i < count; i++) toSpawn.Add(level.spawnableScrap[WeightedIndex(weights, random)].spawnableItem);
		var spawns = Object.FindObjectsOfType<RandomScrapSpawn>();
		var references = new List<NetworkObjectReference>();
		var values = new List<int>();
		foreach (var item in toSpawn)
		{
			if (item == null || item.spawnPrefab == null) continue;
			var fitting = item.spawnPositionTypes == null || item.spawnPositionTypes.Count == 0 ? spawns : spawns.Where(s => item.spawnPositionTypes.Contains(s.spawnableItems)).ToArray();
			if (fitting.Length == 0) continue;
			var spawn = fitting[random.Next(0, fitting.Length)];
			var position = spawn.transform.position;
			if (spawn.itemSpawnRange != 0f)
			{
				Vector3 offset;
				do offset = new Vector3((float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f);
				while (offset.sqrMagnitude > 1f);
				if (NavMesh.SamplePosition(position + offset * spawn.itemSpawnRange, out var hit, spawn.itemSpawnRange, NavMesh.AllAreas)) position = hit.position;
			}
			var spawned = Object.Instantiate(item.spawnPrefab, position + Vector3.up * 0.5f, Quaternion.identity, mapPropsContainer != null ? mapPropsContainer.transform : null);
			var grabbable = spawned.GetComponent<GrabbableObject>();
			grabbable.transform.rotation = Quaternion.Euler(grabbable.itemProperties.restingRotation);
			grabbable.fallTime = 0f;
			grabbable.scrapValue = (int)(random.Next(item.minValue, item.maxValue) * scrapValueMultiplier);
			values.Add(grabbable.scrapValue);
			var network = spawned.GetComponent<NetworkObject>();
			network.Spawn();
			references.Add(new NetworkObjectReference(network));
		}
		StartCoroutine(WaitForScrapToSpawnToSync(references.ToArray(), values.ToArray()));
	}

	private static int WeightedIndex(int[] weights, System.Random random)
	{
		int roll = random.Next(0, weights.Sum());
		for (int i = 0; i < weights.Length; i++)
		{
			if (roll < weights[i]) return i;
			roll -= weights[i];
		}
		return weights.Length - 1;
	}

	private IEnumerator WaitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
	{
		yield return new WaitForSeconds(11f);
		SyncScrapValuesClientRpc(spawnedScrap, scrapValues);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
	{
		for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
			if (spawnedScrap[i].TryGet(out var network)) network.GetComponent<GrabbableObject>().SetScrapValue(allScrapValue[i]);
	}
}

public partial class GameNetworkManager : MonoBehaviour
{
	public static GameNetworkManager Instance { get; private set; }
	public PlayerControllerB localPlayerController;

	private void Awake()
	{
		if (Instance == null) Instance = this;
		else Object.Destroy(gameObject);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Start()
	{
		// The game sets up Steam and lobby callbacks here; the stand-in only checks for its NetworkManager.
		if (GetComponent<NetworkManager>() == null) Debug.LogError("GameNetworkManager needs a NetworkManager on the same object");
	}
}
