using Godot;

/// <summary>
/// Keeps the best wave in GameManager's save file (user://score.cfg, section [score], key best_wave).
/// </summary>
public static class ScoreStorage
{
    /// <summary>
    /// Returns 0 when there is no save file yet.
    /// </summary>
    public static int LoadBestWave()
    {
        var config = new ConfigFile();
        if (config.Load(GameManager.SavePath) != Error.Ok) return 0;
        return config.GetValue(GameManager.Section, GameManager.KeyBestWave, 0).AsInt32();
    }

    public static void SaveBestWave(int bestWave)
    {
        var config = new ConfigFile();
        config.SetValue(GameManager.Section, GameManager.KeyBestWave, bestWave);
        var err = config.Save(GameManager.SavePath);
        if (err != Error.Ok)
            GD.PrintErr($"ScoreStorage: could not save {GameManager.SavePath} ({err})");
    }
}
