using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace Vitals.Tests;

/// <summary>The stand-in host run as its own process on a scene, in a folder of its own.</summary>
internal sealed class HostRun
{
    public readonly string Dir, Output;

    private HostRun(string dir, string output) { Dir = dir; Output = output; }

    public static HostRun Of(string scene, string dir = null)
    {
        dir ??= Directory.CreateTempSubdirectory("vitals").FullName;
        File.WriteAllText(Path.Combine(dir, "test.scene"), scene);
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        psi.ArgumentList.Add("test.scene");
        using var p = Process.Start(psi)!;
        Task<string> err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err.Result);
        return new HostRun(dir, output);
    }

    /// <summary>What each draw printed, in order.</summary>
    public string[] Draws => DrawsIn(Output);
    public static string[] DrawsIn(string output) => output.Split("draw at ").Skip(1).Select(d => d.Split("\n[")[0]).ToArray();

    /// <summary>The thought line a draw shows, or null.</summary>
    public static string Thought(string draw) =>
        Regex.Match(draw, "hud text \"(.*)\" .* order 30 ") is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>A section of the thoughts file the run wrote out.</summary>
    public List<string> Lines(string section) =>
        ModHelpers.ReadSections(Path.Combine(Dir, "UserData", "Vitals", "thoughts.txt"), "idle")[section];

    /// <summary>The fear the light sensor logged last.</summary>
    public float Fear => float.Parse(Regex.Matches(Output, @"fear (\d\.\d\d)")[^1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
}
