/*
 * Checks the game's core rules through the real classes: armor and death on a Character, the
 * Currency wallet, upgrade pricing and stat changes, enemy tags from a bit mask, best-wave storage
 * and pickup collection. Most tests start a scene so the singletons exist. The armor test builds a
 * bare SceneTree holding a single node. The expected numbers are worked from each test's own
 * inputs.
 */
using System.Collections.Generic;
using System.IO;
using Godot;
using Xunit;

/// <summary>
/// The rules the jobs rest on, through the real classes in a stand-in tree.
/// </summary>
public class RulesTests : GameTest
{
    /// <summary>
    /// Counts Die calls so a test can prove death happens once, while still running the base death
    /// logic.
    /// </summary>
    private sealed class Dummy : Character
    {
        public int Deaths;

        protected override void Die()
        {
            Deaths++;
            base.Die();
        }
    }

    [Fact]
    public void ArmorReducesDamageWithAMinimumOfOneAndAnEightyPercentCapAndDeathComesOnce()
    {
        // No scene is loaded; the dummy is the only node under the root.
        Tree = new SceneTree();
        var dummy = new Dummy { MaxHealth = 20, Armor = 0.3f };
        Tree.Root.AddChild(dummy);

        // At 30% armor, 3 damage becomes 3 × 0.7 = 2.1, and health drops from 20 to 18, so 2 is
        // applied.
        dummy.ApplyDamage(3);
        Assert.Equal(18, dummy.CurrentHealth);
        // Zero damage changes nothing, so the minimum of one applies only to positive hits.
        dummy.ApplyDamage(0);
        Assert.Equal(18, dummy.CurrentHealth);
        dummy.Armor = 0.95f;
        // Armor 0.95 is capped at 0.8, so 10 × 0.2 = 2 is taken and health goes from 18 to 16.
        dummy.ApplyDamage(10);
        Assert.Equal(16, dummy.CurrentHealth);
        // 1 × 0.2 = 0.2 is raised to the minimum of 1.
        dummy.ApplyDamage(1);
        Assert.Equal(15, dummy.CurrentHealth);

        // A second lethal hit leaves health at 0 and does not call Die again.
        dummy.ApplyDamage(100);
        dummy.ApplyDamage(100);
        Assert.Equal(0, dummy.CurrentHealth);
        Assert.Equal(1, dummy.Deaths);
    }

    [Fact]
    public void CurrencyAddsAndSpendsOnlyWhatIsThere()
    {
        Start(Scenes.MainMenu);
        var wallet = Currency.Instance;
        var seen = new List<int>();
        wallet.CurrencyChanged += seen.Add;

        wallet.Add(5);
        // Adding -3 is ignored: the balance stays 5 and no event fires, otherwise spending 5 below
        // would fail.
        wallet.Add(-3);
        // Overspending fails and changes nothing. Spending 0 succeeds without raising
        // CurrencyChanged, so only 5 and 0 are seen.
        Assert.False(wallet.TrySpend(6));
        Assert.True(wallet.TrySpend(0));
        Assert.True(wallet.TrySpend(5));

        Assert.Equal(0, wallet.Current);
        Assert.Equal(new[] { 5, 0 }, seen);
    }

    [Fact]
    public void UpgradeCostGrowsPerLevelAndBuyingNeedsMoneyAndAPlayer()
    {
        Start(Scenes.Main);
        var shop = UpgradeManager.Instance;
        var damage = new Upgrade { Id = "dmg", BaseCost = 100, CostGrowth = 1.5f, Type = UpgradeType.Damage, ValuePerLevel = 1f };

        // The first level costs 75 against a BaseCost of 100, and the cost grows by 1.5 per level
        // to 112 and then 169.
        Assert.Equal(75, shop.GetCost(damage));
        // With no money the purchase fails and the level stays 0.
        Assert.False(shop.TryBuyUpgrade(damage));
        Assert.Equal(0, shop.GetLevel(damage));

        Currency.Instance.Add(1000);
        Assert.True(shop.TryBuyUpgrade(damage));
        Assert.True(shop.TryBuyUpgrade(damage));
        Assert.Equal(169, shop.GetCost(damage));
        Assert.Equal(1000 - 75 - 112, Currency.Instance.Current);
        // Two levels worth 1 each bring Player.Damage to 3.
        Assert.Equal(3, Player.Damage);

        var player = Player;
        // With no player in the tree, buying fails even though money remains, and the level stays
        // 2.
        player.GetParent().RemoveChild(player);
        Assert.False(shop.TryBuyUpgrade(damage));
        Assert.Equal(2, shop.GetLevel(damage));
    }

    [Fact]
    public void EachUpgradeTypeChangesItsStatWithinItsBounds()
    {
        Start(Scenes.Main);
        Currency.Instance.Add(10000);
        var player = Player;
        void Buy(UpgradeType type, float value) =>
            Assert.True(UpgradeManager.Instance.TryBuyUpgrade(new Upgrade { Id = type.ToString(), Type = type, ValuePerLevel = value }));

        Buy(UpgradeType.MaxHealth, 2f);
        Buy(UpgradeType.MoveSpeed, 10f);
        Buy(UpgradeType.Armor, 0.5f);
        Buy(UpgradeType.Armor, 0.5f);
        Buy(UpgradeType.AttackSpeed, 10f);
        Buy(UpgradeType.Knockback, 100f);

        // Health rises with MaxHealth. Armor stops at 0.8 after two buys of 0.5, and the large
        // attack-speed and knockback buys stop at 7 and 50.
        Assert.Equal(22, player.MaxHealth);
        Assert.Equal(22, player.CurrentHealth);
        Assert.Equal(110f, player.MoveSpeed);
        Assert.Equal(0.8f, player.Armor);
        Assert.Equal(7f, player.AttackSpeedMultiplier);
        Assert.Equal(50f, player.KnockbackMultiplier);
    }

    [Fact]
    public void EnemyTagsComeFromTheMaskInEnumOrder()
    {
        // Tags follow set bits in enum order: mask 5 (bits 0 and 2) gives Melee and Tank, mask 17
        // (bits 0 and 4) gives Melee and Fast, and no mask gives none.
        Assert.Equal(new[] { "Melee", "Tank" }, new EnemyTypeConfig { TagsMask = 5 }.Tags);
        Assert.Equal(new[] { "Melee", "Fast" }, new EnemyTypeConfig { TagsMask = 17 }.Tags);
        Assert.Empty(new EnemyTypeConfig().Tags);
    }

    [Fact]
    public void BestWaveIsSavedReadBackAndRaisedOneWaveAtATime()
    {
        // With nothing saved the result is 0; saving writes a best_wave line into score.cfg in the
        // user directory.
        Assert.Equal(0, ScoreStorage.LoadBestWave());
        ScoreStorage.SaveBestWave(3);
        Assert.Contains("best_wave=3", File.ReadAllText(Path.Combine(UserDir, "score.cfg")));

        Start(Scenes.MainMenu);
        var game = GameManager.Instance;
        Assert.Equal(3, game.BestWave);
        var fired = new List<int>();
        game.BestWaveChanged += fired.Add;

        // From a best of 3, wave 6 is skipped because it jumps ahead, and 3 is no higher. Only 4
        // is the next wave, so only 4 fires and is saved.
        game.NotifyWaveProgress(6);
        game.NotifyWaveProgress(3);
        game.NotifyWaveProgress(4);

        Assert.Equal(new[] { 4 }, fired);
        Assert.Equal(4, ScoreStorage.LoadBestWave());
    }

    [Fact]
    public void PickupsNearTheLivePlayerAreCollectedAndHealingStopsAtMaxHealth()
    {
        StartQuiet();
        Tree.Step();
        var player = Player;
        // Health is set 3 below max, so a 5-point health pickup shows healing stop at the cap.
        player.CurrentHealth = player.MaxHealth - 3;
        Pickup Drop(string scene, PickupType type, int amount, float x)
        {
            var pickup = ResourceLoader.Load<PackedScene>(scene).Instantiate<Pickup>();
            pickup.Type = type;
            pickup.Amount = amount;
            pickup.GlobalPosition = player.GlobalPosition + new Vector2(x, 0);
            Tree.CurrentScene.AddChild(pickup);
            return pickup;
        }

        // Pickups 5 units either side of the player are collected within one step, while the one
        // 100 units away stays valid.
        Drop(Scenes.PumpkinPickup, PickupType.Currency, 3, 5);
        Drop(Scenes.HealthPickup, PickupType.Health, 5, -5);
        var far = Drop(Scenes.PumpkinPickup, PickupType.Currency, 4, 100);
        Tree.Step();

        Assert.Equal(3, Currency.Instance.Current);
        Assert.Equal(player.MaxHealth, player.CurrentHealth);
        // The wave tallies count what was actually gained: 3 currency, and 3 health healed rather
        // than the pickup's 5.
        Assert.Equal(3, WaveManager.Instance.CurrentWaveCurrencyCollected);
        Assert.Equal(3, WaveManager.Instance.CurrentWaveHealthCollected);
        Assert.True(GodotObject.IsInstanceValid(far));
    }
}
