/*
 * Keeps a single music player that keeps running while the game is paused, and switches its track
 * to match the requested game context. The first instance to reach _Ready becomes Instance, and
 * any later one frees itself. SetMusicContext maps a context to a stream, falling back to menu
 * music for pause and game over when those are unset. StopMusic clears the context so that a later
 * request plays again.
 */
using Godot;

public partial class AudioManager : Node
{
    public static AudioManager Instance { get; private set; }

    [Export] public AudioStream MenuMusic { get; set; }
    [Export] public AudioStream GameplayMusic { get; set; }
    [Export] public AudioStream PauseMusic { get; set; }
    [Export] public AudioStream GameOverMusic { get; set; }
    [Export] public float MusicVolumeDb { get; set; } = -6f;

    private AudioStreamPlayer _musicPlayer;
    private MusicContext _current = MusicContext.None;

    public override void _Ready()
    {
        if (Instance != null && Instance != this)
        {
            QueueFree();
            return;
        }
        Instance = this;
        // Running always lets pause music play while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;

        _musicPlayer = GetNodeOrNull<AudioStreamPlayer>("MusicPlayer");
        if (_musicPlayer == null)
        {
            _musicPlayer = new AudioStreamPlayer { Name = "MusicPlayer" };
            AddChild(_musicPlayer);
        }
        _musicPlayer.ProcessMode = ProcessModeEnum.Always;
        _musicPlayer.Bus = "Music";
        _musicPlayer.VolumeDb = MusicVolumeDb;
        _musicPlayer.StreamPaused = false;
    }

    public void SetMusicContext(MusicContext ctx)
    {
        // A call before _Ready has set up the player is dropped without recording the context.
        if (_musicPlayer == null) return;
        // Asking for the current context again returns early, so the track is not restarted.
        if (_current == ctx) return;

        _current = ctx;
        AudioStream target = ctx switch
        {
            MusicContext.Menu     => MenuMusic,
            MusicContext.Gameplay => GameplayMusic,
            MusicContext.Pause    => PauseMusic ?? MenuMusic,
            MusicContext.GameOver => GameOverMusic ?? MenuMusic,
            _ => null
        };

        if (target == null)
        {
            _musicPlayer.Stop();
            _musicPlayer.Stream = null;
            return;
        }

        if (_musicPlayer.Stream != target)
            _musicPlayer.Stream = target;
        // Play restarts from the beginning even when the stream is unchanged, as with Pause to
        // GameOver when both fall back to MenuMusic.
        _musicPlayer.Play();
    }

    public void StopMusic()
    {
        // Resetting to None makes a later request for the previous context play again instead of
        // returning early.
        _current = MusicContext.None;
        if (_musicPlayer != null)
        {
            _musicPlayer.Stop();
            _musicPlayer.Stream = null;
        }
    }
}
