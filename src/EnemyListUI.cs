/*
 * Fills the enemy list panel: on each call from the map patch it orders the spawned enemies,
 * filters them by the ShowType setting and writes names and respawn times into two text columns.
 * Refreshes come at most every 0.1 seconds, unless the list was hidden for over 0.2 seconds.
 * UpdateLayout then measures the first and last baselines, may shrink the font so the header stays
 * under TopLimit, and moves the panel so the last line sits on the visible bottom plus a margin.
 * MoveTo also rewrites SemiUI's current position through GameFields, so a resting panel follows
 * the new target without sliding.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyTimer
{
    /// <summary>
    /// Names and respawn times next to each other. The panel is the game's own stats panel and
    /// the header is its upgrades header, so the list borrows their size and shape instead of
    /// drawing its own.
    /// </summary>
    internal class EnemyListUI : SemiUI
    {
        private const float RefreshInterval = 0.1f;
        /// <summary>
        /// Ceiling in the parent's space that the header's top should not cross, passed to
        /// FitFactor as top.
        /// </summary>
        private const float TopLimit = 36f;
        /// <summary>
        /// Lowest font factor ShrinkToFit may reach, 55% of the original column size.
        /// </summary>
        private const float MinFontFactor = 0.55f;
        /// <summary>
        /// Put in front of both columns, so their rows have matching heights.
        /// </summary>
        private const string LineHeight = "<line-height=100%>";
        private const string White = "FFFFFFFF";
        private const string Red = "CC0000FF";
        /// <summary>
        /// Difficulties without an entry fall back to white in ColoredName.
        /// </summary>
        private static readonly Dictionary<EnemyParent.Difficulty, string> tierColors =
            new Dictionary<EnemyParent.Difficulty, string>
            {
                [EnemyParent.Difficulty.Difficulty1] = "56FF6D",
                [EnemyParent.Difficulty.Difficulty2] = "FF8D00",
                [EnemyParent.Difficulty.Difficulty3] = "CC0000",
            };

        public static EnemyListUI instance;

        /// <summary>The stats panel's scanline effect, active only while the list has entries.</summary>
        public GameObject scanline;

        private TextMeshProUGUI header;
        private TextMeshProUGUI namesText;
        private TextMeshProUGUI timesText;
        /// <summary>
        /// Original column size, read once in Start; each factor scales from it, so shrinking never
        /// compounds.
        /// </summary>
        private float fontSize;
        /// <summary>
        /// Panel's Y scale, turning local heights measured inside the panel into the parent space
        /// MoveTo writes.
        /// </summary>
        private float scale;
        private float fontFactor = 1f;
        private float lastRefresh = -1f;
        /// <summary>
        /// Starts at -1 so the first ShowList counts as a restart and refreshes at once.
        /// </summary>
        private float lastShown = -1f;

        protected override void Start()
        {
            if (doNotDisable == null)
                doNotDisable = new List<GameObject>();
            animateTheEntireObject = true;
            scale = transform.localScale.y;
            base.Start();
            header = transform.Find("EnemiesHeader").GetComponent<TextMeshProUGUI>();
            namesText = Setup("EnemyNames", TextAlignmentOptions.BaselineRight);
            timesText = Setup("RespawnTimes", TextAlignmentOptions.BaselineLeft);
            fontSize = namesText.fontSize;
            // Header and scanline stay off until a Refresh finds at least one entry.
            SetVisible(false);
            instance = this;
            // The targets come from the configured Y, then SemiUI's tracked position and the
            // transform both snap to the hidden spot, so the panel starts off-screen instead of
            // sliding out.
            MoveTo(Settings.ListY.Value);
            GameFields.CurrentPosition(this) = hidePosition;
            transform.localPosition = hidePosition;
        }

        private TextMeshProUGUI Setup(string child, TextAlignmentOptions alignment)
        {
            var text = transform.Find(child).GetComponent<TextMeshProUGUI>();
            text.text = "";
            text.alignment = alignment;
            // No wrapping keeps each enemy on one line; only NameLimit truncation bounds the
            // width.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
            return text;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (instance == this)
                instance = null;
        }

        protected override void Update()
        {
            base.Update();
            // Hidden every frame; ShowList re-shows it while the map is open, so closing the map
            // leaves this call to win.
            Hide();
        }

        /// <summary>Shown by the map widget every tick while the map is open.</summary>
        public void ShowList()
        {
            if (!Settings.ListEnabled.Value || !namesText)
                return;
            // A gap of more than 0.2 seconds means the list was hidden, so it refreshes at once
            // instead of showing stale text until the interval passes.
            var restart = Time.time - lastShown > 0.2f;
            lastShown = Time.time;
            Show();
            if (!restart && Time.time - lastRefresh < RefreshInterval)
                return;
            lastRefresh = Time.time;
            Refresh();
        }

        private void Refresh()
        {
            var show = Settings.ShowType.Value;
            // Only ALL and DeadTimer fill the time column; any other value leaves it empty.
            var withTimes = show == "ALL" || show == "DeadTimer";
            var names = new List<string>();
            var times = new List<string>();
            // Destroyed entries are dropped first, and enemies without a photon view sort with id
            // 0.
            foreach (var enemy in Logic.Order(EnemyDirector.instance.enemiesSpawned.Where(e => e).ToList(),
                e => (int)e.difficulty, e => e.enemyName, e => e.photonView ? e.photonView.ViewID : 0))
            {
                var kind = RespawnTimes.Get(enemy, out var seconds);
                // Alive enemies are skipped under Dead and DeadTimer, non-alive ones under Alive,
                // and ALL keeps both; so DeadTimer lists only enemies that are not alive, with
                // their times.
                if (kind == TimeKind.Alive ? show == "Dead" || show == "DeadTimer" : show == "Alive")
                    continue;
                names.Add(ColoredName(enemy));
                if (withTimes)
                    times.Add(TimeText(kind, seconds));
            }
            namesText.text = Join(names);
            timesText.text = Join(times);
            header.text = "Enemies";
            // Header and scanline show only with at least one name; the panel itself is shown
            // either way.
            SetVisible(names.Count > 0);
            UpdateLayout();
        }

        private void SetVisible(bool visible)
        {
            header.enabled = visible;
            if (scanline)
                scanline.SetActive(visible);
        }

        private static string Join(List<string> lines)
        {
            if (lines.Count == 0)
                return "";
            // An empty list stays an empty string without the line-height tag, so Measure finds no
            // characters.
            return new StringBuilder(LineHeight).Append(string.Join("\n", lines)).ToString();
        }

        public static string ColoredName(EnemyParent enemy)
        {
            // The name goes through Settings.NameOf and then NameLimit, so with a limit of 6 a
            // longer name becomes its first 6 characters plus "..".
            var color = tierColors.TryGetValue(enemy.difficulty, out var value) ? value : "FFFFFF";
            return $"<color=#{color}>{Logic.Truncate(Settings.NameOf(enemy.enemyName), Settings.NameLimit.Value)}</color>";
        }

        private static string TimeText(TimeKind kind, float seconds)
        {
            switch (kind)
            {
                case TimeKind.Alive:
                    return "<b>ALIVE</b>";
                case TimeKind.Unknown:
                    return "<color=#FF3700><b>Dead</b></color>";
                case TimeKind.Estimated:
                    // An estimate under one second reads Soon instead of ~0s.
                    return seconds >= 1f ? "~" + Logic.FormatTime(seconds, White, White) : "<color=#FF3700>Soon</color>";
                default:
                    // Under 15 seconds the number is red while the fraction is below a half: 12.3
                    // shows red, 12.7 white, blinking once a second at the 0.1-second refresh.
                    var blink = seconds < 15f && (int)(seconds * 10f) % 10 < 5;
                    return Logic.FormatTime(seconds, blink ? Red : White, White);
            }
        }

        /// <summary>
        /// Lifts the list above the bottom edge of the visible area and shrinks it when it would
        /// otherwise cross the top limit.
        /// </summary>
        private void UpdateLayout()
        {
            // Full font and the fixed ListY when auto positioning is off or there is no text to
            // measure.
            if (!Settings.AutoPosition.Value || !Measure(out var top, out var bottom))
            {
                SetFontFactor(1f);
                MoveTo(Settings.ListY.Value);
                return;
            }
            var limit = VisibleBottom() + Settings.BottomMargin.Value;
            var factor = 1f;
            if (Settings.ShrinkToFit.Value)
            {
                // The height is measured at the current factor, so it is divided back to a
                // factor of 1.
                var rect = header.rectTransform;
                // Header top: its local Y plus its rect centre plus 0.65 of its font size.
                var headerAbove = rect.localPosition.y + rect.rect.center.y + header.fontSize * 0.65f;
                factor = Logic.FitFactor(limit, TopLimit, (headerAbove - top) * scale,
                    (top - bottom) / fontFactor * scale, MinFontFactor);
            }
            // Changes under 0.005 are ignored, so the font does not flicker between nearly equal
            // sizes on each refresh.
            if (Mathf.Abs(factor - fontFactor) > 0.005f)
            {
                SetFontFactor(factor);
                // The extreme glyph rows change with the size.
                if (!Measure(out top, out bottom))
                    return;
            }
            // Places the panel so the last baseline lands on the limit: bottom -80 at scale 1 with
            // limit -150 gives y -70.
            MoveTo(limit - bottom * scale);
        }

        /// <summary>Baselines of the first and last character, in the space MoveTo writes.</summary>
        private bool Measure(out float first, out float last)
        {
            first = last = 0f;
            // Forced so textInfo matches the text set earlier in this same Refresh.
            namesText.ForceMeshUpdate(true);
            var info = namesText.textInfo;
            if (info == null || info.characterCount == 0)
                return false;
            // The glyph positions are relative to the text's own place.
            var textY = namesText.transform.localPosition.y;
            // First and last character baselines, which are those of the first and last line.
            first = textY + info.characterInfo[0].baseLine;
            last = textY + info.characterInfo[info.characterCount - 1].baseLine;
            return true;
        }

        private void SetFontFactor(float factor)
        {
            fontFactor = factor;
            // Both columns take the same size so their rows stay aligned.
            namesText.fontSize = timesText.fontSize = fontSize * factor;
        }

        /// <summary>
        /// Bottom edge of the visible area in the parent's space, raised by up to 80 units
        /// while the overlay is shown.
        /// </summary>
        private float VisibleBottom()
        {
            if (!HUDCanvas.instance)
                return -200f;
            var canvas = HUDCanvas.instance.GetComponent<RectTransform>();
            var bottom = canvas.rect.yMin;
            if (RenderTextureMain.instance && RenderTextureMain.instance.overlayRawImage && CameraOverlay.instance)
            {
                // The game's mapping of the zero point plus the canvas bottom; it may raise the
                // bottom by at most 80 units, and a NaN result leaves the canvas bottom.
                var top = SemiFunc.UIMousePosToUIPos(Vector2.zero).y + canvas.rect.yMin;
                if (!float.IsNaN(top))
                    bottom = Mathf.Clamp(top, bottom, bottom + 80f);
            }
            // Converted from canvas space into the panel parent's space, the space that MoveTo
            // writes.
            return transform.parent.InverseTransformPoint(canvas.TransformPoint(new Vector3(0f, bottom, 0f))).y;
        }

        private void MoveTo(float y)
        {
            // The side it fades to follows the sign.
            var x = Settings.ListX.Value;
            var show = new Vector2(x, y);
            // Hidden at +600 or -700 depending on the sign of ListX.
            var hide = new Vector2(x >= 0f ? 600f : -700f, y);
            // Skips when neither target moves by 0.1 units or more, since a squared length of 0.01
            // is 0.1 squared.
            if ((show - showPosition).sqrMagnitude < 0.01f && (hide - hidePosition).sqrMagnitude < 0.01f)
                return;
            ref var position = ref GameFields.CurrentPosition(this);
            // A panel resting exactly at its old shown or hidden spot moves with the target
            // instead of sliding; positions mid-animation are left to SemiUI.
            if (position == showPosition)
                position = show;
            else if (position == hidePosition)
                position = hide;
            showPosition = show;
            hidePosition = hide;
        }
    }
}
