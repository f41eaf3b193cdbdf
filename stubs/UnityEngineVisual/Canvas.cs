// Stand-in for the engine's UI base (UnityEngine.Canvas, CanvasGroup, RectTransform,
// RectTransformUtility, Font, GUI, Event): RectTransform does the real anchor/size/rect maths on top of
// the Transform; canvases hold their settings; nothing is drawn and immediate-mode GUI draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get => a; set => a = Mathf.Clamp01(value); }
        float a = 1f;
        public bool blocksRaycasts { get; set; } = true;
    }

    public partial class RectTransform : Transform
    {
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
        void GetLocalCorners(Vector3[] fourCornersArray)
        {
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
    }

    public static partial class RectTransformUtility
    {
        // The screen point's ray meets the rect's plane inside the rect (a null camera: an overlay, screen = world).
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Ray ray = cam ? cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f))
                          : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            Vector3 n = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(n, ray.direction);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - ray.origin, n) / denom;
            var l = rect.InverseTransformPoint(ray.origin + ray.direction * t);
            return rect.rect.Contains(new Vector2(l.x, l.y));
        }
    }

    public partial class Font : Object
    {
        public Font() { name = ""; }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12 }

    // The immediate-mode GUI's current event: no input or repaint reaches it here, so it stays a Layout pass.
    public partial class Event
    {
        /// <summary>
        /// Event.current is always one shared event of type Layout in this stub, unlike the engine,
        /// where it is null outside OnGUI calls.
        /// </summary>
        public static Event current { get; } = new Event();
        public EventType type { get; private set; } = EventType.Layout;
    }

    // Immediate-mode drawing draws nothing.
    public static partial class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image) { }
    }
}
