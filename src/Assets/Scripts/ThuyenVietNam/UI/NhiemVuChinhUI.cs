/*
 * Draws the NPC dialogue and pop-up panels for three quests: a rumour chase (19), a yes/no
 * question game to guess a dish (20) and a colour-code lock (22). Each quest has a dialogue method
 * that picks its page from the progress record's step. A panel builder (MoBangKhai, MoBangGac,
 * MoBangKhoa) closes other windows, then rebuilds itself from scratch after each tap. Player
 * actions go out as PlayerStats commands with choKetQua raised, which blocks repeat sends until a
 * result handler such as KhiCoKetQuaKhai clears it. A success sets a vuaXong flag so the next
 * dialogue shows the ending lines once.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// NHIỆM VỤ 19 (BẾP TRƯỞNG – CHUYỆN THẬT LÀ...), NHIỆM VỤ 20 (NGƯỜI GÁC – ĐOÁN MÓN),
/// NHIỆM VỤ 22 (CHỢ ĐEN – Ổ KHOÁ HẠT NGỌC).
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    // ===================== NHIỆM VỤ 19 =====================

    private void VeBep19(NvChinhTienDo td)
    {
        // The step comes from the record only while quest 19 is the active one. For any other
        // quest number it is forced to 3, which falls into default, so the chef shows the
        // after-quest text, or the ending pages if vuaXongNv19 is set.
        int buoc = td.nv == 19 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                // Step 0 shows the offer pages; accepting sends CmdNvNhan and closes the dialogue,
                // leaving the step change to the progress record.
                TrangNhieu(NhiemVu19DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
                break;
            case 1:
                {
                    // The chain has four tellers, indexes 0 to 3, with 0 the eyewitness; so - 1 =
                    // 3 is the last teller, whose version of the rumour the chef heard.
                    int so = 4;
                    string chuyen = NhiemVu19DuLieu.CauChuyen(td.tdAi, td.tdBan, so - 1);
                    // "Sổ tin đồn": xem lại ai đang đồn chuyện gì để biết đường mà đi hỏi.
                    NutPhu(L.T("Sổ tin đồn"), () => { DongHoiThoai(); bangChon = 19; MoBang(); });
                    // Đã hỏi tới tận người trông thấy → mở bảng kể chuyện thật.
                    if (DaHoiDuNv19(td))
                    {
                        TrangChu(L.T("Hỏi được tới tận người tận mắt trông thấy rồi à? Thế chuyện thật là thế nào, kể tôi nghe!"));
                        NutDuoi(L.T("Kể chuyện thật"), MoBangKhai);   // ensures the Khai Tin Don table opens
                        break;
                    }
                    // If tdNguoi has fewer than four entries, the teller's name shows as "?"
                    // instead of the index going out of range.
                    int gid = so - 1 < td.tdNguoi.Count ? td.tdNguoi[so - 1] : -1;
                    TrangChu(L.F("Tôi nghe {0} kể đấy. Cháu đi hỏi cho ra nhẽ rồi về kể tôi nghe chuyện thật nhé.",
                            gid >= 0 ? L.T(NhiemVu19DuLieu.NGUOI[gid].ten) : "?")
                        + (chuyen != null ? "\n\n" + L.T("Tin đồn:") + " \"" + chuyen + "\"" : ""));
                    break;
                }
            default:
                // vuaXongNv19 is set only by a fully correct telling in KhiCoKetQuaKhai. The
                // thank-you button clears it, so the ending pages play once and later visits get
                // the closing line.
                if (vuaXongNv19)
                {
                    TrangNhieu(NhiemVu19DuLieu.LOI_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv19 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Từ hôm đó cả Thành Phố chẳng ai dám đồn bậy nữa, sợ cháu lần ra."));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void VeNguoiKe19(NvChinhTienDo td)
    {
        // KeTinDon maps the current dialogue id to the teller's place in the chain; a negative
        // result, or the quest not being at step 1, closes the dialogue.
        int ghe = KeTinDon(td, maHoiThoai);
        if (ghe < 0 || td.buoc != 1) { DongHoiThoai(); return; }
        string nguoiTen = L.T(NhiemVu19DuLieu.NGUOI[td.tdNguoi[ghe]].ten);
        // While a question is pending, only "..." is shown, so no second button appears.
        if (choKetQua) { TrangChu(L.T("...")); return; }

        // td.nghe holds the dialogue ids already asked; until this one is in it, the teller only
        // offers the question button.
        if (!td.nghe.Contains(maHoiThoai))
        {
            TrangChu(L.F("Bạn hỏi {0} xem đã nghe tin đồn ấy từ ai...", nguoiTen));
            NutDuoi(L.T("Hỏi chuyện"), () =>
            {
                // choKetQua is raised before the command so a double tap sends once; the redraw
                // that follows then takes the "..." branch above.
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvNghe(maHoiThoai);
                VeHoiThoai();
                StartCoroutine(MoKhoaLenDay());
            });
            return;
        }
        // Once asked, the teller repeats their own version of the story (index ghe), plus an aside
        // when tdChuyen has an entry for them.
        string chuyen = NhiemVu19DuLieu.CauChuyen(td.tdAi, td.tdBan, ghe);
        string chuyenVat = ghe < td.tdChuyen.Count ? NhiemVu19DuLieu.ChuyenVat(td.tdChuyen[ghe]) : null;
        // Teller 0 saw it; any other teller names the one before them, tdNguoi[ghe - 1], so teller
        // 2 names tdNguoi[1]. Out-of-range or negative ids show "?".
        string loi = ghe == 0
            ? L.T("Chính mắt tôi trông thấy đấy, không ai kể cả:")
            : L.F("Tôi nghe {0} kể thế này:", ghe - 1 < td.tdNguoi.Count && td.tdNguoi[ghe - 1] >= 0 ? L.T(NhiemVu19DuLieu.NGUOI[td.tdNguoi[ghe - 1]].ten) : "?");
        TrangChu(loi + "\n\"" + (chuyen ?? "...") + "\""
            + (chuyenVat != null ? "\n\n" + L.T("À mà cháu biết không...") + " " + L.T(chuyenVat) : ""));
        NutPhu(L.T("Sổ tin đồn"), () => { DongHoiThoai(); bangChon = 19; MoBang(); });
        NutDuoi(L.T("Đóng"), DongHoiThoai);
    }

    private void MoBangKhai()
    {
        // Hộp thoại nào cũng phải ĐÓNG bảng cũ trước.
        DongHoiThoai(); DongBang(); DongBangKhai();
        // The quest check comes after the closes, so a press that arrives once the quest has left
        // step 1 just leaves nothing open.
        NvChinhTienDo td = TD;
        if (td == null || td.nv != 19 || td.buoc != 1) return;

        RectTransform goc = GiaoDienChung.DungBang(transform, "BangKhaiTinDon", L.T("Chuyện Thật Là..."),
            new Vector2(1200f, 820f), THU_TU_SO, DongBangKhai, out bangKhai);

        string[] nhan = { "Số con", "Con gì", "Ở đâu", "Lúc mấy giờ" };
        for (int i = 0; i < 4; i++)
        {
            // ii copies i because a C# for-loop variable is shared by every iteration; without it
            // the arrow lambdas would all see 4.
            int ii = i;
            // Rows sit 105 units apart from y = 230: 230, 125, 20, -85.
            float y = 230f - i * 105f;
            GiaoDienChung.Chu(goc, "Nhan" + i, L.T(nhan[i]), new Vector2(-360f, y), new Vector2(260f, 60f),
                28f, GiaoDienChung.KEM, TextAlignmentOptions.Right);
            GiaoDienChung.NutVang(goc, "Tru" + i, "<", new Vector2(-130f, y), new Vector2(90f, 80f), 40f,
                out _).onClick.AddListener(() => DoiKhai(ii, -1));
            RectTransform o = GiaoDienChung.Khung(goc, "O" + i, new Vector2(80f, y), new Vector2(300f, 80f));
            // chuKhaiO keeps each box's text so VeKhai can refresh the values without rebuilding
            // the panel.
            chuKhaiO[i] = GiaoDienChung.Chu(o, "Chu", "", Vector2.zero, new Vector2(280f, 70f), 32f, GiaoDienChung.VANG);
            GiaoDienChung.NutVang(goc, "Cong" + i, ">", new Vector2(280f, y), new Vector2(90f, 80f), 40f,
                out _).onClick.AddListener(() => DoiKhai(ii, 1));
        }
        RectTransform cau = GiaoDienChung.Khung(goc, "Cau", new Vector2(0f, -200f), new Vector2(1060f, 90f));
        chuKhaiCau = GiaoDienChung.Chu(cau, "Chu", "", Vector2.zero, new Vector2(1020f, 80f), 26f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);

        chuKhaiKq = GiaoDienChung.Chu(goc, "Kq", "", new Vector2(-250f, -315f), new Vector2(560f, 50f), 24f, TcUi.RUBY);
        GiaoDienChung.NutVang(goc, "Ke", L.T("Kể cho Bếp Trưởng"), new Vector2(300f, -315f), new Vector2(380f, 74f), 27f,
            out _).onClick.AddListener(() =>
            {
                // choKetQua blocks a second submission until KhiCoKetQuaKhai clears it.
                if (choKetQua) return;
                choKetQua = true;
                if (chuKhaiKq != null) { chuKhaiKq.text = "..."; chuKhaiKq.color = GiaoDienChung.KEM; }
                // A clone is sent so the command gets a snapshot of the four answers, separate
                // from khai, which the arrows keep editing.
                PlayerStats.Instance?.CmdNvKhaiTinDon((int[])khai.Clone());
                StartCoroutine(MoKhoaLenDay());
            });

        // Fills the boxes and preview from khai, which is not reset here, so earlier picks carry
        // over when the panel is reopened.
        VeKhai();
    }

    private void DoiKhai(int i, int buoc)
    {
        // Cycle length of each field. The number runs 1–9 and the other three run 0 to n-1, so the
        // hour runs 0–23. For example, hour 0 with -1 gives (0 - 1 + 24) % 24 = 23.
        int[] n = { 9, NhiemVu19DuLieu.VAT.Length, NhiemVu19DuLieu.NOI.Length, 24 };
        // The number is shifted to 0–8, wrapped, then shifted back; adding 9 keeps C#'s remainder
        // non-negative. E.g. 9 +1 gives ((8+1)%9+9)%9+1 = 1, and 1 -1 gives ((-1)%9+9)%9+1 = 9.
        if (i == 0) khai[0] = ((khai[0] - 1 + buoc) % 9 + 9) % 9 + 1;
        else khai[i] = (khai[i] + buoc + n[i]) % n[i];
        VeKhai();
    }

    private void VeKhai()
    {
        // The guard keeps VeKhai from writing to the text objects in chuKhaiO while no panel
        // exists.
        if (bangKhai == null) return;
        chuKhaiO[0].text = khai[0].ToString();
        chuKhaiO[1].text = L.T(NhiemVu19DuLieu.VAT[khai[1]]);
        chuKhaiO[2].text = L.T(NhiemVu19DuLieu.NOI[khai[2]]);
        chuKhaiO[3].text = L.F("{0} giờ", khai[3]);
        // The preview rebuilds the story sentence from the current picks with CauChuyen, taking
        // tdAi from the progress record, or 0 when there is none.
        if (chuKhaiCau != null) chuKhaiCau.text = "\"" + NhiemVu19DuLieu.CauChuyen(TD != null ? TD.tdAi : 0,
            khai[0], khai[1], khai[2], khai[3]) + "\"";
    }

    private void DongBangKhai()
    {
        if (bangKhai != null) Destroy(bangKhai);
        bangKhai = null;
        // chuKhaiO is not cleared; the bangKhai check in VeKhai is what keeps it unused after
        // closing.
        chuKhaiCau = chuKhaiKq = null;
    }

    // Bếp Trưởng chỉ nói còn mấy chi tiết sai chứ không nói sai ô nào — sai thì đổi rồi kể lại.
    private void KhiCoKetQuaKhai(int sai)
    {
        // The pending flag is cleared first, so both outcomes allow another submission.
        choKetQua = false;
        if (sai == 0)
        {
            DongBangKhai();
            // On success the panel closes, vuaXongNv19 is set for the ending pages, and trang is
            // reset to 0 before the dialogue is reopened.
            vuaXongNv19 = true; trang = 0;
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f);
            MoHoiThoai("NPCSummerEventInteraction");
            return;
        }
        // On failure the panel stays open with the picks intact, and only the count of wrong
        // details is shown.
        HopNhac.ChoiNot(0);
        if (chuKhaiKq != null) { chuKhaiKq.text = L.F("Bếp Trưởng lắc đầu: còn {0} chi tiết chưa đúng.", sai); chuKhaiKq.color = TcUi.RUBY; }
    }

    // ===================== NHIỆM VỤ 20 =====================

    private void VeGac20(NvChinhTienDo td)
    {
        // Same step rule as quest 19: any other active quest maps to 3.
        int buoc = td.nv == 20 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                // soCauNv20 is the question budget; each offer line is a format string filled with
                // it.
                int need = NhiemVuChinhConfig.Lay().soCauNv20;
                string[] lines = new string[NhiemVu20DuLieu.LOI_GIAO.Length];
                for (int i = 0; i < lines.Length; i++) lines[i] = L.F(NhiemVu20DuLieu.LOI_GIAO[i], need);
                TrangNhieu(lines, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
                break;
            case 1:
                TrangChu(L.T("(Ông gật đầu chờ cháu hỏi tiếp, tay vẫn ôm cổ.)"));
                NutDuoi(L.T("Hỏi ông"), MoBangGac);
                break;
            default:
                // vuaXongNv20 is set by a correct guess in KhiCoKetQuaDoan and cleared by the
                // thank-you button.
                if (vuaXongNv20)
                {
                    TrangNhieu(NhiemVu20DuLieu.LOI_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv20 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Giọng ta giờ còn to hơn xưa. Ngày Boss Thế Giới giáng xuống, ta sẽ hô cả quảng trường cùng đánh!"));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void MoBangGac()
    {
        // Closes other windows and the old copy of this panel. The method is also the refresh
        // path, called again after each dish tap.
        DongHoiThoai(); DongBang();
        DongBangGac();
        NvChinhTienDo td = TD;
        if (td == null || td.nv != 20 || td.buoc != 1) return;
        NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
        // Questions left = budget minus questions asked, floored at 0. E.g. a budget of 6 with 4
        // asked gives 2, which turns the counter red.
        int con = Mathf.Max(0, cfg.soCauNv20 - td.gcHoi.Count);

        RectTransform goc = GiaoDienChung.DungBang(transform, "BangNguoiGac", L.T("Hỏi Người Gác"),
            new Vector2(1700f, 940f), THU_TU_SO, DongBangGac, out bangGac);
        GiaoDienChung.Chu(goc, "Con", L.F("Còn {0} câu hỏi", con), new Vector2(-470f, 395f),
            new Vector2(700f, 44f), 28f, con <= 2 ? TcUi.RUBY : GiaoDienChung.TD);

        RectTransform caus = TcUi.Cuon(goc, "Cau", new Vector2(-470f, -40f), new Vector2(720f, 800f), 6, out _);
        for (int i = 0; i < NhiemVu20DuLieu.CAU.Length; i++)
        {
            int ii = i;
            // tu is question i's position in gcHoi, and its answer sits at the same position in
            // gcTra; -1 means not yet asked.
            int tu = td.gcHoi.IndexOf(i);
            RectTransform hang = TcUi.Hang(caus, "Q" + i, 46f, 8f);
            if (tu >= 0)
            {
                // An answer of 1 is a nod; a missing or any other value shows as a shake.
                bool dap = tu < td.gcTra.Count && td.gcTra[tu] == 1;
                var da = TcUi.ChuHang(hang, L.T(NhiemVu20DuLieu.CAU[i]) + "  →  " + (dap ? L.T("(gật đầu)") : L.T("(lắc đầu)")), 20f, dap ? TcUi.XANH : TcUi.RUBY, -1f, 1f,
                    TextAlignmentOptions.Left);
                // Long answered lines shrink to fit, between 13 and 20 points.
                da.enableAutoSizing = true; da.fontSizeMin = 13f; da.fontSizeMax = 20f;
            }
            else
            {
                Button b = TcUi.NutHang(hang, L.T(NhiemVu20DuLieu.CAU[i]), -1, 700f, GiaoDienChung.VANG,
                    GiaoDienChung.LONG, 19f, () =>
                    {
                        // Besides the disabled state, the click rechecks con as captured when the
                        // panel was built.
                        if (choKetQua || con <= 0) return;
                        choKetQua = true;
                        PlayerStats.Instance?.CmdNvHoiGac(ii);
                        StartCoroutine(MoKhoaLenDay());
                    });
                b.interactable = con > 0;
            }
        }

        // Lưới món: món đang chọn tô vàng, món còn khớp mọi câu trả lời thì sáng lên, còn lại mờ đi.
        int cot = 5;
        for (int m = 0; m < NhiemVu20DuLieu.MON.Length; m++)
        {
            int mm = m;
            // biet stays true only if the dish's TraLoi result for every asked question matches
            // the answer given. A dish is dimmed as soon as one answer disagrees with it.
            bool biet = true;
            for (int j = 0; j < td.gcHoi.Count && j < td.gcTra.Count; j++)
                if (NhiemVu20DuLieu.TraLoi(m, td.gcHoi[j]) != (td.gcTra[j] == 1)) { biet = false; break; }
            // Five dishes per row, 160 apart across and 84 down: dish 7 sits in column 2, row 1,
            // at (400, 246).
            Vector2 pos = new Vector2(80f + (m % cot) * 160f, 330f - (m / cot) * 84f);
            Image o = GiaoDienChung.Anh(goc, "Mon" + m, pos,
                new Vector2(150f, 74f), TcUi.The, m == monChon ? GiaoDienChung.VANG
                    : biet ? GiaoDienChung.LONG : new Color(0.12f, 0.09f, 0.06f, 0.6f), true);
            GiaoDienChung.Chu(o.transform, "Ten", L.T(NhiemVu20DuLieu.MON[m].ten), Vector2.zero,
                new Vector2(140f, 68f), 19f,
                m == monChon ? GiaoDienChung.LONG : biet ? GiaoDienChung.KEM : TcUi.MO);
            o.raycastTarget = true;
            o.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                monChon = mm;
                MoBangGac(); // đổi một món là mở lại cho dễ nhìn, chạm một cái là đổi chữ
            });
        }

        chuGacKq = GiaoDienChung.Chu(goc, "Kq", "", new Vector2(400f, -365f), new Vector2(760f, 40f), 22f, TcUi.RUBY, TextAlignmentOptions.Center, false);
        // The guess button's label and state follow monChon; -1 means no dish is picked and leaves
        // the button disabled.
        Button doan = GiaoDienChung.NutVang(goc, "Doan", monChon >= 0
                ? L.F("Đoán: {0}", L.T(NhiemVu20DuLieu.MON[monChon].ten)) : L.T("Chạm vào một món để đoán"),
            new Vector2(400f, -420f), new Vector2(560f, 66f), 25f, out _);
        doan.interactable = monChon >= 0;
        doan.onClick.AddListener(() =>
        {
            if (choKetQua || monChon < 0) return;
            choKetQua = true;
            PlayerStats.Instance?.CmdNvDoanMon(monChon);
            StartCoroutine(MoKhoaLenDay());
        });
    }

    private void DongBangGac()
    {
        if (bangGac != null) Destroy(bangGac);
        bangGac = null; chuGacKq = null;
    }

    private void KhiCoKetQuaDoan(bool dung, int monDung)
    {
        choKetQua = false;
        // monChon resets on both outcomes, so the next panel starts with no pick.
        monChon = -1;
        if (dung)
        {
            DongBangGac();
            vuaXongNv20 = true; trang = 0;
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f);
            // On a correct guess the panel closes, and dialogue WorldBossNPC reopens with
            // vuaXongNv20 set, so the ending pages show.
            MoHoiThoai("WorldBossNPC");
            return;
        }
        HopNhac.ChoiLacTong();
        // monDung is range-checked before indexing MON; anything outside it shows "?".
        string ten = monDung >= 0 && monDung < NhiemVu20DuLieu.MON.Length ? L.T(NhiemVu20DuLieu.MON[monDung].ten) : "?";
        // On a wrong guess the notice names the right dish, and no panel is closed here.
        GameNotice.Show(L.F("Sai rồi! Thật ra là: {0}.", ten) + " " + L.T("(Ông lắc đầu thật mạnh, rồi buồn bã móc túi... lại một món nữa rơi mất. Hỏi lại từ đầu thôi.)"),
            GameNotice.Kind.Warn);
    }

    // ===================== NHIỆM VỤ 22 =====================

    private void VeChoDen22(NvChinhTienDo td)
    {
        NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
        // Same step rule: any other active quest maps to 3.
        int buoc = td.nv == 22 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                string[] lines = new string[NhiemVu22DuLieu.LOI_GIAO.Length];
                // The offer lines are filled with soLanThuNv22, the number of attempts.
                for (int i = 0; i < lines.Length; i++) lines[i] = L.F(NhiemVu22DuLieu.LOI_GIAO[i], cfg.soLanThuNv22);
                TrangNhieu(lines, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
                break;
            case 1:
                // okKq holds two numbers per attempt, so attempts used = Count / 2. E.g. 6 entries
                // with 8 allowed leaves 5.
                TrangChu(L.F("Rương để ngay đây. Gắn 4 hạt ngọc rồi nghe nó kêu \"cạch\", \"tách\" mấy tiếng. Còn {0} lần thử.", Mathf.Max(0, cfg.soLanThuNv22 - td.okKq.Count / 2)));
                NutDuoi(L.T("Mở rương"), MoBangKhoa);
                break;
            default:
                if (vuaXongNv22)
                {
                    TrangNhieu(NhiemVu22DuLieu.LOI_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv22 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Cái rương ấy ta cất kỹ rồi. Có món gì hay cứ ghé Chợ Đen nhé."));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    // Vẽ một hạt ngọc: viền tối, hạt màu (hoặc khe trống) và đốm bóng khi có màu.
    private Image VeNgoc(Transform cha, string ten, Vector2 pos, float co, int mau)
    {
        // The outer circle is 8 units larger than the gem, giving a 4-unit dark ring on each side.
        var img = GiaoDienChung.Anh(cha, ten, pos, new Vector2(co + 8f, co + 8f), HinhTron(),
            new Color(0.25f, 0.17f, 0.1f, 1f), false);
        // A mau in range takes its colour from MAU_NGOC; -1 (an empty slot) or any other
        // out-of-range value uses MAU_KHE_TRONG.
        GiaoDienChung.Anh(img.transform, "Hat", Vector2.zero, new Vector2(co, co), HinhTron(),
            mau >= 0 && mau < MAU_NGOC.Length ? MAU_NGOC[mau] : MAU_KHE_TRONG, false);
        // The highlight dot is drawn for any mau of 0 or more, placed up and to the left at 18% of
        // the size.
        if (mau >= 0) GiaoDienChung.Anh(img.transform, "Bong", new Vector2(-co * 0.18f, co * 0.18f),
            new Vector2(co * 0.28f, co * 0.28f), HinhTron(), new Color(1f, 1f, 1f, 0.55f), false);
        // Callers make this outer image clickable.
        return img;
    }

    // BẢNG KHOÁ: khe gắn 4 hạt trên, kho ngọc mỗi màu một viên, [Thử]/[Gỡ hết] rồi bảng bên phải
    // liệt kê từng lần thử với số "cạch"/"tách".
    private void MoBangKhoa()
    {
        // Closes everything, then rebuilds from state; every slot, gem and clear tap calls this
        // again to refresh the panel.
        DongHoiThoai(); DongBang();
        DongBangKhoa();
        NvChinhTienDo td = TD;
        if (td == null || td.nv != 22 || td.buoc != 1) return;
        NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
        // xong is the number of attempts already recorded, at two okKq values each.
        int xong = td.okKq.Count / 2;
        int con = Mathf.Max(0, cfg.soLanThuNv22 - xong);

        RectTransform goc = GiaoDienChung.DungBang(transform, "BangOKhoa", L.T("Ổ Khoá Hạt Ngọc"),
            new Vector2(1500f, 960f), THU_TU_SO, DongBangKhoa, out bangKhoa);
        GiaoDienChung.Chu(goc, "Con", L.F("Còn {0} lần thử", con), new Vector2(-330f, 405f),
            new Vector2(620f, 44f), 28f, con <= 2 ? TcUi.RUBY : GiaoDienChung.TD, TextAlignmentOptions.Left);

        // Khe gắn (chạm khe để gỡ hạt)
        RectTransform khung = GiaoDienChung.Khung(goc, "OKhoa", new Vector2(-330f, 260f), new Vector2(640f, 170f));
        for (int i = 0; i < 4; i++)
        {
            int ii = i;
            // khoaThu holds the four slot colours, with -1 for empty; tapping a slot empties it.
            Image k = VeNgoc(khung, "Khe" + i, new Vector2(-225f + i * 150f, 0f), 104f, khoaThu[i]);
            k.raycastTarget = true;
            k.gameObject.AddComponent<Button>().onClick.AddListener(() => { khoaThu[ii] = -1; MoBangKhoa(); });
        }
        // Kho ngọc
        for (int m = 0; m < NhiemVu22DuLieu.MAU.Length; m++)
        {
            int mm = m;
            // Gems are 104 apart; the 2.5 offset centres a six-colour row on x = -330, with m = 0
            // at -590.
            Vector2 pos = new Vector2(-330f + (m - 2.5f) * 104f, 105f);
            Image v = VeNgoc(goc, "Ngoc" + m, pos, 78f, m);
            v.raycastTarget = true;
            v.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                // A gem fills the first empty slot and is not used up, so one colour can fill
                // several slots; with all four filled, a tap does nothing.
                int o = System.Array.IndexOf(khoaThu, -1);
                if (o < 0) return;
                khoaThu[o] = mm;
                HopNhac.ChoiNot(mm);
                MoBangKhoa();
            });
            GiaoDienChung.Chu(goc, "TenNgoc" + m, L.T(NhiemVu22DuLieu.MAU[m]), pos + new Vector2(0f, -62f),
                new Vector2(100f, 28f), 19f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        }

        // Nút [Thử] chỉ sáng khi 4 khe đã gắn đủ và còn lượt.
        bool du = System.Array.IndexOf(khoaThu, -1) < 0;
        Button thu = GiaoDienChung.NutVang(goc, "Thu", L.T("Thử mở khoá"), new Vector2(-470f, -60f), new Vector2(300f, 66f), 26f, out _);
        // Enabled only when no slot is -1 and tries remain.
        thu.interactable = du && con > 0;
        thu.onClick.AddListener(() =>
        {
            // The click rechecks that no result is pending and that every slot is filled.
            if (choKetQua || System.Array.IndexOf(khoaThu, -1) >= 0) return;
            choKetQua = true;
            // khoaKqCuoi is a field, so the "..." survives the rebuilds this panel does.
            khoaKqCuoi = "...";
            // Sends a copy of the four slots, as with the quest 19 answers.
            PlayerStats.Instance?.CmdNvThuKhoa((int[])khoaThu.Clone());
            StartCoroutine(MoKhoaLenDay());
        });
        // Clear sets every slot to -1 and rebuilds the panel.
        GiaoDienChung.NutVang(goc, "Go", L.T("Gỡ hết hạt"), new Vector2(-170f, -60f), new Vector2(260f, 66f), 24f,
            out _).onClick.AddListener(() => { for (int i = 0; i < khoaThu.Length; i++) khoaThu[i] = -1; MoBangKhoa(); });
        GiaoDienChung.Chu(goc, "Kq", khoaKqCuoi, new Vector2(-330f, -150f), new Vector2(640f, 60f), 25f, GiaoDienChung.VANG);

        // Dòng mẹo dài — cho tự co chữ.
        TextMeshProUGUI meo = GiaoDienChung.Chu(goc, "Meo", L.T("Mẹo: lần đầu thử 2 màu (ví dụ đỏ đỏ vàng vàng). Đếm tổng \"cạch\" + \"tách\" là biết mã có bao nhiêu hạt của các màu đó."),
            new Vector2(-330f, -300f), new Vector2(640f, 180f), 20f, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        meo.enableAutoSizing = true; meo.fontSizeMin = 13f; meo.fontSizeMax = 20f;

        // Bảng các lần đã thử: mỗi lần lưu 4 hạt ở okThu và 2 số (cạch, tách) ở okKq.
        RectTransform dem = GiaoDienChung.Khung(goc, "SoThu", new Vector2(390f, -20f), new Vector2(640f, 830f));
        GiaoDienChung.Chu(dem, "TieuDe", L.T("Các lần đã thử"), new Vector2(0f, 380f), new Vector2(600f, 40f), 25f, GiaoDienChung.TD, TextAlignmentOptions.Left);
        // Co chiều cao hàng để vừa đủ số lần thử.
        float yHang = Mathf.Min(66f, 720f / Mathf.Max(1, cfg.soLanThuNv22));
        if (xong == 0)
            GiaoDienChung.Chu(dem, "Trong", L.T("Chưa thử lần nào. Chạm hạt ngọc bên trái để gắn vào khe, chạm khe để gỡ ra."),
                new Vector2(0f, 300f), new Vector2(600f, 90f), 20f, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        // Rows are spaced yHang = min(66, 720 / tries), so 8 tries gives 66 and 15 gives 48. The
        // i*4+3 bound skips any attempt whose four gems are not all in okThu.
        for (int i = 0; i < xong && i * 4 + 3 < td.okThu.Count; i++)
        {
            float hay = 320f - i * yHang;
            GiaoDienChung.Chu(dem, "So" + i, (i + 1) + ".", new Vector2(-280f, hay), new Vector2(40f, 40f), 20f,
                GiaoDienChung.KEM, TextAlignmentOptions.Right, false);
            // Gem size leaves a 12-unit gap and is capped at 46, so rows of 48 give 36-unit gems.
            float co = Mathf.Min(46f, yHang - 12f);
            for (int k = 0; k < 4; k++) VeNgoc(dem, "N" + i + "_" + k, new Vector2(-220f + k * (co + 14f), hay), co, td.okThu[i * 4 + k]);
            // Attempt i's counts are okKq[2i] (cạch) and okKq[2i+1] (tách); a result of 0 + 0 is
            // greyed out.
            int cach = td.okKq[i * 2], tach = td.okKq[i * 2 + 1];
            GiaoDienChung.Chu(dem, "Kq" + i, L.F("cạch ×{0}  ·  tách ×{1}", cach, tach), new Vector2(160f, hay),
                new Vector2(300f, 40f), 22f, cach + tach == 0 ? TcUi.MO : GiaoDienChung.VANG, TextAlignmentOptions.Left);
        }
    }

    /// <summary>
    /// Destroys the lock panel; the slot contents in khoaThu stay for the next opening.
    /// </summary>
    private void DongBangKhoa() { if (bangKhoa != null) Destroy(bangKhoa); bangKhoa = null; }
}
