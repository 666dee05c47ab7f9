/*
 * Sets up the ammo readout add-on. Load binds every setting to the BepInEx config file and patches
 * PlayerGuiLayer.SetVisible, so the game's HUD visibility is copied into a static flag on
 * HoloAmmoBehaviour. It then adds that behaviour as a component. The config entries are static
 * fields on Plugin, and the behaviour reads them from there. Binding happens before the component
 * is added, so every entry is already assigned when the behaviour's code first runs.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace HoloAmmo
{
    /// <summary>
    /// Harmony targets PlayerGuiLayer.SetVisible by name. A postfix runs after the game's method
    /// has finished, so it sees the same visible argument the HUD itself was given.
    /// </summary>
    [HarmonyPatch(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.SetVisible))]
    internal static class HudVisibilityPatch
    {
        [HarmonyPostfix]
        private static void Postfix(bool visible)
        {
            // Only the argument of the latest call is kept; every show or hide of the game HUD
            // overwrites it.
            HoloAmmoBehaviour.HudVisible = visible;
            // Logging is wrapped in an empty catch so a logging failure cannot throw back into the
            // game's SetVisible call. This line logs every call at debug level, whatever the
            // DebugLog setting is.
            try { Plugin.L.LogDebug("[BIOCOM] PlayerGuiLayer.SetVisible(" + visible + ")"); } catch { }
        }
    }

    /// <summary>
    /// The GUID constant is both the BepInEx plugin id and, in Load, the Harmony instance id.
    /// </summary>
    [BepInPlugin(GUID, "Advanced BIOCOM", "1.2.0")]
    public class Plugin : BasePlugin
    {
        public const string GUID = "AdvancedBIOCOM";
        /// <summary>
        /// L is assigned from the plugin's own log at the start of Load, so the log calls further
        /// down in Load can use it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource L;

        /// <summary>
        /// Several of these share the key name "Enabled" with other entries. That works only
        /// because Config.Bind keys are unique per section, not per file.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, ShowClip, ShowReserve, ShowBars, HideInMenus, FollowFov, HotReload, EmpEnabled, EmpIgnore;
        /// <summary>
        /// Instance is set once, in Load, to the single loaded plugin object.
        /// </summary>
        internal static Plugin Instance;

        // position
        internal static ConfigEntry<float> OffsetX, OffsetY, OffsetZ, ScreenOffsetX, ScreenOffsetY;
        internal static ConfigEntry<float> WidgetScale, ClipFontSize, ReserveFontSize;
        internal static ConfigEntry<int> BarCount;
        internal static ConfigEntry<float> BarWidth, BarGap, BarHeight, ReserveOffsetY;
        internal static ConfigEntry<string> ClipColor, ReserveColor, LowColor;
        internal static ConfigEntry<int> LowPercent;
        internal static ConfigEntry<float> Opacity, OutlineWidth;
        /// <summary>
        /// These entries have no acceptable-value range, so any float written in the file is
        /// accepted as is.
        /// </summary>
        internal static ConfigEntry<float> ReferenceDistance, ReferenceFov, MinScale, MaxScale;
        internal static ConfigEntry<float> AdsFovThreshold, AdsViewportX, AdsViewportY, AdsOffsetX, AdsOffsetY, AdsScale;
        internal static ConfigEntry<float> SmoothSpeed;
        internal static ConfigEntry<bool> DebugLog;

        // bio tracker (tool bar)
        internal static ConfigEntry<bool> BioToolEnabled, BioToolShowReady;
        internal static ConfigEntry<string> BioToolReadyText;
        internal static ConfigEntry<float> BioToolBarWidth, BioToolBarHeight, BioToolOffsetX, BioToolOffsetY;
        internal static ConfigEntry<string> BioToolCooldownColor, BioToolReadyColor;
        internal static ConfigEntry<float> BioToolOpacity;

        // bio icon
        internal static ConfigEntry<bool> IconEnabled, BarHideWhenReady, IconHideWhenReady;
        internal static ConfigEntry<float> IconScale, IconOffsetY, IconOpacity;
        internal static ConfigEntry<string> IconCooldownColor, IconReadyColor;

        /// <summary>
        /// The order of steps matters. The logger and config are set up first, then the HUD patch,
        /// and only then is the behaviour component added.
        /// </summary>
        public override void Load()
        {
            L = Log;
            Instance = this;

            // Config.Bind returns the value already saved in the file for this section and key, or
            // writes the default when the key is absent. The descriptions carry Chinese and
            // English text separated by a newline.
            Enabled      = Config.Bind("1-General", "Enabled",      true, "总开关。\nMaster switch.");
            HideInMenus  = Config.Bind("1-General", "HideInMenus",  true, "打开地图/ESC 菜单/结束时隐藏。\nHide while the map, menu or end screen is open.");
            FollowFov    = Config.Bind("1-General", "FollowFov",    true, "整体随距离和 FOV 缩放（开镜会放大）。\nScale with distance and FOV.");
            HotReload    = Config.Bind("1-General", "HotReload",    true, "改完 cfg 存盘后立即生效，不用重启游戏（每秒检查一次）。\nReload the config live: saved edits apply within a second, no restart.");

            ShowClip     = Config.Bind("2-Content", "ShowClip",     true, "显示弹匣数字。\nShow magazine count.");
            ShowReserve  = Config.Bind("2-Content", "ShowReserve",  true, "显示备弹数字。\nShow reserve count.");
            ShowBars     = Config.Bind("2-Content", "ShowBars",     true, "显示分段弹药条。\nShow segmented ammo bars.");
            // A ConfigDescription with AcceptableValueRange limits the entry to 0 to 12. Entries
            // bound with a plain string description, such as the font sizes below, have no such
            // limit.
            BarCount     = Config.Bind("2-Content", "BarCount",     4,    new ConfigDescription("弹药条段数（0 = 不画）。\nNumber of ammo bars (0 = none).", new AcceptableValueRange<int>(0, 12)));

            WidgetScale  = Config.Bind("3-Size", "WidgetScale",     1.0f, new ConfigDescription("整体大小倍率，微调时优先改这个。\nOverall size multiplier; the easiest knob for sizing.", new AcceptableValueRange<float>(0.3f, 3.0f)));
            ClipFontSize = Config.Bind("3-Size", "ClipFontSize",    46f,  "弹匣数字字号。\nClip font size.");
            ReserveFontSize = Config.Bind("3-Size", "ReserveFontSize", 26f, "备弹数字字号。\nReserve font size.");
            BarWidth     = Config.Bind("3-Size", "BarWidth",        5f,   "弹药条每段宽度。\nBar width.");
            BarGap       = Config.Bind("3-Size", "BarGap",          6f,   "弹药条段间距。\nGap between bars.");
            BarHeight    = Config.Bind("3-Size", "BarHeight",       38f,  "弹药条高度。\nBar height.");
            ReserveOffsetY = Config.Bind("3-Size", "ReserveOffsetY", -48f, "备弹相对弹匣数字的纵向偏移。\nReserve Y offset from the clip number.");

            // These three offsets are described as metres in the weapon's local axes. The screen
            // offsets below are pixels.
            OffsetX      = Config.Bind("4-Position", "OffsetX",      -0.02f, "武器局部 X 偏移（米）。往枪身方向调大。\nWeapon-local X offset (m).");
            OffsetY      = Config.Bind("4-Position", "OffsetY",      0.02f,  "武器局部 Y 偏移（米）。往上调大。\nWeapon-local Y offset (m).");
            OffsetZ      = Config.Bind("4-Position", "OffsetZ",      0.15f,  "武器局部 Z 偏移（米）。往远处调大。\nWeapon-local Z offset (m).");
            ScreenOffsetX = Config.Bind("4-Position", "ScreenOffsetX", 0f,    "屏幕像素微调 X（腰射）。\nScreen-space X offset in pixels (hip fire).");
            ScreenOffsetY = Config.Bind("4-Position", "ScreenOffsetY", 0f,    "屏幕像素微调 Y（腰射）。\nScreen-space Y offset in pixels (hip fire).");

            // Colours are stored as plain strings, and the only stated format is #RRGGBB. Nothing
            // here checks a value typed into the file.
            ClipColor    = Config.Bind("5-Style", "ClipColor",    "#FFFFFF", "弹匣数字颜色（#RRGGBB）。\nClip colour (#RRGGBB).");
            ReserveColor = Config.Bind("5-Style", "ReserveColor", "#D0D0D0", "备弹数字颜色。\nReserve colour.");
            LowColor     = Config.Bind("5-Style", "LowColor",     "#FF4A3D", "低弹时的颜色。\nLow-ammo colour.");
            // The range keeps LowPercent between 0 and 100.
            LowPercent   = Config.Bind("5-Style", "LowPercent",   25, new ConfigDescription("弹匣剩余百分比 ≤ 该值时变红。\nTurns red when the magazine is at or below this percentage.", new AcceptableValueRange<int>(0, 100)));
            Opacity      = Config.Bind("5-Style", "Opacity",      0.85f, new ConfigDescription("整体不透明度（1 = 完全不透明）。\nOverall opacity (1 = fully opaque).", new AcceptableValueRange<float>(0.1f, 1.0f)));
            OutlineWidth = Config.Bind("5-Style", "OutlineWidth", 0.15f, new ConfigDescription("文字描边宽度（0 = 关闭）。\nText outline width (0 = off).", new AcceptableValueRange<float>(0f, 1f)));

            ReferenceDistance = Config.Bind("6-Scaling", "ReferenceDistance", 0.55f, "缩放参考距离（米）。\nReference distance (m).");
            ReferenceFov      = Config.Bind("6-Scaling", "ReferenceFov",      60f,   "缩放参考 FOV。\nReference FOV.");
            MinScale          = Config.Bind("6-Scaling", "MinScale",          0.35f, "最小缩放。\nMinimum scale.");
            MaxScale          = Config.Bind("6-Scaling", "MaxScale",          2.2f,  "最大缩放。\nMaximum scale.");
            SmoothSpeed       = Config.Bind("6-Scaling", "SmoothSpeed",       14f,   "位置/缩放平滑速度，越大越跟手（8 更飘，20 几乎无延迟）。\nSmoothing speed; higher follows faster.");

            // The field is AdsFovThreshold, but the viewport keys in the file are "ViewportX" and
            // "ViewportY", not the field names. A user editing the cfg must use those key names.
            AdsFovThreshold = Config.Bind("7-ADS", "AdsFovThreshold", 55f,   "FOV 低于该值判定为开镜。\nFOV below which aiming down sights is detected.");
            AdsViewportX    = Config.Bind("7-ADS", "ViewportX",      0.3f,  new ConfigDescription("开镜时 UI 的横向位置（屏宽百分比，0=最左）。\nADS anchor as a fraction of screen width.", new AcceptableValueRange<float>(0f, 1f)));
            AdsViewportY    = Config.Bind("7-ADS", "ViewportY",      0.17f, new ConfigDescription("开镜时 UI 的纵向位置（屏高百分比，0=最下）。\nADS anchor as a fraction of screen height.", new AcceptableValueRange<float>(0f, 1f)));
            AdsOffsetX      = Config.Bind("7-ADS", "AdsOffsetX",     0f,   "开镜位置额外的像素偏移 X。\nExtra ADS pixel offset X.");
            AdsOffsetY      = Config.Bind("7-ADS", "AdsOffsetY",     0f,   "开镜位置额外的像素偏移 Y。\nExtra ADS pixel offset Y.");
            AdsScale        = Config.Bind("7-ADS", "AdsScale",       0.85f, "开镜时的额外缩放倍率。\nExtra scale multiplier while aiming.");

            // "Enabled" in section 8-EMP is a separate entry from "Enabled" in 1-General.
            EmpEnabled = Config.Bind("8-EMP", "Enabled",     true,  "检测 EMP MOD 的压制状态。\nDetect the EMP mod's suppression state.");
            EmpIgnore  = Config.Bind("8-EMP", "IgnoreEMP",   false, "true = EMP 期间仍然显示本 UI；false = 跟随游戏一起被禁用（默认）。\ntrue = keep this UI visible during EMP; false = hide it like the rest of the HUD (default).");

            // bio tracker bar
            BioToolEnabled   = Config.Bind("10-BioBar", "BarEnabled",        true,   "在工具栏 BIO 行左侧显示竖向充能条（仅手持枪械时）。\nShow the bio tracker charge bar while holding a gun.");
            BioToolShowReady = Config.Bind("10-BioBar", "ShowReadyText",     true,   "就绪时显示 READY。\nShow the READY label when charged.");
            BioToolReadyText = Config.Bind("10-BioBar", "ReadyText",         "READY", "就绪文字。\nReady label.");
            // The range keeps the bar's width between 4 and 300 pixels. Its height, bound next, is
            // kept between 8 and 120.
            BioToolBarWidth  = Config.Bind("10-BioBar", "Thickness",         8f,  new ConfigDescription("充能条宽度（像素）。\nBar width (px).", new AcceptableValueRange<float>(4f, 300f)));
            BioToolBarHeight = Config.Bind("10-BioBar", "Length",            34f,  new ConfigDescription("充能条高度（像素）。\nBar height (px).", new AcceptableValueRange<float>(8f, 120f)));
            // By the descriptions, the bar is measured from the right and top screen edges. This
            // differs from the weapon-local offsets in 4-Position.
            BioToolOffsetX   = Config.Bind("10-BioBar", "OffsetX",           215f,  "距屏幕右边缘的距离（像素）。\nDistance from the right screen edge (px).");
            BioToolOffsetY   = Config.Bind("10-BioBar", "OffsetY",           186f,  "距屏幕上边缘的距离（像素）。\nDistance from the top screen edge (px).");
            BioToolCooldownColor = Config.Bind("10-BioBar", "CooldownColor", "#FF4A3D", "充能中颜色。\nCharging colour.");
            BioToolReadyColor    = Config.Bind("10-BioBar", "ReadyColor",    "#FFFFFF", "就绪颜色。\nReady colour.");
            BioToolOpacity       = Config.Bind("10-BioBar", "Opacity",       0.65f, new ConfigDescription("竖条不透明度（独立于弹药 UI）。\nBar opacity (independent of the ammo UI).", new AcceptableValueRange<float>(0.1f, 1.0f)));

            // bio icon under ammo readout
            IconEnabled      = Config.Bind("10-BioIcon", "IconEnabled",   true,  "在弹药读数下方显示 BIO 充能图标（左→右填充）。\nShow the bio charge icon under the ammo readout.");
            IconScale        = Config.Bind("10-BioIcon", "IconScale",     1.0f,  new ConfigDescription("图标缩放。\nIcon scale.", new AcceptableValueRange<float>(0.3f, 2.0f)));
            IconOffsetY      = Config.Bind("10-BioIcon", "IconOffsetY",   70f,   "图标相对弹药读数的下移量（像素）。\nDownward offset of the icon (px).");
            IconOpacity      = Config.Bind("10-BioIcon", "Opacity",       0.65f, new ConfigDescription("图标不透明度（独立于弹药 UI）。\nIcon opacity (independent of the ammo UI).", new AcceptableValueRange<float>(0.1f, 1.0f)));
            // Icon and bar each have their own HideWhenReady entry, so one can hide when charged
            // while the other stays.
            IconHideWhenReady = Config.Bind("10-BioIcon", "HideWhenReady", false, "冷却结束后隐藏图标（只显示未就绪状态）。\nHide the icon once charged.");
            IconCooldownColor = Config.Bind("10-BioIcon", "CooldownColor", "#FF4A3D", "图标冷却中颜色。\nIcon charging colour.");
            IconReadyColor    = Config.Bind("10-BioIcon", "ReadyColor",    "#FFFFFF", "图标就绪颜色。\nIcon ready colour.");

            // Although it is bound after the icon entries, this key lands in the 10-BioBar section
            // next to the other bar settings.
            BarHideWhenReady   = Config.Bind("10-BioBar", "HideWhenReady",     false, "冷却结束后隐藏竖条与 READY。\nHide the bar once charged.");

            // The field is DebugLog, but the key in the file is "LogEveryTwoSeconds".
            DebugLog = Config.Bind("9-Debug", "LogEveryTwoSeconds", false, "每两秒把状态打到日志（排查用，平时关掉）。\nLog state every two seconds (debugging only).");

            // A failed patch is caught and logged as a warning, so Load still reaches
            // AddComponent. In that case this code never writes HudVisibilityPatch's flag.
            try
            {
                // PatchAll with a type argument applies only the patches declared on
                // HudVisibilityPatch, not every patch class in the assembly.
                new Harmony(GUID).PatchAll(typeof(HudVisibilityPatch));
                L.LogInfo("[BIOCOM] Harmony patch applied (PlayerGuiLayer.SetVisible).");
            }
            catch (System.Exception ex)
            {
                L.LogWarning("[BIOCOM] Harmony patch failed: " + ex.Message);
            }

            L.LogInfo("[BIOCOM] v1.2.0 loaded.");
            // AddComponent is the last step, so HoloAmmoBehaviour is created only after every
            // config entry above has been bound.
            AddComponent<HoloAmmoBehaviour>();
        }
    }
}
