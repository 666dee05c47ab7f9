/*
 * Two Harmony postfixes hand newly spawned enemies to WeakspotProbe.Probe. One reads the
 * allocator's m_spawnedEnemyAgent after SpawnEnemy. The other takes the EnemyAgent component from
 * the replicator's game object after OnEnemySpawned. Both catch any exception and log a warning,
 * so probe failures stay out of the game's spawn code.
 */
using System;
using Enemies;
using HarmonyLib;
using SNetwork;

namespace HoloAmmo;

[HarmonyPatch(typeof(EnemyAllocator), "SpawnEnemy")]
internal static class WeakspotProbeSpawnPatch
{
    [HarmonyPostfix]
    private static void Postfix(EnemyAllocator __instance)
    {
        try
        {
            WeakspotProbe.Probe(__instance.m_spawnedEnemyAgent);
        }
        catch (Exception ex)
        {
            Plugin.L?.LogWarning($"[Weakspot] SpawnEnemy postfix threw: {ex.Message}");
        }
    }
}

[HarmonyPatch(typeof(EnemyAllocator), "OnEnemySpawned")]
internal static class WeakspotProbeSpawnedPatch
{
    [HarmonyPostfix]
    private static void Postfix(EnemyReplicator replicator)
    {
        try
        {
            if (replicator == null) return;
            var go = replicator.ReplicatorSupplier.gameObject;
            // GetComponent yields null when the object has no EnemyAgent, and that null goes on to
            // Probe.
            if (go != null) WeakspotProbe.Probe(go.GetComponent<EnemyAgent>());
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged here, not its message.
            Plugin.L?.LogWarning($"[Weakspot] OnEnemySpawned postfix threw: {ex.GetType().Name}");
        }
    }
}
