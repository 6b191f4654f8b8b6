/*
 * Hooks the game through Harmony: two window hooks feed MonitorPanel, one prefix can skip a belt
 * path's update, and one postfix invalidates GateManager after traffic data is imported.
 * Patches.Apply patches each listed class separately, so one failure is logged without stopping
 * the rest. Every patch body that can throw catches its own exceptions, except the import postfix.
 */
using HarmonyLib;
using UnityEngine;

namespace BeltThrottle
{
    [HarmonyPatch(typeof(UIMonitorWindow), "_OnOpen")]
    internal static class Patch_UIMonitorWindow_OnOpen
    {
        private static void Postfix(UIMonitorWindow __instance)
        {
            // Exceptions are caught here so a broken panel never disrupts opening the window. The
            // full exception is logged.
            try { MonitorPanel.Attach(__instance); }
            catch (System.Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning("[BeltThrottle] 面板创建失败: " + e);
            }
        }
    }

    /// <summary>
    /// Runs after the window switches to another monitor, so the panel shows that monitor's
    /// setting.
    /// </summary>
    [HarmonyPatch(typeof(UIMonitorWindow), "OnMonitorIdChange")]
    internal static class Patch_UIMonitorWindow_OnMonitorIdChange
    {
        private static void Postfix(UIMonitorWindow __instance)
        {
            try { MonitorPanel.Refresh(__instance); }
            catch (System.Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning("[BeltThrottle] 面板刷新失败: " + e.Message);
            }
        }
    }

    internal static class Patches
    {
        internal static void Apply(Harmony harmony)
        {
            PatchOne(harmony, typeof(Patch_CargoPath_Update));
            PatchOne(harmony, typeof(Patch_CargoTraffic_Import));
            PatchOne(harmony, typeof(Patch_UIMonitorWindow_OnOpen));
            PatchOne(harmony, typeof(Patch_UIMonitorWindow_OnMonitorIdChange));
            PatchOne(harmony, typeof(Patch_BP_CopyFromFactoryObject));
            PatchOne(harmony, typeof(Patch_BP_ToParamsArray));
            PatchOne(harmony, typeof(Patch_BP_FromParamsArray));
            PatchOne(harmony, typeof(Patch_BP_PasteToFactoryObject));
            PatchOne(harmony, typeof(Patch_BP_ApplyPrebuildParametersToEntity));
        }

        /// <summary>
        /// Each class is processed on its own. A failing patch is logged as an error and the next
        /// one is still tried.
        /// </summary>
        private static void PatchOne(Harmony harmony, System.Type type)
        {
            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (System.Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError($"[BeltThrottle] 打补丁失败 {type.Name}: {e}");
            }
        }

        [HarmonyPatch(typeof(CargoPath), "Update")]
        internal static class Patch_CargoPath_Update
        {
            /// <summary>
            /// Harmony skips the original CargoPath.Update when a prefix returns false, so a
            /// blocked path is not advanced that tick. If GateManager throws, the path updates
            /// normally.
            /// </summary>
            private static bool Prefix(CargoPath __instance)
            {
                try { return !GateManager.IsBlocked(__instance); }
                catch { return true; }
            }
        }

        [HarmonyPatch(typeof(CargoTraffic), "Import")]
        internal static class Patch_CargoTraffic_Import
        {
            /// <summary>
            /// After traffic data is imported, GateManager is invalidated so it does not keep using
            /// results from before the import.
            /// </summary>
            private static void Postfix(CargoTraffic __instance)
            {
                GateManager.Invalidate();
            }
        }
    }
}
