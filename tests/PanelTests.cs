/*
 * Drives the monitor window's added strip the way a player would: open the window, type into the
 * rate field, click the switch. It then checks the shown texts, the belt's movement and the saved
 * settings file. The last two tests run the example program as separate processes in a fresh
 * folder, so that settings written by one start have to be read back from disk by the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

namespace BeltThrottle.Tests
{
    public class PanelTests
    {
        [Fact]
        public void TypingARateAndClickingTheSwitchThrottlesTheBeltAndSaves()
        {
            using var s = new Started();
            s.world.OpenWindow(1);
            // The strip shows the switch as 开, the rate echoed, the unit text and a hint of 放行
            // 33.3%, matching the 1200 of 3600 moved below.
            s.world.TypeRate("120");
            s.world.ClickSwitch();
            Assert.Equal(("开", "120", "个/分钟", "放行 33.3%"),
                (s.world.SwitchText, s.world.RateField.text, s.world.UnitText, s.world.HintText));
            s.world.Run(s.host, Program.Minute);
            Assert.Equal(1200, s.Moved(1));
            Assert.Contains($"{s.Planet},3,1,120,0", File.ReadAllText(Started.SettingsFile));
        }

        [Fact]
        public void TextThatDoesNotParseKeepsTheRateAndRatesAreClamped()
        {
            using var s = new Started();
            s.world.OpenWindow(1);
            // Text that does not parse leaves the rate at 60; the value -5 becomes 0 and 200000
            // becomes 100000, so the accepted range is 0 to 100000.
            s.world.TypeRate("abc");
            Assert.Equal("60", s.world.RateField.text);
            s.world.TypeRate("-5");
            Assert.Equal("0", s.world.RateField.text);
            s.world.TypeRate("200000");
            Assert.Equal("100000", s.world.RateField.text);
        }

        [Fact]
        public void OnMonitorIdChangeRebindsTheStripToTheOtherMonitor()
        {
            using var s = new Started();
            s.Limit(4, 90);
            UIMonitorWindow window = s.world.OpenWindow(1);
            // Moving the open window from monitor 1 to monitor 2 binds the strip to entity 4.
            // Later edits must reach entity 4 only, so entity 3 keeps 60.
            window.monitorId = 2;
            window.OnMonitorIdChange();
            Assert.Equal(("开", "90"), (s.world.SwitchText, s.world.RateField.text));
            s.world.TypeRate("45");
            Assert.Equal((60f, 45f), (ThrottleSettings.Peek(s.Planet, 3).rate, ThrottleSettings.Peek(s.Planet, 4).rate));
        }

        [Fact]
        public void OpeningTheWindowAgainReusesItsStrip()
        {
            using var s = new Started();
            RectTransform rect = s.world.OpenWindow(1).monitorWindowRect;
            // The second open only rebinds the strip it built the first time. The click therefore
            // lands on entity 4, and the rect is not grown a second time.
            s.world.OpenWindow(2);
            s.world.ClickSwitch();
            Assert.True(ThrottleSettings.Peek(s.Planet, 4).enabled);
            Assert.Equal("开", s.world.SwitchText);
            // Grown and shifted once, from the size and place it had before the first open.
            Assert.Equal((56f, -28f), (rect.sizeDelta.y, rect.anchoredPosition.y));
        }

        [Fact]
        public void SettingsSavedByOneStartAreLoadedByTheNext()
        {
            // The first run takes 120 as its rate and saves it; the second run gets no rate and
            // must read the file the first run left.
            string dir = NewFolder();
            RunExample(dir, "120");
            string second = RunExample(dir);
            Assert.Contains("strip: switch 开 | rate 120", second);
            Assert.Contains("moved in 1200 of 3600", second);
        }

        [Fact]
        public void ASettingsFileUnderTheLegacyNameIsRead()
        {
            string dir = NewFolder();
            string config = Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config")).FullName;
            // The file is placed only under the legacy name in BepInEx/config, so the limit that
            // cuts movement to 1200 can only come from reading it.
            File.WriteAllText(Path.Combine(config, "local.dsp.beltthrottle.settings.txt"), "1,3,1,120,0\n");
            Assert.Contains("moved in 1200 of 3600", RunExample(dir));
        }

        /// <summary>
        /// A new GUID folder per test keeps one run from finding settings left by another.
        /// </summary>
        private static string NewFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BeltThrottle.Tests", Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>A new start is a new process: the example, run in that folder.</summary>
        private static string RunExample(string dir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(World).Assembly.Location);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process run = Process.Start(start);
            // All of the output is read before waiting for the exit, so the child never blocks on
            // a full output pipe while the test waits for it to end.
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            return output;
        }
    }
}
