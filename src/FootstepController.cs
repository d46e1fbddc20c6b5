/*
 * Plays a randomly chosen footstep clip at a steady rhythm while a CharacterBody2D moves faster
 * than a threshold. _Ready resolves the body and finds or creates a child AudioStreamPlayer2D on
 * the SFX bus. _PhysicsProcess then adds each physics delta to _timer and calls PlayRandomStep
 * whenever it reaches StepInterval.
 */
using Godot;

/// <summary>
/// Plays random footsteps while the body moves.
/// Assign footstep SFX in the inspector.
/// Add this node as a child of the player or enemy.
/// </summary>
public partial class FootstepController : Node
{
    [Export] public NodePath BodyPath { get; set; } = "";

    [Export] public AudioStream[] FootstepClips { get; set; }

    [Export] public float StepInterval { get; set; } = 0.32f;

    [Export] public float MinSpeedToPlay { get; set; } = 10f;

    [Export] public float VolumeDb { get; set; } = -8f;

    private CharacterBody2D _body;
    private AudioStreamPlayer2D _player;
    private float _timer;
    private RandomNumberGenerator _rng;

    public override void _Ready()
    {
        _rng = new RandomNumberGenerator();
        _rng.Randomize();

        // With an empty BodyPath the parent is used; if that parent is not a CharacterBody2D,
        // _body stays null and no steps ever play.
        _body = BodyPath.IsEmpty
            ? GetParent() as CharacterBody2D
            : GetNodeOrNull<CharacterBody2D>(BodyPath);

        _player = GetNodeOrNull<AudioStreamPlayer2D>("FootstepPlayer");

        if (_player == null)
        {
            _player = new AudioStreamPlayer2D();
            _player.Name = "FootstepPlayer";
            AddChild(_player);
        }

        _player.Bus = "SFX";
        _player.VolumeDb = VolumeDb;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_body == null || FootstepClips == null || FootstepClips.Length == 0)
            return;

        var speed = _body.Velocity.Length();

        if (speed < MinSpeedToPlay)
        {
            // Resetting while standing still means the first step after starting to move plays
            // only after a full StepInterval, e.g. 0.32 s of motion.
            _timer = 0f;
            return;
        }

        _timer += (float)delta;

        if (_timer >= StepInterval)
        {
            // Leftover time beyond StepInterval is dropped rather than carried over, so steps
            // drift slightly later than exact multiples of the interval.
            _timer = 0f;
            PlayRandomStep();
        }
    }

    private void PlayRandomStep()
    {
        // RandiRange includes both ends, so Length - 1 is the last valid index.
        var index = _rng.RandiRange(0, FootstepClips.Length - 1);
        var stream = FootstepClips[index];

        if (stream == null)
            return;

        _player.Stream = stream;
        _player.PitchScale = _rng.RandfRange(0.95f, 1.05f);
        _player.Play();
    }
}
