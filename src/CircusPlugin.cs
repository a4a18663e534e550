/*
 * Registers a custom moon with LethalLevelLoader, cloned from a loaded level. When that moon's
 * scene loads, it hides the scene's own content and builds a procedural fairground exterior, a
 * multi-floor hedge-maze interior and six networked portals that link the two. All state is static
 * and shared. BuildExterior creates ExteriorRoot. ReplaceDungeon creates MazeRoot and fills
 * DoorPositions and Arrivals through SetDoorLocations, which SpawnProps then needs. BakeInterior
 * builds the maze navigation. SceneUnloaded clears this state so the next visit rebuilds it.
 * TickGameplay drives animation, camera occlusion overrides and host test keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using SylaRa.Audio;
using LethalLevelLoader;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CircusLabyrinth
{
	/// <summary>
	/// Keeps its working state in static fields, so static callbacks, coroutines and the runtime
	/// host component can reach it without holding the plugin instance.
	/// </summary>
	[BepInPlugin(Guid, "Circus Labyrinth", "0.14.3")]
	[BepInDependency("SylaRa.JackSkellington", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("imabatby.lethallevelloader")]
	public sealed class CircusPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Also used as the Harmony id, so Shutdown's UnpatchID removes only the patches applied in
		/// Awake.
		/// </summary>
		public const string Guid = "SylaRa.CircusLabyrinth";
		internal static CircusPlugin Instance;
		internal static CircusRuntime Runtime;
		internal static ManualLogSource Log;
		internal static SelectableLevel Moon;
		/// <summary>
		/// The interior root is placed here with identity rotation and unit scale. Because of that,
		/// adding this offset to a local maze position from StackCell gives its world position, as
		/// SetDoorLocations and Report do.
		/// </summary>
		internal static readonly Vector3 MazeOffset = CircusGeometry.MazeOrigin;
		internal static GameObject ExteriorRoot, MazeRoot;
		internal static CircusGeometry Exterior, Interior;
		internal static MazeLayout Layout;
		internal static MazeStack Stack;
		/// <summary>
		/// Indices 0 to 2 are the exterior main, carousel and wheel doors, and 3 to 5 the interior
		/// doors in the same order. Index i % 3 is the shared entrance id, so 0 pairs with 3, 1
		/// with 4 and 2 with 5.
		/// </summary>
		internal static readonly Vector3[] DoorPositions = new Vector3[6];
		internal static readonly Vector3[] Arrivals = new Vector3[6];
		internal static ConfigEntry<int> RoutePrice;
		internal static ConfigEntry<float> MusicVolume;
		internal static ConfigEntry<string> MusicFile;
		internal static ConfigEntry<bool> Flicker;
		internal static ConfigEntry<bool> TestMode;
		internal static Vector3 ExteriorOffset;
		/// <summary>
		/// The scene's own entrances stay active until all six CircusPortal objects are spawned.
		/// RetireTemplateEntrancesIfReady then disables them and empties this list.
		/// </summary>
		private static List<EntranceTeleport> templateEntrances = new List<EntranceTeleport>();
		internal static Sprite Hand;
		/// <summary>
		/// Holds each camera's useOcclusionCulling as first seen, so RestoreCameras can put back
		/// the original value after TickGameplay has forced it off.
		/// </summary>
		private static Dictionary<Camera, bool> cameraCulling = new Dictionary<Camera, bool>();
		/// <summary>
		/// The scene's lights outside the dungeon roots. They are captured so TickGameplay can keep
		/// switching them off if anything re-enables them.
		/// </summary>
		private static Light[] templateLights = Array.Empty<Light>();
		private static Transform nativeEmergencyVisual;
		private static ExtendedLevel extendedMoon;
		private static bool moonConfigured;
		private static bool hadCulling;
		/// <summary>
		/// Next unscaled time at which TickGameplay re-disables templateLights; it is pushed 0.3 s
		/// ahead each time.
		/// </summary>
		private static float nextSceneGuard;
		private static int testIndex;
		/// <summary>
		/// Searches every transform under the scene roots, inactive ones included, for the first
		/// object named FireExitDoorContainer with a mesh renderer whose material name starts with
		/// ClosetRedDoor. If none matches, the field stays null and InstallDoorVisual falls back to
		/// a generated door for interior emergency portals.
		/// </summary>
		private static void CaptureNativeDoorVisuals(GameObject[] roots)
		{
			nativeEmergencyVisual = roots.SelectMany(r =>
					r.GetComponentsInChildren<Transform>(true))
				.FirstOrDefault(t => t.gameObject.name ==
					"FireExitDoorContainer" &&
					t.GetComponentsInChildren<MeshRenderer>(true)
						.Any(r => r.sharedMaterials.Any(m =>
							m != null &&
							m.name.StartsWith("ClosetRedDoor"))));
			if (nativeEmergencyVisual != null)
			{
				Log.LogInfo("CIRCUS_NATIVE_FIRE_EXIT_SOURCE " +
					nativeEmergencyVisual.name);
			}
		}

		/// <summary>
		/// Hides the portal's own renderers and builds a CircusNativeDoorVisual child in their
		/// place. Interior emergency portals copy the captured fire-exit container, and main
		/// portals (ids 0 and 3) copy the template entrance's animated door. Exterior emergency
		/// portals, or any case whose source is missing, get a door generated by CircusGeometry.
		/// </summary>
		private static void InstallDoorVisual(
			EntranceTeleport portal,
			bool main)
		{
			// ConfigurePortal can run twice for one portal, once before spawn and again from
			// ConfigurePortalAfterSpawn. This check keeps the second run from hiding the copy or
			// stacking a second visual.
			if (portal.transform
				.Find("CircusNativeDoorVisual") != null)
			{
				return;
			}
			foreach (var renderer in portal
				.GetComponentsInChildren<Renderer>(true))
			{
				renderer.enabled = false;
			}
			var root = new GameObject("CircusNativeDoorVisual");
			root.transform.SetParent(portal.transform, false);
			// Found only while templateEntrances still holds the scene's entrances, since
			// RetireTemplateEntrancesIfReady empties that list.
			var nativeMain = templateEntrances.FirstOrDefault(p =>
					p != null && p.entranceId == 0 &&
					p.isEntranceToBuilding &&
					p.thisEntranceAnimator != null);
			// isEntranceToBuilding is false only for the interior portals 3 to 5, and main is
			// false for 4 and 5. So only those two interior emergency portals take this branch.
			if (!main && !portal.isEntranceToBuilding &&
				nativeEmergencyVisual != null)
			{
				CopyVisualHierarchy(nativeEmergencyVisual, root.transform);
				// The hierarchy copy keeps only local transforms, so the source's world scale is
				// applied to the root before measuring.
				root.transform.localScale =
					nativeEmergencyVisual.lossyScale;
				var native = VisualBounds(root.transform,
					portal.transform);
				// If the copy is deeper than it is wide, it is turned 90 degrees so its broad face
				// runs along the portal's X axis, the axis ConfigurePortal uses for the collider
				// width.
				if (native.size.z > native.size.x)
				{
					root.transform.localRotation = Quaternion.Euler(0f,
						-90f, 0f);
					native = VisualBounds(root.transform,
						portal.transform);
				}
				// Fits the door into the 2.1 by 3.3 emergency collider set in ConfigurePortal. For
				// bounds 1.1 tall and 1.4 wide, 3.3/1.1 = 3 and 2.1/1.4 = 1.5, so fit is 1.5 and
				// width is the limit. The 0.1 floor prevents division by zero when VisualBounds
				// finds no mesh and returns zero size.
				float fit = Mathf.Min(3.3f /
					Mathf.Max(0.1f, native.size.y),
					2.1f / Mathf.Max(0.1f, native.size.x));
				root.transform.localScale *= fit;
				// Bounds were measured with the root at the portal origin. Shifting by the scaled
				// centre and minimum therefore centres the door on X and Z and stands its base on
				// the portal's origin.
				root.transform.localPosition = new Vector3(
					-native.center.x * fit,
					-native.min.y * fit,
					-native.center.z * fit);
				Log.LogInfo("CIRCUS_NATIVE_FIRE_EXIT_VISUAL " +
					portal.name + " source=" +
					nativeEmergencyVisual.name + " meshes=" +
					root.GetComponentsInChildren<Renderer>()
						.Length);
				return;
			}
			if (main && nativeMain != null)
			{
				CopyVisualHierarchy(nativeMain.thisEntranceAnimator
					.transform, root.transform);
				root.transform.localRotation = Quaternion.identity;
				root.transform.localScale =
					nativeMain.thisEntranceAnimator.transform.lossyScale;
				var nativeRenderers = root
					.GetComponentsInChildren<Renderer>();
				if (nativeRenderers.Length != 0)
				{
					Bounds bounds = default;
					bool first = true;
					foreach (var nativeRenderer in nativeRenderers)
					{
						// Renderer.bounds is a world-space box. Its eight corners are taken into
						// portal space and merged. The first flag seeds the box from the first
						// corner so that the origin is not swallowed into it.
						var b = nativeRenderer.bounds;
						for (int ix = -1; ix <= 1; ix += 2)
						{
							for (int iy = -1; iy <= 1; iy += 2)
							{
								for (int iz = -1; iz <= 1; iz += 2)
								{
									Vector3 corner = portal.transform
										.InverseTransformPoint(
											b.center + Vector3.Scale(
												b.extents,
												new Vector3(ix,
													iy, iz)));
									if (first)
									{
										bounds = new Bounds(corner,
											Vector3.zero);
										first = false;
									}
									else bounds.Encapsulate(corner);
								}
							}
						}
						nativeRenderer.enabled = true;
						// These copies stay visible regardless of dynamic occlusion, matching the
						// occlusion culling that BuildExterior and TickGameplay turn off.
						nativeRenderer.allowOcclusionWhenDynamic = false;
					}
					// Fits the main door into the 4.2 by 3.3 main collider, with 3.45 allowed for
					// height. For bounds 2.3 tall and 2.0 wide, 3.45/2.3 = 1.5 and 4.2/2.0 = 2.1,
					// so scale is 1.5.
					float scale = Mathf.Min(3.45f /
						Mathf.Max(0.1f, bounds.size.y),
						4.2f / Mathf.Max(0.1f, bounds.size.x));
					root.transform.localScale *= scale;
					root.transform.localPosition = new Vector3(
						-bounds.center.x * scale,
						-bounds.min.y * scale,
						-bounds.center.z * scale);
				}
				// The copied root carries an Animator when the source animator's object had one,
				// so the portal's open and close calls animate the copy. Rebind binds it to the
				// new hierarchy.
				portal.thisEntranceAnimator = root
					.GetComponent<Animator>();
				if (portal.thisEntranceAnimator != null)
				{
					portal.thisEntranceAnimator.Rebind();
				}
				Log.LogInfo("CIRCUS_NATIVE_MAIN_VISUAL " +
					portal.name + " source=" +
					nativeMain.thisEntranceAnimator.name +
					" meshes=" + nativeRenderers.Length);
				return;
			}
			// Fallback door built at the portal origin, using the same build-then-Flush order as
			// the exterior and interior geometry.
			var g = new CircusGeometry(root.transform, true);
			g.ExitDoor(Vector3.zero, "", 0f);
			g.Flush();
			// Only main and interior portals warn here. Exterior emergency portals always reach
			// this facade, so no warning is logged for them.
			if (main)
			{
				Log.LogWarning("Native scene main-door Animator was " +
					"unavailable; functional native A entrance uses a " +
					"temporary facade.");
			}
			else if (!portal.isEntranceToBuilding)
			{
				Log.LogWarning("Native scene fire-exit visual " +
					"unavailable; keeping a functional emergency " +
					"facade.");
			}
		}
		/// <summary>
		/// Returns a box in space's local coordinates that encloses the eight local-bounds corners
		/// of every rendered mesh under root, inactive ones included, each carried through its own
		/// transform. If no mesh qualifies, it returns the default zero-size box at the origin.
		/// </summary>
		private static Bounds VisualBounds(Transform root,
			Transform space)
		{
			Bounds result = default;
			bool first = true;
			foreach (var filter in root.GetComponentsInChildren<MeshFilter>(
				true))
			{
				if (filter.sharedMesh == null || filter.GetComponent<
					MeshRenderer>() == null)
				{
					continue;
				}
				var b = filter.sharedMesh.bounds;
				for (int ix = -1; ix <= 1; ix += 2)
				{
					for (int iy = -1; iy <= 1; iy += 2)
					{
						for (int iz = -1; iz <= 1; iz += 2)
						{
							var corner = space.InverseTransformPoint(
								filter.transform.TransformPoint(
									b.center + Vector3.Scale(
										b.extents,
										new Vector3(ix, iy, iz))));
							if (first)
							{
								result = new Bounds(corner,
									Vector3.zero);
								first = false;
							}
							else result.Encapsulate(corner);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Recursively rebuilds only meshes, materials and animator controllers from source under
		/// target, copying each child's local position, rotation and scale. Colliders and scripts
		/// are not copied. The caller sets target's own transform.
		/// </summary>
		private static void CopyVisualHierarchy(Transform source,
			Transform target)
		{
			var filter = source.GetComponent<MeshFilter>();
			var renderer = source.GetComponent<MeshRenderer>();
			if (filter != null && renderer != null)
			{
				// Copied mesh objects go on layer 8, the same layer that Bake's layerMask selects.
				target.gameObject.layer = 8;
				var f = target.gameObject.AddComponent<MeshFilter>();
				f.sharedMesh = filter.sharedMesh;
				var r = target.gameObject.AddComponent<MeshRenderer>();
				r.sharedMaterials = renderer.sharedMaterials;
				r.allowOcclusionWhenDynamic = false;
			}
			var sourceAnimator = source.GetComponent<Animator>();
			if (sourceAnimator != null)
			{
				var animator = target.gameObject.AddComponent<Animator>();
				animator.runtimeAnimatorController =
					sourceAnimator.runtimeAnimatorController;
				// AlwaysAnimate keeps the door animation running even when no camera sees the
				// copy.
				animator.cullingMode =
					AnimatorCullingMode.AlwaysAnimate;
			}
			foreach (Transform child in source)
			{
				var copy = new GameObject(child.name).transform;
				copy.SetParent(target, false);
				copy.localPosition = child.localPosition;
				copy.localRotation = child.localRotation;
				copy.localScale = child.localScale;
				CopyVisualHierarchy(child, copy);
			}
		}

		/// <summary>
		/// Compares the exact planet name set in ConfigureMoonCore. Scene building, deferred portal
		/// setup and the per-frame work all check it.
		/// </summary>
		internal static bool Active =>
			StartOfRound.Instance != null &&
			StartOfRound.Instance.currentLevel != null &&
			StartOfRound.Instance.currentLevel.PlanetName == "77 Circus Labyrinth";

		/// <summary>
		/// Order matters here: Log is assigned before anything logs, and the LethalLevelLoader and
		/// scene hooks are registered before content setup. The runtime host is hidden, never saved
		/// and kept across scene loads, so its coroutines and ticks survive level changes. Each
		/// content initializer receives the folder that holds the plugin assembly.
		/// </summary>
		private void Awake()
		{
			Instance = this;
			Log = Logger;
			ProtectedAudio.Initialize(message => Log.LogWarning(message));
			CircusDiagnostics.Write("AWAKE", "pluginObject=" +
				gameObject.name + ", scene=" +
				gameObject.scene.name + ", active=" +
				gameObject.activeInHierarchy);
			// Read once in ConfigureMoonCore, so a changed value takes effect only on the next
			// registration.
			RoutePrice = Config.Bind("Moon", "RoutePrice", 0, "Travel cost. Free while testing the first playable build.");
			MusicVolume = Config.Bind("Audio", "MusicVolume", 0.22f, new ConfigDescription("Map soundtrack volume.", new AcceptableValueRange<float>(0f, 1f)));
			MusicFile = Config.Bind("Audio", "MusicFile", "audio/night-at-the-carnival.ogg", "Local OGG, WAV or MP3, relative to CircusLabyrinth.dll or an absolute path. Missing or invalid files use the original calliope fallback.");
			Flicker = Config.Bind("Visuals", "FlickeringLamps", true, "Occasional short streetlamp flickers.");
			TestMode = Config.Bind("Testing", "EnableTestControls", false, "F8: cycle entrance locations for local testing on the host. F9: report navigation and portal health.");
			LethalLevelLoader.Plugin.onBeforeSetup += ConfigureMoon;
			LethalLevelLoader.Plugin.onSetupComplete += ReportRegistration;
			SceneManager.sceneLoaded += SceneLoaded;
			SceneManager.sceneUnloaded += SceneUnloaded;
			// Patches every Harmony class in this assembly under Guid, which Shutdown later
			// removes as a group.
			Harmony.CreateAndPatchAll(typeof(CircusPlugin).Assembly, Guid);
			var host = new GameObject("CircusLabyrinth_Runtime");
			host.hideFlags = HideFlags.HideAndDontSave;
			Object.DontDestroyOnLoad(host);
			Runtime = host.AddComponent<CircusRuntime>();
			CircusGeometry.TextureDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "textures");
			CircusCharacterAssets.Initialize(System.IO.Path.GetDirectoryName(Info.Location));
			CircusScrap.Initialize(System.IO.Path.GetDirectoryName(Info.Location));
			CircusDiagnostics.StartWatcher(this);
			CircusDiagnostics.Audit("AWAKE_PATCHED");
			RegisterContentEarly();
			CircusSoundtrack.Initialize(Runtime, System.IO.Path.GetDirectoryName(Info.Location));
			CircusAmbience.Initialize(Runtime, System.IO.Path.GetDirectoryName(Info.Location));
			CircusHedgeAmbience.Initialize(Runtime, System.IO.Path.GetDirectoryName(Info.Location));
			CircusCaine.Initialize(Runtime, System.IO.Path.GetDirectoryName(Info.Location));
			Log.LogInfo("Circus Labyrinth 0.14.3 loaded. Complete selected soundtrack, laughter, hedge and Caine audio bundled with isolated sources.");
		}

		/// <summary>
		/// Only logs. Teardown of hooks, patches and subsystems is in Shutdown.
		/// </summary>
		private void OnDestroy()
		{
			CircusDiagnostics.Write("BOOTSTRAP_DESTROY",
				"protectedRuntimeAlive=" +
				(Runtime != null).ToString());
		}

		/// <summary>
		/// Reverses Awake's subscriptions and patches, then stops loading, disposes or ends each
		/// subsystem and restores camera culling. Unlike SceneUnloaded, it leaves the geometry,
		/// layout and root fields as they are.
		/// </summary>
		internal static void Shutdown()
		{
			LethalLevelLoader.Plugin.onBeforeSetup -= ConfigureMoon;
			LethalLevelLoader.Plugin.onSetupComplete -= ReportRegistration;
			SceneManager.sceneLoaded -= SceneLoaded;
			SceneManager.sceneUnloaded -= SceneUnloaded;
			Harmony.UnpatchID(Guid);
			CircusLoading.Stop();
			CircusSoundtrack.Dispose();
			CircusAmbience.Dispose();
			CircusHedgeAmbience.Dispose();
			CircusCaine.Dispose();
			CircusHazards.Dispose();
			CircusParkourRewards.EndVisit();
			CircusMobBridge.EndVisit();
			CircusSlides.EndVisit();
			CircusCharacterAssets.Dispose();
			CircusScanNodes.EndVisit();
			CircusScrap.Dispose();
			RestoreCameras();
		}

		/// <summary>
		/// Registers the mod with no content at startup. The moon itself is registered by
		/// ConfigureMoonCore once level assets are loaded.
		/// </summary>
		private static void RegisterContentEarly()
		{
			PatchedContent.RegisterExtendedMod(ExtendedMod.Create(
				"Circus Labyrinth", "SylaRa"));
			Log.LogInfo("Circus empty content container registered; awaiting the lobby's planet assets.");
		}

		private static void ConfigureMoon()
		{
			// Passing null makes ConfigureMoonCore search every loaded SelectableLevel asset.
			ConfigureFrom(null);
		}
		/// <summary>
		/// moonConfigured is set only at the end of a successful ConfigureMoonCore. A thrown error
		/// is logged and leaves the flag false, so a later call can try again, while repeat calls
		/// after success return at once.
		/// </summary>
		internal static void ConfigureFrom(SelectableLevel[] loadedLevels)
		{
			CircusDiagnostics.Write("CONFIGURE_ENTER",
				"configured=" + moonConfigured +
				" levels=" + (loadedLevels == null ? -1 :
					loadedLevels.Length));
			if (moonConfigured)
			{
				return;
			}
			try
			{
				ConfigureMoonCore(loadedLevels);
			}
			catch (Exception exception)
			{
				Log.LogError("CIRCUS_REGISTRATION_FAILED: " + exception);
			}
		}
		private static void ConfigureMoonCore(
			SelectableLevel[] loadedLevels)
		{
			// The template is the first level whose planet name contains Experimentation. The
			// clone keeps its scene name and every field not overwritten below.
			var experimentation = (loadedLevels ?? Resources.FindObjectsOfTypeAll<SelectableLevel>()).FirstOrDefault(
				l =>
					l.PlanetName != null &&
					l.PlanetName.Contains("Experimentation"));
			if (experimentation == null)
			{
				Log.LogError("Cannot register Circus: Experimentation template missing.");
				return;
			}
			var sourceAnimator = experimentation.planetPrefab != null
				? experimentation.planetPrefab.GetComponent<Animator>()
				: null;
			// Fails early when the template planet has no usable Animator controller, so
			// ConfigureFrom logs the failure and registration is not marked complete.
			if (sourceAnimator == null ||
				sourceAnimator.runtimeAnimatorController == null)
			{
				throw new InvalidOperationException("The loaded " +
					"Experimentation planet prefab or its Animator " +
					"controller is missing.");
			}
			// Instantiate gives a separate level object, so the assignments below leave the
			// template level unchanged. The scrap list is copied into a new list for the same
			// reason.
			Moon = Instantiate(experimentation);
			Moon.name = "CircusLabyrinthLevel";
			Moon.PlanetName = "77 Circus Labyrinth";
			Moon.LevelDescription = "CIRCUS LABYRINTH\nAn abandoned island fairground. The clown's mouth leads into a night-time hedge maze.\nEmergency exits: carousel and Ferris wheel. All three entrances are connected.\nThe paths change on every landing.\n";
			Moon.riskLevel = "A";
			Moon.factorySizeMultiplier = experimentation.factorySizeMultiplier;
			Moon.minScrap = 24;
			Moon.maxScrap = 35;
			Moon.minTotalScrapValue = 450;
			Moon.maxTotalScrapValue = 900;
			Moon.spawnableScrap = new List<SpawnableItemWithRarity>(experimentation.spawnableScrap);
			// Inside and daytime spawns are emptied and their power caps set to 0, with
			// constant-zero spawn curves below. Only the eyeless dog spawns outside, at rarity
			// 100, up to an outside power of 6.
			Moon.Enemies = new List<SpawnableEnemyWithRarity>();
			// Scans every level's outside enemy list for an enemy prefab with a MouthDogAI
			// component. If none is loaded, it throws and nothing is registered.
			var eyeless = (loadedLevels ?? Resources.FindObjectsOfTypeAll<SelectableLevel>()).SelectMany(l => l.OutsideEnemies)
				.Select(e => e.enemyType).FirstOrDefault(e => e != null && e.enemyPrefab != null &&
				e.enemyPrefab.GetComponent<MouthDogAI>() != null);
			if (eyeless == null)
			{
				throw new InvalidOperationException("The native Eyeless Dog enemy prefab was not loaded.");
			}
			Moon.OutsideEnemies = new List<SpawnableEnemyWithRarity> {
				new SpawnableEnemyWithRarity(eyeless, 100)
			};
			Moon.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
			Moon.maxEnemyPowerCount = 0;
			Moon.maxDaytimeEnemyPowerCount = 0;
			Moon.maxOutsideEnemyPowerCount = 6;
			Moon.enemySpawnChanceThroughoutDay = AnimationCurve.Constant(
				0f, 1f, 0f);
			Moon.daytimeEnemySpawnChanceThroughDay = AnimationCurve.Constant(
				0f, 1f, 0f);
			Log.LogInfo("CIRCUS_ENEMIES outside=" + eyeless.enemyName + " only; inside=0 daytime=0.");
			Moon.spawnableOutsideObjects = Array.Empty<SpawnableOutsideObjectWithRarity>();
			Moon.spawnableMapObjects = Array.Empty<SpawnableMapObject>();
			Moon.indoorMapHazards = Array.Empty<IndoorMapHazard>();
			Moon.canSpawnMold = false;
			Moon.moldSpreadIterations = 0;
			Moon.moldStartPosition = -1;
			Moon.randomWeathers = Array.Empty<RandomWeatherWithVariables>();
			Moon.overrideWeather = true;
			Moon.overrideWeatherType = unchecked((LevelWeatherType)(-1));
			Moon.currentWeather = unchecked((LevelWeatherType)(-1));
			// A single flow entry with id 0 and rarity 100. The generated dungeon only serves as a
			// scaffold that ReplaceDungeon hides and replaces.
			Moon.dungeonFlowTypes = new[] { new IntWithRarity(0, 100, null) };
			extendedMoon = ScriptableObject.CreateInstance<ExtendedLevel>();
			extendedMoon.name = "CircusLabyrinthExtendedLevel";
			extendedMoon.SelectableLevel = Moon;
			extendedMoon.RoutePrice = RoutePrice.Value;
			extendedMoon.OverrideRouteNoun = "circus";
			// Dynamic risk assignment is overridden, so the "A" risk level set above is the one
			// shown.
			extendedMoon.OverrideDynamicRiskLevelAssignment = true;
			extendedMoon.IsRouteHidden = false;
			extendedMoon.IsRouteLocked = false;
			extendedMoon.OverrideCameraFarPlaneDistanceOutside = 750f;
			extendedMoon.GenerateAutomaticConfigurationOptions = false;
			// A second RegisterExtendedMod call, this time carrying the moon, after the empty
			// container from RegisterContentEarly.
			PatchedContent.RegisterExtendedMod(ExtendedMod.Create(
				"Circus Labyrinth", "SylaRa", new ExtendedContent[] { extendedMoon }));
			moonConfigured = true;
			Log.LogInfo("Registered 77 Circus Labyrinth. Terminal: route circus. Base scene: " + Moon.sceneName);
		}

		private static void ReportRegistration()
		{
			CircusDiagnostics.Audit("SETUP_COMPLETE");
			// Confirms by reference that the exact ExtendedLevel built here appears in
			// LethalLevelLoader's catalogue.
			var registered = PatchedContent.ExtendedLevels.Any(
				l => l == extendedMoon);
			Log.LogInfo("CIRCUS_CATALOGUE registered=" +
				registered + " configured=" +
				moonConfigured +
				". Use ROUTE CIRCUS in the terminal.");
		}

		private static void SceneLoaded(Scene scene, LoadSceneMode mode)
		{
			CircusDiagnostics.Write("PLUGIN_SCENE", scene.name + " mode=" + mode);
			// Only the moon's own scene, loaded while the current level is this moon, triggers the
			// build. Errors are logged rather than thrown, so the rest of the scene load
			// continues.
			if (!Active || Moon == null || scene.name != Moon.sceneName)
			{
				return;
			}
			try
			{
				BuildExterior(scene);
			}
			catch (Exception exception)
			{
				Log.LogError("Exterior generation failed: " + exception);
			}
		}

		/// <summary>
		/// Clears per-visit state when the moon's scene unloads. It stops loading, drops template
		/// references, restores cameras and the occlusion culler, and ends every subsystem. Finally
		/// it nulls the geometry and roots so the guards in BuildExterior and ReplaceDungeon
		/// rebuild them on the next visit. It does not check Active, since the current level may
		/// already have changed.
		/// </summary>
		private static void SceneUnloaded(Scene scene)
		{
			if (Moon == null || scene.name != Moon.sceneName)
			{
				return;
			}
			CircusLoading.Stop();
			templateEntrances.Clear();
			nativeEmergencyVisual = null;
			templateLights = Array.Empty<Light>();
			RestoreCameras();
			CircusSoundtrack.EndVisit();
			CircusAmbience.EndVisit();
			CircusHedgeAmbience.EndVisit();
			CircusCaine.EndVisit();
			if (StartOfRound.Instance != null &&
				StartOfRound.Instance.occlusionCuller != null)
			{
				// Puts back the culler state saved in BuildExterior before it was disabled.
				StartOfRound.Instance.occlusionCuller.enabled = hadCulling;
			}
			CircusHazards.EndVisit();
			CircusParkourRewards.EndVisit();
			CircusMobBridge.EndVisit();
			CircusSlides.EndVisit();
			CircusCharacterAssets.EndVisit();
			CircusScanNodes.EndVisit();
			Exterior = null;
			Interior = null;
			Layout = null;
			Stack = null;
			ExteriorRoot = MazeRoot = null;
		}

		private static void BuildExterior(Scene scene)
		{
			// Runs once per visit. ReplaceDungeon can also call it, and the root survives until
			// SceneUnloaded.
			if (ExteriorRoot != null)
			{
				return;
			}
			var ship = StartOfRound.Instance.shipLandingPosition.position;
			float ground = ship.y;
			// Probes for ground from 25 above the landing point down to 100, ignoring triggers. It
			// keeps only hits in this scene on upward-facing surfaces (normal y above 0.7) no
			// higher than 1 above the ship, and takes the highest. With the ship at 2.5 and hits
			// at 3.0 and -1.5, ground is 3.0. With no hits, ground stays at ship height.
			var exteriorHits = Physics.RaycastAll(ship + Vector3.up * 25f, Vector3.down, 100f, ~0, QueryTriggerInteraction.Ignore)
				.Where(h => h.collider.gameObject.scene == scene &&
					h.normal.y > .7f && h.point.y <= ship.y + 1f)
				.OrderByDescending(h => h.point.y).ToArray();
			if (exteriorHits.Length > 0) ground = exteriorHits[0].point.y;
			Log.LogInfo("Circus scene loaded. Ship landing=" + ship + "; ground=" + ground + "; original scene=" + scene.name);
			var roots = scene.GetRootGameObjects();
			CaptureNativeDoorVisuals(roots);
			// Lights are captured before the loop below disables them. Dungeon roots are skipped
			// here just as they are there.
			templateLights = roots.Where(r =>
					r.GetComponentInChildren<RuntimeDungeon>(true) == null)
				.SelectMany(r => r.GetComponentsInChildren<Light>(true))
				.ToArray();
			// Writes each root's name and position to a text file in the plugins folder.
			File.WriteAllLines(Path.Combine(BepInEx.Paths.PluginPath, "CircusLabyrinth-scene.txt"), roots.Select(r => r.name + " " + r.transform.position));
			foreach (var portal in Object.FindObjectsOfType<EntranceTeleport>())
			{
				if (portal.gameObject.scene != scene)
				{
					continue;
				}
				// The first scene entrance with an InteractTrigger supplies the hover icon that
				// ConfigurePortal reuses.
				if (Hand == null && portal.GetComponent<InteractTrigger>() != null) Hand = portal.GetComponent<InteractTrigger>().hoverIcon;
				templateEntrances.Add(portal);
			}
			foreach (var r in roots)
			{
				// Roots holding the RuntimeDungeon stay intact because dungeon generation still
				// runs from them. Every other root is made invisible, non-colliding and silent.
				if (r.GetComponentInChildren<RuntimeDungeon>(true) != null) continue;
				foreach (var renderer in r.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
				foreach (var collider in r.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
				foreach (var terrain in r.GetComponentsInChildren<Terrain>(true))
				{
					terrain.drawHeightmap = false;
					terrain.drawTreesAndFoliage = false;
				}
				foreach (var light in r.GetComponentsInChildren<Light>(true)) light.enabled = false;
				foreach (var volume in r.GetComponentsInChildren<LocalVolumetricFog>(true)) volume.enabled = false;
				foreach (var source in r.GetComponentsInChildren<AudioSource>(true))
				{
					source.Stop();
					source.enabled = false;
				}
				foreach (var node in r.GetComponentsInChildren<Transform>(true))
				{
					// The old outside nodes are untagged so only the MakeNode objects created
					// below carry the OutsideAINode tag.
					if (node.CompareTag("OutsideAINode")) node.gameObject.tag = "Untagged";
				}
			}
			// Drops all existing navigation data, so only the surfaces baked by Bake remain.
			NavMesh.RemoveAllNavMeshData();
			ExteriorRoot = new GameObject("CircusLabyrinth_Exterior");
			SceneManager.MoveGameObjectToScene(ExteriorRoot, scene);
			var native = StartOfRound.Instance;
			// Used only in the log line below.
			var nativeExit = native.shipLandingPosition.rotation * Vector3.left;
			nativeExit.y = 0;
			var landingOrientation =
				CircusGeometry.LandingOrientation(
					native.shipLandingPosition.rotation);
			// Chosen so that offset + orientation * CircusGeometry.Ship equals (ship.x, ground,
			// ship.z), which puts the layout's ship point under the landed ship.
			ExteriorOffset = new Vector3(ship.x, ground, ship.z) -
				landingOrientation * CircusGeometry.Ship;
			ExteriorRoot.transform.position = ExteriorOffset;
			ExteriorRoot.transform.rotation = landingOrientation;
			Log.LogInfo("CIRCUS_SHIP_PATH landingFrame=True doorNormalLocal=-X exitDirection=" + nativeExit.normalized + " mapYaw=" + landingOrientation.eulerAngles.y);
			// Each ambience system receives the round's map seed.
			CircusSoundtrack.BeginVisit(native.randomMapSeed);
			CircusAmbience.BeginVisit(native.randomMapSeed);
			CircusHedgeAmbience.BeginVisit(native.randomMapSeed);
			Exterior = new CircusGeometry(ExteriorRoot.transform, true);
			Exterior.BuildExterior();
			Exterior.Flush();
			for (int i = 0; i < Exterior.OutsideNodes.Count; i++) MakeNode("OutsideAINode", ExteriorRoot.transform, Exterior.OutsideNodes[i]);
			// Leaves one object with the MapPropsContainer tag, so the lookup in SpawnProps finds
			// this new container.
			var old = GameObject.FindGameObjectWithTag("MapPropsContainer");
			if (old != null)
			{
				old.tag = "Untagged";
			}
			var propContainer = new GameObject("Circus_MapProps");
			propContainer.tag = "MapPropsContainer";
			SceneManager.MoveGameObjectToScene(propContainer, scene);
			var rm = RoundManager.Instance;
			// Clears the cached node arrays before calling GetOutsideAINodes, so the lookup does
			// not reuse arrays from the hidden scene.
			rm.outsideAINodes = null;
			rm.outsideAIWaterNodes = null;
			rm.GetOutsideAINodes(true);
			// Baked after Flush because the bake collects physics colliders under the root.
			Bake(ExteriorRoot);
			if (StartOfRound.Instance.occlusionCuller != null)
			{
				// Saves the culler's state so SceneUnloaded can restore it.
				hadCulling = StartOfRound.Instance.occlusionCuller.enabled;
				StartOfRound.Instance.occlusionCuller.enabled = false;
			}
			ExteriorRoot.AddComponent<CircusAtmosphere>().Initialize(Exterior, false);
			Log.LogInfo("Circus exterior built: clown entrance, carousel, Ferris wheel, fence, island and " + Exterior.OutsideNodes.Count + " AI nodes.");
			Log.LogInfo("CIRCUS_EXTERIOR_DETAIL mountains=" + Exterior.MountainSegments + " horrorScenes=" + Exterior.HorrorScenes + " pines=" + Exterior.Pines + " caravans=" + Exterior.Caravans + " marketStalls=" + Exterior.MarketStalls + " mummies=" + Exterior.MummyRoutes.Count + " wavingClowns=" + Exterior.ClownRiders + " boardPanels=" + Exterior.PrintedPanels + " image=circus-night-overview-v040.png.");
			Log.LogInfo("CIRCUS_CHARACTERS importedActors=" +
				CircusCharacterAssets.ActorCount + "; riders=" +
				"14 walkingClowns=" + Exterior.ClownRoutes.Count + " " +
				"mummies=6; harmless NPC bodies=" +
				Object.FindObjectsOfType<CircusHarmlessMob>().Length +
				" with red scan nodes.");
			// The ship-to-gate figure is measured in layout space from CircusGeometry.Ship to a
			// fixed point 53 units along negative Z.
			Log.LogInfo("CIRCUS_SCENERY booths=" + Exterior.Booths + "; grass=" + Exterior.GrassClumps + "; pumpkins=" + Exterior.Pumpkins + "; bodies=" + Exterior.Corpses + "; wallEyes=" + Exterior.EyePairs + "; lamps=" + Exterior.Lamps.Count + "; shipToGate=" + Vector3.Distance(CircusGeometry.Ship, new Vector3(0f, 0f, -53f)).ToString("F0") + "m.");
			Log.LogInfo("CIRCUS_SCENE_ENTRANCES active=" +
				templateEntrances.Count(p => p != null &&
					p.isActiveAndEnabled) +
				"; retained until replacement portals are ready.");
		}

		/// <summary>
		/// Turns off the generator's bounds restriction, raises its length multiplier to at least
		/// 1, then starts the loading display with that generator.
		/// </summary>
		internal static void PrepareScaffold(RuntimeDungeon dungeon)
		{
			dungeon.Generator.RestrictDungeonToBounds = false;
			dungeon.Generator.LengthMultiplier = Mathf.Max(1f, dungeon.Generator.LengthMultiplier);
			CircusLoading.Begin(dungeon.Generator);
		}

		internal static void ReplaceDungeon(RoundManager rm)
		{
			// Runs once per visit. If the scene callback has not built the exterior yet, it is
			// built here first, because the maze root is moved into the exterior's scene.
			if (MazeRoot != null) return;
			if (ExteriorRoot == null) BuildExterior(SceneManager.GetSceneByName(Moon.sceneName));
			var dungeon = rm.dungeonGenerator.Generator.CurrentDungeon;
			if (dungeon == null) throw new InvalidOperationException("Missing generation scaffold.");
			// Preserve the imported Lethal scrap/map objects. Use their
			// spawnable groups for our themed interior loot points.
			var groups = dungeon.GetComponentsInChildren<RandomScrapSpawn>(true).Select(s => s.spawnableItems).Distinct().ToArray();
			// The generated rooms are deactivated, not destroyed, so the generator's
			// CurrentDungeon object remains.
			foreach (Transform child in dungeon.transform) child.gameObject.SetActive(false);
			MazeRoot = new GameObject("CircusLabyrinth_Interior");
			SceneManager.MoveGameObjectToScene(MazeRoot,
				ExteriorRoot.scene);
			MazeRoot.transform.SetPositionAndRotation(MazeOffset,
				Quaternion.identity);
			MazeRoot.transform.localScale = Vector3.one;
			// The stack is seeded from the round's map seed. Layout refers to floor 0, which the
			// validation and summary logs use.
			Stack = new MazeStack(StartOfRound.Instance.randomMapSeed, 0);
			Layout = Stack.Floors[0];
			Interior = new CircusGeometry(MazeRoot.transform, true);
			Interior.BuildStack(Stack);
			Interior.Flush();
			// Only cells where ConnectorRoom is 0 get points. Every third such index gets an AI
			// node one unit up. Every fifth index gets scrap, unless it is a hazard or parkour
			// cell. Cell 15 on any floor qualifies for both, and cell 10 gets only scrap.
			for (int floor = 0; floor < Stack.Count; floor++)
			{
				for (int i = 0; i < Stack.Floors[floor].Openings.Length; i++)
				{
					Vector3 pos = Interior.StackCell(Stack, floor, i);
					if (Stack.ConnectorRoom(floor, i) == 0)
					{
						if (i % 3 == 0)
						{
							MakeNode("AINode", MazeRoot.transform,
								pos + Vector3.up);
						}
						if (i % 5 == 0 && !Stack.IsHazardCell(floor, i) &&
							!Stack.IsParkourZone(floor, i))
						{
							if (groups.Length == 0)
							{
								MakeScrapPoint(pos, null, i);
							}
							else
							{
								// Gives one scrap point per item group, with name index floor *
								// 100000 + i * 20 + g. Floor 1, cell 45, group 2 gives 100902.
								for (int g = 0; g < groups.Length; g++)
								{
									MakeScrapPoint(pos, groups[g],
										floor * 100000 + i * 20 + g);
								}
							}
						}
					}
				}
			}
			foreach (var hazard in Interior.Hazards)
			{
				// Every hazard except parkour ones, and except those inside a parkour zone, gets a
				// scrap point.
				if (hazard.Plan.Kind != MazeHazardKind.Parkour &&
					!Stack.IsParkourZone(hazard.Plan.Floor,
					hazard.Plan.Cell))
				{
					// Offsets the point along the hazard's facing by half its length minus 1.8. A
					// 10-unit hazard puts it 3.2 ahead of its centre. The 0.6 radius keeps the
					// spawn tight on that spot.
					var hazardCenter = hazard.Center + hazard.Rotation *
						new Vector3(0f, 0f,
							hazard.Plan.Length * .5f - 1.8f);
					const float hazardScrapRadius = .6f;
					if (groups.Length == 0)
					{
						MakeScrapPoint(hazardCenter, null,
							900000 + hazard.Plan.Id, hazardScrapRadius);
					}
					else
					{
						for (int g = 0; g < groups.Length; g++)
						{
							// Hazard ids use a 900000 base. Plan 7 with group 2 gives 900702.
							MakeScrapPoint(hazardCenter, groups[g],
								900000 + hazard.Plan.Id * 100 + g,
								hazardScrapRadius);
						}
					}
				}
			}
			// The reward callback turns interior-local positions into world positions through
			// MazeRoot.
			CircusParkourRewards.BeginVisit(Stack, plan =>
				MazeRoot.transform.TransformPoint(
					Interior.ParkourRewardPosition(Stack, plan)));
			// Must follow BuildStack, because SetDoorLocations reads cell positions from the built
			// stack.
			SetDoorLocations();
			// Collects every AINode-tagged object, which here are the nodes created above under
			// MazeRoot.
			rm.insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
			rm.currentDungeonType = 0;
			MazeRoot.AddComponent<CircusAtmosphere>().Initialize(Interior, true);
			CircusHazards.BeginVisit();
			CircusCaine.BeginVisit();
			Log.LogInfo("CIRCUS_STACK floors=" + Stack.Count + " portalFloors=" + string.Join(",", Stack.DoorFloors.Select(f => f + 1)) + " hazards=" + Interior.Hazards.Count + " slides=" + Interior.Slides.Count + " rootScale=" + MazeRoot.transform.lossyScale + " isolatedRoot=True origin=" + MazeOffset + ".");
			Log.LogInfo("CIRCUS_PARKOUR_GATES emergencyId=" +
				Stack.ParkourEmergencyDoor + " floor=" +
				(Stack.DoorFloors[Stack.ParkourEmergencyDoor] + 1) +
				" bypasses=False rewardChance=33% rewardWins=" +
				Stack.Hazards.Count(h => h.Reward != null) +
				" rewardValue=70-90.");
			for (int floor = 0; floor < Stack.Count; floor++)
			{
				Log.LogInfo("CIRCUS_FLOOR_CHALLENGES floor=" +
					(floor + 1) +
					" parkour=" + Stack.Hazards.Count(h =>
						h.Floor == floor &&
						h.Kind == MazeHazardKind.Parkour) +
					" target=" + MazeStack.ParkourRoomTarget(floor) +
					" fragile=" + Stack.Hazards.Count(h =>
						h.Floor == floor &&
						h.Kind == MazeHazardKind.Fragile) +
					" fragileLength=" + MazeHazardPlan.FragileGap + "m.");
			}
			Log.LogInfo("CIRCUS_MAZE_DETAIL hedges=" + Interior.HedgeSections + "; lamps=" + Interior.Lamps.Count + "; pumpkins=" + Interior.Pumpkins + "; bodies=" + Interior.Corpses + "; wallEyes=" + Interior.EyePairs + "; opaqueCeilings=" + Interior.OpaqueCeilings + "; interiorShafts=" + (Stack.Count > 1 ? 2 : 0) + ".");
			Log.LogInfo("CIRCUS_CLOWN_PATROLS outside=" +
				Exterior.ClownRoutes.Count + " inside=" +
				Interior.ClownRoutes.Count + " importedActors=" +
				CircusCharacterAssets.ActorCount + " solidBodies=" +
				Object.FindObjectsOfType<CircusHarmlessMob>().Length +
				"; neutral=True scan=red.");
			// Distances is computed twice from MainCell to report the path length to each
			// emergency cell on floor 0.
			Log.LogInfo("CONNECTED MAZE seed=" + Layout.Seed + "; 29x29; hash=" + Layout.Fingerprint() + "; reachable=" + Layout.Openings.Length + "; exit distances=" + Layout.Distances(Layout.MainCell)[Layout.CarouselCell] + "," + Layout.Distances(Layout.MainCell)[Layout.WheelCell] + ".");
		}

		/// <summary>
		/// Places a scrap spawn 0.25 above p in MazeRoot's local space. A null group is passed
		/// through when the dungeon had no scrap groups.
		/// </summary>
		private static void MakeScrapPoint(Vector3 p, ItemGroup group,
			int index,
			float range = 1.4f)
		{
			var r = new GameObject("CircusScrap_" + index);
			r.transform.SetParent(MazeRoot.transform, false);
			r.transform.localPosition = p + Vector3.up * .25f;
			var spawn = r.AddComponent<RandomScrapSpawn>();
			spawn.spawnableItems = group;
			spawn.itemSpawnRange = range;
		}

		/// <summary>
		/// Creates an empty tagged marker at local position p under parent. The game's node lookups
		/// find these by tag.
		/// </summary>
		private static void MakeNode(string tag, Transform parent, Vector3 p)
		{
			var o = new GameObject("Circus_" + tag) { tag = tag };
			o.transform.SetParent(parent, false);
			o.transform.localPosition = p;
		}

		/// <summary>
		/// Adds one NavMeshSurface per agent type registered in NavMesh settings. Each surface
		/// collects only physics colliders of root's children on layer 8, with a 0.18 voxel size.
		/// Every call adds new components, so BakeInterior checks for an existing surface before
		/// calling it.
		/// </summary>
		private static void Bake(GameObject root)
		{
			for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
			{
				var surface = root.AddComponent<NavMeshSurface>();
				surface.agentTypeID = NavMesh.GetSettingsByIndex(i).agentTypeID;
				surface.collectObjects = CollectObjects.Children;
				surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
				surface.layerMask = 1 << 8;
				surface.overrideVoxelSize = true;
				surface.voxelSize = .18f;
				surface.BuildNavMesh();
			}
		}

		private static void SetDoorLocations()
		{
			// Exterior door points come from the layout constants carried through the exterior
			// root's position and rotation.
			DoorPositions[0] = ExteriorRoot.transform.TransformPoint(CircusGeometry.MainDoor);
			DoorPositions[1] = ExteriorRoot.transform.TransformPoint(CircusGeometry.CarouselDoor);
			DoorPositions[2] = ExteriorRoot.transform.TransformPoint(CircusGeometry.WheelDoor);
			var mainFloor = Stack.Floors[Stack.DoorFloors[0]];
			var carouselFloor = Stack.Floors[Stack.DoorFloors[1]];
			var wheelFloor = Stack.Floors[Stack.DoorFloors[2]];
			// Each interior portal sits in its door's cell on the floor the stack assigned to that
			// door.
			var mainPortalCell = MazeOffset + Interior.StackCell(Stack,
				Stack.DoorFloors[0], mainFloor.MainCell);
			var carouselPortalCell = MazeOffset + Interior.StackCell(Stack,
				Stack.DoorFloors[1], carouselFloor.CarouselCell);
			var wheelPortalCell = MazeOffset + Interior.StackCell(Stack,
				Stack.DoorFloors[2], wheelFloor.WheelCell);
			// Interior portals are pushed 2.7 from the cell centre: main toward negative Z,
			// carousel toward negative X and wheel toward positive X. This matches the rotations
			// chosen in SpawnProps.
			DoorPositions[3] = mainPortalCell + new Vector3(0f,0f,-2.7f);
			DoorPositions[4] = carouselPortalCell + new Vector3(-2.7f,0f,0f);
			DoorPositions[5] = wheelPortalCell + new Vector3(2.7f,0f,0f);
			for (int i = 0; i < 3; i++)
			{
				// Exterior arrivals are 2.5 behind the door in the exterior's frame and 0.2 up, so
				// players step out in front of the door rather than into it.
				Arrivals[i] = DoorPositions[i] + ExteriorRoot.transform.rotation * Vector3.back * 2.5f + Vector3.up * .2f;
			}
			// Interior arrivals are the door cell centres raised 0.2.
			Arrivals[3] = mainPortalCell + Vector3.up * .2f;
			Arrivals[4] = carouselPortalCell + Vector3.up * .2f;
			Arrivals[5] = wheelPortalCell + Vector3.up * .2f;
		}

		internal static void SpawnProps(RoundManager rm)
		{
			// Only the server spawns the portals. NetworkObject.Spawn replicates them to clients.
			if (!rm.IsServer) return;
			rm.mapPropsContainer = GameObject.FindGameObjectWithTag("MapPropsContainer");
			if (rm.mapPropsContainer == null) throw new InvalidOperationException("Circus MapPropsContainer is missing.");
			var candidates = Unity.Netcode.NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).Where(p => p != null).ToArray();
			var portals = candidates.Where(p =>
				p.GetComponent<EntranceTeleport>() != null).ToArray();
			// Prefers the known prefab names and falls back to the first network prefab with a
			// matching entranceId: 0 for main, 1 for emergency.
			var mainPrefab = portals.FirstOrDefault(
				p => p.name == "EntranceTeleportA") ??
				portals.FirstOrDefault(p =>
					p.GetComponent<EntranceTeleport>().entranceId == 0);
			var emergency = portals.FirstOrDefault(
				p => p.name == "EntranceTeleportB") ??
				portals.FirstOrDefault(p =>
					p.GetComponent<EntranceTeleport>().entranceId == 1);
			if (mainPrefab == null || emergency == null)
			{
				throw new InvalidOperationException("The native main/emergency entrance prefabs are missing.");
			}
			Log.LogInfo("CIRCUS_PORTAL_PREFABS main=" + mainPrefab.name +
				" emergency=" + emergency.name);
			// Clears the synced-object list and refills it with exactly the six portals.
			rm.spawnedSyncedObjects.Clear();
			for (int i = 0; i < 6; i++)
			{
				// Exterior portals share the exterior rotation. Interior index 3 faces 180
				// degrees, 4 faces 90 and 5 faces -90.
				var rotation = i < 3 ? ExteriorRoot.transform.rotation : Quaternion.Euler(0f, i == 4 ? 90f : i == 5 ? -90f : 180f, 0f);
				// Indices 0 and 3 use the main prefab and the other four the emergency prefab.
				var portal = Object.Instantiate(i % 3 == 0 ? mainPrefab : emergency, DoorPositions[i], rotation, rm.mapPropsContainer.transform);
				portal.transform.localScale = Vector3.one;
				// Configured before Spawn, so the spawned object already carries its id, arrival
				// point and trigger settings.
				ConfigurePortal(portal.GetComponent<EntranceTeleport>(), i);
				portal.GetComponent<NetworkObject>().Spawn(true);
				rm.spawnedSyncedObjects.Add(portal);
			}
			Log.LogInfo("Spawned SIX native networked entrances (IDs 0/1/2, inside/outside); no indoor enemy vents.");
			RetireTemplateEntrancesIfReady();
			// The report waits 2 seconds, which lets the spawned portals settle before it runs.
			Runtime.StartCoroutine(ReportOnDelay());
		}

		private static IEnumerator ReportOnDelay()
		{
			yield return new WaitForSeconds(2f);
			Report();
		}

		internal static IEnumerator ConfigurePortalAfterSpawn(
			EntranceTeleport p)
		{
			// The native spawned-object pipeline may set creator-specific
			// dungeon/cost values on the next frame. Reapply only after a
			// genuine spawn at one of our six predefined endpoints.
			yield return null;
			// Skips portals that were destroyed, and any spawn outside an active visit with a
			// built layout.
			if (!Active || Layout == null || p == null)
			{
				yield break;
			}
			// Picks the nearest of the six door points. Only a portal within 3 units (squared
			// distance under 9) is reconfigured, so other entrances are left alone.
			int index = Enumerable.Range(0, 6).OrderBy(i =>
				(p.transform.position - DoorPositions[i]).sqrMagnitude)
				.First();
			if ((p.transform.position - DoorPositions[index]).sqrMagnitude <
				9f)
			{
				ConfigurePortal(p, index);
				RetireTemplateEntrancesIfReady();
			}
		}
		/// <summary>
		/// Returns early unless every CircusPortal_0 to _5 exists and is spawned. Then it disables
		/// the scene's template entrances and empties the list, so later calls find nothing to
		/// retire.
		/// </summary>
		private static void RetireTemplateEntrancesIfReady()
		{
			var active = Object.FindObjectsOfType<EntranceTeleport>();
			for (int i = 0; i < 6; i++)
			{
				if (!active.Any(p => p.name == "CircusPortal_" + i &&
					p.IsSpawned))
				{
					return;
				}
			}
			foreach (var template in templateEntrances)
			{
				if (template != null)
				{
					template.gameObject.SetActive(false);
				}
			}
			if (templateEntrances.Count > 0)
			{
				Log.LogInfo("CIRCUS_PORTALS_READY six spawned portals; original scene entrances retired.");
			}
			templateEntrances.Clear();
		}

		private static void ConfigurePortal(EntranceTeleport p, int i)
		{
			// For example, i = 4 gives entrance id 1 on the inside (not an entrance to the
			// building), paired with portal 1 outside. The exit reference is cleared and the name
			// set, which RetireTemplateEntrancesIfReady and Report look up.
			p.entranceId = i % 3; p.isEntranceToBuilding = i < 3; p.audioReverbPreset = -1;
			p.name = "CircusPortal_" + i;
			p.exitScript = null;
			p.transform.localScale = Vector3.one;
			// Reuses the existing arrival child on a second run instead of adding another.
			var target = p.transform.Find("CircusArrival");
			if (target == null)
			{
				target = new GameObject("CircusArrival").transform;
				target.SetParent(p.transform, false);
			}
			p.entrancePoint = target;
			target.position = Arrivals[i];
			// Exterior arrivals face away from the door. Interior arrivals face 0, 90 or 270
			// degrees for portals 3, 4 and 5.
			target.rotation = i < 3 ? ExteriorRoot.transform.rotation * Quaternion.Euler(0f, 180f, 0f) : Quaternion.Euler(0f, i == 4 ? 90f : i == 5 ? 270f : 0f, 0f);
			var trigger = p.GetComponent<InteractTrigger>();
			if (trigger != null)
			{
				trigger.twoHandedItemAllowed = true; trigger.oneHandedItemAllowed = true; trigger.interactable = true; trigger.holdInteraction = true; trigger.timeToHold = .6f;
				trigger.holdTip = "Entrando...";
				trigger.hoverTip = i < 3 ? "Enter labyrinth : [LMB]" : "Leave labyrinth : [LMB]";
				// New event objects drop any listeners carried over from the prefab. Interaction
				// then only teleports, and only main portals also drive the door open and close
				// animation.
				trigger.onInteract = new InteractEvent(); trigger.onInteract.AddListener(_ => p.TeleportPlayer());
				trigger.onInteractEarly = new InteractEvent(); trigger.onStopInteract = new InteractEvent(); trigger.onCancelAnimation = new InteractEvent();
				if (i % 3 == 0)
				{
					trigger.onInteractEarly.AddListener(_ => p.StartOpeningEntrance()); trigger.onStopInteract.AddListener(_ => p.FinishOpeningEntrance(true)); trigger.onCancelAnimation.AddListener(_ => p.FinishOpeningEntrance(true));
				}
				if (Hand != null) trigger.hoverIcon = Hand;
			}
			var collider = p.GetComponent<BoxCollider>();
			if (collider != null)
			{
				// The collider is 4.2 wide for main doors and 2.1 for emergency doors, 3.3 tall
				// with its base at the portal origin. These are the sizes the visual fits in
				// InstallDoorVisual aim for.
				collider.enabled = true; collider.center = new Vector3(0f, 1.65f, 0f); collider.size = new Vector3(i % 3 == 0 ? 4.2f : 2.1f, 3.3f, .55f);
			}
			// A separate arrival audio object is moved to 1.6 above the portal.
			if (p.entrancePointAudio != null && p.entrancePointAudio.transform != p.transform) p.entrancePointAudio.transform.position = p.transform.position + Vector3.up * 1.6f;
			InstallDoorVisual(p, i % 3 == 0);
			CircusScanNodes.Door(p, i);
		}

		internal static void Report()
		{
			// Needs a built layout. Writes one block of text to the log and to
			// CircusLabyrinth-validation.txt.
			if (Layout == null) return;
			var portals = Object.FindObjectsOfType<EntranceTeleport>();
			var lines = new List<string> { "Circus Labyrinth validation", "Seed=" + Layout.Seed + " hash=" + Layout.Fingerprint(), "Portals=" + portals.Length };
			lines.Add(string.Format("Floors={0}; door floors (main/carousel/wheel)={1}; hazards={2}; origin={3}.", Stack.Count, string.Join(",", Stack.DoorFloors.Select(f => (f + 1).ToString())), Interior.Hazards.Count, MazeOffset));
			foreach (var p in portals) lines.Add(string.Format("Door {0} exterior={1} paired={2} at={3} arrival={4} spawned={5} interactable={6} nativeAnimator={7} layer={8} tag={9}", p.entranceId, p.isEntranceToBuilding, p.FindExitPoint(), p.transform.position, p.entrancePoint.position, p.IsSpawned, p.GetComponent<InteractTrigger>()?.interactable, p.thisEntranceAnimator != null, p.gameObject.layer, p.tag));
			lines.Add(string.Format("Animated parts: outside={0} inside={1}; camera baked occlusion disabled={2}; outside enemies={3}; inside enemies={4}.",
				Exterior?.MovingParts.Count, Interior?.MovingParts.Count,
				cameraCulling.Count, string.Join(",",
					Moon.OutsideEnemies.Select(e => e.enemyType.enemyName)),
				Moon.Enemies.Count));
			lines.Add(string.Format("CIRCUS_INTERACTIONS harmlessMobBodies={0}; redMobScans={1}; doorScans={2}; connectorLamps={3}.",
				Object.FindObjectsOfType<CircusHarmlessMob>().Length,
				CircusScanNodes.Targets.Count(t => t != null && t.Node != null && t.Node.nodeType == 1),
				CircusScanNodes.Targets.Count(t => t != null && t.Node != null && t.Node.nodeType == 0),
				Interior.ConnectorLampBases.Count));
			lines.Add("CIRCUS_JACK " + CircusMobBridge.Status);
			for (int i = 3; i < 6; i++)
			{
				var path = new NavMeshPath();
				// Tests walking routes on the baked navigation from the main interior arrival to
				// each interior arrival, index 3 included. A parkour emergency door can report
				// false because its route needs jumps.
				bool ok = NavMesh.CalculatePath(Arrivals[3], Arrivals[i], -1, path) && path.status == NavMeshPathStatus.PathComplete;
				lines.Add("Physical navmesh path main -> " + i + " = " + ok + "; emergencyParkour=" + (i == Stack.ParkourEmergencyDoor + 3) + " (jumping platforms do not form an ordinary walking path).");
			}
			for (int floor = 0; floor < Stack.Count; floor++)
			{
				// Checks that each floor's stair cell, and its slide cell when there are several
				// floors, can be reached on foot from the main interior arrival.
				var stairPosition = MazeOffset + Interior.StackCell(Stack, floor,
					Stack.StairCell(floor)) + Vector3.up * .2f;
				var stairPath = new NavMeshPath();
				bool linked = NavMesh.CalculatePath(Arrivals[3], stairPosition,
					-1, stairPath) &&
					stairPath.status == NavMeshPathStatus.PathComplete;
				lines.Add("Physical navmesh path main -> floor " +
					(floor + 1) + " = " + linked);
				if (Stack.Count > 1)
				{
					var slidePosition = MazeOffset +
						Interior.StackCell(Stack, floor,
							Stack.SlideCell(floor)) + Vector3.up * .2f;
					var slidePath = new NavMeshPath();
					bool slideLinked = NavMesh.CalculatePath(
						Arrivals[3], slidePosition, -1, slidePath) &&
						slidePath.status ==
							NavMeshPathStatus.PathComplete;
					lines.Add("Physical navmesh path main -> slide floor " +
						(floor + 1) + " = " + slideLinked);
				}
			}
			// Counts grabbable objects flagged as inside the factory, then those whose item
			// properties match a circus scrap definition.
			lines.Add("Scrap objects=" + Object.FindObjectsOfType<GrabbableObject>().Count(o => o.isInFactory));
			lines.Add("CIRCUS_SCRAP definitions=" + CircusScrap.Entries.Count + " themedObjects=" + Object.FindObjectsOfType<GrabbableObject>().Count(o => CircusScrap.Find(o.itemProperties) != null) + " values=40..120 large=two-handed");
			var report = string.Join("\n", lines);
			Log.LogInfo(report);
			File.WriteAllText(Path.Combine(BepInEx.Paths.PluginPath, "CircusLabyrinth-validation.txt"), report);
		}

		private void OnEnable()
		{
			CircusDiagnostics.Write("PLUGIN_ENABLE",
				gameObject.name);
		}

		private void OnDisable()
		{
			CircusDiagnostics.Write("PLUGIN_DISABLE",
				gameObject.name);
		}
		/// <summary>
		/// Ambience and hazards tick every call. The visual and camera work runs only while the
		/// moon is active and the exterior exists. Otherwise any forced camera settings are
		/// restored.
		/// </summary>
		internal static void TickGameplay()
		{
			CircusSoundtrack.Tick();
			CircusAmbience.Tick();
			CircusHedgeAmbience.Tick();
			CircusHazards.Tick();
			if (Active && ExteriorRoot != null)
			{
				// Uses server time while networking is listening, so animation phases agree across
				// machines, and local time otherwise.
				double clock = NetworkManager.Singleton != null &&
					NetworkManager.Singleton.IsListening
					? NetworkManager.Singleton.ServerTime.Time
					: Time.time;
				CircusCaine.Tick(clock);
				Exterior?.Animate(clock);
				Interior?.Animate(clock);
				CircusCharacterAssets.Tick(clock);
				bool playerInside = GameNetworkManager.Instance != null &&
					GameNetworkManager.Instance.localPlayerController !=
						null &&
					GameNetworkManager.Instance.localPlayerController
						.isInsideFactory;
				// Shows only the sky of the side the local player is on.
				Exterior?.SetSkyVisible(!playerInside);
				Interior?.SetSkyVisible(playerInside);
				// Each camera's original culling setting is recorded the first time it is seen,
				// and culling is forced off on every call for cameras created later as well.
				foreach (var found in Camera.allCameras)
				{
					if (!cameraCulling.ContainsKey(found))
					{
						cameraCulling[found] =
							found.useOcclusionCulling;
					}
					found.useOcclusionCulling = false;
				}
				// At most every 0.3 s, switches the captured template lights back off in case
				// anything re-enabled them.
				if (Time.unscaledTime >= nextSceneGuard)
				{
					nextSceneGuard = Time.unscaledTime + .3f;
					foreach (var light in templateLights)
					{
						if (light != null) light.enabled = false;
					}
				}
			}
			else if (cameraCulling.Count > 0)
			{
				RestoreCameras();
			}
			// Test keys work only with the config option on, during an active visit with a built
			// layout.
			if (!TestMode.Value || !Active || Layout == null) return;
			if (Input.GetKeyDown(KeyCode.F9)) Report();
			if (Input.GetKeyDown(KeyCode.F8) && NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost)
			{
				// Cycles through the six arrival points: testIndex 7 gives 7 % 6 = 1, the
				// carousel's exterior arrival. Indices 3 to 5 mark the player as inside the
				// factory.
				int i = testIndex++ % 6;
				var player = GameNetworkManager.Instance.localPlayerController;
				player.TeleportPlayer(Arrivals[i], false, 0f, false, true);
				player.isInsideFactory = i >= 3;
				player.isInHangarShipRoom = false; player.isInElevator = false;
				HUDManager.Instance.DisplayTip("Circus test", "Entrance position " + i, false);
			}
		}

		/// <summary>
		/// Skips cameras destroyed since they were recorded, then forgets all of them.
		/// </summary>
		private static void RestoreCameras()
		{
			foreach (var pair in cameraCulling)
			{
				if (pair.Key != null) pair.Key.useOcclusionCulling = pair.Value;
			}
			cameraCulling.Clear();
		}

		/// <summary>
		/// Returns true and does nothing outside an active visit or before the maze exists.
		/// Otherwise it bakes the interior once, guarded by the existing surface, starts the mob
		/// bridge visit and returns false.
		/// </summary>
		internal static bool BakeInterior()
		{
			if (!Active || MazeRoot == null) return true;
			if (MazeRoot.GetComponent<NavMeshSurface>() == null)
			{
				CircusMobBridge.PrepareNavigation();
				Bake(MazeRoot);
			}
			CircusMobBridge.BeginVisit();
			return false;
		}
	}
}
