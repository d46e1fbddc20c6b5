/*
 * Prints a run-start summary to the Godot output with the player's stats and the wave settings,
 * marking or skipping whichever is missing.
 */
using Godot;

/// <summary>
/// Prints the player's starting stats and the wave settings when a run starts.
/// </summary>
public static class RunDebugLogger
{
    public static void PrintRunStart(PlayerController player, WaveManager waves)
    {
        GD.Print("===== Run start =====");
        if (player == null)
        {
            GD.Print("Player: none");
        }
        else
        {
            // Armor, attack speed and knockback show up to two decimals and speed shows none, so
            // 100.4 prints as 100.
            GD.Print($"Player: HP {player.CurrentHealth}/{player.MaxHealth}, Damage {player.Damage}, Armor {player.Armor:0.##}, " +
                     $"Speed {player.MoveSpeed:0}, AttackSpeed {player.AttackSpeedMultiplier:0.##}, Knockback {player.KnockbackMultiplier:0.##}");
        }

        // With no wave manager the wave line is left out, and a null EnemyTypes array counts as 0.
        if (waves != null)
        {
            GD.Print($"Waves: BaseDifficulty {waves.BaseDifficulty}, DifficultyPerWave {waves.DifficultyPerWave}, " +
                     $"TimeBetweenSpawns {waves.TimeBetweenSpawns}, RestDuration {waves.RestDuration}, " +
                     $"EnemyTypes {waves.EnemyTypes?.Length ?? 0}");
        }
    }
}
