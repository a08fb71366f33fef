// Plays the host program's part: creates the plug-in as BepInEx does, loads the game's scene,
// starts the stand-in network as the host or as a client, spawns this side's player and runs
// frames until stopped. Lines typed on its input go to the game's console (e.g. "hs_plan hut").
// Usage: HomesteadExample host|client [address] [port]   (default 127.0.0.1 2456)
using System;
using System.Collections.Concurrent;
using System.Threading;
using Homestead;
using UnityEngine;

string mode = args.Length > 0 ? args[0] : "host";
string address = args.Length > 1 ? args[1] : "127.0.0.1";
int port = args.Length > 2 ? int.Parse(args[2]) : 2456;

new GameObject("BepInEx_Manager").AddComponent<HomesteadPlugin>();
GameScene.Load();
if (mode == "host") ZNet.instance.StartHost(address, port);
else ZNet.instance.StartClient(address, port);
Game.instance.SpawnPlayer(Vector3.zero, mode == "host" ? "Host" : "Client");
Console.WriteLine($"Running as {mode} on {address}:{port}; Ctrl+C stops.");
var typed = new ConcurrentQueue<string>();
new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) typed.Enqueue(line); }) { IsBackground = true }.Start();
while (true)
{
    while (typed.TryDequeue(out string line))
        if (!Terminal.instance.TryRunCommand(line)) Console.WriteLine("Unknown command: " + line);
    EngineLoop.Tick();
    Thread.Sleep(20);
}
