/*
 * Plays enemy attack, hit and death sounds through one positional 2D player on the SFX bus, and
 * creates that player if the scene lacks one. Each sound replaces whatever the player was already
 * playing.
 */
using Godot;

public partial class EnemyAudioController : Node
{
    [ExportGroup("Enemy SFX")]
    [Export] public AudioStream AttackSfx { get; set; }
    [Export] public AudioStream HitSfx { get; set; }
    [Export] public AudioStream DeathSfx { get; set; }
    [Export] public float VolumeDb { get; set; } = -6f;

    private AudioStreamPlayer2D _player;
    private RandomNumberGenerator _rng;

    public override void _Ready()
    {
        _rng = new RandomNumberGenerator();
        _rng.Randomize();
        _player = GetNodeOrNull<AudioStreamPlayer2D>("EnemySfxPlayer");
        if (_player == null)
        {
            _player = new AudioStreamPlayer2D { Name = "EnemySfxPlayer" };
            AddChild(_player);
        }
        _player.Bus = "SFX";
        _player.VolumeDb = VolumeDb;
    }

    public void PlayAttack() => PlayOneShot(AttackSfx);
    public void PlayHit()    => PlayOneShot(HitSfx);
    public void PlayDeath()  => PlayOneShot(DeathSfx);

    private void PlayOneShot(AudioStream s)
    {
        // An unassigned sound is skipped, and any sound already playing continues.
        if (s == null) return;
        _player.Stream = s;
        // A random pitch between 0.95 and 1.05 keeps repeated sounds from being identical; 1.03
        // plays about 3% higher and faster.
        _player.PitchScale = _rng.RandfRange(0.95f, 1.05f);
        _player.Play();
    }
}
