// Stand-in for the Godot engine's UI nodes: controls, labels, buttons, line edits, ranges,
// containers and canvas layers. Nothing is drawn: the host prints their state. Not the real engine.
using System;
using System.Collections.Generic;

namespace Godot;

public class Control : CanvasItem
{
    [Flags]
    public enum SizeFlags
    {
        ShrinkBegin = 0,
        Fill = 1,
        Expand = 2,
        ExpandFill = 3,
        ShrinkCenter = 4,
        ShrinkEnd = 8
    }

    private readonly Dictionary<StringName, int> _fontSizes = new();

    public Vector2 Position { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;

    /// <summary>
    /// Focus is set with no check here, unlike Godot, which refuses it to a control whose focus
    /// mode is None.
    /// </summary>
    public void GrabFocus() => GetViewport()?.SetFocus(this);
    public bool HasFocus() => GetViewport()?.GuiGetFocusOwner() == this;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _fontSizes[name] = fontSize;
}

public class Container : Control
{
}

public class BoxContainer : Container
{
}

public class VBoxContainer : BoxContainer
{
}

public class HBoxContainer : BoxContainer
{
}

public class PanelContainer : Container
{
}

public class LabelSettings : Resource
{
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public LabelSettings LabelSettings { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public bool ClipText { get; set; }
}

public class BaseButton : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    public bool Disabled { get; set; }

    public event Action Pressed
    {
        add => AddSignalHandler(SignalName.Pressed, value);
        remove => RemoveSignalHandler(SignalName.Pressed, value);
    }
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
}

public class LineEdit : Control
{
    public string Text { get; set; } = "";
    public bool Editable { get; set; } = true;
}

public class Range : Control
{
    private double _value;

    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;

    public double Value
    {
        get => _value;
        set => _value = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue));
    }
}

public class ProgressBar : Range
{
}

public class CanvasLayer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }

    private bool _visible = true;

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
}
