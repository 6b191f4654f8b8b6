/*
 * Throttles belts by deciding, on each game tick, whether a given cargo path is allowed to
 * advance. On the main thread, Frame periodically calls Rebuild, which walks every factory's
 * monitors and ThrottleSettings to build a fresh CargoPath-to-Gate dictionary. Publish then swaps
 * that dictionary in through a volatile reference. IsBlocked reads whichever dictionary is
 * current, without locking. A gate's ratio is the target rate divided by the belt's full speed
 * times its average stack size, and the stack size is optionally sampled from the path buffer
 * behind a per-path cache. GetRatio computes the same ratio without the stack factor and does not
 * use the snapshot.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace BeltThrottle
{
    // ================================================================
    // 限流核心：对于被监控器标记的每条货运路径，按目标速率与满速之比
    //       决定每 tick 是否放行：只有 floor(t*ratio) 跨过整数时才前进。
    //
    // 线程：快照是一个静态字典引用，主线程重建后整体替换（原子），工作线程只读。
    // ================================================================
    internal sealed class Gate
    {
        /// <summary>
        /// Rebuild only stores gates whose ratio is strictly between 0 and 1.
        /// </summary>
        public float ratio;     // 每 tick 放行的比例
        public float target;    // 目标速率（个/分）
        public int full;        // 此传送带的满速（个/分）
        public float stack;     // 平均堆叠数
    }

    internal static class GateManager
    {
        /// <summary>
        /// Shared sentinel. Publish compares references, so publishing Empty again while it is
        /// already current does nothing.
        /// </summary>
        private static readonly Dictionary<CargoPath, Gate> Empty = new Dictionary<CargoPath, Gate>();

        /// <summary>
        /// Each published dictionary is built locally and never modified afterwards. The volatile
        /// field lets worker threads pick up a new reference safely.
        /// </summary>
        private static volatile Dictionary<CargoPath, Gate> _gates = Empty;
        /// <summary>
        /// Starts true so the first Frame rebuilds immediately.
        /// </summary>
        private static bool _dirty = true;
        private static int _frames;

        private static readonly HashSet<CargoPath> Logged = new HashSet<CargoPath>();
        /// <summary>
        /// The key combines planet id and monitor id. The set is never cleared, so each bad monitor
        /// is warned about once per session.
        /// </summary>
        private static readonly HashSet<long> Warned = new HashSet<long>();

        // 堆叠率取样缓存，CacheTtl 过后再采。
        private static readonly Dictionary<CargoPath, float> StackCache = new Dictionary<CargoPath, float>();
        private static readonly Dictionary<CargoPath, long> StackTick = new Dictionary<CargoPath, long>();
        private const long CacheTtl = 120;          // gameTick，≈ 2 秒

        /// <summary>
        /// Starts far in the past so the first empty-snapshot warning is not held back by the
        /// 300-tick spacing.
        /// </summary>
        private static long _lastEmptyWarn = -100000L;

        internal static void Invalidate() => _dirty = true;

        // 只读、无副作用，工作线程也能调用
        internal static bool IsBlocked(CargoPath path)
        {
            if (path == null) return false;
            Dictionary<CargoPath, Gate> g = _gates;
            if (g.Count == 0) return false;
            Gate gate;
            if (!g.TryGetValue(path, out gate)) return false;
            double t = GameMain.gameTick;
            // Example with ratio 0.25: at tick 4, floor(1) = 1 is greater than floor(0.75) = 0, so
            // the path advances; at tick 5, floor(1.25) = 1 equals floor(1) = 1, so it is blocked.
            // That lets the path move on one tick in four.
            return Math.Floor(t * gate.ratio) <= Math.Floor((t - 1) * gate.ratio);
        }

        // ---- 主线程：设置变化时立即重建，否则每 15 帧重建一次 ----
        internal static void Frame()
        {
            _frames++;
            // A rebuild happens when the dirty flag is set or on every 15th frame.
            if (!_dirty && _frames % 15 != 0) return;
            // When no gates are published, the periodic rebuild is skipped, so a new setting only
            // takes effect after Invalidate.
            if (!_dirty && _gates.Count == 0) return;
            // The flag is cleared before Rebuild runs, so an exception does not trigger a retry on
            // every frame.
            _dirty = false;
            try
            {
                Rebuild();
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning($"[BeltThrottle] 构建限流快照失败: {e.Message}");
            }
        }

        private static void Rebuild()
        {
            // If the plugin is disabled or there is no game data, Empty is published, which lifts
            // every throttle.
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || GameMain.data == null)
            {
                Publish(Empty);
                return;
            }
            GameData data = GameMain.data;
            PlanetFactory[] factories = data.factories;
            if (factories == null)
            {
                Publish(Empty);
                return;
            }

            Dictionary<CargoPath, Gate> map = null;
            long now = GameMain.gameTick;
            int factoryCount = Math.Min(data.factoryCount, factories.Length);
            for (int fi = 0; fi < factoryCount; fi++)
            {
                PlanetFactory factory = factories[fi];
                if (factory == null || factory.cargoTraffic == null) continue;
                CargoTraffic traffic = factory.cargoTraffic;
                if (traffic.monitorPool == null || traffic.beltPool == null) continue;

                int planetId = factory.planetId;
                int monitorCount = Math.Min(traffic.monitorCursor, traffic.monitorPool.Length);
                int beltCount = Math.Min(traffic.beltCursor, traffic.beltPool.Length);

                // Slot 0 is skipped. Entries whose id does not match their index are treated as
                // unused.
                for (int id = 1; id < monitorCount; id++)
                {
                    MonitorComponent m = traffic.monitorPool[id];
                    if (m.id != id) continue;
                    MonitorSetting s = ThrottleSettings.Peek(planetId, m.entityId);
                    if (s == null || !s.enabled || s.rate <= 0f) continue;

                    int beltId = m.targetBeltId;
                    if (beltId <= 0 || beltId >= beltCount)
                    {
                        WarnOnce(id, planetId, $"监控器#{id} 指向的传送带编号无效（targetBeltId={beltId}）");
                        continue;
                    }
                    BeltComponent belt = traffic.beltPool[beltId];
                    if (belt.id != beltId)
                    {
                        WarnOnce(id, planetId, $"监控器#{id} 指向的传送带已不存在（belt#{beltId}）");
                        continue;
                    }
                    if (belt.segPathId <= 0)
                    {
                        WarnOnce(id, planetId, $"监控器#{id} 所在传送带没有货运路径（segPathId=0）");
                        continue;
                    }
                    CargoPath path = traffic.GetCargoPath(belt.segPathId);
                    if (path == null)
                    {
                        WarnOnce(id, planetId, $"监控器#{id} 的货运路径取不到（segPathId={belt.segPathId}）");
                        continue;
                    }

                    // Example: belt speed 1 gives a full rate of 360 per minute. A speed of zero
                    // or below is treated as 1.
                    float full = (belt.speed > 0 ? belt.speed : 1) * 360f;
                    float stack = 1f;
                    if (Plugin.StackAware != null && Plugin.StackAware.Value)
                        stack = SampleStack(path, now);
                    if (stack < 1f) stack = 1f;

                    float target = s.RatePerMinute;
                    // Example: a target of 90 on a speed-1 belt with stack 2 gives 90 / 720 =
                    // 0.125.
                    float ratio = target / (full * stack);
                    // A ratio of 1 or more means the target is at or above full throughput, so no
                    // gate is created.
                    if (ratio <= 0f || ratio >= 1f) continue;

                    if (map == null) map = new Dictionary<CargoPath, Gate>();
                    // 同一路径被多个监控器限速时取最严的
                    Gate existing;
                    // If several monitors sit on one path, the smallest ratio wins.
                    if (map.TryGetValue(path, out existing) && ratio >= existing.ratio) continue;

                    map[path] = new Gate { ratio = ratio, target = target, full = (int)full, stack = stack };
                    // Logs once per path until all gates are cleared.
                    if (Logged.Add(path) && Plugin.Log != null)
                    {
                        Plugin.Log.LogInfo(string.Format(
                            "[BeltThrottle] 限流生效：监控器#{0}(entity {1}) 目标 {2:0.#} 个/分，满速 {3:0} 个/分，堆叠×{4:0.##}，每 tick 放行 {5:P1}",
                            id, m.entityId, target, full, stack, ratio));
                    }
                }
            }

            Publish(map ?? Empty);

            // Warns at most once every 300 ticks, and only when ThrottleSettings reports settings
            // that are enabled.
            if ((map == null || map.Count == 0) && now - _lastEmptyWarn >= 300L)
            {
                string described = ThrottleSettings.DescribeEnabled();
                if (!string.IsNullOrEmpty(described))
                {
                    _lastEmptyWarn = now;
                    if (Plugin.Log != null)
                        Plugin.Log.LogWarning($"[BeltThrottle] 有限速设置但没有接管任何传送带：设置={described}；当前工厂 planetId={DescribePlanets(factories, factoryCount)}");
                }
            }
        }

        private static string DescribePlanets(PlanetFactory[] factories, int count)
        {
            string text = "";
            for (int i = 0; i < count; i++)
            {
                if (factories[i] == null) continue;
                if (text.Length > 0) text += ",";
                text += factories[i].planetId.ToString();
            }
            return text.Length != 0 ? text : "（无）";
        }

        private static void Publish(Dictionary<CargoPath, Gate> map)
        {
            // Skipping the same reference keeps the logs and caches from being cleared again.
            if (ReferenceEquals(map, _gates)) return;
            // Logs and caches are reset only on the change from having gates to having none.
            if (map.Count == 0 && _gates.Count > 0)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogInfo("[BeltThrottle] 所有限流已解除，传送带恢复原速");
                Logged.Clear();
                StackCache.Clear();
                StackTick.Clear();
            }
            _gates = map;
        }

        private static void WarnOnce(int monitorId, int planetId, string message)
        {
            if (Plugin.Log == null) return;
            // Planet id goes in the high 32 bits. The uint cast keeps the monitor id from
            // sign-extending into them.
            long key = ((long)planetId << 32) | (uint)monitorId;
            if (!Warned.Add(key)) return;
            Plugin.Log.LogWarning($"[BeltThrottle] {message}");
        }

        private static float SampleStack(CargoPath path, long now)
        {
            float cached;
            long sampledAt;
            // A sample stamped later than the current tick counts as stale and is taken again.
            if (StackCache.TryGetValue(path, out cached) && StackTick.TryGetValue(path, out sampledAt)
                && now >= sampledAt && now - sampledAt < CacheTtl)
                return cached;

            float value = 1f;
            // Any exception falls back to a stack of 1, and that value is cached like a real
            // sample.
            try { value = ComputeAvgStack(path); }
            catch { value = 1f; }
            StackCache[path] = value;
            StackTick[path] = now;
            return value;
        }

        // 扫描路径缓冲区里的货物标记（250 后跟 4 字节编号），求平均堆叠数
        private static float ComputeAvgStack(CargoPath path)
        {
            if (path == null || path.buffer == null || path.cargoContainer == null) return 1f;
            byte[] buffer = path.buffer;
            Cargo[] pool = path.cargoContainer.cargoPool;
            if (pool == null) return 1f;
            int cursor = path.cargoContainer.cursor;
            int length = Math.Min(path.pathLength, buffer.Length);
            // Paths of 20 bytes or fewer report a stack of 1.
            if (length <= 20) return 1f;

            long total = 0L;
            int count = 0;
            for (int i = 0; i + 4 < length; i++)
            {
                if (buffer[i] != 250) continue;
                // Each of the four bytes holds a base-100 digit stored plus one. For example,
                // bytes 6, 1, 1, 1 give cargo id 5.
                int cargoId = buffer[i + 1] - 1
                    + (buffer[i + 2] - 1) * 100
                    + (buffer[i + 3] - 1) * 10000
                    + (buffer[i + 4] - 1) * 1000000;
                if (cargoId > 0 && cargoId < cursor && cargoId < pool.Length)
                {
                    int stack = pool[cargoId].stack;
                    if (stack > 0)
                    {
                        total += stack;
                        count++;
                    }
                }
                // Skips the four id bytes so they are not mistaken for markers.
                i += 4;
            }
            return count == 0 ? 1f : (float)total / count;
        }

        /// <summary>
        /// Returns 0 when there is no usable throttle. Unlike Rebuild, it leaves out the stack
        /// factor; for example, a speed-2 belt with a target of 180 gives 180 / 720 = 0.25.
        /// </summary>
        internal static float GetRatio(CargoTraffic traffic, MonitorComponent m, int planetId)
        {
            if (traffic == null || m.id <= 0 || traffic.beltPool == null) return 0f;
            int bid = m.targetBeltId;
            if (bid <= 0 || bid >= traffic.beltPool.Length || bid >= traffic.beltCursor) return 0f;
            BeltComponent belt = traffic.beltPool[bid];
            if (belt.id != bid) return 0f;
            MonitorSetting s = ThrottleSettings.Peek(planetId, m.entityId);
            if (s == null || !s.enabled || s.rate <= 0f) return 0f;

            int speed = belt.speed > 0 ? belt.speed : 1;
            float ratio = s.RatePerMinute / (speed * 360f);
            // 等于或大于 1 表示目标不低于该传送带的满速
            return ratio >= 1f ? 0f : ratio;
        }
    }
}
