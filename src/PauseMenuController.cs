/*
 * Pause overlay that finds its buttons and labels from exported node paths, hooks the buttons to
 * GameManager's pause, restart and back-to-menu actions, and keeps a wave highscore label in step
 * through the BestWaveChanged event. ShowMenu refreshes both wave texts, shows the layer, switches
 * music to the pause context and focuses the first button. HideMenu hides the layer and switches
 * the music back to gameplay. While the overlay is visible and a joypad is connected, move_up and
 * move_down step a clamped index through the buttons, and c_click presses the focused one.
 */
using Godot;

public partial class PauseMenuController : CanvasLayer
{
    [Export] public NodePath? ContinueButtonPath { get; set; }
    [Export] public NodePath? RestartButtonPath { get; set; }
    [Export] public NodePath? BackToMenuButtonPath { get; set; }
    [Export] public NodePath? ScoreLabelPath { get; set; }
    [Export] public NodePath? HighscoreLabelPath { get; set; }

    private Button? _continue;
    private Button? _restart;
    private Button? _back;
    private Label? _score;
    private Label? _high;
    /// <summary>
    /// Index into _buttons of the focused entry. UpdateFocus clamps it instead of wrapping, so
    /// move_down on the last button leaves focus there.
    /// </summary>
    private int _index = 0;

    private Button[]? _buttons;

    public override void _Ready()
    {
        // Ensure the pause overlay processes even when the game is paused.
        ProcessMode = ProcessModeEnum.Always;

        AddToGroup("PauseMenu");

        _continue = GetNodeOrNull<Button>(ContinueButtonPath);
        _restart  = GetNodeOrNull<Button>(RestartButtonPath);
        _back     = GetNodeOrNull<Button>(BackToMenuButtonPath);
        _score    = GetNodeOrNull<Label>(ScoreLabelPath);
        _high     = GetNodeOrNull<Label>(HighscoreLabelPath);

        // This fixed order (continue, restart, back) sets the navigation order. An entry is null
        // when its path does not resolve, and UpdateFocus then focuses nothing.
        _buttons = new[] { _continue, _restart, _back };
        _index = 0;
        UpdateFocus();

        if (_continue != null) _continue.Pressed += () => GameManager.Instance?.TogglePause();
        if (_restart  != null) _restart.Pressed  += () => GameManager.Instance?.RestartRun();
        if (_back     != null) _back.Pressed     += () => GameManager.Instance?.BackToMenu();

        if (GameManager.Instance != null)
        {
            // Subscribed only if the instance exists at _Ready; _ExitTree removes the same
            // handler.
            GameManager.Instance.BestWaveChanged += OnBestWaveChanged;
        }

        // Starts hidden until ShowMenu is called.
        Hide();
    }

    private void UpdateFocus()
    {
        if (_buttons == null || _buttons.Length == 0) return;
        // With three buttons, an index of 3 becomes 2 and an index of -1 becomes 0.
        if (_index < 0) _index = 0;
        if (_index >= _buttons.Length) _index = _buttons.Length - 1;
        _buttons[_index]?.GrabFocus();
    }

    public override void _ExitTree()
    {
        if (GameManager.Instance != null)
            GameManager.Instance.BestWaveChanged -= OnBestWaveChanged;
    }

    public void ShowMenu()
    {
        UpdateTexts();
        Show();
        AudioManager.Instance?.SetMusicContext(MusicContext.Pause);
        _index = 0;
        UpdateFocus();
    }

    public void HideMenu()
    {
        Hide();
        AudioManager.Instance?.SetMusicContext(MusicContext.Gameplay);
    }

    private void UpdateTexts()
    {
        int currentWave = WaveManager.Instance?.CurrentWave ?? 0;
        int bestWave = GameManager.Instance?.BestWave ?? 0;

        if (_score != null) _score.Text = $"Current Wave, {currentWave}";
        if (_high != null)  _high.Text  = $"Highscore, Wave {bestWave}";
    }

    private void OnBestWaveChanged(int newBest)
    {
        if (_high != null) _high.Text = $"Highscore, Wave {newBest}";
    }

    // --- controller navigation helpers ---
    private bool HasGamepadConnected()
    {
        var joys = Input.GetConnectedJoypads();
        return joys != null && joys.Count > 0;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!Visible) return;
        // Without a connected joypad, these actions are ignored here even when they come from a
        // keyboard.
        if (!HasGamepadConnected()) return;
        if (_buttons == null || _buttons.Length == 0) return;

        // Controller/Keyboard navigation
        if (@event.IsActionPressed("move_down"))
        {
            _index++;
            UpdateFocus();
        }
        else if (@event.IsActionPressed("move_up"))
        {
            _index--;
            UpdateFocus();
        }
        else if (@event.IsActionPressed("c_click"))
        {
            if (_index >= 0 && _index < _buttons.Length)
            {
                var b = _buttons[_index];
                if (b != null && b.Visible && !b.Disabled)
                {
                    // Emitting Pressed runs the handlers connected in _Ready, so a controller
                    // press acts the same as a click.
                    b.EmitSignal(BaseButton.SignalName.Pressed);
                }
            }
        }
    }
}
