/*
 * Entry point for the plugin: BepInEx calls Load once, which records the logger and the plugin
 * instance, binds every tunable setting into the static ConfigEntry fields below, applies the
 * Harmony patch classes, prepares the trajectory and shadow helpers, and finally attaches
 * HoloAmmoBehaviour. Other code reads settings only through these static fields, so each field
 * stays null until its Bind line has run, and all of them have run by the time the behaviour is
 * added. The settings are grouped by numbered section, and each ConfigEntry is tied to one
 * section/key pair in the config file.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Il2CppSystem.Collections.Generic;

namespace HoloAmmo {
    /// <summary>
    /// The version comes from BuildInfo, which the log line at the end of Load reads too.
    /// </summary>
    [BepInPlugin(GUID, "Advanced BIOCOM", BuildInfo.Version)]
    public class Plugin : BasePlugin {
        /// <summary>
        /// The same identifier serves as the BepInEx plugin id and as the Harmony instance id in
        /// Load, so every patch this plugin applies is registered under it.
        /// </summary>
        public const string GUID = "AdvancedBIOCOM";
        /// <summary>
        /// Set as the first step of Load so that every later line, including the Harmony try/catch,
        /// can log through it; it stays null before Load runs.
        /// </summary>
        internal static ManualLogSource L;
        /// <summary>
        /// These booleans come from different sections: the first seven from 1-General and
        /// 2-Content, the last two from 8-EMP. The field names do not always match the config keys;
        /// EmpEnabled is stored under the key "Enabled".
        /// </summary>
        internal static ConfigEntry<bool> Enabled, ShowClip, ShowReserve, ShowBars, HideInMenus, FollowFov, HotReload, EmpEnabled, EmpIgnore;
        /// <summary>
        /// Assigned right after the logger, before any setting is bound, so code that reaches the
        /// plugin through this field already finds it during binding.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Position, screen offset and size settings for the ammo readout. Only WidgetScale carries
        /// a range; the other entries here are stored exactly as the user types them.
        /// </summary>
        internal static ConfigEntry<float> OffsetX, OffsetY, OffsetZ, ScreenOffsetX, ScreenOffsetY, WidgetScale,
            ClipFontSize, ReserveFontSize, BarWidth, BarGap, BarHeight, ReserveOffsetY;
        /// <summary>
        /// Limited to 0..12 by its AcceptableValueRange. Its description treats 0 as drawing no
        /// bars.
        /// </summary>
        internal static ConfigEntry<int> BarCount;
        /// <summary>
        /// Colour strings kept as raw text in the #RRGGBB form the descriptions ask for. Nothing in
        /// this file parses or checks them.
        /// </summary>
        internal static ConfigEntry<string> ClipColor, ReserveColor, LowColor;
        /// <summary>
        /// Percentage threshold limited to 0..100.
        /// </summary>
        internal static ConfigEntry<int> LowPercent;
        /// <summary>
        /// Opacity, outline width and the distance/FOV reference values that drive readout scaling.
        /// MinScale and MaxScale have no range, so nothing here keeps MinScale at or below
        /// MaxScale.
        /// </summary>
        internal static ConfigEntry<float> Opacity, OutlineWidth, ReferenceDistance, ReferenceFov, MinScale, MaxScale;
        /// <summary>
        /// SmoothSpeed is declared with the ADS fields but is bound under section 6-Scaling.
        /// AdsViewportX and AdsViewportY are stored under the keys "ViewportX" and "ViewportY".
        /// </summary>
        internal static ConfigEntry<float> AdsFovThreshold, AdsViewportX, AdsViewportY, AdsOffsetX, AdsOffsetY, AdsScale, SmoothSpeed;
        /// <summary>
        /// Bound under 9-Debug with the key "LogEveryTwoSeconds", not under its field name.
        /// </summary>
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Switches for the bio tracker bar. BioToolEnabled is stored under the key "BarEnabled" in
        /// 10-BioBar.
        /// </summary>
        internal static ConfigEntry<bool> BioToolEnabled, BioToolShowReady;
        internal static ConfigEntry<string> BioToolReadyText, BioToolCooldownColor, BioToolReadyColor;
        /// <summary>
        /// BioToolBarWidth and BioToolBarHeight are stored under the keys "Thickness" and "Length".
        /// The two offsets are measured from the right and top screen edges.
        /// </summary>
        internal static ConfigEntry<float> BioToolBarWidth, BioToolBarHeight, BioToolOffsetX, BioToolOffsetY, BioToolOpacity;
        internal static ConfigEntry<bool> IconEnabled;
        /// <summary>
        /// Icon settings belong to a separate section, 10-BioIcon, so they are tuned independently
        /// of the bar.
        /// </summary>
        internal static ConfigEntry<float> IconScale, IconOffsetY, IconOpacity;

        /// <summary>
        /// These two flags share a key name, "HideWhenReady", but sit in different sections
        /// (10-BioBar and 10-BioIcon), so they remain separate entries.
        /// </summary>
        internal static ConfigEntry<bool> BarHideWhenReady, IconHideWhenReady;
        /// <summary>
        /// Icon colours use the key names "CooldownColor" and "ReadyColor", the same names the bar
        /// uses. They stay distinct because the section differs.
        /// </summary>
        internal static ConfigEntry<string> IconCooldownColor, IconReadyColor;

        /// <summary>
        /// Trajectory switches, all in 11-Trajectory. ThrowArcDebug is stored under "DebugLog",
        /// ThrowArcProfile under "ProfileLog" and ThrowArcLite under "LiteMode".
        /// </summary>
        internal static ConfigEntry<bool> ThrowArcEnabled, ThrowArcDebug, ThrowArcEnemyHighlight, ThrowArcProfile, ThrowArcLite;
        /// <summary>
        /// Every float in this group is bound with a range. ThrowArcSmooth uses the key "Smoothing"
        /// and ThrowArcHitRadius uses "HitRadius".
        /// </summary>
        internal static ConfigEntry<float> ThrowArcOpacity, ThrowArcWidth, ThrowArcDashRepeat, ThrowArcRingScale, ThrowArcRayStep, ThrowArcSmooth, ThrowArcUpdateHz, ThrowArcHitRadius;
        /// <summary>
        /// Keyword list for the glue grenade, held as a single string. Its description gives | as
        /// the separator and says matching is case-sensitive.
        /// </summary>
        internal static ConfigEntry<string> ThrowArcEnemyColor, ThrowArcGlueKeywords;

        /// <summary>
        /// Weakspot switches in 13-Weakspot. WeakspotEnabled is the only one that defaults to true
        /// in its description's words as "off by default"; its Bind call sets false.
        /// </summary>
        internal static ConfigEntry<bool> WeakspotEnabled, WeakspotDebug, WeakspotPerfLog, WeakspotSelfTest, WeakspotIgnoreDepth;
        internal static ConfigEntry<string> WeakspotColor, WeakspotColorDamaged, WeakspotColorMid;
        /// <summary>
        /// Threshold, timing and look settings for the weakspot rings. Every float in this group is
        /// bound with a range.
        /// </summary>
        internal static ConfigEntry<float> WeakspotMidAt, WeakspotStageHold, WeakspotPulseHz, WeakspotCriticalBoost,
            WeakspotBrightness, WeakspotPulseDepth, WeakspotLowAt, WeakspotThickness, WeakspotEmission,
            WeakspotAlbedoScale, WeakspotFadeStart, WeakspotRadiusScale, WeakspotMaxDistance;
        /// <summary>
        /// Two |-separated keyword strings. The boss filter describes itself as case-insensitive,
        /// and an empty value means no filter.
        /// </summary>
        internal static ConfigEntry<string> WeakspotKeywords, WeakspotBossKeywords;

        /// <summary>
        /// Shadow shell settings are bound in section "12-Shadow", even though they appear after
        /// the section 13 entries in Load.
        /// </summary>
        internal static ConfigEntry<bool> ShadowEnabled;
        internal static ConfigEntry<string> ShadowColor;
        /// <summary>
        /// ShadowScale is held to 1..1.15, so the shell can never be smaller than the body or more
        /// than 15% larger.
        /// </summary>
        internal static ConfigEntry<float> ShadowEmission, ShadowScale;
        internal static ConfigEntry<bool> ShadowDebug;
        /// <summary>
        /// A value of 0 for ShadowMaxDistance means no distance limit, as its description states.
        /// </summary>
        internal static ConfigEntry<float> ShadowMaxDistance, ShadowAlbedoScale;
        /// <summary>
        /// The glow colour is a separate entry from ShadowColor, so a black base can still glow.
        /// The Emission description notes that a black colour multiplied by emission stays black.
        /// </summary>
        internal static ConfigEntry<string> ShadowGlowColor;

        /// <summary>
        /// Called once by the BepInEx IL2CPP chainloader. The steps must stay in this order: logger
        /// and instance first, then all settings, then patches and helpers, and the behaviour last.
        /// </summary>
        public override void Load() {
            // Log is the ManualLogSource that BasePlugin supplies for this plugin.
            L = Log;
            Instance = this;
            // Config.Bind reads the saved value for this section/key pair if one exists; otherwise
            // it writes the default. Changing a section or key string makes a new entry, so a
            // user's earlier value for the old name is no longer read.
            Enabled        = Config.Bind("1-General", "Enabled", true, "总开关。\nMaster switch.");
            HideInMenus    = Config.Bind("1-General", "HideInMenus", true,
                "打开地图/ESC 菜单/结束时隐藏。\nHide while the map, menu or end screen is open.");
            FollowFov      = Config.Bind("1-General", "FollowFov", true,
                "整体随距离和 FOV 缩放（开镜会放大）。\nScale with distance and FOV.");

            // The description promises live reloading once a second, but this line only declares
            // the switch; the reload loop itself does not run here.
            HotReload      = Config.Bind("1-General", "HotReload", true,
                "改完 cfg 存盘后立即生效，不用重启游戏（每秒检查一次）。\nReload the config live: saved edits apply within a second, no restart.");

            ShowClip       = Config.Bind("2-Content", "ShowClip", true, "显示弹匣数字。\nShow magazine count.");
            ShowReserve    = Config.Bind("2-Content", "ShowReserve", true, "显示备弹数字。\nShow reserve count.");
            ShowBars       = Config.Bind("2-Content", "ShowBars", true, "显示分段弹药条。\nShow segmented ammo bars.");
            // ConfigDescription with AcceptableValueRange makes BepInEx clamp the entry. A saved
            // 20 reads back as 12, and a saved -1 reads back as 0.
            BarCount       = Config.Bind("2-Content", "BarCount", 4, new ConfigDescription(
                "弹药条段数（0 = 不画）。\nNumber of ammo bars (0 = none).", new AcceptableValueRange<int>(0, 12)));

            // Clamped to 0.3..3: a value of 5 typed into the file is used as 3, and 0.1 is used as
            // 0.3.
            WidgetScale    = Config.Bind("3-Size", "WidgetScale", 1f, new ConfigDescription(
                "整体大小倍率，微调时优先改这个。\nOverall size multiplier; the easiest knob for sizing.",
                new AcceptableValueRange<float>(0.3f, 3f)));
            // Font sizes and bar dimensions have no range here, so zero or negative values are
            // passed through to whatever reads them.
            ClipFontSize   = Config.Bind("3-Size", "ClipFontSize", 46f, "弹匣数字字号。\nClip font size.");
            ReserveFontSize= Config.Bind("3-Size", "ReserveFontSize", 26f, "备弹数字字号。\nReserve font size.");
            BarWidth       = Config.Bind("3-Size", "BarWidth", 5f, "弹药条每段宽度。\nBar width.");
            BarGap         = Config.Bind("3-Size", "BarGap", 6f, "弹药条段间距。\nGap between bars.");
            BarHeight      = Config.Bind("3-Size", "BarHeight", 38f, "弹药条高度。\nBar height.");
            ReserveOffsetY = Config.Bind("3-Size", "ReserveOffsetY", -48f,
                "备弹相对弹匣数字的纵向偏移。\nReserve Y offset from the clip number.");

            // These three offsets are in metres in the weapon's local space, according to their
            // descriptions; the defaults move the readout 2 cm left, 2 cm up and 15 cm forward.
            OffsetX        = Config.Bind("4-Position", "OffsetX", -0.02f,
                "武器局部 X 偏移（米）。往枪身方向调大。\nWeapon-local X offset (m).");
            OffsetY        = Config.Bind("4-Position", "OffsetY", 0.02f,
                "武器局部 Y 偏移（米）。往上调大。\nWeapon-local Y offset (m).");
            OffsetZ        = Config.Bind("4-Position", "OffsetZ", 0.15f,
                "武器局部 Z 偏移（米）。往远处调大。\nWeapon-local Z offset (m).");
            // Pixel offsets for hip fire only. ADS uses its own AdsOffsetX and AdsOffsetY further
            // down.
            ScreenOffsetX  = Config.Bind("4-Position", "ScreenOffsetX", 0f,
                "屏幕像素微调 X（腰射）。\nScreen-space X offset in pixels (hip fire).");
            ScreenOffsetY  = Config.Bind("4-Position", "ScreenOffsetY", 0f,
                "屏幕像素微调 Y（腰射）。\nScreen-space Y offset in pixels (hip fire).");

            // Defaults use #RRGGBB text. A value that is not valid hex is still stored as typed,
            // because string entries have no validator here.
            ClipColor      = Config.Bind("5-Style", "ClipColor", "#FFFFFF", "弹匣数字颜色（#RRGGBB）。\nClip colour (#RRGGBB).");
            ReserveColor   = Config.Bind("5-Style", "ReserveColor", "#D0D0D0", "备弹数字颜色。\nReserve colour.");
            LowColor       = Config.Bind("5-Style", "LowColor", "#FF4A3D", "低弹时的颜色。\nLow-ammo colour.");
            // Integer clamp 0..100. Per the description, 0 turns the readout red only on an empty
            // magazine and 100 keeps it red at all times.
            LowPercent     = Config.Bind("5-Style", "LowPercent", 25, new ConfigDescription(
                "弹匣剩余百分比 ≤ 该值时变红。\nTurns red when the magazine is at or below this percentage.",
                new AcceptableValueRange<int>(0, 100)));
            // Clamped to 0.1..1, so the readout can never be made fully transparent through this
            // setting.
            Opacity        = Config.Bind("5-Style", "Opacity", 0.85f, new ConfigDescription(
                "整体不透明度（1 = 完全不透明）。\nOverall opacity (1 = fully opaque).",
                new AcceptableValueRange<float>(0.1f, 1f)));
            OutlineWidth   = Config.Bind("5-Style", "OutlineWidth", 0.15f, new ConfigDescription(
                "文字描边宽度（0 = 关闭）。\nText outline width (0 = off).",
                new AcceptableValueRange<float>(0f, 1f)));

            // ReferenceDistance and ReferenceFov are the baseline that the description of
            // FollowFov scales against. They have no range, so a zero value is not blocked here.
            ReferenceDistance = Config.Bind("6-Scaling", "ReferenceDistance", 0.55f,
                "缩放参考距离（米）。\nReference distance (m).");
            ReferenceFov      = Config.Bind("6-Scaling", "ReferenceFov", 60f, "缩放参考 FOV。\nReference FOV.");
            MinScale          = Config.Bind("6-Scaling", "MinScale", 0.35f, "最小缩放。\nMinimum scale.");
            MaxScale          = Config.Bind("6-Scaling", "MaxScale", 2.2f, "最大缩放。\nMaximum scale.");
            // The description gives the scale of this setting: 8 feels floaty and 20 has almost no
            // lag. It has no clamp.
            SmoothSpeed       = Config.Bind("6-Scaling", "SmoothSpeed", 14f,
                "位置/缩放平滑速度，越大越跟手（8 更飘，20 几乎无延迟）。\nSmoothing speed; higher follows faster.");

            // Stored under 7-ADS. Its description says ADS is detected when the FOV drops below
            // this value, so it should sit under the normal FOV, such as the 60 used as
            // ReferenceFov.
            AdsFovThreshold = Config.Bind("7-ADS", "AdsFovThreshold", 55f,
                "FOV 低于该值判定为开镜。\nFOV below which aiming down sights is detected.");
            // Fractions of the screen width and height, clamped to 0..1, with 0 at the left and
            // bottom edges per the descriptions.
            AdsViewportX    = Config.Bind("7-ADS", "ViewportX", 0.30f, new ConfigDescription(
                "开镜时 UI 的横向位置（屏宽百分比，0=最左）。\nADS anchor as a fraction of screen width.",
                new AcceptableValueRange<float>(0f, 1f)));
            AdsViewportY    = Config.Bind("7-ADS", "ViewportY", 0.17f, new ConfigDescription(
                "开镜时 UI 的纵向位置（屏高百分比，0=最下）。\nADS anchor as a fraction of screen height.",
                new AcceptableValueRange<float>(0f, 1f)));
            AdsOffsetX      = Config.Bind("7-ADS", "AdsOffsetX", 0f, "开镜位置额外的像素偏移 X。\nExtra ADS pixel offset X.");
            AdsOffsetY      = Config.Bind("7-ADS", "AdsOffsetY", 0f, "开镜位置额外的像素偏移 Y。\nExtra ADS pixel offset Y.");
            AdsScale        = Config.Bind("7-ADS", "AdsScale", 0.85f, "开镜时的额外缩放倍率。\nExtra scale multiplier while aiming.");

            // Section 8-EMP reuses the key "Enabled". This does not collide with 1-General/Enabled
            // because keys are scoped by section.
            EmpEnabled      = Config.Bind("8-EMP", "Enabled", true,
                "检测 EMP MOD 的压制状态。\nDetect the EMP mod's suppression state.");
            EmpIgnore       = Config.Bind("8-EMP", "IgnoreEMP", false,
                "true = EMP 期间仍然显示本 UI；false = 跟随游戏一起被禁用（默认）。\ntrue = keep this UI visible during EMP; false = hide it like the rest of the HUD (default).");

            // ===== 10 独立生物追踪充能条 =====
            BioToolEnabled       = Config.Bind("10-BioBar", "BarEnabled", true,
                "在工具栏 BIO 行左侧显示竖向充能条（仅手持枪械时）。\nShow the bio tracker charge bar while holding a gun.");
            BioToolShowReady     = Config.Bind("10-BioBar", "ShowReadyText", true, "就绪时显示 READY。\nShow the READY label when charged.");
            BioToolReadyText     = Config.Bind("10-BioBar", "ReadyText", "READY", "就绪文字。\nReady label.");
            // The range 4..300 px is wide for thickness. Length is held to 8..120 px.
            BioToolBarWidth      = Config.Bind("10-BioBar", "Thickness", 8f,
                new ConfigDescription("充能条宽度（像素）。\nBar width (px).", new AcceptableValueRange<float>(4f, 300f)));
            BioToolBarHeight     = Config.Bind("10-BioBar", "Length", 34f,
                new ConfigDescription("充能条高度（像素）。\nBar height (px).", new AcceptableValueRange<float>(8f, 120f)));
            // Measured inward from the top-right corner of the screen, per the descriptions, not
            // from the centre.
            BioToolOffsetX       = Config.Bind("10-BioBar", "OffsetX", 215f, "距屏幕右边缘的距离（像素）。\nDistance from the right screen edge (px).");
            BioToolOffsetY       = Config.Bind("10-BioBar", "OffsetY", 186f, "距屏幕上边缘的距离（像素）。\nDistance from the top screen edge (px).");
            BioToolCooldownColor = Config.Bind("10-BioBar", "CooldownColor", "#FF4A3D", "充能中颜色。\nCharging colour.");
            BioToolReadyColor    = Config.Bind("10-BioBar", "ReadyColor", "#FFFFFF", "就绪颜色。\nReady colour.");
            BioToolOpacity       = Config.Bind("10-BioBar", "Opacity", 0.65f, new ConfigDescription(
                "竖条不透明度（独立于弹药 UI）。\nBar opacity (independent of the ammo UI).", new AcceptableValueRange<float>(0.1f, 1f)));

            // ===== 10 BIO 图标（弹药底下的独立图标）=====
            IconEnabled     = Config.Bind("10-BioIcon", "IconEnabled", true,
                "在弹药读数下方显示 BIO 充能图标（左→右填充）。\nShow the bio charge icon under the ammo readout.");
            // Clamped to 0.3..2; IconOffsetY below it has no clamp and is in pixels.
            IconScale       = Config.Bind("10-BioIcon", "IconScale", 1f, new ConfigDescription(
                "图标缩放。\nIcon scale.", new AcceptableValueRange<float>(0.3f, 2f)));
            IconOffsetY     = Config.Bind("10-BioIcon", "IconOffsetY", 70f, "图标相对弹药读数的下移量（像素）。\nDownward offset of the icon (px).");
            IconOpacity     = Config.Bind("10-BioIcon", "Opacity", 0.65f, new ConfigDescription(
                "图标不透明度（独立于弹药 UI）。\nIcon opacity (independent of the ammo UI).", new AcceptableValueRange<float>(0.1f, 1f)));

            // Bound after the icon opacity setting, but it sits in the same 10-BioIcon section, so
            // the order of lines here does not affect which entry it is.
            IconHideWhenReady = Config.Bind("10-BioIcon", "HideWhenReady", false,
                "冷却结束后隐藏图标（只显示未就绪状态）。\nHide the icon once charged.");

            IconCooldownColor = Config.Bind("10-BioIcon", "CooldownColor", "#FF4A3D", "图标冷却中颜色。\nIcon charging colour.");
            IconReadyColor    = Config.Bind("10-BioIcon", "ReadyColor", "#FFFFFF", "图标就绪颜色。\nIcon ready colour.");

            // Declared here, after the icon colours, but it belongs to 10-BioBar next to the bar's
            // other keys.
            BarHideWhenReady = Config.Bind("10-BioBar", "HideWhenReady", false,
                "冷却结束后隐藏竖条与 READY。\nHide the bar once charged.");
            // Section 9-Debug is bound after section 10. Position in Load has no effect on the
            // section an entry belongs to.
            DebugLog = Config.Bind("9-Debug", "LogEveryTwoSeconds", false,
                "每两秒把状态打到日志（排查用，平时关掉）。\nLog state every two seconds (debugging only).");

            // ===== 11 投掷弹道预览 =====
            ThrowArcEnabled = Config.Bind("11-Trajectory", "Enabled", true,
                "蓄力投掷时显示抛物线预览（只画到第一次落点，不做弹跳）。\nShow the throw trajectory preview while charging (first impact only, no bounces).");
            ThrowArcOpacity = Config.Bind("11-Trajectory", "Opacity", 0.55f, new ConfigDescription(
                "弧线不透明度。\nArc opacity.", new AcceptableValueRange<float>(0.05f, 1f)));
            // Line width is in metres, limited to 2..60 mm.
            ThrowArcWidth = Config.Bind("11-Trajectory", "Width", 0.012f, new ConfigDescription(
                "线宽（米）。\nLine width (m).", new AcceptableValueRange<float>(0.002f, 0.06f)));
            ThrowArcDashRepeat = Config.Bind("11-Trajectory", "DashRepeat", 26f, new ConfigDescription(
                "虚线密度：整条弧上的重复次数。\nDash repeats along the arc.", new AcceptableValueRange<float>(2f, 120f)));
            ThrowArcRingScale = Config.Bind("11-Trajectory", "RingScale", 1f, new ConfigDescription(
                "落点环倍率（基础半径随距离缩放）。\nLanding ring scale (base radius scales with distance).", new AcceptableValueRange<float>(0.2f, 3f)));
            ThrowArcDebug = Config.Bind("11-Trajectory", "DebugLog", false,
                "打印出手点与蓄力调试信息（标定用）。\nLog origin / charge debug info (calibration).");
            ThrowArcEnemyHighlight = Config.Bind("11-Trajectory", "EnemyHighlight", true,
                "胶雷的落点正好在敌人身上时，弧线与落点环变红。\nTurn the arc red when a glue grenade would land on an enemy.");
            ThrowArcEnemyColor = Config.Bind("11-Trajectory", "EnemyHighlightColor", "#FF4A3D",
                "命中敌人时用的颜色（#RRGGBB）。\nColour used when the landing point is on an enemy.");
            // The default string holds three keywords separated by |. The description states
            // matching is case-sensitive, so "glue" would not match "Glue".
            ThrowArcGlueKeywords = Config.Bind("11-Trajectory", "GlueGrenadeKeywords", "结沫|C-Foam|Glue",
                "怎么识别胶雷：物品名包含其中任一词（用 | 分隔，区分大小写）。\nHow to recognise the glue grenade: the item name contains any of these keywords (split by |).");
            ThrowArcProfile = Config.Bind("11-Trajectory", "ProfileLog", false,
                "每 5 秒输出一次耗时统计（弹道计算 / 绘制分开计时）。\nLog a timing summary every 5 seconds (flight solve and drawing timed separately).");
            // Clamped to 0.1..3 m. The LiteMode description says lite mode raises the effective
            // step to at least 1 m whatever this holds.
            ThrowArcRayStep = Config.Bind("11-Trajectory", "RayStep", 0.6f, new ConfigDescription(
                "落点射线的空间间隔（米）。越大越快、越可能漏掉薄墙。\nSpatial interval between landing raycasts (m). Larger is cheaper but may skip thin walls.",
                new AcceptableValueRange<float>(0.1f, 3f)));
            ThrowArcSmooth = Config.Bind("11-Trajectory", "Smoothing", 0.045f, new ConfigDescription(
                "平滑时间常数（秒）。抑制走路时的武器摆动和镜头晃动造成的抖动；0 = 不平滑。\nSmoothing time constant (s) that damps weapon sway and head bob; 0 disables it.",
                new AcceptableValueRange<float>(0f, 0.25f)));
            // The lite-mode limits (12 dashes, 10 ring segments, ray step of at least 1 m) are
            // given only in this description. ThrowArcUpdateHz matters only while this is true.
            ThrowArcLite = Config.Bind("11-Trajectory", "LiteMode", false,
                "精简模式：几何按 UpdateHz 重算，虚线降到 12 段、落点环降到 10 段、射线间隔至少 1 m。锚点仍每帧跟随，所以移动和转向依然是平滑的。\nLite mode: geometry refreshes at UpdateHz, dashes capped at 12, landing ring at 10 segments, ray step at least 1 m. The anchor still follows every frame, so movement and turning stay smooth.");
            ThrowArcUpdateHz = Config.Bind("11-Trajectory", "UpdateHz", 20f, new ConfigDescription(
                "精简模式下的几何重算频率（Hz）。仅在 LiteMode = true 时生效。\nGeometry refresh rate in lite mode (Hz). Only used when LiteMode is on.",
                new AcceptableValueRange<float>(5f, 120f)));
            // 0 is inside the range on purpose: the description gives 0 as the switch back to a
            // thin ray instead of a sphere cast.
            ThrowArcHitRadius = Config.Bind("11-Trajectory", "HitRadius", 0.12f, new ConfigDescription(
                "落点检测的球扫半径（米）。用球扫而不是细射线，否则会漏掉敌人细小的肢体碰撞体。0 = 退回细射线。\nRadius of the sphere cast used for landing detection (m). A thin ray misses slim enemy limbs. 0 falls back to a ray.",
                new AcceptableValueRange<float>(0f, 0.5f)));
            // ===== 13 BOSS 弱点高亮 =====
            WeakspotEnabled = Config.Bind("13-Weakspot", "Enabled", false,
                "BOSS 弱点高亮：在坦克 / 母体等 BOSS 的肿瘤外面画一圈真实判定圆，并随血量分三段变色。**默认关闭。**\n热切换可用，但只对切换之后还在场景里的敌人补做检测；已经生成又不在缓存里的敌人需要等下一个。\nBoss weakspot highlight: draws a ring on each boss tumour at its true hit radius and colours it\nin three health stages. **Off by default.**\nToggling works live, but only enemies still in the scene when you toggle are picked up.");
            // The three stage colours pair with MidAt and LowAt. With the defaults, cyan is used
            // above 50% health, orange from 25% to 50%, and red at or below 25%.
            WeakspotColor = Config.Bind("13-Weakspot", "Color", "#33E0FF",
                "第一阶段颜色：血量高于 MidAt 时用这个（默认满血 = 青色）。\nStage 1 colour, used while health is above MidAt (default: full health = cyan).");
            WeakspotColorMid = Config.Bind("13-Weakspot", "ColorMid", "#FFB020",
                "第二阶段颜色：血量在 LowAt ~ MidAt 之间（默认 = 橙色）。\nStage 2 colour, used between LowAt and MidAt (default: orange).");
            WeakspotColorDamaged = Config.Bind("13-Weakspot", "ColorDamaged", "#FF0000",
                "第三阶段颜色：血量 LowAt 及以下（默认纯红 #FF0000）。\n比原来的 #FF3020 更纯：那个值带 0x30 的绿，本身就是偏橙的红。\nStage 3 colour, used at or below LowAt (default pure red #FF0000).");

            // The lower bound of 1 means the critical stage can only be brightened by this
            // setting, never dimmed.
            WeakspotCriticalBoost = Config.Bind("13-Weakspot", "CriticalBoost", 1.8f, new ConfigDescription(
                "第三档的亮度提升倍数（在线性空间乘，>1 会推进 HDR 触发泛光）。\n为什么需要：#FF0000 的相对亮度只有 #FFB020 的约 30%（0.2126 对 0.71），\n所以单纯换成红看起来是「变暗」而不是「更危险」。1.0 = 不提升。\nBrightness boost for stage 3, applied in linear space; above 1.0 pushes into HDR and blooms.\n#FF0000 has only ~30% of #FFB020's relative luminance (0.2126 vs 0.71), so switching to red\nalone reads as *dimmer*, not more dangerous. 1.0 disables the boost.",
                new AcceptableValueRange<float>(1f, 4f)));
            // MidAt (0.05..0.95) and LowAt (0.01..0.9) have overlapping ranges, so their clamps
            // alone do not keep LowAt below MidAt.
            WeakspotMidAt = Config.Bind("13-Weakspot", "MidAt", 0.5f, new ConfigDescription(
                "第一/第二阶段的切换阈值（0.5 = 血量降到 50% 时变橙）。\nThreshold between stage 1 and stage 2 (0.5 = turns orange at 50% health).",
                new AcceptableValueRange<float>(0.05f, 0.95f)));
            // The default 0.25 is the boundary of the red stage; the description includes health
            // equal to LowAt in stage 3.
            WeakspotLowAt = Config.Bind("13-Weakspot", "LowAt", 0.25f, new ConfigDescription(
                "第二/第三阶段的切换阈值（0.25 = 血量降到 25% 时变红）。\nThreshold between stage 2 and stage 3 (0.25 = turns red at 25% health).",
                new AcceptableValueRange<float>(0.01f, 0.9f)));
            // The description gives the reason for this setting: a measured 24% health step on a
            // Tank can jump from 49% to 25% in one hit, skipping orange. The hold applies only to
            // worsening stages.
            WeakspotStageHold = Config.Bind("13-Weakspot", "StageHold", 1.0f, new ConfigDescription(
                "每一档至少显示多少秒才允许切到更惨的一档。0 = 关闭锁存。\n" +
                "为什么需要：血量是分段跳的（实测坦克一步 24%、Birther_Boss 一步 16%），\n" +
                "25%~50% 这段经常被一发直接跨过去，橙档只闪一帧就变红，看上去就像\"只有两个颜色\"。\n" +
                "锁存会让橙档待够这个时长再切红，三档才真的都看得见。血量回升方向不延迟，立刻切回。\n" +
                "Minimum seconds a stage stays on screen before it may switch to a worse one. 0 disables.\n" +
                "Health steps in chunks (measured 24% per hit on a Tank, 16% on Birther_Boss), so the\n" +
                "25-50% band is often skipped in a single hit and the orange stage would only flash.\n" +
                "Recovery (health going up) switches immediately.",
                new AcceptableValueRange<float>(0f, 5f)));
            // 0 disables the pulse, and the range allows up to 10 Hz.
            WeakspotPulseHz = Config.Bind("13-Weakspot", "PulseHz", 1.5f, new ConfigDescription(
                "第三档（濒死）的脉动频率，0 = 关闭脉动。\n" +
                "红和橙在 GTFO 的橙红画面里太接近（#FFB020 与 #FF3020 蓝通道完全相同，只有绿通道在变），\n" +
                "所以濒死档除了换色还加了一个不依赖色相的信号：亮度呼吸。\n" +
                "Pulse rate for the critical stage; 0 disables it.\n" +
                "Red and orange are too close in GTFO's orange-red lighting (#FFB020 and #FF3020 share the\n" +
                "same blue channel; only green moves), so the critical stage also breathes in brightness,\n" +
                "which is a signal that does not rely on hue.",
                new AcceptableValueRange<float>(0f, 10f)));
            // Capped at 0.9, so per the description the pulsing ring always keeps at least 10% of
            // its brightness.
            WeakspotPulseDepth = Config.Bind("13-Weakspot", "PulseDepth", 0.5f, new ConfigDescription(
                "脉动的亮度幅度（0.5 = 在 100% 与 50% 亮度之间呼吸）。\nPulse brightness depth (0.5 = breathes between 100% and 50%).",
                new AcceptableValueRange<float>(0f, 0.9f)));

            // A fraction of the ring radius, not a length: at 0.08, a 0.5 m radius gives a 4 cm
            // wide band.
            WeakspotThickness = Config.Bind("13-Weakspot", "Thickness", 0.08f, new ConfigDescription(
                "环宽占半径的比例（0.08 = 环宽是半径的 8%）。\nRing thickness as a fraction of the radius.",
                new AcceptableValueRange<float>(0.02f, 0.5f)));
            // The description marks this as the only global brightness control with the unlit
            // shader. Values above 1 go into HDR and bloom.
            WeakspotBrightness = Config.Bind("13-Weakspot", "Brightness", 0.8f, new ConfigDescription(
                "总亮度倍数。**这是无光照着色器下唯一的总亮度旋钮。**\n" +
                "在线性空间乘到最终颜色上：>1 会把颜色推进 HDR，引擎的泛光就会让环发光（越亮光晕越大）；\n" +
                "1.0 = 原样；<1 整体压暗。三档一起缩放，不影响色相与阈值。\n" +
                "Overall brightness multiplier — the only global brightness knob with the unlit shader.\n" +
                "Applied in linear space to the final colour: above 1.0 pushes into HDR and the engine's bloom\n" +
                "makes the ring glow (brighter = larger halo); 1.0 leaves it as-is; below 1.0 dims everything.\n" +
                "It scales all three stages together and does not touch hue or the stage thresholds.",
                new AcceptableValueRange<float>(0.1f, 3f)));

            // Per its description, this value affects only a lit fallback shader. With the unlit
            // shader it is not used.
            WeakspotEmission = Config.Bind("13-Weakspot", "Emission", 0.9f, new ConfigDescription(
                "[仅受光兜底着色器生效] 自发光强度。\n当前用的是无光照着色器 Hidden/Internal-Colored，这个值**完全不参与计算**。\n只有在它找不到、退回 GTFO/Standard 时才有意义。要调当前亮度请用 Brightness。\n[Lit fallback shaders only] Emission strength.\nThe marker currently uses the unlit shader Hidden/Internal-Colored, where this value is not used at\nall. It only matters if the shader lookup falls back to GTFO/Standard. Use Brightness to tune\nthe ring as it is now.",
                new AcceptableValueRange<float>(0f, 3f)));
            WeakspotAlbedoScale = Config.Bind("13-Weakspot", "AlbedoScale", 0.12f, new ConfigDescription(
                "固有色亮度倍率。调高会让圈被场景灯光照亮 → 强烈橙光下整圈削顶变白（实测 1.0 时饱和度从 0.87 掉到 0.07）。保持很低才是纯色。\nAlbedo brightness multiplier. Raising it lets scene lighting wash the ring out to white (measured: saturation collapses from 0.87 to 0.07 at 1.0). Keep it low.",
                new AcceptableValueRange<float>(0f, 1f)));
            // The description says brightness falls to 30% at MaxDistance. With the defaults,
            // fading starts at 8 m and reaches 30% at 60 m.
            WeakspotFadeStart = Config.Bind("13-Weakspot", "FadeStart", 8f, new ConfigDescription(
                "超过这个距离开始变暗，到 MaxDistance 时降到 30% 亮度。0 = 不衰减。\nFades beyond this distance, down to 30% brightness at MaxDistance. 0 disables fading.",
                new AcceptableValueRange<float>(0f, 120f)));
            WeakspotPerfLog = Config.Bind("13-Weakspot", "PerfLog", false,
                "每 10 秒打一次 tick / pulse 耗时（性能排查用）。默认关闭。\n每行包含：帧数、µs/帧、窗口内平均标记数、每标记 µs。\nLog tick / pulse timings every 10 s (performance work). Off by default.");
            WeakspotSelfTest = Config.Bind("13-Weakspot", "SelfTest", false,
                "在相机前生成品红/青色对照环（渲染路径排查用）。平时保持关闭。\nSpawn magenta/cyan reference rings in front of the camera (render-path diagnostics). Keep off normally.");
            // When false, the ring is also pushed toward the camera so the tumour mesh does not
            // cover it, per the description.
            WeakspotIgnoreDepth = Config.Bind("13-Weakspot", "IgnoreDepth", true,
                "true = 无视深度，隔着墙也能看到弱点圈（默认）。\nfalse = 正常深度测试，墙体与敌人身体会挡住圈；这时环会自动改为朝相机方向轻微前移，避免被肿瘤自己的网格埋掉。\ntrue = ignore depth, rings are visible through walls (default).\nfalse = normal depth test, walls and the enemy body occlude the rings; the ring is then nudged toward the camera so the tumour's own mesh does not swallow it.");

            WeakspotRadiusScale = Config.Bind("13-Weakspot", "RadiusScale", 1f, new ConfigDescription(
                "圆半径倍率（1 = 真实判定半径）。\nRadius multiplier (1 = true hit radius).",
                new AcceptableValueRange<float>(0.3f, 2f)));
            // 0 is documented as unlimited, so the upper limit of 200 applies only to non-zero
            // values.
            WeakspotMaxDistance = Config.Bind("13-Weakspot", "MaxDistance", 60f, new ConfigDescription(
                "超过这个距离不画（米，0 = 不限）。\nHide beyond this distance (m, 0 = unlimited).",
                new AcceptableValueRange<float>(0f, 200f)));

            // Keywords that select tumour parts and exclude heads. Unlike the boss filter, its
            // description says nothing about case.
            WeakspotKeywords = Config.Bind("13-Weakspot", "TumorKeywords", "EggSack|Weakspot_|FleshBulb",
                "哪些名字算肿瘤（用 | 分隔）。用来排除同样是 Weakspot 的头部。\nName keywords that count as tumours (|-separated); filters out heads, which are also weakspots.");
            // Default lists three lowercase terms. Leaving it empty removes the name filter
            // entirely, per the description.
            WeakspotBossKeywords = Config.Bind("13-Weakspot", "BossKeywords", "tank|birther|mother",
                "只测名字命中这些关键字的单位（用 | 分隔，不区分大小写）。留空 = 不筛选。\nOnly probe enemies whose name matches these keywords (|-separated, case-insensitive). Empty = no filter.");
            WeakspotDebug = Config.Bind("13-Weakspot", "DebugLog", false,
                "打印没有弱点的敌人类型（排查用）。\nAlso log enemy types that have no weakspot.");

            // Defaults to false, the same as the weakspot rings. The Preload and HookLevelReset
            // calls further down run either way.
            ShadowEnabled = Config.Bind("12-Shadow", "Enabled", false,
                "给隐身怪（SHADOW）叠一层可见外壳。\nDraw a visible shell over the Shadow enemy's body.");
            ShadowColor = Config.Bind("12-Shadow", "Color", "#000000",
                "外壳颜色（#RRGGBB）。\nShell colour.");
            // Range 0..5. The description states this works together with GlowColor, since
            // emission on a black Color alone stays black.
            ShadowEmission = Config.Bind("12-Shadow", "Emission", 1.55f, new ConfigDescription(
                "自发光强度。配合 GlowColor 使用：黑底乘 Emission 仍然是黑，所以发光色要单独给。\nSelf-illumination strength; works together with GlowColor.",
                new AcceptableValueRange<float>(0f, 5f)));
            ShadowAlbedoScale = Config.Bind("12-Shadow", "AlbedoScale", 1.0f, new ConfigDescription(
                "固有色强度。黑色剪影用 1.0（靠光照显出体积）；发光色用 0.25 让光主导,否则会像塑料。\nStrength of the base colour. Use 1.0 for a black silhouette, 0.25 for an emissive colour so the glow dominates.",
                new AcceptableValueRange<float>(0f, 1f)));
            // The description suggests pairing this with AlbedoScale 0.25 for a glowing look, or
            // AlbedoScale 1.0 for a plain black silhouette.
            ShadowGlowColor = Config.Bind("12-Shadow", "GlowColor", "#050507",
                "自发光颜色（#RRGGBB），和固有色 Color 相互独立。黑色剪影想有点光就用它,否则 Color x Emission 仍是黑的。\nEmission colour, independent of the base Color. Needed for a black body with a faint glow.");
            // The narrow 1..1.15 range keeps the shell close to the body's outline.
            ShadowScale = Config.Bind("12-Shadow", "Scale", 1.1f, new ConfigDescription(
                "外壳缩放。1 = 与本体等大；略大于 1 会让剪影胖一圈，更容易看见。\nShell scale. 1 = same size as the body; slightly above 1 makes the silhouette fatter.",
                new AcceptableValueRange<float>(1f, 1.15f)));
            ShadowDebug = Config.Bind("12-Shadow", "DebugLog", false,
                "打印每个敌人的渲染器/材质扫描结果与建壳过程（排查用）。\nLog per-enemy renderer/material scanning and shell construction (debugging).");
            // At 0 the shell is never hidden by distance; its description warns that distant
            // shells then turn into colour blocks.
            ShadowMaxDistance = Config.Bind("12-Shadow", "MaxDistance", 30f, new ConfigDescription(
                "超过这个距离就整块隐藏外壳（米）。0 = 不限，但远处会变成一堆色块。\nHide the shell beyond this distance (m). 0 = unlimited.",
                new AcceptableValueRange<float>(0f, 200f)));

            // The patches run in order inside one try block. If any PatchAll throws, the remaining
            // patches are skipped and only a warning is logged, but Load continues.
            try {
                // The Harmony instance uses the plugin GUID as its id, so all patches below are
                // grouped under this plugin.
                var harmony = new Harmony(GUID);
                // Each PatchAll(Type) applies only the patch attributes declared on that one
                // class, not every patch in the assembly.
                harmony.PatchAll(typeof(HudVisibilityPatch));
                harmony.PatchAll(typeof(ThrowArcPatch));
                harmony.PatchAll(typeof(ThrowArcUnWieldPatch));
                harmony.PatchAll(typeof(ShadowSpawnPatch));
                harmony.PatchAll(typeof(ShadowSpawnedPatch));
                harmony.PatchAll(typeof(WeakspotProbeSpawnPatch));
                harmony.PatchAll(typeof(WeakspotProbeSpawnedPatch));
                // This line runs only after all seven PatchAll calls return, so seeing it in the
                // log means every patch class was applied.
                L.LogInfo("[BIOCOM] Harmony patches applied (PlayerGuiLayer.SetVisible, ThrowingWeapon.Update, ThrowingWeapon.OnUnWield, EnemyAllocator.SpawnEnemy, EnemyAllocator.OnEnemySpawned).");
            } catch (System.Exception e) {
                // Only the exception message is logged, without the stack trace or the name of the
                // class that failed.
                L.LogWarning("[BIOCOM] Harmony patch failed: " + e.Message);
            }

            // Runs even when patching failed and when the trajectory setting is off, because there
            // is no check on either first.
            ThrowArcRenderer.Init();
            ShadowOutline.HookLevelReset();
            ShadowOutline.Preload();
            // ShadowEnabled was bound a few lines earlier, so the null check always passes here.
            // The message depends only on the value read at load.
            if (ShadowEnabled != null && ShadowEnabled.Value) {
                L.LogInfo("[BIOCOM] shadow layer enabled.");
            }

            L.LogInfo("[BIOCOM] v" + BuildInfo.Version + " loaded.");
            // Comes last so that every ConfigEntry is already bound before the behaviour's code
            // can read it. BasePlugin.AddComponent attaches the MonoBehaviour to the plugin's host
            // object.
            AddComponent<HoloAmmoBehaviour>();
        }
    }
}
