/*
 * Static helpers shared across the mod: throttled warnings, the data folder, random and color
 * shortcuts, and rotations and axes for panels seen from an eye. ModHelpers also opens the folder,
 * parses sectioned text files and writes default files. Reflect reads, writes and calls members by
 * name on any object. It caches member lookups and returns null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BoneLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using System.Reflection;

namespace Vitals;

/// <summary>
/// The shared toolkit.
/// </summary>
internal static class ModHelpers
{
    /// <summary>Each mod sets this to its own name on init.</summary>
    public static string ModName = "Mod";

    /// <summary>
    /// Log may be unset. Warn guards it with ?., but OpenFolder calls it directly.
    /// </summary>
    public static MelonLoader.MelonLogger.Instance Log;
    /// <summary>The user data folder the mod owns.</summary>
    public static string Dir =>
        Path.Combine(MelonEnvironment.UserDataDirectory, ModName);
    public static Transform Head => Player.Head;

    /// <summary>
    /// Maps each warning key to the unscaled time it was last logged.
    /// </summary>
    private static readonly Dictionary<string, float> _warned
        = new Dictionary<string, float>();

    /// <summary>One warning per key, at most every 20 seconds.</summary>
    public static void Warn(string key, string msg)
    {
        float now = Time.unscaledTime;
        // For a key warned at 5s, a repeat at 12s is dropped and one at 26s is logged. The stored
        // time only moves when a warning is logged.
        if (_warned.TryGetValue(key, out float last) && now - last < 20f) return;
        _warned[key] = now;
        Log?.Warning(key + ": " + msg);
    }
    public static float Rand(float a, float b) => UnityEngine.Random.Range(a, b);
    public static int RandInt(int a, int bExclusive)
        => UnityEngine.Random.Range(a, bExclusive);
    /// <summary>
    /// An empty list gives default rather than throwing.
    /// </summary>
    public static T Pick<T>(IList<T> list)
        => list.Count == 0 ? default : list[UnityEngine.Random.Range(0, list.Count)];
    /// <summary>
    /// Repeat wraps the hue, so 1.25 becomes 0.25 and -0.1 becomes 0.9.
    /// </summary>
    public static Color Hsv(float h, float s, float v)
        => Color.HSVToRGB(Mathf.Repeat(h, 1f), s, v);
    public static Color WithA(Color c, float a)
        => new Color(c.r, c.g, c.b, a);

    /// <summary>
    /// Rotation that points a panel's front away from eye with world up,
    /// then rolls it by roll degrees.
    /// </summary>
    public static Quaternion Face(Vector3 eye, Vector3 pos, float roll)
    {
        Vector3 d = pos - eye;
        // Coincident points fall back to world forward, since LookRotation needs a nonzero
        // direction.
        if (d.sqrMagnitude < 0.0001f) d = Vector3.forward;
        // The roll is multiplied on the right, so it turns about the panel's own forward axis.
        return Quaternion.LookRotation(d, Vector3.up)
               * Quaternion.Euler(0f, 0f, roll);
    }

    /// <summary>
    /// Horizontal right and matching up for a panel seen from eye at center.
    /// </summary>
    public static void Axes(Vector3 eye, Vector3 center,
        out Vector3 right, out Vector3 up)
    {
        Vector3 f = center - eye;
        if (f.sqrMagnitude < 0.0001f) f = Vector3.forward;
        f.Normalize();
        // Up crossed with forward lies flat and is perpendicular to the view. With eye at the
        // origin and center at (0,0,1), right is (1,0,0) and up is (0,1,0).
        right = Vector3.Cross(Vector3.up, f);
        // Looking straight up or down makes the cross product vanish, so world right is used
        // instead.
        if (right.sqrMagnitude < 0.0001f) right = Vector3.right;
        right.Normalize();
        // Both inputs are unit length and perpendicular, so up is unit length without normalizing.
        up = Vector3.Cross(f, right);
    }

    /// <summary>The mod's data folder.</summary>
    public static string OpenFolderHint() => Dir;

    /// <summary>Open the mod's data folder. Falls back to a log line.</summary>
    public static void OpenFolder()
    {
        try
        {
            // The folder is created first so there is always something to open.
            Directory.CreateDirectory(Dir);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Dir, UseShellExecute = true
                });
        }
        catch (Exception e)
        {
            Log.Msg("Could not open the folder (" + e.Message + "). "
                + "It is here: " + Dir);
        }
    }


    /// <summary>
    /// Sectioned file: [section] lines under it; lines before any section go
    /// to firstSection. Section names come back lowercased and trimmed.
    /// </summary>
    public static Dictionary<string, List<string>> ReadSections(
        string path, string firstSection)
    {
        var d = new Dictionary<string, List<string>>();
        // The firstSection list exists even when the file is empty or starts with a header.
        string cur = firstSection; d[cur] = new List<string>();
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            // Lines are trimmed first, so an indented # still counts as a comment.
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[' && line[line.Length - 1] == ']')
            {
                // A header "[ Foo ]" becomes "foo". A repeated header appends to its existing
                // list.
                cur = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                if (!d.ContainsKey(cur)) d[cur] = new List<string>();
                continue;
            }
            d[cur].Add(line);
        }
        return d;
    }

    /// <summary>
    /// An existing file is never overwritten, and failures only produce a warning.
    /// </summary>
    public static void WriteIfMissing(string path, string content)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path)) File.WriteAllText(path, content);
        }
        catch (Exception e) { Warn("write " + path, e.Message); }
    }


}

/// <summary>Reflection reach into game types by member name.</summary>
internal static class Reflect
{
    /// <summary>
    /// Instance members of any visibility. Static members are not found.
    /// </summary>
    private const BindingFlags BF =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly Dictionary<string, System.Reflection.MemberInfo> _cache
        = new Dictionary<string, System.Reflection.MemberInfo>();

    private static System.Reflection.MemberInfo Find(Type t, string name)
    {
        // The result is cached even when null, so a missing member is not searched for again.
        string key = t.FullName + "." + name;
        if (_cache.TryGetValue(key, out var m)) return m;
        // A property wins over a field of the same name.
        m = t.GetProperty(name, BF) as System.Reflection.MemberInfo
            ?? t.GetField(name, BF);
        _cache[key] = m;
        return m;
    }

    /// <summary>
    /// Null for a null object, a missing member or any exception.
    /// </summary>
    public static object Get(object o, string name)
    {
        if (o == null) return null;
        try
        {
            var m = Find(o.GetType(), name);
            if (m is System.Reflection.PropertyInfo p) return p.GetValue(o);
            if (m is System.Reflection.FieldInfo f) return f.GetValue(o);
        }
        catch (Exception) { }
        return null;
    }

    public static bool Set(object o, string name, object value)
    {
        if (o == null) return false;
        try
        {
            var m = Find(o.GetType(), name);
            if (m is System.Reflection.PropertyInfo p && p.CanWrite)
            {
                // The value is converted to the member's type first, so an int 50 becomes 50f for
                // a float property. A failed conversion is caught and returns false.
                p.SetValue(o, Convert.ChangeType(value, p.PropertyType,
                    System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
            if (m is System.Reflection.FieldInfo f)
            {
                f.SetValue(o, Convert.ChangeType(value, f.FieldType,
                    System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    public static object Call(object o, string name, params object[] args)
    {
        if (o == null) return null;
        try
        {
            // The first method whose name and parameter count match is invoked, regardless of
            // parameter types. This lookup is not cached.
            foreach (var mi in o.GetType().GetMethods(BF))
            {
                if (mi.Name != name) continue;
                if (mi.GetParameters().Length != args.Length) continue;
                return mi.Invoke(o, args);
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// A boxed float, double or int is converted, so a double 0.5 gives 0.5f. Any other type or
    /// null gives the fallback.
    /// </summary>
    public static float Float(object o, string name, float fallback)
    {
        object v = Get(o, name);
        if (v is float f) return f;
        if (v is double d) return (float)d;
        if (v is int i) return i;
        return fallback;
    }
}
