/*
 * Plays one looping, non-spatial soundtrack for a circus visit. Initialize creates the source and
 * starts one load coroutine per file, and each fills its clip slot or substitutes a generated
 * fallback. BeginVisit picks a slot from the visit seed, and Tick binds, fades and restarts it
 * every frame. EndVisit and Dispose silence and tear it down. Initialize must run before
 * BeginVisit, which reads clips.
 */
using BepInEx;
using HarmonyLib;
using SylaRa.Audio;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace CircusLabyrinth;

internal static class CircusSoundtrack
{
	private static AudioSource source;

	private static AudioClip[] clips;

	private static bool visiting;

	private static int selected = -1;

	private static int visitSeed;

	private static int previous = -1;

	private static float fallbackStart;

	internal static void Initialize(MonoBehaviour runtime, string directory)
	{
		GameObject gameObject = new GameObject("CircusLabyrinth_Soundtrack");
		gameObject.transform.SetParent(runtime.transform, worldPositionStays: false);
		source = gameObject.AddComponent<AudioSource>();
		source.loop = true;
		source.spatialBlend = 0f;
		source.volume = 0f;
		source.playOnAwake = false;
		source.dopplerLevel = 0f;
		source.priority = 100;
		string segmentDirectory = Path.Combine(directory, "audio", "segments");
		// Ordinal sorting fixes which file lands in each slot, so seeded choices map to the same
		// files.
		string[] segmentFiles = ((!Directory.Exists(segmentDirectory)) ? Array.Empty<string>() : Directory.GetFiles(segmentDirectory, "carnival-*.ogg").OrderBy((string p) => p, StringComparer.Ordinal).ToArray());
		if (segmentFiles.Length != 0)
		{
			clips = new AudioClip[segmentFiles.Length];
			for (int index = 0; index < segmentFiles.Length; index++)
			{
				runtime.StartCoroutine(Load(segmentFiles[index], index));
			}
		}
		else
		{
			// With no segment files, the configured music file fills a single slot, resolved
			// against directory unless its path is rooted.
			string musicFile = CircusPlugin.MusicFile.Value;
			string musicPath = (Path.IsPathRooted(musicFile) ? musicFile : Path.Combine(directory, musicFile));
			clips = new AudioClip[1];
			runtime.StartCoroutine(Load(musicPath, 0));
		}
	}

	private static IEnumerator Load(string path, int index)
	{
		if (!File.Exists(path))
		{
			UseFallback(index, "Missing audio file: " + path);
			yield break;
		}
		string ext = Path.GetExtension(path).ToLowerInvariant();
		// The audio type follows the extension, and anything other than .wav or .mp3 is read as
		// Ogg Vorbis.
		AudioType type = ((ext == ".wav") ? AudioType.WAV : ((ext == ".mp3") ? AudioType.MPEG : AudioType.OGGVORBIS));
		using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(path)).AbsoluteUri, type);
		((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
		request.timeout = 60;
		yield return request.SendWebRequest();
		if (request.result != UnityWebRequest.Result.Success)
		{
			UseFallback(index, request.error);
			yield break;
		}
		AudioClip audioClip = null;
		try
		{
			audioClip = DownloadHandlerAudioClip.GetContent(request);
		}
		catch (Exception ex)
		{
			CircusPlugin.Log.LogWarning("Soundtrack decode: " + ex.Message);
		}
		// A decode exception only logs and leaves audioClip null, so it falls through to the
		// fallback like an empty or failed clip.
		if (!(audioClip == null) && !(audioClip.length <= 0f) && audioClip.loadState != AudioDataLoadState.Failed)
		{
			clips[index] = ProtectedAudio.Own(audioClip, "Soundtrack." + index);
			CircusPlugin.Log.LogInfo($"CIRCUS_AUDIO_READY excerpt={index + 1}/{clips.Length} duration={audioClip.length:F1}s preloaded=True streaming=True.");
		}
		else
		{
			UseFallback(index, "Invalid audio clip");
		}
	}

	/// <summary>
	/// Every failure path ends here, so each slot holds a clip once its coroutine finishes.
	/// </summary>
	private static void UseFallback(int index, string reason)
	{
		CircusPlugin.Log.LogWarning(reason + "; using the original calliope fallback.");
		clips[index] = ProtectedAudio.Own(CircusMusic.Create(), "Soundtrack.Fallback." + index);
	}

	internal static void BeginVisit(int seed)
	{
		visitSeed = seed;
		visiting = true;
		// previous is passed to ChooseExcerpt and then updated for the next visit.
		selected = CircusTiming.ChooseExcerpt(seed, clips.Length, previous);
		previous = selected;
		source.Stop();
		ProtectedAudio.Bind(source, null);
		source.volume = 0f;
		CircusPlugin.Log.LogInfo($"CIRCUS_AUDIO_VISIT seed={visitSeed} excerpt={selected + 1}/{clips.Length} gain=0.75; entire exterior and maze.");
	}

	internal static void EndVisit()
	{
		visiting = false;
		if (source != null)
		{
			source.Stop();
			ProtectedAudio.Bind(source, null);
			source.volume = 0f;
		}
	}

	internal static void Tick()
	{
		// Slots fill asynchronously, and Tick does nothing until the chosen one is loaded.
		if (source == null || !visiting || !CircusPlugin.Active || selected < 0 || clips[selected] == null)
		{
			return;
		}
		if (source.clip != clips[selected])
		{
			ProtectedAudio.Bind(source, clips[selected]);
			// A single clip longer than 1200 seconds plays a 1200-second window from a seeded
			// offset. For example, a 3000-second clip with choice 250 starts at 0.25 * 1800 = 450
			// s and jumps back to 450 at 1650.
			fallbackStart = ((clips.Length == 1 && source.clip.length > 1200f) ? ((float)CircusTiming.ChooseExcerpt(visitSeed, 1000, -1) / 1000f * (source.clip.length - 1200f)) : 0f);
			source.time = fallbackStart;
			ProtectedAudio.Play(source, clips[selected]);
		}
		GameNetcodeStuff.PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
		float placeGain = ((local != null && local.isInsideFactory) ? 1f : 0.6f);
		// Volume moves 0.24 per unscaled second toward MusicVolume * 0.75, scaled by 0.6 unless
		// the local player is inside the factory. Rising from 0 to 0.75 takes about 3.1 s.
		source.volume = Mathf.MoveTowards(source.volume, CircusPlugin.MusicVolume.Value * 0.75f * placeGain, Time.unscaledDeltaTime * 0.24f);
		if (!source.isPlaying)
		{
			ProtectedAudio.Play(source, clips[selected]);
		}
		if (clips.Length == 1 && source.clip.length > 1200f && source.time >= fallbackStart + 1200f)
		{
			source.time = fallbackStart;
		}
	}

	internal static void Dispose()
	{
		// Stops the visit, destroys the source object and every loaded clip, then clears both
		// fields.
		EndVisit();
		if (source != null)
		{
			UnityEngine.Object.Destroy(source.gameObject);
		}
		if (clips != null)
		{
			foreach (AudioClip clip in clips)
			{
				if (clip != null)
				{
					UnityEngine.Object.Destroy(clip);
				}
			}
		}
		source = null;
		clips = null;
	}
}
