// One plug-in for the whole test run, loaded as the chainloader loads it, with its cfg file in a
// fresh folder, and one scene like the example's: a camera, the HUD layer and a local player
// holding a gun with a scanner in the tool slot. The tests share it and run one at a time.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Gear;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HoloAmmo.Tests
{
    public static class Game
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "holoammo-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly Plugin Plugin;
        public static readonly Camera ViewCamera;
        public static readonly PlayerGuiLayer Gui;
        public static readonly PlayerAgent Agent;
        public static readonly BulletWeapon Gun;
        public static readonly EnemyScanner Scanner;
        public static readonly PlayerBackpack Backpack;

        static Game()
        {
            Paths.ConfigPath = Folder;
            Directory.CreateDirectory(Folder);
            // Saved before the game starts: a BarCount past its range.
            File.WriteAllText(Path.Combine(Folder, Plugin.GUID + ".cfg"), "[2-Content]\nBarCount = 20\n");
            EOSExt.EMP.Impl.Handlers.EMPPlayerHudHandler.Instance = new();
            Plugin = new Plugin();
            Plugin.Load();

            ViewCamera = new GameObject("Camera").AddComponent<Camera>();
            ViewCamera.transform.position = new Vector3(0f, 1.6f, 0f);
            Gui = new GameObject("PlayerGuiLayer").AddComponent<PlayerGuiLayer>();
            var me = new SNet_Player { IsLocal = true };
            Agent = new GameObject("LocalPlayer").AddComponent<LocalPlayerAgent>();
            Agent.Owner = me; Agent.gameObject.layer = 8;
            Agent.Inventory = new PlayerInventoryBase();
            PlayerManager.PlayerAgentsInLevel.Add(Agent);
            Gun = new GameObject("Gun").AddComponent<BulletWeapon>();
            Gun.transform.SetParent(ViewCamera.transform, false);
            Gun.transform.localPosition = new Vector3(0.25f, -0.2f, 0.6f);
            Gun.Owner = Agent; Gun.ClipSize = 30; Gun.m_clip = 24;
            Scanner = new GameObject("Scanner").AddComponent<EnemyScanner>();
            Scanner.Owner = Agent;
            Backpack = new PlayerBackpack { Owner = me, AmmoStorage = new PlayerAmmoStorage() };
            Backpack.AmmoStorage.SetBulletsInPack(AmmoType.Standard, 120);
            Backpack.Slots[InventorySlot.GearClass] = new BackpackItem { Instance = Scanner };
            PlayerBackpackManager.Backpacks.Add(Backpack);
            Agent.Inventory.WieldedItem = Gun;
            Frames(70); // the hot reload takes its first look at the file as a baseline
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Host.Step(1f / 60f); }

        /// <summary>The component T on the active object of that name, or null.</summary>
        public static T Find<T>(string name) where T : Component =>
            Object.FindObjectsOfType<GameObject>(true).Where(g => g.name == name && g.activeInHierarchy)
                  .Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);

        /// <summary>Runs frames while catching what the plug-in logs.</summary>
        public static string Log(Action during)
        {
            var old = Console.Out; var w = new StringWriter();
            Console.SetOut(w);
            try { during(); } finally { Console.SetOut(old); }
            return w.ToString();
        }
    }
}
