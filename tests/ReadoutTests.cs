// What the frame loop drives: ammo readout, hide gate, bio bar and icon, config hot reload, debug log.
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static HoloAmmo.Tests.Game;
using Object = UnityEngine.Object;

namespace HoloAmmo.Tests
{
    /// <summary>
    /// Every test reads the one shared scene from Game and puts back the gun, scanner, camera and
    /// settings it changed; waits of 60 to 70 frames are a little over one second at the 1/60 s
    /// step.
    /// </summary>
    public class ReadoutTests
    {
        public ReadoutTests() => Frames(1); // loads the plug-in before its settings are read

        /// <summary>
        /// Only active objects named Bar count, so bars hidden by ShowBars or dropped by a smaller
        /// BarCount are left out.
        /// </summary>
        private static Image[] Bars() => Object.FindObjectsOfType<GameObject>(true)
            .Where(g => g.name.StartsWith("Bar") && g.activeInHierarchy).Select(g => g.GetComponent<Image>()).ToArray();
        /// <summary>
        /// The readout counts as shown only while its root object is active in the hierarchy.
        /// </summary>
        private static bool Shown => Find<RectTransform>("HoloAmmoRoot") != null;
        /// <summary>
        /// Both overloads force alpha to 1, so the checks compare hue only, whatever alpha the
        /// readout applies.
        /// </summary>
        private static Color Rgb(string hex) { ColorUtility.TryParseHtmlString(hex, out var c); return new Color(c.r, c.g, c.b, 1f); }
        private static Color Rgb(Color c) => new Color(c.r, c.g, c.b, 1f);

        [Fact]
        public void Readout_shows_clip_reserve_and_lit_bars_where_the_gun_is()
        {
            Gun.m_clip = 24; Frames(30);
            // 24 in the clip and 120 in the pack are the values Game set up.
            Assert.Equal("24", Find<TextMeshProUGUI>("Clip").text);
            Assert.Equal("120", Find<TextMeshProUGUI>("Reserve").text);
            Assert.Equal(Rgb(Plugin.ClipColor.Value), Rgb(Find<TextMeshProUGUI>("Clip").color));
            Assert.Equal(Rgb(Plugin.ReserveColor.Value), Rgb(Find<TextMeshProUGUI>("Reserve").color));
            // BarCount was saved as 20 and clamped to 12; 24 of 30 lights ceil(9.6) = 10.
            Assert.Equal(12, Bars().Length);
            Assert.Equal(10, Bars().Count(b => b.color.a > 0.5f));

            // The readout follows the gun across the screen.
            float x = Find<RectTransform>("HoloAmmoRoot").anchoredPosition.x;
            // Moving the gun 0.1 m right must shift the readout more than 50 px; 60 frames let it
            // settle.
            Gun.transform.localPosition = new Vector3(0.35f, -0.2f, 0.6f); Frames(60);
            Assert.True(Find<RectTransform>("HoloAmmoRoot").anchoredPosition.x > x + 50f);
            Gun.transform.localPosition = new Vector3(0.25f, -0.2f, 0.6f); Frames(60);
        }

        [Fact]
        public void Low_ammo_turns_the_readout_low_colour_at_or_below_LowPercent()
        {
            // With 40 rounds, 11 is 27.5 %, just above the 25 % line, so the colour stays normal.
            Gun.ClipSize = 40;
            Gun.m_clip = 11; Frames(2);
            Assert.Equal(Rgb(Plugin.ClipColor.Value), Rgb(Find<TextMeshProUGUI>("Clip").color));
            Gun.m_clip = 10; Frames(2); // 10 of 40 is exactly 25 %
            Assert.Equal(Rgb(Plugin.LowColor.Value), Rgb(Find<TextMeshProUGUI>("Clip").color));
            Assert.Equal(Rgb(Plugin.LowColor.Value), Rgb(Bars()[0].color));
            // 10 of 40 lights a quarter of the 12 bars, which is 3.
            Assert.Equal(3, Bars().Count(b => b.color.a > 0.5f));
            Gun.ClipSize = 30; Gun.m_clip = 24; Frames(2);
        }

        [Fact]
        public void Reserve_that_cannot_be_read_is_hidden()
        {
            var storage = Backpack.AmmoStorage;
            // A missing ammo storage hides the reserve text within 20 frames while the clip stays.
            Backpack.AmmoStorage = null; Frames(20);
            Assert.Null(Find<TextMeshProUGUI>("Reserve"));
            Assert.NotNull(Find<TextMeshProUGUI>("Clip"));
            Backpack.AmmoStorage = storage; Frames(20);
            Assert.Equal("120", Find<TextMeshProUGUI>("Reserve").text);
        }

        [Fact]
        public void Show_switches_hide_their_parts_after_the_saved_edit()
        {
            Plugin.ShowClip.Value = false; Plugin.ShowReserve.Value = false; Plugin.ShowBars.Value = false;
            // The switches take effect within 70 frames; the root stays shown even with all three
            // parts hidden.
            Frames(70);
            Assert.True(Shown);
            Assert.Null(Find<TextMeshProUGUI>("Clip"));
            Assert.Null(Find<TextMeshProUGUI>("Reserve"));
            Assert.Empty(Bars());
            Plugin.ShowClip.Value = true; Plugin.ShowReserve.Value = true; Plugin.ShowBars.Value = true;
            Frames(70);
            Assert.NotNull(Find<TextMeshProUGUI>("Clip"));
        }

        [Fact]
        public void Aiming_moves_the_readout_to_the_ADS_point_and_scales_it_by_FOV_and_AdsScale()
        {
            Frames(60);
            float hip = Find<RectTransform>("HoloAmmoRoot").localScale.x;
            ViewCamera.fieldOfView = 40f; Frames(120);
            var root = Find<RectTransform>("HoloAmmoRoot");
            // The FOV drops from 60 to 40, so the scale grows by tan 30° / tan 20°, about 0.577 /
            // 0.364 = 1.59, then by AdsScale.
            float expect = hip * Mathf.Tan(30f * Mathf.Deg2Rad) / Mathf.Tan(20f * Mathf.Deg2Rad) * Plugin.AdsScale.Value;
            Assert.Equal(expect, root.localScale.x, 2);
            // The ADS point is a viewport fraction measured from the screen centre in pixels, plus
            // a pixel offset.
            Assert.Equal(Screen.width * (Plugin.AdsViewportX.Value - 0.5f) + Plugin.AdsOffsetX.Value, root.anchoredPosition.x, 0);
            Assert.Equal(Screen.height * (Plugin.AdsViewportY.Value - 0.5f) + Plugin.AdsOffsetY.Value, root.anchoredPosition.y, 0);
            // MaxScale caps it.
            Plugin.MaxScale.Value = 0.5f; Frames(120);
            Assert.Equal(0.5f, Find<RectTransform>("HoloAmmoRoot").localScale.x, 2);
            // Puts back the cap and field of view.
            Plugin.MaxScale.Value = 2.2f; ViewCamera.fieldOfView = 60f; Frames(120);
        }

        [Fact]
        public void Gate_hides_everything_while_the_HUD_is_hidden_unfocused_EMPed_or_disabled()
        {
            var emp = EOSExt.EMP.Impl.Handlers.EMPPlayerHudHandler.Instance;
            Frames(5); Assert.True(Shown);
            Gui.SetVisible(false); Frames(5); Assert.False(Shown);
            Gui.SetVisible(true); Frames(5); Assert.True(Shown);
            Application.isFocused = false; Frames(5); Assert.False(Shown);
            Application.isFocused = true; Frames(5); Assert.True(Shown);
            // The EMP is given 20 frames to take effect where the other gates get 5; EmpIgnore
            // overrides it.
            emp.Emped = true; Frames(20); Assert.False(Shown);
            Plugin.EmpIgnore.Value = true; Frames(5); Assert.True(Shown);
            Plugin.EmpIgnore.Value = false; emp.Emped = false; Frames(20); Assert.True(Shown);
            // Disabling the plug-in removes the bio bar as well as the readout.
            Plugin.Enabled.Value = false; Frames(5); Assert.False(Shown); Assert.Null(Find<Image>("BioFill"));
            Plugin.Enabled.Value = true; Frames(5); Assert.True(Shown);
        }

        [Fact]
        public void Readout_hides_when_the_player_holds_no_firearm()
        {
            // The scanner is not a firearm, and holding nothing hides the readout too.
            Agent.Inventory.WieldedItem = Scanner; Frames(5); Assert.False(Shown);
            Agent.Inventory.WieldedItem = null; Frames(5); Assert.False(Shown);
            Agent.Inventory.WieldedItem = Gun; Frames(5); Assert.True(Shown);
        }

        [Fact]
        public void Bio_bar_and_icon_fill_with_the_scanner_recharge()
        {
            Scanner.m_rechargeDuration = 10f; Scanner.m_rechargeStartTime = Time.time; Scanner.m_recharging = true;
            Frames(150); // 2.5 of 10 s
            var fill = Find<Image>("BioFill");
            // The fill's full height is two less than BioToolBarHeight.
            float inner = Plugin.BioToolBarHeight.Value - 2f;
            // 150 frames is 2.5 s of a 10 s recharge, a quarter of the inner height.
            Assert.Equal(inner * 0.25f, fill.rectTransform.sizeDelta.y, 0);
            Assert.Equal(Rgb(Plugin.BioToolCooldownColor.Value), Rgb(fill.color));
            Assert.Equal(24f, Find<RectTransform>("ScanClip").sizeDelta.x, 0);
            Assert.Equal("", Find<TextMeshProUGUI>("BioText").text);
            // 630 frames in all, 10.5 s, passes the 10 s recharge, so the bar is full and reads
            // READY.
            Frames(480);
            Assert.Equal(inner, fill.rectTransform.sizeDelta.y, 0);
            Assert.Equal(Rgb(Plugin.BioToolReadyColor.Value), Rgb(fill.color));
            Assert.Equal("READY", Find<TextMeshProUGUI>("BioText").text);
            // BarHideWhenReady takes away the fill but leaves the scan icon.
            Plugin.BarHideWhenReady.Value = true; Frames(2);
            Assert.Null(Find<Image>("BioFill"));
            Assert.NotNull(Find<RectTransform>("ScanIcon"));
            Plugin.BarHideWhenReady.Value = false; Scanner.m_recharging = false; Frames(70);
        }

        [Fact]
        public void Editing_the_saved_cfg_reloads_it_within_a_second_unless_HotReload_is_off()
        {
            Frames(70);
            string path = Game.Plugin.Config.ConfigFilePath, saved = File.ReadAllText(path);
            // The edit relies on the file holding exactly "ClipColor = #FFFFFF" and "BarCount =
            // 12"; if the text differs, Replace changes nothing and the checks fail.
            File.WriteAllText(path, saved.Replace("ClipColor = #FFFFFF", "ClipColor = #00FF00").Replace("BarCount = 12", "BarCount = 8"));
            Frames(70);
            Assert.Equal(Rgb("#00FF00"), Rgb(Find<TextMeshProUGUI>("Clip").color));
            Assert.Equal(8, Bars().Length);
            // With HotReload off, the edit to 3 bars is ignored and 8 stay.
            Plugin.HotReload.Value = false;
            File.WriteAllText(path, File.ReadAllText(path).Replace("BarCount = 8", "BarCount = 3"));
            Frames(70);
            Assert.Equal(8, Bars().Length);
            File.WriteAllText(path, saved);
            // Writing the saved text back and reloading by hand restores the settings it held.
            Game.Plugin.Config.Reload(); Frames(70);
            Assert.Equal(12, Bars().Length);
        }

        [Fact]
        public void Bad_colour_falls_back_and_out_of_range_value_is_clamped()
        {
            Plugin.ClipColor.Value = "not-a-colour"; Frames(70);
            // An unparseable colour falls back to white.
            Assert.Equal(Color.white, Rgb(Find<TextMeshProUGUI>("Clip").color));
            Plugin.ClipColor.Value = "#FFFFFF";
            Plugin.LowPercent.Value = 500;
            // Setting 500 is clamped at once, before any frame runs.
            Assert.True(Plugin.LowPercent.Value <= 100);
            Plugin.LowPercent.Value = 25; Frames(70);
        }

        [Fact]
        public void Debug_log_writes_the_state_line_every_two_seconds()
        {
            Plugin.DebugLog.Value = true;
            // 250 frames is about 4.2 s, so the state line appears at 2 s and 4 s, two times;
            // fov=60.0 is the camera's starting field of view.
            string log = Log(() => Frames(250));
            Plugin.DebugLog.Value = false;
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("[BIOCOM] clip=24/30 reserve=120 fov=60.0")));
            // With DebugLog off, the same span logs no state line.
            Assert.DoesNotContain("clip=", Log(() => Frames(250)));
        }
    }
}
