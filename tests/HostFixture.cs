using System;
using System.IO;
using System.Linq;
using CircusHost;
using Xunit;

namespace CircusTests;

/// <summary>One started game for the in-process tests (the plugin and the game keep static state, as in a real run).</summary>
public sealed class HostFixture
{
	public readonly Game Game;
	public readonly string Root = Path.Combine(Path.GetTempPath(), "circus-tests-" + Guid.NewGuid().ToString("N"));
	readonly StringWriter log = new();
	public int Seed { get; private set; } = -1;
	string landing;

	public HostFixture()
	{
		Directory.CreateDirectory(Path.Combine(Root, "config"));
		File.WriteAllText(Path.Combine(Root, "config", "SylaRa.CircusLabyrinth.cfg"), "[Testing]\nEnableTestControls = true\n");
		Console.SetOut(TextWriter.Synchronized(log));
		Game = Game.Start(Root, Array.Empty<string>(), Console.Out);
	}

	public string Log => log.ToString();
	public int Mark => log.GetStringBuilder().Length;
	public string Since(int mark) => log.ToString().Substring(mark);

	/// <summary>Lands on SEED, taking off first from another seed's visit; returns the log of the landing that put it there.</summary>
	public string Landed(int seed)
	{
		if (Seed == seed) return landing;
		Left();
		int mark = Mark;
		Game.Land(seed);
		Seed = seed;
		return landing = Since(mark);
	}

	public void Left()
	{
		if (Seed >= 0) Game.Leave();
		Seed = -1;
	}

	public string Run(string command)
	{
		int mark = Mark;
		Game.Execute(command);
		return Since(mark);
	}
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<HostFixture> { }
