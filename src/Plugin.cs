/*
 * Plugin entry point. Awake binds three config switches, initialises ThrottleSettings with the
 * config directory, applies the patches, and then checks that several target methods actually got
 * a prefix or postfix. Each frame, Update drives GateManager and then flushes pending setting
 * changes. OnDestroy removes every patch this Harmony ID applied. MonitorSetting is the
 * per-monitor record the panel edits.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BeltThrottle
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "MELRALIX.BeltThrottle";
        public const string NAME = "Belt Throttle for Cargo Monitor";
        public const string VERSION = "1.3.2";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> StackAware;
        internal static ConfigEntry<bool> VerboseLog;

        private Harmony _harmony;
        /// <summary>
        /// Per-instance flag so only the first exception from Update is logged.
        /// </summary>
        private bool _frameErrorLogged;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("throttle", "Enabled", true,
                "总开关。关掉后所有流速监控器都恢复原版行为。\n" +
                "Master switch. When off, every cargo monitor returns to vanilla behaviour.");
            // The description says that, when on, stacked cargo is counted by item count rather
            // than by slot.
            StackAware = Config.Bind("throttle", "StackAware", true,
                "按「物品个数」限流：传送带上的货物如果堆叠了 N 个，就自动按 N 倍折算，" +
                "填 120 表示每分钟 120 个物品而不是 120 个格子。\n" +
                "关掉则按「货物格子」限流，和原版监控器显示的数字含义一致。\n" +
                "Throttle by item count (accounts for stacked cargo).");
            VerboseLog = Config.Bind("throttle", "VerboseLog", false,
                "输出每个监控器的限流细节（目标流速、满速、放行比例）。排查问题时打开。\n" +
                "Log per-monitor throttling details.");

            // Must run before patches are applied, since the panel and gate code read settings
            // through ThrottleSettings.
            ThrottleSettings.Init(Paths.ConfigPath);

            _harmony = new Harmony(GUID);
            try
            {
                Patches.Apply(_harmony);
                Logger.LogInfo("[BeltThrottle] Harmony patches applied.");
                // VerifyPatch resolves each method by exact parameter types. The by-ref types
                // match out or ref parameters, and omitting the types means the parameterless
                // overload.
                VerifyPatch("CargoPath.Update", typeof(CargoPath), "Update");
                VerifyPatch("BuildingParameters.ToParamsArray", typeof(BuildingParameters), "ToParamsArray",
                    new Type[] { typeof(int[]).MakeByRefType(), typeof(int).MakeByRefType() });
                VerifyPatch("BuildingParameters.FromParamsArray", typeof(BuildingParameters), "FromParamsArray",
                    new Type[] { typeof(int[]) });
                VerifyPatch("BuildingParameters.PasteToFactoryObject", typeof(BuildingParameters), "PasteToFactoryObject",
                    new Type[] { typeof(int), typeof(PlanetFactory) });
                VerifyPatch("BuildingParameters.ApplyPrebuildParametersToEntity", typeof(BuildingParameters), "ApplyPrebuildParametersToEntity",
                    new Type[] { typeof(int), typeof(int), typeof(int), typeof(int[]), typeof(string), typeof(PlanetFactory) });
            }
            catch (Exception e)
            {
                Logger.LogError("[BeltThrottle] Patch failed: " + e);
            }

            Logger.LogInfo($"[BeltThrottle] {NAME} v{VERSION} loaded. 打开流速监控器面板，底部「限速器」开关 + 目标流速输入框。");
        }

        /// <summary>
        /// Reports, without throwing, whether a target method exists and how many prefixes and
        /// postfixes Harmony has on it. A total of zero is logged as an error because throttling
        /// would then not happen.
        /// </summary>
        private static void VerifyPatch(string label, Type type, string method, Type[] argTypes = null)
        {
            try
            {
                MethodInfo mi = type.GetMethod(method,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                    BindingFlags.NonPublic, null,
                    argTypes ?? Type.EmptyTypes, null);
                if (mi == null) { Log.LogWarning($"[BeltThrottle] patch check: {label} 方法不存在！"); return; }
                var info = Harmony.GetPatchInfo(mi);
                int prefixes = info == null || info.Prefixes == null ? 0 : info.Prefixes.Count;
                int postfixes = info == null || info.Postfixes == null ? 0 : info.Postfixes.Count;
                if (prefixes + postfixes == 0)
                    Log.LogError($"[BeltThrottle] patch check: {label} 没有挂到补丁，限流不会生效！");
                else
                    Log.LogInfo($"[BeltThrottle] patch check: {label} prefix={prefixes} postfix={postfixes}");
            }
            catch (Exception e)
            {
                Log.LogWarning($"[BeltThrottle] patch check 失败({label}): " + e.Message);
            }
        }

        private void Update()
        {
            try
            {
                GateManager.Frame();
                ThrottleSettings.FlushIfDirty();
            }
            catch (Exception e)
            {
                // After the first failure later exceptions are silent. Also, an exception from
                // Frame skips FlushIfDirty for that frame.
                if (_frameErrorLogged) return;
                _frameErrorLogged = true;
                Logger.LogError("[BeltThrottle] 刷新限流快照异常（后续不再重复输出）: " + e);
            }
        }

        private void OnDestroy()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }

    internal sealed class MonitorSetting
    {
        public bool enabled;
        public float rate;
        public int unit;

        /// <summary>
        /// Unit 1 means the rate is per second, so 2 becomes 120 per minute. Any other unit value
        /// is taken as already per minute.
        /// </summary>
        public float RatePerMinute => unit == 1 ? rate * 60f : rate;

        /// <summary>
        /// All three fields are value types, so the copy can be changed without affecting the
        /// source.
        /// </summary>
        public MonitorSetting Clone()
        {
            return new MonitorSetting { enabled = enabled, rate = rate, unit = unit };
        }
    }
}
