/*
 * Draws the quest-40 exam flow: the village chief's dialog, the quest-board summary with one row
 * per round, the exam-room dispatch for five round boards, and the fire-tracing board used as
 * round 4. Progress comes from an NvChinhTienDo record (step, per-round results, start stamps,
 * seeds, retry time), and every action goes to the server through PlayerStats commands. The UI
 * only reacts to the server's replies (KhiThiMo, KhiCoKetQuaTruyLua) by opening, closing or
 * redrawing boards. Shared fields tie the pieces together: thiVong marks the open round, and a
 * pending-confirmation round plus timestamp backs the two-tap entry. On the fire board, choCh
 * locks buttons while a report is awaited.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    void VeTruongLang40(NvChinhTienDo td)
    {
        // Once the quest number is past 40, the step is forced to 3 so the default branch shows
        // the finished-quest lines; otherwise the step picks the page: 0 intro, 1 rules, 2 and up
        // the closing text.
        int b = td.nv > 40 ? 3 : td.buoc;
        switch (b)
        {
            case 0:
                // Intro pages end in a register button that asks the server to accept the quest
                // and then closes the dialog; the step change arrives from the server.
                TrangNhieu(NhiemVu40DuLieu.LOI_GIAO, L.T("Ghi danh dự thi"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                break;
            case 1:
                string luat = L.T("Phòng thi ở trong bảng Nhiệm Vụ. Vòng nào làm trước cũng được, nhưng đã bấm vào thi là đồng hồ chạy, đóng bảng hay thoát game đồng hồ vẫn chạy.")
                    + "\n\n" + LuatThi();
                // ConLaiGio gives an empty string when no retry wait is pending, so the wait line
                // is only added after a failed exam.
                string cho = ConLaiGio(td.thiHen);
                if (cho.Length > 0) luat += "\n\n" + L.F("Kỳ thi sau còn {0} nữa mới mở (tính từ lúc hỏng).", cho);
                TrangChu(luat, null);
                NutPhu(L.T("Đóng"), DongHoiThoai);
                // Setting bangChon to 40 before MoBang makes the quest board open on this quest's
                // detail, where the round rows live.
                NutDuoi(L.T("Vào phòng thi"), () => { DongHoiThoai(); bangChon = 40; MoBang(); });
                break;
            default:
                // vuaXongNv40 makes the thank-you pages show once; the button clears it, and later
                // visits fall to the generic line.
                if (vuaXongNv40)
                {
                    TrangNhieu(NhiemVu40DuLieu.LOI_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv40 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Ngày nào cũng có người hỏi ta Trạng Nguyên của làng là ai. Ta cứ chỉ về phía bạn."), null);
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    /// <summary>Tín hiệu máy chủ gửi về khi mở một vòng thi, kèm số giây còn lại.</summary>
    void KhiThiMo(int vong, int conLai)
    {
        // Only rounds 0–4 exist; any other index from the server is ignored.
        if (vong < 0 || vong >= 5) return;
        // The deadline is kept in realtimeSinceStartup, so pausing or time scale does not stretch
        // the round; at least one second is granted even if the server reports 0 or less.
        thiHan[vong] = Time.realtimeSinceStartup + Mathf.Max(1, conLai);
        // The submitted flag belongs to one round, so it is cleared only when a different round
        // opens; reopening the same round keeps a submission already made.
        if (thiVong != vong) thiDaNop = false;
        thiVong = vong;
        // The confirmation timestamp is pushed 10 seconds into the past so an earlier confirmation
        // cannot count for the new round.
        thiXacNhanLuc = -10f;
        // Reset to -1 as GanDongHoThi also does before drawing, so the shown second is recomputed
        // for this round.
        thiGiayHien = -1;
        DongHoiThoai();
        DongBang();
        // Every other round board is closed first, so only the round that just opened stays on
        // screen.
        for (int j = 0; j < 5; j++) if (j != vong) DongBangThi(j);
        MoBangThi(vong);
    }

    /// <summary>
    /// Maps round index to its board: 0 Cau, 1 Xe, 2 Br, 3 Lk, 4 Ch (fire tracing). Indexes outside
    /// 0–4 do nothing.
    /// </summary>
    void MoBangThi(int vong)
    {
        switch (vong)
        {
            case 0: MoBangCau(); break;
            case 1: MoBangXe(); break;
            case 2: MoBangBr(); break;
            case 3: MoBangLk(); break;
            case 4: MoBangCh(); break;
        }
    }

    void DongBangThi(int vong)
    {
        switch (vong)
        {
            case 0: DongBangCau(); break;
            case 1: DongBangXe(); break;
            case 2: DongBangBr(); break;
            case 3: DongBangLk(); break;
            case 4: DongBangCh(); break;
        }
    }

    void DongBangThiTatCa()
    {
        for (int j = 0; j < 5; j++) DongBangThi(j);
    }

    /// <summary>Vẽ lại đúng bảng vòng đang mở (xem lại kết quả, lưới vừa ăn mừng).</summary>
    void VeLaiBangThi(int vong)
    {
        switch (vong)
        {
            // Only boards already open are redrawn; round 0 has no separate draw method, so
            // MoBangCau is called again to rebuild it.
            case 0: if (bangCau != null) MoBangCau(); break;
            case 1: if (bangXe != null) VeBangXe(); break;
            case 2: if (bangBr != null) VeBangBr(); break;
            case 3: if (bangLk != null) VeBangLk(); break;
            case 4: if (bangCh != null) VeBangCh(); break;
        }
    }

    /// <summary>Gắn đồng hồ đếm ngược của vòng thi lên bảng.</summary>
    void GanDongHoThi(RectTransform b)
    {
        // The clock sits at the board's top-left; raycastTarget is turned off so the label never
        // swallows clicks on controls beneath it.
        chuDongHoThi = GiaoDienChung.Chu(b, "DongHoThi", "", new Vector2(-560f, 392f), new Vector2(320f, 44f), 30f, GiaoDienChung.VANG, TextAlignmentOptions.Left, true);
        chuDongHoThi.raycastTarget = false;
        thiGiayHien = -1;
        CapNhatDongHoThi();
    }

    // Vòng thi đang mở.
    bool Thi(int vong) => thiVong == vong && TD != null && TD.nv == 40 && TD.buoc == 1;
    /// <summary>
    /// Returns 0 when there is no progress, the quest is not 40, or the index has no stored seed.
    /// </summary>
    static int SeedThi(int vong) => TD != null && TD.nv == 40 && TD.thiSeed != null && vong >= 0 && vong < TD.thiSeed.Count ? TD.thiSeed[vong] : 0;

    /// <summary>
    /// Round results: 0 not finished, 1 passed, 2 failed; a missing list or out-of-range index
    /// reads as 0.
    /// </summary>
    static int KqThi(NvChinhTienDo td, int vong) => td != null && td.thiKq != null && vong >= 0 && vong < td.thiKq.Count ? td.thiKq[vong] : 0;
    /// <summary>
    /// A round is in progress when it has no result yet but a positive start stamp; a missing or
    /// short start list means not started.
    /// </summary>
    static bool DangThiVong(NvChinhTienDo td, int vong) => KqThi(td, vong) == 0 && td.thiBatDau != null && vong < td.thiBatDau.Count && td.thiBatDau[vong] > 0;
    /// <summary>
    /// Counts how many of the five rounds hold result kq, e.g. DemThi(td, 1) is the number passed.
    /// </summary>
    static int DemThi(NvChinhTienDo td, int kq) { int n = 0; for (int j = 0; j < 5; j++) if (KqThi(td, j) == kq) n++; return n; }

    /// <summary>Số vòng phải đỗ để đỗ cả kỳ — lấy từ Admin, nên đổi luật thì đổi ở đó.</summary>
    static int SoVongDo => Mathf.Clamp(NhiemVuChinhConfig.Lay().soVongDoNv40, 1, 5);
    /// <summary>Giây mỗi vòng, đổi thành phút hiện cho người chơi.</summary>
    static int PhutMoiVong => Mathf.Max(1, NhiemVuChinhConfig.Lay().giayMoiVongNv40 / 60);

    /// <summary>
    /// Simulations left in the exam: configured limit minus those used this round, never below 0
    /// (limit 3, used 5 gives 0).
    /// </summary>
    int ConMoPhongCh() => Mathf.Max(0, NhiemVuChinhConfig.Lay().soLanMoPhongNv40 - moPhongThiCh);
    /// <summary>Tên vòng đang thi — cùng một chỗ cho bài kiểm và kết quả để khỏi chênh chữ.</summary>
    static string TieuDeThi(int vong) => L.F("Phòng Thi · Vòng {0} · {1}", vong + 1, L.T(NhiemVu40DuLieu.VONG[vong]));
    /// <summary>Cách tính xong kỳ, dùng ở phòng thi, bảng Nhiệm Vụ và Hướng Dẫn để nói một thứ.</summary>
    static string LuatThi() => L.F("5 vòng · mỗi vòng {0} phút · mỗi vòng nộp MỘT lần · đỗ {1}/5 vòng là đỗ · trượt {2} vòng là hỏng kỳ thi, chờ 24 giờ, đề mới hết.",
        PhutMoiVong, SoVongDo, 5 - SoVongDo + 1);
    /// <summary>Dòng phụ nói vòng này khó kiểu gì. Dòng của vòng cuối có số lượt thật đi từ cấu hình, nên không dùng khóa tĩnh.</summary>
    static string KhacVong(int k) => k == 4 ? L.F(NhiemVu40DuLieu.KHAC[4], NhiemVuChinhConfig.Lay().soLanMoPhongNv40) : L.T(NhiemVu40DuLieu.KHAC[k]);
    /// <summary>Bảng Nhiệm Vụ gộp kỳ thi: mỗi vòng một dòng riêng, vào thi ngay từ vòng chưa xong.</summary>
    void VeChiTiet40(RectTransform p)
    {
        var td = TD;
        // xong comes from the quest status check, while choMo requires being on step 1 of quest
        // 40; the two are tested separately.
        bool xong = TinhTrang(40) == NpcQuestIcon.DA_XONG;
        bool choMo = td.nv == 40 && td.buoc == 1;
        GiaoDienChung.Chu(p, "Ten", L.T("Kỳ Thi Trạng Nguyên"), new Vector2(0, 320), new Vector2(1040, 50), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        // Headline picks, in order: finished, quest 39 not done, step 0 (go see the chief),
        // otherwise the pass requirement.
        string muc = xong ? L.T("Đã đỗ Trạng Nguyên! Cả làng mở tiệc mừng ba ngày ba đêm.")
            : td.nv < 40 ? L.T("Xong nhiệm vụ 39 để mở.")
            : td.buoc == 0 ? L.T("Về gặp TRƯỞNG LÀNG, ông có chuyện lớn muốn bàn.")
            : L.F("Thi đủ năm vòng ở phòng thi bên dưới, đỗ {0}/5 vòng là đỗ Trạng Nguyên.", SoVongDo);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)),
            "Chu", muc, Vector2.zero, new Vector2(1000, 90), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        if (choMo)
        {
            // While a retry wait is pending, the rows are replaced by the remaining time and, if
            // any, the number of failed exams.
            string cho = ConLaiGio(td.thiHen);
            if (cho.Length > 0)
                GiaoDienChung.Chu(GiaoDienChung.Khung(p, "Cho", new Vector2(0, 70), new Vector2(1040, 140)),
                    "Chu", L.F("Kỳ thi sau còn {0} nữa mới mở (tính từ lúc hỏng).", cho) + (td.thiLanTruot > 0 ? "\n" + L.F("Đã hỏng {0} kỳ thi.", td.thiLanTruot) : ""),
                    Vector2.zero, new Vector2(1000, 120), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center);
            else
            {
                GiaoDienChung.Chu(p, "TongKet", L.F("Đỗ {0} · Trượt {1} · cần đỗ {2}/5 vòng · trượt {3} vòng là hỏng kỳ thi",
                    DemThi(td, 1), DemThi(td, 2), SoVongDo, 5 - SoVongDo + 1), new Vector2(0, 160), new Vector2(1040, 32), 21f, GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
                int mo = -1;
                // mo ends as the highest-index round in progress, or −1 when none is running.
                for (int v = 0; v < 5; v++) if (DangThiVong(td, v)) mo = v;
                for (int v = 0; v < 5; v++)
                {
                    // vv copies the loop variable so each button's lambda keeps its own round;
                    // capturing v would give every button the final value.
                    int vv = v, kq = KqThi(td, v);
                    bool dang = v == mo;
                    // Rows step down 74 units from y = 100: round 0 at 100, round 4 at −196.
                    var hang = GiaoDienChung.Khung(p, "Vong" + v, new Vector2(0, 100f - v * 74f), new Vector2(1040, 66));
                    GiaoDienChung.Chu(hang, "Ten", L.F("Vòng {0} · {1}", v + 1, L.T(NhiemVu40DuLieu.VONG[v])), new Vector2(-250, 12), new Vector2(500, 30), 22f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
                    var ngan = GiaoDienChung.Chu(hang, "Khac", KhacVong(v), new Vector2(-250, -16), new Vector2(500, 26), 15f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
                    ngan.enableAutoSizing = true; ngan.fontSizeMin = 10f; ngan.fontSizeMax = 15f;
                    string trangThai = kq == 1 ? L.T("ĐỖ") : kq == 2 ? L.T("Trượt") : dang ? L.T("Đang thi") : L.T("Chưa thi");
                    GiaoDienChung.Chu(hang, "TT", trangThai, new Vector2(170, 0), new Vector2(200, 40), 24f,
                        kq == 1 ? TcUi.XANH : kq == 2 ? TcUi.RUBY : dang ? GiaoDienChung.VANG : TcUi.MO, TextAlignmentOptions.Center, true);
                    // Only unfinished rounds get a button; passed or failed rows show just their
                    // status.
                    if (kq == 0)
                    {
                        var nut = GiaoDienChung.NutVang(hang, "Vao", dang ? L.T("Làm tiếp") : L.T("Vào thi"), new Vector2(410, 0), new Vector2(190, 54), 22f, out var chu);
                        chu.enableAutoSizing = true; chu.fontSizeMin = 13f; chu.fontSizeMax = 22f;
                        // While one round is running, only its own button stays clickable, so a
                        // second round cannot be started alongside it.
                        nut.interactable = mo < 0 || dang;
                        nut.onClick.AddListener(() => VaoThi(vv, chu));
                    }
                }
                if (goi != null && goi.laAdmin)
                    GiaoDienChung.Chu(p, "Admin", "<color=#E0607A>[Admin] Đề: " + string.Join(", ", td.thiSeed) + "</color>",
                        new Vector2(0, -245), new Vector2(1040, 26), 15f, GiaoDienChung.KEM, TextAlignmentOptions.Center);
            }
        }
        var meo = GiaoDienChung.Chu(p, "Meo", LuatThi() + "\n"
            + L.T("Mẹo: vòng nào chắc tay thì làm trước. Hết giờ máy tự nộp bài đang làm dở, nên cứ điền đáp án sớm rồi kiểm lại sau."),
            new Vector2(0, -305), new Vector2(1040, 76), 18f, TcUi.MO, TextAlignmentOptions.TopLeft);
        meo.enableAutoSizing = true; meo.fontSizeMin = 12f; meo.fontSizeMax = 18f;
    }

    /// <summary>Vòng chưa thi: bấm lần đầu chỉ hỏi xác nhận, bấm lần nữa trong 3 giây mới vào thi. Đồng hồ khởi động là không dừng, đóng bảng hay thoát game cũng vẫn chạy.</summary>
    void VaoThi(int vong, TextMeshProUGUI chuNut)
    {
        var td = TD;
        if (PlayerStats.Instance == null || td == null) return;
        // A round already in progress goes straight to the server; otherwise the first tap, a tap
        // on another round, or a tap more than 3 s later only arms confirmation. Example: tap at
        // 10 s arms it, tap at 12 s enters, tap at 14 s re-arms.
        if (!DangThiVong(td, vong) && (thiXacNhanVaoVong != vong || Time.unscaledTime - thiXacNhanVaoLuc > 3f))
        {
            // unscaledTime is used so the 3-second window is not affected by time scale.
            thiXacNhanVaoVong = vong; thiXacNhanVaoLuc = Time.unscaledTime;
            if (chuNut != null) chuNut.text = L.T("Bấm lần nữa");
            GameNotice.Show(L.F("Bấm lần nữa để vào thi vòng {0}. Đồng hồ {1} phút chạy ngay, đóng bảng cũng không dừng.", vong + 1, PhutMoiVong), GameNotice.Kind.Info);
            return;
        }
        // The pending round is cleared before the command, so the next entry again needs two taps.
        thiXacNhanVaoVong = -1;
        PlayerStats.Instance.CmdNvThiVao(vong);
    }

    /// <summary>Vẽ bảng truy lửa: lưới ô, sổ gió, chọn giờ, mô phỏng rồi báo Quản Lý Đất (trong phòng thi thì nộp bài).</summary>
    void VeBangCh()
    {
        if (ruotCh == null || deCh == null) return;
        // The board is rebuilt from scratch each call; children are destroyed from the last index
        // down.
        for (int j = ruotCh.childCount - 1; j >= 0; j--) Destroy(ruotCh.GetChild(j).gameObject);
        var de = deCh;
        bool thi = Thi(4);
        // Comparison colours need a finished simulation with a stored comparison and are never
        // used in the exam, so the exam board gives no right/wrong hints.
        bool soSanh = !thi && simCh != null && !chayCh && ssCh != null;
        var dong = GiaoDienChung.Khung(ruotCh, "Dong", TAM_CH, new Vector2(672, 510));
        for (int n = 0; n < de.o.Length; n++)
        {
            var vt = ViTriOCh(n);
            int loai = de.o[n];
            // Cell type picks the tile colour; only type 0 cells get a button below and can be
            // chosen as the fire origin.
            Color mau = loai == 2 ? new Color(0.66f, 0.58f, 0.46f, 1f)
                : loai == 1 ? new Color(0.33f, 0.55f, 0.8f, 1f)
                : new Color(0.74f, 0.7f, 0.38f, 1f);
            var o = GiaoDienChung.Anh(dong, "O" + n, vt, new Vector2(52, 52), null, mau, false);
            // MucChay turns the real burn data into a burn level; level 0 draws no overlay.
            int muc = NhiemVu39De.MucChay(de.chay[n]);
            if (muc > 0)
                GiaoDienChung.Anh(o.transform, "Chay", Vector2.zero, new Vector2(52, 52), null, MauMucChay(muc), false).raycastTarget = false;
            if (loai == 0)
            {
                o.raycastTarget = true;
                int oo = n;
                o.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    // Choosing an origin is blocked while a simulation runs or a report awaits the
                    // server; a new origin discards the old simulation and comparison.
                    if (chayCh || choCh) return;
                    oCh = oo; simCh = null; ssCh = null;
                    VeBangCh();
                });
            }
            // simCh holds the hour fire reaches each cell (negative means never); while running,
            // only cells reached by gioHienCh are drawn, so the spread appears hour by hour.
            if (simCh != null && simCh[n] >= 0 && (!chayCh || simCh[n] <= gioHienCh))
            {
                // In comparison mode a simulated flame on a cell that never really burned is drawn
                // red (extra).
                bool thua = soSanh && de.chay[n] < 0;
                GiaoDienChung.Anh(o.transform, "Lua", Vector2.zero, new Vector2(28.08f, 28.08f), HinhTron(),
                    thua ? new Color(1f, 0.15f, 0.12f, 0.95f) : new Color(1f, 0.62f, 0.15f, 0.85f), false).raycastTarget = false;
            }
            // Yellow marks cells that really burned but the simulation never reached (missing).
            if (soSanh && de.chay[n] >= 0 && simCh[n] < 0)
                GiaoDienChung.Anh(o.transform, "Thieu", Vector2.zero, new Vector2(28.08f, 28.08f), HinhTron(),
                    new Color(1f, 0.92f, 0.25f, 0.95f), false).raycastTarget = false;
        }
        if (oCh >= 0)
        {
            var goc = GiaoDienChung.Anh(dong, "Goc", ViTriOCh(oCh), new Vector2(46, 46), HinhTron(), new Color(0.95f, 0.2f, 0.1f, 1f), false);
            goc.raycastTarget = false;
            GiaoDienChung.Chu(goc.transform, "Chu", L.T("Lửa"), Vector2.zero, new Vector2(O_CH, 24), 15f, Color.white, TextAlignmentOptions.Center, true).raycastTarget = false;
        }
        float nua = 243f;
        // The compass labels sit 26 units beyond the 243-unit half-height of the grid, above and
        // below it.
        GiaoDienChung.Chu(ruotCh, "Bac", L.T("Phía Bắc"), TAM_CH + new Vector2(0, nua + 26f), new Vector2(200, 26), 17f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(ruotCh, "Nam", L.T("Phía Nam"), TAM_CH + new Vector2(0, -nua - 26f), new Vector2(200, 26), 17f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        if (chayCh)
            GiaoDienChung.Chu(ruotCh, "GioMo", L.F("Mô phỏng: {0}", NhiemVu39De.Gio(gioHienCh)), TAM_CH + new Vector2(0, -nua - 60f), new Vector2(400, 34), 24f, GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
        var luat = GiaoDienChung.Chu(ruotCh, "Luat", L.T("Mỗi giờ lửa bén sang 4 ô bên cạnh · THEO CHIỀU GIÓ lan 2 ô · ruộng nước và đường đất không cháy · gió đổi hướng lúc nửa đêm · vệt cháy vẽ lúc 05:00 sáng."),
            new Vector2(TAM_CH.x, -360), new Vector2(760, 50), 15f, TcUi.MO, TextAlignmentOptions.Center, false);
        luat.enableAutoSizing = true; luat.fontSizeMin = 11f; luat.fontSizeMax = 15f;

        var phai = GiaoDienChung.Khung(ruotCh, "Phai", new Vector2(520, -10), new Vector2(420, 760));
        // Wind directions index TEN_HUONG with the puzzle's before-midnight and after-midnight
        // values.
        string soGio = L.F("Sổ gió: trước nửa đêm gió thổi về phía {0}; từ nửa đêm thổi về phía {1}.",
            L.T(NhiemVu39De.TEN_HUONG[de.gioTruoc]), L.T(NhiemVu39De.TEN_HUONG[de.gioSau]));
        var chuGio = GiaoDienChung.Chu(phai, "Gio", soGio, new Vector2(0, 320), new Vector2(390, 70), 19f, GiaoDienChung.VANG, TextAlignmentOptions.TopLeft, true);
        chuGio.enableAutoSizing = true; chuGio.fontSizeMin = 13f; chuGio.fontSizeMax = 19f;
        string[] chuMau = { L.T("Cháy lâu (từ 5 giờ trở lên)"), L.T("Cháy vừa (3–4 giờ)"), L.T("Mới bén (1–2 giờ)") };
        for (int v = 0; v < 3; v++)
        {
            float y = 250f - v * 32f;
            // Swatches run from level 3 down to 1 (3 − v), matching the long, medium and new burn
            // labels in chuMau.
            GiaoDienChung.Anh(phai, "Mau" + v, new Vector2(-175, y), new Vector2(26, 26), null, MauMucChay(3 - v), false);
            GiaoDienChung.Chu(phai, "ChuMau" + v, chuMau[v], new Vector2(20, y), new Vector2(350, 28), 16f, GiaoDienChung.KEM, TextAlignmentOptions.Left, false);
        }
        GiaoDienChung.Anh(phai, "MauThua", new Vector2(-175, 154), new Vector2(24, 24), HinhTron(), new Color(1f, 0.15f, 0.12f, 1f), false);
        GiaoDienChung.Chu(phai, "ChuThua", L.T("Mô phỏng cháy mà thật không cháy (thừa)"), new Vector2(20, 154), new Vector2(350, 28), 15f, GiaoDienChung.KEM, TextAlignmentOptions.Left, false);
        GiaoDienChung.Anh(phai, "MauThieu", new Vector2(-175, 122), new Vector2(24, 24), HinhTron(), new Color(1f, 0.92f, 0.25f, 1f), false);
        GiaoDienChung.Chu(phai, "ChuThieu", L.T("Thật cháy mà mô phỏng không tới (thiếu)"), new Vector2(20, 122), new Vector2(350, 28), 15f, GiaoDienChung.KEM, TextAlignmentOptions.Left, false);
        GiaoDienChung.Chu(phai, "GioBD", L.T("Giờ lửa bắt đầu:"), new Vector2(0, 76), new Vector2(390, 28), 19f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);

        TextMeshProUGUI chuNut;
        // Eight start hours, four per row: x values 0–3 sit at −150, −50, 50, 150 on y = 36, and
        // 4–7 repeat them on y = −18.
        for (int x = 0; x <= 7; x++)
        {
            int gio = x;
            GiaoDienChung.NutVang(phai, "Gio" + x, (x == gioCh ? ">" : "") + NhiemVu39De.Gio(x),
                new Vector2(-150f + x % 4 * 100f, 36f - x / 4 * 54f), new Vector2(94, 48), 17f, out chuNut).onClick.AddListener(() =>
            {
                if (chayCh || choCh) return;
                // Changing the hour, like changing the origin, drops any simulation and comparison
                // so stale results are never shown.
                gioCh = gio; simCh = null; ssCh = null;
                VeBangCh();
            });
        }

        string bao;
        Color mauBao = GiaoDienChung.KEM;
        // Status priority: no origin, simulation running, no comparison yet, exact match,
        // otherwise counts of matched, extra and missing cells.
        if (oCh < 0) bao = L.T("Chạm một ô cỏ để chọn chỗ lửa bắt đầu, chọn giờ, rồi bấm \"Mô phỏng\".");
        else if (chayCh) bao = L.T("Lửa đang lan...");
        else if (ssCh == null) bao = L.F("Lửa bắt đầu ở ô đã chọn lúc {0}. Bấm \"Mô phỏng\".", NhiemVu39De.Gio(gioCh));
        else if (ssCh.Dung) { bao = L.T("Khớp hoàn toàn! Bấm \"Báo Quản Lý Đất\"."); mauBao = TcUi.XANH; }
        else bao = L.F("Khớp {0}/{1} ô · thừa {2} ô · thiếu {3} ô.", ssCh.khop, de.SoOChay, ssCh.thua, ssCh.thieu);
        // In the exam the status is replaced once the simulation stops, hiding the comparison and
        // showing only the simulations left.
        if (thi && !chayCh)
        {
            bao = L.T("PHÒNG THI: bảng không báo đúng sai. Tự kiểm thật kỹ rồi bấm \"Nộp bài\", mỗi vòng chỉ nộp được một lần.") + "\n" + L.F("Còn {0} lần mô phỏng.", ConMoPhongCh());
            mauBao = GiaoDienChung.VANG;
        }
        var chuBao = GiaoDienChung.Chu(phai, "Bao", bao, new Vector2(0, -100), new Vector2(390, 90), 20f, mauBao, TextAlignmentOptions.Center, true);
        chuBao.enableAutoSizing = true; chuBao.fontSizeMin = 13f; chuBao.fontSizeMax = 20f;

        var moPhong = GiaoDienChung.NutVang(phai, "MoPhong", chayCh ? "..." : L.T("Mô phỏng"), new Vector2(0, -190), new Vector2(300, 62), 24f, out chuNut);
        // In the exam the button also needs a simulation left; the click handler checks again
        // before spending one.
        moPhong.interactable = oCh >= 0 && !chayCh && !choCh && (!thi || ConMoPhongCh() > 0);
        moPhong.onClick.AddListener(() =>
        {
            if (oCh < 0 || chayCh || choCh) return;
            if (Thi(4))
            {
                if (ConMoPhongCh() <= 0) return;
                // The exam counter is raised before simulating, so each start spends one use
                // whether or not it is watched to the end.
                moPhongThiCh++;
            }
            simCh = NhiemVu39De.Lan(deCh, oCh, gioCh);
            ssCh = null;
            tCh = 0f;
            // Playback starts at the chosen start hour with elapsed time 0, and chayCh keeps other
            // controls locked until it ends.
            gioHienCh = gioCh;
            chayCh = true;
            VeBangCh();
        });

        var nutBao = GiaoDienChung.NutVang(phai, "Bao2", choCh ? "..." : L.T("Báo Quản Lý Đất"), new Vector2(0, -268), new Vector2(300, 66), 24f, out chuNut);
        // Reporting needs an exact match and no report already waiting.
        nutBao.interactable = ssCh != null && ssCh.Dung && !choCh;
        nutBao.onClick.AddListener(() =>
        {
            if (choCh || ssCh == null || !ssCh.Dung || PlayerStats.Instance == null) return;
            // choCh is set before the command so repeat taps do nothing until the server answers
            // or MoKhoaCh times out.
            choCh = true;
            PlayerStats.Instance.CmdNvTruyLua(oCh, gioCh);
            VeBangCh();
            StartCoroutine(MoKhoaCh());
        });

        if (goi != null && goi.laAdmin)
            GiaoDienChung.NutVang(phai, "AdminDien", "[Admin] Điền đáp án", new Vector2(0, -340), new Vector2(300, 44), 16f, out chuNut).onClick.AddListener(() =>
            {
                if (chayCh || choCh) return;
                // Admin-only shortcut: copies the puzzle's true origin and start hour, then clears
                // results so a fresh simulation is needed.
                oCh = deCh.goc;
                gioCh = deCh.batDau;
                simCh = null; ssCh = null;
                VeBangCh();
            });

        if (thi)
        {
            // In the exam the report button is hidden and the submit button takes its place,
            // enabled once an origin is chosen and no simulation runs.
            nutBao.gameObject.SetActive(false);
            NutNopThi(phai, 4, new Vector2(0, -268), new Vector2(300, 66), oCh >= 0 && !chayCh);
        }
    }

    /// <summary>Máy chủ không trả lời sau 4 giây thì mở khóa nút báo.</summary>
    IEnumerator MoKhoaCh()
    {
        // Uses real time so the 4-second timeout ignores time scale.
        yield return new WaitForSecondsRealtime(4f);
        // If the reply already arrived, KhiCoKetQuaTruyLua has cleared choCh and the timeout does
        // nothing.
        if (!choCh) yield break;
        choCh = false;
        if (bangCh != null) VeBangCh();
    }

    void KhiCoKetQuaTruyLua(bool dung)
    {
        // Clearing the wait flag first re-enables the buttons for either outcome.
        choCh = false;
        if (dung)
        {
            // On success the culprit's name is read from progress and the board is closed before
            // the tune and notice.
            string thuPham = ThuPham39(TD);
            DongBangCh();
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f, null, null, 0);
            GameNotice.Show(L.F("Tìm ra rồi! Lúc đó chỉ có {0} đi ngang chỗ ấy. Về báo Quản Lý Đất.", thuPham), GameNotice.Kind.Good);
            return;
        }
        HopNhac.ChoiLacTong();
        GameNotice.Show(L.T("Quản Lý Đất lắc đầu: chưa khớp đâu, xem lại nhé."), GameNotice.Kind.Warn);
        // On a wrong answer the board is redrawn only if it is still open, bringing back the
        // unlocked buttons.
        if (bangCh != null) VeBangCh();
    }
}
