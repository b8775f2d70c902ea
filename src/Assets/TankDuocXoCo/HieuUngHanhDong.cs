/*
 * Holds the nested data types and shared static tables behind the action effects of this partial
 * class. Hat is a particle record that may drive a sprite, text or line renderer and carries a
 * per-frame callback ve and a finishing callback xong. BongNguoi groups a Moc anchor, a renderer
 * and a Hat with offsets and a list of renderers paired with flags. Moc works out body anchor
 * points from the current sprite bounds, or from a default 1 × 1.23 box when there is no sprite.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Hiệu ứng hành động cho màn Người: đạn + vệt, flash/scale, rung nhân vật, SFX,
/// hạt và chữ bay, buff/status và animation nhỏ.
/// </summary>
public partial class HieuUngHanhDong : MonoBehaviour
{
    class BongNguoi
    {
        public Moc moc;
        public SpriteRenderer sr;
        public Hat h;
        public float nangPx;
        public float lechPx;
        public float ep, xoayDo;
        public bool tra;
        public readonly List<KeyValuePair<Renderer, bool>> an = new List<KeyValuePair<Renderer, bool>>();
        public float alpha = 1f;
    }

#region HẠT
    static readonly Vector2[] VI_TRI_SAO = TaoViTriSao();
    /// <summary>
    /// Each entry is a pair of hex colour strings.
    /// </summary>
    static readonly string[][] BANG_MAU = {
        new[]{"#ff4d6d","#ffd23f"}, new[]{"#5ad1ff","#ffffff"}, new[]{"#b06bff","#ff8fd8"},
        new[]{"#6dff8a","#ffe66d"}, new[]{"#ff8a3d","#ff4d6d"}, new[]{"#ffd23f","#5ad1ff"}};
    static readonly float[] LECH_PHAO = { -330f, 250f, -60f, 360f, -230f, 90f, -380f, 370f };
    static readonly Vector2[] NGON_CAI = { new Vector2(-4f,-2f), new Vector2(1f,-12f), new Vector2(3.5f,-13.5f), new Vector2(5f,-11f), new Vector2(5f,-9f), new Vector2(4f,-4f), new Vector2(11f,-4f), new Vector2(13f,-2f), new Vector2(13f,1f), new Vector2(10f,11f), new Vector2(8f,13f), new Vector2(-4f,13f) };
    static readonly Vector2[] VUONG_MIEN = { new Vector2(-22f,8f), new Vector2(-24f,-14f), new Vector2(-11f,-3f), new Vector2(0f,-20f), new Vector2(11f,-3f), new Vector2(24f,-14f), new Vector2(22f,8f) };
    static readonly Vector2[] KEM = TaoKem();
    /// <summary>
    /// This is white with zero alpha, so a fade towards it changes only the transparency, not the
    /// hue.
    /// </summary>
    static readonly Color Clear = new Color(1f, 1f, 1f, 0f);
    /// <summary>
    /// The map is static, so every component instance shares the same entries, keyed by Transform.
    /// </summary>
    static readonly Dictionary<Transform, BongNguoi> bongVaoMap = new Dictionary<Transform, BongNguoi>();
    static readonly string[] MAU_CV = { "#ff5c5c", "#ffa24a", "#ffe45c", "#6fdc7a", "#5cb8ff", "#a17dff" };
    static readonly Dictionary<string, Sprite> anhVV = new Dictionary<string, Sprite>();
    /// <summary>
    /// MAU_HOA has five colours, the same count as the five names in TEN_HOA.
    /// </summary>
    static readonly Color[] MAU_HOA = { C("#ff9ec4"), C("#ffe27a"), C("#c8a2ff"), Color.white, C("#ff7a7a") };
    static readonly string[] TEN_HOA = { "hoa_hong", "hoa_vang", "hoa_tim", "hoa_trang", "hoa_do" };

    class Hat
    {
        public SpriteRenderer sr;
        public TextMeshPro tm;
        public LineRenderer lr;
        public GameObject rieng;
        public Vector3 p, v;
        public float g, keo, age, life;
        public System.Action<Hat, float> ve;
        public System.Action<Hat> xong;
        public float ph, r, co;
        public Color m;
        public bool co1;
        public Vector3 q;
    }

    // Điểm neo trên thân nhân vật, tính từ bounds của SpriteRenderer (hoặc khung mặc định).
    class Moc
    {
        public readonly Transform tf;
        readonly SpriteRenderer sr;
        Bounds b;

        public Moc(Transform t)
        {
            tf = t;
            sr = t != null ? t.GetComponent<SpriteRenderer>() : null;
            // A default box is set before CapNhat so that b is valid even when the transform is
            // null and CapNhat returns early.
            b = new Bounds(t != null ? t.position : Vector3.zero, new Vector3(1f, 1.23f, 0f));
            CapNhat();
        }

        void CapNhat()
        {
            if (tf == null) return;
            // Bounds are re-read on every call; if the transform is gone, the last known bounds
            // are kept.
            b = sr != null && sr.sprite != null ? sr.bounds : new Bounds(tf.position, new Vector3(1f, 1.23f, 0f));
        }

        public Vector3 Lay(float phanCao, float lechPx = 0f)
        {
            CapNhat();
            // phanCao is the fraction of the height above the bottom edge: with min.y 0 and height
            // 2, Nguc at 0.55 gives y = 1.1; the offset is scaled by U and z is always 0.
            return new Vector3(b.center.x + lechPx * U, b.min.y + b.size.y * phanCao, 0f);
        }

        public Vector3 Dau => Lay(0.95f);
        public Vector3 Mat => Lay(0.72f);
        public Vector3 Nguc => Lay(0.55f);
        public Vector3 Chan => Lay(0f);
        public SpriteRenderer Than => sr;
        /// <summary>
        /// Without a renderer the sorting order defaults to 1.
        /// </summary>
        public int ThuTu => sr != null ? sr.sortingOrder : 1;
    }
#endregion
}
