/// <summary>
/// Enumerations for game, wave, upgrade, pickup and music states; each member takes its default
/// sequential value.
/// </summary>
public enum GameState
{
    Playing,
    Paused,
    GameOver,
    InMenu
}

public enum WaveState
{
    InWave,
    Rest
}

public enum UpgradeType
{
    Damage,
    MaxHealth,
    MoveSpeed,
    Armor,
    AttackSpeed,
    Knockback
}

public enum PickupType
{
    Currency,
    Health,
}

public enum MusicContext
{
    None,
    Menu,
    Gameplay,
    Pause,
    GameOver
}
