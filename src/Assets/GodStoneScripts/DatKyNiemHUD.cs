using TMPro;
using UnityEngine;

/// <summary>
/// Bảng tổng quan Đất Kỷ Niệm: danh sách mảnh đã bán (tên chủ, đất kỷ niệm), mảnh của mình / người ấy,
/// giá mua; nút Vào (CmdDkVao), Về (CmdDkVe), Mua bằng xu / kim cương (CmdDkMuaManh).
/// Dữ liệu về qua PlayerStats.OnDkTongQuan. Bảng admin (MoAdmin, mở từ Admin Toolkit): đặt lại gạch, khoá xây một mảnh.
/// </summary>
public static class DatKyNiemHUD
{
    static GameObject bang, bangAdmin;
    static RectTransform noiDung;
    static bool daNghe;

    public static void MoBang()
    {
        PlayerStats ps = PlayerStats.Instance;
        if (ps == null) return;
        if (!daNghe) { PlayerStats.OnDkTongQuan += Ve; daNghe = true; }
        DongBang();
        RectTransform khung = GiaoDienChung.DungBang(null, "DatKyNiemHUD", L.T("Đất Kỷ Niệm"), new Vector2(1000f, 760f), 940, DongBang, out bang);
        noiDung = GiaoDienChung.Hop(khung, "NoiDung", new Vector2(0f, -20f), new Vector2(920f, 620f));
        GiaoDienChung.Chu(noiDung, "Dang", L.T("Đang tải..."), Vector2.zero, new Vector2(800f, 60f), 26f, GiaoDienChung.NAU);
        ps.CmdDkTongQuan();
    }

    public static void DongBang()
    {
        if (bang != null) Object.Destroy(bang);
        bang = null;
        noiDung = null;
    }

    static void Ve(DkTongQuan tq)
    {
        if (noiDung == null || tq == null) return;
        for (int i = noiDung.childCount - 1; i >= 0; i--) Object.Destroy(noiDung.GetChild(i).gameObject);
        PlayerStats ps = PlayerStats.Instance;
        string dau = !tq.daNap ? L.T("Máy chủ chưa nạp xong dữ liệu đất.")
            : L.F("Đã bán {0} mảnh · Giá một mảnh: {1:N0} xu", tq.daBan, tq.giaXu);
        GiaoDienChung.Chu(noiDung, "Dau", dau, new Vector2(0f, 280f), new Vector2(880f, 44f), 24f, GiaoDienChung.NAU);

        float y = 220f;
        for (int i = 0; i < tq.ids.Length && y > -150f; i++, y -= 40f)
        {
            string dong = L.F("#{0}  {1}", tq.ids[i], i < tq.ten.Length ? tq.ten[i] : "")
                + (i < tq.kyNiem.Length && tq.kyNiem[i] ? "  ♥" : "")
                + (tq.ids[i] == tq.manhCuaToi ? L.T("  (của bạn)") : tq.ids[i] == tq.manhNguoiAy ? L.T("  (người ấy)") : "");
            GiaoDienChung.Chu(noiDung, "Manh" + i, dong, new Vector2(0f, y), new Vector2(860f, 36f), 20f, GiaoDienChung.NAU, TextAlignmentOptions.Left);
        }

        GiaoDienChung.NutVang(noiDung, "Vao", L.T("Vào đất"), new Vector2(-330f, -250f), new Vector2(200f, 64f), 24f, out _)
            .onClick.AddListener(() => { if (ps != null) ps.CmdDkVao(tq.manhCuaToi >= 0 ? tq.manhCuaToi : tq.manhNguoiAy); DongBang(); });
        GiaoDienChung.NutVang(noiDung, "Ve", L.T("Về làng"), new Vector2(-110f, -250f), new Vector2(200f, 64f), 24f, out _)
            .onClick.AddListener(() => { if (ps != null) ps.CmdDkVe(); DongBang(); });
        if (tq.manhCuaToi >= 0) return;
        GiaoDienChung.NutVang(noiDung, "MuaXu", L.T("Mua (xu)"), new Vector2(110f, -250f), new Vector2(200f, 64f), 24f, out _)
            .onClick.AddListener(() => { if (ps != null) ps.CmdDkMuaManh(ManhTrong(tq), false); });
        GiaoDienChung.NutVang(noiDung, "MuaKc", L.T("Mua (KC)"), new Vector2(330f, -250f), new Vector2(200f, 64f), 24f, out _)
            .onClick.AddListener(() => { if (ps != null) ps.CmdDkMuaManh(ManhTrong(tq), true); });
    }

    /// <summary>Mảnh hợp lệ đầu tiên chưa ai mua (-1 nếu hết đất).</summary>
    static int ManhTrong(DkTongQuan tq)
    {
        for (int id = 0; id < DatKyNiemConfig.SO_MANH_CANH * DatKyNiemConfig.SO_MANH_CANH; id++)
            if (DatKyNiemConfig.MaHopLe(id) && System.Array.IndexOf(tq.ids, id) < 0) return id;
        return -1;
    }

    /// <summary>Bảng admin: đặt lại gạch một mảnh (đồ trang trí về kho chủ) hoặc khoá xây N ngày (0 = mở khoá).</summary>
    public static void MoAdmin()
    {
        if (bangAdmin != null) Object.Destroy(bangAdmin);
        RectTransform khung = GiaoDienChung.DungBang(null, "BangAdminDatKyNiem", "Admin · Đất Kỷ Niệm", new Vector2(900f, 520f), 980,
            () => { if (bangAdmin != null) Object.Destroy(bangAdmin); }, out bangAdmin);
        TMP_InputField oManh = TcUi.ONhap(khung, "OManh", new Vector2(0f, 110f), new Vector2(560f, 64f), "Số mảnh (như trên biển tên)", 24f, 4);
        TMP_InputField oNgay = TcUi.ONhap(khung, "ONgay", new Vector2(0f, 20f), new Vector2(560f, 64f), "Số ngày khoá xây (0 = mở khoá)", 24f, 4);
        int So(TMP_InputField o) => int.TryParse(o.text.Trim(), out int n) ? n : 0;
        GiaoDienChung.NutVang(khung, "DatLai", "Đặt lại gạch", new Vector2(-200f, -100f), new Vector2(340f, 66f), 24f, out _)
            .onClick.AddListener(() => PlayerStats.Instance?.CmdDkAdminDatLai(So(oManh) - 1));
        GiaoDienChung.NutVang(khung, "KhoaXay", "Khoá xây", new Vector2(200f, -100f), new Vector2(340f, 66f), 24f, out _)
            .onClick.AddListener(() => PlayerStats.Instance?.CmdDkAdminKhoaXay(So(oManh) - 1, So(oNgay)));
    }
}
