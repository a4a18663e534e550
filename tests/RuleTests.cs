/*
 * Checks the plugin's pure rules by calling its classes directly, without the shared game fixture.
 * The rules covered are maze stack planning and validation, scrap value scaling and clamping,
 * excerpt choice, ride and eye timing, patrol and slide paths, and falling surfaces. Caine's
 * speed, the generated calliope clip and the shipped asset files that are read from beside the
 * plugin assembly are checked the same way.
 */
using System;
using System.IO;
using System.Linq;
using CircusLabyrinth;
using UnityEngine;
using Xunit;

namespace CircusTests;

/// <summary>The rules the plugin rests on, through the plugin's own classes.</summary>
public class RuleTests
{
	[Fact]
	public void MazeStacksValidateAndPlanOnlyTheHazardKindsTheBuildersRead()
	{
		// Each of these seeds must give a stack that validates, has 1 to 5 floors, plans only
		// Parkour or Fragile hazards with at least one Parkour, and keeps every reward within the
		// reward range.
		foreach (int seed in new[] { 1, 77, 1234, 99991 })
		{
			var stack = new MazeStack(seed);
			stack.Validate();
			Assert.InRange(stack.Count, 1, 5);
			Assert.All(stack.Hazards, h => Assert.True(h.Kind == MazeHazardKind.Parkour || h.Kind == MazeHazardKind.Fragile));
			Assert.Contains(stack.Hazards, h => h.Kind == MazeHazardKind.Parkour);
			Assert.All(stack.Hazards.Where(h => h.Reward != null), h => Assert.InRange(h.Reward.Value, MazeStack.RewardMinValue, MazeStack.RewardMaxValue));
		}
		// A second constructor argument of 6 is refused with an out-of-range exception.
		Assert.Throws<ArgumentOutOfRangeException>(() => new MazeStack(1, 6));
	}

	[Fact]
	public void ScrapSpawnBoundsScaleBackIntoTheDefinitionRangeAndValuesClamp()
	{
		var bone = HorrorScrapCatalog.Items[0];
		// At multiplier 2 the spawn bounds are (20, 35). The upper bound is exclusive, so the
		// largest scaled value is (35 - 1) * 2 = 68.
		Assert.Equal((20, 35), bone.SpawnBounds(2f));
		foreach (float multiplier in new[] { .4f, 1f, 2.5f })
		{
			var (low, high) = bone.SpawnBounds(multiplier);
			// Both the lowest spawn value and the highest one (high - 1), scaled and truncated to
			// int, must land back inside Min..Max at each multiplier.
			Assert.InRange((int)(low * multiplier), bone.Min, bone.Max);
			Assert.InRange((int)((high - 1) * multiplier), bone.Min, bone.Max);
		}
		// A NaN or zero multiplier falls back to the unscaled bounds (Min, Max + 1).
		Assert.Equal((bone.Min, bone.Max + 1), bone.SpawnBounds(float.NaN));
		Assert.Equal((bone.Min, bone.Max + 1), bone.SpawnBounds(0f));
		// ClampValue raises 1 to Min, lowers 1000 to Max and passes 50 through unchanged.
		Assert.Equal(bone.Min, bone.ClampValue(1));
		Assert.Equal(bone.Max, bone.ClampValue(1000));
		Assert.Equal(50, bone.ClampValue(50));
	}

	[Fact]
	public void TheOnlyExcerptMayRepeatAndNoExcerptsIsRefused()
	{
		// With one excerpt, choosing after excerpt 0 still returns 0; with zero excerpts the call
		// throws.
		Assert.Equal(0, CircusTiming.ChooseExcerpt(5, 1, 0));
		Assert.Throws<ArgumentOutOfRangeException>(() => CircusTiming.ChooseExcerpt(1, 0));
	}

	[Fact]
	public void RidesTurnAtTheirOwnRatesAndEyesBlinkBriefly()
	{
		// Ten seconds gives 27 degrees in one mode and 36 in the other, so 2.7 and 3.6 degrees per
		// second. At -10 seconds the angle wraps into 0..360, since 360 - 36 = 324.
		Assert.Equal(27f, CircusTiming.RideAngle(10, true), 3);
		Assert.Equal(36f, CircusTiming.RideAngle(10, false), 3);
		Assert.Equal(324f, CircusTiming.RideAngle(-10, false), 3);
		// The eye is fully open at 0 and at 3 seconds but almost shut (0.04) at 0.12 seconds.
		Assert.Equal(1f, CircusTiming.EyeOpening(0, 0), 3);
		Assert.Equal(.04f, CircusTiming.EyeOpening(.12, 0), 3);
		Assert.Equal(1f, CircusTiming.EyeOpening(3, 0), 3);
	}

	[Fact]
	public void PatrolsWalkThereAndBackWaitingAtEachPoint()
	{
		// The two points are 0.85 apart. Sample(0.5) is at 0.425, so a leg takes 1 s. A repeat
		// after 8 s means two 1 s legs and two 3 s waits, so at 2 s it waits at the far point and
		// at 4.5 s it walks back along -x.
		var patrol = new CircusPatrol(new[] { Vector3.zero, new Vector3(0.85f, 0f, 0f) });
		var start = patrol.Sample(0);
		Assert.True(start.Walking);
		Assert.Equal(0.425f, patrol.Sample(.5).Position.x, 3);
		Assert.False(patrol.Sample(2).Walking);
		Assert.Equal(0.85f, patrol.Sample(2).Position.x, 3);
		Assert.Equal(-1f, patrol.Sample(4.5).Direction.x, 3);
		Assert.Equal(patrol.Sample(1.2).Position, patrol.Sample(1.2 + 8).Position);
	}

	[Fact]
	public void SlidesSampleAlongTheirPathAndFindTheNearestProgress()
	{
		// The segments are 4 and 10 long (0,-6,8), 14 in all. Progress 1/7 is 2 along the first
		// segment, and a progress of 2 clamps to the last point.
		var slide = new CircusSlideGeometry { Points = new[] { Vector3.zero, new Vector3(0f, 0f, 4f), new Vector3(0f, -6f, 12f) }, Length = 14f };
		Assert.Equal(new Vector3(0f, 0f, 2f), slide.Sample(1f / 7));
		Assert.Equal(new Vector3(0f, -6f, 12f), slide.Sample(2f));
		// The nearest path point to (1,0,2) is (0,0,2), which is 1 away at progress 2/14.
		Assert.Equal(2f / 14, slide.NearestProgress(new Vector3(1f, 0f, 2f), out float distance), 3);
		Assert.Equal(1f, distance, 3);
	}

	[Fact]
	public void FallingSurfacesAreTheBridgeBoxOrTheRoundPlatform()
	{
		// The default geometry is checked at fixed points: one on the surface, one at x = 3 and
		// one at height 0.4, which are both off it.
		var bridge = new CircusFallingGeometry();
		Assert.True(bridge.OnSurface(new Vector3(2.9f, .2f, 1.4f)));
		Assert.False(bridge.OnSurface(new Vector3(3f, 0f, 0f)));
		Assert.False(bridge.OnSurface(new Vector3(0f, .4f, 0f)));
		// For the round platform with radius 0.55 around (1,0,0), a point 0.5 away horizontally is
		// on it, 0.6 away is off, and below the surface is off.
		var round = new CircusFallingGeometry { Radius = .55f, SurfaceCenter = new Vector3(1f, 0f, 0f) };
		Assert.True(round.OnSurface(new Vector3(1.5f, .2f, 0f)));
		Assert.False(round.OnSurface(new Vector3(1.6f, 0f, 0f)));
		Assert.False(round.OnSurface(new Vector3(1f, -.2f, 0f)));
	}

	[Fact]
	public void CaineRunsAtAScaledPlayerSpeedClampedAndFallsBackOnABadOne()
	{
		// 4.6 maps to 10.2465, a factor of 2.2275. A NaN falls back to the result for 4.6, and
		// 1000 is capped at 54.
		Assert.Equal(10.2465f, CircusCaineRoute.SpeedFromPlayer(4.6f), 2);
		Assert.Equal(CircusCaineRoute.SpeedFromPlayer(4.6f), CircusCaineRoute.SpeedFromPlayer(float.NaN));
		Assert.Equal(54f, CircusCaineRoute.SpeedFromPlayer(1000f), 3);
	}

	[Fact]
	public void TheCalliopeFallbackIsTwentyEightSecondsThatStartAndEndSilent()
	{
		var clip = CircusMusic.Create();
		// 48 * 0.58 s = 27.84 s, and at 22050 Hz that is 613,872 samples.
		Assert.Equal(Mathf.RoundToInt(48 * .58f * 22050), clip.samples);
		Assert.Equal(22050, clip.frequency);
		var pcm = new float[clip.samples];
		clip.GetData(pcm, 0);
		// The first and last samples must be exactly zero, while some sample in between must
		// exceed 0.05 in magnitude.
		Assert.Equal(0f, pcm[0]);
		Assert.Equal(0f, pcm[^1]);
		Assert.Contains(pcm, s => Math.Abs(s) > .05f);
	}

	[Fact]
	public void ShippedDataPassesItsReadersAndCorruptCopiesDoNot()
	{
		// Assets are read from the folders beside the plugin assembly.
		string folder = Path.GetDirectoryName(typeof(CircusPlugin).Assembly.Location);
		foreach (var item in HorrorScrapCatalog.Items)
		{
			string file = Path.Combine(folder, "scrap", item.Key + ".scrapmesh");
			var data = ScrapAssetData.Read(file);
			Assert.Equal(item.Key, data.Key);
			Assert.Equal(2, data.Lods.Length);
			Assert.True(File.Exists(Path.Combine(folder, "scrap", item.Key + "-icon.png")));
		}
		// Each of these seven character files must read back its own key and 15 bone names.
		foreach (string key in new[] { "horror_clown", "killer_clown", "pomni", "mummy", "wraith", "caine", "killer_clown_walker" })
		{
			var data = CharacterAssetData.Read(Path.Combine(folder, "characters", key + ".cskin"));
			Assert.Equal(key, data.Key);
			Assert.Equal(15, data.BoneNames.Length);
		}
		string corrupt = Path.GetTempFileName();
		// A copy with one extra byte appended must be rejected by both readers with
		// InvalidDataException.
		File.WriteAllBytes(corrupt, File.ReadAllBytes(Path.Combine(folder, "scrap", "haunted_bone.scrapmesh")).Append((byte)0).ToArray());
		Assert.Throws<InvalidDataException>(() => ScrapAssetData.Read(corrupt));
		File.WriteAllBytes(corrupt, File.ReadAllBytes(Path.Combine(folder, "characters", "caine.cskin")).Append((byte)0).ToArray());
		Assert.Throws<InvalidDataException>(() => CharacterAssetData.Read(corrupt));
		File.Delete(corrupt);
	}
}
