/*
 * Registers the mod with BepInEx, binds each user setting to a config entry kept in an internal
 * static field, applies one Harmony patch class and then attaches the runtime behaviour. Load runs
 * once at plugin start-up. It first publishes the logger and the instance, then binds every entry,
 * then patches, and only then adds the behaviour, so anything it starts finds every field
 * assigned. The fields are static so code elsewhere in the assembly can read settings without
 * holding a reference to the plugin.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace HoloAmmo;

/// <summary>
/// GUID is the BepInEx plugin identifier; the other two arguments are the display name and version
/// BepInEx reports for this plugin.
/// </summary>
[BepInPlugin(GUID, "Advanced BIOCOM", "1.2.0")]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Also used as the Harmony instance id in Load. BepInEx names the plugin's config file after
    /// this id, so changing it would leave users' saved settings in a file that is no longer read.
    /// </summary>
    public const string GUID = "AdvancedBIOCOM";

    /// <summary>
    /// Assigned from the plugin's Log at the start of Load; the null! initialiser only silences the
    /// nullable warning, so the field holds null until Load runs.
    /// </summary>
    internal static ManualLogSource L = null!;

    /// <summary>
    /// Bound as key Enabled in section 1-General; the 8-EMP section binds another key also named
    /// Enabled, which is a separate entry because keys are distinct per section.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;

    internal static ConfigEntry<bool> ShowClip = null!;

    internal static ConfigEntry<bool> ShowReserve = null!;

    internal static ConfigEntry<bool> ShowBars = null!;

    internal static ConfigEntry<bool> HideInMenus = null!;

    internal static ConfigEntry<bool> FollowFov = null!;

    internal static ConfigEntry<bool> HotReload = null!;

    internal static ConfigEntry<bool> EmpEnabled = null!;

    internal static ConfigEntry<bool> EmpIgnore = null!;

    /// <summary>
    /// Set in Load to the plugin object BepInEx created, before any config binding.
    /// </summary>
    internal static Plugin Instance = null!;

    internal static ConfigEntry<float> OffsetX = null!;

    internal static ConfigEntry<float> OffsetY = null!;

    internal static ConfigEntry<float> OffsetZ = null!;

    internal static ConfigEntry<float> ScreenOffsetX = null!;

    internal static ConfigEntry<float> ScreenOffsetY = null!;

    /// <summary>
    /// Limited to 0.3–3 by the AcceptableValueRange attached when it is bound.
    /// </summary>
    internal static ConfigEntry<float> WidgetScale = null!;

    internal static ConfigEntry<float> ClipFontSize = null!;

    internal static ConfigEntry<float> ReserveFontSize = null!;

    /// <summary>
    /// Limited to 0–12; per its description, 0 means no bars are drawn.
    /// </summary>
    internal static ConfigEntry<int> BarCount = null!;

    internal static ConfigEntry<float> BarWidth = null!;

    internal static ConfigEntry<float> BarGap = null!;

    internal static ConfigEntry<float> BarHeight = null!;

    internal static ConfigEntry<float> ReserveOffsetY = null!;

    /// <summary>
    /// Held as text; the defaults use the #RRGGBB form that the descriptions ask for.
    /// </summary>
    internal static ConfigEntry<string> ClipColor = null!;

    internal static ConfigEntry<string> ReserveColor = null!;

    internal static ConfigEntry<string> LowColor = null!;

    /// <summary>
    /// Limited to 0–100; per its description, the low colour applies when the magazine percentage
    /// is at or below this value.
    /// </summary>
    internal static ConfigEntry<int> LowPercent = null!;

    internal static ConfigEntry<float> Opacity = null!;

    internal static ConfigEntry<float> OutlineWidth = null!;

    internal static ConfigEntry<float> ReferenceDistance = null!;

    internal static ConfigEntry<float> ReferenceFov = null!;

    internal static ConfigEntry<float> MinScale = null!;

    internal static ConfigEntry<float> MaxScale = null!;

    internal static ConfigEntry<float> AdsFovThreshold = null!;

    /// <summary>
    /// Bound under the key ViewportX rather than the field name, as a 0–1 fraction of screen width.
    /// </summary>
    internal static ConfigEntry<float> AdsViewportX = null!;

    internal static ConfigEntry<float> AdsViewportY = null!;

    internal static ConfigEntry<float> AdsOffsetX = null!;

    internal static ConfigEntry<float> AdsOffsetY = null!;

    internal static ConfigEntry<float> AdsScale = null!;

    internal static ConfigEntry<float> SmoothSpeed = null!;

    /// <summary>
    /// Bound under the key LogEveryTwoSeconds in section 9-Debug.
    /// </summary>
    internal static ConfigEntry<bool> DebugLog = null!;

    internal static ConfigEntry<bool> BioToolEnabled = null!;

    internal static ConfigEntry<bool> BioToolShowReady = null!;

    internal static ConfigEntry<string> BioToolReadyText = null!;

    /// <summary>
    /// Bound under the key Thickness and limited to 4–300 pixels; BioToolBarHeight is bound as
    /// Length and limited to 8–120.
    /// </summary>
    internal static ConfigEntry<float> BioToolBarWidth = null!;

    internal static ConfigEntry<float> BioToolBarHeight = null!;

    /// <summary>
    /// Measured in pixels from the right screen edge, unlike OffsetX in 4-Position, which is in
    /// metres along the weapon's local X axis.
    /// </summary>
    internal static ConfigEntry<float> BioToolOffsetX = null!;

    internal static ConfigEntry<float> BioToolOffsetY = null!;

    internal static ConfigEntry<string> BioToolCooldownColor = null!;

    internal static ConfigEntry<string> BioToolReadyColor = null!;

    internal static ConfigEntry<float> BioToolOpacity = null!;

    internal static ConfigEntry<bool> IconEnabled = null!;

    internal static ConfigEntry<float> IconScale = null!;

    internal static ConfigEntry<float> IconOffsetY = null!;

    internal static ConfigEntry<float> IconOpacity = null!;

    internal static ConfigEntry<bool> BarHideWhenReady = null!;

    internal static ConfigEntry<bool> IconHideWhenReady = null!;

    internal static ConfigEntry<string> IconCooldownColor = null!;

    internal static ConfigEntry<string> IconReadyColor = null!;

    public override void Load()
    {
        // Set before anything else so the log calls below have a logger.
        L = Log;
        Instance = this;

        // Config.Bind returns the entry for the given section and key, creating it with the
        // default when the file lacks it; a value already in the file takes precedence over the
        // default. The section and key strings are what users' files contain, so renaming one
        // resets that setting to its default for existing users.
        Enabled = Config.Bind("1-General", "Enabled", true, "总开关。\nMaster switch.");
        HideInMenus = Config.Bind("1-General", "HideInMenus", true, "打开地图/ESC 菜单/结束时隐藏。\nHide while the map, menu or end screen is open.");
        FollowFov = Config.Bind("1-General", "FollowFov", true, "整体随距离和 FOV 缩放（开镜会放大）。\nScale with distance and FOV.");
        HotReload = Config.Bind("1-General", "HotReload", true, "改完 cfg 存盘后立即生效，不用重启游戏（每秒检查一次）。\nReload the config live: saved edits apply within a second, no restart.");
        ShowClip = Config.Bind("2-Content", "ShowClip", true, "显示弹匣数字。\nShow magazine count.");
        ShowReserve = Config.Bind("2-Content", "ShowReserve", true, "显示备弹数字。\nShow reserve count.");
        ShowBars = Config.Bind("2-Content", "ShowBars", true, "显示分段弹药条。\nShow segmented ammo bars.");
        // When an AcceptableValueRange is given, BepInEx clamps values into it; for example, a
        // BarCount of 20 in the file is read as 12.
        BarCount = Config.Bind("2-Content", "BarCount", 4, new ConfigDescription("弹药条段数（0 = 不画）。\nNumber of ammo bars (0 = none).", new AcceptableValueRange<int>(0, 12)));
        WidgetScale = Config.Bind("3-Size", "WidgetScale", 1f, new ConfigDescription("整体大小倍率，微调时优先改这个。\nOverall size multiplier; the easiest knob for sizing.", new AcceptableValueRange<float>(0.3f, 3f)));
        ClipFontSize = Config.Bind("3-Size", "ClipFontSize", 46f, "弹匣数字字号。\nClip font size.");
        ReserveFontSize = Config.Bind("3-Size", "ReserveFontSize", 26f, "备弹数字字号。\nReserve font size.");
        BarWidth = Config.Bind("3-Size", "BarWidth", 5f, "弹药条每段宽度。\nBar width.");
        BarGap = Config.Bind("3-Size", "BarGap", 6f, "弹药条段间距。\nGap between bars.");
        BarHeight = Config.Bind("3-Size", "BarHeight", 38f, "弹药条高度。\nBar height.");
        ReserveOffsetY = Config.Bind("3-Size", "ReserveOffsetY", -48f, "备弹相对弹匣数字的纵向偏移。\nReserve Y offset from the clip number.");
        OffsetX = Config.Bind("4-Position", "OffsetX", -0.02f, "武器局部 X 偏移（米）。往枪身方向调大。\nWeapon-local X offset (m).");
        OffsetY = Config.Bind("4-Position", "OffsetY", 0.02f, "武器局部 Y 偏移（米）。往上调大。\nWeapon-local Y offset (m).");
        OffsetZ = Config.Bind("4-Position", "OffsetZ", 0.15f, "武器局部 Z 偏移（米）。往远处调大。\nWeapon-local Z offset (m).");
        ScreenOffsetX = Config.Bind("4-Position", "ScreenOffsetX", 0f, "屏幕像素微调 X（腰射）。\nScreen-space X offset in pixels (hip fire).");
        ScreenOffsetY = Config.Bind("4-Position", "ScreenOffsetY", 0f, "屏幕像素微调 Y（腰射）。\nScreen-space Y offset in pixels (hip fire).");
        ClipColor = Config.Bind("5-Style", "ClipColor", "#FFFFFF", "弹匣数字颜色（#RRGGBB）。\nClip colour (#RRGGBB).");
        ReserveColor = Config.Bind("5-Style", "ReserveColor", "#D0D0D0", "备弹数字颜色。\nReserve colour.");
        LowColor = Config.Bind("5-Style", "LowColor", "#FF4A3D", "低弹时的颜色。\nLow-ammo colour.");
        LowPercent = Config.Bind("5-Style", "LowPercent", 25, new ConfigDescription("弹匣剩余百分比 ≤ 该值时变红。\nTurns red when the magazine is at or below this percentage.", new AcceptableValueRange<int>(0, 100)));
        Opacity = Config.Bind("5-Style", "Opacity", 0.85f, new ConfigDescription("整体不透明度（1 = 完全不透明）。\nOverall opacity (1 = fully opaque).", new AcceptableValueRange<float>(0.1f, 1f)));
        OutlineWidth = Config.Bind("5-Style", "OutlineWidth", 0.15f, new ConfigDescription("文字描边宽度（0 = 关闭）。\nText outline width (0 = off).", new AcceptableValueRange<float>(0f, 1f)));
        ReferenceDistance = Config.Bind("6-Scaling", "ReferenceDistance", 0.55f, "缩放参考距离（米）。\nReference distance (m).");
        ReferenceFov = Config.Bind("6-Scaling", "ReferenceFov", 60f, "缩放参考 FOV。\nReference FOV.");
        MinScale = Config.Bind("6-Scaling", "MinScale", 0.35f, "最小缩放。\nMinimum scale.");
        MaxScale = Config.Bind("6-Scaling", "MaxScale", 2.2f, "最大缩放。\nMaximum scale.");
        SmoothSpeed = Config.Bind("6-Scaling", "SmoothSpeed", 14f, "位置/缩放平滑速度，越大越跟手（8 更飘，20 几乎无延迟）。\nSmoothing speed; higher follows faster.");
        // With the default of 55, per the description, a field of view of 50 counts as aiming down
        // sights and 60 does not.
        AdsFovThreshold = Config.Bind("7-ADS", "AdsFovThreshold", 55f, "FOV 低于该值判定为开镜。\nFOV below which aiming down sights is detected.");
        AdsViewportX = Config.Bind("7-ADS", "ViewportX", 0.3f, new ConfigDescription("开镜时 UI 的横向位置（屏宽百分比，0=最左）。\nADS anchor as a fraction of screen width.", new AcceptableValueRange<float>(0f, 1f)));
        AdsViewportY = Config.Bind("7-ADS", "ViewportY", 0.17f, new ConfigDescription("开镜时 UI 的纵向位置（屏高百分比，0=最下）。\nADS anchor as a fraction of screen height.", new AcceptableValueRange<float>(0f, 1f)));
        AdsOffsetX = Config.Bind("7-ADS", "AdsOffsetX", 0f, "开镜位置额外的像素偏移 X。\nExtra ADS pixel offset X.");
        AdsOffsetY = Config.Bind("7-ADS", "AdsOffsetY", 0f, "开镜位置额外的像素偏移 Y。\nExtra ADS pixel offset Y.");
        AdsScale = Config.Bind("7-ADS", "AdsScale", 0.85f, "开镜时的额外缩放倍率。\nExtra scale multiplier while aiming.");
        EmpEnabled = Config.Bind("8-EMP", "Enabled", true, "检测 EMP MOD 的压制状态。\nDetect the EMP mod's suppression state.");
        EmpIgnore = Config.Bind("8-EMP", "IgnoreEMP", false, "true = EMP 期间仍然显示本 UI；false = 跟随游戏一起被禁用（默认）。\ntrue = keep this UI visible during EMP; false = hide it like the rest of the HUD (default).");

        // The charge bar settings live in section 10-BioBar and the icon settings in 10-BioIcon;
        // several keys, such as Opacity and HideWhenReady, repeat across sections as separate
        // entries.
        BioToolEnabled = Config.Bind("10-BioBar", "BarEnabled", true, "在工具栏 BIO 行左侧显示竖向充能条（仅手持枪械时）。\nShow the bio tracker charge bar while holding a gun.");
        BioToolShowReady = Config.Bind("10-BioBar", "ShowReadyText", true, "就绪时显示 READY。\nShow the READY label when charged.");
        BioToolReadyText = Config.Bind("10-BioBar", "ReadyText", "READY", "就绪文字。\nReady label.");
        BioToolBarWidth = Config.Bind("10-BioBar", "Thickness", 8f, new ConfigDescription("充能条宽度（像素）。\nBar width (px).", new AcceptableValueRange<float>(4f, 300f)));
        BioToolBarHeight = Config.Bind("10-BioBar", "Length", 34f, new ConfigDescription("充能条高度（像素）。\nBar height (px).", new AcceptableValueRange<float>(8f, 120f)));
        BioToolOffsetX = Config.Bind("10-BioBar", "OffsetX", 215f, "距屏幕右边缘的距离（像素）。\nDistance from the right screen edge (px).");
        BioToolOffsetY = Config.Bind("10-BioBar", "OffsetY", 186f, "距屏幕上边缘的距离（像素）。\nDistance from the top screen edge (px).");
        BioToolCooldownColor = Config.Bind("10-BioBar", "CooldownColor", "#FF4A3D", "充能中颜色。\nCharging colour.");
        BioToolReadyColor = Config.Bind("10-BioBar", "ReadyColor", "#FFFFFF", "就绪颜色。\nReady colour.");
        // Has its own opacity entry, separate from the 5-Style Opacity used by the ammo readout.
        BioToolOpacity = Config.Bind("10-BioBar", "Opacity", 0.65f, new ConfigDescription("竖条不透明度（独立于弹药 UI）。\nBar opacity (independent of the ammo UI).", new AcceptableValueRange<float>(0.1f, 1f)));

        IconEnabled = Config.Bind("10-BioIcon", "IconEnabled", true, "在弹药读数下方显示 BIO 充能图标（左→右填充）。\nShow the bio charge icon under the ammo readout.");
        IconScale = Config.Bind("10-BioIcon", "IconScale", 1f, new ConfigDescription("图标缩放。\nIcon scale.", new AcceptableValueRange<float>(0.3f, 2f)));
        IconOffsetY = Config.Bind("10-BioIcon", "IconOffsetY", 70f, "图标相对弹药读数的下移量（像素）。\nDownward offset of the icon (px).");
        IconOpacity = Config.Bind("10-BioIcon", "Opacity", 0.65f, new ConfigDescription("图标不透明度（独立于弹药 UI）。\nIcon opacity (independent of the ammo UI).", new AcceptableValueRange<float>(0.1f, 1f)));
        IconHideWhenReady = Config.Bind("10-BioIcon", "HideWhenReady", false, "冷却结束后隐藏图标（只显示未就绪状态）。\nHide the icon once charged.");
        IconCooldownColor = Config.Bind("10-BioIcon", "CooldownColor", "#FF4A3D", "图标冷却中颜色。\nIcon charging colour.");
        IconReadyColor = Config.Bind("10-BioIcon", "ReadyColor", "#FFFFFF", "图标就绪颜色。\nIcon ready colour.");
        // Bound under 10-BioBar even though it follows the icon entries; the section string, not
        // its place in this sequence, decides which group it belongs to.
        BarHideWhenReady = Config.Bind("10-BioBar", "HideWhenReady", false, "冷却结束后隐藏竖条与 READY。\nHide the bar once charged.");
        DebugLog = Config.Bind("9-Debug", "LogEveryTwoSeconds", false, "每两秒把状态打到日志（排查用，平时关掉）。\nLog state every two seconds (debugging only).");

        // Patching sits in a try block so that a failure only logs a warning; Load then carries on
        // and still adds the behaviour.
        try
        {
            var harmony = new Harmony(GUID);
            // PatchAll with a type applies only the Harmony patches declared on that one class,
            // not every patch in the assembly.
            harmony.PatchAll(typeof(HudVisibilityPatch));
            L.LogInfo("[BIOCOM] Harmony patch applied (PlayerGuiLayer.SetVisible).");
        }
        catch (Exception ex)
        {
            L.LogWarning("[BIOCOM] Harmony patch failed: " + ex.Message);
        }

        L.LogInfo("[BIOCOM] v1.2.0 loaded.");
        // BasePlugin.AddComponent registers the type with IL2CPP and attaches an instance to a
        // game object that BepInEx manages; it runs last so every config entry is already bound
        // when the behaviour starts.
        AddComponent<HoloAmmoBehaviour>();
    }
}
