// Plays the host's part once for every test, as the example does: BepInEx loads the plug-in (first
// with a config file that turns it off, then with one that renames an enemy), the game builds a
// level and runs its frames. Harmony's patches are process-wide, so the tests run one at a time.
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnemyTimer.Tests
{
    internal static class Game
    {
        public static readonly Plugin Disabled;
        public static readonly bool PatchedWhileDisabled;
        public static readonly Plugin Loaded;

        static Game()
        {
            Directory.CreateDirectory("config");
            File.WriteAllText("config/EnemyTimer.cfg", "[General]\nPluginEnabled = False\n");
            Disabled = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
            PatchedWhileDisabled = Harmony.HasAnyPatches(Plugin.Guid);
            File.WriteAllText("config/EnemyTimer.cfg", "[Enemy Names]\nDuck = Quacker\n");
            Loaded = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
        }

        /// <summary>A new level on the host with an empty room, its first frames run.</summary>
        public static void NewLevel()
        {
            PhotonNetwork.IsMasterClient = true;
            PhotonNetwork.CurrentRoom.CustomProperties.Clear();
            LevelGenerator.Generate();
            Frames(0.2f);
        }

        public static void Frames(float seconds)
        {
            for (var i = (int)System.Math.Round(seconds / 0.02f); i > 0; i--)
                PlayerLoop.RunFrame(0.02f);
        }

        public static Transform Hud => HUDCanvas.instance.transform.Find("HUD/Game Hud");

        public static string Text(string path) => Hud.Find(path).GetComponent<TextMeshProUGUI>().GetParsedText();

        public static bool Shown(string name)
        {
            var ui = Hud.Find(name).GetComponent<SemiUI>();
            return ui.showPosition == ui.transform.localPosition;
        }

        public static EnemyParent Enemy(int tier, string name) =>
            EnemyDirector.instance.Spawn((EnemyParent.Difficulty)(tier - 1), name);
    }
}
