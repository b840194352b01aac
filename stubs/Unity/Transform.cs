// Stand-in for the engine's transform hierarchy: local pose, world conversions, parenting; RectTransform as data.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal List<Transform> kids = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var wp = position;
            var wr = rotation;
            var ws = lossyScale;
            bool was = gameObject.activeInHierarchy;
            SetParentQuiet(p);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
            }
            if (was != gameObject.activeInHierarchy)
                Engine.Activate(gameObject, !was);
        }

        internal void SetParentQuiet(Transform p)
        {
            _parent?.kids.Remove(this);
            _parent = p;
            p?.kids.Add(this);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(localRotation) * ((_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }


        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == p)
                    return true;
            return false;
        }

        // Accepts a path of child names separated by '/'.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.kids.Find(k => k.name == part);
                if (t == null)
                    return null;
            }
            return t;
        }
    }

    /// <summary>
    /// In Unity the anchors, pivot, sizeDelta and anchoredPosition place the rectangle and move the
    /// transform; in this stub they are plain fields that never change position or localPosition.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
    }
}
