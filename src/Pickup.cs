using Godot;

/// <summary>
/// Dropped by enemies: a pumpkin (currency) or a health pickup, collected when the player comes
/// within PickupRadius.
/// </summary>
public partial class Pickup : Node2D
{
    [Export] public float PickupRadius { get; set; } = 16f;

    public PickupType Type { get; set; } = PickupType.Currency;
    public int Amount { get; set; } = 1;

    public override void _PhysicsProcess(double delta)
    {
        var player = GetTree().GetFirstNodeInGroup("Player") as PlayerController;
        if (player == null || !GodotObject.IsInstanceValid(player) || player.IsDead)
            return;

        if (player.GlobalPosition.DistanceTo(GlobalPosition) > PickupRadius)
            return;

        int currencyGained = 0;
        int healthGained = 0;

        if (Type == PickupType.Currency)
        {
            if (Currency.Instance == null)
                return;
            Currency.Instance.Add(Amount);
            currencyGained = Amount;
        }
        else
        {
            // Healing stops at MaxHealth, and only what was actually healed is reported.
            int healed = Mathf.Clamp(player.CurrentHealth + Amount, 0, player.MaxHealth);
            healthGained = Mathf.Max(0, healed - player.CurrentHealth);
            player.CurrentHealth += healthGained;
        }

        WaveManager.Instance?.OnPickupCollected(currencyGained, healthGained);
        QueueFree();
    }
}
