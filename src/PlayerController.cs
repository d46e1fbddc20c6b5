using Godot;
using System;

public partial class PlayerController : Character
{
    [Export]
    public float JumpForce { get; set; } = 50f;
    [Export]
    public float JumpGravity { get; set; } = 150f;

    [Export]
    public float AttackRange { get; set; } = 60f; // visual range
    [Export]
    public float AttackAngleDegrees { get; set; } = 90f; // total angular width (e.g., 90 = ±45°)
    [Export]
    public float AttackInnerWidth { get; set; } = 24f; // visual width at attacker position in pixels
    [Export]
    public float AttackHitDelay { get; set; } = 0.1f; // delay from animation start to deal damage

    [Export]
    public float AttackSpeedMultiplier { get; set; } = 1.0f;
    [Export]
    public float KnockbackMultiplier { get; set; } = 1.0f;
    [Export]
    public float AnimationSpeedDefault { get; set; } = 2f;

    [Export]
    public bool ShowAttackDebug { get; set; } = true;
    [Export]
    public Color AttackDebugColor { get; set; } = new Color(1f, 0f, 0f, 0.4f);
    [Export]
    public float AttackDebugLineWidth { get; set; } = 1f;

    private AnimatedSprite2D _anim;
    private PlayerAudioController _audio;
    private bool _isAttacking = false;
    private bool _isJumping = false;
    private bool _isDead = false;
    private bool _isHit = false;
    private float _jumpHeight = 0f;
    private float _jumpVelocity = 0f;
    private float _baseAttackHitDelay;
    private float _animationSpeed;
    private Vector2 _lastAimDir = Vector2.Right;
    private Vector2 _baseSpriteScale = Vector2.One;

    public override void _Ready()
    {
        base._Ready();
        _anim = GetNodeOrNull<AnimatedSprite2D>("AnimatedSprite2D");
        if (_anim != null)
        {
            _baseSpriteScale = _anim.Scale;
            // ensure animations continue to play even if the tree is paused
            _anim.ProcessMode = ProcessModeEnum.Always;
        }
        _audio = GetNodeOrNull<PlayerAudioController>("PlayerAudioController");
        _baseAttackHitDelay = AttackHitDelay;
        _animationSpeed = AnimationSpeedDefault;
        
        AddToGroup("Player", false);
        GameManager.Instance?.RegisterPlayer(this);
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_isDead) return;
        
        UpdateAimDirection();
        
        // Обработка атаки (input)
        if (!_isAttacking && !_isJumping && Input.IsActionJustPressed("attack"))
        {
            StartAttack();
        }
        
        // Обработка прыжка (input)
        if (!_isAttacking && !_isJumping && Input.IsActionJustPressed("jump"))
        {
            StartJump();
        }
        
        // При атаке не двигаемся
        Vector2 input = Vector2.Zero;
        if (!_isAttacking)
        {
            input = Input.GetVector("move_left", "move_right", "move_up", "move_down");
        }
        
        // Движение согласно MoveSpeed
        Velocity = input * MoveSpeed;
        // Jump height is applied only as a sprite offset. The body keeps moving on the ground
        // plane during the jump.
        MoveAndSlide();
        
        // Обработка прыжка (физика)
        UpdateJump(delta);
        
        // UpdateJump runs first, so a jump that lands this frame already gets idle or walk instead
        // of being skipped.
        UpdateAnimation(input);

        // Trigger debug redraw when needed
        if (ShowAttackDebug)
        {
            QueueRedraw();
        }
    }

    private void UpdateAimDirection()
    {
        float x = Input.GetActionStrength("move_right") - Input.GetActionStrength("move_left");
        float y = Input.GetActionStrength("move_down") - Input.GetActionStrength("move_up");
        Vector2 raw = new Vector2(x, y);
        // Input below roughly 0.1 magnitude keeps the previous aim. Releasing the stick therefore
        // never resets the direction.
        if (raw.LengthSquared() < 0.01f) return;
        // Snap to 4-way (no diagonals): choose by dominant axis
        float ax = Mathf.Abs(raw.X);
        float ay = Mathf.Abs(raw.Y);
        // On a tie (equal diagonal input), the horizontal direction wins.
        if (ax >= ay)
        {
            _lastAimDir = raw.X >= 0 ? Vector2.Right : Vector2.Left;
        }
        else
        {
            _lastAimDir = raw.Y >= 0 ? Vector2.Down : Vector2.Up;
        }
    }

    private void UpdateAnimation(Vector2 input)
    {
        if (_anim == null) return;
        if (_isDead || _isAttacking || _isHit || _isJumping) return;

        if (input.LengthSquared() < 0.01f)
        {
            _anim.Play("idle");
        }
        else
        {
            _anim.Play("walk");
        }
        
        // Flip sprite horizontally based on movement direction
        float horizontalMovement = Input.GetActionStrength("move_right") - Input.GetActionStrength("move_left");
        if (horizontalMovement != 0)
        {
            _anim.FlipH = horizontalMovement < 0;
        }
    }
    
    /// <summary>
    /// This is async void and spans several frames. The caller only enters it when neither
    /// attacking nor jumping, so two swings never overlap.
    /// </summary>
    private async void StartAttack()
    {
        if (_anim == null) return;
        _isAttacking = true;
        
        // Остановить движение
        Velocity = Vector2.Zero;
        
        // Flip for horizontal attack if needed
        float horizontalMovement = Input.GetActionStrength("move_right") - Input.GetActionStrength("move_left");
        
        string animName;
        // Exact equality works because UpdateAimDirection only ever assigns the four unit
        // constants.
        if (_lastAimDir == Vector2.Up)
        {
            animName = "attack_up";
            _anim.FlipH = horizontalMovement < 0;
        }
        else if (_lastAimDir == Vector2.Down)
        {
            animName = "attack_down";
            _anim.FlipH = horizontalMovement < 0;
        }
        else
        {
            animName = "attack";
            _anim.FlipH = _lastAimDir == Vector2.Left;
        }

        // Клампим скорость анимации
        float speedMult = Mathf.Clamp(AttackSpeedMultiplier, 0.2f, 7f);
        _anim.SpeedScale = speedMult;
        _anim.Play(animName);
        _audio?.PlayAttack();

        // Ждем задержку удара
        if (AttackHitDelay > 0.0f)
        {
            // The second argument, true, lets the timer run while the tree is paused; the third,
            // false, counts it in process frames. The wind-up delay does not shrink when
            // AttackSpeedMultiplier speeds up the animation.
            await ToSignal(GetTree().CreateTimer(AttackHitDelay, true, false), "timeout");
        }
        
        PerformMeleeHit();
        // The flag is released only after the animation ends. Movement, jumping and a new attack
        // stay blocked until then.
        await ToSignal(_anim, "animation_finished");
        
        // Speed goes back to the value captured in _Ready, not to the live AnimationSpeedDefault.
        // Later edits to that export have no effect here.
        _anim.SpeedScale = _animationSpeed;
        _isAttacking = false;
    }

    private void PerformMeleeHit()
    {
        if (Damage <= 0) return;
        var enemies = GetTree().GetNodesInGroup("Enemy");
        if (enemies == null || enemies.Count == 0) return;

        var origin = GlobalPosition;
        var dir = _lastAimDir.Normalized();
        var range = AttackRange;
        
        // how wide the attack cone is at max range
        var halfAngleRad = Mathf.DegToRad(AttackAngleDegrees * 0.5f);
        // half width of the hit zone at the attacker position
        var halfInnerWidth = Mathf.Max(0f, AttackInnerWidth * 0.5f);
        
        // Outer half-width is the tangent of the half angle times range. With the defaults,
        // tan(45°) * 60 gives 60, so the zone spans 120 px across at full reach.
        var halfOuterWidth = Mathf.Tan(halfAngleRad) * AttackRange;

        foreach (var node in enemies)
        {
            var ch = node as Character;
            if (ch == null) 
                continue;
            if (!GodotObject.IsInstanceValid(ch) || ch.IsDead)
                continue;
            
            // Check distance to the enemy
            var toEnemyGlobal = ch.GlobalPosition - origin;
            var distance = toEnemyGlobal.Length();
            // Targets closer than 0.01 px are skipped along with those beyond range, so an enemy
            // exactly on the player's origin is never hit.
            if (distance < 0.01f || distance > range)
                continue;

            // Ensure enemy is in the same direction as player's aim (not behind)
            var forwardProj = dir.Dot(toEnemyGlobal);
            // A negative projection means the target is behind the aim line. This check also keeps
            // t in [0,1] before the clamp below.
            if (forwardProj < 0f || forwardProj > range) 
                continue;
            
            // Check perpendicular distance from the aim line
            var perp = toEnemyGlobal - dir * forwardProj;
            var perpDistance = perp.Length();
            
            // Allowed width grows from the inner width to the outer width along the range
            var t = Mathf.Clamp(forwardProj / range, 0f, 1f);
            // Worked example with the defaults: an enemy 30 px ahead gives t = 0.5, so the allowed
            // half-width is Lerp(12, 60, 0.5) = 36 px.
            var allowedHalfWidth = Mathf.Lerp(halfInnerWidth, halfOuterWidth, t);
            if (perpDistance <= allowedHalfWidth) 
                ch.ApplyDamage(Damage);
        }
    }

    private void StartJump()
    {
        if (_anim == null) return;
        _isJumping = true;
        _jumpHeight = 0f;
        _jumpVelocity = JumpForce;
        // Render above enemies while jumping
        _anim.ZIndex = 2;
        
        // Disable collision with enemies and environment during jump
        SetCollisionLayerValue(1, false); // Disable player layer
        // The layers toggled here are restored on landing in UpdateJump. Any new exit path from a
        // jump must also restore them, or the player stays non-colliding.
        SetCollisionLayerValue(2, true); // Enable jumping layer
        SetCollisionMaskValue(1, false); // Ignore enemies and environment
        _anim.Scale = _baseSpriteScale * 1.1f;
        _anim.Play("jump_up");
        _audio?.PlayJump();
    }

    private void UpdateJump(double delta)
    {
        if (!_isJumping)
        {
            return;
        }
        if (_anim == null)
        {
            return;
        }
        
        // Uniform gravity-based jump physics
        _jumpVelocity -= JumpGravity * (float)delta; // gravity pulls down
        _jumpHeight += _jumpVelocity * (float)delta;
        
        // Check if falling (velocity negative) and switch animation
        if (_jumpVelocity < 0 && _anim.Animation != "jump_down")
        {
            _anim.Play("jump_down");
        }
        
        // Landing
        if (_jumpHeight <= 0)
        {
            _jumpHeight = 0;
            _jumpVelocity = 0;
            _isJumping = false;
            
            // Re-enable collisions
            SetCollisionLayerValue(1, true); // Re-enable player layer
            SetCollisionLayerValue(2, false); // Disable jumping layer
            SetCollisionMaskValue(1, true); // Restore mask
            
            // Restore sprite position
            _anim.Position = Vector2.Zero;
            // Restore sprite scale
            _anim.Scale = _baseSpriteScale;
            // Restore zindex
            _anim.ZIndex = 0;
        }
        else
        {
            _anim.Position = new Vector2(0, -_jumpHeight);
        }
    }

    public override void ApplyDamage(int amount)
    {
        if (_isDead) return;
        
        base.ApplyDamage(amount);
        
        // The hit reaction plays only while alive. A lethal hit is left to Die.
        if (CurrentHealth > 0)
        {
            PlayHit();
        }
    }

    private async void PlayHit()
    {
        if (_anim == null) return;
        // A hit that arrives while the hit animation is still running is absorbed without
        // restarting it.
        if (_isHit || _isDead) return;
        _isHit = true;
        _anim.Play("hit");
        _audio?.PlayHit();
        await ToSignal(_anim, "animation_finished");
        _isHit = false;
    }

    protected override async void Die()
    {
        // This guard makes repeated lethal hits report death to GameManager only once.
        if (_isDead) return;
        _isDead = true;
        Velocity = Vector2.Zero;
        // Physics stops with death, so a jump in progress lands at once: at height 0, UpdateJump
        // restores the collision layers and the sprite.
        if (_isJumping)
        {
            _jumpHeight = 0f;
            UpdateJump(0);
        }
        if (_anim != null)
        {
            // Проигрываем "death" только один раз
            _anim.Play("death");
            // OnPlayerDied is called only after the death animation finishes. Without a sprite, it
            // is called immediately.
            await ToSignal(_anim, "animation_finished");
            
            // После окончания "death" переходим в состояние "died" (последний кадр)
            _anim.Play("died");
        }
        
        // Уведомляем GameManager о смерти и запускаем экран смерти
        GameManager.Instance?.OnPlayerDied();
    }

    public override void _Draw()
    {
        if (!ShowAttackDebug) return;
        if (AttackRange <= 0f || AttackAngleDegrees <= 0f) return;

        // Начало – центр игрока
        Vector2 origin = Vector2.Zero;

        // Ширина зоны удара у игрока и на максимальной дальности
        float halfAngleRad = Mathf.DegToRad(AttackAngleDegrees * 0.5f);
        float centerAngle = Mathf.Atan2(_lastAimDir.Y, _lastAimDir.X);
        float halfInner = Mathf.Max(0f, AttackInnerWidth * 0.5f);
        float halfOuter = Mathf.Tan(halfAngleRad) * AttackRange;

        // Направление атаки и перпендикуляр в локальных координатах
        Vector2 forward = _lastAimDir.Normalized();
        // This vector is perpendicular to forward. Its sign does not matter because the trapezoid
        // is drawn symmetrically.
        Vector2 right = new Vector2(forward.Y, -forward.X); // перпендикуляр

        // Вершины трапеции зоны удара
        Vector2 innerTopLeft = origin + forward * 0f + right * (-halfInner);
        Vector2 innerTopRight = origin + forward * 0f + right * (halfInner);
        Vector2 outerBottomRight = origin + forward * AttackRange + right * (halfOuter);
        Vector2 outerBottomLeft = origin + forward * AttackRange + right * (-halfOuter);


        // Рисуем линии
        DrawLine(innerTopLeft, innerTopRight, AttackDebugColor, AttackDebugLineWidth);
        DrawLine(innerTopRight, outerBottomRight, AttackDebugColor, AttackDebugLineWidth);
        DrawLine(outerBottomRight, outerBottomLeft, AttackDebugColor, AttackDebugLineWidth);
        DrawLine(outerBottomLeft, innerTopLeft, AttackDebugColor, AttackDebugLineWidth);
    }
}
