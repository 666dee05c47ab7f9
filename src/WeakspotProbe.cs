/*
 * Attaches a thin camera-facing ring to each tumor-like weak-spot limb of enemies whose names pass
 * a keyword filter, and keeps those rings updated every frame. Probe records the enemy in a short
 * recent list, picks the matching limbs and builds one Marker per limb; enemies whose limbs are
 * not ready go into a retry queue. Tick runs each frame: it drains the retry queue, reprobes
 * recent enemies when the feature is switched on, then moves, turns and scales every marker. A 0.1
 * s slow cycle also handles distance culling, depth-test mode, the health stage and color. All
 * markers share one ring mesh and the static caches, which Reset empties.
 */
using System;
using System.Collections.Generic;
using Enemies;
using UnityEngine;

namespace HoloAmmo
{
    /// <summary>
    /// 给敌人身上的瘤袋弱点挂一个始终朝向相机的细圆环标记，颜色随敌人剩余血量分档变化，
    /// 远处渐暗，低血量时脉动。
    /// </summary>
    internal static class WeakspotProbe
    {
        /// <summary>
        /// These are fallbacks for when the matching config entry is null. DefaultThickness is also
        /// added to the pull-toward-camera distance in TickInner, whatever thickness is configured.
        /// </summary>
        private const float DefaultThickness = 0.08f;
        private const float DefaultEmission = 0.9f;
        private const float DefaultAlbedoScale = 0.12f;
        private const float DefaultCriticalBoost = 1.8f;
        private const float DefaultFadeStart = 8f;

        /// <summary>
        /// Holds the enemy data IDs already reported in the debug log. Add returns false on
        /// repeats, so each type is logged once until Reset.
        /// </summary>
        private static readonly HashSet<uint> Dumped = new HashSet<uint>();
        /// <summary>
        /// Holds enemies whose limbs were missing or not yet matched. RetryPending polls them until
        /// their deadline.
        /// </summary>
        private static readonly List<Pending> Wait = new List<Pending>();
        /// <summary>
        /// Holds the live markers. TickInner walks it backwards so Drop can remove entries during
        /// the loop.
        /// </summary>
        private static readonly List<Marker> Marks = new List<Marker>();
        private static UnityEngine.Mesh _ringMesh;
        /// <summary>
        /// -1 never equals a clamped thickness, so the first RingMesh call always builds the mesh.
        /// </summary>
        private static float _ringThickness = -1f;
        private static string _shaderName = "<none>";
        /// <summary>
        /// Cleared when reading its transform throws, so GetCam resolves a camera again on the next
        /// frame.
        /// </summary>
        private static UnityEngine.Camera _cam;
        /// <summary>
        /// Starts at 0, so the very first tick is a slow cycle.
        /// </summary>
        private static float _nextSlow;
        /// <summary>
        /// Diag is logged once, on the first slow cycle more than 2 s after this time, when Handle
        /// has set _wantDiag.
        /// </summary>
        private static float _spawnTime;
        private static bool _wantDiag;
        /// <summary>
        /// Limits the per-stage debug line to one every 0.25 s.
        /// </summary>
        private static float _nextHpLog;
        private static bool _selfTestDone;
        /// <summary>
        /// Starts false. If the feature is already on at the first tick, CheckEnableTransition
        /// treats that as a switch-on.
        /// </summary>
        private static bool _wasEnabled;
        /// <summary>
        /// Unlike the other flags, this is not cleared by Reset, so the property dump is logged
        /// only once per process.
        /// </summary>
        private static bool _propsDumped;
        /// <summary>tick 各分段累积耗时（Stopwatch tick）。</summary>
        private static long _tickTicks;
        /// <summary>
        /// These profiling accumulators are only touched while debug is on. ReportTickCost resets
        /// them after each 10 s report.
        /// </summary>
        private static int _tickCalls;
        private static long _xfTicks;
        private static int _xfCalls;
        private static long _markerSum;
        /// <summary>
        /// Keyed by enemy instance ID and shared by all markers of that enemy. SweepStages removes
        /// IDs that have no markers left.
        /// </summary>
        private static readonly Dictionary<int, StageState> Stages = new Dictionary<int, StageState>();
        /// <summary>
        /// Holds each enemy's relative health, filled lazily during one slow cycle and cleared at
        /// the start of the next.
        /// </summary>
        private static readonly Dictionary<int, float> _agentHp = new Dictionary<int, float>();
        /// <summary>
        /// Holds the outcome of the last color read-back in ApplyColor. It is only shown in the
        /// debug stage log.
        /// </summary>
        private static bool _writeOk;
        private static long _pulseTicks;
        private static int _pulseCalls;
        private static float _nextProfLog;
        /// <summary>
        /// Gates pulse color writes to at most one batch every 1/30 s.
        /// </summary>
        private static float _nextPulse;
        /// <summary>影响标记颜色的那几个配置项（color / mid / dmg / critical / brightness）的快照，
        /// 变了就让本帧走一次颜色重算。</summary>
        private static int _colorKey;

        /// <summary>每个敌人的弱点阶段锁存，防 hp 落在分界附近来回跳。</summary>
        private sealed class StageState
        {
            internal int Stage;       // 0 高 / 1 中 / 2 低
            internal float Until;     // 该阶段生效到此时间
        }

        /// <summary>
        /// Describes one queued retry. Deadline is 6 s after queuing and Next advances by 0.5 s per
        /// attempt.
        /// </summary>
        private sealed class Pending
        {
            internal EnemyAgent Agent;
            internal int Id;
            internal float Deadline;
            internal float Next;
        }

        /// <summary>
        /// Holds one ring and the last values written to it. The -1 and far-away defaults guarantee
        /// that the first tick writes position, scale, depth test and color.
        /// </summary>
        private sealed class Marker
        {
            internal UnityEngine.GameObject Go;
            internal UnityEngine.MeshRenderer Mr;
            internal UnityEngine.Material Mat;
            internal Dam_EnemyDamageLimb Limb;
            internal int AgentId;
            internal float Radius;
            internal string[] ColorProps;
            internal UnityEngine.Transform LimbTf;
            internal UnityEngine.Transform GoTf;
            internal float LastBright = -1f;
            internal int LastStage = -1;
            internal int LastZTest = -1;
            internal UnityEngine.Color BaseLin = UnityEngine.Color.white;
            internal bool Shown = true;
            internal UnityEngine.Vector3 LastPos = new UnityEngine.Vector3(99999f, 99999f, 99999f);
            internal UnityEngine.Quaternion LastRot = UnityEngine.Quaternion.identity;
            internal float LastScale = -1f;
        }

        /// <summary>
        /// Debug is off when the config entry is missing, while the feature itself counts as
        /// enabled.
        /// </summary>
        private static bool DebugOn =>
            Plugin.WeakspotDebug != null && Plugin.WeakspotDebug.Value;

        private static bool Enabled =>
            Plugin.WeakspotEnabled == null || Plugin.WeakspotEnabled.Value;

        /// <summary>
        /// Logging becomes a no-op until Plugin.L exists.
        /// </summary>
        private static void Log(string msg)
        {
            if (Plugin.L != null) Plugin.L.LogInfo("[Weakspot] " + msg);
        }

        private static void Warn(string msg)
        {
            if (Plugin.L != null) Plugin.L.LogWarning("[Weakspot] " + msg);
        }

        /// <summary>撤销所有标记并清空缓存。</summary>
        internal static void Reset()
        {
            // Destroys each marker's object and its own material, then forgets all queues and
            // latches. Recent, the ring mesh, the shader cache and _wasEnabled survive.
            for (int i = 0; i < Marks.Count; i++) Kill(Marks[i]);
            Marks.Clear();
            Wait.Clear();
            Dumped.Clear();
            Stages.Clear();
            _agentHp.Clear();
            _nextSlow = 0f;
            _wantDiag = false;
            _selfTestDone = false;
        }

        /// <summary>记下这个敌人，并给它的瘤袋弱点挂上标记。</summary>
        internal static void Probe(Enemies.EnemyAgent agent)
        {
            // Exceptions become warnings, so the loops that call Probe (RetryPending,
            // CheckEnableTransition) keep going.
            try { Remember(agent); Handle(agent); }
            catch (Exception e) { Warn("handle threw " + e.GetType().Name + ": " + e.Message); }
        }

        private static void Remember(Enemies.EnemyAgent agent)
        {
            // Recent is compared by reference. When full, the oldest entry (index 0) is evicted
            // before the new enemy is appended.
            if (agent == null) return;
            for (int i = 0; i < Recent.Count; i++)
                if (Recent[i] == agent) return;
            if (Recent.Count >= RecentMax) Recent.RemoveAt(0);
            Recent.Add(agent);
        }

        private static void Handle(EnemyAgent agent)
        {
            // The agent has already been remembered here, so an enemy seen while the feature was
            // off is probed later when it is switched on.
            if (agent == null || !Enabled) return;

            uint dataId = 0;
            int id = 0;
            // If these reads fail, dataId and id stay 0. An ID of 0 disables the stage hold in
            // LatchedStage and skips the debug dump.
            try { dataId = agent.EnemyDataID; id = agent.GetInstanceID(); } catch { }

            Dam_EnemyDamageLimb[] limbs;
            try { limbs = agent.GetComponentsInChildren<Dam_EnemyDamageLimb>(); }
            catch (Exception e)
            {
                Warn("enumerate limbs failed: " + e.GetType().Name);
                return;
            }
            if (limbs == null || limbs.Length == 0)
            {
                // 部位可能还没初始化，稍后重试
                ScheduleRetry(agent, id);
                return;
            }

            string agentName = ReadName(agent);
            // 只看名字里带这些关键字的敌人，留空则不过滤
            string kw = Plugin.WeakspotBossKeywords != null
                ? Plugin.WeakspotBossKeywords.Value : "tank|birther|mother";
            // An empty name (ReadName's fallback) never matches, so with a non-empty filter such
            // enemies are dropped without a retry.
            if (!string.IsNullOrEmpty(kw) && !MatchesAny(agentName, kw)) return;

            // These statistics feed only the one-time debug line. Health is read from the first
            // matching weak spot alone.
            int total = 0, picked = 0;
            float minR = float.MaxValue, maxR = 0f, hp = 0f, hpMax = 0f, multi = 0f;
            for (int i = 0; i < limbs.Length; i++)
            {
                Dam_EnemyDamageLimb l = limbs[i];
                if (l == null) continue;
                int lt;
                // Limbs whose type cannot be read are skipped rather than aborting the whole
                // enemy.
                try { lt = (int)l.m_type; } catch { continue; }
                if (lt != WeakspotType) continue;
                if (!IsTumorName(SafeName(l))) continue;

                total++;
                if (DebugOn)
                {
                    float r = WorldRadius(l);
                    if (minR > r) minR = r;
                    if (maxR < r) maxR = r;
                    if (total == 1)
                    {
                        try { hpMax = l.m_healthMax; hp = l.m_health; multi = l.m_weakspotDamageMulti; }
                        catch { }
                    }
                }
                // TryAttach refuses limbs that already have a marker, so repeated Probe calls on
                // the same enemy add nothing. picked counts new markers only.
                if (TryAttach(l, id)) picked++;
            }

            // No limb passed both the type test and the name test, possibly because the enemy is
            // still assembling. It is queued for another try.
            if (total == 0)
            {
                ScheduleRetry(agent, id);
                return;
            }

            // Dumped.Add succeeds only the first time per data ID. That also arms the delayed Diag
            // report.
            if (DebugOn && dataId != 0 && Dumped.Add(dataId))
            {
                Log(string.Format("type {0} '{1}': weakspots={2} markers+={3} radius={4:F2}~{5:F2} hp={6:F0}/{7:F0} multi={8:F2}",
                    dataId, agentName, total, picked, minR, maxR, hp, hpMax, multi));
                _wantDiag = true;
                _spawnTime = UnityEngine.Time.time;
            }
        }

        /// <summary>
        /// 48 segments give 192 vertices and 576 triangle indices, because each segment owns its
        /// four corners.
        /// </summary>
        private const int RingSegs = 48;

        /// <summary>半径 1 的平面圆环，宽度为配置的厚度，正反两面都有三角形；厚度变了才重建。</summary>
        private static UnityEngine.Mesh RingMesh()
        {
            // The thickness is clamped to [0.02, 0.5] of the unit radius. The default 0.08 gives
            // an inner radius of 0.92.
            float t = UnityEngine.Mathf.Clamp(
                Plugin.WeakspotThickness != null ? Plugin.WeakspotThickness.Value : DefaultThickness,
                0.02f, 0.5f);
            // Rebuilding happens only when the thickness moves by 0.001 or more.
            if (_ringMesh != null
                && UnityEngine.Mathf.Abs(t - _ringThickness) < 0.001f) return _ringMesh;

            float inner = 1f - t;
            int n = RingSegs;
            var v = new UnityEngine.Vector3[n * 4];
            var nrm = new UnityEngine.Vector3[n * 4];
            var col = new UnityEngine.Color[n * 4];
            var tri = new int[n * 12];

            for (int i = 0; i < n; i++)
            {
                // Segment i spans angles 2πi/48 to 2π(i+1)/48. For example, segment 0 covers 0 to
                // about 0.131 rad.
                float a0 = i * UnityEngine.Mathf.PI * 2f / n;
                float a1 = (i + 1) * UnityEngine.Mathf.PI * 2f / n;
                float c0 = UnityEngine.Mathf.Cos(a0), s0 = UnityEngine.Mathf.Sin(a0);
                float c1 = UnityEngine.Mathf.Cos(a1), s1 = UnityEngine.Mathf.Sin(a1);

                int b = i * 4;
                // The corners go inner at a0, outer at a0, outer at a1, inner at a1, forming one
                // quad of the band.
                v[b + 0] = new UnityEngine.Vector3(c0 * inner, s0 * inner, 0f);
                v[b + 1] = new UnityEngine.Vector3(c0,         s0,         0f);
                v[b + 2] = new UnityEngine.Vector3(c1,         s1,         0f);
                v[b + 3] = new UnityEngine.Vector3(c1 * inner, s1 * inner, 0f);
                for (int k = 0; k < 4; k++)
                {
                    // 法线朝 -Z
                    nrm[b + k] = new UnityEngine.Vector3(0f, 0f, -1f);
                    col[b + k] = UnityEngine.Color.white;
                }

                // The first two triangles cover the quad with one winding, and the next two repeat
                // it reversed. This keeps the ring visible from either side even where the shader
                // culls.
                int o = i * 12;
                tri[o + 0] = b + 0; tri[o + 1] = b + 1; tri[o + 2] = b + 2;
                tri[o + 3] = b + 0; tri[o + 4] = b + 2; tri[o + 5] = b + 3;
                // 反面
                tri[o + 6] = b + 0; tri[o + 7] = b + 2; tri[o + 8] = b + 1;
                tri[o + 9] = b + 0; tri[o + 10] = b + 3; tri[o + 11] = b + 2;
            }

            // The same Mesh object is refilled rather than replaced, so existing MeshFilters pick
            // up the new thickness.
            if (_ringMesh == null)
            {
                _ringMesh = new UnityEngine.Mesh();
                _ringMesh.name = "BIOCOM_WeakspotRing";
                _ringMesh.hideFlags = UnityEngine.HideFlags.DontSave;
            }
            // Clear drops the old index buffer before the new vertex array is assigned.
            _ringMesh.Clear();
            _ringMesh.vertices = v;
            _ringMesh.normals = nrm;
            _ringMesh.colors = col;
            _ringMesh.triangles = tri;
            _ringMesh.RecalculateBounds();
            _ringThickness = t;
            return _ringMesh;
        }

        private static bool TryAttach(Dam_EnemyDamageLimb limb, int agentId)
        {
            // The duplicate check is a linear scan comparing limb references.
            for (int i = 0; i < Marks.Count; i++)
                if (Marks[i].Limb == limb) return false;

            float r = WorldRadius(limb);
            // A limb with no collider, or a collider smaller than about 2 cm across, gets no
            // marker.
            if (r <= 0.01f) return false;

            UnityEngine.Color color = Parse(Plugin.WeakspotColor != null ? Plugin.WeakspotColor.Value : null,
                new UnityEngine.Color(0.2f, 0.88f, 1f, 1f));
            try
            {
                var go = new UnityEngine.GameObject("BIOCOM_WeakspotMark");
                go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = RingMesh();
                UnityEngine.MeshRenderer mr = go.AddComponent<UnityEngine.MeshRenderer>();
                // Each marker gets its own material, because color and depth test are later
                // written per marker.
                UnityEngine.Material mat = CreateMaterial(color);
                if (mat == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return false;
                }
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.enabled = true;
                // The scale here is provisional. Position stays at the origin until the first
                // tick, when the LastPos sentinel forces placement and TickInner sets the
                // distance-adjusted scale.
                go.transform.localScale = UnityEngine.Vector3.one * r * RadiusScale();

                Marks.Add(new Marker
                {
                    Go = go,
                    Mr = mr,
                    Mat = mat,
                    Limb = limb,
                    AgentId = agentId,
                    Radius = r,
                    ColorProps = ColorPropsOf(mat),
                    LimbTf = limb.transform,
                    GoTf = go.transform
                });
                return true;
            }
            catch (Exception e)
            {
                Warn("create marker failed: " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private static float RadiusScale()
        {
            return Plugin.WeakspotRadiusScale != null ? Plugin.WeakspotRadiusScale.Value : 1f;
        }

        /// <summary>
        /// This combines the five color-affecting settings into one hash. Float entries are
        /// quantized to thousandths (1.8 becomes 1800). Null string entries contribute 0 and null
        /// float entries contribute -1.
        /// </summary>
        private static int ColorKeyOf()
        {
            return ((((17 * 31 + StrHash(Plugin.WeakspotColor)) * 31
                + StrHash(Plugin.WeakspotColorMid)) * 31
                + StrHash(Plugin.WeakspotColorDamaged)) * 31
                + Quantize(Plugin.WeakspotCriticalBoost)) * 31
                + Quantize(Plugin.WeakspotBrightness);
        }

        private static int StrHash(BepInEx.Configuration.ConfigEntry<string> e)
        { try { return e == null || e.Value == null ? 0 : e.Value.GetHashCode(); } catch { return 0; } }

        private static int Quantize(BepInEx.Configuration.ConfigEntry<float> e)
        { try { return e == null ? -1 : UnityEngine.Mathf.RoundToInt(e.Value * 1000f); } catch { return -1; } }

        /// <summary>
        /// Tick is the per-frame entry point. Exceptions are reported and swallowed, and timing is
        /// measured only while debug is on.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                long t0 = DebugOn ? ProfNow() : 0;
                TickInner();
                if (DebugOn) { _tickTicks += ProfNow() - t0; _tickCalls++; }
            }
            catch (Exception e) { Warn("tick threw " + e.GetType().Name + ": " + e.Message); }
        }

        private static long ProfNow() { return System.Diagnostics.Stopwatch.GetTimestamp(); }

        /// <summary>
        /// Every 10 s this logs averages over the window, converting Stopwatch ticks with ticks ×
        /// 1e6 / Frequency. For example, 500 ticks at 10,000,000 ticks/s is 50 µs. It then zeroes
        /// the counters so each report covers only its own window.
        /// </summary>
        private static void ReportTickCost(float now)
        {
            if (now < _nextProfLog) return;
            _nextProfLog = now + 10f;
            if (_pulseCalls > 0)
                Log(string.Format("pulse: {0} 次写色，平均 {1:F2} µs/次，累计 {2:F1} ms",
                    _pulseCalls, _pulseTicks * 1e6 / System.Diagnostics.Stopwatch.Frequency / _pulseCalls,
                    _pulseTicks * 1e3 / System.Diagnostics.Stopwatch.Frequency));
            if (_tickCalls > 0)
                Log(string.Format(
                    "tick: {0} 帧，平均 {1:F1} µs/帧（窗口内平均 {2:F1} 个标记）；每标记 {3:F2} µs（读位置+写 transform）",
                    _tickCalls, _tickTicks * 1e6 / System.Diagnostics.Stopwatch.Frequency / _tickCalls,
                    _markerSum / (double)_tickCalls,
                    _xfCalls > 0 ? _xfTicks * 1e6 / System.Diagnostics.Stopwatch.Frequency / _xfCalls : 0.0));
            _pulseTicks = 0; _pulseCalls = 0;
            _tickTicks = 0; _tickCalls = 0; _xfTicks = 0; _xfCalls = 0; _markerSum = 0;
        }

        private static void TickInner()
        {
            // Retries and the enable check run before the empty-list exit, because they are what
            // create markers.
            RetryPending();
            CheckEnableTransition();
            if (Marks.Count == 0) return;

            UnityEngine.Camera cam = GetCam();
            float now = UnityEngine.Time.time;
            // Culling, health, depth test and color run only on this 0.1 s cycle. Position,
            // rotation and scale update every frame.
            bool slow = now >= _nextSlow;
            if (slow) _nextSlow = now + 0.1f;

            // A maximum distance of 0.5 or less turns distance culling off (see want below).
            float maxD = Plugin.WeakspotMaxDistance != null ? Plugin.WeakspotMaxDistance.Value : 60f;
            float scale = RadiusScale();
            float fadeStart = Plugin.WeakspotFadeStart != null ? Plugin.WeakspotFadeStart.Value : DefaultFadeStart;
            bool ignoreDepth = Plugin.WeakspotIgnoreDepth == null || Plugin.WeakspotIgnoreDepth.Value;
            // The choice between 8 and 4 mirrors CreateMaterial. It is pushed to existing
            // materials on slow cycles, so toggling the setting takes effect within 0.1 s.
            int wantZ = ignoreDepth ? 8 : 4;
            float midAt = Plugin.WeakspotMidAt != null ? Plugin.WeakspotMidAt.Value : 0.5f;
            float lowAt = Plugin.WeakspotLowAt != null ? Plugin.WeakspotLowAt.Value : 0.25f;
            // Forcing lowAt ≤ midAt empties the middle band instead of inverting it. With mid 0.5
            // and low 0.7, low becomes 0.5, so health 0.6 is stage 0 and 0.5 is stage 2.
            if (lowAt > midAt) lowAt = midAt;

            // 低血量时的亮度脉动，最多每秒 30 次写色。
            float pulseHz = Plugin.WeakspotPulseHz != null ? Plugin.WeakspotPulseHz.Value : 3f;
            float pulseDepth = Plugin.WeakspotPulseDepth != null ? Plugin.WeakspotPulseDepth.Value : 0.5f;
            bool pulse = pulseHz > 0.001f && pulseDepth > 0.001f && now >= _nextPulse;
            if (pulse) _nextPulse = now + 1f / 30f;

            float stageHold = Plugin.WeakspotStageHold != null ? Plugin.WeakspotStageHold.Value : 1f;

            // 颜色配置变了就整批重算一次。
            bool colChanged = false;
            if (slow)
            {
                // 每个敌人的血量比例每个慢周期只算一次，各标记共用。
                _agentHp.Clear();

                // The config is sampled only on slow cycles. A change forces every shown marker
                // with a known health to rewrite its color in this pass.
                int ck = ColorKeyOf();
                colChanged = ck != _colorKey;
                _colorKey = ck;
                if (colChanged && DebugOn && _colorKey != 0)
                    Log(string.Format("color cfg: c={0} mid={1} dmg={2} boost={3:F2} bright={4:F2}",
                        Plugin.WeakspotColor != null ? Plugin.WeakspotColor.Value : "?",
                        Plugin.WeakspotColorMid != null ? Plugin.WeakspotColorMid.Value : "?",
                        Plugin.WeakspotColorDamaged != null ? Plugin.WeakspotColorDamaged.Value : "?",
                        Plugin.WeakspotCriticalBoost != null ? Plugin.WeakspotCriticalBoost.Value : -1f,
                        Plugin.WeakspotBrightness != null ? Plugin.WeakspotBrightness.Value : -1f));
            }

            // 相机位置与朝向每帧只读一次。
            UnityEngine.Vector3 camPos = UnityEngine.Vector3.zero;
            UnityEngine.Quaternion camRot = UnityEngine.Quaternion.identity;
            bool haveCam = false;
            // The camera transform is read once per frame. If that read throws, the frame proceeds
            // without a camera and _cam is reset.
            if (cam != null)
            {
                try
                {
                    UnityEngine.Transform ct = cam.transform;
                    camPos = ct.position;
                    camRot = ct.rotation;
                    haveCam = true;
                }
                catch { _cam = null; }
            }

            for (int i = Marks.Count - 1; i >= 0; i--)
            {
                Marker mk = Marks[i];
                // Unity reports destroyed objects as null, so markers whose ring or limb was
                // destroyed are removed here.
                if (mk.Go == null || mk.Limb == null) { Drop(i); continue; }

                UnityEngine.Vector3 pos;
                long t0 = DebugOn ? ProfNow() : 0;
                try { pos = mk.LimbTf != null ? mk.LimbTf.position : mk.Limb.transform.position; }
                catch { Drop(i); continue; }

                // Without a camera, the distance is 0 and every marker is wanted.
                float dist = haveCam ? UnityEngine.Vector3.Distance(camPos, pos) : 0f;
                bool want = !haveCam || maxD <= 0.5f || dist <= maxD;
                // Visibility flips only on slow cycles, so a marker crossing maxD appears or
                // disappears within 0.1 s. Between those cycles, an unwanted marker skips all
                // updates.
                if (slow && mk.Go.activeSelf != want) { mk.Go.SetActive(want); mk.Shown = want; }
                if (!want)
                {
                    if (DebugOn) { _xfTicks += ProfNow() - t0; _xfCalls++; }
                    continue;
                }

                // hpRel stays -1 on fast frames, so stage and color logic only ever run on slow
                // cycles.
                float hp = 0f, hpMax = 0f, hpRel = -1f;
                if (slow)
                {
                    bool dead;
                    try { dead = mk.Limb.IsDestroyed; if (!dead) { hpMax = mk.Limb.m_healthMax; hp = mk.Limb.m_health; } }
                    catch { Drop(i); continue; }
                    if (dead) { Drop(i); continue; }
                    // Health is read once per enemy per slow cycle and shared by all its markers.
                    // A failed read caches -1, which skips coloring that enemy for this cycle.
                    if (!_agentHp.TryGetValue(mk.AgentId, out hpRel))
                    {
                        hpRel = EnemyHealthRel(mk.Limb, -1f);
                        _agentHp[mk.AgentId] = hpRel;
                    }
                }

                try
                {
                    UnityEngine.Transform tf = mk.GoTf;

                    float radius = mk.Radius * scale;
                    UnityEngine.Vector3 center = pos;
                    float placeR = radius;
                    // 不穿墙时把环沿视线往相机方向挪一段，并按比例缩小，屏幕上的大小不变。
                    if (haveCam && dist > 0.01f && !ignoreDepth)
                    {
                        float shift = UnityEngine.Mathf.Min(radius * 1.2f + DefaultThickness,
                            dist * 0.6f);
                        center = pos - (pos - camPos) / dist * shift;
                        placeR = radius * ((dist - shift) / dist);
                    }
                    // Each write is skipped below a small threshold: 1e-8 squared distance for
                    // position, 0.0005 for scale and a near-1 dot product for rotation. This
                    // avoids touching transforms every frame.
                    bool moved = (mk.LastPos - center).sqrMagnitude > 1e-8f;
                    if (moved) { tf.position = center; mk.LastPos = center; }
                    // The absolute value is used because q and -q describe the same rotation.
                    bool turned = haveCam && UnityEngine.Mathf.Abs(UnityEngine.Quaternion.Dot(mk.LastRot, camRot)) < 0.99999f;
                    if (turned) { tf.rotation = camRot; mk.LastRot = camRot; }
                    if (UnityEngine.Mathf.Abs(placeR - mk.LastScale) > 0.0005f)
                    { tf.localScale = UnityEngine.Vector3.one * placeR; mk.LastScale = placeR; }
                }
                catch { Drop(i); continue; }

                if (DebugOn) { _xfTicks += ProfNow() - t0; _xfCalls++; }

                // Brightness is computed every frame because the pulse below needs it between slow
                // cycles.
                float bright = BrightnessFor(dist, maxD, fadeStart);

                if (slow)
                {
                    if (mk.LastZTest != wantZ)
                    { mk.LastZTest = wantZ; SetFloat(mk.Mat, "_ZTest", wantZ); }

                    // An unknown health also skips this frame's pulse for the marker.
                    if (hpRel < 0f) continue;

                    int raw = StageOf(hpRel, midAt, lowAt);
                    int stage = LatchedStage(mk.AgentId, raw, now, stageHold);
                    bool stageChanged = stage != mk.LastStage;
                    // The color is rewritten when the stage or color config changes, or when
                    // distance fade moves brightness by more than 0.04. For example, fading from
                    // 1.0 to 0.97 writes nothing.
                    if (stageChanged || colChanged || UnityEngine.Mathf.Abs(bright - mk.LastBright) > 0.04f)
                    {
                        mk.LastStage = stage; mk.LastBright = bright;
                        var used = ApplyColor(mk, stage, bright);
                        // The debug line fires only on actual stage changes and at most every 0.25
                        // s. "hold" shows when the latch kept an older stage.
                        if (stageChanged && DebugOn && now >= _nextHpLog)
                        {
                            _nextHpLog = now + 0.25f;
                            Log(string.Format("hp enemy={0:P0} stage={1}{2} -> #{3} write={4} limb={5:F0}/{6:F0}",
                                hpRel, stage, stage != raw ? "(hold, raw=" + raw + ")" : "",
                                UnityEngine.ColorUtility.ToHtmlStringRGB(used),
                                _writeOk ? "ok" : "MISMATCH", hp, hpMax));
                        }
                    }
                }

                // Only markers whose last applied stage is the low-health one pulse.
                if (pulse && mk.LastStage == 2)
                {
                    // a swings between 0 and 1 at pulseHz. With depth 0.5, the written brightness
                    // cycles between bright and 0.5 × bright, three times per second at the
                    // default 3 Hz.
                    float a = 0.5f + 0.5f * UnityEngine.Mathf.Sin(now * 2f * UnityEngine.Mathf.PI * pulseHz);
                    long pulseT0 = DebugOn ? ProfNow() : 0;
                    // This overwrites the color properties directly from BaseLin. The next
                    // ApplyColor restores the full stage color.
                    ApplyBrightness(mk, bright * (1f - pulseDepth * a));
                    if (DebugOn) { _pulseTicks += ProfNow() - pulseT0; _pulseCalls++; }
                }
            }

            if (slow)
            {
                SweepStages();
                if (DebugOn) ReportTickCost(now);
            }

            // 诊断在生成 2 秒后的慢周期里输出。
            if (slow && _wantDiag && now - _spawnTime > 2f)
            {
                _wantDiag = false;
                Log(Diag(cam));
            }

            // The self-test runs once per Reset, and only when the setting is on and a camera
            // transform was read this frame.
            if (slow && !_selfTestDone && haveCam
                && Plugin.WeakspotSelfTest != null && Plugin.WeakspotSelfTest.Value)
            {
                _selfTestDone = true;
                SpawnSelfTest(camPos, camRot);
            }
        }

        /// <summary>自检：在相机前 3 m 摆两个测试环（品红用默认着色器，青色强制 FX/FX_Particle），10 秒后消失。</summary>
        private static void SpawnSelfTest(UnityEngine.Vector3 eye, UnityEngine.Quaternion rot)
        {
            // rot × (0,0,3) puts ring A 3 m along the camera's forward axis. Ring B sits 0.78 m
            // along the camera's local x, less than the 1 m sum of the radii, so the two rings
            // overlap slightly.
            MakeTestRing(eye + rot * new UnityEngine.Vector3(0f, 0f, 3f),
                rot, 0.5f, new UnityEngine.Color(1f, 0f, 1f, 1f), null,
                "selftest A（品红 · GTFO/Standard · 无 ztest）");
            MakeTestRing(eye + rot * new UnityEngine.Vector3(0f, 0f, 3f)
                + rot * new UnityEngine.Vector3(0.78f, 0f, 0f),
                rot, 0.5f, new UnityEngine.Color(0f, 1f, 1f, 1f), "FX/FX_Particle",
                "selftest B（青 · FX_Particle · _ZTest=8）");
        }

        /// <summary>
        /// Test rings are not added to Marks, so Tick never moves them. Unity's delayed Destroy
        /// removes the GameObject and its material after 10 s.
        /// </summary>
        private static void MakeTestRing(UnityEngine.Vector3 pos, UnityEngine.Quaternion rot, float radius,
            UnityEngine.Color color, string forceShader, string label)
        {
            try
            {
                var go = new UnityEngine.GameObject("BIOCOM_WeakspotSelfTest");
                go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = RingMesh();
                UnityEngine.MeshRenderer mr = go.AddComponent<UnityEngine.MeshRenderer>();
                // The depth-test value comes from the config inside CreateMaterial, whatever the
                // label text says.
                UnityEngine.Material mat = CreateMaterial(color, forceShader);
                if (mat == null)
                {
                    UnityEngine.Object.Destroy(go);
                    Log(label + ": 着色器没找到，跳过");
                    return;
                }
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                go.transform.position = pos;
                go.transform.rotation = rot;
                go.transform.localScale = UnityEngine.Vector3.one * radius;
                UnityEngine.Object.Destroy(go, 10f);
                UnityEngine.Object.Destroy(mat, 10f);
                Log(label + ": shader=" + (mat.shader != null ? mat.shader.name : "?")
                    + " ztestProp=" + (mat.HasProperty("_ZTest") ? "y" : "n") + "（10 秒后消失）");
            }
            catch (Exception e)
            {
                Warn("selftest '" + label + "' failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// A forced name bypasses the cache and leaves _shaderName untouched. Otherwise the last
        /// found name is retried first, then the candidates in order. After a failed search
        /// ("&lt;null&gt;"), the full list is scanned again on the next call.
        /// </summary>
        private static UnityEngine.Shader FindShader(string force)
        {
            if (!string.IsNullOrEmpty(force)) return UnityEngine.Shader.Find(force);
            if (_shaderName != "<none>" && _shaderName != "<null>")
            {
                UnityEngine.Shader cached = UnityEngine.Shader.Find(_shaderName);
                if (cached != null) return cached;
            }
            for (int i = 0; i < ShaderCandidates.Length; i++)
            {
                UnityEngine.Shader s = UnityEngine.Shader.Find(ShaderCandidates[i]);
                if (s != null) { _shaderName = ShaderCandidates[i]; return s; }
            }
            _shaderName = "<null>";
            return null;
        }

        private static void SetColor(UnityEngine.Material m, string prop, UnityEngine.Color v)
        {
            // A missing property or a failing call is silently ignored, so one material can be fed
            // property names from several shaders.
            try { if (m.HasProperty(prop)) m.SetColor(prop, v); } catch { }
        }

        private static void SetFloat(UnityEngine.Material m, string prop, float v)
        {
            try { if (m.HasProperty(prop)) m.SetFloat(prop, v); } catch { }
        }

        /// <summary>
        /// The cached camera is used first, then Camera.main, then the first non-null entry of
        /// allCameras. The result may still be null.
        /// </summary>
        private static UnityEngine.Camera GetCam()
        {
            if (_cam != null) return _cam;
            try { _cam = UnityEngine.Camera.main; } catch { }
            if (_cam != null) return _cam;
            try
            {
                UnityEngine.Camera[] all = UnityEngine.Camera.allCameras;
                if (all != null) for (int i = 0; i < all.Length; i++)
                    if (all[i] != null) { _cam = all[i]; break; }
            }
            catch { }
            return _cam;
        }

        private static void CheckEnableTransition()
        {
            // Only the off-to-on edge acts. Switching off just records the state, and existing
            // markers keep being updated.
            bool now = Enabled;
            if (now == _wasEnabled) return;
            _wasEnabled = now;
            if (!now || Recent.Count == 0) return;
            Log("Enabled 打开，补检最近见过的 " + Recent.Count + " 个敌人");
            // Recent is reprobed newest first. Probe catches its own exceptions, so one bad enemy
            // does not stop the rest.
            for (int i = Recent.Count - 1; i >= 0; i--) Probe(Recent[i]);
        }

        private static UnityEngine.Color ToShader(UnityEngine.Color srgb)
        {
            try
            {
                // Config colors are authored in sRGB. In a linear color space project they are
                // converted before reaching the shader, and in gamma they pass through unchanged.
                if (UnityEngine.QualitySettings.activeColorSpace == UnityEngine.ColorSpace.Linear)
                    return srgb.linear;
            }
            catch { }
            return srgb;
        }

        private static float EnemyHealthRel(Dam_EnemyDamageLimb limb, float fallback)
        {
            try
            {
                // Health comes from the whole enemy's damage base, not the limb. For example,
                // 300/1200 gives 0.25. A maximum of 0.01 or less, or any exception, returns the
                // fallback.
                Dam_EnemyDamageBase dmg = limb.m_base;
                if (dmg != null)
                {
                    float max = dmg.HealthMax;
                    float cur = dmg.Health;
                    if (max > 0.01f) return UnityEngine.Mathf.Clamp01(cur / max);
                }
            }
            catch { }
            return fallback;
        }

        private static int StageOf(float hp, float midAt, float lowAt)
        {
            // The comparisons are strict. With mid 0.5 and low 0.25, health 0.5 is stage 1, 0.26
            // is stage 1 and 0.25 is stage 2.
            if (hp > midAt) return 0;
            if (hp > lowAt) return 1;
            return 2;
        }

        private static int LatchedStage(int agentId, int stage, float now, float hold)
        {
            // An unknown enemy ID or a hold of 0.01 s or less returns the raw stage with no state.
            if (agentId == 0 || hold <= 0.01f) return stage;
            StageState st;
            if (!Stages.TryGetValue(agentId, out st))
            {
                Stages[agentId] = new StageState { Stage = stage, Until = now + hold };
                return stage;
            }
            if (stage == st.Stage) return stage;
            // Only moves to a worse stage wait for the hold, and recovery applies at once. With
            // hold 1 s and stage 0 set at t=10, raw stage 1 at t=10.5 still returns 0, but at
            // t=11.05 it switches and holds until 12.05.
            if (stage > st.Stage && now < st.Until) return st.Stage;
            st.Stage = stage;
            st.Until = now + hold;
            return stage;
        }

        private static void SweepStages()
        {
            if (Stages.Count == 0) return;
            List<int> gone = null;
            // The keys are collected first because removing from a Dictionary during foreach
            // throws. Each key is checked against every marker.
            foreach (KeyValuePair<int, StageState> kv in Stages)
            {
                bool used = false;
                for (int i = 0; i < Marks.Count; i++)
                    if (Marks[i].AgentId == kv.Key) { used = true; break; }
                if (!used)
                {
                    if (gone == null) gone = new List<int>(4);
                    gone.Add(kv.Key);
                }
            }
            if (gone != null)
                for (int i = 0; i < gone.Count; i++) Stages.Remove(gone[i]);
        }

        private static float BrightnessFor(float dist, float maxD, float fadeStart)
        {
            // A fade start of 0.5 or less, or a maximum distance within 0.5 of it (including
            // culling switched off), disables fading.
            if (fadeStart <= 0.5f || maxD <= fadeStart + 0.5f) return 1f;
            float f = UnityEngine.Mathf.Clamp01((dist - fadeStart) / (maxD - fadeStart));
            // Brightness falls linearly from 1 at fadeStart to 0.3 at maxD and stays at 0.3
            // beyond. With fadeStart 8 and maxD 60, distance 34 gives f = 0.5 and brightness 0.65.
            return 1f - 0.7f * f;
        }

        private static UnityEngine.Color ApplyColor(Marker mk, int stage, float bright)
        {
            UnityEngine.Color full = Parse(Plugin.WeakspotColor != null ? Plugin.WeakspotColor.Value : null,
                new UnityEngine.Color(0.2f, 0.88f, 1f, 1f));
            UnityEngine.Color mid = Parse(Plugin.WeakspotColorMid != null ? Plugin.WeakspotColorMid.Value : null,
                new UnityEngine.Color(1f, 0.69f, 0.13f, 1f));
            UnityEngine.Color low = Parse(Plugin.WeakspotColorDamaged != null ? Plugin.WeakspotColorDamaged.Value : null,
                new UnityEngine.Color(1f, 0.19f, 0.12f, 1f));
            // Stage 0 or lower uses the full-health color, 1 uses mid and anything else uses the
            // damaged color. Each falls back to its built-in value when the entry is missing or
            // unparsable.
            UnityEngine.Color pick = stage <= 0 ? full : stage == 1 ? mid : low;
            UnityEngine.Color lin = ToShader(pick);

            if (stage >= 2)
            {
                float boost = Plugin.WeakspotCriticalBoost != null
                    ? Plugin.WeakspotCriticalBoost.Value : DefaultCriticalBoost;
                // The critical boost multiplies RGB before the brightness gain. With boost 1.8 and
                // gain 1, a channel of 0.5 becomes 0.9.
                lin = new UnityEngine.Color(lin.r * boost, lin.g * boost, lin.b * boost, lin.a);
            }
            float gain = Plugin.WeakspotBrightness != null ? Plugin.WeakspotBrightness.Value : 1f;
            // A gain of 0.001 or less is ignored rather than blacking the ring out.
            if (gain > 0.001f && !UnityEngine.Mathf.Approximately(gain, 1f))
                lin = new UnityEngine.Color(lin.r * gain, lin.g * gain, lin.b * gain, lin.a);
            // BaseLin stores the boosted, gained color before distance fade. The pulse scales from
            // it.
            mk.BaseLin = lin;

            float b = UnityEngine.Mathf.Clamp01(bright);
            float em = (Plugin.WeakspotEmission != null ? Plugin.WeakspotEmission.Value : DefaultEmission) * b;
            float albedo = Plugin.WeakspotAlbedoScale != null
                ? UnityEngine.Mathf.Clamp01(Plugin.WeakspotAlbedoScale.Value) : DefaultAlbedoScale;
            // The lit decision reads the cached search result in _shaderName, not the marker
            // material's own shader.
            bool isLit = _shaderName.IndexOf("GTFO/Standard", StringComparison.OrdinalIgnoreCase) >= 0;

            // The lit path keeps the diffuse dim (albedo share) and puts brightness into emission.
            // The unlit path multiplies the diffuse by brightness. Alpha always comes from the
            // configured color.
            UnityEngine.Color diffuse = isLit
                ? new UnityEngine.Color(lin.r * albedo, lin.g * albedo, lin.b * albedo, pick.a)
                : new UnityEngine.Color(lin.r * b, lin.g * b, lin.b * b, pick.a);
            WriteColor(mk, diffuse);
            if (isLit)
            {
                UnityEngine.Color emission = new UnityEngine.Color(lin.r * em, lin.g * em, lin.b * em, 1f);
                SetColor(mk.Mat, "_EmissionColor", emission);
                SetColor(mk.Mat, "_Emission01", emission);
            }

            // The read-back compares _Color with the intended diffuse within 0.01 per channel. It
            // stays false when the property is missing or the read throws.
            _writeOk = false;
            try
            {
                if (mk.Mat != null && mk.Mat.HasProperty("_Color"))
                {
                    UnityEngine.Color got = mk.Mat.GetColor("_Color");
                    _writeOk = UnityEngine.Mathf.Abs(got.r - diffuse.r) < 0.01f
                        && UnityEngine.Mathf.Abs(got.g - diffuse.g) < 0.01f
                        && UnityEngine.Mathf.Abs(got.b - diffuse.b) < 0.01f;
                }
            }
            catch { }
            // The sRGB stage color is returned, not the shader color, so the debug log shows the
            // configured hex value.
            return pick;
        }

        private static void WriteColor(Marker mk, UnityEngine.Color v)
        {
            if (mk == null || mk.Mat == null) return;
            string[] props = mk.ColorProps;
            if (props == null || props.Length == 0)
            {
                SetColor(mk.Mat, "_Color", v);
                return;
            }
            // The color is written to every property found at creation, so a shader with both
            // _Color and _TintColor gets both.
            for (int i = 0; i < props.Length; i++) SetColor(mk.Mat, props[i], v);
        }

        private static string[] ColorPropsOf(UnityEngine.Material m)
        {
            var found = new List<string>(2);
            try
            {
                for (int i = 0; i < ColorPropCandidates.Length; i++)
                    if (m.HasProperty(ColorPropCandidates[i])) found.Add(ColorPropCandidates[i]);
            }
            catch { }
            // _Color is the fallback when no candidate exists, so WriteColor always has at least
            // one name.
            if (found.Count == 0) found.Add("_Color");
            return found.ToArray();
        }

        private static void ApplyBrightness(Marker mk, float mul)
        {
            if (mk == null || mk.Mat == null) return;
            // The multiplier is clamped to [0,1] and alpha is forced to 1. Emission is left as
            // ApplyColor set it.
            float k = UnityEngine.Mathf.Clamp01(mul);
            WriteColor(mk, new UnityEngine.Color(mk.BaseLin.r * k, mk.BaseLin.g * k, mk.BaseLin.b * k, 1f));
        }

        private static void Kill(Marker mk)
        {
            // The GameObject and the per-marker material are destroyed separately. The material is
            // created by this code, not owned by the GameObject.
            try { if (mk.Go != null) UnityEngine.Object.Destroy(mk.Go); } catch { }
            try { if (mk.Mat != null) UnityEngine.Object.Destroy(mk.Mat); } catch { }
        }

        private static void Drop(int i)
        {
            Kill(Marks[i]);
            Marks.RemoveAt(i);
        }

        private static string Diag(UnityEngine.Camera cam)
        {
            // Only the newest marker is inspected. All failures inside leave the defaults ("?",
            // -1, false) in the line.
            if (Marks.Count == 0) return "diag: no markers";
            Marker mk = Marks[Marks.Count - 1];

            string shader = _shaderName;
            bool colorProp = false, emProp = false, zProp = false, emKw = false;
            try
            {
                if (mk.Mat != null)
                {
                    colorProp = mk.Mat.HasProperty("_Color");
                    emProp = mk.Mat.HasProperty("_EmissionColor");
                    zProp = mk.Mat.HasProperty("_ZTest");
                    emKw = mk.Mat.IsKeywordEnabled("_EMISSION");
                    if (mk.Mat.shader != null) shader = mk.Mat.shader.name;
                }
            }
            catch { }

            bool visible = false;
            string extent = "?";
            UnityEngine.Vector3 center = UnityEngine.Vector3.zero;
            float camDist = -1f;
            try
            {
                visible = mk.Mr.isVisible;
                UnityEngine.Bounds bb = mk.Mr.bounds;
                center = bb.center;
                // extent records the largest renderer-bounds edge and the distance of the bounds
                // centre from the world origin.
                extent = string.Format("{0:F2}/{1:F2}",
                    UnityEngine.Mathf.Max(bb.size.x, UnityEngine.Mathf.Max(bb.size.y, bb.size.z)),
                    bb.center.magnitude);
            }
            catch { }
            if (cam != null)
            {
                try { camDist = UnityEngine.Vector3.Distance(cam.transform.position, center); } catch { }
            }

            return string.Format(
                "diag: shader={0} colorProp={1} emProp={2} emKw={3} ztest={4} isVisible={5} boundsExtent/centerLen={6} camToRing={7:F1}m active={8} trueR={9:F3} scale={10:F3} marks={11}",
                shader, colorProp ? "y" : "n", emProp ? "y" : "n", emKw ? "y" : "n", zProp ? "y" : "n",
                visible, extent, camDist,
                mk.Go != null && mk.Go.activeSelf, mk.Radius,
                mk.Go != null ? mk.Go.transform.localScale.x : -1f, Marks.Count);
        }

        private static float WorldRadius(Dam_EnemyDamageLimb limb)
        {
            try
            {
                // The limb's own collider is preferred over a child's. The radius is half the
                // largest world-space AABB edge, so a 0.6×0.4×0.5 box gives 0.3. No collider, or
                // any exception, gives 0.
                UnityEngine.Collider c = limb.GetComponent<UnityEngine.Collider>();
                if (c == null) c = limb.GetComponentInChildren<UnityEngine.Collider>();
                if (c == null) return 0f;
                UnityEngine.Bounds b = c.bounds;
                return UnityEngine.Mathf.Max(b.size.x, UnityEngine.Mathf.Max(b.size.y, b.size.z)) * 0.5f;
            }
            catch { return 0f; }
        }

        private static bool IsTumorName(string name)
        {
            // The default limb keywords apply only when the entry is missing. An empty configured
            // string matches nothing, so no limb qualifies.
            string kw = Plugin.WeakspotKeywords != null
                ? Plugin.WeakspotKeywords.Value : "EggSack|Weakspot_|FleshBulb";
            return MatchesAny(name, kw);
        }

        private static bool MatchesAny(string name, string keywords)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Keywords are separated by '|', trimmed and matched case-insensitively as substrings.
            // Empty parts are skipped. For example, "tank|birther" matches "Big_Tank".
            foreach (string part in keywords.Split('|'))
            {
                string k = part.Trim();
                if (k.Length > 0 && name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static string ReadName(EnemyAgent agent)
        {
            try
            {
                GameData.EnemyDataBlock db = agent.EnemyData;
                if (db != null && !string.IsNullOrEmpty(db.name)) return db.name;
            }
            catch { }
            return "";
        }

        private static string SafeName(Dam_EnemyDamageLimb limb)
        {
            try { return limb.gameObject.name ?? ""; } catch { return ""; }
        }

        private static void ScheduleRetry(EnemyAgent agent, int id)
        {
            // Retries are deduplicated by instance ID. New entries are refused once the queue
            // holds more than 32, so at most 33 wait at once.
            for (int i = 0; i < Wait.Count; i++)
                if (Wait[i].Id == id) return;
            if (Wait.Count > 32) return;
            Wait.Add(new Pending
            {
                Agent = agent,
                Id = id,
                Deadline = UnityEngine.Time.time + 6f,
                Next = UnityEngine.Time.time + 0.5f
            });
        }

        private static void RetryPending()
        {
            if (Wait.Count == 0) return;
            float now = UnityEngine.Time.time;
            for (int i = Wait.Count - 1; i >= 0; i--)
            {
                Pending p = Wait[i];
                // An entry leaves only when its agent is gone or its deadline has passed, not when
                // a probe succeeds. Extra probes are harmless because TryAttach skips
                // already-marked limbs.
                if (p.Agent == null || now > p.Deadline) { Wait.RemoveAt(i); continue; }
                if (now < p.Next) continue;
                p.Next = now + 0.5f;
                Probe(p.Agent);
            }
        }

        private const int WeakspotType = 1; // eLimbDamageType.Weakspot

        /// <summary>
        /// Recent is the bounded memory of recently probed enemies that CheckEnableTransition
        /// reprobes. Eviction in Remember keeps it at 16 or fewer.
        /// </summary>
        private static readonly List<EnemyAgent> Recent = new List<EnemyAgent>(RecentMax);
        private const int RecentMax = 16;

        private static UnityEngine.Color Parse(string html, UnityEngine.Color fallback)
        {
            UnityEngine.Color c;
            // TryParseHtmlString accepts hex forms such as "#FF0000" and Unity's named colors.
            // Empty or unparsable input returns the caller's fallback.
            if (!string.IsNullOrEmpty(html) && UnityEngine.ColorUtility.TryParseHtmlString(html, out c))
                return c;
            return fallback;
        }

        // ------------------------------------------------------------------
        // 弱点标记材质
        // ------------------------------------------------------------------

        private static UnityEngine.Material CreateMaterial(UnityEngine.Color color)
            => CreateMaterial(color, null);
        /// <summary>
        /// Each call builds a fresh material. It sets every known color property, since each shader
        /// reads a different one. For the lit shader, it also turns on emission and removes gloss
        /// and metal, then sets up alpha blending without depth writes.
        /// </summary>
        private static UnityEngine.Material CreateMaterial(UnityEngine.Color color, string forceShader)
        {
            try
            {
                UnityEngine.Shader sh = FindShader(forceShader);
                if (sh == null)
                {
                    Warn("no shader for weakspot marker"
                        + (forceShader != null ? " (" + forceShader + ")" : ""));
                    return null;
                }
                var m = new UnityEngine.Material(sh);
                m.name = "BIOCOM_WeakspotMark";
                m.hideFlags = UnityEngine.HideFlags.DontSave;

                string sn = "";
                try { sn = sh.name; } catch { }
                // Unlike ApplyColor, the lit check here uses the shader actually chosen for this
                // material.
                bool isLit = sn.IndexOf("GTFO/Standard", StringComparison.OrdinalIgnoreCase) >= 0;

                // 环靠 Emission 发亮，漫反射按比例压低
                float albedo = Plugin.WeakspotAlbedoScale != null
                    ? UnityEngine.Mathf.Clamp01(Plugin.WeakspotAlbedoScale.Value) : DefaultAlbedoScale;
                float em = Plugin.WeakspotEmission != null ? Plugin.WeakspotEmission.Value : DefaultEmission;
                UnityEngine.Color lin = ToShader(color);

                UnityEngine.Color diffuse = isLit
                    ? new UnityEngine.Color(lin.r * albedo, lin.g * albedo, lin.b * albedo, 1f)
                    : new UnityEngine.Color(lin.r, lin.g, lin.b, 1f);
                UnityEngine.Color emission = new UnityEngine.Color(lin.r * em, lin.g * em, lin.b * em, 1f);

                SetColor(m, "_Color", diffuse);
                SetColor(m, "_TintColor", diffuse);
                SetColor(m, "_BaseColor", diffuse);
                SetColor(m, "_MainColor", diffuse);
                SetColor(m, "_Color01", diffuse);
                if (isLit)
                {
                    try { m.EnableKeyword("_EMISSION"); } catch { }
                    SetColor(m, "_EmissionColor", emission);
                    SetColor(m, "_Emission01", emission);
                    SetFloat(m, "_Glossiness", 0f);
                    SetFloat(m, "_Metallic", 0f);
                }

                // _ZTest：8=Always（穿墙），4=LessEqual。
                SetFloat(m, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                SetFloat(m, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // Culling is turned off where the shader exposes it, so the ring also shows from
                // behind.
                SetFloat(m, "_Cull", (float)UnityEngine.Rendering.CullMode.Off);
                SetFloat(m, "_ZWrite", 0f);
                SetFloat(m, "_ZTest", Plugin.WeakspotIgnoreDepth == null
                    || Plugin.WeakspotIgnoreDepth.Value ? 8f : 4f);

                // Queue 3100 draws after Unity's default Transparent queue (3000), so the rings
                // render over ordinary transparent effects.
                m.renderQueue = 3100;

                // The property list of the first material's shader is logged once per process to
                // show which color names exist.
                if (!_propsDumped)
                {
                    _propsDumped = true;
                    Log("material shader=" + sn
                        + " lit=" + (isLit ? "y" : "n")
                        + " props=[" + PropNames(m) + "]");
                }
                return m;
            }
            catch (Exception e) { Warn("material failed: " + e.GetType().Name + ": " + e.Message); return null; }
        }

        /// <summary>着色器的前 24 个属性名，写进诊断日志。</summary>
        private static string PropNames(UnityEngine.Material m)
        {
            try
            {
                UnityEngine.Shader s = m.shader;
                if (s == null) return "?";
                int n = s.GetPropertyCount();
                var sb = new System.Text.StringBuilder();
                // The dump is capped at 24 names, and the suffix gives the real total when more
                // exist.
                for (int i = 0; i < n && i < 24; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(s.GetPropertyName(i));
                }
                if (n > 24) sb.Append(",…(" + n + ")");
                return sb.ToString();
            }
            catch (Exception e) { return "unavailable:" + e.GetType().Name; }
        }

        /// <summary>
        /// Candidates are tried in this order and the first found wins. GTFO/Standard, the only one
        /// treated as lit, is reached only when all the unlit ones are missing.
        /// </summary>
        private static readonly string[] ShaderCandidates =
        {
            "Hidden/Internal-Colored", "Sprites/Default", "Unlit/Color", "Unlit/Transparent",
            "FX/FX_Particle", "GTFO/Standard"
        };

        /// <summary>
        /// This is the same set of color names CreateMaterial writes. ColorPropsOf keeps the ones a
        /// material actually has.
        /// </summary>
        private static readonly string[] ColorPropCandidates = { "_Color", "_TintColor", "_BaseColor", "_MainColor", "_Color01" };
    }
}
