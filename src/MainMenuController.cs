using Godot;

/// <summary>
/// Main menu: plays the menu music and starts a game from its Start button.
/// </summary>
public partial class MainMenuController : Control
{
    [Export] public NodePath StartButtonPath { get; set; }

    private Button _start;

    public override void _Ready()
    {
        AudioManager.Instance?.SetMusicContext(MusicContext.Menu);

        _start = GetNodeOrNull<Button>(StartButtonPath);
        if (_start != null)
            _start.Pressed += () => GameManager.Instance?.StartGame();
    }
}
