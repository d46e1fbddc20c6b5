/*
 * Each frame, this HUD fills up to eight optional labels under "Root" with player stats, the
 * pumpkin count and the wave number, then shows or hides them by wave phase. Labels are looked up
 * once in _Ready, and any that are missing stay null and are skipped. The player comes from the
 * "Player" group and is cached, while the Currency and WaveManager singletons are read fresh every
 * frame with zero fallbacks. Both the player and no-player paths end by calling UpdateVisibility.
 */
using Godot;

/// <summary>
/// Simple in-game HUD that shows the player's current health and the number of pumpkins.
/// </summary>
public partial class PlayerHud : CanvasLayer
{
    private Label _healthLabel;
    private Label _pumpkinsLabel;
    private Label _speedLabel;
    private Label _damageLabel;
    private Label _armorLabel;
    private Label _waveLabel;
    private Label _attackLabel;
    private Label _knockbackLabel;

    private PlayerController _player;

    public override void _Ready()
    {
        _healthLabel = GetNodeOrNull<Label>("Root/HealthLabel");
        _pumpkinsLabel = GetNodeOrNull<Label>("Root/PumpkinsLabel");
        _speedLabel = GetNodeOrNull<Label>("Root/SpeedLabel");
        _damageLabel = GetNodeOrNull<Label>("Root/DamageLabel");
        _armorLabel = GetNodeOrNull<Label>("Root/ArmorLabel");
        _waveLabel = GetNodeOrNull<Label>("Root/WaveLabel");
        _attackLabel = GetNodeOrNull<Label>("Root/AttackLabel");
        _knockbackLabel = GetNodeOrNull<Label>("Root/KnockbackLabel");
    }

    public override void _Process(double delta)
    {
        // If no label was found at all, the node does no work, not even the player lookup.
        if (_healthLabel == null && _pumpkinsLabel == null &&
            _speedLabel == null && _damageLabel == null && _armorLabel == null && _waveLabel == null &&
            _attackLabel == null && _knockbackLabel == null)
        {
            return;
        }

        // IsInstanceValid catches a cached player that has been freed, so the group is searched
        // again each frame until a PlayerController is found; the as cast gives null if the first
        // node in the group is another type.
        if (_player == null || !GodotObject.IsInstanceValid(_player))
        {
            _player = GetTree().GetFirstNodeInGroup("Player") as PlayerController;
        }

        int pumpkins = Currency.Instance != null ? Currency.Instance.Current : 0;
        int currentWave = WaveManager.Instance != null ? WaveManager.Instance.CurrentWave : 0;

        // With no WaveManager the HUD counts as resting, so the stat labels stay visible.
        bool inRestPhase =
            WaveManager.Instance == null || WaveManager.Instance.State == WaveState.Rest;

        // Without a player, player-based labels show a dash while pumpkins and wave still show
        // real values.
        if (_player == null)
        {
            if (_healthLabel != null)
            {
                _healthLabel.Text = "HP: -";
            }

            if (_pumpkinsLabel != null)
            {
                _pumpkinsLabel.Text = $"Pumpkins: {pumpkins}";
            }

            if (_speedLabel != null)
            {
                _speedLabel.Text = "Speed: -";
            }

            if (_damageLabel != null)
            {
                _damageLabel.Text = "Damage: -";
            }

            if (_armorLabel != null)
            {
                _armorLabel.Text = "Armor: -";
            }

            if (_waveLabel != null)
            {
                _waveLabel.Text = $"Wave: {currentWave}";
            }

            if (_attackLabel != null)
            {
                _attackLabel.Text = "Attack: -";
            }

            if (_knockbackLabel != null)
            {
                _knockbackLabel.Text = "Knockback: -";
            }

            UpdateVisibility(inRestPhase);
            return;
        }

        if (_healthLabel != null)
        {
            _healthLabel.Text = $"HP: {_player.CurrentHealth} / {_player.MaxHealth}";
        }

        if (_pumpkinsLabel != null)
        {
            _pumpkinsLabel.Text = $"Pumpkins: {pumpkins}";
        }

        if (_speedLabel != null)
        {
            // The "0" format prints no decimals, so a fractional speed such as 212.6 shows as 213.
            _speedLabel.Text = $"Speed: {_player.MoveSpeed:0}";
        }

        if (_damageLabel != null)
        {
            _damageLabel.Text = $"Damage: {_player.Damage}";
        }

        if (_armorLabel != null)
        {
            // Armor is read as a fraction and scaled, so 0.25 shows as 25%.
            int armorPercent = Mathf.RoundToInt(_player.Armor * 100f);
            _armorLabel.Text = $"Armor: {armorPercent}%";
        }

        if (_waveLabel != null)
        {
            _waveLabel.Text = $"Wave: {currentWave}";
        }

        if (_attackLabel != null)
        {
            // "0.##" keeps at most two decimals and drops trailing zeros, so 1.256 shows 1.26 and
            // 2.0 shows 2; the decimal separator follows the current culture.
            string val = _player.AttackSpeedMultiplier.ToString("0.##");
            _attackLabel.Text = "Attack: " + val;
        }

        if (_knockbackLabel != null)
        {
            string val = _player.KnockbackMultiplier.ToString("0.##");
            // The multiplier is printed unscaled with a percent sign, so 1.5 shows as "1.5%".
            _knockbackLabel.Text = "Knockback: " + val + "%";
        }

        UpdateVisibility(inRestPhase);
    }

    /// <summary>
    /// This runs every frame after the text is set, so visibility follows WaveManager state
    /// changes; the wave label is grouped with the stats and hidden outside the rest phase.
    /// </summary>
    private void UpdateVisibility(bool inRestPhase)
    {
        // Health and pumpkins are always visible.
        if (_healthLabel != null)
        {
            _healthLabel.Visible = true;
        }

        if (_pumpkinsLabel != null)
        {
            _pumpkinsLabel.Visible = true;
        }

        // The rest of the stats are only visible during the rest phase.
        if (_speedLabel != null)
        {
            _speedLabel.Visible = inRestPhase;
        }

        if (_damageLabel != null)
        {
            _damageLabel.Visible = inRestPhase;
        }

        if (_armorLabel != null)
        {
            _armorLabel.Visible = inRestPhase;
        }

        if (_waveLabel != null)
        {
            _waveLabel.Visible = inRestPhase;
        }

        if (_attackLabel != null)
        {
            _attackLabel.Visible = inRestPhase;
        }

        if (_knockbackLabel != null)
        {
            _knockbackLabel.Visible = inRestPhase;
        }
    }
}
