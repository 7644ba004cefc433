/*
 * Loads the plugin, patches the game and builds three HUD panels, and also holds pure helpers for
 * list order, time text, layout fitting, respawn estimates and a flat int packet. Awake binds the
 * settings and forces GameFields to initialise. It then applies every patch class in Patches.All
 * on its own, and Update calls RespawnTimes.HostTick each frame until that throws once. When level
 * generation finishes, LevelReady calls HudBuilder.Build, which clones the Health, Big Message and
 * Stats HUD objects and attaches LevelTimerUI, RespawnMessageUI and EnemyListUI. The other patches
 * pass spawn, despawn and noise events to RespawnTimes and keep the list shown while the map is
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyTimer
{
    /// <summary>
    /// Pure functions only, nothing in here touches the game.
    /// </summary>
    public static class Logic
    {
        // ----- packet -----
        public const int PacketVersion = 1;

        /// <summary>Encoded time of an enemy that is alive right now.</summary>
        public const int AliveMarker = -1;

        /// <summary>
        /// Stable order for the list: tier first, then name, then photon view id.
        /// </summary>
        public static List<T> Order<T>(IReadOnlyList<T> items, Func<T, int> tier, Func<T, string> name, Func<T, int> id) =>
            items.Select((item, index) => (item, index))
                .Select(x => (x.item, x.index, tier: tier(x.item), name: name(x.item) ?? "", id: id(x.item)))
                .GroupBy(x => (x.tier, x.name))
                .OrderByDescending(g => g.Key.tier)
                .ThenBy(g => g.Min(x => x.id))
                .ThenBy(g => g.Min(x => x.index))
                .SelectMany(g => g.OrderBy(x => x.id).ThenBy(x => x.index))
                .Select(x => x.item)
                .ToList();

        /// <summary>Colored duration, zero-value pieces left out.</summary>
        public static string FormatTime(float seconds, string numberColor, string unitColor)
        {
            // Each piece wraps its number and its unit in separate TextMeshPro color tags; the #
            // is added here, so callers pass bare hex digits.
            string Piece(int value, string unit) =>
                $"<color=#{numberColor}>{value}</color><color=#{unitColor}>{unit}</color>";

            // Negative input clamps to zero and the fraction is dropped, so 3725.9 seconds gives
            // hours 1, minutes 2 and seconds 5.
            var total = (int)Math.Max(0f, seconds);
            var hours = total / 3600;
            // % and / have equal precedence and run left to right, so this is (total % 3600) / 60,
            // the minutes within the current hour.
            var minutes = total % 3600 / 60;
            var text = "";
            if (hours > 0)
                text += Piece(hours, "h ");
            // Minutes still appear as 0m when there are hours, so 3605 reads 1h 0m 5s; seconds
            // always appear, so 0 reads 0s.
            if (minutes > 0 || hours > 0)
                text += Piece(minutes, "m ");
            return text + Piece(total % 60, "s");
        }

        /// <summary>Cut a name down to its configured limit, marking the cut.</summary>
        public static string Truncate(string value, int maxChars) =>
            value.Length > maxChars ? value.Substring(0, maxChars) + ".." : value;

        /// <summary>
        /// Shrink factor that stops the list above a position line. Returns 1 when there is
        /// plenty of room. <paramref name="headerAbove"/> is the distance from the line of its
        /// first line up to the header; <paramref name="fullHeight"/> how tall the list is at a
        /// factor of 1.
        /// </summary>
        public static float FitFactor(float bottom, float top, float headerAbove, float fullHeight, float minimum)
        {
            // A list of near-zero height would divide by almost nothing, so it keeps full size.
            if (fullHeight <= 0.01f)
                return 1f;
            // Room between the bottom line and the header top, divided by the full height: bottom
            // -150, top 36, headerAbove 20 and fullHeight 200 give (36 - 20 + 150) / 200 = 0.83.
            var factor = (top - headerAbove - bottom) / fullHeight;
            // Clamped to the range from minimum to 1, so the list never grows past full size and
            // never shrinks below minimum, even if it then still crosses the top.
            return Math.Max(minimum, Math.Min(1f, factor));
        }

        /// <summary>
        /// Middle of the time range, scaled and at least one second. A kill counts three times.
        /// </summary>
        public static float EstimateRespawn(float min, float max, float decrease, float levelFactor, bool killed)
        {
            // For example, min 60, max 120, decrease 0.5 and levelFactor 1 give 45 seconds, or 135
            // after a kill; the 1-second floor applies before the kill multiplier, so a killed
            // estimate is at least 3 seconds.
            var estimate = Math.Max((min + max) * 0.5f * decrease * levelFactor, 1f);
            return killed ? estimate * 3f : estimate;
        }

        /// <summary>Version and server time first, then pairs of view id and time.</summary>
        public static int[] Encode(int serverTime, IReadOnlyList<KeyValuePair<int, int>> entries)
        {
            // Layout is version, server time, then id and time pairs, so the length is always
            // even, which Decode checks.
            var data = new int[2 + entries.Count * 2];
            data[0] = PacketVersion;
            data[1] = serverTime;
            for (var i = 0; i < entries.Count; i++)
            {
                data[2 + i * 2] = entries[i].Key;
                data[3 + i * 2] = entries[i].Value;
            }
            return data;
        }

        public static bool Decode(int[] data, Dictionary<int, int> target, out int serverTime)
        {
            // The target is cleared and serverTime zeroed before validation, so a rejected packet
            // leaves both empty rather than holding stale values.
            target.Clear();
            serverTime = 0;
            // A packet with an odd length or another version is rejected whole, never read in
            // part.
            if (data == null || data.Length < 2 || data.Length % 2 != 0 || data[0] != PacketVersion)
                return false;
            serverTime = data[1];
            // A view id repeated in the packet keeps the last time given for it.
            for (var i = 2; i < data.Length; i += 2)
                target[data[i]] = data[i + 1];
            return true;
        }

        /// <summary>Whether a sent countdown drifted off the current one by more than the
        /// tolerance. The alive marker only matches itself.</summary>
        public static bool NeedsUpdate(int sentMs, int elapsedMs, int currentMs, int toleranceMs)
        {
            // Switching between alive and counting always counts as a change, whatever the
            // tolerance.
            if (sentMs == AliveMarker || currentMs == AliveMarker)
                return sentMs != currentMs;
            // The sent value is aged by the elapsed time and floored at 0 before comparing: sent
            // 10000, elapsed 3000 and current 6500 give |7000 - 6500| = 500, an update only if the
            // tolerance is below 500.
            return Math.Abs(Math.Max(0, sentMs - elapsedMs) - currentMs) > toleranceMs;
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("REPO.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "EnemyTimer";
        public const string Name = "Enemy Timer";
        public const string Version = "1.1.0";
        /// <summary>
        /// Guid of another plugin, only looked up in Start to warn about double timers.
        /// </summary>
        private const string OriginalModGuid = "TimerPlugin";

        internal static ManualLogSource Log;
        /// <summary>
        /// Set on the first exception from HostTick and never cleared here, so sharing stays off
        /// for the rest of the session.
        /// </summary>
        private bool tickFailed;

        private void Awake()
        {
            Log = Logger;
            // Detached and marked HideAndDontSave, so the plugin object is hidden and kept when
            // scenes change, letting Update keep running.
            transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            Settings.Bind(Config);
            if (!Settings.PluginEnabled.Value)
            {
                Log.LogWarning("Disabled in the config.");
                // Disabling the component before the patches are applied means no hook is
                // installed and Update never runs.
                enabled = false;
                return;
            }

            try
            {
                // Runs GameFields' static constructor now, so any exception it throws turns the
                // mod off here, before a single patch touches the game.
                RuntimeHelpers.RunClassConstructor(typeof(GameFields).TypeHandle);
            }
            catch (Exception e)
            {
                Log.LogError($"This game version is not supported, the mod stays off:\n{e}");
                enabled = false;
                return;
            }

            var harmony = new Harmony(Guid);
            foreach (var patch in Patches.All)
            {
                try
                {
                    // CreateClassProcessor reads the class's HarmonyPatch attribute to find the
                    // target method.
                    harmony.CreateClassProcessor(patch).Patch();
                }
                catch (Exception e)
                {
                    // One failed patch does not stop the others.
                    Log.LogError($"Patch {patch.Name} failed:\n{e}");
                }
            }

            Log.LogInfo($"{Name} {Version} loaded.");
        }

        private void Start()
        {
            // Checked in Start rather than Awake, so plugins loaded after this one are already in
            // the table.
            if (enabled && Chainloader.PluginInfos.ContainsKey(OriginalModGuid))
                Log.LogWarning("TimerMod is active as well. Please disable it, otherwise every timer is shown twice.");
        }

        private void Update()
        {
            if (tickFailed)
                return;
            try
            {
                RespawnTimes.HostTick();
            }
            catch (Exception e)
            {
                // Runs every frame, one message is enough.
                tickFailed = true;
                Log.LogError($"Sharing respawn times stopped, clients will see estimates:\n{e}");
            }
        }
    }

    /// <summary>
    /// The game patches, applied one by one so that a single failure leaves the others working.
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// Only the classes listed here are ever applied, since Awake patches class by class
        /// instead of scanning the assembly.
        /// </summary>
        public static readonly Type[] All =
        {
            typeof(LevelReady),
            typeof(LevelNumberPosition),
            typeof(MapOpen),
            typeof(MenuOpen),
            typeof(EnemySpawned),
            typeof(EnemyDespawned),
            typeof(Noise),
        };

        // The HUD is built once the level has been generated.
        [HarmonyPatch(typeof(LevelGenerator), "GenerateDoneApply")]
        private static class LevelReady
        {
            private static void Postfix()
            {
                try
                {
                    // The HUD is only built when SemiFunc.RunIsLevel is true, and any exception is
                    // logged here instead of reaching the game's GenerateDoneApply.
                    if (SemiFunc.RunIsLevel())
                        HudBuilder.Build();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Building the HUD failed:\n{e}");
                }
            }
        }

        [HarmonyPatch(typeof(LevelUI), "Update")]
        private static class LevelNumberPosition
        {
            private static void Postfix(LevelUI __instance)
            {
                // Only acts once the enemy list exists, that is after HudBuilder ran; otherwise
                // the game's own placement stands.
                if (!EnemyListUI.instance || !__instance.transformOffset || !__instance.objectMoon)
                    return;
                // Overrides the offset after the game's Update each frame: 60 units left while the
                // moon widget is active, and 40 up either way.
                __instance.transformOffset.localPosition = new Vector3(__instance.objectMoon.activeSelf ? -60f : 0f, 40f, 0f);
            }
        }

        [HarmonyPatch(typeof(MapToolController), "Update")]
        private static class MapOpen
        {
            /// <summary>
            /// Set on the first exception; the list is then never shown again this session.
            /// </summary>
            private static bool failed;

            private static void Postfix(MapToolController __instance)
            {
                // Only the singleton controller counts, and only while GameFields reports the map
                // active; EnemyListUI hides itself every frame, so the list stays up only while
                // this keeps calling ShowList.
                if (failed || __instance != MapToolController.instance || !EnemyListUI.instance || !GameFields.MapActive(__instance))
                    return;
                try
                {
                    EnemyListUI.instance.ShowList();
                }
                catch (Exception e)
                {
                    // Runs every frame, one message is enough.
                    failed = true;
                    Plugin.Log.LogError($"Showing the enemy list failed:\n{e}");
                }
            }
        }

        // The menu covers the level timer and the respawn message.
        [HarmonyPatch(typeof(MenuPage), "LockAndHide")]
        private static class MenuOpen
        {
            private static void Postfix()
            {
                // Each panel is checked separately, because either clone may be missing if its
                // build failed.
                if (LevelTimerUI.instance)
                    LevelTimerUI.instance.Hide();
                if (RespawnMessageUI.instance)
                    RespawnMessageUI.instance.Hide();
            }
        }

        [HarmonyPatch(typeof(EnemyParent), "SpawnRPC")]
        private static class EnemySpawned
        {
            private static void Postfix(EnemyParent __instance)
            {
                // Only counts when GameFields.Spawned is true afterwards; otherwise neither
                // RespawnTimes nor the announcement hears of it.
                if (!GameFields.Spawned(__instance))
                    return;
                RespawnTimes.OnSpawned(__instance);
                if (RespawnMessageUI.instance)
                    RespawnMessageUI.instance.Announce($"{EnemyListUI.ColoredName(__instance)} respawned");
            }
        }

        [HarmonyPatch(typeof(EnemyParent), "DespawnRPC")]
        private static class EnemyDespawned
        {
            private static void Postfix(EnemyParent __instance)
            {
                // Every despawn is passed on without a check, unlike spawns.
                RespawnTimes.OnDespawned(__instance);
            }
        }

        [HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
        private static class Noise
        {
            /// <summary>
            /// Harmony fills radius from the SetInvestigate parameter of the same name.
            /// </summary>
            private static void Postfix(float radius)
            {
                RespawnTimes.OnNoise(radius);
            }
        }
    }

    /// <summary>
    /// Builds three of the game's own HUD objects by copying them, so the timer panels look
    /// exactly like every other piece of HUD instead of as debug text.
    /// </summary>
    internal static class HudBuilder
    {
        /// <summary>
        /// Build looks these names up under the HUD and skips any clone that already exists, so
        /// repeated level loads don't stack copies.
        /// </summary>
        private const string TimerName = "EnemyTimer Level Timer";
        private const string MessageName = "EnemyTimer Respawn Message";
        private const string ListName = "EnemyTimer Enemy List";

        public static void Build()
        {
            // Null when the canvas singleton is missing, which the check below reports.
            var hud = HUDCanvas.instance ? HUDCanvas.instance.transform.Find("HUD/Game Hud") : null;
            if (!hud)
            {
                Plugin.Log.LogError("The HUD was not found, the timers cannot be shown.");
                return;
            }
            if (!hud.Find(TimerName))
                BuildLevelTimer(hud);
            if (!hud.Find(MessageName))
                BuildRespawnMessage(hud);
            if (!hud.Find(ListName))
                BuildEnemyList(hud);
        }

        // The copy keeps the parent, so it lands in the same spot in the list as Health.
        private static void BuildLevelTimer(Transform hud)
        {
            var copy = UnityEngine.Object.Instantiate(hud.Find("Health").gameObject, hud);
            copy.name = TimerName;
            // DestroyImmediate, so HealthUI is gone before LevelTimerUI is added;
            // LevelTimerUI.Start reads the TextMeshProUGUI on this root, which stays.
            UnityEngine.Object.DestroyImmediate(copy.GetComponent<HealthUI>());
            // Children go back to front so the remaining indices stay valid while destroying.
            for (var i = copy.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
            copy.AddComponent<LevelTimerUI>();
        }

        // The copy of Big Message only loses its own component and its scanlines.
        private static void BuildRespawnMessage(Transform hud)
        {
            var copy = UnityEngine.Object.Instantiate(hud.Find("Big Message").gameObject, hud);
            copy.name = MessageName;
            // Removed at once so that only RespawnMessageUI drives the copy.
            UnityEngine.Object.DestroyImmediate(copy.GetComponent<BigMessageUI>());
            var scanlines = copy.transform.Find("Scanlines");
            if (scanlines)
                UnityEngine.Object.DestroyImmediate(scanlines.gameObject);
            copy.AddComponent<RespawnMessageUI>();
        }

        // The stats panel gets a second text column for the names, and its upgrades header
        // becomes the header of the list.
        private static void BuildEnemyList(Transform hud)
        {
            var copy = UnityEngine.Object.Instantiate(hud.Find("Stats").gameObject, hud);
            copy.name = ListName;

            var times = copy.transform.Find("StatsNumbers");
            times.name = "RespawnTimes";
            // The stats number column becomes the time column at x 225, and its clone below
            // becomes the name column at x 20, so both keep the stats font and style.
            times.GetComponent<RectTransform>().anchoredPosition = new Vector2(225f, 0f);

            var names = UnityEngine.Object.Instantiate(times.gameObject, copy.transform);
            names.name = "EnemyNames";
            names.GetComponent<RectTransform>().anchoredPosition = new Vector2(20f, 0f);

            var header = copy.transform.Find("Upgrades Header");
            header.name = "EnemiesHeader";
            header.GetComponent<RectTransform>().anchoredPosition = new Vector2(-35f, 60f);

            // The scanline reference is read before StatsUI is destroyed, then handed to
            // EnemyListUI, which turns it on and off with the list.
            var scanline = copy.GetComponent<StatsUI>().scanlineObject;
            UnityEngine.Object.DestroyImmediate(copy.GetComponent<StatsUI>());
            // The root's own text goes; the list draws only through the header and the two column
            // texts that EnemyListUI.Start looks up by name.
            UnityEngine.Object.DestroyImmediate(copy.GetComponent<TextMeshProUGUI>());
            copy.AddComponent<EnemyListUI>().scanline = scanline;

            // Called only when the list is newly built; LevelNumberPosition then shifts the level
            // UI each frame while the list exists.
            PlaceLevelNumber();
        }

        /// <summary>Moves the level's moon widget and turns its connecting line.</summary>
        private static void PlaceLevelNumber()
        {
            // Does nothing without the level UI or its moon widget, and the line is only moved if
            // the moon has a child named Line.
            if (!LevelUI.instance || !LevelUI.instance.objectMoon)
                return;
            var moon = LevelUI.instance.objectMoon.transform;
            moon.localPosition = new Vector3(120f, 30f, 0f);

            var line = moon.Find("Line");
            if (!line)
                return;
            line.localPosition = new Vector3(-75f, -55f, 0f);
            // Sets world rotation, not local, so the line ends at 90 degrees whatever the parents
            // are rotated by.
            line.rotation = Quaternion.Euler(0f, 0f, 90f);
        }
    }
}
