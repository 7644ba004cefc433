/*
 * Shows time spent in the level as minutes and seconds on a stripped clone of the health panel.
 * The text is rebuilt only when the whole second changes, and the panel slides in from the side
 * given by the sign of the configured X.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyTimer
{
    /// <summary>
    /// Level time next to the player's own health: the panel is a copy of the game's health
    /// panel without its children, placed the same way in the same list.
    /// </summary>
    internal class LevelTimerUI : SemiUI
    {
        public static LevelTimerUI instance;

        private TextMeshProUGUI text;
        private int shownSecond = -1;
        /// <summary>
        /// Summed from frame deltas since Start, so it counts from when the panel was created, not
        /// from a game clock.
        /// </summary>
        private float elapsed;

        protected override void Start()
        {
            // Created before base.Start so SemiUI starts with a non-null list on the cloned
            // object.
            if (doNotDisable == null)
                doNotDisable = new List<GameObject>();
            base.Start();
            text = GetComponent<TextMeshProUGUI>();
            text.text = "00:00";
            text.color = new Color(0f, 0.65f, 1f, 1f);
            text.fontSize = 18f;
            instance = this;
            // Applied once directly, then whenever X or Y changes; OnDestroy unsubscribes so the
            // static settings don't keep calling a destroyed panel.
            UpdatePosition(null, null);
            Settings.LevelTimerX.SettingChanged += UpdatePosition;
            Settings.LevelTimerY.SettingChanged += UpdatePosition;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Settings.LevelTimerX.SettingChanged -= UpdatePosition;
            Settings.LevelTimerY.SettingChanged -= UpdatePosition;
            if (instance == this)
                instance = null;
        }

        private void UpdatePosition(object sender, EventArgs args)
        {
            var x = Settings.LevelTimerX.Value;
            var y = Settings.LevelTimerY.Value;
            showPosition = new Vector2(x, y);
            // Hidden 600 units out on the side X points to, so X -250 hides at -600 and X 0 at
            // +600.
            hidePosition = new Vector2(x >= 0f ? 600f : -600f, y);
        }

        protected override void Update()
        {
            base.Update();
            // A disabled timer keeps counting; it is only hidden.
            if (!Settings.LevelTimerEnabled.Value)
                Hide();

            // Every second at most, a new string every frame would cost more than it shows.
            elapsed += Time.deltaTime;
            var second = (int)elapsed;
            if (second == shownSecond)
                return;
            shownSecond = second;
            // Minutes don't wrap into hours, so 3725 seconds shows 62:05.
            text.text = $"{second / 60:00}:{second % 60:00}";
        }
    }
}
