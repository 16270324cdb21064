// Stand-in for UnityEngine (engine, not rebuilt): immediate-mode GUI. Layout hands out rects in order and
// controls answer to the event the host puts into Event.current; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public class Event
    {
        /// <summary>
        /// Unlike Unity, where Event.current is null outside a GUI pass, this getter never gives
        /// null: it makes and keeps a Repaint event when none has been set.
        /// </summary>
        private static Event _current;
        // The host sets this before a GUI pass; GUI coordinates have the origin at the top left.
        public static Event current { get => _current ??= new Event { type = EventType.Repaint }; set => _current = value; }

        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }
        public char character { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public void Use() => type = EventType.Used;

        // Stand-in helpers for the host: a click or a typed key at a point.
        public static Event MouseDown(Vector2 at) => new() { type = EventType.MouseDown, mousePosition = at };
        public static Event KeyDown(Vector2 at, char character, KeyCode key = KeyCode.None) =>
            new() { type = EventType.KeyDown, mousePosition = at, character = character, keyCode = key };
    }

    public class GUIContent
    {
        public string text, tooltip;
        public Texture image;
        public GUIContent() : this("", "") { }
        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) : this(text, tooltip) { this.image = image; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new() { name = "none" };
        public string name = "";
        public int fontSize;
        public bool wordWrap, richText = true;
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, MinWidth, Height, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    // One control seen during the last layout pass: its label (or tooltip when the label is empty) and rect.
    public struct GUIControl
    {
        public string kind, label;
        public Rect rect;
        public bool enabled;
        public void Deconstruct(out string label, out Rect rect) { label = this.label; rect = this.rect; }
        public override string ToString() => $"{kind} '{label}' {rect}{(enabled ? "" : " (disabled)")}";
    }

    // A drawn texture: where, what and with which GUI.color.
    public struct GUIDraw
    {
        public Rect rect;
        public Texture texture;
        public Color color;
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true, changed;
        public static string tooltip = "";
        public static readonly List<GUIControl> Controls = new();
        public static readonly List<GUIDraw> Draws = new();

        internal static void ResetState()
        {
            color = Color.white;
            enabled = true;
            changed = false;
            tooltip = "";
            Controls.Clear();
            Draws.Clear();
            Event.current = null;
            GUILayout.Restart(new Rect(0, 0, Screen.width, Screen.height));
        }

        // Stand-in only: starts a layout pass in the given area and forgets the last pass's records.
        public static void BeginLayout(Rect area)
        {
            Controls.Clear();
            Draws.Clear();
            changed = false;
            GUILayout.Restart(area);
        }

        // The first control whose label contains the text, e.g. to click it: Event.MouseDown(GUI.Find("Reset").rect.center).
        public static GUIControl Find(string label) => Controls.FirstOrDefault(c => c.label != null && c.label.Contains(label));

        internal static void Record(string kind, string label, Rect rect) =>
            Controls.Add(new GUIControl { kind = kind, label = label ?? "", rect = rect, enabled = enabled });
        internal static string Label(GUIContent c) => c == null ? "" : string.IsNullOrEmpty(c.text) ? c.tooltip ?? "" : c.text;

        /// <summary>
        /// A click counts on MouseDown inside the rect. Unity's buttons and toggles fire on the
        /// MouseUp that follows a press, so one event here does what takes two in Unity.
        /// </summary>
        internal static bool Clicked(Rect rect)
        {
            Event e = Event.current;
            if (!enabled || e.type != EventType.MouseDown || !rect.Contains(e.mousePosition)) return false;
            e.Use();
            changed = true;
            return true;
        }

        public static void Label(Rect rect, string text) => Record("Label", text, rect);
        public static void Label(Rect rect, GUIContent content) => Record("Label", Label(content), rect);
        public static bool Button(Rect rect, string text) => Button(rect, new GUIContent(text), GUIStyle.none);
        public static bool Button(Rect rect, GUIContent content) => Button(rect, content, GUIStyle.none);
        public static bool Button(Rect rect, GUIContent content, GUIStyle style)
        {
            Record("Button", Label(content), rect);
            return Clicked(rect);
        }
        public static bool Toggle(Rect rect, bool value, string text)
        {
            Record("Toggle", text, rect);
            return Clicked(rect) ? !value : value;
        }
        /// <summary>
        /// In this stub a KeyDown edits the field whenever the mouse lies inside its rect. Unity
        /// edits only the field that holds keyboard focus, whatever the mouse position.
        /// </summary>
        public static string TextField(Rect rect, string text)
        {
            Record("TextField", text, rect);
            text ??= "";
            Event e = Event.current;
            if (!enabled || e.type != EventType.KeyDown || !rect.Contains(e.mousePosition)) return text;
            if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
            else if (e.character != '\0' && !char.IsControl(e.character)) text += e.character;
            else return text;
            e.Use();
            changed = true;
            return text;
        }
        public static float HorizontalSlider(Rect rect, float value, float leftValue, float rightValue)
        {
            Record("Slider", value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), rect);
            Event e = Event.current;
            if (!enabled || (e.type != EventType.MouseDown && e.type != EventType.MouseDrag) || !rect.Contains(e.mousePosition)) return value;
            e.Use();
            changed = true;
            float t = rect.width > 0 ? Mathf.Clamp01((e.mousePosition.x - rect.x) / rect.width) : 0f;
            return leftValue + (rightValue - leftValue) * t;
        }
        public static void DrawTexture(Rect rect, Texture image) => Draws.Add(new GUIDraw { rect = rect, texture = image, color = color });
        /// <summary>
        /// texCoords is ignored here, so the whole texture is recorded as if DrawTexture had been
        /// called. Unity draws only the given sub-rect of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect rect, Texture image, Rect texCoords) => DrawTexture(rect, image);
    }

    public static class GUILayout
    {
        public const float DefaultHeight = 20f;

        private class Group
        {
            public bool horizontal;
            public float x, y, width, cursor, extent;
        }
        private static readonly Stack<Group> Groups = new();

        internal static void Restart(Rect area)
        {
            Groups.Clear();
            Groups.Push(new Group { x = area.x, y = area.y, width = area.width, cursor = area.y });
        }

        private static Group Top
        {
            get
            {
                if (Groups.Count == 0) Restart(new Rect(0, 0, Screen.width, Screen.height));
                return Groups.Peek();
            }
        }

        private static float Remaining(Group g) => g.horizontal ? g.x + g.width - g.cursor : g.width;

        // Places a rect of the given natural size in the current group and moves on.
        internal static Rect Place(float width, float height, GUILayoutOption[] options)
        {
            Group g = Top;
            bool? expand = null;
            foreach (GUILayoutOption o in options ?? Array.Empty<GUILayoutOption>())
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: width = o.value; expand = false; break;
                    case GUILayoutOption.Kind.MinWidth: width = Mathf.Max(width, o.value); break;
                    case GUILayoutOption.Kind.Height: height = o.value; break;
                    case GUILayoutOption.Kind.ExpandWidth: expand ??= o.value != 0; break;
                }
            if (expand == true) width = Mathf.Max(width, Remaining(g));
            return Advance(g, width, height);
        }

        private static Rect Advance(Group g, float width, float height)
        {
            Rect r;
            if (g.horizontal) { r = new Rect(g.cursor, g.y, width, height); g.cursor += width; g.extent = Mathf.Max(g.extent, height); }
            else { r = new Rect(g.x, g.cursor, width, height); g.cursor += height; g.extent = Mathf.Max(g.extent, width); }
            return r;
        }

        /// <summary>
        /// Widths are a fixed 8 pixels per character plus 10, with no font or style measured as
        /// Unity does. For example, "Reset" is 5 * 8 + 10 = 50.
        /// </summary>
        internal static float TextWidth(string text) => (text?.Length ?? 0) * 8f + 10f;

        /// <summary>
        /// The options passed to BeginHorizontal and BeginVertical are ignored here, while Unity
        /// applies them to the group.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false);
        public static void EndVertical() => End();

        private static void Begin(bool horizontal)
        {
            Group p = Top;
            float x = p.horizontal ? p.cursor : p.x, y = p.horizontal ? p.y : p.cursor;
            Groups.Push(new Group { horizontal = horizontal, x = x, y = y, width = Remaining(p), cursor = horizontal ? x : y });
        }
        private static void End()
        {
            if (Groups.Count <= 1) throw new InvalidOperationException("GUILayout: End without a matching Begin.");
            Group g = Groups.Pop();
            float used = g.horizontal ? g.cursor - g.x : g.cursor - g.y;
            Advance(Top, g.horizontal ? used : g.extent, g.horizontal ? g.extent : used);
        }

        /// <summary>
        /// FlexibleSpace takes a fixed 10 pixels along the group's direction. Unity's flexible
        /// space grows to fill whatever room is left.
        /// </summary>
        public static void FlexibleSpace()
        {
            Group g = Top;
            Advance(g, g.horizontal ? 10f : 0f, g.horizontal ? 0f : 10f);
        }
        public static void Space(float pixels)
        {
            Group g = Top;
            Advance(g, g.horizontal ? pixels : 0f, g.horizontal ? 0f : pixels);
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(Place(TextWidth(text), DefaultHeight, options), text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Label(Place(TextWidth(GUI.Label(content)), DefaultHeight, options), content);
        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) =>
            GUI.Button(Place(TextWidth(GUI.Label(content)), DefaultHeight, options), content, GUIStyle.none);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            GUI.Toggle(Place(TextWidth(text) + 20f, DefaultHeight, options), value, text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(Place(TextWidth(text), DefaultHeight, options), text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string result = TextField(text, options);
            return result.Length > maxLength ? result.Substring(0, maxLength) : result;
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(Place(100f, DefaultHeight, options), value, leftValue, rightValue);

        public static GUILayoutOption Width(float width) => new(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption MinWidth(float width) => new(GUILayoutOption.Kind.MinWidth, width);
        public static GUILayoutOption Height(float height) => new(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Place(width, height, options);
    }
}
