using Xunit;

namespace CircusTests;

/// <summary>In a host of its own: quitting the application ends the plugin for good; before it, malformed
/// lines are answered with their usage and the session goes on.</summary>
public class QuitTests
{
	[Fact]
	public void MalformedLinesGetTheirUsageAndQuitShutsTheRuntimeDownAndUnpatchesThePlugin()
	{
		string output = HostProcess.Run("", "land abc\ngoto 1 2\nland\nland 31\nquit\n");
		Assert.Equal(2, output.Split("Usage: land SEED").Length - 1);
		Assert.Contains("Usage: goto X Y Z [YAW]", output);
		Assert.Contains("CIRCUS_LANDING_COMPLETE seed=31", output);
		Assert.Contains("StartOfRound.Awake patched by: imabatby.lethallevelloader", output);
		Assert.DoesNotContain("SylaRa.CircusLabyrinth", output.Substring(output.IndexOf("StartOfRound.Awake patched by:")));
	}
}
