using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Vitals;

/// <summary>Another player in a Fusion lobby.</summary>
internal sealed class Peer
{
    public int SmallId;
    public string Name;
    public Transform Head;
}

/// <summary>
/// The link to the Fusion multiplayer mod, read by member name so Vitals runs without it.
/// </summary>
internal static class FusionLink
{
    private static Type _player;
    private static bool _tried;
    private static float _next;

    /// <summary>The other players, rebuilt by Refresh.</summary>
    public static readonly List<Peer> Cached = new List<Peer>();

    /// <summary>True when the Fusion mod is loaded. Mods load before the first frame, so one look is enough.</summary>
    public static bool Present
    {
        get
        {
            if (!_tried)
            {
                _tried = true;
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if ((_player = a.GetType("LabFusion.Entities.NetworkPlayer")) != null) break;
            }
            return _player != null;
        }
    }

    /// <summary>Rebuilds Cached at most once a second: every player but the local one that has a head.</summary>
    public static void Refresh(float now)
    {
        if (!Present || now < _next) return;
        _next = now + 1f;
        Cached.Clear();
        const BindingFlags st = BindingFlags.Public | BindingFlags.Static;
        object all = _player.GetProperty("Players", st)?.GetValue(null) ?? _player.GetField("Players", st)?.GetValue(null);
        if (all is not IEnumerable players) return;
        foreach (object p in players)
        {
            if (Reflect.Get(Reflect.Get(p, "NetworkEntity"), "IsOwner") is true) continue;
            var head = Reflect.Get(Reflect.Get(p, "RigRefs"), "Head") as Transform;
            if (head == null) continue;
            Cached.Add(new Peer
            {
                SmallId = Convert.ToInt32(Reflect.Get(Reflect.Get(p, "PlayerId"), "SmallId")),
                Name = Reflect.Get(p, "Username") as string,
                Head = head
            });
        }
    }
}
