using Godot;

/// <summary>
/// Small bar above an enemy that shows its current health.
/// </summary>
public partial class EnemyHealthBar : ProgressBar
{
    public void SetHealth(int current, int max)
    {
        // MaxValue first, so the new value is not clamped to the old maximum.
        MaxValue = max;
        Value = current;
    }
}
