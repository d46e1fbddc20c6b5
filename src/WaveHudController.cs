/*
 * Shows a centered title and subtitle banner for a fixed time when a wave starts or ends, then
 * hides the layer. A static Instance acts as a singleton: a second copy frees itself in _Ready,
 * and _ExitTree clears Instance and sets a flag so pending waits stop. Both labels come from
 * exported NodePaths, and if either is missing the show methods do nothing. Each show method sets
 * the text, shows the layer, awaits a scene-tree timer, checks validity again and then hides.
 */
using Godot;

/// <summary>
/// Controls the big wave banners ("Wave 1", "Wave 1 finished") that appear in the center of the screen.
/// </summary>
public partial class WaveHudController : CanvasLayer
{
    [Export]
    public NodePath WaveTitlePath { get; set; } = "";

    [Export]
    public NodePath WaveSubtitlePath { get; set; } = "";

    [Export]
    public float IntroDuration { get; set; } = 2.0f;

    [Export]
    public float ClearedDuration { get; set; } = 3.0f;

    /// <summary>
    /// This is set by the first instance to run _Ready and cleared only by that same instance.
    /// </summary>
    public static WaveHudController Instance { get; private set; }

    private Label _title;
    private Label _subtitle;
    /// <summary>
    /// This is set in _ExitTree and checked before and after each await.
    /// </summary>
    private bool _isShuttingDown = false;

    public override void _Ready()
    {
        // A duplicate returns before touching the labels; its own _ExitTree leaves Instance alone
        // because it is not the instance.
        if (Instance != null && Instance != this)
        {
            QueueFree();
            return;
        }

        Instance = this;

        if (!WaveTitlePath.IsEmpty)
        {
            _title = GetNodeOrNull<Label>(WaveTitlePath);
        }

        if (!WaveSubtitlePath.IsEmpty)
        {
            _subtitle = GetNodeOrNull<Label>(WaveSubtitlePath);
        }

        // The layer stays hidden until one of the show methods is called.
        Hide();
    }

    public override void _ExitTree()
    {
        _isShuttingDown = true;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Because this is async void, callers cannot await it and it returns at the first await. Calls
    /// can overlap, and each one hides the layer when its own timer ends. For example, an intro at
    /// 0 s (2 s) followed by a cleared banner at 1 s hides the layer at 2 s.
    /// </summary>
    public async void ShowWaveIntro(int waveNumber, int enemyCount)
    {
        if (_isShuttingDown || !GodotObject.IsInstanceValid(this))
        {
            return;
        }

        if (_title == null || _subtitle == null ||
            !GodotObject.IsInstanceValid(_title) ||
            !GodotObject.IsInstanceValid(_subtitle))
        {
            return;
        }

        _title.Text = $"Wave {waveNumber}";
        _subtitle.Text = $"{enemyCount} Enemies are about to attack!";
        Show();

        var tree = GetTree();
        if (tree == null)
        {
            return;
        }

        // The second argument makes the timer run even while the tree is paused.
        var timer = tree.CreateTimer(IntroDuration, true);
        await ToSignal(timer, SceneTreeTimer.SignalName.Timeout);

        // Re-check validity after the await: the node can be freed (e.g. on a
        // scene change) while we are waiting.
        if (_isShuttingDown || !GodotObject.IsInstanceValid(this))
        {
            return;
        }

        if (_title == null || _subtitle == null ||
            !GodotObject.IsInstanceValid(_title) ||
            !GodotObject.IsInstanceValid(_subtitle))
        {
            return;
        }

        Hide();
    }

    public async void ShowWaveCleared(int waveNumber, int pumpkins, int health)
    {
        if (_isShuttingDown || !GodotObject.IsInstanceValid(this))
        {
            return;
        }

        if (_title == null || _subtitle == null ||
            !GodotObject.IsInstanceValid(_title) ||
            !GodotObject.IsInstanceValid(_subtitle))
        {
            return;
        }

        _title.Text = $"Wave {waveNumber} finished";
        // For example, (3, 10, 5) gives "Wave 3 finished" and "+10 Pumpkins, +5 LP".
        _subtitle.Text = $"+{pumpkins} Pumpkins, +{health} LP";
        Show();

        var tree = GetTree();
        if (tree == null)
        {
            return;
        }

        var timer = tree.CreateTimer(ClearedDuration, true);
        await ToSignal(timer, SceneTreeTimer.SignalName.Timeout);

        // Re-check validity after the await: the node can be freed (e.g. on a
        // scene change) while we are waiting.
        if (_isShuttingDown || !GodotObject.IsInstanceValid(this))
        {
            return;
        }

        if (_title == null || _subtitle == null ||
            !GodotObject.IsInstanceValid(_title) ||
            !GodotObject.IsInstanceValid(_subtitle))
        {
            return;
        }

        Hide();
    }
}
