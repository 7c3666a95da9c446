// Stand-in for the Unity engine: TextMeshPro's input field.
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// An editable text: setting text to something new (cut to characterLimit when that is
    /// above 0) invokes onValueChanged; SetTextWithoutNotify does not.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        private string content = string.Empty;

        public enum ContentType
        {
            Standard,
            Alphanumeric
        }

        public UnityEvent<string> onValueChanged { get; set; } = new UnityEvent<string>();

        public int characterLimit { get; set; }

        public ContentType contentType { get; set; }

        public Graphic placeholder { get; set; }

        public string text
        {
            get => content;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string input, bool notify)
        {
            string next = input ?? string.Empty;
            if (characterLimit > 0 && next.Length > characterLimit)
            {
                next = next.Substring(0, characterLimit);
            }

            if (next == content)
            {
                return;
            }

            content = next;
            if (notify)
            {
                onValueChanged.Invoke(content);
            }
        }
    }
}
