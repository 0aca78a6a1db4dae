// Stand-in for the Fusion multiplayer mod (assembly LabFusion): the player list Vitals reads by
// reflection. The host adds and removes players.
using System.Collections.Generic;
using UnityEngine;

namespace LabFusion.Entities;

public class NetworkPlayer
{
    /// <summary>Every player in the lobby, the local one too.</summary>
    public static readonly List<NetworkPlayer> Players = new();
    public PlayerId PlayerId { get; set; }
    public string Username { get; set; }
    public RigRefs RigRefs { get; set; }
    public NetworkEntity NetworkEntity { get; set; }
}

public class PlayerId
{
    public byte SmallId { get; set; }
}

public class RigRefs
{
    public Transform Head { get; set; }
}

public class NetworkEntity
{
    /// <summary>True for the local player.</summary>
    public bool IsOwner { get; set; }
}
