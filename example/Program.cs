// The host's part: creates the plug-in with its config in a given folder, calls Load, sets up a
// local player holding a gun, runs frames and prints what the plug-in produced.
// Usage: dotnet run --project example -- [ammo|hide|bio|reload|throw|enemies] [config folder]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Enemies;
using Gear;
using HoloAmmo;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// With no arguments the ammo scenario runs; a name that matches no case in the switch still writes
// the config and loads the plug-in, but runs no frames and prints nothing.
string scenario = args.Length > 0 ? args[0] : "ammo";
// This must be set before the plug-in is constructed, because BasePlugin's constructor builds the
// config file path from Paths.ConfigPath.
Paths.ConfigPath = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "holoammo-example");
// Settings a user would have saved before starting the game.
string preset = scenario switch
{
    "hide" => "[8-EMP]\nEnabled = true\n",
    "debug" => "[9-Debug]\nLogEveryTwoSeconds = true\n",
    "enemies" => "[12-Shadow]\nEnabled = true\n[13-Weakspot]\nEnabled = true\n",
    _ => "",
};
Directory.CreateDirectory(Paths.ConfigPath);
// The file is written before the plug-in exists because its ConfigFile reads the file in its
// constructor. For scenarios with an empty preset, this wipes any file left by an earlier run, so
// every setting starts at its default.
File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg"), preset);
// The EMP add-on, loaded before this plug-in, has its HUD handler up.
EOSExt.EMP.Impl.Handlers.EMPPlayerHudHandler.Instance = new();
var plugin = new Plugin();
// Load runs before any camera, player or item exists; those are only present from the first Frames
// call on.
plugin.Load();

var camera = new GameObject("Camera").AddComponent<Camera>();
camera.transform.position = new Vector3(0f, 1.6f, 0f);
var gui = new GameObject("PlayerGuiLayer").AddComponent<PlayerGuiLayer>();
// IsLocal makes the agent pass IsLocallyOwned, so PlayerManager.GetLocalPlayerAgent returns it
// once it is in PlayerAgentsInLevel. The backpack below is found as the local one through this
// same SNet_Player.
var me = new SNet_Player { IsLocal = true };
var agent = new GameObject("LocalPlayer").AddComponent<LocalPlayerAgent>();
agent.gameObject.layer = 8;
agent.Owner = me;
agent.Inventory = new PlayerInventoryBase();
PlayerManager.PlayerAgentsInLevel.Add(agent);
var gun = new GameObject("Gun").AddComponent<BulletWeapon>();
// With worldPositionStays false, the next localPosition is taken relative to the camera, so the
// gun sits 0.25 right, 0.2 down and 0.6 ahead of the eye point.
gun.transform.SetParent(camera.transform, false);
gun.transform.localPosition = new Vector3(0.25f, -0.2f, 0.6f);
gun.Owner = agent; gun.ClipSize = 30; gun.m_clip = 24;
var scanner = new GameObject("Scanner").AddComponent<EnemyScanner>();
scanner.Owner = agent;
var backpack = new PlayerBackpack { Owner = me, AmmoStorage = new PlayerAmmoStorage() };
// This puts 120 standard rounds in reserve; GetBulletsInPack reads 0 for every other ammo type.
backpack.AmmoStorage.SetBulletsInPack(AmmoType.Standard, 120);
backpack.Slots[InventorySlot.GearClass] = new BackpackItem { Instance = scanner };
PlayerBackpackManager.Backpacks.Add(backpack);
agent.Inventory.WieldedItem = gun;

// Each step is one 60 fps frame, so n frames advance Time.time by n/60 s (30 frames = 0.5 s).
void Frames(int n) { for (int i = 0; i < n; i++) Host.Step(1f / 60f); }
// This searches inactive objects too but keeps only active ones, returning the first one that has
// a T component. It returns null when there is none, which Readout prints as "-".
T Find<T>(string name) where T : Component =>
    Object.FindObjectsOfType<GameObject>(true).Where(g => g.name == name && g.activeInHierarchy).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
void Readout(string when)
{
    var clip = Find<TextMeshProUGUI>("Clip"); var reserve = Find<TextMeshProUGUI>("Reserve");
    // Bars are the active objects whose names start with "Bar". A bar counts as lit when its image
    // alpha is above 0.5, and the output reads lit/total.
    var bars = Object.FindObjectsOfType<GameObject>(true).Where(g => g.name.StartsWith("Bar") && g.activeInHierarchy).Select(g => g.GetComponent<Image>()).ToList();
    var root = Find<RectTransform>("HoloAmmoRoot");
    Console.WriteLine($"{when}: clip={clip?.text ?? "-"} {clip?.color} reserve={reserve?.text ?? "-"} bars={bars.Count(b => b.color.a > 0.5f)}/{bars.Count} " +
                      $"at={root?.anchoredPosition} scale={root?.localScale.x:F2}");
}

switch (scenario)
{
    case "ammo":
        Frames(30); Readout("24/30 in clip");
        gun.m_clip = 6; Frames(2); Readout("6/30 (low)");
        camera.fieldOfView = 40f; Frames(30); Readout("aiming (fov 40)");
        break;
    case "hide":
        Frames(5); Readout("shown");
        // This goes through PlayerGuiLayer.SetVisible rather than a field, so a patch on that
        // method sees the change.
        gui.SetVisible(false); Frames(5); Readout("HUD hidden");
        gui.SetVisible(true); Application.isFocused = false; Frames(5); Readout("unfocused");
        // Focus is restored before the EMP test so that only the EMP state differs between the
        // next two readouts.
        Application.isFocused = true;
        EOSExt.EMP.Impl.Handlers.EMPPlayerHudHandler.Instance.Emped = true;
        Frames(20); Readout("EMP");
        EOSExt.EMP.Impl.Handlers.EMPPlayerHudHandler.Instance.Emped = false; Frames(20); Readout("after EMP");
        break;
    case "bio":
        // Time.time is still 0 here, so the recharge runs from 0 to 10 s. The loop reads at about
        // 3, 6, 9 and 12 s; the last reading is past the duration while m_recharging is still
        // true.
        scanner.m_rechargeDuration = 10f; scanner.m_rechargeStartTime = Time.time; scanner.m_recharging = true;
        for (int s = 0; s < 4; s++)
        {
            Frames(180);
            var fill = Find<Image>("BioFill"); var clipRect = Find<RectTransform>("ScanClip");
            Console.WriteLine($"t={Time.time:F1}s bar fill={fill?.rectTransform.sizeDelta.y:F1} colour={fill?.color} icon width={clipRect?.sizeDelta.x:F1}");
        }
        scanner.m_recharging = false; Frames(2);
        Console.WriteLine($"ready: text='{Find<TextMeshProUGUI>("BioText")?.text}' colour={Find<Image>("BioFill")?.color}");
        break;
    case "reload":
        Frames(70); Readout("before edit");
        Frames(10);
        // The replacements only match if the file holds these exact "Key = value" lines as
        // ConfigFile.Save writes them. Otherwise the file is written back unchanged.
        var cfg = File.ReadAllText(plugin.Config.ConfigFilePath)
            .Replace("ClipColor = #FFFFFF", "ClipColor = #00FF00").Replace("BarCount = 4", "BarCount = 8");
        File.WriteAllText(plugin.Config.ConfigFilePath, cfg);
        Frames(70); Readout("after edit");
        break;
    case "debug":
        Frames(250);
        break;
    case "throw":
        // WieldedItem is cleared, and the grenade below is never assigned to it.
        agent.Inventory.WieldedItem = null;
        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        // A 40 × 1 × 40 box centred 0.5 below the origin puts the ground surface at y = 0,
        // spanning z from -10 to 30.
        floor.transform.position = new Vector3(0f, -0.5f, 10f); floor.size = new Vector3(40f, 1f, 40f);
        var nade = new GameObject("Grenade").AddComponent<ThrowingWeapon>();
        nade.transform.SetParent(camera.transform, false); nade.transform.localPosition = new Vector3(0.2f, -0.2f, 0.4f);
        // With m_inThrowCharge set, ThrowingWeapon.Update adds each frame's delta to m_throwTimer
        // up to m_throwChargeTime (0.7 s), so the 60 frames (1 s) reach a full charge.
        nade.Owner = agent; nade.PublicName = "C-Foam Grenade"; nade.m_inThrowCharge = true;
        Frames(60); PrintArc("floor");
        var enemy = new GameObject("Striker").AddComponent<EnemyAgent>();
        var limb = new GameObject("Chest").AddComponent<Dam_EnemyDamageLimb>();
        limb.transform.SetParent(enemy.transform, false);
        var box = limb.gameObject.AddComponent<BoxCollider>();
        // The chest box is 1.5 wide, 2 tall and 1 deep around the enemy's origin at (0, 1, 6), so
        // it fills y 0 to 2 and z 5.5 to 6.5.
        enemy.transform.position = new Vector3(0f, 1f, 6f); box.size = new Vector3(1.5f, 2f, 1f);
        Frames(30); PrintArc("enemy");
        nade.OnUnWield(); Console.WriteLine("unwielded: arc shown=" + (Find<Transform>("AdvancedBIOCOM.ThrowArc") != null));
        break;
    case "enemies":
        var allocator = new EnemyAllocator();
        allocator.SpawnEnemy(Prefab("Tank", 1, "EggSack_L", "EggSack_R", "Head"), new Vector3(0f, 0f, 12f));
        // The agent is read straight after the first spawn, since each SpawnEnemy call overwrites
        // m_spawnedEnemyAgent.
        var tank = allocator.m_spawnedEnemyAgent;
        allocator.SpawnEnemy(Prefab("Striker_Shadow", 2), new Vector3(3f, 0f, 8f));
        allocator.SpawnEnemy(Prefab("Striker_Wave", 3), new Vector3(-3f, 0f, 8f));
        // This is the copy's damage base. Instantiate repoints each limb's m_base from the
        // prefab's component to the copy's, so the spawned tank's limbs refer to this one.
        var health = tank.GetComponent<Dam_EnemyDamageBase>();
        // Tank health goes to 1000, then 400, then 100 of 1000, with three readouts 0.5 s apart at
        // each level.
        foreach (var hp in new[] { 1f, 0.4f, 0.1f })
        {
            health.Health = health.HealthMax * hp;
            for (int s = 0; s < 3; s++) { Frames(30); PrintEnemies($"hp {hp:P0} t={Time.time:F1}"); }
        }
        // From (0, 1.6, -80) to the tank at (0, 0, 12) is a 92 m step along z, about 92.01 m in a
        // straight line.
        camera.transform.position = new Vector3(0f, 1.6f, -80f); Frames(20); PrintEnemies("camera 92 m away");
        // The ?. makes this a no-op when nothing has subscribed to the build-start event.
        LevelGeneration.LG_Factory.OnFactoryBuildStart?.Invoke(); Frames(2); PrintEnemies("new level");
        break;
}

void PrintArc(string what)
{
    var dashes = Object.FindObjectsOfType<GameObject>(true).Where(g => g.name.StartsWith("Dash") && g.activeInHierarchy).Select(g => g.GetComponent<LineRenderer>()).ToList();
    var ring = Find<LineRenderer>("Ring");
    // The ring is drawn around the impact point; its last point repeats the first.
    var impact = Vector3.zero;
    // The ring's points are averaged in world space, leaving out the repeated last one; with 33
    // points, each of the first 32 adds 1/32 of its position. Without a ring, the impact stays at
    // zero and is not printed.
    for (int i = 0; ring != null && i < ring.positionCount - 1; i++) impact += ring.transform.TransformPoint(ring.GetPosition(i)) / (ring.positionCount - 1);
    Console.WriteLine($"{what}: dashes={dashes.Count} colour={dashes.FirstOrDefault()?.startColor} ring points={ring?.positionCount ?? 0}" +
                      (ring != null ? $" impact≈{impact} distance={Vector3.Distance(Find<Transform>("Grenade").position, impact):F2} m" : ""));
}

GameObject Prefab(string name, uint id, params string[] limbs)
{
    var go = new GameObject(name);
    // The template stays inactive, so Host.Step never updates its behaviours and Find skips it;
    // SpawnEnemy activates only the copies.
    go.SetActive(false);
    var a = go.AddComponent<EnemyAgent>();
    a.EnemyDataID = id; a.EnemyData = new GameData.EnemyDataBlock { name = name };
    var dmg = go.AddComponent<Dam_EnemyDamageBase>();
    dmg.HealthMax = dmg.Health = 1000f;
    var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
    body.transform.SetParent(go.transform, false);
    // Two corner vertices give bounds of 1 × 2 × 1, from the feet up, once RecalculateBounds runs.
    body.sharedMesh = new Mesh { vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 2f, 0.5f) } };
    body.sharedMesh.RecalculateBounds();
    body.sharedMaterial = new Material(Shader.Find("GTFO/Standard"));
    if (name.Contains("Shadow")) body.sharedMaterial.EnableKeyword("NO_DRAW");
    foreach (var l in limbs)
    {
        var limb = new GameObject(l).AddComponent<Dam_EnemyDamageLimb>();
        limb.transform.SetParent(go.transform, false);
        // Limb names ending in L sit at x = -0.6 and all others at +0.6, so Head shares
        // EggSack_R's spot.
        limb.transform.localPosition = new Vector3(l.EndsWith("L") ? -0.6f : 0.6f, 1.5f, 0f);
        // With m_healthMax and m_health both 100, IsDestroyed stays false until m_health drops to
        // 0 or below.
        limb.m_type = eLimbDamageType.Weakspot; limb.m_base = dmg; limb.m_healthMax = limb.m_health = 100f;
        limb.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
    }
    return go;
}

void PrintEnemies(string when)
{
    // Rings are counted whether active or not and printed as active/total. The colour is the
    // _Color of the first ring's material, or "-" when there are none.
    var rings = Object.FindObjectsOfType<GameObject>(true).Where(g => g.name == "BIOCOM_WeakspotMark").ToList();
    var shells = Object.FindObjectsOfType<GameObject>(true).Where(g => g.name == "BIOCOM_ShadowShell").Select(g => g.GetComponent<SkinnedMeshRenderer>()).ToList();
    Console.WriteLine($"{when}: rings={rings.Count(r => r.activeSelf)}/{rings.Count} colour=#{(rings.Count > 0 ? ColorUtility.ToHtmlStringRGB(rings[0].GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color")) : "-")} " +
                      $"shells={shells.Count(s => s.enabled)}/{shells.Count}");
}
