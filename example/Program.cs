// Plays the host program's part: creates the plug-in as BepInEx does, loads the game's scene,
// starts the stand-in network as the host or as a client, spawns this side's player and runs
// frames until stopped. Lines typed on its input go to the game's console (e.g. "hs_plan hut").
// The player's hands are console commands too: "give <item> <amount>", "place <prefab> <x> <z>",
// "move <x> <z>", and on the nearest container "use", "use confirm" (with the confirm hotkey held),
// "stackall" (with a chest open, its Stack All button), "hover" and "remove" (as the hammer removes
// a piece); "takeall" empties the open chest into the player and "close" closes it. The inventory
// screen prints what it shows as that changes.
// With "craftfrom" after them, the stand-in CraftFrom add-on is installed, registered as BepInEx
// registers a plug-in loaded before this one.
// Usage: HomesteadExample host|client [address] [port] [craftfrom]   (default 127.0.0.1 2456)
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Homestead;
using UnityEngine;

string mode = args.Length > 0 ? args[0] : "host";
string address = args.Length > 1 ? args[1] : "127.0.0.1";
int port = args.Length > 2 ? int.Parse(args[2]) : 2456;

var manager = new GameObject("BepInEx_Manager");
if (args.Contains("craftfrom"))
    Chainloader.PluginInfos["zenritor.CraftFrom"] = new PluginInfo { Instance = manager.AddComponent<CraftFrom.CraftFromPlugin>() };
HomesteadPlugin homestead = manager.AddComponent<HomesteadPlugin>();
GameScene.Load();
if (mode == "host") ZNet.instance.StartHost(address, port);
else ZNet.instance.StartClient(address, port);
Game.instance.SpawnPlayer(Vector3.zero, mode == "host" ? "Host" : "Client");
Player player = Player.m_localPlayer;
Container Nearest() => ZDOMan.instance.Objects.Select(z => ZNetScene.instance.FindInstance(z)).Where(v => v)
    .Select(v => v.GetComponent<Container>()).Where(c => c).OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude).FirstOrDefault();
new Terminal.ConsoleCommand("give", "give <item> <amount>", a =>
{
    ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(a.Args[1]).GetComponent<ItemDrop>().m_itemData.Clone();
    item.m_stack = int.Parse(a.Args[2]);
    player.GetInventory().AddItem(item);
});
new Terminal.ConsoleCommand("place", "place <prefab> <x> <z>", a => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(a.Args[1]),
    new Vector3(float.Parse(a.Args[2]), 0f, float.Parse(a.Args[3])), Quaternion.identity));
new Terminal.ConsoleCommand("move", "move <x> <z>", a =>
{
    var to = new Vector3(float.Parse(a.Args[1]), 0f, float.Parse(a.Args[2]));
    player.transform.position = to;
    player.GetComponent<ZNetView>().GetZDO().SetPosition(to);
});
new Terminal.ConsoleCommand("use", "use [confirm]", a =>
{
    // The confirm hotkey as the plug-in's setting has it.
    KeyboardShortcut hotkey = homestead.Config.Bind("Chests", "ConfirmHotkey", new KeyboardShortcut(KeyCode.G), "").Value;
    KeyCode[] keys = a.Args.Length > 1 ? hotkey.Modifiers.Append(hotkey.MainKey).ToArray() : Array.Empty<KeyCode>();
    foreach (KeyCode key in keys) Input.Press(key);
    Nearest()?.Interact(player, false, false);
    foreach (KeyCode key in keys) Input.Release(key);
});
// With a chest open, the inventory screen's Stack All button.
new Terminal.ConsoleCommand("stackall", "stackall", a =>
{
    if (InventoryGui.instance.m_currentContainer) InventoryGui.instance.OnStackAll();
    else Nearest()?.StackAll();
});
new Terminal.ConsoleCommand("takeall", "takeall", a => { if (InventoryGui.instance.m_currentContainer) InventoryGui.instance.m_currentContainer.TakeAll(player); });
new Terminal.ConsoleCommand("remove", "remove", a => Nearest()?.GetComponent<WearNTear>().Destroy());
new Terminal.ConsoleCommand("close", "close", a => InventoryGui.instance.Hide());
new Terminal.ConsoleCommand("hover", "hover", a => a.Context.AddString(Nearest()?.GetHoverText() ?? "No container is near."));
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
