// Stand-in for the Godot engine's C# API (objects, signals, awaiting a signal, deferred calls).
// Not the real engine: plain managed code doing what the game's scripts need of it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

public class GodotObject
{
    public class SignalName
    {
    }

    private readonly Dictionary<StringName, List<Delegate>> _signals = new();
    internal bool Freed;

    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;

    protected internal void AddSignalHandler(StringName signal, Delegate handler)
    {
        if (handler == null) return;
        if (!_signals.TryGetValue(signal, out var list)) _signals[signal] = list = new List<Delegate>();
        list.Add(handler);
    }

    protected internal void RemoveSignalHandler(StringName signal, Delegate handler)
    {
        if (_signals.TryGetValue(signal, out var list)) list.Remove(handler);
    }

    /// <summary>Calls every handler connected to the signal, in order; a handler's exception is printed.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        if (Freed || !_signals.TryGetValue(signal, out var list)) return Error.Ok;
        foreach (var handler in list.ToArray())
            Guard(() => Invoke(handler, args));
        return Error.Ok;
    }

    private static void Invoke(Delegate handler, Variant[] args)
    {
        if (handler is Action<Variant[]> raw)
        {
            raw(args);
            return;
        }
        var parameters = handler.GetType().GetMethod("Invoke").GetParameters();
        var values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length && i < args.Length; i++)
            values[i] = args[i].As(parameters[i].ParameterType);
        handler.DynamicInvoke(values);
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new SignalAwaiter(source, signal);

    /// <summary>Finds the method by name (private too) and calls it when the frame's queue is flushed.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        MethodInfo target = null;
        for (var type = GetType(); type != null && target == null; type = type.BaseType)
        {
            target = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
        }
        if (target == null)
        {
            GD.PrintErr($"CallDeferred: method '{method}' not found on {GetType().Name}");
            return default;
        }
        var values = target.GetParameters().Select((p, i) => args[i].As(p.ParameterType)).ToArray();
        SceneTree.Current?.Defer(() =>
        {
            if (IsInstanceValid(this)) target.Invoke(this, values);
        });
        return default;
    }

    /// <summary>Runs an engine callback; an exception is printed and the frame goes on, as in the engine.</summary>
    internal static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            GD.PrintErr(e.ToString());
        }
    }
}

public class RefCounted : GodotObject
{
}

/// <summary>Awaitable returned by ToSignal: resumes on the next emission of the signal.</summary>
public class SignalAwaiter : INotifyCompletion
{
    private Action _continuation;
    private Variant[] _result;

    internal SignalAwaiter(GodotObject source, StringName signal)
    {
        Action<Variant[]> handler = null;
        handler = args =>
        {
            source.RemoveSignalHandler(signal, handler);
            _result = args;
            IsCompleted = true;
            _continuation?.Invoke();
        };
        source.AddSignalHandler(signal, handler);
    }

    public bool IsCompleted { get; private set; }

    public void OnCompleted(Action continuation) => _continuation = continuation;

    public Variant[] GetResult() => _result;

    public SignalAwaiter GetAwaiter() => this;
}
