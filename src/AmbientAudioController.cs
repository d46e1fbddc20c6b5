using Godot;

/// <summary>
/// Sets the gameplay music context so the AudioManager switches tracks.
/// </summary>
public partial class AmbientAudioController : Node
{
    public override void _Ready()
    {
        // Does nothing if no AudioManager has run its _Ready yet, since Instance is still null.
        AudioManager.Instance?.SetMusicContext(MusicContext.Gameplay);
    }
}
