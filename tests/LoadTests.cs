/*
 * Checks, on the plug-in Game loaded once, that the saved BarCount of 20 came back clamped to 12
 * and that seven distinct patch classes under the plug-in's GUID sit on five game methods.
 */
using System.Linq;
using System.Reflection;
using Enemies;
using HarmonyLib;

using Xunit;

namespace HoloAmmo.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_binds_saved_settings_and_applies_the_seven_patches()
        {
            Assert.NotNull(Game.Plugin);
            Assert.Equal(12, Plugin.BarCount.Value);
            MethodBase[] targets =
            {
                AccessTools.Method(typeof(PlayerGuiLayer), "SetVisible"),
                AccessTools.Method(typeof(ThrowingWeapon), "Update"),
                AccessTools.Method(typeof(ThrowingWeapon), "OnUnWield"),
                AccessTools.Method(typeof(EnemyAllocator), "SpawnEnemy"),
                AccessTools.Method(typeof(EnemyAllocator), "OnEnemySpawned"),
            };
            // Patches are grouped by declaring class, so a class patching two methods counts once.
            var owned = targets.SelectMany(t => Harmony.GetPatchInfo(t).Postfixes.Concat(Harmony.GetPatchInfo(t).Prefixes))
                               .Where(p => p.owner == Plugin.GUID).Select(p => p.PatchMethod.DeclaringType).Distinct().ToList();
            Assert.Equal(7, owned.Count);
        }
    }
}
