// Stand-in for Photon (PUN): the one room that every player in this process shares, as the server
// would relay it, its custom properties and the view ids, with only what this mod and the start call.
using System.Collections.Generic;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;

    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; }

        /// <summary>Null until the host joins a room.</summary>
        public static Room? CurrentRoom { get; set; }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new();

        /// <summary>Merges the given properties into the room's.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var (key, value) in propertiesToSet) CustomProperties[key] = value;
            return true;
        }
    }
}
