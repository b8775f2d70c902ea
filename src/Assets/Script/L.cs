using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Chữ nhiều ngôn ngữ. Câu trong code là tiếng Việt và chính là khoá tra từ điển.
///
/// T: dịch một câu theo ngôn ngữ đang chọn; không có bản dịch thì trả nguyên câu gốc.
/// F: dịch mẫu rồi điền tham số. S: câu máy chủ soạn — giữ tiếng Việt, máy khách tự dịch khi hiện.
/// Ngôn ngữ chọn lưu trong PlayerPrefs; từ điển nằm ở Resources/NgonNgu/&lt;mã&gt; (<see cref="BangDich"/>).
/// </summary>
public static class L
{
    const string KHOA_LUU = "ngon_ngu";
    const string THU_MUC = "NgonNgu/";
    const string FONT_CJK = "Fonts/FontCJK";
    static readonly string[] MA = { "vi", "en", "zh", "ja" };

    static NgonNgu hienTai;
    static bool daNap;
    static readonly Dictionary<string, string> tuDien = new Dictionary<string, string>();

    /// <summary>Ngôn ngữ đang chọn (mặc định tiếng Việt).</summary>
    public static NgonNgu HienTai
    {
        get { Nap(); return hienTai; }
    }

    /// <summary>Đổi ngôn ngữ, lưu lại rồi dịch lại mọi chữ đang hiện.</summary>
    public static void Doi(NgonNgu nn)
    {
        Nap();
        if ((int)nn < 0 || (int)nn >= MA.Length) nn = NgonNgu.vi;
        PlayerPrefs.SetInt(KHOA_LUU, (int)nn);
        PlayerPrefs.Save();
        if (nn == hienTai) return;
        hienTai = nn;
        NapTuDien();
        if (nn == NgonNgu.zh || nn == NgonNgu.ja) DamBaoFontCJK();
        if (!Application.isBatchMode) ChuTuDich.DichLaiTatCa();
    }

    /// <summary>Câu dịch theo ngôn ngữ đang chọn; chưa có bản dịch thì giữ câu gốc.</summary>
    public static string T(string goc)
    {
        if (string.IsNullOrEmpty(goc)) return goc;
        Nap();
        return tuDien.TryGetValue(goc, out string dich) && !string.IsNullOrEmpty(dich) ? dich : goc;
    }

    /// <summary>Dịch mẫu rồi điền tham số (string.Format).</summary>
    public static string F(string mau, params object[] thamSo)
    {
        return DienThamSo(T(mau), thamSo);
    }

    /// <summary>Câu máy chủ gửi đi: giữ câu gốc tiếng Việt, chỉ điền tham số.</summary>
    public static string S(string mau, params object[] thamSo)
    {
        return DienThamSo(mau, thamSo);
    }

    /// <summary>Tên vật phẩm / thú / người theo ngôn ngữ đang chọn.</summary>
    public static string Ten(string ten)
    {
        return T(ten);
    }

    /// <summary>Câu này có bản dịch trong ngôn ngữ đang chọn không.</summary>
    public static bool CoBanDich(string goc)
    {
        if (string.IsNullOrEmpty(goc)) return false;
        Nap();
        return tuDien.TryGetValue(goc, out string dich) && !string.IsNullOrEmpty(dich) && dich != goc;
    }

    /// <summary>Chuỗi có chữ Hán / Kana / Hangul (cần font CJK mới hiện được).</summary>
    public static bool CoChuCJK(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s)
        {
            if ((c >= '\u3040' && c <= '\u30FF')        // Hiragana, Katakana
                || (c >= '\u3400' && c <= '\u4DBF')     // Hán mở rộng A
                || (c >= '\u4E00' && c <= '\u9FFF')     // Hán thường dùng
                || (c >= '\uAC00' && c <= '\uD7AF')     // Hangul
                || (c >= '\uFF00' && c <= '\uFFEF'))    // dấu câu toàn khổ
                return true;
        }
        return false;
    }

    /// <summary>Đã gắn font CJK dự phòng cho TextMeshPro chưa.</summary>
    public static bool DaCoFontCJK { get; private set; }

    /// <summary>Gắn font CJK làm font dự phòng của font mặc định (một lần).</summary>
    public static void DamBaoFontCJK()
    {
        if (DaCoFontCJK) return;
        DaCoFontCJK = true;
        if (Application.isBatchMode) return;
        TMP_FontAsset cjk = Resources.Load<TMP_FontAsset>(FONT_CJK);
        TMP_FontAsset macDinh = TMP_Settings.defaultFontAsset;
        if (cjk == null || macDinh == null || macDinh == cjk) return;
        if (macDinh.fallbackFontAssetTable == null) macDinh.fallbackFontAssetTable = new List<TMP_FontAsset>();
        if (!macDinh.fallbackFontAssetTable.Contains(cjk)) macDinh.fallbackFontAssetTable.Add(cjk);
    }

    static string DienThamSo(string mau, object[] thamSo)
    {
        if (mau == null) return "";
        if (thamSo == null || thamSo.Length == 0) return mau;
        try { return string.Format(mau, thamSo); }
        catch (System.FormatException) { return mau; }
    }

    static void Nap()
    {
        if (daNap) return;
        daNap = true;
        int luu = PlayerPrefs.GetInt(KHOA_LUU, 0);
        hienTai = luu >= 0 && luu < MA.Length ? (NgonNgu)luu : NgonNgu.vi;
        NapTuDien();
        // Đã chọn tiếng khác từ lần trước: bật bộ tự dịch chữ trên giao diện.
        if (hienTai != NgonNgu.vi && !Application.isBatchMode && !GameAudioManager.IsServerProcess)
            ChuTuDich.TaoNeuChuaCo();
    }

    static void NapTuDien()
    {
        tuDien.Clear();
        if (hienTai == NgonNgu.vi) return;
        BangDich bang = Resources.Load<BangDich>(THU_MUC + MA[(int)hienTai]);
        if (bang == null || bang.cau == null) return;
        foreach (BangDich.Cau c in bang.cau)
            if (c != null && !string.IsNullOrEmpty(c.goc)) tuDien[c.goc] = c.dich;
    }
}
