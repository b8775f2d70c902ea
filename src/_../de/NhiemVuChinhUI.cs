/*
 * Builds and drives two modal panels on this MonoBehaviour, plus the dialogue pages that lead to
 * the second one. The replay panel draws a seed-generated map from NhiemVu34De with eight moving
 * markers over 72 steps. cauT holds the current time and cauChay whether it advances;
 * CapNhatBangCau has to be called repeatedly to move time and redraw through VeKhungCau. The route
 * panel is built from an NhiemVu35De seed and keeps the stop list loXe across reopenings of the
 * same seed, and ThemDiemXe appends stops to it. Each open method clears any earlier panel first,
 * and each close method nulls the cached widgets so that redraws stop.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Các bảng mở ở NPC cho hai nhiệm vụ chính:
///  - QUẢ CẦU TUA LẠI (NV34): xem lại sáu giờ đêm trong làng, chuông kho reo lúc nào, ai lộ mặt dưới đèn
///  - XE BÒ CUỐI NGÀY (NV35): sáu kiện hàng, giờ hẹn, người chơi xếp lộ trình.
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Builds the replay panel from scratch, but keeps the current time when the same seed is
    /// reopened.
    /// </summary>
    void MoBangCau()
    {
        var td = TD;
        bool thi = Thi(0);
        // When Thi(0) is true the seed comes from SeedThi(0); otherwise it comes from td.qcSeed. A
        // zero seed means there is nothing to show.
        int seed = thi ? SeedThi(0) : td != null ? td.qcSeed : 0;
        // Outside Thi mode the panel opens only at td.nv 34, td.buoc 1; otherwise any open panel
        // is closed.
        if (td == null || (!thi && (td.nv != 34 || td.buoc != 1)) || seed == 0)
        {
            DongBangCau(); return;
        }
        // A non-empty string from ConLai blocks opening and is shown as the remaining wait. In Thi
        // mode the string stays empty, so there is no wait.
        string conLai = thi ? "" : ConLai(td.qcHen);
        if (conLai.Length > 0) { DongBangCau(); GameNotice.Show(L.F("Quả cầu còn mờ. Còn {0} nữa mới soi lại được (tính từ lúc trượt).", conLai), GameNotice.Kind.Info); return; }
        var de = NhiemVu34De.Tao(seed); if (de == null) { DongBangCau(); return; }
        // Mở lại cùng một đề thì giữ giờ đang tua; đề khác thì bắt đầu lại từ đầu.
        bool giuDong = bangCau != null && seedCau == seed;
        // These must be read before DongBangCau, which clears cauChay; without this, a replay that
        // was running would reopen paused.
        float tGiu = cauT; bool chayGiu = cauChay;
        DongBangCau();
        // This compares against the previous seedCau, so it must run before the next line
        // overwrites it.
        if (seedCau != seed) chonThiCau = -1;
        deCau = de; seedCau = seed;
        // Reopening the same seed at cauT 37.4 resumes at 37.4, while a new seed restarts at 0.
        cauT = giuDong ? tGiu : 0f;
        cauChay = giuDong && chayGiu;

        // DongBangCau is passed as the panel's close callback, and the new root is returned in
        // bangCau.
        var goc = GiaoDienChung.DungBang(transform, "BangQuaCau", thi ? TieuDeThi(0) : L.F("Quả Cầu Tua Lại · Đêm {0}/{1}", td.qcDem + 1, NhiemVuChinhConfig.Lay().soDemNv34), new Vector2(1500f, 860f), THU_TU_SO, DongBangCau, out bangCau);

        var soDo = GiaoDienChung.Khung(goc, "SoDo", TAM_SO_DO, new Vector2(1080f, 620f));
        GiaoDienChung.Anh(soDo, "Dem", Vector2.zero, new Vector2(1060f, 600f), null, new Color(0.05f, 0.06f, 0.13f, 0.95f));
        // DUONG holds node-index pairs, and the i + 1 guard drops a trailing odd entry. Each
        // segment is centred on the midpoint, as wide as the distance and rotated by atan2. For
        // example, p (0,0) and q (100,100) give centre (50,50), width about 141.4 and an angle of
        // 45°.
        for (int i = 0; i + 1 < NhiemVu34De.DUONG.Length; i += 2)
        {
            var p = DiemCau(NhiemVu34De.DUONG[i]); var q = DiemCau(NhiemVu34De.DUONG[i + 1]);
            var doan = GiaoDienChung.Anh(soDo, "Duong" + i, (p + q) / 2f, new Vector2(( q - p).magnitude, 9f), null, new Color(0.58f, 0.49f, 0.34f, 0.55f));
            doan.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(q.y - p.y, q.x - p.x) * Mathf.Rad2Deg);
        }
        for (int i = 0; i < NhiemVu34De.SO_NOI; i++)
        {
            var v = DiemCau(i);
            // The halo is drawn before the node so it sits behind it. Node 0 keeps MAU_KHO and is
            // stored in anhKho so VeKhungCau can flash it.
            if (NhiemVu34De.DEN[i]) GiaoDienChung.Anh(soDo, "Den" + i, v, new Vector2(118f, 118f), HinhTron(), new Color(1f, 0.85f, 0.35f, 0.22f));
            var nut = GiaoDienChung.Anh(soDo, "Noi" + i, v, new Vector2(58f, 58f), HinhTron(),
                i == 0 ? MAU_KHO : NhiemVu34De.DEN[i] ? new Color(0.95f, 0.8f, 0.4f, 1f) : new Color(0.36f, 0.33f, 0.3f, 1f));
            if (i == 0) anhKho = nut;
            GiaoDienChung.Chu(soDo, "TenNoi" + i, L.T(NhiemVu34De.TEN_NOI[i]), v + new Vector2(0f, -44f), new Vector2(170f, 28f), 18f,
                i == 0 ? new Color(1f, 0.62f, 0.55f, 1f) : NhiemVu34De.DEN[i] ? new Color(1f, 0.88f, 0.55f, 1f) : new Color(0.8f, 0.78f, 0.74f, 1f),
                TextAlignmentOptions.Center, i == 0 || NhiemVu34De.DEN[i]).raycastTarget = false;
        }
        // Chuông kho reo ngay trên Kho Làng.
        chuChuongCau = GiaoDienChung.Chu(soDo, "Chuong", L.T("CHUÔNG KHO REO!"), DiemCau(0) + new Vector2(0f, 64f), new Vector2(260f, 32f), 22f, new Color(1f, 0.45f, 0.4f, 1f), TextAlignmentOptions.Center, true);

        // Tám bóng — vẽ trước, mặt vẽ sau nên đè lên.
        cauBong = new RectTransform[8]; cauMat = new RectTransform[8];
        for (int i = 0; i < 8; i++)
            cauBong[i] = GiaoDienChung.Anh(soDo, "Bong", Vector2.zero, new Vector2(30f, 30f), HinhTron(), MAU_BONG).rectTransform;
        // Card k pairs with marker k, with HINH_NGUOI[k] and TEN_NGUOI[k], and with row k of
        // deCau.x and deCau.y.
        for (int k = 0; k < 8; k++)
        {
            var mat = GiaoDienChung.Hop(soDo, "Mat" + k, Vector2.zero, new Vector2(150f, 90f));
            GiaoDienChung.Anh(mat, "Nen", new Vector2(0f, 8f), new Vector2(66f, 66f), HinhTron(), new Color(1f, 0.92f, 0.65f, 0.95f));
            GiaoDienChung.Anh(mat, "Anh", new Vector2(0f, 8f), new Vector2(58f, 58f), NhiemVu3DuLieu.Anh(NhiemVu34De.HINH_NGUOI[k]), Color.white).preserveAspect = true;
            GiaoDienChung.Chu(mat, "Ten", L.T(NhiemVu34De.TEN_NGUOI[k]), new Vector2(0f, -36f), new Vector2(150f, 24f), 15f, new Color(1f, 0.92f, 0.7f, 1f), TextAlignmentOptions.Center, true).raycastTarget = false;
            // Cards start hidden; VeKhungCau shows each one only while its condition holds.
            mat.gameObject.SetActive(false);
            cauMat[k] = mat;
        }

        var phai = GiaoDienChung.Khung(goc, "Phai", new Vector2(555f, 35f), new Vector2(330f, 620f));
        chuGioCau = GiaoDienChung.Chu(phai, "Gio", "", new Vector2(0f, 270f), new Vector2(300f, 60f), 46f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(phai, "GioChuong", L.F("Chuông kho reo lúc {0}", NhiemVu34De.Gio(de.tChuong)), new Vector2(0f, 222f), new Vector2(300f, 32f), 21f, new Color(1f, 0.55f, 0.48f, 1f), TextAlignmentOptions.Center, true);
        var goi = GiaoDienChung.Chu(phai, "GoiY", L.T("Ai cũng chỉ là cái bóng · đứng dưới ĐÈN (một mình) mới lộ mặt · hai bóng chụm nhau thì lẫn, không phân biệt được."), new Vector2(0f, 140f), new Vector2(300f, 120f), 18f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        goi.enableAutoSizing = true; goi.fontSizeMin = 13; goi.fontSizeMax = 18;
        GiaoDienChung.Chu(phai, "DanLang", L.T("Dân làng trong quả cầu:"), new Vector2(0f, 64f), new Vector2(300f, 28f), 19f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        for (int i = 0; i < 8; i++)
        {
            // The layout is two columns with rows 72 apart. Even indices go left and odd ones
            // right, so i = 5 lands at (78, 18 − 2·72 = −126).
            var vienTam = new Vector2(i % 2 == 0 ? -78f : 78f, 18f - (i / 2) * 72f);
            GiaoDienChung.Anh(phai, "Huy" + i, vienTam + new Vector2(0f, 8f), new Vector2(44f, 44f), NhiemVu3DuLieu.Anh(NhiemVu34De.HINH_NGUOI[i]), Color.white).preserveAspect = true;
            var tk = GiaoDienChung.Chu(phai, "TenHuy" + i, L.T(NhiemVu34De.TEN_NGUOI[i]), vienTam + new Vector2(0f, -26f), new Vector2(150f, 22f), 13f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
            tk.enableAutoSizing = true; tk.fontSizeMin = 9; tk.fontSizeMax = 13;
        }
        if (thi) VeChonThiCau(phai, de);

        // Thanh tua: giờ chạy liên tục 0h→6h, kéo được, hoặc nhảy Lùi/Tới và "Lúc chuông reo".
        thanhTua = GiaoDienChung.Anh(goc, "ThanhTua", new Vector2(TAM_SO_DO.x, -305f), new Vector2(1000f, 26f), HinhTron(), new Color(0.2f, 0.17f, 0.14f, 1f), true).rectTransform;
        // The image has to accept raycasts so the ThanhTuaCau component added on the next line
        // receives pointer events on the bar.
        thanhTua.GetComponent<Image>().raycastTarget = true;
        thanhTua.gameObject.AddComponent<ThanhTuaCau>().ui = this;
        phanTua = GiaoDienChung.Anh(thanhTua, "Phan", Vector2.zero, new Vector2(0f, 26f), HinhTron(), new Color(0.95f, 0.78f, 0.38f, 1f), true);
        // The fill is anchored and pivoted at the bar's left edge, so widening it in VeKhungCau
        // grows it rightward from the start.
        phanTua.rectTransform.anchorMin = new Vector2(0f, 0.5f); phanTua.rectTransform.anchorMax = new Vector2(0f, 0.5f);
        phanTua.rectTransform.pivot = new Vector2(0f, 0.5f);
        // Step t maps onto the centred 1000-wide bar as −500 + 1000·t/72, so tChuong 36 puts the
        // mark at x 0.
        GiaoDienChung.Anh(thanhTua, "MocChuong", new Vector2(-500f + 1000f * deCau.tChuong / 72f, 0f), new Vector2(6f, 44f), null, new Color(1f, 0.38f, 0.32f, 1f)).raycastTarget = false;
        nutTua = GiaoDienChung.Anh(thanhTua, "Nut", Vector2.zero, new Vector2(38f, 38f), HinhTron(), new Color(1f, 0.93f, 0.7f, 1f)).rectTransform;
        GiaoDienChung.Chu(goc, "Dau", NhiemVu34De.Gio(0), new Vector2(TAM_SO_DO.x - 500f, -335f), new Vector2(90f, 24f), 16f, TcUi.MO, TextAlignmentOptions.Center);
        GiaoDienChung.Chu(goc, "Cuoi", NhiemVu34De.Gio(72), new Vector2(TAM_SO_DO.x + 500f, -335f), new Vector2(90f, 24f), 16f, TcUi.MO, TextAlignmentOptions.Center);

        float y = -372f;
        NutCau(goc, "Lui6", "<< 30'", new Vector2(TAM_SO_DO.x - 400f, y), () => TuaCau(-6f));
        NutCau(goc, "Lui1", "<",      new Vector2(TAM_SO_DO.x - 240f, y), () => TuaCau(-1f));
        // Pressing play at the end (cauT ≥ 71.99) rewinds to 0 first. The immediate redraw updates
        // the play/stop label.
        Button nutPhat = NutCau(goc, "Phat", "", new Vector2(TAM_SO_DO.x - 80f, y), () => { if (cauT >= 71.99f) cauT = 0f; cauChay = !cauChay; VeKhungCau(); });
        chuNutPhat = nutPhat.GetComponentInChildren<TextMeshProUGUI>();
        NutCau(goc, "Toi1", ">",    new Vector2(TAM_SO_DO.x + 80f, y), () => TuaCau(1f));
        NutCau(goc, "Toi6", "30' >>", new Vector2(TAM_SO_DO.x + 240f, y), () => TuaCau(6f));
        // Jumps to the bell time and pauses there.
        NutCau(goc, "Chuong", L.T("Lúc chuông reo"), new Vector2(TAM_SO_DO.x + 420f, y), () => { cauChay = false; cauT = deCau.tChuong; VeKhungCau(); });

        // The first draw places markers and the bar before any update runs.
        VeKhungCau();
        if (thi) GanDongHoThi(goc);
    }

    Button NutCau(RectTransform cha, string ten, string chu, Vector2 tam, UnityEngine.Events.UnityAction khiBam)
    {
        var nut = GiaoDienChung.NutVang(cha, ten, chu, tam, new Vector2(150f, 52f), 21f, out _);
        nut.onClick.AddListener(khiBam);
        return nut;
    }

    /// <summary>
    /// A node's map position comes from the parallel NX and NY arrays.
    /// </summary>
    static Vector2 DiemCau(int n) => new Vector2(NhiemVu34De.NX[n], NhiemVu34De.NY[n]);

    /// <summary>
    /// Rounds to the nearest whole step before moving, then clamps to 0–72 and pauses. For example,
    /// 12.6 with +1 gives 13 + 1 = 14.
    /// </summary>
    void TuaCau(float buoc)
    {
        cauChay = false;
        cauT = Mathf.Clamp(Mathf.Round(cauT) + buoc, 0f, 72f);
        VeKhungCau();
    }

    /// <summary>
    /// Does nothing until a puzzle is loaded. After the panel closes, deCau stays set, but
    /// VeKhungCau returns early because cauBong is null.
    /// </summary>
    void CapNhatBangCau()
    {
        if (deCau == null) return;
        if (cauChay)
        {
            // Uses unscaled time, so the replay still advances when Time.timeScale is 0. It stops
            // and pauses on reaching 72.
            cauT += Time.unscaledDeltaTime * NhiemVuChinhConfig.Lay().tocDoTuaNv34;
            if (cauT >= 72f) { cauT = 72f; cauChay = false; }
        }
        VeKhungCau();
    }

    /// <summary>
    /// Position is interpolated between whole steps. For example, cauT 12.25 gives i0 12, i1 13,
    /// frac 0.25; at 72 both indices are 72.
    /// </summary>
    void VeKhungCau()
    {
        if (deCau == null || cauBong == null) return;
        int i0 = Mathf.Clamp(Mathf.FloorToInt(cauT), 0, 72);
        int i1 = Mathf.Min(i0 + 1, 72);
        float frac = Mathf.Clamp01(cauT - i0);
        int gio = Mathf.Clamp(Mathf.RoundToInt(cauT), 0, 72);

        for (int k = 0; k < 8; k++)
        {
            var viTri = Vector2.Lerp(new Vector2(deCau.x[k, i0], deCau.y[k, i0]), new Vector2(deCau.x[k, i1], deCau.y[k, i1]), frac);
            cauBong[k].anchoredPosition = viTri;
            // Faces appear only close to a whole step. At 12.3, gio is 12 and the gap 0.3 is below
            // 0.35, so the face shows; at 12.5, RoundToInt gives 12, the gap is 0.5 and it hides.
            bool hien = deCau.LoMat(k, gio) && Mathf.Abs(cauT - gio) < 0.35f;
            // Toggling only on change avoids calling SetActive every frame.
            if (cauMat[k].gameObject.activeSelf != hien) cauMat[k].gameObject.SetActive(hien);
            // The card sits 56 above its marker, capped at y 250.
            if (hien) cauMat[k].anchoredPosition = new Vector2(viTri.x, Mathf.Min(viTri.y + 56f, 250f));
        }
        // The bell shows within one step either side of tChuong. The node colour alternates every
        // 0.125 s, because Repeat(t·4, 1) crosses 0.5 four times a second.
        bool reo = Mathf.Abs(cauT - deCau.tChuong) <= 1f;
        if (chuChuongCau != null) chuChuongCau.gameObject.SetActive(reo);
        if (anhKho != null) anhKho.color = reo && Mathf.Repeat(Time.unscaledTime * 4f, 1f) < 0.5f ? new Color(1f, 0.35f, 0.3f, 1f) : MAU_KHO;
        if (chuGioCau != null) chuGioCau.text = NhiemVu34De.Gio(gio);
        if (chuNutPhat != null) chuNutPhat.text = cauChay ? L.T("Dừng") : L.T("Phát");

        if (thanhTua != null)
        {
            // Fill width is rong·ph with a minimum of 26, so the rounded cap stays visible at 0.
            // For example, rong 1000 and cauT 18 give ph 0.25, a width of 250 and the knob at x
            // −250.
            float rong = thanhTua.rect.width, ph = cauT / 72f;
            phanTua.rectTransform.sizeDelta = new Vector2(Mathf.Max(26f, rong * ph), 26f);
            phanTua.rectTransform.anchoredPosition = Vector2.zero;
            nutTua.anchoredPosition = new Vector2(-rong / 2f + rong * ph, 0f);
        }
    }

    /// <summary>
    /// Clears widget references so redraws bail out. cauT, seedCau and deCau are kept so the same
    /// seed can resume.
    /// </summary>
    void DongBangCau()
    {
        if (bangCau != null) Destroy(bangCau);
        bangCau = null; cauBong = null; cauMat = null;
        chuGioCau = null; chuChuongCau = null; chuNutPhat = null; anhKho = null; phanTua = null; nutTua = null; thanhTua = null;
        cauChay = false;
    }

    // ---------------- giao hàng ----------------

    void VeThuongNhan35(NvChinhTienDo td)
    {
        // When the quest number isn't 35, step 3 is used, which falls into the default branch.
        int b = td.nv == 35 ? td.buoc : 3;
        switch (b)
        {
            case 0:
                TrangNhieu(NhiemVu35DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                {
                    // If PlayerStats.Instance is null, the accept call is skipped but the dialogue
                    // still closes.
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                break;
            case 1:
                TrangChu(L.T("Đơn hàng với sơ đồ làng ở trong bảng giao hàng. Chạm lần lượt các nhà theo thứ tự xe đi, chạm Kho Làng khi muốn quay về bốc chuyến sau. Bảng tự tính giờ tới từng nhà, ổn rồi thì bấm \"Cho xe chạy\".") + "\n\n" +
                    L.T("Xe chở tối đa 4 ô · bốc hàng ở kho 10 phút · giao mỗi nhà 5 phút · xuất phát 14:00, phải giao xong trước 18:00."));
                NutPhu(L.T("Đóng"), DongHoiThoai);
                NutDuoi(L.T("Xếp lộ trình"), () => { DongHoiThoai(); MoBangXe(); });
                break;
            default:
                // vuaXongNv35 shows the closing lines once; the button clears it.
                if (vuaXongNv35) TrangNhieu(NhiemVu35DuLieu.LOI_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv35 = false; DongHoiThoai(); });
                else { TrangChu(L.T("Từ hôm cháu xếp lộ trình, thằng phụ việc cứ thế mà chạy, chẳng trễ đơn nào.")); NutDuoi(L.T("Đóng"), DongHoiThoai); }
                break;
        }
    }

    /// <summary>
    /// A negative entry in truoc or sau means no limit. When both are set they are joined with " ·
    /// ", and with neither the fallback text is returned.
    /// </summary>
    static string HenKien(NhiemVu35De.De d, int k)
    {
        string h = "";
        if (d.truoc[k] >= 0) h = L.F("Giao trước {0}", NhiemVu35De.Gio(d.truoc[k]));
        if (d.sau[k] >= 0) h += (h.Length > 0 ? " · " : "") + L.F("Sau {0} mới có nhà", NhiemVu35De.Gio(d.sau[k]));
        return h.Length > 0 ? h : L.T("Không hẹn giờ");
    }

    // Biểu tượng kiện hàng lấy từ ItemData.
    static Sprite AnhKien(NhiemVu35De.De d, int k)
    {
        // The icon is looked up by the HANG entry's anh. A missing item yields null, and the
        // caller then skips the image.
        var it = ItemData.FindItem(NhiemVu35De.HANG[d.hang[k]].anh);
        return it != null ? it.icon : null;
    }

    void VeChiTiet35(RectTransform p)
    {
        var td = TD;
        bool xong = TinhTrang(35) == NpcQuestIcon.DA_XONG;
        bool dangLam = td.nv == 35 && td.buoc == 1;

        GiaoDienChung.Chu(p, "Ten", L.T("Chuyến Xe Bò Cuối Ngày"), new Vector2(0f, 320f), new Vector2(1040f, 50f), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        string mucTieu = xong
            ? L.T("Sáu kiện hàng đã tới tay sáu nhà, chẳng trễ hẹn nào.")
            : td.nv < 35
                ? L.T("Xong nhiệm vụ 34 để mở.")
                : td.buoc == 0
                    ? L.T("Lên THÀNH PHỐ gặp THƯƠNG NHÂN BÁN ĐỒ, ông đang cần người giao hàng chiều nay.")
                    : L.T("Xếp lộ trình cho xe bò giao đủ 6 kiện hàng, không trễ hẹn, xong trước 18:00.");
        var muc = GiaoDienChung.Khung(p, "MucTieu", new Vector2(0f, 235f), new Vector2(1040f, 100f));
        GiaoDienChung.Chu(muc, "Chu", mucTieu, Vector2.zero, new Vector2(1000f, 90f), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        // Package rows appear only at nv 35, buoc 1 with a non-zero ghSeed.
        var de = dangLam && td.ghSeed != 0 ? NhiemVu35De.Tao(td.ghSeed) : null;
        if (de != null)
        {
            for (int k = 0; k < 6; k++)
            {
                // Rows are 58 apart starting at y 150, so k = 5 sits at −140.
                var dong = GiaoDienChung.Khung(p, "Kien" + k, new Vector2(0f, 150f - k * 58f), new Vector2(1040f, 52f));
                var anh = AnhKien(de, k);
                if (anh != null) GiaoDienChung.Anh(dong, "Anh", new Vector2(-480f, 0f), new Vector2(42f, 42f), anh, Color.white).preserveAspect = true;
                GiaoDienChung.Chu(dong, "Ten", L.T(NhiemVu35De.HANG[de.hang[k]].ten) + L.F(" ({0} ô) → {1}", de.Nang(k), L.T(NhiemVu34De.TEN_NOI[de.noi[k]])),
                    new Vector2(-160f, 0f), new Vector2(580f, 44f), 20f, GiaoDienChung.TD, TextAlignmentOptions.Left, true).enableAutoSizing = true;
                GiaoDienChung.Chu(dong, "Hen", HenKien(de, k), new Vector2(330f, 0f), new Vector2(360f, 44f), 18f, GiaoDienChung.KEM, TextAlignmentOptions.Right).enableAutoSizing = true;
            }
            var moBang = GiaoDienChung.NutVang(p, "MoXe", L.T("Mở bảng giao hàng"), new Vector2(0f, -232f), new Vector2(420f, 80f), 28f, out _);
            // The current panel is closed before the route panel opens.
            moBang.onClick.AddListener(() => { DongBang(); MoBangXe(); });
        }
        var meoDong = GiaoDienChung.Chu(p, "Meo",
            L.T("Xe chở tối đa 4 ô · bốc hàng ở kho 10 phút · giao mỗi nhà 5 phút · xuất phát 14:00, phải giao xong trước 18:00.") + "\n" +
            L.T("Mẹo: kiện \"giao trước\" sớm thì nên đi trước; nhà \"sau giờ mới có người\" để cuối chuyến kẻo xe phải đứng chờ. Thử đổi chỗ quay về kho xem sao."),
            new Vector2(0f, -318f), new Vector2(1040f, 60f), 18f, TcUi.MO, TextAlignmentOptions.TopLeft);
        meoDong.enableAutoSizing = true; meoDong.fontSizeMin = 12; meoDong.fontSizeMax = 18;
    }

    /// <summary>
    /// Uses the same guard as MoBangCau, with Thi(1), SeedThi(1) and td.ghSeed.
    /// </summary>
    void MoBangXe()
    {
        var td = TD;
        bool thi = Thi(1);
        int seed = thi ? SeedThi(1) : td != null ? td.ghSeed : 0;
        if (td == null || (!thi && (td.nv != 35 || td.buoc != 1)) || seed == 0) { DongBangXe(); return; }
        var de = NhiemVu35De.Tao(seed);
        if (de == null) { DongBangXe(); return; }
        // The stop list is cleared only when the seed changes, so a half-built route survives
        // closing and reopening the same puzzle.
        if (seed != seedXe) { loXe.Clear(); seedXe = seed; }
        DongBangXe();
        deXe = de;

        var goc = GiaoDienChung.DungBang(transform, "BangGiaoHang", thi ? TieuDeThi(1) : L.T("Chuyến Xe Bò Cuối Ngày"), new Vector2(1500f, 860f), THU_TU_SO, DongBangXe, out bangXe);
        // ruotXe is the container that VeBangXe fills.
        ruotXe = GiaoDienChung.Hop(goc, "Ruot", Vector2.zero, new Vector2(1500f, 860f));
        VeBangXe();
        if (thi) GanDongHoThi(goc);
    }

    void DongBangXe()
    {
        if (bangXe != null) Destroy(bangXe);
        bangXe = null; ruotXe = null;
    }

    /// <summary>
    /// Ignored once choXe is set. The route never starts with 0 or holds two 0s in a row, and each
    /// house can appear at most once.
    /// </summary>
    void ThemDiemXe(int n) // 0 = Kho Làng
    {
        if (deXe == null || choXe) return;
        if (n == 0)
        {
            if (loXe.Count == 0 || loXe[loXe.Count - 1] == 0) { GameNotice.Show(L.T("Xe đang ở kho rồi."), GameNotice.Kind.Info); return; }
        }
        else if (loXe.Contains(n)) { GameNotice.Show(L.T("Nhà này đã có trong lộ trình."), GameNotice.Kind.Info); return; }
        // Past 16 entries the tap is silently ignored, with no notice.
        if (loXe.Count >= 16) return;
        loXe.Add(n); VeBangXe();
    }
}
