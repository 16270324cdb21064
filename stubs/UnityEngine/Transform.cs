// Stand-in for UnityEngine (engine, not rebuilt): Transform and RectTransform hierarchy and geometry (no rotation), Canvas, CanvasGroup, RectTransformUtility.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new();
        private Vector3 _localPosition;
        private Vector3 _localScale = Vector3.one;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        // The parent whose space this one's localPosition is in: none for a screen-space canvas,
        // which the engine places on the screen itself.
        internal virtual Transform SpaceParent => parentT;
        public Vector3 lossyScale => SpaceParent == null ? _localScale : Vector3.Scale(SpaceParent.lossyScale, _localScale);
        public Vector3 position
        {
            get => SpaceParent == null ? localPosition : SpaceParent.TransformPoint(localPosition);
            set => localPosition = SpaceParent == null ? value : SpaceParent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 local)
        {
            Vector3 p = localPosition + Vector3.Scale(_localScale, local);
            return SpaceParent == null ? p : SpaceParent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 p = SpaceParent == null ? world : SpaceParent.InverseTransformPoint(world);
            p -= localPosition;
            return new Vector3(p.x / _localScale.x, p.y / _localScale.y, _localScale.z == 0 ? 0 : p.z / _localScale.z);
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentT) return;
            for (Transform p = newParent; p != null; p = p.parentT)
                if (p == this) throw new System.InvalidOperationException("A transform cannot be its own ancestor.");
            Vector3 world = position, scale = lossyScale;
            DetachFromParent();
            parentT = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                _localScale = new Vector3(ps.x == 0 ? scale.x : scale.x / ps.x, ps.y == 0 ? scale.y : scale.y / ps.y, ps.z == 0 ? scale.z : scale.z / ps.z);
                position = world;
            }
            Engine.WakeHierarchy(gameObject);
        }
        internal void DetachFromParent()
        {
            parentT?.children.Remove(this);
            parentT = null;
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Mathf.Clamp(index, 0, parentT.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentT) if (t == other) return true;
            return false;
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        /// <summary>
        /// The enumeration walks a copy of the child list, so reparenting or removing children
        /// inside a foreach misses none of them, unlike Unity, whose enumerator reads the live list
        /// by index and can skip children that move during the loop.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal virtual void CopyTo(Transform other)
        {
            other._localPosition = _localPosition;
            other._localScale = _localScale;
        }

        // Adding a RectTransform swaps the plain Transform for one, keeping place and children.
        internal void ReplaceWithRect()
        {
            var rect = new RectTransform { gameObject = gameObject, _localScale = _localScale };
            rect.parentT = parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = rect;
            rect.children = children;
            foreach (Transform c in children) c.parentT = rect;
            gameObject.components[0] = rect;
            rect.anchoredPosition = _localPosition;
            rect.SetZ(_localPosition.z);
            destroyed = true;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        private float _z;
        internal void SetZ(float z) => _z = z;

        private RectTransform ParentRect => parentT as RectTransform;
        // A canvas not inside another one covers the screen: its rect is the screen's size and its
        // pivot sits at the screen's centre, so world positions below it are screen pixels.
        private bool IsScreenRoot => ParentRect == null && gameObject != null && gameObject.GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace;
        internal override Transform SpaceParent => IsScreenRoot ? null : parentT;

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (ParentRect is RectTransform p) size = Vector2.Scale(anchorMax - anchorMin, p.rect.size) + sizeDelta;
                else size = IsScreenRoot ? new Vector2(Screen.width, Screen.height) : sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Where the pivot sits in the parent's local space when anchoredPosition is zero.
        private Vector2 AnchorReference()
        {
            if (ParentRect is not RectTransform p) return Vector2.zero;
            Rect pr = p.rect;
            return new Vector2(pr.x + pr.width * Mathf.LerpUnclamped(anchorMin.x, anchorMax.x, pivot.x),
                pr.y + pr.height * Mathf.LerpUnclamped(anchorMin.y, anchorMax.y, pivot.y));
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsScreenRoot) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                Vector2 at = AnchorReference() + anchoredPosition;
                return new Vector3(at.x, at.y, _z);
            }
            set
            {
                if (IsScreenRoot) return;
                anchoredPosition = (Vector2)value - AnchorReference();
                _z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        // The rect in screen pixels (bottom-left origin), for a screen-space overlay canvas.
        internal Rect ScreenRect()
        {
            Rect r = rect;
            Vector3 a = TransformPoint(new Vector3(r.xMin, r.yMin)), b = TransformPoint(new Vector3(r.xMax, r.yMax));
            return new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
        }
        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (other is not RectTransform o) return;
            o.anchorMin = anchorMin; o.anchorMax = anchorMax; o.anchoredPosition = anchoredPosition;
            o.sizeDelta = sizeDelta; o.pivot = pivot; o._z = _z;
        }
    }

    public static class RectTransformUtility
    {
        // Screen points are pixels with the origin at the bottom left; the camera is not used
        // (every canvas is treated as a screen-space overlay).
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            Vector2 local = rect.InverseTransformPoint(screenPoint);
            Rect r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            localPoint = rect.InverseTransformPoint(screenPoint);
            return !float.IsNaN(localPoint.x) && !float.IsNaN(localPoint.y) && !float.IsInfinity(localPoint.x) && !float.IsInfinity(localPoint.y);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public int sortingOrder;
        /// <summary>
        /// The scaleFactor is stored but never used: a screen-root rect is always the full Screen
        /// size and its scale is left alone, while in Unity a root canvas with scaleFactor 2 gets a
        /// rect half the screen's size and a scale of 2.
        /// </summary>
        public float scaleFactor = 1f;
        public bool overrideSorting;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}
