/*
 * Carries each monitor's throttle setting through blueprints by packing it into two slots of the
 * building's integer parameter array. Harmony postfixes on BuildingParameters catch copying,
 * conversion to and from the params array, pasting and prebuild application, and each hands off to
 * BlueprintCompat. Copying reads ThrottleSettings.Peek and encodes the result into the slots. The
 * array conversions move the packed values across unchanged. Pasting and prebuild application pass
 * the raw slot values to ThrottleSettings.ApplyFromBlueprint. Every helper first checks the array
 * length, so arrays shorter than RequiredLength are never read or written.
 */
using System;
using HarmonyLib;

namespace BeltThrottle
{
    // 只在蓝图内部带上限速参数 —— 与用户的游戏内开关完全解耦。
    //
    //   参数数组至少 RequiredLength 格才会读写，限速参数写在 [SlotEnabled, SlotRate]：
    //     SlotEnabled  启用标记：0 = 无数据，1 = 限速参数有效
    //     SlotRate     位 24 起为单位（1 或 0），低 24 位为速率 ×100
    //
    //   写入口：CopyFromFactoryObject
    //   读出口：PasteToFactoryObject
    internal static class MonitorParams
    {
        internal const int SlotEnabled = 15;
        internal const int SlotRate = 16;
        /// <summary>
        /// Callers check that the array has at least this many entries before indexing, which keeps
        /// both slot indexes in range.
        /// </summary>
        internal const int RequiredLength = 128;

        /// <summary>
        /// Clamping to this mask keeps the rate inside the low 24 bits, so it never spills into the
        /// unit bit.
        /// </summary>
        private const int RateMask = 0x00FFFFFF;   // 16,777,215
        private const int UnitShift = 24;

        internal static int Encode(MonitorSetting s)
        {
            // Example: RatePerMinute 7.5 with unit 1 rounds to 750, and the return is 750 | (1 <<
            // 24) = 16,777,966.
            int r = (int)System.Math.Round(s.RatePerMinute * 100f);
            // Negative rates are stored as 0, and rates above the mask are stored as the mask.
            if (r < 0) r = 0;
            if (r > RateMask) r = RateMask;
            // Any unit value other than 1 is stored as 0.
            return r | ((s.unit == 1 ? 1 : 0) << UnitShift);
        }

        internal static int DecodeRate(int packed) => packed & RateMask;

        /// <summary>
        /// Any byte above bit 24 other than 1 decodes as unit 0, matching how Encode writes it.
        /// </summary>
        internal static int DecodeUnit(int packed) =>
            ((packed >> UnitShift) & 0xFF) == 1 ? 1 : 0;
    }

    // 所有蓝图参数相关读写的公共逻辑
    internal static class BlueprintCompat
    {
        // 把当前建筑的限速设置写进蓝图槽位
        internal static void WriteSlots(BuildingParameters bp, int planetId, int objectId)
        {
            if (bp.type != BuildingType.Monitor) return;
            int[] p = bp.parameters;
            if (p == null || p.Length < MonitorParams.RequiredLength) return;

            MonitorSetting s = ThrottleSettings.Peek(planetId, objectId);
            // Disabled or non-positive settings write zeros, so a later paste sees SlotEnabled 0
            // instead of whatever the array already held.
            if (s == null || !s.enabled || s.rate <= 0f || s.RatePerMinute <= 0f)
            {
                p[MonitorParams.SlotEnabled] = 0;
                p[MonitorParams.SlotRate] = 0;
                return;
            }

            p[MonitorParams.SlotEnabled] = 1;
            p[MonitorParams.SlotRate] = MonitorParams.Encode(s);
        }

        /// <summary>
        /// Copies the packed values without decoding them. Nothing is copied unless both arrays are
        /// long enough.
        /// </summary>
        internal static void CarryOut(BuildingParameters bp, int[] dst)
        {
            if (bp.type != BuildingType.Monitor) return;
            if (dst == null || dst.Length < MonitorParams.RequiredLength) return;
            int[] p = bp.parameters;
            if (p == null || p.Length < MonitorParams.RequiredLength) return;

            dst[MonitorParams.SlotEnabled] = p[MonitorParams.SlotEnabled];
            dst[MonitorParams.SlotRate] = p[MonitorParams.SlotRate];
        }

        internal static void CarryIn(BuildingParameters bp, int[] src)
        {
            if (bp.type != BuildingType.Monitor) return;
            int[] p = bp.parameters;
            if (p == null || p.Length < MonitorParams.RequiredLength) return;

            // A missing or short source clears both slots, so the building ends up carrying no
            // throttle data.
            if (src == null || src.Length < MonitorParams.RequiredLength)
            {
                p[MonitorParams.SlotEnabled] = 0;
                p[MonitorParams.SlotRate] = 0;
                return;
            }
            p[MonitorParams.SlotEnabled] = src[MonitorParams.SlotEnabled];
            p[MonitorParams.SlotRate] = src[MonitorParams.SlotRate];
        }

        // 按粘贴目标落地
        internal static void Apply(BuildingParameters bp, PlanetFactory factory, int objectId)
        {
            if (bp.type != BuildingType.Monitor) return;
            // Object ids of zero or below are ignored.
            if (factory == null || objectId <= 0) return;
            int[] p = bp.parameters;
            if (p == null || p.Length < MonitorParams.RequiredLength) return;
            ThrottleSettings.ApplyFromBlueprint(factory.planetId, objectId,
                p[MonitorParams.SlotEnabled], p[MonitorParams.SlotRate]);
        }

        /// <summary>
        /// Does not check the BuildingParameters type. Instead it confirms through the factory's
        /// entity pool that the target is a live monitor.
        /// </summary>
        internal static void ApplyRaw(PlanetFactory factory, int objectId, int[] parameters)
        {
            if (factory == null || objectId <= 0) return;
            if (parameters == null || parameters.Length < MonitorParams.RequiredLength) return;
            EntityData[] pool = factory.entityPool;
            // 只对 id 吻合且确实是监控器的实体落地
            if (pool == null || objectId >= pool.Length) return;
            if (pool[objectId].id != objectId || pool[objectId].monitorId == 0) return;
            ThrottleSettings.ApplyFromBlueprint(factory.planetId, objectId,
                parameters[MonitorParams.SlotEnabled], parameters[MonitorParams.SlotRate]);
        }
    }

    // 复制监控器时把限速参数带出来
    [HarmonyPatch(typeof(BuildingParameters), "CopyFromFactoryObject")]
    internal static class Patch_BP_CopyFromFactoryObject
    {
        /// <summary>
        /// Each patch class keeps its own static flag, so each hook logs at most one failure for
        /// the life of the process.
        /// </summary>
        private static bool _errorLogged;

        /// <summary>
        /// Harmony binds __0 and __1 to the patched method's first two arguments by position: the
        /// object id and the factory.
        /// </summary>
        private static void Postfix(BuildingParameters __instance, int __0, PlanetFactory __1)
        {
            try
            {
                if (__1 == null) return;
                BlueprintCompat.WriteSlots(__instance, __1.planetId, __0);
            }
            catch (Exception e) { LogOnce("复制时写入限速参数", e); }
        }

        private static void LogOnce(string stage, Exception e)
        {
            if (_errorLogged || Plugin.Log == null) return;
            _errorLogged = true;
            Plugin.Log.LogWarning($"[BeltThrottle] {stage}失败（后续同类错误不再输出）: {e.Message}");
        }
    }

    // 把蓝图序列化/反序列化用到的参数数组补完整
    [HarmonyPatch(typeof(BuildingParameters), "ToParamsArray")]
    internal static class Patch_BP_ToParamsArray
    {
        private static void Postfix(BuildingParameters __instance, ref int[] __0)
        {
            // Failures here are swallowed without logging.
            try { BlueprintCompat.CarryOut(__instance, __0); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(BuildingParameters), "FromParamsArray")]
    internal static class Patch_BP_FromParamsArray
    {
        private static void Postfix(BuildingParameters __instance, int[] __0)
        {
            try { BlueprintCompat.CarryIn(__instance, __0); }
            catch { }
        }
    }


    [HarmonyPatch(typeof(BuildingParameters), "PasteToFactoryObject")]
    internal static class Patch_BP_PasteToFactoryObject
    {
        private static bool _errorLogged;

        private static void Postfix(BuildingParameters __instance, int __0, PlanetFactory __1, bool __result)
        {
            // Settings are applied only when the original paste reported success.
            if (!__result) return;
            try { BlueprintCompat.Apply(__instance, __1, __0); }
            catch (Exception e) { LogOnce("粘贴时应用限速参数", e); }
        }

        private static void LogOnce(string stage, Exception e)
        {
            if (_errorLogged || Plugin.Log == null) return;
            _errorLogged = true;
            Plugin.Log.LogWarning($"[BeltThrottle] {stage}失败（后续同类错误不再输出）: {e.Message}");
        }
    }

    // 新建建筑用的参数入口
    [HarmonyPatch(typeof(BuildingParameters), "ApplyPrebuildParametersToEntity")]
    internal static class Patch_BP_ApplyPrebuildParametersToEntity
    {
        private static bool _errorLogged;

        /// <summary>
        /// Positional Harmony arguments: __0 is the object id, __3 the parameter array and __5 the
        /// factory.
        /// </summary>
        private static void Postfix(int __0, int[] __3, PlanetFactory __5)
        {
            try { BlueprintCompat.ApplyRaw(__5, __0, __3); }
            catch (Exception e) { LogOnce("新建建筑应用限速参数", e); }
        }

        private static void LogOnce(string stage, Exception e)
        {
            if (_errorLogged || Plugin.Log == null) return;
            _errorLogged = true;
            Plugin.Log.LogWarning($"[BeltThrottle] {stage}失败（后续同类错误不再输出）: {e.Message}");
        }
    }
}
