using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Vitals;

/// <summary>
/// Your own health, read and written through the rig's health object by
/// member name. The max is read live too.
/// </summary>
internal static class PlayerVitals
{
    private static object Health()
    {
        // With no rig there is no health object, so every reader falls back.
        RigManager rig = Player.RigManager;
        return rig == null ? null : Reflect.Get(rig, "health");
    }
    /// <summary>Current health, or -1 with nothing to go by.</summary>
    public static float Cur()
    {
        object h = Health();
        return h == null ? -1f : Reflect.Float(h, "curr_Health", -1f);
    }
    public static float Max()
    {
        object h = Health();
        float m = h == null ? 100f : Reflect.Float(h, "max_Health", 100f);
        // A max at or below 0.01 reads as 100, so Frac never divides by zero or by a near-zero
        // max.
        return m <= 0.01f ? 100f : m;
    }
    public static void SetCur(float v)
    {
        object h = Health();
        if (h != null) Reflect.Set(h, "curr_Health", v);
    }
    public static void SetMax(float v)
    {
        object h = Health();
        if (h != null) Reflect.Set(h, "max_Health", v);
    }
    /// <summary>Health over its max, 0 to 1. Full when it cannot be read.</summary>
    public static float Frac()
    {
        float c = Cur();
        // A -1 from Cur means unreadable and shows as full.
        return c < 0f ? 1f : Mathf.Clamp01(c / Max());
    }
}

/// <summary>
/// Edges on the player's health and the active scene: damage, death,
/// respawn and level change. Checked at most once per frame, however many
/// callers update it, so each event fires once.
/// </summary>
internal static class Watch
{
    public static event Action<float> Damaged;
    public static event Action Died;
    public static event Action Respawned;
    public static event Action LevelChanged;

    private static float _prev = -1f, _levelAt;
    private static string _scene = "";
    private static int _lastFrame = -1;

    public static bool IsDead { get; private set; }
    public static int Lives { get; private set; }
    public static float LifeStart { get; private set; }
    public static float SinceLevel { get; private set; }

    public static void Update(float now)
    {
        // Several callers may update in one frame. Only the first call does any work, so each
        // event fires once.
        if (_lastFrame == Time.frameCount) return;
        _lastFrame = Time.frameCount;

        float c = PlayerVitals.Cur();
        if (c >= 0f)
        {
            // Drops under 0.001 count as float noise. On the killing frame Damaged fires before
            // Died.
            if (_prev >= 0f && c < _prev - 0.001f && Damaged != null)
                Damaged(_prev - c);
            // Needs a positive previous reading, so a rig first read at zero does not count as a
            // death.
            if (!IsDead && c <= 0.0001f && _prev > 0.0001f)
            {
                IsDead = true;
                if (Died != null) Died();
            }
            else if (IsDead && c > 0.01f)
            {
                // Respawn needs health above 0.01, higher than the death threshold, so a value
                // hovering near zero does not flip back and forth.
                IsDead = false;
                // Lives counts respawns from 0. LifeStart stays 0 until the first respawn.
                Lives++;
                LifeStart = now;
                if (Respawned != null) Respawned();
            }
            // Unreadable frames leave _prev alone, so the next readable frame compares across the
            // gap.
            _prev = c;
        }

        string s = "";
        try { s = SceneManager.GetActiveScene().name; } catch (Exception) { }
        if (s != _scene)
        {
            // The first scene seen only records its name and time. LevelChanged fires from the
            // second scene on.
            bool first = _scene.Length == 0;
            _scene = s; _levelAt = now;
            if (!first && LevelChanged != null) LevelChanged();
        }
        SinceLevel = now - _levelAt;
    }
}
