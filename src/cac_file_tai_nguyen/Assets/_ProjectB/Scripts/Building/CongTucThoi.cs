using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;

// ---------------------------------------------------------------------------
// B2 / T3 - TIỆN ÍCH DÙNG CHUNG CHO MỌI CỔNG
//
// Vài thứ mà 5 cánh cổng đều cần, gom một chỗ cho không nhân bản:
//
//  1. Sổ đăng ký (TatCa/Ghi/Xoa) - danh sách các cổng đang sống (mục 5.9).
//     Cần vì Unity chưa có FindObjectsByInterface; ghi danh còn tránh phải
//     quét cả scene mỗi frame.
//
//  2. Chọn khung camera - mục 5.8: tìm map theo VỊ TRÍ thay vì tên map, và
//     dùng khung của map khi được chọn hoặc khi khung đó nằm trọn trong số
//     của cổng. Một chỗ duy nhất cho logic này.
//
//  3. Khoảng cách tới MÉP đối tượng - mục 5.10: đo vào tọa độ thật sẽ tùy
//     cách gốc của prefab được đặt, nên đo tới điểm gần nhất trên collider.
// ---------------------------------------------------------------------------
public static class SoCongTucThoi
{
    /// <summary>
    /// Registry of live gates. Ghi keeps it free of nulls and duplicates, and Xoa takes a gate out
    /// when it is destroyed.
    /// </summary>
    private static readonly System.Collections.Generic.List<ICongTucThoi> tatCa =
        new System.Collections.Generic.List<ICongTucThoi>();

    /// <summary>
    /// Tính khung camera cho một cổng đang mở. Kết quả trả qua min/max: khung
    /// của map kế bên, hoặc giữ nguyên số được tự nhập của chính cổng.
    /// </summary>
    /// <param name="kieu">DungSoCuaCong / DungMapBoundsCuaMap / Tu</param>
    /// <param name="soMin">Số tự nhập - dùng khi là lối vào nhà thường</param>
    /// <param name="soMax">Số tự nhập - dùng khi là lối vào nhà thường</param>
    public static void LayKhungCamera(Component cong,
        KieuKhungCamera kieu, Vector2 soMin, Vector2 soMax,
        out Vector2 min, out Vector2 max)
    {
        // Both outputs start as the gate's own numbers, so every early return below leaves them
        // unchanged.
        min = soMin;
        max = soMax;

        // A null gate has no scene to search, so it keeps its own numbers the same way
        // DungSoCuaCong does.
        if (cong == null || kieu == KieuKhungCamera.DungSoCuaCong)
            return; // giữ nguyên số được tự nhập của chính cổng

        // Tìm MapBounds theo VỊ TRÍ (tâm khung của cổng), KHÔNG theo tên map nữa.
        MapBounds mb = MapBounds.TimChoDiem(cong.gameObject.scene,
            (soMin + soMax) * 0.5f, 17.777779f, 10f, true);
        // The search point is the centre of the gate's own box. For example, min (0,0) and max
        // (20,10) give (10,5).
        if (mb == null) return; // giữ khung cũ nếu không có map bao vị trí này

        mb.TamCamera(out Vector2 boundMin, out Vector2 boundMax);

        // Khung của map nằm trọn trong số của cổng => dùng được cả khi tự chọn.
        bool bamThuc = soMin.x <= boundMin.x && soMin.y <= boundMin.y &&
                       soMax.x >= boundMax.x && soMax.y >= boundMax.y;

        // The map frame is used when it is forced, or when it fits inside the gate's box. A gate
        // box of (0,0)-(20,10) and a map frame of (2,1)-(18,9) switch to the map even in Tu mode.
        if (kieu == KieuKhungCamera.DungMapBoundsCuaMap || bamThuc)
        {
            min = boundMin;
            max = boundMax;
        }
    }

    // -------------------------------------------------------------------
    // Đăng ký (mục 5.9)
    // -------------------------------------------------------------------

    /// <summary>Các cổng còn sống đang đăng ký.</summary>
    public static System.Collections.Generic.List<ICongTucThoi> TatCa => tatCa;

    /// <summary>Đăng ký ghi danh (OnStartNetwork / Start - có thể gọi lặp).</summary>
    public static void Ghi(ICongTucThoi c)
    {
        // The linear Contains check makes repeated registration harmless, so it can run in both
        // OnStartNetwork and Start.
        if (c != null && !tatCa.Contains(c)) tatCa.Add(c);
    }

    /// <summary>Hủy đăng ký (OnDestroy).</summary>
    public static void Xoa(ICongTucThoi c) => tatCa.Remove(c);

    // -------------------------------------------------------------------
    // Khoảng cách tới MÉP (mục 5.10)
    // -------------------------------------------------------------------

    /// <summary>
    /// Khoảng cách tới điểm gần nhất trên collider của đối tượng. Fallback về
    /// tâm nếu đối tượng không có collider 2D (trường hợp hiếm ở đây).
    /// </summary>
    public static float KhoangCachToiMep(Component c, Vector3 vt)
    {
        // MaxValue means a missing object never wins a nearest-distance comparison.
        if (c == null) return float.MaxValue;
        var col = c.GetComponent<Collider2D>();
        if (col == null)
            return Vector2.Distance(vt, c.transform.position);
        // ClosestPoint returns the point itself when it lies inside the collider, so the distance
        // is then 0. The z axis is dropped by the Vector2 conversion.
        return Vector2.Distance(vt, col.ClosestPoint(vt));
    }
}
