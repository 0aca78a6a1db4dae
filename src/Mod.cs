/*
 * Draws a small player display for BONELAB and drives it all from OnLateUpdate once per frame. The
 * display has three parts: a panel of health, carried weight and speed bars; a grid of face
 * portraits made by an offscreen camera aimed at your head or at Fusion players' heads; and
 * one-line "thoughts" that type themselves out on the HUD. Each part can be drawn on the HUD, on a
 * wrist, or on both, through a Surf that maps the same panel units to either place. Settings are
 * MelonPreferences entries that BoneMenu options edit, and keyword and line lists come from text
 * files that are read at start and on "Reload". State is held in static fields shared across
 * frames. Slow work is throttled by timestamps: weight every 0.4 s, light every 0.4 s, scans every
 * 0.7 s, slot and light lists every 3 s, and face captures at a set rate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using FontStyles = Il2CppTMPro.FontStyles;

[assembly: MelonInfo(typeof(Vitals.Mod), "Vitals", "1.0.0", "Vitals")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace Vitals;

/// <summary>
/// MelonLoader calls OnInitializeMelon once and then OnLateUpdate every frame. All of the mod's
/// state is static, so it lives for the whole game session.
/// </summary>
public class Mod : MelonMod
{
    /// <summary>
    /// These entries are null until OnInitializeMelon creates them, so BuildMenu and every
    /// per-frame reader must run after that.
    /// </summary>
    static MelonPreferences_Entry<bool> On, ShowHp, ShowWt, ShowSp, KmH, WtDetail,
        FSelf, FFusion, FNames, FDist,
        TOn, TUseful, TNpc, TPlayers, TDark, ForceDark, TNotify;
    /// <summary>
    /// Enum settings are stored as ints and cast back when used. Skin and palette indexes are
    /// clamped before they index Skins or Pals, so an out-of-range saved value picks the nearest
    /// valid entry.
    /// </summary>
    static MelonPreferences_Entry<int> VPlace, VCorner, SkinPref, PalPref, FPlace, FCorner, FMax, FStyle, FResIdx, FCols, FSelfSrc;
    /// <summary>
    /// Menu options bound these to ranges, but values read from the preferences file are used as
    /// they are, except where a later line guards them. For example, CapKg and MaxSpd are floored
    /// at 0.1 before dividing, and FFps is floored at 1.
    /// </summary>
    static MelonPreferences_Entry<float> VSize, VWrist, VOpac, VOffX, VOffY, CapKg, MaxSpd,
        HudDist, FSize, FWrist, FOpac, FFps, FRange, FOffX, FOffY,
        TSize, TY, TSpeed, TCool, TDarkLevel, ItemRadius, NpcRadius, PlayerRadius;

    public override void OnInitializeMelon()
    {
        ModHelpers.Log = LoggerInstance;
        ModHelpers.ModName = "Vitals";
        // Each entry is saved under the identifier given as its first argument, and the second
        // argument is its default.
        var cat = MelonPreferences.CreateCategory("Vitals");
        On = cat.CreateEntry("On", true, "Vitals on");
        HudDist = cat.CreateEntry("HudDist", 1.0f, "HUD distance (m)");
        VPlace = cat.CreateEntry("VPlace", (int)Place.HudAndLeftWrist, "Panel: where");
        VCorner = cat.CreateEntry("VCorner", (int)Corner.BottomLeft, "Panel: HUD corner");
        SkinPref = cat.CreateEntry("Skin", (int)SkinSel.Auto, "Skin");
        PalPref = cat.CreateEntry("Palette", (int)PaletteSel.Cyber, "Palette (Candy / Pixel)");
        VSize = cat.CreateEntry("VSize", 11f, "Panel size on the HUD (degrees)");
        VWrist = cat.CreateEntry("VWrist", 0.15f, "Panel size on the wrist (m)");
        VOpac = cat.CreateEntry("VOpac", 0.95f, "Panel opacity");
        VOffX = cat.CreateEntry("VOffX", 0f, "Panel nudge left/right (deg)");
        VOffY = cat.CreateEntry("VOffY", 0f, "Panel nudge up/down (deg)");
        ShowHp = cat.CreateEntry("ShowHp", true, "Health bar");
        ShowWt = cat.CreateEntry("ShowWt", true, "Weight bar");
        ShowSp = cat.CreateEntry("ShowSp", true, "Speed bar");
        KmH = cat.CreateEntry("KmH", false, "Speed in km/h");
        MaxSpd = cat.CreateEntry("MaxSpd", 10f, "Speed that fills the bar (m/s)");
        CapKg = cat.CreateEntry("CapKg", 30f, "Carry limit that fills the weight bar (kg)");
        WtDetail = cat.CreateEntry("WtDetail", true, "Show what you are carrying");
        FPlace = cat.CreateEntry("FPlace", (int)Place.HudAndLeftWrist, "Faces: where");
        FCorner = cat.CreateEntry("FCorner", (int)Corner.BottomRight, "Faces: HUD corner");
        FSelf = cat.CreateEntry("FSelf", true, "Show my own face");
        FFusion = cat.CreateEntry("FFusion", true, "Show Fusion players' faces");
        FMax = cat.CreateEntry("FMax", 6, "Most faces shown");
        FStyle = cat.CreateEntry("FStyle", (int)FaceStyle.Auto, "Face style");
        // Read as 0 -> 64 px, 1 -> 96 px, and anything else -> 128 px. Values at or below 0 give
        // 64.
        FResIdx = cat.CreateEntry("FRes", 1, "Face resolution (0=64 1=96 2=128)");
        FFps = cat.CreateEntry("FFps", 10f, "Face updates per second (all faces together)");
        FCols = cat.CreateEntry("FCols", 3, "Faces per row");
        FSize = cat.CreateEntry("FSize", 6f, "Face size on the HUD (degrees)");
        FWrist = cat.CreateEntry("FWrist", 0.06f, "Face size on the wrist (m)");
        FOpac = cat.CreateEntry("FOpac", 0.95f, "Face opacity");
        // UpdateFaceList applies the range only when the value is above 0.5, so 0 means no limit.
        FRange = cat.CreateEntry("FRange", 0f, "Only players closer than (m, 0 = any)");
        FNames = cat.CreateEntry("FNames", true, "Usernames above faces");
        FDist = cat.CreateEntry("FDist", true, "Distance under faces");
        FSelfSrc = cat.CreateEntry("FSelfSrc", (int)SelfSource.Camera, "My face comes from");
        FOffX = cat.CreateEntry("FOffX", 0f, "Faces nudge left/right (deg)");
        FOffY = cat.CreateEntry("FOffY", 0f, "Faces nudge up/down (deg)");
        TOn = cat.CreateEntry("TOn", true, "Thoughts");
        TSize = cat.CreateEntry("TSize", 1.4f, "Thought text size (degrees)");
        TY = cat.CreateEntry("TY", -13f, "Thought height (degrees, negative = below centre)");
        TSpeed = cat.CreateEntry("TSpeed", 22f, "Typing speed (letters per second)");
        TCool = cat.CreateEntry("TCool", 9f, "Minimum seconds between thoughts");
        TUseful = cat.CreateEntry("TUseful", true, "Thoughts about useful objects");
        TNpc = cat.CreateEntry("TNpc", true, "Thoughts about NPCs");
        TPlayers = cat.CreateEntry("TPlayers", true, "Thoughts about other players");
        TDark = cat.CreateEntry("TDark", true, "Fear in the dark");
        TNotify = cat.CreateEntry("TNotify", false, "Also send thoughts as notifications");
        TDarkLevel = cat.CreateEntry("TDarkLevel", 0.18f, "How dark is 'dark'");
        ItemRadius = cat.CreateEntry("ItemRadius", 7f, "Useful object range (m)");
        NpcRadius = cat.CreateEntry("NpcRadius", 14f, "NPC range (m)");
        PlayerRadius = cat.CreateEntry("PlayerRadius", 12f, "Player range (m)");
        // When on, Thoughts sets the brightness to 0 instead of measuring it.
        ForceDark = cat.CreateEntry("ForceDark", false, "TEST: always dark");

        // The files are loaded before the menu is built. A failure is only logged, and the lists
        // keep whatever they held before.
        LoadThoughts();
        // On a level change this clears the per-object cooldowns, the fear level, the shown text
        // and the dark timer. Setting _nextLights to 0 makes Measure search for Light objects
        // again on its next call.
        Watch.LevelChanged += () => { _seen.Clear(); _fear = 0; _cur = ""; _darkSince = -1; _lights = Array.Empty<Light>(); _nextLights = 0; };
        BuildMenu();
        LoggerInstance.Msg("Vitals ready (BoneMenu > Vitals)");
    }

    /// <summary>
    /// Maps a section name to its lines. Say looks sections up by name, such as "danger", "dark",
    /// "relief" or "heavy", and a missing section means no thought.
    /// </summary>
    static Dictionary<string, List<string>> _thoughts = new Dictionary<string, List<string>>();
    /// <summary>
    /// Keyword lists are lowercased once here, and Scan compares them by substring against
    /// lowercased object names.
    /// </summary>
    static List<string> _useful = new List<string>();
    static List<string> _hostile = new List<string>();
    static List<string> _friendly = new List<string>();

    /// <summary>
    /// If any file throws, the rest of the try is skipped, so lists assigned later in the block
    /// keep their previous values.
    /// </summary>
    static void LoadThoughts()
    {
        try
        {
            _thoughts = ModHelpers.ReadSections(ModAssets.TextPath("thoughts.txt"), "idle");
            var it = ModHelpers.ReadSections(ModAssets.TextPath("items.txt"), "useful");
            // A file without the expected section yields an empty list, so that kind of thought
            // simply never matches.
            _useful = it.ContainsKey("useful") ? Lower(it["useful"]) : new List<string>();
            var np = ModHelpers.ReadSections(ModAssets.TextPath("npcs.txt"), "hostile");
            _hostile = np.ContainsKey("hostile") ? Lower(np["hostile"]) : new List<string>();
            _friendly = np.ContainsKey("friendly") ? Lower(np["friendly"]) : new List<string>();
            // The first line that is not blank and does not start with '#' becomes the self face's
            // name. If no such line exists, _myName keeps its previous value, which starts as
            // "YOU".
            foreach (var line in ModAssets.Text("myname.txt", true).Split('\n'))
            {
                var t = line.Trim();
                if (t.Length > 0 && t[0] != '#') { _myName = t; break; }
            }
        }
        catch (Exception ex) { ModHelpers.Warn("thoughts", ex.Message); }
    }

    /// <summary>
    /// Returns a new list, and the input list is left unchanged.
    /// </summary>
    static List<string> Lower(List<string> l)
    {
        var r = new List<string>();
        foreach (var s in l) r.Add(s.ToLowerInvariant());
        return r;
    }

    static void BuildMenu()
    {
        // Each option below is bound to a preference entry, so a change made in the menu is a
        // change to the saved setting.
        var root = MenuBuilder.Root("Vitals", new Color(0.5f, 1f, 0.7f));
        MenuBuilder.BoolOption(root, "Vitals on", On);
        var v = MenuBuilder.Sub(root, "Vitals panel (HP / weight / speed)", new Color(1f, 0.5f, 0.5f));
        MenuBuilder.EnumOption<Place>(v, "Where it shows", VPlace);
        MenuBuilder.EnumOption<Corner>(v, "HUD corner", VCorner);
        MenuBuilder.EnumOption<SkinSel>(v, "Skin", SkinPref);
        MenuBuilder.EnumOption<PaletteSel>(v, "Palette (Candy / Pixel)", PalPref);
        MenuBuilder.BoolOption(v, "Health bar", ShowHp);
        MenuBuilder.BoolOption(v, "Weight bar", ShowWt);
        MenuBuilder.BoolOption(v, "Speed bar", ShowSp);
        MenuBuilder.BoolOption(v, "Show what you are carrying", WtDetail);
        MenuBuilder.FloatOption(v, "Carry limit (kg)", CapKg, 2.5f, 2.5f, 200);
        MenuBuilder.FloatOption(v, "Speed that fills the bar (m/s)", MaxSpd, 1, 3, 30);
        MenuBuilder.BoolOption(v, "Speed in km/h", KmH);
        MenuBuilder.FloatOption(v, "Size on HUD (deg)", VSize, 0.5f, 4, 30);
        MenuBuilder.FloatOption(v, "Size on wrist (m)", VWrist, 0.01f, 0.05f, 0.4f);
        MenuBuilder.FloatOption(v, "Opacity", VOpac, 0.05f, 0.2f, 1);
        MenuBuilder.FloatOption(v, "Nudge left/right (deg)", VOffX, 1, -30, 30);
        MenuBuilder.FloatOption(v, "Nudge up/down (deg)", VOffY, 1, -30, 30);

        var f = MenuBuilder.Sub(root, "Faces (avatar screenshots)", new Color(0.5f, 0.8f, 1f));
        MenuBuilder.EnumOption<Place>(f, "Where they show", FPlace);
        MenuBuilder.EnumOption<Corner>(f, "HUD corner", FCorner);
        MenuBuilder.BoolOption(f, "Show my own face", FSelf);
        MenuBuilder.EnumOption<SelfSource>(f, "My face comes from", FSelfSrc);
        MenuBuilder.BoolOption(f, "Show Fusion players' faces", FFusion);
        MenuBuilder.IntOption(f, "Most faces shown", FMax, 1, 1, 12);
        MenuBuilder.IntOption(f, "Faces per row", FCols, 1, 1, 6);
        MenuBuilder.EnumOption<FaceStyle>(f, "Style", FStyle);
        MenuBuilder.IntOption(f, "Resolution (0=64 1=96 2=128)", FResIdx, 1, 0, 2);
        MenuBuilder.FloatOption(f, "Updates per second", FFps, 1, 2, 40);
        MenuBuilder.BoolOption(f, "Usernames above faces", FNames);
        MenuBuilder.BoolOption(f, "Distance under faces", FDist);
        MenuBuilder.FloatOption(f, "Only players closer than (m, 0 = any)", FRange, 5, 0, 300);
        MenuBuilder.FloatOption(f, "Size on HUD (deg)", FSize, 0.5f, 2, 20);
        MenuBuilder.FloatOption(f, "Size on wrist (m)", FWrist, 0.005f, 0.02f, 0.2f);
        MenuBuilder.FloatOption(f, "Opacity", FOpac, 0.05f, 0.2f, 1);
        MenuBuilder.FloatOption(f, "Nudge left/right (deg)", FOffX, 1, -30, 30);
        MenuBuilder.FloatOption(f, "Nudge up/down (deg)", FOffY, 1, -30, 30);

        var t = MenuBuilder.Sub(root, "Thoughts", new Color(0.8f, 0.7f, 1f));
        MenuBuilder.BoolOption(t, "Thoughts on", TOn);
        MenuBuilder.BoolOption(t, "Useful objects nearby", TUseful);
        MenuBuilder.BoolOption(t, "NPCs (danger / peace)", TNpc);
        MenuBuilder.BoolOption(t, "Other players", TPlayers);
        MenuBuilder.BoolOption(t, "Fear in the dark", TDark);
        MenuBuilder.FloatOption(t, "How dark is 'dark'", TDarkLevel, 0.01f, 0.02f, 0.8f);
        MenuBuilder.FloatOption(t, "Typing speed", TSpeed, 2, 4, 60);
        MenuBuilder.FloatOption(t, "Seconds between thoughts", TCool, 1, 2, 60);
        MenuBuilder.FloatOption(t, "Text size", TSize, 0.1f, 0.6f, 4);
        MenuBuilder.FloatOption(t, "Text height", TY, 1, -30, 20);
        MenuBuilder.FloatOption(t, "Useful object range (m)", ItemRadius, 1, 2, 25);
        MenuBuilder.FloatOption(t, "NPC range (m)", NpcRadius, 1, 3, 40);
        MenuBuilder.FloatOption(t, "Player range (m)", PlayerRadius, 1, 3, 60);
        MenuBuilder.BoolOption(t, "Also send as notifications", TNotify);
        MenuBuilder.BoolOption(t, "TEST: always dark", ForceDark);
        MenuBuilder.FunctionOption(t, "Open thoughts / items / npcs files", Color.yellow, () =>
        {
            // The four return values are discarded, and only the calls themselves matter before
            // the folder opens.
            ModAssets.TextPath("thoughts.txt"); ModAssets.TextPath("items.txt"); ModAssets.TextPath("npcs.txt"); ModAssets.TextPath("myname.txt");
            ModHelpers.OpenFolder();
        });
        MenuBuilder.FunctionOption(t, "Reload the files", Color.gray, LoadThoughts);
        // Raises fear to at least 0.8 and forces a "scared" line with scared=true. Because fear is
        // then above 0.35, Mangle scrambles some letters.
        MenuBuilder.FunctionOption(t, "Test: think something scary", Color.red, () => { _fear = Mathf.Max(_fear, 0.8f); Say("scared", true, Color.white, true); });

        var d = MenuBuilder.Sub(root, "Debug", Color.gray);
        MenuBuilder.FloatOption(d, "HUD distance (m)", HudDist, 0.1f, 0.5f, 3);
        MenuBuilder.FunctionOption(d, "Log what I am carrying", Color.white, LogCarry);
        MenuBuilder.FunctionOption(d, "Log what is nearby (NPC names)", Color.white, LogNearby);
        MenuBuilder.FunctionOption(d, "Log the light sensor", Color.white, LogLight);
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in both the HUD and the logs, whatever the
    /// system locale.
    /// </summary>
    static string Fmt(float v, string f) => v.ToString(f, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null when there is no physics rig or reading it throws. UpdateSpeed then falls back
    /// to the head's movement.
    /// </summary>
    static Rigidbody Pelvis()
    {
        try { var r = Player.PhysicsRig; return r == null ? null : r.torso.rbPelvis; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// True when t lies under the player's RigManager. Weight, scan and nearby-logging code use it
    /// to skip the player's own body parts. Any exception counts as "not mine".
    /// </summary>
    static bool IsMine(Transform t)
    {
        try { Transform rm = Player.RigManager == null ? null : Player.RigManager.transform; return rm != null && t.IsChildOf(rm); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// These two game types are found by name through reflection and cached, and Il2CppType.From
    /// turns them into component types later.
    /// </summary>
    static Type _tSlot, _tBrain;
    static bool _typesTried;
    /// <summary>
    /// _typesTried is set before searching, so a failed search is never repeated. If _tSlot stays
    /// null, holstered weight reads 0, and if _tBrain stays null, every NPC counts as alive.
    /// </summary>
    static void FindTypes()
    {
        if (_typesTried) return;
        _typesTried = true;
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
        {
            var an = a.GetName().Name;
            // Only Il2Cpp-prefixed assemblies and Assembly-CSharp are searched.
            if (!an.StartsWith("Il2Cpp") && an != "Assembly-CSharp") continue;
            Type[] ts;
            // When some types fail to load, the partial array is used instead, and its null
            // entries are skipped below.
            try { ts = a.GetTypes(); } catch (ReflectionTypeLoadException rl) { ts = rl.Types; } catch (Exception) { continue; }
            foreach (var t in ts)
            {
                if (t == null) continue;
                if (_tSlot == null && t.Name == "InventorySlotReceiver") _tSlot = t;
                if (_tBrain == null && t.Name == "AIBrain") _tBrain = t;
            }
            // Stops searching once both types are known.
            if (_tSlot != null && _tBrain != null) break;
        }
    }

    // --- how fast am I moving ------------------------------------------------
    static float _speed;
    /// <summary>
    /// Holds the previous head position for the fallback speed, which needs two frames before it
    /// gives a value.
    /// </summary>
    static Vector3 _lastHead;
    static bool _hasLast;
    /// <summary>
    /// -1 stands for "no sample", which happens with no pelvis on the first frame. The smoothing
    /// factor 1 - exp(-8*dt) does not depend on frame rate. At 90 fps it is about 0.085 per frame,
    /// and after 0.25 s about 86% of a speed change shows.
    /// </summary>
    static void UpdateSpeed(Transform head, float dt)
    {
        float v = -1;
        var rb = Pelvis();
        if (rb != null) v = rb.velocity.magnitude;
        else if (_hasLast) v = (head.position - _lastHead).magnitude / dt;
        // The head position is stored every frame, even when the pelvis gives the speed, so the
        // fallback never spans a stale gap.
        _lastHead = head.position; _hasLast = true;
        if (v >= 0) _speed = Mathf.Lerp(_speed, v, 1f - Mathf.Exp(-8f * dt));
    }

    // --- how heavy am I carrying ---------------------------------------------
    // Two sources of weight:
    //   - what is in your hands right now
    //   - what you are carrying strapped to yourself (back, belt, thigh...)
    static float _kg, _heldL, _heldR, _slotKg;
    /// <summary>
    /// These hold the unscaled times at which weight is next recomputed (every 0.4 s) and the slot
    /// component list is next rebuilt (every 3 s).
    /// </summary>
    static float _nextWeight, _nextSlots;
    static string _nameL = "", _nameR = "", _slotNames = "";
    /// <summary>
    /// Slot components found under the rig. The list is reused between rebuilds, so slots added in
    /// between count only after the next 3 s refresh.
    /// </summary>
    static readonly List<Component> _slots = new List<Component>();

    /// <summary>
    /// Cuts the name at the first '(' or '[' past index 0, trims it, and keeps at most 14
    /// characters. For example, "Pistol (Clone)" becomes "Pistol". A name that starts with '(' is
    /// kept whole.
    /// </summary>
    static string Clean(string n)
    {
        if (n == null) return "";
        int i = n.IndexOf('('); if (i > 0) n = n.Substring(0, i);
        i = n.IndexOf('['); if (i > 0) n = n.Substring(0, i);
        n = n.Trim();
        return n.Length > 14 ? n.Substring(0, 14) : n;
    }

    /// <summary>
    /// Finds the held object first through the hand's m_CurrentAttachedGO member, then through
    /// BoneLib's GetObjectInHand looked up by reflection. The mass comes from the nearest Rigidbody
    /// on the object or its parents, or else in its children. It returns 0 with an empty name when
    /// nothing is held or anything throws.
    /// </summary>
    static float HeldMass(object hand, out string name)
    {
        name = "";
        if (hand == null) return 0;
        try
        {
            GameObject go = Reflect.Get(hand, "m_CurrentAttachedGO") as GameObject;
            if (go == null)
            {
                // The method is looked up by reflection, so when it is absent gm is null and the
                // hand reads as empty.
                var gm = typeof(BoneLib.Player).GetMethod("GetObjectInHand", BindingFlags.Public | BindingFlags.Static);
                if (gm != null) go = gm.Invoke(null, new object[] { hand }) as GameObject;
            }
            if (go == null) return 0;
            var rb = go.GetComponentInParent<Rigidbody>();
            if (rb == null) rb = go.GetComponentInChildren<Rigidbody>();
            if (rb == null || IsMine(rb.transform)) return 0;   // my own head, not an object
            name = Clean(rb.gameObject.name);
            return rb.mass;
        }
        catch (Exception) { }
        return 0;
    }

    /// <summary>
    /// Sums the Rigidbody masses of items sitting in inventory slots and joins their cleaned names
    /// with ", ". An exception is logged, and the sum gathered so far is returned.
    /// </summary>
    static float SlotMass(out string names)
    {
        names = "";
        float kg = 0;
        try
        {
            FindTypes();
            float now = Time.unscaledTime;
            if (_tSlot != null && now >= _nextSlots)
            {
                _nextSlots = now + 3f;
                _slots.Clear();
                // The true argument also collects slots on inactive objects.
                var arr = Player.RigManager.GetComponentsInChildren(Il2CppType.From(_tSlot), true);
                for (int i = 0; i < arr.Length; i++) { var c = arr[i]; if (c != null) _slots.Add(c); }
            }
            foreach (var slot in _slots)
            {
                if (slot == null) continue;
                Component host = null;
                // The first of these member names that gives a Component or a GameObject is taken
                // as the slotted item.
                foreach (var prop in new[] { "_weaponHost", "weaponHost", "_slottedWeapon", "slottedWeapon", "SlottedWeapon" })
                {
                    object o = Reflect.Get(slot, prop);
                    host = o as Component;
                    if (host != null) break;
                    var g = o as GameObject;
                    if (g != null) { host = g.transform; break; }
                }
                if (host == null) continue;
                var rb = host.GetComponentInParent<Rigidbody>();
                if (rb == null) rb = host.GetComponentInChildren<Rigidbody>();
                // Skipping the player's own rig here keeps body parts that sit under a slot out of
                // the total.
                if (rb == null || IsMine(rb.transform)) continue;
                kg += rb.mass;
                names += (names.Length > 0 ? ", " : "") + Clean(rb.gameObject.name);
            }
        }
        catch (Exception ex) { ModHelpers.Warn("slots", ex.Message); }
        return kg;
    }

    /// <summary>
    /// Runs at most every 0.4 s. With no hands, the masses are zeroed but the last names are kept.
    /// </summary>
    static void UpdateWeight(float now)
    {
        if (now < _nextWeight) return;
        _nextWeight = now + 0.4f;
        if (!Player.HandsExist) { _slotKg = _heldR = _heldL = _kg = 0; return; }
        _heldL = HeldMass(Player.LeftHand, out _nameL);
        _heldR = HeldMass(Player.RightHand, out _nameR);
        _slotKg = SlotMass(out _slotNames);
        // The total that the weight bar, its warning blink and the "heavy" thought all use.
        _kg = _heldL + _heldR + _slotKg;
    }

    static void LogCarry()
    {
        // Zeroing both timers forces the weight and the slot list to refresh right now instead of
        // waiting up to 3 s.
        _nextWeight = 0; _nextSlots = 0; UpdateWeight(Time.unscaledTime); FindTypes();
        ModHelpers.Log.Msg("Carrying " + Fmt(_kg, "0.0") + " kg: left hand " + Fmt(_heldL, "0.0") + " (" + _nameL +
            "), right hand " + Fmt(_heldR, "0.0") + " (" + _nameR + "), holstered " + Fmt(_slotKg, "0.0") + " (" + _slotNames + ").");
        ModHelpers.Log.Msg("Inventory slot type found: " + (_tSlot != null) + " (" + _slots.Count + " slots). If everything reads 0 while you hold something, tell me.");
    }

    // --- where the panels go --------------------------------------------------
    // corner as az/el: right = +, up = +
    static void Anchor(Corner c, out float az, out float el, out float gx, out float gy)
    {
        // az and el are the HUD angles of the corner in degrees, with right and up positive. gx
        // and gy point from that corner toward the centre of the view, so the face grid grows
        // inward. For example, BottomLeft is at (-27, -17) and steps +x and +y. The centre corners
        // use gx = 0, which centres each row. Any other value falls to bottom-left.
        switch (c)
        {
            case Corner.BottomRight: az = 27; el = -17; gx = -1; gy = 1; return;
            case Corner.TopLeft: az = -27; el = 17; gx = 1; gy = -1; return;
            case Corner.TopRight: az = 27; el = 17; gx = -1; gy = -1; return;
            case Corner.BottomCenter: az = 0; el = -23; gx = 0; gy = 1; return;
            case Corner.TopCenter: az = 0; el = 21; gx = 0; gy = -1; return;
            default: az = -27; el = -17; gx = 1; gy = 1; return;   // bottom left
        }
    }

    /// <summary>
    /// Draws in panel units onto one target. On the HUD, an (x, y) point becomes the angles Az +
    /// x*Degrees and El + y*Degrees. On the wrist, it becomes a world point Origin + x*Metres along
    /// Rot's right and y*Metres along Rot's up. The same layout code therefore fits both targets.
    /// </summary>
    sealed class Surf
    {
        public bool Wrist;
        public Vector3 Origin;  // wrist origin
        public Quaternion Rot;
        public float Metres;    // metres per panel unit on the wrist
        public float Degrees;   // hud degrees per panel unit
        public float Az, El;

        /// <summary>
        /// A null texture draws nothing. On the HUD, the height is h*Degrees and the width is
        /// passed as the aspect w/h, with h floored to avoid dividing by zero. The order values
        /// used in this file rise from background to foreground.
        /// </summary>
        public void Img(Texture t, float x, float y, float w, float h, Color c, int order)
        {
            if (t == null) return;
            if (Wrist)
            {
                var right = Rot * Vector3.right; var up = Rot * Vector3.up;
                DrawKit.WorldThru.Draw(t, Origin + right * (x * Metres) + up * (y * Metres), Rot, w * Metres, h * Metres, c, 1, 1, order);
            }
            else DrawKit.HudImg(t, Az + x * Degrees, El + y * Degrees, Degrees * h, c, 0f, w / Mathf.Max(0.0001f, h), order);
        }
        /// <summary>
        /// Draws nothing for a null or empty string. The text height maps the same way as an image
        /// height.
        /// </summary>
        public void Txt(string s, float x, float y, float h, Color c, int order, bool left = false, FontStyles st = FontStyles.Bold)
        {
            if (string.IsNullOrEmpty(s)) return;
            if (Wrist)
            {
                var right = Rot * Vector3.right; var up = Rot * Vector3.up;
                DrawKit.WorldTxtThru.Draw(s, Origin + right * (x * Metres) + up * (y * Metres), Rot, h * Metres, c, 0f, st, null, left, order);
            }
            else DrawKit.HudText(s, Az + x * Degrees, El + y * Degrees, Degrees * h, c, 0f, null, st, 0f, left, order);
        }
    }

    /// <summary>
    /// Returns zero to three surfaces for one element: a HUD one and/or one per chosen wrist. gx
    /// and gy are always filled from the corner, even when no HUD surface is made.
    /// </summary>
    static List<Surf> MakeSurfs(Place place, Corner corner, float hudDeg, float wristM,
        float offx, float offy, float lift, Transform head, out float gx, out float gy)
    {
        var list = new List<Surf>();
        Anchor(corner, out float az, out float el, out gx, out gy);
        bool hud = place == Place.Hud || place == Place.HudAndLeftWrist || place == Place.HudAndRightWrist;
        bool lw = place == Place.LeftWrist || place == Place.HudAndLeftWrist;
        bool rw = place == Place.RightWrist || place == Place.HudAndRightWrist;
        if (hud) list.Add(new Surf { Wrist = false, Degrees = hudDeg, Az = az + offx, El = el + offy });
        for (int sd = 0; sd < 2; sd++)
        {
            bool want = sd == 0 ? lw : rw;
            if (!want) continue;
            // Wrist surfaces need hands, but a HUD surface is still made without them.
            if (!Player.HandsExist) continue;
            var hand = sd == 0 ? Player.LeftHand.transform : Player.RightHand.transform;
            var toward = (head.position - hand.position).normalized;
            // Places the wrist panel 6 cm from the hand toward the head and raises it 9 cm plus
            // lift * size. For example, the vitals panel with a 0.15 m size and lift 0.31 sits
            // 0.09 + 0.0465 = 0.1365 m above.
            var center = hand.position + toward * 0.06f + Vector3.up * (0.09f + lift * wristM);
            // Turned to face the head, so the panel reads from the player's viewpoint.
            list.Add(new Surf { Wrist = true, Origin = center, Rot = ModHelpers.Face(head.position, center, 0f), Metres = wristM });
        }
        return list;
    }

    static Color FillCol(SkinDef sk, int row, float frac, float now)
    {
        // Palette skins take rows 0, 1 and 2 from palette indexes 1, 2 and 3, and other skins use
        // their own Fill colours.
        var c = sk.UsePal ? Pals[Mathf.Clamp(PalPref.Value, 0, Pals.Length - 1)][row == 0 ? 1 : row == 1 ? 2 : 3] : sk.Fill[row];
        // (now % 0.8) < 0.4 is true for half of each 0.8 s cycle. Below 25% health the bar flashes
        // red on that half.
        if (row == 0 && frac < 0.25f && (now % 0.8f) < 0.4f) c = Color.Lerp(c, new Color(1f, 0.1f, 0.1f), 0.85f);
        // Weight above the carry limit flashes the same way, and this is checked against _kg, not
        // frac.
        if (row == 1 && _kg > CapKg.Value && (now % 0.8f) < 0.4f) c = Color.Lerp(c, new Color(1f, 0.15f, 0.1f), 0.85f);
        return c;
    }

    /// <summary>
    /// Draws one bar row: an icon at the left, a dark track, the fill, the frame on top, and the
    /// value at the right. The fill area starts 6% inside the frame's left edge and spans 88% of
    /// the frame's width. With the frame at 0.03 and a width of 0.52, the fill starts at -0.1988
    /// and spans 0.4576.
    /// </summary>
    static void Row(Surf s, SkinDef sk, int row, float y, float frac, string val, float op, float now)
    {
        string[] ids = { "hp", "wt", "sp" };
        string id = sk.Id;
        var fill = FillCol(sk, row, frac, now);
        Color frame = sk.UsePal ? Color.Lerp(Color.white, fill, 0.75f) : sk.Frame;
        Color ic = sk.UsePal ? fill : sk.Frame;
        frame.a = op; ic.a = op;
        Color white = new Color(1, 1, 1, op);
        float bx = 0.03f, bw0 = 0.52f, bh = 0.12f;   // centre, width and height of the bar frame

        s.Img(ModAssets.Tex("v_" + id + "_ico_" + ids[row]), -0.405f, y, 0.16f, 0.16f, ic, 4);
        s.Img(ModAssets.Tex("v_" + id + "_back"), bx, y, bw0, bh, white, 1);   // dark track inside the frame
        float x0 = bx - bw0 * 0.5f + bw0 * 0.06f;        // left edge of the fill
        float w = bw0 * 0.88f, h = bh * 0.48f;
        // frac may arrive above 1, for example when overweight, so it is clamped here. The value
        // text still shows the real number.
        frac = Mathf.Clamp01(frac);
        Color fc = new Color(fill.r, fill.g, fill.b, op);
        if (sk.Seg)
        {
            int n = sk.Segs; float seg = w / n;
            var st = ModAssets.Tex("v_" + id + "_seg");
            for (int i = 0; i < n; i++)
            {
                // Segment i gets the part of frac*n that falls beyond i. With 16 segments and frac
                // 0.5, segments 0 to 7 are full and the loop stops at i = 8.
                float f = Mathf.Clamp01(frac * n - i);
                if (f <= 0f) break;
                // A part-filled segment is drawn dimmer, with alpha op*(0.35 + 0.65*f), so the
                // last segment shows progress.
                s.Img(st, x0 + seg * (i + 0.5f), y, seg * 0.8f, h, new Color(fc.r, fc.g, fc.b, op * (0.35f + 0.65f * f)), 2);
            }
        }
        else if (frac > 0.004f)
        {
            float bw = w * frac;
            s.Img(ModAssets.Tex("v_" + id + "_fill"), x0 + bw / 2f, y, bw, h, fc, 2);
        }
        s.Img(ModAssets.Tex("v_" + id + "_bar"), bx, y, bw0, bh, frame, 3);    // frame over the fill
        // the value, right of the frame
        Color tc = sk.Text; tc.a = op;
        s.Txt(val, 0.405f, y, 0.062f, tc, 5);
    }

    /// <summary>
    /// Stacks the enabled rows, centred on y = 0, over a background panel. With no rows enabled,
    /// nothing is drawn, not even the panel.
    /// </summary>
    static void DrawVitals(Surf s, float now)
    {
        var sk = Skins[Mathf.Clamp(SkinPref.Value, 0, Skins.Length - 1)];
        float op = VOpac.Value;
        var rows = new List<int>();
        if (ShowHp.Value) rows.Add(0);
        if (ShowWt.Value) rows.Add(1);
        if (ShowSp.Value) rows.Add(2);
        if (rows.Count == 0) return;

        Color body = sk.UsePal ? Color.Lerp(Color.white, Pals[Mathf.Clamp(PalPref.Value, 0, Pals.Length - 1)][2], 0.7f) : sk.Frame;
        body.a = op;
        s.Img(ModAssets.Tex("v_" + sk.Id + "_panel"), 0f, 0f, 1f, 0.625f, body, 0);
        float rowH = 0.19f;
        // For 3 rows, top = 0.19, so the rows sit at 0.19, 0 and -0.19. For 1 row, the row sits at
        // 0.
        float top = (rows.Count - 1) * rowH * 0.5f;
        for (int r = 0; r < rows.Count; r++)
        {
            int row = rows[r];
            float y = top - r * rowH;
            float frac; string val;
            if (row == 0)
            {
                float c = PlayerVitals.Cur(), m = PlayerVitals.Max();
                // A negative current health is shown as a full bar at 100%.
                frac = c < 0 ? 1 : Mathf.Clamp01(c / m);
                val = Mathf.RoundToInt(frac * 100).ToString(CultureInfo.InvariantCulture) + "%";
            }
            else if (row == 1)
            {
                frac = _kg / Mathf.Max(0.1f, CapKg.Value);
                val = Fmt(_kg, _kg < 10 ? "0.0" : "0") + "kg";
            }
            else
            {
                // m/s times 3.6 gives km/h. The bar fraction always uses m/s against MaxSpd, so
                // changing units does not change the bar.
                float shown = KmH.Value ? _speed * 3.6f : _speed;
                frac = _speed / Mathf.Max(0.1f, MaxSpd.Value);
                // One decimal is shown below 10 and none from 10 up. For example, 4.25 m/s shows
                // as "4.3m/s", and 15.3 km/h as "15km/h".
                val = Fmt(shown, shown < 10 ? "0.0" : "0") + (KmH.Value ? "km/h" : "m/s");
            }
            Row(s, sk, row, y, frac, val, op, now);
        }

        // This detail line shows only while the weight bar is shown.
        if (WtDetail.Value && ShowWt.Value)
        {
            string det = "L " + (_heldL > 0.01f ? _nameL + " " + Fmt(_heldL, "0.0") : "-")
                + "   R " + (_heldR > 0.01f ? _nameR + " " + Fmt(_heldR, "0.0") : "-")
                + "   Holster " + Fmt(_slotKg, "0.0");
            Color dc = sk.Text; dc.a = op * 0.85f;
            s.Txt(det, 0f, -0.37f, 0.045f, dc, 5, false, FontStyles.Bold);
        }
    }

    // --- faces: a small camera re-rendering your (and your friends') avatar ---
    class Face
    {
        /// <summary>
        /// Key is "self" or "p" plus the Fusion small id, and it is also the key into _faces.
        /// </summary>
        public string Key, Name;
        public Transform Head;     // their head, or yours
        public bool Self;
        public bool Empty;         // the screenshot is blank
        public Texture2D Tex;
        /// <summary>
        /// Starts at -99 so a new face looks oldest and StepCapture captures it first.
        /// </summary>
        public float Last = -99f;
        public float Dist;
        public int Res;
    }

    /// <summary>
    /// Faces persist here by key so their textures survive between frames, while _faceList holds
    /// this frame's ordered selection.
    /// </summary>
    static readonly Dictionary<string, Face> _faces = new Dictionary<string, Face>();
    static readonly List<Face> _faceList = new List<Face>();
    /// <summary>
    /// One camera, render texture and readback texture are shared by every face, and _camRes is 0
    /// when there are none.
    /// </summary>
    static Camera _cam;
    static RenderTexture _rt;
    static Texture2D _readTex;
    static int _camRes;
    static float _lastCap;

    sealed class SkinDef
    {
        public string Id;
        public Color Frame;          // bar outline
        public Color Text;           // value label
        public Color[] Fill;         // hp, wt, sp fills (non-pal skins)
        public bool Seg;             // segmented fill
        public bool UsePal;          // take fills from the palette
        public int Segs;
    }
    /// <summary>
    /// SkinPref indexes this array, and Id picks texture names of the form "v_&lt;id&gt;_...".
    /// Palette skins carry no Fill array because FillCol reads the palette for them instead. Segs
    /// is read only when Seg is set.
    /// </summary>
    static readonly SkinDef[] Skins =
    {
        new SkinDef { Id = "den", Frame = Color.white, Text = Color.white, Fill = new[] { Color.white, Color.white, Color.white } },
        new SkinDef { Id = "fan", Frame = Color.white, Text = C(255, 235, 170), Fill = new[] { C(215, 40, 50), C(235, 165, 40), C(60, 205, 195) } },
        new SkinDef { Id = "can", Frame = Color.white, Text = Color.white, UsePal = true },
        new SkinDef { Id = "pix", Frame = Color.white, Text = C(205, 220, 245), UsePal = true, Seg = true, Segs = 16 },
        new SkinDef { Id = "her", Frame = Color.white, Text = C(232, 232, 232), Fill = new[] { C(222, 62, 40), C(236, 150, 40), C(170, 176, 186) } },
        new SkinDef { Id = "ter", Frame = C(90, 255, 110), Text = C(110, 255, 130), Fill = new[] { C(90, 255, 110), C(90, 255, 110), C(90, 255, 110) } },
    };

    // palettes of five colours each
    static readonly Color[][] Pals =
    {
        new[] { C(240, 232, 205), C(180, 200, 200), C(110, 150, 175), C(70, 110, 150), C(40, 70, 100) },
        new[] { C(245, 215, 160), C(200, 170, 240), C(140, 110, 220), C(80, 60, 160), C(40, 30, 100) },
        new[] { C(60, 180, 170), C(245, 200, 90), C(240, 130, 70), C(190, 70, 110), C(100, 40, 100) },
        new[] { C(225, 100, 60), C(235, 130, 60), C(240, 160, 70), C(245, 190, 80), C(250, 215, 100) },
        new[] { C(205, 215, 175), C(170, 180, 150), C(140, 140, 120), C(110, 100, 90), C(90, 80, 70) },
        new[] { C(245, 225, 190), C(240, 200, 200), C(220, 170, 210), C(190, 140, 200), C(150, 110, 170) },
        new[] { C(190, 230, 170), C(110, 200, 160), C(50, 150, 140), C(30, 100, 110), C(20, 50, 70) },
        new[] { C(130, 10, 20), C(220, 60, 30), C(240, 140, 40), C(250, 200, 60), C(255, 245, 230) },
        new[] { C(80, 70, 40), C(150, 110, 70), C(200, 150, 100), C(230, 190, 140), C(210, 120, 70) },
    };
    /// <summary>
    /// Turns 0-255 channel values into an opaque Unity Color.
    /// </summary>
    static Color C(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f, 1f);

    // ---- faces in HUD or wrist (your head or a Fusion friend's) ----------
    static void UpdateFaceList(float now, Transform head)
    {
        // Rebuilt every frame. The self face comes first and counts toward FMax, then Fusion
        // players are added nearest first until FMax is reached, skipping any beyond FRange.
        _faceList.Clear();
        var seen = new HashSet<string>();
        if (FSelf.Value)
        {
            var f = GetFace("self", _myName); f.Self = true; f.Head = head; f.Dist = 0f;
            _faceList.Add(f); seen.Add("self");
        }
        if (FFusion.Value && FusionLink.Present)
        {
            try
            {
                FusionLink.Refresh(now);
                // Sorts a copy, so the cached peer list keeps its own order. Peers without a head
                // sort last at 9999 m and are then skipped.
                var peers = new List<Peer>(FusionLink.Cached);
                peers.Sort((a, b) => Dist(head, a).CompareTo(Dist(head, b)));
                foreach (var p in peers)
                {
                    if (_faceList.Count >= FMax.Value) break;
                    if (p.Head == null) continue;
                    float d = Dist(head, p);
                    if (FRange.Value > 0.5f && d > FRange.Value) continue;
                    string key = "p" + p.SmallId;
                    // The player name is refreshed each frame, but the self face keeps the name it
                    // was created with.
                    var f = GetFace(key, p.Name); f.Name = p.Name; f.Head = p.Head; f.Dist = d; f.Self = false;
                    _faceList.Add(f); seen.Add(key);
                }
            }
            catch (Exception ex) { ModHelpers.Warn("fusion", ex.Message); }
        }
        // Faces not chosen this frame are removed and their textures destroyed, so a player who
        // leaves or moves out of range frees their texture.
        var drop = new List<string>();
        foreach (var kv in _faces) if (!seen.Contains(kv.Key)) drop.Add(kv.Key);
        foreach (var k in drop) { var f = _faces[k]; if (f.Tex != null) UnityEngine.Object.Destroy(f.Tex); _faces.Remove(k); }
    }

    static float Dist(Transform head, Peer p) => p.Head == null ? 9999f : Vector3.Distance(head.position, p.Head.position);

    /// <summary>
    /// Name is set only when the entry is created.
    /// </summary>
    static Face GetFace(string key, string name)
    {
        if (!_faces.TryGetValue(key, out Face f)) { f = new Face { Key = key, Name = name }; _faces[key] = f; }
        return f;
    }

    // Auto picks the face effect that fits the skin
    static FaceStyle ResolveStyle()
    {
        // An explicit style is used as it is. Auto maps the skin id, and skins not listed, such as
        // "fan" and "her", get plain colour.
        var st = (FaceStyle)FStyle.Value;
        if (st != FaceStyle.Auto) return st;
        switch (Skins[Mathf.Clamp(SkinPref.Value, 0, Skins.Length - 1)].Id)
        {
            case "den": return FaceStyle.Dither;
            case "can": return FaceStyle.Pixel;
            case "pix": return FaceStyle.Pixel;
            case "ter": return FaceStyle.Terminal;
            default: return FaceStyle.Color;
        }
    }

    /// <summary>
    /// Brightness from 0 to 1 using the common 0.3/0.59/0.11 luma weights, the same weights Luma
    /// uses for Color.
    /// </summary>
    static float Lum(Color32 c) { return (c.r * 0.3f + c.g * 0.59f + c.b * 0.11f) / 255f; }

    // take a rendered face and make it match the surrounding skin
    static void Process(FaceStyle st, Color32[] src, Color32[] dst, int res)
    {
        switch (st)
        {
            case FaceStyle.Pixel:
            {
                // coarse blocks, each taken from the palette by its brightness
                var pal = (Color[])Pals[Mathf.Clamp(PalPref.Value, 0, Pals.Length - 1)].Clone();
                Array.Sort(pal, (a, b) => Luma(a).CompareTo(Luma(b)));
                // The block size is res/24 with a minimum of 2: 64 px gives 2, 96 gives 4, and 128
                // gives 5. Edge blocks are clipped by the Min bounds.
                int cell = Mathf.Max(2, res / 24);
                for (int y = 0; y < res; y += cell)
                    for (int x = 0; x < res; x += cell)
                    {
                        float s = 0f; int n = 0;
                        for (int yy = y; yy < Mathf.Min(res, y + cell); yy++)
                            for (int xx = x; xx < Mathf.Min(res, x + cell); xx++) { s += Lum(src[yy * res + xx]); n++; }
                        float lum = Mathf.Clamp01(s / Mathf.Max(1, n) * 1.4f);
                        // Average block brightness times 1.4, clamped to 0-1, picks a palette
                        // entry from dark to bright. For example, 0.5 * 5 gives index 2, and 1.0
                        // is capped at index 4.
                        var col = pal[Mathf.Min(pal.Length - 1, (int)(lum * pal.Length))];
                        var p = new Color32((byte)(col.r * 255), (byte)(col.g * 255), (byte)(col.b * 255), 255);
                        for (int yy = y; yy < Mathf.Min(res, y + cell); yy++)
                            for (int xx = x; xx < Mathf.Min(res, x + cell); xx++) dst[yy * res + xx] = p;
                    }
                break;
            }
            case FaceStyle.ThresholdYellow:
                for (int i = 0; i < src.Length; i++)
                    dst[i] = Lum(src[i]) > 0.30f ? new Color32(226, 216, 0, 255) : new Color32(0, 0, 0, 255);
                break;
            case FaceStyle.Outline:
                for (int y = 0; y < res; y++)
                    for (int x = 0; x < res; x++)
                    {
                        // Neighbour indexes are clamped at the image border, so edge pixels
                        // compare against themselves on the missing side.
                        int xl = Mathf.Max(0, x - 1), xr = Mathf.Min(res - 1, x + 1), yd = Mathf.Max(0, y - 1), yu = Mathf.Min(res - 1, y + 1);
                        float gx = Lum(src[y * res + xr]) - Lum(src[y * res + xl]);
                        float gy = Lum(src[yu * res + x]) - Lum(src[yd * res + x]);
                        float g = Mathf.Sqrt(gx * gx + gy * gy);
                        // A central difference gradient above 0.16 draws a white edge, and
                        // everything else is black.
                        dst[y * res + x] = g > 0.16f ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255);
                    }
                break;
            case FaceStyle.Terminal:
                for (int y = 0; y < res; y++)
                    for (int x = 0; x < res; x++)
                    {
                        // Brightness is boosted by 1.3 and odd rows are dimmed to 60%, which gives
                        // green scanlines.
                        float l = Mathf.Clamp01(Lum(src[y * res + x]) * 1.3f) * ((y % 2) == 0 ? 1f : 0.6f);
                        dst[y * res + x] = new Color32((byte)(l * 40), (byte)(l * 255), (byte)(l * 80), 255);
                    }
                break;
            case FaceStyle.Dither:
            {
                // A 4x4 Bayer matrix. Entry/16 - 0.5 gives a threshold offset between -0.5 and
                // 0.4375 that repeats every 4 pixels.
                float[] bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
                for (int y = 0; y < res; y++)
                    for (int x = 0; x < res; x++)
                    {
                        float th = (bayer[(y & 3) * 4 + (x & 3)] / 16f) - 0.5f;
                        // Each pixel is on when 1.2*brightness plus 0.55 times its offset passes
                        // 0.5. For example, brightness 0.4 gives 0.48, which turns on only where
                        // the offset is positive.
                        bool on = (Lum(src[y * res + x]) * 1.2f + th * 0.55f) > 0.5f;   // slight ordered contrast
                        dst[y * res + x] = on ? new Color32(240, 240, 240, 255) : new Color32(0, 0, 0, 255);
                    }
                break;
            }
            default:
                // Color, and any style without a branch, copies the render unchanged.
                Array.Copy(src, dst, src.Length);
                break;
        }
    }

    static void EnsureCam()
    {
        // The resolution maps the same way as the FRes setting: 64, 96 or 128 px.
        int res = FResIdx.Value <= 0 ? 64 : (FResIdx.Value == 1 ? 96 : 128);
        // The camera is rebuilt only when it is missing or the resolution changed.
        if (_cam != null && _camRes == res) return;
        try
        {
            DropCam();
            var go = new GameObject("vitals_facecam");
            go.hideFlags = HideFlags.HideAndDontSave;
            _cam = go.AddComponent<Camera>();
            // The camera is disabled, so it renders only when Capture calls Render, and never on
            // its own each frame.
            _cam.enabled = false;
            _rt = new RenderTexture(res, res, 16);
            _cam.targetTexture = _rt;
            _cam.fieldOfView = 30f;
            _cam.nearClipPlane = 0.03f;
            _cam.farClipPlane = 25f;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // This background colour is the one Capture compares against to judge whether anything
            // was drawn.
            _cam.backgroundColor = new Color32(10, 10, 15, 255);
            _readTex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            _camRes = res;
            // After a rebuild, old face textures are destroyed and Last is reset, so every face is
            // captured again at the new size.
            foreach (var f in _faces.Values) { if (f.Tex != null) UnityEngine.Object.Destroy(f.Tex); f.Tex = null; f.Last = -99f; }
        }
        catch (Exception ex) { ModHelpers.Warn("facecam", ex.Message); }
    }

    static void DropCam()
    {
        try
        {
            // Releases the GPU render texture before destroying it. The fields are nulled
            // afterwards even if destroying throws.
            if (_cam != null) UnityEngine.Object.Destroy(_cam.gameObject);
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
            if (_readTex != null) UnityEngine.Object.Destroy(_readTex);
        }
        catch (Exception) { }
        _cam = null; _rt = null; _readTex = null; _camRes = 0;
    }

    // Look at a face. The mod's own HUD and world drawings are switched off while it renders.
    static float _warnedRender;
    /// <summary>
    /// Renders one face into the shared render texture, reads it back, marks it Empty when it is
    /// mostly background, applies the chosen style, and stores the result in the face's own
    /// texture.
    /// </summary>
    static void Capture(Face f, float now)
    {
        EnsureCam();
        if (_cam == null || _rt == null || _readTex == null || f.Head == null) return;
        try
        {
            int res = _camRes;
            var head = f.Head;
            // The aim point is 4.5 cm below and 3 cm in front of the head. The camera sits 0.55 m
            // further forward and looks back at it.
            Vector3 eye = head.position - head.up * 0.045f + head.forward * 0.03f;
            Vector3 pos = eye + head.forward * 0.55f;
            _cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(eye - pos, Vector3.up));

            var hudGo = DrawKit.HudRoot.gameObject;
            var worldGo = DrawKit.WorldRoot.gameObject;
            bool b1 = hudGo.activeSelf, b2 = worldGo.activeSelf;
            // Hiding both drawing roots keeps the mod's own panels out of the portrait, and the
            // finally restores their earlier states even if Render throws.
            hudGo.SetActive(false); worldGo.SetActive(false);
            try { _cam.Render(); }
            finally { hudGo.SetActive(b1); worldGo.SetActive(b2); }

            // ReadPixels reads from the active render texture, so the previous one is saved and
            // restored around the read.
            var prev = RenderTexture.active;
            RenderTexture.active = _rt;
            _readTex.ReadPixels(new Rect(0, 0, res, res), 0, 0);
            RenderTexture.active = prev;
            var raw = _readTex.GetPixels32();
            var pix = new Color32[raw.Length];
            // Copies into a plain managed array for Process and the emptiness check.
            for (int i = 0; i < pix.Length; i++) pix[i] = raw[i];
            int lit = 0;
            // Checks every third pixel. A sample counts as lit when its summed channel distance
            // from (10, 10, 15) exceeds 30.
            for (int i = 0; i < pix.Length; i += 3)
            {
                var c = pix[i];
                if (Mathf.Abs(c.r - 10) + Mathf.Abs(c.g - 10) + Mathf.Abs(c.b - 15) > 30) lit++;
            }
            // Empty when fewer than 4% of the samples are lit. At 96 px, that is 9216/3 = 3072
            // samples, so 122 or fewer lit means empty.
            f.Empty = lit < pix.Length / 3 * 0.04f;   // basically nothing was drawn

            var outp = new Color32[pix.Length];
            Process(ResolveStyle(), pix, outp, res);
            if (f.Tex == null || f.Tex.width != res)
            {
                if (f.Tex != null) UnityEngine.Object.Destroy(f.Tex);
                f.Tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
                // Point filtering keeps Pixel and Dither blocks sharp. The filter is set only when
                // the texture is created.
                f.Tex.filterMode = (ResolveStyle() == FaceStyle.Pixel || ResolveStyle() == FaceStyle.Dither) ? FilterMode.Point : FilterMode.Bilinear;
                f.Tex.wrapMode = TextureWrapMode.Clamp;
            }
            f.Tex.SetPixels32(new Il2CppStructArray<Color32>(outp));
            f.Tex.Apply(false);
            f.Last = now;
        }
        catch (Exception ex)
        {
            // Warns at most once every 30 s. Setting Last even on failure lets StepCapture move on
            // to other faces.
            if (now - _warnedRender > 30f)
            {
                _warnedRender = now;
                ModHelpers.Log.Warning("Face capture failed: " + ex.Message + " (try 'My face comes from > Cartoon' if only your own face is a problem).");
            }
            f.Last = now;
        }
    }

    /// <summary>
    /// Captures at most one face per 1/FFps seconds, always the one captured longest ago. For
    /// example, at 10 per second with 5 faces, each face updates about twice a second.
    /// </summary>
    static void StepCapture(float now)
    {
        if (_faceList.Count == 0) return;
        if (now - _lastCap < 1f / Mathf.Max(1f, FFps.Value)) return;
        Face best = null; float worst = float.MaxValue;
        foreach (var f in _faceList)
        {
            // Skips the self face when it is set to use the cartoon source.
            if (f.Self && FSelfSrc.Value == (int)SelfSource.Cartoon) continue;   // the cartoon face needs no capture
            if (f.Last < worst) { worst = f.Last; best = f; }
        }
        if (best == null) return;
        _lastCap = now;
        Capture(best, now);
    }

    // which cartoon face fits right now
    static string Mood(float now)
    {
        // Checked in order of priority: dead; high fear, which glitches for 0.3 s of every 6 s;
        // health below 25% or 55%; speed above 7 m/s; then happy only at high health with little
        // fear. The result names a "face_<mood>" texture.
        if (Watch.IsDead) return "dead";
        float f = PlayerVitals.Frac();
        if (_fear > 0.7f) return (now % 6f) < 0.3f ? "glitch" : "scared";
        if (f < 0.25f) return "scared";
        if (f < 0.55f) return "hurt";
        if (_speed > 7f) return "angry";
        if (f > 0.9f && _fear < 0.2f) return "happy";
        return "neutral";
    }

    // gx/gy: direction each face steps along the grid
    static void DrawFaces(Surf s, float gx, float gy, float now)
    {
        var sk = Skins[Mathf.Clamp(SkinPref.Value, 0, Skins.Length - 1)];
        float op = FOpac.Value;
        // Columns are limited to the number of faces and are at least 1.
        int cols = Mathf.Max(1, Mathf.Min(FCols.Value, _faceList.Count));
        Color frame = sk.UsePal ? Color.Lerp(Color.white, Pals[Mathf.Clamp(PalPref.Value, 0, Pals.Length - 1)][2], 0.7f) : sk.Frame; frame.a = op;
        Color white = new Color(1, 1, 1, op);
        Color tc = sk.Text; tc.a = op;

        for (int i = 0; i < _faceList.Count; i++)
        {
            var f = _faceList[i];
            int col = i % cols, row = i / cols;
            // wrist: a straight line across the hand; HUD: the corner grid going out
            float x = (gx == 0 || s.Wrist) ? (col - (cols - 1) * 0.5f) * 1.14f : gx * col * 1.14f;
            // Rows step 1.5 units in the gy direction, so a bottom corner's grid grows upward.
            float y = gy * row * 1.50f;

            s.Img(ModAssets.Tex("v_" + sk.Id + "_faceback"), x, y, 1f, 1f, white, 0);
            Texture t = f.Tex;
            // The self face falls back to the cartoon mood face when cartoon is chosen, when the
            // capture was blank, or before any capture exists.
            if (f.Self && (FSelfSrc.Value == (int)SelfSource.Cartoon || f.Empty || t == null))
                t = ModAssets.Tex("face_" + Mood(now));
            if (t != null) s.Img(t, x, y, 0.86f, 0.86f, white, 1);
            s.Img(ModAssets.Tex("v_" + sk.Id + "_face"), x, y, 1f, 1f, frame, 2);

            if (FNames.Value)
            {
                s.Img(ModAssets.Tex("v_" + sk.Id + "_plate"), x, y + 0.64f, 1f, 0.15f, frame, 0);
                string nm = f.Name ?? "?";
                // A null name shows as "?", and names are cut to 12 characters to fit the plate.
                if (nm.Length > 12) nm = nm.Substring(0, 12);
                s.Txt(nm, x, y + 0.64f, 0.095f, tc, 4, false, FontStyles.Bold);
            }
            // Distance is hidden for the self face, which is always 0.
            if (FDist.Value && !f.Self)
                s.Txt(Fmt(f.Dist, "0") + " m", x, y - 0.58f, 0.075f, tc, 4, false, FontStyles.Bold);
        }
    }

    // --- is it dark where my head is -----------------------------------------
    // Three sources, the brightest one counts: the flat ambient light, the light
    // probes (what indirect light is there at a point), and every Light in the scene
    // (point / spot / directional).
    static float _bright = 1f, _nextMeasure;

    static float Luma(Color c) => c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;

    /// <summary>
    /// Returns the largest of three brightness estimates and records its source in _why for
    /// LogLight. Each estimate has its own try, so one failing does not stop the others.
    /// </summary>
    static float Measure(Vector3 p)
    {
        float best = 0f; string why = "";
        try
        {
            float a = Luma(RenderSettings.ambientLight) * RenderSettings.ambientIntensity;
            if (a > best) { best = a; why = "ambient"; }
        }
        catch (Exception) { }

        try
        {
            // A null renderer is passed. Only the constant term of each colour channel is used,
            // weighted like Luma and scaled by fixed factors.
            LightProbes.GetInterpolatedProbe(p, null, out SphericalHarmonicsL2 sh);
            float pr = (sh[0, 0] * 0.3f + sh[1, 0] * 0.59f + sh[2, 0] * 0.11f) * 0.282f * 2.2f;
            if (pr > best) { best = pr; why = "light probes"; }
        }
        catch (Exception) { }

        try
        {
            float now = Time.unscaledTime;
            // The scene search for Light objects runs at most every 3 s, and the array is reused
            // in between.
            if (now > _nextLights) { _nextLights = now + 3f; _lights = UnityEngine.Object.FindObjectsOfType<Light>(); }
            float sum = 0f;
            if (_lights != null)
                for (int i = 0; i < _lights.Length; i++)
                {
                    var l = _lights[i];
                    // Destroyed, disabled or inactive lights add nothing.
                    if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                    float inten = l.intensity * Luma(l.color);
                    if (l.type == LightType.Directional)
                    {
                        // only if it is shining down at this spot
                        if (!Physics.Raycast(p + Vector3.up * 0.3f, -l.transform.forward, 80f, ~0, QueryTriggerInteraction.Ignore))
                            sum += inten * 0.9f;
                    }
                    else
                    {
                        float d = (l.transform.position - p).magnitude;
                        // Point and spot lights count by distance alone, with a quadratic falloff.
                        // At half the range, f is 0.5 and the light adds intensity*0.25*0.5.
                        if (d < l.range) { float f = 1f - d / l.range; sum += inten * f * f * 0.5f; }
                    }
                }
            // All lights are summed, and the sum competes with ambient and the light probes as one
            // source.
            if (sum > best) { best = sum; why = "lights"; }
        }
        catch (Exception) { }
        _why = why;
        return best;
    }

    static Light[] _lights = Array.Empty<Light>();
    static float _nextLights;
    static string _why = "";

    static void LogLight()
    {
        // A null head means there is nothing to measure, so nothing is logged.
        var h = ModHelpers.Head;
        if (h == null) return;
        float v = Measure(h.position);
        ModHelpers.Log.Msg("light sensor: " + Fmt(v, "0.000") + " (from " + _why + "), 'dark' below " + Fmt(TDarkLevel.Value, "0.00")
            + ", fear " + Fmt(_fear, "0.00") + ". Stand in a bright spot, then a dark one, and set 'How dark is dark' between the two numbers.");
    }

    // --- text --------------------------------------------------------------
    static string Mangle(string s, float fear)
    {
        // Below 0.35 fear the text is unchanged. The seed mixes the text's hash with time in
        // tenths of a second, so it varies over time.
        if (fear < 0.35f) return s;
        var b = new StringBuilder();
        var rnd = new System.Random(s.GetHashCode() ^ (int)(Time.unscaledTime * 10));
        string alpha = "qwertyuiopasdfghjklzxcvbnm";
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            double r = rnd.NextDouble();
            // Each letter draws one number r. Below fear*0.10 it is replaced with a random letter;
            // up to fear*0.15 it is swapped with the next character, which is then skipped; up to
            // fear*0.18 it is doubled. At fear 1 that is 10%, 5% and 3%.
            if (char.IsLetter(c) && r < fear * 0.10) { b.Append(alpha[rnd.Next(alpha.Length)]); }
            else if (char.IsLetter(c) && r < fear * 0.15 && i + 1 < s.Length) { b.Append(s[i + 1]); b.Append(c); i++; }
            else if (char.IsLetter(c) && r < fear * 0.18) { b.Append(c); b.Append(c); }
            else b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>
    /// _full is the line being shown, and _cur is the part typed so far, which DrawThought draws.
    /// </summary>
    static string _cur = "", _full = "";
    /// <summary>
    /// _typed counts typed characters as a fraction. _bornAt drives the fade-in, _holdUntil ends
    /// the hold, and _lastThought is the cooldown clock.
    /// </summary>
    static float _typed, _bornAt, _holdUntil, _lastThought, _fear;
    static float _lastLine = -1;
    /// <summary>
    /// The time darkness began, or -1 while it is not dark.
    /// </summary>
    static float _darkSince = -1;
    static Color _curCol = Color.white;

    /// <summary>
    /// Without force, Say respects the TCool cooldown. Forced calls skip the check but still reset
    /// _lastThought, which delays later unforced ones. The line is mangled when scared is set or
    /// fear is above 0.5.
    /// </summary>
    static void Say(string section, bool force, Color col, bool scared = false)
    {
        float now = Time.unscaledTime;
        if (!TOn.Value) return;
        if (!force && now - _lastThought < TCool.Value) return;
        List<string> list;
        if (!_thoughts.TryGetValue(section, out list) || list.Count == 0) return;
        int i = ModHelpers.RandInt(0, list.Count);
        // Stepping to the next index avoids repeating the last pick. _lastIdx is one value shared
        // by all sections.
        if (list.Count > 1 && i == _lastIdx) i = (i + 1) % list.Count;
        _lastIdx = i;
        string line = list[i];
        _lastThought = now;
        _full = (scared || _fear > 0.5f) ? Mangle(line, _fear) : line;
        _cur = ""; _typed = 0; _bornAt = now; _curCol = col;
        // The line stays 3.2 s plus 0.06 s per character. For example, 40 characters stay 5.6 s,
        // before a 1.2 s fade.
        _holdUntil = now + 3.2f + _full.Length * 0.06f;
        // The notification gets the unmangled line.
        if (TNotify.Value) NotifyHelper.Send("...", line, col, 3f);
    }

    static bool HasAny(string name, List<string> words)
    {
        // Matches by substring, so "zombie" in the list matches "zombie_runner".
        foreach (var w in words) if (name.Contains(w)) return true;
        return false;
    }

    // an NPC whose brain says it is dead is not worth a thought
    static bool IsDeadNpc(Transform root)
    {
        // Finds the brain component in the root's children and returns the first bool found under
        // the listed member names. No type, no brain or no bool means "alive".
        try
        {
            FindTypes();
            if (_tBrain == null) return false;
            Component brain = root.GetComponentInChildren(Il2CppType.From(_tBrain));
            if (brain == null) return false;
            foreach (var prop in new[] { "isDead", "IsDead", "dead" })
            {
                object o = Reflect.Get(brain, prop);
                if (o is bool dead) return dead;
            }
        }
        catch (Exception) { }
        return false;
    }

    static float _nextScan;
    /// <summary>
    /// Holds the last trigger time per id: root instance ids for NPCs, object instance ids for
    /// items, and 1000000 + small id for players.
    /// </summary>
    static readonly Dictionary<int, float> _seen = new Dictionary<int, float>();
    /// <summary>
    /// Counts from the latest scan. Thoughts uses _nearHostile &gt; 0 to raise fear.
    /// </summary>
    static int _nearHostile, _nearFriendly, _nearItems;

    /// <summary>
    /// One overlap sphere covers the larger of the item and NPC radii, at least 1 m. Hits come per
    /// collider, so an NPC with many colliders is visited many times and the counts are per
    /// collider.
    /// </summary>
    static void Scan(Transform head, float now)
    {
        _nearItems = _nearFriendly = _nearHostile = 0;
        float range = Mathf.Max(ItemRadius.Value, Mathf.Max(NpcRadius.Value, 1f));
        try
        {
            var hits = Physics.OverlapSphere(head.position, range, ~0, QueryTriggerInteraction.Ignore);
            string item = null;
            bool hostile = false, friendly = false;
            for (int i = 0; i < hits.Length; i++)
            {
                var c = hits[i];
                if (c == null) continue;
                var rb = c.attachedRigidbody;
                if (rb == null || IsMine(rb.transform)) continue;
                var topT = rb.transform.root;
                string topName = topT.name.ToLowerInvariant();
                string name = rb.gameObject.name.ToLowerInvariant();
                float d = Vector3.Distance(head.position, rb.worldCenterOfMass);
                int topId = topT.GetInstanceID();

                if (TNpc.Value && d <= NpcRadius.Value)
                {
                    // A root that matches both lists counts as hostile.
                    bool bad = HasAny(topName, _hostile);
                    bool good = !bad && HasAny(topName, _friendly);
                    if (bad || good)
                    {
                        if (!_seen.TryGetValue(topId, out float last)) last = float.NegativeInfinity;
                        // An NPC is new when it has not been seen for 45 s and is not dead. Its
                        // timestamp is then set, so later colliders of the same NPC fall to the
                        // branch below.
                        if (now - last > 45f && !IsDeadNpc(topT))
                        {
                            if (bad) { _nearHostile++; hostile = true; _seen[topId] = now; }
                            else { _nearFriendly++; friendly = true; _seen[topId] = now; }
                            continue;
                        }
                        // A recently seen hostile still counts, which keeps fear up while it stays
                        // near. A recently seen friendly is ignored.
                        if (bad && now - last <= 45f) _nearHostile++;
                        // Matched NPCs are never also checked as useful items.
                        continue;
                    }
                }
                // Only the first new item per scan is taken, and kinematic bodies are skipped.
                if (TUseful.Value && d <= ItemRadius.Value && !rb.isKinematic && item == null)
                {
                    if (HasAny(name, _useful) || HasAny(topName, _useful))
                    {
                        int id = rb.gameObject.GetInstanceID();
                        if (!_seen.TryGetValue(id, out float last)) last = float.NegativeInfinity;
                        // Each item object may trigger again only after 90 s.
                        if (now - last > 90f) { item = name; _seen[id] = now; _nearItems++; }
                    }
                }
            }
            // Hostile outranks friendly, which outranks an item. A hostile adds 0.3 fear, capped
            // at 1, and its thought ignores the cooldown.
            if (hostile) { _fear = Mathf.Min(1f, _fear + 0.30f); Say("danger", true, new Color(1f, 0.55f, 0.35f)); }
            else if (friendly) Say("peace", false, new Color(0.6f, 1f, 0.9f));
            else if (item != null) Say("useful", false, new Color(1f, 0.95f, 0.6f));
        }
        catch (Exception ex) { ModHelpers.Warn("scan", ex.Message); }

        if (TPlayers.Value && FusionLink.Present)
        {
            try
            {
                // The face list refreshes the peers only while faces are shown.
                FusionLink.Refresh(now);
                foreach (var p in FusionLink.Cached)
                {
                    if (p.Head == null) continue;
                    if (Vector3.Distance(head.position, p.Head.position) > PlayerRadius.Value) continue;
                    // The offset keeps player ids apart from object ids in the shared cooldown
                    // map.
                    int id = 1000000 + p.SmallId;
                    if (!_seen.TryGetValue(id, out float last)) last = float.NegativeInfinity;
                    // A player is marked even if Say's cooldown drops the line. At most one player
                    // thought is tried per scan.
                    if (now - last > 120f) { _seen[id] = now; Say("player", false, new Color(0.7f, 0.85f, 1f)); break; }
                }
            }
            catch (Exception) { }
        }
    }

    // a diagnostic: list what is near you so you can see the real object names
    static void LogNearby()
    {
        var h = ModHelpers.Head;
        if (h == null) return;
        try
        {
            // Logs each distinct "root / object" pair within 20 m, leaving out the player's own
            // rig.
            var hits = Physics.OverlapSphere(h.position, 20f, ~0, QueryTriggerInteraction.Ignore);
            var seen = new HashSet<string>();
            for (int i = 0; i < hits.Length; i++)
            {
                var c = hits[i];
                if (c == null || c.attachedRigidbody == null || IsMine(c.attachedRigidbody.transform)) continue;
                var rb = c.attachedRigidbody;
                string s = rb.transform.root.name + "  /  " + rb.gameObject.name;
                if (seen.Add(s)) ModHelpers.Log.Msg("  nearby: " + s);
            }
            ModHelpers.Log.Msg("Put words from those names into npcs.txt ([hostile] / [friendly]) or items.txt ([useful]).");
        }
        catch (Exception ex) { ModHelpers.Log.Msg("scan failed: " + ex.Message); }
    }

    /// <summary>
    /// Runs each frame while thoughts are on. It updates brightness and fear, decides which
    /// thoughts to trigger, runs the scan every 0.7 s, and advances the typing.
    /// </summary>
    static void Thoughts(Transform head, float now, float dt)
    {
        // Turning thoughts off clears the visible text at once, but _full is kept.
        if (!TOn.Value) { _cur = ""; return; }
        if (now >= _nextMeasure) { _nextMeasure = now + 0.4f; _bright = ForceDark.Value ? 0f : Measure(head.position); }
        bool dark = TDark.Value && _bright < TDarkLevel.Value;
        float hp = PlayerVitals.Frac();
        // Darkness adds 0.9, health below 25% adds 0.4, and a hostile nearby adds 0.4. The sum is
        // clamped to 1 below.
        float goal = (dark ? 1f : 0f) * 0.9f + (hp < 0.25f ? 0.4f : 0f) + (_nearHostile > 0 ? 0.4f : 0f);
        // Fear rises at 0.06 per second and falls at 0.04. From 0 in the dark, it takes 15 s to
        // reach 0.9.
        _fear = Mathf.MoveTowards(_fear, Mathf.Clamp01(goal), (goal > _fear ? 0.06f : 0.04f) * dt);

        if (dark) { if (_darkSince < 0) _darkSince = now; } else _darkSince = -1;
        // Dark thoughts start after 2.5 s of steady darkness. The wait between them goes from 16 s
        // at fear 0 to 7 s at fear 1.
        if (dark && now - _darkSince > 2.5f)
        {
            float wait = Mathf.Lerp(16f, 7f, _fear);
            if (now - _lastDarkSay > wait)
            {
                _lastDarkSay = now;
                // Above 0.55 fear, 70% of the dark thoughts use "scared" instead of "dark".
                Say(_fear > 0.55f && ModHelpers.Rand(0f, 1f) < 0.7f ? "scared" : "dark", true,
                    Color.Lerp(Color.white, new Color(1f, 0.35f, 0.35f), _fear), true);
            }
        }
        // Relief is said once, after fear has passed 0.55 and then fallen below 0.35 outside the
        // dark.
        if (!dark && _wasFearful && _fear < 0.35f)
        {
            _wasFearful = false;
            Say("relief", false, new Color(1f, 0.95f, 0.8f));
        }
        if (_fear > 0.55f) _wasFearful = true;

        // After twice the cooldown, there is a 1% chance per frame, so the wait depends on frame
        // rate. At 90 fps, such a line comes within about a second.
        if (hp < 0.25f && now - _lastThought > TCool.Value * 2f && ModHelpers.Rand(0f, 1f) < 0.010f) Say("low", false, new Color(1f, 0.6f, 0.6f));
        if (_kg > CapKg.Value * 0.85f && now - _lastThought > TCool.Value * 2f && ModHelpers.Rand(0f, 1f) < 0.010f) Say("heavy", false, new Color(1f, 0.85f, 0.6f));

        if (now >= _nextScan) { _nextScan = now + 0.7f; Scan(head, now); }

        if (_full.Length > 0 && _typed < _full.Length)
        {
            // The typing rate slows with fear down to 22% and is at least 3 characters per second.
            // Perlin noise then scales each step by 0.7 to 1.3, so at 22 per second and no fear,
            // it types about 15 to 29 characters per second.
            float rate = Mathf.Max(3f, TSpeed.Value * Mathf.Lerp(1f, 0.22f, _fear));
            _typed = Mathf.Min(_full.Length, _typed + rate * dt * (0.7f + 0.6f * Mathf.PerlinNoise(now * 3f, 0.3f)));
            _cur = _full.Substring(0, Mathf.FloorToInt(_typed));
        }
        else if (_full.Length > 0) _cur = _full;
        // The line is cleared once the 1.2 s fade after the hold has finished.
        if (_full.Length > 0 && now > _holdUntil + 1.2f) { _full = ""; _cur = ""; }
    }

    static float _lastDarkSay, _nextTypeTick;
    /// <summary>
    /// Shown above the self face. LoadThoughts replaces it from myname.txt.
    /// </summary>
    static string _myName = "YOU";
    static void DrawThought(float now)
    {
        if (!TOn.Value || _cur.Length == 0) return;
        // Fades in over 0.5 s and out over the 1.2 s after _holdUntil, peaking at 0.9 alpha.
        float fadeIn = Mathf.Clamp01((now - _bornAt) / 0.5f);
        float fadeOut = Mathf.Clamp01((_holdUntil + 1.2f - now) / 1.2f);
        float alpha = Mathf.Min(fadeIn, fadeOut) * 0.9f;
        if (alpha <= 0.01f) return;
        var col = new Color(_curCol.r, _curCol.g, _curCol.b, alpha);
        // Above 0.5 fear the text shakes: up to ±0.25*fear degrees sideways and ±0.2*fear up or
        // down.
        float jx = _fear > 0.5f ? (Mathf.PerlinNoise(now * 9f, 1.7f) - 0.5f) * _fear * 0.5f : 0f;
        float jy = _fear > 0.5f ? (Mathf.PerlinNoise(2.9f, now * 9f) - 0.5f) * _fear * 0.4f : 0f;
        // Drawn centred at the TY elevation with draw order 30, above the panels and faces.
        DrawKit.HudText(_cur, jx, TY.Value + jy, TSize.Value, col, 0f, null, FontStyles.Italic, 0f, false, 30);
    }

    // --------------------------------------------------------------- frame
    static int _lastIdx = -1;
    /// <summary>
    /// Set while fear is above 0.55, and cleared when the relief line is triggered.
    /// </summary>
    static bool _wasFearful;

    /// <summary>
    /// Per frame: update Watch, open a DrawKit frame, draw the panel, faces and thoughts when
    /// enabled and alive, then close the frame.
    /// </summary>
    public override void OnLateUpdate()
    {
        try
        {
            // Unscaled time keeps every timer running through pauses and slow motion.
            float now = Time.unscaledTime;
            // dt is at least 1 ms, so the fallback speed never divides by zero.
            float dt = Mathf.Max(0.001f, Time.unscaledDeltaTime);
            Watch.Update(now);
            DrawKit.Begin();
            var head = ModHelpers.Head;
            if (On.Value && head != null && !Watch.IsDead)
            {
                DrawKit.HudDist = HudDist.Value;
                UpdateSpeed(head, dt);
                UpdateWeight(now);

                // The vitals panel uses lift 0.31 and the faces use 0.9, so on the same wrist the
                // faces sit above the panel.
                if ((Place)VPlace.Value != Place.Off)
                    foreach (var s in MakeSurfs((Place)VPlace.Value, (Corner)VCorner.Value, VSize.Value, VWrist.Value,
                        VOffX.Value, VOffY.Value, 0.31f, head, out _, out _))
                        DrawVitals(s, now);

                if ((Place)FPlace.Value != Place.Off && (FSelf.Value || FFusion.Value))
                {
                    // The face list is rebuilt before capturing, so StepCapture chooses only among
                    // this frame's faces.
                    UpdateFaceList(now, head);
                    StepCapture(now);
                    if (_faceList.Count > 0)
                        foreach (var s in MakeSurfs((Place)FPlace.Value, (Corner)FCorner.Value, FSize.Value, FWrist.Value,
                            FOffX.Value, FOffY.Value, 0.9f, head, out float gx, out float gy))
                            DrawFaces(s, gx, gy, now);
                }
                else if (_faces.Count > 0)
                {
                    // With faces off, their textures and the camera are freed. This runs only
                    // while some faces are still cached.
                    foreach (var f in _faces.Values) if (f.Tex != null) UnityEngine.Object.Destroy(f.Tex);
                    _faces.Clear(); _faceList.Clear();
                    DropCam();
                }

                Thoughts(head, now, dt);
                DrawThought(now);
            }
            else if (On.Value && head != null && Watch.IsDead)
            {
                // While dead, nothing is drawn and any thought is cleared so it does not linger
                // after respawn.
                _cur = ""; _full = "";
            }
            // Called whether or not anything was drawn this frame.
            DrawKit.End();
        }
        catch (Exception ex) { ModHelpers.Warn("frame", ex.Message); }
    }
}
