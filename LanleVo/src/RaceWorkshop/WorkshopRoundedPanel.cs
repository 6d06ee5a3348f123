/*
 * Generates a rounded-corner sprite at runtime and assigns it as a dark, sliced, non-clickable
 * Image background. Add creates the texture and sprite and stores them on a WorkshopRoundedPanel
 * it attaches to the object. When the component is destroyed, that panel destroys both again.
 */
using UnityEngine;
using UnityEngine.UI;
namespace LanleVo.RaceWorkshop
{
    public sealed class WorkshopRoundedPanel : MonoBehaviour
    {
        Texture2D texture;
        Sprite sprite;
        internal static void Add(GameObject obj)
        {
            var panel = obj.AddComponent<WorkshopRoundedPanel>();
            panel.texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            panel.texture.name = "Rounded charcoal panel";
            panel.texture.wrapMode = TextureWrapMode.Clamp;
            panel.texture.filterMode = FilterMode.Bilinear;
            var pixels = new Color[64 * 64];
            const float radius = 14, size = 64;
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // dx is how far the pixel center lies inside a 14-pixel corner band on either
                // side; it is negative across the middle columns.
                float dx = Mathf.Max(radius - (x + .5f), x + .5f - (size - radius));
                float dy = Mathf.Max(radius - (y + .5f), y + .5f - (size - radius));
                float distance = Mathf.Sqrt(Mathf.Max(0, dx) * Mathf.Max(0, dx) + Mathf.Max(0, dy) * Mathf.Max(0, dy));
                // Alpha falls off across about one pixel at the corner arc: the pixel at (0.5,
                // 0.5) is about 19.1 from the arc center, giving alpha 0, while interior pixels
                // clamp to 1.
                pixels[y * 64 + x] = new Color(1, 1, 1, Mathf.Clamp01(radius - distance + .5f));
            }
            panel.texture.SetPixels(pixels); panel.texture.Apply();
            // The 16-pixel slice border covers the 14-pixel corners, so they keep their shape when
            // the image stretches.
            panel.sprite = Sprite.Create(panel.texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.FullRect, new Vector4(16, 16, 16, 16));
            var image = obj.GetComponent<Image>();
            if (!image) image = obj.AddComponent<Image>();
            image.sprite = panel.sprite;
            image.type = Image.Type.Sliced;
            image.color = new Color(.055f, .065f, .085f, .97f);
            image.raycastTarget = false;
        }
        void OnDestroy()
        {
            if (sprite) Destroy(sprite);
            if (texture) Destroy(texture);
        }
    }
}
