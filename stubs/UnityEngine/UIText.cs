// Stand-in for Unity's UnityEngine.TextAnchor and Font (UnityEngine.TextRenderingModule), used by UI texts, layout groups and TextMesh.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public class Font : Object { }
}
