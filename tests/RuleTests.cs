/*
 * Checks the helpers under the jobs directly: the section reader for the text files, name-based
 * reflection, the player health reading, the Fusion peer cache, and, by driving Host.Program
 * command by command, reloading an edited npcs file. Sharing the "static" collection with the
 * toolkit tests keeps the two classes from running in parallel, since both set static state such
 * as Player fields and Console.Out.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using UnityEngine;
using Xunit;

namespace Vitals.Tests;

/// <summary>The rules the jobs rest on, and the one job that edits a file while the mod runs.</summary>
[Collection("static")]
public class RuleTests
{
    /// <summary>
    /// Has a property, an int field, a double field and two Name overloads, so that Reflect is
    /// tested on each kind of member and has to pick an overload by the number of arguments.
    /// </summary>
    private sealed class Target
    {
        public float Value { get; set; }
        public int Count = 0;
        public double Ratio = 0.5;
        public string Name(string a) => "one " + a;
        public string Name(string a, string b) => "two " + a + b;
    }

    [Fact]
    public void SectionsSkipCommentsLowercaseNamesAndMergeRepeats()
    {
        string f = Path.GetTempFileName();
        // "first" comes before any header, so it goes under the default "idle". "[ Danger ]" is
        // trimmed and lowercased, so it joins the later "[danger]". The "#" line and blank lines
        // are skipped.
        File.WriteAllText(f, "# note\nfirst\n\n[ Danger ]\nA\n[peace]\nb\n[danger]\nc\n");
        var d = ModHelpers.ReadSections(f, "idle");
        Assert.Equal(new[] { "first" }, d["idle"]);
        Assert.Equal(new[] { "A", "c" }, d["danger"]);
        Assert.Equal(new[] { "b" }, d["peace"]);
    }

    [Fact]
    public void ReflectReadsWritesAndCallsByName()
    {
        var t = new Target();
        // The string "2.5" is converted to float and 3.0 to int. "many" cannot become an int, and
        // a missing member gives false.
        Assert.True(Reflect.Set(t, "Value", "2.5"));
        Assert.True(Reflect.Set(t, "Count", 3.0));
        Assert.False(Reflect.Set(t, "Missing", 1));
        Assert.False(Reflect.Set(t, "Count", "many"));
        Assert.Equal(2.5f, Reflect.Float(t, "Value", -1f));
        Assert.Equal(3f, Reflect.Float(t, "Count", -1f));
        Assert.Equal(0.5f, Reflect.Float(t, "Ratio", -1f));
        Assert.Equal(-1f, Reflect.Float(t, "Missing", -1f));
        Assert.Null(Reflect.Get(null, "Value"));
        Assert.Equal("two xy", Reflect.Call(t, "Name", "x", "y"));
    }

    [Fact]
    public void HealthReadsAsFullWithoutARigAndAZeroMaxReadsAsHundred()
    {
        // With no rig, Cur gives -1 and Frac gives full. With a max of 0, read as 100, a health of
        // 50 gives 0.5, and 120 gives 1.
        Player.RigManager = null;
        Assert.Equal(-1f, PlayerVitals.Cur());
        Assert.Equal(1f, PlayerVitals.Frac());
        var rig = new GameObject("RigManager").AddComponent<RigManager>();
        Player.RigManager = rig;
        rig.health.max_Health = 0f;
        rig.health.curr_Health = 50f;
        Assert.Equal(0.5f, PlayerVitals.Frac());
        PlayerVitals.SetCur(120f);
        Assert.Equal(1f, PlayerVitals.Frac());
    }

    [Fact]
    public void FusionPeersLeaveOutTheLocalAndHeadlessPlayersAndRefreshOnceASecond()
    {
        NetworkPlayer Add(byte id, string name, bool owner, Transform head)
        {
            var p = new NetworkPlayer { PlayerId = new PlayerId { SmallId = id }, Username = name, RigRefs = new RigRefs { Head = head }, NetworkEntity = new NetworkEntity { IsOwner = owner } };
            NetworkPlayer.Players.Add(p);
            return p;
        }
        // Player 0 is owned locally and Ghost has no head, so only Sam is kept. Late joins at
        // 10000.5, within the second, and is picked up only by the refresh at 10001.
        NetworkPlayer.Players.Clear();
        Add(0, "me", true, new GameObject("mine").transform);
        Add(7, "Sam", false, new GameObject("head").transform);
        Add(8, "Ghost", false, null);
        Assert.True(FusionLink.Present);
        FusionLink.Refresh(10000f);
        Assert.Equal(new[] { (7, "Sam") }, FusionLink.Cached.Select(p => (p.SmallId, p.Name)));
        Add(9, "Late", false, new GameObject("late").transform);
        FusionLink.Refresh(10000.5f);
        Assert.Single(FusionLink.Cached);
        FusionLink.Refresh(10001f);
        Assert.Equal(2, FusionLink.Cached.Count);
        NetworkPlayer.Players.Clear();
    }

    [Fact]
    public void ReloadTakesAnEditedNpcsFile()
    {
        string was = Directory.GetCurrentDirectory();
        TextWriter console = Console.Out;
        var output = new StringWriter();
        // The host runs in a new temporary folder so that its UserData files are written there,
        // and its output is captured. The finally block puts the console and the working folder
        // back for the other tests.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("vitals").FullName);
        Console.SetOut(output);
        try
        {
            Host.Program.BuildRig();
            Host.Program.Start();
            Host.Program.Run("npc Zombie 1 0 1");
            Host.Program.Run("frames 90");
            Host.Program.Run("draw");
            // Zombie is added under hostile only after the first draw, so only the draw after the
            // reload gives a thought.
            File.AppendAllText(Path.Combine("UserData", "Vitals", "npcs.txt"), "\n[hostile]\nzombie\n");
            Host.Program.Run("menu Vitals > Thoughts > Reload the files");
            Host.Program.Run("frames 200");
            Host.Program.Run("draw");
        }
        finally { Console.SetOut(console); Directory.SetCurrentDirectory(was); }
        string[] draws = HostRun.DrawsIn(output.ToString());
        Assert.Null(HostRun.Thought(draws[0]));
        Assert.NotNull(HostRun.Thought(draws[1]));
    }
}
