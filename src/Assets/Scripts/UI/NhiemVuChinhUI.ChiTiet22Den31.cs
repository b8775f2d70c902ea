/*
 * Builds the detail cards for main-quest entries 22 to 31 of NhiemVuChinhUI. Each VeChiTietNN
 * method reads the shared progress object from TD, picks one status line and lays out text and
 * controls under the given RectTransform through TcUi helpers. Cards 22 to 28 hand the common
 * title, objective, rules and tip layout to VeChiTietChung. Cards 29 to 31 draw the title and
 * objective box themselves at the same coordinates and then add a scrolling list or per-question
 * rows. Card 30 also keeps typed counts in soNhapNv30 and blocks repeat submits with choNopNv30
 * until the MoKhoaNopNv30 coroutine clears it.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>Khung thân thẻ chỉ dẫn: tên · mục tiêu · luật · mẹo</summary>
    private void VeChiTietChung(RectTransform p, string ten, string mucTieu, string luat, string meo)
    {
        // Only ten and meo go through L.T here. Callers pass mucTieu and luat already built with
        // L.T, L.F or LuatSong, so they are drawn exactly as given.
        TcUi.Chu(p, "Ten", L.T(ten), new Vector2(0, 320f), new Vector2(1040, 50), 34,
            TcUi.TD, TextAlignmentOptions.Left, true);
        // The objective sits inside a framed Khung at y 235. Cards 29 to 31 repeat these exact
        // positions and sizes by hand, so changing them here alone would make those cards look
        // different from the rest.
        TcUi.Chu(TcUi.Khung(p, "MucTieu", new Vector2(0, 235f), new Vector2(1040, 100)), "Chu", mucTieu,
            Vector2.zero, new Vector2(1000, 90), 24, TcUi.KEM, TextAlignmentOptions.Center, false);
        var tl = TcUi.Chu(p, "Luat", luat, new Vector2(0, 75f), new Vector2(1000, 150), 23,
            TcUi.KEM, TextAlignmentOptions.TopLeft, false);
        // Rules text auto-shrinks between 15 and 23 so a long rule block fits the 150-high box. An
        // example is the bullet list from LuatSong, which gains one line per forbidden pair.
        tl.enableAutoSizing = true; tl.fontSizeMin = 15; tl.fontSizeMax = 23;
        // A null tip draws nothing at all, which card 23 relies on outside the pouring step. An
        // empty string would still create an empty "Meo" text object.
        if (meo != null)
        {
            var mm = TcUi.Chu(p, "Meo", L.T(meo), new Vector2(0, -60f), new Vector2(1000, 90), 21,
                TcUi.MO, TextAlignmentOptions.TopLeft, false);
            mm.enableAutoSizing = true; mm.fontSizeMin = 14; mm.fontSizeMax = 21;
        }
    }

    // ---------- Sổ 22: ổ khoá hạt ngọc ----------
    private void VeChiTiet22(RectTransform p)
    {

        var td = TD;
        // The config supplies soLanThuNv22, the attempt limit, which appears in both the objective
        // and the rules text.
        var c = NhiemVuChinhConfig.Lay();
        // The status checks run in a fixed order: finished, then quest number not yet reached,
        // then step 0, then in progress. The attempt count counts every two entries of okKq as one
        // attempt, so eight entries read as 4/limit.
        var mt = TinhTrang(22) == NpcQuestIcon.DA_XONG ? L.T("Đã mở được cái rương!")
            : td.nv < 22 ? L.T("Xong nhiệm vụ 21 để mở.")
            : td.buoc == 0 ? L.T("Đến NHÀ TÙ gặp THƯƠNG NHÂN CHỢ ĐEN, ông vừa mua được một cái rương khoá chặt.")
            : L.F("Đứng cạnh THƯƠNG NHÂN CHỢ ĐEN, gắn thử hạt ngọc vào ổ khoá · đã thử {0}/{1} lần.", td.okKq.Count / 2, c.soLanThuNv22);
        VeChiTietChung(p, "Ổ Khoá Hạt Ngọc", mt,
            L.F("Ổ khoá 4 khe, mỗi khe 1 hạt ngọc trong 6 màu (được trùng màu). Mỗi lần thử: CẠCH = hạt đúng màu đúng khe · TÁCH = hạt đúng màu nhưng sai khe. Được thử {0} lần, hết lượt thì phải thay ổ khoá mới (mã mới).", c.soLanThuNv22),
            "Mẹo: lần đầu thử 2 màu (ví dụ đỏ đỏ vàng vàng). Đếm tổng \"cạch\" + \"tách\" là biết mã có bao nhiêu hạt của các màu đó.");
        // The replacement count appears only while the quest number is 22 and at least one lock
        // has been replaced. At zero the line is left out.
        if (td.nv == 22 && td.okLanDoi > 0)
        {
            TcUi.Chu(p, "Doi", L.F("Đã phải thay {0} ổ khoá.", td.okLanDoi),
                new Vector2(0, -150), new Vector2(1000, 34), 21, TcUi.RUBY, TextAlignmentOptions.Left, false);
        }
        // The admin answer line appears only when NhiemVu22DuLieu.HopLe accepts okMa. This keeps
        // TenMa from being called on a code it rejects.
        if (goi.laAdmin && td.nv == 22 && NhiemVu22DuLieu.HopLe(td.okMa))
        {
            TcUi.Chu(p, "DapAn", "[Admin] " + NhiemVu22DuLieu.TenMa(td.okMa),
                new Vector2(0, -320), new Vector2(1040, 30), 18, TcUi.RUBY, TextAlignmentOptions.Left, false);
        }
    }

    // ---------- Sổ 23: đong nước muối ----------
    private void VeChiTiet23(RectTransform p)
    {
        var td = TD;
        // dangDong needs quest 23, step 1 and data accepted by HopLe. Only then does the objective
        // index rnCap[0], [1] and [2] and show rnCan.
        bool dangDong = td.nv == 23 && td.buoc == 1 && NhiemVu23DuLieu.HopLe(td.rnCap, td.rnCan);
        var mt = TinhTrang(23) == NpcQuestIcon.DA_XONG ? L.T("Lão Ngư đã có đủ nước muối ngâm cá!")
            : td.nv < 23 ? L.T("Xong nhiệm vụ 22 để mở.")
            : td.buoc == 0 ? L.T("Đến THÀNH PHỐ gặp LÃO NGƯ MÙA THU, lão đang loay hoay pha nước muối.")
            : dangDong ? L.F("Đong ĐÚNG {0} lít nước muối bằng ba thùng {1}, {2} và {3} lít rồi mang cho LÃO NGƯ.", td.rnCan, td.rnCap[0], td.rnCap[1], td.rnCap[2])
            : L.T("Đứng cạnh LÃO NGƯ, đong đúng số lít nước muối lão cần.");
        // While pouring, the tip shows the minimum step count rnIt. Otherwise it is null, so
        // VeChiTietChung draws no tip.
        VeChiTietChung(p, "Đong Nước Muối", mt,
            L.T("Mỗi bước được: múc đầy một thùng từ vại · đổ bỏ một thùng · rót thùng này sang thùng kia (rót tới khi thùng nhận đầy hoặc thùng rót cạn). Có một thùng chứa đúng số lít cần là mang cho Lão Ngư được."),
            dangDong ? L.F("Khéo thì {0} bước là xong.", td.rnIt) : null);
    }

    // ---------- Sổ 24: lưới đuốc ----------
    private void VeChiTiet24(RectTransform p)
    {

        var td = TD;
        var c = NhiemVuChinhConfig.Lay();
        // The objective always names 25 torches; the grid size itself comes from no value in this
        // method.
        var mt = TinhTrang(24) == NpcQuestIcon.DA_XONG ? L.T("Hầm cũ đã sáng rực!")
            : td.nv < 24 ? L.T("Xong nhiệm vụ 23 để mở.")
            : td.buoc == 0 ? L.T("Đến KHU RỪNG gặp NGƯỜI GÁC HẦM, tầng hầm cũ đang tối om.")
            : L.T("Đứng cạnh NGƯỜI GÁC HẦM, làm cho cả 25 cây đuốc cùng cháy.");
        // The per-turn touch limit soChamToiDaNv24 comes from the config read above.
        VeChiTietChung(p, "Thắp Đuốc Hầm Cũ", mt,
            L.F("Lưới 5×5 cây đuốc. Chạm một cây thì cây đó và 4 cây sát bên (trên, dưới, trái, phải) cùng đổi: cháy thành tắt, tắt thành cháy. Mỗi lượt chạm tối đa {0} lần, quá thì gió lùa về như cũ.", c.soChamToiDaNv24),
            "Mẹo: chạm một cây hai lần là như chưa chạm, và chạm trước hay sau đều ra cùng một kết quả. Thử làm sáng từng hàng từ trên xuống: cây nào hàng trên còn tắt thì chạm cây ngay dưới nó. Hàng cuối còn tắt thì đổi vài cây hàng đầu rồi làm lại.");
    }

    // ---------- Sổ 25: chuông gió ----------
    private void VeChiTiet25(RectTransform p)
    {
        var td = TD;
        // choMo excludes steps 0 and 3 and needs HopLe(td). Step 2, with all bells collected,
        // therefore still lists the three bells.
        bool choMo = td.nv == 25 && td.buoc != 0 && td.buoc != 3 && NhiemVu25DuLieu.HopLe(td);
        var mt = TinhTrang(25) == NpcQuestIcon.DA_XONG ? L.T("Ba chiếc chuông gió đã về chỗ cũ!")
            : td.nv < 25 ? L.T("Xong nhiệm vụ 24 để mở.")
            : td.buoc == 0 ? L.T("Đến THÀNH PHỐ gặp NGƯỜI GÁC SƯƠNG QUÊN, chuông gió quanh phố bị bão thổi bay mất.")
            : td.buoc == 2 ? L.T("Đủ 3 chiếc chuông rồi! Mang về cho NGƯỜI GÁC SƯƠNG QUÊN treo lại.")
            : L.F("Tới đúng vùng chuông rơi rồi lắng tai nghe tiếng leng keng · đã nhặt {0}/{1}.", NhiemVu25DuLieu.SoDaNhat(td), 3);
        // The rules and tip are empty here on purpose. This card draws its own larger tip box
        // below at y -90.
        VeChiTietChung(p, "Chuông Gió Lạc", mt, "", null);
        if (choMo)
        {
            // Bells are fixed at three. The arrays cgNhat, cgMap, cgCo, cgX and cgY, plus
            // TEN_CHUONG and TIENG_CHUONG, are all read at indexes 0 to 2.
            for (int i = 0; i < 3; i++)
            {
                // Any nonzero cgNhat entry counts as collected and turns that row green.
                bool da = td.cgNhat[i] != 0;
                var d = L.F("{0} ({1}) · rơi ở {2}", L.T(NhiemVu25DuLieu.TEN_CHUONG[i]),
                        L.T(NhiemVu25DuLieu.TIENG_CHUONG[i]), TenMap.Hien(td.cgMap[i]))
                    + "  ·  " + (da ? L.T("đã nhặt") : L.T("chưa tìm thấy"));
                // Admin coordinates are added only when cgCo[i] is nonzero and are printed to one
                // decimal, for example "[Admin 12.5, -3.0]".
                if (goi.laAdmin && td.cgCo[i] != 0)
                    d += string.Format("  [Admin {0:F1}, {1:F1}]", td.cgX[i], td.cgY[i]);
                // Rows sit 46 units apart starting at y 130, so they land at 130, 84 and 38.
                TcUi.Chu(p, "Chuong" + i, d, new Vector2(0, 130 - i * 46), new Vector2(1000, 42),
                    22, da ? TcUi.XANH : TcUi.KEM, TextAlignmentOptions.Left, true);
            }
        }
        var ml = TcUi.Chu(p, "Meo",
            L.T("Mẹo: đứng yên nghe vài tiếng rồi mới đi. Tiếng to dần là đúng hướng. Lệch về tai nào thì chuông ở bên ấy. Tiếng cao lên là chuông ở phía trên, trầm xuống là ở phía dưới. Tắt tiếng thì nhìn vòng sóng dưới chân: càng đậm càng gần."),
            new Vector2(0, -90), new Vector2(1000, 130), 21, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        ml.enableAutoSizing = true; ml.fontSizeMin = 14; ml.fontSizeMax = 21;
        // The warning appears only when sound effects are off, because the tip and the bell search
        // depend on hearing the chimes.
        if (!AudioSettings.SfxEnabled)
            TcUi.Chu(p, "TatTieng", L.T("Âm thanh hiệu ứng đang TẮT. Bật lại trong Cài đặt để nghe tiếng chuông."),
                new Vector2(0, -200), new Vector2(1000, 40), 21, TcUi.RUBY, TextAlignmentOptions.Left, false);
    }

    // ---------- Sổ 26: chở thú ----------
    private static string LuatSong(NvChinhTienDo td)
    {
        // The result is bullet lines joined by newlines. The capacity line comes first, then the
        // cow line when qsBo is 1, then one line per entry in qsHai.
        var sb = new StringBuilder();
        sb.Append("• ").Append(L.F("Thuyền chở bạn và tối đa {0} con.", td.qsCho));
        if (td.qsBo == 1) sb.Append("\n• ").Append(L.T("Bò nặng quá: chở bò thì không chở thêm con nào."));
        foreach (int cap in td.qsHai)
        {
            // Pair indexes outside LUAT_CAP are skipped, so a bad entry drops its line instead of
            // throwing.
            if (cap >= 0 && cap < NhiemVu26DuLieu.LUAT_CAP.Length)
                sb.Append("\n• ").Append(L.T(NhiemVu26DuLieu.LUAT_CAP[cap]));
        }
        return sb.ToString();
    }

    private void VeChiTiet26(RectTransform p)
    {
        var td = TD;
        // dang needs quest 26, step 1 and HopLe on qsDo, qsHai and qsCho. Only then are the exact
        // rules from LuatSong shown; otherwise a generic rule appears.
        bool dang = td.nv == 26 && td.buoc == 1 && NhiemVu26DuLieu.HopLe(td.qsDo, td.qsHai, td.qsCho);
        var mt = TinhTrang(26) == NpcQuestIcon.DA_XONG ? L.T("Cả bầy đã sang sông đi chợ phiên!")
            : td.nv < 26 ? L.T("Xong nhiệm vụ 25 để mở.")
            : td.buoc == 0 ? L.T("Xuống NHÀ TÙ gặp ÔNG LÃO LANG THANG, ông cần người chèo đò đưa bầy thú qua sông.")
            : L.F("Đứng cạnh ÔNG LÃO, chở cả bầy sang bờ bên kia mà không mất con nào · khéo thì {0} chuyến.", td.qsIt);
        VeChiTietChung(p, "Chở Thú Qua Sông", mt,
            dang ? LuatSong(td) : L.T("Bờ nào vắng bạn mà có hai con ghét nhau là hỏng, phải chở lại từ đầu."),
            "Mẹo: chèo không về cũng được, và CHỞ NGƯỢC một con về bờ cũ nhiều khi lại là nước hay.");
    }

    // ---------- Sổ 27: xếp hàng vào rương ----------
    private void VeChiTiet27(RectTransform p)
    {
        var td = TD;
        var mt = TinhTrang(27) == NpcQuestIcon.DA_XONG ? L.T("Lô hàng đã xếp kín rương, lên đường rồi!")
            : td.nv < 27 ? L.T("Xong nhiệm vụ 26 để mở.")
            : td.buoc == 0 ? L.T("Đến THÀNH PHỐ gặp THỢ BÁN TRANG BỊ, anh ta xếp mãi một lô hàng mà không vừa rương.")
            : L.F("Đứng cạnh THỢ BÁN TRANG BỊ, xếp kín cái rương {0}×{1} ô bằng mọi món hàng.", td.xhRong, td.xhCao);
        VeChiTietChung(p, "Xếp Hàng Vào Rương", mt,
            L.T("Mỗi món là một khối ô vuông. Món nào cũng xoay được nhưng không lật được. Phải đặt hết các món vào rương, kín không chừa ô nào, không món nào chồng lên món nào."),
            "Mẹo: nhét mấy món dài và món hình lạ vào góc, vào mép trước. Món nhỏ để dành lấp chỗ trống sau cùng.");
    }

    // ---------- Sổ 28: một nét không cắt ----------
    private void VeChiTiet28(RectTransform p)
    {
        var td = TD;
        var mt = TinhTrang(28) == NpcQuestIcon.DA_XONG ? L.T("Lá bùa một nét đã treo đầu chợ!")
            : td.nv < 28 ? L.T("Xong nhiệm vụ 27 để mở.")
            : td.buoc == 0 ? L.T("Đến THÀNH PHỐ gặp THẦY BÓI VÒNG QUAY, thầy cần người vẽ bùa giúp.")
            : L.F("Đứng cạnh THẦY BÓI, vẽ một nét liền qua đủ {0} đường chỉ, không đường nào vẽ hai lần.", td.vnCanh.Count / 2);
        VeChiTietChung(p, "Bùa Một Nét", mt,
            L.T("Chạm một chấm để đặt bút, rồi chạm lần lượt các chấm có đường chỉ nối thẳng tới để kéo nét. Phải đi qua MỌI đường đúng một lần, không nhấc bút. Bí thì lùi lại hoặc xoá vẽ lại."),
            "Mẹo: đếm số đường chỉ nối vào mỗi chấm. Nếu có chấm mang số LẺ thì phải đặt bút ở một chấm lẻ, và nét vẽ sẽ kết thúc ở chấm lẻ còn lại.");
    }

    // ---------- Sổ 29: ruột cả làng ----------
    private void VeChiTiet29(RectTransform p)
    {
        var td = TD;
        bool nau = TinhTrang(29) == NpcQuestIcon.DA_XONG;
        bool dang = td.nv == 29 && td.buoc == 1;
        // The total comes from the fixed MON table, not from progress, so it stays the same across
        // steps.
        int tong = NhiemVu29DuLieu.MON.Length;
        // Gifted dishes are counted only while the quest number is 29; in every other state the
        // count shows 0.
        int xong = td.nv == 29 ? NhiemVu29DuLieu.SoDaTang(td.tmTang) : 0;
        TcUi.Chu(p, "Ten", L.T("Món Ruột Cả Làng"), new Vector2(0, 320f), new Vector2(1040, 50), 34,
            TcUi.TD, TextAlignmentOptions.Left, true);
        var mt = nau ? L.T("Sổ món ruột của cả làng đã chép xong!")
            : td.nv < 29 ? L.T("Xong nhiệm vụ 28 để mở.")
            : td.buoc == 0 ? L.T("Đến THÀNH PHỐ gặp BẾP TRƯỞNG MÙA HÈ, ông đang chép sổ món ruột của cả làng.")
            : L.F("Hỏi từng người món họ thích, tự nấu đúng món rồi bấm \"Tặng món\" dưới chân họ · đã tặng {0}/{1}.", xong, tong);
        TcUi.Chu(TcUi.Khung(p, "MucTieu", new Vector2(0, 235f), new Vector2(1040, 100)), "Chu", mt,
            Vector2.zero, new Vector2(1000, 90), 24, TcUi.KEM, TextAlignmentOptions.Center, false);

        // Bảng ghi chép: cuộn, thứ tự sổ chép
        var dong = TcUi.Cuon(TcUi.Khung(p, "DanhSach", new Vector2(0, -65), new Vector2(1040, 480)),
            "Cuon", Vector2.zero, new Vector2(1020, 460), 4, out _);
        for (int i = 0; i < tong; i++)
        {
            var mon = NhiemVu29DuLieu.MON[i];
            // Once the quest is finished, every row shows as gifted no matter what tmTang holds.
            bool tang = nau || (td.nv == 29 && td.tmTang.Contains(mon.ma));
            // A heard hint counts only during step 1, when that person's code is in td.nghe.
            bool ghi = dang && td.nghe.Contains(mon.ma);
            var h = TcUi.Hang(dong, "Nguoi" + i, 64, 8, TextAnchor.MiddleLeft);
            TcUi.ChuHang(h, L.T(mon.ten), 21, tang ? TcUi.XANH : TcUi.TD, 240, 0, TextAlignmentOptions.Left, true);
            TcUi.ChuHang(h, L.T(TenMap.Hien(mon.scene)), 18, TcUi.MO, 140, 0, TextAlignmentOptions.Left, false);
            // The third column picks the first case that applies: gifted dish, then the quoted
            // hint, then "not asked" during the step, else empty.
            var noi = tang ? L.F("Đã tặng: {0}", L.T(NhiemVu29DuLieu.TenMon(i)))
                : ghi ? "\"" + L.T(mon.goiY) + "\""
                : dang ? L.T("Chưa hỏi món")
                : "";
            var go = TcUi.ChuHang(h, noi, 18, tang ? TcUi.XANH : ghi ? TcUi.KEM : TcUi.MO, -1, 1,
                TextAlignmentOptions.Left, false);
            // The note auto-shrinks between 12 and 18. Quoted hints are set in italics so they
            // stand apart from plain status text.
            go.enableAutoSizing = true; go.fontSizeMin = 12; go.fontSizeMax = 18;
            if (ghi) go.fontStyle = FontStyles.Italic;
        }
        var ml = TcUi.Chu(p, "Meo",
            L.T("Mẹo: mở Sổ Nấu Ăn để dò công thức theo nguyên liệu người ta tả. Món nào cần món khác làm nguyên liệu (pate, xúc xích, nước dùng...) thì nấu món đó trước."),
            new Vector2(0, -330), new Vector2(1040, 50), 19, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        ml.enableAutoSizing = true; ml.fontSizeMin = 13; ml.fontSizeMax = 19;
        // The admin button appears only in step 1 and sends CmdNvAdmin(61). The ?. skips the call
        // when PlayerStats.Instance is null.
        if (goi.laAdmin && dang)
        {
            TcUi.NutVang(p, "AdminNghe", "[Admin] Nghe hết", new Vector2(400, 320), new Vector2(220, 44), 18,
                out _).onClick.AddListener(() => PlayerStats.Instance?.CmdNvAdmin(61));
        }
    }

    // ---------- Sổ 30: điều tra dân số ----------
    private void VeChiTiet30(RectTransform p)
    {
        var td = TD;
        bool xong = TinhTrang(30) == NpcQuestIcon.DA_XONG;
        bool dang = td.nv == 30 && td.buoc == 1;
        // Question rows draw only in step 1 or when done, and only if dtCau holds at least one
        // question.
        bool hien = (dang || xong) && td.dtCau.Count > 0;
        int soCau = td.dtCau.Count;
        int soDung = NhiemVu30DuLieu.SoDung(td.dtCau, td.dtDung);
        TcUi.Chu(p, "Ten", L.T("Điều Tra Dân Số"), new Vector2(0, 320f), new Vector2(1040, 50), 34,
            TcUi.TD, TextAlignmentOptions.Left, true);
        var mt = xong ? L.T("Sổ dân số đã nộp lên trên, không sai con nào!")
            : td.nv < 30 ? L.T("Xong nhiệm vụ 29 để mở.")
            : td.buoc == 0 ? L.T("Về LÀNG gặp CÁN BỘ BẦU CỬ, anh ấy cần người đi điều tra dân số.")
            : L.F("Tới từng map đếm cho kỹ, bấm - / + điền số rồi bấm \"Nộp\" · đã đúng {0}/{1} câu.", soDung, soCau);
        TcUi.Chu(TcUi.Khung(p, "MucTieu", new Vector2(0, 235f), new Vector2(1040, 100)), "Chu", mt,
            Vector2.zero, new Vector2(1000, 90), 24, TcUi.KEM, TextAlignmentOptions.Center, false);

        if (hien)
        {
            // The current Unix time in seconds is compared with each dtKhoa entry to decide
            // whether that question is still locked.
            long nay = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Row pitch is 435 divided by the question count, capped at 86. Five questions give
            // 87, capped to 86; six give 72.5. Max(1, …) keeps the divisor above zero.
            float chao = Mathf.Min(86f, 435f / Mathf.Max(1, soCau));
            for (int l = 0; l < soCau; l++)
            {
                var phanTu = td.dtCau[l];
                // Out-of-range question indexes are skipped, but l still advances. That row
                // position is left blank rather than closing the gap.
                if (phanTu < 0 || phanTu >= NhiemVu30DuLieu.CAU.Length) continue;
                var c = NhiemVu30DuLieu.CAU[phanTu];
                bool dung = xong || td.dtDung.Contains(phanTu);
                // The lock is read by row position l, not by question index. It applies only to
                // questions not yet answered correctly and only changes the button label.
                bool khoa = !dung && l < td.dtKhoa.Count && td.dtKhoa[l] > nay;
                // Each frame is chao minus 8 high, leaving an 8-unit gap between rows.
                var o = TcUi.Khung(p, "Cau" + l, new Vector2(0, 140 - l * chao), new Vector2(1040, chao - 8));
                TcUi.Chu(o, "Hoi", $"{l + 1}. {L.T(c.hoi)}", new Vector2(-235, 11), new Vector2(540, 38),
                    22, dung ? TcUi.XANH : TcUi.TD, TextAlignmentOptions.Left, true).enableAutoSizing = true;
                // Admins see the expected answer next to the map name.
                var map = L.T(TenMap.Hien(c.scene)) + (goi.laAdmin ? $"   [Admin: {c.dap}]" : "");
                TcUi.Chu(o, "Map", map, new Vector2(-235, -19), new Vector2(540, 28),
                    17, TcUi.MO, TextAlignmentOptions.Left, false);
                if (dung)
                {
                    TcUi.Chu(o, "Dung", L.F("Đúng rồi: {0} con", c.dap), new Vector2(330, 0), new Vector2(360, 50),
                        24, TcUi.XANH, TextAlignmentOptions.Center, true);
                }
                else if (dang)
                {
                    // The typed count lives in the soNhapNv30 field, keyed by question index, so
                    // it survives redraws. It defaults to 0.
                    int mot = soNhapNv30.TryGetValue(phanTu, out var s0) ? s0 : 0;
                    // Số con đang đếm là chữ vàng lớn, bấm - / + như chỉ dẫn
                    var chuSo = TcUi.Chu(o, "So", mot.ToString(), new Vector2(190, 0), new Vector2(90, 56),
                        32, TcUi.VANG, TextAlignmentOptions.Center, true);
                    // The button lambdas capture cc and chuSo, so each row's buttons change only
                    // that question's count and label.
                    int cc = phanTu;
                    TcUi.NutVang(o, "Tru", "-", new Vector2(110, 0), new Vector2(66, 56), 32,
                        out _).onClick.AddListener(() =>
                        {
                            // Minus clamps at 0 and plus at 60. Pressing minus at 0 keeps 0, and
                            // pressing plus at 60 keeps 60.
                            int m = Mathf.Max(0, (soNhapNv30.TryGetValue(cc, out var s) ? s : 0) - 1);
                            soNhapNv30[cc] = m;
                            chuSo.text = m.ToString();
                        });
                    TcUi.NutVang(o, "Cong", "+", new Vector2(270, 0), new Vector2(66, 56), 32,
                        out _).onClick.AddListener(() =>
                        {
                            int m = Mathf.Min(60, (soNhapNv30.TryGetValue(cc, out var s) ? s : 0) + 1);
                            soNhapNv30[cc] = m;
                            chuSo.text = m.ToString();
                        });
                    TcUi.NutVang(o, "Nop", khoa ? L.T("Vừa sai") : L.T("Nộp"), new Vector2(415, 0), new Vector2(170, 56),
                        22, out _).onClick.AddListener(() =>
                        {
                            // One choNopNv30 flag guards every question. After any submit, all Nộp
                            // buttons do nothing until MoKhoaNopNv30 clears it. When
                            // PlayerStats.Instance is null the flag is never set.
                            if (choNopNv30 || PlayerStats.Instance == null) return;
                            choNopNv30 = true;
                            // The sent value is the stored count, or 0 if plus or minus was never
                            // pressed for that question.
                            PlayerStats.Instance.CmdNvNopDem(cc, soNhapNv30.TryGetValue(cc, out var s) ? s : 0);
                            StartCoroutine(MoKhoaNopNv30());
                        });
                }
            }
        }
        var ml = TcUi.Chu(p, "Meo",
            L.T("Mẹo: con vật trang trí đi lại quanh chỗ nó ở, đứng yên nhìn một vòng rồi đếm. Ếch, ốc hay nấp ở góc; chó mèo chỉ có lẻ tẻ vài con. Nộp sai câu nào thì câu đó khoá một lúc mới nộp lại được."),
            new Vector2(0, -310), new Vector2(1040, 60), 18, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        ml.enableAutoSizing = true; ml.fontSizeMin = 13; ml.fontSizeMax = 18;
    }

    private System.Collections.IEnumerator MoKhoaNopNv30()
    {
        // WaitForSecondsRealtime keeps the 4-second wait running even when Time.timeScale is
        // changed.
        yield return new WaitForSecondsRealtime(4f);
        choNopNv30 = false;
    }

    // ---------- Sổ 31: đồ thất lạc trên khán đài ----------
    private void VeChiTiet31(RectTransform p)
    {
        var td = TD;
        bool xong = TinhTrang(31) == NpcQuestIcon.DA_XONG;
        bool dang = td.nv == 31 && td.buoc == 1;
        // The total is the size of dlTui, the items handed out for this run.
        int tong = td.dlTui.Count;
        int da = NhiemVu31DuLieu.SoDaTra(td.dlTui, td.dlTra);
        TcUi.Chu(p, "Ten", L.T("Đồ Thất Lạc"), new Vector2(0, 320f), new Vector2(1040, 50), 34,
            TcUi.TD, TextAlignmentOptions.Left, true);
        var mt = xong ? L.T("Khán đài Đấu Trường sạch bong, đồ ai về nấy!")
            : td.nv < 31 ? L.T("Xong nhiệm vụ 30 để mở.")
            : td.buoc == 0 ? L.T("Lên THÀNH PHỐ gặp NPC ĐẤU TRƯỜNG, khán giả bỏ quên cả đống đồ trên khán đài.")
            : L.F("Xem dấu vết từng món, đoán của ai rồi tới gặp người đó bấm \"Trả đồ\" · đã trả {0}/{1}.", da, tong);
        TcUi.Chu(TcUi.Khung(p, "MucTieu", new Vector2(0, 235f), new Vector2(1040, 100)), "Chu", mt,
            Vector2.zero, new Vector2(1000, 90), 24, TcUi.KEM, TextAlignmentOptions.Center, false);

        // The list draws only in step 1 or when finished, and only if at least one item exists.
        if ((dang || xong) && tong > 0)
        {
            var dong = TcUi.Cuon(TcUi.Khung(p, "DanhSach", new Vector2(0, -65), new Vector2(1040, 480)),
                "Cuon", Vector2.zero, new Vector2(1020, 460), 4, out _);
            // Rows follow dlTui order and are named by item index. Indexes outside the DO table
            // are skipped.
            foreach (int phanTu in td.dlTui)
            {
                if (phanTu < 0 || phanTu >= NhiemVu31DuLieu.DO.Length) continue;
                var c = NhiemVu31DuLieu.DO[phanTu];
                bool tra = xong || td.dlTra.Contains(phanTu);
                var h = TcUi.Hang(dong, "Do" + phanTu, 74, 8, TextAnchor.MiddleLeft);
                // Ảnh món đồ, giữ tỉ lệ gốc
                var a = NhiemVu31DuLieu.Anh(phanTu);
                // A missing image is drawn with a clear colour, so the 60×60 slot still keeps the
                // text columns lined up.
                var anh = GiaoDienChung.Anh(h, "Anh", Vector2.zero, new Vector2(60, 60), a,
                    a != null ? Color.white : Color.clear, false);
                anh.preserveAspect = true;
                TcUi.LE(anh.gameObject, 60, 60);
                TcUi.ChuHang(h, L.T(c.ten), 21, tra ? TcUi.XANH : TcUi.TD, 230, 0, TextAlignmentOptions.Left, true);
                // Owner names are looked up through NhiemVu29DuLieu.ChiSo on c.chu and shown with
                // that MON entry's ten. A negative index leaves the name empty.
                int cs = NhiemVu29DuLieu.ChiSo(c.chu);
                var noi = tra ? L.F("Đã trả cho {0}", cs >= 0 ? L.T(NhiemVu29DuLieu.MON[cs].ten) : "")
                    : "\"" + L.T(c.dauVet) + "\"";
                var go = TcUi.ChuHang(h, noi, 18, tra ? TcUi.XANH : TcUi.KEM, -1, 1, TextAlignmentOptions.Left, false);
                go.enableAutoSizing = true; go.fontSizeMin = 12; go.fontSizeMax = 18;
                // Items not yet returned show their clue in quotes and italics, matching how card
                // 29 marks hints.
                if (!tra) go.fontStyle = FontStyles.Italic;
            }
        }
        var ml = TcUi.Chu(p, "Meo",
            L.T("Mẹo: dấu vết thường dính tới nghề hoặc nơi ở của chủ — lò rèn, ruộng, hầm, mùa lễ hội... Đưa nhầm cũng không mất gì, cứ thử."),
            new Vector2(0, -330), new Vector2(1040, 50), 19, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        ml.enableAutoSizing = true; ml.fontSizeMin = 13; ml.fontSizeMax = 19;
        // The admin shortcut appears only during step 1 and sends CmdNvAdmin(66). It is skipped
        // when PlayerStats.Instance is null.
        if (goi.laAdmin && dang)
        {
            TcUi.NutVang(p, "AdminTra", "[Admin] Trả hết trừ 1", new Vector2(380, 320), new Vector2(260, 44), 18,
                out _).onClick.AddListener(() => PlayerStats.Instance?.CmdNvAdmin(66));
        }
    }
}
