/*
 * The plug-in's entries in its BepInEx config file, bound once by Plugin.Awake. Enemy names are
 * bound on first use, one entry per game name under their own section, so a player can rename an
 * enemy by editing the file.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace EnemyTimer
{
    internal static class Settings
    {
        /// <summary>
        /// Per-enemy name entries go under this section, apart from the fixed sections bound in
        /// Bind.
        /// </summary>
        private const string NamesSection = "Enemy Names";

        public static ConfigEntry<bool> PluginEnabled;
        public static ConfigEntry<bool> ListEnabled;
        public static ConfigEntry<string> ShowType;
        public static ConfigEntry<int> NameLimit;
        public static ConfigEntry<bool> AutoPosition;
        public static ConfigEntry<bool> ShrinkToFit;
        public static ConfigEntry<float> BottomMargin;
        public static ConfigEntry<float> ListX;
        public static ConfigEntry<float> ListY;
        public static ConfigEntry<bool> LevelTimerEnabled;
        public static ConfigEntry<float> LevelTimerX;
        public static ConfigEntry<float> LevelTimerY;

        /// <summary>
        /// Kept by Bind so NameOf can bind entries later; NameOf before Bind has no file to bind
        /// to.
        /// </summary>
        private static ConfigFile config;
        /// <summary>
        /// One entry per game name, so repeated lookups bind each name only once.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> names = new Dictionary<string, ConfigEntry<string>>();

        public static void Bind(ConfigFile file)
        {
            config = file;
            // A second Bind with another file empties the cache, so names are bound again in the
            // new file and not read from entries of the old one.
            names.Clear();
            // Keys come from the field names, so renaming a field changes its key in the file, and
            // a value saved under the old key is no longer read.
            PluginEnabled = file.Bind("General", nameof(PluginEnabled), true,
                "Turns the whole mod on or off; takes effect when the game starts.");
            ListEnabled = file.Bind("Enemy List", nameof(ListEnabled), true,
                "Shows the enemy list while the map is open.");
            ShowType = file.Bind("Enemy List", nameof(ShowType), "ALL",
                "Which enemies the list shows: ALL (every enemy, alive or with its respawn time), Alive (only alive ones), Dead (only dead ones, no times) or DeadTimer (only dead ones, with their respawn times).");
            NameLimit = file.Bind("Enemy List", nameof(NameLimit), 12,
                "Characters an enemy name keeps before it is cut off with \"..\".");
            AutoPosition = file.Bind("Enemy List", nameof(AutoPosition), true,
                "Places the list's last line just above the bottom of the screen; off keeps it at ListY.");
            ShrinkToFit = file.Bind("Enemy List", nameof(ShrinkToFit), true,
                "Shrinks the font of a long list so that it does not reach the top of the HUD.");
            BottomMargin = file.Bind("Enemy List", nameof(BottomMargin), 10f,
                "Space between the bottom of the screen and the list's last line.");
            ListX = file.Bind("Enemy List", nameof(ListX), 250f,
                "Horizontal position of the list; at 0 or more it slides in from the right, below 0 from the left.");
            ListY = file.Bind("Enemy List", nameof(ListY), -80f,
                "Vertical position of the list when AutoPosition is off.");
            LevelTimerEnabled = file.Bind("Level Timer", nameof(LevelTimerEnabled), true,
                "Shows the time spent in the level.");
            LevelTimerX = file.Bind("Level Timer", nameof(LevelTimerX), -250f,
                "Horizontal position of the level timer; at 0 or more it slides in from the right, below 0 from the left.");
            LevelTimerY = file.Bind("Level Timer", nameof(LevelTimerY), 165f,
                "Vertical position of the level timer.");
        }

        /// <summary>The name shown for the game's enemy name, as the player set it in the config.</summary>
        public static string NameOf(string enemyName)
        {
            // The first call for a name binds it with itself as the default: NameOf("Bird") adds
            // "Bird = Bird" under [Enemy Names], or, if the file already holds "Bird = Crow",
            // returns "Crow".
            if (!names.TryGetValue(enemyName, out var entry))
                names[enemyName] = entry = config.Bind(NamesSection, enemyName, enemyName,
                    $"Name shown for {enemyName}.");
            // Read on every call, so a changed entry shows at the next call without a new Bind.
            return entry.Value;
        }
    }
}
