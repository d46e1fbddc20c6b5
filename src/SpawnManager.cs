using Godot;

/// <summary>
/// Spawns enemies around the player's camera view.
/// Spawn points are picked at random angles and distances in a ring around the camera
/// and placed on the navigation mesh so enemies can always walk to the player.
/// </summary>
public partial class SpawnManager : Node2D
{
    [Export] public float BaseMinRadius { get; set; } = 140f;
    [Export] public float BaseMaxRadius { get; set; } = 180f;

    // Extra spawn distance based on current enemy count (dynamic difficulty)
    [Export] public float ExtraRadiusPerEnemy { get; set; } = 4f;
    [Export] public float MaxExtraRadius { get; set; } = 200f;

    [Export] public float MinEnemySeparation { get; set; } = 48f;
    [Export] public int MaxAttempts { get; set; } = 30;

    private Rid _navMap;
    private RandomNumberGenerator _rng;

    public override void _Ready()
    {
        _rng = new RandomNumberGenerator();
        _rng.Randomize();

        var world = GetWorld2D();
        if (world != null)
        {
            _navMap = world.NavigationMap;
        }

        // Without a valid map, spawn points are used unsnapped and may land off walkable ground.
        if (!_navMap.IsValid)
        {
            GD.PrintErr("SpawnManager: NavigationMap ist nicht gültig. Hast du eine NavigationRegion2D im Level");
        }
    }

    /// <summary>
    /// Spawns an enemy at a dynamically computed point around the player's
    /// camera view (ring radius scaled by enemy count).
    /// Returns the spawned EnemyController.
    /// </summary>
    public EnemyController? SpawnEnemy(
        PackedScene enemyScene,
        EnemyTypeConfig? config,
        float healthScale = 1f,
        float damageScale = 1f,
        float speedScale = 1f)
    {
        if (enemyScene == null)
        {
            GD.PrintErr("SpawnManager: enemyScene ist null");
            return null;
        }

        var player = GetTree().GetFirstNodeInGroup("Player") as PlayerController;
        if (player == null)
        {
            GD.PrintErr("SpawnManager: kein Player in Gruppe 'Player' gefunden");
            return null;
        }

        var camera = GetViewport().GetCamera2D();
        if (camera == null)
        {
            GD.PrintErr("SpawnManager: keine Camera2D gefunden");
            return null;
        }

        var center = camera.GlobalPosition;
        var enemies = GetTree().GetNodesInGroup("Enemy");
        var count = enemies.Count;

        // Dynamischer Spawnradius: etwas weiter außen bei vielen Gegnern
        var extraRadius = Mathf.Clamp(count * ExtraRadiusPerEnemy, 0f, MaxExtraRadius);
        var minRadius = BaseMinRadius + extraRadius;
        var maxRadius = BaseMaxRadius + extraRadius;

        var spawnPos = Vector2.Zero;
        var found = false;

        // Gives up after MaxAttempts rejected candidates and returns null instead of spawning; a
        // MaxAttempts of zero or less never spawns.
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var angle = _rng.RandfRange(0f, Mathf.Tau);
            var radius = _rng.RandfRange(minRadius, maxRadius);

            var candidate = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            var candidateNav = candidate;

            if (_navMap.IsValid)
            {
                // Snaps the ring point onto the navigation mesh, so the final spot can lie inside
                // the ring or nearer the player than the sampled radius; the distance checks below
                // therefore test the snapped point, not the raw one.
                candidateNav = NavigationServer2D.MapGetClosestPoint(_navMap, candidate);
            }

            // Don't spawn too close to the player
            if (candidateNav.DistanceTo(player.GlobalPosition) < BaseMinRadius * 0.5f)
            {
                continue;
            }

            if (!HasEnoughSeparation(candidateNav, enemies, MinEnemySeparation))
            {
                continue;
            }

            spawnPos = candidateNav;
            found = true;
            break;
        }

        if (!found)
        {
            GD.Print("SpawnManager: kein gültiger Spawnpunkt im Ring gefunden");
            return null;
        }

        var enemy = enemyScene.Instantiate<EnemyController>();
        // Position is set before the node joins the tree, so it appears at the spawn point from
        // its first frame.
        enemy.GlobalPosition = spawnPos;

        // Without a config only the scale factors apply. Truncates toward zero after scaling, so a
        // low multiplier can leave MaxHealth or Damage at 0.
        enemy.MaxHealth = (int)(enemy.MaxHealth * (config?.HealthMultiplier ?? 1f) * healthScale);
        // Refills health after MaxHealth changes so the enemy starts at full scaled health.
        enemy.CurrentHealth = enemy.MaxHealth;
        enemy.Damage = (int)(enemy.Damage * (config?.DamageMultiplier ?? 1f) * damageScale);
        enemy.MoveSpeed *= (config?.MoveSpeedMultiplier ?? 1f) * speedScale;

        // Enemies are added to the current scene.
        GetTree().CurrentScene.AddChild(enemy);

        return enemy;
    }

    private bool HasEnoughSeparation(Vector2 candidate, Godot.Collections.Array<Node> enemies, float minDist)
    {
        foreach (var node in enemies)
        {
            if (node is Node2D n)
            {
                // Skips enemies already freed while still listed in the group array.
                if (!IsInstanceValid(n))
                {
                    continue;
                }

                if (candidate.DistanceTo(n.GlobalPosition) < minDist)
                {
                    return false;
                }
            }
        }

        return true;
    }
}
