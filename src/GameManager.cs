/*
 * A single node, exposed through the static Instance, tracks the run state (InMenu, Playing,
 * Paused, GameOver) and the best wave reached. The best wave is loaded through ScoreStorage at
 * startup, and each new best is saved at once. Start, restart and back-to-menu unpause the tree
 * before switching scenes, and start and restart then queue a reset of the wave, upgrade and
 * currency managers. On player death it reports any unfinished wave to OnlineLeaderboard, records
 * the final wave, pauses the tree and shows the menu found in the "GameOverMenu" group. Unhandled
 * input sends the pause and restart keys into this flow.
 */
using Godot;

//GameManager：全局单例，通过 Instance 全程序调用
//作用：游戏状态、分数、换场景、重新开始、暂停、死亡结束；菜单控制器用组名查找

public partial class GameManager : Node
{
    [Export]//Export 是 Inspector 暴露字段
    public string MainMenuScenePath { get; set; } = "res://Scenes/UI/MainMenu.tscn";//可在 GameManager 节点上修改主菜单路径

    [Export]
    public string MainScenePath { get; set; } = "res://Scenes/Core/Main.tscn";//  可在 GameManager 节点上修改主场景路径


    public static GameManager Instance { get; private set; }//静态属性，全局唯一实例
    private PlayerController _player;//当前存活的玩家节点缓存，由 PlayerController 注册/卸载维护
    public PlayerController Player => _player;//只读属性，供 Enemy/武器用户查询玩家位置，避免查找 `CharacterBody2D`

    public GameState CurrentState { get; private set; } = GameState.InMenu;//当前游戏状态

    internal const string SavePath = "user://score.cfg";//存档文件路径（位于 user:// 目录）
    internal const string Section = "score";//配置裡的节名 [score]
    internal const string KeyBestWave = "best_wave";//节内键名 best_wave
    public int BestWave { get; private set; } = 0;//历史最高波次（私有 set，外部只能通过 TrySetBestWave/LoadScore 修改）
    public int LastRunWave { get; private set; } = 0;//本局结束时到达的波次，供游戏结束菜单显示

    [Signal]//Signal 信号，最佳波次被刷新
    public delegate void BestWaveChangedEventHandler(int newBest);
    //_Ready 中加载存档，并按当前场景设置初始状态
    public override void _Ready()
    {
        // The extra copy returns before LoadScore, so the existing Instance keeps its state.
        if (Instance != null && Instance != this) // 已经有别的单例了 ⇒ 场景里多放了一个 要销毁
        {
            QueueFree();
            return;
        }

        Instance = this;
        ProcessMode = ProcessModeEnum.Always;// 无论 Paused 状态都会继续处理输入：否则暂停后你无法按暂停再次取消

        LoadScore();
        var scene = GetTree().CurrentScene;
        if (scene != null)
        {
            // The state comes from the scene path, so starting Main.tscn directly begins in
            // Playing and the pause key works.
            if (scene.SceneFilePath == MainScenePath) CurrentState = GameState.Playing;
            else CurrentState = GameState.InMenu;
        }
    }
    //波次进度通知：WaveManager 调用它，用于更新最佳波次
    //比最佳波次高出一波以上的数值会被忽略
    public void NotifyWaveProgress(int currentWave)
    {
        // With BestWave 5, wave 6 goes on to the update and wave 8 is dropped; wave 5 or lower
        // reaches TrySetBestWave, which ignores it.
        if (currentWave > BestWave + 1) return;
        TrySetBestWave(currentWave);
    }

    //尝试更新最佳波次 TrySetBestWave：value 更大则更新、保存并发出信号
    //「条件过滤 → 若通过修改状态 → 落盘持久化 → 广播通知」
    private void TrySetBestWave(int value)
    {
        // A tie returns here, so an equal wave neither saves nor signals.
        if (value <= BestWave) return;
        BestWave = value;
        // SaveBestWave has already returned when BestWaveChanged handlers run.
        SaveScore();
        EmitSignal(SignalName.BestWaveChanged, BestWave);
    }
    //加载已保存的最佳波次 LoadScore：_Ready 中调
    private void LoadScore()
    {
        BestWave = ScoreStorage.LoadBestWave();
    }

    //将当前最佳波次保存到 本地存档文件
    private void SaveScore()
    {
        ScoreStorage.SaveBestWave(BestWave);
    }
    //开始新游戏
    public void StartGame()
    {
        // The tree may still be paused from GameOver or the pause menu, so it is unpaused before
        // the scene change.
        GetTree().Paused = false;
        OnlineLeaderboard.Instance?.ResetRunLocal();
        CurrentState = GameState.Playing;
        GetTree().ChangeSceneToFile(MainScenePath);
        // The reset is queued rather than called here, so it runs only after this method and the
        // scene change request have returned.
        CallDeferred(nameof(ResetAfterRestart));
    }
    //返回主菜单
    public void BackToMenu()
    {
        OnlineLeaderboard.Instance?.NotifyBackToMenu();
        GetTree().Paused = false;
        CurrentState = GameState.InMenu;
        GetTree().ChangeSceneToFile(MainMenuScenePath);
    }
    //重新开始本局
    public void RestartRun()
    {
        GetTree().Paused = false;
        CurrentState = GameState.Playing;
        OnlineLeaderboard.Instance?.ResetRunLocal();
        GetTree().ChangeSceneToFile(MainScenePath);
        CallDeferred(nameof(ResetAfterRestart));
    }
    // PlayerController 不知道有菜单：只通知 GameManager 死亡
    public void OnPlayerDied()
    {
        // A second death report after GameOver is ignored, so the run is not recorded twice.
        if (CurrentState == GameState.GameOver) return;

        var wm = WaveManager.Instance;
        // An abort is reported only mid-wave, and missing currency or player values are sent as 0.
        if (wm != null && wm.State == WaveState.InWave)
        {
            var playerForAbort = GetTree().GetFirstNodeInGroup("Player") as PlayerController;
            OnlineLeaderboard.Instance?.NotifyWaveAbort(
                wm.CurrentWave,
                wm.WaveElapsedMs,
                wm.SpawnedThisWave,
                wm.CurrentWaveCurrencyCollected,
                wm.CurrentWaveHealthCollected,
                Currency.Instance?.Current ?? 0,
                playerForAbort?.CurrentHealth ?? 0);
        }

        // This calls TrySetBestWave directly, skipping the one-wave limit in NotifyWaveProgress;
        // with no WaveManager, the last run counts as wave 0.
        LastRunWave = WaveManager.Instance?.CurrentWave ?? 0;
        TrySetBestWave(LastRunWave);

        CurrentState = GameState.GameOver;
        // Input still reaches this node while paused because ProcessMode is Always, which is what
        // lets the restart key work on the GameOver screen.
        GetTree().Paused = true;

        var gameOverMenu = GetTree().GetFirstNodeInGroup("GameOverMenu") as GameOverMenuController;
        gameOverMenu?.ShowMenu(LastRunWave, BestWave);
    }
    //暂停/继续游戏
    public void TogglePause()
    {
        if (CurrentState == GameState.InMenu || CurrentState == GameState.GameOver) return;//在菜单或游戏结束状态下忽略 Pause
        var menu = GetTree().GetFirstNodeInGroup("PauseMenu") as PauseMenuController;
        if (CurrentState == GameState.Playing)//Playing ⇒ Paused：暂停游戏并显示菜单
        {
            CurrentState = GameState.Paused;
            GetTree().Paused = true;
            OnlineLeaderboard.Instance?.NotifyPauseToggled(true);
            menu?.ShowMenu();
        }
        else if (CurrentState == GameState.Paused)//Paused ⇒ Playing：恢复游戏并隐藏菜单
        {
            CurrentState = GameState.Playing;
            GetTree().Paused = false;
            OnlineLeaderboard.Instance?.NotifyPauseToggled(false);
            menu?.HideMenu();
        }
    }

    //供 PlayerController 维护引用
    public void RegisterPlayer(PlayerController player) => _player = player;
    /// <summary>
    /// After ClearPlayer, Player returns null until a player calls RegisterPlayer again.
    /// </summary>
    public void ClearPlayer() => _player = null;

//全局键盘输入：暂停键 + 重新开始（GameOver 时）
    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed("pause"))
        {
            var scene = GetTree().CurrentScene;
            // Outside the main scene, the pause key does nothing.
            if (scene != null && scene.SceneFilePath == MainScenePath)
            TogglePause();
        }

        // GameOver 时按 restart 键重新开局
        if (CurrentState == GameState.GameOver && @event.IsActionPressed("restart"))
        {
            // Restart responds only in GameOver, so the key does nothing during normal play.
            RestartRun();
        }
    }

    //重新开局后延迟调用，重置波次、升级和金币
    private void ResetAfterRestart()
    {
        // Each manager is skipped if its Instance is null.
        WaveManager.Instance?.ResetForNewRun();//波次重置
        UpgradeManager.Instance?.ResetForNewRun();//升级重置
        Currency.Instance?.ResetForNewRun();//金币归零
    }
}
