/*
 * Checks what the shared host fixture leaves behind after starting the plugin: log lines, the
 * written config file, the startup report, the registered moon and its scrap. Most tests only read
 * the fixture's log, root folder and game objects. The one that changes static plugin state
 * restores it in a finally block, so tests sharing the "game" collection still see the host's
 * single registration.
 */
using System.IO;
using System.Linq;
using CircusLabyrinth;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using Xunit;

namespace CircusTests;

/// <summary>What the plugin does before any command, as the host starts it.</summary>
[Collection("game")]
public class StartTests(HostFixture host)
{
	[Fact]
	public void AwakeBindsTheSettingsPatchesCreatesTheRuntimeAndWritesTheStartupReport()
	{
		Assert.Contains("Circus Labyrinth 0.14.3 loaded.", host.Log);
		Assert.Contains("Circus empty content container registered", host.Log);
		string config = File.ReadAllText(Path.Combine(host.Root, "config", "SylaRa.CircusLabyrinth.cfg"));
		foreach (string key in new[] { "RoutePrice", "MusicVolume", "MusicFile", "FlickeringLamps", "EnableTestControls" }) Assert.Contains(key + " = ", config);
		Assert.True(CircusPlugin.TestMode.Value);
		Assert.NotNull(CircusPlugin.Runtime);
		string startup = File.ReadAllText(Path.Combine(host.Root, "plugins", "CircusLabyrinth-startup.txt"));
		Assert.Contains("[AWAKE] ", startup);
		// The pattern requires the plugin id among the owners listed on the AWAKE_PATCHED line
		// before the next semicolon.
		Assert.Matches(@"\[AWAKE_PATCHED\] .*awakePatchOwners=[^;]*SylaRa\.CircusLabyrinth", startup);
		Assert.Contains("[SETUP_COMPLETE] ", startup);
	}

	[Fact]
	public void TheMoonIsRegisteredFromTheExperimentationTemplate()
	{
		Assert.Contains("Registered 77 Circus Labyrinth. Terminal: route circus.", host.Log);
		Assert.Contains("CIRCUS_CATALOGUE registered=True configured=True", host.Log);
		var moon = PatchedContent.ExtendedLevels.Single(l => l.OverrideRouteNoun == "circus");
		Assert.Equal(0, moon.RoutePrice);
		Assert.Equal("Level1Experimentation", moon.SelectableLevel.sceneName);
		Assert.Equal("MouthDog", moon.SelectableLevel.OutsideEnemies.Single().enemyType.enemyName);
		Assert.Empty(moon.SelectableLevel.Enemies);
		Assert.Empty(moon.SelectableLevel.DaytimeEnemies);
	}

	[Fact]
	public void WithoutAnExperimentationLevelRegistrationFailsAndLeavesALaterCallFreeToRetry()
	{
		// The private static flag is cleared by reflection so ConfigureFrom runs its registration
		// again instead of returning early.
		var configured = AccessTools.Field(typeof(CircusPlugin), "moonConfigured");
		configured.SetValue(null, false);
		try
		{
			// Since(mark) limits the check to log lines written after this point, so the host's
			// earlier successful registration cannot satisfy or mask the assert.
			int mark = host.Mark;
			// An empty array gives ConfigureFrom no level to use as the Experimentation template.
			CircusPlugin.ConfigureFrom(new SelectableLevel[0]);
			Assert.Contains("Cannot register Circus: Experimentation template missing.", host.Since(mark));
			// The flag stays false after the failure, which lets a later call try again.
			Assert.False((bool)configured.GetValue(null));
		}
		finally
		{
			// The host's own registration stands; a second one would add a second moon.
			configured.SetValue(null, true);
		}
	}

	[Fact]
	public void TheSevenScrapItemsAndPrefabsAreRegisteredBeforeListening()
	{
		Assert.Matches(@"CIRCUS_SCRAP_REGISTERED items=7 .*registeredBeforeListening=True", host.Log);
		Assert.Equal(7, CircusScrap.Entries.Count);
		Assert.All(CircusScrap.Entries, e => Assert.Contains(host.Game.Network.NetworkConfig.Prefabs.Prefabs, p => p.Prefab == e.Prefab));
		var moon = PatchedContent.ExtendedLevels.Single(l => l.OverrideRouteNoun == "circus").SelectableLevel;
		Assert.All(CircusScrap.Entries, e => Assert.Contains(moon.spawnableScrap, s => s.spawnableItem == e.Item));
		// The first scrap item must not appear in the game's first level, so registration did not
		// add it there.
		Assert.DoesNotContain(host.Game.Round.levels[0].spawnableScrap, s => s.spawnableItem == CircusScrap.Entries[0].Item);
		// Entry 5's definition must have its two-handed setting carried onto the registered item.
		Assert.Equal(CircusScrap.Entries[5].Definition.TwoHanded, CircusScrap.Entries[5].Item.twoHanded);
	}
}
