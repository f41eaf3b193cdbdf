// Stand-in for the engine's UI library (UnityEngine.UI: Graphic, Image, Text, Selectable, Button, Slider,
// CanvasScaler, HorizontalLayoutGroup) and its event system (UnityEngine.EventSystems): controls hold their
// values (a slider keeps its value within its range and whole if asked and tells its listeners of a change, an image its fill within 0..1) and a button's click
// event runs its listeners; nothing is drawn.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour { }

    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        static Material defaultMat;
        Material mat;
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        // With no material set, a graphic uses the default UI material, as the engine's does.
        public virtual Material material
        {
            get => mat ? mat : defaultMat ? defaultMat : (defaultMat = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
            set => mat = value;
        }
        public virtual Material materialForRendering => material;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginVertical { Bottom = 0, Top = 1 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        float fill = 1f;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class Text : MaskableGraphic
    {
        public virtual string text { get => t; set => t = value ?? ""; }
        string t = "";
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
    }

    public partial class Selectable : UIBehaviour { }

    public partial class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public partial class Slider : Selectable
    {
        float min, max = 1f, v;
        bool whole;
        public RectTransform fillRect { get; set; }
        public bool wholeNumbers { get => whole; set { whole = value; v = Clamp(v); } }
        public float minValue { get => min; set { min = value; v = Clamp(v); } }
        public float maxValue { get => max; set { max = value; v = Clamp(v); } }
        public class SliderEvent : UnityEvent<float> { }
        // Told of each change of value; each slider (and each clone) has its own.
        public SliderEvent onValueChanged { get; } = new SliderEvent();
        public virtual float value { get => v; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float x, bool notify)
        {
            x = Clamp(x);
            if (x == v) return;
            v = x;
            if (notify) onValueChanged.Invoke(v);
        }
        // Kept within the range, and whole when wholeNumbers is on.
        float Clamp(float x)
        {
            x = Mathf.Clamp(x, Mathf.Min(min, max), Mathf.Max(min, max));
            return whole ? Mathf.Round(x) : x;
        }
    }

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public abstract partial class LayoutGroup : UIBehaviour
    {
        public TextAnchor childAlignment { get; set; }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}
