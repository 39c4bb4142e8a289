// Stand-in for uGUI (UnityEngine.UI, UnityEngine.EventSystems.UIBehaviour): Graphic/MaskableGraphic/Image/RawImage keep their
// colour, sprite, texture and uvRect and build their mesh into a VertexHelper on request (Graphic.RebuildMesh, for the host;
// nothing draws it); Selectable/Button with its onClick event; LayoutGroup and RectMask2D as markers (no layout or clipping is run).
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    [NeedsRectTransform]
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    /// <summary>Mesh under construction: vertices (position, colour, uv0) and triangle indices.</summary>
    public class VertexHelper : System.IDisposable
    {
        readonly List<Vector3> _positions = new List<Vector3>();
        readonly List<Vector4> _uv0 = new List<Vector4>();
        readonly List<int> _indices = new List<int>();

        public IReadOnlyList<Vector3> positions => _positions;
        public IReadOnlyList<Vector4> uv0 => _uv0;
        public IReadOnlyList<int> indices => _indices;

        public void Clear() { _positions.Clear(); _uv0.Clear(); _indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            _positions.Add(position); _uv0.Add(uv0);
        }
        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            int n = _positions.Count;
            if (idx0 < 0 || idx1 < 0 || idx2 < 0 || idx0 >= n || idx1 >= n || idx2 >= n)
                throw new System.ArgumentOutOfRangeException($"AddTriangle({idx0}, {idx1}, {idx2}) with {n} vertices");
            _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2);
        }
        public void Dispose() => Clear();
    }

    public abstract class Graphic : UIBehaviour
    {
        Material _material;

        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get => _material != null ? _material : defaultMaterial; set => _material = value; }
        public virtual Material defaultMaterial => Canvas.GetDefaultCanvasMaterial();
        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetVerticesDirty() { }

        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        /// <summary>Default mesh: one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => Quad(vh, GetPixelAdjustedRect(), color, new Rect(0f, 0f, 1f, 1f));

        internal static void Quad(VertexHelper vh, Rect r, Color32 c, Rect uv)
        {
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(uv.xMin, uv.yMin));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(uv.xMin, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(uv.xMax, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(uv.xMax, uv.yMin));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>Stand-in only (for the host): runs the mesh population as a canvas rebuild would, and returns the mesh.</summary>
        public VertexHelper RebuildMesh()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            return vh;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1 }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        protected override void OnPopulateMesh(VertexHelper vh) => Quad(vh, GetPixelAdjustedRect(), color, uvRect);
    }

    public class Selectable : UIBehaviour
    {
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { public ButtonClickedEvent() { } }
        ButtonClickedEvent _onClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => _onClick; set => _onClick = value; }
    }

    public abstract class LayoutGroup : UIBehaviour { }

    /// <summary>Marker only: nothing is drawn, so nothing is clipped.</summary>
    public class RectMask2D : UIBehaviour { }
}
