// Stand-in for the game's text helper (game assembly, namespace UI).
using UnityEngine.Localization;

namespace UI
{
    public static class TextProcessor
    {
        public static string Process(LocalizedString s) => s == null ? "" : s.GetLocalizedString();
    }
}
