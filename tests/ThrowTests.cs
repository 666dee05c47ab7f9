// The throw-arc preview through the patched ThrowingWeapon.Update, and the trajectory rules.
using System.Collections.Generic;
using System.Linq;
using Enemies;
using UnityEngine;
using Xunit;
using static HoloAmmo.Tests.Game;
using Object = UnityEngine.Object;

namespace HoloAmmo.Tests
{
    /// <summary>
    /// Each test builds its own floor, weapons and enemy and destroys them at the end, so later
    /// tests see an empty scene.
    /// </summary>
    public class ThrowTests
    {
        public ThrowTests() => Frames(1); // loads the plug-in before its settings are read

        private static BoxCollider Box(string name, Vector3 at, Vector3 size)
        {
            var box = new GameObject(name).AddComponent<BoxCollider>();
            box.transform.position = at; box.size = size;
            return box;
        }

        /// <summary>
        /// Only active dashes count, so lite mode's unused dashes are left out.
        /// </summary>
        private static List<LineRenderer> Dashes() => Object.FindObjectsOfType<GameObject>(true)
            .Where(g => g.name.StartsWith("Dash") && g.activeInHierarchy).Select(g => g.GetComponent<LineRenderer>()).ToList();
        private static bool ArcShown => Find<Transform>("AdvancedBIOCOM.ThrowArc") != null;
        /// <summary>
        /// The ring's first point, turned from its local space into world space.
        /// </summary>
        private static Vector3 RingCentre() { var r = Find<LineRenderer>("Ring"); return r.transform.TransformPoint(r.GetPosition(0)); }

        [Fact]
        public void Charged_throw_draws_the_arc_to_the_floor_and_highlights_a_glued_enemy()
        {
            // The box spans y -1 to 0, so its top is the floor at height 0, and z from -10 to 30.
            var floor = Box("Floor", new Vector3(0f, -0.5f, 10f), new Vector3(40f, 1f, 40f));
            var nade = new GameObject("Grenade").AddComponent<ThrowingWeapon>();
            nade.transform.SetParent(ViewCamera.transform, false); nade.transform.localPosition = new Vector3(0.2f, -0.2f, 0.4f);
            nade.Owner = Agent; nade.PublicName = "C-Foam Grenade"; nade.m_inThrowCharge = true;
            Frames(60);
            // 26 dashes and a ring of 21 points, 20 segments plus the closing point.
            Assert.Equal(26, Dashes().Count);
            Assert.Equal(21, Find<LineRenderer>("Ring").positionCount);
            Assert.Equal(0.02f, RingCentre().y, 2); // on the floor's top, lifted 0.02 along the normal
            Assert.InRange(RingCentre().z, 5f, 15f);
            Assert.Equal(1f, Find<LineRenderer>("Ring").transform.forward.y, 3); // the ribbon lies flat on the floor
            // A plain throw is white at ThrowArcOpacity.
            Assert.Equal(new Color(1f, 1f, 1f, Plugin.ThrowArcOpacity.Value), Dashes()[0].startColor);

            var enemy = new GameObject("Striker").AddComponent<EnemyAgent>();
            var limb = new GameObject("Chest").AddComponent<Dam_EnemyDamageLimb>();
            limb.transform.SetParent(enemy.transform, false);
            limb.gameObject.AddComponent<BoxCollider>().size = new Vector3(1.5f, 2f, 1f);
            // The chest box spans z 5.5 to 6.5, across the arc's path, so the ring must land short
            // of z 6.
            enemy.transform.position = new Vector3(0f, 1f, 6f);
            Frames(30);
            Assert.True(RingCentre().z < 6f);
            ColorUtility.TryParseHtmlString(Plugin.ThrowArcEnemyColor.Value, out var red);
            // A C-Foam grenade aimed at an enemy turns the enemy colour at 1.35 times the opacity.
            Assert.Equal(new Color(red.r, red.g, red.b, Plugin.ThrowArcOpacity.Value * 1.35f), Dashes()[0].startColor);

            nade.PublicName = "Frag Grenade"; Frames(2);
            // Under another name the arc goes back to white, full green.
            Assert.Equal(1f, Dashes()[0].startColor.g);
            // OnUnWield hides the arc at once, without waiting for a frame.
            nade.OnUnWield();
            Assert.False(ArcShown);
            Object.Destroy(nade.gameObject); Object.Destroy(enemy.gameObject); Object.Destroy(floor.gameObject);
        }

        [Fact]
        public void Arc_hides_when_not_charging_remote_disabled_or_stale_and_lite_mode_thins_it()
        {
            var floor = Box("Floor", new Vector3(0f, -0.5f, 10f), new Vector3(40f, 1f, 40f));
            var nade = new GameObject("Grenade").AddComponent<ThrowingWeapon>();
            nade.transform.SetParent(ViewCamera.transform, false);
            nade.Owner = Agent; nade.m_inThrowCharge = true;
            Frames(5); Assert.True(ArcShown);
            // Stopping the charge hides the arc within one frame.
            nade.m_inThrowCharge = false; Frames(1); Assert.False(ArcShown);
            nade.m_inThrowCharge = true; Frames(1); Assert.True(ArcShown);

            Plugin.ThrowArcLite.Value = true; Frames(5);
            // Lite mode draws 12 dashes and a ring of 11 points, 10 segments.
            Assert.Equal(12, Dashes().Count);
            Assert.Equal(11, Find<LineRenderer>("Ring").positionCount);
            Plugin.ThrowArcLite.Value = false;

            Plugin.ThrowArcEnabled.Value = false; Frames(1); Assert.False(ArcShown);
            Plugin.ThrowArcEnabled.Value = true; Frames(1); Assert.True(ArcShown);

            var other = new GameObject("Teammate").AddComponent<Player.PlayerAgent>();
            // A weapon owned by another player draws no arc.
            nade.Owner = other; Frames(1); Assert.False(ArcShown);
            nade.Owner = Agent; Frames(1); Assert.True(ArcShown);
            var theirs = new GameObject("TheirGrenade").AddComponent<ThrowingWeapon>();
            // Another player's weapon, idle, charging or unwielded, leaves the local arc as it is.
            theirs.Owner = other; Frames(1); Assert.True(ArcShown); // their idle weapon leaves our arc alone
            theirs.m_inThrowCharge = true; Frames(1); Assert.True(ArcShown);
            theirs.OnUnWield(); Assert.True(ArcShown);
            Object.Destroy(theirs.gameObject);

            // The weapon stops updating while still charging: the watchdog hides the arc.
            nade.enabled = false; Frames(10); Assert.True(ArcShown); Frames(10); Assert.False(ArcShown);
            Object.Destroy(nade.gameObject); Object.Destroy(other.gameObject); Object.Destroy(floor.gameObject);
        }

        [Fact]
        public void Trajectory_ends_on_the_surface_it_hits_with_that_surface_normal()
        {
            // The wall's centre is at z 5.5 and it is 1 m thick, so its near face is at z 5.
            var wall = Box("Wall", new Vector3(0f, 0f, 5.5f), new Vector3(10f, 10f, 1f));
            var origin = new Vector3(0f, 1f, 0f);
            var r = ThrowTrajectory.Simulate(origin, Vector3.forward, 1f, -1, 0.6f, 0f, new List<Vector3>());
            Object.Destroy(wall.gameObject);
            Assert.True(r.Hit);
            Assert.Same(wall, r.Collider);
            // The path ends on the near face, with a normal pointing back at the thrower.
            Assert.Equal(5f, r.Impact.z, 3);
            Assert.Equal(new Vector3(0f, 0f, -1f), r.Normal);
            Assert.Equal(r.Impact, r.Points[^1]);
            // Distance is the straight line from origin to impact, not the length of the curve.
            Assert.Equal(Vector3.Distance(origin, r.Impact), r.Distance, 4);
        }

        [Fact]
        public void Trajectory_without_a_hit_falls_to_the_floor_at_minus_fifty()
        {
            // No collider is left in this test, so the path ends on the step that crosses y -50.
            var r = ThrowTrajectory.Simulate(Vector3.zero, Vector3.forward, 1f, 0, 0.6f, 0.12f, null);
            Assert.False(r.Hit);
            Assert.True(r.Impact.y < -50f && r.Points[^2].y >= -50f);
            // Without a hit the normal is straight up.
            Assert.Equal(Vector3.up, r.Normal);
        }

        [Fact]
        public void Charge_is_clamped_to_between_point_six_and_one()
        {
            // The second point is where the throw is after one step.
            Vector3 Second(float charge) => ThrowTrajectory.Simulate(Vector3.zero, Vector3.forward, charge, 0, 0.6f, 0f, null).Points[1];
            // Charges below 0.6 act as 0.6, and above 1 as 1.
            Assert.Equal(Second(0.6f), Second(0.1f));
            Assert.Equal(Second(1f), Second(3f));
            // At full charge the first step moves 13 × fixedDeltaTime along forward.
            Assert.Equal(13f * Time.fixedDeltaTime, Second(1f).z, 4);
        }

        [Fact]
        public void Ring_closes_and_squashes_its_second_axis()
        {
            var pts = new List<Vector3>();
            // Radius 2 with factor 0.5 over 12 segments gives 13 points, the last closing the
            // loop.
            ThrowTrajectory.BuildRing(pts, Vector3.zero, Vector3.up, 2f, 0.5f, 12);
            Assert.Equal(13, pts.Count);
            Assert.True(Vector3.Distance(pts[0], pts[12]) < 1e-4f);
            Assert.Equal(2f, pts.Max(p => p.x), 3);
            // The second axis reaches only 2 × 0.5 = 1.
            Assert.Equal(1f, pts.Max(p => p.z), 3);
            // Every point is lifted 0.02 along the up normal.
            Assert.All(pts, p => Assert.Equal(0.02f, p.y, 4));
        }
    }
}
