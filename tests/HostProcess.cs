using System;
using System.Diagnostics;
using System.IO;

namespace CircusTests;

/// <summary>Runs the host as a child process, for what the in-process game cannot undo (optional mods, quitting).</summary>
public static class HostProcess
{
	/// <summary>Starts `dotnet CircusHost.dll ARGS` in a fresh working directory (its ./BepInEx, with CONFIG as the
	/// plugin's settings file when given), types STDIN and returns its standard output.</summary>
	public static string Run(string args, string stdin, string config = null)
	{
		string directory = Path.Combine(Path.GetTempPath(), "circus-host-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(directory, "BepInEx", "config"));
		if (config != null) File.WriteAllText(Path.Combine(directory, "BepInEx", "config", "SylaRa.CircusLabyrinth.cfg"), config);
		var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
		{
			WorkingDirectory = directory,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
		};
		start.ArgumentList.Add(Path.Combine(Path.GetDirectoryName(typeof(CircusHost.Game).Assembly.Location), "CircusHost.dll"));
		foreach (string arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) start.ArgumentList.Add(arg);
		try
		{
			using var process = Process.Start(start);
			var output = process.StandardOutput.ReadToEndAsync();
			process.StandardInput.Write(stdin);
			process.StandardInput.Close();
			if (!process.WaitForExit(300_000))
			{
				process.Kill(true);
				throw new TimeoutException("The host did not end within 5 minutes: " + args);
			}
			return output.Result;
		}
		finally
		{
			Directory.Delete(directory, true);
		}
	}
}
