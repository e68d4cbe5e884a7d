using System;
using System.IO;
using BepInEx;
using SkywingCape;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkywingCape.Tests
{
    /// <summary>
    /// One game session as the host runs it: a fresh scene and config folder, the spawned local
    /// player, and the plug-in loaded on a manager object. The plug-in's log is captured.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        public readonly string ConfigFile;
        public Player Player;
        public GameObject Manager;

        public Session(string settings = "")
        {
            Frames.Reset();
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "swc-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            ConfigFile = Path.Combine(Paths.ConfigPath, "SkywingCape.cfg");
            File.WriteAllText(ConfigFile, settings);
            Console.SetOut(log);
            Player = Player.Spawn();
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<SkywingCapePlugin>();
        }

        public string Log { get { return log.ToString(); } }

        public void Play(float seconds)
        {
            for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds * 60f)); i++) { UnityEngine.Frames.Step(1f / 60f); }
        }

        public void Dispose()
        {
            UnityEngine.Frames.Reset();
            Console.SetOut(console);
            Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
