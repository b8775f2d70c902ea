/*
 * Draws the NPC dialogue pages for main quests 8 through 17. Each Ve method reads the player's
 * quest progress record and picks a page from the step, then builds it from text and buttons with
 * TrangChu, TrangNhieu, NutPhu and NutDuoi. Many buttons that send a PlayerStats command first set
 * the shared choKetQua flag and redraw with VeHoiThoai, so repeated taps are ignored until a
 * result clears it. KhiCoKetQuaHg is one such result handler: it clears the flag and stores the
 * quest-17 reaction that VeBen17 shows first on the next draw. Quest 8 also plays music-box
 * fragments built from the song data.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    private void VeThuongNhan8(NvChinhTienDo td)
    {
        // When the current quest is not 8, buoc becomes 3 and the switch falls to default. For
        // example, td.nv 9 at step 0 shows the quest-8 finished page, not its intro.
        int buoc = td.nv == 8 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                // While a command awaits its result, only "..." is shown with no button, so the
                // accept cannot be sent twice.
                if (choKetQua) { TrangChu(L.T("..."), null); break; }
                TrangNhieu(NhiemVu8DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                {
                    // The flag is checked again inside the callback and set before the command
                    // goes out, so a second tap before the redraw does nothing.
                    if (choKetQua) return; choKetQua = true;
                    PlayerStats.Instance?.CmdNvNhan();
                    VeHoiThoai();
                });
                break;

            case 1:
                TrangChu(L.T("Ba chỗ lặng trong hộp nhạc dài 3, 4 và 5 nốt. Mỗi người ngân cho cháu một đoạn, đếm số nốt là biết đoạn ấy lấp vào chỗ nào. Điền đủ rồi mang về ta lên dây."));
                // conLang true plays the whole song with every gap position replaced by -1, so the
                // player hears where the silences fall.
                NutPhu(L.T("Nghe hộp nhạc"), () => ChoiCaBai(conLang: true));
                NutDuoi(L.T("Mở cây đàn"), MoBangNhac);
                break;

            default:
                // Clearing vuaXongNv8 in the callback means the closing speech plays once, and
                // later visits show the replay page below.
                if (vuaXongNv8)
                {
                    TrangNhieu(NhiemVu8DuLieu.LOI_KET, L.T("Cảm ơn ông!"),
                        () => { vuaXongNv8 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Hộp nhạc giờ chơi trọn bài rồi. Cháu muốn nghe lại không?"));
                NutPhu(L.T("Nghe lại bài"), () => ChoiCaBai(conLang: false));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void VeNguoiNho8(NvChinhTienDo td)
    {
        // The person is found from maHoiThoai. A negative index closes the dialogue before
        // NGUOI_NHO is indexed.
        int k = NhiemVu8DuLieu.ChiSoNguoi(maHoiThoai);
        if (k < 0) { DongHoiThoai(); return; }
        NhiemVu8DuLieu.Nguoi n = NhiemVu8DuLieu.NGUOI_NHO[k];

        // td.nghe holds the ids of people already heard. They get the replay page instead of the
        // intro speech.
        if (td.nghe.Contains(n.ma))
        {
            TrangChu(L.T("(ngân nga)  La... la la... la...") + "\n\n"
                + L.T("Muốn nghe lại thì ta ngân lại cho, bao nhiêu lần cũng được. Cháu có thể mở cây đàn ngay đây mà gõ theo."));
            NutPhu(L.T("Mở cây đàn"), MoBangNhac);
            NutDuoi(L.T("Nghe lại"), () => ChoiDoanCua(k));
            return;
        }

        // This waiting check comes after the replay branch, so someone already heard still offers
        // replay while another command is pending.
        if (choKetQua) { TrangChu(L.T("(ngân nga)  La... la la... la..."), null); return; }

        TrangNhieu(n.loi, L.T("Lắng nghe"), () =>
        {
            if (choKetQua) return;
            choKetQua = true;
            ChoiDoanCua(k);                       // nghe trước, rồi server mới đánh dấu
            PlayerStats.Instance?.CmdNvNghe(n.ma);
            VeHoiThoai();
        });
    }

    // Phát đoạn nhạc người này giữ, cùng nhịp với hộp nhạc.
    private void ChoiDoanCua(int k)
    {
        // td.nhacKhoang holds three (start, length) pairs, one per gap, and td.nhacNguoi[k] gives
        // the gap index 0 to 2 held by person k. Without exactly six entries or a valid k, nothing
        // plays.
        NvChinhTienDo td = TD;
        NhiemVu8DuLieu.Bai b = td != null ? NhiemVu8DuLieu.LayBai(td.monDung) : null;
        if (b == null || k < 0 || k >= td.nhacNguoi.Count || td.nhacKhoang.Count != 6)
            return;
        int c = td.nhacNguoi[k];
        if (c < 0 || c > 2) return;
        var doan = new System.Collections.Generic.List<int>();
        // The fragment is read from the song itself. With nhacKhoang {4,3, 10,4, 20,5} and gap c =
        // 1, the loop copies b.not[10] to b.not[13], which is four notes.
        for (int i = 0; i < td.nhacKhoang[c * 2 + 1]; i++)
            doan.Add(b.not[td.nhacKhoang[c * 2] + i]);
        // The NPC transform is searched for in the player's own scene and passed to ChoiDay along
        // with the notes. It is null when there is no local PlayerStats.
        Transform nguoi = PlayerStats.Instance != null
            ? NhiemVuChinhDuLieu.TimNPCTrongScene(NhiemVu8DuLieu.NGUOI_NHO[k].ma, PlayerStats.Instance.gameObject.scene)
            : null;
        HopNhac.ChoiDay(doan, NhiemVuChinhConfig.Lay().nhipHopNhac, null, nguoi);
    }

    // conLang: chỗ lặng để trống (-1); banDien: chỗ lặng lấp bằng các nốt đã điền.
    private void ChoiCaBai(bool conLang, bool banDien = false)
    {
        NvChinhTienDo td = TD;
        NhiemVu8DuLieu.Bai b = td != null ? NhiemVu8DuLieu.LayBai(td.monDung) : null;
        if (b == null) return;
        // The notes are copied into a new list, so replacing gap positions below leaves the song
        // data unchanged.
        var not = new System.Collections.Generic.List<int>(b.not);
        if (conLang || banDien)
        {
            int[] dien = Dien();
            // chay walks through the filled notes in song order across all three gaps together,
            // not per gap.
            int chay = 0;
            // Every position where DoanCua is non-negative counts as a gap. Example: gaps of 3, 4
            // and 5 make 12 positions. If banDien is true and Dien returns 7 notes, the first 7
            // positions play them and the last 5 play as -1.
            for (int i = 0; i < not.Count; i++)
                if (NhiemVu8DuLieu.DoanCua(td.nhacKhoang, i) >= 0)
                    not[i] = banDien && chay < dien.Length ? dien[chay++] : -1;
        }
        HopNhac.ChoiDay(not, NhiemVuChinhConfig.Lay().nhipHopNhac,
            ToSangO, null, 8);
    }

    private void VeThoGhep9(NvChinhTienDo td)
    {
        // Same fallback as quest 8: any other quest number shows the default page.
        int buoc = td.nv == 9 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                if (choKetQua) { TrangChu(L.T("..."), null); break; }
                TrangNhieu(NhiemVu9DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                {
                    if (choKetQua) return; choKetQua = true;
                    PlayerStats.Instance?.CmdNvNhan();
                    VeHoiThoai();
                });
                break;

            case 1:
                int giay = NhiemVuChinhConfig.Lay().giayGhepNv9;
                // The glue time is shown in whole minutes, at least 1. Mathf.RoundToInt rounds
                // halves to even, so 30 s gives 0 and is raised to 1, 90 s gives 2, and 150 s
                // gives 2.
                TrangChu(L.F("Mảnh ảnh ta để sẵn trên bàn rồi. Keo dán khô sau {0} phút, cháu ghép kịp không?", Mathf.Max(1, Mathf.RoundToInt(giay / 60f))));
                // The label changes while waiting, but the callback's own check is what stops a
                // second start command.
                NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Bắt đầu ghép"), () =>
                {
                    if (choKetQua) return; choKetQua = true;
                    PlayerStats.Instance?.CmdNvBatDauGhep();
                    VeHoiThoai();
                    StartCoroutine(MoKhoaLenDay());
                });
                break;

            default:
                if (vuaXongNv9)
                {
                    TrangNhieu(NhiemVu9DuLieu.LOI_KET, L.T("Cảm ơn ông!"),
                        () => { vuaXongNv9 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Tấm ảnh ta ép kính treo kia kìa, khách vào ai cũng dừng lại ngắm."));
                NutPhu(L.T("Xem ảnh"), MoXemAnh9);
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void VeBaTuyet10(NvChinhTienDo td)
    {
        int buoc = td.nv == 10 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                // Unlike quest 8, there is no choKetQua guard here. The dialogue closes right
                // after the command instead of redrawing.
                TrangNhieu(NhiemVu10DuLieu.LOI_GIAO, L.T("Nhận khăn"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                break;

            case 1:
                // Step 1 only reminds the player of the task. Nothing is sent to the server from
                // this page.
                TrangChu(L.T("Khăn vẫn còn trong tay cháu à? Ra đường tìm một người chơi khác, đứng gần họ rồi bấm \"Trao khăn\" dưới chân người ấy. Ai đã nhận khăn rồi thì không nhận nữa đâu."));
                NutDuoi(L.T("Đi tìm người"), DongHoiThoai);
                break;

            default:
                if (vuaXongNv10)
                {
                    TrangNhieu(NhiemVu10DuLieu.LOI_KET, L.T("Cảm ơn bà!"),
                        () => { vuaXongNv10 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Mùa đông năm nay ấm hơn mọi năm, chắc nhờ mấy chiếc khăn truyền tay đấy."));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void VeCaoThu11(NvChinhTienDo td)
    {
        // The challenger is picked from maHoiThoai. An id outside CAO_THU closes the dialogue
        // before the array is indexed.
        int chi = NhiemVu11DuLieu.ChiSo(maHoiThoai);
        if (chi < 0) { DongHoiThoai(); return; }
        NhiemVu11DuLieu.CaoThu ct = NhiemVu11DuLieu.CAO_THU[chi];
        int buoc = td.nv == 11 ? td.buoc : 3;

        switch (buoc)
        {
            // Nhận thách = sang buoc 1, nút "Vào trận" ngay ở trang sau.
            case 0:
                if (choKetQua) { TrangChu(L.T("..."), null); break; }
                TrangNhieu(NhiemVu11DuLieu.LOI_GIAO, L.T("Nhận lời thách"), () =>
                {
                    if (choKetQua) return; choKetQua = true;
                    PlayerStats.Instance?.CmdNvNhan();
                    VeHoiThoai();
                });
                break;

            case 1:
                // The title counts from 1. For chi 0 in a three-entry CAO_THU it reads "Cao thủ
                // 1/3".
                TrangChu("\"" + L.T(ct.thach) + "\"\n\n"
                    + L.F("Thắng liền {0} ván là hạ được {1}.", NhiemVuChinhConfig.Lay().soThangLienNv11, L.T(ct.ten)),
                    L.F("Cao thủ {0}/{1}", chi + 1, NhiemVu11DuLieu.CAO_THU.Length));
                NutDuoi(L.T("Vào trận"), MoBangKbb);
                break;

            default:
                if (vuaXongNv11)
                {
                    TrangNhieu(NhiemVu11DuLieu.LOI_KET, L.T("Cảm ơn thầy!"),
                        () => { vuaXongNv11 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Dạo này ai trong làng cũng rủ nhau chơi kéo búa bao, mà chẳng ai thắng nổi cháu."));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void VeThoDao12(NvChinhTienDo td)
    {
        // As with the other quests, any quest number other than 12 lands on the finished page.
        int buoc = td.nv == 12 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                TrangNhieu(NhiemVu12DuLieu.LOI_GIAO, L.T("Nhận que dò"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                break;

            case 1:
                // Que hết pin: sạc lại tại đây.
                if (td.luotDo <= 0)
                {
                    TrangChu(L.T("Que hết pin rồi à? Đưa đây tôi sạc. Hũ vẫn nằm chỗ cũ, mấy cái cọc cháu cắm vẫn đúng đấy."));
                    NutDuoi(L.T("Sạc que"), () =>
                        { PlayerStats.Instance?.CmdNvSacQue(); DongHoiThoai(); });
                    break;
                }
                // The remaining charge count from td.luotDo is added under the instructions. The
                // zero case was handled above.
                TrangChu(L.T("Hũ bạc nằm đâu đó trên ĐỒNG ĐẤT. Đứng đâu cũng bấm \"Dò\" được, que báo còn bao nhiêu bước. Dò vài chỗ rồi tự khoanh vùng, đúng chỗ thì bấm \"Đào\".")
                    + "\n\n" + L.F("Que còn {0} lượt.", td.luotDo));
                NutDuoi(L.T("Đi dò"), DongHoiThoai);
                break;

            // Tìm xong: gặp lại là đưa hũ, xong nhiệm vụ luôn.
            case 2:
                TrangChu(L.T("Trời ơi, đúng cái hũ này! Nắp còn buộc dây gai tôi thắt năm ấy. Cháu giỏi quá!"));
                // At step 2 the jar is handed over with a single guarded command. The redraw then
                // shows "..." until the result arrives.
                NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Trao hũ bạc"), () =>
                {
                    if (choKetQua) return; choKetQua = true;
                    PlayerStats.Instance?.CmdNvTraHu();
                    VeHoiThoai();
                });
                break;

            default:
                if (vuaXongNv12)
                {
                    TrangNhieu(NhiemVu12DuLieu.LOI_KET, L.T("Cảm ơn bác!"),
                        () => { vuaXongNv12 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Cây que dò tôi treo trên tường rồi. Đào bằng máy vẫn sướng hơn!"));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void VeQuanGiao13(NvChinhTienDo td)
    {
        int buoc = td.nv == 13 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                TrangNhieu(NhiemVu13DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                break;

            case 1:
                // The asked count comes from SoDaHoiNv13 and the total is NGHI_PHAM.Length. The
                // text itself states 12, which is not tied to that array.
                TrangChu(L.T("Bóng sương vẫn đang đội lốt ai đó trên Thành Phố. Hỏi chuyện đủ 12 người,"
                        + " ai nói sai về chính công việc của mình thì bấm \"Vạch mặt\".")
                        + "\n\n" + L.F("Đã hỏi {0}/{1} người.",
                            SoDaHoiNv13(td), NhiemVu13DuLieu.NGHI_PHAM.Length));
                // The dialogue closes before bangChon is set and MoBang runs, so the board opens
                // on the quest-13 page instead of over the conversation.
                NutPhu(L.T("Sổ nghi vấn"), () => { DongHoiThoai(); bangChon = 13; MoBang(); });
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;

            case 2:
                TrangChu(L.T("Đuổi được nó ra rồi à? Giỏi! Kể ta nghe xem nào."));
                NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Kể lại"), () =>
                {
                    if (choKetQua) return; choKetQua = true;
                    // The report command uses the same choKetQua lock as the other result-waiting
                    // buttons.
                    PlayerStats.Instance?.CmdNvBaoQuanGiao();
                    VeHoiThoai();
                });
                break;

            default:
                if (vuaXongNv13)
                {
                    TrangNhieu(NhiemVu13DuLieu.LOI_KET, L.T("Cảm ơn ông!"),
                        () => { vuaXongNv13 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Từ hôm cháu đuổi bóng sương, Thành Phố yên hẳn. Lính gác còn kể chuyện cháu mãi."));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void VeThoRen14(NvChinhTienDo td)
    {
        int buoc = td.nv == 14 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                TrangNhieu(NhiemVu14DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                break;

            case 1:
                TrangChu(L.T("Lò đỏ rồi. Cháu sẵn sàng thì vào lò, nghe ta gõ mẫu rồi gõ lại đúng nhịp nhé."));
                NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Vào lò rèn"), () =>
                {
                    if (choKetQua) return; choKetQua = true;
                    PlayerStats.Instance?.CmdNvBatDauRen();
                    VeHoiThoai();
                    StartCoroutine(MoKhoaLenDay());
                });
                break;

            default:
                if (vuaXongNv14)
                {
                    TrangNhieu(NhiemVu14DuLieu.LOI_KET, L.T("Cảm ơn ông!"),
                        () => { vuaXongNv14 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Trưởng Làng dùng con dao cháu rèn để cắt bánh hôm hội đấy, khen mãi."));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void VeOngLao15(NvChinhTienDo td)
    {
        int buoc = td.nv == 15 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                TrangNhieu(NhiemVu15DuLieu.LOI_GIAO, L.T("Nhận kẹp tóc"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                break;

            case 1:
                // The line names the item currently held, looked up from td.dcCam through TenDo.
                TrangChu(L.F("Đang cầm {0} đấy à? Cứ hỏi chuyện từng người, ghi lại ai có gì thèm gì, rồi tính đường mà đổi.",
                    L.T(NhiemVu15DuLieu.TenDo(td.dcCam))));
                // Same pattern as quest 13: close the dialogue, point bangChon at quest 15, then
                // open the board.
                NutPhu(L.T("Sổ đổi đồ"), () => { DongHoiThoai(); bangChon = 15; MoBang(); });
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;

            case 2:
                TrangChu(L.T("Ồ, Con Bò Sữa thật này! Từ một cái kẹp tóc... cháu giỏi hơn ta ngày xưa rồi."));
                NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Dắt bò tới"), () =>
                {
                    if (choKetQua) return; choKetQua = true;
                    // Handing over the cow is guarded by choKetQua, like the other step-2
                    // turn-ins.
                    PlayerStats.Instance?.CmdNvNopBo();
                    VeHoiThoai();
                });
                break;

            default:
                if (vuaXongNv15)
                {
                    TrangNhieu(NhiemVu15DuLieu.LOI_KET, L.T("Cảm ơn ông!"),
                        () => { vuaXongNv15 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Con bò béo ra trông thấy. Cái kẹp tóc ngày ấy ta vẫn nhớ mãi."));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void VeChuyenGia16(NvChinhTienDo td)
    {
        int buoc = td.nv == 16 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                TrangNhieu(NhiemVu16DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                break;

            case 1:
                TrangChu(L.T("Lũ thú vẫn trốn trong hộp kia kìa. Cháu sẵn sàng thì bắt đầu, nhớ kỹ con nào nằm ở đâu nhé."));
                // The start button is guarded by choKetQua, and MoKhoaLenDay starts after the
                // command and the redraw.
                NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Bắt đầu"), () =>
                {
                    if (choKetQua) return; choKetQua = true;
                    PlayerStats.Instance?.CmdNvBatDauLat();
                    VeHoiThoai();
                    StartCoroutine(MoKhoaLenDay());
                });
                break;

            default:
                if (vuaXongNv16)
                {
                    TrangNhieu(NhiemVu16DuLieu.LOI_KET, L.T("Cảm ơn!"),
                        () => { vuaXongNv16 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Từ hôm ấy ta khoá chuồng hai lớp. Lũ nhóc vẫn nhớ cháu đấy, thấy cháu là vẫy đuôi."));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    private void VeCoHoa17(NvChinhTienDo td)
    {
        int buoc = td.nv == 17 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                TrangNhieu(NhiemVu17DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                break;

            case 1:
                TrangChu(L.T("Hai người vẫn chưa làm lành à? Cứ kiên nhẫn đưa lời qua lại, để ý xem mỗi người ưa nghe kiểu gì."));
                // Opens the quest-17 journal board, using the same close-then-open order as the
                // other boards.
                NutPhu(L.T("Nhật ký"), () => { DongHoiThoai(); bangChon = 17; MoBang(); });
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;

            case 2:
                TrangChu(L.T("Cô thấy hai người ngồi chung hiên rồi kìa! Cháu làm thế nào hay vậy?"));
                NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Kể lại"), () =>
                {
                    if (choKetQua) return; choKetQua = true;
                    // Reporting the reconciliation uses the same single-send lock as the other
                    // step-2 buttons.
                    PlayerStats.Instance?.CmdNvHgXong();
                    VeHoiThoai();
                });
                break;

            default:
                if (vuaXongNv17)
                {
                    // hgTinh must hold exactly two entries, the old and the new temperament.
                    // Otherwise both names show as "?". Each value is clamped to 0 to 3 before
                    // indexing TINH.
                    string tCu = td.hgTinh.Count == 2 ? L.T(NhiemVu17DuLieu.TINH[Mathf.Clamp(td.hgTinh[0], 0, 3)]) : "?";
                    string tMoi = td.hgTinh.Count == 2 ? L.T(NhiemVu17DuLieu.TINH[Mathf.Clamp(td.hgTinh[1], 0, 3)]) : "?";
                    string[] oLoi = new string[NhiemVu17DuLieu.LOI_KET.Length];
                    // Only the first closing line is a format string, filled with the old and new
                    // temperament. The other lines are only translated.
                    for (int ok = 0; ok < oLoi.Length; ok++)
                        oLoi[ok] = ok == 0 ? L.F(NhiemVu17DuLieu.LOI_KET[0], tCu, tMoi) : L.T(NhiemVu17DuLieu.LOI_KET[ok]);
                    TrangNhieu(oLoi, L.T("Cảm ơn cô!"),
                        () => { vuaXongNv17 = false; DongHoiThoai(); });
                    break;
                }
                TrangChu(L.T("Từ hôm làm lành, chiều nào hai người cũng ngồi chung hiên, một người đan khăn, một người vá lưới."));
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
        }
    }

    // Hộp thoại với một trong hai người đang giận nhau: phản ứng vừa rồi, nhận lời nhắn,
    // nhắc lời đang mang, hoặc chọn cách nói lại lời nhắn của người kia.
    private void VeBen17(NvChinhTienDo td)
    {
        // ben is this person's side, 0 or 1, and kia is the other side. For example, ben 1 gives
        // kia 0.
        int ben = NhiemVu17DuLieu.ChiSoBen(maHoiThoai);
        if (ben < 0) { DongHoiThoai(); return; }
        int kia = 1 - ben;
        NhiemVuChinhConfig.Lay();
        // The anger line needs exactly two values in hgGian. Otherwise it is empty and GhiGian17
        // draws nothing.
        string gian = td.hgGian.Count == 2
            ? L.F("Giận: {0} {1}/100  ·  {2} {3}/100",
                L.T(NhiemVu17DuLieu.TEN_BEN[0]), td.hgGian[0], L.T(NhiemVu17DuLieu.TEN_BEN[1]), td.hgGian[1])
            : "";

        // A stored reaction from this same side is shown before anything else, whatever the quest
        // step. It stays until the player confirms it.
        if (hgPhanUng != null && hgBen == ben)
        {
            string chu = hgPhanUng;
            // The reminder is added only when the exchange neither ended nor broke off (hgKq 0)
            // and this side's message is still being carried.
            if (hgKq == 0 && td.nv == 17 && td.hgCam == ben)
                chu = chu + "\n\n" + L.F("Nhớ mang lời ta sang cho {0} đấy:", L.T(NhiemVu17DuLieu.TEN_BEN[kia]))
                    + "\n\"" + L.T(LoiNhan(td, ben)) + "\"";
            TrangChu(chu, null);
            GhiGian17(gian);
            // Confirming clears hgPhanUng and hgBen, so the next open of this dialogue goes
            // through the normal pages below.
            NutDuoi(hgKq == 2 ? L.T("Về báo Cô Hoa") : L.T("Đã nhớ"), () =>
            {
                hgPhanUng = null;
                hgBen = -1;
                DongHoiThoai();
            });
            return;
        }

        // Every page after the reaction exists only during quest 17 step 1. Any other state closes
        // the dialogue.
        if (td.nv != 17 || td.buoc != 1) { DongHoiThoai(); return; }

        if (choKetQua) { TrangChu(L.T("..."), null); return; }

        // hgCam of -1 means no message is being carried. Accepting sends this side's BEN id so the
        // server records whose message it is.
        if (td.hgCam == -1)
        {
            TrangChu(L.F("Cháu sang nói với {0} hộ ta à? Được, nghe đây:", L.T(NhiemVu17DuLieu.TEN_BEN[kia])), null);
            GhiGian17(gian);
            NutDuoi(L.T("Nghe lời nhắn"), () =>
            {
                if (choKetQua) return; choKetQua = true;
                PlayerStats.Instance?.CmdNvHgNhan(NhiemVu17DuLieu.BEN[ben]);
                VeHoiThoai();
                StartCoroutine(MoKhoaLenDay());
            });
            return;
        }

        // The player still carries this side's own message and only gets a reminder. Delivery
        // happens at the other person.
        if (td.hgCam == ben)
        {
            TrangChu(L.F("Nhớ mang lời ta sang cho {0} đấy:", L.T(NhiemVu17DuLieu.TEN_BEN[kia]))
                + "\n\n\"" + L.T(LoiNhan(td, ben)) + "\"", null);
            GhiGian17(gian);
            NutDuoi(L.T("Đi đưa lời"), DongHoiThoai);
            return;
        }

        // Đang mang lời của người kia: chọn cách nói lại.
        TextMeshProUGUI loi = GiaoDienChung.Chu(
            GiaoDienChung.Khung(ruotHoiThoai, "LoiNhan", new Vector2(0f, 165f), new Vector2(760f, 160f)),
            "Chu",
            L.F("Lời nhắn của {0}:", L.T(NhiemVu17DuLieu.TEN_BEN[kia])) + "\n\"" + L.T(LoiNhan(td, kia)) + "\"",
            Vector2.zero, new Vector2(720f, 140f), 24f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        // Auto-sizing between 15 and 24 points lets a long message fit the 720 by 140 text area.
        loi.enableAutoSizing = true;
        loi.fontSizeMin = 15f;
        loi.fontSizeMax = 24f;

        GiaoDienChung.Chu(ruotHoiThoai, "Hoi", L.T("Bạn nói lại thế nào?"), new Vector2(0f, 60f),
            new Vector2(740f, 36f), 23f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);

        // Three choices are drawn at y 0, -72 and -144, each 64 high, matching the three CACH
        // entries read here.
        for (int i = 0; i < 3; i++)
        {
            // The loop index is copied into cach so each listener sends its own choice. Capturing
            // i directly would make every button send 3.
            int cach = i;
            GiaoDienChung.NutVang(ruotHoiThoai, "Cach" + i, L.T(NhiemVu17DuLieu.CACH[i]),
                new Vector2(0f, -i * 72f), new Vector2(620f, 64f), 25f, out _).onClick.AddListener(() =>
            {
                if (choKetQua) return; choKetQua = true;
                PlayerStats.Instance?.CmdNvHgDua(cach);
                VeHoiThoai();
                StartCoroutine(MoKhoaLenDay());
            });
        }

        // The anger line sits at -225 here, not at -148 as in GhiGian17, because the lowest choice
        // button spans down to about -176.
        GiaoDienChung.Chu(ruotHoiThoai, "Gian", gian, new Vector2(0f, -225f), new Vector2(740f, 30f),
            18f, TcUi.MO, TextAlignmentOptions.Center, false);
    }

    // Dòng mức giận của cả hai người ở cuối hộp thoại.
    private void GhiGian17(string s)
    {
        // Nothing is drawn when the text is empty or the dialogue body does not exist.
        if (string.IsNullOrEmpty(s) || ruotHoiThoai == null) return;
        GiaoDienChung.Chu(ruotHoiThoai, "Gian", s, new Vector2(0f, -148f), new Vector2(740f, 26f),
            17f, TcUi.MO, TextAlignmentOptions.Center, false);
    }

    // Lời nhắn của một bên theo mức giận hiện tại.
    private static string LoiNhan(NvChinhTienDo td, int ben)
    {
        // A side with no recorded anger is treated as 70. MucGian turns the value into a level,
        // which picks that side's message set.
        int dSai = ben < td.hgGian.Count ? td.hgGian[ben] : 70;
        string[] b = NhiemVu17DuLieu.LOI_NHAN[ben][NhiemVu17DuLieu.MucGian(dSai)];
        // hgCau is clamped into the chosen set. With hgCau 5 and a three-line set, the last line,
        // index 2, is used.
        return b[Mathf.Clamp(td.hgCau, 0, b.Length - 1)];
    }

    private void KhiCoKetQuaHg(int ben, int cach, int doi, int kq, int tinh)
    {
        // The lock is released before the range checks, so even a rejected result lets buttons
        // work again.
        choKetQua = false;
        if (ben < 0 || ben > 1 || cach < 0 || cach > 2 || tinh < 0 || tinh > 3) return;

        string tenKia = NhiemVu17DuLieu.GOI[1 - ben];
        // PHAN_UNG is indexed by the listener's temperament and the chosen delivery style, and
        // filled with the other side's name.
        string chu = "\"" + HoaDau(L.F(NhiemVu17DuLieu.PHAN_UNG[tinh, cach], L.T(tenKia)))
            + "\"";
        // doi is the change in anger. -5 gives "(nguôi bớt 5)", 3 gives "(giận thêm 3)", and 0
        // adds nothing.
        string tangGian = doi < 0 ? L.F("(nguôi bớt {0})", -doi)
            : doi > 0 ? L.F("(giận thêm {0})", doi) : "";

        hgBen = ben;
        hgKq = kq;
        hgDoi = doi;
        // kq 2 means both sides made peace, kq 1 means they broke off, and anything else shows the
        // reaction plus the anger change.
        hgPhanUng = kq == 2
            ? chu + "\n\n" + L.F("\"Thôi được... bảo {0} là ta cũng có lỗi. Mai sang đây uống chén trà.\"\n\nCả hai đều đã nguôi! Về báo cho Cô Hoa đi.", L.T(tenKia))
            : kq == 1
                ? chu + "\n\n" + L.T("\"Thôi khỏi! Đừng nhắc tới cái tên ấy trước mặt ta nữa!\"\n\nHai người cạch mặt nhau rồi... Để họ nguôi một chút rồi bắt đầu lại từ đầu nhé. Tính họ thì vẫn thế thôi.")
                : chu + "  " + tangGian;

        // A different music-box note plays depending on whether anger went down or not.
        HopNhac.ChoiNot(doi < 0 ? 4 : 0);
        // The page redraws only if this side's dialogue is open now. Otherwise the stored reaction
        // waits for the next VeBen17.
        if (hoiThoai != null && maHoiThoai == NhiemVu17DuLieu.BEN[ben]) VeHoiThoai();
    }
}
