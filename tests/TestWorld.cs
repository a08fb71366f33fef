using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Homestead;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Homestead.Tests
{
    /// <summary>
    /// One side of the game in this process, started as the example starts it: the plug-in, the
    /// game's scene, the network as host, and this side's player.
    /// </summary>
    internal sealed class TestWorld : IDisposable
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "homestead-" + Guid.NewGuid().ToString("N"));
        internal readonly int Port;
        internal readonly HomesteadPlugin Plugin;
        internal readonly Player Player;
        private readonly GameObject _scene;
        private Process _client;

        /// <param name="asClient">This side joins the example started as host instead of hosting.</param>
        /// <param name="craftFrom">The stand-in CraftFrom add-on is installed, as the example's "craftfrom" installs it.</param>
        internal TestWorld(bool asClient = false, bool craftFrom = false)
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
            Paths.ConfigPath = Path.Combine(Folder, "BepInEx", "config");
            var manager = new GameObject("BepInEx_Manager");
            if (craftFrom) Chainloader.PluginInfos[CraftFromCompat.PluginGuid] = new PluginInfo { Instance = manager.AddComponent<CraftFrom.CraftFromPlugin>() };
            Plugin = manager.AddComponent<HomesteadPlugin>();
            _scene = GameScene.Load();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            if (asClient) { StartClient("host"); ZNet.instance.StartClient("127.0.0.1", Port); }
            else ZNet.instance.StartHost("127.0.0.1", Port);
            Player = Game.instance.SpawnPlayer(Vector3.zero, "Host");
        }

        /// <summary>Gives this side's player a stack of the item.</summary>
        internal void Give(string prefab, int amount)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            Player.GetInventory().AddItem(item);
        }

        /// <summary>Saves a blueprint of the pieces, one unit apart, in the player's blueprints folder.</summary>
        internal static void SaveBlueprint(string name, params string[] pieces)
        {
            Directory.CreateDirectory(ZoneBlueprintCommands.BlueprintFolder);
            var file = new ZoneBlueprintFile { Name = name };
            for (int i = 0; i < pieces.Length; i++) file.Pieces.Add(new ZoneBlueprintFile.Entry { Prefab = pieces[i], X = i + 2 });
            File.WriteAllText(Path.Combine(ZoneBlueprintCommands.BlueprintFolder, name + ".yaml"), HomesteadYaml.Serialize(file));
        }

        /// <summary>Builds a piece of the scene's prefab as the player would place it.</summary>
        internal static Container Place(string prefab, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Container>();

        /// <summary>Saves a blueprint of the pieces and sets its plan through the console.</summary>
        internal Container PlacePlan(string name, params string[] pieces)
        {
            SaveBlueprint(name, pieces);
            Assert.True(Terminal.instance.TryRunCommand("hs_plan " + name));
            ZDO zdo = ZDOMan.instance.Objects.Last(o => o.GetPrefab() == ZoneBlueprintPlanChestPrefab.PrefabHash);
            return ZNetScene.instance.FindInstance(zdo).GetComponent<Container>();
        }

        internal int Count(Inventory inventory, string prefab) => inventory.CountItems(prefab);

        /// <summary>The client's folder; its BepInEx config lies under it.</summary>
        internal string ClientFolder => Path.Combine(Folder, "client");
        internal string ClientBlueprintFolder => Path.Combine(ClientFolder, "BepInEx", "config", "Homestead", "blueprints");
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _clientOutput = new System.Collections.Concurrent.ConcurrentQueue<string>();

        /// <summary>Starts the example as a client (or host) in its own process, in its own folder.</summary>
        internal void StartClient(string mode = "client")
        {
            Directory.CreateDirectory(ClientFolder);
            string example = Path.Combine(AppContext.BaseDirectory, "HomesteadExample.dll");
            _client = Process.Start(new ProcessStartInfo("dotnet", $"\"{example}\" {mode} 127.0.0.1 {Port}")
            { WorkingDirectory = ClientFolder, RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false });
            _client.OutputDataReceived += (_, line) => { if (line.Data != null) _clientOutput.Enqueue(line.Data); };
            _client.BeginOutputReadLine();
        }

        /// <summary>Types a line into the client's console.</summary>
        internal void Client(string line) { _client.StandardInput.WriteLine(line); _client.StandardInput.Flush(); }

        internal string ClientLog => string.Join("\n", _clientOutput);

        internal bool ClientSaid(string text) => _clientOutput.Any(line => line.Contains(text));

        /// <summary>Runs frames until the condition holds; false after the time is up.</summary>
        internal static bool RunUntil(Func<bool> condition, float seconds = 20f)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                EngineLoop.Tick();
                if (condition()) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        public void Dispose()
        {
            if (_client != null && !_client.HasExited) _client.Kill();
            Object.Destroy(Plugin.gameObject);
            Chainloader.PluginInfos.Remove(CraftFromCompat.PluginGuid);
            Object.Destroy(_scene);
            Directory.Delete(Folder, true);
        }
    }
}
