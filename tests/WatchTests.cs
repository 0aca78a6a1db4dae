/*
 * Sets a rig's health across successive frames and checks which Damaged, Died and Respawned events
 * Watch.Update raises, and in what order.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace Vitals.Tests;

// Everything here shares the mod's and the stand-ins' static state, so nothing runs in parallel.
[CollectionDefinition("static", DisableParallelization = true)]
public class StaticState { }

[Collection("static")]
public class WatchTests
{
    [Fact]
    public void HealthEdgesFireDamagedDiedAndRespawned()
    {
        var rig = new GameObject("RigManager").AddComponent<RigManager>();
        Player.RigManager = rig;
        var events = new List<string>();
        Watch.Damaged += d => events.Add("damaged " + d);
        Watch.Died += () => events.Add("died");
        Watch.Respawned += () => events.Add("respawned");
        // Each sample advances Time.frameCount before calling Update, so every call is seen as a
        // new frame.
        void At(float hp) { rig.health.curr_Health = hp; Time.frameCount++; Watch.Update(Time.frameCount); }

        // The first reading raises nothing; only the drop to 60 reports damage of 40.
        At(100f);
        At(60f);
        Assert.Equal(new[] { "damaged 40" }, events);
        // Falling from 60 to 0 reports damage of 60 before Died.
        At(0f);
        Assert.True(Watch.IsDead);
        Assert.Equal(new[] { "damaged 40", "damaged 60", "died" }, events);
        At(100f);
        Assert.False(Watch.IsDead);
        Assert.Equal("respawned", events[^1]);
    }
}
