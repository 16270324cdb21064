// Stand-in for FentetorShared.Windows (the author's UI helpers, not served): a small working replacement written from the plug-in's calls.
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FentetorShared
{
    // One window at a time, built as UI objects on the map's canvas. Positions are from the parent's top left, y downwards.
    // Esc: there is no key input in the stand-ins, so the host sets Windows.EscapePressed; the open window closes on the next frame.
    public static class Windows
    {
        public sealed class Window
        {
            public RectTransform Panel { get; internal set; }
            public RectTransform Content { get; internal set; }
            public float RowWidth { get; internal set; }
            public TMP_InputField Search { get; set; }
            internal Action OnClose;
            private bool _overMap;

            // Over the map: the panel moves under the large map's root, drawn on top of it and hidden with it.
            public bool OverMap
            {
                get => _overMap;
                set
                {
                    _overMap = value;
                    GameObject root = Minimap.instance != null ? Minimap.instance.m_largeRoot : null;
                    if (value && root != null && Panel != null)
                    {
                        Panel.SetParent(root.transform, false);
                        Panel.SetAsLastSibling();
                    }
                }
            }
        }

        public static readonly Color Dim = new Color(0.62f, 0.62f, 0.62f, 1f);
        public static readonly Color Gold = new Color(1f, 0.73f, 0.29f, 1f);
        public static readonly Color Body = new Color(0.92f, 0.9f, 0.86f, 1f);
        public static readonly Color RowOdd = new Color(1f, 1f, 1f, 0.05f);
        public static readonly Color RowEven = new Color(0f, 0f, 0f, 0.2f);
        private static readonly Color Back = new Color(0.1f, 0.09f, 0.08f, 0.95f);
        private static readonly Color ButtonBack = new Color(0.3f, 0.25f, 0.2f, 1f);

        public static bool EscapePressed { get; set; }
        public static Window Current { get; private set; }
        public static bool IsOpen => Current != null && Current.Panel != null;

        private static readonly HashSet<GameObject> Owners = new HashSet<GameObject>();
        private static Harmony _harmony;

        // No UI patches are needed here: only the Harmony is kept.
        public static void Patch(Harmony harmony) { _harmony = harmony; }

        // The owners that keep the windows alive: with none, Open gives null; the last Release closes the window.
        public static void Use(GameObject owner) { if (owner != null) Owners.Add(owner); }

        public static void Release(GameObject owner)
        {
            Owners.Remove(owner);
            Owners.RemoveWhere(o => o == null);
            if (Owners.Count == 0) Close();
        }

        public static void Close()
        {
            Window window = Current;
            Current = null;
            if (window == null) return;
            if (window.Panel != null) UnityEngine.Object.Destroy(window.Panel.gameObject);
            window.OnClose?.Invoke();
        }

        // Title and subtitle in the top headerHeight; the rows (Content) from listTop down to the footer.
        public static Window Open(string title, string subtitle, float width, float height, string footer, float headerHeight, Action onClose, float listTop)
        {
            Close();
            Owners.RemoveWhere(o => o == null);
            if (Owners.Count == 0) return null;
            EscapePressed = false;

            RectTransform panel = Rect("FentetorWindow", (RectTransform)CanvasFor().transform);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(width, height);
            panel.anchoredPosition = Vector2.zero;
            panel.gameObject.AddComponent<Image>().color = Back;
            panel.gameObject.AddComponent<WindowKeys>();

            Place(Text(panel, title, 30f, Gold, TextAlignmentOptions.Center).rectTransform, 20f, 14f, width - 40f, 40f);
            Place(Text(panel, subtitle, 18f, Dim, TextAlignmentOptions.Center).rectTransform, 20f, 54f, width - 40f, Mathf.Max(24f, headerHeight - 58f));
            Place(Text(panel, footer, 16f, Dim, TextAlignmentOptions.Center).rectTransform, 20f, height - 40f, width - 40f, 30f);

            var window = new Window { Panel = panel, RowWidth = width - 40f, OnClose = onClose };
            RectTransform list = Rect("List", panel);
            Place(list, 20f, listTop, window.RowWidth, height - listTop - 48f);
            list.gameObject.AddComponent<RectMask2D>();
            window.Content = Rect("Content", list);
            Place(window.Content, 0f, 0f, window.RowWidth, 0f);
            ScrollRect scroll = list.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = list;
            scroll.content = window.Content;
            scroll.horizontal = false;
            Current = window;
            return window;
        }

        // The rows are in: the content takes their height.
        public static void Done(Window window, float contentHeight)
        {
            if (window?.Content != null) window.Content.sizeDelta = new Vector2(window.RowWidth, contentHeight);
        }

        private static Canvas CanvasFor()
        {
            GameObject root = Minimap.instance != null ? Minimap.instance.m_largeRoot : null;
            Canvas canvas = root != null ? root.GetComponentInParent<Canvas>() : null;
            if (canvas != null) return canvas;
            var go = new GameObject("FentetorWindowsCanvas", typeof(RectTransform));
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            ((RectTransform)go.transform).sizeDelta = new Vector2(1920f, 1080f);
            return canvas;
        }

        public static RectTransform Rect(string name, RectTransform parent)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        public static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        // A text filling its parent until placed.
        public static TextMeshProUGUI Text(RectTransform parent, string text, float size, Color color, TextAlignmentOptions alignment)
        {
            RectTransform rect = Rect("Text", parent);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.raycastTarget = false;
            return label;
        }

        public static Image Picture(RectTransform parent, Sprite sprite, float x, float y, float width, float height)
        {
            RectTransform rect = Rect("Picture", parent);
            Place(rect, x, y, width, height);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        public static Button Button(RectTransform parent, string label, float x, float y, float width, float height, Action onClick)
        {
            RectTransform rect = Rect("Button", parent);
            Place(rect, x, y, width, height);
            var back = rect.gameObject.AddComponent<Image>();
            back.color = ButtonBack;
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = back;
            button.onClick.AddListener(() => onClick?.Invoke());
            Text(rect, label, 18f, Body, TextAlignmentOptions.Center);
            return button;
        }

        public static void SetLabel(Button button, string label)
        {
            TMP_Text text = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
            if (text != null) text.text = label;
        }

        public static TMP_InputField SearchBox(RectTransform parent, float x, float y, float width, float height, string placeholder)
        {
            RectTransform rect = Rect("Search", parent);
            Place(rect, x, y, width, height);
            rect.gameObject.AddComponent<Image>().color = RowEven;
            var field = rect.gameObject.AddComponent<TMP_InputField>();
            TextMeshProUGUI hint = Text(rect, placeholder, 18f, Dim, TextAlignmentOptions.Left);
            TextMeshProUGUI typed = Text(rect, "", 18f, Body, TextAlignmentOptions.Left);
            hint.rectTransform.offsetMin = typed.rectTransform.offsetMin = new Vector2(10f, 0f);
            field.textComponent = typed;
            field.placeholder = hint;
            field.targetGraphic = rect.GetComponent<Image>();
            return field;
        }

        // Closes the window when the host says Esc was pressed.
        internal sealed class WindowKeys : MonoBehaviour
        {
            private void Update()
            {
                if (!EscapePressed) return;
                EscapePressed = false;
                if (Current != null && Current.Panel == transform) Close();
            }
        }
    }
}
