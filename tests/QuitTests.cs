using Xunit;

namespace CircusTests;

/// <summary>Job 26, in a host of its own: quitting the application ends the plugin for good.</summary>
public class QuitTests
{
	[Fact]
	public void QuitShutsTheRuntimeDownAndUnpatchesThePlugin()
	{
		string output = HostProcess.Run("", "land 31\nquit\n");
		Assert.Contains("CIRCUS_LANDING_COMPLETE seed=31", output);
		Assert.Contains("StartOfRound.Awake patched by: imabatby.lethallevelloader", output);
		Assert.DoesNotContain("SylaRa.CircusLabyrinth", output.Substring(output.IndexOf("StartOfRound.Awake patched by:")));
	}
}
