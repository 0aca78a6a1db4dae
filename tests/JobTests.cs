/*
 * Runs the mod end to end through the test host. Each test writes a script of newline-separated
 * host commands, such as health, hold, npc, peer, frames, draw and menu paths, and hands it to
 * HostRun.Of, sometimes with the folder of an earlier run so saved files carry over. The checks
 * read the console output, the text printed by each draw command in order, the lines of a
 * thoughts-file section through Lines, and the fear value. Menu commands are built from the path
 * constants below and end either in a setting with its new value or in the name of an action.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Vitals.Tests;

/// <summary>Each job run from the host on a scene, as a player would meet it.</summary>
public class JobTests
{
    private const string Panel = "menu Vitals > Vitals panel (HP / weight / speed) > ";
    private const string Faces = "menu Vitals > Faces (avatar screenshots) > ";
    private const string Thoughts = "menu Vitals > Thoughts > ";
    private const string Debug = "menu Vitals > Debug > ";
    /// <summary>
    /// Sets both the faces and the panel to Off, so neither is drawn in the tests that start with
    /// this.
    /// </summary>
    private const string Quiet = Faces + "Where they show = Off\n" + Panel + "Where it shows = Off\n";

    /// <summary>
    /// Gives one draw after every block of frames, so Every(90, 2) is "frames 90\ndraw\nframes
    /// 90\ndraw\n".
    /// </summary>
    private static string Every(int frames, int times) => string.Concat(Enumerable.Repeat($"frames {frames}\ndraw\n", times));
    /// <summary>
    /// A null thought (a draw with no thought) never counts. A thought counts when some section
    /// line begins with it.
    /// </summary>
    private static bool From(List<string> lines, string thought) => thought != null && lines.Any(l => l.StartsWith(thought));

    [Fact]
    public void StartWritesTheTemplatesAndDrawsThePanel()
    {
        // With 42 of 100 health the panel prints 42%, and the first draw also proves the panel
        // image came up at start.
        var run = HostRun.Of("health 42 100\nframes 2\ndraw\n");
        Assert.Contains("[Vitals] Vitals ready", run.Output);
        foreach (string f in new[] { "thoughts.txt", "items.txt", "npcs.txt", "myname.txt" })
            Assert.True(File.Exists(Path.Combine(run.Dir, "UserData", "Vitals", f)), f);
        Assert.Contains("hud text \"42%\"", run.Draws[0]);
        Assert.Contains("hud img v_den_panel", run.Draws[0]);
    }

    [Fact]
    public void PanelShowsWeightWithTheCarryLineAndSpeedInEitherUnit()
    {
        // The weight is the left-hand 12 plus the holstered 3, so 15kg, and the empty right hand
        // shows as "-". Switching to km/h turns 2.5 m/s into 2.5 × 3.6 = 9.0.
        var run = HostRun.Of("speed 2.5\nhold left Crate 12\nholster Rifle 3\nframes 180\ndraw\n"
            + Panel + "Speed in km/h = true\nframes 1\ndraw\n");
        Assert.Contains("hud text \"15kg\"", run.Draws[0]);
        Assert.Contains("hud text \"L Crate 12.0   R -   Holster 3.0\"", run.Draws[0]);
        Assert.Contains("hud text \"2.5m/s\"", run.Draws[0]);
        Assert.Contains("hud text \"9.0km/h\"", run.Draws[1]);
    }

    [Fact]
    public void PanelGoesToTheChosenCornerOrWristInTheChosenSkin()
    {
        // The first draw puts the panel in the HUD's top-right corner. The second moves it to the
        // right wrist as a world image in the Fan skin, with the weight bar off so no kg text is
        // drawn.
        var run = HostRun.Of(Faces + "Where they show = Off\n" + Panel + "Where it shows = Hud\n" + Panel + "HUD corner = TopRight\nframes 2\ndraw\n"
            + Panel + "Where it shows = RightWrist\n" + Panel + "Skin = Fan\n" + Panel + "Weight bar = false\nframes 2\ndraw\n");
        Assert.Contains("hud img v_den_panel 1x1 az 27.0 el 17.0", run.Draws[0]);
        Assert.DoesNotContain("world img", run.Draws[0]);
        Assert.DoesNotContain("hud ", run.Draws[1]);
        Assert.Matches(@"world img v_fan_panel 1x1 at \(0\.\d\d", run.Draws[1]);
        Assert.DoesNotContain("kg", run.Draws[1]);
        Assert.Contains("v_fan_ico_sp", run.Draws[1]);
    }

    [Fact]
    public void LowHealthAndOverweightBlink()
    {
        // Frame 9 is 0.1 s, in the blink's lit half; frame 45 is 0.5 s, in its dark half.
        var run = HostRun.Of(Faces + "Where they show = Off\nhealth 20 100\nhold left Anvil 40\nframes 9\ndraw\nframes 36\ndraw\n");
        // The first draw comes at frame 9 and the second at 9 + 36 = 45. Each regex takes the
        // colour of every fill image in one draw, one for health at 20 of 100 and one for the 40
        // kg load.
        string[] lit = Regex.Matches(run.Draws[0], "hud img v_den_fill .* (#\\w+) ").Select(m => m.Groups[1].Value).ToArray();
        string[] dark = Regex.Matches(run.Draws[1], "hud img v_den_fill .* (#\\w+) ").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "#FF3C3CF2", "#FF473CF2" }, lit);
        Assert.Equal(new[] { "#FFFFFFF2", "#FFFFFFF2" }, dark);
    }

    [Fact]
    public void CarryLogNamesBothHandsAndTheHolsters()
    {
        // The "(Clone)" and "[2]" suffixes are dropped from the names in the log. The total is 1.5
        // + 0.3 + 3.5 = 5.3.
        var run = HostRun.Of("hold left Pistol (Clone) 1.5\nhold right Magazine 0.3\nholster Rifle [2] 3.5\nframes 1\n"
            + Debug + "Log what I am carrying\n");
        Assert.Contains("Carrying 5.3 kg: left hand 1.5 (Pistol), right hand 0.3 (Magazine), holstered 3.5 (Rifle).", run.Output);
        Assert.Contains("Inventory slot type found: True (1 slots)", run.Output);
    }

    [Fact]
    public void FacesShowMyCartoonAndPlayersNearestFirstWithinRange()
    {
        // The first draw sees both peers at resolution 128. Then health drops to 40 for the hurt
        // face, a 10 m range leaves out Far at 20 m, "peer 2 -" takes Near away, and the last draw
        // turns off both my face and the Fusion faces.
        var run = HostRun.Of(Panel + "Where it shows = Off\n" + Faces + "Where they show = Hud\n" + Thoughts + "Thoughts on = false\n"
            + Faces + "Resolution (0=64 1=96 2=128) = 2\npeer 1 Far 0 0 20\npeer 2 Near 0 0 3\nframes 30\ndraw\n"
            + "health 40 100\n" + Faces + "My face comes from = Cartoon\n" + Faces + "Only players closer than (m, 0 = any) = 10\n"
            + "peer 2 -\nframes 100\ndraw\n"
            + Faces + "Show my own face = false\n" + Faces + "Show Fusion players' faces = false\nframes 1\ndraw\n");
        string[] d = run.Draws;
        // The capture is blank here, so my face is the cartoon of my mood; the local player is no peer.
        Assert.Contains("hud img face_happy", d[0]);
        // Nearest first: Near at 3 m is written before Far at 20 m.
        Assert.True(d[0].IndexOf("\"Near\"") < d[0].IndexOf("\"Far\""));
        Assert.Contains("\"3 m\"", d[0]);
        Assert.Contains("\"20 m\"", d[0]);
        Assert.DoesNotContain("\"host\"", d[0]);
        Assert.Contains("hud img texture 128x128", d[0]);
        Assert.Contains("camera vitals_facecam 128x128", d[0]);
        Assert.Contains("hud img face_hurt", d[1]);
        Assert.DoesNotContain("Near", d[1]);
        Assert.DoesNotContain("Far", d[1]);
        Assert.Contains("camera vitals_facecam", d[1]);
        Assert.DoesNotContain("face", d[2]);
        Assert.DoesNotContain("camera", d[2]);
    }

    [Fact]
    public void HostileNpcGivesDangerAndFearWhileADeadOneIsIgnored()
    {
        // The dead Omniman gives no thought in 90 frames. A live one at (1, 0, 1), about 1.4 m
        // away, must give a line from the danger section and raise fear past 0.3.
        var run = HostRun.Of("npc Omniman 2 0 2 dead\nframes 90\ndraw\nnpc Omniman 1 0 1\nframes 200\ndraw\n" + Debug + "Log the light sensor\n");
        Assert.Null(HostRun.Thought(run.Draws[0]));
        Assert.Contains(HostRun.Thought(run.Draws[1]), run.Lines("danger"));
        Assert.True(run.Fear > 0.3f);
    }

    [Fact]
    public void DarknessBringsDarkThenMangledScaredLinesThenRelief()
    {
        // There are 25 draws 90 frames apart at ambient 0.02, then 30 at ambient 0.5.
        var run = HostRun.Of("ambient 0.02\n" + Every(90, 25) + Debug + "Log the light sensor\nambient 0.5\n" + Every(90, 30));
        string[] inDark = run.Draws.Take(25).Select(HostRun.Thought).Where(t => t != null).ToArray();
        List<string> darkLines = run.Lines("dark").Concat(run.Lines("scared")).ToList();
        Assert.True(run.Fear >= 0.55f);
        Assert.NotEmpty(inDark);
        // At least one thought said in the dark matches no dark or scared line as written.
        Assert.Contains(inDark, t => !From(darkLines, t));
        Assert.Contains(run.Draws.Skip(25), d => From(run.Lines("relief"), HostRun.Thought(d)));
    }

    [Fact]
    public void ThoughtsKeepTheCooldownNotifyAndForgetWhatWasSeenOnALevelChange()
    {
        // In order: a 900-frame wait, a peasant nearby for 90 frames, then a friend on the other
        // side for 990 frames, then a level change followed by 90 frames.
        var run = HostRun.Of(Thoughts + "Also send as notifications = true\nframes 900\nnpc Peasant 1 0 1\nframes 90\n"
            + "npc Friend 1 0 -1\nframes 990\nscene Level2\nframes 90\n");
        // Takes the text after each "[Notification] ... " in the output. Exactly two such
        // notifications must appear, and both must be lines from the peace section.
        string[] said = Regex.Matches(run.Output, @"\[Notification\] \.\.\. (.*)").Select(m => m.Groups[1].Value.Trim()).ToArray();
        Assert.Equal(2, said.Length);
        Assert.All(said, s => Assert.Contains(s, run.Lines("peace")));
    }

    [Fact]
    public void UsefulObjectsAndOtherPlayersGiveThoughts()
    {
        // The medkit appears after 900 quiet frames and is checked 180 frames later. The peer Sam
        // appears 720 frames after that draw and is checked after 180 more.
        var run = HostRun.Of(Quiet + "frames 900\nobject Medkit 1 0 1 0.8\nframes 180\ndraw\nframes 720\npeer 1 Sam 0 0 3\nframes 180\ndraw\n");
        Assert.True(From(run.Lines("useful"), HostRun.Thought(run.Draws[0])));
        Assert.True(From(run.Lines("player"), HostRun.Thought(run.Draws[1])));
    }

    [Fact]
    public void LowHealthAndAHeavyLoadGiveThoughts()
    {
        // 70 draws 90 frames apart cover 6300 frames. In that time both the 10-of-100 health and
        // the holstered 40 kg must each have given a thought.
        var run = HostRun.Of(Quiet + "health 10 100\nholster Anvil 40\n" + Every(90, 70));
        string[] said = run.Draws.Select(HostRun.Thought).ToArray();
        Assert.Contains(said, t => From(run.Lines("low"), t));
        Assert.Contains(said, t => From(run.Lines("heavy"), t));
    }

    [Fact]
    public void MenuFunctionsOpenTheFolderScareAndLogWhatIsNear()
    {
        // The lamp beside the player drives the light sensor log. The scary test thought sets fear
        // to exactly 0.8, and the nearby log names Omniman.
        var run = HostRun.Of(Quiet + "npc Omniman 2 0 2\nlamp 0 0 1 10 2\nframes 1\n" + Thoughts + "Open thoughts / items / npcs files\n"
            + Thoughts + "Test: think something scary\n" + Debug + "Log the light sensor\n" + Debug + "Log what is nearby (NPC names)\nframes 200\ndraw\n");
        string dir = Path.Combine(run.Dir, "UserData", "Vitals");
        Assert.True(Directory.Exists(dir));
        Assert.Contains("It is here: " + dir, run.Output);
        Assert.Contains("light sensor: 0.810 (from lights)", run.Output);
        Assert.Equal(0.8f, run.Fear);
        Assert.Contains("nearby: Omniman  /  Body", run.Output);
        Assert.NotNull(HostRun.Thought(run.Draws[0]));
    }

    [Fact]
    public void SettingsAreSavedAndReadBackOnTheNextStart()
    {
        // The first run only changes settings. The second run, in the same folder, must read them
        // back, so 5 m/s shows as 5 × 3.6 = 18km/h in the Fan skin.
        var first = HostRun.Of(Panel + "Speed in km/h = true\n" + Panel + "Skin = Fan\n");
        var next = HostRun.Of("speed 5\nframes 180\ndraw\n", first.Dir);
        Assert.Contains("hud text \"18km/h\"", next.Draws[0]);
        Assert.Contains("hud img v_fan_panel", next.Draws[0]);
    }

    [Fact]
    public void NothingIsDrawnWhileDeadAndDrawingResumesOnRespawn()
    {
        // At health 0 the draw has no image or text at all. After respawn the panel is back at
        // 100%, and the thought from before death is not shown again.
        var run = HostRun.Of("npc Omniman 1 0 1\nframes 60\ndraw\nhealth 0 100\nframes 2\ndraw\nhealth 100 100\nframes 2\ndraw\n");
        Assert.NotNull(HostRun.Thought(run.Draws[0]));
        Assert.DoesNotContain(" img ", run.Draws[1]);
        Assert.DoesNotContain(" text ", run.Draws[1]);
        Assert.Contains("hud text \"100%\"", run.Draws[2]);
        Assert.Null(HostRun.Thought(run.Draws[2]));
    }

    [Fact]
    public void APngInTheImagesFolderReplacesTheEmbeddedOne()
    {
        // A 4x3 PNG named v_den_panel in the Images folder takes the place of that one image only.
        // v_den_back stays at the embedded 1x1.
        string dir = Directory.CreateTempSubdirectory("vitals").FullName;
        string images = Directory.CreateDirectory(Path.Combine(dir, "UserData", "Vitals", "Images")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "red4x3.png"), Path.Combine(images, "v_den_panel.png"));
        var run = HostRun.Of("frames 1\ndraw\n", dir);
        Assert.Contains("hud img v_den_panel 4x3", run.Draws[0]);
        Assert.Contains("hud img v_den_back 1x1", run.Draws[0]);
    }
}
