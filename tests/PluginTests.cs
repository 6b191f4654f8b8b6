/*
 * Checks that starting the plug-in puts a Harmony prefix owned by Plugin.GUID on CargoPath.Update
 * and that disposing Started removes it. GetPatchInfo returns null once nothing patches the
 * method, hence the empty fallback.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BeltThrottle.Tests
{
    public class PluginTests
    {
        [Fact]
        public void StartAppliesThePatchesAndOnDestroyRemovesThem()
        {
            var update = typeof(CargoPath).GetMethod("Update");
            using (new Started())
                Assert.Contains(Harmony.GetPatchInfo(update).Prefixes, p => p.owner == Plugin.GUID);
            Assert.DoesNotContain(Plugin.GUID, Harmony.GetPatchInfo(update)?.Owners ?? Enumerable.Empty<string>());
        }
    }
}
