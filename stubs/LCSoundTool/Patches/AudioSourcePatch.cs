// Stand-in for the optional LCSoundTool mod's AudioSourcePatch: it swaps clips on audio sources.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LCSoundTool.Patches
{
	public static partial class AudioSourcePatch
	{
		// Replacement clips by the name of the clip they replace.
		public static readonly Dictionary<string, AudioClip> replacedClips = new Dictionary<string, AudioClip>();

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void RunDynamicClipReplacement(AudioSource instance)
		{
			if (instance == null || instance.clip == null) return;
			var replacement = ReplaceClipWithNew(instance.clip, instance);
			if (replacement != instance.clip) instance.clip = replacement;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static AudioClip ReplaceClipWithNew(AudioClip original, AudioSource source)
		{
			return original != null && replacedClips.TryGetValue(original.name, out var replacement) ? replacement : original;
		}
	}
}
