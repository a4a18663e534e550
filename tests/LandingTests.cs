/*
 * Checks a landing on the shared started game. Most tests call host.Landed, which reuses the
 * current visit when the seed already matches, so the log each test reads belongs to whichever
 * landing built that visit. The landing is checked through its log markers and through the scene
 * it leaves: the exterior, the maze hash against an independently built MazeStack, the paired
 * portals, the custom scrap, the F9 report and the reset after leaving. Tests that land on another
 * seed leave the fixture there, so a later Landed(4242) takes off and builds afresh.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CircusLabyrinth;
using UnityEngine;
using Xunit;

namespace CircusTests;

/// <summary>A landing through the host, and what it leaves behind.</summary>
[Collection("game")]
public class LandingTests(HostFixture host)
{
	[Fact]
	public void LandingBuildsTheExteriorOnTheScenesLoadAndHidesTheOriginals()
	{
		// Landed returns the cached landing log when the fixture is already on 4242, so these
		// markers hold whether or not this test did the landing.
		string log = host.Landed(4242);
		Assert.Contains("CIRCUS_EXTERIOR_DETAIL mountains=", log);
		Assert.Contains(" boardPanels=2 ", log);
		Assert.Contains("CIRCUS_SCENERY booths=", log);
		Assert.True(File.Exists(Path.Combine(host.Root, "plugins", "CircusLabyrinth-scene.txt")));
		var roots = host.Game.Level.GetRootGameObjects();
		// The original "Environment" root stays in the scene, but every renderer and light under
		// it, inactive children included, must be switched off.
		Assert.All(roots.First(r => r.name == "Environment").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
		Assert.All(roots.First(r => r.name == "Environment").GetComponentsInChildren<Light>(true), l => Assert.False(l.enabled));
		Assert.NotEmpty(GameObject.FindGameObjectsWithTag("OutsideAINode"));
		// Every outside AI node found by tag must be one the plugin created, so none of the
		// level's own nodes survive.
		Assert.All(GameObject.FindGameObjectsWithTag("OutsideAINode"), n => Assert.StartsWith("Circus_", n.name));
		Assert.Equal("Circus_MapProps", GameObject.FindGameObjectWithTag("MapPropsContainer").name);
	}

	[Fact]
	public void GenerationIsWatchedUntilTheLandingCompletesAndIsAligned()
	{
		string log = host.Landed(4242);
		Assert.Contains("CIRCUS_GENERATION_BEGIN seed=4242", log);
		Assert.Contains("CIRCUS_GENERATION_STATUS Complete;", log);
		Assert.Contains("CIRCUS_LANDING_COMPLETE seed=4242", log);
		// The alignment is printed with four decimals, and the regex escapes the dot.
		Assert.Matches(@"CIRCUS_LANDING_ALIGNMENT normalDot=1\.0000 ", log);
	}

	[Fact]
	public void TheMazeIsTheStackForTheSeedAndTheSameSeedGivesTheSameHash()
	{
		string first = host.Landed(4242);
		var stack = new MazeStack(4242);
		Assert.Contains("CIRCUS_STACK floors=" + stack.Count, first);
		Assert.Contains("CIRCUS_FLOOR_CHALLENGES floor=1 parkour=", first);
		// The hash is read from the landing log and compared with the fingerprint of floor 0 from
		// a MazeStack built here for the same seed.
		string hash = Regex.Match(first, @"CONNECTED MAZE seed=4242; 29x29; hash=(\w+)").Groups[1].Value;
		Assert.Equal(stack.Floors[0].Fingerprint(), hash);
		Assert.NotEmpty(GameObject.FindGameObjectsWithTag("AINode"));
		Assert.Contains(Object.FindObjectsOfType<RandomScrapSpawn>(), s => s.name.StartsWith("CircusScrap_"));
		Assert.Equal(stack.Hazards.Count, CircusPlugin.Interior.Hazards.Count);
		// Landing on 5151 must print a different hash, and landing back on 4242 builds again and
		// must reproduce the same one, which leaves the fixture on 4242.
		Assert.DoesNotContain("hash=" + hash + ";", host.Landed(5151));
		Assert.Contains("hash=" + hash + ";", host.Landed(4242));
	}

	[Fact]
	public void BuildMazeRefusesALayoutThatIsNotTwentyNineCellsSquare()
	{
		// The geometry is built under a throwaway root, which is destroyed afterwards so it does
		// not remain in the shared scene.
		var root = new GameObject("MazeTest");
		var geometry = new CircusGeometry(root.transform, true);
		Assert.Throws<System.ArgumentException>(() => geometry.BuildMaze(new MazeLayout(9, 5, 5)));
		Object.DestroyImmediate(root);
	}

	[Fact]
	public void SixPortalsArePairedTheTemplatesRetiredAndEnteringAndExitingMovesThePlayer()
	{
		host.Landed(4242);
		Assert.Contains("Spawned SIX native networked entrances", host.Log);
		Assert.Contains("CIRCUS_PORTALS_READY", host.Log);
		var portals = Object.FindObjectsOfType<EntranceTeleport>().Where(p => p.name.StartsWith("CircusPortal_")).OrderBy(p => p.name).ToArray();
		Assert.Equal(6, portals.Length);
		// The total count equals the count of CircusPortal_ entrances, so no other
		// EntranceTeleport is left in the scene.
		Assert.Equal(6, Object.FindObjectsOfType<EntranceTeleport>().Length);
		for (int i = 0; i < 6; i++)
		{
			// Sorted by name, portals 0 to 2 are entrances and 3 to 5 are exits, with ids
			// 0,1,2,0,1,2; for example portals[4] is the exit with id 1.
			Assert.Equal(i % 3, portals[i].entranceId);
			Assert.Equal(i < 3, portals[i].isEntranceToBuilding);
			Assert.True(portals[i].IsSpawned);
			Assert.NotNull(portals[i].transform.Find("CircusNativeDoorVisual"));
		}
		string entered = host.Run("enter 1");
		Assert.Contains("inside=True", entered);
		// "enter 1" puts the player at Arrivals[4], the exit side of pair 1, and "exit 2" puts
		// them at Arrivals[2], the entrance side of pair 2.
		Assert.True((host.Game.Player.transform.position - CircusPlugin.Arrivals[4]).magnitude < .01f);
		string exited = host.Run("exit 2");
		Assert.Contains("inside=False", exited);
		Assert.True((host.Game.Player.transform.position - CircusPlugin.Arrivals[2]).magnitude < .01f);
	}

	[Fact]
	public void CustomScrapSpawnsInItsScaledRangeGetsItsRangeBackAndSyncsClampedValues()
	{
		string log = host.Landed(4242);
		var entry = CircusScrap.Entries[0];
		int min = entry.Item.minValue, max = entry.Item.maxValue;
		// After the landing, the item's range is the definition's range with an upper bound one
		// above Max.
		Assert.Equal((entry.Definition.Min, entry.Definition.Max + 1), (min, max));
		var spawned = Object.FindObjectsOfType<GrabbableObject>().Where(g => CircusScrap.Find(g.itemProperties) != null).ToArray();
		Assert.NotEmpty(spawned);
		// Every spawned custom prop must hold a value within the inclusive range Min..Max of its
		// definition.
		Assert.All(spawned, g => Assert.InRange(g.scrapValue, CircusScrap.Find(g.itemProperties).Definition.Min, CircusScrap.Find(g.itemProperties).Definition.Max));
		var prop = spawned[0];
		// A synced value of 100000 must be clamped down to the definition's Max rather than stored
		// as sent.
		host.Game.Rounds.SyncScrapValuesClientRpc(new[] { new Unity.Netcode.NetworkObjectReference(prop.GetComponent<Unity.Netcode.NetworkObject>()) }, new[] { 100000 });
		Assert.Equal(CircusScrap.Find(prop.itemProperties).Definition.Max, prop.scrapValue);
		// The landing must log one reward line for each planned hazard that has a reward.
		Assert.Equal(new MazeStack(4242).Hazards.Count(h => h.Reward != null), Regex.Matches(log, "CIRCUS_PARKOUR_REWARD id=").Count);
	}

	[Fact]
	public void F9WritesTheValidationReportOnlyWithTestControls()
	{
		host.Landed(4242);
		string report = Path.Combine(host.Root, "plugins", "CircusLabyrinth-validation.txt");
		// Deleting the report first means that finding it after F9 proves this key press wrote it.
		File.Delete(report);
		host.Run("key F9");
		string text = File.ReadAllText(report);
		Assert.Contains("Seed=4242 hash=" + new MazeStack(4242).Floors[0].Fingerprint(), text);
		Assert.Equal(6, Regex.Matches(text, "paired=True").Count);
		Assert.Contains("CIRCUS_SCRAP definitions=7", text);
		File.Delete(report);
		// TestMode is off only for the second F9 press and is restored before the assertion, so a
		// failing assertion cannot leave the shared static switched off.
		CircusPlugin.TestMode.Value = false;
		host.Run("key F9");
		CircusPlugin.TestMode.Value = true;
		Assert.False(File.Exists(report));
	}

	[Fact]
	public void LeavingResetsTheVisitAndTheNextLandingBuildsAfresh()
	{
		host.Landed(4242);
		host.Left();
		// Leaving must clear every static that the visit filled.
		Assert.Null(CircusPlugin.Stack);
		Assert.Null(CircusPlugin.MazeRoot);
		Assert.Null(CircusPlugin.Interior);
		Assert.Empty(CircusScanNodes.Targets);
		// The mark is taken before landing on 777, so the assertion reads only that landing's log.
		int mark = host.Mark;
		host.Landed(777);
		Assert.Contains("CONNECTED MAZE seed=777;", host.Since(mark));
		Assert.NotNull(CircusPlugin.MazeRoot);
	}
}
