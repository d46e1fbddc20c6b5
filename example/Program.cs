/*
 * Runs the game from the console. A background thread queues typed lines, and the main loop steps
 * the scene tree one fixed 1/60 s frame at a time, paced against a stopwatch. Between frames, Run
 * turns one command into input actions, button presses or text. The texts last printed are kept by
 * path, and PrintScreen prints only the entries that changed or disappeared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Godot;

/// <summary>
/// The host: starts the game like the engine, runs frames at 1/60 s in real time and turns typed
/// commands into input. After each command it prints the screen where it changed.
/// </summary>
public static class Program
{
    private const double Delta = 1.0 / 60.0;

    public static void Main(string[] args)
    {
        string scene = Scenes.MainMenu;
        string leaderboardUrl = null;
        // Arguments are read in order. --leaderboard consumes the next argument as the URL, and
        // any other argument becomes the scene path, so the last one wins. A trailing
        // --leaderboard with no value is taken as a scene path.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--leaderboard" && i + 1 < args.Length) leaderboardUrl = args[++i];
            else scene = args[i];
        }

        var commands = new BlockingCollection<string>();
        // Console input is read on its own thread so the frame loop never blocks on ReadLine. End
        // of input calls CompleteAdding, which lets the loop exit once the queue is drained.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        var tree = Scenes.Start(scene, leaderboardUrl);
        var screen = new Dictionary<string, string>();
        PrintScreen(tree, screen);

        var clock = Stopwatch.StartNew();
        long frames = 0;
        int waitFrames = 0;
        string release = null;
        while (true)
        {
            // At most one command is taken per frame, and none while a wait is counting down or a
            // tap still awaits its release, so later commands see the state those produced.
            if (waitFrames == 0 && release == null)
            {
                if (commands.TryTake(out var command))
                {
                    Console.WriteLine($"> {command}");
                    Run(tree, command, ref waitFrames, ref release);
                    // wait and tap print only after their frames have run, so the output shows the
                    // state that follows them.
                    if (waitFrames == 0 && release == null) PrintScreen(tree, screen);
                }
                else if (commands.IsCompleted)
                {
                    break;
                }
            }

            tree.Step(Delta);
            frames++;
            // A tap is held for exactly one Step. For example, tap jump presses, one frame runs,
            // then the release is parsed and the screen printed.
            if (release != null)
            {
                Input.ParseInputEvent(new InputEventAction { Action = release, Pressed = false });
                release = null;
                if (waitFrames == 0) PrintScreen(tree, screen);
            }
            else if (waitFrames > 0 && --waitFrames == 0)
            {
                PrintScreen(tree, screen);
            }

            // Frame 60 is due at 1.0 s, so at 0.98 s elapsed the loop sleeps 20 ms. When behind,
            // it runs on without sleeping until it catches up.
            var ahead = TimeSpan.FromSeconds(frames * Delta) - clock.Elapsed;
            if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
        }
    }

    private static void Run(SceneTree tree, string command, ref int waitFrames, ref string release)
    {
        // Splitting into at most three parts lets type keep the spaces inside its text. A blank
        // line does nothing.
        var parts = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        string arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "press":
            case "tap":
                Input.ParseInputEvent(new InputEventAction { Action = arg, Pressed = true });
                if (parts[0] == "tap") release = arg;
                break;
            case "release":
                Input.ParseInputEvent(new InputEventAction { Action = arg, Pressed = false });
                break;
            case "wait":
                // Seconds become whole frames, for example 0.5 gives 30, and anything under half a
                // frame still waits one. The invariant culture makes the decimal point a dot.
                waitFrames = Math.Max(1, (int)Math.Round(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture) / Delta));
                break;
            case "click":
                // Paths are relative to the root, as PrintScreen prints them, for example
                // MainMenu/StartButton. Pressed is emitted directly, and only for a visible,
                // enabled button.
                var button = tree.Root.GetNodeOrNull<BaseButton>(arg);
                if (button == null || !button.IsVisibleInTree()) Console.WriteLine($"no visible button at {arg}");
                else if (button.Disabled) Console.WriteLine($"{arg} is disabled");
                else button.EmitSignal(BaseButton.SignalName.Pressed);
                break;
            case "type":
                var edit = tree.Root.GetNodeOrNull<LineEdit>(arg);
                if (edit == null || !edit.Editable) Console.WriteLine($"no editable line edit at {arg}");
                else edit.Text = parts.Length > 2 ? parts[2] : "";
                break;
            case "joypad":
                Input.ConnectJoypad(0);
                break;
            default:
                Console.WriteLine("commands: press|release|tap ACTION, wait SECONDS, click PATH, type PATH TEXT, joypad");
                break;
        }
    }

    /// <summary>
    /// The display stand-in: each visible Label, Button and LineEdit by path, printed where it changed.
    /// </summary>
    private static void PrintScreen(SceneTree tree, Dictionary<string, string> shown)
    {
        var now = new Dictionary<string, string>();
        Collect(tree.Root, "", now);
        foreach (var (path, text) in now)
        {
            // New or changed entries print, and entries missing now print as (gone). shown is then
            // replaced, so the next call diffs against this one.
            if (!shown.TryGetValue(path, out var old) || old != text) Console.WriteLine($"  {path}: {text}");
        }
        foreach (var path in shown.Keys)
        {
            if (!now.ContainsKey(path)) Console.WriteLine($"  {path}: (gone)");
        }
        shown.Clear();
        foreach (var (path, text) in now) shown[path] = text;
    }

    private static void Collect(Node node, string path, Dictionary<string, string> into)
    {
        foreach (var child in node.GetChildren())
        {
            // Paths omit the root, for example MainMenu/StartButton. Multi-line text prints on one
            // line, with | between the lines.
            string childPath = path.Length == 0 ? child.Name.ToString() : $"{path}/{child.Name}";
            string text = child switch
            {
                Label l when l.IsVisibleInTree() => l.Text,
                Button b when b.IsVisibleInTree() => $"[{b.Text}]" + (b.Disabled ? " (disabled)" : "") + (b.HasFocus() ? " (focused)" : ""),
                LineEdit e when e.IsVisibleInTree() => $"<{e.Text}>" + (e.Editable ? "" : " (read-only)"),
                _ => null
            };
            if (text != null) into[childPath] = text.Replace("\n", " | ");
            Collect(child, childPath, into);
        }
    }
}
