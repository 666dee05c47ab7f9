// Shadow shells and boss weakspot rings, through the patched spawn methods and the frame's ticks.
using System.Linq;
using Enemies;
using UnityEngine;
using Xunit;
using static HoloAmmo.Tests.Game;
using Object = UnityEngine.Object;

namespace HoloAmmo.Tests
{
    /// <summary>
    /// Each test spawns its enemies through one EnemyAllocator, finds what the plug-in added by
    /// object name, and ends with Clear; any other setting a test changes is put back first,
    /// because the scene and plug-in are shared with every other test.
    /// </summary>
    public class EnemyTests
    {
        /// <summary>
        /// Static because xUnit builds a new instance for every test, so ids keep rising from 100
        /// across the whole run and no two prefabs share one.
        /// </summary>
        private static uint _nextId = 100;
        /// <summary>
        /// SpawnEnemy leaves the agent it created in m_spawnedEnemyAgent, which Spawn hands back.
        /// </summary>
        private readonly EnemyAllocator _allocator = new EnemyAllocator();

        public EnemyTests()
        {
            Frames(1); // loads the plug-in before its settings are read
            // Both features start on in every test; Clear switches them off again at the end.
            Plugin.ShadowEnabled.Value = true; Plugin.WeakspotEnabled.Value = true;
        }

        /// <summary>An enemy like the game's: damage base, a skinned body and weakspot limbs.</summary>
        private static GameObject Prefab(string name, bool body, params string[] limbs)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var a = go.AddComponent<EnemyAgent>();
            // The data block takes the prefab name; in these tests a name with "Shadow" gets a
            // shell and "Tank" gets weakspot rings, while Striker_Wave gets neither.
            a.EnemyDataID = _nextId++; a.EnemyData = new GameData.EnemyDataBlock { name = name };
            var dmg = go.AddComponent<Dam_EnemyDamageBase>();
            dmg.HealthMax = dmg.Health = 1000f;
            // Bodies of names containing "Shadow" get the NO_DRAW shader keyword; the others keep
            // a plain material.
            if (body) AddBody(go, name.Contains("Shadow"));
            foreach (var l in limbs)
            {
                var limb = new GameObject(l).AddComponent<Dam_EnemyDamageLimb>();
                limb.transform.SetParent(go.transform, false);
                // Every limb sits at the same local point, 0.6 right of and 1.5 above the root,
                // with a 0.5 m box collider.
                limb.transform.localPosition = new Vector3(0.6f, 1.5f, 0f);
                // Limbs share the agent's damage base, so the ring test moves through health
                // stages by setting the base's Health; the limbs' own 100 health stays untouched.
                limb.m_type = eLimbDamageType.Weakspot; limb.m_base = dmg; limb.m_healthMax = limb.m_health = 100f;
                limb.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
            }
            return go;
        }

        private static SkinnedMeshRenderer AddBody(GameObject enemy, bool noDraw)
        {
            var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            body.transform.SetParent(enemy.transform, false);
            // Two corner vertices give bounds from (-0.5, 0, -0.5) to (0.5, 2, 0.5), a 1 by 2 by 1
            // box; RecalculateBounds is what makes the mesh report them.
            body.sharedMesh = new Mesh { vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 2f, 0.5f) } };
            body.sharedMesh.RecalculateBounds();
            body.sharedMaterial = new Material(Shader.Find("GTFO/Standard"));
            if (noDraw) body.sharedMaterial.EnableKeyword("NO_DRAW");
            return body;
        }

        private EnemyAgent Spawn(GameObject prefab, Vector3 at) { _allocator.SpawnEnemy(prefab, at); return _allocator.m_spawnedEnemyAgent; }
        private static SkinnedMeshRenderer[] Shells(Component enemy) =>
            enemy.GetComponentsInChildren<SkinnedMeshRenderer>().Where(r => r.name == "BIOCOM_ShadowShell").ToArray();
        /// <summary>
        /// Inactive objects are included, so a ring hidden by distance still counts and only a
        /// destroyed ring drops out.
        /// </summary>
        private static GameObject[] Rings() =>
            Object.FindObjectsOfType<GameObject>(true).Where(g => g.name == "BIOCOM_WeakspotMark").ToArray();
        /// <summary>
        /// Reads the _Color of the first ring's shared material only.
        /// </summary>
        private static Color RingColour() => Rings()[0].GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color");
        private static void Clear(params Component[] enemies)
        {
            // The new-level event drops the plug-in's pending retries and rings, as the tests
            // below show, before the enemies go; the camera returns to where Game placed it.
            LevelGeneration.LG_Factory.OnFactoryBuildStart?.Invoke();
            foreach (var e in enemies) Object.Destroy(e.gameObject);
            ViewCamera.transform.position = new Vector3(0f, 1.6f, 0f);
            Plugin.ShadowEnabled.Value = false; Plugin.WeakspotEnabled.Value = false;
        }

        [Fact]
        public void Shadow_enemy_gets_one_emissive_shell_that_follows_config_and_hides_far_away()
        {
            var shadow = Spawn(Prefab("Striker_Shadow", true), new Vector3(3f, 0f, 8f));
            var plain = Spawn(Prefab("Striker_Wave", true), new Vector3(-3f, 0f, 8f));
            // The shadow enemy gets exactly one shell and the plain one none.
            var shell = Assert.Single(Shells(shadow));
            Assert.Empty(Shells(plain));
            var body = shadow.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "Body");
            // The shell is a sibling of the body that reuses its mesh and is scaled by
            // ShadowScale.
            Assert.Same(body.transform.parent, shell.transform.parent);
            Assert.Same(body.sharedMesh, shell.sharedMesh);
            Assert.Equal(Plugin.ShadowScale.Value, shell.transform.localScale.x, 3);
            Assert.True(shell.enabled);

            var first = shell.sharedMaterial;
            // Fifteen frames are enough for new scale and glow settings to apply; the glow change
            // gives the shell a new material rather than editing the old one.
            Plugin.ShadowScale.Value = 1.15f; Plugin.ShadowGlowColor.Value = "#102030"; Frames(15);
            Assert.Equal(1.15f, shell.transform.localScale.x, 3);
            Assert.NotSame(first, shell.sharedMaterial);

            // From (0, 1.6, -80) the shadow at (3, 0, 8) is about 88 m away, past the 30 m limit
            // restored below, so the shell is disabled.
            ViewCamera.transform.position = new Vector3(0f, 1.6f, -80f); Frames(15);
            Assert.False(shell.enabled);
            Plugin.ShadowMaxDistance.Value = 0f; Frames(15); // 0 means no limit
            Assert.True(shell.enabled);
            // Puts back the values the later tests expect.
            Plugin.ShadowMaxDistance.Value = 30f; Plugin.ShadowScale.Value = 1.1f; Plugin.ShadowGlowColor.Value = "#050507";
            Clear(shadow, plain);
        }

        [Fact]
        public void Shadow_model_built_after_spawn_gets_its_shell_on_retry_unless_a_new_level_starts()
        {
            // Built without a body, so at spawn there is nothing for a shell to copy.
            var late = Spawn(Prefab("Striker_Shadow", false), new Vector3(3f, 0f, 8f));
            AddBody(late.gameObject, true);
            Assert.Empty(Shells(late));
            // Sixty frames, one second, give the retry time to find the late body.
            Frames(60);
            Assert.Single(Shells(late));

            var dropped = Spawn(Prefab("Striker_Shadow", false), new Vector3(3f, 0f, 8f));
            // A new level starting before the body appears drops the pending retry, so no shell
            // comes even after sixty frames.
            LevelGeneration.LG_Factory.OnFactoryBuildStart?.Invoke();
            AddBody(dropped.gameObject, true); Frames(60);
            Assert.Empty(Shells(dropped));
            Clear(late, dropped);
        }

        [Fact]
        public void Boss_tumours_get_rings_whose_colour_follows_health_stages_and_hold()
        {
            // Three weakspot limbs, of which only the two egg sacks are expected to get rings.
            var boss = Spawn(Prefab("Tank", true, "EggSack_L", "EggSack_R", "Head"), new Vector3(0f, 0f, 12f));
            var plain = Spawn(Prefab("Striker_Wave", true, "EggSack_L"), new Vector3(-3f, 0f, 8f));
            Assert.Equal(2, Rings().Length); // the head and the non-boss get none
            var health = boss.GetComponent<Dam_EnemyDamageBase>();
            Frames(6);
            Color full = RingColour();
            Assert.True(full.b > full.r);                    // Color, cyan
            Assert.All(Rings(), r => Assert.True(r.transform.localScale.x > 0f));
            // Each ring takes the camera's rotation, so it faces the viewer.
            Assert.Equal(ViewCamera.transform.rotation, Rings()[0].transform.rotation);

            // 400 of 1000 is 40 %, a lower stage than full, yet the colour stays for these 12
            // frames.
            health.Health = 400f; Frames(12);                   // within StageHold of the first stage
            Assert.Equal(full, RingColour());
            Frames(60);
            // After 72 frames in all, 1.2 s, the new stage shows.
            Color mid = RingColour();
            Assert.True(mid.r > mid.g && mid.g > mid.b);      // ColorMid, orange
            health.Health = 1000f; Frames(7);                  // recovery applies at once
            Assert.Equal(full.b > full.r, RingColour().b > RingColour().r);
            // After 70 more frames, 100 of 1000 is 10 %, which turns the rings red.
            Frames(70); health.Health = 100f; Frames(7);
            Color low = RingColour();
            Assert.True(low.g < 0.05f * low.r && low.b < 0.05f * low.r); // ColorDamaged, red
            Frames(10);
            Assert.NotEqual(low.r, RingColour().r, 3);        // the critical stage pulses

            Plugin.WeakspotIgnoreDepth.Value = false; Frames(7);
            // 4 is LessEqual in Unity's CompareFunction, an ordinary depth test, used once depth
            // is no longer ignored.
            Assert.Equal(4f, Rings()[0].GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_ZTest"));
            Plugin.WeakspotIgnoreDepth.Value = true;

            // The boss at (0, 0, 12) is now about 92 m from the camera, so its rings are
            // deactivated but not destroyed.
            ViewCamera.transform.position = new Vector3(0f, 1.6f, -80f); Frames(7);
            Assert.All(Rings(), r => Assert.False(r.activeSelf));
            // A new level removes the rings outright within two frames.
            LevelGeneration.LG_Factory.OnFactoryBuildStart?.Invoke(); Frames(2);
            Assert.Empty(Rings());
            Clear(boss, plain);
        }

        [Fact]
        public void Replicated_spawn_gets_its_shell_and_rings_too()
        {
            // The copy is made with Instantiate rather than SpawnEnemy, so only the OnEnemySpawned
            // patch can decorate it.
            var go = Object.Instantiate(Prefab("Tank_Shadow", true, "EggSack_L"), null);
            var agent = go.GetComponent<EnemyAgent>();
            // The replicator hands over the agent through ReplicatorSupplier.
            _allocator.OnEnemySpawned(new EnemyReplicator { ReplicatorSupplier = agent });
            // Tank_Shadow has one EggSack limb, so it gets one shell and one ring.
            Assert.Single(Shells(agent));
            Assert.Single(Rings());
            Clear(agent);
        }
    }
}
