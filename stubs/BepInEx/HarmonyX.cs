// Stand-in for HarmonyX's additions to Harmony that the plugin calls, handed on to Lib.Harmony.
using System.Reflection;

namespace HarmonyLib
{
	public static class HarmonyXExtensions
	{
		extension(Harmony)
		{
			public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId = null)
			{
				var harmony = new Harmony(harmonyInstanceId ?? "harmony-auto-" + System.Guid.NewGuid());
				harmony.PatchAll(assembly);
				return harmony;
			}

			public static void UnpatchID(string harmonyID) => new Harmony(harmonyID).UnpatchAll(harmonyID);
		}

		extension(Harmony harmony)
		{
			public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
		}
	}
}
