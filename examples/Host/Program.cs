/*
 * The host's part, as the game does it: the plugin loader starts first and creates the six
 * plugins, then the local player's scene is built, so the plugins' patches are in place when the
 * scene's objects wake and start. The client connects to the address given as the first argument,
 * runs three seconds of frames, leaves the server, destroys the plugins and exits.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using ExtUI;
using MagicalActual;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static readonly System.Reflection.Assembly[] PluginAssemblies =
        {
            typeof(DallaVel.Plugin).Assembly,
            typeof(MiveTia.Plugin).Assembly,
            typeof(CaltaTro.Plugin).Assembly,
            typeof(OrbusSellPriceFix.Plugin).Assembly,
            typeof(QuaroVik.Plugin).Assembly,
            typeof(ObreVia.Plugin).Assembly
        };

        public static int Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "mod.tordatro.example:3000";
            Paths.GameRootPath = Path.Combine(Directory.GetCurrentDirectory(), "game");
            Chainloader.Start(PluginAssemblies);
            PlayerRig.Build("Runemage");
            EngineLoop.Step();
            Console.WriteLine("Connecting to " + address);
            InterfaceAPI.ConnectToServer(address);
            EngineLoop.Run(3f);
            Console.WriteLine("Leaving the server after " + Time.frameCount + " frames");
            InterfaceAPI.LeaveServer();
            EngineLoop.Step();
            Chainloader.Stop();
            EngineLoop.Clear();
            Console.WriteLine("Host finished");
            return 0;
        }
    }
}
