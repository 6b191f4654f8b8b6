using System;
using System.IO;
using BeltThrottle;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

// The plug-in's state is static, as in the game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeltThrottle.Tests
{
    /// <summary>
    /// The plug-in started as the host starts it, with the given .cfg text, in a world on a planet of
    /// its own (a process loads the settings file once, so each test keeps to its own planet).
    /// </summary>
    internal sealed class Started : IDisposable
    {
        private static int _lastPlanet = 100;

        public static string SettingsFile => Path.Combine(Paths.ConfigPath, "MELRALIX.BeltThrottle.settings.txt");

        static Started()
        {
            string dir = Path.Combine(Path.GetTempPath(), "BeltThrottle.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            Directory.CreateDirectory(Paths.ConfigPath);
        }

        public readonly World world;
        public readonly GameObject host = new GameObject("BepInEx_Manager");

        public Started(string cfg = "", byte stack = 1)
        {
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg"), cfg);
            world = new World(++_lastPlanet, stack);
            host.AddComponent<Plugin>();
        }

        public int Planet => world.factory.planetId;

        public int Moved(int path) => world.traffic.pathPool[path].ticksMoved;

        /// <summary>Sets a monitor's limit as the window strip does.</summary>
        public void Limit(int entity, float rate, int unit = 0)
        {
            MonitorSetting s = ThrottleSettings.Get(Planet, entity);
            s.enabled = true;
            s.rate = rate;
            s.unit = unit;
            GateManager.Invalidate();
        }

        public void Dispose() => host.SendMessage("OnDestroy");
    }
}
