/*
 * Harmony postfixes that hook two game systems. Two enemy-spawn hooks pass each newly spawned
 * enemy agent to ShadowOutline.Apply. A per-frame ThrowingWeapon update hook draws the predicted
 * throw arc. While the local player charges a throw, it works out a charge factor and a smoothed
 * origin and direction, anchors the renderer, has ThrowTrajectory.Simulate fill a reusable point
 * buffer, recolours the arc when a foam grenade would land on an enemy limb, and hands the points,
 * in anchor-local space, to ThrowArcRenderer. Static state is shared across frames: _lastWork is
 * read by Watchdog, which hides a stale arc, and unwielding the weapon forces the arc hidden at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Agents;
using Enemies;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using SNetwork;
using UnityEngine;

namespace HoloAmmo
{
    #region 暗影

    /// 敌人生成后立即应用描边。
    [HarmonyPatch(typeof(EnemyAllocator), "SpawnEnemy")]
    internal static class ShadowSpawnPatch
    {
        /// <summary>
        /// Runs after the original SpawnEnemy and reads the agent it left in m_spawnedEnemyAgent.
        /// The catch keeps an outline failure inside this postfix, so it does not propagate into
        /// the patched spawn call.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(EnemyAllocator __instance)
        {
            try
            {
                ShadowOutline.Apply(__instance.m_spawnedEnemyAgent);
            }
            catch (Exception e)
            {
                if (Plugin.L != null)
                    Plugin.L.LogWarning($"[Shadow] SpawnEnemy postfix threw: {e.Message}");
            }
        }
    }

    /// <summary>
    /// A second spawn hook on the replicated-spawn path, so both hooks can reach
    /// ShadowOutline.Apply.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAllocator), nameof(EnemyAllocator.OnEnemySpawned))]
    internal static class ShadowSpawnedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyReplicator replicator)
        {
            try
            {
                if (replicator == null) return;
                // The agent is found through the replicator's supplier game object. A null
                // replicator or a null object returns early, while a missing EnemyAgent component
                // is passed to Apply as null.
                var go = replicator.ReplicatorSupplier.gameObject;
                if (go == null) return;
                var agent = go.GetComponent<EnemyAgent>();
                ShadowOutline.Apply(agent);
            }
            catch (Exception e)
            {
                if (Plugin.L != null)
                    Plugin.L.LogWarning($"[Shadow] OnEnemySpawned postfix threw: {e.GetType().Name}: {e.Message}");
            }
        }
    }

    #endregion

    #region 预判弹道

    [HarmonyPatch(typeof(ThrowingWeapon), "Update")]
    internal static class ThrowArcPatch
    {
        /// <summary>
        /// Segment count of the landing ring in full mode; lite mode uses 10 instead.
        /// </summary>
        private const int RingSegments = 20;
        /// <summary>
        /// Throttles the periodic arc-charge debug line to one every 0.5 s.
        /// </summary>
        private static float _nextDebugLog;
        private static bool _loggedOrigin;
        private static bool _loggedEnemyHit;
        /// <summary>
        /// These two once-flags are never reset, so each message appears at most once per process;
        /// the origin and enemy-hit flags are reset whenever a charge ends.
        /// </summary>
        private static bool _loggedNoOwner;
        private static bool _loggedNotLocal;

        // 结沫雷检测关键词缓存
        private static string _kwSrc;
        /// <summary>
        /// The keyword list is re-split only when the configured string differs in value from
        /// _kwSrc.
        /// </summary>
        private static string[] _kwList;

        // 命中敌人颜色判定缓存
        private static Color _enemyColor = new Color(1f, 0.29f, 0.24f, 1f);
        /// <summary>
        /// The last colour string tried; _enemyColor keeps its previous value when parsing fails.
        /// </summary>
        private static string _colorSrc;

        // 摄像头缓存
        private static Camera _cam;
        /// <summary>
        /// Time after which Camera.main is queried again, even if a camera is cached.
        /// </summary>
        private static float _camRefresh;

        // 轻量模式：下次允许重算弧线的时间
        private static float _nextGeom;

        // 这里开始平滑
        private static Vector3 _smoothOrigin;
        /// <summary>
        /// Exponentially smoothed origin and direction; when _smoothInit is false, the next
        /// smoothed frame seeds them from the raw pose instead of blending.
        /// </summary>
        private static Vector3 _smoothDir;
        private static bool _smoothInit;

        // 保活看门狗：Postfix 每次完成计算都会刷新 _lastWork。
        // 超过 ActiveGrace 没有刷新，就认为弧线已失效并强制隐藏。
        private const float ActiveGrace = 0.25f;
        /// <summary>
        /// Zero means nothing for Watchdog to check; otherwise it holds the Time.time of the last
        /// frame that anchored the arc.
        /// </summary>
        private static float _lastWork;
        /// <summary>
        /// Pointer of the local weapon that last drew the arc; only that weapon's hide paths hide
        /// the shared arc, so other instances' updates leave it alone.
        /// </summary>
        internal static IntPtr _arcWeaponPtr;

        // 本帧是否跑过计算（用于性能统计）
        private static bool _worked;

        // 性能统计
        private static long _workCount;
        /// <summary>
        /// Accumulators for one reporting window; RecordTiming logs them and clears them at most
        /// every 5 s.
        /// </summary>
        private static long _idleCount;
        private static double _workSumMs;
        private static double _workMaxMs;
        private static double _idleSumMs;
        private static double _idleMaxMs;
        private static double _simSum;
        private static double _simMax;
        private static double _drawSum;
        private static double _drawMax;
        private static float _nextProfileLog;

        /// <summary>弧线长时间未刷新时将其隐藏</summary>
        internal static void Watchdog()
        {
            // If more than 0.25 s has passed since the last anchored frame, ForceHide runs; it
            // sets _lastWork to zero, so the watchdog fires only once per stale arc.
            if (_lastWork <= 0f) return;
            if (Time.time - _lastWork > ActiveGrace) ForceHide();
        }

        /// <summary>强制隐藏弧线并重置状态</summary>
        internal static void ForceHide()
        {
            // Clearing _smoothInit makes the next charge start from the raw weapon pose rather
            // than blending from an old one. _nextGeom is left as it is.
            _lastWork   = 0f;
            _smoothInit = false;
            _loggedOrigin = false;
            _loggedEnemyHit = false;
            ThrowArcRenderer.Hide();
        }

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        internal static void Postfix(ThrowingWeapon __instance)
        {
            // Read once so that the finally block times the frame under the same setting that
            // chose t0.
            bool profileOn = Plugin.ThrowArcProfile != null && Plugin.ThrowArcProfile.Value;
            long t0 = profileOn ? Stopwatch.GetTimestamp() : 0L;
            // Classifies the frame for RecordTiming: it is set true only after the ownership
            // checks pass, and set false again on lite-throttled frames, which are then counted as
            // idle.
            _worked = false;
            try
            {
                if (__instance == null) return;
                if (Plugin.ThrowArcEnabled == null || !Plugin.ThrowArcEnabled.Value)
                {
                    ThrowArcRenderer.Hide();
                    return;
                }

                bool inCharge = false;
                // Each game field read is guarded; a failed read leaves the default, which for
                // inCharge hides the arc.
                try { inCharge = __instance.m_inThrowCharge; } catch { }
                if (!inCharge)
                {
                    if (__instance.Pointer != _arcWeaponPtr) return;
                    ThrowArcRenderer.Hide();
                    _loggedOrigin = false;
                    _loggedEnemyHit = false;
                    _smoothInit = false;
                    // Zeroing _nextGeom lets the first lite frame of the next charge recompute at
                    // once.
                    _nextGeom = 0f;
                    return;
                }

                // 归属校验
                PlayerAgent owner = null;
                try { owner = __instance.Owner; } catch { }
                if (owner == null)
                {
                    if (!_loggedNoOwner)
                    {
                        _loggedNoOwner = true;
                        if (Plugin.ThrowArcDebug != null && Plugin.ThrowArcDebug.Value)
                            Plugin.L?.LogInfo("[BIOCOM] ThrowArc: 投掷物没有归属信息，已跳过");
                    }
                    if (__instance.Pointer == _arcWeaponPtr) ThrowArcRenderer.Hide();
                    return;
                }
                Player.LocalPlayerAgent local = null;
                // A failed or throwing cast is treated the same as an owner that is not the local
                // player.
                try { local = owner.TryCast<Player.LocalPlayerAgent>(); } catch { }
                if (local == null)
                {
                    if (!_loggedNotLocal)
                    {
                        _loggedNotLocal = true;
                        if (Plugin.ThrowArcDebug != null && Plugin.ThrowArcDebug.Value)
                            Plugin.L?.LogInfo("[BIOCOM] ThrowArc: 非本地玩家的投掷物，已跳过（本地玩家类型判定若失效会导致你自己也看不到弧线）");
                    }
                    if (__instance.Pointer == _arcWeaponPtr) ThrowArcRenderer.Hide();
                    return;
                }
                // If IsLocallyOwned throws, the check is skipped and drawing goes on.
                try { if (!local.IsLocallyOwned) { if (__instance.Pointer == _arcWeaponPtr) ThrowArcRenderer.Hide(); return; } } catch { }

                _worked = true;
                _arcWeaponPtr = __instance.Pointer;

                float now = Time.time;
                float chargeTime = ThrowPhysics.ChargeTime, timer = 0f, strength = 1f;
                try { chargeTime = __instance.m_throwChargeTime; } catch { }
                try { timer = __instance.m_throwTimer; } catch { }
                try { strength = __instance.m_throwStrength; } catch { }
                // Maps charge progress onto 0.6–1. For example, timer 0.35 over chargeTime 0.7
                // gives 0.5, then Lerp(0.6, 1, 0.5) = 0.8. A chargeTime at or below 0.01 counts as
                // full charge, and strength is only logged.
                float charge = Mathf.Lerp(ThrowPhysics.MinCharge, ThrowPhysics.MaxCharge, Mathf.Clamp01(chargeTime > 0.01f ? timer / chargeTime : 1f));

                // 摄像头
                if (_cam == null || now > _camRefresh)
                {
                    // Re-queries every 2 s. While Camera.main is null, the null check above
                    // retries on every frame.
                    try { _cam = Camera.main; } catch { }
                    _camRefresh = now + 2f;
                }
                Camera cam = _cam;
                if (cam == null) { ThrowArcRenderer.Hide(); return; }

                Vector3 forward = cam.transform.forward;
                // Tilts the view upward before normalising. A level forward (0,0,1) becomes
                // (0,0.2,1)/1.0198 ≈ (0,0.196,0.981), about 11.3° above horizontal.
                Vector3 dir = (forward + Vector3.up * ThrowPhysics.UpBias).normalized;
                Vector3 origin;
                // Falls back to a point 0.4 units ahead of the camera when the weapon transform
                // cannot be read.
                try { origin = __instance.transform.position; }
                catch { origin = cam.transform.position + forward * 0.4f; }

                // 平滑
                float smoothTau = Plugin.ThrowArcSmooth != null ? Plugin.ThrowArcSmooth.Value : 0.045f;
                // Frame-rate independent exponential smoothing. With tau 0.045 and dt 1/60, dt/tau
                // ≈ 0.370 and alpha = 1 − e^−0.370 ≈ 0.31. A tau at or below 0.001 uses the raw
                // pose.
                if (smoothTau > 0.001f)
                {
                    float dtSm = Mathf.Max(0.0001f, Time.deltaTime);
                    float alpha = 1f - Mathf.Exp(-dtSm / smoothTau);
                    if (!_smoothInit) { _smoothOrigin = origin; _smoothDir = dir; _smoothInit = true; }
                    else
                    {
                        _smoothOrigin = Vector3.Lerp(_smoothOrigin, origin, alpha);
                        _smoothDir = Vector3.Lerp(_smoothDir, dir, alpha).normalized;
                        origin = _smoothOrigin;
                        dir = _smoothDir;
                    }
                }

                // 位置定位
                Vector3 upRef = Vector3.up;
                // LookRotation has no defined roll when the direction is parallel to its up
                // vector, so a near-vertical throw uses world forward as the reference.
                if (Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.999f) upRef = Vector3.forward;
                // The anchor is updated on every charging frame, including those where lite mode
                // skips recomputing the geometry.
                ThrowArcRenderer.SetAnchor(origin, Quaternion.LookRotation(dir, upRef));

                // Refreshed before the lite throttle, so throttled frames still keep the watchdog
                // from hiding the arc.
                _lastWork = now;  // Postfix 仍在工作，续点保活弧线

                // 轻量模式：降低最高刷新频率
                bool lite = Plugin.ThrowArcLite != null && Plugin.ThrowArcLite.Value;
                if (lite)
                {
                    // Clamped to at least 1 Hz. At the default of 20, geometry is recomputed at
                    // most every 0.05 s.
                    float hz = Plugin.ThrowArcUpdateHz != null ? Plugin.ThrowArcUpdateHz.Value : 20f;
                    if (hz < 1f) hz = 1f;
                    if (now < _nextGeom) { _worked = false; return; }
                    _nextGeom = now + 1f / hz;
                }

                // 射线排除投掷者所在层
                int mask = -1;
                if (owner != null)
                {
                    // Removes the owner's layer bit from the all-layers mask, so the simulated
                    // rays skip that layer. For example, layer 8 clears 1<<8 = 256. If reading the
                    // layer throws, every layer stays in.
                    try { mask &= ~(1 << owner.gameObject.layer); } catch { }
                }

                float step = Plugin.ThrowArcRayStep != null ? Plugin.ThrowArcRayStep.Value : 0.6f;
                float hitRadius = Plugin.ThrowArcHitRadius != null ? Plugin.ThrowArcHitRadius.Value : 0.12f;
                long t0Sim = profileOn ? Stopwatch.GetTimestamp() : 0L;
                // Fills the shared _ptsBuf and returns the points, the hit flag, impact, normal,
                // distance and collider. The ray step defaults to 0.6 and the hit radius to 0.12.
                ThrowArcResult res = ThrowTrajectory.Simulate(
                    origin, dir, charge,
                    mask, step, hitRadius, _ptsBuf);
                long t1Sim = profileOn ? Stopwatch.GetTimestamp() : 0L;
                if (profileOn)
                {
                    // Converts Stopwatch ticks to milliseconds.
                    double simMs = (t1Sim - t0Sim) * 1000.0 / Stopwatch.Frequency;
                    _simSum += simMs;
                    if (simMs > _simMax) _simMax = simMs;
                }

                // 弧线着色
                Color color = Color.white;
                color.a = Plugin.ThrowArcOpacity != null ? Plugin.ThrowArcOpacity.Value : 0.55f;

                // 敌人判定
                bool highlightOn = Plugin.ThrowArcEnemyHighlight != null && Plugin.ThrowArcEnemyHighlight.Value;
                bool glue = false;
                bool enemyHit = false;
                // The name check runs only when the arc hits something and highlighting is on, and
                // the limb check runs only for a foam grenade.
                if (res.Hit && highlightOn)
                {
                    glue = IsGlueGrenade(__instance);
                    if (glue) enemyHit = IsEnemyLimb(res.Collider);
                }
                if (enemyHit)
                {
                    Color enemyColor = GetEnemyColor();
                    // Makes the enemy colour more opaque than the normal arc, capped at 1. For
                    // example, 0.55 × 1.35 = 0.7425. The configured colour's own alpha is
                    // discarded.
                    enemyColor.a = Mathf.Min(1f, color.a * 1.35f);
                    color = enemyColor;
                }

                // 变换至本地顶点
                long t0Draw = profileOn ? Stopwatch.GetTimestamp() : 0L;

                // Converted after SetAnchor, so the points are relative to this frame's anchor;
                // the buffer is cleared because it is reused.
                _localBuf.Clear();
                for (int i = 0; i < res.Points.Count; i++)
                    _localBuf.Add(ThrowArcRenderer.WorldToLocal(res.Points[i]));

                int dashRepeat = Plugin.ThrowArcDashRepeat != null
                    ? Mathf.RoundToInt(Plugin.ThrowArcDashRepeat.Value) : 26;
                // Lite mode caps the dash repeat at 12 and uses 10 ring segments.
                if (lite && dashRepeat > 12) dashRepeat = 12;

                int ringSegs = lite ? 10 : RingSegments;
                ThrowArcRenderer.Draw(
                    _localBuf, res.Hit, res.Impact, res.Normal,
                    res.Distance, color,
                    Plugin.ThrowArcWidth != null ? Plugin.ThrowArcWidth.Value : 0.012f,
                    dashRepeat,
                    Plugin.ThrowArcRingScale != null ? Plugin.ThrowArcRingScale.Value : 1f,
                    ringSegs);

                if (profileOn)
                {
                    double drawMs = (Stopwatch.GetTimestamp() - t0Draw) * 1000.0 / Stopwatch.Frequency;
                    _drawSum += drawMs;
                    if (drawMs > _drawMax) _drawMax = drawMs;
                }

                // 命中日志
                if (Plugin.ThrowArcDebug != null && Plugin.ThrowArcDebug.Value)
                {
                    // Origin and enemy-hit lines print once per charge; the charge line repeats
                    // every 0.5 s.
                    if (!_loggedOrigin)
                    {
                        _loggedOrigin = true;
                        Plugin.L?.LogInfo($"[BIOCOM] [arc-origin] weaponPos={FormatVector(origin)} | camPos={FormatVector(cam.transform.position)} camFwd={FormatVector(forward)} | charge={charge:F3} (timer={timer:F3}/{chargeTime:F3} str={strength:F3})");
                    }
                    if (enemyHit && !_loggedEnemyHit)
                    {
                        _loggedEnemyHit = true;
                        Plugin.L?.LogInfo($"[BIOCOM] [arc-enemy] 胶雷落点命中敌人 -> 曲线变红，dist={res.Distance:F2} color=RGBA({color.r:F3},{color.g:F3},{color.b:F3},{color.a:F3}) col={DescribeCollider(res.Collider)}");
                    }
                    if (now >= _nextDebugLog)
                    {
                        _nextDebugLog = now + 0.5f;
                        Plugin.L?.LogInfo($"[BIOCOM] [arc-charge] {charge:F3} hit={res.Hit} glue={glue} enemy={enemyHit} dist={res.Distance:F2} pts={res.Points.Count} col={DescribeCollider(res.Collider)}");
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, and the finally block still records timing.
                Plugin.L?.LogError($"[BIOCOM] ThrowArc postfix: {e.Message}");
            }
            finally
            {
                // Runs on every exit path, early returns included, so those frames are counted
                // too.
                if (profileOn) RecordTiming(t0);
            }
        }

        private static void RecordTiming(long t0)
        {
            // Sim and draw sums are later divided by _workCount, which also counts work frames
            // that returned before simulating.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            if (_worked) { _workCount++; _workSumMs += ms; if (ms > _workMaxMs) _workMaxMs = ms; }
            else { _idleCount++; _idleSumMs += ms; if (ms > _idleMaxMs) _idleMaxMs = ms; }

            float now = Time.time;
            // Statistics keep accumulating until the 5 s window ends, then they are logged and
            // cleared.
            if (now < _nextProfileLog) return;
            _nextProfileLog = now + 5f;

            if (_workCount == 0 && _idleCount == 0) return;

            string work = _workCount > 0
                ? $"计算槽 {_workCount} 次  平均 {_workSumMs / _workCount:F3} ms  峰值 {_workMaxMs:F3} ms  [弹道 {_simSum/_workCount:F3}/{_simMax:F3}  绘制 {_drawSum/_workCount:F3}/{_drawMax:F3}]"
                : "计算槽 0 次";
            string idle = _idleCount > 0
                ? $"早退 {_idleCount} 次  平均 {_idleSumMs / _idleCount:F4} ms  峰值 {_idleMaxMs:F4} ms"
                : "早退 0 次";
            Plugin.L?.LogInfo($"[BIOCOM] [arc-perf] {work} | {idle}");
            _workCount = 0; _idleCount = 0;
            _workSumMs = 0; _workMaxMs = 0; _idleSumMs = 0; _idleMaxMs = 0;
            _simSum = 0; _simMax = 0; _drawSum = 0; _drawMax = 0;
        }

        // 按武器名称关键词判定是否为结沫雷
        private static bool IsGlueGrenade(ThrowingWeapon w)
        {
            string name = null;
            try { name = w.PublicName; } catch { }
            if (string.IsNullOrEmpty(name))
            {
                // When PublicName is empty or unreadable, the base ItemEquippable field is tried.
                try { name = w.m_publicName; } catch { }
            }
            if (string.IsNullOrEmpty(name)) return false;

            string[] kws = GetKeywords();
            for (int i = 0; i < kws.Length; i++)
            {
                // Skips empty entries, such as the one that "a||b" produces. The match is a
                // case-sensitive substring test.
                if (kws[i].Length == 0) continue;
                if (name.Contains(kws[i])) return true;
            }
            return false;
        }

        private static string[] GetKeywords()
        {
            // The default splits into three keywords. If the configured value is null on the first
            // call, no split happens and the one-element fallback is returned.
            string src = Plugin.ThrowArcGlueKeywords != null
                ? Plugin.ThrowArcGlueKeywords.Value : "结沫|C-Foam|Glue";
            if (src != _kwSrc)
            {
                _kwSrc = src;
                _kwList = src.Split('|');
            }
            return _kwList ?? new[] { "结沫" };
        }

        // 敌人判定：只认游戏原有的 Dam_EnemyDamageLimb，
        // 先查碰撞体自身，再查父节点，
        // 这样即使碰撞体落在肢体/模型的子节点上也能命中。
        private static bool IsEnemyLimb(Collider col)
        {
            if (col == null) return false;
            // Checks the collider's own object first, then its parents, so a collider on a child
            // of a limb still counts.
            try { if (col.GetComponent<Dam_EnemyDamageLimb>() != null) return true; }
            catch { }
            try { if (col.GetComponentInParent<Dam_EnemyDamageLimb>() != null) return true; }
            catch { }
            return false;
        }

        private static Color GetEnemyColor()
        {
            string src = Plugin.ThrowArcEnemyColor != null
                ? Plugin.ThrowArcEnemyColor.Value : "#FF4A3D";
            // Because _colorSrc is updated even when parsing fails, a bad string is not retried
            // until the setting changes.
            if (src != _colorSrc)
            {
                _colorSrc = src;
                Color parsed;
                if (ColorUtility.TryParseHtmlString(src, out parsed))
                    _enemyColor = parsed;
            }
            return _enemyColor;
        }

        /// <summary>
        /// Formats a vector with three decimals per component for the debug lines.
        /// </summary>
        private static string FormatVector(Vector3 v)
            => $"({v.x:F3},{v.y:F3},{v.z:F3})";

        private static string DescribeCollider(Collider col)
        {
            if (col == null) return "none";
            try
            {
                string n = "?";
                try { n = col.gameObject.name; } catch { }
                bool isLimb = false;
                try { isLimb = col.GetComponent<Dam_EnemyDamageLimb>() != null; } catch { }
                // Produces text such as "Head/L13/LIMB": the object name (or "?" if unreadable),
                // "/L" with the layer number, and "/LIMB" when the collider carries an enemy limb.
                return $"{n}/L{col.gameObject.layer}{(isLimb ? "/LIMB" : "")}";
            }
            catch { return "?"; }
        }

        // 可复用缓冲区
        private static readonly List<Vector3> _ptsBuf = new List<Vector3>(64);
        /// <summary>
        /// Both buffers are static and reused across frames and across all ThrowingWeapon
        /// instances, with an initial capacity of 64.
        /// </summary>
        private static readonly List<Vector3> _localBuf = new List<Vector3>(64);
    }


    /// <summary>
    /// Unwielding the weapon that drew the arc hides it at once instead of waiting up to 0.25 s
    /// for the watchdog.
    /// </summary>
    [HarmonyPatch(typeof(ThrowingWeapon), "OnUnWield")]
    internal static class ThrowArcUnWieldPatch
    {
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        internal static void Postfix(ThrowingWeapon __instance)
        {
            if (__instance.Pointer == ThrowArcPatch._arcWeaponPtr) ThrowArcPatch.ForceHide();
        }
    }

    #endregion
}
