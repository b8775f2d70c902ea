using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sổ đăng ký dùng CHUNG cho điểm đào và nhiệm vụ đào, cả phía người chơi lẫn server.
///
/// Dữ liệu LẤY TỪ DigMarkerCatalog trong Resources.
/// </summary>
public static class DigMarkerRegistry
{
    /// <summary>
    /// Số giây một điểm vừa bị đào còn bị tính là "đang nguội".
    /// </summary>
    public const float GIAY_NGUOI = 600f;
    /// <summary>
    /// Hệ số áp cho điểm đang nguội.
    /// </summary>
    public const float HE_SO_KHI_NGUOI = 0.5f;
    private static DigMarkerCatalog catalog;
    private static bool daThuNap = false;
    private static readonly Dictionary<string, float> lucDaoCuoi = new Dictionary<string, float>();

    /// <summary>
    /// Danh mục điểm đào, nạp một lần từ Resources.
    /// </summary>
    public static DigMarkerCatalog Catalog
    {
        get
        {
            if (!daThuNap)
            {
                // The flag is set before loading, so a missing asset is logged only once and not
                // looked up again on every access. NapLai clears the flag so the next access
                // retries.
                daThuNap = true;
                catalog = Resources.Load<DigMarkerCatalog>(
                    DigMarkerCatalog.DUONG_DAN_RESOURCES);
                if (catalog == null)
                    Debug.LogError($"[DigMarkerRegistry] KHONG TIM THAY Resources/" +
                        $"{DigMarkerCatalog.DUONG_DAN_RESOURCES}.asset. " +
                        "Hay chay Tools > Nong Trai > Rai moc dao, dat moc cho tung map " +
                        "roi bam NUONG. Chua co danh muc thi khong sinh duoc nhiem vu dao.");
                else
                    Debug.Log($"[DigMarkerRegistry] Nap danh muc: {catalog.danhSach.Count} diem tren " +
                        $"{catalog.CacSceneCoMoc().Count} map.");
            }
            return catalog;
        }
    }

    /// <summary>
    /// Bỏ danh mục đã nạp và xoá lịch sử đào, để lần sau nạp lại từ Resources.
    /// </summary>
    public static void NapLai()
    {
        daThuNap = false;
        catalog = null;
        lucDaoCuoi.Clear();
    }

    public static bool SanSang()
    {
        return Catalog != null && Catalog.danhSach != null && Catalog.danhSach.Count > 0;
    }

    public static DigMarkerCatalog.Moc TimTheoMa(string maMoc)
    {
        return Catalog != null ? Catalog.TimTheoMa(maMoc) : null;
    }

    /// <summary>
    /// Mốc của riêng một map (lọc theo tên scene). Cần bảng toàn game thì
    /// dùng <see cref="Catalog"/>.danhSach.
    /// </summary>
    public static List<DigMarkerCatalog.Moc> MocCuaScene(string tenScene)
    {
        if (Catalog == null) return new List<DigMarkerCatalog.Moc>();
        return Catalog.MocCuaScene(tenScene);
    }

    /// <summary>Tên các scene có mốc.</summary>
    public static List<string> CacSceneCoMoc()
    {
        if (Catalog == null) return new List<string>();
        return Catalog.CacSceneCoMoc();
    }

    /// <summary>Người chơi có đang đứng đủ gần mốc đó không. Đứng sai scene là không tính.</summary>
    public static bool DungDuGan(string maMoc, Vector3 viTriNguoiChoi, string tenSceneNguoiChoi)
    {
        var moc = TimTheoMa(maMoc);
        if (moc == null) return false;
        // An empty player scene name skips the scene check. Scene names are compared without
        // regard to case.
        if (!string.IsNullOrEmpty(tenSceneNguoiChoi) &&
            !string.Equals(moc.tenScene, tenSceneNguoiChoi,
                           System.StringComparison.OrdinalIgnoreCase))
            return false;
        // The radius is clamped to at least 0.5 and compared squared to avoid a square root.
        // Example: radius 1.5 and distance 1.4 gives 1.96 ≤ 2.25, so the player is near enough.
        float nuaR = Mathf.Max(0.5f, moc.banKinh);
        return (viTriNguoiChoi - moc.viTri).sqrMagnitude <= nuaR * nuaR;
    }

    // ════════════════════════════════════════════════════════════════════
    //  COOLDOWN — điểm vừa bị đào
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Điểm này vừa bị đào trong vòng <see cref="GIAY_NGUOI"/> giây chưa.
    /// </summary>
    public static bool DangNguoi(string maMoc)
    {
        if (string.IsNullOrEmpty(maMoc)) return false;
        if (!lucDaoCuoi.TryGetValue(maMoc, out float luc)) return false;
        // Based on Time.time and kept only in memory, so cooldowns reset when the process restarts
        // or NapLai is called.
        return Time.time - luc < GIAY_NGUOI;
    }

    /// <summary>
    /// Hệ số cho điểm này: 1 nếu chưa nguội, <see cref="HE_SO_KHI_NGUOI"/> nếu đang nguội.
    /// </summary>
    public static float HeSoTiLe(string maMoc)
    {
        // Example: a marker dug 100 seconds ago returns 0.5, and after 600 seconds it returns 1
        // again.
        if (!DangNguoi(maMoc)) return 1f;
        return HE_SO_KHI_NGUOI;
    }

    /// <summary>
    /// Ghi lại lúc điểm này vừa được đào.
    /// </summary>
    public static void GhiNhanDaDao(string maMoc)
    {
        if (string.IsNullOrEmpty(maMoc)) return;
        lucDaoCuoi[maMoc] = Time.time;
        // Cleanup only runs once there are more than 400 entries. It removes only expired ones, so
        // the count can stay above 400.
        if (lucDaoCuoi.Count > 400) DonBanGhiCu();
    }

    /// <summary>
    /// Xoá các bản ghi đã hết thời gian nguội.
    /// </summary>
    private static void DonBanGhiCu()
    {
        List<string> het = null;
        float bay = Time.time;
        foreach (var kv in lucDaoCuoi)
        {
            // Uses ≥ to match the < in DangNguoi, so an entry is removed at exactly the moment it
            // stops counting as cooling down.
            if (bay - kv.Value >= GIAY_NGUOI) (het ?? (het = new List<string>())).Add(kv.Key);
        }
        if (het != null) foreach (var k in het) lucDaoCuoi.Remove(k);
    }
}
