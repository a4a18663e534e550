// The start: `dotnet run --project host [-- JackSkellington] [LCSoundTool]` loads the plugin as BepInEx does,
// starts the game's lobby and reads typed commands, one a line, from standard input.
using System;
using System.IO;
using CircusHost;

var game = Game.Start(Path.Combine(Environment.CurrentDirectory, "BepInEx"), args, Console.Out);
Console.WriteLine("Ready. Commands: land SEED, enter N, exit N, goto X Y Z [YAW], key F8|F9, wait SECONDS, scan, leave, quit.");
string line;
while ((line = Console.ReadLine()) != null && game.Execute(line)) { }
