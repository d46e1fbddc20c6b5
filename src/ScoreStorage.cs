using Godot;

/// <summary>
/// Keeps the best wave in user://score.cfg, section [score], key best_wave.
/// </summary>
public static class ScoreStorage
{
    private const string SavePath = "user://score.cfg";
    private const string Section = "score";
    private const string KeyBestWave = "best_wave";

    /// <summary>
    /// Returns 0 when there is no save file yet.
    /// </summary>
    public static int LoadBestWave()
    {
        var config = new ConfigFile();
        if (config.Load(SavePath) != Error.Ok) return 0;
        return config.GetValue(Section, KeyBestWave, 0).AsInt32();
    }

    public static void SaveBestWave(int bestWave)
    {
        var config = new ConfigFile();
        config.SetValue(Section, KeyBestWave, bestWave);
        var err = config.Save(SavePath);
        if (err != Error.Ok)
            GD.PrintErr($"ScoreStorage: could not save {SavePath} ({err})");
    }
}
