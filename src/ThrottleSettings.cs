/*
 * Keeps one throttle setting per belt entity in memory, keyed by planet and entity id, and
 * persists the settings to a comma-separated text file in the config directory. Init must run
 * first: it chooses which file to read, loads it, then points every later save at the new file
 * name. Get creates default entries on demand, while Peek only reads. ApplyFromBlueprint replaces
 * an entry, sets the dirty flag and calls GateManager.Invalidate, and FlushIfDirty writes the file
 * only after such changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BeltThrottle
{
    // 限速设置的持久化：独立文件。
    internal static class ThrottleSettings
    {
        private static readonly Dictionary<long, MonitorSetting> Map = new Dictionary<long, MonitorSetting>();
        private static string _path;
        private static bool _loaded;
        private static bool _dirty;

        // 蓝图应用：蓝图里的监控状态 → 落地成设置（覆盖该实体原设置）。
        internal static void ApplyFromBlueprint(int planetId, int entityId, int slotEnabled, int slotRate)
        {
            // Negative planet ids and non-positive entity ids are ignored, so they never reach the
            // map.
            if (planetId < 0 || entityId <= 0) return;
            int rate = MonitorParams.DecodeRate(slotRate);
            if (slotEnabled == 0 || rate <= 0)
            {
                // 蓝图里该槽是"不监控"→保持现状（手动滑块的配置），不被回退值覆盖
                return;
            }
            var s = new MonitorSetting();
            s.enabled = true;
            s.unit = MonitorParams.DecodeUnit(slotRate);
            // The decoded rate is per-minute hundredths: 6000 becomes 60, or 1 a second with
            // unit 1.
            s.rate = rate / (s.unit == 1 ? 6000f : 100f);
            // A new object replaces the old entry, so references that Get or Peek returned earlier
            // no longer see changes to this entity.
            Map[Key(planetId, entityId)] = s;
            _dirty = true;
            GateManager.Invalidate();
        }

        internal static void FlushIfDirty()
        {
            if (!_dirty) return;
            // The flag is cleared before saving, and Save only logs failures, so a failed write is
            // not retried until another change sets the flag again.
            _dirty = false;
            Save();
        }

        internal static void Init(string configDir)
        {
            // The flag is set before loading, so later calls do nothing even if the first load
            // failed.
            if (_loaded) return;
            _loaded = true;
            string newPath = Path.Combine(configDir, "MELRALIX.BeltThrottle.settings.txt");
            string legacyPath = Path.Combine(configDir, "local.dsp.beltthrottle.settings.txt");
            // If only the legacy file exists, it is read. If both files or neither exist, the new
            // name is used.
            _path = File.Exists(newPath) || !File.Exists(legacyPath) ? newPath : legacyPath;
            Load();
            // The path is switched back to the new name after loading, so the legacy file is only
            // ever read and the next save writes its contents under the new name.
            _path = newPath;
        }


        private static long Key(int planetId, int entityId)
        {
            // The entity id is cast to uint so a negative value cannot sign-extend over the planet
            // bits. For example, planet 1 and entity 5 give 0x100000005. DescribeEnabled and Save
            // reverse this with >>32 and &0xFFFFFFFF.
            return ((long)planetId << 32) | (uint)entityId;
        }

        // 只读查询：替身界面显示用，绝不在此处创建条目（否则替身一打开就污染设置文件）
        internal static MonitorSetting Peek(int planetId, int entityId)
        {
            MonitorSetting s;
            return Map.TryGetValue(Key(planetId, entityId), out s) ? s : null;
        }

        // 已启用的监控的描述
        internal static string DescribeEnabled()
        {
            var sb = new StringBuilder();
            foreach (var kv in Map)
            {
                var s = kv.Value;
                if (s == null || !s.enabled) continue;
                if (sb.Length > 0) sb.Append("、");
                // Each enabled entry is written as planet#entity=rate, for example 3#120=60, with
                // entries joined by the enumeration comma.
                sb.Append((int)(kv.Key >> 32)).Append('#').Append((int)(kv.Key & 0xFFFFFFFFL))
                    .Append("=").Append(s.RatePerMinute.ToString("0.#", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike Peek, a miss stores and returns a disabled default so callers can change it in
        /// place. This does not set the dirty flag.
        /// </summary>
        internal static MonitorSetting Get(int planetId, int entityId)
        {
            var key = Key(planetId, entityId);
            MonitorSetting s;
            if (Map.TryGetValue(key, out s)) return s;
            s = new MonitorSetting();
            s.enabled = false;
            s.rate = 60f;
            s.unit = 0;
            Map[key] = s;
            return s;
        }

        internal static void Save()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# BeltThrottle settings. planetId,entityId,enabled,rate,unit(0=perMinute,1=perSecond)");
                foreach (var kv in Map)
                {
                    var s = kv.Value;
                    // Only entries that are disabled with a rate of zero or less are dropped.
                    // Get's defaults have rate 60, so they are still written.
                    if (!s.enabled && s.rate <= 0f) continue;
                    int planetId = (int)(kv.Key >> 32);
                    int entityId = (int)(kv.Key & 0xFFFFFFFFL);
                    sb.Append(planetId.ToString(CultureInfo.InvariantCulture)).Append(',')
                        .Append(entityId.ToString(CultureInfo.InvariantCulture)).Append(',')
                        .Append(s.enabled ? "1" : "0").Append(',')
                        .Append(s.rate.ToString("0.####", CultureInfo.InvariantCulture)).Append(',')
                        .Append(s.unit.ToString(CultureInfo.InvariantCulture))
                        .AppendLine();
                }
                File.WriteAllText(_path, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[BeltThrottle] 保存限速设置失败: " + ex.Message);
            }
        }

        private static void Load()
        {
            if (!File.Exists(_path)) return;
            try
            {
                foreach (var raw in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    // Blank lines and lines starting with '#' are skipped, including the header
                    // that Save writes.
                    if (string.IsNullOrEmpty(raw) || raw[0] == '#') continue;
                    var parts = raw.Split(',');
                    int planetId, entityId, unit;
                    float rate;
                    // Lines with fewer than five fields or with an unparsable id or rate are
                    // skipped. Any extra fields are ignored.
                    if (parts.Length < 5 ||
                        !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out planetId) ||
                        !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out entityId) ||
                        !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out rate))
                    {
                        continue;
                    }
                    // A unit that cannot be parsed becomes 0, and any value other than 1 is turned
                    // into 0 below. Only the exact text "1" enables an entry.
                    if (!int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out unit)) unit = 0;
                    var s = new MonitorSetting();
                    s.enabled = parts[2] == "1";
                    s.rate = rate;
                    s.unit = unit == 1 ? 1 : 0;
                    // If a key appears on more than one line, the later line wins. An exception
                    // part-way through keeps the lines already loaded.
                    Map[Key(planetId, entityId)] = s;
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[BeltThrottle] 读取限速设置失败: " + ex.Message);
            }
        }
    }
}
