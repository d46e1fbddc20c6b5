/*
 * Plays the player's attack, jump and hit sounds through one shared AudioStreamPlayer2D, found or
 * created as a child on the SFX bus in _Ready. Every public method routes through PlayOneShot, so
 * _Ready must have run first.
 */
using Godot;

/// <summary>
/// Audio controller for the player.
/// Use PlayAttack(), PlayJump(), and PlayHit() from PlayerController.
/// </summary>
public partial class PlayerAudioController : Node
{
    [ExportGroup("Player SFX")]
    [Export] public AudioStream AttackSfx { get; set; }
    [Export] public AudioStream JumpSfx { get; set; }
    [Export] public AudioStream HitSfx { get; set; }

    [Export] public float VolumeDb { get; set; } = -6f;

    private AudioStreamPlayer2D _player;
    private RandomNumberGenerator _rng;

    public override void _Ready()
    {
        _rng = new RandomNumberGenerator();
        _rng.Randomize();

        _player = GetNodeOrNull<AudioStreamPlayer2D>("PlayerSfxPlayer");

        if (_player == null)
        {
            _player = new AudioStreamPlayer2D();
            _player.Name = "PlayerSfxPlayer";
            AddChild(_player);
        }

        _player.Bus = "SFX";
        _player.VolumeDb = VolumeDb;
    }

    public void PlayAttack()
    {
        PlayOneShot(AttackSfx);
    }

    public void PlayJump()
    {
        PlayOneShot(JumpSfx);
    }

    public void PlayHit()
    {
        PlayOneShot(HitSfx);
    }

    /// <summary>
    /// Missing clips are skipped; each call swaps the stream on the shared player and varies pitch
    /// by up to 5% either way.
    /// </summary>
    private void PlayOneShot(AudioStream stream)
    {
        if (stream == null)
            return;

        _player.Stream = stream;
        _player.PitchScale = _rng.RandfRange(0.95f, 1.05f);
        _player.Play();
    }
}
