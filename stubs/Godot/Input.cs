// Stand-in for the Godot engine's input: action state and input events. There is no key map and no
// device: the host presses actions by name. Not the real engine.
using System.Collections.Generic;
using Godot.Collections;

namespace Godot;

public static class Input
{
    private static readonly Dictionary<StringName, (float Strength, ulong Frame)> _pressed = new();
    private static readonly Array<int> _joypads = new();

    /// <summary>Number of frames started; a press counts as just pressed in the frame after it.</summary>
    internal static ulong Frame;

    internal static void Reset()
    {
        _pressed.Clear();
        _joypads.Clear();
        Frame = 0;
    }

    public static bool IsActionPressed(StringName action, bool exactMatch = false) => _pressed.ContainsKey(action);

    public static bool IsActionJustPressed(StringName action, bool exactMatch = false) =>
        _pressed.TryGetValue(action, out var state) && state.Frame == Frame;

    public static float GetActionStrength(StringName action, bool exactMatch = false) =>
        _pressed.TryGetValue(action, out var state) ? state.Strength : 0f;

    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1f)
    {
        var v = new Vector2(GetActionStrength(positiveX) - GetActionStrength(negativeX),
            GetActionStrength(positiveY) - GetActionStrength(negativeY));
        return v.LengthSquared() > 1f ? v.Normalized() : v;
    }

    public static Array<int> GetConnectedJoypads() => new(_joypads);

    /// <summary>Stand-in only: connects a gamepad with the given device id.</summary>
    public static void ConnectJoypad(int device)
    {
        if (!_joypads.Contains(device)) _joypads.Add(device);
    }

    /// <summary>Updates the action state, then hands the event to _UnhandledInput.</summary>
    public static void ParseInputEvent(InputEvent inputEvent)
    {
        if (inputEvent is InputEventAction a)
        {
            if (!a.Pressed) _pressed.Remove(a.Action);
            else if (!_pressed.ContainsKey(a.Action)) _pressed[a.Action] = (a.Strength, Frame + 1);
        }
        SceneTree.Current?.DispatchUnhandledInput(inputEvent);
    }
}

public class InputEvent : Resource
{
    public virtual bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => false;
}

public class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = "";
    public bool Pressed { get; set; }
    public float Strength { get; set; } = 1f;

    public override bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        Pressed && Action == action;
}
