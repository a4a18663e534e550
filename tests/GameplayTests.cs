using System;
using System.Collections.Generic;
using System.Linq;
using CircusLabyrinth;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace CircusTests;

/// <summary>The maze's navigation, scrap visibility, hazards, slides, Caine, scanner, clock,
/// harmless mobs and F8, through the host; and the rules they rest on (spike volume, ApplyStart, SafeGround).</summary>
[Collection("game")]
public class GameplayTests(HostFixture host)
{
	/// <summary>
	/// Sent counts and the Deliver calls match messages by these exact names.
	/// </summary>
	const string FloorState = "SylaRa.Circus.FloorState", FloorSync = "SylaRa.Circus.FloorSync", CaineState = "SylaRa.Circus.CaineState", CaineRequest = "SylaRa.Circus.CaineRequest";
	PlayerControllerB Player => host.Game.Player;
	CustomMessagingManager Messages => host.Game.Network.CustomMessagingManager;
	/// <summary>
	/// Message timestamps are server time, so every start or epoch in these tests is given relative
	/// to this.
	/// </summary>
	double Now => host.Game.Network.ServerTime.Time;
	static Vector3 Maze(Vector3 local) => CircusPlugin.MazeRoot.transform.TransformPoint(local);

	/// <summary>
	/// Invariant formatting keeps the decimal point a '.', so a comma-decimal culture cannot split
	/// the coordinates of the goto command.
	/// </summary>
	string Goto(Vector3 p, float yaw = 0f) => host.Run(FormattableString.Invariant($"goto {p.x} {p.y} {p.z} {yaw}"));

	/// <summary>Back outside at the ship, alive, with input on, as a landing leaves the player.</summary>
	void Restore()
	{
		// The host is shared by the "game" collection, so a test must not leave the player dead,
		// inside, locked or falling for the next one.
		Player.isPlayerDead = Player.isJumping = Player.isInsideFactory = Player.disableMoveInput = false;
		Player.isPlayerControlled = true;
		Player.fallValue = Player.fallValueUncapped = 0f;
		Player.causeOfDeath = CauseOfDeath.Unknown;
		Player.transform.position = host.Game.Round.shipLandingPosition.position;
		Engine.Frame();
	}

	/// <summary>Plays a client (or the host again): the NetworkManager's server flag.</summary>
	void Server(bool on) => AccessTools.Property(typeof(NetworkManager), nameof(NetworkManager.IsServer)).SetValue(host.Game.Network, on);

	/// <summary>
	/// Only int, float and double are accepted, and anything else throws. Write 12f and -1.0, not
	/// 12 or -1. For example, Bytes(seed, id, started) is 4 + 4 + 8 = 16 bytes, with fields at
	/// offsets 0, 4 and 8.
	/// </summary>
	static byte[] Bytes(params object[] values) => values.SelectMany(v => v switch
	{
		int i => BitConverter.GetBytes(i),
		float f => BitConverter.GetBytes(f),
		double d => BitConverter.GetBytes(d),
		_ => throw new ArgumentException(),
	}).ToArray();

	/// <summary>
	/// Counts only messages sent after index from with this name and target. The default target is
	/// the server.
	/// </summary>
	int Sent(string name, int from, ulong target = NetworkManager.ServerClientId) => Messages.Sent.Skip(from).Count(m => m.Name == name && m.Target == target);

	[Fact]
	public void TheMazeIsBakedOncePerVisitInsteadOfTheDungeonAndWithoutJackNothingRegisters()
	{
		host.Landed(4242);
		host.Game.Rounds.BakeDunGenNavMesh();
		Assert.Single(CircusPlugin.MazeRoot.GetComponentsInChildren<NavMeshSurface>());
		Assert.Null(host.Game.Rounds.dungeonGenerator.Generator.CurrentDungeon.GetComponent<NavMeshSurface>());
		// Arrival 3 is the first inside arrival (see the F8 test), so the baked maze must reach
		// it.
		Assert.True(NavMesh.SamplePosition(CircusPlugin.Arrivals[3], out _, 1f, NavMesh.AllAreas));
		Assert.Null(CircusPlugin.MazeRoot.transform.Find("JackNavigationAreas"));
		Assert.Contains("CIRCUS_JACK Jack Skellington mod not installed", host.Run("key F9"));
	}

	[Fact]
	public void WithJackTheMazeRegistersItsSpawnPointsAndLeavingUnregistersIt()
	{
		// A separate host process with the JackSkellington mod and test controls on, so F9 can
		// report.
		string output = HostProcess.Run("JackSkellington", "land 5\nkey F9\nleave\nland 6\nkey F9\nquit\n", "[Testing]\nEnableTestControls = true\n");
		int Spawns(int seed)
		{
			var stack = new MazeStack(seed);
			// Counts plain cells (no connector room, no hazard) on every floor, the same rule
			// SafeGround uses.
			return Enumerable.Range(0, stack.Count).Sum(f => Enumerable.Range(0, stack.Floors[f].Openings.Length).Count(c => stack.ConnectorRoom(f, c) == 0 && !stack.IsHazardCell(f, c)));
		}
		string World(int seed) => "world=77 Circus Labyrinth seed=" + seed + " spawns=" + Spawns(seed) + " arrivals=3 priority=" + int.MaxValue;
		Assert.Contains("CIRCUS_MOB_BRIDGE " + World(5), output);
		// \r is stripped so the "\n" terminator matches on CRLF output too.
		Assert.Contains("CIRCUS_JACK " + World(5) + "\n", output.Replace("\r", ""));
		Assert.Contains("CIRCUS_JACK " + World(6) + "\n", output.Replace("\r", ""));
	}

	[Fact]
	public void HidingItemMeshesHidesACustomItemsVisualAndScanNodeAndShowingDrawsItAgain()
	{
		host.Landed(4242);
		var custom = Object.FindObjectsOfType<GrabbableObject>().First(g => CircusScrap.Find(g.itemProperties) != null);
		var visual = custom.transform.Find("CircusScrapVisual").gameObject;
		var scan = custom.transform.Find("CircusScrapScanNode");
		// Ends on true, so the item is left visible for later tests and its renderers are checked
		// in that state.
		foreach (bool enable in new[] { false, true })
		{
			custom.EnableItemMeshes(enable);
			Assert.Equal(enable, visual.activeSelf);
			Assert.Equal(enable, scan.GetComponent<ScanNodeProperties>().enabled);
			Assert.Equal(enable, scan.GetComponent<SphereCollider>().enabled);
		}
		Assert.NotEmpty(visual.GetComponentsInChildren<MeshRenderer>());
		Assert.All(visual.GetComponentsInChildren<MeshRenderer>(), r => Assert.True(r.enabled));
	}

	[Fact]
	public void StandingOnAFragileBridgeOrAFalsePlatformShakesDropsAndHidesItAndTellsTheClients()
	{
		// A fresh landing, so no panel has already been dropped by an earlier test.
		host.Left();
		host.Landed(4242);
		try
		{
			var bridge = CircusPlugin.Interior.Hazards.First(h => h.Plan.Kind == MazeHazardKind.Fragile).FallingPlatforms[0];
			var round = CircusPlugin.Interior.Hazards.SelectMany(h => h.FallingPlatforms).First(p => p.Radius > 0f);
			// Hazard-space surface centre, rotated and offset into maze space, then 0.1 above so
			// goto lands on top.
			Vector3 Surface(CircusFallingGeometry p) => Maze(p.Hazard.Center + p.Hazard.Rotation * p.SurfaceCenter + Vector3.up * .1f);
			var rest = bridge.Panel.localPosition;
			Player.isInsideFactory = true;
			int sent = Messages.Sent.Count;
			Assert.Contains("CIRCUS_FRAGILE_STARTED id=" + bridge.Id + " round=False", Goto(Surface(bridge)));
			// FloorState layout: int seed, int panel id, double start time. It is sent to all
			// clients.
			var state = Messages.Sent.Skip(sent).Single(m => m.Name == FloorState);
			Assert.Equal(CustomMessagingManager.AllClients, state.Target);
			Assert.Equal(Bytes(4242, bridge.Id), state.Data.Take(8).ToArray());
			Assert.Equal(Now, BitConverter.ToDouble(state.Data, 8));
			// Timeline from the start: still within 0.03 of rest at 0.8 s, colliders off and
			// sinking by 1.0 s, visible at 3.05 s, hidden by 3.15 s.
			host.Run("wait 0.8");
			Assert.InRange((bridge.Panel.localPosition - rest).magnitude, 0f, .03f);
			Assert.All(bridge.Panel.GetComponentsInChildren<Collider>(), c => Assert.True(c.enabled));
			host.Run("wait 0.2");
			Assert.All(bridge.Panel.GetComponentsInChildren<Collider>(), c => Assert.False(c.enabled));
			Assert.True(bridge.Panel.localPosition.y < rest.y);
			host.Run("wait 2.05");
			Assert.True(bridge.Panel.gameObject.activeSelf);
			host.Run("wait 0.1");
			Assert.False(bridge.Panel.gameObject.activeSelf);
			Assert.Contains("CIRCUS_FRAGILE_STARTED id=" + round.Id + " round=True", Goto(Surface(round)));
			sent = Messages.Sent.Count;
			// A sync request from client 5 must be answered to client 5 only.
			Messages.Deliver(FloorSync, 5, Bytes(4242));
			var snapshot = Messages.Sent.Skip(sent).Single(m => m.Name == FloorSync && m.Target == 5).Data;
			Assert.Equal(CircusPlugin.Interior.Hazards.Sum(h => h.FallingPlatforms.Count), BitConverter.ToInt32(snapshot, 4));
			// Snapshot layout: int seed, int count, then count entries of 12 bytes (int id, double
			// start) from offset 8. A negative start marks an idle panel, so only the bridge and
			// the round platform count here.
			Assert.Equal(2, Enumerable.Range(0, (snapshot.Length - 8) / 12).Count(i => BitConverter.ToDouble(snapshot, 12 + i * 12) >= 0));
		}
		finally
		{
			Restore();
		}
	}

	[Fact]
	public void AClientStartsPanelsFromTheServersStateAndSnapshotKeepingTheEarliestStartAndIgnoringBadMessages()
	{
		host.Left();
		host.Landed(4242);
		var panels = CircusPlugin.Interior.Hazards.SelectMany(h => h.FallingPlatforms).ToArray();
		var rest = panels.Select(p => p.Panel.localPosition.y).ToArray();
		bool Hidden(int i) => !panels[i].Panel.gameObject.activeSelf;
		float Drop(int i) => rest[i] - panels[i].Panel.localPosition.y;
		void State(ulong sender, int seed, int i, double started) => Messages.Deliver(FloorState, sender, Bytes(seed, panels[i].Id, started));
		Server(false);
		try
		{
			int sent = Messages.Sent.Count;
			// A client waiting 2.5 s sends three sync requests to the server.
			host.Run("wait 2.5");
			Assert.Equal(3, Sent(FloorSync, sent));
			// Only sender 0 with seed 4242 and a finite, non-negative start counts. Panel 1 gets a
			// wrong seed, a wrong sender, -1, NaN and infinity, and must not move.
			State(0, 4242, 0, Now - 5);
			State(0, 4243, 1, Now - 5);
			State(2, 4242, 1, Now - 5);
			foreach (double bad in new[] { -1, double.NaN, double.PositiveInfinity }) State(0, 4242, 1, bad);
			State(0, 4242, 2, Now - 2);
			host.Run("wait 0.05");
			Assert.True(Hidden(0));
			Assert.Equal(0f, Drop(1));
			Assert.InRange(Drop(2), 5f, 25f);
			// A later start must not replace an earlier one, so panel 2 keeps dropping from Now -
			// 2.
			State(0, 4242, 2, Now);
			host.Run("wait 0.05");
			Assert.InRange(Drop(2), 5f, 25f);
			// An earlier start replaces the later one and puts panel 2 past its hide time.
			State(0, 4242, 2, Now - 5);
			host.Run("wait 0.05");
			Assert.True(Hidden(2));
			// Rejected snapshots: a count above the panel total, a negative count, a wrong seed,
			// and sender 4 rather than the server.
			Messages.Deliver(FloorSync, 0, Bytes(4242, panels.Length + 1, panels[3].Id, Now - 5));
			Messages.Deliver(FloorSync, 0, Bytes(4242, -1));
			Messages.Deliver(FloorSync, 0, Bytes(4243, 1, panels[3].Id, Now - 5));
			Messages.Deliver(FloorSync, 4, Bytes(4242, 1, panels[3].Id, Now - 5));
			host.Run("wait 1");
			Assert.False(Hidden(3));
			Messages.Deliver(FloorSync, 0, Bytes(4242, 2, panels[3].Id, Now - 5, panels[4].Id, Now - 5));
			sent = Messages.Sent.Count;
			host.Run("wait 1.5");
			Assert.True(Hidden(3) && Hidden(4));
			// Once a valid snapshot has arrived, the client stops asking.
			Assert.Equal(0, Sent(FloorSync, sent));
		}
		finally
		{
			Server(true);
		}
	}

	[Fact]
	public void InsideTheSpikeVolumeOrFarBelowTheMazeThePlayerDies()
	{
		host.Landed(4242);
		var pit = CircusPlugin.Interior.Hazards.First(h => h.Plan.Kind == MazeHazardKind.Parkour);
		Vector3 Spot(float x, float y, float z) => Maze(pit.Center + pit.Rotation * new Vector3(x, y, z));
		float half = pit.Plan.Length / 2;
		try
		{
			Player.isInsideFactory = true;
			// Each point lies just outside the spike volume (|x| 3.46, z past half the length, y
			// -3.29 and -5.21), and 7.9 below the maze stays above the death depth.
			foreach (var edge in new[] { Spot(3.46f, -4f, 0f), Spot(-3.46f, -4f, 0f), Spot(0f, -4f, half + .01f), Spot(0f, -3.29f, 0f), Spot(0f, -5.21f, 0f), CircusPlugin.MazeOffset + Vector3.down * 7.9f })
				Assert.Contains("dead=False", Goto(edge));
			string log = Goto(Spot(3.4f, -5.1f, half - .1f));
			Assert.Contains("CIRCUS_SPIKE_DEATH id=" + pit.Plan.Id, log);
			Assert.Equal(CauseOfDeath.Crushing, Player.causeOfDeath);
			Restore();
			// With Restore having set the player outside, even the middle of the volume does not
			// kill.
			Assert.Contains("dead=False", Goto(Spot(0f, -4f, 0f)));
			Player.isInsideFactory = true;
			// 8.1 below the maze offset is past the death depth, which kills by suffocation.
			Assert.Contains("dead=True", Goto(CircusPlugin.MazeOffset + Vector3.down * 8.1f));
			Assert.Equal(CauseOfDeath.Suffocation, Player.causeOfDeath);
		}
		finally
		{
			Restore();
		}
	}

	[Fact]
	public void ASlideCarriesThePlayerDownAFloorWithInputLockedAndNoJumping()
	{
		host.Landed(4242);
		var slide = CircusPlugin.Interior.Slides[0];
		var jump = AccessTools.Method(typeof(PlayerControllerB), "Jump_performed");
		try
		{
			host.Run("enter 0");
			// The log numbers the upper floor one above slide.UpperFloor.
			Assert.Contains("CIRCUS_SLIDE_START upperFloor=" + (slide.UpperFloor + 1) + " lowerFloor=" + slide.UpperFloor, Goto(Maze(slide.Points[0])));
			Assert.True(Player.disableMoveInput);
			// Move input is re-enabled only to show that the slide itself refuses the jump.
			Player.disableMoveInput = false;
			jump.Invoke(Player, null);
			Assert.False(Player.isJumping);
			Player.disableMoveInput = true;
			// The slide must zero these every frame, so the ride builds no fall.
			Player.fallValue = Player.fallValueUncapped = -30f;
			host.Run("wait 1");
			Assert.Equal((0f, 0f), (Player.fallValue, Player.fallValueUncapped));
			// The slide lasts 3.6 s. One second plus one 1/60 s frame gives t = (1 + 1/60) / 3.6 ≈
			// 0.2824 along the path.
			Assert.True((Player.transform.position - Maze(slide.Sample(1f / 3.6f * (1f + 1f / 60)) + Vector3.up * .1f)).magnitude < .1f);
			// The end falls between 3.5 s and 3.65 s after the start, matching the 3.6 s length.
			Assert.DoesNotContain("CIRCUS_SLIDE_END", host.Run("wait 2.5"));
			Assert.Contains("CIRCUS_SLIDE_END lowerFloor=" + slide.UpperFloor, host.Run("wait 0.15"));
			Assert.True((Player.transform.position - Maze(slide.Points[^1] + Vector3.up * .1f)).magnitude < .01f);
			Assert.False(Player.disableMoveInput);
			jump.Invoke(Player, null);
			Assert.True(Player.isJumping);
		}
		finally
		{
			Restore();
		}
	}

	[Fact]
	public void CaineRunsHisRouteAsAHarmlessMobFromTheHostsBroadcastStateAndIsHeardWhenSeenNearby()
	{
		host.Landed(4242);
		Assert.Matches(@"CIRCUS_CAINE_READY height=2.1 floors=4 covered=[\d,]+ points=\d+ speed=[\d.]+ harmless=True chase=False", host.Log);
		var caine = CircusPlugin.MazeRoot.transform.Find("Caine_InteriorRunner");
		Assert.NotNull(caine.Find("Imported_caine"));
		Assert.NotNull(caine.GetComponent<CircusHarmlessMob>());
		Assert.Equal("Caine", caine.Find("CircusMobScanNode").GetComponent<ScanNodeProperties>().subText);
		// CaineState layout: int seed, float speed, double epoch.
		var state = Messages.Sent.Last(m => m.Name == CaineState && m.Target == CustomMessagingManager.AllClients).Data;
		Assert.Equal(4242, BitConverter.ToInt32(state, 0));
		Assert.Equal(CircusCaineRoute.SpeedFromPlayer(4.6f), BitConverter.ToSingle(state, 4));
		host.Run("wait 1");
		var pose = new CircusCaineRoute(CircusPlugin.Stack).Sample(Now - BitConverter.ToDouble(state, 8), BitConverter.ToSingle(state, 4));
		Assert.True((caine.localPosition - pose.Position).magnitude < 1e-3);
		int sent = Messages.Sent.Count;
		// A request with the wrong seed gets no reply. The right seed gets the same state back,
		// sent only to client 7.
		Messages.Deliver(CaineRequest, 7, Bytes(4243));
		Messages.Deliver(CaineRequest, 7, Bytes(4242));
		Assert.Equal(state, Messages.Sent.Skip(sent).Single().Data);
		Assert.Equal(7ul, Messages.Sent.Last().Target);
		var voice = caine.GetComponent<AudioSource>();
		void Follow(float seconds, float above)
		{
			for (float t = 0; t < seconds; t += Time.deltaTime)
			{
				Player.transform.position = caine.position + Vector3.up * above;
				Engine.Frame();
			}
		}
		try
		{
			// Outside the factory he is not heard; inside, he is heard within 0.2 s.
			Follow(.5f, 0f);
			Assert.False(voice.isPlaying);
			Player.isInsideFactory = true;
			Follow(.2f, 0f);
			Assert.True(voice.isPlaying);
			// At 4 above, playback is still on after 5.6 s and off by 6.2 s.
			Follow(5.6f, 4f);
			Assert.True(voice.isPlaying);
			Follow(.6f, 4f);
			Assert.False(voice.isPlaying);
		}
		finally
		{
			Restore();
		}
	}

	[Fact]
	public void AsAClientCaineWaitsAskingOnceASecondUntilAValidStateFromTheServer()
	{
		host.Landed(4242);
		var route = new CircusCaineRoute(CircusPlugin.Stack);
		Server(false);
		try
		{
			int mark = host.Mark, sent = Messages.Sent.Count;
			// As a client, Caine has no speed until the server answers.
			CircusCaine.BeginVisit();
			Assert.Contains("speed=awaiting host", host.Since(mark));
			host.Run("wait 2.5");
			var caine = CircusPlugin.MazeRoot.transform.Find("Caine_InteriorRunner");
			// 2.5 s gives three requests, each carrying only the seed.
			Assert.Equal(3, Sent(CaineRequest, sent));
			Assert.Equal(Bytes(4242), Messages.Sent.Last(m => m.Name == CaineRequest).Data);
			double epoch = Now - 2;
			// Rejected in turn: sender 3 rather than the server, seed 4243, speeds 54.1, 0.8 and
			// NaN, and epoch -1. The speed 12 lies in the accepted range.
			Messages.Deliver(CaineState, 3, Bytes(4242, 12f, epoch));
			Messages.Deliver(CaineState, 0, Bytes(4243, 12f, epoch));
			Messages.Deliver(CaineState, 0, Bytes(4242, 54.1f, epoch));
			Messages.Deliver(CaineState, 0, Bytes(4242, .8f, epoch));
			Messages.Deliver(CaineState, 0, Bytes(4242, float.NaN, epoch));
			Messages.Deliver(CaineState, 0, Bytes(4242, 12f, -1.0));
			host.Run("wait 0.1");
			Assert.False(caine.gameObject.activeSelf);
			Messages.Deliver(CaineState, 0, Bytes(4242, 12f, epoch));
			sent = Messages.Sent.Count;
			host.Run("wait 1.5");
			Assert.True((caine.localPosition - route.Sample(Now - epoch, 12f).Position).magnitude < 1e-3);
			Assert.Equal(0, Sent(CaineRequest, sent));
			Assert.True((caine.localPosition - route.Sample(Now - epoch, 12f).Position).magnitude < 1e-3);
		}
		finally
		{
			Server(true);
			// Begun again as host, so later tests find Caine running from the host's state.
			CircusCaine.BeginVisit();
		}
	}

	[Fact]
	public void TheScannerShowsMobAndDoorNodesInRangeInViewAndOnTheSameSide()
	{
		host.Landed(4242);
		ScanNodeProperties Node(string portal) => Object.FindObjectsOfType<EntranceTeleport>().Single(p => p.name == portal).transform.Find("CircusDoorScanNode").GetComponent<ScanNodeProperties>();
		var mob = CircusScanNodes.Targets.First(t => t.Node.nodeType == 1 && !t.Inside && t.Node.isActiveAndEnabled).Node;
		bool Scanned(ScanNodeProperties node, float distance, float turn = 0f, bool inside = false)
		{
			Player.isInsideFactory = inside;
			// Stands 1.6 below the node and distance back along -z, turned by turn degrees of yaw.
			Goto(node.transform.position + new Vector3(0f, -1.6f, -distance), turn);
			return host.Run("scan").Contains("Scanned " + node.headerText) && host.Game.Hud.scanNodes.Contains(node);
		}
		try
		{
			// The mob is scanned at 20 but not at 46, nor when turned away.
			Assert.True(Scanned(mob, 20f));
			Assert.Equal(CircusScanNodes.MobHeader, mob.headerText);
			Assert.False(Scanned(mob, 20f, 180f));
			Assert.False(Scanned(mob, 46f));
			// Door nodes reach between 59 and 61.
			Assert.True(Scanned(Node("CircusPortal_0"), 59f));
			Assert.False(Scanned(Node("CircusPortal_0"), 61f));
			// Portal 3 is an inside portal, seen only from inside; portal 0 is not seen from
			// inside.
			Assert.False(Scanned(Node("CircusPortal_3"), 10f));
			Assert.True(Scanned(Node("CircusPortal_3"), 10f, 0f, true));
			Assert.False(Scanned(Node("CircusPortal_0"), 10f, 0f, true));
		}
		finally
		{
			Restore();
		}
	}

	[Fact]
	public void TheClockIsHiddenInsideTheCircusAndShownOutside()
	{
		host.Landed(4242);
		var clock = host.Game.Hud.Clock;
		try
		{
			host.Run("enter 0");
			Assert.Equal(0f, clock.targetAlpha);
			host.Run("exit 0");
			Assert.Equal(1f, clock.targetAlpha);
			// F8 cycles through the six arrivals, so at most six presses reach an inside one.
			for (int k = 0; k < 6 && !Player.isInsideFactory; k++) host.Run("key F8");
			Assert.True(Player.isInsideFactory);
			Assert.Equal(0f, clock.targetAlpha);
		}
		finally
		{
			Restore();
		}
	}

	[Fact]
	public void HarmlessMobsTakeHitsOfPositiveForceOnly()
	{
		host.Landed(4242);
		IHittable mob = Object.FindObjectsOfType<CircusHarmlessMob>().First();
		// Only force above zero is taken, and the hitting player may be omitted.
		Assert.True(mob.Hit(1, Vector3.forward, Player));
		Assert.False(mob.Hit(0, Vector3.forward, Player));
		Assert.False(mob.Hit(-5, Vector3.forward));
	}

	[Fact]
	public void F8MovesTheHostThroughTheSixArrivalsInTurn()
	{
		host.Landed(4242);
		var seen = new List<int>();
		try
		{
			for (int k = 0; k < 6; k++)
			{
				string output = host.Run("key F8");
				int i = Array.FindIndex(CircusPlugin.Arrivals, a => (a - Player.transform.position).magnitude < .01f);
				Assert.Contains("[Tip] Circus test: Entrance position " + i, output);
				// Arrivals 3 to 5 are inside, 0 to 2 outside.
				Assert.Equal(i >= 3, Player.isInsideFactory);
				seen.Add(i);
			}
			// Any start, then in turn with wrap-around; for example, 4 gives 4, 5, 0, 1, 2, 3.
			Assert.Equal(Enumerable.Range(seen[0], 6).Select(i => i % 6), seen);
			// F8 does nothing unless the player is the host.
			AccessTools.Property(typeof(NetworkManager), nameof(NetworkManager.IsHost)).SetValue(host.Game.Network, false);
			var before = Player.transform.position;
			host.Run("key F8");
			Assert.Equal(before, Player.transform.position);
		}
		finally
		{
			AccessTools.Property(typeof(NetworkManager), nameof(NetworkManager.IsHost)).SetValue(host.Game.Network, true);
			Restore();
		}
	}

	[Fact]
	public void SafeGroundIsAPlainCellNearItsFloorAndAConnectorRoomOnlyWhenAsked()
	{
		host.Landed(4242);
		var stack = CircusPlugin.Stack;
		var safe = AccessTools.MethodDelegate<Func<Vector3, bool, bool>>(AccessTools.Method(typeof(CircusMobBridge), "SafeGround"));
		Vector3 At(int cell, float up = 0f, int floor = 1) => CircusPlugin.MazeOffset + CircusPlugin.Interior.StackCell(stack, floor, cell) + Vector3.up * up;
		int Cell(Func<int, bool> match) => Enumerable.Range(0, stack.Floors[1].Openings.Length).First(match);
		int plain = Cell(c => stack.ConnectorRoom(1, c) == 0 && !stack.IsHazardCell(1, c));
		int room = Cell(c => stack.ConnectorRoom(1, c) == 1), closed = Cell(c => stack.ConnectorRoom(1, c) == 2);
		// A plain cell is safe up to 0.3 above its floor, even when rooms are allowed.
		Assert.True(safe(At(plain, .29f), false));
		Assert.False(safe(At(plain, .31f), false));
		Assert.False(safe(At(plain, .31f), true));
		// A hazard cell is never safe.
		Assert.False(safe(At(stack.Hazards.First(h => h.Floor == 1).Cell), true));
		// A connector room of kind 1 is safe only when asked for, up to 0.65 above. Kind 2 never
		// is.
		Assert.False(safe(At(room), false));
		Assert.True(safe(At(room, .64f), true));
		Assert.False(safe(At(room, .66f), true));
		Assert.False(safe(At(closed), true));
		// Seven floor widths to the side, 24 below, or 12 per floor above lies outside the maze.
		Assert.False(safe(At(plain) + Vector3.right * 7f * stack.Floors[1].Width, false));
		Assert.False(safe(At(plain, -24f), false));
		Assert.False(safe(At(plain, 12f * stack.Count), false));
	}
}
