// Stand-in for UnityEngine.RectTransform, Canvas and RectTransformUtility: rects from anchors, pivot and
// offsets up the parent chain; a screen-space overlay canvas covers the screen (world units = pixels) at
// the scale its CanvasScaler gives.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        internal Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 _pivot = new Vector2(0.5f, 0.5f), _anchoredPosition, _sizeDelta = new Vector2(100f, 100f);
        internal float _z;
        internal Canvas _canvas;

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 sizeDelta { get => Driven ? rect.size : _sizeDelta; set => _sizeDelta = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }

        /// <summary>A root overlay canvas is sized and placed by the screen.</summary>
        private bool Driven => _canvas != null && _parent == null && _canvas.renderMode == RenderMode.ScreenSpaceOverlay;
        private Vector2 ParentSize => _parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (Driven)
                {
                    float s = _canvas.scaleFactor;
                    size = new Vector2(Screen.width / s, Screen.height / s);
                }
                else size = Vector2.Scale(ParentSize, _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                if (!(_parent is RectTransform p)) return Vector2.zero;
                Rect pr = p.rect;
                return pr.min + Vector2.Scale(pr.size, new Vector2(Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.Lerp(_anchorMin.y, _anchorMax.y, _pivot.y)));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (Driven)
                {
                    float s = _canvas.scaleFactor;
                    _localScale = new Vector3(s, s, s);
                    return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                }
                Vector2 p = AnchorReference + _anchoredPosition;
                return new Vector3(p.x, p.y, _z);
            }
            set
            {
                _anchoredPosition = (Vector2)value - AnchorReference;
                _z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            _sizeDelta[i] = size - ParentSize[i] * (_anchorMax[i] - _anchorMin[i]);
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int i = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            _anchorMin[i] = _anchorMax[i] = end ? 1f : 0f;
            _sizeDelta[i] = size;
            _anchoredPosition[i] = end ? -inset - size * (1f - _pivot[i]) : inset + size * _pivot[i];
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;

        /// <summary>
        /// scaleFactor has no setter here and is read from the CanvasScaler on every get, whereas
        /// Unity's Canvas keeps a settable scaleFactor that its CanvasScaler writes.
        /// </summary>
        public float scaleFactor
        {
            get
            {
                CanvasScaler s = GetComponent<CanvasScaler>();
                return s != null ? s.Factor : 1f;
            }
        }

        internal void Attached() { if (transform is RectTransform rt) rt._canvas = this; }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored and the result is always true, because the point is
        /// mapped through the rect's world-to-local matrix as if on an overlay canvas. Unity casts
        /// a ray through the camera for camera and world-space canvases and returns false when the
        /// point does not hit the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.worldToLocalMatrix.MultiplyPoint3x4(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out Vector2 local) && rect.rect.Contains(local);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            RectangleContainsScreenPoint(rect, screenPoint);
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}
