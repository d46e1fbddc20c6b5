// Stand-in for the Godot engine's SceneTree and main loop: frames, timers, pause, scene changes,
// deferred calls and the game thread's synchronization context. Not the real engine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Godot.Collections;

namespace Godot;

public class SceneTree : GodotObject
{
    internal static SceneTree Current;

    private readonly GameSynchronizationContext _context = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly Queue<Action> _deferred = new();
    private readonly List<Node> _toFree = new();
    private readonly List<CanvasItem> _toRedraw = new();
    private PackedScene _pendingScene;

    public Window Root { get; }
    public Node CurrentScene { get; set; }
    public bool Paused { get; set; }

    /// <summary>Delta of the running physics step; MoveAndSlide moves by Velocity times this.</summary>
    internal double PhysicsDelta { get; private set; } = 1.0 / 60.0;

    /// <summary>Stand-in only: a new tree becomes the engine's one tree; input state starts clean.</summary>
    public SceneTree()
    {
        Current = this;
        Input.Reset();
        SynchronizationContext.SetSynchronizationContext(_context);
        Root = new Window { Name = "root" };
        Root.EnterAsRoot(this);
    }

    /// <summary>Stand-in only: starts a game like the engine: autoloads first, then the first scene.</summary>
    public void Start(PackedScene firstScene, params Node[] autoloads)
    {
        CurrentScene = firstScene.Instantiate();
        foreach (var autoload in autoloads) Root.AddChild(autoload);
        Root.AddChild(CurrentScene);
    }

    /// <summary>Stand-in only: runs one frame (scene change, physics step, process step, flush).</summary>
    public void Step(double delta = 1.0 / 60.0)
    {
        SynchronizationContext.SetSynchronizationContext(_context);
        Input.Frame++;
        if (_pendingScene != null)
        {
            CurrentScene = _pendingScene.Instantiate();
            _pendingScene = null;
            Root.AddChild(CurrentScene);
        }

        PhysicsDelta = delta;
        foreach (var node in Processable()) Guard(() => node._PhysicsProcess(delta));
        ProcessTimers(true, delta);
        // As in the engine, deferred calls also run between the physics and the process step.
        FlushCalls();

        ProcessTimers(false, delta);
        foreach (var node in Processable())
        {
            Guard(() => node.EngineProcess(delta));
            if (node.CanProcess()) Guard(() => node._Process(delta));
        }
        Flush();
    }

    private IEnumerable<Node> Processable() => Root.Subtree().ToList().Where(n => n.CanProcess());

    private void ProcessTimers(bool physics, double delta)
    {
        foreach (var timer in _timers.ToArray())
        {
            if (timer.ProcessInPhysics != physics || (Paused && !timer.ProcessAlways)) continue;
            timer.TimeLeft -= delta;
            if (timer.TimeLeft > 0) continue;
            _timers.Remove(timer);
            timer.EmitSignal(SceneTreeTimer.SignalName.Timeout);
        }
    }

    private void Flush()
    {
        FlushCalls();
        foreach (var item in _toRedraw.ToArray())
            if (IsInstanceValid(item)) Guard(item.Redraw);
        _toRedraw.Clear();
        while (_toFree.Count > 0)
        {
            var node = _toFree[0];
            _toFree.RemoveAt(0);
            node.FreeNow();
        }
    }

    /// <summary>Deferred calls and posted continuations, also those queued while flushing.</summary>
    private void FlushCalls()
    {
        bool ran = true;
        while (ran)
        {
            ran = false;
            while (_deferred.Count > 0)
            {
                Guard(_deferred.Dequeue());
                ran = true;
            }
            while (_context.TryTake(out var work))
            {
                Guard(work);
                ran = true;
            }
        }
    }

    internal void Defer(Action action) => _deferred.Enqueue(action);
    internal void QueueFreeNode(Node node) => _toFree.Add(node);

    internal void QueueRedraw(CanvasItem item)
    {
        if (!_toRedraw.Contains(item)) _toRedraw.Add(item);
    }

    /// <summary>Unhandled input goes to processable nodes in reverse tree order.</summary>
    internal void DispatchUnhandledInput(InputEvent @event)
    {
        foreach (var node in Processable().Reverse())
            if (node.CanProcess()) Guard(() => node._UnhandledInput(@event));
    }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways, ProcessInPhysics = processInPhysics };
        _timers.Add(timer);
        return timer;
    }

    /// <summary>The current scene leaves the tree now; the new one is added at the start of the next frame.</summary>
    public Error ChangeSceneToFile(string path)
    {
        var scene = ResourceLoader.Load<PackedScene>(path);
        if (scene == null) return Error.CantOpen;
        if (CurrentScene != null)
        {
            var old = CurrentScene;
            old.GetParent()?.RemoveChild(old);
            old.QueueFree();
            CurrentScene = null;
        }
        _pendingScene = scene;
        return Error.Ok;
    }

    public Node GetFirstNodeInGroup(StringName group) => Root.Subtree().FirstOrDefault(n => n.IsInGroup(group));

    public Array<Node> GetNodesInGroup(StringName group) => new(Root.Subtree().Where(n => n.IsInGroup(group)));

    private sealed class GameSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<Action> _queue = new();

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue(() => d(state));

        public bool TryTake(out Action work) => _queue.TryDequeue(out work);
    }
}

public class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public double TimeLeft { get; set; }
    internal bool ProcessAlways;
    internal bool ProcessInPhysics;

    public event Action Timeout
    {
        add => AddSignalHandler(SignalName.Timeout, value);
        remove => RemoveSignalHandler(SignalName.Timeout, value);
    }
}

public class Viewport : Node
{
    private Control _focusOwner;

    public World2D World2D { get; set; } = new();

    public Camera2D GetCamera2D() => Subtree().OfType<Camera2D>().FirstOrDefault(c => c.Enabled);

    public Control GuiGetFocusOwner() => IsInstanceValid(_focusOwner) && _focusOwner.IsInsideTree() ? _focusOwner : null;

    internal void SetFocus(Control control) => _focusOwner = control;
}

public class Window : Viewport
{
}
