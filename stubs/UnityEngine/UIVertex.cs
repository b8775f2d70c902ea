// Stand-in for Unity's UnityEngine.UIVertex (UnityEngine.TextRenderingModule): one vertex of a UI mesh.
namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255) };
    }
}
