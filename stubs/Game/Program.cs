// Stand-in for the game's executable (the host's part): boots BepInEx in GAME_DIR (its working folder) and runs
// frames; typed commands on standard input, one a line, drive the text screen (see GameScreen).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;

var commands = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) commands.Add(line);
    commands.Add("quit");
}) { IsBackground = true }.Start();

GameBoot.Boot(Environment.GetEnvironmentVariable("GAME_DIR") ?? Directory.GetCurrentDirectory());
while (true)
{
    Engine.RunFrame();
    if (commands.TryTake(out string command) && !GameScreen.Execute(command)) break;
}
