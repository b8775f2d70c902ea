/*
 * Builds the dialogue pages for the main-quest characters of quests one to seven, choosing each
 * page from a progress object (its quest number nv, its step buoc and per-quest lists) and from
 * the vuaXongNv flags. Player choices go out through PlayerStats.Instance Cmd calls, and most
 * buttons then call DongHoiThoai or VeHoiThoai. The draw methods share several fields: trang is
 * the page index for multi-page talks, choKetQua blocks repeat sends while a request is pending,
 * and thuChon and phanHoi hold the chosen letter and the last feedback line. KhiCoKetQuaDuaThu
 * takes a letter-delivery result, clears choKetQua and thuChon, sets the feedback and calls
 * VeHoiThoai when hoiThoai is non-null.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Shows a witness one statement per page and adds one final page with the items they point
    /// out, so the page count is the statement count plus one. Example: with three statements, tong
    /// is 4; trang 0 to 2 show the statements labelled 1/4 to 3/4, and trang 3 shows the item list
    /// labelled 4/4.
    /// </summary>
    private void VeNhanChung(NhiemVu2DuLieu.NhanChung nc)
    {
        int tong = nc.loi.Length + 1;

        if (trang < nc.loi.Length)
        {
            TrangChu(L.T(nc.loi[trang]), string.Format("{0}/{1}", trang + 1, tong));
            // Tiếp moves trang forward and calls VeHoiThoai, so the same method runs again with
            // the next page index.
            NutDuoi(L.T("Tiếp"), () => { trang++; VeHoiThoai(); });
            return;
        }

        GiaoDienChung.Chu(ruotHoiThoai, "TieuDe", L.T("Mấy thứ tôi thấy lạ:"), new Vector2(0, 230),
            new Vector2(740, 40), 27, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left, true);

        // Each item card sits 105 units below the one above it, and cards are 96 tall, which
        // leaves a 9-unit gap. For three items the centres are at y = 150, 45 and -60.
        for (int i = 0; i < nc.vat.Length; i++)
            TheVat(ruotHoiThoai, nc.vat[i],
                new Vector2(0, 150f - i * 105), new Vector2(760, 96), 24, 19);

        GiaoDienChung.Chu(ruotHoiThoai, "Trang",
            string.Format("{0}/{1}", tong, tong), new Vector2(-260, -195), new Vector2(200, 40), 24,
            TcUi.MO, TMPro.TextAlignmentOptions.Left);
        // Records the witness by its code, then closes the dialogue.
        NutDuoi(L.T("Ghi vào sổ"),
            () => { PlayerStats.Instance?.CmdNvNghe(nc.ma); DongHoiThoai(); });
    }

    /// <summary>
    /// Uses the same paging as VeNhanChung: one page per line of k.loi, then one final page with
    /// the guest's portrait and seating instructions.
    /// </summary>
    private void VeKhach(NhiemVu3DuLieu.Khach k)
    {
        int tong = k.loi.Length + 1;

        if (trang < k.loi.Length)
        {
            TrangChu(L.T(k.loi[trang]), string.Format("{0}/{1}", trang + 1, tong));
            NutDuoi(L.T("Tiếp"), () => { trang++; VeHoiThoai(); });
            return;
        }

        GiaoDienChung.Chu(ruotHoiThoai, "TieuDe", L.T("Lời dặn chỗ ngồi:"), new Vector2(0, 230),
            new Vector2(740, 40), 27, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left, true);

        RectTransform hinh = GiaoDienChung.Khung(ruotHoiThoai, "Hinh",
            new Vector2(-300, 100), new Vector2(150, 150));
        Image anh = GiaoDienChung.Anh(hinh, "Anh", Vector2.zero, new Vector2(120, 120),
            NhiemVu3DuLieu.Anh(k.hinh), Color.white);
        anh.preserveAspect = true;

        RectTransform khung = GiaoDienChung.Khung(ruotHoiThoai, "Dan",
            new Vector2(85, 100), new Vector2(590, 150));
        // The instruction lines can be long, so the text is auto-sized between 18 and 27 to fit
        // the 550×130 box.
        TMPro.TextMeshProUGUI chu = GiaoDienChung.Chu(khung, "Chu", DongDan(k), Vector2.zero,
            new Vector2(550, 130), 27, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.MidlineLeft);
        chu.enableAutoSizing = true;
        chu.fontSizeMin = 18;
        chu.fontSizeMax = 27;

        GiaoDienChung.Chu(ruotHoiThoai, "GhiChu",
            L.T("Lời dặn được ghi vào Sổ Khách Mời. Mời đủ 7 người rồi về Trưởng Làng xếp chỗ."), new Vector2(0, -40),
            new Vector2(740, 60), 22, TcUi.MO, TMPro.TextAlignmentOptions.Center);

        // "{0}/{0}" prints the total twice, for example 4/4, which matches the last-page label in
        // VeNhanChung.
        GiaoDienChung.Chu(ruotHoiThoai, "Trang", string.Format("{0}/{0}", tong),
            new Vector2(-260, -195), new Vector2(200, 40), 24, TcUi.MO, TMPro.TextAlignmentOptions.Left);
        NutDuoi(L.T("Ghi vào sổ"),
            () => { PlayerStats.Instance?.CmdNvNghe(k.ma); DongHoiThoai(); });
    }

    /// <summary>
    /// Puts each entry of k.dan on its own line with a bullet in front, after passing it through
    /// L.T. A newline is added only between entries, so the text never ends with a newline, and an
    /// empty array gives an empty string.
    /// </summary>
    private static string DongDan(NhiemVu3DuLieu.Khach k)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string d in k.dan)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append("•  ").Append(L.T(d));
        }
        return sb.ToString();
    }

    /// <summary>Vẽ một ngăn vật chứng.</summary>
    private static RectTransform TheVat(Transform cha, int ma, Vector2 tam, Vector2 co,
        float coTen, float coGhi)
    {
        // TimVat can return null; in that case the name shows "?" and the note is skipped, but the
        // card and image are still drawn.
        NhiemVu2DuLieu.VatChung v = NhiemVu2DuLieu.TimVat(ma);
        RectTransform the = GiaoDienChung.Khung(cha, "Vat" + ma, tam, co);

        // The image is a square as tall as the card minus 14. With co = (760, 96): kc = 82, and
        // the image centre x = -380 + 10 + 41 = -329, which keeps its left edge 10 units inside
        // the card.
        float kc = co.y - 14;
        Image anh = GiaoDienChung.Anh(the, "Anh", new Vector2(-co.x / 2 + 10 + kc / 2, 0),
            new Vector2(kc, kc), NhiemVu2DuLieu.Anh(ma), Color.white);
        anh.preserveAspect = true;

        // mep is the left edge of the text column and rT is its width. With co = (760, 96): mep =
        // -380 + 24 + 82 = -274, rT = 760 - 82 - 40 = 638, so the column is centred at x = 45 and
        // ends 16 units short of the card's right edge.
        float mep = -co.x / 2 + 24 + kc;
        float rT = co.x - kc - 40;
        GiaoDienChung.Chu(the, "Ten", v != null ? L.T(v.ten) : "?",
            new Vector2(mep + rT / 2, kc * 0.22f), new Vector2(rT, kc * 0.45f), coTen,
            GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left, true);

        // If coGhi is zero or less, only the name is drawn, with no note line.
        if (coGhi > 0 && v != null)
        {
            TMPro.TextMeshProUGUI ghi = GiaoDienChung.Chu(the, "Ghi", L.T(v.ghiChu),
                new Vector2(mep + rT / 2, -kc * 0.20f), new Vector2(rT, kc * 0.55f), coGhi,
                GiaoDienChung.KEM, TMPro.TextAlignmentOptions.TopLeft);
            // The note can shrink to size 13 so a long note stays inside its area, and it never
            // grows past coGhi.
            ghi.enableAutoSizing = true;
            ghi.fontSizeMin = 13;
            ghi.fontSizeMax = coGhi;
        }
        return the;
    }

    /// <summary>
    /// Handles the first quest by step. Step 0 gives the quest only after goi.duocNhan is true.
    /// Step 1 checks how many people are still to meet. Step 2 hands off to VeCauHoi. Any other
    /// step shows the completion line.
    /// </summary>
    private void VeTruongLang1(NvChinhTienDo td)
    {
        if (td.buoc == 0)
        {
            if (!goi.duocNhan)
            {
                TrangChu(L.T("Cháu cứ làm xong phần hướng dẫn tân thủ đã, rồi quay lại đây ta giao việc cho nhé!"));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                return;
            }
            TrangNhieu(NhiemVuChinhDuLieu.TL_GIAO, L.T("Nhận nhiệm vụ"),
                () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
            return;
        }

        if (td.buoc == 1)
        {
            // thieu counts the people still to meet; when it is positive, the quiz button is not
            // offered.
            int thieu = TongCanGap() - SoDaGap();
            if (thieu > 0)
            {
                TrangChu(L.F("Cháu còn {0} người chưa gặp. Mở nút Nhiệm Vụ ở cột bên phải để xem còn ai nhé.", thieu));
                // Sets bangChon to 1 before calling MoBang, so the list opens on the first quest's
                // entries.
                NutDuoi(L.T("Xem danh sách"), () => { DongHoiThoai(); bangChon = 1; MoBang(); });
                return;
            }
            // The quiz cannot ask more questions than there are people to meet. For example,
            // soCauHoi = 10 and 7 people to meet gives 7 questions.
            int soCau = Mathf.Min(NhiemVuChinhConfig.Lay().soCauHoi, TongCanGap());
            TrangChu(L.F("Giỏi lắm, chào đủ cả rồi! Giờ trả lời {0} câu hỏi của ta. Sai thì cứ chọn lại, không sao cả.", soCau));
            // The choKetQua guard lets the first press send CmdNvBatDauHoi once. Later presses
            // return at once, and the label reads "Đang chờ..." until choKetQua is cleared.
            NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Bắt đầu"), () =>
            {
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvBatDauHoi();
                VeHoiThoai();
            });
            return;
        }

        if (td.buoc == 2)
        {
            VeCauHoi(td);
            return;
        }

        TrangChu(L.T("Nhiệm vụ đầu tiên cháu làm xong rồi. Việc tiếp theo ta sẽ giao sau nhé!"));
        NutDuoi(L.T("Cảm ơn ông!"), DongHoiThoai);
    }

    // =================== Nhiệm vụ 2: Vụ hạt giống ===================

    private void VeTruongLang2(NvChinhTienDo td)
    {
        // The reward page from finishing quest one is checked before the step, so it appears
        // first. Tiếp clears the flag and resets trang to 0, so the quest-two talk starts at its
        // first page.
        if (vuaXongNv1)
        {
            TrangChu(L.T("Cháu thuộc làng như người ở đây lâu năm rồi! Đây là chút quà của làng, chào mừng tới Buôn Làng Xì Teen."));
            NutDuoi(L.T("Tiếp"), () => { vuaXongNv1 = false; trang = 0; VeHoiThoai(); });
            return;
        }

        if (td.buoc == 0)
        {
            TrangNhieu(NhiemVu2DuLieu.TL_GIAO, L.T("Nhận vụ án"),
                () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
            return;
        }

        if (td.buoc == 1)
        {
            // thieu compares the fixed witness list with the witnesses heard; the rebuild button
            // appears only when it reaches zero.
            int thieu = NhiemVu2DuLieu.NHAN_CHUNG.Length - SoDaNghe();
            if (thieu > 0)
            {
                TrangChu(L.F("Cháu còn {0} nhân chứng chưa hỏi. Mở nút Nhiệm Vụ bên phải để xem còn ai, hoặc xem lại Sổ Vật Chứng.", thieu));
                // The evidence-book button is added in both branches, so the book stays reachable
                // while witnesses are still missing.
                NutPhu(L.T("Sổ Vật Chứng"), MoSo);
                NutDuoi(L.T("Xem danh sách"), () => { DongHoiThoai(); bangChon = 2; MoBang(); });
            }
            else
            {
                TrangChu(L.T("Đủ 5 lời khai rồi. Giờ dựng lại vụ án cho ta: 5 món, mỗi người một món, từ chuyện xảy ra SỚM NHẤT tới MUỘN NHẤT."));
                NutPhu(L.T("Sổ Vật Chứng"), MoSo);
                NutDuoi(L.T("Dựng lại vụ án"), MoBangDung);
            }
            return;
        }

        // Any step other than 0 or 1 reaches this point. The closing talk shows once while
        // vuaXongNv2 is set, and after that only the short line below appears.
        if (vuaXongNv2)
        {
            TrangNhieu(NhiemVu2DuLieu.TL_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv2 = false; DongHoiThoai(); });
            return;
        }

        TrangChu(L.T("Vụ hạt giống xong xuôi cả rồi, nhờ cháu đấy. Việc tiếp theo ta sẽ giao sau nhé!"));
        NutDuoi(L.T("Cảm ơn ông!"), DongHoiThoai);
    }

    // =================== Nhiệm vụ 3: Tiệc vui ===================

    private void VeTruongLang3(NvChinhTienDo td)
    {
        if (vuaXongNv2)
        {
            // The quest-two ending is also checked here. Tiếp clears the flag and resets trang
            // instead of closing, so the same dialogue goes on into quest three.
            TrangNhieu(NhiemVu2DuLieu.TL_KET, L.T("Tiếp"), () => { vuaXongNv2 = false; trang = 0; VeHoiThoai(); });
            return;
        }

        // If the progress belongs to a different quest, the step is treated as 3, which leads to
        // the ending or the after-quest line below.
        int buoc = td.nv == 3 ? td.buoc : 3;

        if (buoc == 0)
        {
            TrangNhieu(NhiemVu3DuLieu.TL_GIAO, L.T("Nhận lời nhờ"),
                () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
            return;
        }

        if (buoc == 1)
        {
            // Counts guests still to invite; the seating board opens only when none are left.
            int thieu = NhiemVu3DuLieu.KHACH.Length - SoDaMoi();
            if (thieu > 0)
            {
                TrangChu(L.F("Cháu còn {0} vị khách chưa mời. Mở nút Nhiệm Vụ bên phải để xem còn ai, hoặc xem lại Sổ Khách Mời.", thieu));
                NutPhu(L.T("Sổ Khách Mời"), MoSoKhach);
                NutDuoi(L.T("Xem danh sách"), () => { DongHoiThoai(); bangChon = 3; MoBang(); });
            }
            else
            {
                TrangChu(L.T("Đủ 7 vị khách nhận lời rồi! Giờ xếp chỗ ngồi giúp ta: ghế 1 là của ta, cửa sổ ở phía ghế 3 và 4. Xếp sao cho cả bàn cùng vui nhé."));
                NutPhu(L.T("Sổ Khách Mời"), MoSoKhach);
                NutDuoi(L.T("Xếp chỗ ngồi"), MoBangXep);
            }
            return;
        }

        if (vuaXongNv3)
        {
            TrangNhieu(NhiemVu3DuLieu.TL_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv3 = false; DongHoiThoai(); });
            return;
        }

        TrangChu(L.T("Tiệc vui quá cháu ạ. À, ta nghe Người Quản Lý Nhân Công trong làng đang cuống lên vì chuyện gì đó, cháu ghé hỏi thử xem!"));
        NutDuoi(L.T("Cảm ơn ông!"), DongHoiThoai);
    }

    // =================== Nhiệm vụ 4: Khúc xương của chú chó ===================

    private void VeNguoiGiao4(NvChinhTienDo td)
    {
        // Steps 0 to 2 are explicit cases; every other value falls through to default, which shows
        // the ending or the after-quest line.
        switch (td.buoc)
        {
            case 0:
                TrangNhieu(NhiemVu4DuLieu.LOI_GIAO, L.T("Nhận khúc xương"),
                    () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
                break;

            case 1:
                // A positive td.xuong means a bone is still held, so no new one is offered. At
                // zero, the button asks for another bone through CmdNvXinXuong.
                if (td.xuong > 0)
                {
                    TrangChu(L.T("Cháu vẫn còn khúc xương đó mà! Mang cho con chó nào đó ăn thử xem. Chó có ở Làng, Thành Phố, Khu Rừng, Nhà Tù, Vườn Cây đấy."));
                    NutDuoi(L.T("Đi tìm chó"), DongHoiThoai);
                }
                else
                {
                    TrangChu(L.T("Con đó không phải à? Chán thật... Đây, khúc xương khác này. Cháu thử con chó khác xem sao."));
                    NutDuoi(L.T("Nhận khúc xương"),
                        () => { PlayerStats.Instance?.CmdNvXinXuong(); DongHoiThoai(); });
                }
                break;

            case 2:
                TrangChu(L.T("Đúng nó rồi! Chùm chìa khoá nhà kho của tôi, còn dính nước dãi chó đây này. Cảm ơn cháu nhiều lắm!"));
                // Like the other pending buttons, this sends CmdNvTraDo once and relabels itself
                // while choKetQua is set.
                NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Trả chìa khoá"), () =>
                {
                    if (choKetQua) return;
                    choKetQua = true;
                    PlayerStats.Instance?.CmdNvTraDo();
                    VeHoiThoai();
                });
                break;

            default:
                if (vuaXongNv4)
                {
                    TrangNhieu(NhiemVu4DuLieu.LOI_KET, L.T("Cảm ơn bác!"),
                        () => { vuaXongNv4 = false; DongHoiThoai(); });
                }
                else
                {
                    TrangChu(L.T("Chùm chìa khoá giờ tôi đeo luôn trên cổ rồi, chó nào tha được nữa! Cảm ơn cháu lần nữa nhé."));
                    NutDuoi(L.T("Đóng"), DongHoiThoai);
                }
                break;
        }
    }

    // =================== Nhiệm vụ 5: Cô Giúp Việc hết đường về ===================

    private void VeNguoiGiao5(NvChinhTienDo td)
    {
        // The quest-four ending is checked first here as well. Tiếp clears the flag and resets
        // trang so the talk continues straight into quest five.
        if (vuaXongNv4)
        {
            TrangNhieu(NhiemVu4DuLieu.LOI_KET, L.T("Tiếp"), () => { vuaXongNv4 = false; trang = 0; VeHoiThoai(); });
            return;
        }

        if (td.buoc == 0)
        {
            TrangNhieu(NhiemVu5DuLieu.LOI_GIAO, L.T("Đi đón cô ấy"),
                () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
            return;
        }

        // This check does not look at td.nv. Step 3 shows the finished line, and every other
        // non-zero step shows the waiting prompt.
        TrangChu(L.T(td.buoc == 3 ? "Cô giúp việc về tới làng an toàn rồi, đang hăng hái cắt lúa bằng cây liềm mới mài. Cảm ơn cháu nhé!" : "Cô giúp việc đang chờ ở Nhà Tù, chỗ Quản Giáo. Cháu dẫn cô ấy giúp tôi nhé!"));
        NutDuoi(L.T("Đóng"), DongHoiThoai);
    }

    // =================== Nhiệm vụ 6: Ba con bướm cho bộ tranh ===================

    /// <summary>Người giao NV6; khi đủ ba con bướm thì nút Đưa bướm xuất hiện.</summary>
    private void VeNguoiGiao6(NvChinhTienDo td)
    {
        // Progress from another quest is treated as step 3, so this character then shows only the
        // ending or the after-quest line.
        int buoc = td.nv == 6 ? td.buoc : 3;

        if (buoc == 0)
        {
            // While the accept request is pending, only "..." is drawn and no button is added.
            if (choKetQua)
            {
                TrangChu(L.T("..."));
                return;
            }
            // Unlike quests one to five, accepting keeps the dialogue open and draws it again, so
            // the "..." page above shows until choKetQua is cleared.
            TrangNhieu(NhiemVu6DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
            {
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvNhan();
                VeHoiThoai();
            });
            return;
        }

        if (buoc == 1)
        {
            // The butterfly list comes from TaDanhSach, built from td.buom and td.daBat with L.T
            // passed in.
            TrangChu(L.F("Ba con bướm cô cần đây:\n\n{0}\nBướm hay lượn ở Làng và Đồng Đất. Tới gần con nào thì bấm \"Vợt\" dưới nó. Nhầm con là nó bay mất đấy!",
                NhiemVu6DuLieu.TaDanhSach(td.buom, td.daBat, L.T)));
            NutDuoi(L.T("Đi tìm bướm"), DongHoiThoai);
            return;
        }

        if (buoc == 2)
        {
            TrangChu(L.T("Đủ cả ba con rồi à? Đưa cô xem nào!"));
            NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Đưa bướm"), () =>
            {
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvNopBuom();
                VeHoiThoai();
            });
            return;
        }

        if (vuaXongNv6)
        {
            TrangNhieu(NhiemVu6DuLieu.LOI_KET, L.T("Cảm ơn cô!"), () => { vuaXongNv6 = false; DongHoiThoai(); });
            return;
        }

        TrangChu(L.T("Bộ tranh ép hoa xong rồi, ai đi qua cũng khen con bướm. Cảm ơn cháu nhé!"));
        NutDuoi(L.T("Đóng"), DongHoiThoai);
    }

    // =================== Nhiệm vụ 7: Năm lá thư cho đêm họp mặt ===================

    /// <summary>Lão Gác Đêm: giao năm lá thư, niêm lại lá hỏng và nhận hồi âm.</summary>
    private void VeLao7(NvChinhTienDo td)
    {
        // Progress from another quest is treated as step 3, the ending branch.
        int buoc = td.nv == 7 ? td.buoc : 3;

        if (buoc == 0)
        {
            if (choKetQua)
            {
                TrangChu(L.T("..."));
                return;
            }
            TrangNhieu(NhiemVu7DuLieu.LOI_GIAO, L.T("Nhận năm lá thư"), () =>
            {
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvNhan();
                VeHoiThoai();
            });
            return;
        }

        if (buoc == 1)
        {
            // The letter-book button is added before the branch, so it appears whether or not
            // letters need resealing.
            NutPhu(L.T("Sổ Thư"), MoSoThu);
            // Any damaged letter makes resealing the only way forward. The button shows how many
            // letters and sends CmdNvNiemLai once.
            if (td.thuHong.Count > 0)
            {
                TrangChu(L.T("Lại bóc nhầm à? Đưa đây lão niêm lại cho. Lần này nghĩ cho kỹ rồi hãy đưa nhé!"));
                NutDuoi(choKetQua ? L.T("Đang chờ...") : L.F("Niêm lại {0} lá", td.thuHong.Count), () =>
                {
                    if (choKetQua) return;
                    choKetQua = true;
                    PlayerStats.Instance?.CmdNvNiemLai();
                    VeHoiThoai();
                });
            }
            else
            {
                // Only clues whose holder field equals 7 are listed here. DanhSachKhung supplies
                // the time-slot text shown after them.
                TrangChu(L.F("Lão nhớ được thế này:\n\n{0}\nNgày của lão tính từ 6 giờ sáng: {1}. \"Trước\" là rảnh sớm hơn trong ngày, \"ngay sau\" là khung giờ liền sau.\nGhép đủ manh mối rồi hãy đưa. Mở Sổ Thư mà ghi chép cho khỏi rối!",
                    DongManh(td, 7, true), NhiemVu7DuLieu.DanhSachKhung()));
                NutDuoi(L.T("Đi đưa thư"), DongHoiThoai);
            }
            return;
        }

        if (buoc == 2)
        {
            TrangChu(L.T("Cả năm người đều hồi âm rồi à? Đưa lão xem nào!"));
            NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Trao hồi âm"), () =>
            {
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvTraHoiAm();
                VeHoiThoai();
            });
            return;
        }

        if (vuaXongNv7)
        {
            TrangNhieu(NhiemVu7DuLieu.LOI_KET, L.T("Cảm ơn lão!"),
                () => { vuaXongNv7 = false; DongHoiThoai(); });
            return;
        }

        TrangChu(L.T("Đêm qua cả hội ngồi kể chuyện tới sáng, chẳng ai nhắc chuyện giận hờn nữa. Lão vui lắm."));
        NutDuoi(L.T("Đóng"), DongHoiThoai);
    }

    /// <summary>
    /// td.manh is read as a flat list in groups of four: a holder index, then three values passed
    /// to ChuManh. Groups whose holder differs from giu are skipped. The loop condition drops a
    /// trailing incomplete group; for example, Count 10 reads groups at 0 and 4 and ignores the
    /// last two values. No match gives an empty string.
    /// </summary>
    private static string DongManh(NvChinhTienDo td, int giu, bool chamDau)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i + 3 < td.manh.Count; i += 4)
        {
            if (td.manh[i] != giu) continue;
            if (sb.Length > 0) sb.Append('\n');
            if (chamDau) sb.Append("•  ");
            sb.Append(NhiemVu7DuLieu.ChuManh(giu, td.manh[i + 1], td.manh[i + 2], td.manh[i + 3], L.T));
        }
        return sb.ToString();
    }

    /// <summary>Người nhận thư: kể lời nhờ trước, sau đó hiện manh mối và các lá thư để chọn đưa.</summary>
    private void VeNguoiGiu7(NvChinhTienDo td)
    {
        // The holder is found from maHoiThoai; if there is none, the dialogue closes immediately.
        int i = NhiemVu7DuLieu.ChiSoGiu(maHoiThoai);
        NhiemVu7DuLieu.Nguoi giu = NhiemVu7DuLieu.NguoiGiu(i);
        if (giu == null)
        {
            DongHoiThoai();
            return;
        }

        // The holder's request must be heard and recorded with CmdNvNghe before any clues or
        // letters are shown. The accept step uses the same pending guard and "..." page as VeLao7.
        if (!td.nghe.Contains(giu.ma))
        {
            if (choKetQua)
            {
                TrangChu(L.T("..."));
                return;
            }
            TrangNhieu(giu.loi, L.T("Ghi vào sổ"), () =>
            {
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvNghe(giu.ma);
                VeHoiThoai();
            });
            return;
        }

        // A negative recipient index means daGiao is false, so the thanks line never shows for
        // that holder.
        int ma = NhiemVu7DuLieu.ChiSoNhan(giu.ma);
        bool daGiao = ma >= 0 && td.daGiao.Contains(ma);
        TMPro.TextMeshProUGUI dong = GiaoDienChung.Chu(
            GiaoDienChung.Khung(ruotHoiThoai, "Loi", new Vector2(0, 150), new Vector2(760, 190)),
            "Chu", L.T("Tôi biết thế này:") + "\n" + DongManh(td, i, true), Vector2.zero,
            new Vector2(720, 170), 24, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.TopLeft);
        dong.enableAutoSizing = true;
        dong.fontSizeMin = 15;
        dong.fontSizeMax = 24;
        NutPhu(L.T("Sổ Thư"), MoSoThu);

        // When DuaThuDuoc is false, no letter picker is drawn. The thanks line appears only if
        // this recipient already got a letter; either way only a close button remains.
        if (!DuaThuDuoc(giu.ma))
        {
            if (daGiao)
            {
                GiaoDienChung.Chu(ruotHoiThoai, "DaNhan",
                    L.T("Thư của lão Gác Đêm tôi nhận rồi, đọc đi đọc lại mấy lần. Cảm ơn cháu."), new Vector2(0, -30),
                    new Vector2(740, 110), 24, TcUi.XANH, TMPro.TextAlignmentOptions.Center);
            }
            NutDuoi(L.T("Đóng"), DongHoiThoai);
            return;
        }

        // A negative hour leaves the time out of the prompt.
        int gio = GioGame();
        GiaoDienChung.Chu(ruotHoiThoai, "Gio",
            gio >= 0 ? L.F("Bây giờ là {0} giờ. Chọn lá thư muốn đưa:", gio) : L.T("Chọn lá thư muốn đưa:"), new Vector2(0, 30),
            new Vector2(740, 40), 23, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Center, true);

        List<int> cam = ThuDangCam(td); // lá còn nguyên mới đưa được
        // With no letters to choose from, the player is sent back to the night watchman to reseal
        // them.
        if (cam.Count == 0)
        {
            GiaoDienChung.Chu(ruotHoiThoai, "Het",
                L.T("Chẳng còn lá thư nào lành trong tay. Về nhờ Lão Gác Đêm niêm lại đã."), new Vector2(0, -60),
                new Vector2(740, 80), 23, TcUi.RUBY, TMPro.TextAlignmentOptions.Center);
            NutDuoi(L.T("Đóng"), DongHoiThoai);
            return;
        }
        // Clears a choice that is no longer in the list, for example a letter just opened by
        // mistake.
        if (!cam.Contains(thuChon)) thuChon = -1;

        // Cards are 150 apart and centred on 0. Three letters sit at -150, 0 and 150; five sit at
        // -300 to 300.
        float x0 = -(cam.Count - 1) * 75;
        for (int k = 0; k < cam.Count; k++)
        {
            // The for-loop variable k is shared by every closure, so sap is copied inside the loop
            // to give each card's click handler its own letter.
            int sap = cam[k];
            Image nen = GiaoDienChung.Anh(ruotHoiThoai, "Chon" + sap, new Vector2(x0 + k * 150f, -62), new Vector2(136, 112),
                TcUi.The, thuChon == sap ? GiaoDienChung.TD : GiaoDienChung.VANG, true);
            GiaoDienChung.Anh(nen.transform, "Long", Vector2.zero, new Vector2(126, 102), TcUi.The,
                thuChon == sap ? (Color)new Color32(90, 58, 16, 255) : GiaoDienChung.LONG, true);
            VeThu(nen.transform, "Thu", new Vector2(0, 12), 84, sap, false);
            GiaoDienChung.Chu(nen.transform, "Ten", L.T("sáp " + NhiemVu7DuLieu.SAP[sap]), new Vector2(0, -38),
                new Vector2(126, 26), 18, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center, true);

            // raycastTarget is set and a Button is added so the card image can take clicks. A
            // click is ignored while a request is pending; otherwise it stores the letter, clears
            // the old feedback and draws again.
            nen.raycastTarget = true;
            Button bam = nen.gameObject.AddComponent<Button>();
            bam.onClick.AddListener(() =>
            {
                if (choKetQua) return;
                thuChon = sap;
                phanHoi = null;
                VeHoiThoai();
            });
        }

        // The feedback line set by KhiCoKetQuaDuaThu is shown under the cards until a new choice
        // clears it.
        if (!string.IsNullOrEmpty(phanHoi))
        {
            TMPro.TextMeshProUGUI tb = GiaoDienChung.Chu(ruotHoiThoai, "PhanHoi", phanHoi,
                new Vector2(0, -136), new Vector2(740, 40), 20, mauPhanHoi,
                TMPro.TextAlignmentOptions.Center);
            tb.enableAutoSizing = true;
            tb.fontSizeMin = 13;
            tb.fontSizeMax = 20;
        }

        string maNguoi = giu.ma;
        // The label shows, in order of priority: waiting, then the chosen letter's wax, then a
        // prompt to pick one.
        NutDuoi(choKetQua ? L.T("Đang chờ...") : thuChon >= 0 ? L.F("Đưa lá sáp {0}", L.T(NhiemVu7DuLieu.SAP[thuChon])) : L.T("Chọn một lá"), () =>
        {
            // At click time the choice is checked again against ThuDangCam(TD); if any check
            // fails, the click does nothing and nothing is sent.
            if (choKetQua || thuChon < 0 || !ThuDangCam(TD).Contains(thuChon)) return;
            choKetQua = true;
            phanHoi = null;
            PlayerStats.Instance?.CmdNvDuaThu(maNguoi, thuChon);
            VeHoiThoai();
        });
    }

    /// <summary>Server trả lời kết quả đưa thư: 0 là nhận, 1 là đang bận, còn lại là đưa nhầm.</summary>
    private void KhiCoKetQuaDuaThu(int kq, int nguoi, int sap)
    {
        // The pending flag and selection are cleared for every result, so the player has to pick
        // again.
        choKetQua = false;
        thuChon = -1;
        // A recipient or wax index out of range becomes an empty string before it goes through
        // L.T.
        string ai = L.T(nguoi >= 0 && nguoi < NhiemVu7DuLieu.NHAN.Length ? NhiemVu7DuLieu.NHAN[nguoi].ten : "");
        string la = L.T(sap >= 0 && sap < NhiemVu7DuLieu.SAP.Length ? NhiemVu7DuLieu.SAP[sap] : "");
        if (kq == 0)
        {
            phanHoi = L.F("{0} đọc thư, lặng đi một lúc rồi gấp lại cẩn thận: \"Bảo lão ấy... tôi sẽ đến.\"", ai);
            mauPhanHoi = TcUi.XANH;
            // One is added to daGiao.Count for the letter just accepted. For example, 3 already
            // delivered gives 5 - 4 = 1 left. When TD is null, the count assumes this was the
            // first letter and gives 4. Zero or less shows the all-delivered notice.
            int conLai = 5 - (TD != null ? TD.daGiao.Count + 1 : 1);
            GameNotice.Show(conLai > 0
                ? L.F("{0} đã nhận thư! Còn {1} lá.", ai, conLai)
                : L.T("Đủ cả năm lá! Mang hồi âm về cho Lão Gác Đêm."), GameNotice.Kind.Good);
        }
        else if (kq == 1)
        {
            phanHoi = L.F("{0}: \"Giờ này tôi đang bận, chẳng đọc thư từ gì được. Lúc khác quay lại nhé!\"", ai);
            mauPhanHoi = TcUi.RUBY;
            GameNotice.Show(L.F("{0} đang bận, giờ này không nhận thư. Thư vẫn còn nguyên trong tay.", ai), GameNotice.Kind.Info);
        }
        else
        {
            phanHoi = L.F("{0} bóc thư ra đọc rồi nhíu mày: \"Thư này đâu phải viết cho tôi!\" Lá sáp {1} hỏng mất rồi, về nhờ Lão Gác Đêm niêm lại.", ai, la);
            mauPhanHoi = TcUi.RUBY;
            GameNotice.Show(L.F("Đưa nhầm! Lá sáp {0} bị bóc mất rồi, về nhờ Lão Gác Đêm niêm lại.", la), GameNotice.Kind.Warn);
        }
        // Draws the page again only while a dialogue is open, so the feedback shows at once.
        if (hoiThoai != null) VeHoiThoai();
    }
}
