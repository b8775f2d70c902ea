/*
 * Builds, inside a partial UI class, the board for a delivery-route puzzle and the panel for a
 * gear-assembly puzzle. The route board is rebuilt from scratch after every change. It runs the
 * current stop list loXe through NhiemVu35De.MoPhong and uses the result to colour the map, fill
 * the order table and route log, and pick one status line. Tapping nodes appends stops to loXe.
 * The run button sends the list to the server through PlayerStats and sets choXe, which blocks
 * edits until KhiCoKetQuaGiaoHang or the MoKhoaXe timeout clears it. The gear panel builds its
 * puzzle from a seed, keeps placements in datBr with two slots per axle, and draws gear sprites
 * that are generated in code and cached by tooth count. When the Thi flag is set, correctness
 * feedback is hidden and a submit button replaces the run button.
 */
using FishNet.Object;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// NHÁNH CHÍNH — phần bảng của hai nhiệm vụ:
///
///   [35] XE GIAO HÀNG: trả lời = chọn thứ tự các nhà cho xe đi. Đơn hàng
///        có giờ hẹn giao; bốc hàng ở kho 10 phút, giao mỗi nhà 5 phút,
///        xuất phát 14:00 và phải giao xong trước 18:00; mỗi chuyến chỉ chở
///        tối đa 4 ô, quay về kho để bốc chuyến sau. Quá tải, trễ hẹn, giao
///        sai nhà hoặc không giao hết là chưa xong.
///   [36] BÁNH RĂNG THÁP ĐỒNG HỒ: lắp bánh răng sao cho kim phút quay
///        12 vòng thì kim giờ quay đúng 1 vòng, xuôi chiều.
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    // ================================================================= XE GIAO HÀNG

    void VeBangXe()
    {
        // Returns early when the container or puzzle data is missing. Everything below is rebuilt
        // on each call, so callers can simply invoke this after any edit.
        if (ruotXe == null || deXe == null) return;
        // Every old child is destroyed so nothing is drawn twice. Destroy only takes effect at the
        // end of the frame, so old and new objects briefly share ruotXe.
        for (int i = ruotXe.childCount - 1; i >= 0; i--) Destroy(ruotXe.GetChild(i).gameObject);
        var de = deXe;
        // This single simulation result drives all colours and texts below. It provides per-stop
        // trip indices (chuyen), per-parcel delivery times and lateness (kienGiao, kienTre),
        // per-stop times (den, giao), trip loads (taiChuyen) and an error code (loi).
        var mp = NhiemVu35De.MoPhong(de, loXe);
        // In exam mode the board stops judging: it drops the on-time and late colouring and red
        // log lines, and hides the run button.
        bool thi = Thi(1);

        // ----- sơ đồ -----
        var so = GiaoDienChung.Khung(ruotXe, "SoDo", TAM_XE, new Vector2(1000f, 600f));
        GiaoDienChung.Anh(so, "Co", Vector2.zero, new Vector2(980f, 580f),
            null, new Color(0.33f, 0.47f, 0.27f, 1f), false);
        // DUONG is read as consecutive node pairs. A trailing unpaired entry is skipped by the i +
        // 1 bound.
        for (int i = 0; i + 1 < NhiemVu34De.DUONG.Length; i += 2)
            DoanXe(so, NhiemVu34De.DUONG[i], NhiemVu34De.DUONG[i + 1], 12f, new Color(0.82f, 0.7f, 0.48f, 0.9f));

        // hien holds the previous stop and starts at node 0, the depot. The first drawn leg
        // therefore always leaves the depot.
        int hien = 0;
        for (int k = 0; k < loXe.Count; k++)
        {
            // The trip index is clamped into MAU_CHUYEN, so trips beyond the palette reuse its
            // last colour instead of going out of range.
            Color mauChuyen = MAU_CHUYEN[Mathf.Clamp(mp.chuyen[k], 0, MAU_CHUYEN.Length - 1)];
            // Duong returns the node path between two nodes, and each consecutive pair becomes one
            // thin coloured segment.
            var path = NhiemVu34De.Duong(hien, loXe[k]);
            for (int i = 0; i + 1 < path.Count; i++)
                DoanXe(so, path[i], path[i + 1], 6f, mauChuyen);
            hien = loXe[k];
        }
        for (int i = 0; i < NhiemVu34De.SO_NOI; i++)
        {
            var p = new Vector2(NhiemVu34De.NX[i], NhiemVu34De.NY[i]);
            // KienTai gives the parcel index stored at a node, or a negative value when there is
            // none. Node 0 is treated as the depot.
            int kien = de.KienTai(i);
            bool kho = i == 0;
            bool coKien = kien >= 0;
            // A node counts as visited only if it has a parcel and appears in loXe. That tints the
            // disc green and fades the parcel icon to 55% alpha.
            bool tren = coKien && loXe.Contains(i);
            var mau = kho ? new Color(0.58f, 0.4f, 0.25f, 1f)
                : coKien ? (tren ? new Color(0.62f, 0.86f, 0.55f, 1f) : new Color(0.99f, 0.88f, 0.58f, 1f))
                         : new Color(0.42f, 0.4f, 0.36f, 0.85f);
            var o = GiaoDienChung.Anh(so, "Noi" + i, p, new Vector2(66f, 66f), HinhTron(), mau, false);
            // Chạm ô (thứ tự đi)
            if (kho || coKien) { o.raycastTarget = true; int noi = i;
                o.gameObject.AddComponent<Button>().onClick.AddListener(() => ThemDiemXe(noi)); }
            if (coKien)
            {
                var spr = AnhKien(de, kien);
                if (spr != null) GiaoDienChung.Anh(so, "Hang" + i, p, new Vector2(46f, 46f),
                    spr, tren ? new Color(1f, 1f, 1f, 0.55f) : Color.white, false).preserveAspect = true;
            }
            if (kho) GiaoDienChung.Chu(so, "Kho", L.T("KHO"), p, new Vector2(66f, 30f), 18f,
                new Color(1f, 0.93f, 0.8f, 1f), TextAlignmentOptions.Center, true).raycastTarget = false;
            GiaoDienChung.Chu(so, "Ten" + i, L.T(NhiemVu34De.TEN_NOI[i]), p + new Vector2(0f, -46f),
                new Vector2(170f, 26f), 17f, (kho || coKien) ? new Color(1f, 0.97f, 0.88f, 1f) : new Color(0.85f, 0.85f, 0.8f, 0.8f),
                TextAlignmentOptions.Center, kho || coKien).raycastTarget = false;
        }
        // Số thứ tự xe đi
        var lan = new Dictionary<int, int>();
        // Badges for repeat visits are laid side by side. lan counts earlier visits to each node,
        // so a node's third visit sits at x offset 30 + 2 * 26 = 82.
        for (int k = 0; k < loXe.Count; k++)
        {
            int noi = loXe[k];
            // On a node's first visit TryGetValue leaves da at 0, which places the badge at the
            // base offset.
            lan.TryGetValue(noi, out int da);
            lan[noi] = da + 1;
            var p = new Vector2(NhiemVu34De.NX[noi], NhiemVu34De.NY[noi]) + new Vector2(30f + da * 26f, 30f);
            var t = GiaoDienChung.Anh(so, "So" + k, p, new Vector2(28f, 28f), HinhTron(),
                MAU_CHUYEN[Mathf.Clamp(mp.chuyen[k], 0, MAU_CHUYEN.Length - 1)], false).transform;
            GiaoDienChung.Chu(t, "N", (k + 1).ToString(), Vector2.zero, new Vector2(28f, 28f), 17f,
                Color.white, TextAlignmentOptions.Center, true).raycastTarget = false;
        }

        // ----- bảng đơn hàng -----
        var bang = GiaoDienChung.Khung(ruotXe, "Phai", new Vector2(520f, 45f), new Vector2(420f, 600f));
        GiaoDienChung.Chu(bang, "DonHang", L.T("Đơn hàng"), new Vector2(0f, 272f), new Vector2(390f, 30f),
            22f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        // The table always has six rows, the same count the undelivered-parcel tally below loops
        // over.
        for (int k = 0; k < 6; k++)
        {
            float y = 232f - k * 56f;
            var spr = AnhKien(de, k);
            if (spr != null) GiaoDienChung.Anh(bang, "AnhK" + k, new Vector2(-180f, y), new Vector2(40f, 40f),
                spr, Color.white, false).preserveAspect = true;
            var ten = GiaoDienChung.Chu(bang, "TenK" + k, L.T(NhiemVu35De.HANG[de.hang[k]].ten)
                + L.F(" ({0} ô) → {1}", de.Nang(k), L.T(NhiemVu34De.TEN_NOI[de.noi[k]])),
                new Vector2(-10f, y + 11f), new Vector2(300f, 24f), 16f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
            ten.enableAutoSizing = true; ten.fontSizeMin = 11f; ten.fontSizeMax = 16f;
            var hen = GiaoDienChung.Chu(bang, "HenK" + k, HenKien(de, k), new Vector2(-10f, y - 12f),
                new Vector2(300f, 22f), 14f, GiaoDienChung.KEM, TextAlignmentOptions.Left, false);
            hen.enableAutoSizing = true; hen.fontSizeMin = 10f; hen.fontSizeMax = 14f;
            // A negative delivery time means the parcel has not been delivered, and its row shows
            // a dash.
            int baoChi = mp.kienGiao[k];
            // Outside exam mode the time is prefixed with a late or on-time verdict. In exam mode
            // only the bare time is shown.
            string txt = baoChi < 0 ? "-" : (thi ? NhiemVu35De.Gio(baoChi)
                : (mp.kienTre[k] ? L.F("Trễ {0}", NhiemVu35De.Gio(baoChi)) : L.F("Kịp {0}", NhiemVu35De.Gio(baoChi))));
            GiaoDienChung.Chu(bang, "TTK" + k, txt, new Vector2(160f, y), new Vector2(90f, 40f), 15f,
                baoChi < 0 ? TcUi.MO : (thi ? GiaoDienChung.KEM : (mp.kienTre[k] ? TcUi.RUBY : TcUi.XANH)),
                TextAlignmentOptions.Right, true).enableAutoSizing = true;
        }
        GiaoDienChung.Chu(bang, "LoTrinh", L.T("Lộ trình"), new Vector2(0f, -98f), new Vector2(390f, 30f),
            22f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        var cuon = TcUi.Cuon(bang, "CuonLo", new Vector2(0f, -200f), new Vector2(400f, 170f), 2f, out var cuonCon);
        // The first log line covers trip 0 from the depot against the 4-slot limit. It turns red
        // only outside exam mode, and only when trip 0 carries more than 4.
        DongLo(cuon, L.F("Xuất phát ở kho 14:00 · bốc xong {0} · chuyến 1: {1}/{2} ô", NhiemVu35De.Gio(2), mp.taiChuyen.Count > 0 ? mp.taiChuyen[0] : 0, 4), !thi && mp.taiChuyen.Count > 0 && mp.taiChuyen[0] > 4);
        for (int k = 0; k < loXe.Count; k++)
        {
            int noi = loXe[k];
            // A stop at node 0 returns to the depot and starts a new trip. Its line shows arrival
            // time, loading-finish time and that trip's load, with the trip index checked against
            // taiChuyen before indexing.
            if (noi == 0)
            {
                int ck = mp.chuyen[k]; int taiCk = ck < mp.taiChuyen.Count ? mp.taiChuyen[ck] : 0;
                DongLo(cuon, L.F("{0}. Về kho {1} · bốc xong {2} · chuyến {3}: {4}/{5} ô", k + 1, NhiemVu35De.Gio(mp.den[k]), NhiemVu35De.Gio(mp.giao[k]), ck + 1, taiCk, 4),
                    !thi && taiCk > 4);
                continue;
            }
            int kien = de.KienTai(noi);
            // The waiting suffix appears only when giao is later than den for that stop.
            string doi = mp.giao[k] > mp.den[k] ? L.F(" · chờ tới {0}", NhiemVu35De.Gio(mp.giao[k])) : "";
            DongLo(cuon, L.F("{0}. {1} · tới {2}", k + 1, L.T(NhiemVu34De.TEN_NOI[noi]), NhiemVu35De.Gio(mp.den[k])) + doi,
                !thi && kien >= 0 && mp.kienTre[kien]);
        }

        // loi is tested in a fixed order: 3 overload, 4 late, 1 wrong or repeated house, 5 past
        // 18:00, 2 parcels remaining. Any other value gets the success text. loiKien indexes a
        // trip for code 3 and a parcel for code 4.
        string chu; var mauChu = GiaoDienChung.KEM;
        if (loXe.Count == 0) chu = L.T("Chạm vào các nhà theo thứ tự xe đi. Chạm Kho Làng để quay về bốc chuyến sau.");
        else if (mp.loi == 3) { chu = L.F("Chuyến {0} chở {1}/4 ô, quá tải rồi! Quay về kho sớm hơn.", mp.loiKien + 1, mp.taiChuyen[mp.loiKien]); mauChu = TcUi.RUBY; }
        else if (mp.loi == 4) { int kk = mp.loiKien;
            chu = L.F("{0} tới lúc {1}, mà hẹn giao trước {2}. Trễ rồi!",
                L.T(NhiemVu35De.HANG[de.hang[kk]].ten) + " → " + L.T(NhiemVu34De.TEN_NOI[de.noi[kk]]),
                NhiemVu35De.Gio(mp.kienGiao[kk]), NhiemVu35De.Gio(de.truoc[kk]));
            mauChu = TcUi.RUBY; }
        else if (mp.loi == 1) { chu = L.T("Lộ trình có nhà không cần giao hoặc giao một nhà hai lần."); mauChu = TcUi.RUBY; }
        else if (mp.loi == 5) { chu = L.F("Giao xong lúc {0}, quá 18:00 rồi, trời tối mất.", NhiemVu35De.Gio(mp.ketThuc)); mauChu = TcUi.RUBY; }
        else if (mp.loi == 2) { int chua = 0; for (int k = 0; k < 6; k++) if (mp.kienGiao[k] < 0) chua++; chu = L.F("Còn {0} kiện chưa giao.", chua); }
        else { chu = L.F("Xong lúc {0}, kịp hết các hẹn! Bấm \"Cho xe chạy\".", NhiemVu35De.Gio(mp.ketThuc)); mauChu = TcUi.XANH; }
        // Exam mode replaces whatever message was chosen above with a fixed notice.
        if (thi) { chu = L.T("PHÒNG THI: bảng không báo đúng sai. Tự kiểm thật kỹ rồi bấm \"Nộp bài\", mỗi vòng chỉ nộp được một lần."); mauChu = GiaoDienChung.VANG; }
        var tb = GiaoDienChung.Chu(ruotXe, "Bao", chu, new Vector2(TAM_XE.x, -290f), new Vector2(1000f, 34f), 22f, mauChu, TextAlignmentOptions.Center, true);
        tb.enableAutoSizing = true; tb.fontSizeMin = 14f; tb.fontSizeMax = 22f;
        GiaoDienChung.Chu(ruotXe, "Luat", L.T("Xe chở tối đa 4 ô · bốc hàng ở kho 10 phút · giao mỗi nhà 5 phút · xuất phát 14:00, phải giao xong trước 18:00."),
            new Vector2(TAM_XE.x, -322f), new Vector2(1000f, 26f), 16f, TcUi.MO, TextAlignmentOptions.Center, false).enableAutoSizing = true;

        // ----- nút -----
        GiaoDienChung.NutVang(ruotXe, "BoCuoi", L.T("Bỏ điểm cuối"), new Vector2(TAM_XE.x - 330f, -372f), new Vector2(230f, 60f), 22f, out _)
            .onClick.AddListener(() => { if (choXe || loXe.Count == 0) return; loXe.RemoveAt(loXe.Count - 1); VeBangXe(); });
        // Both edit buttons do nothing while choXe is set, so the route cannot change while a
        // submission is pending.
        GiaoDienChung.NutVang(ruotXe, "XoaHet", L.T("Xoá hết"), new Vector2(TAM_XE.x - 100f, -372f),
            new Vector2(200f, 60f), 22f, out _).onClick.AddListener(() => { if (choXe) return; loXe.Clear(); VeBangXe(); });
        var chay = GiaoDienChung.NutVang(ruotXe, "ChoXeChay", choXe ? "..." : L.T("Cho xe chạy"),
            new Vector2(TAM_XE.x + 200f, -372f), new Vector2(320f, 66f), 26f, out _);
        // The run button is enabled only when the simulation passes and no submission is pending.
        chay.interactable = mp.dat && !choXe;
        chay.onClick.AddListener(() =>
        { if (choXe || PlayerStats.Instance == null) return; if (!NhiemVu35De.MoPhong(deXe, loXe).dat) return;
            choXe = true; PlayerStats.Instance.CmdNvGiaoHang(loXe.ToArray()); VeBangXe(); StartCoroutine(MoKhoaXe()); });
        if (thi) { chay.gameObject.SetActive(false);
            // In exam mode the submit button takes the run button's position, and it is enabled
            // once at least one stop exists.
            NutNopThi(ruotXe, 1, new Vector2(TAM_XE.x + 200f, -372f), new Vector2(320f, 66f), loXe.Count > 0); }
        // The admin button replaces the route with MotLoiGiai's answer. A null result leaves the
        // route untouched.
        if (goi != null && goi.laAdmin)
            GiaoDienChung.NutVang(ruotXe, "AdminDien", "[Admin] Điền lời giải",
                new Vector2(520f, -372f), new Vector2(300f, 56f), 18f, out _)
                .onClick.AddListener(() =>
                { var bg = NhiemVu35De.MotLoiGiai(deXe); if (bg == null) return;
                    loXe.Clear(); loXe.AddRange(bg); VeBangXe(); });
    }

    /// <summary>
    /// Draws a bar between two nodes, centred at their midpoint, as long as their distance and
    /// rotated to the atan2 angle. For nodes at (0,0) and (30,40), that gives length 50, centre
    /// (15,20) and a rotation of about 53.13°.
    /// </summary>
    static void DoanXe(RectTransform so, int a, int b, float day, Color mau)
    {
        var pa = new Vector2(NhiemVu34De.NX[a], NhiemVu34De.NY[a]);
        var pb = new Vector2(NhiemVu34De.NX[b], NhiemVu34De.NY[b]);
        var o = GiaoDienChung.Anh(so, "Doan", (pa + pb) / 2f, new Vector2((pb - pa).magnitude, day), null, mau, false);
        o.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(pb.y - pa.y, pb.x - pa.x) * Mathf.Rad2Deg);
        o.raycastTarget = false;
    }

    /// <summary>
    /// Adds one auto-sized row to the scrolling route log, red when loi is set and neutral
    /// otherwise.
    /// </summary>
    static void DongLo(RectTransform noiDung, string chu, bool loi)
    {
        var d = TcUi.ChuHang(TcUi.Hang(noiDung, "Dong", 30f, 8f, TextAnchor.MiddleLeft), chu, 15f, loi ? TcUi.RUBY : GiaoDienChung.KEM,
            -1f, 1f, TextAlignmentOptions.Left, false);
        d.enableAutoSizing = true; d.fontSizeMin = 10f; d.fontSizeMax = 15f;
    }

    IEnumerator MoKhoaXe()
    {
        // Server chưa trả lời thì thả nút sau 4 giây.
        yield return new WaitForSecondsRealtime(4);
        // If a server result already cleared choXe, the coroutine exits. Otherwise it unlocks and
        // redraws only when the board is still open. The realtime wait ignores timeScale.
        if (!choXe) yield break;
        choXe = false;
        if (bangXe != null) VeBangXe();
    }

    /// <summary>Server trả kết quả giao hàng.</summary>
    void KhiCoKetQuaGiaoHang(bool dat, int loi, int loiKien)
    {
        // Clearing choXe here makes a still-running MoKhoaXe exit without a second redraw.
        choXe = false;
        // On success the board is closed and the method returns, so the failure sound and redraw
        // below are skipped.
        if (dat) { DongBangXe();
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f);
            GameNotice.Show(L.T("Xe bò giao đủ 6 nhà, không trễ hẹn nào! Ghé Thương Nhân Bán Đồ nhận tiền công."), GameNotice.Kind.Good); return; }
        HopNhac.ChoiLacTong();
        GameNotice.Show(L.T("Xe chưa giao trọn được, xem lại lộ trình nhé."), GameNotice.Kind.Warn);
        // On failure the board is redrawn, if open, so the buttons become enabled again.
        if (bangXe != null) VeBangXe();
    }

    // ----- 36 -----
    void VeThoRen36(NvChinhTienDo td)
    {
        // Progress on any quest other than 36 is mapped to step 3 and lands in the default branch.
        int buoc = (td.nv == 36) ? td.buoc : 3;
        switch (buoc)
        {
            case 0: TrangNhieu(NhiemVu36DuLieu.LOI_GIAO, L.T("Nhận hộp bánh răng"),
                () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); }); break;
            case 1: TrangChu(L.T("Hộp bánh răng với khung máy ở trong bảng lắp ráp. "
                    + "Lắp xong cứ bấm \"Quay thử\" xem kim chạy thế nào, ổn rồi thì \"Lắp vào tháp\".")
                    + "\n\n" + L.T("Kim phút 12 vòng → kim giờ đúng 1 vòng, xuôi chiều · hai bánh cùng trục quay cùng nhau · bánh chỉ khớp với bánh CÙNG TẦNG ở trục bên cạnh, tổng số răng phải bằng khoảng cách hai trục."));
                NutPhu(L.T("Đóng"), DongHoiThoai);
                NutDuoi(L.T("Lắp bánh răng"), () => { DongHoiThoai(); MoBangBr(); }); break;
            default:
                // vuaXongNv36 shows the closing lines once, and the button clears it so later
                // visits get the plain closing text.
                if (vuaXongNv36)
                    TrangNhieu(NhiemVu36DuLieu.LOI_KET, L.T("Cảm ơn bác!"),
                        () => { vuaXongNv36 = false; DongHoiThoai(); });
                else { TrangChu(L.T("Đồng hồ Đình Làng chạy chuẩn từng phút, chẳng sai giây nào.")); NutDuoi(L.T("Đóng"), DongHoiThoai); }
                break;
        }
    }

    void VeChiTiet36(RectTransform p)
    {
        var td = TD;
        bool xong = TinhTrang(36) == NpcQuestIcon.DA_XONG;
        bool coCong = td.nv == 36 && td.buoc == 1;
        GiaoDienChung.Chu(p, "Ten", L.T("Bánh Răng Tháp Đồng Hồ"), new Vector2(0f, 320f),
            new Vector2(1040f, 50f), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        // The goal text is picked in priority order: finished, still locked before quest 36, step
        // 0, otherwise the assembly goal.
        string mt = xong ? L.T("Đồng hồ Đình Làng tích tắc đều đặn, kim giờ nhích đúng từng chút một.")
            : (td.nv < 36 ? L.T("Xong nhiệm vụ 35 để mở.")
            : (td.buoc == 0 ? L.T("Lên THÀNH PHỐ gặp THỢ RÈN, đồng hồ Đình Làng đang chạy loạn.")
            : L.T("Lắp bánh răng sao cho kim phút quay 12 vòng thì kim giờ quay đúng 1 vòng, xuôi chiều.")));
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0f, 235f), new Vector2(1040f, 100f)),
            "Chu", mt, Vector2.zero, new Vector2(1000f, 90f), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        var luat = GiaoDienChung.Chu(GiaoDienChung.Khung(p, "Luat", new Vector2(0f, 60f), new Vector2(1040f, 210f)),
            "Chu", L.T("Kim phút 12 vòng → kim giờ đúng 1 vòng, xuôi chiều · hai bánh cùng trục quay cùng nhau · bánh chỉ khớp với bánh CÙNG TẦNG ở trục bên cạnh, tổng số răng phải bằng khoảng cách hai trục.")
            + "\n\n" + L.T("Mẹo: mỗi lần hai bánh ăn khớp thì chiều quay đảo ngược — kim giờ chạy ngược thì cho truyền qua thêm một trục. Bánh nhỏ kéo bánh to thì chậm lại: 12 răng kéo 36 răng là chậm 3 lần."), Vector2.zero,
            new Vector2(1000f, 196f), 22f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        luat.enableAutoSizing = true; luat.fontSizeMin = 14f; luat.fontSizeMax = 22f;
        // The button appears only at step 1. It closes this panel before opening the gear board.
        if (coCong)
            GiaoDienChung.NutVang(p, "MoBr", L.T("Mở bảng lắp ráp"), new Vector2(0f, -150f),
                new Vector2(420f, 84f), 28f, out _).onClick.AddListener(() => { DongBang(); MoBangBr(); });
    }

    /// <summary>
    /// Examples: 12 teeth gives 16 + 15 = 31, and 36 teeth gives 61.
    /// </summary>
    static float BanKinhBr(int z) => 16f + z * 1.25f;    // bán kính vẽ tăng theo số răng

    /// <summary>Ảnh bánh răng z răng, vẽ bằng mã rồi giữ lại để dùng lại.</summary>
    static Sprite AnhBanhRang(int z)
    {
        // A cached sprite is reused only while it is non-null, so a destroyed sprite is
        // regenerated.
        if (anhBanhRang.TryGetValue(z, out var da) && da != null) return da;
        // On a 128-pixel square, tips reach radius 63 and teeth are 7 deep, so the solid body ends
        // at radius 56.
        const int px = 128; const float chi = 63f; const float ngam = 7f;
        const float aRang = chi - ngam;           // vấu răng, tính từ giữa
        const float aLo = 9f;                     // lỗ trục
        var tex = new Texture2D(px, px, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
        var pix = new Color32[px * px];
        for (int y = 0; y < px; y++)
            for (int x = 0; x < px; x++)
            {
                // Adding 0.5 measures from the pixel centre, so the image is symmetric about the
                // texture centre.
                float dx = x + 0.5f - px / 2f, dy = y + 0.5f - px / 2f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float t = Mathf.Atan2(dy, dx); if (t < 0) t += Mathf.PI * 2f;
                // sull counts tooth periods swept up to this angle. With a fractional part under
                // 0.5 the pixel lies on a tooth, so for z = 12 each 30° period has a 15° tooth and
                // a 15° gap.
                float sull = t * z / (Mathf.PI * 2f);
                bool trongVau = sull - Mathf.Floor(sull) < 0.5f;   // răng rộng bằng khe
                // Alpha ramps over about one pixel at the body edge and at the tooth tips, which
                // anti-aliases the outline.
                float lo = r <= aRang ? Mathf.Clamp01(aRang + 0.5f - r)
                    : (trongVau ? Mathf.Clamp01(chi + 0.5f - r) : 0f);
                // This override makes the whole body opaque, leaving the ramp only on tooth tips.
                if (r <= aRang) lo = 1f;                         // trong vành răng bao giờ cũng phủ
                // The axle hole has radius 9 and a one-pixel soft edge.
                if (r < aLo) lo = 0f; else if (r < aLo + 1f) lo *= r - aLo;      // lỗ trục
                // The ring between 0.48 and 0.56 of body radius, about 26.9 to 31.4 pixels, is
                // dimmed to 55% alpha.
                if (r > aRang * 0.48f && r < aRang * 0.56f) lo *= 0.55f;        // rãnh vành
                // Pixels are white with only alpha varying, so an Image colour can tint the gear.
                pix[y * px + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(lo) * 255));
            }
        // Apply(false, true) uploads without mipmaps and makes the texture non-readable, so it
        // cannot be edited afterwards.
        tex.SetPixels32(pix); tex.Apply(false, true);
        da = Sprite.Create(tex, new Rect(0, 0, px, px), new Vector2(0.5f, 0.5f), 100f);
        anhBanhRang[z] = da;
        return da;
    }

    /// <summary>
    /// lien holds triples of axle, axle, layer. An axle has a layer if any link touching it uses
    /// that layer.
    /// </summary>
    static bool CoTangBr(NhiemVu36De.Mau m, int truc, int tang)
    {
        for (int i = 0; i < m.SoLien; i++)
            if ((m.lien[i * 3] == truc || m.lien[i * 3 + 1] == truc) && m.lien[i * 3 + 2] == tang) return true;
        return false;
    }

    /// <summary>Tên hiển thị: chỉ kim hai đầu mới gọi tên riêng.</summary>
    static string TenTrucBr(NhiemVu36De.Mau m, int s)
    {
        // Only the input and output axles get their own names. Others are numbered from 1,
        // skipping those two: with vao = 0 and ra = 3, axle 2 becomes number 2.
        if (s == m.vao) return L.T("Kim phút");
        if (s == m.ra) return L.T("Kim giờ");
        int so = 0;
        for (int i = 0; i <= s; i++) if (i != m.vao && i != m.ra) so++;
        return L.F("Trục {0}", so);
    }

    // ================================================================= LẮP BÁNH RĂNG (36)

    void MoBangBr()
    {
        // Trong phòng thi thì nguồn dữ liệu là bài được cấp.
        var td = TD;
        bool thi = Thi(2);
        // The exam seed overrides progress. A seed of 0 means no puzzle and closes the panel.
        int seed = thi ? SeedThi(2) : (td != null ? td.brSeed : 0);
        if (td == null || (!thi && (td.nv != 36 || td.buoc != 1)) || seed == 0) { DongBangBr(); return; }
        var de = NhiemVu36De.Tao(seed);
        if (de == null) { DongBangBr(); return; }
        // Placements reset only when the seed or axle count changes, so reopening the same puzzle
        // keeps the gears already placed.
        if (seed != seedBr || datBr == null || datBr.Length != de.M.SoTruc * 2)
        {
            seedBr = seed;
            // Each axle has two slots, indexed s * 2 + layer, and -1 marks an empty slot.
            datBr = new int[de.M.SoTruc * 2];
            for (int i = 0; i < datBr.Length; i++) datBr[i] = -1;
            chonBr = -1; tangBr = 0;
        }
        // DongBangBr leaves datBr and the selection untouched, so it can close the old window
        // after the reset check without losing state.
        DongBangBr();
        deBr = de;
        var vt = GiaoDienChung.DungBang(transform, "BangBanhRang",
            thi ? TieuDeThi(2) : L.T("Bánh Răng Tháp Đồng Hồ"), new Vector2(1500f, 860f), THU_TU_SO, DongBangBr, out bangBr);
        ruotBr = GiaoDienChung.Hop(vt, "Ruot", Vector2.zero, new Vector2(1500f, 860f));
        VeBangBr();
        if (thi) GanDongHoThi(vt);
    }

    void DongBangBr()
    {
        // All references are nulled so later null checks treat the panel as closed. The test spin
        // also stops.
        if (bangBr != null) Destroy(bangBr);
        bangBr = null; ruotBr = null; kimPhutBr = null; kimGioBr = null; chuVongBr = null;
        banhBr.Clear(); quayBr = false; vongBr = 0f;
    }

    void ChamTrucBr(int s)
    {
        // Taps are ignored when there is no puzzle or while choBr is set.
        if (deBr == null || choBr) return;
        // Any edit stops the test spin and resets its turn count.
        quayBr = false; vongBr = 0f;
        if (!CoTangBr(deBr.M, s, tangBr))
        {
            GameNotice.Show(tangBr == 0 ? L.T("Trục này không có tầng trước, đổi sang tầng sau thử xem.")
                : L.T("Trục này không có tầng sau, đổi sang tầng trước thử xem."), GameNotice.Kind.Info);
            return;
        }
        // Example: axle 2 on layer 1 maps to slot 5.
        int o = s * 2 + tangBr;
        // With a gear selected, it fills the slot, replacing any gear there, and clears the
        // selection. Without one, tapping a filled slot empties it. Otherwise a hint is shown and
        // nothing is redrawn.
        if (chonBr >= 0) { datBr[o] = chonBr; chonBr = -1; }
        else if (datBr[o] >= 0) datBr[o] = -1;
        else { GameNotice.Show(L.T("Chọn một bánh răng trong hộp rồi chạm vào trục để lắp."), GameNotice.Kind.Info); return; }
        VeBangBr();
    }
}
