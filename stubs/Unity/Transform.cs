// Stand-in for Unity's Transform and RectTransform: a plain hierarchy where a child's position is
// its parent's position plus its local position (rotation and scale do not move children).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => localScale;
        /// <summary>
        /// Euler angles always read as zero and setting them does nothing, unlike Unity, which
        /// converts them to and from rotation.
        /// </summary>
        public Vector3 eulerAngles { get => Vector3.zero; set { } }
        public Vector3 localEulerAngles { get => Vector3.zero; set { } }
        /// <summary>
        /// These directions are fixed world axes that ignore rotation; in Unity they turn with the
        /// transform.
        /// </summary>
        public Vector3 forward => Vector3.forward;
        public Vector3 right => Vector3.right;
        public Vector3 up => Vector3.up;
        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.position + localPosition;
            set => localPosition = parentValue == null ? value : value - parentValue.position;
        }
        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            bool wasActive = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
            if (!wasActive && gameObject.activeInHierarchy) gameObject.ActivateTree();
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            List<Transform> list = parentValue.children;
            list.Remove(this); list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parentValue) if (t == other) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        /// <summary>
        /// Only the position is added; Unity also applies rotation and scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + p;
        public Vector3 InverseTransformPoint(Vector3 p) => p - position;
        public Vector3 TransformDirection(Vector3 d) => d;
        /// <summary>
        /// Does nothing in this stub; Unity rotates the transform to face the target.
        /// </summary>
        public void LookAt(Vector3 target) { }
        public void Translate(Vector3 d) => position += d;
        public void DetachChildren() { foreach (Transform c in children.ToArray()) c.SetParent(null); }
        internal void CopyPose(Transform other) { localPosition = other.localPosition; rotation = other.rotation; localScale = other.localScale; if (this is RectTransform r && other is RectTransform o) r.CopyRect(o); }
    }

    /// <summary>A rect of sizeDelta centred on its position; anchoredPosition is the local position.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        public Vector2 offsetMin { get => anchoredPosition - sizeDelta * 0.5f; set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = (max + value) * 0.5f; } }
        public Vector2 offsetMax { get => anchoredPosition + sizeDelta * 0.5f; set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = (min + value) * 0.5f; } }
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        /// <summary>
        /// The corners are centred on the position and ignore pivot and rotation, whereas Unity
        /// places them relative to the pivot.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 p = position; Vector2 h = sizeDelta * 0.5f;
            corners[0] = new Vector3(p.x - h.x, p.y - h.y, p.z); corners[1] = new Vector3(p.x - h.x, p.y + h.y, p.z);
            corners[2] = new Vector3(p.x + h.x, p.y + h.y, p.z); corners[3] = new Vector3(p.x + h.x, p.y - h.y, p.z);
        }
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) => sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size) => SetSizeWithCurrentAnchors(edge == Edge.Left || edge == Edge.Right ? Axis.Horizontal : Axis.Vertical, size);
        internal void CopyRect(RectTransform o) { sizeDelta = o.sizeDelta; anchorMin = o.anchorMin; anchorMax = o.anchorMax; pivot = o.pivot; }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 point) => RectangleContainsScreenPoint(rect, point, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 point, Camera camera)
        {
            if (rect == null) return false;
            var c = new Vector3[4]; rect.GetWorldCorners(c);
            return point.x >= c[0].x && point.x <= c[2].x && point.y >= c[0].y && point.y <= c[2].y;
        }
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world) => new Vector2(world.x, world.y);
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera camera, out Vector2 local)
        {
            local = screen - (Vector2)rect.position;
            return true;
        }
    }
}
