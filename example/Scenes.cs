using Godot;

/// <summary>
/// The host's part of the game: the scenes and autoloads the engine would load from the project's
/// .tscn/.tres files, built in code as the same node trees. Art and sound are blank placeholders.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Scenes are registered and loaded under these strings, so a Load must use exactly the same
    /// text.
    /// </summary>
    public const string MainMenu = "res://Scenes/UI/MainMenu.tscn";
    public const string Main = "res://Scenes/Core/Main.tscn";
    public const string Zombie = "res://Scenes/Enemies/Zombie.tscn";
    public const string Brute = "res://Scenes/Enemies/Brute.tscn";
    public const string PumpkinPickup = "res://Scenes/Pickups/Pumpkin.tscn";
    public const string HealthPickup = "res://Scenes/Pickups/Health.tscn";

    public static void Register()
    {
        ResourceLoader.Register(new PackedScene(MainMenu, BuildMainMenu));
        ResourceLoader.Register(new PackedScene(Main, BuildMain));
        // Zombie and Brute share one builder and differ only in name, health (3 vs 8) and move
        // speed (40 vs 25).
        ResourceLoader.Register(new PackedScene(Zombie, () => BuildEnemy("Zombie", 3, 40f)));
        ResourceLoader.Register(new PackedScene(Brute, () => BuildEnemy("Brute", 8, 25f)));
        ResourceLoader.Register(new PackedScene(PumpkinPickup, () => new Pickup { Name = "Pumpkin" }));
        ResourceLoader.Register(new PackedScene(HealthPickup, () => new Pickup { Name = "HealthPickup" }));
        // A label settings resource with only its path set, registered under that path.
        ResourceLoader.Register(new LabelSettings { ResourcePath = "res://Data/UI/Text16.tres" });
    }

    /// <summary>
    /// Starts the game like the engine: autoloads under the root first, then the first scene.
    /// </summary>
    public static SceneTree Start(string scenePath, string leaderboardUrl = null)
    {
        // Registers first, because the Load on the next line asks for one of the registered paths.
        Register();
        return Start(ResourceLoader.Load<PackedScene>(scenePath), leaderboardUrl);
    }

    public static SceneTree Start(PackedScene scene, string leaderboardUrl = null)
    {
        var tree = new SceneTree();
        var leaderboard = new OnlineLeaderboard { Name = "OnlineLeaderboard" };
        // Only a given URL replaces the leaderboard's ServerUrl; null keeps whatever
        // OnlineLeaderboard has by default.
        if (leaderboardUrl != null)
            leaderboard.ServerUrl = leaderboardUrl;
        // Autoloads are passed in this order, and each is named here, since AddChild would
        // otherwise name it after its type. The audio manager gets one blank stream per music
        // context, and the upgrade manager gets a fresh upgrade list.
        tree.Start(scene,
            new GameManager { Name = "GameManager" },
            new Currency { Name = "Currency" },
            new AudioManager
            {
                Name = "AudioManager",
                MenuMusic = Sound("res://Audio/Music/menu.ogg"),
                GameplayMusic = Sound("res://Audio/Music/gameplay.ogg"),
                PauseMusic = Sound("res://Audio/Music/pause.ogg"),
                GameOverMusic = Sound("res://Audio/Music/game_over.ogg"),
            },
            new UpgradeManager { Name = "UpgradeManager", AllUpgrades = Upgrades() },
            leaderboard);
        return tree;
    }

    /// <summary>
    /// Builds a new array with new entries on each call, so changing one list never touches
    /// another. Values per level range from 0.05 for armor to 10 for move speed, and base costs run
    /// from 8 to 12.
    /// </summary>
    public static Upgrade[] Upgrades() => new[]
    {
        new Upgrade { Id = "damage", DisplayName = "More Damage", Type = UpgradeType.Damage, ValuePerLevel = 1f, BaseCost = 10 },
        new Upgrade { Id = "max_health", DisplayName = "More Health", Type = UpgradeType.MaxHealth, ValuePerLevel = 2f, BaseCost = 10 },
        new Upgrade { Id = "move_speed", DisplayName = "Faster Feet", Type = UpgradeType.MoveSpeed, ValuePerLevel = 10f, BaseCost = 8 },
        new Upgrade { Id = "armor", DisplayName = "Armor", Type = UpgradeType.Armor, ValuePerLevel = 0.05f, BaseCost = 12 },
        new Upgrade { Id = "attack_speed", DisplayName = "Quick Swing", Type = UpgradeType.AttackSpeed, ValuePerLevel = 0.2f, BaseCost = 10 },
        new Upgrade { Id = "knockback", DisplayName = "Heavy Hits", Type = UpgradeType.Knockback, ValuePerLevel = 0.25f, BaseCost = 8 },
    };

    /// <summary>
    /// Loads the enemy scenes, so Register must already have run. zombie_fast reuses the Zombie
    /// scene and differs only by its multipliers, a cost of 1.5 and the Fast tag. brute has MinWave
    /// 2, cost 3 and a damage multiplier of 2. TagsMask holds EnemyTag flags combined with | and
    /// cast to int.
    /// </summary>
    public static EnemyTypeConfig[] EnemyTypes() => new[]
    {
        new EnemyTypeConfig { Id = "zombie_basic", EnemyScene = ResourceLoader.Load<PackedScene>(Zombie), DifficultyCost = 1f, TagsMask = (int)EnemyTag.Melee },
        new EnemyTypeConfig { Id = "zombie_fast", EnemyScene = ResourceLoader.Load<PackedScene>(Zombie), DifficultyCost = 1.5f, MoveSpeedMultiplier = 1.5f, HealthMultiplier = 0.7f, TagsMask = (int)(EnemyTag.Melee | EnemyTag.Fast) },
        new EnemyTypeConfig { Id = "brute", EnemyScene = ResourceLoader.Load<PackedScene>(Brute), MinWave = 2, DifficultyCost = 3f, DamageMultiplier = 2f, TagsMask = (int)(EnemyTag.Melee | EnemyTag.Tank) },
    };

    private static Node BuildMainMenu()
    {
        // StartButtonPath is relative to the menu node, so it names the StartButton child added
        // below.
        var menu = new MainMenuController { Name = "MainMenu", StartButtonPath = "StartButton" };
        menu.AddChild(new Label { Name = "Title", Text = "Pumpkin Survival" });
        menu.AddChild(new Button { Name = "StartButton", Text = "Start" });

        // Each path is relative to this node and matches the name of a child added just below.
        // Renaming one side without the other means the lookup no longer finds that child.
        var board = new OnlineLeaderboardUI
        {
            Name = "Leaderboard",
            StatusLabelPath = "Status",
            EntriesContainerPath = "Entries",
            AccountLabelPath = "Account",
            NameInputPath = "NameInput",
            PasswordInputPath = "PasswordInput",
            PrimaryButtonPath = "PrimaryButton",
            SecondaryButtonPath = "SecondaryButton",
        };
        board.AddChild(new Label { Name = "Status" });
        board.AddChild(new VBoxContainer { Name = "Entries" });
        board.AddChild(new Label { Name = "Account" });
        board.AddChild(new LineEdit { Name = "NameInput" });
        board.AddChild(new LineEdit { Name = "PasswordInput" });
        board.AddChild(new Button { Name = "PrimaryButton" });
        board.AddChild(new Button { Name = "SecondaryButton" });
        menu.AddChild(board);
        return menu;
    }

    private static Node BuildMain()
    {
        var main = new Node2D { Name = "Main" };
        // The scene is built detached and entered as a whole, so the sibling named by
        // ../SpawnManager already exists when any _Ready runs, even though WaveManager is added
        // first. Children get _Ready in the order they were added.
        main.AddChild(new WaveManager { Name = "WaveManager", SpawnManagerPath = "../SpawnManager", EnemyTypes = EnemyTypes() });
        main.AddChild(new SpawnManager { Name = "SpawnManager" });
        main.AddChild(BuildPlayer());
        main.AddChild(new AmbientAudioController { Name = "AmbientAudio" });

        var hud = new PlayerHud { Name = "PlayerHud" };
        var root = new Control { Name = "Root" };
        // Eight HUD labels sit under one Root control and are left empty here.
        foreach (var label in new[] { "HealthLabel", "PumpkinsLabel", "SpeedLabel", "DamageLabel", "ArmorLabel", "WaveLabel", "AttackLabel", "KnockbackLabel" })
            root.AddChild(new Label { Name = label });
        hud.AddChild(root);
        main.AddChild(hud);

        // The Title and Subtitle paths resolve against WaveHud itself.
        var waveHud = new WaveHudController { Name = "WaveHud", WaveTitlePath = "Title", WaveSubtitlePath = "Subtitle" };
        waveHud.AddChild(new Label { Name = "Title" });
        waveHud.AddChild(new Label { Name = "Subtitle" });
        main.AddChild(waveHud);

        // Three option buttons, Option1 to Option3, are created without text. Info is the shop's
        // label.
        var shop = new UpgradeUIController
        {
            Name = "UpgradeUI",
            OptionButtonPaths = new NodePath[] { "Option1", "Option2", "Option3" },
            InfoLabelPath = "Info",
        };
        shop.AddChild(new Label { Name = "Info" });
        for (int i = 1; i <= 3; i++)
            shop.AddChild(new Button { Name = $"Option{i}" });
        main.AddChild(shop);

        var pause = new PauseMenuController
        {
            Name = "PauseMenu",
            ContinueButtonPath = "Continue",
            RestartButtonPath = "Restart",
            BackToMenuButtonPath = "BackToMenu",
            ScoreLabelPath = "Score",
            HighscoreLabelPath = "Highscore",
        };
        pause.AddChild(new Label { Name = "Score" });
        pause.AddChild(new Label { Name = "Highscore" });
        pause.AddChild(new Button { Name = "Continue", Text = "Continue" });
        pause.AddChild(new Button { Name = "Restart", Text = "Restart" });
        pause.AddChild(new Button { Name = "BackToMenu", Text = "Back to menu" });
        main.AddChild(pause);

        var gameOver = new GameOverMenuController
        {
            Name = "GameOverMenu",
            RestartButtonPath = "Restart",
            BackToMenuButtonPath = "BackToMenu",
            LastWaveLabelPath = "LastWave",
            BestWaveLabelPath = "BestWave",
        };
        // Title is not wired to the controller, and its text is fixed.
        gameOver.AddChild(new Label { Name = "Title", Text = "Game Over" });
        gameOver.AddChild(new Label { Name = "LastWave" });
        gameOver.AddChild(new Label { Name = "BestWave" });
        gameOver.AddChild(new Button { Name = "Restart", Text = "Restart" });
        gameOver.AddChild(new Button { Name = "BackToMenu", Text = "Back to menu" });
        main.AddChild(gameOver);
        return main;
    }

    private static PlayerController BuildPlayer()
    {
        // Sets 20 health, speed 100 and damage 1, with the attack debug drawing turned off.
        var player = new PlayerController { Name = "Player", MaxHealth = 20, MoveSpeed = 100f, Damage = 1, ShowAttackDebug = false };
        player.AddChild(new Camera2D { Name = "Camera2D" });
        // The player's one-shot animations cover attack in three directions, two jumps, hit and
        // death; idle and walk come from Frames.
        player.AddChild(new AnimatedSprite2D
        {
            Name = "AnimatedSprite2D",
            SpriteFrames = Frames("attack", "attack_up", "attack_down", "jump_up", "jump_down", "hit", "death", "died"),
        });
        player.AddChild(new PlayerAudioController
        {
            Name = "PlayerAudioController",
            AttackSfx = Sound("res://Audio/Sfx/player_attack.wav"),
            JumpSfx = Sound("res://Audio/Sfx/player_jump.wav"),
            HitSfx = Sound("res://Audio/Sfx/player_hit.wav"),
        });
        player.AddChild(new FootstepController
        {
            Name = "FootstepController",
            FootstepClips = new[] { Sound("res://Audio/Sfx/step_1.wav"), Sound("res://Audio/Sfx/step_2.wav") },
        });
        return player;
    }

    private static EnemyController BuildEnemy(string name, int maxHealth, float moveSpeed)
    {
        // Both enemy kinds share these drop settings: PumpkinDropChance 1 with 2 to 4 pumpkins,
        // HealthDropChance 0.3 with an amount of 2, and the pickup scenes loaded from their
        // registered paths.
        var enemy = new EnemyController
        {
            Name = name,
            MaxHealth = maxHealth,
            MoveSpeed = moveSpeed,
            Damage = 1,
            PumpkinDropChance = 1f,
            PumpkinMin = 2,
            PumpkinMax = 4,
            HealthDropChance = 0.3f,
            HealthDropAmount = 2,
            CurrencyPickupScene = ResourceLoader.Load<PackedScene>(PumpkinPickup),
            HealthPickupScene = ResourceLoader.Load<PackedScene>(HealthPickup),
        };
        enemy.AddChild(new AnimatedSprite2D { Name = "AnimatedSprite2D", SpriteFrames = Frames("attack", "hit", "death", "died") });
        enemy.AddChild(new NavigationAgent2D { Name = "NavigationAgent2D" });
        enemy.AddChild(new EnemyHealthBar { Name = "HealthBar" });
        enemy.AddChild(new CollisionShape2D { Name = "CollisionShape2D" });
        enemy.AddChild(new EnemyAudioController
        {
            Name = "EnemyAudioController",
            AttackSfx = Sound("res://Audio/Sfx/enemy_attack.wav"),
            HitSfx = Sound("res://Audio/Sfx/enemy_hit.wav"),
            DeathSfx = Sound("res://Audio/Sfx/enemy_death.wav"),
        });
        return enemy;
    }

    /// <summary>
    /// idle and walk loop; the named one-shot animations have 4 blank frames at 10 fps.
    /// </summary>
    private static SpriteFrames Frames(params string[] oneShots)
    {
        // idle and walk keep the default loop flag and get one frame each. A one-shot with 4
        // frames at 10 fps ends after 4 / 10 = 0.4 s at SpeedScale 1, about 24 frames of 1/60 s,
        // and then AnimatedSprite2D emits AnimationFinished.
        var frames = new SpriteFrames();
        foreach (var anim in new[] { "idle", "walk" })
        {
            frames.AddAnimation(anim);
            frames.AddFrame(anim, new PlaceholderTexture2D());
        }
        foreach (var anim in oneShots)
        {
            frames.AddAnimation(anim);
            frames.SetAnimationLoop(anim, false);
            frames.SetAnimationSpeed(anim, 10);
            for (int i = 0; i < 4; i++)
                frames.AddFrame(anim, new PlaceholderTexture2D());
        }
        return frames;
    }

    /// <summary>
    /// Each sound is a blank stream that carries only its path.
    /// </summary>
    private static AudioStream Sound(string path) => new AudioStream { ResourcePath = path };
}
