// One test a job, through the plug-in as BepInEx and the game join it, then the branches the jobs
// rest on: the ShowType filter, the list's fit and the kinds of time that RespawnTimes answers.
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static EnemyTimer.Tests.Game;

namespace EnemyTimer.Tests
{
    /// <summary>
    /// Every test starts with NewLevel, which runs on the single plug-in that Game loads. The
    /// settings are shared by all the tests, so a test that changes one sets it again before it
    /// ends.
    /// </summary>
    public class JobTests
    {
        private const string Timer = "EnemyTimer Level Timer";
        private const string Message = "EnemyTimer Respawn Message";
        private const string List = "EnemyTimer Enemy List";

        /// <summary>
        /// Each line of the column's text is one row of the list, so an index into the result picks
        /// the same enemy in EnemyNames and in RespawnTimes.
        /// </summary>
        private static string[] Column(string name) => Text($"{List}/{name}").Split('\n');

        [Fact]
        public void PluginPatchesTheGameUnlessDisabledInTheConfig()
        {
            NewLevel();
            Assert.False(Disabled.enabled);
            Assert.False(PatchedWhileDisabled);
            Assert.True(Loaded.enabled);
            // The count covers every method that Harmony has patched in the process, and that
            // count comes only from Loaded, because the disabled load patched nothing.
            Assert.Equal(7, Harmony.GetAllPatchedMethods().Count());
        }

        [Fact]
        public void HudPanelsAreBuiltOncePerLevel()
        {
            NewLevel();
            // Calls the generator's completion step a second time through reflection.
            // Assert.Single then fails if that second call added a duplicate panel.
            AccessTools.Method(typeof(LevelGenerator), "GenerateDoneApply").Invoke(HUDCanvas.instance.transform.parent.Find("Level Generator").GetComponent<LevelGenerator>(), null);
            foreach (var name in new[] { Timer, Message, List })
                Assert.Single(Enumerable.Range(0, Hud.childCount), i => Hud.GetChild(i).name == name);
        }

        [Fact]
        public void LevelTimerCountsAndHidesInTheMenuOrWhenDisabled()
        {
            NewLevel();
            Frames(2f);
            // NewLevel has already run 0.2 s, so 2.2 s have passed and the timer reads 00:02.
            Assert.Equal("00:02", Text(Timer));
            Assert.True(Shown(Timer));
            MenuPage.instance.gameObject.SetActive(true);
            Frames(0.2f);
            Assert.False(Shown(Timer));
            MenuPage.instance.gameObject.SetActive(false);
            // Settings are static config entries shared with the later tests, so this one is
            // turned back on two steps further down.
            Settings.LevelTimerEnabled.Value = false;
            Frames(0.2f);
            Assert.False(Shown(Timer));
            Settings.LevelTimerEnabled.Value = true;
            Settings.LevelTimerX.Value = 100f;
            Frames(0.2f);
            Assert.Equal(100f, Hud.Find(Timer).localPosition.x);
            Settings.LevelTimerX.Value = -250f;
        }

        [Fact]
        public void EnemyListOpensWithTheMapAndListsEveryEnemy()
        {
            NewLevel();
            Enemy(1, "Duck");
            // Robe is tier 3 and Duck is tier 1, so Robe heads the list. Duck appears as Quacker
            // because of the config file that Game writes.
            Enemy(3, "Robe").DespawnRPC(false);
            Frames(0.2f);
            Assert.False(Shown(List));
            MapToolController.instance.held = true;
            Frames(0.2f);
            Assert.True(Shown(List));
            Assert.Equal("Enemies", Text($"{List}/EnemiesHeader"));
            Assert.Equal(new[] { "Robe", "Quacker" }, Column("EnemyNames"));
            // The despawned Robe shows a minutes-and-seconds countdown, and the living Duck shows
            // ALIVE.
            Assert.Matches(@"^1?\d?m \d+s$", Column("RespawnTimes")[0]);
            Assert.Equal("ALIVE", Column("RespawnTimes")[1]);
            MapToolController.instance.held = false;
            Frames(0.2f);
            Assert.False(Shown(List));
        }

        /// <summary>
        /// The last value counts the non-empty lines in RespawnTimes. With ALL, Robe's countdown
        /// and Quacker's ALIVE make 2. With Alive and Dead the one row has an empty time line, and
        /// with DeadTimer Robe keeps its countdown.
        /// </summary>
        [Theory]
        [InlineData("ALL", "Robe Quacker", 2)]
        [InlineData("Alive", "Quacker", 0)]
        [InlineData("Dead", "Robe", 0)]
        [InlineData("DeadTimer", "Robe", 1)]
        public void ShowTypeFiltersTheList(string showType, string names, int times)
        {
            NewLevel();
            Enemy(1, "Duck");
            Enemy(3, "Robe").DespawnRPC(true);
            Settings.ShowType.Value = showType;
            MapToolController.instance.held = true;
            Frames(0.2f);
            // The frames have already built the list, so putting ShowType back first leaves the
            // asserted text unchanged and keeps ALL for the tests that follow.
            Settings.ShowType.Value = "ALL";
            Assert.Equal(names, string.Join(" ", Column("EnemyNames")));
            Assert.Equal(times, Column("RespawnTimes").Count(t => t != ""));
        }

        [Fact]
        public void LongListShrinksAndSitsOnTheBottomOfTheScreen()
        {
            NewLevel();
            MapToolController.instance.held = true;
            Enemy(2, "Robe");
            Frames(0.2f);
            var list = Hud.Find(List).GetComponent<EnemyListUI>();
            // With one enemy the list's shown position sits at y = -260.
            Assert.Equal(-260f, list.showPosition.y);
            for (var i = 0; i < 19; i++)
                Enemy(2, "Robe");
            Frames(0.2f);
            var names = Hud.Find($"{List}/EnemyNames").GetComponent<TMPro.TextMeshProUGUI>();
            Assert.InRange(names.fontSize, 11f, 12f);
            // After 19 more rows the top moves up by 19 font sizes, so the bottom stays put. For
            // example, at 11.5 the show position is -260 + 218.5 = -41.5.
            Assert.Equal(-260f, list.showPosition.y - 19 * names.fontSize, 3);
        }

        [Fact]
        public void RespawnIsAnnouncedForAFewSecondsAndTheMenuHidesIt()
        {
            NewLevel();
            var enemy = Enemy(3, "Duck");
            Assert.False(Shown(Message));
            enemy.DespawnRPC(false);
            enemy.SpawnRPC();
            Frames(0.2f);
            Assert.Equal("Quacker respawned", Text(Message));
            Assert.True(Shown(Message));
            // The announcement lasts less than the 3.2 s run since the respawn, so it is hidden by
            // now.
            Frames(3f);
            Assert.False(Shown(Message));
            enemy.DespawnRPC(false);
            enemy.SpawnRPC();
            // The menu is open during the frames that follow the second respawn, and that keeps
            // the message from showing at all.
            MenuPage.instance.gameObject.SetActive(true);
            Frames(0.2f);
            MenuPage.instance.gameObject.SetActive(false);
            Assert.False(Shown(Message));
        }

        [Fact]
        public void LevelNumberMovesBesideTheList()
        {
            NewLevel();
            var level = LevelUI.instance;
            Assert.Equal("(-60.0, 40.0, 0.0)", level.transformOffset.localPosition.ToString());
            Assert.Equal("(120.0, 30.0, 0.0)", level.objectMoon.transform.localPosition.ToString());
            Assert.Equal(90f, level.objectMoon.transform.Find("Line").rotation.eulerAngles.z);
            // Hiding the moon moves the level offset from x = -60 to 0.
            level.objectMoon.SetActive(false);
            Frames(0.2f);
            Assert.Equal("(0.0, 40.0, 0.0)", level.transformOffset.localPosition.ToString());
        }

        [Fact]
        public void HostTimesReachAClientThroughTheRoom()
        {
            NewLevel();
            var robe = Enemy(3, "Robe");
            robe.DespawnRPC(false);
            // The host counts Robe down for 1.2 s before it reads its own value.
            Frames(1.2f);
            Assert.Equal(TimeKind.Exact, RespawnTimes.Get(robe, out var host));
            var duck = Enemy(1, "Duck");
            Frames(1.2f);
            // Becoming a client after another 1.2 s makes Get read the time the host put in the
            // room. That time is host minus 1.2 s, within a 0.05 s window.
            PhotonNetwork.IsMasterClient = false;
            Assert.Equal(TimeKind.Exact, RespawnTimes.Get(robe, out var client));
            Assert.InRange(client, host - 1.25f, host - 1.15f);
            Assert.Equal(TimeKind.Alive, RespawnTimes.Get(duck, out _));
        }

        [Fact]
        public void ClientWithoutPacketEstimatesWhatItSawDespawn()
        {
            NewLevel();
            // NewLevel cleared the room properties, and the host role is dropped before any spawn,
            // so nothing has been shared for these enemies.
            PhotonNetwork.IsMasterClient = false;
            var robe = Enemy(3, "Robe");
            var duck = Enemy(1, "Duck");
            var gnome = Enemy(1, "Gnome");
            gnome.DespawnRPC(false);
            robe.DespawnRPC(false);
            duck.DespawnRPC(true);
            // Gnome is reported as spawned after its despawn, and Get gives Unknown for it below.
            RespawnTimes.OnSpawned(gnome);
            Frames(1f);
            Assert.Equal(TimeKind.Estimated, RespawnTimes.Get(robe, out var robeSeconds));
            // Robe reads about 90 s minus the 1 s run, and Duck about 270 s minus 1, three times
            // as long after DespawnRPC(true).
            Assert.InRange(robeSeconds, 88.95f, 89.05f);
            RespawnTimes.Get(duck, out var duckSeconds);
            Assert.InRange(duckSeconds, 268.95f, 269.05f);
            Assert.Equal(TimeKind.Unknown, RespawnTimes.Get(gnome, out _));
            MapToolController.instance.held = true;
            Frames(0.2f);
            // By now 1.2 s have run, so the estimate of 90 s leaves 88.8 s. The list shows that as
            // 1m 28s, with ~ marking an estimate.
            Assert.Equal("~1m 28s", Column("RespawnTimes")[0]);
        }
    }
}
