// The start: plays BepInEx and Lethal Company for the plugin. It loads the plugins as BepInEx does, sets up
// the game's objects, and runs the typed commands (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CircusLabyrinth;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CircusHost;

/// <summary>
/// The host's session: Start builds it through the private constructor and StartGame fills the
/// network, round, HUD and player fields. Execute then drives it one typed command at a time.
/// </summary>
public sealed class Game
{
	public NetworkManager Network;
	public StartOfRound Round;
	public RoundManager Rounds;
	public HUDManager Hud;
	public PlayerControllerB Player;
	/// <summary>
	/// Land sets this to the moon scene it creates. Before any Land it holds a default scene that
	/// is not loaded, so Leave skips the unload.
	/// </summary>
	public Scene Level;
	public readonly TextWriter Output;

	Game(TextWriter output) => Output = output;

	/// <summary>BepInEx's part, then the game's: plugins, optional mods, network, round and lobby.</summary>
	public static Game Start(string root, IEnumerable<string> mods, TextWriter output)
	{
		var game = new Game(output);
		// Both paths must be set before the plugins are added, because the BaseUnityPlugin
		// constructor builds each plugin's config file path from Paths.ConfigPath at that moment.
		Paths.PluginPath = Path.Combine(root, "plugins");
		Paths.ConfigPath = Path.Combine(root, "config");
		Directory.CreateDirectory(Paths.PluginPath);
		Directory.CreateDirectory(Paths.ConfigPath);
		// Each mod name becomes a file beside the host, so "JackSkellington" loads
		// JackSkellington.dll from the app's base directory. A missing file throws out of Start
		// before any plugin exists.
		foreach (var mod in mods) Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, mod + ".dll"));
		var manager = new GameObject("BepInEx_Manager");
		Object.DontDestroyOnLoad(manager);
		LoadPlugin<LethalLevelLoader.Plugin>(manager);
		LoadPlugin<CircusPlugin>(manager);
		game.StartGame();
		return game;
	}

	static void LoadPlugin<T>(GameObject manager) where T : BaseUnityPlugin
	{
		// AddComponent runs the plugin's constructor, which reads its BepInPlugin attribute and
		// registers it in Chainloader.PluginInfos, so T must carry that attribute.
		var plugin = manager.AddComponent<T>();
		plugin.Info.Instance = plugin;
	}

	void StartGame()
	{
		var networkObject = new GameObject("NetworkManager");
		Object.DontDestroyOnLoad(networkObject);
		Network = networkObject.AddComponent<NetworkManager>();
		// Prefabs are registered before StartHost. Enumerating Prefabs here is also what fills
		// nativeScrap, which Experimentation reads further down, so this line must run first.
		foreach (var prefab in Prefabs()) Network.NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
		networkObject.SetActive(false);
		var lobby = networkObject.AddComponent<GameNetworkManager>();
		networkObject.SetActive(true);
		Engine.Frame();
		Network.StartHost();

		var roundObject = new GameObject("StartOfRound");
		// The object stays inactive so that the Awake of StartOfRound, RoundManager and HUDManager
		// runs only at SetActive(true) below, after levels, transforms, clock and player are
		// assigned.
		roundObject.SetActive(false);
		Round = roundObject.AddComponent<StartOfRound>();
		Round.levels = new[] { Experimentation() };
		Round.currentLevel = Round.levels[0];
		Round.shipLandingPosition = Child(roundObject, "ShipLandingPosition", new Vector3(0f, 0f, 0f)).transform;
		Round.elevatorTransform = Child(roundObject, "Elevator", new Vector3(0f, 0f, 0f)).transform;
		Round.outsideDoorPosition = Child(roundObject, "OutsideDoor", new Vector3(-3f, 0f, 0f)).transform;
		Rounds = roundObject.AddComponent<RoundManager>();
		Rounds.scrapValueMultiplier = .4f;
		Hud = roundObject.AddComponent<HUDManager>();
		Hud.Clock = new HUDElement();
		// One player serves as the round's only player and as the lobby's local player. The HUD
		// stub reads the lobby's player through GameNetworkManager.Instance when it scans.
		Player = MakePlayer();
		Round.allPlayerScripts = new[] { Player };
		Round.localPlayerController = Player;
		lobby.localPlayerController = Player;
		roundObject.SetActive(true);
		Engine.Frame();
	}

	/// <summary>
	/// SetParent with worldPositionStays false makes the position local to the parent, so a child
	/// at Vector3.forward sits one unit in front of its parent.
	/// </summary>
	static GameObject Child(GameObject parent, string name, Vector3 position)
	{
		var child = new GameObject(name);
		child.transform.SetParent(parent.transform, false);
		child.transform.localPosition = position;
		return child;
	}

	/// <summary>
	/// The player is persistent, so it survives the moon scene's unload. Its camera sits 1.6 units
	/// up and is the eye the HUD uses for line-of-sight checks.
	/// </summary>
	PlayerControllerB MakePlayer()
	{
		var body = new GameObject("Player");
		Object.DontDestroyOnLoad(body);
		body.AddComponent<CharacterController>();
		var player = body.AddComponent<PlayerControllerB>();
		player.thisController = body.GetComponent<CharacterController>();
		player.gameplayCamera = Child(body, "Camera", new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
		player.isPlayerControlled = true;
		return player;
	}

	/// <summary>The game's network prefabs: both entrances and a one- and a two-handed native scrap.</summary>
	IEnumerable<GameObject> Prefabs()
	{
		// Entrance ids 0 and 1 match the ids FillScene gives the scene's main entrance and fire
		// exit teleports.
		yield return Entrance("EntranceTeleportA", 0);
		yield return Entrance("EntranceTeleportB", 1);
		yield return Scrap("Cash register", false);
		yield return Scrap("Large axle", true);
	}

	/// <summary>
	/// Filled as Scrap runs, so it holds both items only once Prefabs has been enumerated. Being
	/// static, a second Start would append another pair, and later levels would list four items.
	/// </summary>
	static readonly List<Item> nativeScrap = new();
	static GameObject storage;

	/// <summary>Prefabs sit under an inactive root, so they don't run while their copies do.</summary>
	static GameObject Prefab(string name)
	{
		// The storage root is created once, on the first prefab. Unity's null check also treats a
		// destroyed root as null, so a destroyed root is recreated.
		if (storage == null)
		{
			storage = new GameObject("Prefabs");
			storage.SetActive(false);
			Object.DontDestroyOnLoad(storage);
		}
		var prefab = new GameObject(name);
		prefab.transform.SetParent(storage.transform, false);
		prefab.AddComponent<NetworkObject>();
		return prefab;
	}

	static GameObject Entrance(string name, int id)
	{
		var prefab = Prefab(name);
		prefab.AddComponent<BoxCollider>();
		prefab.AddComponent<InteractTrigger>();
		var portal = prefab.AddComponent<EntranceTeleport>();
		portal.entranceId = id;
		portal.isEntranceToBuilding = true;
		portal.entrancePoint = Child(prefab, "EntrancePoint", Vector3.forward).transform;
		return prefab;
	}

	static GameObject Scrap(string name, bool twoHanded)
	{
		var prefab = Prefab(name);
		var item = ScriptableObject.CreateInstance<Item>();
		item.name = item.itemName = name;
		item.isScrap = true;
		item.twoHanded = twoHanded;
		// Both native scraps share the 60 to 180 value range.
		item.minValue = 60;
		item.maxValue = 180;
		item.spawnPrefab = prefab;
		prefab.AddComponent<AudioSource>();
		prefab.AddComponent<PhysicsProp>().itemProperties = item;
		// The scan node child carries the item's name as its header, which is what Scan prints
		// when the node is seen.
		Child(prefab, "ScanNode", Vector3.zero).AddComponent<ScanNodeProperties>().headerText = name;
		nativeScrap.Add(item);
		return prefab;
	}

	static SelectableLevel Experimentation()
	{
		// The level has one outside enemy, a MouthDog at rarity 100, no inside or daytime enemies,
		// and each native scrap at rarity 50.
		var level = ScriptableObject.CreateInstance<SelectableLevel>();
		level.name = "ExperimentationLevel";
		level.PlanetName = "41 Experimentation";
		level.sceneName = "Level1Experimentation";
		level.factorySizeMultiplier = 1f;
		var planet = new GameObject("ExperimentationPlanet");
		planet.SetActive(false);
		Object.DontDestroyOnLoad(planet);
		planet.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "PlanetSpin" };
		level.planetPrefab = planet;
		var dog = ScriptableObject.CreateInstance<EnemyType>();
		dog.enemyName = "MouthDog";
		dog.enemyPrefab = new GameObject("MouthDog");
		dog.enemyPrefab.SetActive(false);
		Object.DontDestroyOnLoad(dog.enemyPrefab);
		dog.enemyPrefab.AddComponent<MouthDogAI>();
		level.OutsideEnemies = new List<SpawnableEnemyWithRarity> { new SpawnableEnemyWithRarity(dog, 100) };
		level.Enemies = new List<SpawnableEnemyWithRarity>();
		level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
		// ToList copies the items here, so the level keeps only what nativeScrap held at this
		// call.
		level.spawnableScrap = nativeScrap.Select(i => new SpawnableItemWithRarity { spawnableItem = i, rarity = 50 }).ToList();
		return level;
	}

	/// <summary>What the plugin looks for in the Experimentation scene it cloned.</summary>
	void FillScene(Scene scene)
	{
		// FillScene runs after Land has made Level the active scene, so every new GameObject here
		// is created inside the moon scene and goes away with it when the scene unloads.
		var environment = new GameObject("Environment");
		var main = new GameObject("EntranceTeleportA");
		main.transform.position = new Vector3(-110f, 3f, 20f);
		var door = Child(main, "MainDoor", Vector3.zero);
		door.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "DoorOpen" };
		Visual(door, "SteelDoor", new Vector3(2f, 3f, .3f));
		main.AddComponent<InteractTrigger>().hoverIcon = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(.5f, .5f), 100);
		var templateMain = main.AddComponent<EntranceTeleport>();
		templateMain.entranceId = 0;
		templateMain.isEntranceToBuilding = true;
		templateMain.thisEntranceAnimator = door.GetComponent<Animator>();
		templateMain.entrancePoint = Child(main, "EntrancePoint", Vector3.forward).transform;
		var fire = new GameObject("EntranceTeleportB");
		fire.transform.position = new Vector3(-60f, 2f, -40f);
		var templateFire = fire.AddComponent<EntranceTeleport>();
		templateFire.entranceId = 1;
		templateFire.isEntranceToBuilding = true;
		templateFire.entrancePoint = Child(fire, "EntrancePoint", Vector3.forward).transform;
		var container = new GameObject("FireExitDoorContainer");
		container.transform.position = new Vector3(20f, -200f, 5f);
		Visual(Child(container, "FireExitDoor", Vector3.zero), "ClosetRedDoor", new Vector3(1.2f, 2.2f, .2f));
		var sun = Child(environment, "Sun", new Vector3(0f, 80f, 0f)).AddComponent<Light>();
		sun.type = LightType.Directional;
		Child(environment, "Terrain", Vector3.zero).AddComponent<Terrain>();
		var wind = Child(environment, "Wind", Vector3.zero).AddComponent<AudioSource>();
		wind.loop = true;
		wind.Play();
		// Four AI nodes sit at x = 0, 20, 40 and 60, all at z = 30, each tagged OutsideAINode.
		for (int i = 0; i < 4; i++) Child(environment, "OutsideAINode", new Vector3(i * 20f, 0f, 30f)).tag = "OutsideAINode";
		new GameObject("MapPropsContainer").tag = "MapPropsContainer";
		var dungeon = new GameObject("DungeonGenerator");
		dungeon.transform.position = new Vector3(0f, -200f, 0f);
		var tile = new GameObject("Tile_Hallway");
		// The hallway tile is an inactive template under the generator: Land clones it into the
		// generated dungeon and activates the copy. Its three scrap spawns sit at x = 0, 4 and 8
		// and all share one ItemGroup.
		tile.SetActive(false);
		tile.transform.SetParent(dungeon.transform, false);
		var group = ScriptableObject.CreateInstance<ItemGroup>();
		group.name = "GeneralItemClass";
		for (int i = 0; i < 3; i++)
		{
			var spawn = Child(tile, "ScrapSpawn", new Vector3(i * 4f, 0f, 0f)).AddComponent<RandomScrapSpawn>();
			spawn.spawnableItems = group;
		}
		// Each Land builds a fresh scene and generator, so Rounds.dungeonGenerator points at the
		// one in the latest moon scene.
		Rounds.dungeonGenerator = dungeon.AddComponent<RuntimeDungeon>();
	}

	static void Visual(GameObject target, string material, Vector3 size)
	{
		var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
		cube.transform.SetParent(target.transform, false);
		cube.transform.localScale = size;
		cube.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = material + " (Instance)" };
	}

	/// <summary>The typed commands and their arguments.</summary>
	public static readonly string[] Commands = { "land SEED", "enter N", "exit N", "goto X Y Z [YAW]", "key F8|F9", "wait SECONDS", "scan", "leave", "quit" };

	/// <summary>Runs one typed command; false ends the session. A missing or malformed argument prints the command's usage.</summary>
	public bool Execute(string line)
	{
		// RemoveEmptyEntries lets runs of spaces pass, so "  land   7 " reads as land 7, and a
		// blank line returns without output.
		var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0) return true;
		string command = words[0].ToLowerInvariant();
		// A missing argument throws FormatException like a malformed one, so both end in the same
		// usage line.
		string Word(int index) => index < words.Length ? words[index] : throw new FormatException();
		// Decimal numbers always use a dot, whatever the machine's culture. Whole numbers go
		// through int.Parse with the current culture.
		float Number(int index) => float.Parse(Word(index), System.Globalization.CultureInfo.InvariantCulture);
		// Values beyond the int range throw OverflowException, which also prints the usage; for
		// example, "land 99999999999".
		int Whole(int index) => int.Parse(Word(index));
		try
		{
			switch (command)
			{
				case "land": Land(Whole(1)); break;
				case "enter": Portal(Whole(1)); break;
				// Inside portals follow the three outside ones, so exit 0 holds interact on
				// CircusPortal_3 and exit 2 on CircusPortal_5.
				case "exit": Portal(Whole(1) + 3); break;
				// The yaw is read only when a fifth word exists; words past it are ignored.
				case "goto": Goto(new Vector3(Number(1), Number(2), Number(3)), words.Length > 4 ? Number(4) : (float?)null); break;
				// Any key word but F8, in any case, presses F9: "key f8" presses F8 and "key x"
				// presses F9. One frame then passes after the press.
				case "key": Input.Press(Word(1).ToUpperInvariant() == "F8" ? KeyCode.F8 : KeyCode.F9); Engine.Frame(); break;
				case "wait": Engine.Run(Number(1)); break;
				case "scan": Scan(); break;
				case "leave": Leave(); break;
				// quit is the only case that returns false, which ends Program's read loop.
				case "quit": Quit(); return false;
				default: Output.WriteLine("Unknown command: " + words[0]); break;
			}
		}
		catch (Exception e) when (e is FormatException or OverflowException)
		{
			// For example, "enter x" prints "Usage: enter N". The catch covers only parse
			// failures, so any other exception leaves Execute.
			Output.WriteLine("Usage: " + Commands.First(c => c.StartsWith(command + " ")));
		}
		return true;
	}

	/// <summary>Routes to the moon, loads its scene, generates the level and lands, as a round does.</summary>
	public void Land(int seed)
	{
		// First throws when no extended level has the route noun "circus", and Execute does not
		// catch that exception.
		var moon = PatchedContent.ExtendedLevels.First(l => l.OverrideRouteNoun == "circus");
		Round.currentLevel = moon.SelectableLevel;
		Round.randomMapSeed = seed;
		// The ship counts as not landed while the level is built and lands only at the end of the
		// sequence.
		Round.shipHasLanded = false;
		Level = SceneManager.CreateScene(moon.SelectableLevel.sceneName);
		// New GameObjects go to the active scene, which is why the scene is made active before
		// FillScene.
		SceneManager.SetActiveScene(Level);
		FillScene(Level);
		SceneManager.RaiseLoaded(Level, LoadSceneMode.Additive);
		// The stub generator builds an empty Dungeon under the generator's own object. The
		// template tile is then cloned at its world pose into that dungeon and switched on.
		Rounds.dungeonGenerator.Generate();
		var tile = Rounds.dungeonGenerator.transform.Find("Tile_Hallway").gameObject;
		Object.Instantiate(tile, tile.transform.position, tile.transform.rotation, Rounds.dungeonGenerator.Generator.CurrentDungeon.transform).SetActive(true);
		Rounds.FinishGeneratingLevel();
		Rounds.SpawnSyncedProps();
		Rounds.SetExitIDs(Round.shipLandingPosition.position);
		Rounds.BakeDunGenNavMesh();
		Rounds.SpawnScrapInLevel();
		Round.shipHasLanded = true;
		Hud.SetClockVisible(true);
		// Frames until the game's scrap value sync, 11 s after the scrap spawned.
		Engine.Run(12f);
	}

	/// <summary>Holds interact on portal N (0-2 outside, 3-5 inside) with the local player, as InteractTrigger does.</summary>
	void Portal(int index)
	{
		// Only active portals are found, by the name CircusPortal_ plus the index. An unknown
		// index prints a message and moves no one.
		var portal = Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(p => p.name == "CircusPortal_" + index);
		if (portal == null)
		{
			Output.WriteLine("No portal " + index);
			return;
		}
		var trigger = portal.GetComponent<InteractTrigger>();
		// The three InteractTrigger events fire in order: early, then the interaction after
		// timeToHold seconds of frames, then stop. One more frame passes before the position is
		// printed.
		trigger.onInteractEarly.Invoke(Player);
		Engine.Run(trigger.timeToHold);
		trigger.onInteract.Invoke(Player);
		trigger.onStopInteract.Invoke(Player);
		Engine.Frame();
		Where();
	}

	void Goto(Vector3 position, float? yaw)
	{
		Player.transform.position = position;
		if (yaw.HasValue) Player.transform.rotation = Quaternion.Euler(0f, yaw.Value, 0f);
		Engine.Frame();
		Where();
	}

	/// <summary>
	/// Printed after each move: the position with the inside and death flags.
	/// </summary>
	void Where() => Output.WriteLine("Player at " + Player.transform.position + " inside=" + Player.isInsideFactory + " dead=" + Player.isPlayerDead);

	void Scan()
	{
		// HUDManager counts playerPingingScan down each frame and adds nodes to scanNodes only
		// while it is zero or more. The ping and the 0.3 s run therefore cover the same window.
		Hud.playerPingingScan = .3f;
		Engine.Run(.3f);
		// A node's subText is appended after " / " only when it is not empty.
		foreach (var node in Hud.scanNodes) Output.WriteLine("Scanned " + node.headerText + (string.IsNullOrEmpty(node.subText) ? "" : " / " + node.subText));
		if (Hud.scanNodes.Count == 0) Output.WriteLine("Scanned nothing");
	}

	/// <summary>Takes off: the moon's scene unloads.</summary>
	public void Leave()
	{
		Round.shipHasLanded = false;
		// The player is marked outside and put back at the ship's landing position before the
		// scene goes.
		Player.isInsideFactory = false;
		Player.transform.position = Round.shipLandingPosition.position;
		if (Level.isLoaded) SceneManager.UnloadScene(Level);
		Engine.Frame();
	}

	void Quit()
	{
		Engine.Quit();
		// GetPatchInfo gives null for a method with no patches, hence the empty fallback and
		// "none". Otherwise the Harmony ids of every owner are joined with commas.
		var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "Awake"))?.Owners ?? (IEnumerable<string>)Array.Empty<string>();
		Output.WriteLine("StartOfRound.Awake patched by: " + (owners.Any() ? string.Join(",", owners) : "none"));
	}
}
