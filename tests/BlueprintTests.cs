/*
 * Tests that a monitor's throttle setting goes into blueprint parameters, survives being written
 * to an int array and read back, and is applied when the blueprint is pasted onto, or built as,
 * another entity. Each test limits a monitor through Started, runs it through the Blueprint
 * helper, and then checks the belt's movement, the settings file or ThrottleSettings.Peek for the
 * target. The last test covers an entity that is not a monitor, which must get no setting.
 */
using System.IO;
using Example;
using Xunit;

namespace BeltThrottle.Tests
{
    public class BlueprintTests
    {
        /// <summary>Copies a monitor into a blueprint, saves its parameter array and loads it back.</summary>
        private static BuildingParameters Blueprint(Started s, int entity)
        {
            // The copy, the array round trip and the load through a fresh BuildingParameters of
            // the same type stand in for saving a blueprint and opening it later, so only what the
            // parameter array carries reaches the paste.
            var copied = new BuildingParameters();
            copied.CopyFromFactoryObject(entity, s.world.factory);
            int[] data = null;
            int count = 0;
            copied.ToParamsArray(ref data, ref count);
            var loaded = new BuildingParameters { type = copied.type };
            loaded.FromParamsArray(data);
            return loaded;
        }

        [Fact]
        public void ALimitCopiedAndPastedOntoAnotherMonitorThrottlesItsBelt()
        {
            using var s = new Started();
            s.Limit(3, 120);
            Blueprint(s, 3).PasteToFactoryObject(4, s.world.factory);
            s.world.Run(s.host, Program.Minute);
            // Path 2 moves 1200 of the 3600 it moves when free, a third, because the pasted limit
            // of 120 now holds entity 4.
            Assert.Equal(1200, s.Moved(2));
            Assert.Contains($"{s.Planet},4,1,120,0", File.ReadAllText(Started.SettingsFile));
        }

        [Fact]
        public void AMonitorBuiltFromTheBlueprintGetsTheLimit()
        {
            using var s = new Started();
            s.Limit(3, 120);
            BuildingParameters.ApplyPrebuildParametersToEntity(4, 0, 0, Blueprint(s, 3).parameters, null, s.world.factory);
            Assert.Equal(120f, ThrottleSettings.Peek(s.Planet, 4).RatePerMinute);
        }

        [Fact]
        public void ACopiedMonitorWithNoLimitLeavesTheTargetsSetting()
        {
            using var s = new Started();
            s.Limit(4, 90);
            // Monitor 3 has no limit, so pasting it must not clear the 90 already set on entity 4.
            Blueprint(s, 3).PasteToFactoryObject(4, s.world.factory);
            Assert.Equal(90f, ThrottleSettings.Peek(s.Planet, 4).rate);
        }

        [Fact]
        public void APerSecondLimitKeepsItsRateAndUnit()
        {
            using var s = new Started();
            s.Limit(3, 2, unit: 1);
            Blueprint(s, 3).PasteToFactoryObject(4, s.world.factory);
            MonitorSetting pasted = ThrottleSettings.Peek(s.Planet, 4);
            Assert.Equal((2f, 1), (pasted.rate, pasted.unit));
        }

        [Fact]
        public void AnEntityThatIsNotAMonitorIsLeftAlone()
        {
            using var s = new Started();
            s.Limit(3, 120);
            BuildingParameters blueprint = Blueprint(s, 3);
            // Entity 1 gets both the paste and the build path, and Peek must still find no setting
            // for it.
            blueprint.PasteToFactoryObject(1, s.world.factory);
            BuildingParameters.ApplyPrebuildParametersToEntity(1, 0, 0, blueprint.parameters, null, s.world.factory);
            Assert.Null(ThrottleSettings.Peek(s.Planet, 1));
        }
    }
}
