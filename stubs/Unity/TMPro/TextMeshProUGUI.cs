// Stand-in for the Unity engine: TextMeshPro's UI text.
namespace TMPro
{
    /// <summary>Text drawn on a UI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
