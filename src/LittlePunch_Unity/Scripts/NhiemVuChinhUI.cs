/*
 * Draws the detail pages for main quests 16 to 21 of a partial MonoBehaviour and picks each page's
 * objective text. Each VeChiTietN method builds labels, frames and rows on the RectTransform it is
 * given, using the GiaoDienChung and TcUi helpers. Each MucTieuN helper chooses the objective line
 * from TinhTrang(n), the current quest number td.nv and its step td.buoc. All pages read the
 * shared progress record TD and the config from NhiemVuChinhConfig.Lay(), and they do not change
 * either. Admin users (goi.laAdmin) also see a line with the hidden answer.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Các trang nhiệm vụ 16-21: thú cưng trốn hộp, lời nhắn giảng hoà, đơn ba chữ ký,
/// tin đồn biến dạng, người gác mất tiếng, mười hai bao hạt.
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    // ============================================================== 16 ---

    void VeChiTiet16(RectTransform p)
    {
        var td = TD;
        var cfg = NhiemVuChinhConfig.Lay();

        GiaoDienChung.Chu(p, "Ten", L.T("Thú Cưng Trốn Hộp"), new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TextAlignmentOptions.Left, true);

        var kho = GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100));
        GiaoDienChung.Chu(kho, "Chu", MucTieu16(td), Vector2.zero, new Vector2(1000, 90), 24, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        var luat = GiaoDienChung.Khung(p, "Luat", new Vector2(0, 20), new Vector2(1040, 280));
        // The box count is twice the configured pair count, so 6 pairs show 12 boxes.
        GiaoDienChung.Chu(luat, "So",
            L.F("{0} chú thú · {1} hộp · {2} lượt mở", cfg.soCapNv16, cfg.soCapNv16 * 2, cfg.soLuotNv16),
            new Vector2(0, 90), new Vector2(1000, 50), 32, GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
        var tenLuat = GiaoDienChung.Chu(luat, "Luat",
            L.T("Mỗi lượt mở hai hộp. Gặp đúng hai con giống nhau thì bắt được cả đôi, khác nhau thì hộp đóng lại. Hết lượt mà chưa bắt đủ thì lũ thú chạy tán loạn, đổi chỗ hết, phải chơi lại từ đầu."),
            new Vector2(0, -30), new Vector2(960, 150), 23, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        // Auto-sizing lets the long rules paragraph shrink from 23 down to 15 points so it stays
        // inside its 960x150 area.
        tenLuat.enableAutoSizing = true; tenLuat.fontSizeMin = 15; tenLuat.fontSizeMax = 23;

        GiaoDienChung.Chu(p, "Meo",
            L.T("Có những chú na ná nhau (cùng loài, khác màu), nhìn cho kỹ màu lông!"),
            new Vector2(0, -200), new Vector2(1040, 40), 21, TcUi.MO, TextAlignmentOptions.Center);
    }

    /// <summary>
    /// Completion is checked first, then the lock (td.nv below 16), and only then the step. Any
    /// nonzero step counts as started, so a finished quest never shows the start hint.
    /// </summary>
    static string MucTieu16(NvChinhTienDo td)
    {
        if (TinhTrang(16) == NpcQuestIcon.DA_XONG) return L.T("Lũ thú cưng đã về chuồng đủ cả!");
        if (td.nv < 16) return L.T("Xong nhiệm vụ 15 để mở.");
        if (td.buoc != 0) return L.T("Đứng cạnh CHUYÊN GIA THÚ CƯNG, bấm \"Bắt đầu\" rồi mở hộp tìm từng cặp thú.");
        return L.T("Đến gặp CHUYÊN GIA THÚ CƯNG ở Thành Phố, lũ thú cưng vừa sổng chuồng.");
    }

    // ============================================================== 17 ---

    static string HoaDau(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

    /// <summary>Thanh giận: màu đi từ vàng sang đỏ theo mức, hợp ngưỡng thì xanh.</summary>
    static void VeThanhGian(Transform cha, string ten, Vector2 tam, string nhan, int gian, int nguong)
    {
        // The label sits 330 px left of the row centre and is right-aligned, so it ends just
        // before the bar frame.
        GiaoDienChung.Chu(cha, ten + "Nhan", nhan, tam + new Vector2(-330, 0), new Vector2(300, 40), 23, GiaoDienChung.KEM, TextAlignmentOptions.Right, true);
        // The frame is 600 px wide. The fill below can be at most 592 px, which leaves a 4 px
        // margin on each side.
        var khung = (RectTransform)GiaoDienChung.Anh(cha, ten + "Khung", tam + new Vector2(140, 0), new Vector2(600, 32), TcUi.The, new Color(0.12f, 0.08f, 0.04f), true).transform;
        // The fill width is 592 × clamp(gian/100), so anger 50 gives 296 px, values over 100 fill
        // fully and negative values give 0. At or below the threshold the fill is green. Above it,
        // the colour blends from yellow to red by gian/100, so anger 80 is mostly red.
        var thanh = GiaoDienChung.Anh(khung, "Thanh", Vector2.zero,
            new Vector2(Mathf.Max(0f, 592f * Mathf.Clamp01(gian / 100f)), 24), TcUi.The,
            gian <= nguong ? TcUi.XANH : Color.Lerp(new Color(0.95f, 0.75f, 0.3f), new Color(0.85f, 0.20f, 0.15f), gian / 100f), true);
        var r = thanh.rectTransform;
        // With anchors and pivot on the left-middle, the fill grows rightward from the frame's
        // left edge instead of spreading from the centre.
        r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f); r.pivot = new Vector2(0f, 0.5f);
        // This 4 px inset matches the 8 px left over by the 592 px maximum width.
        r.anchoredPosition = new Vector2(4, 0);
        GiaoDienChung.Chu(khung, "So", L.F("giận {0}", gian), Vector2.zero, new Vector2(590, 30), 19, Color.white, TextAlignmentOptions.Center, true);
    }

    void VeChiTiet17(RectTransform p)
    {
        var td = TD;
        bool xong = TinhTrang(17) == NpcQuestIcon.DA_XONG;
        // The page counts as in progress only while quest 17 is current and past step 0. The anger
        // bars and log also show once the quest is done.
        bool dangLam = td.nv == 17 && td.buoc != 0;
        var cfg = NhiemVuChinhConfig.Lay();

        GiaoDienChung.Chu(p, "Ten", L.T("Lời Nhắn Giảng Hoà"), new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TextAlignmentOptions.Left, true);

        var kho = GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100));
        GiaoDienChung.Chu(kho, "Chu", MucTieu17(td), Vector2.zero, new Vector2(1000, 90), 24, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        // Thanh giận của hai người
        if ((dangLam || xong) && td.hgGian.Count == 2)
            for (int i = 0; i < 2; i++)
                VeThanhGian(p, "Gian" + i, new Vector2(0, 140 - i * 50), L.T(NhiemVu17DuLieu.TEN_BEN[i]), td.hgGian[i], cfg.nguongHoaNv17);

        // Nhật ký
        var log = GiaoDienChung.Khung(p, "NhatKy", new Vector2(0, -120), new Vector2(1040, 330));
        GiaoDienChung.Chu(log, "Nhan", L.T("Nhật ký đưa lời (gần nhất ở trên)"), new Vector2(0, 140), new Vector2(1000, 36), 22, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        var sb = new System.Text.StringBuilder();
        // hgLog is a flat list of triples (side, way of speaking, anger change), read newest
        // first. Count/3 drops an incomplete trailing triple, so a count of 7 reads triples 1 and
        // 0 and ignores the last element. The in-progress/done test sits in the loop condition, so
        // otherwise nothing is appended.
        for (int i = td.hgLog.Count / 3 - 1; i >= 0 && (dangLam || xong); i--)
        {
            int ben = td.hgLog[i * 3], cach = td.hgLog[i * 3 + 1], duoc = td.hgLog[i * 3 + 2];
            // Entries whose side falls outside 0..1 or whose way falls outside 0..2 are skipped
            // before they can index TEN_BEN or CACH.
            if (ben < 0 || ben > 1 || cach < 0 || cach > 2) continue;
            // Positive changes get an explicit "+". Negative values already carry "-" and zero
            // prints as "0".
            sb.Append(L.F("{0} nghe \"{1}\" → giận {2}", L.T(NhiemVu17DuLieu.TEN_BEN[ben]), L.T(NhiemVu17DuLieu.CACH[cach]),
                duoc > 0 ? "+" + duoc : duoc.ToString())).Append('\n');
        }
        // The placeholder appears whenever nothing was appended, including when the quest is
        // neither in progress nor done.
        var ds = GiaoDienChung.Chu(log, "DS", sb.Length > 0 ? sb.ToString() : L.T("Chưa đưa lời lần nào."), new Vector2(0, -25), new Vector2(1000, 270), 21, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        ds.enableAutoSizing = true; ds.fontSizeMin = 13; ds.fontSizeMax = 21;

        // The failure count only shows while the quest is in progress.
        if (dangLam && td.hgLanVo > 0)
            GiaoDienChung.Chu(p, "Vo", L.F("Đã cạch mặt {0} lần (tính hai người không đổi).", td.hgLanVo),
                new Vector2(0, -310), new Vector2(1040, 30), 19, TcUi.RUBY, TextAlignmentOptions.Left);

        // The two hgTinh values index TINH, first for Bà Tuyết and then for Lão Ngư, so both
        // entries must exist.
        if (goi.laAdmin && td.hgTinh.Count == 2)
            GiaoDienChung.Chu(p, "DapAn", "[Admin] Bà Tuyết: " + NhiemVu17DuLieu.TINH[td.hgTinh[0]] + " · Lão Ngư: " + NhiemVu17DuLieu.TINH[td.hgTinh[1]],
                new Vector2(0, -335), new Vector2(1040, 26), 16, TcUi.RUBY, TextAlignmentOptions.Left);
    }

    static string MucTieu17(NvChinhTienDo td)
    {
        if (TinhTrang(17) == NpcQuestIcon.DA_XONG) return L.T("Bà Tuyết và Lão Ngư đã làm lành!");
        if (td.nv < 17) return L.T("Xong nhiệm vụ 16 để mở.");
        switch (td.buoc)
        {
            case 0: return L.T("Đến gặp CÔ HOA MÙA XUÂN ở Thành Phố, cô đang rầu rĩ chuyện hàng xóm.");
            case 2: return L.T("Hai người đã làm lành! Về báo CÔ HOA MÙA XUÂN.");
            default:
                // hgCam holds the index (0 or 1) of the side whose message is being carried, and 1
                // - hgCam names the other side. A negative value means no message is held.
                if (td.hgCam >= 0)
                    return L.F("Đang cầm lời nhắn của {0}. Mang sang cho {1}, chọn cách nói cho khéo.",
                        L.T(NhiemVu17DuLieu.TEN_BEN[td.hgCam]).ToUpper(), L.T(NhiemVu17DuLieu.TEN_BEN[1 - td.hgCam]).ToUpper());
                return L.T("Hỏi chuyện BÀ TUYẾT hoặc LÃO NGƯ (Thành Phố) để nhận lời nhắn, rồi mang sang bên kia và chọn cách nói lại.");
        }
    }

    // ============================================================== 18 ---

    void VeChiTiet18(RectTransform p)
    {
        var td = TD;
        bool xong = TinhTrang(18) == NpcQuestIcon.DA_XONG;
        var cfg = NhiemVuChinhConfig.Lay();

        GiaoDienChung.Chu(p, "Ten", L.T("Lá Đơn Ba Chữ Ký"), new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TextAlignmentOptions.Left, true);

        var kho = GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100));
        GiaoDienChung.Chu(kho, "Chu", MucTieu18(td), Vector2.zero, new Vector2(1000, 90), 24, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        for (int i = 0; i < 3; i++)
        {
            // && binds tighter than ||, so a slot counts as signed when i < kyTen.Count and quest
            // 18 is either current or done. That bound makes kyTen[i] below safe to read.
            bool da = td.nv == 18 && i < td.kyTen.Count || xong && i < td.kyTen.Count;
            var ky = GiaoDienChung.Khung(p, "Ky" + i, new Vector2(0, 120 - i * 76), new Vector2(1040, 66));
            GiaoDienChung.Chu(ky, "So", (i + 1).ToString(), new Vector2(-480, 0), new Vector2(50, 50), 28, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            // Filled slots show the signer's name. Empty slots show a dimmed placeholder.
            GiaoDienChung.Chu(ky, "Ten", da ? td.kyTen[i] : L.T("(chưa có chữ ký)"),
                new Vector2(-160, 0), new Vector2(560, 50), 25, da ? GiaoDienChung.KEM : TcUi.MO, TextAlignmentOptions.Left, true);
            // The coin amount is shown only if kyXu also has an entry for this slot, because it is
            // a separate list.
            if (da && i < td.kyXu.Count)
                GiaoDienChung.Chu(ky, "Xu", L.F("góp {0} xu", td.kyXu[i].ToString("N0")), new Vector2(380, 0), new Vector2(260, 50), 22, GiaoDienChung.VANG, TextAlignmentOptions.Right);
        }

        var sb = new System.Text.StringBuilder();
        // Joins the configured coin amounts with separators and group digits, e.g. 100, 500 and
        // 2000 become "100  ·  500  ·  2,000". A null array leaves the text empty.
        if (cfg.mucXuKyNv18 != null) for (int i = 0; i < cfg.mucXuKyNv18.Length; i++)
            { if (i > 0) sb.Append("  ·  "); sb.Append(cfg.mucXuKyNv18[i].ToString("N0")); }
        // The second value is the minimum from NhiemVu18DuLieu.MucThap, and the third is the daily
        // signing limit.
        var meo = GiaoDienChung.Chu(p, "Meo",
            L.F("Người ký không được gì, còn phải góp xu ngẫu nhiên: {0} xu (số to hiếm hơn). Ai không đủ tiền cho mức trúng thì chỉ mất mức cao nhất họ trả nổi, nhưng phải có ít nhất {1} xu mới ký được. Mỗi người một ngày ký tối đa {2} lá đơn.",
                sb.ToString(), NhiemVu18DuLieu.MucThap(cfg).ToString("N0"), cfg.soLanKyMoiNgayNv18),
            new Vector2(0, -195), new Vector2(1040, 130), 21, TcUi.MO, TextAlignmentOptions.TopLeft);
        meo.enableAutoSizing = true; meo.fontSizeMin = 14; meo.fontSizeMax = 21;
    }

    static string MucTieu18(NvChinhTienDo td)
    {
        if (TinhTrang(18) == NpcQuestIcon.DA_XONG) return L.T("Lá đơn đã gửi lên, cầu mới sắp có!");
        if (td.nv < 18) return L.T("Xong nhiệm vụ 17 để mở.");
        switch (td.buoc)
        {
            case 0: return L.T("Đến gặp CÁN BỘ BẦU CỬ ở Làng, ông đang lo một lá đơn cho cả làng.");
            case 2: return L.T("Đủ 3 chữ ký! Mang đơn về cho CÁN BỘ BẦU CỬ ở Làng.");
            // Steps other than 0 and 2 show the signature count out of 3.
            default: return L.F("Xin chữ ký của 3 NGƯỜI CHƠI khác: đứng gần ai thì bấm \"Xin chữ ký\" dưới chân họ · đã có {0}/3.", td.kyTen.Count);
        }
    }

    // ============================================================== 19 ---

    void VeChiTiet19(RectTransform p)
    {
        var td = TD;
        bool xong = TinhTrang(19) == NpcQuestIcon.DA_XONG;
        // Unlike quests 16 and 17, this page counts as in progress only at step exactly 1.
        bool dangLam = td.nv == 19 && td.buoc == 1;

        GiaoDienChung.Chu(p, "Ten", L.T("Tin Đồn Biến Dạng"), new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TextAlignmentOptions.Left, true);

        var kho = GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100));
        GiaoDienChung.Chu(kho, "Chu", MucTieu19(td), Vector2.zero, new Vector2(1000, 90), 24, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        // Every later Hang call adds a row to this scroll content in call order, so the order of
        // the code sets the order on screen.
        var cuon = TcUi.Cuon(GiaoDienChung.Khung(p, "So", new Vector2(0, -95), new Vector2(1040, 520)), "Cuon", Vector2.zero, new Vector2(1020, 500), 6, out _);
        if (dangLam || xong)
        {
            // The rumour passes through four tellers. Index mucDich - 1 = 3 is the version the
            // chef heard, which is pinned at the top of the list.
            int mucDich = 4;
            // Thẻ mục đích luôn ở trên đầu, xong hay chưa
            string mucDichChu = NhiemVu19DuLieu.CauChuyen(td.tdAi, td.tdBan, mucDich - 1);
            if (mucDichChu != null)
            {
                var nhanMucDich = TcUi.ChuHang(TcUi.Hang(cuon, "Bep", 56, 8), L.T("Bếp Trưởng nghe được:") + "  \"" + mucDichChu + "\"", 22, GiaoDienChung.VANG, -1f, 1f, TextAlignmentOptions.Left, true);
                nhanMucDich.enableAutoSizing = true; nhanMucDich.fontSizeMin = 14; nhanMucDich.fontSizeMax = 22;
            }
            // Rows run from the last teller back to index 0, the eyewitness. The walk stops at the
            // first index that has no recorded person or a negative one, so the chain is only
            // shown as far as it is known.
            for (int i = mucDich - 1; i >= 0; i--)
            {
                int nguoi = i < td.tdNguoi.Count ? td.tdNguoi[i] : -1;
                if (nguoi < 0) break;
                string ten = L.T(NhiemVu19DuLieu.NGUOI[nguoi].ten);
                // A teller counts as asked once their code is in td.nghe, and every teller counts
                // as asked once the quest is done. Asked rows get 96 px for the story and chatter,
                // unasked ones 44 px.
                bool daHoi = td.nghe.Contains(NhiemVu19DuLieu.NGUOI[nguoi].ma) || xong;
                var cell = TcUi.Hang(cuon, "Nguoi" + i, daHoi ? 96 : 44, 8);
                string noi;
                if (!daHoi) noi = ten + "  ·  " + L.T("chưa hỏi");
                else
                {
                    // The eyewitness has no source. Every other teller names the previous person
                    // in the chain, with a generic fallback when that entry is missing or
                    // negative.
                    string nguon = i == 0 ? L.T("tận mắt trông thấy") : (i - 1 < td.tdNguoi.Count && td.tdNguoi[i - 1] >= 0 ? L.F("nghe {0} kể", L.T(NhiemVu19DuLieu.NGUOI[td.tdNguoi[i - 1]].ten)) : L.T("nghe người khác kể"));
                    // Side chatter is added only when tdChuyen has an entry for this teller and
                    // ChuyenVat returns text. A null result adds no italic line.
                    string lech = i < td.tdChuyen.Count ? NhiemVu19DuLieu.ChuyenVat(td.tdChuyen[i]) : null;
                    noi = "<b>" + ten + "</b> (" + nguon + "): \"" + NhiemVu19DuLieu.CauChuyen(td.tdAi, td.tdBan, i) + "\""
                        + (lech != null ? "\n<i>" + L.T("Chuyện vặt:") + " " + L.T(lech) + "</i>" : "");
                }
                // Unasked rows are shown in the ruby colour so they stand out from the asked ones.
                var chu = TcUi.ChuHang(cell, noi, 20, daHoi ? GiaoDienChung.KEM : TcUi.RUBY, -1f, 1f, TextAlignmentOptions.Left);
                chu.enableAutoSizing = true; chu.fontSizeMin = 13; chu.fontSizeMax = 20;
            }
        }

        // The list of storytelling habits is shown in every state, below any chain rows.
        var tatTieuDe = TcUi.Hang(cuon, "TatTieuDe", 40, 8);
        TcUi.ChuHang(tatTieuDe, L.T("Các tật kể chuyện trong làng (mỗi người một tật, không ai trùng ai):"), 21,
            GiaoDienChung.TD, -1f, 1f, TextAlignmentOptions.Left, true);
        foreach (string tat in NhiemVu19DuLieu.TAT)
        {
            var nhanTat = TcUi.ChuHang(TcUi.Hang(cuon, "Tat", 34, 8), "•  " + L.T(tat), 19,
                TcUi.MO, -1f, 1f, TextAlignmentOptions.Left);
            nhanTat.enableAutoSizing = true; nhanTat.fontSizeMin = 12; nhanTat.fontSizeMax = 19;
        }

        // The admin answer rebuilds the original story from the four tdGoc values, so it needs
        // exactly four entries.
        if (goi.laAdmin && td.tdGoc.Count == 4)
            GiaoDienChung.Chu(p, "DapAn", "[Admin] " + NhiemVu19DuLieu.CauChuyen(td.tdAi, td.tdGoc[0], td.tdGoc[1], td.tdGoc[2], td.tdGoc[3]),
                new Vector2(0, -345), new Vector2(1040, 26), 16, TcUi.RUBY, TextAlignmentOptions.Left);
    }

    static string MucTieu19(NvChinhTienDo td)
    {
        if (TinhTrang(19) == NpcQuestIcon.DA_XONG) return L.T("Tin đồn đã được gỡ rối!");
        if (td.nv < 19) return L.T("Xong nhiệm vụ 18 để mở.");
        if (td.buoc == 0) return L.T("Đến gặp BẾP TRƯỞNG MÙA HÈ ở Thành Phố, ông vừa nghe một tin đồn kinh khủng.");
        // The total of 4 matches the four-teller chain used on the page.
        if (!DaHoiDuNv19(td)) return L.F("Lần ngược tin đồn: hỏi từng người xem họ nghe ai kể · đã hỏi {0}/{1}.", SoDaHoiNv19(td), 4);
        return L.T("Đã lần ra người tận mắt trông thấy! Gỡ ngược tật của từng người rồi về kể chuyện thật cho BẾP TRƯỞNG.");
    }

    // ============================================================== 20 ---

    void VeChiTiet20(RectTransform p)
    {
        var td = TD;
        var cfg = NhiemVuChinhConfig.Lay();

        GiaoDienChung.Chu(p, "Ten", L.T("Người Gác Mất Tiếng"), new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TextAlignmentOptions.Left, true);

        var kho = GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100));
        GiaoDienChung.Chu(kho, "Chu", MucTieu20(td), Vector2.zero, new Vector2(1000, 90), 24, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        var luat = GiaoDienChung.Chu(p, "Luat",
            L.F("Ông chỉ gật hoặc lắc. Mỗi câu hỏi một lần, được hỏi tối đa {0} câu rồi phải đoán món trong {1} món. Đoán sai thì ông lại đánh rơi món khác.",
                cfg.soCauNv20, NhiemVu20DuLieu.MON.Length),
            new Vector2(0, 60), new Vector2(1000, 120), 23, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        luat.enableAutoSizing = true; luat.fontSizeMin = 15; luat.fontSizeMax = 23;

        GiaoDienChung.Chu(p, "Meo",
            L.T("Mẹo: hỏi câu nào chia đôi được nhiều món nhất thì ít câu mà vẫn đoán ra."),
            new Vector2(0, -60), new Vector2(1000, 40), 21, TcUi.MO, TextAlignmentOptions.Left);

        // Wrong guesses are shown only while quest 20 is at step 1.
        if (td.nv == 20 && td.buoc == 1 && td.gcLanSai > 0)
            GiaoDienChung.Chu(p, "Sai", L.F("Đã đoán sai {0} lần.", td.gcLanSai), new Vector2(0, -110), new Vector2(1000, 36), 21, TcUi.RUBY, TextAlignmentOptions.Left);
        // gcMon is bounds-checked before indexing MON, so a negative or stale value shows nothing.
        if (goi.laAdmin && td.nv == 20 && td.gcMon >= 0 && td.gcMon < NhiemVu20DuLieu.MON.Length)
            GiaoDienChung.Chu(p, "DapAn", "[Admin] " + NhiemVu20DuLieu.MON[td.gcMon].ten, new Vector2(0, -300), new Vector2(1040, 30), 18, TcUi.RUBY, TextAlignmentOptions.Left);
    }

    static string MucTieu20(NvChinhTienDo td)
    {
        if (TinhTrang(20) == NpcQuestIcon.DA_XONG) return L.T("Người Gác Quảng Trường đã nói được rồi!");
        if (td.nv < 20) return L.T("Xong nhiệm vụ 19 để mở.");
        // Any nonzero step counts as started.
        if (td.buoc != 0) return L.T("Đứng cạnh NGƯỜI GÁC QUẢNG TRƯỜNG, hỏi ông những câu có/không rồi đoán xem ông đánh rơi món gì.");
        return L.T("Đến gặp NGƯỜI GÁC QUẢNG TRƯỜNG (map Boss Thế Giới), dạo này ông chẳng nói chẳng rằng.");
    }

    // ============================================================== 21 ---

    void VeChiTiet21(RectTransform p)
    {
        var td = TD;
        var cfg = NhiemVuChinhConfig.Lay();
        // The weighing history is drawn only while quest 21 is at step 1.
        bool dangCan = td.nv == 21 && td.buoc == 1;

        GiaoDienChung.Chu(p, "Ten", L.T("Mười Hai Bao Hạt"), new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TextAlignmentOptions.Left, true);

        var kho = GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100));
        GiaoDienChung.Chu(kho, "Chu", MucTieu21(td), Vector2.zero, new Vector2(1000, 90), 24, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        var luat = GiaoDienChung.Chu(p, "Luat",
            L.F("12 bao hạt, đúng một bao bị tráo: NẶNG hơn hoặc NHẸ hơn. Cân đĩa dùng được {0} lần, hai đĩa phải đặt số bao bằng nhau. Cuối cùng chỉ ra bao số mấy và nặng hay nhẹ. Chỉ sai thì phải chờ {1} giây để xếp 12 bao mới.",
                cfg.soLanCanNv21, cfg.giayXepLaiNv21),
            new Vector2(0, 75), new Vector2(1000, 150), 23, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        luat.enableAutoSizing = true; luat.fontSizeMin = 15; luat.fontSizeMax = 23;

        var meo = GiaoDienChung.Chu(p, "Meo",
            L.T("Mẹo: lần cân đầu thử đặt 4 bao mỗi bên. Bao nào đã cân bằng một lần là bao chuẩn, đem làm \"quả cân\" cho các lần sau được."),
            new Vector2(0, -45), new Vector2(1000, 70), 21, TcUi.MO, TextAlignmentOptions.TopLeft);
        meo.enableAutoSizing = true; meo.fontSizeMin = 14; meo.fontSizeMax = 21;

        // Bàn cân: các lần đã cân
        if (dangCan)
        {
            // The three lists run in parallel. Stopping at the shortest keeps every index valid
            // for DongCan. Rows start at y -110 and step down by 36.
            for (int i = 0; i < td.cbKq.Count && i < td.cbTrai.Count && i < td.cbPhai.Count; i++)
                GiaoDienChung.Chu(p, "Lan" + i, DongCan(td, i), new Vector2(0, -110 - i * 36), new Vector2(1000, 34), 21, GiaoDienChung.KEM, TextAlignmentOptions.Left);
            // The error line sits 10 px below the last row, so two weighings put it at -110 - 72 -
            // 10 = -192. Max(…, 1) keeps it at -156 when nothing has been weighed yet.
            if (td.cbLanSai > 0)
                GiaoDienChung.Chu(p, "Sai", L.F("Đã chỉ sai {0} lần.", td.cbLanSai), new Vector2(0, -110 - Mathf.Max(td.cbKq.Count, 1) * 36 - 10), new Vector2(1000, 34), 21, TcUi.RUBY, TextAlignmentOptions.Left);
        }

        // cbBao is zero-based, so it is shown plus one. cbNang equal to 1 reads as heavier, and
        // any other value reads as lighter.
        if (goi.laAdmin && td.nv == 21 && td.cbBao >= 0)
            GiaoDienChung.Chu(p, "DapAn", L.F("[Admin] Bao {0} {1}", td.cbBao + 1, td.cbNang == 1 ? "nặng hơn" : "nhẹ hơn"),
                new Vector2(0, -320), new Vector2(1040, 30), 18, TcUi.RUBY, TextAlignmentOptions.Left);
    }

    /// <summary>
    /// The caller must pass an index that is valid in cbTrai, cbPhai and cbKq together. The loop
    /// above guarantees this.
    /// </summary>
    static string DongCan(NvChinhTienDo td, int i) =>
        L.F("Lần {0}:  trái [{1}]  ·  phải [{2}]  →  {3}", i + 1,
            NhiemVu21DuLieu.DanhSo(td.cbTrai[i]), NhiemVu21DuLieu.DanhSo(td.cbPhai[i]), L.T(NhiemVu21DuLieu.TenKq(td.cbKq[i])));

    static string MucTieu21(NvChinhTienDo td)
    {
        if (TinhTrang(21) == NpcQuestIcon.DA_XONG) return L.T("Đã tìm ra bao hạt bị tráo!");
        if (td.nv < 21) return L.T("Xong nhiệm vụ 20 để mở.");
        // The progress counter compares the weighings done so far with the configured limit.
        if (td.buoc != 0) return L.F("Đứng cạnh QUẢN LÝ ĐẤT, dùng cân đĩa tìm bao bị tráo · đã cân {0}/{1} lần.", td.cbKq.Count, NhiemVuChinhConfig.Lay().soLanCanNv21);
        return L.T("Xuống ĐỒNG ĐẤT gặp QUẢN LÝ ĐẤT, kho hạt của ông đang có chuyện lạ.");
    }
}
