// Stand-in for the Godot engine's C# value types, math, printing and attributes.
// Not the real engine: plain managed code doing what the game's scripts need of it.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Godot
{
    public enum Error
    {
        Ok = 0,
        FileNotFound = 7,
        CantOpen = 19
    }

    public enum PropertyHint
    {
        None = 0,
        Flags = 6
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Fill
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ExportAttribute : Attribute
    {
        /// <summary>
        /// The hint and hint string are dropped here; in Godot they set how the editor shows the
        /// exported member.
        /// </summary>
        public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ExportGroupAttribute : Attribute
    {
        public ExportGroupAttribute(string name, string prefix = "") { }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ExportCategoryAttribute : Attribute
    {
        public ExportCategoryAttribute(string name) { }
    }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class SignalAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalClassAttribute : Attribute
    {
    }

    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _value;

        public StringName(string name) => _value = name ?? "";

        public bool IsEmpty => _value.Length == 0;

        public static implicit operator StringName(string from) => new(from);

        public static bool operator ==(StringName left, StringName right) => left?._value == right?._value;
        public static bool operator !=(StringName left, StringName right) => !(left == right);

        public bool Equals(StringName other) => other is not null && other._value == _value;
        public override bool Equals(object obj) => obj is StringName s && Equals(s);
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value;
    }

    public sealed class NodePath
    {
        private readonly string _path;

        public NodePath(string path) => _path = path ?? "";

        public bool IsEmpty => _path.Length == 0;

        public static implicit operator NodePath(string from) => new(from);
        public static implicit operator string(NodePath from) => from?._path;

        public override string ToString() => _path;
    }

    /// <summary>Holds any value the engine passes around; As converts it to the type a callee wants.</summary>
    public readonly struct Variant
    {
        private readonly object _obj;

        private Variant(object obj) => _obj = obj;

        public object Obj => _obj;

        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(int from) => new(from);
        public static implicit operator Variant(long from) => new(from);
        public static implicit operator Variant(double from) => new(from);
        public static implicit operator Variant(string from) => new(from);
        public static implicit operator Variant(Vector2 from) => new(from);

        public T As<T>() => (T)As(typeof(T));

        public int AsInt32() => As<int>();

        internal object As(Type type)
        {
            if (_obj == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(_obj)) return _obj;
            if (type == typeof(string)) return Convert.ToString(_obj, CultureInfo.InvariantCulture);
            if (type == typeof(StringName)) return new StringName(_obj.ToString());
            return Convert.ChangeType(_obj, type, CultureInfo.InvariantCulture);
        }

        public override string ToString() => Convert.ToString(_obj, CultureInfo.InvariantCulture) ?? "";
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 Zero => new(0, 0);
        public static Vector2 One => new(1, 1);
        public static Vector2 Right => new(1, 0);
        public static Vector2 Left => new(-1, 0);
        public static Vector2 Up => new(0, -1);
        public static Vector2 Down => new(0, 1);

        public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
        public readonly float LengthSquared() => X * X + Y * Y;
        public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
        public readonly float DistanceTo(Vector2 to) => (to - this).Length();

        public readonly Vector2 Normalized()
        {
            float length = Length();
            return length == 0 ? Zero : new Vector2(X / length, Y / length);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
        public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
        public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
        public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

        public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override readonly bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
        /// <summary>
        /// Components are rounded to two decimals in this text, unlike Godot, whose Vector2 text
        /// keeps more digits.
        /// </summary>
        public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X:0.##}, {Y:0.##})");
    }

    public struct Color
    {
        public float R, G, B, A;

        public Color(float r, float g, float b, float a = 1f)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
    }

    public struct Rect2
    {
        public Vector2 Position;
        public Vector2 Size;

        public Rect2(Vector2 position, Vector2 size)
        {
            Position = position;
            Size = size;
        }

        public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
    }

    public readonly struct Rid
    {
        public Rid(ulong id) => Id = id;

        public ulong Id { get; }
        public bool IsValid => Id != 0;
    }

    public static class Mathf
    {
        public const float Tau = MathF.PI * 2f;

        public static float Abs(float s) => MathF.Abs(s);
        public static float Sqrt(float s) => MathF.Sqrt(s);
        public static float Sin(float s) => MathF.Sin(s);
        public static float Cos(float s) => MathF.Cos(s);
        public static float Tan(float s) => MathF.Tan(s);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float DegToRad(float deg) => deg * MathF.PI / 180f;
        public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int RoundToInt(float s) => (int)MathF.Round(s);
    }

    public class RandomNumberGenerator : RefCounted
    {
        private Random _random = new(0);

        public void Randomize() => _random = new Random();
        public float Randf() => _random.NextSingle();
        public float RandfRange(float from, float to) => from + (to - from) * _random.NextSingle();
        public int RandiRange(int from, int to) => _random.Next(from, to + 1);
    }

    public static class GD
    {
        private static readonly Random _random = new();

        public static float Randf() => _random.NextSingle();
        public static uint Randi() => (uint)_random.NextInt64(0, uint.MaxValue + 1L);
        public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
        public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));
        public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
    }
}

namespace Godot.Collections
{
    /// <summary>
    /// This Array&lt;T&gt; is a List&lt;T&gt; with all of List's members, unlike Godot's, which
    /// wraps an engine array.
    /// </summary>
    public class Array<T> : List<T>
    {
        public Array() { }
        public Array(IEnumerable<T> items) : base(items) { }
    }
}
