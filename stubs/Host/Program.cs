// Stand-in for MelonLoader and the game: builds the player rig and a TMP font, loads Vitals.dll,
// finds the mod through its MelonInfo attribute, starts it, then runs a scene script, one verb
// a line (README, "The host"). UserData/ is under the current folder, as beside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using LabFusion.Entities;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Host;

internal static class Program
{
    private const float Fps = 90f;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static MelonMod _mod;
    private static RigManager _rig;
    private static Rigidbody _pelvis;
    private static FieldInfo _texCache;

    private static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: Host SCENE"); return 2; }
        string[] script = File.ReadAllLines(args[0]);
        BuildRig();
        Start();
        foreach (string raw in script)
        {
            int hash = raw.IndexOf('#');
            string line = (hash < 0 ? raw : raw.Substring(0, hash)).Trim();
            if (line.Length == 0) continue;
            try { Run(line); }
            catch (Exception e) { Console.Error.WriteLine("scene: " + line + ": " + e.Message); return 1; }
        }
        return 0;
    }

    private static GameObject Make(string name, Transform parent, Vector3 local)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = local;
        return g;
    }

    internal static void BuildRig()
    {
        _rig = Make("RigManager", null, Vector3.zero).AddComponent<RigManager>();
        var phys = Make("PhysicsRig", _rig.transform, Vector3.zero).AddComponent<PhysicsRig>();
        _pelvis = Make("Pelvis", phys.transform, new Vector3(0f, 1f, 0f)).AddComponent<Rigidbody>();
        _pelvis.mass = 20f;
        phys.torso.rbPelvis = _pelvis;
        _rig.physicsRig = phys;
        Player.RigManager = _rig;
        Player.PhysicsRig = phys;
        Player.Head = Make("Head", _rig.transform, new Vector3(0f, 1.6f, 0f)).transform;
        Player.LeftHand = Make("LeftHand", _rig.transform, new Vector3(-0.25f, 1.1f, 0.3f)).AddComponent<Hand>();
        Player.RightHand = Make("RightHand", _rig.transform, new Vector3(0.25f, 1.1f, 0.3f)).AddComponent<Hand>();
        Player.LeftController = Make("LeftController", Player.LeftHand.transform, Vector3.zero).AddComponent<BaseController>();
        Player.RightController = Make("RightController", Player.RightHand.transform, Vector3.zero).AddComponent<BaseController>();
        new TMP_FontAsset { name = "HostSans" };
        // Fusion's list holds the local player too; the mod must leave it out.
        NetworkPlayer.Players.Add(new NetworkPlayer
        {
            PlayerId = new PlayerId(), Username = "host", RigRefs = new RigRefs { Head = Player.Head },
            NetworkEntity = new NetworkEntity { IsOwner = true }
        });
        SceneManager.SetActiveScene(new Scene { name = "HostLevel" });
    }

    /// <summary>What MelonLoader does: find the mod by its attribute, give it a logger, start it.</summary>
    internal static void Start()
    {
        // Vitals.dll is loaded from the host's own folder, not from a Mods folder as MelonLoader
        // does.
        Assembly asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Vitals.dll"));
        var info = asm.GetCustomAttribute<MelonInfoAttribute>();
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        _mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        _texCache = asm.GetType("Vitals.ModAssets")?.GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static);
        Console.WriteLine("host: loaded " + info.Name + " " + info.Version);
        _mod.OnInitializeMelon();
    }

    private static float F(string s) => float.Parse(s, Inv);
    private static Vector3 At(string[] w, int i) => Player.Head.position + new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));

    private static Rigidbody Body(string name, float kg, Vector3 at)
    {
        var rb = Make(name, null, at).AddComponent<Rigidbody>();
        rb.mass = kg;
        return rb;
    }

    internal static void Run(string line)
    {
        string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        switch (w[0])
        {
            case "health":
                _rig.health.curr_Health = F(w[1]);
                _rig.health.max_Health = F(w[2]);
                break;
            case "speed":
                _pelvis.velocity = new Vector3(0f, 0f, F(w[1]));
                break;
            case "hold":
                Hand hand = w[1] == "left" ? Player.LeftHand : Player.RightHand;
                Object.Destroy(hand.m_CurrentAttachedGO);
                hand.m_CurrentAttachedGO = w[2] == "-" ? null : Body(string.Join(" ", w[2..^1]), F(w[^1]), hand.transform.position).gameObject;
                break;
            case "holster":
                Make("Slot", _rig.transform, Vector3.zero).AddComponent<InventorySlotReceiver>()._weaponHost =
                    Body(string.Join(" ", w[1..^1]), F(w[^1]), Player.Head.position).gameObject;
                break;
            case "object":
                bool kg = w.Length > 5 && float.TryParse(w[5], NumberStyles.Float, Inv, out _);
                Rigidbody rb = Body(w[1], kg ? F(w[5]) : 1f, At(w, 2));
                rb.isKinematic = w.Contains("kinematic");
                rb.gameObject.AddComponent<SphereCollider>().radius = 0.2f;
                break;
            case "npc":
                GameObject npc = Make(w[1], null, At(w, 2));
                npc.AddComponent<AIBrain>().isDead = w.Contains("dead");
                GameObject body = Make("Body", npc.transform, Vector3.zero);
                body.AddComponent<Rigidbody>().mass = 70f;
                body.AddComponent<SphereCollider>().radius = 0.3f;
                break;
            case "ambient":
                RenderSettings.ambientLight = new Color(F(w[1]), F(w[1]), F(w[1]));
                break;
            case "lamp":
                Light lamp = Make("Lamp", null, At(w, 1)).AddComponent<Light>();
                lamp.range = F(w[4]);
                lamp.intensity = F(w[5]);
                break;
            case "peer":
                Peer(w);
                break;
            case "scene":
                // Only the active scene's name changes: no scene is loaded, and the mod gets no
                // OnSceneWasLoaded call as it would under MelonLoader.
                SceneManager.SetActiveScene(new Scene { name = w[1] });
                break;
            case "frames":
                for (int i = int.Parse(w[1], Inv); i > 0; i--)
                {
                    Time.frameCount++;
                    Time.unscaledDeltaTime = 1f / Fps;
                    Time.unscaledTime = Time.frameCount / Fps;
                    // Only OnLateUpdate is called each frame, unlike MelonLoader, which also calls
                    // OnUpdate and OnFixedUpdate. The clock also moves by exactly 1/90 s a frame
                    // instead of by real time, so "frames 90" from the start puts unscaledTime at
                    // 1.00.
                    _mod.OnLateUpdate();
                }
                break;
            case "menu":
                Menu(line.Substring(4).Trim());
                break;
            case "draw":
                Draw();
                break;
            default:
                throw new InvalidDataException("unknown verb");
        }
    }

    private static void Peer(string[] w)
    {
        byte id = byte.Parse(w[1], Inv);
        NetworkPlayer old = NetworkPlayer.Players.Find(p => p.PlayerId.SmallId == id);
        if (old != null) { NetworkPlayer.Players.Remove(old); Object.Destroy(old.RigRefs.Head.gameObject); }
        if (w[2] == "-") return;
        NetworkPlayer.Players.Add(new NetworkPlayer
        {
            PlayerId = new PlayerId { SmallId = id }, Username = w[2],
            RigRefs = new RigRefs { Head = Make(w[2] + " head", null, At(w, 3)).transform },
            NetworkEntity = new NetworkEntity()
        });
    }

    /// <summary>Presses a function element, or sets a value element and runs its callback.</summary>
    private static void Menu(string path)
    {
        int eq = path.LastIndexOf(" = ", StringComparison.Ordinal);
        string value = eq < 0 ? null : path.Substring(eq + 3).Trim();
        string[] parts = (eq < 0 ? path : path.Substring(0, eq)).Split(" > ").Select(p => p.Trim()).ToArray();
        Page page = Page.Root;
        foreach (string name in parts.Take(parts.Length - 1))
            page = page.Pages.Find(p => p.Name == name) ?? throw new InvalidDataException("no page " + name);
        Element e = page.Elements.Find(x => x.ElementName == parts[^1]) ?? throw new InvalidDataException("no element " + parts[^1]);
        switch (e)
        {
            case FunctionElement f: f.Callback(); break;
            case FloatElement f: f.Value = F(value); f.Callback(f.Value); break;
            case IntElement n: n.Value = int.Parse(value, Inv); n.Callback(n.Value); break;
            case BoolElement b: b.Value = bool.Parse(value); b.Callback(b.Value); break;
            case EnumElement n: n.Value = (Enum)Enum.Parse(n.Value.GetType(), value, true); n.Callback(n.Value); break;
        }
    }

    private static string Hex(Color c)
    {
        Color32 k = c;
        return "#" + k.r.ToString("X2") + k.g.ToString("X2") + k.b.ToString("X2") + k.a.ToString("X2");
    }
    private static string N(float v) => v.ToString("0.00", Inv);
    private static string Deg(float rad) => (rad * Mathf.Rad2Deg).ToString("0.0", Inv);

    /// <summary>"hud" items by azimuth and elevation from the head, "world" items by position.</summary>
    private static string Where(Transform t, string kind, float w, float h)
    {
        Transform head = Player.Head;
        if (!t.IsChildOf(head))
            return "world " + kind + "at (" + N(t.position.x) + ", " + N(t.position.y) + ", " + N(t.position.z) + ") size " + N(w) + "x" + N(h) + " m";
        Vector3 l = Quaternion.Inverse(head.rotation) * (t.position - head.position);
        float d = l.magnitude;
        return "hud " + kind + "az " + Deg(MathF.Atan2(l.x, l.z)) + " el " + Deg(MathF.Atan2(l.y, MathF.Sqrt(l.x * l.x + l.z * l.z)))
            + " size " + Deg(MathF.Atan(w / d)) + "x" + Deg(MathF.Atan(h / d)) + " deg";
    }

    private static string TexName(Texture t)
    {
        if (t == null) return "none";
        string name = "texture";
        if (_texCache?.GetValue(null) is IDictionary cache)
            foreach (DictionaryEntry e in cache)
                if (e.Value is Texture c && c == t) name = (string)e.Key;
        return name + " " + t.width + "x" + t.height;
    }

    private static void Draw()
    {
        Console.WriteLine("draw at " + N(Time.unscaledTime) + " s:");
        foreach (Renderer r in Object.FindObjectsOfType<Renderer>().Where(r => r.enabled))
        {
            if (r is LineRenderer lr)
            {
                var pts = Enumerable.Range(0, lr.positionCount).Select(i => lr.GetPosition(i));
                Console.WriteLine("  line " + string.Join(" ", pts.Select(p => "(" + N(p.x) + ", " + N(p.y) + ", " + N(p.z) + ")"))
                    + " " + Hex(lr.startColor) + " width " + lr.startWidth.ToString("0.000", Inv));
                continue;
            }
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            Transform t = r.transform;
            Console.WriteLine("  " + Where(t, "img " + TexName(block.GetTexture("_MainTex")) + " ", t.localScale.x, t.localScale.y) + " " + Hex(block.GetColor("_Color")) + " order " + r.sortingOrder);
        }
        foreach (TextMeshPro tm in Object.FindObjectsOfType<TextMeshPro>())
        {
            Transform t = tm.transform;
            Console.WriteLine("  " + Where(t, "text \"" + tm.text + "\" ", t.localScale.x * tm.GetPreferredValues(tm.text).x, t.localScale.y) + " " + Hex(tm.color)
                + " order " + tm.sortingOrder + " " + tm.fontStyle.ToString().ToLowerInvariant()
                + (tm.alignment == TextAlignmentOptions.Left ? " left" : ""));
        }
        foreach (Camera cam in Object.FindObjectsOfType<Camera>())
            Console.WriteLine("  camera " + cam.name + " " + cam.targetTexture.width + "x" + cam.targetTexture.height);
    }
}
