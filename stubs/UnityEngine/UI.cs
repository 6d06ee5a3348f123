// Stand-in for Unity's UI (UnityEngine.UIModule and the uGUI package: RectTransform, Canvas, UnityEngine.UI,
// UnityEngine.EventSystems, UnityEngine.Events): components hold their values, nothing is laid out or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }
        internal void CopyRect(RectTransform from) { anchorMin = from.anchorMin; anchorMax = from.anchorMax; pivot = from.pivot; anchoredPosition = from.anchoredPosition; sizeDelta = from.sizeDelta; }
        RectTransform ParentRect => parent as RectTransform;
        // The size follows the parent's rect between the anchors; a canvas at the root fills the screen.
        Vector2 Size
        {
            get
            {
                var up = ParentRect;
                if (!up) return GetComponent<Canvas>() ? new Vector2(Screen.width, Screen.height) : sizeDelta;
                return Vector2.Scale(up.rect.size, anchorMax - anchorMin) + sizeDelta;
            }
        }
        public Rect rect { get { var s = Size; return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y); } }
        // The pivot's position on screen for an overlay canvas (rotation ignored).
        internal Vector2 ScreenPivot
        {
            get
            {
                var up = ParentRect;
                if (!up) return GetComponent<Canvas>() ? Vector2.Scale(new Vector2(Screen.width, Screen.height), pivot) : (Vector2)position;
                var r = up.rect; var s = (Vector2)up.lossyScale;
                var local = r.min + Vector2.Scale(r.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot)) + anchoredPosition;
                return up.ScreenPivot + Vector2.Scale(local, s);
            }
        }
    }

    public static class RectTransformUtility
    {
        // Only overlay canvases (camera null) are mapped; the point is relative to the rect's pivot.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!rect) return false;
            var s = (Vector2)rect.lossyScale;
            var d = screenPoint - rect.ScreenPivot;
            localPoint = new Vector2(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y);
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() { if (!current) current = this; }
        void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }
    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
        /// <summary>
        /// Does nothing here; Unity refreshes the graphic's masking.
        /// </summary>
        public void RecalculateMasking() { }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class Selectable : UIBehaviour { public Graphic targetGraphic { get; set; } }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, BottomToTop = 2 }
        [SerializeField] float value_;
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float size { get; set; } = .2f;
        /// <summary>
        /// There is no onValueChanged event here, so this setter and SetValueWithoutNotify act
        /// alike; in Unity only the setter notifies listeners.
        /// </summary>
        public float value { get => value_; set => value_ = Mathf.Clamp01(value); }
        public void SetValueWithoutNotify(float input) => value_ = Mathf.Clamp01(input);
    }
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1;
        public Scrollbar verticalScrollbar { get; set; }
        // 0 is the bottom and 1 the top of the content, as the content's offset inside the viewport.
        public float verticalNormalizedPosition
        {
            get
            {
                if (!content) return 0;
                float hidden = content.rect.height - ViewHeight;
                return hidden <= 0 ? 0 : 1 - Mathf.Clamp01(content.anchoredPosition.y / hidden);
            }
            set
            {
                if (!content) return;
                float hidden = Mathf.Max(0, content.rect.height - ViewHeight);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1 - Mathf.Clamp01(value)) * hidden);
                if (verticalScrollbar) verticalScrollbar.value = value;
            }
        }
        /// <summary>Nothing scrolls by itself here, so there is no motion to stop.</summary>
        public void StopMovement() { }
        float ViewHeight => (viewport ? viewport : transform as RectTransform) is RectTransform v && v ? v.rect.height : 0;
    }

    public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public class RectMask2D : UIBehaviour { }

    public abstract class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public class Outline : Shadow { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
    public abstract class LayoutGroup : UIBehaviour { }

    /// <summary>
    /// The scale mode, reference resolution and match value are never applied here; Unity's scaler
    /// sets the canvas scale factor from them.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }
    public class GraphicRaycaster : UIBehaviour { }
}
