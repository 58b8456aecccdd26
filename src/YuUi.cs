/*
 * Builds one persistent screen-overlay canvas and supplies helpers that create panels, text,
 * layout groups and buttons under it, plus a self-contained pointer and keyboard layer that does
 * not use Unity's event system. Ensure must succeed first, because it fills the Font that Text
 * assigns and the Root and Canvas that other code parents to or scales by. Clickable pieces are
 * registered as Widget records in a static list. ProcessInput, which reads per-frame press states
 * and so expects one call per frame, hit-tests that list for hover, click, drag and release, and
 * feeds typed characters into whichever TextFocus was set through Focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LorraRo;

internal static class YuUi
{
    // ---- paleta ----
    internal static readonly Color Panel     = new(0.06f, 0.06f, 0.08f, 0.72f);
    internal static readonly Color Card      = new(1f, 1f, 1f, 0.06f);
    internal static readonly Color CardHover = new(1f, 1f, 1f, 0.11f);
    internal static readonly Color Control   = new(1f, 1f, 1f, 0.14f);
    internal static readonly Color ControlHover = new(1f, 0.55f, 0.1f, 0.45f);
    internal static readonly Color Orange    = new(1f, 0.55f, 0.1f, 1f);
    internal static readonly Color TextCol   = new(0.93f, 0.93f, 0.95f, 1f);
    internal static readonly Color Dim       = new(0.70f, 0.70f, 0.74f, 1f);

    // ---- canvas ----
    internal static Canvas Canvas;
    internal static RectTransform Root;
    internal static TMP_FontAsset Font;
    private static Sprite _arrow;

    // aktywne pole tekstowe
    internal static TextFocus Focused;
    private static bool _textHooked;
    private static readonly StringBuilder _typed = new();

    internal static bool Ensure()
    {
        // Once a canvas exists the call is a cheap no-op returning true. A false result means no
        // font was found, so nothing is built and a later call can try again.
        if (Canvas != null) return true;
        Font = FindFont();
        if (Font == null) return false;                          // UI gry jeszcze nie gotowe z czcionka

        if (!YuLang.IsEnglish) YuLang.EnsureFont();

        var go = new GameObject("LorraRo.Canvas", typeof(RectTransform));
        Object.DontDestroyOnLoad(go);
        Canvas = go.AddComponent<Canvas>();
        Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A very high sorting order draws this overlay above other screen-space canvases with
        // lower orders.
        Canvas.sortingOrder = 32000;                             // ponad wszystko
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Matching height fully means scale follows screen height alone, e.g. a 1440-pixel-tall
        // screen gives 1440 / 1080 = 1.333.
        scaler.matchWidthOrHeight = 1f;
        Root = (RectTransform)go.transform;
        return true;
    }

    /// <summary>
    /// Tries three sources in turn, each guarded so an exception only moves on to the next: a font
    /// already used by live TextMeshPro text, any loaded font asset, then the TMP default. It
    /// returns null only when all three yield nothing.
    /// </summary>
    private static TMP_FontAsset FindFont()
    {
        // jakikolwiek TMP_FontAsset
        try
        {
            var any = Object.FindObjectsOfType<TextMeshProUGUI>()
                .Select(t => t.font).FirstOrDefault(f => f != null);
            if (any != null) return any;
        }
        catch { }
        try { var loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(); if (loaded != null) return loaded; } catch { }
        try { return TMP_Settings.defaultFontAsset; } catch { }
        return null;
    }

    /// <summary>
    /// Before Ensure has built the canvas this reports 1 so callers can multiply by it
    /// unconditionally.
    /// </summary>
    internal static float Scale => Canvas != null ? Canvas.scaleFactor : 1f;

    internal static Sprite Arrow
    {
        get
        {
            // Generated once and cached, with both texture and sprite flagged HideAndDontSave so
            // they are neither saved nor unloaded with scenes.
            if (_arrow != null) return _arrow;
            const int s = 32;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Rows 6 to 26 are filled with a half-width growing linearly from 0 to 12. For
                    // example at y = 16, t = 0.5 and half = 6, so columns 10 to 21 (12 px) are
                    // white. Texture row 0 is the bottom, so the narrow point is at the bottom and
                    // the shape points down.
                    float t = (y - 6f) / (s - 12f);
                    float half = t * 12f;                // szerokosc 24 px (0.75 x 32 px)
                    bool fill = y >= 6 && y <= s - 6 && Mathf.Abs(x + 0.5f - s / 2f) <= half;
                    tex.SetPixel(x, y, fill ? Color.white : new Color(1, 1, 1, 0f));
                }
            tex.Apply();
            _arrow = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
            _arrow.hideFlags = HideFlags.HideAndDontSave;
            return _arrow;
        }
    }

    // ---- fabryki elementow ---------------------------------------------
    internal static RectTransform Rect(string name, Transform parent)
    {
        // Zero sizeDelta leaves final sizing to anchors, layout groups or Stretch. SetParent with
        // false keeps local values instead of preserving world position.
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = Vector2.zero;
        return rt;
    }

    internal static Image Box(string name, Transform parent, Color c)
    {
        var img = Rect(name, parent).gameObject.AddComponent<Image>();
        img.color = c;
        // Clicks are found by ProcessInput's own rectangle tests, so graphics do not need to be
        // raycast targets.
        img.raycastTarget = false;
        return img;
    }

    internal static TextMeshProUGUI Text(Transform parent, string text, float size, Color c,
        TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
    {
        var t = Rect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = Font; t.fontSize = size; t.color = c; t.richText = true;
        t.alignment = align; t.enableWordWrapping = true;
        t.overflowMode = TextOverflowModes.Overflow;
        t.raycastTarget = false;
        // The displayed string is passed through YuLang.T while the untranslated text is handed to
        // YuLang.Track together with the component.
        t.text = YuLang.T(text);
        YuLang.Track(t, text);
        return t;
    }

    internal static VerticalLayoutGroup VLayout(GameObject go, int pad, float spacing)
    {
        var l = go.AddComponent<VerticalLayoutGroup>();
        l.padding = new RectOffset(pad, pad, pad, pad);
        l.spacing = spacing;
        l.childControlWidth = true; l.childControlHeight = true;
        // Children fill the width but keep their preferred height, so the group stacks rows
        // without stretching them vertically.
        l.childForceExpandWidth = true; l.childForceExpandHeight = false;
        return l;
    }

    internal static HorizontalLayoutGroup HLayout(GameObject go, int pad, float spacing)
    {
        var l = go.AddComponent<HorizontalLayoutGroup>();
        l.padding = new RectOffset(pad, pad, pad, pad);
        l.spacing = spacing;
        l.childControlWidth = true; l.childControlHeight = true;
        l.childForceExpandWidth = false; l.childForceExpandHeight = false;
        l.childAlignment = TextAnchor.MiddleLeft;
        return l;
    }

    /// <summary>
    /// A negative argument leaves that setting untouched. Width and height set both preferred and
    /// minimum so the layout cannot shrink the element below the requested size. An existing
    /// LayoutElement is reused rather than duplicated.
    /// </summary>
    internal static LayoutElement Size(Component c, float w = -1, float h = -1, float flexW = -1)
    {
        var le = c.gameObject.GetComponent<LayoutElement>() ?? c.gameObject.AddComponent<LayoutElement>();
        if (w >= 0) { le.preferredWidth = w; le.minWidth = w; }
        if (h >= 0) { le.preferredHeight = h; le.minHeight = h; }
        if (flexW >= 0) le.flexibleWidth = flexW;
        return le;
    }

    internal static void Fit(GameObject go)
    {
        var f = go.AddComponent<ContentSizeFitter>();
        f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    // ---------------------------------------------------------------  FOKUS
    internal static void Focus(TextFocus f)
    {
        // The keyboard text hook is attached at most once, and only after a keyboard is present.
        // Until then each Focus call tries again.
        Focused = f;
        if (!_textHooked)
        {
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null)
                {
                    kb.onTextInput += c => { if (Focused != null) _typed.Append(c); };
                    _textHooked = true;
                }
            }
            catch { }
        }
        // Clearing here discards characters buffered before this field gained focus.
        _typed.Clear();
    }

    private static void ProcessTyping()
    {
        // With no field focused the buffer is emptied so stray input cannot reach the next field.
        if (Focused == null) { _typed.Clear(); return; }
        var kb = UnityEngine.InputSystem.Keyboard.current;
        string v = Focused.get() ?? "";
        if (_typed.Length > 0)
        {
            string add = _typed.ToString();
            for (int i = 0; i < add.Length; i++)
            {
                char ch = add[i];
                // Control characters are skipped and the value stops growing at max. For example
                // with max 3, value "ab" and typed "cd", the result is "abc".
                if (!char.IsControl(ch) && v.Length < Focused.max) v += ch;
            }
            _typed.Clear();
            Focused.set(v);
        }
        if (kb != null)
        {
            // Backspace works on v, which already includes this frame's typed characters.
            if (kb.backspaceKey.wasPressedThisFrame && v.Length > 0) Focused.set(v.Substring(0, v.Length - 1));
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                var f = Focused;
                // Focus is cleared before onEnter runs, so the handler can focus a field again
                // without that being undone.
                Focused = null;
                f.onEnter?.Invoke();
            }
            else if (kb.escapeKey.wasPressedThisFrame) Focused = null;
        }
    }

    // ------------------------------------------------------------- INPUT ---
    // kursor nad ktorymkolwiek aktywnym obszarem blokujacym
    internal static bool Blocking
    {
        get
        {
            var p = MousePos();
            // Blockers is filled outside this class. Destroyed or inactive entries are ignored
            // rather than removed.
            foreach (var b in Blockers)
                if (b != null && b.gameObject.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(b, p))
                    return true;
            return false;
        }
    }
    internal static readonly List<RectTransform> Blockers = new();

    internal class Widget
    {
        public RectTransform rt;
        public Image bg;
        public Color normal, hover;
        public Action onClick;
        public Action<Vector2> onDrag;          // kursor wciśnięty (suwak)
        public Action onRelease;
        /// <summary>
        /// A null enabled delegate counts as enabled.
        /// </summary>
        public Func<bool> enabled;
    }
    private static readonly List<Widget> Widgets = new();
    private static Widget _held;
    internal static bool MouseOverUi;

    internal static Widget Register(RectTransform rt, Image bg, Color normal, Color hover,
        Action onClick = null, Action<Vector2> onDrag = null, Action onRelease = null)
    {
        var w = new Widget { rt = rt, bg = bg, normal = normal, hover = hover,
                             onClick = onClick, onDrag = onDrag, onRelease = onRelease };
        // The background takes its normal colour at once, before the first ProcessInput pass.
        if (bg != null) bg.color = normal;
        Widgets.Add(w);
        return w;
    }

    internal static Image Button(Transform parent, string label, float w, float h,
        Action onClick, float fontSize = 18f)
    {
        // The label is stretched over the whole button and centred. The button itself uses the
        // Control / ControlHover colours.
        var img = Box("Button", parent, Control);
        Size(img, w, h);
        Stretch(Text(img.transform, label, fontSize, TextCol, TextAlignmentOptions.Center).rectTransform);
        Register(img.rectTransform, img, Control, ControlHover, onClick);
        return img;
    }

    internal static void Stretch(RectTransform rt, float l = 0, float r = 0, float t = 0, float b = 0)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        // The four values are insets from the parent's edges. offsetMax is negated so positive
        // right and top values move inward.
        rt.offsetMin = new Vector2(l, b); rt.offsetMax = new Vector2(-r, -t);
    }

    // pozycja myszki: najpierw nowy Input System, potem stary Input
    // (Input.mousePosition rzuca wyjatek, gdy aktywny jest tylko nowy system).
    internal static Vector2 MousePos()
    {
        try
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null) return mouse.position.ReadValue();
        }
        catch { }
        return Input.mousePosition;
    }

    private static bool Pressed()
    {
        try { var m = UnityEngine.InputSystem.Mouse.current; if (m != null) return m.leftButton.wasPressedThisFrame; } catch { }
        // The old Input API is reached when no new-system mouse exists or reading it threw. If the
        // old API throws too, the result is false.
        try { return Input.GetMouseButtonDown(0); } catch { return false; }
    }

    private static bool Held()
    {
        try { var m = UnityEngine.InputSystem.Mouse.current; if (m != null) return m.leftButton.isPressed; } catch { }
        try { return Input.GetMouseButton(0); } catch { return false; }
    }

    // kolko myszy (os Y)
    internal static float Wheel()
    {
        // Only the new Input System is read. Without a mouse, or on an exception, scrolling
        // reports 0.
        try { var m = UnityEngine.InputSystem.Mouse.current; if (m != null) return m.scroll.ReadValue().y; } catch { }
        return 0f;
    }

    internal static bool Over(RectTransform rt, Vector2 screen) =>
        rt != null && rt.gameObject.activeInHierarchy
        && RectTransformUtility.RectangleContainsScreenPoint(rt, screen)
        && InsideMasks(rt, screen);

    // kursor musi lezec wewnatrz kazdej nadrzednej RectMask2D,
    // inaczej widgety przewiniete poza widok lapalyby klikniecia.
    private static bool InsideMasks(RectTransform rt, Vector2 screen)
    {
        foreach (var m in rt.GetComponentsInParent<RectMask2D>())
            if (!RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)m.transform, screen))
                return false;
        return true;
    }

    internal static void ProcessInput(bool active)
    {
        // A destroyed RectTransform compares equal to null under Unity's overloaded equality, so
        // records of destroyed objects are dropped here.
        Widgets.RemoveAll(w => w.rt == null);   // usun widgety zniszczonych obiektow
        var p = MousePos();
        // When input is inactive, drag, hover flag and text focus are all reset so nothing resumes
        // mid-gesture later.
        if (!active) { _held = null; MouseOverUi = false; Focused = null; return; }
        // pole tekstowe zniszczone albo ukryte
        if (Focused != null && (Focused.rt == null || !Focused.rt.gameObject.activeInHierarchy))
            Focused = null;
        ProcessTyping();
        Widget hoverW = null;
        // Scanning backwards lets the most recently registered widget win where rectangles
        // overlap. A disabled widget under the cursor does not stop the scan, so an older enabled
        // widget beneath it can still be hovered.
        for (int i = Widgets.Count - 1; i >= 0; i--)
        {
            var w = Widgets[i];
            if (!Over(w.rt, p)) continue;
            if (w.enabled == null || w.enabled()) { hoverW = w; break; }
        }
        foreach (var w in Widgets)
            if (w.bg != null)
                w.bg.color = ReferenceEquals(w, hoverW) || ReferenceEquals(w, _held) ? w.hover : w.normal;

        // klik poza polem tekstowym zdejmuje focus
        if (Pressed() && Focused != null)
        {
            // A click counts as inside the field only if the hovered widget shares the field's
            // RectTransform, so the field must itself be registered as a widget.
            bool inside = hoverW != null && hoverW.rt == Focused.rt;
            if (!inside) Focused = null;
        }

        // On a press the widget becomes held, receives onClick and then one onDrag with the press
        // position. The return skips the hold and release check for that frame.
        if (Pressed() && hoverW != null) { _held = hoverW; hoverW.onClick?.Invoke(); hoverW.onDrag?.Invoke(p); return; }
        if (_held != null)
        {
            // onDrag repeats every frame while the button is held, wherever the cursor is.
            // onRelease fires once when it is let go.
            if (Held()) _held.onDrag?.Invoke(p);
            else { _held.onRelease?.Invoke(); _held = null; }
        }
    }

    // obsluga pola tekstowego panelu
    internal class TextFocus
    {
        /// <summary>
        /// get and set read and write the backing value, max caps its length, and rt ties the field
        /// to a RectTransform used for the click-inside check and for dropping focus once it is
        /// destroyed or hidden.
        /// </summary>
        public Func<string> get; public Action<string> set; public int max;
        public Action onEnter; public RectTransform rt;
    }
}

/// <summary>
/// Declared beside YuUi at namespace level; YuUi itself does not use its three values.
/// </summary>
public enum YuCategory { Small, Medium, Big }
