// Stand-in for Unity's UnityEngine.RectTransform and RectTransformUtility (UnityEngine.CoreModule / UIModule): keeps the layout values, derives rect and offsets from them, draws nothing.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f), _anchoredPosition;
        private Vector3 _writtenLocalPosition;

        // Where the anchors put the pivot, in the parent's local space.
        private Vector2 AnchorReference()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            return new Vector2(r.x + r.width * (_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x),
                               r.y + r.height * (_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y));
        }
        private Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : Vector2.zero;
        private void WritePosition()
        {
            Vector2 a = AnchorReference();
            Vector3 lp = localPosition;
            localPosition = _writtenLocalPosition = new Vector3(a.x + _anchoredPosition.x, a.y + _anchoredPosition.y, lp.z);
        }

        // anchoredPosition is kept; if the game moved the transform itself since, it is read back from localPosition.
        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 lp = localPosition;
                if (lp.x != _writtenLocalPosition.x || lp.y != _writtenLocalPosition.y)
                {
                    Vector2 a = AnchorReference();
                    _anchoredPosition = new Vector2(lp.x - a.x, lp.y - a.y);
                    _writtenLocalPosition = lp;
                }
                return _anchoredPosition;
            }
            set { _anchoredPosition = value; WritePosition(); }
        }
        public Vector2 anchorMin { get => _anchorMin; set { Vector2 ap = anchoredPosition; _anchorMin = value; _anchoredPosition = ap; WritePosition(); } }
        public Vector2 anchorMax { get => _anchorMax; set { Vector2 ap = anchoredPosition; _anchorMax = value; _anchoredPosition = ap; WritePosition(); } }
        public Vector2 pivot { get => _pivot; set { Vector2 ap = anchoredPosition; _pivot = value; _anchoredPosition = ap; WritePosition(); } }
        // A root canvas drawn on the screen is sized to the screen, as Unity drives it.
        public Vector2 sizeDelta
        {
            get => !(parent is RectTransform) && GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace
                ? new Vector2(Screen.width, Screen.height) / (c.scaleFactor > 0f ? c.scaleFactor : 1f) : _sizeDelta;
            set => _sizeDelta = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                _sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                _sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize(), _anchorMax - _anchorMin) + sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = _sizeDelta;
            sd[i] = size - ParentSize()[i] * (_anchorMax[i] - _anchorMin[i]);
            _sizeDelta = sd;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    // Screen space is taken as world space (a screen-space overlay canvas); a camera, when given, does the conversion.
    public static class RectTransformUtility
    {
        /// <summary>
        /// Always reports success. With a camera, it takes the world point at screen z 0 rather
        /// than casting a ray onto the rectangle's plane as Unity does; Unity returns false when
        /// that ray misses the plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 world = cam == null ? new Vector3(screenPoint.x, screenPoint.y, 0f) : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            Vector3 lp = rect.InverseTransformPoint(world);
            localPoint = new Vector2(lp.x, lp.y);
            return true;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }
}
