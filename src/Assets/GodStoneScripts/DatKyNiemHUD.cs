using TMPro;
using UnityEngine;

/// <summary>
/// Bảng tổng quan Đất Kỷ Niệm: danh sách mảnh đã bán (tên chủ, đất kỷ niệm), mảnh của mình / người ấy,
/// giá mua; nút Vào (CmdDkVao), Về (CmdDkVe), Mua bằng xu / kim cương (CmdDkMuaManh).
/// Dữ liệu về qua PlayerStats.OnDkTongQuan. Bảng admin (MoAdmin, mở từ Admin Toolkit): đặt lại gạch, khoá xây một mảnh.
/// Trong đất: thanh công cụ (ThanhCongCu): cầm một công cụ rồi chạm ô (Cham) để cuốc, gieo, tưới, bón, thu, bỏ ô, xây, đặt/gỡ đồ,
/// mở miếng; nút gieo/tưới/thu nhanh, thả thú, cho ăn, cho phép / thu hồi người giúp.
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
        GiaoDienChung.NutVang(khung, "DatLai", "Đặt lại gạch", new Vector2(-200f, -100f), new Vector2(340f, 66f), 24f, out _)
            .onClick.AddListener(() => PlayerStats.Instance?.CmdDkAdminDatLai(So(oManh) - 1));
        GiaoDienChung.NutVang(khung, "KhoaXay", "Khoá xây", new Vector2(200f, -100f), new Vector2(340f, 66f), 24f, out _)
            .onClick.AddListener(() => PlayerStats.Instance?.CmdDkAdminKhoaXay(So(oManh) - 1, So(oNgay)));
    }

    // ==================== THANH CÔNG CỤ (trong Đất Kỷ Niệm) ====================

    static GameObject thanhCongCu;
    static string congCu;                        // công cụ đang cầm, null = chạm để đi
    static int manhXem = -1, miengXem = -1;      // miếng đang xem trước: chạm lần nữa để mở
    static TMP_InputField oLop, oGach, oDo, oChoAn, oTen;

    static readonly string[,] CONG_CU =
    {
        { "Cuoc", "Cuốc" }, { "Gieo", "Gieo" }, { "Tuoi", "Tưới" }, { "Bon", "Bón" }, { "Thu", "Thu" },
        { "BoO", "Bỏ ô" }, { "Xay", "Xây" }, { "DatDo", "Đặt đồ" }, { "GoDo", "Gỡ đồ" }, { "MoMieng", "Mở miếng" },
    };

    /// <summary>Hiện thanh công cụ khi người chơi ở trong đất, bỏ khi ra (DatKyNiemCanh.Update gọi).</summary>
    public static void ThanhCongCu(bool hien)
    {
        if (hien == (thanhCongCu != null)) return;
        if (!hien) { Object.Destroy(thanhCongCu); thanhCongCu = null; CamCongCu(null); return; }
        thanhCongCu = new GameObject("DatKyNiemCongCu", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler), typeof(UnityEngine.UI.GraphicRaycaster));
        thanhCongCu.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var scaler = thanhCongCu.GetComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        Transform t = thanhCongCu.transform;
        for (int i = 0; i < CONG_CU.GetLength(0); i++)
        {
            string ten = CONG_CU[i, 0];
            GiaoDienChung.NutVang(t, ten, L.T(CONG_CU[i, 1]), new Vector2(-720f + i * 160f, -480f), new Vector2(150f, 60f), 22f, out _)
                .onClick.AddListener(() => CamCongCu(congCu == ten ? null : ten));
        }
        Nut(t, "GieoNhanh", "Gieo nhanh", -720f, ps => ps.CmdDkGieoNhanh(MonDangChon()));
        Nut(t, "TuoiNhanh", "Tưới nhanh", -560f, ps => ps.CmdDkTuoiNhanh(ManhDung()));
        Nut(t, "ThuNhanh", "Thu nhanh", -400f, ps => ps.CmdDkThuNhanh(ManhDung()));
        Nut(t, "ThaThu", "Thả thú", -240f, ps => ps.CmdDkThaThu(MonDangChon()));
        oChoAn = TcUi.ONhap(t, "OChoAn", new Vector2(-80f, -410f), new Vector2(150f, 60f), "Số thức ăn", 20f, 3);
        Nut(t, "ChoAn", "Cho ăn", 80f, ps => ps.CmdDkChoAn(So(oChoAn)));
        oTen = TcUi.ONhap(t, "OTen", new Vector2(300f, -410f), new Vector2(270f, 60f), "Tên người giúp", 20f, 24);
        Nut(t, "ChoPhep", "Cho phép", 520f, ps => ps.CmdDkChoPhep(oTen.text.Trim(), true));
        Nut(t, "ThuHoi", "Thu hồi", 680f, ps => ps.CmdDkChoPhep(oTen.text.Trim(), false));
        oLop = TcUi.ONhap(t, "OLop", new Vector2(-720f, -340f), new Vector2(150f, 60f), "Lớp xây", 20f, 1);
        oGach = TcUi.ONhap(t, "OGach", new Vector2(-560f, -340f), new Vector2(150f, 60f), "Mã gạch", 20f, 4);
        oDo = TcUi.ONhap(t, "ODo", new Vector2(-400f, -340f), new Vector2(150f, 60f), "Mã đồ (kho)", 20f, 4);
    }

    static void Nut(Transform cha, string ten, string chu, float x, System.Action<PlayerStats> lam)
        => GiaoDienChung.NutVang(cha, ten, L.T(chu), new Vector2(x, -410f), new Vector2(150f, 60f), 20f, out _)
            .onClick.AddListener(() => { if (PlayerStats.Instance != null) lam(PlayerStats.Instance); });

    static int So(TMP_InputField o) => int.TryParse(o.text.Trim(), out int n) ? n : 0;

    /// <summary>Cầm công cụ (null = bỏ): khi cầm, chạm vào đất không đi mà làm việc của công cụ.</summary>
    static void CamCongCu(string ten)
    {
        congCu = ten;
        PlayerInput.ChanDiBangCham = ten != null;
        miengXem = -1;
        if (DatKyNiemCanh.Instance != null) DatKyNiemCanh.Instance.XoaXemTruoc();
    }

    /// <summary>Món đang chọn trong ba lô (hạt giống, con vật).</summary>
    static string MonDangChon()
    {
        InventorySlot o = InventoryManager.Instance != null ? InventoryManager.Instance.SelectedSlot : null;
        return o != null && o.currentItem != null && o.amount > 0 ? o.currentItem.itemName : null;
    }

    static int ManhDung() => DatKyNiemCanh.Instance != null ? DatKyNiemCanh.Instance.ManhDangDung() : -1;

    /// <summary>Đồ trang trí để đặt: mã gõ trong ô, không gõ thì món đầu tiên trong kho Teencode.</summary>
    static int DoDangChon() => oDo.text.Trim().Length > 0 ? So(oDo) : PlayerStats.TcKhoIds.Length > 0 ? PlayerStats.TcKhoIds[0] : -1;

    /// <summary>Chạm vào đất (DatKyNiemCanh.Update gọi): chạm con vật là vuốt ve / lấy sản phẩm; đang cầm công cụ thì làm việc đó
    /// trên ô được chạm.</summary>
    public static void Cham(Vector2 man)
    {
        PlayerStats ps = PlayerStats.Instance;
        Camera cam = Camera.main;
        if (ps == null || cam == null) return;
        VatNuoiNheHinh vat = VatNuoiNheHinh.TimTaiDiem(cam.ScreenToWorldPoint(new Vector3(man.x, man.y, -cam.transform.position.z)));
        if (vat != null) { ps.CmdDkVatNuoi(vat.idManh, vat.idVat); return; }
        if (congCu == null || !DatKyNiemCanh.OTaiManHinh(man, out Vector2Int oTheGioi)) return;
        int id = DatKyNiemConfig.ManhCuaO(oTheGioi, out int o);
        if (id < 0 || o < 0) return;
        DatKyNiemCanh canh = DatKyNiemCanh.Instance;
        // cuốc, gieo, bỏ ô, mở miếng: máy chủ làm trên mảnh của mình, nên chỉ khi mảnh được chạm là của mình
        if ((congCu == "Cuoc" || congCu == "Gieo" || congCu == "BoO" || congCu == "MoMieng") && (canh == null || canh.LayManh(id)?.laChu != true)) return;
        switch (congCu)
        {
            case "Cuoc": ps.CmdDkCuoc(o); break;
            case "Gieo": ps.CmdDkGieo(o, MonDangChon()); break;
            case "Tuoi": ps.CmdDkTuoi(id, o); break;
            case "Bon": ps.CmdDkBonPhan(id, o); break;
            case "Thu": ps.CmdDkThu(id, o); break;
            case "BoO": ps.CmdDkBoOTrong(o); break;
            case "Xay": ps.CmdDkXay(id, So(oLop), new[] { o }, So(oGach)); break;
            case "DatDo": ps.CmdDkDatDo(id, DoDangChon(), o); break;
            case "GoDo": ps.CmdDkGoDo(id, o); break;
            case "MoMieng":
                int mieng = DatKyNiemConfig.MiengCuaO(o);
                if (id == manhXem && mieng == miengXem) { ps.CmdDkMoMieng(mieng, false); CamCongCu(congCu); break; }
                manhXem = id; miengXem = mieng;     // lần đầu: tô miếng để xem trước
                if (canh != null) { canh.XoaXemTruoc(); canh.ToMieng(id, mieng, new Color(1f, 0.85f, 0.3f, 0.8f)); }
                break;
        }
    }
}
