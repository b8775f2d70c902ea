/*
 * Drives the NPC screens and dialogue for quests 33 and 34. For quest 33, KhiCoKetQuaKhach and
 * KhiCoKetQuaDich react to incoming results by changing the face on the khach object, playing
 * notes, showing notices, and then opening or redrawing the conversation. VeChiTiet33 draws the
 * detail panel from the progress lists khCau, khBuoc and khPu, and CapNhatKhach picks the khach
 * mode, creating the object only when it is first needed. For quest 34, VeQuanGiao34 builds the
 * dialogue for the current step, and VeChonMat34 draws an eight-face grid and sends the chosen
 * index with CmdNvChiMat. KhiCoKetQuaChiMat then stores the returned verdict in the chiMat fields,
 * so the next VeQuanGiao34 redraw shows that verdict first. The choKetQua, chiMatDang and
 * chiMatChon flags are shared by these methods and are reset whenever a result arrives.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Màn NPC của 2 nhiệm vụ:
///   33 — Vị Khách Không Nói Được (Thương Nhân Phương Xa)
///   34 — Quả Cầu Tua Lại (Nhà Tù: Quản Giáo)
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    // =====================================================================
    // NHIỆM VỤ 33 — KHÁCH NÓI BẰNG MẶT
    // =====================================================================
    /// <summary>Vừa có kết quả ngó mặt khách: 1 = hiểu (giờ dẫn đi), 0 = không hiểu, 2 = có câu để dịch, 3 = đang ngẫm nghĩ.</summary>
    void KhiCoKetQuaKhach(int kq, int vt, int pu)
    {
        // The progress is read once into td. Only the kq == 2 branch uses it, and that branch
        // checks it for null first.
        var td = TD;
        // kq selects the outcome; values 1, 3, 0 and 2 are handled. Any other value, or a 2 that
        // fails the bounds checks, does nothing.
        if (kq == 1)
        {
            // khach may not exist yet, because CapNhatKhach skips creating it while the mode is
            // hidden, so every face change here is null-guarded.
            if (khach != null) khach.HienMat("teen_vui", 3f);
            HopNhac.ChoiDay(new int[] { 2, 4, 6, 4, 6 });
            GameNotice.Show(L.T("Vị khách cười tít mắt, vẫy tay chào lại! Giờ ông ấy sẽ đi theo bạn. Xem danh sách người cần gặp trong bảng Nhiệm Vụ."), GameNotice.Kind.Good);
        }
        else if (kq == 3)
        {
            GameNotice.Show(L.T("Vị khách còn đang ngẫm nghĩ câu vừa rồi, đợi vài giây rồi hãy nói tiếp."), GameNotice.Kind.Info);
        }
        else if (kq == 0)
        {
            // A negative vt always picks the first face; otherwise Random.value picks one of the
            // two faces with even odds.
            if (khach != null) khach.HienMat(vt < 0 || Random.value < 0.5f ? "bachkim_nghi" : "noel_ngac", 3f);
            HopNhac.ChoiLacTong();
            // A negative vt points the player back to the greeting. Otherwise the wait is rounded
            // up, so a giayChoSaiNv33 of 4.2 shows 5 seconds.
            GameNotice.Show(vt < 0 ? L.T("Vị khách ngơ ngác... Ông ấy đang vẫy CHÀO bạn mà, chào lại cho đúng nhé.")
                : L.F("Vị khách ngơ ngác chẳng hiểu gì. Thử nét mặt khác xem! (đợi {0} giây)", Mathf.CeilToInt(NhiemVuChinhConfig.Lay().giayChoSaiNv33)), GameNotice.Kind.Warn);
        }
        else if (kq == 2 && td != null && vt >= 0 && vt < td.khCau.Count
            && td.khCau[vt] >= 0 && td.khCau[vt] < NhiemVu33DuLieu.CAU.Length && pu >= 0 && pu < 3)
        {
            // The guard above keeps vt inside khCau, the stored index inside CAU, and pu within 0
            // to 2 before any of them is used as an index.
            var cau = NhiemVu33DuLieu.CAU[td.khCau[vt]];
            if (khach != null) khach.HienMat(cau.pu[pu].emo, 6f);
            HopNhac.ChoiDay(new int[] { 2, 4, 6 });
            GameNotice.Show(L.F("Vị khách hiểu rồi! Xem ông ấy đáp gì rồi dịch lại cho {0}.", L.T(NhiemVu33DuLieu.TenNguoi(cau.ma))), GameNotice.Kind.Good);
            // If this conversation is later closed or switched, KhiCoKetQuaDich reopens it by the
            // same ma.
            MoHoiThoai(cau.ma);
        }
    }

    /// <summary>Vừa có kết quả dịch: cập nhập hội thoại ngay.</summary>
    void KhiCoKetQuaDich(string ma, bool dung, int chon)
    {
        // Reopens only when no conversation is open or a different ma is shown, so a result for
        // another person switches the view to that person.
        if (hoiThoai == null || maHoiThoai != ma) MoHoiThoai(ma);
        // Ends the waiting state before the redraw at the end of this method.
        choKetQua = false;
        dichMa = ma;
        dichChon = chon;
        // Stores 1 for a correct translation and 2 for a wrong one, alongside the chosen option.
        dichKetQua = dung ? 1 : 2;
        if (dung)
        {
            HopNhac.ChoiDay(new int[] { 2, 4, 6, 4, 6 });
            if (khach != null) khach.HienMat("teen_like", 3f);
            var td = TD;
            // Remaining = entries in khBuoc minus those SoXong counts as done; e.g. 4 entries with
            // 3 done leaves 1. With no progress the value is 0, which shows the all-done message.
            int conLai = td != null ? td.khBuoc.Count - NhiemVu33DuLieu.SoXong(td.khBuoc) : 0;
            GameNotice.Show(conLai <= 0 ? L.T("Phiên dịch xong cả rồi! Đưa khách về cho Thương Nhân Phương Xa.")
                : L.F("Dịch chuẩn! Còn {0} người nữa.", conLai), GameNotice.Kind.Good);
        }
        else
        {
            HopNhac.ChoiLacTong();
        }
        // Redraws in both cases so the updated result fields show immediately.
        VeHoiThoai();
    }

    /// <summary>
    /// Builds the quest 33 detail panel into p. td is used without a null check, so progress must
    /// exist before this is called.
    /// </summary>
    void VeChiTiet33(RectTransform p)
    {
        var td = TD;
        // Once the status is DA_XONG, this flag overrides every objective line and makes every row
        // show as finished.
        bool trongKy = TinhTrang(33) == NpcQuestIcon.DA_XONG;
        // The people table is only offered during steps 1 and 2 of quest 33.
        bool choPhienDich = td.nv == 33 && (td.buoc == 1 || td.buoc == 2);
        int n = td.khCau.Count;
        int xong = NhiemVu33DuLieu.SoXong(td.khBuoc);

        GiaoDienChung.Chu(p, "Ten", L.T("Vị Khách Không Nói Được"), new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TextAlignmentOptions.Left, true);

        // The objective is picked in this order: finished, quest not reached yet (nv < 33), step
        // 0, not yet greeted (khQuen false), step 2, and otherwise the running count xong/n.
        string mucTieu = trongKy ? L.T("Vị khách đã về nước, còn hẹn mùa sau quay lại thăm.")
            : td.nv < 33 ? L.T("Xong nhiệm vụ 32 để mở.")
            : td.buoc == 0 ? L.T("Về LÀNG gặp THƯƠNG NHÂN PHƯƠNG XA, ông bạn của ông từ xứ xa vừa tới.")
            : !td.khQuen ? L.T("Vị khách đứng cạnh Thương Nhân Phương Xa đang vẫy chào. Đứng gần ông ấy, mở ô chat gửi biểu cảm CHÀO.")
            : td.buoc == 2 ? L.T("Phiên dịch xong rồi! Đưa khách về cho Thương Nhân Phương Xa.")
            : L.F("Dẫn khách đi gặp từng người, bấm \"Phiên dịch\" dưới chân họ · đã xong {0}/{1}.", xong, n);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, CAO_THE_QUA * 2.35f), new Vector2(1040, 100)), "Chu", mucTieu,
            Vector2.zero, new Vector2(1000, 90), 24, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        // ---- Bảng người cần gặp + biểu cảm đã gửi ----
        bool coBangGiai = (choPhienDich && td.khQuen) || (trongKy && n > 0);
        if (coBangGiai)
        {
            // The rows share CAO_THE_QUA * 4.3, capped at 96 each; e.g. with CAO_THE_QUA = 60 and
            // 5 rows, 258 / 5 = 51.6. Max(1, n) prevents a division by zero.
            float cao = Mathf.Min(96f, CAO_THE_QUA * 4.3f / Mathf.Max(1, n));
            // Stops at the shorter of khCau and khBuoc, so a shorter khBuoc never causes an
            // out-of-range read.
            for (int i = 0; i < n && i < td.khBuoc.Count; i++)
            {
                int idx = td.khCau[i];
                // A bad stored index skips its row, leaving a gap, because each row's position is
                // taken from i.
                if (idx < 0 || idx >= NhiemVu33DuLieu.CAU.Length) continue;
                var cauTraLoi = NhiemVu33DuLieu.CAU[idx];
                // A finished quest forces step 2 on every row, whatever khBuoc holds.
                int buoc = trongKy ? 2 : td.khBuoc[i];
                var hang = GiaoDienChung.Khung(p, "Nguoi" + i, new Vector2(0, 135f - i * cao), new Vector2(1040, cao - 8));
                GiaoDienChung.Chu(hang, "Ten", L.T(NhiemVu33DuLieu.TenNguoi(cauTraLoi.ma)), new Vector2(-300, 12), new Vector2(400, 36), 24,
                    buoc >= 2 ? TcUi.XANH : GiaoDienChung.TD, TextAlignmentOptions.Left, true);
                string mapHien = L.T(TenMap.Hien(NhiemVu33DuLieu.MapNguoi(cauTraLoi.ma)));
                // For admins, rows not yet met append the accepted faces in cauTraLoi.dung, joined
                // by commas.
                if (goi.laAdmin && buoc == 0) mapHien += "   [Admin: " + string.Join(", ", cauTraLoi.dung) + "]";
                GiaoDienChung.Chu(hang, "Map", mapHien,
                    new Vector2(-300, -18), new Vector2(400, 28), 17, TcUi.MO, TextAlignmentOptions.Left);
                // Step 2 or higher reads as done, 1 as waiting for the translation, and anything
                // else as not met; the colour follows the same split.
                string tt = buoc >= 2 ? L.T("Đã phiên dịch xong") : buoc == 1 ? L.T("Khách đã hiểu, chờ bạn dịch lại") : L.T("Chưa gặp");
                GiaoDienChung.Chu(hang, "TT", tt,
                    new Vector2(200, 0), new Vector2(460, 50), 21, buoc >= 2 ? TcUi.XANH : buoc == 1 ? GiaoDienChung.VANG : GiaoDienChung.KEM, TextAlignmentOptions.Right, true);
                // khPu can be shorter than khCau; a missing entry becomes -1 and no emote is
                // drawn. The emote index is also checked against cauTraLoi.pu.Length.
                int pu = i < td.khPu.Count ? td.khPu[i] : -1;
                if (buoc >= 1 && pu >= 0 && pu < cauTraLoi.pu.Length)
                    AnhEmo(hang, cauTraLoi.pu[pu].emo, new Vector2(470, 0), Mathf.Min(80, cao - 12));
            }
        }

        var meo = GiaoDienChung.Chu(p, "Meo", L.T("Mẹo: biểu cảm gửi trong ô chat công cộng (ai đứng gần cũng thấy). Gửi lúc đứng cạnh người cần dịch. Gửi sai mặt thì khách ngơ ngác, đợi vài giây rồi gửi lại."),
            new Vector2(0, -320), new Vector2(1040, 50), 19, TcUi.MO, TextAlignmentOptions.TopLeft);
        // Auto-sizing lets the tip shrink from 19 down to 13 so it fits its 50-high box.
        meo.enableAutoSizing = true; meo.fontSizeMin = 13; meo.fontSizeMax = 19;

        // Shown only to admins during step 1. It sends CmdNvAdmin(71) if a local player exists.
        if (goi.laAdmin && choPhienDich && td.buoc == 1)
            GiaoDienChung.NutVang(p, "AdminDich", "[Admin] Dịch xong trừ 1", new Vector2(380, 320), new Vector2(260, 44), 18,
                out _).onClick.AddListener(() => { var me = PlayerStats.Instance; me?.CmdNvAdmin(71); });
    }

    /// <summary>
    /// Recomputes the khach mode on each call and creates the object on demand.
    /// </summary>
    void CapNhatKhach(PlayerStats me)
    {
        var td = TD;
        // Defaults to hidden. In step 1 khach waits until greeted (khQuen) and then follows; in
        // step 2 it follows.
        KhachPhuongXaNv33.CheDo cheDo = KhachPhuongXaNv33.CheDo.An;
        if (me != null && td != null && td.nv == 33)
        {
            if (td.buoc == 1) cheDo = td.khQuen ? KhachPhuongXaNv33.CheDo.DiTheo : KhachPhuongXaNv33.CheDo.Cho;
            else if (td.buoc == 2) cheDo = KhachPhuongXaNv33.CheDo.DiTheo;
        }
        // Vừa xong nhiệm vụ 33: khách vẫn đi theo
        if (me != null && vuaXongNv33) cheDo = KhachPhuongXaNv33.CheDo.DiTheo;
        // Đang ẩn mà chưa có khách thì khỏi tạo.
        if (cheDo == KhachPhuongXaNv33.CheDo.An && khach == null) return;
        // Created under this transform the first time a visible mode is needed. After that it is
        // kept and only switched between modes.
        if (khach == null) khach = KhachPhuongXaNv33.Tao(transform);
        khach.DatCheDo(cheDo);
    }

    // =====================================================================
    // NHIỆM VỤ 34 — QUẢ CẦU TUA LẠI
    // =====================================================================
    static string ConLai(long han)
    {
        // Seconds left until han, in Unix seconds. Zero or a past time returns an empty string,
        // which callers treat as no wait.
        long s = han - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (s <= 0) return "";
        // Minutes round up: 3601 s gives 1 h and (1 + 59) / 60 = 1 min, while 3599 s gives 0 h and
        // (3599 + 59) / 60 = 60 min, which is carried into 1 h 0 min.
        long gio = s / 3600, phut = (s % 3600 + 59) / 60;
        if (phut >= 60) { gio++; phut -= 60; }
        // Under an hour, only minutes are shown, with a minimum of 1.
        if (gio <= 0) return L.F("{0} phút", Mathf.Max(1, (int)phut));
        return L.F("{0} giờ {1} phút", gio, phut);
    }

    /// <summary>Tiến độ của lượt đang soi.</summary>
    static string TienDoLuot(NvChinhTienDo td)
        => L.F("Lượt này: đêm {0}/{1} · đúng {2} · sai {3} (cần đúng {4} đêm).",
            td.qcDem + 1, NhiemVuChinhConfig.Lay().soDemNv34, td.qcDung, td.qcSaiDem, NhiemVuChinhConfig.Lay().soDungCanNv34);

    /// <summary>Hội thoại với Quản Giáo theo bước của nhiệm vụ 34.</summary>
    void VeQuanGiao34(NvChinhTienDo td)
    {
        // Any quest other than 34 is treated as step 3 and falls to the default branch.
        int buoc = td.nv == 34 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                {
                    // Accepting sends CmdNvNhan for the local player, if there is one, and closes
                    // the conversation.
                    TrangNhieu(NhiemVu34DuLieu.LOI_GIAO, L.T("Nhận quả cầu"), delegate
                    {
                        var me = PlayerStats.Instance;
                        me?.CmdNvNhan();
                        DongHoiThoai();
                    });
                    break;
                }
            case 1: // Đang soi quả cầu / chỉ mặt
                {
                    // A stored verdict is shown before anything else, including the cooldown,
                    // until the player presses the button that clears chiMatKq.
                    if (chiMatKq != 0 && chiMatThat >= 0)
                    {
                        // Vừa biết kết quả: nói kết quả ngay, không đợi bảng tiến độ
                        string ten = L.T(NhiemVu34De.TEN_NGUOI[chiMatThat]);
                        // When the guess is wrong, chiMatSai holds the chosen index; a negative
                        // value leaves the name empty.
                        string loiNoi = chiMatDung
                            ? L.F("Chính xác! Đêm ấy Bóng Sương đội lốt {0}. Ta ghi lại rồi.", ten)
                            : L.F("Không phải rồi! {0} ngủ yên cả đêm, có người làm chứng hẳn hoi. Đêm ấy Bóng Sương đội lốt {1} cơ.",
                                chiMatSai >= 0 ? L.T(NhiemVu34De.TEN_NGUOI[chiMatSai]) : "", ten);
                        // A chiMatTrangThai of 2 means the round failed and the orb must rest; any
                        // other state moves on to the next night.
                        loiNoi += "\n\n" + (chiMatTrangThai == 2
                            ? L.F("Sai {0} đêm rồi... Quả cầu mờ hẳn, Thầy Bói bảo phải để nó nghỉ một ngày. Ngày mai bạn quay lại soi lượt mới nhé.", chiMatSoSai)
                            : L.F("Quả cầu chuyển sang đêm tiếp theo. Lượt này: đúng {0} đêm, sai {1} đêm.", chiMatSoDung, chiMatSoSai));
                        TrangChu(loiNoi, null);
                        NutDuoi(L.T("Đã hiểu"), delegate { chiMatKq = 0; VeHoiThoai(); });
                        break;
                    }
                    // While qcHen is still in the future, only the cooldown text and a close
                    // button are shown.
                    string coi = ConLai(td.qcHen);
                    if (coi.Length > 0)
                    {
                        TrangChu(L.F("Quả cầu còn mờ. Còn {0} nữa mới soi lại được (tính từ lúc trượt).", coi), null);
                        NutDuoi(L.T("Đóng"), DongHoiThoai);
                        break;
                    }
                    // Đang chọn mặt dở thì quay lại màn chọn mặt
                    if (chiMatDang)
                    {
                        VeChonMat34();
                        break;
                    }
                    TrangChu(L.T("Quả cầu đây, bạn xem bao nhiêu lần cũng được. Tua tới lúc chuông reo, tìm cái bóng trong kho rồi lần theo nó. Mỗi đêm chỉ được chỉ mặt một lần, chắc chắn rồi hãy chỉ nhé.")
                        + "\n\n" + TienDoLuot(td), null);
                    // Closes the conversation before opening the orb panel.
                    NutPhu(L.T("Xem quả cầu"), delegate
                    {
                        DongHoiThoai();
                        MoBangCau();
                    });
                    // Starts selection with nothing picked; the redraw then goes to VeChonMat34
                    // through the chiMatDang branch.
                    NutDuoi(L.T("Chỉ mặt"), delegate
                    {
                        chiMatDang = true;
                        chiMatChon = -1;
                        VeHoiThoai();
                    });
                    break;
                }
            default:
                {
                    // The closing lines play only while vuaXongNv34 is set. Thanking clears the
                    // flag, so later visits get the short line.
                    if (vuaXongNv34)
                    {
                        TrangNhieu(NhiemVu34DuLieu.LOI_KET, L.T("Cảm ơn ông!"), delegate
                        {
                            vuaXongNv34 = false;
                            DongHoiThoai();
                        });
                    }
                    else
                    {
                        TrangChu(L.T("Từ hôm bẫy được Bóng Sương, kho làng chẳng mất thêm cái bánh nào."), null);
                        NutDuoi(L.T("Đóng"), DongHoiThoai);
                    }
                    break;
                }
        }
    }

    /// <summary>Chọn 1 trong 8 mặt rồi chỉ mặt; mỗi đêm chỉ được chỉ một lần.</summary>
    void VeChonMat34()
    {
        // Draws into ruotHoiThoai. If td is null, only the night counter is skipped.
        var td = TD;
        GiaoDienChung.Chu(ruotHoiThoai, "Hoi", L.T("Đêm qua Bóng Sương đội lốt ai?"),
            new Vector2(0, 228), new Vector2(740, 40), 27, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        if (td != null)
            GiaoDienChung.Chu(ruotHoiThoai, "TienDo", L.F("Đêm {0}/{1} · chỉ được chọn MỘT lần", td.qcDem + 1, NhiemVuChinhConfig.Lay().soDemNv34),
                new Vector2(0, 196), new Vector2(740, 28), 19, TcUi.MO, TextAlignmentOptions.Center);

        // 8 mặt = 4 cột × 2 hàng, mỗi ô hình + tên.
        int cot = 4;
        // o is the cell size, gan the column spacing and taoCao the row spacing.
        float o = 176, gan = 190, taoCao = 160;
        for (int k = 0; k < 8; k++)
        {
            // Copying k gives each click handler its own index instead of the shared loop
            // variable.
            int idx = k;
            bool dangChon = idx == chiMatChon;
            // Columns are centred on zero: index 5 gives column 1 with x = (1 - 1.5) * 190 = -95,
            // and row 1 with y = 100 - 160 = -60.
            Vector2 vt = new Vector2((idx % cot - 1.5f) * gan, 100 - (idx / cot) * taoCao);
            TextMeshProUGUI bi;
            var nut = GiaoDienChung.NutVang(ruotHoiThoai, "Nguoi" + idx, "", vt, new Vector2(o, o - 28), 18, out bi);
            // HINH_NGUOI and TEN_NGUOI are both indexed 0 to 7 here.
            GiaoDienChung.Anh(nut.transform, "Anh", new Vector2(0, 20), new Vector2(90, 90), NhiemVu3DuLieu.Anh(NhiemVu34De.HINH_NGUOI[idx]), Color.white).preserveAspect = true;
            // Tên tự co 17→11 để tên dài vẫn vừa ô
            var ten = GiaoDienChung.Chu(nut.transform, "Ten", (dangChon ? ">> " : "") + L.T(NhiemVu34De.TEN_NGUOI[idx]),
                new Vector2(0, -50), new Vector2(o - 10, 40), 17, dangChon ? GiaoDienChung.TD : GiaoDienChung.KEM, TextAlignmentOptions.Center, dangChon);
            ten.enableAutoSizing = true; ten.fontSizeMin = 11; ten.fontSizeMax = 17;
            // The label ignores raycasts, so clicks on the name still reach the button.
            ten.raycastTarget = false;
            // A click only records the choice and redraws with the ">>" marker; nothing is sent
            // until the bottom button is pressed.
            nut.onClick.AddListener(delegate { chiMatChon = idx; VeHoiThoai(); });
        }

        NutPhu(L.T("Quay lại"), delegate { chiMatDang = false; VeHoiThoai(); });
        NutDuoi(choKetQua ? "..." : L.T("Chỉ mặt người này"), delegate
        {
            // Ignored while a result is pending or nothing is chosen, so a second send cannot
            // start from here.
            if (choKetQua || chiMatChon < 0) return;
            var me = PlayerStats.Instance;
            if (me == null) return;
            choKetQua = true;
            me.CmdNvChiMat(chiMatChon);
            VeHoiThoai(); // hiện "..." ngay, khỏi đợi về tới mới đổi chữ
            // After sending, MoKhoaLenDay runs as a coroutine on this behaviour.
            base.StartCoroutine(MoKhoaLenDay());
        });
    }

    /// <summary>Server trả kết quả chỉ mặt: báo ngay kết quả của chính lần chỉ đó, không rơi về bảng tiến độ.</summary>
    void KhiCoKetQuaChiMat(bool dung, int chon, int that, int trangThai, int soDung, int soSai)
    {
        // Clears the pending and selection state first, so every outcome leaves the picker closed.
        choKetQua = false;
        chiMatDang = false;
        chiMatChon = -1;
        // A that outside 0 to 7 leaves the name empty.
        string tenThat = that >= 0 && that < 8 ? L.T(NhiemVu34De.TEN_NGUOI[that]) : "";
        // A trangThai of 1 is the win: the orb closes and a notice shows. No verdict is stored, so
        // the dialogue does not replay it.
        if (trangThai == 1)
        {
            DongBangCau();
            HopNhac.ChoiDay(new int[] { 2, 4, 6, 4, 6 });
            GameNotice.Show(L.F("Chính xác! Đêm ấy Bóng Sương đội lốt {0}. Đủ {1} đêm đúng rồi!", tenThat, soDung), GameNotice.Kind.Good);
            return; // xong rồi, đóng quả cầu, thông báo
        }
        if (dung) HopNhac.ChoiDay(new int[] { 2, 4, 6 });
        else HopNhac.ChoiLacTong();
        // Stored for case 1 of VeQuanGiao34, which shows these values while chiMatKq is nonzero.
        chiMatKq = 1;
        chiMatDung = dung;
        chiMatSai = chon;
        chiMatThat = that;
        chiMatTrangThai = trangThai;
        chiMatSoDung = soDung;
        chiMatSoSai = soSai;
        // On a failed round the orb panel is closed as well.
        if (trangThai == 2) DongBangCau();
        GameNotice.Show(trangThai == 2 ? L.T("Trượt lượt này rồi! Quả cầu mờ hẳn, sau 24 giờ mới soi lại được.")
            : dung ? L.F("Đúng rồi! Đêm ấy là {0}. Sang đêm tiếp theo.", tenThat) : L.F("Sai rồi, đêm ấy là {0}. Sang đêm tiếp theo.", tenThat),
            trangThai == 2 || !dung ? GameNotice.Kind.Warn : GameNotice.Kind.Good);
        // If the conversation is open, it is redrawn so the verdict appears at once.
        if (hoiThoai != null) VeHoiThoai(); // đang mở hội thoại thì nói kết quả ngay
    }

    /// <summary>
    /// Builds the quest 34 detail panel. Like VeChiTiet33, it reads td without a null check.
    /// </summary>
    void VeChiTiet34(RectTransform p)
    {
        var td = TD;
        bool trongKy = TinhTrang(34) == NpcQuestIcon.DA_XONG;
        // cho is true only in step 1 of quest 34.
        bool cho = td.nv == 34 && td.buoc == 1;

        GiaoDienChung.Chu(p, "Ten", L.T("Quả Cầu Tua Lại"), new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        string mucTieu = trongKy ? L.T("Đã lật tẩy Bóng Sương, kho làng yên ổn rồi.")
            : td.nv < 34 ? L.T("Xong nhiệm vụ 33 để mở.")
            : td.buoc == 0 ? L.T("Xuống NHÀ TÙ gặp QUẢN GIÁO, kho làng đêm nào cũng mất trộm.")
            : L.T("Soi quả cầu, tìm xem đêm qua Bóng Sương đội lốt ai, rồi về Nhà Tù chỉ mặt ở Quản Giáo.");
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, CAO_THE_QUA * 2.35f), new Vector2(1040, 100)), "Chu", mucTieu,
            Vector2.zero, new Vector2(1000, 90), 24, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        // The cooldown is only computed in step 1; otherwise coi stays empty and the first block
        // is skipped.
        string coi = cho ? ConLai(td.qcHen) : "";
        if (cho && coi.Length > 0)
        {
            var ruot = GiaoDienChung.Khung(p, "Cho", new Vector2(0, 70), new Vector2(1040, 140));
            GiaoDienChung.Chu(ruot, "Chu", L.F("Quả cầu còn mờ. Còn {0} nữa mới soi lại được (tính từ lúc trượt).", coi)
                + (td.qcLanSai > 0 ? "\n" + L.F("Đã trượt {0} lượt.", td.qcLanSai) : ""),
                Vector2.zero, new Vector2(1000, 120), 24, GiaoDienChung.KEM, TextAlignmentOptions.Center);
        }
        else if (cho && td.qcSeed != 0)
        {
            // The puzzle is rebuilt from qcSeed. A zero seed skips this block, and a null result
            // leaves out both the bell time and the admin answer.
            var de = NhiemVu34De.Tao(td.qcSeed);
            var ruot = GiaoDienChung.Khung(p, "Dem", new Vector2(0, 70), new Vector2(1040, 200));
            string noiDung = TienDoLuot(td) + "\n"
                + (de != null ? L.F("Chuông kho reo lúc {0}.", NhiemVu34De.Gio(de.tChuong)) + "\n" : "")
                + L.T("Ai cũng chỉ là cái bóng · đứng dưới ĐÈN (một mình) mới lộ mặt · hai bóng chụm nhau thì lẫn, không phân biệt được.");
            if (td.qcLanSai > 0) noiDung += "\n" + L.F("Đã trượt {0} lượt.", td.qcLanSai);
            // Admins also see the answer, taken from de.trom.
            if (goi.laAdmin && de != null)
                noiDung += "\n<color=#E0607A>[Admin] Đáp án: " + NhiemVu34De.TEN_NGUOI[de.trom] + "</color>";
            var chu = GiaoDienChung.Chu(ruot, "Chu", noiDung,
                Vector2.zero, new Vector2(1000, 186), 24, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
            // Auto-sizing shrinks the text from 24 down to 15 when the extra lines are present.
            chu.enableAutoSizing = true; chu.fontSizeMin = 15; chu.fontSizeMax = 24;

            GiaoDienChung.NutVang(p, "XemCau", L.T("Xem quả cầu"), new Vector2(0, CAO_THE_QUA * -1.2f), new Vector2(420, 90), 30, out _).onClick.AddListener(delegate
            {
                // Closes the detail board before the orb panel opens.
                DongBang();
                MoBangCau();
            });
        }
        var meo = GiaoDienChung.Chu(p, "Meo", L.T("Mẹo: mỗi đêm chỉ được chỉ mặt một lần, đúng 2 trong 3 đêm là xong — sai 2 đêm thì phải chờ sang ngày hôm sau. Tua tới đúng giờ chuông reo, thấy bóng trong kho rồi bấm \"<\" \">\" từng nấc mà lần theo nó. Hai bóng đứng chụm vào nhau thì quả cầu không phân biệt nổi ai với ai — phải tìm đoạn nó đi một mình qua ngọn đèn."),
            new Vector2(0, -310), new Vector2(1040, 70), 19, TcUi.MO, TextAlignmentOptions.TopLeft);
        // The tip shrinks from 19 down to 13 to fit its 70-high box.
        meo.enableAutoSizing = true; meo.fontSizeMin = 13; meo.fontSizeMax = 19;
    }
}
