// Stands in for UnityEngine.Transform and RectTransform: the hierarchy, sibling order and the
// local/world maths (for UI, anchors/pivot/sizeDelta inside the parent's rect, as Unity lays them out).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Vector3 _localScale = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public virtual Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Transform parent => _parent;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>
        /// With worldPositionStays true, only world position and rotation are kept; Unity also
        /// keeps the world scale by adjusting localScale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool before = gameObject.activeInHierarchy;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
            }
            if (before != gameObject.activeInHierarchy) gameObject.HierarchyChanged(!before);
        }

        /// <summary>
        /// A root transform reports index 0 and ignores SetSiblingIndex; in Unity, roots keep an
        /// order among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (_parent == null) return;
            List<Transform> list = _parent.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(i, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition), s = localScale;
            return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
        }
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        internal virtual void CopyFrom(Transform o)
        {
            _parent = o._parent;
            localPosition = o.localPosition;
            localRotation = o.localRotation;
            localScale = o.localScale;
            if (_parent != null) _parent.children[_parent.children.IndexOf(o)] = this;
            children.AddRange(o.children);
            foreach (Transform c in children) c._parent = this;
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition, _sizeDelta = new Vector2(100, 100);
        private float _z;

        // A root Canvas that is not in world space is laid out by the screen: centred, sized Screen/scaleFactor, scaled by scaleFactor.
        Canvas Overlay
        {
            get
            {
                if (parent != null) return null;
                Canvas c = gameObject.GetComponent<Canvas>();
                return c != null && c.renderMode != RenderMode.WorldSpace ? c : null;
            }
        }

        public Vector2 anchorMin { get => Overlay != null ? Vector2.zero : _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => Overlay != null ? Vector2.zero : _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => Overlay != null ? new Vector2(0.5f, 0.5f) : _pivot; set => _pivot = value; }
        public Vector2 sizeDelta
        {
            get { Canvas c = Overlay; return c != null ? new Vector2(Screen.width, Screen.height) / c.scaleFactor : _sizeDelta; }
            set => _sizeDelta = value;
        }
        public Vector2 anchoredPosition
        {
            get => Overlay != null ? new Vector2(Screen.width, Screen.height) / 2 : _anchoredPosition;
            set => _anchoredPosition = value;
        }
        public override Vector3 localScale
        {
            get { Canvas c = Overlay; return c != null ? Vector3.one * c.scaleFactor : base.localScale; }
            set => base.localScale = value;
        }

        Rect ParentRect => parent is RectTransform p ? p.rect : Rect.zero;
        // The point in the parent's rect the anchors put the pivot at when anchoredPosition is zero.
        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return pr.position + Vector2.Scale(a, pr.size);
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorReference + anchoredPosition; return new Vector3(p.x, p.y, _z); }
            set { anchoredPosition = (Vector2)value - AnchorReference; _z = value.z; }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }
}
