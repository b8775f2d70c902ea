using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Đặt trên 1 object trong Scene — khai báo vùng bản đồ bằng Min/Max.
///
/// NGHĨA CỦA MIN/MAX:
///   - Mặc định Min/Max là giới hạn TÂM camera → vùng bản đồ được nới thêm nửa khung
///     hình mỗi phía để ra mép bản đồ người chơi nhìn thấy.
///   - Bật laMepBanDo thì Min/Max chính là mép bản đồ, không nới thêm.
///   - Cỡ nhìn gốc: nửa cao = 10, tỉ lệ màn 16:9 -> nửa rộng = 10 * 16/9.
/// </summary>
public class MapBounds : MonoBehaviour
{
    [Header("Giới hạn góc nhìn Camera cho Scene này")]
    [Tooltip("Giới hạn TÂM camera (ở cỡ nhìn gốc). Chọn object này trong Scene để thấy khung vẽ ra:\nvàng = vùng tâm camera đi được, xanh = mép bản đồ người chơi nhìn thấy.")]
    public Vector2 minCameraPos;
    public Vector2 maxCameraPos;
    [Tooltip("BẬT: Min/Max tính tương đối theo vị trí object này (dùng cho vùng nhân bản như khu đất fam).\nTẮT: Min/Max là toạ độ thế giới (các map thường).")]
    public bool theoViTriObject;
    [Tooltip("BẬT: Min/Max là MÉP BẢN ĐỒ THẬT (mép ngoài cùng của nền đất) — cách đo chuẩn, tool tự tính.\nTẮT: Min/Max là giới hạn TÂM camera như các map dựng tay đời đầu (tự nới ra nửa khung hình).")]
    public bool laMepBanDo;

    public Vector2 MinThe => theoViTriObject ? (Vector2)transform.position + minCameraPos : minCameraPos;
    public Vector2 MaxThe => theoViTriObject ? (Vector2)transform.position + maxCameraPos : maxCameraPos;

    public Rect VungBanDo(float nuaRong, float nuaCao)
    {
        Vector2 a = MinThe, b = MaxThe;
        // Min/Max are sorted per axis, so a Min/Max pair entered the wrong way round in the
        // Inspector still gives a valid rectangle.
        float x0 = Mathf.Min(a.x, b.x), x1 = Mathf.Max(a.x, b.x);
        float y0 = Mathf.Min(a.y, b.y), y1 = Mathf.Max(a.y, b.y);

        if (!laMepBanDo)
        {
            // Camera-centre limits are widened by half a frame on each side to get the visible map
            // edge. For example, centre x 0..50 with half-width 17.78 gives an edge of
            // -17.78..67.78.
            x0 -= nuaRong; x1 += nuaRong;
            y0 -= nuaCao;  y1 += nuaCao;
        }
        return Rect.MinMaxRect(x0, y0, x1, y1);
    }

    public const float CO_NHIN_GOC = 10f;
    /// <summary>
    /// 16/9 ≈ 1.7777778, so the standard half-width is 10 * 16/9 ≈ 17.78.
    /// </summary>
    public const float TI_LE_MAN = 1.7777778f;

    public Rect VungBanDoChuan()
    {
        return VungBanDo(CO_NHIN_GOC * TI_LE_MAN, CO_NHIN_GOC);
    }

    public void TamCamera(out Vector2 min, out Vector2 max)
    {
        Rect r = VungBanDoChuan();
        const float nuaRong = CO_NHIN_GOC * TI_LE_MAN;
        const float nuaCao  = CO_NHIN_GOC;
        // This turns the edge back into camera-centre limits. With laMepBanDo off it returns the
        // sorted Min/Max unchanged. If the map is narrower than the frame, min ends up greater
        // than max.
        min = new Vector2(r.xMin + nuaRong, r.yMin + nuaCao);
        max = new Vector2(r.xMax - nuaRong, r.yMax - nuaCao);
    }

    public static MapBounds TimChoDiem(Scene scene, Vector2 p, float nuaRong, float nuaCao, bool khongCoThiLayCaiDau)
    {
        MapBounds tot = null;
        MapBounds dau = null;
        float satNhatDienTich = float.MaxValue;

        var moi = Object.FindObjectsByType<MapBounds>(FindObjectsSortMode.None);
        for (int i = 0; i < moi.Length; i++)
        {
            var k = moi[i];
            if (k == null || k.gameObject.scene != scene) continue;
            // The fallback is the first bounds found in the scene, whether or not it contains p.
            if (dau == null) dau = k;

            Rect r = k.VungBanDo(nuaRong, nuaCao);
            // Among bounds that contain p, the smallest area wins, so a nested zone beats the map
            // around it. Equal areas keep whichever came first, and with FindObjectsSortMode.None
            // that order is not defined.
            if (!r.Contains(p)) continue;

            float dt = r.width * r.height;
            if (dt < satNhatDienTich) { satNhatDienTich = dt; tot = k; }
        }

        if (tot != null) return tot;
        // With no containing bounds and no fallback asked for, the result is null.
        if (!khongCoThiLayCaiDau) return null;
        return dau;
    }

    /// <summary>map này ĐÃ đặt sẵn Map_Bounds chưa.</summary>
    public static bool SceneCo(Scene scene)
    {
        var moi = Object.FindObjectsByType<MapBounds>(FindObjectsSortMode.None);
        for (int i = 0; i < moi.Length; i++)
            if (moi[i] != null && moi[i].gameObject.scene == scene) return true;
        return false;
    }
}
