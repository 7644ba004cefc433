/*
 * Announces a respawned enemy for a few seconds on a clone of the big message panel without its
 * scanlines. The panel stays hidden until the first message.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace EnemyTimer
{
    /// <summary>
    /// "Name respawned" in the game's big message style, sliding out to the right when hidden.
    /// </summary>
    internal class RespawnMessageUI : SemiUI
    {
        private const float ShowSeconds = 3f;

        public static RespawnMessageUI instance;

        private TextMeshProUGUI text;
        /// <summary>Starts in the past, so the panel is hidden until Announce.</summary>
        private float hideAt = -1f;

        protected override void Start()
        {
            if (doNotDisable == null)
                doNotDisable = new List<GameObject>();
            base.Start();
            text = GetComponent<TextMeshProUGUI>();
            text.text = "";
            instance = this;
            showPosition = transform.localPosition;
            hidePosition = new Vector2(600f, showPosition.y);
            GameFields.CurrentPosition(this) = hidePosition;
            transform.localPosition = hidePosition;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (instance == this)
                instance = null;
        }

        public void Announce(string message)
        {
            text.text = message;
            hideAt = Time.time + ShowSeconds;
        }

        protected override void Update()
        {
            base.Update();
            // Hidden once the time is up; until then nothing is called, so the menu's Hide wins.
            if (Time.time >= hideAt)
                Hide();
        }
    }
}
