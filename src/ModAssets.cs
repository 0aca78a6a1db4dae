using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Vitals;

/// <summary>
/// Images from the data folder, so a mod's art is fixed by swapping a file.
/// The folder wins; the copy embedded in the mod is the fallback.
/// </summary>
internal static class ModAssets
{
    private static readonly Dictionary<string, Texture2D> _cache
        = new Dictionary<string, Texture2D>();

    private static Texture2D _white;
    public static Texture2D White
    {
        get
        {
            if (_white == null)
            {
                // Built lazily and rebuilt if Unity destroys it, since a destroyed texture
                // compares equal to null.
                _white = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                for (int x = 0; x < 2; x++)
                    for (int y = 0; y < 2; y++) _white.SetPixel(x, y, Color.white);
                _white.Apply(false);
            }
            return _white;
        }
    }

    private static byte[] Bytes(string file)
    {
        try
        {
            // The Images folder wins. The embedded copy is read only when no file is there.
            string p = Path.Combine(ModHelpers.Dir, "Images", file);
            if (File.Exists(p)) return File.ReadAllBytes(p);
            Assembly asm = Assembly.GetExecutingAssembly();
            // Uses the first resource whose name ends in "." plus file, or equals file. Gives null
            // when neither exists or reading throws.
            foreach (string n in asm.GetManifestResourceNames())
                if (n.EndsWith("." + file, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n, file, StringComparison.OrdinalIgnoreCase))
                    using (Stream s = asm.GetManifestResourceStream(n))
                    using (var ms = new MemoryStream())
                    { s.CopyTo(ms); return ms.ToArray(); }
        }
        catch (Exception e) { ModHelpers.Warn("art " + file, e.Message); }
        return null;
    }

    /// <summary>A texture by name, e.g. Tex("hud_font") for hud_font.png.</summary>
    public static Texture2D Tex(string name, bool repeat = false)
    {
        // A cached null is not a hit, so a missing or destroyed texture is looked up again on
        // every call. A repeating copy is cached apart, as its wrap mode differs.
        string key = repeat ? name + " (repeat)" : name;
        if (_cache.TryGetValue(key, out var hit) && hit != null) return hit;
        byte[] b = Bytes(name + ".png");
        if (b == null) { _cache[key] = null; return null; }
        // LoadImage replaces the 2x2 size with the image's own size.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // Bytes that fail to decode are cached as null and return null; the texture is destroyed.
        if (!ImageConversion.LoadImage(t, new Il2CppStructArray<byte>(b)))
        { UnityEngine.Object.Destroy(t); _cache[key] = null; return null; }
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
        _cache[key] = t;
        return t;
    }

    /// <summary>
    /// A text file from the data folder, or the embedded copy, written out
    /// to the folder when writeOut is set.
    /// </summary>
    public static string Text(string file, bool writeOut = true)
    {
        try
        {
            string p = Path.Combine(ModHelpers.Dir, file);
            // Text files sit in the data folder root, not in Images.
            if (File.Exists(p)) return File.ReadAllText(p);
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string n in asm.GetManifestResourceNames())
                if (n.EndsWith("." + file, StringComparison.OrdinalIgnoreCase))
                    using (Stream s = asm.GetManifestResourceStream(n))
                    using (var r = new StreamReader(s))
                    {
                        string txt = r.ReadToEnd();
                        // The embedded copy is written out only when no file exists, so later
                        // reads come from disk.
                        if (writeOut) ModHelpers.WriteIfMissing(p, txt);
                        return txt;
                    }
        }
        catch (Exception e) { ModHelpers.Warn("text " + file, e.Message); }
        // Empty when no file or resource is found or reading fails.
        return "";
    }

    /// <summary>Where a text file is, copying the template out on the first call.</summary>
    public static string TextPath(string file)
    {
        // Called only so the template gets written out.
        Text(file);
        return Path.Combine(ModHelpers.Dir, file);
    }

    /// <summary>A texture from a png file at the given path.</summary>
    public static Texture2D FromFile(string path)
    {
        try
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(t, new Il2CppStructArray<byte>(File.ReadAllBytes(path))))
            { UnityEngine.Object.Destroy(t); return null; }
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }
        catch (Exception e) { ModHelpers.Warn("png " + path, e.Message); return null; }
    }

    /// <summary>Every png in a sub folder of the data folder.</summary>
    public static List<Texture2D> Folder(string sub)
    {
        var l = new List<Texture2D>();
        try
        {
            string dir = Path.Combine(ModHelpers.Dir, sub);
            // Created so an empty folder exists for users to drop images into. An empty folder
            // gives an empty list.
            Directory.CreateDirectory(dir);
            // Directory.GetFiles gives no guaranteed order. Files that fail to load are skipped.
            foreach (string p in Directory.GetFiles(dir, "*.png"))
            {
                Texture2D t = FromFile(p);
                if (t != null) l.Add(t);
            }
        }
        catch (Exception e) { ModHelpers.Warn("folder " + sub, e.Message); }
        return l;
    }

    /// <summary>Nearest-filtered, for lettering that has to stay square.</summary>
    public static Texture2D PixelTex(string name, bool repeat = false)
    {
        Texture2D t = Tex(name, repeat);
        // This changes the cached texture that Tex shares, so later Tex calls for the same name
        // also get point filtering.
        if (t != null) t.filterMode = FilterMode.Point;
        return t;
    }
}
