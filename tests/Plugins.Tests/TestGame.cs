/*
 * Runs the program as the host does for one test: a fresh loader root, the six plugins created by
 * the chainloader, the local player's scene built after them, then connection, frames and menu
 * clicks as the player and the game make them. Everything the plugins write to the console is
 * kept in Log. Dispose leaves the server, destroys the plugins and the scene and deletes the root.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using ExtUI;
using MagicalActual;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests
{
    public sealed class TestGame : IDisposable
    {
        public const string TordaTro = "mod.tordatro.example:3000";
        private readonly StringBuilder log = new StringBuilder();
        private readonly TextWriter console = Console.Out;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "plugins-tests-" + Guid.NewGuid().ToString("N"));
        public PlayerCharacter Player;

        public TestGame()
        {
            Console.SetOut(new StringWriter(log));
        }

        public string Log { get { return log.ToString(); } }

        public string ConfigPath(string guid)
        {
            return Path.Combine(Root, "BepInEx", "config", guid + ".cfg");
        }

        public void Config(string guid, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(guid)));
            File.WriteAllText(ConfigPath(guid), text);
        }

        public TestGame Start(string playerClass = "Runemage")
        {
            Paths.GameRootPath = Root;
            Chainloader.Start(Host.Program.PluginAssemblies);
            Player = PlayerRig.Build(playerClass);
            EngineLoop.Step();
            return this;
        }

        public void Connect(string address)
        {
            InterfaceAPI.ConnectToServer(address);
            EngineLoop.Step();
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step();
        }

        public void Seconds(float seconds)
        {
            EngineLoop.Run(seconds);
        }

        public GameObject Find(string path)
        {
            return GameObject.Find(path);
        }

        public void Stop()
        {
            if (InterfaceAPI.communityHost != null) InterfaceAPI.LeaveServer();
            Chainloader.Stop();
            EngineLoop.Clear();
            LNF.Network.LocalServer.Received.Clear();
            LNF.Network.LocalServer.Hold = false;
            PowerUI.Input.OnResolve3D = null;
            InterfaceAPI.lastMenuTouched = null;
        }

        public void Dispose()
        {
            Stop();
            Console.SetOut(console);
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }
}
