using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Vitals.Tests;

/// <summary>The toolkit the mod carries: sounds, controller input, lines.</summary>
[Collection("static")]
public class ToolkitTests
{
    /// <summary>
    /// Writes a PCM WAV: byte rate = rate × channels × bits / 8 and block align = channels × bits /
    /// 8. For example, 48000 Hz, 2 channels, 16 bits gives 192000 and 4. The data size is two bytes
    /// per sample.
    /// </summary>
    private static byte[] Wav(short channels, int rate, short bits, params short[] samples)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        // An odd chunk before fmt, padded to even, as RIFF does.
        w.Write("LIST"u8); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 });
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate);
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (short x in samples) w.Write(x);
        return s.ToArray();
    }

    /// <summary>
    /// Copies out every sample of the clip through GetData from offset 0.
    /// </summary>
    private static float[] Samples(AudioClip c)
    {
        var a = new Il2CppStructArray<float>(new float[c.samples]);
        c.GetData(a, 0);
        return Enumerable.Range(0, a.Length).Select(i => a[i]).ToArray();
    }

    [Fact]
    public void SoundKitBuildsEveryNamedClipAndReadsSixteenBitWav()
    {
        foreach (string n in "beep blip chime thud footstep heartbeat breath whisper static thunder creak drone hum wind rain crickets sting scare".Split(' '))
            Assert.True(SoundKit.Get(n).samples > 1000, n);
        Assert.Null(SoundKit.Get("nothing"));

        string dir = Directory.CreateTempSubdirectory("vitals").FullName;
        // 16384 / 32768 = 0.5. The stereo frames (16384, 0) and (-8192, -8192) average to a mono
        // 0.25 and -0.25. The 8-bit file must be refused with null.
        File.WriteAllBytes(Path.Combine(dir, "mono.wav"), Wav(1, 22050, 16, 16384, -16384));
        File.WriteAllBytes(Path.Combine(dir, "stereo.wav"), Wav(2, 48000, 16, 16384, 0, -8192, -8192));
        File.WriteAllBytes(Path.Combine(dir, "eight.wav"), Wav(1, 22050, 8, 100));
        AudioClip mono = SoundKit.FromWav(Path.Combine(dir, "mono.wav"));
        AudioClip stereo = SoundKit.FromWav(Path.Combine(dir, "stereo.wav"));
        Assert.Equal((22050, 1), (mono.frequency, mono.channels));
        Assert.Equal(new[] { 0.5f, -0.5f }, Samples(mono));
        Assert.Equal((48000, 1), (stereo.frequency, stereo.channels));
        Assert.Equal(new[] { 0.25f, -0.25f }, Samples(stereo));
        Assert.Null(SoundKit.FromWav(Path.Combine(dir, "eight.wav")));
    }

    [Fact]
    public void SoundKitPlaysThroughSources()
    {
        // Flat plays on kit_audio under the head, and At plays from the given point. A loop at
        // volume 0 stops, and StopLoops stops the loop that was restarted.
        Player.Head = new GameObject("Head").transform;
        SoundKit.Flat("beep");
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.name == "kit_audio" && s.isPlaying && s.transform.parent == Player.Head);
        SoundKit.At("thud", new Vector3(1f, 2f, 3f));
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.clip == SoundKit.Get("thud") && s.isPlaying && s.transform.position.y == 2f);
        SoundKit.Loop("hum", 0.5f);
        AudioSource hum = Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "kit_loop_hum");
        Assert.True(hum.isPlaying && hum.loop && hum.volume == 0.5f);
        SoundKit.Loop("hum", 0f);
        Assert.False(hum.isPlaying);
        SoundKit.Loop("hum", 1f);
        SoundKit.StopLoops();
        Assert.False(hum.isPlaying);
    }

    [Fact]
    public void ControllerInputReadsButtonsEdgesStickAndDumps()
    {
        var c = new GameObject("RightController").AddComponent<BaseController>();
        Player.RightController = c;
        Player.LeftController = null;
        // Advances Time.frameCount before each read, so every call is a new frame.
        bool Down() { Time.frameCount++; return ControllerInput.Down(true, Btn.A); }

        c.A = true;
        Assert.True(ControllerInput.Held(true, Btn.A));
        Assert.False(ControllerInput.Held(false, Btn.A));
        // Down is true only on the frame the button goes from up to down. A second read in the
        // same frame repeats true, and holding or releasing gives false until the next press.
        Assert.True(Down());
        Assert.True(ControllerInput.Down(true, Btn.A));
        Assert.False(Down());
        c.A = false;
        Assert.False(Down());
        c.A = true;
        Assert.True(Down());

        // A trigger is pressed past 0.6 through its second name.
        c.Trigger = 0.5f;
        Assert.False(ControllerInput.Held(true, Btn.Trigger));
        c.Trigger = 0.7f;
        Assert.True(ControllerInput.Held(true, Btn.Trigger));
        // Btn.None is never held.
        Assert.False(ControllerInput.Held(true, Btn.None));

        c.Axis = new Vector2(0.25f, -1f);
        Assert.Equal(new Vector2(0.25f, -1f), ControllerInput.Stick(true));
        // With no left controller the stick reads zero.
        Assert.Equal(Vector2.zero, ControllerInput.Stick(false));

        var log = new StringWriter();
        TextWriter was = Console.Out;
        Console.SetOut(log);
        // Dump writes through the MelonLogger instance to the console, which is captured here.
        try { ModHelpers.Log = new MelonLogger.Instance("Vitals"); ControllerInput.Dump(); }
        finally { Console.SetOut(was); }
        Assert.Contains("left controller: none", log.ToString());
        Assert.Contains("GetAButton = True", log.ToString());
        Assert.Contains("GetTrigger = 0.7", log.ToString());
    }

    [Fact]
    public void LinesAndRingsTakePooledLineRenderers()
    {
        LineRenderer[] Lit() => Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled).ToArray();
        DrawKit.Begin();
        DrawKit.Line(Vector3.zero, Vector3.up, Color.red, 0.01f);
        DrawKit.Ring(Vector3.zero, Vector3.right, Vector3.up, 1f, 0.5f, Color.white, 0.01f);
        DrawKit.End();
        // A line has 2 points and a ring 29. Since index 7 is a quarter of the way round, the 29
        // points are 28 steps, with the last point back at the start.
        Assert.Equal(new[] { 2, 29 }, Lit().Select(l => l.positionCount));
        // A quarter of the way round, the ring is at b times its second radius.
        Assert.InRange(Lit()[1].GetPosition(7).y, 0.4999f, 0.5001f);
        int pooled = Object.FindObjectsOfType<LineRenderer>().Length;
        DrawKit.Begin();
        DrawKit.Rect(Vector3.zero, Vector3.right, Vector3.up, 1f, 1f, Color.white, 0.01f);
        DrawKit.End();
        Assert.Equal(new[] { 5 }, Lit().Select(l => l.positionCount));
        // The rectangle is 4 corners plus a closing point. It reuses pooled renderers, so their
        // count does not grow, and those left unused are disabled.
        Assert.Equal(pooled, Object.FindObjectsOfType<LineRenderer>().Length);
    }
}
