/*
 * Game-over overlay. It hides itself in _Ready, ShowMenu shows it with the last and best wave, and
 * its two buttons pass restart and back-to-menu to the GameManager singleton.
 */
using Godot;

public partial class GameOverMenuController : CanvasLayer
{
    [Export] public NodePath RestartButtonPath { get; set; }
    [Export] public NodePath BackToMenuButtonPath { get; set; }
    [Export] public NodePath LastWaveLabelPath { get; set; }
    [Export] public NodePath BestWaveLabelPath { get; set; }

    private Button _restart;
    private Button _back;
    private Label _lastWave;
    private Label _bestWave;

    public override void _Ready()
    {
        // The game-over screen is shown while the tree is paused, so it must keep processing.
        ProcessMode = ProcessModeEnum.Always;

        AddToGroup("GameOverMenu");

        _restart  = GetNodeOrNull<Button>(RestartButtonPath);
        _back     = GetNodeOrNull<Button>(BackToMenuButtonPath);
        _lastWave = GetNodeOrNull<Label>(LastWaveLabelPath);
        _bestWave = GetNodeOrNull<Label>(BestWaveLabelPath);

        // With no GameManager instance the buttons do nothing, and a path that finds no node just
        // leaves that part unwired.
        if (_restart != null) _restart.Pressed += () => GameManager.Instance?.RestartRun();
        if (_back    != null) _back.Pressed    += () => GameManager.Instance?.BackToMenu();

        // Starts hidden; ShowMenu makes it visible.
        Hide();
    }

    public void ShowMenu(int lastWave, int bestWave)
    {
        // For example, ShowMenu(7, 12) shows "Wave reached, 7" and "Highscore, Wave 12", then
        // switches the music to the game-over context.
        if (_lastWave != null) _lastWave.Text = $"Wave reached, {lastWave}";
        if (_bestWave != null) _bestWave.Text = $"Highscore, Wave {bestWave}";
        Show();
        AudioManager.Instance?.SetMusicContext(MusicContext.GameOver);
        _restart?.GrabFocus();
    }
}
