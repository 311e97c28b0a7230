// Stand-in for the engine's Transform and RectTransform: the hierarchy, local and world
// placement, and the UI rectangles on a screen-space canvas.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{

    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        internal Quaternion localRot = Quaternion.identity;
        internal Vector3 localScl = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public int GetSiblingIndex() => parentT == null ? GameObject.all.Where(g => g.transform.parentT == null).ToList().IndexOf(gameObject) : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            // A root object returns here without moving, because this stub tracks order only among
            // a parent's children. Unity also reorders root objects within their scene.
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Mathf.Clamp(i, 0, parentT.children.Count), this);
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, null) || !p) p = null;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 wsc = lossyScale;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p ? p.lossyScale : Vector3.one;
                localScl = new Vector3(Div(wsc.x, ps.x), Div(wsc.y, ps.y), Div(wsc.z, ps.z));
            }
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal virtual Vector3 LocalPos { get => localPos; set => localPos = value; }
        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix => parentT == null ? Matrix4x4.TRS(localPosition, localRot, localScl) : parentT.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRot, localScl);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        internal IEnumerable<T> FindIn<T>(bool includeInactive, bool self)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            foreach (var c in gameObject.components.ToList()) if (!c.destroyed && c is T t) yield return t;
            foreach (var child in children.ToList())
                foreach (var x in child.FindIn<T>(includeInactive, true)) yield return x;
        }
        internal IEnumerable<T> FindUp<T>(bool includeInactive)
        {
            for (var t = this; t != null; t = t.parentT)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components.ToList()) if (!c.destroyed && c is T x) yield return x;
        }
    }

    public partial class RectTransform : Transform
    {
        internal Vector2 rawAnchorMin = new Vector2(0.5f, 0.5f), rawAnchorMax = new Vector2(0.5f, 0.5f), rawPivot = new Vector2(0.5f, 0.5f), rawAnchoredPosition, size = new Vector2(100, 100);
        internal float z;

        public Vector2 anchorMin { get { Canvas.Fit(this); return rawAnchorMin; } set => rawAnchorMin = value; }
        public Vector2 anchorMax { get { Canvas.Fit(this); return rawAnchorMax; } set => rawAnchorMax = value; }
        public Vector2 pivot { get { Canvas.Fit(this); return rawPivot; } set => rawPivot = value; }
        public Vector2 anchoredPosition { get { Canvas.Fit(this); return rawAnchoredPosition; } set => rawAnchoredPosition = value; }
        public Vector2 sizeDelta { get { Canvas.Fit(this); return size; } set => size = value; }

        Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                Canvas.Fit(this);
                var pr = ParentRect;
                var s = Vector2.Scale(rawAnchorMax - rawAnchorMin, pr.size) + size;
                return new Rect(-rawPivot.x * s.x, -rawPivot.y * s.y, s.x, s.y);
            }
        }

        // The point in the parent's rectangle that anchoredPosition is measured from.
        Vector2 Anchor { get { var pr = ParentRect; return pr.position + Vector2.Scale(pr.size, rawAnchorMin + Vector2.Scale(rawAnchorMax - rawAnchorMin, rawPivot)); } }

        internal override Vector3 LocalPos
        {
            get
            {
                Canvas.Fit(this);
                var p = Anchor + rawAnchoredPosition;
                return new Vector3(p.x, p.y, z);
            }
            set
            {
                rawAnchoredPosition = new Vector2(value.x, value.y) - Anchor;
                z = value.z;
            }
        }

        public void GetLocalCorners(Vector3[] c)
        {
            var r = rect;
            // An array shorter than four throws here. Unity instead logs an error and returns
            // without filling the array.
            c[0] = new Vector3(r.xMin, r.yMin); c[1] = new Vector3(r.xMin, r.yMax);
            c[2] = new Vector3(r.xMax, r.yMax); c[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] c)
        {
            GetLocalCorners(c);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) c[i] = m.MultiplyPoint3x4(c[i]);
        }
    }
}
