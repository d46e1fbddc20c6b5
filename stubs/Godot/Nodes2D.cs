// Stand-in for the Godot engine's 2D nodes: canvas items, bodies, camera, navigation, sprite
// animation and audio players. No renderer, physics world or sound device: the state is the output.
// Not the real engine.
using System;
using System.Collections.Generic;

namespace Godot;

public class CanvasItem : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }

    private bool _visible = true;

    /// <summary>Stand-in only: what the last _Draw drew (the renderer stand-in).</summary>
    public List<string> DrawCommands { get; } = new();

    public int ZIndex { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            EmitSignal(SignalName.VisibilityChanged);
        }
    }

    public event Action VisibilityChanged
    {
        add => AddSignalHandler(SignalName.VisibilityChanged, value);
        remove => RemoveSignalHandler(SignalName.VisibilityChanged, value);
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    /// <summary>Visible when it and every canvas item and canvas layer above it are visible.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem c && !c.Visible) return false;
            if (n is CanvasLayer l && !l.Visible) return false;
        }
        return true;
    }

    public World2D GetWorld2D() => GetViewport()?.World2D;

    public void QueueRedraw() => GetTree()?.QueueRedraw(this);

    public virtual void _Draw() { }

    internal void Redraw()
    {
        DrawCommands.Clear();
        _Draw();
    }

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) =>
        DrawCommands.Add($"line {from} {to} {color}");

    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) =>
        DrawCommands.Add($"circle {position} {radius} {color}");

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) =>
        DrawCommands.Add($"rect {rect} {color} {(filled ? "filled" : "outline")}");
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    /// <summary>Sum of the positions of this node and its Node2D parents (no rotation or scale).</summary>
    public Vector2 GlobalPosition
    {
        get => Position + ParentGlobal();
        set => Position = value - ParentGlobal();
    }

    private Vector2 ParentGlobal() => GetParent() is Node2D parent ? parent.GlobalPosition : Vector2.Zero;
}

public class Camera2D : Node2D
{
    public bool Enabled { get; set; } = true;
}

public class CollisionObject2D : Node2D
{
    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;

    public bool GetCollisionLayerValue(int layerNumber) => (CollisionLayer & (1u << (layerNumber - 1))) != 0;
    public bool GetCollisionMaskValue(int layerNumber) => (CollisionMask & (1u << (layerNumber - 1))) != 0;
    /// <summary>
    /// Layer numbers are not range-checked here, and C# masks the shift count, so 0 reaches bit 32;
    /// Godot rejects numbers outside 1 to 32 with an error.
    /// </summary>
    public void SetCollisionLayerValue(int layerNumber, bool value) => CollisionLayer = SetBit(CollisionLayer, layerNumber, value);
    public void SetCollisionMaskValue(int layerNumber, bool value) => CollisionMask = SetBit(CollisionMask, layerNumber, value);

    private static uint SetBit(uint bits, int layerNumber, bool value) =>
        value ? bits | (1u << (layerNumber - 1)) : bits & ~(1u << (layerNumber - 1));
}

public class PhysicsBody2D : CollisionObject2D
{
}

public class CharacterBody2D : PhysicsBody2D
{
    public Vector2 Velocity { get; set; }

    /// <summary>No collision world: moves by Velocity times the physics delta.</summary>
    public bool MoveAndSlide()
    {
        Position += Velocity * (float)(GetTree()?.PhysicsDelta ?? 1.0 / 60.0);
        return false;
    }
}

public class CollisionShape2D : Node2D
{
    public bool Disabled { get; set; }
}

public class World2D : Resource
{
    public Rid NavigationMap { get; } = new(1);
}

public static class NavigationServer2D
{
    /// <summary>No navigation mesh: the whole plane is walkable, so the point itself is closest.</summary>
    public static Vector2 MapGetClosestPoint(Rid map, Vector2 toPoint) => toPoint;
}

public class NavigationAgent2D : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VelocityComputed = "velocity_computed";
    }

    public delegate void VelocityComputedEventHandler(Vector2 safeVelocity);

    private Vector2 _velocity;

    public bool AvoidanceEnabled { get; set; }
    public float Radius { get; set; } = 10f;
    public uint AvoidanceLayers { get; set; } = 1;
    public uint AvoidanceMask { get; set; } = 1;
    public float TargetDesiredDistance { get; set; } = 10f;
    public float PathDesiredDistance { get; set; } = 20f;
    public Vector2 TargetPosition { get; set; }

    /// <summary>With avoidance on, the safe velocity is the one asked for (nothing to avoid).</summary>
    public Vector2 Velocity
    {
        get => _velocity;
        set
        {
            _velocity = value;
            // VelocityComputed is emitted at once inside the setter, while Godot emits it later
            // from its avoidance step.
            if (AvoidanceEnabled) EmitSignal(SignalName.VelocityComputed, value);
        }
    }

    public event VelocityComputedEventHandler VelocityComputed
    {
        add => AddSignalHandler(SignalName.VelocityComputed, value);
        remove => RemoveSignalHandler(SignalName.VelocityComputed, value);
    }

    /// <summary>Straight path: the next point is the target.</summary>
    public Vector2 GetNextPathPosition() => TargetPosition;
}

public class Texture2D : Resource
{
}

/// <summary>Blank placeholder for missing art.</summary>
public class PlaceholderTexture2D : Texture2D
{
}

public class SpriteFrames : Resource
{
    private sealed class Anim
    {
        public bool Loop = true;
        public double Speed = 5.0;
        public int Frames;
    }

    private readonly Dictionary<StringName, Anim> _animations = new() { ["default"] = new Anim() };

    /// <summary>
    /// An existing animation is replaced and reset here, while Godot refuses to add a name it
    /// already has.
    /// </summary>
    public void AddAnimation(StringName anim) => _animations[anim] = new Anim();
    public bool HasAnimation(StringName anim) => _animations.ContainsKey(anim);
    public void SetAnimationLoop(StringName anim, bool loop) => _animations[anim].Loop = loop;
    public void SetAnimationSpeed(StringName anim, double fps) => _animations[anim].Speed = fps;
    public bool GetAnimationLoop(StringName anim) => _animations[anim].Loop;
    public double GetAnimationSpeed(StringName anim) => _animations[anim].Speed;
    public int GetFrameCount(StringName anim) => _animations[anim].Frames;
    /// <summary>
    /// duration and atPosition are ignored, so every frame counts as one unit at the end of the
    /// animation.
    /// </summary>
    public void AddFrame(StringName anim, Texture2D texture, float duration = 1f, int atPosition = -1) => _animations[anim].Frames++;
}

public class AnimatedSprite2D : Node2D
{
    public new class SignalName : Node2D.SignalName
    {
        public static readonly StringName AnimationFinished = "animation_finished";
    }

    private bool _playing;
    private double _elapsed;

    public SpriteFrames SpriteFrames { get; set; }
    public StringName Animation { get; set; } = "default";
    public bool FlipH { get; set; }
    public float SpeedScale { get; set; } = 1f;

    public event Action AnimationFinished
    {
        add => AddSignalHandler(SignalName.AnimationFinished, value);
        remove => RemoveSignalHandler(SignalName.AnimationFinished, value);
    }

    /// <summary>Playing the animation that is already playing does not restart it.</summary>
    public void Play(StringName name = null, float customSpeed = 1f, bool fromEnd = false)
    {
        // customSpeed and fromEnd are ignored here, while Godot applies both.
        if (name != null && !name.IsEmpty && (name != Animation || !_playing))
        {
            Animation = name;
            _elapsed = 0;
        }
        else if (!_playing)
        {
            _elapsed = 0;
        }
        _playing = true;
    }

    /// <summary>A non-looping animation finishes after frames / (fps x SpeedScale) seconds.</summary>
    internal override void EngineProcess(double delta)
    {
        if (!_playing || SpriteFrames == null || !SpriteFrames.HasAnimation(Animation) || SpriteFrames.GetAnimationLoop(Animation))
            return;
        double rate = SpriteFrames.GetAnimationSpeed(Animation) * SpeedScale;
        if (rate <= 0) return;
        _elapsed += delta;
        if (_elapsed < SpriteFrames.GetFrameCount(Animation) / rate) return;
        _playing = false;
        EmitSignal(SignalName.AnimationFinished);
    }
}

/// <summary>Blank placeholder for missing sound.</summary>
public class AudioStream : Resource
{
}

public class AudioStreamPlayer : Node
{
    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public bool StreamPaused { get; set; }
    public bool Playing { get; private set; }

    /// <summary>
    /// Playing stays true until Stop, because no stream ends here; in Godot it turns false when a
    /// non-looping stream finishes.
    /// </summary>
    public void Play(float fromPosition = 0f) => Playing = Stream != null;
    public void Stop() => Playing = false;
}

public class AudioStreamPlayer2D : Node2D
{
    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public bool StreamPaused { get; set; }
    public bool Playing { get; private set; }

    public void Play(float fromPosition = 0f) => Playing = Stream != null;
    public void Stop() => Playing = false;
}
