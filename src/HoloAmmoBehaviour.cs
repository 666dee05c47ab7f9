/*
 * Builds and drives a screen-space ammo overlay, a scanner cooldown bar and a scan icon, all
 * created lazily under one persistent overlay canvas. EnsureUi creates the canvas, the ammo root
 * with its two texts and tick images, and the bio-tool panel. Position projects an offset point on
 * the held item into canvas space and stores it in _targetPos. ApplyScale turns distance, field of
 * view, aiming and manual scale into _targetScale. UpdateVisuals writes text, colors and ticks
 * only when the shown values change, and UpdateBioTool turns scanner recharge fields into progress
 * for the bar and the icon. Gate decides when everything hides, and CheckConfigReload watches the
 * config file and calls RebuildUi, which destroys the widgets and resets every cache so the next
 * EnsureUi rebuilds them with the new settings.
 */
using BepInEx.Logging;
using Gear;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HoloAmmo;

public partial class HoloAmmoBehaviour : MonoBehaviour
{
    /// <summary>
    /// The canvas is created once and survives rebuilds; _root parents the ammo texts, ticks and
    /// scan icon, and is destroyed and recreated by RebuildUi.
    /// </summary>
    private RectTransform _canvasRect, _root;
    private TextMeshProUGUI _clip, _reserve;
    /// <summary>
    /// Tick images, from 0 to 12 of them, clamped from BarCount; null before EnsureUi and after
    /// RebuildUi, and UpdateVisuals and LayoutBars check for that.
    /// </summary>
    private Image[] _bars;
    private Sprite _barSprite;

    // Bio-tool progress bar.
    private RectTransform _bioRoot;
    private Image _bioBg, _bioFill;
    private TextMeshProUGUI _bioText;
    /// <summary>
    /// The empty text and the width of -1 are sentinels, so the first UpdateBioTool always writes
    /// the text and fill height, because real widths are never negative.
    /// </summary>
    private string _bioLastText = ""; private float _bioLastWidth = -1f;
    private Gear.EnemyScanner _bioScanner;
    private nint _bioPtr;        // cached item pointer
    private bool _bioHasCache;
    private Color _bioLastColor;  // last fill color applied (skip redundant writes)

    // Solid scan icon (fill mask), attached to the ammo widget.
    private RectTransform _scanRoot, _scanClip;
    private Image _scanSolid, _scanOutline;
    private Color _scanLastColor;
    /// <summary>
    /// -1 can never be a real clip width, which is at least 0, so the first UpdateScanIcon always
    /// applies the width.
    /// </summary>
    private float _scanLastWidth = -1f;
    // Distance-scaling + position smoothing state.
    private float _smoothScale = 1f, _targetScale = 1f;
    private Vector2 _smoothPos, _targetPos;
    private bool _wasVisible;
    private float _logTimer;
    private bool _warned;
    private string _cfgPath;
    private System.DateTime _cfgStamp;
    private float _cfgTimer;
    private string _lastGate = "";
    /// <summary>
    /// int.MinValue means nothing has been shown yet. Real counts and the -1 reserve never equal
    /// it, so the next UpdateVisuals sees a change and rewrites everything.
    /// </summary>
    private int _lastClip = int.MinValue, _lastClipMax = int.MinValue, _lastReserve = int.MinValue;
    private bool _lastLow, _lastReloading;
    private bool _colorsReady;
    /// <summary>
    /// These are defaults only; UpdateVisuals replaces them with the parsed config colors whenever
    /// _colorsReady is false.
    /// </summary>
    private Color _cClip = Color.white, _cReserve = Color.gray, _cLow = Color.red;
    /// <summary>
    /// _empPoll adds up frame time between EMP checks, and _empCached holds the last EmpActive
    /// result that Gate reuses in between.
    /// </summary>
    private float _empPoll;
    private bool _empCached;
    private nint _cachedItemPtr;
    private BulletWeapon _cachedBullet;
    private bool _hasCachedItem;
    private float _reservePoll;
    private int _cachedReserve = -1;

    internal static bool HudVisible = true;

    // Cached color parsing: avoids re-parsing hex strings every frame.
    /// <summary>
    /// Keyed by the exact hex string with ordinal comparison. It is static, so all instances share
    /// it, and RebuildUi clears it so colors are parsed again after a config reload.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Color> _colorCache =
        new System.Collections.Generic.Dictionary<string, Color>(System.StringComparer.Ordinal);

    /// <summary>
    /// Returns the fallback for a null, empty or unparseable string, or if parsing throws. Only
    /// successful parses are cached, so a bad string is parsed again on every call.
    /// </summary>
    private static Color Parse(string hex, Color fallback)
    {
        if (string.IsNullOrEmpty(hex)) return fallback;
        Color c;
        if (_colorCache.TryGetValue(hex, out c)) return c;
        try
        {
            if (ColorUtility.TryParseHtmlString(hex, out c))
            {
                // Caps the cache at 64 entries. Once it is full, new strings still parse correctly
                // but are no longer stored.
                if (_colorCache.Count < 64) _colorCache[hex] = c; // effectively static values
                return c;
            }
            return fallback;
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Runs once per frame: clears the gate latch, watches the config, drives the throw-arc watchdog
    /// and the shadow and weakspot ticks, then hides everything or places, scales and fills the
    /// readout for the local player's firearm.
    /// </summary>
    private void Update()
    {
        _gateFrameDone = false;
        CheckConfigReload();
        ThrowArcPatch.Watchdog();
        ShadowOutline.Tick();
        WeakspotProbe.Tick();
        if (!Plugin.Enabled.Value) { Hide(); return; }
        if (Plugin.HideInMenus.Value)
        {
            string gate = GateCached() ?? "";
            if (gate != _lastGate) { _lastGate = gate; if (gate.Length > 0) Plugin.L.LogInfo("[BIOCOM] hidden: " + gate); }
            if (gate.Length > 0) { Hide(); return; }
        }
        var agent = PlayerManager.GetLocalPlayerAgent();
        var item = agent != null && agent.Inventory != null ? agent.Inventory.WieldedItem : null;
        if (item == null) { Hide(); return; }
        if (!_hasCachedItem || item.Pointer != _cachedItemPtr)
        {
            _cachedItemPtr = item.Pointer; _hasCachedItem = true; _reservePoll = 0f;
            _cachedBullet = item.TryCast<BulletWeapon>();
        }
        if (_cachedBullet == null) { Hide(); return; }
        int clip = _cachedBullet.m_clip, clipMax = _cachedBullet.ClipSize;
        // The backpack is read four times a second; the readout shows the last value in between.
        _reservePoll -= Time.deltaTime;
        if (_reservePoll <= 0f) { _reservePoll = 0.25f; _cachedReserve = Reserve(item); }
        bool low = clipMax > 0 && clip * 100f <= clipMax * Plugin.LowPercent.Value;
        if (!EnsureUi() || _clip == null)
        {
            if (!_warned) { _warned = true; Plugin.L.LogWarning("[BIOCOM] UI could not be built."); }
            return;
        }
        Camera cam;
        if (!Position(item, out cam)) { Hide(); return; }
        ApplyScale(cam, item);
        // Exponential smoothing toward the targets; the first visible frame snaps to them.
        float k = _wasVisible ? 1f - Mathf.Exp(-Plugin.SmoothSpeed.Value * Time.deltaTime) : 1f;
        _smoothScale = Mathf.Lerp(_smoothScale, _targetScale, k);
        _smoothPos = Vector2.Lerp(_smoothPos, _targetPos, k);
        _root.anchoredPosition = _smoothPos;
        _root.localScale = new Vector3(_smoothScale, _smoothScale, 1f);
        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
        _wasVisible = true;
        UpdateVisuals(clip, clipMax, _cachedReserve, low, _cachedBullet.IsReloading);
        UpdateBioTool(agent);
        ProbeTick(cam, item, clip, clipMax, _cachedReserve);
    }

    // Precedence: EMP -> HUD visibility -> window focus.
    // The EMP check is a reflection call, so it is polled every 0.2 s.
    private string Gate()
    {
        // When EMP handling is off or ignored, _empCached keeps its last value but is never
        // consulted.
        if (Plugin.EmpEnabled.Value && !Plugin.EmpIgnore.Value)
        {
            _empPoll += Time.deltaTime;
            // At 60 fps this calls the reflection bridge about once every 12 frames (0.2 /
            // 0.0167).
            if (_empPoll >= 0.2f) { _empPoll = 0f; _empCached = EmpActive(); }
            // Any non-null return means hidden. The string names the reason, and callers compare
            // it only against null.
            if (_empCached) return "emp";
        }
        if (!HudVisible) return "hud-hidden";
        if (!Application.isFocused) return "unfocused";
        return null;
    }

    // Cached Gate() result: evaluated at most once until _gateFrameDone is cleared.
    private bool _gateFrameDone;
    private string _gateFrameValue;
    /// <summary>
    /// Gate adds to _empPoll on every call, so calling it several times in one frame would advance
    /// the EMP poll timer several times. The latch makes every caller share one evaluation and one
    /// reason.
    /// </summary>
    private string GateCached()
    {
        if (_gateFrameDone) return _gateFrameValue;
        _gateFrameDone = true;
        _gateFrameValue = Gate();
        return _gateFrameValue;
    }

    // Cached EMP bridge: resolved by reflection (retried up to 3 times, 10 s apart),
    // then a single method call per poll.
    private static bool _empResolved;
    private static object _empHudInstance;
    private static System.Reflection.MethodInfo _empIsEmped;
    private static bool _empLast;
    private static float _empRetryAt;
    private static int _empAttempts;
    private static float _empClock;

    /// <summary>
    /// All resolution state is static, so every instance shares one bridge. _empClock is the game
    /// time of the latest poll, and the 10 s retry spacing is measured on it.
    /// </summary>
    private static bool EmpActive()
    {
        _empClock = Time.time;
        // The first call always tries to resolve. Later attempts happen only while no instance was
        // found, fewer than 3 attempts have been made, and the retry time has passed.
        if (!_empResolved || (_empHudInstance == null && _empAttempts < 3 && _empClock >= _empRetryAt))
        {
            // The flags are set before the try, so a lookup that throws counts as an attempt and
            // is not repeated on every poll.
            _empResolved = true;
            _empAttempts++;
            _empRetryAt = _empClock + 10f;
            try
            {
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    // If that assembly is not loaded, the loop finishes without assigning
                    // anything, and the null instance allows later retries.
                    if (asm.GetName().Name != "Inas07.EOSExt.EMP") continue;
                    var t = asm.GetType("EOSExt.EMP.Impl.Handlers.EMPPlayerHudHandler");
                    if (t == null) break;
                    var pi = t.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (pi == null) break;
                    // The static Instance can still be null at this point; a null value keeps
                    // retries possible until the attempts run out.
                    _empHudInstance = pi.GetValue(null);
                    _empIsEmped = t.GetMethod("IsEMPed", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    Plugin.L.LogInfo("[BIOCOM] EMP bridge: instance=" + (_empHudInstance != null) + " method=" + (_empIsEmped != null));
                    break;
                }
            }
            catch (System.Exception ex) { Plugin.L.LogWarning("[BIOCOM] EMP bridge failed: " + ex.Message); }
        }
        // If the bridge is not resolved, EMP is always reported as inactive.
        if (_empHudInstance == null || _empIsEmped == null) return false;
        try
        {
            // A failing invoke or a result that is not a bool lands in the catch and counts as not
            // EMPed.
            bool v = (bool)_empIsEmped.Invoke(_empHudInstance, null);
            // Logs only on transitions, so a steady state writes nothing.
            if (v != _empLast) { _empLast = v; Plugin.L.LogInfo("[BIOCOM] EMP state -> " + (v ? "suppressed" : "normal")); }
            return v;
        }
        catch { return false; }
    }

    /// <summary>
    /// Checks the file at most once per accumulated second. The first stamp it sees is only stored
    /// as a baseline, so a reload happens only when a later write time differs from it.
    /// </summary>
    private void CheckConfigReload()
    {
        if (!Plugin.HotReload.Value || Plugin.Instance == null) return;
        _cfgTimer += Time.deltaTime;
        if (_cfgTimer < 1f) return;
        _cfgTimer = 0f;
        try
        {
            if (_cfgPath == null) _cfgPath = Plugin.Instance.Config.ConfigFilePath;
            if (string.IsNullOrEmpty(_cfgPath) || !System.IO.File.Exists(_cfgPath)) return;
            var stamp = System.IO.File.GetLastWriteTimeUtc(_cfgPath);
            if (stamp == _cfgStamp) return;
            // default(DateTime) marks that no baseline has been recorded yet.
            bool first = _cfgStamp == default;
            _cfgStamp = stamp;
            if (first) return; // established baseline; nothing changed yet
            // Reload comes before RebuildUi so that the widgets rebuilt on the next EnsureUi read
            // the new values.
            Plugin.Instance.Config.Reload();
            RebuildUi();
            Plugin.L.LogInfo("[BIOCOM] config reloaded from disk.");
        }
        catch (System.Exception ex)
        {
            Plugin.L.LogWarning("[BIOCOM] config reload failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Destroys both roots (the scan icon goes with _root, which parents it) and the sprites and
    /// textures built for them, and nulls every reference, so EnsureUi's null check rebuilds
    /// everything. The canvas is kept, and clearing
    /// _scanSpritesTried makes the next BuildScanIcon load the icon sprites again.
    /// </summary>
    private void RebuildUi()
    {
        try
        {
            if (_root != null) Object.Destroy(_root.gameObject);
            if (_bioRoot != null) Object.Destroy(_bioRoot.gameObject);
            foreach (var sp in new[] { _barSprite, _scanSolidSprite, _scanOutlineSprite })
                if (sp != null) { Object.Destroy(sp.texture); Object.Destroy(sp); }
        }
        catch { }
        _root = null; _bioRoot = null; _bioBg = null; _bioFill = null; _bioText = null;
        _bioLastText = ""; _bioLastWidth = -1f; _bioLastColor = default;
        _scanRoot = null; _scanClip = null; _scanSolid = null; _scanOutline = null; _scanLastWidth = -1f; _scanLastColor = default; _scanSpritesTried = false;
        _clip = null; _reserve = null; _bars = null;
        // _colorsReady false makes UpdateVisuals parse the colors again; the int.MinValue clip
        // forces its text, layout and tick refresh.
        _wasVisible = false; _colorsReady = false; _lastClip = int.MinValue;
        // The gate latch is cleared here too, so the next GateCached call evaluates Gate again.
        _colorCache.Clear(); _gateFrameDone = false; _gateFrameValue = null;
        InvalidateUiValueCaches();
    }

    /// <summary>
    /// Debug-only: with DebugLog on, writes one state line every 2 s of accumulated frame time;
    /// otherwise it does nothing.
    /// </summary>
    private void ProbeTick(Camera cam, ItemEquippable item, int clip, int clipMax, int reserve)
    {
        if (Plugin.DebugLog.Value)
        {
            _logTimer += Time.deltaTime;
            if (_logTimer < 2f) return;
            _logTimer = 0f;
            Plugin.L.LogInfo(string.Format(
                "[BIOCOM] clip={0}/{1} reserve={2} fov={3:0.0} ads={4:0.00} scale={5:0.00} pos=({6:0},{7:0}) hudVisible={8} focus={9}",
                clip, clipMax, reserve, cam.fieldOfView, AdsBlend(cam), _smoothScale, _smoothPos.x, _smoothPos.y, HudVisible, Application.isFocused));
        }
    }

    /// <summary>
    /// Hides the bar, the icon and the ammo widget together, and clears _wasVisible. Each SetActive
    /// runs only if the object is active, to skip redundant calls.
    /// </summary>
    private void Hide()
    {
        HideBioTool();
        HideScanIcon();
        _wasVisible = false;
        if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
    }

    // Applies clip/reserve text, colors and tick marks. Text and tick layout are only
    // touched when the shown values change.
    private void UpdateVisuals(int clip, int clipMax, int reserve, bool low, bool reloading)
    {
        // The first call after a build or rebuild. Setting _lastLow to !low guarantees lowChanged,
        // so every element gets its color.
        if (!_colorsReady)
        {
            _cClip = Parse(Plugin.ClipColor.Value, Color.white);
            _cReserve = Parse(Plugin.ReserveColor.Value, Color.gray);
            _cLow = Parse(Plugin.LowColor.Value, Color.red);
            _colorsReady = true; _lastClip = int.MinValue; _lastReserve = int.MinValue; _lastLow = !low;
        }
        // Opacity multiplies the alpha of the configured colors; for example, a clip color with
        // alpha 1 and opacity 0.8 shows at 0.8.
        float a = Mathf.Clamp01(Plugin.Opacity.Value);
        Color single = low ? _cLow : _cClip;
        Color reserveColor = _cReserve;
        single.a *= a; reserveColor.a *= a;

        // clipMax is included so that a weapon with the same count but a different capacity still
        // refreshes the text and the tick layout.
        bool clipChanged = clip != _lastClip || clipMax != _lastClipMax;
        bool resChanged = reserve != _lastReserve;
        bool lowChanged = low != _lastLow;

        if (clipChanged)
        {
            // With ShowClip off, the text is empty, so LayoutBars starts the ticks right at the
            // gap.
            _clip.text = Plugin.ShowClip.Value ? clip.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            LayoutBars();
        }
        if (clipChanged || lowChanged)
        {
            _clip.color = single;
            _clip.gameObject.SetActive(Plugin.ShowClip.Value);
        }
        // Reserve() returns -1 when the backpack can't be read, and that hides the reserve text.
        bool showReserve = Plugin.ShowReserve.Value && reserve >= 0;
        if (resChanged || lowChanged || clipChanged)
        {
            _reserve.text = showReserve ? reserve.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            _reserve.color = reserveColor;
            _reserve.gameObject.SetActive(showReserve);
        }

        _lastClip = clip; _lastClipMax = clipMax; _lastReserve = reserve; _lastLow = low;

        // While reloading the lit ticks pulse. The pulse is time-driven, so the ticks
        // update every frame while reloading and once more after it ends; otherwise
        // only on a clip or low-ammo change.
        if (_bars == null || (!(clipChanged || lowChanged || reloading) && !_lastReloading)) return;
        // Ticks lit in proportion to clip fill, rounded up. Example: clip 7, clipMax 30, 10 ticks
        // gives 2.33, so 3 lit. Any nonzero clip lights at least one, and clipMax 0 lights none.
        int lit = Mathf.CeilToInt((clipMax > 0 ? Mathf.Clamp01((float)clip / clipMax) : 0f) * _bars.Length);
        // The pulse factor runs from 0.35 to 1. PingPong at speed 2.5 rises over 0.4 s and falls
        // over 0.4 s.
        float pulse = reloading ? 0.35f + 0.65f * Mathf.PingPong(Time.time * 2.5f, 1f) : 1f;
        bool shown = Plugin.ShowBars.Value;
        for (int i = 0; i < _bars.Length; i++)
        {
            var b = _bars[i];
            if (b == null) continue;
            // Unlit ticks keep the clip or low-ammo hue at a fixed alpha of 0.18 times opacity.
            Color c = i < lit ? single : new Color(single.r, single.g, single.b, 0.18f * a);
            c.a *= pulse; b.color = c;
            b.gameObject.SetActive(shown);
        }
        // Storing the flag lets the first frame after a reload run once more and restore the pulse
        // factor of 1.
        _lastReloading = reloading;
    }

    // Keep dot ticks immediately right of the Clip number.
    private void LayoutBars()
    {
        // Uses _clip.preferredWidth, so it must run after the clip text is assigned, as
        // UpdateVisuals does.
        if (_bars == null || _bars.Length == 0) return;
        float w = Plugin.BarWidth.Value, gap = Plugin.BarGap.Value;
        float startX = _clip.preferredWidth + gap;
        for (int i = 0; i < _bars.Length; i++)
        {
            var b = _bars[i]; if (b == null) continue;
            // Example: width 6, gap 3, clip text 40 wide: ticks sit at x = 43, 52, 61 and so on.
            b.rectTransform.anchoredPosition = new Vector2(startX + i * (w + gap), 0f);
        }
    }

    // ADS is detected as the camera FOV dropping below AdsFovThreshold:
    // 1 while aiming, otherwise 0.
    private static float AdsBlend(Camera cam)
    {
        // Returns only 0 or 1, so every Lerp on this value picks one end.
        if (cam == null) return 0f;
        float fov = cam.fieldOfView;
        return fov < Plugin.AdsFovThreshold.Value ? 1f : 0f;
    }

    // Spare ammo in the local backpack for the item's ammo type; -1 when it can't be
    // read. Caller hides the Reserve element when this is negative.
    private static int Reserve(ItemEquippable item)
    {
        try
        {
            // A missing backpack or ammo storage, or any exception (such as a null item), gives
            // -1.
            var bp = Player.PlayerBackpackManager.LocalBackpack;
            if (bp == null) return -1;
            var ammoStorage = bp.AmmoStorage;
            if (ammoStorage == null) return -1;
            return ammoStorage.GetBulletsInPack(item.AmmoType);
        }
        catch { return -1; }
    }

    /// <summary>
    /// NaN compares unequal to every value, itself included, so these caches always report a change
    /// until a real value is stored.
    /// </summary>
    private float _bioCfgW = float.NaN, _bioCfgH = float.NaN, _bioCfgX = float.NaN, _bioCfgY = float.NaN, _bioBgAlpha = float.NaN;
    private float _scanCfgScale = float.NaN, _scanCfgOffsetY = float.NaN;

    // Resets the cached bio-tool and scan-icon config values so they are re-applied
    // on the next update.
    private void InvalidateUiValueCaches()
    {
        _bioCfgW = float.NaN; _bioCfgH = float.NaN; _bioCfgX = float.NaN; _bioCfgY = float.NaN;
        _bioBgAlpha = float.NaN; _bioTextColorSet = false; // force panel-text color apply
        _scanCfgScale = float.NaN; _scanCfgOffsetY = float.NaN;
    }

    private bool EnsureUi()
    {
        // Only the clip text and root are checked. BuildBioToolUi returns early when its panel
        // already exists, so rebuilding the ammo widget doesn't duplicate it.
        if (_clip != null && _root != null) return true;

        InvalidateUiValueCaches();
        // The canvas is created once and marked DontDestroyOnLoad, so it survives scene loads;
        // RebuildUi never destroys it.
        if (_canvasRect == null)
        {
            var canvas = new GameObject("HoloAmmoCanvas");
            Object.DontDestroyOnLoad(canvas);
            var c = canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 100;
            var scaler = canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Reference 1920x1080, with scaling halfway between width and height matching, so UI
            // units stay proportional across resolutions.
            scaler.matchWidthOrHeight = 0.5f;
            _canvasRect = canvas.GetComponent<RectTransform>();
        }

        var go = new GameObject("HoloAmmoRoot");
        _root = go.AddComponent<RectTransform>();
        _root.SetParent(_canvasRect, false);
        _root.anchorMin = new Vector2(0.5f, 0.5f);
        _root.anchorMax = new Vector2(0.5f, 0.5f);
        // The pivot is at the left middle, so the widget extends to the right of the projected
        // point.
        _root.pivot = new Vector2(0.0f, 0.5f);
        _root.sizeDelta = new Vector2(240f, 160f);
        _clip = MakeText("Clip", _root, Plugin.ClipFontSize.Value);
        _reserve = MakeText("Reserve", _root, Plugin.ReserveFontSize.Value);
        // Reserve text keeps a fixed position, shifted vertically by ReserveOffsetY.
        _reserve.rectTransform.anchoredPosition = new Vector2(2f, Plugin.ReserveOffsetY.Value);

        var barTex = new Texture2D(1, 1);      // 1x1 white pixel; Image stretches it
        barTex.SetPixel(0, 0, Color.white);
        barTex.Apply();
        _barSprite = Sprite.Create(barTex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));

        // Negative counts give no ticks and values above 12 give 12; every loop below relies on
        // this length.
        int n = Mathf.Clamp(Plugin.BarCount.Value, 0, 12);
        _bars = new Image[n];
        for (int i = 0; i < n; i++)
        {
            var bgo = new GameObject("Bar" + i);
            var rt = bgo.AddComponent<RectTransform>();
            rt.SetParent(_root, false);
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0.0f, 0.5f);
            rt.sizeDelta = new Vector2(Plugin.BarWidth.Value, Plugin.BarHeight.Value);
            // This first spacing ignores the clip text width. LayoutBars moves the ticks after the
            // first clip change, which the int.MinValue sentinel guarantees.
            rt.anchoredPosition = new Vector2(i * (Plugin.BarWidth.Value + Plugin.BarGap.Value), 0f);
            var img = bgo.AddComponent<Image>();
            img.sprite = _barSprite;
            img.raycastTarget = false;
            _bars[i] = img;
        }

        BuildBioToolUi();
        Plugin.L.LogInfo("[BIOCOM] UI built (bars=" + n + ").");
        return true;
    }

    /// <summary>
    /// Creates a left-middle-anchored, non-wrapping, non-raycast text with an initial "0". An
    /// outline is added only when OutlineWidth is positive.
    /// </summary>
    private TextMeshProUGUI MakeText(string name, RectTransform parent, float size)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0f, 0.5f);
        rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0.0f, 0.5f);
        rt.sizeDelta = new Vector2(200f, 80f);
        var t = go.AddComponent<TextMeshProUGUI>();
        t.font = TMP_Settings.defaultFontAsset;
        if (t.font == null) Plugin.L.LogWarning("[BIOCOM] TMP default font asset is null.");
        t.fontSize = size;
        t.color = Color.white;
        t.alignment = TextAlignmentOptions.MidlineLeft;
        t.enableWordWrapping = false;
        t.raycastTarget = false;
        t.text = "0";
        // TMP outline for readability; failures to apply it are ignored.
        float ow = Plugin.OutlineWidth.Value;
        if (ow > 0f)
        {
            // The outline is black at alpha 170/255, about 0.67.
            try { t.outlineWidth = ow; t.outlineColor = new Color32(0, 0, 0, 170); }
            catch { }
        }
        return t;
    }

    // -------- Bio-Tool progress bar (scanner only) --------

    private void BuildBioToolUi()
    {
        // Parented to the canvas, not to _root, so the bar ignores the ammo widget's position and
        // scale. It is anchored and pivoted at the top-right corner.
        if (_bioRoot != null) return;

        var go = new GameObject("BioToolRoot");
        _bioRoot = go.AddComponent<RectTransform>();
        _bioRoot.SetParent(_canvasRect, false);
        _bioRoot.anchorMin = new Vector2(1f, 1f);
        _bioRoot.anchorMax = new Vector2(1f, 1f);
        _bioRoot.pivot = new Vector2(1f, 1f);
        _bioRoot.sizeDelta = new Vector2(Plugin.BioToolBarWidth.Value, Plugin.BioToolBarHeight.Value);

        var bgGo = new GameObject("BioBg");
        var bgRt = bgGo.AddComponent<RectTransform>();
        bgRt.SetParent(_bioRoot, false);
        bgRt.anchorMin = new Vector2(0f, 0f);
        bgRt.anchorMax = new Vector2(1f, 1f);
        bgRt.offsetMin = Vector2.zero;
        bgRt.offsetMax = Vector2.zero;
        _bioBg = bgGo.AddComponent<Image>();
        _bioBg.color = new Color(0f, 0f, 0f, 0.45f);
        _bioBg.raycastTarget = false;

        var fillGo = new GameObject("BioFill");
        var fillRt = fillGo.AddComponent<RectTransform>();
        fillRt.SetParent(_bioRoot, false);
        fillRt.anchorMin = new Vector2(0f, 0f);
        // The fill spans the bottom edge with a 1-unit inset on each side. UpdateBioTool sets its
        // height through sizeDelta.y, so it grows upward.
        fillRt.anchorMax = new Vector2(1f, 0f);
        fillRt.pivot = new Vector2(0.5f, 0f);
        fillRt.offsetMin = new Vector2(1f, 1f);
        fillRt.offsetMax = new Vector2(-1f, 1f);
        fillRt.sizeDelta = new Vector2(-2f, 0f);
        _bioFill = fillGo.AddComponent<Image>();
        _bioFill.raycastTarget = false;

        var textGo = new GameObject("BioText");
        var textRt = textGo.AddComponent<RectTransform>();
        textRt.SetParent(_bioRoot, false);
        textRt.anchorMin = new Vector2(0f, 0.5f);
        textRt.anchorMax = new Vector2(0f, 0.5f);
        textRt.pivot = new Vector2(1f, 0.5f);   // right-aligned so text can never overlap the bar
        textRt.sizeDelta = new Vector2(140f, 30f);
        // Because of the right pivot, the label's right edge sits 6 units left of the bar.
        textRt.anchoredPosition = new Vector2(-6f, 0f);
        _bioText = textGo.AddComponent<TextMeshProUGUI>();
        _bioText.font = TMP_Settings.defaultFontAsset;
        _bioText.fontSize = 18f;
        _bioText.alignment = TextAlignmentOptions.MidlineRight;
        _bioText.enableWordWrapping = false;
        _bioText.raycastTarget = false;

        _bioLastColor = default;
        _bioLastWidth = -1f;
        _bioLastText = "";

        // Starts hidden; only UpdateBioTool activates it.
        _bioRoot.gameObject.SetActive(false);
    }

    private void HideBioTool()
    {
        if (_bioRoot != null && _bioRoot.gameObject.activeSelf) _bioRoot.gameObject.SetActive(false);
    }

    private bool _bioTextColorSet;
    private Color _bioTextColor;

    /// <summary>
    /// The scanner in the agent's tool slot, looked up again only when that slot's item changes.
    /// </summary>
    private Gear.EnemyScanner GetToolScanner(PlayerAgent agent)
    {
        PlayerBackpack bp; BackpackItem bi;
        if (agent == null || !PlayerBackpackManager.TryGetBackpack(agent.Owner, out bp)
            || !bp.TryGetBackpackItem(InventorySlot.GearClass, out bi) || bi.Instance == null) { _bioHasCache = false; return null; }
        if (!_bioHasCache || bi.Instance.Pointer != _bioPtr)
        {
            _bioPtr = bi.Instance.Pointer; _bioHasCache = true;
            _bioScanner = bi.Instance.TryCast<Gear.EnemyScanner>();
        }
        return _bioScanner;
    }

    /// <summary>
    /// Progress is 1 when not recharging. While recharging it is the elapsed share of the
    /// modifier-adjusted duration. Example: duration 10 adjusted to 12, started at t=100, now
    /// t=106: 6 remain, progress 0.5. If the adjustment fails or the duration is 0, recharge
    /// progress is 0.
    /// </summary>
    private void UpdateBioTool(PlayerAgent agent)
    {
        // Gated on HideInMenus: when the HUD is hidden (menus/map), hide the bio bar too,
        // since it's a separate element from the ammo UI.
        if (!Plugin.BioToolEnabled.Value || _bioRoot == null) { HideBioTool(); return; }
        // With HideInMenus off, the bar stays visible whatever Gate reports.
        if (Plugin.HideInMenus.Value && GateCached() != null) { HideBioTool(); return; }
        var scanner = GetToolScanner(agent);
        if (scanner == null) { HideBioTool(); return; }

        bool recharging = false; float dur = 0f, start = 0f;
        // If a field read fails, its default is kept; failing to read m_recharging means not
        // recharging, which gives progress 1.
        try { recharging = scanner.m_recharging; dur = scanner.m_rechargeDuration; start = scanner.m_rechargeStartTime; } catch { }

        float adjustedDuration = -1f;
        try
        {
            var owner = scanner.Owner;
            if (owner != null && dur > 0f)
                adjustedDuration = AgentModifierManager.ApplyModifier(owner, AgentModifier.BioscanCooldown, dur);
        }
        catch { adjustedDuration = -1f; }

        float progress = 1f;
        if (recharging)
        {
            if (adjustedDuration > 0f)
            {
                float rem = (start + adjustedDuration) - Time.time;
                if (float.IsNaN(rem) || float.IsInfinity(rem)) rem = 0f;
                progress = Mathf.Clamp01(1f - (rem / adjustedDuration));
            }
            else progress = 0f;
        }
        // The 0.999 threshold absorbs float rounding near the end of the cooldown.
        bool ready = progress >= 0.999f;

        float op = Mathf.Clamp01(Plugin.BioToolOpacity.Value);
        // Configured sizes are floored at a width of 4 and a height of 8 units.
        float w = Mathf.Max(4f, Plugin.BioToolBarWidth.Value);
        float h = Mathf.Max(8f, Plugin.BioToolBarHeight.Value);
        if (w != _bioCfgW || h != _bioCfgH) { _bioRoot.sizeDelta = new Vector2(w, h); _bioCfgW = w; _bioCfgH = h; }
        // Offsets are negated because the bar hangs from the top-right corner, so positive values
        // move it left and down.
        float offX = -Plugin.BioToolOffsetX.Value, offY = -Plugin.BioToolOffsetY.Value;
        if (offX != _bioCfgX || offY != _bioCfgY) { _bioRoot.anchoredPosition = new Vector2(offX, offY); _bioCfgX = offX; _bioCfgY = offY; }
        // Fill height is the inner height times progress; for example, a height of 100 at 0.5
        // gives 49.
        float fw = Mathf.Max(0f, (h - 2f) * progress);
        // Changes of half a unit or less are skipped, to avoid rewriting the layout every frame.
        if (Mathf.Abs(fw - _bioLastWidth) > 0.5f) { _bioFill.rectTransform.sizeDelta = new Vector2(-2f, fw); _bioLastWidth = fw; }
        Color c = ready ? Parse(Plugin.BioToolReadyColor.Value, Color.white) : Parse(Plugin.BioToolCooldownColor.Value, Color.red);
        c.a *= op;
        if (c != _bioLastColor) { _bioFill.color = c; _bioLastColor = c; }
        float ba = 0.45f * op;
        if (ba != _bioBgAlpha) { var bc = _bioBg.color; bc.a = ba; _bioBg.color = bc; _bioBgAlpha = ba; }
        // Hiding the ready bar still updates the icon, which has its own hide-when-ready setting.
        if (ready && Plugin.BarHideWhenReady.Value) { HideBioTool(); UpdateScanIcon(progress, Mathf.Clamp01(Plugin.IconOpacity.Value)); return; }
        // A null ready text becomes empty, so it compares cleanly against _bioLastText.
        string txt = ready && Plugin.BioToolShowReady.Value ? (Plugin.BioToolReadyText.Value ?? "") : "";
        if (txt != _bioLastText) { _bioText.text = txt; _bioLastText = txt; }
        // The label always uses the ready color, scaled by the same opacity as the fill.
        Color tc = Parse(Plugin.BioToolReadyColor.Value, Color.white);
        tc.a *= op;
        if (!_bioTextColorSet || tc != _bioTextColor) { _bioText.color = tc; _bioTextColor = tc; _bioTextColorSet = true; }
        if (!_bioRoot.gameObject.activeSelf) _bioRoot.gameObject.SetActive(true);
        UpdateScanIcon(progress, Mathf.Clamp01(Plugin.IconOpacity.Value));
    }

    // -------- Solid scan icon (drain/fill) --------

    private static Sprite _scanSolidSprite, _scanOutlineSprite;
    private static bool _scanSpritesTried;
   

    /// <summary>
    /// Reads the whole resource, copies it into an Il2Cpp byte array for ImageConversion.LoadImage,
    /// and builds a sprite with a left-middle pivot. It returns null for a missing resource, failed
    /// decoding or any exception.
    /// </summary>
    private static Sprite LoadEmbeddedSprite(string name)
    {
        try
        {
            using (var s = typeof(Plugin).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var data = new byte[s.Length];
                s.Read(data, 0, data.Length);
                // The 2x2 size is only initial; LoadImage resizes the texture to the decoded
                // image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                var il2 = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(data.Length);
                for (int i = 0; i < data.Length; i++) il2[i] = data[i];
                if (!ImageConversion.LoadImage(tex, il2)) return null;
                tex.wrapMode = TextureWrapMode.Clamp;
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0f, 0.5f));
            }
        }
        catch (System.Exception ex) { Plugin.L.LogWarning("[BIOCOM] icon load failed (" + name + "): " + ex.Message); return null; }
    }

    /// <summary>
    /// Both sprites are loaded once, on the static flag, and both are required, or no icon is
    /// built. The icon is parented to _root, so it moves and scales with the ammo widget and is
    /// destroyed with it.
    /// </summary>
    private void BuildScanIcon()
    {
        if (_scanRoot != null) return;
        if (!_scanSpritesTried) { _scanSpritesTried = true; _scanSolidSprite = LoadEmbeddedSprite("HoloAmmo.scan_solid.png"); _scanOutlineSprite = LoadEmbeddedSprite("HoloAmmo.scan_outline.png"); }
        if (_scanSolidSprite == null || _scanOutlineSprite == null) return;
        _scanCfgScale = float.NaN; _scanCfgOffsetY = float.NaN; // force first config apply

        var go = new GameObject("ScanIcon");
        _scanRoot = go.AddComponent<RectTransform>();
        _scanRoot.SetParent(_root, false);
        _scanRoot.anchorMin = new Vector2(0f, 0.5f);
        _scanRoot.anchorMax = new Vector2(0f, 0.5f);
        // The pivot is at the top left, so IconOffsetY pushes the icon down from the root's
        // vertical middle.
        _scanRoot.pivot = new Vector2(0f, 1f);
        _scanRoot.sizeDelta = new Vector2(96f, 38f);
        _scanRoot.anchoredPosition = new Vector2(0f, -Plugin.IconOffsetY.Value);

        // Clip rect that masks the SOLID image to progress: width = 96 * progress.
        var clipGo = new GameObject("ScanClip");
        _scanClip = clipGo.AddComponent<RectTransform>();
        _scanClip.SetParent(_scanRoot, false);
        _scanClip.anchorMin = new Vector2(0f, 0f);
        _scanClip.anchorMax = new Vector2(0f, 1f);
        _scanClip.pivot = new Vector2(0f, 0.5f);
        _scanClip.offsetMin = Vector2.zero;
        _scanClip.offsetMax = new Vector2(0f, 0f);
        // The clip rect starts zero wide. RectMask2D hides the solid image outside it until
        // UpdateScanIcon widens it.
        _scanClip.sizeDelta = new Vector2(0f, 0f);
        clipGo.AddComponent<RectMask2D>();

        // Solid icon (masked): the clip rect reveals it as progress grows.
        var solidGo = new GameObject("ScanSolid");
        var sRt = solidGo.AddComponent<RectTransform>();
        sRt.SetParent(_scanClip, false);
        sRt.anchorMin = new Vector2(0f, 0.5f);
        sRt.anchorMax = new Vector2(0f, 0.5f);
        sRt.pivot = new Vector2(0f, 0.5f);
        sRt.sizeDelta = new Vector2(96f, 38f);
        sRt.anchoredPosition = Vector2.zero;
        _scanSolid = solidGo.AddComponent<Image>();
        _scanSolid.sprite = _scanSolidSprite;
        _scanSolid.raycastTarget = false;

        // Outline (no mask) drawn over the solid icon in its own colors.
        var outGo = new GameObject("ScanOutline");
        var oRt = outGo.AddComponent<RectTransform>();
        oRt.SetParent(_scanRoot, false);
        oRt.anchorMin = new Vector2(0f, 0.5f);
        oRt.anchorMax = new Vector2(0f, 0.5f);
        oRt.pivot = new Vector2(0f, 0.5f);
        oRt.sizeDelta = new Vector2(96f, 38f);
        oRt.anchoredPosition = Vector2.zero;
        _scanOutline = outGo.AddComponent<Image>();
        _scanOutline.sprite = _scanOutlineSprite;
        _scanOutline.color = Color.white;
        _scanOutline.raycastTarget = false;

        _scanLastColor = default; _scanLastWidth = -1f;
        go.SetActive(false);
    }

    private void HideScanIcon()
    {
        if (_scanRoot != null && _scanRoot.gameObject.activeSelf) _scanRoot.gameObject.SetActive(false);
    }

    // progress: 0 at cooldown start, 1 when ready. The solid icon (masked by progress)
    // is revealed left to right; the outline is always shown.
    private void UpdateScanIcon(float progress, float opacity)
    {
        // With the icon disabled, nothing is built and any existing icon is hidden.
        if (!Plugin.IconEnabled.Value) { HideScanIcon(); return; }
        BuildScanIcon();
        if (_scanRoot == null) return;

        // Scale is clamped to 0.3 to 2 and applied to localScale, not to the 96x38 layout sizes.
        float scale = Mathf.Clamp(Plugin.IconScale.Value, 0.3f, 2f);
        if (scale != _scanCfgScale) { _scanRoot.localScale = new Vector3(scale, scale, 1f); _scanCfgScale = scale; }
        float offY = -Plugin.IconOffsetY.Value;
        if (offY != _scanCfgOffsetY) { _scanRoot.anchoredPosition = new Vector2(0f, offY); _scanCfgOffsetY = offY; }

        bool ready = progress >= 0.999f;
        if (ready && Plugin.IconHideWhenReady.Value) { _scanRoot.gameObject.SetActive(false); return; }

        Color c = ready ? Parse(Plugin.IconReadyColor.Value, Color.white)
                        : Parse(Plugin.IconCooldownColor.Value, Color.red);
        c.a *= opacity;
        // The revealed width is linear in progress: 0.25 reveals 24 of 96 units.
        float w = 96f * Mathf.Clamp01(progress);
        // Changes of 0.4 units or less are skipped, so the mask isn't rewritten every frame.
        if (Mathf.Abs(w - _scanLastWidth) > 0.4f) { _scanClip.sizeDelta = new Vector2(w, 0f); _scanLastWidth = w; }
        if (c != _scanLastColor) { _scanSolid.color = c; _scanLastColor = c; }
        if (!_scanRoot.gameObject.activeSelf) _scanRoot.gameObject.SetActive(true);
    }

    /// <summary>
    /// Straight-line world distance from the camera to the item.
    /// </summary>
    private static float Distance(Camera cam, ItemEquippable item)
    {
        return Vector3.Distance(cam.transform.position, item.transform.position);
    }

    // Distance compensation: scale by the ratio of reference to actual view height at
    // the item, so the screen-space widget grows and shrinks like an object there.
    //
    // Reference geometry: at ReferenceDistance with ReferenceFov, the camera's vertical
    // FOV reference window is h0 = 2*d0*tan(θ0/2). At an arbitrary (d, θ), h = 2*d*tan(θ/2).
    // We scale by the ratio h0/h = [d0*tan(θ0/2)] / [d*tan(θ/2)], then multiply by the
    // ADS factor (AdsScale) while aiming down sights, then clamp.
    private void ApplyScale(Camera cam, ItemEquippable item)
    {
        // Example: reference distance 1 at 60 degrees and an item 2 away at 60 degrees give s =
        // 0.5. Aiming with AdsScale 1.2 makes 0.6, then WidgetScale applies and the result is
        // clamped to MinScale and MaxScale.
        float s = 1f;
        if (Plugin.FollowFov.Value)
        {
            // Distance is floored at 0.05 and FOV at 1 degree, so h never reaches zero and the
            // division stays finite.
            float d = Mathf.Max(0.05f, Distance(cam, item));
            float fov = Mathf.Max(1f, cam.fieldOfView);
            float halfTheta0 = Plugin.ReferenceFov.Value * 0.5f * Mathf.Deg2Rad;
            float halfTheta = fov * 0.5f * Mathf.Deg2Rad;
            float h0 = Plugin.ReferenceDistance.Value * Mathf.Tan(halfTheta0);
            float h = d * Mathf.Tan(halfTheta);
            s = h0 / h;
        }
        // Adjust on ads
        float ads = AdsBlend(cam);
        // Because ads is 0 or 1, this multiplies by either 1 or AdsScale.
        if (ads > 0f) s *= Mathf.Lerp(1f, Plugin.AdsScale.Value, ads);
        // Global manual control after FOV/ADS math so WidgetScale can shrink/grow
        // independently of magnification.
        s *= Plugin.WidgetScale.Value;
        _targetScale = Mathf.Clamp(s, Plugin.MinScale.Value, Plugin.MaxScale.Value); // Hard cap on extremes
    }

    // Project the ammo indicator's world position to Canvas-local space, using
    // Camera.main or else the first available camera.
    // Both Offset and ScreenOffset apply here as the main gameplay placement.
    private bool Position(ItemEquippable item, out Camera cam)
    {
        // Falls back to the first active camera; with none, nothing is positioned.
        cam = Camera.main;
        if (cam == null)
        {
            var all = Camera.allCameras;
            if (all != null && all.Length > 0) cam = all[0];
        }
        if (cam == null) return false;

        // Offsets are in the item's local space, so the anchor point moves and rotates with the
        // weapon.
        Vector3 worldPoint = item.transform.TransformPoint(
            new Vector3(Plugin.OffsetX.Value, Plugin.OffsetY.Value, Plugin.OffsetZ.Value));
        Vector3 sp = cam.WorldToScreenPoint(worldPoint);
        // z is the depth in front of the camera; points behind it or closer than 0.05 are
        // rejected.
        if (sp.z <= 0.05f) return false; // behind/too-near camera
        Vector2 sp2 = new Vector2(sp.x + Plugin.ScreenOffsetX.Value,
                                  sp.y + Plugin.ScreenOffsetY.Value);

        // While aiming, blend the screen point toward the configured ADS viewport
        // position by the ADS blend factor, before the conversion to canvas space
        // so it flows into _targetPos.
        float blend = AdsBlend(cam);
        if (blend > 0f)
        {
            // The aiming target is a screen fraction plus a pixel offset; for example,
            // AdsViewportX 0.6 on a 1920-wide screen gives 1152 plus AdsOffsetX.
            var adsVec = new Vector2(
                (Screen.width * Plugin.AdsViewportX.Value) + Plugin.AdsOffsetX.Value,
                (Screen.height * Plugin.AdsViewportY.Value) + Plugin.AdsOffsetY.Value);
            sp2 = Vector2.Lerp(sp2, adsVec, blend);
        }

        Vector2 local;
        // Passes a null camera, as screen-space overlay canvases require; a failed conversion
        // leaves _targetPos unchanged.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, sp2, null, out local))
            return false;

        _targetPos = local;
        return true;
    }
}
