// Stand-in for Unity's UI (canvas, rect transforms, images, masks) and TextMeshPro text. The
// widgets keep their layout, text, colour and sprite so they can be read back; nothing is drawn.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// These six are independent stored values in this stub; in Unity, anchoredPosition,
        /// sizeDelta, offsetMin and offsetMax are worked out from one another and the anchors, so
        /// setting one changes the others.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        internal override Component CloneFor(GameObject owner)
        {
            var t = (RectTransform)MemberwiseClone();
            t.NewIdentity();
            CopyInto(t, owner);
            return t;
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        internal override bool NeedsRectTransform => true;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// For an overlay canvas filling the screen: pixels from the screen centre divided by the
        /// canvas scale that its CanvasScaler gives.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The cam argument and the rect's own position, size and pivot play no part here,
            // unlike Unity, which maps the point into the rect's local space through the camera
            // when one is given.
            localPoint = default;
            if (rect == null) return false;
            var scaler = rect.GetComponentInParent<CanvasScaler>();
            float k = scaler != null ? scaler.ScaleFactor : 1f;
            localPoint = (screenPoint - new Vector2(Screen.width * 0.5f, Screen.height * 0.5f)) / k;
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        internal float ScaleFactor => uiScaleMode != ScaleMode.ScaleWithScreenSize ? 1f : (float)System.Math.Pow(2.0,
            Mathf.Lerp((float)System.Math.Log(Screen.width / referenceResolution.x, 2), (float)System.Math.Log(Screen.height / referenceResolution.y, 2), matchWidthOrHeight));
    }

    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        internal override bool NeedsRectTransform => true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class RectMask2D : MonoBehaviour { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { MidlineLeft = 4097, MidlineRight = 4100 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "Default" };
    }

    public class TextMeshProUGUI : Graphic
    {
        private string _text = "";
        public string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public float outlineWidth { get; set; }
        public UnityEngine.Color32 outlineColor { get; set; }
        /// <summary>Width the text asks for: a fixed advance of 0.6 em per character.</summary>
        public float preferredWidth => _text.Length * fontSize * 0.6f;
    }
}
