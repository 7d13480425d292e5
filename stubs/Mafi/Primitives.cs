// Stand-in for Captain of Industry (Mafi): fixed-point numbers, tile coordinates, angles, durations,
// power, the log and the dependency resolver. Not the game's code; plain versions so the mod can run here.
using System;
using System.Collections.Generic;

namespace Mafi
{
    public readonly struct Fix32
    {
        private const int Scale = 1024;
        public readonly int RawValue;

        private Fix32(int raw)
        {
            RawValue = raw;
        }

        public static Fix32 FromFloat(float value) => new Fix32((int)Math.Round(value * Scale));

        public float ToFloat() => (float)RawValue / Scale;

        public override string ToString() => ToFloat().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static class NumberExtensions
    {
        public static Fix32 ToFix32(this int value) => Fix32.FromFloat(value);

        public static Fix32 ToFix32(this double value) => Fix32.FromFloat((float)value);

        public static Duration Seconds(this double value) => new Duration((int)Math.Round(value * Duration.TicksPerSecond));

        public static Electricity Kw(this int value) => new Electricity(value);
    }

    public readonly struct Tile2i
    {
        public readonly int X, Y;

        public Tile2i(int x, int y)
        {
            X = x;
            Y = y;
        }

        public override string ToString() => "(" + X + ", " + Y + ")";
    }

    public readonly struct Tile2f
    {
        public readonly Fix32 X, Y;

        public Tile2f(Fix32 x, Fix32 y)
        {
            X = x;
            Y = y;
        }

        public Tile2i Tile2i => new Tile2i((int)Math.Floor(X.ToFloat()), (int)Math.Floor(Y.ToFloat()));

        public override string ToString() => "(" + X + ", " + Y + ")";
    }

    public readonly struct RelTile2f
    {
        public readonly Fix32 X, Y;

        public RelTile2f(Fix32 x, Fix32 y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>Heading in degrees; a heading of (dx, dy) on the tile grid is -atan2(dx, dy).</summary>
    public readonly struct AngleDegrees1f
    {
        public readonly Fix32 Degrees;

        private AngleDegrees1f(Fix32 degrees)
        {
            Degrees = degrees;
        }

        public static AngleDegrees1f FromDegrees(Fix32 degrees) => new AngleDegrees1f(degrees);
    }

    public readonly struct Duration
    {
        public const int TicksPerSecond = 10;
        public int Ticks { get; }

        public Duration(int ticks)
        {
            Ticks = ticks;
        }

        /// <summary>One keyframe of the game's animations is one simulation tick here.</summary>
        public static Duration FromKeyframes(int keyframes) => new Duration(keyframes);
    }

    public readonly struct Electricity
    {
        public readonly int Kw;

        public Electricity(int kw)
        {
            Kw = kw;
        }
    }

    public static class Log
    {
        /// <summary>
        /// Messages here only go to standard output; the game's Log writes them to its log files.
        /// </summary>
        public static void Info(string message) => Console.WriteLine("[Info] " + message);

        public static void Warning(string message) => Console.WriteLine("[Warning] " + message);
    }

    public sealed class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

        internal void Register<T>(T instance) => m_instances[typeof(T)] = instance;

        public T Resolve<T>() => (T)m_instances[typeof(T)];
    }
}

namespace Mafi.Localization
{
    public readonly struct LocStr
    {
        public readonly string Key, Text;

        public LocStr(string key, string text)
        {
            Key = key;
            Text = text;
        }
    }

    public static class Loc
    {
        public static LocStr Str(string key, string text, string comment) => new LocStr(key, text);
    }
}
