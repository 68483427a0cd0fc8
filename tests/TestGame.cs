using System;
using System.IO;
using UnityEngine;
using Xunit;
using ZalraRio.Example;

// Harmony patches and the plug-in's registries are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraRio.Tests
{
    /// <summary>
    /// A test's game, built with the example's world code in a folder of its own; the console,
    /// where the plug-in logs, is captured while it lives.
    /// </summary>
    internal sealed class TestGame : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zalrario-test-" + Guid.NewGuid().ToString("N"));
        public readonly GameWorld World;

        public TestGame(bool diagnostics = false)
        {
            Console.SetOut(_log);
            World = new GameWorld(Folder);
            if (!diagnostics) return;
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, Launch.PluginGUID + ".cfg"), "[Diagnostics]\nEnable detailed diagnostics = true\n");
        }

        public string ConfigFolder { get { return Path.Combine(Folder, "BepInEx", "config"); } }
        public string Log { get { return _log.ToString(); } }

        public void Load() { World.LoadPlugins(typeof(Launch).Assembly); }

        public TestGame Started(string language = "English")
        {
            Load();
            World.Start(language);
            return this;
        }

        public GameObject Prefab(string name) { return World.Scene.GetPrefab(name); }

        public void WriteTranslation(string language, string json)
        {
            string folder = Path.Combine(ConfigFolder, "ZalraRio-translation");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, language + ".json"), json);
        }

        /// <summary>Places bridge_end_bal as the game places a piece.</summary>
        public BrivovelDrawBridge PlaceBridge(Vector3 position)
        {
            return UnityEngine.Object.Instantiate(Prefab("bridge_end_bal"), position, Quaternion.identity).GetComponent<BrivovelDrawBridge>();
        }

        /// <summary>A game prefab the test adds to the scene before it wakes.</summary>
        public GameObject AddScenePrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);
            World.ScenePrefabs.Add(prefab);
            return prefab;
        }

        public void Dispose()
        {
            if (World.PluginObject != null) World.UnloadPlugins();
            Console.SetOut(_console);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
