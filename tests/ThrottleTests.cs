/*
 * Runs belts for a number of frames under monitor limits and counts the cargo each path moves.
 * Unthrottled, a path moves 3600 in Program.Minute, so a limit shows up as a fraction of that. The
 * tests cover stacking, two limits on one path, a limit at full speed, a missing belt, the master
 * switch and a load that retargets a monitor.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Example;
using Xunit;

namespace BeltThrottle.Tests
{
    public class ThrottleTests
    {
        [Fact]
        public void AThrottledBeltMovesAtItsMonitorsTargetRate()
        {
            using var s = new Started();
            s.Limit(3, 120);
            s.world.Run(s.host, Program.Minute);
            Assert.Equal(1200, s.Moved(1));
            Assert.Equal(3600, s.Moved(2));
        }

        [Fact]
        public void StackedCargoCountsOnlyWhenStackAware()
        {
            // With stacks of 2 and a limit of 180, StackAware by default counts every cargo twice,
            // so 900 cargos pass. With it off, 1800 pass, half of 3600.
            foreach (var (cfg, moved) in new[] { ("", 900), ("[throttle]\nStackAware = false", 1800) })
            {
                using var s = new Started(cfg, stack: 2);
                s.Limit(3, 180);
                s.world.Run(s.host, Program.Minute);
                Assert.Equal(moved, s.Moved(1));
            }
        }

        [Fact]
        public void TwoMonitorsOnOnePathKeepTheStricter()
        {
            using var s = new Started();
            // Pointing the second monitor at belt 1 puts both limits on path 1. Of 120 and 180,
            // the 120 wins and gives 1200.
            s.world.traffic.monitorPool[2].targetBeltId = 1;
            s.Limit(3, 120);
            s.Limit(4, 180);
            s.world.Run(s.host, Program.Minute);
            Assert.Equal(1200, s.Moved(1));
        }

        [Fact]
        public void ATargetAtFullSpeedMakesNoGate()
        {
            using var s = new Started();
            // A rate of 6 per second equals the belt's free rate, so the belt moves the full 3600.
            s.Limit(3, 6, unit: 1);
            s.world.Run(s.host, Program.Minute);
            Assert.Equal(3600, s.Moved(1));
        }

        [Fact]
        public void AMonitorWhoseBeltIsGoneIsSkippedWithOneWarning()
        {
            using var s = new Started();
            // A belt id of 0 marks monitor 3's belt as gone; path 1 then runs free at one per
            // frame, 60 in 60 frames, while monitor 4 still holds path 2 to 20.
            s.world.traffic.beltPool[1].id = 0;
            s.Limit(3, 120);
            s.Limit(4, 120);
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // Console output is captured to count the warnings and is restored in finally, so a
            // failing run does not leave later tests writing into this log.
            Console.SetOut(log);
            try { s.world.Run(s.host, 60); }
            finally { Console.SetOut(console); }
            // Across 60 frames the warning for the missing belt must appear exactly once, not once
            // per frame.
            Assert.Single(Regex.Matches(log.ToString(), "指向的传送带已不存在"));
            Assert.Equal(60, s.Moved(1));
            Assert.Equal(20, s.Moved(2));
        }

        [Fact]
        public void TheMasterSwitchOffLeavesEveryBeltFree()
        {
            using var s = new Started("[throttle]\nEnabled = false");
            s.Limit(3, 120);
            s.world.Run(s.host, Program.Minute);
            Assert.Equal(3600, s.Moved(1));
        }

        [Fact]
        public void ALoadThatPointsAThrottledMonitorAtAnotherPathThrottlesItFromTheNextFrame()
        {
            using var s = new Started();
            CargoTraffic traffic = s.world.traffic;
            var loaded = new CargoTraffic
            {
                monitorPool = (MonitorComponent[])traffic.monitorPool.Clone(), monitorCursor = 3,
                beltPool = traffic.beltPool, beltCursor = 3, pathPool = traffic.pathPool
            };
            loaded.monitorPool[1].targetBeltId = 2;
            // Before the load the monitor's belt is unknown, so no gate stands and nothing but the
            // load can start a rebuild.
            traffic.monitorPool[1].targetBeltId = 0;
            s.Limit(3, 120);
            s.world.Run(s.host, 1);
            traffic.Import(loaded);
            s.world.Run(s.host, Program.Minute);
            Assert.Equal(1 + 1200, s.Moved(2));
        }
    }
}
