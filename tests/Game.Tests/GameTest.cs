using System;
using System.IO;
using System.Threading;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the game as the host does, in a fresh tree per test, with user:// in a temp folder.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly string UserDir = Directory.CreateTempSubdirectory("game-tests").FullName;
    protected SceneTree Tree;

    protected GameTest() => OS.UserDataDir = UserDir;

    protected PlayerController Player => (PlayerController)Tree.GetFirstNodeInGroup("Player");

    /// <summary>
    /// GameManager and AudioManager never clear Instance, so they are reset before a new tree;
    /// tweak changes the scene's nodes before they enter the tree, as the inspector would.
    /// </summary>
    protected SceneTree Start(string scene, Action<Node> tweak = null, string leaderboardUrl = null)
    {
        TearDown();
        typeof(GameManager).GetProperty("Instance").SetValue(null, null);
        typeof(AudioManager).GetProperty("Instance").SetValue(null, null);
        Scenes.Register();
        var packed = ResourceLoader.Load<PackedScene>(scene);
        if (tweak != null)
        {
            var original = packed;
            packed = new PackedScene(scene, () =>
            {
                var root = original.Instantiate();
                tweak(root);
                return root;
            });
        }
        Tree = Scenes.Start(packed, leaderboardUrl);
        return Tree;
    }

    /// <summary>Main with no wave started, so nothing spawns until a test says so.</summary>
    protected SceneTree StartQuiet() => Start(Scenes.Main, root => root.GetNode<WaveManager>("WaveManager").AutoStartFirstWave = false);

    /// <summary>Main whose waves hold only basic zombies, BaseDifficulty of them in wave 1.</summary>
    protected SceneTree StartZombies(float baseDifficulty) => Start(Scenes.Main, root =>
    {
        var waves = root.GetNode<WaveManager>("WaveManager");
        waves.EnemyTypes = new[] { Scenes.EnemyTypes()[0] };
        waves.BaseDifficulty = baseDifficulty;
    });

    protected T Get<T>(string path) where T : class => Tree.Root.GetNode<T>(path);

    protected void Run(double seconds)
    {
        for (int i = 0; i < Math.Round(seconds * 60); i++) Tree.Step();
    }

    /// <summary>Steps frames until the condition holds, giving awaited HTTP calls time to finish.</summary>
    protected void RunUntil(Func<bool> condition, double maxSeconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(maxSeconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the game");
            Tree.Step();
            Thread.Sleep(1);
        }
    }

    protected static void Press(string action, bool pressed = true) =>
        Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = pressed });

    protected void Tap(string action)
    {
        Press(action);
        Tree.Step();
        Press(action, false);
    }

    protected void Click(string path) => Get<BaseButton>(path).EmitSignal(BaseButton.SignalName.Pressed);

    protected void KillEnemies()
    {
        foreach (var node in Tree.GetNodesInGroup("Enemy"))
            ((EnemyController)node).ApplyDamage(1000);
    }

    protected void TearDown()
    {
        if (Tree == null) return;
        foreach (var node in Tree.Root.GetChildren()) Tree.Root.RemoveChild(node);
        Tree = null;
    }

    public virtual void Dispose()
    {
        TearDown();
        Directory.Delete(UserDir, true);
    }
}
