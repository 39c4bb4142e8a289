// Stand-in for UnityEngine.Transform and RectTransform: parent/children and sibling order, local and world placement,
// matrices, and uGUI's rect layout (anchors, pivot, anchoredPosition, sizeDelta, offsets) computed from the parent's rect.
// A root Canvas (overlay or camera mode) drives its own RectTransform: see Canvas.Drive.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        internal Vector3 _lp;
        internal Quaternion _lr = Quaternion.identity;
        internal Vector3 _ls = Vector3.one;

        internal Transform() { }

        internal override void InitClone(StandIn.Unity.EngineWorld w)
        {
            base.InitClone(w);
            _parent = null;
            _children = new List<Transform>();
        }
        // The hierarchy links are rebuilt by GameObject.CloneHierarchy.
        internal override void AfterClone(Dictionary<Object, Object> map) { }

        // ---- hierarchy ----
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// A root transform always answers 0 here, and SetSiblingIndex leaves a root alone, whereas
        /// Unity gives and changes a root's place among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent != null ? _parent._children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        /// <summary>
        /// Enumerates a copy of the child list, so children can be reparented inside a foreach
        /// without skipping any; Unity's enumerator walks the live children by index, and skips
        /// some when that happens.
        /// </summary>
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (_destroyed || ReferenceEquals(p, _parent)) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("SetParent: a transform cannot be parented to its own child."); return; }
            bool wasActive = _go.activeInHierarchy;
            Vector3 wp = default, ws = default; Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            SetParentRaw(p);
            if (worldPositionStays)
            {
                rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                position = wp;
            }
            bool nowActive = _go.activeInHierarchy;
            if (wasActive && !nowActive) _go.Deactivate();
            else if (!wasActive && nowActive) _go.Activate();
        }
        static float Div(float a, float b) => b != 0f ? a / b : 0f;

        internal void SetParentRaw(Transform p)
        {
            DetachFromParent();
            _parent = p;
            if (p != null) { p._children.Add(this); _go._dontDestroy = false; }
        }
        internal void DetachFromParent()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        // ---- local placement (virtual so that a root canvas can drive its rect) ----
        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        public Quaternion localRotation { get => GetLocalRotation(); set => SetLocalRotation(value); }
        public Vector3 localScale { get => GetLocalScale(); set => SetLocalScale(value); }
        internal virtual Vector3 GetLocalPosition() => _lp;
        internal virtual void SetLocalPosition(Vector3 v) => _lp = v;
        internal virtual Quaternion GetLocalRotation() => _lr;
        internal virtual void SetLocalRotation(Quaternion q) => _lr = q.normalized;
        internal virtual Vector3 GetLocalScale() => _ls;
        internal virtual void SetLocalScale(Vector3 v) => _ls = v;

        // ---- world placement ----
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                // Multiplies the scales axis by axis and so ignores rotation, whereas Unity takes
                // lossyScale from the world matrix, which gives a different result once a rotated
                // parent scales its axes unevenly.
                return _parent == null ? s : Vector3.Scale(_parent.lossyScale, s);
            }
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 _anchoredPosition, _sizeDelta = new Vector2(100f, 100f), _pivot = new Vector2(0.5f, 0.5f);
        internal Canvas _canvas;

        internal RectTransform() { }

        // Takes the place of a plain Transform (AddComponent<RectTransform>, or a UI component added).
        internal void TakeOver(Transform old)
        {
            _lr = old._lr;
            _ls = old._ls;
            _children = old._children;
            foreach (var c in _children) c._parent = this;
            old._children = new List<Transform>();
            if (old._parent != null)
            {
                _parent = old._parent;
                var list = _parent._children;
                list[list.IndexOf(old)] = this;
                old._parent = null;
            }
            SetLocalPosition(old._lp);
        }

        void Sync()
        {
            var c = _canvas;
            if (c is object && !c._destroyed && c.IsRootDriving(this)) c.Drive(this);
        }

        public Vector2 anchorMin { get { Sync(); return _anchorMin; } set { Sync(); _anchorMin = value; } }
        public Vector2 anchorMax { get { Sync(); return _anchorMax; } set { Sync(); _anchorMax = value; } }
        public Vector2 anchoredPosition { get { Sync(); return _anchoredPosition; } set { Sync(); _anchoredPosition = value; } }
        public Vector2 sizeDelta { get { Sync(); return _sizeDelta; } set { Sync(); _sizeDelta = value; } }
        public Vector2 pivot { get { Sync(); return _pivot; } set { Sync(); _pivot = value; } }

        public Vector2 offsetMin
        {
            get { Sync(); return _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot); }
            set
            {
                var d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }
        public Vector2 offsetMax
        {
            get { Sync(); return _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot); }
            set
            {
                var d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Sync();
                var pr = ParentRect;
                var size = new Vector2(pr.width * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x,
                                       pr.height * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        // The point in the parent's space that anchoredPosition is measured from: the anchors, interpolated by the pivot.
        Vector2 AnchorReference()
        {
            var pr = ParentRect;
            float ax = _anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x;
            float ay = _anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y;
            return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
        }

        internal override Vector3 GetLocalPosition()
        {
            Sync();
            var r = AnchorReference() + _anchoredPosition;
            return new Vector3(r.x, r.y, _lp.z);
        }
        internal override void SetLocalPosition(Vector3 v)
        {
            Sync();
            _anchoredPosition = new Vector2(v.x, v.y) - AnchorReference();
            _lp = new Vector3(0f, 0f, v.z);
        }
        internal override Quaternion GetLocalRotation() { Sync(); return _lr; }
        internal override void SetLocalRotation(Quaternion q) { Sync(); _lr = q.normalized; }
        internal override Vector3 GetLocalScale() { Sync(); return _ls; }
        internal override void SetLocalScale(Vector3 v) { Sync(); _ls = v; }

        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
        }
    }
}
