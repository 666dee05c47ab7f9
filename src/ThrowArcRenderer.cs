/*
 * Draws a predicted throw path as a pool of short two-point LineRenderer dashes plus a flattened
 * landing ring, all kept under one anchor object that persists across scene loads. Init picks the
 * first shader it can find and builds one shared material. Draw then creates the object tree
 * lazily through EnsureRoot, spaces the dashes evenly by arc length using a cumulative-length
 * table and SampleAt, and converts the ring's world points into its own space. Callers move the
 * anchor with SetAnchor and pass arc points already in anchor-local space, so the drawing follows
 * the anchor. A style version counter limits width and color writes to dashes whose stored version
 * is stale, and Hide only deactivates the root.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HoloAmmo
{
    /// <summary>
    /// 世界空间手雷抛物线预测（长串虚线线 + 落点圆环）。
    /// 所有线段挂在锚点下使用本地坐标,挂载点移动不受影响
    /// </summary>
    internal static class ThrowArcRenderer
    {
        // ---------- 场景对象（存活的就用，没了再建）----------
        private static GameObject _root;
        private static Transform _anchor;          // 锚点 Transform（挂载点同步到这里）
        private static LineRenderer _ring;          // 落点圆环（锚点子节点，本地坐标）
        private static Material _mat;               // 我们自己建的材质（静态持有，永不释放）
        private static string _shaderName = "<none>";

        /// <summary>已选定的 Shader 名称。</summary>
        internal static string ShaderName => _shaderName;

        /// <summary>Shader 候选列表，按顺序取第一个能找到的。</summary>
        private static readonly string[] ShaderCandidates =
        {
            "Hidden/Internal-Colored",
            "Sprites/Default",
            "UI/Default",
            "Unlit/Color",
            "Unlit/Transparent",
        };

        /// <summary>
        /// These two flags make Init run once: after a success or a failure, later calls return at
        /// once, and Draw draws nothing while _ready is false.
        /// </summary>
        private static bool _ready;
        private static bool _failed;
        /// <summary>
        /// 样式缓存版本号。宽度或颜色变化时 _curStyleVersion++,
        /// 每根虚线只在自己记录的版本号与当前不一致时才重写宽度和颜色。
        /// </summary>
        private static int _curStyleVersion;

        private static UnityEngine.Color _lastColor;


        // 防止报错刷屏
        private static float _nextErrorLog;
        private static bool _loggedDrawOk; // 首次成功绘制日志标记

        // ---------- 每帧数据缓冲（静态列表复用，零 GC）----------
        private static readonly List<LineRenderer> _dashPool = new List<LineRenderer>();
        /// <summary>
        /// This list runs parallel to _dashPool. Entry i holds the style version last written to
        /// dash i, and -1 marks a dash that has never been styled.
        /// </summary>
        private static readonly List<int> _dashStyleVer = new List<int>();
        private static readonly List<Vector3> _ringPts = new List<Vector3>(64);
        /// <summary>
        /// _cum[i] is the path length from arcLocal[0] to arcLocal[i]. It starts at 0, never
        /// decreases, and has as many entries as the arc.
        /// </summary>
        private static readonly List<float> _cum = new List<float>(256);   // 预算弧长

        /// <summary>
        /// NaN compares unequal to every float, so the first Draw always counts as a style change
        /// and bumps the version.
        /// </summary>
        private static float _lastWidth = float.NaN;

        /// <summary>诊断日志：仅当 ThrowArcDebug=true 时输出</summary>
        private static void LogDbg(string msg)
        {
            if (Plugin.ThrowArcDebug != null && Plugin.ThrowArcDebug.Value)
                Plugin.L?.LogInfo("[BIOCOM] " + msg);
        }

        internal static void Init()
        {
            if (_ready || _failed) return;
            // Candidates are tried in order and the first one Shader.Find returns wins. If none is
            // found, _failed stays set and nothing is ever drawn.
            Shader found = null;
            foreach (var n in ShaderCandidates)
            {
                found = Shader.Find(n);
                if (found != null) { _shaderName = n; break; }
            }
            if (found == null)
            {
                _failed = true;
                Plugin.L?.LogError("[BIOCOM] ThrowArc: 找不到可用 Shader，弧线无法绘制。候选: "
                                 + string.Join(", ", ShaderCandidates));
                return;
            }
            try
            {
                // DontSave keeps the material out of scene saving and unused-asset unloading,
                // matching the static reference that holds it for the whole run.
                _mat = new Material(found)
                {
                    hideFlags = HideFlags.DontSave
                };
                // 透明混合、关闭剔除和深度写入
                _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);  // 5
                _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); // 10
                _mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _mat.SetInt("_ZWrite", 0);
                // 排序：画在透明物体(3000)之后
                _mat.renderQueue = 3100;
                // _ready is set before SelfTest, so the Init call at the top of the Draw that
                // SelfTest makes returns at once instead of re-entering shader setup.
                _ready = true;
                LogDbg($"ThrowArc Shader 就绪: {_shaderName}（锚点式，根节点延迟创建）");
                SelfTest();
            }
            catch (System.Exception e) { _failed = true; Plugin.L?.LogError("[BIOCOM] ThrowArc 渲染初始化失败: " + e); }
        }

        /// <summary>确保根节点存在；被外部销毁则重建。</summary>
        private static bool EnsureRoot()
        {
            if (_root != null)
            {
                // If reading activeSelf on the held root throws, the catch falls through and a
                // fresh root, anchor and ring are built.
                try { _ = _root.activeSelf; return true; }
                catch { /* 进入下方重建 */ }
            }
            try
            {
                _root = new GameObject("AdvancedBIOCOM.ThrowArc");
                // This keeps the root, its dashes and its ring alive across scene loads.
                Object.DontDestroyOnLoad(_root);

                var anchorGo = new GameObject("Anchor");
                anchorGo.transform.SetParent(_root.transform, false);
                _anchor = anchorGo.transform;

                // ★圆环固定使用本地坐标:Draw 时把世界点转为圆环本地再 SetPosition★
                var ringGo = new GameObject("Ring");
                ringGo.transform.SetParent(_anchor, false);
                _ring = ringGo.AddComponent<LineRenderer>();
                ConfigureLine(_ring, false);
                _ring.loop = true;
                _ring.textureMode = LineTextureMode.Stretch;
                // TransformZ orients the ring's ribbon by the Ring transform's Z axis, while
                // dashes use View and face the camera.
                _ring.alignment = LineAlignment.TransformZ;

                // 重建根节点后清空虚线池（旧的已随根节点销毁）
                _dashPool.Clear();
                _dashStyleVer.Clear();

                _loggedDrawOk = false; // 重建后重新打印
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.L?.LogError("[BIOCOM] ThrowArc 创建根节点失败: " + e);
                return false;
            }
        }

        /// <summary>
        /// Shared setup for dashes and the ring: the one shared material, no shadows or lighting
        /// data, no cap or corner vertices, and an empty point list. The 0.012 widths are defaults
        /// that Draw overwrites.
        /// </summary>
        private static void ConfigureLine(LineRenderer lr, bool worldSpace)
        {
            // 锚点式:虚线用本地坐标（挂载点本地空间）
            lr.useWorldSpace = worldSpace;
            lr.material = _mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.generateLightingData = false;
            lr.startWidth = 0.012f;
            lr.endWidth = 0.012f;
            // 不生成线帽和拐角顶点
            lr.numCapVertices = 0;
            lr.numCornerVertices = 0;
            lr.positionCount = 0;
        }

        /// <summary>取第 i 根虚线,不够池子就补建。</summary>
        private static LineRenderer GetDash(int index)
        {
            // The pool grows up to the requested index. Each new dash is parented to the anchor,
            // uses local coordinates, and starts at version -1 so Draw styles it on first use.
            while (_dashPool.Count <= index)
            {
                var dashGo = new GameObject("Dash" + _dashPool.Count);
                dashGo.transform.SetParent(_anchor, false);
                var lr = dashGo.AddComponent<LineRenderer>();
                ConfigureLine(lr, false);
                lr.alignment = LineAlignment.View;
                _dashPool.Add(lr);
                _dashStyleVer.Add(-1);
            }
            return _dashPool[index];
        }

        // ==================== 核心 API ====================

        /// <summary>更新锚点世界坐标/朝向（挂载点对齐,渲染跟随玩家移动）</summary>
        internal static void SetAnchor(Vector3 pos, Quaternion rot)
        {
            if (!_ready || _anchor == null) return;
            // A failure clears _anchor. After that SetAnchor returns early and WorldToLocal passes
            // points through unchanged.
            try { _anchor.SetPositionAndRotation(pos, rot); } catch { _anchor = null; }
        }

        /// <summary>世界坐标 → 锚点本地坐标。没有锚点时原样返回。</summary>
        internal static Vector3 WorldToLocal(Vector3 world)
        {
            if (_anchor == null) return world;
            try { return _anchor.InverseTransformPoint(world); } catch { return world; }
        }

        /// <summary>
        /// 按预算的弧长数组 cum 在折线 pts 上插出弧长 s 处的坐标。
        /// 二分 + 线性插值,用于把虚线平均摆到抛物线弧长上。
        /// </summary>
        private static Vector3 SampleAt(List<Vector3> pts, List<float> cum, float s)
        {
            // cum must hold one rising entry per point in pts, as Draw builds it. Values of s
            // outside 0..total snap to the end points.
            if (pts.Count == 0) return Vector3.zero;
            if (s <= 0f) return pts[0];
            float total = cum[cum.Count - 1];
            if (s >= total) return pts[pts.Count - 1];
            int lo = 0, hi = cum.Count - 1;
            // The binary search keeps cum[lo] <= s < cum[hi]. For example, with cum = [0, 1, 3]
            // and s = 2, it ends with lo = 1, hi = 2 and t = 0.5, which gives the midpoint of the
            // second segment.
            while (lo < hi - 1)
            {
                int mid = (lo + hi) / 2;
                if (cum[mid] <= s) lo = mid; else hi = mid;
            }
            float segLen = cum[hi] - cum[lo];
            // A zero-length segment returns its start point instead of dividing by zero.
            float t = segLen > 1e-6f ? (s - cum[lo]) / segLen : 0f;
            return Vector3.Lerp(pts[lo], pts[hi], t);
        }

        /// <summary>
        /// 核心绘制（外部每帧传数据进来,渲染只管显示）。
        /// arcLocal: 抛物线预测点（锚点本地空间）
        /// hit: 是否命中（impactWorld/normalWorld 为世界空间）
        /// 沿抛物线总弧长均匀摆放 dashCount 根虚线。
        /// 落点圆环挂在锚点下,跟随锚点。
        /// </summary>
        internal static void Draw(List<Vector3> arcLocal, bool hit, Vector3 impactWorld,
            Vector3 normalWorld, float distance, Color color, float width,
            int dashCount, float ringScale, int ringSegments)
        {
            Init();
            // A null arc or one with fewer than two points returns without touching any object, so
            // whatever was last drawn stays as it was.
            if (!_ready || arcLocal == null || arcLocal.Count < 2) return;
            if (!EnsureRoot()) return;

            // try/catch 包外层防止底层 Unity 调用抛出异常,并记录出错步骤
            string step = "start";
            try
            {
                // The root is reactivated every call because Hide may have turned it off.
                step = "root.SetActive"; _root.SetActive(true);

                // --- 预算抛物线累计弧长 ---
                step = "cumlen"; _cum.Clear();
                _cum.Add(0f);
                float total = 0f;
                for (int i = 1; i < arcLocal.Count; i++)
                {
                    total += Vector3.Distance(arcLocal[i - 1], arcLocal[i]);
                    _cum.Add(total);
                }

                // --- 摆放虚线(沿 arc 均匀摆放) ---
                int n = Mathf.Clamp(dashCount, 2, 120);
                float spacing = total / n;       // 虚线起点间距
                float halfLen = spacing * 0.6f;  // 每根虚线长度(线段)
                int used = 0;
                // 宽度/颜色任一变化 → 版本号递增,迫使所有 dash 重写样式
                if (width != _lastWidth || color.r != _lastColor.r || color.g != _lastColor.g || color.b != _lastColor.b || color.a != _lastColor.a)
                {
                    _lastWidth = width;
                    _lastColor = color;
                    _curStyleVersion++;
                    // Shader 颜色用自己的 _Color 属性赋值
                    try { _mat.SetColor("_Color", color); } catch { }
                }

                // arcLocal 已是锚点本地坐标,直接写入 Dash
                if (total > 0.01f)
                {
                    for (int i = 0; i < n; i++)
                    {
                        float s0 = i * spacing;
                        float s1 = s0 + halfLen;
                        // Dash slots are reused from index 0 each frame, so only the first n
                        // pooled renderers are shown.
                        step = $"dash[{i}].get"; var lr = GetDash(used);
                        step = $"dash[{i}].setActive"; if (!lr.gameObject.activeSelf) lr.gameObject.SetActive(true);
                        step = $"dash[{i}].count"; lr.positionCount = 2;
                        step = $"dash[{i}].pos0"; lr.SetPosition(0, SampleAt(arcLocal, _cum, s0));
                        step = $"dash[{i}].pos1"; lr.SetPosition(1, SampleAt(arcLocal, _cum, s1));

                        // 样式按版本缓存 — 仅当版本号和当前不一致时写
                        if (_dashStyleVer[used] != _curStyleVersion)
                        {
                            step = $"dash[{i}].style";
                            lr.startWidth = width; lr.endWidth = width;
                            lr.startColor = color; lr.endColor = color;
                            _dashStyleVer[used] = _curStyleVersion;
                        }
                        used++;
                    }
                }
                step = "hideUnused";
                // Dashes left over from an earlier, longer draw are deactivated rather than
                // destroyed, so they stay in the pool for reuse.
                for (int i = used; i < _dashPool.Count; i++)
                    if (_dashPool[i].gameObject.activeSelf) _dashPool[i].gameObject.SetActive(false);

                // --- 落点圆环(本地坐标下绘制,全链路锚点一致性) --- 
                if (hit)
                {
                    step = "ring.build";
                    // The radius grows with throw distance, clamped to 0.10..1.2 m, then scales by
                    // ringScale, floored at 0.2. Example: 20 m gives 0.7 m, and 2 m gives 0.07,
                    // which is raised to 0.10.
                    float r = Mathf.Clamp(distance * 0.035f, 0.10f, 1.2f) * Mathf.Max(0.2f, ringScale);
                    // 圆环点先按世界坐标生成,写入时逐点转为圆环本地
                    ThrowTrajectory.BuildRing(_ringPts, impactWorld, normalWorld, r, 0.62f, ringSegments);
                    step = "ring.count"; _ring.positionCount = _ringPts.Count;
                    // Turns the ring's Z along the surface normal, so the TransformZ ribbon lies
                    // flat on the surface.
                    _ring.transform.rotation = Quaternion.LookRotation(normalWorld);
                    for (int i = 0; i < _ringPts.Count; i++)
                    {
                        step = $"ring.pos{i}";
                        // Each ring point is converted into the ring's own space because the ring
                        // renderer uses local coordinates.
                        _ring.SetPosition(i, _ring.transform.InverseTransformPoint(_ringPts[i]));
                    }
                    step = "ring.style";
                    var ringColor = color;
                    // The ring is slightly more opaque than the dashes, for example an alpha of
                    // 0.5 becomes 0.625, capped at 1.
                    ringColor.a = Mathf.Min(1f, color.a * 1.25f);
                    _ring.startWidth = width * 1.1f; _ring.endWidth = width * 1.1f;
                    _ring.startColor = ringColor; _ring.endColor = ringColor;
                    step = "ring.setActive"; _ring.gameObject.SetActive(true);
                }
                else if (_ring != null && _ring.gameObject.activeSelf)
                {
                    step = "ring.hide"; _ring.gameObject.SetActive(false);
                }

                // 仅首次成功后印一行调试日志
                if (!_loggedDrawOk)
                {
                    _loggedDrawOk = true;
                    LogDbg($"ThrowArc 首次绘制成功: dashes={used} total={total:F2}m");
                }
            }
            catch (System.Exception e)
            {
                // Errors are logged at most once every 2 seconds. step names the Unity call that
                // was running when the exception was thrown.
                if (Time.time >= _nextErrorLog)
                {
                    _nextErrorLog = Time.time + 2f;
                    Plugin.L?.LogError($"[BIOCOM] ThrowArc Draw 失败 @ [{step}] : {e.GetType().Name}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// A 12-point sample arc and a 12-segment ring are drawn once at the world origin and then
        /// hidden, so LineRenderer problems reach the log at startup.
        /// </summary>
        private static void SelfTest()
        {
            try
            {
                var arc = new List<Vector3>(12);
                for (int i = 0; i < 12; i++) arc.Add(new Vector3(0f, -i * 0.12f, i * 0.6f));
                if (EnsureRoot())
                {
                    _anchor.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                    Draw(arc, true, new Vector3(0f, -1f, 5f), Vector3.up, 5f,
                        new Color(1f, 1f, 1f, 0.5f), 0.012f, 8, 1f, 12);
                    Hide();
                    LogDbg("ThrowArc 自检完成");
                }
            }
            catch (System.Exception e) { Plugin.L?.LogError("[BIOCOM] ThrowArc 自检异常: " + e); }
        }

        /// <summary>
        /// The pool and ring are kept. If deactivation throws, both references are cleared so the
        /// next EnsureRoot builds a new tree.
        /// </summary>
        internal static void Hide()
        {
            try { if (_root != null && _root.activeSelf) _root.SetActive(false); }
            catch { _root = null; _anchor = null; }
        }
    }
}
