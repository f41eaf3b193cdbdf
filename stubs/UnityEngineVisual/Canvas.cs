// Stand-in for the engine's UI base (UnityEngine.Canvas, CanvasGroup, CanvasRenderer, RectTransform,
// RectTransformUtility, Font, GUI, Event): RectTransform does the real anchor/size/rect maths on top of
// the Transform; canvases hold their settings; nothing is drawn and immediate-mode GUI draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int targetDisplay { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas => !(transform.parent ? transform.parent.GetComponentInParent<Canvas>() : null);
        public Canvas rootCanvas
        {
            get
            {
                Canvas c = this;
                for (var t = transform.parent; t; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p) c = p; }
                return c;
            }
        }
        public static void ForceUpdateCanvases() { }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get => a; set => a = Mathf.Clamp01(value); }
        float a = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public partial class CanvasRenderer : Component
    {
        public Color GetColor() => color;
        public void SetColor(Color c) => color = c;
        Color color = new Color(1f, 1f, 1f, 1f);
        float alpha = 1f;
        public float GetAlpha() => alpha;
        public void SetAlpha(float a) => alpha = a;
        public bool cull { get; set; }
        public int materialCount { get; set; }
        public void SetMaterial(Material material, int index) { }
        public void SetTexture(Texture texture) { }
        public void Clear() { }
    }

    public partial class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), pv = new Vector2(0.5f, 0.5f), size = new Vector2(100f, 100f);

        // The rect a child's anchors refer to: the parent's rect, or the screen for a root.
        Rect ParentRect
        {
            get
            {
                if (parent is RectTransform p) return p.rect;
                return new Rect(-Screen.width * 0.5f, -Screen.height * 0.5f, Screen.width, Screen.height);
            }
        }
        Vector2 AnchorReference
        {
            get
            {
                var r = ParentRect;
                return new Vector2(r.x + r.width * Mathf.Lerp(aMin.x, aMax.x, pv.x), r.y + r.height * Mathf.Lerp(aMin.y, aMax.y, pv.y));
            }
        }
        // As the engine keeps each rect's anchored position when anchors, pivot or a parent's size change,
        // this keeps them for the rect and every rect below it.
        void Keep(Action change)
        {
            var held = new List<(RectTransform r, Vector2 ap)>();
            Collect(this, held);
            change();
            foreach (var (r, ap) in held) r.anchoredPosition = ap;
        }
        static void Collect(RectTransform r, List<(RectTransform, Vector2)> held)
        {
            held.Add((r, r.anchoredPosition));
            for (int i = 0; i < r.childCount; i++) if (r.GetChild(i) is RectTransform c) Collect(c, held);
        }

        public Vector2 anchorMin { get => aMin; set => Keep(() => aMin = value); }
        public Vector2 anchorMax { get => aMax; set => Keep(() => aMax = value); }
        public Vector2 pivot { get => pv; set => Keep(() => pv = value); }
        public Vector2 sizeDelta { get => size; set => Keep(() => size = value); }
        public Vector2 anchoredPosition
        {
            get { var lp = localPosition; var a = AnchorReference; return new Vector2(lp.x - a.x, lp.y - a.y); }
            set { var a = AnchorReference; localPosition = new Vector3(a.x + value.x, a.y + value.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D
        {
            get { var p = anchoredPosition; return new Vector3(p.x, p.y, localPosition.z); }
            set { anchoredPosition = new Vector2(value.x, value.y); var lp = localPosition; localPosition = new Vector3(lp.x, lp.y, value.z); }
        }
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = pr.width * (aMax.x - aMin.x) + size.x, h = pr.height * (aMax.y - aMin.y) + size.y;
                return new Rect(-pv.x * w, -pv.y * h, w, h);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(size.x * pv.x, size.y * pv.y);
            set
            {
                Vector2 off = value - offsetMin, ap = anchoredPosition;
                sizeDelta = size - off;
                anchoredPosition = ap + new Vector2(off.x * (1f - pv.x), off.y * (1f - pv.y));
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(size.x * (1f - pv.x), size.y * (1f - pv.y));
            set
            {
                Vector2 off = value - offsetMax, ap = anchoredPosition;
                sizeDelta = size + off;
                anchoredPosition = ap + new Vector2(off.x * pv.x, off.y * pv.y);
            }
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var pr = ParentRect;
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size - pr.width * (aMax.x - aMin.x), sizeDelta.y);
            else sizeDelta = new Vector2(sizeDelta.x, size - pr.height * (aMax.y - aMin.y));
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            var min = aMin; var max = aMax;
            if (axis == 0) { min.x = max.x = anchor; } else { min.y = max.y = anchor; }
            aMin = min; aMax = max;
            var sd = sizeDelta; if (axis == 0) sd.x = size; else sd.y = size; sizeDelta = sd;
            var ap = anchoredPosition;
            float p = axis == 0 ? pv.x : pv.y;
            float v = end ? -inset - size * (1f - p) : inset + size * p;
            if (axis == 0) ap.x = v; else ap.y = v;
            anchoredPosition = ap;
        }
        public void ForceUpdateRectTransforms() { }
    }

    public static partial class RectTransformUtility
    {
        // Where the screen point's ray meets the rect's plane, in the rect's local space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            var l = rect.InverseTransformPoint(world);
            localPoint = new Vector2(l.x, l.y);
            return true;
        }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Ray ray = cam ? cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f))
                          : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            Vector3 n = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(n, ray.direction);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - ray.origin, n) / denom;
            worldPoint = ray.origin + ray.direction * t;
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 p) && rect.rect.Contains(p);
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (!cam) return new Vector2(worldPoint.x, worldPoint.y);
            var s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform.rect;
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) => point;
    }

    public partial class Font : Object
    {
        public Font() { name = ""; }
        public Font(string name) { this.name = name; }
        public Material material { get; set; }
        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; set; } = 16;
        public bool dynamic => true;
        public int lineHeight => fontSize;
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public static string[] GetOSInstalledFontNames() => new string[0];
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
    }

    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12 }

    // The immediate-mode GUI's current event: no input reaches it here, so it is always a Layout pass.
    public partial class Event
    {
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Layout;
        public Vector2 mousePosition { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public void Use() => type = EventType.Used;
    }

    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public static partial class GUI
    {
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Color backgroundColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Color contentColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void Label(Rect position, string text) { }
        public static void Box(Rect position, string text) { }
        public static bool Button(Rect position, string text) => false;
    }
}
