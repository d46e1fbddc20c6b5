// Stand-in for the Godot engine's Node: tree, life cycle, paths, groups, process modes.
// Not the real engine: plain managed code doing what the game's scripts need of it.
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

public class Node : GodotObject
{
    public enum ProcessModeEnum
    {
        Inherit,
        Pausable,
        WhenPaused,
        Always,
        Disabled
    }

    private readonly List<Node> _children = new();
    private readonly HashSet<StringName> _groups = new();
    private Node _parent;
    private SceneTree _tree;
    private bool _readyDone;

    public StringName Name { get; set; } = "";
    public ProcessModeEnum ProcessMode { get; set; } = ProcessModeEnum.Inherit;
    public string SceneFilePath { get; set; } = "";

    public virtual void _EnterTree() { }
    public virtual void _Ready() { }
    public virtual void _ExitTree() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    /// <summary>Stand-in only: engine-side per-frame work of a node (animation), in the process step.</summary>
    internal virtual void EngineProcess(double delta) { }

    public SceneTree GetTree() => _tree;
    public bool IsInsideTree() => _tree != null;
    public Node GetParent() => _parent;
    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public Viewport GetViewport()
    {
        for (var n = this; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return null;
    }

    public void AddChild(Node node, bool forceReadableName = false)
    {
        string baseName = node.Name.IsEmpty ? node.GetType().Name : node.Name.ToString();
        string name = baseName;
        for (int i = 2; _children.Any(c => c.Name == name); i++) name = baseName + i;
        node.Name = name;
        node._parent = this;
        _children.Add(node);
        if (_tree == null) return;
        node.PropagateEnter(_tree);
        node.PropagateReady();
    }

    public void RemoveChild(Node node)
    {
        // Removing a node that is not a child returns silently here, while Godot also prints an
        // error.
        if (node._parent != this) return;
        if (_tree != null) node.PropagateExit();
        _children.Remove(node);
        node._parent = null;
    }

    private void PropagateEnter(SceneTree tree)
    {
        _tree = tree;
        Guard(_EnterTree);
        foreach (var child in _children.ToArray()) child.PropagateEnter(tree);
    }

    internal void PropagateReady()
    {
        foreach (var child in _children.ToArray()) child.PropagateReady();
        if (_readyDone || _tree == null) return;
        _readyDone = true;
        Guard(_Ready);
    }

    private void PropagateExit()
    {
        foreach (var child in _children.ToArray()) child.PropagateExit();
        Guard(_ExitTree);
        _tree = null;
    }

    internal void EnterAsRoot(SceneTree tree)
    {
        PropagateEnter(tree);
        PropagateReady();
    }

    /// <summary>Frees the node at the end of the frame: it leaves the tree, then it and its children are freed.</summary>
    public void QueueFree()
    {
        var tree = _tree ?? SceneTree.Current;
        if (tree != null) tree.QueueFreeNode(this);
        else FreeNow();
    }

    internal void FreeNow()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        MarkFreed();
    }

    private void MarkFreed()
    {
        Freed = true;
        foreach (var child in _children) child.MarkFreed();
    }

    public NodePath GetPath()
    {
        var names = new List<string>();
        for (var n = this; n != null; n = n._parent) names.Insert(0, n.Name.ToString());
        return "/" + string.Join("/", names);
    }

    public Node GetNodeOrNull(NodePath path)
    {
        if (path == null || path.IsEmpty) return null;
        string text = path.ToString();
        Node node = this;
        if (text.StartsWith("/"))
        {
            node = _tree?.Root;
            text = text.Substring(1);
            if (text == "root" || text.StartsWith("root/")) text = text.Length > 4 ? text.Substring(5) : "";
        }
        foreach (var part in text.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (node == null) return null;
            node = part switch
            {
                "." => node,
                ".." => node._parent,
                _ => node._children.FirstOrDefault(c => c.Name == part)
            };
        }
        return node;
    }

    public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

    public T GetNode<T>(NodePath path) where T : class
    {
        // A missing node throws here, while Godot's GetNode logs an error and returns null.
        var node = GetNodeOrNull(path) ?? throw new System.InvalidOperationException($"Node not found: \"{path}\" (relative to \"{GetPath()}\").");
        return (T)(object)node;
    }

    /// <summary>
    /// persistent is ignored here; in Godot it only decides whether the group is saved with the
    /// scene.
    /// </summary>
    public void AddToGroup(StringName group, bool persistent = false) => _groups.Add(group);
    public bool IsInGroup(StringName group) => _groups.Contains(group);

    /// <summary>Stand-in only: this node and its descendants in tree order.</summary>
    internal IEnumerable<Node> Subtree()
    {
        yield return this;
        foreach (var child in _children.ToArray())
            foreach (var n in child.Subtree())
                yield return n;
    }

    internal bool CanProcess()
    {
        if (_tree == null || Freed) return false;
        var mode = ProcessModeEnum.Pausable;
        for (var n = this; n != null; n = n._parent)
        {
            if (n.ProcessMode != ProcessModeEnum.Inherit)
            {
                mode = n.ProcessMode;
                break;
            }
        }
        if (mode == ProcessModeEnum.Disabled) return false;
        return _tree.Paused
            ? mode == ProcessModeEnum.Always || mode == ProcessModeEnum.WhenPaused
            : mode != ProcessModeEnum.WhenPaused;
    }
}
