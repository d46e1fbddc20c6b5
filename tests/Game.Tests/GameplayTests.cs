/*
 * Drives the game's scenes end to end under xUnit. Each test starts a scene through the GameTest
 * base, feeds input actions, steps frames, and then checks the game state in two places: the
 * static Instance objects (GameManager, WaveManager, Currency, UpgradeManager) and the nodes a
 * player would see. Nodes are reached by absolute paths under /root, so renaming or moving a node
 * breaks the tests that name it. Many tests carry one run through several phases, such as wave,
 * rest, pause and game over, so the order of steps inside a test matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

/// <summary>
/// One test a gameplay job, through the example's scenes, input given as actions, frames stepped.
/// </summary>
public class GameplayTests : GameTest
{
    /// <summary>
    /// The ?. operator gives null when no stream is set, so a comparison with a music path fails
    /// the assertion instead of throwing.
    /// </summary>
    private string Music => Get<AudioStreamPlayer>("/root/AudioManager/MusicPlayer").Stream?.ResourcePath;

    /// <summary>
    /// Uses IsVisibleInTree rather than the node's own flag, so a control under a hidden layer
    /// counts as hidden.
    /// </summary>
    private bool Shown(string path) => Get<CanvasItem>(path).IsVisibleInTree();

    private string Text(string path) => Get<Label>(path).Text;

    [Fact]
    public void LaunchedIntoMainTheFirstWaveStartsAndEnemiesAppearInTheRingAroundTheCamera()
    {
        Start(Scenes.Main);
        // One step after Start must already be enough for the state, the music and the wave banner
        // to be set, as the asserts that follow require.
        Tree.Step();

        Assert.Equal(GameState.Playing, GameManager.Instance.CurrentState);
        Assert.Equal("res://Audio/Music/gameplay.ogg", Music);
        Assert.Equal(1, WaveManager.Instance.CurrentWave);
        Assert.Equal("Wave 1", Text("/root/Main/WaveHud/Title"));
        // The subtitle has to quote the same count that WaveManager reports, so the banner text
        // and the wave size cannot drift apart.
        Assert.Equal($"{WaveManager.Instance.TotalEnemiesThisWave} Enemies are about to attack!", Text("/root/Main/WaveHud/Subtitle"));
        Assert.True(Shown("/root/Main/WaveHud/Title"));

        RunUntil(() => Tree.GetNodesInGroup("Enemy").Count > 0);
        var camera = Get<Camera2D>("/root/Main/Player/Camera2D");
        float distance = ((Node2D)Tree.GetFirstNodeInGroup("Enemy")).GlobalPosition.DistanceTo(camera.GlobalPosition);
        // The range 138 to 182 is 160 ± 22 around the camera, so the spawn ring has to stay at
        // that radius.
        Assert.InRange(distance, 138f, 182f);

        // After Run(2) the title must be hidden again, so the banner's display time has to stay
        // below that.
        Run(2);
        Assert.False(Shown("/root/Main/WaveHud/Title"));
    }

    [Fact]
    public void TheMainMenuPlaysMenuMusicAndStartLoadsMain()
    {
        Start(Scenes.MainMenu);
        Tree.Step();
        Assert.Equal("res://Audio/Music/menu.ogg", Music);
        Assert.Equal(GameState.InMenu, GameManager.Instance.CurrentState);

        Click("/root/MainMenu/StartButton");
        Tree.Step();

        // Instantiate copies the scene's ResourcePath into SceneFilePath, so this compares the
        // running scene with the registered Main path.
        Assert.Equal(Scenes.Main, Tree.CurrentScene.SceneFilePath);
        Assert.Equal(GameState.Playing, GameManager.Instance.CurrentState);
        Assert.Equal("res://Audio/Music/gameplay.ogg", Music);

        // 50 pumpkins have to be enough for the first listed upgrade, as the assert on
        // TryBuyUpgrade requires.
        Currency.Instance.Add(50);
        Assert.True(UpgradeManager.Instance.TryBuyUpgrade(UpgradeManager.Instance.AllUpgrades[0]));
        Tap("pause");
        Click("/root/Main/PauseMenu/BackToMenu");
        Tree.Step();
        Click("/root/MainMenu/StartButton");
        Tree.Step();
        // Leaving through the pause menu and starting again must reset both currency and upgrade
        // levels to zero, so a new run never inherits the last one's purchases.
        Assert.Equal(0, Currency.Instance.Current);
        Assert.Equal(0, UpgradeManager.Instance.GetLevel(UpgradeManager.Instance.AllUpgrades[0]));
    }

    [Fact]
    public void HoldingMoveRightMovesThePlayerAtMoveSpeedWithFootsteps()
    {
        StartQuiet();
        Tree.Step();
        float start = Player.GlobalPosition.X;

        Press("move_right");
        // With move_right held, Run(1) moves X by MoveSpeed within 0.5, so MoveSpeed is distance
        // per unit of Run time; for example, 100 gives a move of 100.
        Run(1);

        Assert.Equal(start + Player.MoveSpeed, Player.GlobalPosition.X, 0.5f);
        Assert.True(Get<AudioStreamPlayer2D>("/root/Main/Player/FootstepController/FootstepPlayer").Playing);
    }

    [Fact]
    public void AnAttackHitsTheEnemyInFrontAndInRangeButNotTheOneBehind()
    {
        StartQuiet();
        Tree.Step();
        // Local helper: it places a zombie at an X offset from the player, so 40 lands on the
        // right and -40 on the left.
        EnemyController Spawn(float x)
        {
            var enemy = ResourceLoader.Load<PackedScene>(Scenes.Zombie).Instantiate<EnemyController>();
            enemy.GlobalPosition = Player.GlobalPosition + new Vector2(x, 0);
            Tree.CurrentScene.AddChild(enemy);
            return enemy;
        }
        var front = Spawn(40);
        var behind = Spawn(-40);

        Tap("attack");
        Run(0.2);

        // The front enemy drops from 3 to 2 while the one at -40 keeps 3, so the default attack
        // reaches only toward +X and deals 1; the health bar must mirror the same value.
        Assert.Equal(2, front.CurrentHealth);
        Assert.Equal(2, front.GetNode<EnemyHealthBar>("HealthBar").Value);
        Assert.Equal(3, behind.CurrentHealth);
    }

    [Fact]
    public void JumpingMovesThePlayerToTheJumpLayerUntilItLands()
    {
        StartQuiet();
        Tree.Step();

        // Right after the jump action the player sits on layer 2 only and no longer scans layer 1;
        // after Run(1) it has landed and both settings are restored.
        Tap("jump");
        Assert.False(Player.GetCollisionLayerValue(1));
        Assert.True(Player.GetCollisionLayerValue(2));
        Assert.False(Player.GetCollisionMaskValue(1));

        Run(1);
        Assert.True(Player.GetCollisionLayerValue(1));
        Assert.False(Player.GetCollisionLayerValue(2));
        Assert.True(Player.GetCollisionMaskValue(1));
    }

    [Fact]
    public void EnemiesChaseAndHitThePlayerAreKnockedBackDieDropPickupsAndEndTheWave()
    {
        StartZombies(1);
        RunUntil(() => Tree.GetNodesInGroup("Enemy").Count > 0);
        var enemy = (EnemyController)Tree.GetFirstNodeInGroup("Enemy");
        float Distance() => enemy.GlobalPosition.DistanceTo(Player.GlobalPosition);
        float spawned = Distance();

        // Waiting until the player's health drops means an enemy reached it, and by then the enemy
        // must have closed more than 100 units of its spawn distance.
        RunUntil(() => Player.CurrentHealth < Player.MaxHealth);
        Assert.True(Distance() < spawned - 100f);

        float before = Distance();
        // One point of damage must push the enemy more than 1.5 units further away within
        // Run(0.1); this is the knockback check.
        enemy.ApplyDamage(1);
        Run(0.1);
        Assert.True(Distance() > before + 1.5f);

        // A lethal hit adds a pickup at once, but the wave only switches to Rest on the following
        // step, so the check of the wave end comes one frame after the death.
        enemy.ApplyDamage(1000);
        Assert.Contains(Tree.CurrentScene.GetChildren(), n => n is Pickup);
        Assert.Equal(WaveState.InWave, WaveManager.Instance.State);
        Tree.Step();
        Assert.Equal(WaveState.Rest, WaveManager.Instance.State);
    }

    [Fact]
    public void CollectedPumpkinsAndHealthAreShownInTheWaveClearedBanner()
    {
        StartZombies(1);
        RunUntil(() => Tree.GetNodesInGroup("Enemy").Count > 0);
        // Health is set to 5 so that the +2 pickup shows as 7 rather than being clamped at the
        // maximum of 20.
        Player.CurrentHealth = 5;
        // Both pickups are placed on the player, so the single step after the loop must collect
        // both.
        foreach (var (scene, type, amount) in new[] { (Scenes.PumpkinPickup, PickupType.Currency, 3), (Scenes.HealthPickup, PickupType.Health, 2) })
        {
            var pickup = ResourceLoader.Load<PackedScene>(scene).Instantiate<Pickup>();
            pickup.Type = type;
            pickup.Amount = amount;
            pickup.GlobalPosition = Player.GlobalPosition;
            Tree.CurrentScene.AddChild(pickup);
        }
        Tree.Step();
        Assert.Equal(3, Currency.Instance.Current);
        Assert.Equal(7, Player.CurrentHealth);

        KillEnemies();
        Tree.Step();

        Assert.Equal("Wave 1 finished", Text("/root/Main/WaveHud/Title"));
        // The banner totals what was collected during the wave: 3 pumpkins and 2 LP from the two
        // pickups above.
        Assert.Equal("+3 Pumpkins, +2 LP", Text("/root/Main/WaveHud/Subtitle"));
    }

    [Fact]
    public void TheShopSellsUpgradesInTheRestPhaseAndClosesWithTheNextWave()
    {
        StartZombies(1);
        RunUntil(() => Tree.GetNodesInGroup("Enemy").Count > 0);
        KillEnemies();
        Tree.Step();
        Assert.True(Shown("/root/Main/UpgradeUI"));
        Currency.Instance.Add(100);
        Tree.Step();

        var shop = UpgradeManager.Instance;
        var option = Get<Button>("/root/Main/UpgradeUI/Option1");
        // Offered maps Option1's label back to an Upgrade through its "Name (Lvl" prefix, so the
        // button text format is also under test here.
        Upgrade Offered() => shop.AllUpgrades.First(u => option.Text.StartsWith(u.DisplayName + " (Lvl"));
        // Stat returns the player field that each upgrade type changes; any type that is not
        // listed falls through to knockback.
        float Stat(UpgradeType type) => type switch
        {
            UpgradeType.Damage => Player.Damage,
            UpgradeType.MaxHealth => Player.MaxHealth,
            UpgradeType.MoveSpeed => Player.MoveSpeed,
            UpgradeType.Armor => Player.Armor,
            UpgradeType.AttackSpeed => Player.AttackSpeedMultiplier,
            _ => Player.KnockbackMultiplier
        };
        var first = Offered();
        int cost = shop.GetCost(first);
        float before = Stat(first.Type);
        Assert.EndsWith($"Cost: {cost}", option.Text);
        Click("/root/Main/UpgradeUI/Option1");
        // A purchase must change the matching stat and take exactly GetCost(first) from the 100
        // pumpkins.
        Assert.NotEqual(before, Stat(first.Type));
        Assert.Equal(100 - cost, Currency.Instance.Current);

        Currency.Instance.Add(10000);
        var offered = new HashSet<Upgrade>();
        for (int i = 0; i < 8; i++)
        {
            offered.Add(Offered());
            Click("/root/Main/UpgradeUI/Option1");
        }
        // Across eight purchases through Option1, more than one distinct upgrade has to appear, so
        // the slot does not keep offering the same upgrade.
        Assert.True(offered.Count > 1);

        Input.ConnectJoypad(0);
        // With a joypad connected, move_left focuses Option3 and two move_right taps then land on
        // Option2, so focus wraps around the three options.
        Tap("move_left");
        Assert.True(Get<Button>("/root/Main/UpgradeUI/Option3").HasFocus());
        Tap("move_right");
        Tap("move_right");
        Assert.True(Get<Button>("/root/Main/UpgradeUI/Option2").HasFocus());
        int levels = UpgradeManager.Instance.AllUpgrades.Sum(UpgradeManager.Instance.GetLevel);
        // c_click presses the focused button, which must add exactly one level summed over all
        // upgrades.
        Press("c_click");
        Assert.Equal(levels + 1, UpgradeManager.Instance.AllUpgrades.Sum(UpgradeManager.Instance.GetLevel));

        // Spending everything leaves 0, so the next purchase must fail and show the shop's
        // message.
        Currency.Instance.TrySpend(Currency.Instance.Current);
        Click("/root/Main/UpgradeUI/Option3");
        Assert.Equal("Not enough Pumpkins!.", Text("/root/Main/UpgradeUI/Info"));

        // Running just past RestDuration must start wave 2 and hide the shop.
        Run(WaveManager.Instance.RestDuration + 0.1);
        Assert.Equal(2, WaveManager.Instance.CurrentWave);
        Assert.False(Shown("/root/Main/UpgradeUI"));
    }

    [Fact]
    public void TheHudShowsHealthAndPumpkinsAlwaysAndTheOtherStatsOnlyInTheRestPhase()
    {
        StartZombies(1);
        Tree.Step();
        // Starting values are 20 max health and no pumpkins, and the speed line stays hidden
        // during a wave.
        Assert.Equal("HP: 20 / 20", Text("/root/Main/PlayerHud/Root/HealthLabel"));
        Assert.Equal("Pumpkins: 0", Text("/root/Main/PlayerHud/Root/PumpkinsLabel"));
        Assert.False(Shown("/root/Main/PlayerHud/Root/SpeedLabel"));

        RunUntil(() => Tree.GetNodesInGroup("Enemy").Count > 0);
        KillEnemies();
        Run(0.1);
        // After the wave is cleared, health and pumpkins stay visible and the other stat lines
        // appear, with speed reading 100.
        Assert.True(Shown("/root/Main/PlayerHud/Root/HealthLabel"));
        Assert.True(Shown("/root/Main/PlayerHud/Root/PumpkinsLabel"));
        Assert.Equal("Speed: 100", Text("/root/Main/PlayerHud/Root/SpeedLabel"));
        Assert.True(Shown("/root/Main/PlayerHud/Root/SpeedLabel"));
        Assert.True(Shown("/root/Main/PlayerHud/Root/KnockbackLabel"));
    }

    [Fact]
    public void PausingFreezesTheGameShowsTheWavesAndItsButtonsResumeRestartOrLeave()
    {
        Start(Scenes.Main);
        Tree.Step();
        Tap("pause");
        // Pausing stops the tree, shows wave 1 as both the current wave and the highscore, and
        // switches to the pause music.
        Assert.True(Tree.Paused);
        Assert.True(Shown("/root/Main/PauseMenu/Continue"));
        Assert.Equal("Current Wave, 1", Text("/root/Main/PauseMenu/Score"));
        Assert.Equal("Highscore, Wave 1", Text("/root/Main/PauseMenu/Highscore"));
        Assert.Equal("res://Audio/Music/pause.ogg", Music);
        float elapsed = WaveManager.Instance.WaveElapsedMs;
        Run(1);
        // WaveElapsedMs must not move during Run(1) while paused, so the wave timer only counts
        // unpaused time.
        Assert.Equal(elapsed, WaveManager.Instance.WaveElapsedMs);

        Input.ConnectJoypad(0);
        // move_down focuses Restart and move_up goes back to the button whose press resumes play,
        // so that button holds focus before Restart.
        Press("move_down");
        Assert.True(Get<Button>("/root/Main/PauseMenu/Restart").HasFocus());
        Press("move_up");
        Press("c_click");
        Assert.False(Tree.Paused);
        Assert.False(Shown("/root/Main/PauseMenu/Continue"));
        Assert.Equal("res://Audio/Music/gameplay.ogg", Music);

        Run(1);
        Tap("pause");
        Click("/root/Main/PauseMenu/Restart");
        Tree.Step();
        Assert.False(Tree.Paused);
        Assert.Equal(1, WaveManager.Instance.CurrentWave);
        // Restart has to return to wave 1 with a fresh timer, under 100 ms after a single step.
        Assert.True(WaveManager.Instance.WaveElapsedMs < 100);

        Tap("pause");
        Click("/root/Main/PauseMenu/BackToMenu");
        Tree.Step();
        Assert.Equal(Scenes.MainMenu, Tree.CurrentScene.SceneFilePath);
        Assert.Equal(GameState.InMenu, GameManager.Instance.CurrentState);
    }

    [Fact]
    public void DyingShowsTheGameOverMenuSavesTheBestWaveAndRestartBeginsAFreshRun()
    {
        StartZombies(1);
        Tree.Step();
        Currency.Instance.Add(50);
        Assert.True(UpgradeManager.Instance.TryBuyUpgrade(UpgradeManager.Instance.AllUpgrades[0]));

        // Damage far above the maximum of 20 kills the player, and RunUntil then waits for the
        // game-over state.
        Player.ApplyDamage(1000);
        RunUntil(() => GameManager.Instance.CurrentState == GameState.GameOver);
        Assert.True(Tree.Paused);
        Assert.True(Shown("/root/Main/GameOverMenu/Restart"));
        Assert.Equal("Wave reached, 1", Text("/root/Main/GameOverMenu/LastWave"));
        Assert.Equal("Highscore, Wave 1", Text("/root/Main/GameOverMenu/BestWave"));
        Assert.Equal("res://Audio/Music/game_over.ogg", Music);
        // ConfigFile.Save writes key=value lines, so best_wave=1 must appear in score.cfg under
        // UserDir; renaming the key or the file breaks this check.
        Assert.Contains("best_wave=1", File.ReadAllText(Path.Combine(UserDir, "score.cfg")));

        // The restart action from the game-over screen must undo the purchase and the currency and
        // refill health to 20.
        Tap("restart");
        Tree.Step();
        Assert.False(Tree.Paused);
        Assert.Equal(GameState.Playing, GameManager.Instance.CurrentState);
        Assert.Equal(1, WaveManager.Instance.CurrentWave);
        Assert.Equal(0, Currency.Instance.Current);
        Assert.Equal(0, UpgradeManager.Instance.GetLevel(UpgradeManager.Instance.AllUpgrades[0]));
        Assert.Equal(20, Player.CurrentHealth);

        Start(Scenes.MainMenu);
        // BestWave must survive starting the main menu again.
        Assert.Equal(1, GameManager.Instance.BestWave);
    }

    [Fact]
    public void WavesGrowWithTheBudgetAFastClearRaisesDifficultyAndEnemyStatsScale()
    {
        StartZombies(5);
        // All five zombies of the first wave must spawn, matching TotalEnemiesThisWave.
        RunUntil(() => WaveManager.Instance.SpawnedThisWave == 5);
        Assert.Equal(5, WaveManager.Instance.TotalEnemiesThisWave);
        KillEnemies();
        Tree.Step();
        Assert.Equal(WaveState.Rest, WaveManager.Instance.State);

        // Cleared in about 2.5 s against a 15 s target: the multiplier rises to 2.5, so wave 2
        // has (5 + 3) * 2.5 = 20 enemies with stats scaled by (1 + 0.08) * (1 + 1.5 * 0.5).
        RunUntil(() => WaveManager.Instance.CurrentWave == 2);
        Assert.Equal(20, WaveManager.Instance.TotalEnemiesThisWave);
        RunUntil(() => Tree.GetNodesInGroup("Enemy").Count > 0);
        var enemy = (EnemyController)Tree.GetFirstNodeInGroup("Enemy");
        Assert.Equal(5, enemy.MaxHealth);
        Assert.Equal(5, enemy.CurrentHealth);
        // The tolerance of 0.01 absorbs float error in the product 40 * 1.02 * 1.75, which is
        // about 71.4.
        Assert.Equal(40f * 1.02f * 1.75f, enemy.MoveSpeed, 0.01f);
    }

    [Fact]
    public void TanksStayWithinTheirBudgetShareAndTheirSlotsPerWave()
    {
        StartQuiet();
        var waves = WaveManager.Instance;
        var basic = Scenes.EnemyTypes()[0];
        // The tank reuses the basic enemy's scene, costs 1 and carries the Tank tag, so only the
        // tag sets it apart in the composition.
        var tank = new EnemyTypeConfig { Id = "tank", EnemyScene = basic.EnemyScene, DifficultyCost = 1f, TagsMask = (int)EnemyTag.Tank };
        waves.EnemyTypes = new[] { basic, tank };
        // GenerateWaveComposition is private and is reached by reflection; if it is renamed,
        // compose becomes null and Invoke throws.
        var compose = typeof(WaveManager).GetMethod("GenerateWaveComposition", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        int MostTanks(int wave, float budget, float tankShare)
        {
            // CurrentWave is set by reflection because the test cannot assign it directly.
            typeof(WaveManager).GetProperty("CurrentWave").SetValue(waves, wave);
            waves.MaxTankBudgetFraction = tankShare;
            int most = 0;
            for (int i = 0; i < 200; i++)
            {
                var list = (List<EnemyTypeConfig>)compose.Invoke(waves, new object[] { budget });
                // Each list must hold exactly (int)budget entries, so every pick costs 1 here.
                Assert.Equal((int)budget, list.Count);
                // Keeping the highest tank count over 200 random draws approximates the cap that
                // the composition enforces.
                most = Math.Max(most, list.Count(c => c == tank));
            }
            return most;
        }

        // The caps asserted are 1 tank on wave 1 and 3 on wave 5; a 0.25 share of a budget of 10
        // is 2.5 and gives at most 2.
        Assert.Equal(1, MostTanks(1, 10f, 1f));
        Assert.Equal(3, MostTanks(5, 10f, 1f));
        Assert.Equal(2, MostTanks(5, 10f, 0.25f));
    }
}
