/*
 * Holds the client-side copy of the Christmas event state that NhanTrangThai and NhanThongTin
 * receive, and raises DoiDuLieu after each update so listeners can refresh. It also formats the
 * time left and lazily builds a shared soft white circle sprite.
 */
using System;
using UnityEngine;

/// <summary>Trạng thái sự kiện giáng sinh phía máy người chơi.</summary>
public static class GiangSinhClient
{
    public static bool DangChay { get; private set; }
    public static long KetThuc { get; private set; }
    public static int Diem { get; private set; }
    public static int TatHomNay { get; private set; }
    public static int DemNguoiTuyet { get; private set; }
    public static event Action DoiDuLieu;

    public static void NhanTrangThai(bool chay, long ketThuc)
    {
        // Keeps the previous running flag so that snow piles are requested again only when the
        // event switches from stopped to running.
        bool stt = DangChay;
        DangChay = chay;
        KetThuc = ketThuc;
        if (!chay)
        {
            GiangSinhUI.DongNeuMo();
            DongTuyetVe.XoaHet();
            XeTuanLocVe.XoaHet();
        }
        SuKienTetCanh.DamBao();
        DongTuyetVe.DamBao();
        if (chay && !stt) DongTuyetVe.XinLai(); // mở lại sự kiện → xin các đống còn hạn
        DoiDuLieu?.Invoke();
    }

    public static void NhanThongTin(int diem, int tat, int dem)
    {
        Diem = diem; TatHomNay = tat; DemNguoiTuyet = dem;
        DoiDuLieu?.Invoke();
    }

    public static void NhanAdmin(string cau) { GiangSinhUI.HienAdmin(cau); }

    public static long ConLaiGiay { get { return Math.Max(0, KetThuc - SuKienTetConfig.BayGioUnix()); } }

    public static string ChuConLai()
    {
        long s = ConLaiGiay;
        if (s <= 0) return L.T("sắp kết thúc");
        // Under one day it shows hours and minutes, so 5000 s gives 1 hour 23 minutes. Otherwise
        // it shows days and hours, so 90061 s gives 1 day 1 hour.
        if (s < 86400) return L.F("còn {0} giờ {1} phút", s / 3600, (s % 3600) / 60);
        return L.F("còn {0} ngày {1} giờ", s / 86400, (s % 86400) / 3600);
    }

    public static bool ToiCamTuyet
    {
        get { return PlayerStats.Instance != null && PlayerStats.Instance.gsCamTuyet.Value; }
    }

    // Sprite tròn trắng dùng chung.
    internal static Sprite spTron;
    internal static Sprite Tron()
    {
        if (spTron != null) return spTron;
        var t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                // Distance from the pixel centre to the texture centre, scaled so 1 is the edge.
                // Alpha falls linearly to 0 there, and the smoothstep 3a²−2a³ softens both ends of
                // the fade.
                float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(8, 8)) / 8f;
                float a = Mathf.Clamp01(1f - d);
                a = a * a * (3f - 2f * a);
                t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        t.Apply(false, true);
        spTron = Sprite.Create(t, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 32f);
        return spTron;
    }
}
