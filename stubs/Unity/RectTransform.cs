// Stand-in for the Unity engine's Transform and RectTransform, written for this project: the hierarchy
// (parent, children in sibling order, Find), local/world position and scale (rotation is kept and used
// for points), and RectTransform geometry as Unity defines it (anchors, pivot, anchoredPosition,
// sizeDelta, offsets, rect from the parent's rect; a rect with no RectTransform parent has rect = sizeDelta).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> kids = new List<Transform>();
        Vector3 _local;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localPosition { get => GetLocal(); set => SetLocal(value); }
        internal virtual Vector3 GetLocal() => _local;
        internal virtual void SetLocal(Vector3 value) => _local = value;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return parentT == null ? p : parentT.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = parentT == null ? position : parentT.InverseTransformPoint(position);
            return Vector3.Div(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }

        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        /// <summary>
        /// Enumeration walks a copy of the children taken when it starts, so children reparented
        /// during the loop are still visited; Unity's enumerator reads the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentT)) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("SetParent would make " + name + " a child of itself.");
                return;
            }
            var world = position;
            var scale = lossyScale;
            var turn = rotation;
            GameObject.Change(gameObject, () =>
            {
                Move(parent);
                if (!worldPositionStays) return;
                localScale = parent == null ? scale : Vector3.Div(scale, parent.lossyScale);
                rotation = turn;
                position = world;
            });
        }

        // Moves this transform to the end of the parent's children, with no callbacks.
        internal void Move(Transform parent)
        {
            parentT?.kids.Remove(this);
            parentT = parent;
            parent?.kids.Add(this);
        }

        // Siblings of a root object are the other live root objects.
        List<Transform> Siblings => parentT != null ? parentT.kids
            : Live.Values.OfType<GameObject>().Where(g => !g.dead && g.transform.parentT == null).Select(g => g.transform).ToList();

        public int GetSiblingIndex() => Siblings.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // On a root transform this returns without moving anything, so SetAsFirstSibling and
            // SetAsLastSibling do nothing there either; Unity reorders root objects within the
            // scene.
            if (parentT == null) return;
            parentT.kids.Remove(this);
            parentT.kids.Insert(Mathf.Clamp(index, 0, parentT.kids.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // A path of child names separated by '/'; inactive children are found too.
        public Transform Find(string n)
        {
            var at = this;
            foreach (var part in n.Split('/'))
            {
                at = at.kids.FirstOrDefault(k => k.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentT)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        float _z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var size = Span() + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // How far apart the anchors are, in the parent's units.
        Vector2 Span() => Vector2.Scale(anchorMax - anchorMin, ParentRect.size);

        // The point in the parent that anchoredPosition is measured from: between the anchors, by the pivot.
        Vector2 AnchorPoint()
        {
            var r = ParentRect;
            var low = r.min + Vector2.Scale(anchorMin, r.size);
            var high = r.min + Vector2.Scale(anchorMax, r.size);
            return low + Vector2.Scale(high - low, pivot);
        }

        internal override Vector3 GetLocal()
        {
            var p = AnchorPoint() + anchoredPosition;
            return new Vector3(p.x, p.y, _z);
        }

        internal override void SetLocal(Vector3 value)
        {
            anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint();
            _z = value.z;
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array or one shorter than four throws here when a corner is stored; Unity
            // logs an error and returns instead.
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
