// Stand-in for the Godot engine's resources and files: packed scenes, resource loading, ConfigFile
// and user://. Scenes are built in code by the host instead of loaded from .tscn files. Not the real engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Godot;

public class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
}

/// <summary>Stand-in: made from a path and a builder that makes the scene's node tree.</summary>
public class PackedScene : Resource
{
    private readonly Func<Node> _builder;

    public PackedScene(string path, Func<Node> builder)
    {
        ResourcePath = path;
        _builder = builder;
    }

    public Node Instantiate()
    {
        var root = _builder();
        root.SceneFilePath = ResourcePath;
        return root;
    }

    public T Instantiate<T>() where T : class => (T)(object)Instantiate();
}

public static class ResourceLoader
{
    private static readonly Dictionary<string, Resource> _registered = new();

    /// <summary>Stand-in only: makes a resource loadable under its ResourcePath.</summary>
    public static void Register(Resource resource) => _registered[resource.ResourcePath] = resource;

    public static T Load<T>(string path) where T : class
    {
        if (_registered.TryGetValue(path, out var resource) && resource is T typed) return typed;
        GD.PrintErr($"Cannot load resource at path: '{path}'.");
        return null;
    }
}

public static class OS
{
    /// <summary>Stand-in only: the folder user:// maps to; the host can set it.</summary>
    public static string UserDataDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "godot-game");
}

public static class ProjectSettings
{
    public static string GlobalizePath(string path) =>
        path.StartsWith("user://") ? Path.Combine(OS.UserDataDir, path.Substring("user://".Length)) : path;
}

/// <summary>Sections of key=value pairs in Godot's text form.</summary>
public class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : @default;

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var values)) _sections[section] = values = new Dictionary<string, Variant>();
        values[key] = value;
    }

    public Error Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        _sections.Clear();
        string section = "";
        foreach (var raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(";")) continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2);
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq > 0) SetValue(section, line.Substring(0, eq).Trim(), Parse(line.Substring(eq + 1).Trim()));
        }
        return Error.Ok;
    }

    /// <summary>
    /// Failed writes throw here, unlike Godot, which returns an Error code.
    /// </summary>
    public Error Save(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
        var text = new StringBuilder();
        foreach (var (section, values) in _sections)
        {
            text.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in values) text.Append(key).Append('=').Append(Format(value.Obj)).Append('\n');
            text.Append('\n');
        }
        File.WriteAllText(file, text.ToString());
        return Error.Ok;
    }

    private static string Format(object value) => value switch
    {
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        bool b => b ? "true" : "false",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Other text stays a raw string here, unlike Godot, which parses its full Variant syntax such
    /// as Vector2(1, 2).
    /// </summary>
    private static Variant Parse(string text)
    {
        if (text.StartsWith("\"") && text.EndsWith("\"") && text.Length >= 2)
            return text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
        if (text == "true" || text == "false") return text == "true";
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) return l;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
        return text;
    }
}
