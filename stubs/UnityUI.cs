// Plain stand-in for Unity's UI (UnityEngine.UI) and TextMesh Pro: holders of what HearthBird sets; nothing is laid out or drawn. Not those products.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { public Color color = Color.white; public bool raycastTarget = true; }
    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }
    public class Selectable : MonoBehaviour { public Navigation navigation; }
    public sealed class Button : Selectable
    {
        /// <summary>
        /// Here the click event is an empty class with no listeners; Unity's is a UnityEvent that
        /// takes listeners and can be invoked.
        /// </summary>
        public sealed class ButtonClickedEvent { }
        public ButtonClickedEvent onClick = new();
    }

    public sealed class RectOffset { public int left, top, bottom; }
    public sealed class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Constraint constraint;
        public int constraintCount;
        public Vector2 cellSize, spacing;
        public RectOffset padding = new();
    }
    public sealed class LayoutElement : MonoBehaviour { public bool ignoreLayout; }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }
    public sealed class TMP_FontAsset : Object { }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public TextAlignmentOptions alignment;
    }
    public sealed class TextMeshProUGUI : TMP_Text { }
}
