// Stand-in for TMPro (Unity.TextMeshPro): TextMeshProUGUI, a UI text that remembers its text.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
    }
}
