/*
 * The game's private fields that the plug-in reads, found once by name with Harmony's AccessTools.
 * A missing field throws from the static constructor, which Plugin.Awake forces to run, so a game
 * version without them turns the mod off instead of failing later.
 */
using HarmonyLib;
using UnityEngine;

namespace EnemyTimer
{
    internal static class GameFields
    {
        private static readonly AccessTools.FieldRef<SemiUI, Vector2> currentPosition =
            AccessTools.FieldRefAccess<SemiUI, Vector2>("currentPosition");
        private static readonly AccessTools.FieldRef<MapToolController, bool> mapActive =
            AccessTools.FieldRefAccess<MapToolController, bool>("active");
        private static readonly AccessTools.FieldRef<EnemyParent, bool> spawned =
            AccessTools.FieldRefAccess<EnemyParent, bool>("spawned");
        private static readonly AccessTools.FieldRef<EnemyParent, float> despawnedTimer =
            AccessTools.FieldRefAccess<EnemyParent, float>("despawnedTimer");

        /// <summary>SemiUI's animated position, read and written in place.</summary>
        public static ref Vector2 CurrentPosition(SemiUI ui) => ref currentPosition(ui);

        public static bool MapActive(MapToolController controller) => mapActive(controller);

        public static bool Spawned(EnemyParent enemy) => spawned(enemy);

        /// <summary>Seconds the game still counts down before the enemy respawns; on the host only.</summary>
        public static float RespawnTimer(EnemyParent enemy) => despawnedTimer(enemy);
    }
}
