// Stand-in for TextMeshPro (Il2CppTMPro: TextMeshPro, TMP_FontAsset, FontStyles,
// TextAlignmentOptions), UnityEngine.RectTransform as the label's box, and
// UnityEngine.SceneManagement (the active scene, named by the host). A label holds what is set;
// its measure is one font size high and half a font size wide per letter.
using UnityEngine;

namespace UnityEngine
{
    public class RectTransform
    {
        public Vector2 sizeDelta, pivot;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new() { name = "" };
        public static Scene GetActiveScene() => _active;
        public static bool SetActiveScene(Scene s) { _active = s; return true; }
    }
}

namespace Il2CppTMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { Left = 513, Center = 514 }

    public class TMP_FontAsset : Object { }

    public class TextMeshPro : MonoBehaviour
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public Color color { get; set; } = Color.white;
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool richText { get; set; }
        public float characterSpacing { get; set; }
        public int sortingOrder { get; set; }
        public RectTransform rectTransform { get; } = new();
        public Material fontMaterial { get; } = new(Shader.Find("TextMeshPro/Distance Field"));
        public Vector2 GetPreferredValues(string t) => new(t.Length * 0.5f * fontSize, fontSize);
    }
}
