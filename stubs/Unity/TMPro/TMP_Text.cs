// Stand-in for the Unity engine: TextMeshPro's text base.
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Text shown in the UI: the string and its style, held as state.</summary>
    public class TMP_Text : Graphic
    {
        private string content = string.Empty;

        /// <summary>Never null: TextMeshPro keeps an empty string.</summary>
        public string text
        {
            get => content;
            set => content = value ?? string.Empty;
        }

        public float fontSize { get; set; } = 36f;

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextWrappingModes textWrappingMode { get; set; }
    }
}
