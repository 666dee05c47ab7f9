// One plug-in for the whole test run, loaded as the chainloader loads it, with its cfg file in a
// fresh folder; the tests share it and run one at a time.
using System;
using System.IO;
using BepInEx;
using HoloAmmo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HoloAmmo.Tests
{
    public static class Game
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "holoammo-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly Plugin Plugin = Start();

        private static Plugin Start()
        {
            Paths.ConfigPath = Folder;
            Directory.CreateDirectory(Folder);
            // Saved before the game starts: a BarCount past its range.
            File.WriteAllText(Path.Combine(Folder, Plugin.GUID + ".cfg"), "[2-Content]\nBarCount = 20\n");
            var p = new Plugin();
            p.Load();
            return p;
        }
    }
}
