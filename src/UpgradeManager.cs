/*
 * Tracks per-run upgrade levels on a single shared manager node, prices them, offers random picks
 * and applies purchases to the player. TryBuyUpgrade finds the node in the "Player" group and
 * spends currency at the price from GetCost. It then records the new level, changes the player's
 * stats and queues the id for ConsumeBoughtSinceLastWaveStart. ResetForNewRun clears the levels
 * and that queue and restores the cost multiplier captured in _Ready.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class UpgradeManager : Node
{
    public static UpgradeManager Instance { get; private set; }
    [Export] public Upgrade[] AllUpgrades { get; set; } = Array.Empty<Upgrade>();

    [Export] public float GlobalCostMultiplier { get; set; } = 0.75f;
    private float _baseGlobalCostMultiplier = 1f;
    /// <summary>
    /// Keyed by Upgrade.Id; an id with no entry counts as level 0.
    /// </summary>
    private Dictionary<string, int> _levels = new Dictionary<string, int>();
    private readonly List<string> _boughtSinceLastWaveStart = new List<string>();

    public override void _Ready()
    {
        // A second instance frees itself, so Instance stays the first one that became ready.
        if (Instance != null && Instance != this) { QueueFree(); return; }
        Instance = this;
        if (AllUpgrades is null) AllUpgrades = Array.Empty<Upgrade>();
        // Captured here so ResetForNewRun can undo any runtime change to GlobalCostMultiplier.
        _baseGlobalCostMultiplier = GlobalCostMultiplier;
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    public void ResetForNewRun()
    {
        _levels.Clear();
        _boughtSinceLastWaveStart.Clear();
        GlobalCostMultiplier = _baseGlobalCostMultiplier;
    }

    public string[] ConsumeBoughtSinceLastWaveStart()
    {
        if (_boughtSinceLastWaveStart.Count == 0) return Array.Empty<string>();
        // Returns the queued ids without blank ones, then empties the queue, so each purchase is
        // handed out once.
        var arr = _boughtSinceLastWaveStart.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        _boughtSinceLastWaveStart.Clear();
        return arr;
    }

    PlayerController GetPlayer()
    {
        if (!IsInstanceValid(this)) return null;
        var tree = GetTree();
        if (tree == null) return null;
        return tree.GetFirstNodeInGroup("Player") as PlayerController;
    }

    public int GetLevel(Upgrade upg)
    {
        if (upg == null || string.IsNullOrEmpty(upg.Id)) return 0;
        return _levels.TryGetValue(upg.Id, out var lvl) ? lvl : 0;
    }

    public int GetCost(Upgrade upg)
    {
        if (upg == null) return 0;
        int level = GetLevel(upg);
        // Example: BaseCost 10, CostGrowth 1.5, level 2 and multiplier 0.75 give 10 * 2.25 * 0.75
        // = 16.875, which rounds to 17; the result is never below 1.
        double cost = upg.BaseCost * Math.Pow(upg.CostGrowth, level) * GlobalCostMultiplier;
        return Mathf.Max(1, Mathf.RoundToInt((float)cost));
    }

    public Upgrade[] GetRandomChoices(int count)
    {
        if (AllUpgrades == null || AllUpgrades.Length == 0) return Array.Empty<Upgrade>();
        var rng = new RandomNumberGenerator();
        rng.Randomize();

        var pool = AllUpgrades.Where(u => u != null).ToList();
        // When there are no more non-null upgrades than requested, all of them are returned in
        // their original order, unshuffled.
        if (pool.Count <= count) return pool.ToArray();

        var result = new List<Upgrade>();
        while (result.Count < count && pool.Count > 0)
        {
            // Picks without replacement: removing the chosen index keeps duplicates out of the
            // result.
            int idx = rng.RandiRange(0, pool.Count - 1);
            result.Add(pool[idx]);
            pool.RemoveAt(idx);
        }
        return result.ToArray();
    }

    public bool TryBuyUpgrade(Upgrade upg)
    {
        if (!IsInstanceValid(this)) return false;
        if (upg == null || string.IsNullOrEmpty(upg.Id)) return false;
        var player = GetPlayer();
        if (player == null || player.IsDead) return false;

        int cost = GetCost(upg);
        // Currency is charged before the level changes; a missing Currency instance or a failed
        // spend leaves all state unchanged.
        if (Currency.Instance?.TrySpend(cost) != true) return false;

        int level = GetLevel(upg);
        _levels[upg.Id] = level + 1;

        ApplyUpgradeToPlayer(player, upg);
        _boughtSinceLastWaveStart.Add(upg.Id);
        return true;
    }

    private void ApplyUpgradeToPlayer(PlayerController player, Upgrade upg)
    {
        switch (upg.Type)
        {
            case UpgradeType.Damage:
                player.Damage += Mathf.RoundToInt(upg.ValuePerLevel);
                break;
            case UpgradeType.MaxHealth:
                player.MaxHealth += Mathf.RoundToInt(upg.ValuePerLevel);
                // Current health rises by the same amount, so the gain is usable at once.
                player.CurrentHealth += Mathf.RoundToInt(upg.ValuePerLevel);
                break;
            case UpgradeType.MoveSpeed:
                player.MoveSpeed += upg.ValuePerLevel;
                break;
            case UpgradeType.Armor:
                // Armor is clamped to 0..0.8; attack speed and knockback below are clamped to
                // 0.2..7 and 0..50.
                player.Armor = Mathf.Clamp(player.Armor + upg.ValuePerLevel, 0f, 0.8f);
                break;
            case UpgradeType.AttackSpeed:
                player.AttackSpeedMultiplier = Mathf.Clamp(player.AttackSpeedMultiplier + upg.ValuePerLevel, 0.2f, 7f);
                break;
            case UpgradeType.Knockback:
                player.KnockbackMultiplier = Mathf.Clamp(player.KnockbackMultiplier + upg.ValuePerLevel, 0f, 50f);
                break;
        }
    }
}
