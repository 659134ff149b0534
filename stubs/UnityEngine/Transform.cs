// Stand-in for Unity's Transform and RectTransform (not the real engine): hierarchy with local and world TRS.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal void CopyFrom(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }
        public Transform root { get { var t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == this) return;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent ? newParent : null;
            parentTransform?.children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                var ps = parentTransform != null ? parentTransform.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0 ? s.x / ps.x : s.x, ps.y != 0 ? s.y / ps.y : s.y, ps.z != 0 ? s.z / ps.z : s.z);
            }
        }

        /// <summary>
        /// A root transform always gives 0 here, unlike Unity, which gives its place among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // On a root transform this stub does nothing, unlike Unity, which moves it among the
            // scene's root objects.
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Mathf.Clamp(index, 0, parentTransform.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in t.children) if (child.gameObject.name == part) { next = child; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public Transform FindChild(string name) => Find(name);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform != null ? parentTransform.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 lossyScale
        {
            get => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f), anchoredPosition;
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { sizeDelta = offsetMax - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); } }
        public Rect rect
        {
            get
            {
                // A parent that is not a RectTransform counts here as a fixed 1920 by 1080 area,
                // unlike Unity, which takes the size from the real parent rather than a fixed
                // number.
                var parentRect = parent is RectTransform p ? p.rect : new Rect(0, 0, 1920, 1080);
                var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, new Vector2(parentRect.width, parentRect.height));
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
