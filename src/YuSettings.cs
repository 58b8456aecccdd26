using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LorraRo
{
    /// <summary>
    /// Declarative settings layout: the whole tab is built once with plain calls
    /// (label, slider, toggle, buttons), and Refresh() pulls every current value
    /// from the configs / callbacks again so nothing can go stale.
    /// </summary>
    public class YuSettings
    {
        readonly Transform _parent;
        readonly List<Action> _refresh = new List<Action>();

        internal Func<bool> Interactable = () => true;

        internal YuSettings(Transform parent) { _parent = parent; }

        /// <summary>Re-pull every displayed value from the configs / callbacks.</summary>
        internal void Refresh()
        {
            // Each callback is isolated, so one throwing getter or formatter cannot stop the rows
            // after it from updating.
            foreach (var fn in _refresh)
                try { fn(); } catch { }
        }

        RectTransform Row(float h = 30f)
        {
            var row = YuUi.Rect("Row", _parent);
            YuUi.HLayout(row.gameObject, 0, 8f);
            YuUi.Size(row, -1, h);
            return row;
        }

        /// <summary>A multi-line note whose text is re-read every Refresh().</summary>
        public void Note(Func<string> text, float size = 16f)
        {
            var t = YuUi.Text(_parent, "", size, YuUi.Dim);
            _refresh.Add(() =>
            {
                var s = text();
                // An empty or null string hides the note row instead of leaving a blank line.
                var active = !string.IsNullOrEmpty(s);
                if (t.gameObject.activeSelf != active) t.gameObject.SetActive(active);
                // Stringly-equality check first: translating + writing on every
                // Refresh would rebuild the text mesh every frame for nothing.
                if (active && t.text != YuLang.T(s)) t.text = YuLang.T(s);
            });
        }

        /// <summary>Checkbox row: a small box (with an orange check when on) next
        /// to the label; the whole row toggles it.</summary>
        public void Toggle(string label, ConfigEntry<bool> entry)
        { Toggle(label, () => entry.Value, v => entry.Value = v); }

        public void Toggle(string label, Func<bool> get, Action<bool> set)
        {
            var row = Row(28f);
            var box = YuUi.Box("Check", row, YuUi.Control);
            YuUi.Size(box, 22, 22);
            var mark = YuUi.Box("Mark", box.transform, YuUi.Orange);
            YuUi.Stretch(mark.rectTransform, 4, 4, 4, 4);
            var t = YuUi.Text(row, label, 17, YuUi.TextCol);
            t.enableWordWrapping = false;
            YuUi.Size(t, -1, 28, 1);
            // A clear Image makes the whole row a raycast target, so clicks in the gap between box
            // and label also toggle.
            row.gameObject.AddComponent<Image>().color = Color.clear;
            YuUi.Register(row, null, Color.clear, Color.clear, () =>
            { if (Interactable()) set(!get()); }, null);
            _refresh.Add(() =>
            {
                var on = get();
                if (mark.gameObject.activeSelf != on) mark.gameObject.SetActive(on);
            });
        }

        /// <summary>A real draggable slider: label above, then a track with a
        /// fill and a movable thumb. Click anywhere on the track to jump there,
        /// hold and drag to scrub; the value snaps to step.</summary>
        public void Slider(string label, Func<float> get, Action<float> set,
                           float min, float max, float step, Func<float, string> fmt)
        {
            var l = YuUi.Text(_parent, label, 17, YuUi.TextCol);
            l.enableWordWrapping = false;
            YuUi.Size(l, -1, 26);

            var row = YuUi.Rect("SliderRow", _parent);
            YuUi.Size(row, -1, 26);
            // Track strip, vertically centered in the row with horizontal margins
            // so the thumb can reach both ends without clipping.
            var track = YuUi.Box("Track", row, YuUi.Control);
            track.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            track.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            // With the anchors stretched horizontally, -16 leaves an 8 px margin on each side, and
            // the track is 8 high.
            track.rectTransform.sizeDelta = new Vector2(-16f, 8f);
            track.rectTransform.anchoredPosition = Vector2.zero;

            var fill = YuUi.Box("Fill", track.transform, new Color(1f, 0.55f, 0.1f, 0.6f));
            fill.rectTransform.anchorMin = Vector2.zero;
            fill.rectTransform.anchorMax = new Vector2(0f, 1f);
            fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero;

            var thumb = YuUi.Box("Thumb", track.transform, YuUi.Orange);
            thumb.rectTransform.sizeDelta = new Vector2(12f, 22f);

            // Pressing or dragging anywhere on the track sets the value by its
            // x position.
            YuUi.Register(row, null, Color.clear, Color.clear, null, screen =>
            {
                if (!Interactable()) return;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    track.rectTransform, screen, null, out var local);
                var tr = track.rectTransform.rect;
                // Mathf.Max keeps the divisor at least 1, so a track with zero width before layout
                // cannot divide by zero. For example, a track 200 wide pressed 70 from its left
                // edge gives nt 0.35; with min 0 and max 10 that is 3.5, which snaps to 4 with
                // step 1.
                float nt = Mathf.Clamp01((local.x - tr.xMin) / Mathf.Max(1f, tr.width));
                float v = min + nt * (max - min);
                if (step > 0) v = Mathf.Round(v / step) * step;
                // Clamping again after snapping matters when the range is not a multiple of step.
                // For example, with max 11 and step 4, a press at the far end rounds 11/4 up to 3,
                // giving 12, which is clamped back to 11.
                v = Mathf.Clamp(v, min, max);
                // set only runs when the value actually changes, so holding still or dragging
                // within one step does not rewrite the setting on every event.
                if (!Mathf.Approximately(v, get())) set(v);
            });

            _refresh.Add(() =>
            {
                var v = get();
                // InverseLerp clamps to 0..1, so a stored value outside min..max pins the thumb
                // and fill at the nearest end.
                float nt = Mathf.InverseLerp(min, max, v);
                fill.rectTransform.anchorMax = new Vector2(nt, 1f);
                thumb.rectTransform.anchorMin = thumb.rectTransform.anchorMax = new Vector2(nt, 0.5f);
                // The offset is zeroed so the thumb centres exactly on its anchor point.
                thumb.rectTransform.anchoredPosition = Vector2.zero;
                var s = label + ":  <color=#ffb347>" + fmt(v) + "</color>";
                if (l.text != YuLang.T(s)) l.text = YuLang.T(s);
            });
        }

        /// <summary>Row of small equal-width buttons filling the parent width.</summary>
        public void Buttons(string[] labels, Action<int> onClick, float width = 54f)
        {
            var row = YuUi.Rect("Buttons", _parent);
            var g = row.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(width, 28);
            g.spacing = new Vector2(6, 6);
            g.constraint = GridLayoutGroup.Constraint.Flexible;
            g.childAlignment = TextAnchor.UpperLeft;
            for (int i = 0; i < labels.Length; i++)
            {
                // The index is copied per iteration because the for variable is shared, and the
                // closure would otherwise see labels.Length.
                int idx = i;
                YuUi.Button(row, labels[i], width, 28, () =>
                { if (Interactable()) onClick(idx); });
            }
        }

        /// <summary>Nested group (indented box); hidden entirely when visible
        /// returns false, so a master switch can fold its sub-rows away.
        /// Add rows to the returned group AFTER its master switch.</summary>
        public YuSettings Sub(Func<bool> visible)
        {
            var box = YuUi.Rect("Sub", _parent);
            YuUi.VLayout(box.gameObject, 0, 5);
            // The sub-group copies the parent's Interactable delegate as it is now, so assign
            // Interactable on the parent before calling Sub.
            var sub = new YuSettings(box) { Interactable = Interactable };
            _refresh.Add(() =>
            {
                bool v = visible();
                if (box.gameObject.activeSelf != v) box.gameObject.SetActive(v);
                // A hidden group skips its rows' callbacks entirely; they catch up the next time
                // it becomes visible.
                if (v) sub.Refresh();
            });
            return sub;
        }

        /// <summary>A text field bound to a string via callbacks. Click the field
        /// to focus it; an orange caret marks the field that currently has focus.</summary>
        public void TextInput(Func<string> get, Action<string> set, int maxLen,
                              Action onEnter, string placeholder = "click and type...")
        {
            var box = YuUi.Box("TextBox", _parent, new Color(0, 0, 0, 0.45f));
            YuUi.Size(box, -1, 34);
            var t = YuUi.Text(box.transform, "", 17, YuUi.TextCol);
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            YuUi.Stretch(t.rectTransform, 8, 8, 0, 0);
            var focus = new YuUi.TextFocus { get = get, set = set, max = maxLen,
                                             onEnter = onEnter, rt = box.rectTransform };
            YuUi.Register(box.rectTransform, box, new Color(0, 0, 0, 0.45f),
                          new Color(0.2f, 0.2f, 0.24f, 0.7f), () => YuUi.Focus(focus), null);
            _refresh.Add(() =>
            {
                bool focused = YuUi.Focused == focus;
                // A null value counts as empty, so the placeholder appears.
                var v = get() ?? "";
                string shown = v.Length == 0 && !focused
                    ? "<color=#777777>" + placeholder + "</color>"
                    : "<noparse>" + v.Replace("</noparse>", "") + "</noparse>"
                      + (focused && Time.unscaledTime % 1f < 0.5f ? "<color=#ff9a1f>|</color>" : "");
                if (t.text != YuLang.T(shown)) t.text = YuLang.T(shown);
                box.color = focused ? new Color(0.25f, 0.15f, 0.05f, 0.8f) : box.color;
            });
        }

        /// <summary>Small orange section header.</summary>
        public void Header(string text)
        {
            var t = YuUi.Text(_parent, "<b>" + text + "</b>", 16, YuUi.Orange);
            YuUi.Size(t, -1, 26);
        }

        /// <summary>A wrapping row of selectable buttons whose labels and
        /// "selected" highlight are re-read every Refresh(). Pool-based: up to
        /// maxCount buttons are pre-built (hidden); Refresh just shows/hides and
        /// relabels them in place.</summary>
        public void DynamicButtons(Func<IList<string>> labels, Action<int> onClick,
                                   Func<int, bool> isSelected, float width = 140f, int maxCount = 40)
        {
            var row = YuUi.Rect("DynButtons", _parent);
            var g = row.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(width, 28);
            g.spacing = new Vector2(6, 6);
            g.constraint = GridLayoutGroup.Constraint.Flexible;

            var empty = YuUi.Text(_parent, "<color=#888888>(nothing here right now)</color>", 14, YuUi.Dim);

            var btns = new List<(GameObject go, TextMeshProUGUI t, YuUi.Widget w)>();
            // Only maxCount buttons exist, so entries past that index are never shown.
            for (int i = 0; i < maxCount; i++)
            {
                // A per-iteration copy is needed so each pooled button reports its own index.
                int idx = i;
                var b = YuUi.Box("Btn", row, YuUi.Control);
                var t = YuUi.Text(b.transform, "", 15, YuUi.TextCol, TextAlignmentOptions.Center);
                t.enableWordWrapping = false;
                t.overflowMode = TextOverflowModes.Ellipsis;
                YuUi.Stretch(t.rectTransform, 4, 4, 0, 0);
                var w = YuUi.Register(b.rectTransform, b, YuUi.Control, YuUi.ControlHover, () =>
                { if (Interactable()) onClick(idx); }, null);
                b.gameObject.SetActive(false);
                btns.Add((b.gameObject, t, w));
            }

            var sel = new Color(1f, 0.55f, 0.1f, 0.95f);
            _refresh.Add(() =>
            {
                // A null list is treated as empty, which shows the "nothing here" note.
                var list = labels() ?? new List<string>();
                for (int i = 0; i < btns.Count; i++)
                {
                    bool on = i < list.Count;
                    if (btns[i].go.activeSelf != on) btns[i].go.SetActive(on);
                    if (!on) continue;
                    bool s = isSelected != null && isSelected(i);
                    var name = s ? "<b>" + list[i] + "</b>" : list[i];
                    if (btns[i].t.text != YuLang.T(name)) btns[i].t.text = YuLang.T(name);
                    // Both colours are reassigned on every refresh, so a selection change also
                    // restores the unselected look.
                    btns[i].w.normal = s ? sel : YuUi.Control;
                    btns[i].w.hover = s ? sel : new Color(1f, 1f, 1f, 0.28f);
                }
                bool isEmpty = list.Count == 0;
                if (empty.gameObject.activeSelf != isEmpty) empty.gameObject.SetActive(isEmpty);
            });
        }

        public void Button(string label, Action onClick, float width = 160f)
        {
            YuUi.Button(Row(32f), label, width, 30, () =>
            { if (Interactable()) onClick(); });
        }
    }
}
