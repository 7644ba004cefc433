// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), not Photon
// itself: no network, one player's view of the room, whose custom properties are kept in memory.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>A dictionary whose indexer answers null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Merges the given properties into the room's, where every player reads them.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var property in propertiesToSet)
                CustomProperties[property.Key] = property.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
    }

    public static class PhotonNetwork
    {
        /// <summary>True for the host and in single player; the example switches it.</summary>
        public static bool IsMasterClient { get; set; } = true;

        /// <summary>Milliseconds, from the stand-in's game time.</summary>
        public static int ServerTimestamp => (int)(Time.time * 1000f);

        public static Room CurrentRoom { get; } = new Room();
    }
}
