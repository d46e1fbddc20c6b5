using Godot;

/// <summary>
/// Base class for all characters that have health, maximum health,
/// armor, and combat-relevant stats. Both the player and enemies inherit from this.
/// </summary>
public partial class Character : CharacterBody2D
{
    /// <summary>Movement speed in pixels per second.</summary>
    [Export] public float MoveSpeed { get; set; } = 100.0f;

    /// <summary>Maximum number of health hearts. Also used at spawn.</summary>
    [Export] public int MaxHealth { get; set; } = 3;

    /// <summary>Current health. 0 or below means the character is dead.</summary>
    public int CurrentHealth { get; set; }

    /// <summary>Damage dealt by an attack.</summary>
    [Export] public int Damage { get; set; } = 1;

    /// <summary>
    /// Percentage of damage reduction, in the range 0.0..1.0.
    /// 0.0 = no protection, 0.15 = mild armor, 0.30 = strong armor.
    /// </summary>
    [Export] public float Armor { get; set; } = 0.0f;

    /// <summary>True when health is at or below 0.</summary>
    public bool IsDead => CurrentHealth <= 0;

    /// <summary>Starting value of the health system.</summary>
    public override void _Ready()
    {
        base._Ready();
        // Health is set only here, so changing MaxHealth after _Ready does not refill or clamp
        // CurrentHealth.
        CurrentHealth = MaxHealth;
    }

    /// <summary>
    /// Applies incoming damage. Armor (0..1)
    /// reduces the final damage value; minimum 1 so a hit always "lands" (unless amount <= 0).
    /// Child classes can override to add invulnerability frames.
    /// </summary>
    /// <param name="amount">Raw damage amount before armor reduction.</param>
    public virtual void ApplyDamage(int amount)
    {
        // Non-positive damage and hits on an already dead character do nothing, so Die runs at
        // most once through this path.
        if (amount <= 0 || CurrentHealth <= 0)
            return;

        float final = amount;

        if (Armor > 0f)
        {
            // Armor above 0.8 is treated as 0.8, so a hit is never reduced by more than 80%.
            float reduction = Mathf.Clamp(Armor, 0f, 0.8f); // cap at 80%
            final *= (1f - reduction);
        }

        // Example: 3 damage with 0.3 armor gives 2.1, rounded to 2; 1 damage with 0.8 armor gives
        // 0.2, raised to the minimum of 1.
        int applied = Mathf.Max(1, Mathf.RoundToInt(final));
        CurrentHealth -= applied;

        if (CurrentHealth <= 0)
        {
            // Health is clamped to zero so overkill never leaves a negative value.
            CurrentHealth = 0;
            Die();
        }
    }

    /// <summary>
    /// Generic death handling. Child classes (player, enemy) can extend
    /// or replace it (e.g. play an animation before removal).
    /// </summary>
    protected virtual void Die()
    {
        QueueFree();
    }
}
