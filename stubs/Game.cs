// Stand-in for the host game's own types (players, items, weapons, backpack, enemies, level
// factory). They hold the plain values the plug-in reads and writes; the methods the plug-in
// patches do their small plain part so that Harmony has real bodies to patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerGuiLayer : MonoBehaviour
{
    public bool IsVisible { get; private set; } = true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible) { IsVisible = visible; }
}

public class Item : MonoBehaviour
{
    public string PublicName { get; set; }
}

public class ItemEquippable : Item
{
    public string m_publicName;
    public Player.PlayerAgent Owner { get; set; }
    public Player.AmmoType AmmoType { get; set; }
}

public class BulletWeapon : ItemEquippable
{
    public int m_clip;
    public int ClipSize { get; set; }
    public bool IsReloading { get; set; }
}

public class ThrowingWeapon : ItemEquippable
{
    public bool m_inThrowCharge;
    public float m_throwChargeTime = 0.7f;
    public float m_throwTimer;
    public float m_throwStrength = 1f;

    /// <summary>Counts the charge time up while the throw is held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_inThrowCharge) m_throwTimer = Mathf.Min(m_throwTimer + Time.deltaTime, m_throwChargeTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUnWield() { m_inThrowCharge = false; m_throwTimer = 0f; }
}

public enum AgentModifier { BioscanCooldown }

public static class AgentModifierManager
{
    private static readonly Dictionary<(Agents.Agent, AgentModifier), float> Multipliers = new Dictionary<(Agents.Agent, AgentModifier), float>();
    public static void SetModifier(Agents.Agent agent, AgentModifier modifier, float multiplier) => Multipliers[(agent, modifier)] = multiplier;
    /// <summary>The value scaled by the agent's multiplier for that modifier (1 when none is set).</summary>
    public static float ApplyModifier(Agents.Agent agent, AgentModifier modifier, float value)
        => Multipliers.TryGetValue((agent, modifier), out var m) ? value * m : value;
}

namespace Agents
{
    public class Agent : MonoBehaviour { }
}

namespace SNetwork
{
    public class SNet_Player
    {
        public bool IsLocal { get; set; }
    }

    public interface IReplicatorSupplier
    {
        GameObject gameObject { get; }
    }
}

namespace Gear
{
    public class EnemyScanner : ItemEquippable
    {
        public bool m_recharging;
        public float m_rechargeDuration;
        public float m_rechargeStartTime;
    }
}

namespace Player
{
    public enum AmmoType { Standard, Special, Class }
    public enum InventorySlot { GearStandard, GearSpecial, GearClass }

    public class PlayerAgent : Agents.Agent
    {
        public SNetwork.SNet_Player Owner { get; set; }
        public bool IsLocallyOwned => Owner != null && Owner.IsLocal;
        public PlayerInventoryBase Inventory { get; set; }
    }

    public class LocalPlayerAgent : PlayerAgent { }

    public class PlayerInventoryBase
    {
        public ItemEquippable WieldedItem { get; set; }
    }

    public static class PlayerManager
    {
        public static readonly List<PlayerAgent> PlayerAgentsInLevel = new List<PlayerAgent>();
        public static PlayerAgent GetLocalPlayerAgent()
        {
            foreach (var p in PlayerAgentsInLevel) if (p != null && p.IsLocallyOwned) return p;
            return null;
        }
    }

    public class BackpackItem
    {
        public Item Instance { get; set; }
    }

    public class PlayerAmmoStorage
    {
        private readonly Dictionary<AmmoType, int> _bullets = new Dictionary<AmmoType, int>();
        public void SetBulletsInPack(AmmoType type, int count) => _bullets[type] = count;
        public int GetBulletsInPack(AmmoType type) => _bullets.TryGetValue(type, out var n) ? n : 0;
    }

    public class PlayerBackpack
    {
        public SNetwork.SNet_Player Owner { get; set; }
        public PlayerAmmoStorage AmmoStorage { get; set; }
        public readonly Dictionary<InventorySlot, BackpackItem> Slots = new Dictionary<InventorySlot, BackpackItem>();
        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item) => Slots.TryGetValue(slot, out item) && item != null;
    }

    public static class PlayerBackpackManager
    {
        public static readonly List<PlayerBackpack> Backpacks = new List<PlayerBackpack>();
        public static PlayerBackpack LocalBackpack
        {
            get { foreach (var b in Backpacks) if (b.Owner != null && b.Owner.IsLocal) return b; return null; }
        }
        public static bool TryGetBackpack(SNetwork.SNet_Player player, out PlayerBackpack backpack)
        {
            foreach (var b in Backpacks) if (b.Owner == player) { backpack = b; return true; }
            backpack = null;
            return false;
        }
    }
}

namespace GameData
{
    public class EnemyDataBlock
    {
        public string name;
    }
}

namespace LevelGeneration
{
    public static class LG_Factory
    {
        /// <summary>Raised by the game when it starts building a level.</summary>
        public static Il2CppSystem.Action OnFactoryBuildStart;
    }
}

namespace Enemies
{
    public enum eLimbDamageType { Normal = 0, Weakspot = 1, Armor = 2 }

    public class EnemyAgent : Agents.Agent, SNetwork.IReplicatorSupplier
    {
        public uint EnemyDataID { get; set; }
        public GameData.EnemyDataBlock EnemyData { get; set; }
    }

    public class Dam_EnemyDamageBase : MonoBehaviour
    {
        public float HealthMax { get; set; }
        public float Health { get; set; }
    }

    public class Dam_EnemyDamageLimb : MonoBehaviour
    {
        public eLimbDamageType m_type;
        public float m_health;
        public float m_healthMax;
        public float m_weakspotDamageMulti = 1f;
        public Dam_EnemyDamageBase m_base;
        public bool IsDestroyed => m_healthMax > 0f && m_health <= 0f;
    }

    public class EnemyReplicator
    {
        public SNetwork.IReplicatorSupplier ReplicatorSupplier { get; set; }
    }

    public class EnemyAllocator
    {
        public EnemyAgent m_spawnedEnemyAgent;

        /// <summary>Creates an enemy from its prefab at a position and keeps the new agent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnEnemy(GameObject prefab, Vector3 position)
        {
            var go = Object.Instantiate(prefab, null);
            go.transform.position = position;
            go.SetActive(true);
            m_spawnedEnemyAgent = go.GetComponent<EnemyAgent>();
        }

        /// <summary>Called when a spawn replicated from another machine arrives.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnemySpawned(EnemyReplicator replicator)
        {
            if (replicator?.ReplicatorSupplier?.gameObject is GameObject go) go.SetActive(true);
        }
    }
}
