/*
 * Checks sound, atmosphere, animation, the startup watcher and audio protection on the shared
 * started game. Time is advanced through host "wait" commands, and behaviour is read from log
 * markers taken after a mark. The helpers find the plugin's audio sources by name under its
 * runtime object. Several tests change static config entries or reflection-set flags and put them
 * back in finally blocks, because the plugin's state outlives each test. Some tests end with
 * host.Left so that the next landing starts fresh.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CircusLabyrinth;
using HarmonyLib;
using SylaRa.Audio;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace CircusTests;

/// <summary>Music, ambience, atmosphere, animation, the startup watcher and protected audio.</summary>
[Collection("game")]
public class SoundTests(HostFixture host)
{
	/// <summary>
	/// Finds a named child of the plugin runtime and takes its AudioSource.
	/// </summary>
	static AudioSource Source(string name) => CircusPlugin.Runtime.transform.Find(name).GetComponent<AudioSource>();
	static AudioSource Music => Source("CircusLabyrinth_Soundtrack");
	static Transform Player => GameNetworkManager.Instance.localPlayerController.transform;

	void Outside()
	{
		// Previous tests may leave the player inside, so the player is taken out through pair 0
		// only when needed.
		if (GameNetworkManager.Instance.localPlayerController.isInsideFactory) host.Run("exit 0");
	}

	[Fact]
	public void EachVisitPlaysTheCalliopeWithoutAFileFadingTowardTheInsideOrOutsideVolume()
	{
		host.Landed(4242);
		Outside();
		// The whole log is searched rather than text after a mark, because this message may come
		// from an earlier landing.
		Assert.Contains("night-at-the-carnival.ogg; using the original calliope fallback.", host.Log);
		// Only the last visit line counts; it must be seed 4242 choosing excerpt 1 of 1.
		Assert.EndsWith("seed=4242 excerpt=1/1", Regex.Matches(host.Log, @"CIRCUS_AUDIO_VISIT seed=\d+ excerpt=\S+").Last().Value);
		Assert.Contains(".Soundtrack.Fallback.0.", Music.clip.name);
		Assert.True(Music.isPlaying && Music.loop);
		// A steady pitch keeps most of the late note 41 (B4, from 23.78 s) at 493.88 Hz.
		var pcm = new float[Music.clip.samples];
		Music.clip.GetData(pcm, 0);
		// A single-bin Fourier sum at 493.88 Hz is taken over 5000 samples (about 0.23 s) starting
		// at 23.81 s.
		double re = 0, im = 0, energy = 0;
		for (int i = 0, start = (int)(23.81f * 22050); i < 5000; i++)
		{
			double sample = pcm[start + i], angle = 2 * System.Math.PI * 493.88 * i / 22050;
			re += sample * System.Math.Cos(angle); im -= sample * System.Math.Sin(angle); energy += sample * sample;
		}
		// 2|X|²/(N·E) is the share of the window's energy at that frequency, and a pure sinusoid
		// gives 1. At least half the energy must sit there.
		Assert.InRange(2 * (re * re + im * im) / (5000 * energy), .5, 1);
		float volume = CircusPlugin.MusicVolume.Value;
		try
		{
			// At volume 1 the levels are the raw targets: 0.45 outside and 0.75 inside. Half a
			// second into the fade the level is between 0.55 and 0.6, and it reaches the target by
			// 1.5 s.
			CircusPlugin.MusicVolume.Value = 1f;
			host.Run("wait 2");
			Assert.Equal(.45f, Music.volume, 4);
			host.Run("enter 0");
			host.Run("wait 0.5");
			Assert.InRange(Music.volume, .55f, .6f);
			host.Run("wait 1");
			Assert.Equal(.75f, Music.volume, 4);
			host.Run("exit 0");
			host.Run("wait 1.5");
			Assert.Equal(.45f, Music.volume, 4);
		}
		finally { CircusPlugin.MusicVolume.Value = volume; }
	}

	[Fact]
	public void SeveralExcerptsNeverRepeatTheLastVisitsAndALongWavMusicFilePlaysA1200SecondWindow()
	{
		host.Landed(4242);
		string segments = Path.Combine(host.Root, "music", "audio", "segments"), wav = Path.Combine(host.Root, "long.wav");
		Directory.CreateDirectory(segments);
		// Three .ogg files whose content is plain text, each meant to fail decoding.
		for (int i = 1; i <= 3; i++) File.WriteAllText(Path.Combine(segments, "carnival-0" + i + ".ogg"), "not audio");
		string file = CircusPlugin.MusicFile.Value;
		try
		{
			int mark = host.Mark;
			Reload(Path.Combine(host.Root, "music"));
			// Each of the three files must fail with a format message and fall back to the
			// calliope, which leaves three excerpts.
			Assert.Equal(3, Regex.Matches(host.Since(mark), @"audio format\. \); using the original calliope fallback").Count);
			// Two visits with the same seed must pick different excerpts. The second must equal
			// ChooseExcerpt given the first as the excerpt to avoid.
			int first = Visit(7, 3), second = Visit(7, 3);
			Assert.NotEqual(first, second);
			Assert.Equal(CircusTiming.ChooseExcerpt(7, 3, first), second);

			File.WriteAllBytes(wav, Wav(1300));
			CircusPlugin.MusicFile.Value = wav;
			mark = host.Mark;
			Reload(host.Root);
			Assert.Contains("CIRCUS_AUDIO_READY excerpt=1/1 duration=1300.0s", host.Since(mark));
			Visit(4242, 1);
			// The window start is a choice out of 1000 scaled to 0..99.9 s; for example a choice
			// of 500 starts at 50 s. After 0.1 s the playhead must be just past it.
			float start = CircusTiming.ChooseExcerpt(4242, 1000) / 1000f * 100f;
			Assert.InRange(Music.time, start + .05f, start + .15f);
			// The playhead is placed 0.05 s before the 1200 s window ends, and after 0.1 s it must
			// have wrapped back to the window's start.
			Music.time = start + 1199.95f;
			host.Run("wait 0.1");
			Assert.InRange(Music.time, start, start + .1f);
		}
		finally
		{
			// The music file is restored and reloaded from the plugin folder. Leaving afterwards
			// makes the next test land fresh rather than reuse this visit's excerpt.
			CircusPlugin.MusicFile.Value = file;
			Reload(Path.GetDirectoryName(typeof(CircusPlugin).Assembly.Location));
			host.Left();
		}
	}

	/// <summary>
	/// Disposes and re-initialises the soundtrack from a directory, and the short wait lets the new
	/// load run and log.
	/// </summary>
	void Reload(string directory)
	{
		CircusSoundtrack.Dispose();
		CircusSoundtrack.Initialize(CircusPlugin.Runtime, directory);
		host.Run("wait 0.1");
	}

	/// <summary>
	/// Starts a visit and reads the 1-based excerpt number from the log, turning it 0-based. The \d
	/// takes a single digit, so counts above 9 would not parse. With several excerpts the clip name
	/// carries "Fallback.".
	/// </summary>
	int Visit(int seed, int count)
	{
		int mark = host.Mark;
		CircusSoundtrack.BeginVisit(seed);
		host.Run("wait 0.1");
		int chosen = int.Parse(Regex.Match(host.Since(mark), @"excerpt=(\d)/" + count).Groups[1].Value) - 1;
		Assert.Contains(".Soundtrack." + (count > 1 ? "Fallback." : "") + chosen + ".", Music.clip.name);
		Assert.True(Music.isPlaying);
		return chosen;
	}

	/// <summary>
	/// Builds an 8-bit mono PCM WAV at 1000 Hz, so 1000 data bytes per second: 1300 s gives
	/// 1,300,000 bytes after the 44-byte header.
	/// </summary>
	static byte[] Wav(int seconds)
	{
		int n = seconds * 1000;
		using var stream = new MemoryStream();
		using var w = new BinaryWriter(stream);
		w.Write("RIFF"u8); w.Write(36 + n); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
		w.Write(1000); w.Write(1000); w.Write((short)1); w.Write((short)8); w.Write("data"u8); w.Write(n); w.Write(new byte[n]);
		return stream.ToArray();
	}

	/// <summary>The source stands 1.225 from a hedge's centre line (cell walls lie 3.5 off the 7 m grid), on the listener's side.</summary>
	static bool ListenersSide(float source, float listener)
	{
		// For example, a source at 11.725 gives round(8.225 / 7) = 1 and a wall at 10.5, which is
		// 1.225 away. A listener at 13 is then on the same side, since both offsets are positive.
		float wall = System.MathF.Round((source - 3.5f) / 7f) * 7f + 3.5f;
		return Mathf.Abs(Mathf.Abs(source - wall) - 1.225f) < .01f && (source - wall) * (listener - wall) > 0f;
	}

	[Fact]
	public void InsideTheMazeLaughsAndHedgeRustlesComeOnScheduleNearThePlayerAndStopOutside()
	{
		host.Landed(4242);
		Outside();
		host.Run("enter 0");
		Transform laugh = Source("CircusLabyrinth_MazeLaughter").transform, rustle = Source("CircusLabyrinth_PrivateHedgeRustle").transform;
		float entered = Time.time;
		var laughs = new List<float>();
		var rustles = new List<float>();
		// The loop waits in 1 s steps, up to 150 s of game time, until two laughs and two rustles
		// have been seen.
		while (Time.time - entered < 150f && (laughs.Count < 2 || rustles.Count < 2))
		{
			string said = host.Run("wait 1");
			Vector3 away = laugh.position - Player.position, near = rustle.position - Player.position;
			if (said.Contains("CIRCUS_MAZE_LAUGH"))
			{
				laughs.Add(Time.time - entered);
				// A laugh sounds 1.3 above the player and exactly 7 away horizontally.
				Assert.Equal(1.3f, away.y, 3);
				Assert.Equal(7f, new Vector2(away.x, away.z).magnitude, 3);
			}
			if (said.Contains("CIRCUS_HEDGE_RUSTLE"))
			{
				rustles.Add(Time.time - entered);
				Assert.InRange(new Vector2(near.x, near.z).magnitude, 0f, CircusHedgeRustle.MaxDistance);
				Vector3 source = CircusPlugin.MazeRoot.transform.InverseTransformPoint(rustle.position), listener = CircusPlugin.MazeRoot.transform.InverseTransformPoint(Player.position);
				// Positions are compared in the maze's local frame, and the rustle may sit beside
				// a hedge running along either axis.
				Assert.True(ListenersSide(source.x, listener.x) || ListenersSide(source.z, listener.z), "the rustle sounds on the listener's side of its hedge");
			}
		}
		Assert.InRange(laughs[0], 20f, 51f);
		Assert.InRange(laughs[1] - laughs[0], 44f, 96f);
		Assert.InRange(rustles[0], 12f, 26f);
		Assert.InRange(rustles[1] - rustles[0], 21f, 49f);
		host.Run("exit 0");
		// After exiting, the test waits past whichever next sound would come later by those
		// offsets; for example, laughs[1]=100, rustles[1]=60 and 101 s elapsed give a wait of 95
		// s. Invariant culture keeps a dot as the decimal separator in the command.
		string outside = host.Run("wait " + (Mathf.Max(laughs[1] + 95f, rustles[1] + 48f) - (Time.time - entered) + 1f).ToString(System.Globalization.CultureInfo.InvariantCulture));
		Assert.DoesNotContain("CIRCUS_MAZE_LAUGH", outside);
		Assert.DoesNotContain("CIRCUS_HEDGE_RUSTLE", outside);
	}

	[Fact]
	public void EachSidesVolumeWeighsOnlyThereFogThinsAwayFromTheShipAndTheNearestLampsAreLit()
	{
		host.Landed(4242);
		Outside();
		var outside = CircusPlugin.ExteriorRoot.GetComponent<Volume>();
		var inside = CircusPlugin.MazeRoot.GetComponent<Volume>();
		outside.sharedProfile.TryGet(out Fog fog);
		bool flicker = CircusPlugin.Flicker.Value;
		// Flicker is switched off so that a lamp's enabled flag reflects only which lamps are
		// chosen as nearest.
		CircusPlugin.Flicker.Value = false;
		try
		{
			// The fog's mean free path is checked at x = 10, 42 and 120: 230, 147.5 and 65.
			foreach (var (x, path) in new[] { (10, 230f), (42, 147.5f), (120, 65f) })
			{
				host.Run("goto " + x + " 0 0");
				host.Run("wait 0.15");
				Assert.Equal(path, fog.meanFreePath.value, 3);
			}
			Assert.Equal((1f, 0f), (outside.weight, inside.weight));
			host.Run("goto 0 0 0");
			host.Run("wait 0.15");
			NearestLampsLit(CircusPlugin.Exterior, false);
			host.Run("enter 0");
			host.Run("wait 0.15");
			Assert.Equal((0f, 1f), (outside.weight, inside.weight));
			// Inside the maze, exactly 28 lamps must be lit.
			Assert.Equal(28, NearestLampsLit(CircusPlugin.Interior, true));
		}
		finally { CircusPlugin.Flicker.Value = flicker; }
	}

	/// <summary>
	/// A lamp counts as near within 55 m (3025 = 55²). Inside, it must also lie within 8 of a
	/// height 4.5 above the player. Lit lamps must be a subset of the near ones, numbering min(28,
	/// near). Any near lamp left dark must be no closer than the farthest lit one.
	/// </summary>
	static int NearestLampsLit(CircusGeometry geometry, bool inside)
	{
		Vector3 at = Player.position;
		float Distance(Light l) => (l.transform.position - at).sqrMagnitude;
		var near = geometry.Lamps.Where(l => Distance(l) <= 3025f && !(inside && Mathf.Abs(l.transform.position.y - at.y - 4.5f) > 8f)).ToArray();
		var lit = geometry.Lamps.Where(l => l.enabled).ToArray();
		Assert.NotEmpty(lit);
		Assert.Equal(Mathf.Min(28, near.Length), lit.Length);
		Assert.Subset(near.ToHashSet(), lit.ToHashSet());
		Assert.All(near.Except(lit), l => Assert.True(Distance(l) >= lit.Max(Distance)));
		return lit.Length;
	}

	[Fact]
	public void LampsFlickerBrieflyOnlyWithFlickeringLamps()
	{
		host.Landed(4242);
		if (!GameNetworkManager.Instance.localPlayerController.isInsideFactory) host.Run("enter 0");
		var lamps = CircusPlugin.Interior.Lamps;
		bool flicker = CircusPlugin.Flicker.Value;
		Light[] lit;
		try
		{
			CircusPlugin.Flicker.Value = false;
			host.Run("wait 0.15");
			lit = lamps.Where(l => l.enabled).ToArray();
			// With flicker off, no lit lamp may go dark across 40 waits of 0.12 s (4.8 s).
			for (int i = 0; i < 40; i++)
			{
				host.Run("wait 0.12");
				Assert.All(lit, l => Assert.True(l.enabled));
			}
			CircusPlugin.Flicker.Value = true;
			Light dark = null;
			// With flicker on, some lit lamp must go dark within 250 waits (30 s) and be back on
			// after 1 s.
			for (int i = 0; i < 250 && dark == null; i++)
			{
				host.Run("wait 0.12");
				dark = lit.FirstOrDefault(l => !l.enabled);
			}
			Assert.NotNull(dark);
			host.Run("wait 1");
			Assert.True(dark.enabled);
		}
		finally { CircusPlugin.Flicker.Value = flicker; }
	}

	[Fact]
	public void PartsMoveByNetworkTimeRigsArePosedNearThePlayerAndSkyAndCullingFollowTheVisit()
	{
		host.Landed(4242);
		Assert.Contains("CIRCUS_CHARACTER_ASSETS loaded=7/7", host.Log);
		Outside();
		var camera = GameNetworkManager.Instance.localPlayerController.gameplayCamera;
		// Takes the first child of the Imported_ LOD group nearest to a point, treated as that
		// rig's first bone.
		Transform FirstBone(GameObject under, Vector3 near) => under.GetComponentsInChildren<LODGroup>(true).Select(g => g.transform).Where(t => t.name.StartsWith("Imported_")).OrderBy(r => (r.position - near).sqrMagnitude).First().Cast<Transform>().First();
		Transform outer = FirstBone(CircusPlugin.ExteriorRoot, Player.position), inner = FirstBone(CircusPlugin.MazeRoot, CircusPlugin.Arrivals[3]);
		var turned = Quaternion.Euler(0f, 40f, 0f);
		// Both bones are turned by 40°. After the wait, only the rig near the player outside is
		// posed back to identity, while the maze rig keeps the turn until the player enters.
		outer.localRotation = inner.localRotation = turned;
		host.Run("wait 0.2");
		double time = host.Game.Network.ServerTime.Time;
		foreach (var part in CircusPlugin.Exterior.MovingParts.Concat(CircusPlugin.Interior.MovingParts))
		{
			var pose = (part.Target.localPosition, part.Target.localRotation, part.Target.localScale);
			// Applying each moving part at the current server time must leave its pose unchanged,
			// because the parts were already placed from that time.
			part.Apply(time);
			Assert.Equal(pose, (part.Target.localPosition, part.Target.localRotation, part.Target.localScale));
		}
		Assert.True(outer.localRotation == Quaternion.identity);
		Assert.True(inner.localRotation == turned);
		Assert.All(CircusPlugin.Exterior.Skies, s => Assert.True(s.enabled));
		Assert.All(CircusPlugin.Interior.Skies, s => Assert.False(s.enabled));
		// Occlusion culling is off during the visit and must be on again after leaving.
		Assert.False(camera.useOcclusionCulling);
		host.Run("enter 0");
		host.Run("wait 0.2");
		Assert.True(inner.localRotation == Quaternion.identity);
		Assert.All(CircusPlugin.Exterior.Skies, s => Assert.False(s.enabled));
		Assert.All(CircusPlugin.Interior.Skies, s => Assert.True(s.enabled));
		host.Left();
		Assert.True(camera.useOcclusionCulling);
	}

	int Watches() => Regex.Matches(File.ReadAllText(Path.Combine(host.Root, "plugins", "CircusLabyrinth-startup.txt")), @"\[WATCH\]").Count;

	[Fact]
	public void TheStartupWatcherAuditsEveryTenSecondsAndOnASceneChangeUntilTheLobbyAndRuntimeAreUp()
	{
		host.Landed(4242);
		string report = File.ReadAllText(Path.Combine(host.Root, "plugins", "CircusLabyrinth-startup.txt"));
		// The report must hold exactly one audit in SampleScene with both objects alive, and
		// exactly one on the level's scene change.
		Assert.Single(Regex.Matches(report, @"\[WATCH\] bootstrapAlive=True; runtimeAlive=True;.* scene=SampleScene;"));
		Assert.Single(Regex.Matches(report, @"\[WATCH\] .* scene=Level1Experimentation;"));
		var watcher = Resources.FindObjectsOfTypeAll<CircusStartupWatcher>().Single();
		Assert.False(watcher.enabled);
		var lobby = AccessTools.Property(typeof(LethalLevelLoader.Plugin), "IsLobbyInitialized");
		int count = Watches();
		try
		{
			// With the lobby flag forced false, the re-enabled watcher audits at once, not again
			// by 9.9 s, again by 10.1 s, and once on the scene change when leaving.
			lobby.SetValue(null, false);
			watcher.enabled = true;
			host.Run("wait 0.1");
			Assert.Equal(count + 1, Watches());
			host.Run("wait 9.8");
			Assert.Equal(count + 1, Watches());
			host.Run("wait 0.2");
			Assert.Equal(count + 2, Watches());
			host.Left();
			Assert.Equal(count + 3, Watches());
		}
		finally { lobby.SetValue(null, true); }
		// Once the flag is true again, the next ten-second audit is the last, and the watcher
		// disables itself.
		host.Run("wait 10.1");
		Assert.Equal(count + 4, Watches());
		Assert.False(watcher.enabled);
	}

	/// <summary>
	/// Every frame, puts its clip on each listed source and restarts it.
	/// </summary>
	sealed class OtherSoundMod : MonoBehaviour
	{
		public AudioSource[] Sources;
		public AudioClip Clip;
		void Update()
		{
			foreach (var source in Sources)
			{
				source.clip = Clip;
				source.Play();
			}
		}
	}

	[Fact]
	public void AClipAnotherModSwapsOntoABoundSourceIsPutBackWithOneWarning()
	{
		host.Landed(4242);
		var music = Music;
		var own = music.clip;
		var once = new GameObject("CircusTestOneShot").AddComponent<AudioSource>();
		var blip = AudioClip.Create("blip", 8000, 1, 8000, false);
		// The one-shot clip is 8000 samples at 8000 Hz, one second long.
		ProtectedAudio.Play(once, blip);
		var mod = new GameObject("OtherSoundMod").AddComponent<OtherSoundMod>();
		mod.Sources = new[] { music, once };
		mod.Clip = AudioClip.Create("replacement", 100, 1, 1000, false);
		int mark = host.Mark;
		host.Run("wait 0.1");
		Object.Destroy(mod.gameObject);
		Object.Destroy(once.gameObject);
		string log = host.Since(mark);
		// Although the clip was swapped every frame, the bound music must keep its clip and keep
		// playing. The one-shot gets its blip back without restarting, and each source logs
		// exactly one restore line.
		Assert.Same(own, music.clip);
		Assert.True(music.isPlaying);
		Assert.Same(blip, once.clip);
		Assert.False(once.isPlaying);
		Assert.Single(Regex.Matches(log, "AUDIO_ISOLATION_RESTORED source=CircusLabyrinth_Soundtrack clip=" + own.name));
		Assert.Single(Regex.Matches(log, "AUDIO_ISOLATION_RESTORED source=CircusTestOneShot clip=" + blip.name));
	}

	[Fact]
	public void LCSoundToolsTwoReplacementMethodsArePatchedToLeaveThePluginsSourcesAndClipsAlone()
	{
		// The mod is loaded late here; the plugin looks for it again on its next tick, as on its first.
		var patch = typeof(LCSoundTool.Patches.AudioSourcePatch);
		// Clearing the private flag by reflection makes the plugin look for the sound tool again
		// on its next tick.
		AccessTools.Field(typeof(ProtectedAudio), "compatibilityChecked").SetValue(null, false);
		host.Run("wait 0.05");
		Assert.Contains("SylaRa.CircusLabyrinth.AudioIsolation", Harmony.GetPatchInfo(patch.GetMethod("RunDynamicClipReplacement")).Owners);
		Assert.Contains("SylaRa.CircusLabyrinth.AudioIsolation", Harmony.GetPatchInfo(patch.GetMethod("ReplaceClipWithNew")).Owners);
		var own = ProtectedAudio.Own(AudioClip.Create("own", 100, 1, 1000, false), "Test");
		var bound = new GameObject("CircusTestBound").AddComponent<AudioSource>();
		var other = new GameObject("CircusTestOther").AddComponent<AudioSource>();
		ProtectedAudio.Bind(bound, own);
		bound.clip = own;
		other.clip = AudioClip.Create("other", 100, 1, 1000, false);
		var replacement = AudioClip.Create("replacement", 100, 1, 1000, false);
		// Replacements are keyed by clip name; one is registered for the protected clip and one
		// for the other source's clip.
		LCSoundTool.Patches.AudioSourcePatch.replacedClips[own.name] = replacement;
		LCSoundTool.Patches.AudioSourcePatch.replacedClips["other"] = replacement;
		// The bound source keeps its own clip, ReplaceClipWithNew hands the protected clip back
		// unchanged, and the other source does get the replacement.
		LCSoundTool.Patches.AudioSourcePatch.RunDynamicClipReplacement(bound);
		Assert.Same(own, bound.clip);
		Assert.Same(own, LCSoundTool.Patches.AudioSourcePatch.ReplaceClipWithNew(own, other));
		LCSoundTool.Patches.AudioSourcePatch.RunDynamicClipReplacement(other);
		Assert.Same(replacement, other.clip);
		LCSoundTool.Patches.AudioSourcePatch.replacedClips.Clear();
		Object.Destroy(bound.gameObject);
		Object.Destroy(other.gameObject);
		int mark = host.Mark;
		// Given a type that has neither patched method, InstallCompatibility returns false and
		// logs that compatibility is unavailable.
		Assert.False(ProtectedAudio.InstallCompatibility(typeof(OtherSoundMod)));
		Assert.Contains("AUDIO_ISOLATION_COMPATIBILITY_UNAVAILABLE", host.Since(mark));
	}
}
