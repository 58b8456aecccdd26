// Stand-in for UnityEngine.UI: graphics (Image), RectMask2D, CanvasScaler and the auto layout system
// (LayoutElement, Horizontal/Vertical/Grid layout groups, ContentSizeFitter), laid out by Unity's rules once
// before Update and once before rendering each frame.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;

        /// <summary>
        /// ConstantPhysicalSize falls back to the scaleFactor field here, as ConstantPixelSize
        /// does, whereas Unity derives that mode's factor from the screen's DPI. Of
        /// ScaleWithScreenSize, only the match-width-or-height blend is modelled, not Unity's
        /// Expand and Shrink match modes.
        /// </summary>
        internal float Factor
        {
            get
            {
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
                float w = (float)System.Math.Log(Screen.width / referenceResolution.x, 2), h = (float)System.Math.Log(Screen.height / referenceResolution.y, 2);
                return (float)System.Math.Pow(2, Mathf.Lerp(w, h, matchWidthOrHeight));
            }
        }
    }

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public Sprite sprite;
        public bool preserveAspect;

        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
        public float minWidth => 0f;
        /// <summary>
        /// Unity divides the sprite's rect size by the image's pixels per unit and uses border
        /// sizes for sliced or tiled images. This stub returns the rect size unchanged.
        /// </summary>
        public float preferredWidth => sprite != null ? sprite.rect.width : 0f;
        public float flexibleWidth => -1f;
        public float minHeight => 0f;
        public float preferredHeight => sprite != null ? sprite.rect.height : 0f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;
    }

    public class RectMask2D : UIBehaviour { }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public bool ignoreLayout;
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;

        public void SetLayoutHorizontal() => Fit(0, horizontalFit);
        public void SetLayoutVertical() => Fit(1, verticalFit);

        private void Fit(int axis, FitMode mode)
        {
            if (mode == FitMode.Unconstrained) return;
            var rt = (RectTransform)transform;
            float size = mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment = TextAnchor.UpperLeft;
        private Vector2 _totalMin, _totalPreferred, _totalFlexible;
        protected List<RectTransform> rectChildren = new List<RectTransform>();

        protected RectTransform rectTransform => (RectTransform)transform;

        public virtual void CalculateLayoutInputHorizontal()
        {
            rectChildren.Clear();
            foreach (Transform t in transform._children)
            {
                // Only a LayoutElement can make a child ignored here, whereas Unity asks every
                // component on the child that implements ILayoutIgnorer.
                if (!(t is RectTransform rt) || !t._go._activeSelf) continue;
                LayoutElement le = t.GetComponent<LayoutElement>();
                if (le != null && le.enabled && le.ignoreLayout) continue;
                rectChildren.Add(rt);
            }
        }
        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        public float minWidth => _totalMin.x;
        public float preferredWidth => _totalPreferred.x;
        public float flexibleWidth => _totalFlexible.x;
        public float minHeight => _totalMin.y;
        public float preferredHeight => _totalPreferred.y;
        public float flexibleHeight => _totalFlexible.y;
        public int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => _totalMin[axis];
        protected float GetTotalPreferredSize(int axis) => _totalPreferred[axis];
        protected float GetTotalFlexibleSize(int axis) => _totalFlexible[axis];

        protected void SetLayoutInputForAxis(float min, float preferred, float flexible, int axis)
        {
            _totalMin[axis] = min;
            _totalPreferred[axis] = preferred;
            _totalFlexible[axis] = flexible;
        }

        protected float GetAlignmentOnAxis(int axis) =>
            axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float surplus = rectTransform.rect.size[axis] - required;
            return (axis == 0 ? padding.left : padding.top) + surplus * GetAlignmentOnAxis(axis);
        }

        protected static void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) =>
            rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);

        protected static void SetChildAlongAxis(RectTransform rect, int axis, float pos)
        {
            Vector2 a = rect.anchorMin; a[axis] = axis == 0 ? 0f : 1f; rect.anchorMin = a;
            a = rect.anchorMax; a[axis] = axis == 0 ? 0f : 1f; rect.anchorMax = a;
            Vector2 p = rect.anchoredPosition;
            p[axis] = axis == 0 ? pos + rect.sizeDelta[axis] * rect.pivot[axis] : -pos - rect.sizeDelta[axis] * (1f - rect.pivot[axis]);
            rect.anchoredPosition = p;
        }
    }

    /// <summary>
    /// Unlike Unity's group, this one has no child scale or reverse arrangement, so children are
    /// always measured and placed unscaled and in hierarchy order.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth = true, childControlHeight = true;

        private void Sizes(RectTransform child, int axis, bool control, bool expand, out float min, out float pref, out float flex)
        {
            if (!control) { min = pref = child.sizeDelta[axis]; flex = 0f; }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                pref = LayoutUtility.GetPreferredSize(child, axis);
                flex = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (expand) flex = Mathf.Max(flex, 1f);
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float totalMin = pad, totalPref = pad, totalFlex = 0f;
            bool along = isVertical ^ (axis == 0);
            for (int i = 0; i < rectChildren.Count; i++)
            {
                Sizes(rectChildren[i], axis, control, expand, out float min, out float pref, out float flex);
                if (along)
                {
                    totalMin += min + spacing;
                    totalPref += pref + spacing;
                    totalFlex += flex;
                }
                else
                {
                    totalMin = Mathf.Max(min + pad, totalMin);
                    totalPref = Mathf.Max(pref + pad, totalPref);
                    totalFlex = Mathf.Max(flex, totalFlex);
                }
            }
            if (along && rectChildren.Count > 0) { totalMin -= spacing; totalPref -= spacing; }
            totalPref = Mathf.Max(totalMin, totalPref);
            SetLayoutInputForAxis(totalMin, totalPref, totalFlex, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float align = GetAlignmentOnAxis(axis);
            bool along = isVertical ^ (axis == 0);
            if (!along)
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (RectTransform child in rectChildren)
                {
                    Sizes(child, axis, control, expand, out float min, out float pref, out float flex);
                    float required = Mathf.Clamp(inner, min, flex > 0f ? size : pref);
                    float start = GetStartOffset(axis, required);
                    if (control) SetChildAlongAxis(child, axis, start, required);
                    else SetChildAlongAxis(child, axis, start + (required - child.sizeDelta[axis]) * align);
                }
                return;
            }
            float pos = axis == 0 ? padding.left : padding.top;
            float itemFlex = 0f, surplus = size - GetTotalPreferredSize(axis);
            if (surplus > 0f)
            {
                if (GetTotalFlexibleSize(axis) == 0f)
                    pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
                else itemFlex = surplus / GetTotalFlexibleSize(axis);
            }
            float lerp = 0f;
            if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
                lerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
            foreach (RectTransform child in rectChildren)
            {
                Sizes(child, axis, control, expand, out float min, out float pref, out float flex);
                float childSize = Mathf.Lerp(min, pref, lerp) + flex * itemFlex;
                if (control) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * align);
                pos += childSize + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, false); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new Vector2(100f, 100f), spacing;
        public Constraint constraint;
        public int constraintCount = 2;

        /// <summary>
        /// A FixedRowCount constraint is treated like Flexible here, both here and in the min and
        /// preferred column counts, with columns taken from the width. Unity derives the column
        /// count from the child count divided by constraintCount.
        /// </summary>
        private int Columns(float width) =>
            constraint == Constraint.FixedColumnCount ? constraintCount
            : Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int minCols = constraint == Constraint.FixedColumnCount ? constraintCount : 1;
            int prefCols = constraint == Constraint.FixedColumnCount ? constraintCount : Mathf.CeilToInt(Mathf.Sqrt(rectChildren.Count));
            SetLayoutInputForAxis(padding.horizontal + (cellSize.x + spacing.x) * minCols - spacing.x,
                padding.horizontal + (cellSize.x + spacing.x) * prefCols - spacing.x, -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int rows = Mathf.CeilToInt(rectChildren.Count / (float)Columns(rectTransform.rect.width));
            float h = padding.vertical + (cellSize.y + spacing.y) * rows - spacing.y;
            SetLayoutInputForAxis(h, h, -1f, 1);
        }

        public override void SetLayoutHorizontal() => SetCells(0);
        public override void SetLayoutVertical() => SetCells(1);

        private void SetCells(int axis)
        {
            int cols = Mathf.Min(Columns(rectTransform.rect.width), Mathf.Max(1, rectChildren.Count));
            int rows = Mathf.CeilToInt(rectChildren.Count / (float)cols);
            float required = axis == 0 ? cols * cellSize.x + (cols - 1) * spacing.x : rows * cellSize.y + (rows - 1) * spacing.y;
            float start = GetStartOffset(axis, required);
            for (int i = 0; i < rectChildren.Count; i++)
            {
                int cell = axis == 0 ? i % cols : i / cols;
                SetChildAlongAxis(rectChildren[i], axis, start + (cellSize[axis] + spacing[axis]) * cell, cellSize[axis]);
            }
        }
    }

    internal static class LayoutUtility
    {
        private static float Property(RectTransform rt, System.Func<ILayoutElement, float> get, float fallback)
        {
            float value = fallback;
            int best = int.MinValue;
            List<Component> all = rt.gameObject._components;
            for (int i = 0; i < all.Count; i++)
            {
                if (!(all[i] is ILayoutElement e) || all[i]._destroyed || (e is Behaviour b && !b._enabled)) continue;
                int p = e.layoutPriority;
                float v = get(e);
                if (p < best || v < 0f) continue;
                if (p > best) { value = v; best = p; }
                else if (v > value) value = v;
            }
            return value;
        }

        public static float GetMinSize(RectTransform rt, int axis) =>
            axis == 0 ? Property(rt, e => e.minWidth, 0f) : Property(rt, e => e.minHeight, 0f);

        public static float GetPreferredSize(RectTransform rt, int axis) =>
            axis == 0 ? Mathf.Max(GetMinSize(rt, 0), Property(rt, e => e.preferredWidth, 0f))
                      : Mathf.Max(GetMinSize(rt, 1), Property(rt, e => e.preferredHeight, 0f));

        public static float GetFlexibleSize(RectTransform rt, int axis) =>
            axis == 0 ? Property(rt, e => e.flexibleWidth, 0f) : Property(rt, e => e.flexibleHeight, 0f);
    }

    /// <summary>The layout pass the engine stand-in runs before Update and before rendering.</summary>
    internal static class LayoutRebuilder
    {
        /// <summary>
        /// Rebuilds every root canvas whole on each call, whereas Unity only rebuilds the layout
        /// roots that were marked dirty.
        /// </summary>
        internal static void Run()
        {
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>())
            {
                if (!(c.transform is RectTransform root) || root.parent is RectTransform) continue;
                Calc(root, 0); Set(root, 0); Calc(root, 1); Set(root, 1);
            }
        }

        /// <summary>Children first; only active objects (the root is active, so each child checks itself).</summary>
        private static void Calc(Transform t, int axis)
        {
            foreach (Transform c in t._children) if (c._go._activeSelf) Calc(c, axis);
            List<Component> all = t._go._components;
            for (int i = 0; i < all.Count; i++)
                if (all[i] is ILayoutElement e && !all[i]._destroyed && (!(e is Behaviour b) || b._enabled))
                {
                    if (axis == 0) e.CalculateLayoutInputHorizontal(); else e.CalculateLayoutInputVertical();
                }
        }

        /// <summary>Parents first: an object's own fitter, then its layout group, then its children.</summary>
        private static void Set(Transform t, int axis)
        {
            List<Component> all = t._go._components;
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < all.Count; i++)
                    if (all[i] is ILayoutController c && !all[i]._destroyed && (c is ILayoutSelfController) == (pass == 0)
                        && (!(c is Behaviour b) || b._enabled))
                    {
                        if (axis == 0) c.SetLayoutHorizontal(); else c.SetLayoutVertical();
                    }
            foreach (Transform c in t._children) if (c._go._activeSelf) Set(c, axis);
        }
    }
}
