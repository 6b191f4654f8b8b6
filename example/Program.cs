// The start: does the host's part, BepInEx loading the plug-in into the game, and no more.
// Usage: Example [rate]. Given a rate, it is typed into the monitor window's strip and the
// switch is clicked; the settings and .cfg files are in BepInEx/config under the working folder.
using System;
using System.IO;
using BeltThrottle;
using BepInEx;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public const int PlanetId = 1;
        public const int Minute = 3600;

        public static void Main(string[] args)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            var world = new World(PlanetId);
            var host = new GameObject("BepInEx_Manager");
            host.AddComponent<Plugin>();

            world.OpenWindow(1);
            if (args.Length > 0)
            {
                world.TypeRate(args[0]);
                world.ClickSwitch();
            }
            Console.WriteLine($"strip: switch {world.SwitchText} | rate {world.RateField.text} | {world.UnitText} | {world.HintText}");

            world.Run(host, Minute);
            for (int i = 1; i <= 2; i++)
            {
                int moved = world.traffic.pathPool[i].ticksMoved;
                float perMinute = (float)moved / Minute * 360 * world.traffic.beltPool[i].speed * world.stack;
                Console.WriteLine($"belt {i} (monitor entity {i + 2}, planet {PlanetId}): moved in {moved} of {Minute} ticks, {perMinute:0.#} items a minute");
            }
            host.SendMessage("OnDestroy");
        }
    }
}
