/*
 * Respawn times of the level's enemies. The host reads the game's own countdowns and publishes them
 * as a custom property of the Photon room whenever one drifts from what was last sent or enemies
 * come or go; a client reads that packet, and estimates the enemies it saw despawn that the packet
 * does not hold.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace EnemyTimer
{
    /// <summary>How a respawn time was found; Exact is the game's own countdown.</summary>
    internal enum TimeKind
    {
        Exact,
        Alive,
        Estimated,
        Unknown,
    }

    internal static class RespawnTimes
    {
        private const string RoomKey = "EnemyTimer.RespawnTimes";
        private const float CheckInterval = 1f;
        private const int ToleranceMs = 500;

        /// <summary>What the host published last, by photon view id, and its server time.</summary>
        private static readonly Dictionary<int, int> sentTimes = new Dictionary<int, int>();
        private static int sentServerTime;
        private static bool published;
        private static float nextCheck;
        private static readonly Dictionary<int, int> roomTimes = new Dictionary<int, int>();
        /// <summary>When each enemy despawned on this client, and whether it was killed.</summary>
        private static readonly Dictionary<EnemyParent, (float time, bool killed)> despawns =
            new Dictionary<EnemyParent, (float, bool)>();

        public static void HostTick()
        {
            if (!PhotonNetwork.IsMasterClient || !EnemyDirector.instance || Time.time < nextCheck)
                return;
            nextCheck = Time.time + CheckInterval;
            var now = PhotonNetwork.ServerTimestamp;
            var current = new List<KeyValuePair<int, int>>();
            foreach (var enemy in EnemyDirector.instance.enemiesSpawned)
                if (enemy && enemy.photonView)
                    current.Add(new KeyValuePair<int, int>(enemy.photonView.ViewID,
                        GameFields.Spawned(enemy) ? Logic.AliveMarker : (int)(GameFields.RespawnTimer(enemy) * 1000f)));
            if (published && current.Count == sentTimes.Count && current.TrueForAll(entry =>
                    sentTimes.TryGetValue(entry.Key, out var sent) &&
                    !Logic.NeedsUpdate(sent, now - sentServerTime, entry.Value, ToleranceMs)))
                return;
            var packet = Logic.Encode(now, current);
            published = Logic.Decode(packet, sentTimes, out sentServerTime);
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomKey] = packet });
        }

        public static TimeKind Get(EnemyParent enemy, out float seconds)
        {
            seconds = 0f;
            if (GameFields.Spawned(enemy))
                return TimeKind.Alive;
            if (PhotonNetwork.IsMasterClient)
            {
                seconds = GameFields.RespawnTimer(enemy);
                return TimeKind.Exact;
            }
            if (PhotonNetwork.CurrentRoom?.CustomProperties[RoomKey] is int[] packet && enemy.photonView &&
                Logic.Decode(packet, roomTimes, out var serverTime) && roomTimes.TryGetValue(enemy.photonView.ViewID, out var ms))
            {
                if (ms == Logic.AliveMarker)
                    return TimeKind.Alive;
                seconds = Math.Max(0, ms - (PhotonNetwork.ServerTimestamp - serverTime)) / 1000f;
                return TimeKind.Exact;
            }
            if (!despawns.TryGetValue(enemy, out var despawn))
                return TimeKind.Unknown;
            var director = EnemyDirector.instance;
            seconds = Logic.EstimateRespawn(enemy.despawnedTimeMin, enemy.despawnedTimeMax,
                director.respawnMultiplier, director.levelFactor, despawn.killed) - (Time.time - despawn.time);
            return TimeKind.Estimated;
        }

        public static void OnSpawned(EnemyParent enemy) => despawns.Remove(enemy);

        public static void OnDespawned(EnemyParent enemy) => despawns[enemy] = (Time.time, enemy.killed);

        /// <summary>A noise can change what the enemies do, so the next HostTick checks at once.</summary>
        public static void OnNoise(float radius) => nextCheck = 0f;
    }
}
