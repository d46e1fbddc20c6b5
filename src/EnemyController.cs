/*
 * Drives a melee enemy that, each physics frame, finds the player through the "Player" group,
 * keeps a minimum gap from them, and then does one of three things: plays out a knockback, holds
 * still while recovering, or steers to a point beside the player and attacks when the player is
 * inside a box in front of it. When a NavigationAgent2D child exists with avoidance on, the wanted
 * velocity goes to the agent and the actual move happens in OnAgentVelocityComputed; otherwise the
 * enemy moves directly. Hits, attacks and death run as async sequences that await timers and
 * animation signals. They coordinate through the _isHit, _isAttacking and _isDead flags, which
 * movement and UpdateAnimation check.
 */
using Godot;
using System;

public partial class EnemyController : Character
{
  /// <summary>
  /// Horizontal offset of the target point beside the player; the enemy aims for whichever side it
  /// is already on.
  /// </summary>
  [Export] public float DesiredDistanceFromPlayer { get; set; } = 14f;
  /// <summary>
  /// How far from the target point on X still counts as arrived, which stops the target being
  /// refreshed.
  /// </summary>
  [Export] public float RingTolerance { get; set; } = 2.5f;
  [Export] public float AttackRange { get; set; } = 20f;
  [Export] public float AttackCooldown { get; set; } = 1.0f;
  /// <summary>
  /// Divided by 10 to give the delay in seconds from attack start to the damage check; the default
  /// of 1 waits 0.1 s.
  /// </summary>
  [Export] public float AttackFrame { get; set; } = 1f;
  /// <summary>
  /// Half-height of the attack box, the Y tolerance for arriving, and the basis of each enemy's
  /// random vertical offset.
  /// </summary>
  [Export] public float AttackHitVerticalMargin { get; set; } = 12f;
  [Export] public float HitStunTime { get; set; } = 0.12f;

  /// <summary>
  /// Start speed of a knockback; it falls off with the square of the remaining time fraction.
  /// </summary>
  [Export] public float KnockbackSpeed { get; set; } = 80f;

  [Export] public float KnockbackDuration { get; set; } = 0.12f;

  /// <summary>
  /// Still time after a knockback ends; the recover countdown runs for the knockback duration plus
  /// this.
  /// </summary>
  [Export] public float KnockbackRecoverTime { get; set; } = 0.18f;
  /// <summary>
  /// Values of zero or less fall back to 4 units.
  /// </summary>
  [Export] public float MinPlayerSeparation { get; set; } = 6f;

  [Export] public float CorpseLifetime { get; set; } = 3.0f;
  [Export] public float RepathInterval { get; set; } = 0.2f;
  /// <summary>
  /// Limits facing flips while walking and when starting an attack; idle turning ignores it.
  /// </summary>
  [Export] public float DirectionFlipCooldown { get; set; } = 0.15f;

  [Export] public bool UseNavigationAvoidance { get; set; } = true;
  [Export] public float AgentRadius { get; set; } = 8f;
  [Export] public uint AvoidanceLayers { get; set; } = 1;
  [Export] public uint AvoidanceMask { get; set; } = 1;

  [ExportCategory("Drops")]
  [Export] public float PumpkinDropChance { get; set; } = 0.6f;
  [Export] public int PumpkinMin { get; set; } = 1;
  /// <summary>
  /// Inclusive bounds of the random currency amount.
  /// </summary>
  [Export] public int PumpkinMax { get; set; } = 3;
  [Export] public float HealthDropChance { get; set; } = 0.15f;
  [Export] public int HealthDropAmount { get; set; } = 10;
  [Export] public PackedScene CurrencyPickupScene { get; set; }
  [Export] public PackedScene HealthPickupScene { get; set; }

  [ExportCategory("Debug")]
  [Export] public bool DebugShowInfo { get; set; } = false;
  [Export] public bool DebugDrawRanges { get; set; } = false;

  private Node2D _player;
  private PlayerController _playerController;
  private AnimatedSprite2D _anim;
  private NavigationAgent2D _agent;
  private EnemyHealthBar _healthBar;
  private EnemyAudioController _audio;
  private bool _isDead = false;
  private bool _isHit = false;
  private bool _isAttacking = false;
  private float _flipTimer = 0f;
  private int _facingX = 1;
  private float _attackTimer = 0f;
  /// <summary>
  /// Set once the current attack has reached its damage check; a hit only cancels attacks that have
  /// not.
  /// </summary>
  private bool _attackReachedHitFrame = false;
  private float _repathTimer = 0f;
  private float _knockbackTimeTotal = 0f;
  private float _knockbackBaseSpeed = 0f;
  private float _knockbackTimer = 0f;
  private float _knockbackRecoverTimer = 0f;
  private Vector2 _knockbackDir = Vector2.Zero;
  private RandomNumberGenerator _rng;
  private CollisionShape2D _mainCollider;
  private Label _debugLabel;
  /// <summary>
  /// Random Y offset fixed per enemy, so enemies around the same player aim at different rows.
  /// </summary>
  private float _verticalOffset = 0f;

  public override void _Ready()
  {
    base._Ready();
    _rng = new RandomNumberGenerator();
    _rng.Randomize();
    // With a margin of 12 the offset falls in [-7.2, 7.2], well inside the vertical attack
    // tolerance.
    _verticalOffset = _rng.RandfRange(-AttackHitVerticalMargin * 0.6f, AttackHitVerticalMargin * 0.6f);

    _anim = GetNodeOrNull<AnimatedSprite2D>("AnimatedSprite2D");
    if (_anim != null)
      _anim.ProcessMode = ProcessModeEnum.Always;
    _agent = GetNodeOrNull<NavigationAgent2D>("NavigationAgent2D");
    if (_agent != null)
    {
      _agent.AvoidanceEnabled = UseNavigationAvoidance;
      _agent.Radius = AgentRadius;
      _agent.AvoidanceLayers = AvoidanceLayers;
      _agent.AvoidanceMask = AvoidanceMask;
      _agent.TargetDesiredDistance = 0f;
      _agent.PathDesiredDistance = 2f;
      // With avoidance enabled, setting _agent.Velocity later leads to this callback, which
      // performs the move.
      _agent.VelocityComputed += OnAgentVelocityComputed;
    }
    _healthBar = GetNodeOrNull<EnemyHealthBar>("HealthBar");
    if (_healthBar != null)
      _healthBar.SetHealth(CurrentHealth, MaxHealth);

    _mainCollider = GetNodeOrNull<CollisionShape2D>("CollisionShape2D");
    _audio = GetNodeOrNull<EnemyAudioController>("EnemyAudioController");

    AddToGroup("Enemy");
    _debugLabel = new Label();
    _debugLabel.Visible = DebugShowInfo;
    _debugLabel.Position = new Vector2(0, -24);
    _debugLabel.HorizontalAlignment = HorizontalAlignment.Center;
    _debugLabel.AddThemeFontSizeOverride("font_size", 16);
    AddChild(_debugLabel);
  }

  public override void _PhysicsProcess(double delta)
  {
    if (_isDead)
      return;

    // These timers count up on every frame the enemy is alive and are reset when their action
    // fires.
    _flipTimer += (float)delta;
    _attackTimer += (float)delta;
    _repathTimer += (float)delta;
    if (_knockbackRecoverTimer > 0f)
    {
      _knockbackRecoverTimer -= (float)delta;
      if (_knockbackRecoverTimer < 0f)
        _knockbackRecoverTimer = 0f;
    }

    // Searches again each frame while the player is missing or freed.
    if (_player == null || !GodotObject.IsInstanceValid(_player))
    {
      _player = GetTree().GetFirstNodeInGroup("Player") as Node2D;
      _playerController = _player as PlayerController;
    }

    if (_player != null && GodotObject.IsInstanceValid(_player))
    {
      Vector2 toPlayerSep = _player.GlobalPosition - GlobalPosition;
      float distSep = toPlayerSep.Length();
      float minSep = MinPlayerSeparation;
      if (minSep <= 0f)
        minSep = 4f;
      // Snaps the enemy out to minSep along the line away from the player; e.g. minSep 6 with the
      // player 3 units to the right puts it 6 units left. Near-zero distances are skipped because
      // no direction exists.
      if (distSep > 0.01f && distSep < minSep)
      {
        Vector2 awayDir = (GlobalPosition - _player.GlobalPosition).Normalized();
        if (awayDir.LengthSquared() < 0.01f)
          awayDir = Vector2.Right;
        GlobalPosition = _player.GlobalPosition + awayDir * minSep;
      }
    }

    // Knockback speed is base × (remaining/total)²; e.g. base 80 with 0.06 of 0.12 s left gives t
    // 0.5, strength 0.25 and speed 20.
    if (_knockbackTimer > 0f)
    {
      _knockbackTimer -= (float)delta;
      float strength = 0f;
      if (_knockbackTimeTotal > 0f)
      {
        float t = Mathf.Clamp(_knockbackTimer / _knockbackTimeTotal, 0f, 1f);
        strength = t * t;
      }
      float knockbackSpeed = _knockbackBaseSpeed * strength;
      Velocity = _knockbackDir * knockbackSpeed;
      MoveAndSlide();
      if (_knockbackTimer <= 0f || strength <= 0.0001f)
      {
        _knockbackTimer = 0f;
        Velocity = Vector2.Zero;
      }
      UpdateAnimation();
      HandleDebug(delta);
      return;
    }

    // The recover timer started together with the knockback, so this holds the enemy still only
    // for the time left after the push.
    if (_knockbackRecoverTimer > 0f)
    {
      Velocity = Vector2.Zero;
      MoveAndSlide();
      UpdateAnimation();
      HandleDebug(delta);
      return;
    }

    // With no player the enemy just stands; the debug label is not refreshed on this path.
    if (_player == null)
    {
      Velocity = Vector2.Zero;
      MoveAndSlide();
      UpdateAnimation();
      return;
    }

    Vector2 toPlayer = _player.GlobalPosition - GlobalPosition;
    float absX = Mathf.Abs(toPlayer.X);
    float absY = Mathf.Abs(toPlayer.Y);

    // X and Y are tested separately, so the reach is a rectangle. TryAttack is async void and
    // returns at its first await, so movement below still runs this frame.
    if (absX <= AttackRange && absY <= AttackHitVerticalMargin)
      TryAttack();

    Vector2 desiredVelocity;
    if (_agent != null)
    {
      // The target only refreshes every RepathInterval; e.g. player at x 100, enemy at x 120 and
      // distance 14 give ringX 114 on the right side.
      if (_repathTimer >= RepathInterval)
      {
        float side = GlobalPosition.X >= _player.GlobalPosition.X ? 1f : -1f;
        float ringX = _player.GlobalPosition.X + side * DesiredDistanceFromPlayer;
        float ringY = _player.GlobalPosition.Y + _verticalOffset;
        Vector2 ringTarget = new Vector2(ringX, ringY);

        bool inRingX = Mathf.Abs(GlobalPosition.X - ringX) <= RingTolerance;
        bool inRingY = Mathf.Abs(GlobalPosition.Y - ringY) <= AttackHitVerticalMargin;
        bool atRing = inRingX && inRingY;

        // Once inside the tolerance the previous target is kept instead of being replaced.
        if (!atRing)
        {
          _agent.TargetPosition = ringTarget;
        }
        _repathTimer = 0f;
      }

      Vector2 nextPos = _agent.GetNextPathPosition();
      Vector2 toTarget = nextPos - GlobalPosition;
      if (toTarget.LengthSquared() > 0.01f)
        desiredVelocity = toTarget.Normalized() * MoveSpeed;
      else
        desiredVelocity = Vector2.Zero;
    }
    else
    {
      if (toPlayer.LengthSquared() > 0.01f)
        desiredVelocity = toPlayer.Normalized() * MoveSpeed;
      else
        desiredVelocity = Vector2.Zero;
    }

    float speed = desiredVelocity.Length();
    if (speed > MoveSpeed && speed > 0.01f)
      desiredVelocity = desiredVelocity / speed * MoveSpeed;

    // On the avoidance path, attacking, knockback and death are filtered in the callback rather
    // than here.
    if (_agent != null && _agent.AvoidanceEnabled)
    {
      _agent.Velocity = desiredVelocity;
    }
    else
    {
      // While attacking the enemy holds still, as the avoidance path does.
      Velocity = _isAttacking ? Vector2.Zero : desiredVelocity;
      MoveAndSlide();
      UpdateAnimation();
    }

    HandleDebug(delta);
  }

  private void HandleDebug(double delta)
  {
    if (DebugDrawRanges)
      QueueRedraw();

    if (_debugLabel != null)
    {
      if (DebugShowInfo)
      {
        _debugLabel.Visible = true;
        _debugLabel.Text = $"HP {CurrentHealth}/{MaxHealth}\n";
      }
      else
        _debugLabel.Visible = false;
    }
  }

  /// <summary>
  /// Draws in local space: the attack range circle, the desired-distance circle, the agent radius,
  /// and the box used by the damage check on the facing side.
  /// </summary>
  public override void _Draw()
  {
    if (!DebugDrawRanges)
      return;

    DrawCircle(Vector2.Zero, AttackRange, new Color(1f, 0f, 0f, 0.2f));
    if (DesiredDistanceFromPlayer > 0f)
      DrawCircle(Vector2.Zero, DesiredDistanceFromPlayer, new Color(0.2f, 0.4f, 1f, 0.25f));
    if (_agent != null)
      DrawCircle(Vector2.Zero, _agent.Radius, new Color(0.2f, 1f, 0.2f, 0.35f));

    Rect2 hitRect = new Rect2(
      new Vector2(_facingX > 0 ? 0f : -AttackRange, -AttackHitVerticalMargin),
      new Vector2(AttackRange, AttackHitVerticalMargin * 2f)
    );
    DrawRect(hitRect, new Color(1f, 0.5f, 0f, 0.25f), true);
    DrawRect(hitRect, new Color(1f, 0.8f, 0.2f, 0.9f), false);
  }

  private void OnAgentVelocityComputed(Vector2 safeVelocity)
  {
    // Returns without moving in these states, since their own code sets or holds the velocity.
    if (_isDead || _isAttacking || _knockbackTimer > 0f || _knockbackRecoverTimer > 0f)
      return;

    Velocity = safeVelocity;
    MoveAndSlide();
    UpdateAnimation();
  }

  private void UpdateAnimation()
  {
    if (_anim == null)
      return;
    // The attack, hit and death sequences own the sprite while their flags are set.
    if (_isDead || _isHit || _isAttacking)
      return;
    bool isMoving = Velocity.LengthSquared() > 0.01f;
    // When standing, the enemy turns to the player at once, without the flip cooldown, if more
    // than 1 unit apart on X.
    if (!isMoving)
    {
      if (_player != null && GodotObject.IsInstanceValid(_player))
      {
        float toX = _player.GlobalPosition.X - GlobalPosition.X;
        if (Mathf.Abs(toX) > 1f)
        {
          int newSign = toX < 0f ? -1 : 1;
          if (newSign != _facingX)
          {
            _facingX = newSign;
            _flipTimer = 0f;
          }

          _anim.FlipH = _facingX < 0;
        }
      }
      _anim.Play("idle");
    }
    else
    {
      _anim.Play("walk");

      // When walking, facing follows velocity only if horizontal motion dominates and the cooldown
      // has passed.
      if (Mathf.Abs(Velocity.X) > Mathf.Abs(Velocity.Y))
      {
        int newSign = Velocity.X < 0f ? -1 : 1;
        if (newSign != _facingX && _flipTimer >= DirectionFlipCooldown)
        {
          _facingX = newSign;
          _flipTimer = 0f;
        }
        _anim.FlipH = _facingX < 0;
      }
    }
  }

  public override void ApplyDamage(int amount)
  {
    if (_isDead)
      return;

    base.ApplyDamage(amount);
    UpdateHealthBar();

    // At zero or less health no knockback or hit reaction starts.
    if (CurrentHealth <= 0)
      return;

    Vector2 dir;
    if (_player != null && GodotObject.IsInstanceValid(_player))
    {
      dir = GlobalPosition - _player.GlobalPosition;
    }
    else
    {
      // Without a player the push goes along the current facing.
      dir = new Vector2(_facingX, 0f);
    }

    StartKnockback(dir);
    PlayHit();
  }

  private void StartKnockback(Vector2 dir)
  {
    // A zero direction starts no knockback.
    if (dir.LengthSquared() < 0.01f)
      return;

    _knockbackDir = dir.Normalized();
    _knockbackTimeTotal = KnockbackDuration;
    _knockbackTimer = KnockbackDuration;

    float knockbackMul = 1f;
    if (_playerController != null && !_playerController.IsDead)
    {
      // The player's multiplier scales the push, with negatives clamped to 0; e.g. 1.5 turns 80
      // into 120.
      knockbackMul = Mathf.Max(0f, _playerController.KnockbackMultiplier);
    }
    _knockbackBaseSpeed = KnockbackSpeed * knockbackMul;
    _knockbackRecoverTimer = KnockbackDuration + KnockbackRecoverTime;
    if (_agent != null)
      _agent.Velocity = Vector2.Zero;
  }

  private async void PlayHit()
  {
    if (_anim == null)
      return;
    if (_isHit || _isDead)
      return;
    // An attack before its damage check is cancelled; TryAttack sees the cleared flag after its
    // wait and deals no damage.
    if (_isAttacking && !_attackReachedHitFrame)
      _isAttacking = false;
    _isHit = true;
    _anim.Play("hit");
    _audio?.PlayHit();
    // The timer keeps running while the tree is paused and follows time scale.
    await ToSignal(GetTree().CreateTimer(HitStunTime, true, false, false), SceneTreeTimer.SignalName.Timeout);
    _isHit = false;

    // Refreshes only if nothing has replaced the hit animation during the stun.
    if (_anim.Animation == "hit")
      UpdateAnimation();
  }

  protected override async void Die()
  {
    if (_isDead)
      return;

    _isDead = true;
    Velocity = Vector2.Zero;
    WaveManager.Instance?.OnEnemyDied(this);

    if (_mainCollider != null)
      _mainCollider.Disabled = true;

    TryDropRewards();

    if (_anim != null)
    {
      _anim.Play("death");
      _audio?.PlayHit();
      _audio?.PlayDeath();
      // Waits for the death clip to end, then switches to the "died" pose for the corpse.
      await ToSignal(_anim, AnimatedSprite2D.SignalName.AnimationFinished);
      _anim.Play("died");
    }

    // A lifetime of zero or less frees the node right after the death clip.
    if (CorpseLifetime > 0f)
      await ToSignal(GetTree().CreateTimer(CorpseLifetime, true, false, false), SceneTreeTimer.SignalName.Timeout);
    QueueFree();
  }

  private async void TryAttack()
  {
    if (_isAttacking)
      return;

    if (_attackTimer < AttackCooldown)
      return;

    if (_playerController == null || _playerController.IsDead)
      return;

    Vector2 startDelta = _playerController.GlobalPosition - GlobalPosition;
    float startAbsX = Mathf.Abs(startDelta.X);
    float startAbsY = Mathf.Abs(startDelta.Y);
    if (startAbsX > AttackRange || startAbsY > AttackHitVerticalMargin)
      return;

    // FACE TARGET WHEN STARTING ATTACK
    Vector2 toPlayer = _playerController.GlobalPosition - GlobalPosition;
    // Turning also obeys the flip cooldown, so an attack can start facing away and then fail the
    // in-front check.
    if (Mathf.Abs(toPlayer.X) > 1f) {
      int newSign = toPlayer.X < 0f ? -1 : 1;
      if (newSign != _facingX && _flipTimer >= DirectionFlipCooldown)
      {
        _facingX = newSign;
        if (_anim != null)
          _anim.FlipH = _facingX < 0;
        _flipTimer = 0f;
      }
    }

    _isAttacking = true;
    _attackReachedHitFrame = false;
    _attackTimer = 0f;

    Velocity = Vector2.Zero;

    if (_anim != null)
    {
      _audio?.PlayAttack();
      _anim.Play("attack");
    }

    await ToSignal(GetTree().CreateTimer(AttackFrame / 10f, true, false, false), SceneTreeTimer.SignalName.Timeout);
    // Stops if a hit cancelled the attack or the enemy died during the wait.
    if (!_isAttacking || _isDead)
      return;

    _attackReachedHitFrame = true;

    // Range is checked again at the damage moment; the player must be strictly on the facing side
    // and within the vertical margin.
    if (_playerController != null && !_playerController.IsDead)
    {
      Vector2 toPlayerNow = _playerController.GlobalPosition - GlobalPosition;
      if (Mathf.Abs(toPlayerNow.X) <= AttackRange)
      {
        bool playerInFront = (_facingX > 0 && toPlayerNow.X > 0f) || (_facingX < 0 && toPlayerNow.X < 0f);
        if (playerInFront && Mathf.Abs(toPlayerNow.Y) <= AttackHitVerticalMargin)
        {
          _playerController.ApplyDamage(Damage);
        }
      }
    }

    // The enemy counts as attacking until the clip ends; without a sprite the flag clears
    // immediately.
    if (_anim != null)
      await ToSignal(_anim, AnimatedSprite2D.SignalName.AnimationFinished);
    _isAttacking = false;
  }

  private void UpdateHealthBar()
  {
    if (_healthBar != null)
      _healthBar.SetHealth(CurrentHealth, MaxHealth);
  }

  private void TryDropRewards()
  {
    if (_rng == null)
    {
      _rng = new RandomNumberGenerator();
      _rng.Randomize();
    }

    if (CurrencyPickupScene != null && _rng.Randf() <= PumpkinDropChance)
    {
      // Each component is 0 to 12 and the whole vector is then scaled by Randf, so the drop lands
      // up to 12 units right and down of the enemy.
      Vector2 offset = new Vector2(_rng.RandiRange(0, 12), _rng.RandiRange(0, 12));
      int pumpkin = _rng.RandiRange(PumpkinMin, PumpkinMax);
      var pickup = CurrencyPickupScene.Instantiate<Pickup>();
      pickup.GlobalPosition = GlobalPosition + offset * _rng.Randf();
      pickup.Type = PickupType.Currency;
      pickup.Amount = pumpkin;
      // Added to the current scene so the pickup outlives this enemy being freed.
      GetTree().CurrentScene.AddChild(pickup);
    }

    // Rolled independently, so one death can drop both currency and health.
    if (HealthPickupScene != null && _rng.Randf() <= HealthDropChance)
    {
      Vector2 offset = new Vector2(_rng.RandiRange(0, 12), _rng.RandiRange(0, 12));
      var pickup = HealthPickupScene.Instantiate<Pickup>();
      pickup.GlobalPosition = GlobalPosition + offset * _rng.Randf();
      pickup.Type = PickupType.Health;
      pickup.Amount = HealthDropAmount;
      GetTree().CurrentScene.AddChild(pickup);
    }
  }
}
