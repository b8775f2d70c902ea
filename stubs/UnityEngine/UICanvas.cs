// Stand-in for Unity's UnityEngine.Canvas, CanvasGroup, CanvasRenderer, RenderMode (UnityEngine.UIModule): keep their values, render nothing.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        private static Material defaultMaterial;

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public float scaleFactor { get; set; } = 1f;

        // The topmost Canvas among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform != null ? transform.parent : null; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
        public bool isRootCanvas => rootCanvas == this;

        /// <summary>
        /// Does nothing in this stub. In Unity, it rebuilds layouts and graphics at once and raises
        /// willRenderCanvases.
        /// </summary>
        public static void ForceUpdateCanvases() { }
        public static Material GetDefaultCanvasMaterial() => defaultMaterial ??= new Material(Shader.Find("UI/Default"));
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private float alphaValue = 1f;
        /// <summary>
        /// SetMesh and SetMaterial drop their arguments in this stub. Unity's CanvasRenderer keeps
        /// the mesh and material to draw the element.
        /// </summary>
        public void SetMesh(Mesh mesh) { }
        public void SetMaterial(Material material, Texture texture) { }
        public void SetAlpha(float alpha) => alphaValue = alpha;
    }
}
