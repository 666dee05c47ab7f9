/*
 * Draws an ammo readout for the held firearm on a screen-space overlay canvas, plus a Bio Tool
 * recharge gauge in the top-right corner and a scan-in icon that fills in as the scanner
 * recharges. EnsureUi builds the canvas once and the widget tree on demand, RebuildUi tears the
 * widget down so the next build uses fresh config, and CheckConfigReload triggers that teardown
 * when the config file's write time changes. Position and ApplyScale only compute _targetPos and
 * _targetScale from the item's projected point, its distance and the camera FOV. UpdateVisuals,
 * UpdateBioTool and UpdateScanIcon write to the UI only when displayed values move, using the
 * _last* fields as caches and sentinels. Gate gives the reason drawing is suppressed, and the EMP
 * part of it is read by reflection from another mod and cached in static fields shared by every
 * instance.
 */
using System;
using System.Reflection;
using System.IO;
using System.Globalization;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Gear;
using Player;

namespace HoloAmmo
{
    /// <summary>
    /// Screen-space clip meter for the currently equipped firearm.
    ///
    /// The readout is anchored to the screen projection of an offset point on
    /// the held item, so it follows the gun on screen.
    ///
    /// Scale is solved against the CURRENT field of view rather than hardcoded:
    ///
    ///   apparent size  ∝  tan(refFov / 2) / tan(fov / 2)
    ///
    /// which keeps the widget occupying a similar fraction of the screen across
    /// FOV settings. When the FOV drops below the configured ADS threshold the
    /// scale is blended by AdsScale and the position is moved toward the
    /// AdsViewportX/Y slot.
    /// </summary>
    public partial class HoloAmmoBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Overlay canvas created once by EnsureUi and kept through RebuildUi; Position converts
        /// screen points into its local space, and the Bio Tool root is parented to it.
        /// </summary>
        private RectTransform _canvasRect;
        /// <summary>
        /// Readout root; EnsureUi treats a null _root or _clip as "not built", so nulling it in
        /// RebuildUi forces a full rebuild.
        /// </summary>
        private RectTransform _root;
        private TextMeshProUGUI _clip;
        private TextMeshProUGUI _reserve;
        /// <summary>
        /// Built by EnsureUi with at most 12 entries; it is an empty array when BarCount is zero or
        /// negative, and null only before a build or after RebuildUi.
        /// </summary>
        private Image[] _bars;
        /// <summary>
        /// Single 1x1 white sprite shared by all bar segments; RebuildUi destroys it together with
        /// its texture.
        /// </summary>
        private Sprite _barSprite;

        // ---- Bio Tool recharge bar + scan-in icon ----
        private RectTransform _bioRoot;
        private Image _bioBg;
        private Image _bioFill;
        private TextMeshProUGUI _bioText;
        /// <summary>
        /// Last text written to _bioText; it starts empty, so the first frame with no ready text
        /// causes no write.
        /// </summary>
        private string _bioLastText = "";
        /// <summary>
        /// Holds the fill height, not a width; -1 guarantees the first comparison in UpdateBioTool
        /// differs by more than 0.5 even for a zero fill.
        /// </summary>
        private float _bioLastWidth = -1f;

        // Scan-in icon: the outline is the empty track, the solid glyph is masked
        // from the left and grown by the recharge progress, so the icon visibly
        // "fills in" over the cooldown.
        private RectTransform _scanRoot;
        private RectTransform _scanClip;
        private Image _scanSolid;
        private Image _scanOutline;
        /// <summary>
        /// Last clip width written to _scanClip; -1 forces the first write even at zero progress,
        /// since the gap is 1 and the threshold 0.4.
        /// </summary>
        private float _scanLastWidth = -1f;
        private Color _scanLastColor;
        /// <summary>
        /// Static, so every instance shares the decoded icon sprites; loading is tried once until
        /// RebuildUi clears _scanSpritesTried.
        /// </summary>
        private static Sprite _scanSolidSprite;
        private static Sprite _scanOutlineSprite;
        private static bool _scanSpritesTried;
        private EnemyScanner _bioScanner;
        private nint _bioPtr;
        private bool _bioHasCache;
        private float _bioDbg;
        private Color _bioLastColor;

        /// <summary>
        /// Only read here for the debug log line in ProbeTick.
        /// </summary>
        private float _smoothScale = 1f;
        private Vector2 _smoothPos;
        /// <summary>
        /// Canvas-local anchor last computed by Position; it keeps its previous value when Position
        /// returns false.
        /// </summary>
        private Vector2 _targetPos;
        private float _targetScale = 1f;
        private bool _wasVisible;
        private string _lastGate = "";
        private float _logTimer;
        private bool _warned;

        // ---- config hot-reload ----
        private string _cfgPath;
        private DateTime _cfgStamp;
        private float _cfgTimer;
        /// <summary>
        /// Static and internal, so any code in the assembly can toggle it; Gate reports
        /// "hud-hidden" when it is false.
        /// </summary>
        internal static bool HudVisible = true;

        // ---- display-change cache ---------------------------------------
        // Re-formatting the texts every frame triggers TMP mesh rebuilds. Only
        // touch the UI when the displayed state (clip, reserve, low-flag, or a
        // reload phase change) actually changes.
        private int _lastClip = int.MinValue;
        /// <summary>
        /// int.MinValue acts as "never drawn", because no real clip count compares equal to it on
        /// the first UpdateVisuals call.
        /// </summary>
        private int _lastClipMax = int.MinValue;
        private int _lastReserve = int.MinValue;
        private bool _lastLow = false;
        private bool _lastReloading = false;
        /// <summary>
        /// Defaults apply until UpdateVisuals parses the configured colours; _colorsReady set to
        /// false forces that parse again.
        /// </summary>
        private Color _cClip = Color.white;
        private Color _cReserve = Color.gray;
        private Color _cLow = Color.red;
        private bool _colorsReady;

        // ---- cached per-frame work --------------------------------------
        private bool _empCached;
        /// <summary>
        /// Seconds accumulated since the last EMP probe; Gate resets it each time it reaches 0.2.
        /// </summary>
        private float _empPoll;
        private int _cachedReserve = -1;
        private float _reservePoll;
        private nint _cachedItemPtr;
        private BulletWeapon _cachedBullet;
        private bool _hasCachedItem;

        /// <summary>
        /// Accepts anything TryParseHtmlString accepts (such as "#RRGGBB" or "#RRGGBBAA"); null,
        /// empty, unparsable input or an exception all yield the fallback colour.
        /// </summary>
        private static Color Parse(string hex, Color fallback)
        {
            try { if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out var c)) return c; }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Returns the first reason to suppress the readout, or null when it may draw. Because EMP
        /// is checked first, its reason wins over a hidden HUD or an unfocused window.
        /// </summary>
        private string Gate()
        {
            // EMP suppression (polled every 0.2 s) hides the readout unless it is set to be ignored.
            if (Plugin.EmpEnabled.Value && !Plugin.EmpIgnore.Value)
            {
                // Each call advances the poll timer by one frame's delta, so calling Gate twice in
                // a frame advances it twice; the leftover past 0.2 s is dropped on reset.
                _empPoll += Time.deltaTime;
                if (_empPoll >= 0.2f) { _empPoll = 0f; _empCached = EmpActive(); }
                if (_empCached) return "emp";
            }
            if (!HudVisible) return "hud-hidden";
            if (!Application.isFocused) return "unfocused";
            return null;
        }

        // ---- EMP suppression bridge -------------------------------------
        // The EMP mod is discovered by assembly + type name and driven through
        // reflection: EOSExt.EMP.Impl.Handlers.EMPPlayerHudHandler exposes a
        // public static Instance and a public instance IsEMPed(). Unresolved or
        // erroring, it just reports clear-to-draw.
        private static bool _empResolved;
        /// <summary>
        /// Shared by all instances: the resolved handler instance, its IsEMPed method, the last
        /// reported state for change logging, and the retry deadline.
        /// </summary>
        private static object _empHudInstance;
        private static MethodInfo _empIsEmped;
        private static bool _empLast;
        private static float _empRetryAt;
        private static float _empClock;

        /// <summary>
        /// Resolves the bridge on the first call, then retries every 10 s of Time.time only while
        /// the handler instance is still null. If the instance was found but the method was not, no
        /// retry happens and the result stays false.
        /// </summary>
        private static bool EmpActive()
        {
            _empClock = Time.time; // used for the retry backoff
            if (!_empResolved || (_empHudInstance == null && _empClock >= _empRetryAt))
            {
                // Set before the try so a throwing lookup still counts as an attempt and waits for
                // the 10 s retry window.
                _empResolved = true;
                _empRetryAt = _empClock + 10f;
                try
                {
                    // Scans loaded assemblies by simple name; if the EMP assembly isn't loaded
                    // yet, the loop finishes with nothing set and the next retry looks again.
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asm.GetName().Name != "Inas07.EOSExt.EMP") continue;
                        var t = asm.GetType("EOSExt.EMP.Impl.Handlers.EMPPlayerHudHandler");
                        if (t == null) break;
                        var prop = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                        if (prop == null) break;
                        // A static property, so it is read with a null target; it may itself
                        // return null, which keeps the retry timer running.
                        _empHudInstance = prop.GetValue(null);
                        _empIsEmped = t.GetMethod("IsEMPed", BindingFlags.Public | BindingFlags.Instance);
                        Plugin.L.LogInfo($"[BIOCOM] EMP bridge: instance={_empHudInstance != null} method={_empIsEmped != null}");
                        break;
                    }
                }
                catch (Exception e) { Plugin.L.LogWarning($"[BIOCOM] EMP bridge failed: {e.Message}"); }
            }
            // Without both halves of the bridge, EMP never suppresses drawing.
            if (_empHudInstance == null || _empIsEmped == null) return false;
            try
            {
                bool cur = (bool)_empIsEmped.Invoke(_empHudInstance, null);
                // Logs only on a transition, so a steady EMP state produces a single log line.
                if (cur != _empLast)
                {
                    _empLast = cur;
                    Plugin.L.LogInfo($"[BIOCOM] EMP state -> {(cur ? "suppressed" : "normal")}");
                }
                return cur;
            }
            catch
            {
                // A failed invoke or unboxing reads as "not EMPed" for this call, without logging.
                return false;
            }
        }

        /// <summary>
        /// Runs at most once per second of frame time and only when HotReload is enabled. The first
        /// write time it sees becomes the baseline, and each later change reloads the config and
        /// tears down the UI.
        /// </summary>
        private void CheckConfigReload()
        {
            if (!Plugin.HotReload.Value || Plugin.Instance == null) return;
            _cfgTimer += Time.deltaTime;
            // Once the timer reaches 1.0 it resets to 0, dropping any overshoot, so checks happen
            // roughly every second rather than every frame.
            if (_cfgTimer < 1.0f) return;
            _cfgTimer = 0f;
            try
            {
                if (_cfgPath == null) _cfgPath = Plugin.Instance.Config.ConfigFilePath;
                if (string.IsNullOrEmpty(_cfgPath) || !File.Exists(_cfgPath)) return;
                DateTime stamp = File.GetLastWriteTimeUtc(_cfgPath);
                if (stamp == _cfgStamp) return;
                // A default stamp means no baseline yet; a DateTime recorded while the file exists
                // is never default, so this is true only on the first successful read.
                bool first = (_cfgStamp == default);
                _cfgStamp = stamp;
                if (first) return; // baseline, nothing to reload yet
                // Reload must precede RebuildUi so the rebuild in the next EnsureUi reads the new
                // values (sizes, bar count, font sizes).
                Plugin.Instance.Config.Reload();
                RebuildUi();
                Plugin.L.LogInfo("[BIOCOM] config reloaded from disk.");
            }
            catch (Exception e) { Plugin.L.LogWarning($"[BIOCOM] config reload failed: {e.Message}"); }
        }

        // Tear the widget down so the next Update rebuilds it against the new config.
        private void RebuildUi()
        {
            // Destroying the roots also destroys their children, including the scan icon, which is
            // parented under _root.
            try
            {
                if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
                if (_bioRoot != null) UnityEngine.Object.Destroy(_bioRoot.gameObject);
                // The static icon sprites are destroyed with their textures, and _scanSpritesTried
                // is reset below so BuildScanIcon decodes them again.
                foreach (var sp in new[] { _barSprite, _scanSolidSprite, _scanOutlineSprite })
                    if (sp != null) { UnityEngine.Object.Destroy(sp.texture); UnityEngine.Object.Destroy(sp); }
            }
            catch { }
            _root = null; _bioRoot = null;
            _bioBg = null; _bioFill = null; _bioText = null; _bioLastText = ""; _bioLastWidth = -1f; _bioLastColor = default;
            _scanRoot = null; _scanClip = null; _scanSolid = null; _scanOutline = null; _scanLastWidth = -1f; _scanLastColor = default; _scanSpritesTried = false;
            _clip = null; _reserve = null; _bars = null;
            _wasVisible = false;
            _colorsReady = false;   // re-parse the display colours
            // The canvas (_canvasRect) is deliberately not cleared, so EnsureUi reuses it and only
            // rebuilds the readout and Bio Tool trees.
            _lastClip = int.MinValue;
        }

        /// <summary>
        /// Logs a status line at most every 2 s while DebugLog is on; the timer only advances while
        /// debug logging is enabled.
        /// </summary>
        private void ProbeTick(Camera cam, ItemEquippable item, int clip, int clipMax, int reserve)
        {
            if (!Plugin.DebugLog.Value) return;
            _logTimer += Time.deltaTime;
            if (_logTimer < 2.0f) return;
            _logTimer = 0f;
            Plugin.L.LogInfo($"[BIOCOM] clip={clip}/{clipMax} reserve={reserve} fov={cam.fieldOfView:0.0} ads={AdsBlend(cam):0.00} scale={_smoothScale:0.00} pos=({_smoothPos.x:0},{_smoothPos.y:0}) hudVisible={HudVisible} focus={Application.isFocused}");
        }

        // Re-format + restyle ONLY on a change.
        private void UpdateVisuals(int clip, int clipMax, int reserve, bool low, bool reloading)
        {
            // Runs after a rebuild or the first call. It resets the caches so every text and
            // colour below is rewritten with the newly parsed colours.
            if (!_colorsReady)
            {
                _cClip = Parse(Plugin.ClipColor.Value, Color.white);
                _cReserve = Parse(Plugin.ReserveColor.Value, Color.gray);
                _cLow = Parse(Plugin.LowColor.Value, Color.red);
                _colorsReady = true;
                _lastClip = int.MinValue;
                _lastReserve = int.MinValue;
                _lastLow = !low;        // force a one-time pass after the colours change
            }

            // Opacity is clamped to 0..1 and multiplied into the alpha of the parsed colours, so a
            // colour with its own alpha is dimmed further.
            float op = Mathf.Clamp01(Plugin.Opacity.Value);
            Color clipCol = low ? _cLow : _cClip;
            Color reserveCol = _cReserve;
            clipCol.a *= op;
            reserveCol.a *= op;

            // A change of capacity alone (for example switching to a weapon with the same rounds
            // loaded but a larger magazine) still counts as a clip change and relayouts the bars.
            bool clipChanged = clip != _lastClip || clipMax != _lastClipMax;
            bool reserveChanged = reserve != _lastReserve;
            bool lowChanged = low != _lastLow;

            if (clipChanged)
            {
                // Text is set before LayoutBars so preferredWidth reflects the new digits.
                _clip.text = Plugin.ShowClip.Value ? clip.ToString(CultureInfo.InvariantCulture) : "";
                LayoutBars();          // bar segments track the clip digit width
            }
            if (clipChanged || lowChanged)
            {
                _clip.color = clipCol;
                _clip.gameObject.SetActive(Plugin.ShowClip.Value);
            }

            // Reserve reports -1 when no backpack storage is available, and a negative reserve
            // hides the field even when ShowReserve is on.
            bool reserveShown = Plugin.ShowReserve.Value && reserve >= 0;
            // Clip changes also rewrite the reserve, so after a rebuild (where _lastClip is reset)
            // the reserve is redrawn even if its count is unchanged.
            if (reserveChanged || lowChanged || clipChanged)
            {
                _reserve.text = reserveShown ? reserve.ToString(CultureInfo.InvariantCulture) : "";
                _reserve.color = reserveCol;
                _reserve.gameObject.SetActive(reserveShown);
            }

            // Caches are stored before the bar early-returns, so a skipped bar update never leaves
            // the text caches stale.
            _lastClip = clip;
            _lastClipMax = clipMax;
            _lastReserve = reserve;
            _lastLow = low;

            if (_bars == null) return;              // bars disabled in config
            // While reloading, bars are restyled every frame for the pulse, plus one frame after
            // reload ends (when _lastReloading is still true) to put the alpha back to full.
            if (!(clipChanged || lowChanged || reloading || _lastReloading)) return;

            // Bars: light ceil(fill*N) segments, pulse while reloading. Rebuilt
            // only when the clip, the low-flag, or the reload phase changes.
            int lit = Mathf.CeilToInt((clipMax > 0 ? Mathf.Clamp01((float)clip / clipMax) : 0f) * _bars.Length);
            // Pulse multiplier swings between 0.35 and 1; PingPong's period is 2 in its argument,
            // so one full cycle takes 2 / 2.5 = 0.8 s.
            float pulse = reloading ? 0.35f + 0.65f * Mathf.PingPong(Time.time * 2.5f, 1f) : 1f;
            bool barsShown = Plugin.ShowBars.Value;
            // Bars with index below lit take the clip colour; for example clip 7 of 30 with 10
            // bars gives ceil(2.33) = 3 lit, clip 0 or clipMax 0 gives none, and unlit bars keep a
            // faint 0.18 alpha scaled by opacity.
            for (int i = 0; i < _bars.Length; i++)
            {
                var bar = _bars[i];
                if (bar == null) continue;
                Color c = (i < lit) ? clipCol : new Color(clipCol.r, clipCol.g, clipCol.b, 0.18f * op);
                c.a *= pulse;
                bar.color = c;
                bar.gameObject.SetActive(barsShown);
            }
            // Only updated when the bars were actually restyled, so the trailing frame after a
            // reload is never skipped.
            _lastReloading = reloading;
        }

        // Re-anchor the bar group to the clip digit's measured width. Only ever
        // runs on a display change (or a rebuild), never per frame.
        private void LayoutBars()
        {
            // An empty array is possible when BarCount is 0, so both null and zero length skip the
            // layout.
            if (_bars == null || _bars.Length == 0) return;
            float w = Plugin.BarWidth.Value, g = Plugin.BarGap.Value;
            // Bars start one gap after the clip text's measured width; with preferredWidth 40,
            // width 6 and gap 2 the segments sit at x = 42, 50, 58 and so on.
            float barsStart = _clip.preferredWidth + g;
            for (int i = 0; i < _bars.Length; i++)
            {
                var bar = _bars[i];
                if (bar == null) continue;
                bar.rectTransform.anchoredPosition = new Vector2(barsStart + i * (w + g), 0f);
            }
        }

        // ---- math ---------------------------------------------------------

        private static float AdsBlend(Camera cam)
        {
            // The result is strictly 0 or 1, so every Lerp driven by it either keeps the hip value
            // or jumps fully to the ADS value.
            if (cam == null) return 0f;
            float fov = cam.fieldOfView;
            // A FOV below the configured threshold counts as aiming down sights.
            return fov < Plugin.AdsFovThreshold.Value ? 1f : 0f;
        }

        // The spare pool for the item's AmmoType lives in the local backpack's AmmoStorage.
        private static int Reserve(ItemEquippable item)
        {
            // Any failure, or no local backpack or ammo storage, yields -1, which UpdateVisuals
            // treats as "hide the reserve".
            try
            {
                PlayerAmmoStorage st = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
                if (st == null) return -1;
                return st.GetBulletsInPack(item.AmmoType);
            }
            catch { return -1; }
        }

        // ---- UI -----------------------------------------------------------

        private bool EnsureUi()
        {
            // Returns true immediately once built and never returns false; a missing canvas is
            // created here the first time.
            if (_clip != null && _root != null) return true;

            if (_canvasRect == null)
            {
                var go = new GameObject("HoloAmmoCanvas");
                // The canvas survives scene loads; RebuildUi destroys only the children it owns,
                // not the canvas.
                UnityEngine.Object.DontDestroyOnLoad(go);
                var canvas = go.AddComponent<Canvas>();
                // Overlay mode is why Position and ScreenPointToLocalPointInRectangle pass a null
                // camera.
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 100;
                var scaler = go.AddComponent<CanvasScaler>();
                // UI units are scaled from a 1920x1080 reference, blending width and height
                // equally, so configured sizes and offsets are in reference pixels rather than
                // screen pixels.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.matchWidthOrHeight = 0.5f;
                _canvasRect = go.GetComponent<RectTransform>();
            }

            var rootGo = new GameObject("HoloAmmoRoot");
            _root = rootGo.AddComponent<RectTransform>();
            _root.SetParent(_canvasRect, false);
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            // Anchored at screen centre with a left-middle pivot, so _targetPos (canvas-local,
            // origin at centre) places the widget's left edge at the projected point.
            _root.pivot = new Vector2(0f, 0.5f);
            _root.sizeDelta = new Vector2(240f, 160f);

            _clip = MakeText("Clip", _root, Plugin.ClipFontSize.Value);
            _reserve = MakeText("Reserve", _root, Plugin.ReserveFontSize.Value);
            // The reserve text overlaps the clip's left anchor and is shifted vertically by
            // ReserveOffsetY, 2 units to the right.
            _reserve.rectTransform.anchoredPosition = new Vector2(2f, Plugin.ReserveOffsetY.Value);

            // 1x1 white sprite shared by all bar segments.
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, Color.white);
            tex.Apply();
            // A single pixel is enough because each Image stretches the sprite to its own
            // sizeDelta.
            _barSprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));

            // Caps the segment count at 12; negative config values become 0.
            int barCount = Mathf.Clamp(Plugin.BarCount.Value, 0, 12);
            _bars = new Image[barCount];
            for (int i = 0; i < barCount; i++)
            {
                var g = new GameObject("Bar" + i);
                var rt = g.AddComponent<RectTransform>();
                rt.SetParent(_root, false);
                rt.anchorMin = new Vector2(0f, 0.5f);
                rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(Plugin.BarWidth.Value, Plugin.BarHeight.Value);
                // Initial positions ignore the clip text width; LayoutBars moves the bars once
                // UpdateVisuals sees the first clip change.
                rt.anchoredPosition = new Vector2(i * (Plugin.BarWidth.Value + Plugin.BarGap.Value), 0f);
                var img = g.AddComponent<Image>();
                img.sprite = _barSprite;
                img.raycastTarget = false;
                _bars[i] = img;
            }

            // The Bio Tool UI is built alongside the readout; its own null check makes repeat
            // calls a no-op.
            BuildBioToolUi();
            Plugin.L.LogInfo($"[BIOCOM] UI built (bars={barCount}).");
            return true;
        }

        /// <summary>
        /// Creates a left-anchored, left-aligned, non-wrapping text under the given parent, using
        /// the global TMP default font, with an optional black outline.
        /// </summary>
        private TextMeshProUGUI MakeText(string name, RectTransform parent, float size)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(200f, 80f);

            var t = go.AddComponent<TextMeshProUGUI>();
            // If no default font asset exists the text is still created but will not render
            // glyphs; a warning is logged.
            t.font = TMPro.TMP_Settings.defaultFontAsset;
            if (t.font == null) Plugin.L.LogWarning("[BIOCOM] TMP default font asset is null.");
            t.fontSize = size;
            t.color = Color.white;
            t.alignment = TextAlignmentOptions.Left;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
            // Placeholder so the component has content before UpdateVisuals writes the real count.
            t.text = "0";

            // Optional SDF outline keeps the number legible against bright
            // backgrounds. Failures leave the text without an outline.
            float ow = Plugin.OutlineWidth.Value;
            if (ow > 0f)
            {
                try
                {
                    t.outlineWidth = ow;
                    // Black at alpha 170 of 255, roughly two-thirds opaque.
                    t.outlineColor = new Color32(0, 0, 0, 170);
                }
                catch { /* leave default (no outline) */ }
            }
            return t;
        }

        // ---- Bio Tool recharge bar --------------------------------------

        private void BuildBioToolUi()
        {
            // Built once per teardown cycle; RebuildUi nulls _bioRoot so this runs again on the
            // next EnsureUi.
            if (_bioRoot != null) return;
            // Parented to the screen-space canvas, anchored to the top-right corner.
            var go = new GameObject("BioToolRoot");
            _bioRoot = go.AddComponent<RectTransform>();
            _bioRoot.SetParent(_canvasRect, false);
            // size/position are overridden every frame in UpdateBioTool
            _bioRoot.anchorMin = new Vector2(1f, 1f);
            _bioRoot.anchorMax = new Vector2(1f, 1f);
            _bioRoot.pivot = new Vector2(1f, 1f);
            // With a top-right anchor and pivot, UpdateBioTool's negative anchoredPosition moves
            // the bar left and down by the configured offsets.
            _bioRoot.sizeDelta = new Vector2(Plugin.BioToolBarWidth.Value, Plugin.BioToolBarHeight.Value);

            var bgGo = new GameObject("BioBg");
            var bgRt = bgGo.AddComponent<RectTransform>();
            bgRt.SetParent(_bioRoot, false);
            bgRt.anchorMin = new Vector2(0f, 0f); bgRt.anchorMax = new Vector2(1f, 1f);
            // Zero offsets on a full-stretch anchor make the background fill the whole bar.
            bgRt.offsetMin = Vector2.zero; bgRt.offsetMax = Vector2.zero;
            _bioBg = bgGo.AddComponent<Image>();
            _bioBg.color = new Color(0f, 0f, 0f, 0.45f);
            _bioBg.raycastTarget = false;

            var fillGo = new GameObject("BioFill");
            var fillRt = fillGo.AddComponent<RectTransform>();
            fillRt.SetParent(_bioRoot, false);
            // Fill that GROWS UPWARD from the bar's bottom (pivot y 0); its height
            // is driven by sizeDelta.y.
            fillRt.anchorMin = new Vector2(0f, 0f); fillRt.anchorMax = new Vector2(1f, 0f);
            fillRt.pivot = new Vector2(0.5f, 0f);
            // Keeps a 1-unit inset; sizeDelta.x of -2 below shrinks the fill by 1 unit on each
            // side of the stretched width.
            fillRt.offsetMin = new Vector2(1f, 1f); fillRt.offsetMax = new Vector2(-1f, 1f);
            fillRt.sizeDelta = new Vector2(-2f, 0f);
            _bioFill = fillGo.AddComponent<Image>();
            _bioFill.raycastTarget = false;

            var txtGo = new GameObject("BioText");
            var txtRt = txtGo.AddComponent<RectTransform>();
            txtRt.SetParent(_bioRoot, false);
            txtRt.anchorMin = new Vector2(0f, 0.5f); txtRt.anchorMax = new Vector2(0f, 0.5f);
            // pivot at the right so the right-aligned text sits just left of the bar
            // and grows leftward as it gets longer.
            txtRt.pivot = new Vector2(1f, 0.5f);
            txtRt.sizeDelta = new Vector2(140f, 30f);
            // Anchored to the bar's left-middle with a right pivot, so the text ends 6 units left
            // of the bar.
            txtRt.anchoredPosition = new Vector2(-6f, 0f);
            _bioText = txtGo.AddComponent<TextMeshProUGUI>();
            _bioText.font = TMPro.TMP_Settings.defaultFontAsset;
            _bioText.fontSize = 18f;
            _bioText.alignment = TextAlignmentOptions.Right;
            _bioText.enableWordWrapping = false;
            _bioText.raycastTarget = false;

            // Hidden until there's an active Bio Tool
            _bioLastColor = default;
            _bioLastWidth = -1f;
            _bioLastText = "";
            // The gauge stays hidden until UpdateBioTool finds a scanner and activates it.
            go.SetActive(false);
        }

        private void HideBioTool()
        {
            // Checks activeSelf first so an already-hidden root isn't touched every frame.
            if (_bioRoot != null && _bioRoot.gameObject.activeSelf) _bioRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Drive the screen-space Bio Tool recharge gauge and the scan-in icon from
        /// the scanner's recharge state.
        /// </summary>
        private void UpdateBioTool(PlayerAgent agent)
        {
            // Disabled in config, or not built yet: the gauge is hidden and the scan icon is left
            // as it is.
            if (!Plugin.BioToolEnabled.Value || _bioRoot == null)
            {
                HideBioTool();
                return;
            }
            // Calling Gate here also advances its EMP poll timer.
            if (Plugin.HideInMenus.Value && Gate() != null)
            {
                HideBioTool();
                return;
            }
            // With no scanner the gauge is hidden but the icon is not updated.
            EnemyScanner scanner = GetToolScanner(agent);
            if (scanner == null) { HideBioTool(); return; }

            bool recharging = false;
            float duration = 0f, since = 0f;
            try
            {
                // Unreadable fields leave the defaults: not recharging, which reads as fully
                // charged.
                recharging = scanner.m_recharging;
                duration = scanner.m_rechargeDuration;
                since = scanner.m_rechargeStartTime;
            }
            catch { }
            // The base duration goes through the owner's ScanDuration modifier; -1 marks "no
            // usable duration" when there is no owner, a zero duration or an exception.
            float effDur = -1f;
            try
            {
                var owner = scanner.Owner;
                if (owner != null && duration > 0f)
                    effDur = AgentModifierManager.ApplyModifier(owner, AgentModifier.ScanDuration, duration);
            }
            catch { effDur = -1f; }
            // Not recharging means full (ratio 1); recharging without a positive effective
            // duration shows empty (ratio 0).
            float ratio = 1f;
            if (recharging)
            {
                if (effDur > 0)
                {
                    // Example: start 100 s, effective duration 12 s, now 106 s gives remaining 6
                    // and ratio 1 - 6/12 = 0.5.
                    float remaining = since + effDur - Time.time;
                    if (float.IsNaN(remaining) || float.IsInfinity(remaining)) remaining = 0f;
                    // Clamped, so a time past the end reads as full and a negative elapsed time
                    // reads as empty.
                    ratio = Mathf.Clamp01(1f - remaining / effDur);
                }
                else ratio = 0f;
            }
            // 0.999 rather than 1 so floating-point error near the end still counts as ready.
            bool ready = ratio >= 0.999f;

            // Writes below are guarded by a cache + epsilon check where possible.
            float op = Mathf.Clamp01(Plugin.BioToolOpacity.Value);

            // Minimum sizes keep the bar visible even if config sets tiny or negative dimensions.
            float w = Mathf.Max(4f, Plugin.BioToolBarWidth.Value);
            float h = Mathf.Max(8f, Plugin.BioToolBarHeight.Value);
            _bioRoot.sizeDelta = new Vector2(w, h);
            _bioRoot.anchoredPosition = new Vector2(-Plugin.BioToolOffsetX.Value, -Plugin.BioToolOffsetY.Value);

            // The 2 units subtracted match the 1-unit top and bottom insets; a 40-unit bar at
            // ratio 0.5 gives a 19-unit fill.
            float fillH = Mathf.Max(0f, (h - 2f) * ratio);
            // Rewrites only when the height moves by more than half a unit, so a slow recharge
            // doesn't touch the layout every frame.
            if (Mathf.Abs(fillH - _bioLastWidth) > 0.5f)
            {
                _bioFill.rectTransform.sizeDelta = new Vector2(-2f, fillH);
                _bioLastWidth = fillH;
            }

            // Colour strings are re-parsed every frame, so config edits to these colours apply
            // without a rebuild.
            Color barCol = ready ? Parse(Plugin.BioToolReadyColor.Value, Color.white) : Parse(Plugin.BioToolCooldownColor.Value, Color.red);
            barCol.a *= op;
            if (barCol != _bioLastColor) { _bioFill.color = barCol; _bioLastColor = barCol; }

            // Only the background's alpha follows opacity; its RGB keeps whatever BuildBioToolUi
            // set.
            Color bgCol = _bioBg.color;
            bgCol.a = 0.45f * op;
            _bioBg.color = bgCol;

            // fully recharged: hide the bar if configured; the icon is still updated.
            if (ready && Plugin.BarHideWhenReady.Value) { HideBioTool(); UpdateScanIcon(ratio, Mathf.Clamp01(Plugin.IconOpacity.Value)); return; }

            // Ready text shows only when fully charged and enabled; a null config value becomes
            // empty.
            string wantText = (ready && Plugin.BioToolShowReady.Value) ? (Plugin.BioToolReadyText.Value ?? "") : "";
            if (wantText != _bioLastText) { _bioText.text = wantText; _bioLastText = wantText; }

            // The label always uses the ready colour, even while the text is empty during
            // cooldown.
            Color txCol = Parse(Plugin.BioToolReadyColor.Value, Color.white);
            txCol.a *= op;
            _bioText.color = txCol;

            // Activation comes after all writes, so the first visible frame already has the right
            // size, fill and colours.
            if (!_bioRoot.gameObject.activeSelf) _bioRoot.gameObject.SetActive(true);
            // The icon is passed the same progress as the bar, with its own clamped opacity.
            UpdateScanIcon(ratio, Mathf.Clamp01(Plugin.IconOpacity.Value));
        }

        // ---- Scan-in icon (embedded scan asset) -------------------------

        /// <summary>Decode an embedded PNG into a Sprite via Il2Cpp ImageConversion.LoadImage.</summary>
        private static Sprite LoadEmbeddedSprite(string name)
        {
            try
            {
                // Resource names include the assembly's default namespace; a missing resource
                // returns null without logging.
                using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(name);
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                // Reads the whole stream in one call, sized from its Length.
                stream.Read(bytes, 0, bytes.Length);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage here takes an Il2Cpp byte array, so the managed bytes are copied
                // element by element.
                var il2 = new Il2CppStructArray<byte>(bytes.Length);
                for (int i = 0; i < bytes.Length; i++) il2[i] = bytes[i];
                // LoadImage replaces the 2x2 placeholder with the decoded image's size and pixels;
                // failure to decode yields null.
                if (!ImageConversion.LoadImage(tex, il2)) return null;
                // Clamping stops edge pixels from wrapping around when the sprite is drawn at
                // non-integer scales.
                tex.wrapMode = TextureWrapMode.Clamp;
                // pivot left-center
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0f, 0.5f));
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[BIOCOM] icon load failed ({name}): {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Creates the icon once under _root, after trying to load both sprites. If either sprite
        /// is missing this returns without building, and it will not retry loading until RebuildUi
        /// resets the flag.
        /// </summary>
        private void BuildScanIcon()
        {
            if (_scanRoot != null) return;
            if (!_scanSpritesTried)
            {
                _scanSpritesTried = true;
                _scanSolidSprite = LoadEmbeddedSprite("HoloAmmo.scan_solid.png");
                _scanOutlineSprite = LoadEmbeddedSprite("HoloAmmo.scan_outline.png");
            }
            // Both sprites are needed; with only one the icon is never built and UpdateScanIcon
            // does nothing.
            if (_scanSolidSprite == null || _scanOutlineSprite == null) return;

            // Child of the readout root. Solid glyph is revealed left->right.
            var rootG = new GameObject("ScanIcon");
            _scanRoot = rootG.AddComponent<RectTransform>();
            // Parented under the readout root, so it follows the widget's position and scale and
            // is destroyed with it.
            _scanRoot.SetParent(_root, false);
            _scanRoot.anchorMin = new Vector2(0f, 0.5f);
            _scanRoot.anchorMax = new Vector2(0f, 0.5f);
            // Top-left pivot on a left-middle anchor makes the icon hang below the readout's
            // vertical centre.
            _scanRoot.pivot = new Vector2(0f, 1f);
            _scanRoot.sizeDelta = new Vector2(96f, 38f);
            // drop it below the readout by the configured offset
            _scanRoot.anchoredPosition = new Vector2(0f, -Plugin.IconOffsetY.Value);

            var viewG = new GameObject("ScanClip");
            _scanClip = viewG.AddComponent<RectTransform>();
            _scanClip.SetParent(_scanRoot, false);
            // Width-grows mask: full height, horizontal size driven by progress.
            _scanClip.anchorMin = new Vector2(0f, 0f);
            // Anchored to the left edge and stretched vertically, so sizeDelta.x alone sets the
            // visible width.
            _scanClip.anchorMax = new Vector2(0f, 1f);
            _scanClip.pivot = new Vector2(0f, 0.5f);
            _scanClip.offsetMin = Vector2.zero;
            _scanClip.offsetMax = new Vector2(0f, 0f);
            _scanClip.sizeDelta = new Vector2(0f, 0f);
            // RectMask2D clips children to this rect, so only the left part of the solid glyph, up
            // to the current width, is visible.
            viewG.AddComponent<RectMask2D>();

            var solidG = new GameObject("ScanSolid");
            var solidRt = solidG.AddComponent<RectTransform>();
            solidRt.SetParent(_scanClip, false);   // child of the mask so it only shows when revealed
            solidRt.anchorMin = new Vector2(0f, 0.5f); solidRt.anchorMax = new Vector2(0f, 0.5f);
            solidRt.pivot = new Vector2(0f, 0.5f);
            // Kept at the full 96 units so revealing the mask uncovers the glyph in place instead
            // of squashing it.
            solidRt.sizeDelta = new Vector2(96f, 38f);
            solidRt.anchoredPosition = Vector2.zero;
            _scanSolid = solidG.AddComponent<Image>();
            _scanSolid.sprite = _scanSolidSprite;
            _scanSolid.raycastTarget = false;

            var outG = new GameObject("ScanOutline");
            var outRt = outG.AddComponent<RectTransform>();
            // A sibling of the mask added after it, so it draws on top of the solid glyph and
            // stays fully visible as the empty track.
            outRt.SetParent(_scanRoot, false);
            outRt.anchorMin = new Vector2(0f, 0.5f); outRt.anchorMax = new Vector2(0f, 0.5f);
            outRt.pivot = new Vector2(0f, 0.5f);
            outRt.sizeDelta = new Vector2(96f, 38f);
            outRt.anchoredPosition = Vector2.zero;
            _scanOutline = outG.AddComponent<Image>();
            _scanOutline.sprite = _scanOutlineSprite;
            _scanOutline.color = Color.white;
            _scanOutline.raycastTarget = false;

            _scanLastColor = default;
            _scanLastWidth = -1f;
            // Hidden until UpdateScanIcon decides it should show.
            rootG.SetActive(false);
        }

        private void HideScanIcon()
        {
            // Same activeSelf guard as HideBioTool to avoid redundant SetActive calls.
            if (_scanRoot != null && _scanRoot.gameObject.activeSelf) _scanRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reveal the scan-in icon's solid glyph from left to right by the recharge
        /// progress, coloured by the cooldown / ready colour.
        /// </summary>
        private void UpdateScanIcon(float progress, float opacity)
        {
            // Builds the icon lazily on the first enabled call; it stays null if the sprites
            // failed to load.
            if (!Plugin.IconEnabled.Value) { HideScanIcon(); return; }
            BuildScanIcon();
            if (_scanRoot == null) return;

            // Scale is clamped to 0.3..2 and applied on top of the readout root's own scale.
            float sc = Mathf.Clamp(Plugin.IconScale.Value, 0.3f, 2f);
            _scanRoot.localScale = new Vector3(sc, sc, 1f);
            _scanRoot.anchoredPosition = new Vector2(0f, -Plugin.IconOffsetY.Value);

            bool ready = progress >= 0.999f;
            // Hiding when ready skips the width and colour updates, so the caches keep their last
            // cooldown values.
            if (ready && Plugin.IconHideWhenReady.Value) { _scanRoot.gameObject.SetActive(false); return; }

            Color c = ready ? Parse(Plugin.IconReadyColor.Value, Color.white) : Parse(Plugin.IconCooldownColor.Value, Color.red);
            c.a *= opacity;
            // Width is a fraction of the 96-unit glyph; progress 0.25 reveals 24 units.
            float iconW = 96f * Mathf.Clamp01(progress);
            if (Mathf.Abs(iconW - _scanLastWidth) > 0.4f)
            {
                _scanClip.sizeDelta = new Vector2(iconW, 0f);
                _scanLastWidth = iconW;
            }
            // Colour is compared exactly, so a changed opacity or colour config causes a single
            // write.
            if (c != _scanLastColor)
            {
                _scanSolid.color = c;
                _scanLastColor = c;
            }
            if (!_scanRoot.gameObject.activeSelf) _scanRoot.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hides every element, and clears _wasVisible so the next visible frame counts as a fresh
        /// appearance.
        /// </summary>
        private void Hide()
        {
            HideBioTool();
            HideScanIcon();
            _wasVisible = false;
            if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// World-space distance from camera to the item's pivot, not to the offset point used for
        /// positioning.
        /// </summary>
        private static float Distance(Camera cam, ItemEquippable item)
        {
            return Vector3.Distance(cam.transform.position, item.transform.position);
        }

        /// <summary>
        /// Computes only _targetScale; the displayed _smoothScale is not touched here. Without
        /// FollowFov the scale starts at 1 and only ADS, WidgetScale and the clamp apply.
        /// </summary>
        private void ApplyScale(Camera cam, ItemEquippable item)
        {
            float scale = 1f;

            if (Plugin.FollowFov.Value)
            {
                // Scale by the reference distance over the item distance and by the
                // ratio of the reference FOV's half-angle tangent to the current one.
                float d = Mathf.Max(0.05f, Distance(cam, item));
                // A 1 degree floor keeps the tangent away from zero.
                float fovDeg = Mathf.Max(1f, cam.fieldOfView);

                // Normalise to the reference FOV at the reference distance.
                float refTan = Mathf.Tan((Plugin.ReferenceFov.Value * 0.5f) * Mathf.Deg2Rad);
                float curTan = Mathf.Tan((fovDeg * 0.5f) * Mathf.Deg2Rad);
                // Example: reference distance 1 at 0.5 m, reference FOV 90 and current FOV 60
                // gives 2 × (1 / 0.577) ≈ 3.46 before ADS and WidgetScale.
                scale = (Plugin.ReferenceDistance.Value / d) * (refTan / curTan);
            }

            // ADS: blend toward the configured ADS scale.
            float ads = AdsBlend(cam);
            // Since AdsBlend is 0 or 1, aiming multiplies the scale by AdsScale exactly.
            if (ads > 0f)
                scale *= Mathf.Lerp(1f, Plugin.AdsScale.Value, ads);

            scale *= Plugin.WidgetScale.Value;
            // The final clamp to MinScale..MaxScale applies after WidgetScale, so WidgetScale
            // cannot push past those limits.
            _targetScale = Mathf.Clamp(scale, Plugin.MinScale.Value, Plugin.MaxScale.Value);
        }

        /// <summary>
        /// Returns false, leaving _targetPos unchanged, when there is no camera, the point is
        /// behind or too near the camera, or the canvas conversion fails; cam is still assigned for
        /// the caller.
        /// </summary>
        private bool Position(ItemEquippable item, out Camera cam)
        {
            // Falls back to the first enumerated camera when no camera is tagged main.
            cam = Camera.main;
            if (cam == null)
            {
                var all = Camera.allCameras;
                if (all != null && all.Length > 0) cam = all[0];
            }
            if (cam == null) return false;

            // Item-local offset, projected to the screen.
            Vector3 worldPoint = item.transform.TransformPoint(new Vector3(Plugin.OffsetX.Value, Plugin.OffsetY.Value, Plugin.OffsetZ.Value));
            // The offset goes through the item's full transform, so it turns and scales with the
            // held item.
            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            // z is the depth in front of the camera in world units; points at or under 0.05 are
            // rejected.
            if (screen.z <= 0.05f) return false; // behind the camera

            // Screen offsets are in raw screen pixels, applied before the ADS blend.
            Vector2 point = new Vector2(screen.x + Plugin.ScreenOffsetX.Value, screen.y + Plugin.ScreenOffsetY.Value);

            // ADS slot: lerp the anchor toward a fixed viewport point.
            float ads = AdsBlend(cam);
            if (ads > 0f)
            {
                // Viewport fractions times the screen size, in pixels; on a 1920-wide screen
                // AdsViewportX 0.6 gives x = 1152 before AdsOffsetX.
                Vector2 adsPoint = new Vector2(Screen.width * Plugin.AdsViewportX.Value + Plugin.AdsOffsetX.Value,
                                               Screen.height * Plugin.AdsViewportY.Value + Plugin.AdsOffsetY.Value);
                // With ads at 1 the hip position is discarded and the widget sits exactly at the
                // ADS slot.
                point = Vector2.Lerp(point, adsPoint, ads);
            }

            // A null camera matches the overlay canvas; the result is relative to the canvas
            // centre, which matches the root's centre anchor.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, point, null, out var local))
                return false;
            _targetPos = local;
            return true;
        }
    }
}
