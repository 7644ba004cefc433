// Stand-in for TextMeshPro (TMPro), not TextMeshPro itself: a text component with a plain line
// layout and no rendering, with only the members that src/ and the example call.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, BaselineLeft, BaselineRight }
    public enum TextWrappingModes { Normal, NoWrap }
    public enum TextOverflowModes { Overflow }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, SmallCaps = 64 }

    public struct TMP_CharacterInfo
    {
        public float baseLine;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";
        public Color color;
        public float fontSize = 24f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public FontStyles fontStyle;
        public TMP_TextInfo textInfo = new TMP_TextInfo();

        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>The text without its rich-text tags.</summary>
        public string GetParsedText() => Regex.Replace(text ?? "", "<[^>]*>", "");

        /// <summary>Lays the parsed text out: each line one font size below the last.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false)
        {
            var info = new TMP_TextInfo();
            var lines = GetParsedText().Split('\n');
            info.characterInfo = new TMP_CharacterInfo[lines.Sum(l => l.Length)];
            for (var line = 0; line < lines.Length; line++)
                foreach (var c in lines[line])
                    info.characterInfo[info.characterCount++] = new TMP_CharacterInfo { baseLine = -line * fontSize };
            textInfo = info;
        }
    }
}
