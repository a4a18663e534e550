// The start: `dotnet run --project host [-- JackSkellington] [LCSoundTool]` loads the plugin as BepInEx does,
// starts the game's lobby and reads typed commands, one a line, from standard input.
using System;
using System.IO;
using CircusHost;

var game = Game.Start(Path.Combine(Environment.CurrentDirectory, "BepInEx"), args, Console.Out);
Console.WriteLine("Ready. Commands: " + string.Join(", ", Game.Commands) + ".");
string line;
while ((line = Console.ReadLine()) != null && game.Execute(line)) { }
