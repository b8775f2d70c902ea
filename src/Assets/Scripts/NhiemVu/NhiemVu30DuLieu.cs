/*
 * Data for the animal-count quest: each question names a scene and its correct count. Questions
 * are referred to by their index in CAU; drawing and validating index lists is handed to
 * NhiemVuChinhDuLieu, and SoDung counts how many drawn questions appear in a list of correctly
 * answered ones.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// NV30 — "Điều Tra Dân Số": đi từng map đếm con vật trang trí rồi nộp số cho Cán Bộ Bầu Cử.
/// </summary>
public static class NhiemVu30DuLieu
{
    public class Cau { public string hoi, scene; public int dap; }

    /// <summary>
    /// Positional factory that keeps the CAU table on one line per question.
    /// </summary>
    static Cau C(string hoi, string scene, int dap) => new Cau { hoi = hoi, scene = scene, dap = dap };

    /// <summary>
    /// dap is the expected count for the scene named alongside it.
    /// </summary>
    public static readonly Cau[] CAU =
    {
        C("Buôn Làng có bao nhiêu con gà đi lang thang?", "SampleScene", 6),
        C("Buôn Làng có bao nhiêu con vịt dưới ao?", "SampleScene", 4),
        C("Thành Phố có bao nhiêu con chim bồ câu?", "City", 9),
        C("Thành Phố có bao nhiêu con mèo?", "City", 3),
        C("Khu Rừng có bao nhiêu con thỏ?", "KhuVucRung", 5),
        C("Khu Rừng có bao nhiêu con ếch?", "KhuVucRung", 7),
        C("Đồng Đất có bao nhiêu con bò đang gặm cỏ?", "Land", 4),
        C("Đồng Đất có bao nhiêu con ốc sên?", "Land", 8),
        C("Nhà Tù có bao nhiêu con chuột?", "NhaTu", 6),
        C("Nhà Tù có bao nhiêu con chó canh?", "NhaTu", 2),
        C("Vườn Cây có bao nhiêu con sóc?", "VuonCay", 5),
    };

    public static readonly string[] LOI_GIAO =
    {
        "Sắp tới kỳ bầu cử, làng cần con số dân... à không, con số THÚ trong làng để chia khẩu phần cỏ, thóc.",
        "Cháu cầm phiếu này, đi từng nơi đếm cho kỹ rồi điền vào. Sai thì phải đi đếm lại đấy nhé!"
    };
    public static readonly string[] LOI_KET = { "Số liệu chuẩn từng con! Kỳ này chia khẩu phần không ai kêu.", "Đây là thù lao cho công đi đếm." };

    /// <summary>Bốc <paramref name="so"/> câu khác nhau.</summary>
    public static List<int> Boc(int so, Random rd)
        => NhiemVuChinhDuLieu.BocKhacNhau(CAU.Length, so, rd);

    /// <summary>
    /// Validation uses the length of CAU as the upper bound for indices.
    /// </summary>
    public static bool HopLe(IList<int> cau, int so) => NhiemVuChinhDuLieu.KhacNhauHopLe(cau, so, CAU.Length);

    public static int SoDung(IList<int> cau, IList<int> dung)
    {
        // A null list on either side counts as zero correct.
        if (cau == null || dung == null) return 0;
        int n = 0;
        // Counts each entry of cau found in dung, so a repeated index in cau is counted every time
        // it appears.
        foreach (int c in cau) if (dung.Contains(c)) n++;
        return n;
    }
}
