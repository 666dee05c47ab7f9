/*
 * Makes shadow enemies visible by finding the skinned body mesh whose material has the NO_DRAW
 * keyword, cloning it under the same parent, and giving the clone one shared emissive material and
 * a configured scale. Apply handles each spawn: it rules out non-shadow types by their data-block
 * name or a per-type verdict, finds the body through a cached child-index path or a full scan, and
 * builds the shell. If the model is not built yet, the spawn goes on a retry list. Tick runs every
 * 0.2 s to swap in a rebuilt material after config edits, rescale shells, hide them beyond the
 * draw distance and retry pending spawns. ResetForNewLevel runs when a level build starts, clears
 * the per-level lists and keeps the per-type caches and the shader.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LevelGeneration;
using GameData;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;

namespace HoloAmmo
{
    /// <summary>
    /// Shadow enemies carry a body mesh whose material has the NO_DRAW keyword,
    /// so it is not drawn in the scene.
    ///
    /// We clone that mesh as a shell under the same parent, swap its material
    /// for a plain emissive one and scale it, so the body shows as a solid
    /// silhouette. Shells are hidden beyond the configured distance.
    /// </summary>
    internal static class ShadowOutline
    {
        /// <summary>
        /// Material keyword that marks the hidden body; FindBodyRenderer takes the first skinned
        /// renderer whose shared material has it enabled.
        /// </summary>
        private const string NoDrawKeyword = "NO_DRAW";

        /// <summary>
        /// Looked up once by Shader.Find and kept in _shader, so later material rebuilds skip the
        /// lookup.
        /// </summary>
        private const string ShaderSolid = "GTFO/Standard";
        /// <summary>
        /// Name given to every shell GameObject.
        /// </summary>
        private const string ShellName = "BIOCOM_ShadowShell";

        /// <summary>
        /// Every shell built this level; TickInner walks it backwards and drops entries whose
        /// renderer or transform is gone or that throw.
        /// </summary>
        private static readonly List<ShellRef> Shells = new List<ShellRef>();

        /// <summary>
        /// The one material all shells share; _matKey holds the colour and strength key it was
        /// built from, which GetMaterial compares against.
        /// </summary>
        private static Material _mat;
        private static string _matKey;
        /// <summary>
        /// Earliest Time.time at which Tick may run its next pass.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Raw config strings the material was last checked against; together with _cEmission and
        /// _cAlbedo they let GetMaterial skip rebuilding the key when config has not changed.
        /// </summary>
        private static string _cColor, _cGlow;
        /// <summary>
        /// Cached Camera.main; cleared per level and looked up again lazily in Preload and
        /// TickInner.
        /// </summary>
        private static Camera _cam;
        /// <summary>
        /// Limits the "resolved by cached index path" debug line to three per level.
        /// </summary>
        private static int _pathHits;
        /// <summary>
        /// Limits per-renderer debug dumps: FindBodyRenderer lists renderers only while this is
        /// below 3 and adds one per debug scan.
        /// </summary>
        private static int _detailDumps;
        private static Shader _shader;

        /// <summary>
        /// Profiling accumulators in Stopwatch ticks: sum, worst single sample and count for each
        /// timed section, turned into microseconds by ProfLine.
        /// </summary>
        private static long _scanTicks, _scanMax;
        private static int _scanN;
        private static long _matTicks;
        private static int _matN;
        private static long _instTicks, _instMax;
        private static int _instN;
        private static long _tickTicks, _tickMax;
        private static int _tickN;

        // per-type caches so a shadow pack doesn't rescan large rigs each spawn
        private static readonly Dictionary<uint, bool> TypeCache = new Dictionary<uint, bool>();
        // index path from the root to the NO_DRAW renderer, per data-block type.
        // FindChild walks by NAME and a body piece can share its name with a
        // same-named mesh elsewhere in the rig; the renderer's *index* is unique.
        private static readonly Dictionary<uint, int[]> TypePath = new Dictionary<uint, int[]>();
        /// <summary>
        /// Instance id of the shared mesh found at the cached path for each type; MeshMatches
        /// rejects a resolved renderer that carries a different mesh.
        /// </summary>
        private static readonly Dictionary<uint, int> TypeMesh = new Dictionary<uint, int>();
        // spawns that arrived before the model built
        private sealed class PendingAgent
        {
            /// <summary>
            /// Deadline is set once, 5 s after the first failed attempt; Next is the earliest time
            /// of the next attempt, spaced 0.4 s apart.
            /// </summary>
            internal Enemies.EnemyAgent Agent; internal int Id; internal float Deadline; internal float Next;
        }
        private static readonly List<PendingAgent> Pending = new List<PendingAgent>();

        // ---- profiling (cheap: Stopwatch ticks, no allocation) ----
        private static long ProfNow() => System.Diagnostics.Stopwatch.GetTimestamp();
        /// <summary>
        /// Adds one sample to a sum and count and raises the running maximum when this sample is
        /// larger.
        /// </summary>
        private static void ProfAdd(ref long sum, ref long max, ref int n, long t0, long t1)
        {
            long d = t1 - t0; sum += d; n++; if (d > max) max = d;
        }
        /// <summary>
        /// Variant without a maximum, used for the material timing.
        /// </summary>
        private static void ProfAdd(ref long sum, ref int n, long t0, long t1) { sum += (t1 - t0); n++; }
        private static string ProfLine()
        {
            // Stopwatch ticks per microsecond; with a 10,000,000 Hz Stopwatch this is 10, so 2,500
            // ticks print as 250.0.
            double us = System.Diagnostics.Stopwatch.Frequency / 1e6;
            // Each average is guarded against a zero count, so a section that never ran prints 0.
            return $"prof(us): scan avg={(_scanN > 0 ? _scanTicks / us / _scanN : 0):F1} max={_scanMax / us:F1} n={_scanN}" +
                   $" | mat avg={(_matN > 0 ? _matTicks / us / _matN : 0):F1} n={_matN}" +
                   $" | shell avg={(_instN > 0 ? _instTicks / us / _instN : 0):F1} max={_instMax / us:F1} n={_instN}" +
                   $" | tick avg={(_tickN > 0 ? _tickTicks / us / _tickN : 0):F2} max={_tickMax / us:F1} n={_tickN}";
        }
        /// <summary>
        /// Zeroes every profiling accumulator so each level's summary covers only that level.
        /// </summary>
        private static void ProfReset() { _scanTicks = _scanMax = 0; _scanN = 0; _matTicks = 0; _matN = 0; _instTicks = _instMax = 0; _instN = 0; _tickTicks = _tickMax = 0; _tickN = 0; }

        /// <summary>
        /// Debug logging counts as off when its config entry is missing.
        /// </summary>
        private static bool DebugOn => Plugin.ShadowDebug != null && Plugin.ShadowDebug.Value;

        /// <summary>
        /// Writes nothing until Plugin.L is set.
        /// </summary>
        internal static void Log(string msg) { if (Plugin.L != null) Plugin.L.LogInfo("[Shadow] " + msg); }
        private static void Dbg(string msg) { if (DebugOn) Log(msg); }
        private static void Warn(string msg) { if (Plugin.L != null) Plugin.L.LogWarning("[Shadow] " + msg); }

        // ------------------------------------------------------------ lifecycle

        /// <summary>Called on a fresh level. Drops the previous level's tracked
        /// enemies, shells and pending spawns and resets the cached config and
        /// camera.</summary>
        internal static void ResetForNewLevel()
        {
            // Captured before clearing so the debug line can report how many enemies the previous
            // level tracked.
            int prev = Done.Count;
            // Only per-level state is cleared here; TypeCache, TypePath, TypeMesh, _mat and
            // _shader survive, so types seen in earlier levels are not scanned again.
            Done.Clear();
            Shells.Clear();
            Pending.Clear();
            // Nulling the strings and setting the floats to NaN makes ConfigUnchanged fail once,
            // because NaN is never within tolerance. The next GetMaterial call then compares the
            // full key and only rebuilds if the key differs.
            _cColor = _cGlow = null;
            _cEmission = _cAlbedo = float.NaN;
            _cam = null;
            _detailDumps = 0;
            _pathHits = 0;
            // Zero lets the next MaybeSummarize log at once.
            _nextSummary = 0f;
            ProfReset();
            WeakspotProbe.Reset();
            // The spawn, shell and no-body counters are never reset, so this line reports totals
            // across all levels.
            Dbg($"new level: cleared {prev} tracked enemies (spawned={_spawnSeen}, shells={_shellsMade}, noBody={_noBody}, types={TypeCache.Count})");
            // The material is built now, at level load, so the first shadow spawn does not pay for
            // it.
            if (IsEnabled()) Preload();
        }

        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        private static bool IsEnabled() => Plugin.ShadowEnabled == null || Plugin.ShadowEnabled.Value;

        /// <summary>Do the expensive, hitch-prone work at level load, where a
        /// couple of hundred ms is expected, instead of on the first wave of
        /// the round, where it reads as a performance problem. Builds the shader
        /// look-up and the shared material; every per-instance clone after this
        /// only references the material.</summary>
        internal static void Preload()
        {
            if (!IsEnabled()) return;
            try
            {
                long t0 = ProfNow();
                // Shader.Find runs only while _shader is still unset.
                if (_shader == null)
                {
                    _shader = Shader.Find(ShaderSolid);
                    Dbg($"preload: Shader.Find('{ShaderSolid}') -> {(_shader == null ? "NULL" : "ok")}");
                }
                // Any exception from Camera.main is ignored; TickInner tries again later.
                if (_cam == null) { try { _cam = Camera.main; } catch { } }
                // Builds and caches _mat, or returns the cached one if config matches.
                Material m = GetMaterial();
                // Elapsed Stopwatch ticks converted to microseconds.
                double us = (ProfNow() - t0) * 1e6 / System.Diagnostics.Stopwatch.Frequency;
                Dbg($"preload: material {(m == null ? "FAILED" : "ready")} in {us:F1} us");
            }
            catch (Exception ex) { Warn("preload failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Gate for the periodic shell work; it does nothing while there are no shells and no
        /// pending spawns.
        /// </summary>
        internal static void Tick()
        {
            // With no shells and no pending spawns this returns before the timer, so no material
            // swap or summary runs then.
            if (Shells.Count == 0 && Pending.Count == 0) return;
            float now = Time.time;
            // Cheap, but done off the per-frame path to keep it cheap.
            if (now < _nextTick) return;
            // A 0.2 s interval gives at most five passes a second.
            _nextTick = now + 0.2f;
            // Exceptions are caught here so one bad pass does not stop later ticks.
            try { TickInner(); }
            catch (Exception ex) { Warn("Tick threw " + ex.GetType().Name + ": " + ex.Message); }
        }

        private static void TickInner()
        {
            long t0 = ProfNow();
            // Same rule as IsEnabled: a missing entry means on.
            bool on = Plugin.ShadowEnabled == null || Plugin.ShadowEnabled.Value;
            // while disabled, keep the cached material instead of rebuilding it
            Material prev = _mat;
            // When disabled, desired equals prev and no swap happens. When enabled, a config
            // change makes GetMaterial return a new material that differs from prev.
            Material desired = on ? GetMaterial() : _mat;
            if (desired != null && desired != prev)
            {
                // Points every live shell at the new material before the old one is destroyed.
                for (int i = 0; i < Shells.Count; i++)
                {
                    var r = Shells[i];
                    if (r != null && r.Renderer != null)
                        try { r.Renderer.sharedMaterial = desired; } catch (Exception ex) { Dbg("re-applying material failed: " + ex.Message); }
                }
                // The previous material is destroyed only after the shells have been moved off it.
                if (prev != null) { try { UnityEngine.Object.Destroy(prev); } catch { } }
                Dbg("new material applied to " + Shells.Count + " shell(s)");
            }
            // Defaults of 30 units draw distance and scale 1 apply when the config entries are
            // missing.
            float dist = Plugin.ShadowMaxDistance != null ? Plugin.ShadowMaxDistance.Value : 30f;
            float scale = Plugin.ShadowScale != null ? Plugin.ShadowScale.Value : 1f;
            if (_cam == null) { try { _cam = Camera.main; } catch { } }
            Camera cam = _cam;
            Vector3 camPos = Vector3.zero;
            // Without a camera position, distance culling is skipped and shells show whenever the
            // feature is on.
            bool hasCam = false;
            if (cam != null)
            {
                try { camPos = cam.transform.position; hasCam = true; } catch { }
            }

            // Walks backwards so RemoveAt does not skip the next element.
            for (int i = Shells.Count - 1; i >= 0; i--)
            {
                var r = Shells[i];
                SkinnedMeshRenderer smr = r?.Renderer;
                Transform tf = r?.Tf;
                // The Unity equality check also treats a destroyed renderer or transform as null,
                // so shells of removed enemies drop out here.
                if (smr == null || tf == null) { Shells.RemoveAt(i); continue; }
                try
                {
                    // The scale is written only when config moved it by more than 0.001, so idle
                    // ticks do not touch the transform.
                    if (Mathf.Abs(r.Scale - scale) > 0.001f)
                    {
                        r.Tf.localScale = Vector3.one * scale;
                        r.Scale = scale;
                    }
                    bool shouldShow = on;
                    // A configured distance of 0.5 or less turns distance culling off.
                    if (shouldShow && hasCam && dist > 0.5f)
                    {
                        float d = Vector3.Distance(camPos, tf.position);
                        // Hysteresis: with dist 30, a visible shell stays until it is beyond 32,
                        // and a hidden one returns only at 30 or closer. This stops flicker for
                        // enemies standing near the edge.
                        shouldShow = smr.enabled ? d <= dist + 2f : d <= dist;
                    }
                    // Writes enabled only when the state changes.
                    if (smr.enabled != shouldShow) smr.enabled = shouldShow;
                }
                catch (Exception ex) { Dbg("shell tick dropped a renderer: " + ex.GetType().Name); Shells.RemoveAt(i); }
            }
            // Runs inside the timed section, so retry cost shows up in the tick profile.
            RetryPending();
            ProfAdd(ref _tickTicks, ref _tickMax, ref _tickN, t0, ProfNow());
            MaybeSummarize();
        }

        /// <summary>
        /// A spawn already pending is ignored, so repeated failed attempts from RetryPending do not
        /// move its 5 s deadline.
        /// </summary>
        private static void ScheduleRetry(Enemies.EnemyAgent agent, int id)
        {
            for (int i = 0; i < Pending.Count; i++) if (Pending[i].Id == id) return;
            Pending.Add(new PendingAgent { Agent = agent, Id = id, Deadline = Time.time + 5f, Next = Time.time + 0.4f });
            if (DebugOn) Dbg($"agent {id}: model not ready, will retry for 5 s");
        }

        private static void RetryPending()
        {
            // Returns early when nothing is waiting.
            if (Pending.Count == 0) return;
            float now = Time.time;
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var p = Pending[i];
                // A destroyed agent or one past its deadline is dropped without further attempts.
                if (p.Agent == null || now > p.Deadline)
                {
                    Pending.RemoveAt(i);
                    continue;
                }
                // Drops entries whose agent was handled meanwhile, including ones finished by the
                // previous attempt.
                if (Done.Contains(p.Id)) { Pending.RemoveAt(i); continue; }
                // Attempts are 0.4 s apart, about every other 0.2 s tick, so a spawn gets roughly
                // twelve tries within its 5 s window.
                if (now < p.Next) continue;
                p.Next = now + 0.4f;
                // Apply either builds the shell or classifies the agent, and both add it to Done.
                // If the model is still missing, the rescheduled call is a no-op and the entry
                // stays. An unavailable material also leaves the entry in place until its
                // deadline.
                Apply(p.Agent);
            }
        }

        /// <summary>Index path from root -> target, or null if not reachable or
        /// depth is unreasonable. Unique per renderer (unlike a name path).</summary>
        private static int[] BuildIndexPath(Transform root, Transform target)
        {
            // Walks from the target up to the root and records each step's sibling index.
            if (root == null || target == null) return null;
            var rev = new List<int>(8);
            var cur = target;
            int guard = 0;
            // The guard stops the walk after 64 levels; cur is then not root, so the check below
            // returns null.
            while (cur != null && cur != root && guard++ < 64)
            {
                var parent = cur.parent;
                // Reaching the top of the hierarchy without meeting root means the target is not
                // under root.
                if (parent == null) return null;
                int idx = -1;
                int instId = cur.GetInstanceID();
                // The child is found by instance id, not name, so two same-named siblings still
                // get distinct indices.
                for (int c = parent.childCount, k = 0; k < c; k++)
                {
                    var ch = parent.GetChild(k);
                    if (ch != null && ch.GetInstanceID() == instId) { idx = k; break; }
                }
                if (idx < 0) return null;
                rev.Add(idx);
                cur = parent;
            }
            // A target equal to root gives an empty path, which is also rejected.
            if (cur != root || rev.Count == 0) return null;
            // Indices were gathered leaf to root; a target at root's child 2 and then its child 0
            // gives rev [0,2], returned as [2,0].
            rev.Reverse();
            return rev.ToArray();
        }

        /// <summary>
        /// Follows a path from BuildIndexPath on another agent of the same type; an index outside
        /// the current child count means the rig differs and gives null.
        /// </summary>
        private static Transform ResolveIndexPath(Transform root, int[] path)
        {
            if (root == null || path == null || path.Length == 0) return null;
            var cur = root;
            for (int i = 0; i < path.Length; i++)
            {
                if (path[i] < 0 || path[i] >= cur.childCount) return null;
                cur = cur.GetChild(path[i]);
                if (cur == null) return null;
            }
            return cur;
        }

        // ------------------------------------------------------------ entry points

        /// <summary>Per-level reset through the factory build event (no Harmony).</summary>
        internal static void HookLevelReset()
        {
            try
            {
                // The managed delegate is wrapped as an Il2CppSystem.Action so the game's event
                // accepts it.
                LG_Factory.OnFactoryBuildStart += (Il2CppSystem.Action)(Action)ResetForNewLevel;
                Dbg("hooked LG_Factory.OnFactoryBuildStart for per-level reset");
            }
            catch (Exception ex)
            {
                Warn("hook LG_Factory.OnFactoryBuildStart failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // ------------------------------------------------------------ work

        private static int _spawnSeen;
        /// <summary>
        /// Cumulative across levels, like _spawnSeen and _noBody, because ResetForNewLevel does not
        /// clear them.
        /// </summary>
        private static int _shellsMade;
        /// <summary>
        /// Counts agents that were classified as having no NO_DRAW body.
        /// </summary>
        private static int _noBody;
        /// <summary>
        /// Earliest time for the next debug summary.
        /// </summary>
        private static float _nextSummary;

        /// <summary>
        /// Entry point per enemy; every exception is caught and logged with its stack trace so a
        /// failing spawn does not disturb the caller.
        /// </summary>
        internal static void Apply(Enemies.EnemyAgent agent)
        {
            try { ApplyInner(agent); }
            catch (Exception ex)
            {
                Warn("Apply threw " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        private static void ApplyInner(Enemies.EnemyAgent agent)
        {
            if (agent == null) { Dbg("spawn with null EnemyAgent — skipped"); return; }
            var en = Plugin.ShadowEnabled;
            // A disabled feature returns before the agent is marked done.
            if (en != null && !en.Value) return;

            int id;
            // The agent's Unity instance id is the key for Done and Pending.
            try { id = agent.GetInstanceID(); } catch (Exception ex) { Warn("GetInstanceID failed: " + ex.Message); return; }
            if (Done.Contains(id)) { if (DebugOn) Dbg($"agent {id} already handled"); return; }
            // Counts every pass that gets past the Done check, including retries of pending
            // agents, so it can exceed the number of distinct enemies.
            _spawnSeen++;

            // ---- one-time, cheap classification ----
            string label = DebugOn ? Describe(agent) : null;
            // a shell needs a body-hiding NO_DRAW mesh; only scan the agent's skinned renderers
            uint dataId = 0;
            // A dataId of 0, from a failed read, turns off all per-type caching for this agent.
            try { dataId = agent.EnemyDataID; } catch { }
            // A cached false ends at once. A cached true skips the name test and goes straight to
            // finding the renderer.
            if (dataId != 0 && TypeCache.TryGetValue(dataId, out bool has))
            {
                if (!has) { _noBody++; Done.Add(id); return; }
            }
            // If the data-block name never mentions shadow, the type can never
            // be a shadow, so don't walk every renderer to find nothing.
            else
            {
                // A null or empty name does not rule the agent out; it falls through to the full
                // scan.
                string dname = ReadDataName(agent);
                // The test ignores case: any name containing "shadow" passes, and any other name
                // is cached as false for its type.
                if (!string.IsNullOrEmpty(dname) && dname.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    if (dataId != 0) TypeCache[dataId] = false;
                    _noBody++;
                    Done.Add(id);
                    Dbg($"type {dataId} ('{dname}'): not a shadow name, skipped without scanning");
                    return;
                }
            }
            long tScan = ProfNow();
            // The scanned count tells an empty model apart from a model that simply has no NO_DRAW
            // mesh.
            SkinnedMeshRenderer bodyMr = FindBodyRenderer(agent, label, dataId, out int scanned);
            long tScanEnd = ProfNow();
            ProfAdd(ref _scanTicks, ref _scanMax, ref _scanN, tScan, tScanEnd);
            // Zero renderers means the model is not built yet; nothing is cached or marked done,
            // so a later attempt can still succeed.
            if (scanned == 0) { ScheduleRetry(agent, id); return; }
            // Only the first verdict for a type is stored; later agents do not overwrite it.
            if (dataId != 0 && !TypeCache.ContainsKey(dataId)) TypeCache[dataId] = bodyMr != null;
            if (bodyMr == null)
            {
                _noBody++;
                if (DebugOn) Dbg($"{label}: no NO_DRAW mesh, skipped ({_noBody}/{_spawnSeen} so far)");
                Done.Add(id);
                return;
            }

            long t1 = ProfNow();
            // Takes the cached shared material when there is one; a config change is left to
            // TickInner, which moves every shell, this one included, onto the rebuilt material.
            Material outline = _mat != null ? _mat : GetMaterial();
            long t2 = ProfNow();
            ProfAdd(ref _matTicks, ref _matN, t1, t2);
            // The agent is not marked done, so a later Apply call for it can try again.
            if (outline == null) { Warn(Tag(agent, label) + ": outline material unavailable — enemy left as-is"); return; }

            float localScale = 1f;
            var sc = Plugin.ShadowScale;
            if (sc != null) localScale = sc.Value;

            GameObject go = null;
            SkinnedMeshRenderer shellMr = null;
            long tInst0 = ProfNow();
            try
            {
                // Cloned under the original renderer's parent, so it follows the same rig.
                go = UnityEngine.Object.Instantiate(bodyMr.gameObject, bodyMr.transform.parent);
                go.name = ShellName;
                // The scale is local to the shared parent, so 1 matches the body's size and 1.05
                // makes the shell 5% larger.
                go.transform.localScale = Vector3.one * localScale;
                shellMr = go.GetComponent<SkinnedMeshRenderer>();
                // Shared, not instanced, so one material serves every shell and TickInner can swap
                // them all at once.
                shellMr.sharedMaterial = outline;
                // No shadows are cast or received, and updateWhenOffscreen keeps the skinned shell
                // updating while its bounds are off-screen.
                shellMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                shellMr.receiveShadows = false;
                shellMr.updateWhenOffscreen = true;
                // The clone copies the source's enabled state, so it is switched on here and Tick
                // then applies the distance rule.
                shellMr.enabled = true;
            }
            catch (Exception ex)
            {
                Warn(Tag(agent, label) + ": building shell failed: " + ex.GetType().Name + ": " + ex.Message);
                // A half-built clone is destroyed; the agent stays out of Done.
                if (go != null) UnityEngine.Object.Destroy(go);
                return;
            }
            long tInst1 = ProfNow();
            ProfAdd(ref _instTicks, ref _instMax, ref _instN, tInst0, tInst1);
            // Done is set only after the shell exists.
            Done.Add(id);
            _shellsMade++;
            // The scale is stored so TickInner can tell when the configured scale changes.
            Shells.Add(new ShellRef { Renderer = shellMr, Tf = go.transform, Scale = localScale });
            if (DebugOn) Dbg($"{label}: shell built — src renderer '{bodyMr.name}', scale={localScale:F3}, material='{outline.name}', vertexCount={SafeMeshVertexCount(bodyMr)}, bounds={SafeBounds(shellMr)}");
            MaybeSummarize();
        }

        /// <summary>
        /// Finds the body mesh via the index path recorded on a previous instance
        /// of the same data block (exact), otherwise scans the agent's skinned
        /// renderers for the NO_DRAW mesh.
        /// </summary>
        private static SkinnedMeshRenderer FindBodyRenderer(Enemies.EnemyAgent agent, string label, uint dataId, out int scanned)
        {
            // Reports how much was examined: 1 for a cached-path hit, the listed count for a scan,
            // and 0 when there was nothing to look at.
            scanned = 0;

            // ---- 1. exact index path from a previous instance of the same type ----
            int[] cached;
            if (dataId != 0 && TypePath.TryGetValue(dataId, out cached) && cached != null)
            {
                try
                {
                    var resolved = ResolveIndexPath(agent.transform, cached);
                    if (resolved != null)
                    {
                        var smr = resolved.GetComponent<SkinnedMeshRenderer>();
                        // With no mesh id recorded for the type, any skinned renderer at the path
                        // is accepted.
                        if (smr != null && MeshMatches(dataId, smr))
                        {
                            scanned = 1;
                            if (DebugOn && _pathHits < 3) { _pathHits++; Dbg($"{label}: resolved by cached index path [{string.Join(",", cached)}]"); }
                            return smr;
                        }
                    }
                    // On a miss, control falls through to the full scan, which may replace the
                    // stored path.
                    if (DebugOn) Dbg($"{label}: cached index path did not match, falling back");
                }
                catch (Exception ex) { Dbg("cached index path lookup failed: " + ex.GetType().Name); }
            }

            // ---- 2. scan all skinned renderers under the agent ----
            SkinnedMeshRenderer best = null;
            int listed = 0;
            try
            {
                // Without includeInactive, renderers on inactive GameObjects are not returned.
                var arr = agent.GetComponentsInChildren<SkinnedMeshRenderer>();
                foreach (var r in arr)
                {
                    if (r == null) continue;
                    listed++;
                    // Only the first shared material of each renderer is checked.
                    var m = r.sharedMaterial;
                    if (m == null)
                    {
                        if (DebugOn) Dbg($"{label}: renderer '{r.name}' has no material");
                        continue;
                    }
                    bool hidden = false;
                    // A failing keyword check counts as not hidden, and scanning goes on.
                    try { hidden = m.IsKeywordEnabled(NoDrawKeyword); }
                    catch (Exception ex) { Warn(Tag(agent, label) + ": IsKeywordEnabled failed on '" + m.name + "': " + ex.Message); }
                    // While fewer than three scans have been dumped, this logs every NO_DRAW
                    // renderer and the first 24 listed.
                    if (DebugOn && _detailDumps < 3 && (hidden || listed <= 24))
                        Dbg($"{label}: r#{listed} '{r.name}' enabled={r.enabled} mat='{m.name}' kw='{SafeKeywords(m)}' NO_DRAW={hidden}");
                    // The first match wins; renderers after it are neither counted nor checked.
                    if (hidden) { best = r; break; }
                }
            }
            catch (Exception ex)
            {
                Warn(Tag(agent, label) + ": enumerating renderers failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            // Counts non-null renderers up to and including the match.
            scanned = listed;

            // Remember the index path for this data block for all future agents of it
            if (best != null && dataId != 0)
            {
                try
                {
                    var p = BuildIndexPath(agent.transform, best.transform);
                    if (p != null)
                    {
                        // Overwrites any earlier path for the type, which covers the case where
                        // the cached path just failed.
                        TypePath[dataId] = p;
                        var mesh = best.sharedMesh;
                        // If the mesh is missing, an id already stored for the type stays in
                        // place.
                        if (mesh != null) TypeMesh[dataId] = mesh.GetInstanceID();
                        Dbg($"type {dataId}: cached index path [{string.Join(",", p)}] (mesh {(mesh == null ? "?" : mesh.name)})");
                    }
                    else Warn($"type {dataId}: renderer is not under the agent root, path cache disabled for this type");
                }
                catch (Exception ex) { Dbg("path cache failed: " + ex.GetType().Name); }
            }

            if (DebugOn)
            {
                // Adds one per debug scan, so only the first three scans of a level dump their
                // renderers.
                if (_detailDumps < 3) _detailDumps++;
                Dbg($"{label}: scanned {listed} skinned renderers, NO_DRAW {(best != null ? "FOUND" : "not found")}");
            }
            return best;
        }

        private static string ReadDataName(Enemies.EnemyAgent agent)
        {
            // Returns null when EnemyData is missing or throws, which sends ApplyInner to the full
            // scan.
            try { var b = agent.EnemyData; if (b != null) return b.name; } catch { }
            return null;
        }

        private static string Tag(Enemies.EnemyAgent agent, string label)
        {
            // With debug off the label is null, so the description is built only when a warning
            // needs it.
            return label ?? Describe(agent);
        }

        private static bool MeshMatches(uint dataId, SkinnedMeshRenderer r)
        {
            // No recorded id means nothing to compare, so the renderer is accepted; an exception
            // counts as a mismatch.
            if (!TypeMesh.TryGetValue(dataId, out int want)) return true;
            try { var m = r.sharedMesh; return m != null && m.GetInstanceID() == want; }
            catch { return false; }
        }

        // Flat set of instance ids we've already processed in this level
        private static readonly HashSet<int> Done = new HashSet<int>();

        /// <summary>
        /// Scale is the value last written to Tf.localScale.
        /// </summary>
        private sealed class ShellRef
        {
            internal SkinnedMeshRenderer Renderer;
            internal Transform Tf;
            internal float Scale;
        }

        // ------------------------------------------------------------ material
        //
        // Plain GTFO/Standard shader with the emission keyword on. The body
        // colour is scaled right down and the core is carried by
        // _EmissionColor, not _Color. Emission does not depend on scene
        // lights, so the silhouette stays visible in the dark.

        private static float _cEmission = float.NaN, _cAlbedo = float.NaN;

        /// <summary>
        /// Reads the config, returns _mat when nothing changed, then compares a derived key, and
        /// builds a new material only when the key differs.
        /// </summary>
        private static Material GetMaterial()
        {
            string colStr = Plugin.ShadowColor != null ? Plugin.ShadowColor.Value : null;
            string glowStr = Plugin.ShadowGlowColor != null ? Plugin.ShadowGlowColor.Value : null;
            // Emission defaults to 0 when unset, which leaves the glow black.
            float emStrength = Plugin.ShadowEmission != null ? Plugin.ShadowEmission.Value : 0f;
            // The albedo factor is clamped to 0..1 and defaults to 0.25.
            float albedoMul = Plugin.ShadowAlbedoScale != null ? Mathf.Clamp01(Plugin.ShadowAlbedoScale.Value) : 0.25f;
            // Config rarely changes; skip building the key when nothing did.
            if (ConfigUnchanged(colStr, glowStr, emStrength, albedoMul)) return _mat;

            // An empty or unparseable colour string falls back to the default colour given here.
            Color col = ParseColor(colStr, new Color(1f, 0.24f, 0.75f, 1f));
            Color glow = ParseColor(glowStr, new Color(1f, 0.24f, 0.75f, 1f));
            // With the default colour, emission 2 and albedo 0.25, the key is
            // "255,61,191,255|255,61,191,255|2.00|0.25", since 0.24·255 = 61.2 truncates to 61.
            string key = ColorKey(col) + "|" + ColorKey(glow) + "|" + emStrength.ToString("F2") + "|" + albedoMul.ToString("F2");
            if (_mat != null && _matKey == key)
            {
                // Different strings that parse to the same colour give the same key, so only the
                // snapshot is updated and the material is kept.
                RememberConfig(colStr, glowStr, emStrength, albedoMul);
                return _mat;
            }
            if (_mat != null) Dbg($"config changed — rebuilding material (was {_matKey})");

            var shader = _shader;
            // The shader is looked up here when Preload did not run.
            if (shader == null) _shader = shader = Shader.Find(ShaderSolid);
            // On failure null is returned and the existing _mat is left as it was.
            if (shader == null) { Warn($"Shader.Find('{ShaderSolid}') returned null — nothing will be drawn"); return null; }
            var m = new Material(shader);
            m.name = "BIOCOM_ShadowShell_mat";

            // Scale the albedo down for contrast and carry the core in the emission.
            Color body = new Color(col.r * albedoMul, col.g * albedoMul, col.b * albedoMul, 1f);
            // With albedo 0.25, a colour (1, 0.24, 0.75) gives a body of (0.25, 0.06, 0.19).
            SetColor(m, "_Color", body);
            try { m.EnableKeyword("_EMISSION"); } catch (Exception ex) { Warn("EnableKeyword(_EMISSION) failed: " + ex.Message); }
            // The emission is the glow colour times strength; strength 2 turns (1, 0.24, 0.75)
            // into (2, 0.48, 1.5).
            SetColor(m, "_EmissionColor", new Color(glow.r * emStrength, glow.g * emStrength, glow.b * emStrength, 1f));

            // SetFloat skips properties the shader lacks, so these writes are harmless when a
            // property is absent.
            SetFloat(m, "_Cull", 2f);
            SetFloat(m, "_Glossiness", 0f);
            SetFloat(m, "_Metallic", 0f);
            SetFloat(m, "_ZWrite", 1f);
            Dbg($"material ready — shader='{shader.name}' color=#{ColorUtility.ToHtmlStringRGB(col)} glow=#{ColorUtility.ToHtmlStringRGB(glow)} albedo={albedoMul:F2}x emission={emStrength:F2} queue={m.renderQueue}");
            Dbg("material props present: _Color=" + m.HasProperty("_Color") + " _EmissionColor=" + m.HasProperty("_EmissionColor") + " _Cull=" + m.HasProperty("_Cull") + " _ZWrite=" + m.HasProperty("_ZWrite"));
            Dbg("material keywords: '" + SafeKeywords(m) + "' _EMISSION=" + SafeKeywordEnabled(m, "_EMISSION"));

            // The key and the config snapshot are stored together, so the next call takes the fast
            // path.
            _mat = m; _matKey = key;
            RememberConfig(colStr, glowStr, emStrength, albedoMul);
            return m;
        }

        private static void SetColor(Material m, string prop, Color v)
        {
            // A property missing from the shader is skipped silently; only a thrown error is
            // logged.
            try { if (m.HasProperty(prop)) m.SetColor(prop, v); }
            catch (Exception ex) { Warn("SetColor(" + prop + ") failed: " + ex.Message); }
        }

        private static void SetFloat(Material m, string prop, float v)
        {
            try { if (m.HasProperty(prop)) m.SetFloat(prop, v); }
            catch (Exception ex) { Warn("SetFloat(" + prop + ") failed: " + ex.Message); }
        }

        private static Color ParseColor(string html, Color fallback)
        {
            // Colour strings use the syntax of ColorUtility.TryParseHtmlString, such as "#RRGGBB".
            if (!string.IsNullOrEmpty(html) && ColorUtility.TryParseHtmlString(html, out Color c)) return c;
            return fallback;
        }

        /// <summary>
        /// Fails while no material exists. Strings must match exactly, and each float must be
        /// within 0.0005, so a NaN snapshot always fails.
        /// </summary>
        private static bool ConfigUnchanged(string color, string glow, float emission, float albedo)
        {
            if (_mat == null) return false;
            if (!string.Equals(_cColor, color) || !string.Equals(_cGlow, glow)) return false;
            return Mathf.Abs(_cEmission - emission) < 0.0005f && Mathf.Abs(_cAlbedo - albedo) < 0.0005f;
        }

        private static void RememberConfig(string color, string glow, float emission, float albedo)
        {
            _cColor = color; _cGlow = glow; _cEmission = emission; _cAlbedo = albedo;
        }

        private static string ColorKey(Color c)
        {
            // Channels are truncated to integers, so changes smaller than 1/255 do not change the
            // key; values above 1 give numbers above 255.
            return ((int)(c.r * 255)) + "," + ((int)(c.g * 255)) + "," + ((int)(c.b * 255)) + "," + ((int)(c.a * 255));
        }

        private static string SafeKeywords(Material m)
        {
            // Like the other Safe helpers, this returns placeholder text instead of throwing, so a
            // debug line never aborts the work around it.
            try { var a = m.shaderKeywords; return a == null ? "<null>" : string.Join(" ", a); }
            catch (Exception ex) { return "<" + ex.GetType().Name + ">"; }
        }

        private static string SafeKeywordEnabled(Material m, string kw)
        {
            try { return m.IsKeywordEnabled(kw) ? "True" : "False"; }
            catch (Exception ex) { return "<" + ex.GetType().Name + ">"; }
        }

        private static string SafeMeshVertexCount(SkinnedMeshRenderer r)
        {
            try { return r.sharedMesh == null ? "no-mesh" : r.sharedMesh.vertexCount.ToString(); }
            catch { return "?"; }
        }

        private static string SafeBounds(SkinnedMeshRenderer r)
        {
            try { var b = r.bounds; return $"c({b.center.x:F2},{b.center.y:F2},{b.center.z:F2}) s({b.size.x:F2},{b.size.y:F2},{b.size.z:F2})"; }
            catch { return "?"; }
        }

        // ------------------------------------------------------------ debug

        private static string Describe(Enemies.EnemyAgent agent)
        {
            // Each field is read separately and falls back on its own, so one failing read still
            // leaves the others in the label.
            string dn = "?";
            try { var b = agent.EnemyData; if (b != null && !string.IsNullOrEmpty(b.name)) dn = b.name; }
            catch { dn = "<EnemyData?>"; }
            uint did = 0;
            try { did = agent.EnemyDataID; } catch { }
            int id = 0;
            try { id = agent.GetInstanceID(); } catch { }
            return $"'{dn}' id={id} dataId={did}";
        }

        private static void MaybeSummarize()
        {
            // The 5 s timer advances even with debug off, so turning debug on prints within five
            // seconds.
            float now = Time.time;
            if (now < _nextSummary) return;
            _nextSummary = now + 5f;
            if (DebugOn)
            {
                Log($"summary: spawned={_spawnSeen} shells={_shellsMade} nonShadow={_noBody} tracked={Done.Count} types={TypeCache.Count}");
                Log(ProfLine());
            }
        }
    }
}
