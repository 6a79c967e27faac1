// Stand-in for Unity's UI (UnityEngine.UI): graphics keep their values and build their mesh into a VertexHelper
// when enabled; nothing is drawn. Not the real engine.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    // A UI mesh: vertices with colour and uv, and triangles as vertex indices.
    public class VertexHelper
    {
        // Stand-in only: the mesh built so far.
        public readonly List<Vector3> Positions = new List<Vector3>();
        public readonly List<Color> Colors = new List<Color>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
        public readonly List<int> Indices = new List<int>();

        public int currentVertCount => Positions.Count;
        public int currentIndexCount => Indices.Count;

        public void Clear()
        {
            Positions.Clear();
            Colors.Clear();
            Uvs.Clear();
            Indices.Clear();
        }

        public void AddVert(Vector3 position, Color color, Vector2 uv0)
        {
            Positions.Add(position);
            Colors.Add(color);
            Uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            Indices.Add(idx0);
            Indices.Add(idx1);
            Indices.Add(idx2);
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] Color graphicColor = Color.white;
        public bool raycastTarget = true;

        public Color color
        {
            get => graphicColor;
            set
            {
                graphicColor = value;
                SetVerticesDirty();
            }
        }

        public RectTransform rectTransform => transform as RectTransform;

        // Stand-in only: the mesh OnPopulateMesh built when the graphic was last enabled or made dirty (null before).
        public VertexHelper PopulatedMesh { get; private set; }

        protected virtual void OnEnable() => Rebuild();

        // Rebuilds the mesh at once while the graphic is active and enabled (Unity waits for the canvas update).
        public virtual void SetVerticesDirty()
        {
            if (isActiveAndEnabled) Rebuild();
        }

        void Rebuild()
        {
            var mesh = new VertexHelper();
            OnPopulateMesh(mesh);
            PopulatedMesh = mesh;
        }

        // Default: one quad over the rect (sizeDelta around the pivot) in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rt = rectTransform;
            if (rt == null) return;
            var size = rt.sizeDelta;
            var min = new Vector2(-rt.pivot.x * size.x, -rt.pivot.y * size.y);
            var max = min + size;
            vh.AddVert(new Vector3(min.x, min.y), color, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(min.x, max.y), color, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(max.x, max.y), color, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(max.x, min.y), color, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
}
