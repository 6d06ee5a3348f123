// Stand-in for Unity's immediate-mode GUI and cursor (UnityEngine.IMGUIModule, CoreModule): styles hold their values,
// GUI calls draw nothing.
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        /// <summary>Host hook: the texts drawn by Box since the host last cleared the list.</summary>
        public static readonly System.Collections.Generic.List<string> Drawn = new System.Collections.Generic.List<string>();
        public static void Box(Rect position, string text) => Drawn.Add(text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Drawn.Add(content?.text);
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
