/*
 * Builds the main-quest objective text and the NPC dialogue window for the quest UI. Each MucTieuN
 * helper turns the progress record `td` into one status line. It checks completion through
 * TinhTrang first, then the lock check on `td.nv`, then `td.buoc` and any counters the quest
 * keeps. MoHoiThoai closes every other panel, resets the per-dialogue choice and result fields,
 * builds the window with a portrait frame and a body area, and calls VeHoiThoai. VeHoiThoai clears
 * the body and picks one page by testing the NPC code against quest numbers in a fixed priority
 * order; the first match wins. DongHoiThoai nulls the shared references, and the other methods
 * treat those nulls as the closed state.
 */
using FishNet.Managing;
using GameKit.Dependencies.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Completion is checked before the lock so a finished quest keeps its finished line after
    /// `td.nv` moves on. `buoc` 1, and any value other than 0 or 2, falls to the trading hint.
    /// </summary>
    private static string MucTieu15(NvChinhTienDo td)
    {
        if (TinhTrang(15) == NpcQuestIcon.DA_XONG) return L.T("Từ một cái kẹp tóc, bạn đã đổi được cả con bò!");
        if (td.nv < 15) return L.T("Xong nhiệm vụ 14 để mở.");
        switch (td.buoc)
        {
            case 0: return L.T("Đến gặp ÔNG LÃO LANG THANG ở Nhà Tù, ông muốn kể chuyện ngày xưa.");
            case 2: return L.T("Có Con Bò Sữa rồi! Dắt về cho ÔNG LÃO LANG THANG ở Nhà Tù.");
            default: return L.T("Hỏi chuyện mọi người ở Làng, Thành Phố, Nhà Tù xem ai có gì, thèm gì, rồi đổi dần từ cái kẹp tóc lên tới CON BÒ SỮA.");
        }
    }

    private static string MucTieu14(NvChinhTienDo td)
    {
        if (TinhTrang(14) == NpcQuestIcon.DA_XONG) return L.T("Con dao đã ra lò!");
        if (td.nv < 14) return L.T("Xong nhiệm vụ 13 để mở.");
        // Any non-zero `buoc` gives the forge hint, so steps 1, 2 or higher all show the same line
        // until TinhTrang reports the quest done.
        if (td.buoc != 0) return L.T("Đứng cạnh THỢ RÈN, bấm \"Vào lò rèn\": nghe ông gõ mẫu rồi gõ lại đúng nhịp, đủ ba công đoạn trước khi sắt nguội.");
        return L.T("Đến gặp THỢ RÈN ở Thành Phố, ông đang cần một người có nhịp tay tốt.");
    }

    private static string MucTieu13(NvChinhTienDo td)
    {
        if (TinhTrang(13) == NpcQuestIcon.DA_XONG) return L.T("Đã đuổi bóng sương khỏi Thành Phố!");
        if (td.nv < 13) return L.T("Xong nhiệm vụ 12 để mở.");
        switch (td.buoc)
        {
            case 0: return L.T("Đến gặp QUẢN GIÁO ở Nhà Tù, ông đang tìm người giúp.");
            case 2: return L.T("Bóng sương đã bị đuổi! Về báo QUẢN GIÁO ở Nhà Tù.");
            default:
                // The count from SoDaHoiNv13 is compared with the length of NGHI_PHAM. Once it
                // reaches that length, the accusation hint replaces the progress counter.
                int hoi = SoDaHoiNv13(td);
                int cac = NhiemVu13DuLieu.NGHI_PHAM.Length;
                if (hoi < cac) return L.F("Lên THÀNH PHỐ hỏi chuyện 12 người · đã hỏi {0}/{1}. Câu ai kể cũng được ghi ở sổ bên dưới.", hoi, cac);
                return L.T("Đã hỏi đủ 12 người! Ai nói sai về chính công việc của mình? Tới gần người đó, bấm \"Hỏi chuyện\" rồi \"Vạch mặt\".");
        }
    }

    private static string MucTieu11(NvChinhTienDo td)
    {
        if (TinhTrang(11) == NpcQuestIcon.DA_XONG) return L.T("Hạ được cả năm cao thủ kéo búa bao!");
        if (td.nv < 11) return L.T("Xong nhiệm vụ 10 để mở.");
        if (td.buoc == 0) return L.T("Đến gặp THẦY BÓI VÒNG QUAY ở Thành Phố, ông đang tìm người dám thách đấu.");
        // The clamp keeps the stored opponent number a valid index into CAO_THU. With a length of
        // 5, a stored 9 shows entry 4 and a stored -1 shows entry 0, instead of throwing.
        int o = Mathf.Clamp(td.kbbNguoi, 0, NhiemVu11DuLieu.CAO_THU.Length - 1);
        return L.F("Đang đấu với {0}. Tới gần người ấy bấm \"Kéo Búa Bao\" mà vào trận.", L.T(NhiemVu11DuLieu.CAO_THU[o].ten).ToUpper());
    }

    private static string MucTieu10(NvChinhTienDo td)
    {
        if (TinhTrang(10) == NpcQuestIcon.DA_XONG) return L.T("Chiếc khăn đã tan thành tuyết trên vai một người lạ!");
        if (td.nv < 10) return L.T("Xong nhiệm vụ 9 để mở.");
        // Any non-zero `buoc` means the scarf has been received and must now be handed to another
        // player.
        if (td.buoc != 0) return L.T("Tìm một NGƯỜI CHƠI khác chưa từng nhận khăn, đứng gần rồi bấm \"Trao khăn\" dưới chân người ấy.");
        return L.T("Đến gặp BÀ TUYẾT MÙA ĐÔNG ở Thành Phố, bà có món quà muốn nhờ cháu trao đi.");
    }

    private static string MucTieu9(NvChinhTienDo td)
    {
        if (TinhTrang(9) == NpcQuestIcon.DA_XONG) return L.T("Tấm ảnh kỷ niệm đã liền lại!");
        if (td.nv < 9) return L.T("Xong nhiệm vụ 8 để mở.");
        if (td.buoc != 0) return L.T("Đứng cạnh THỢ GHÉP NGỌC, bấm \"Bắt đầu ghép\" rồi ghép lại tấm ảnh trước khi keo khô.");
        return L.T("Đến gặp THỢ GHÉP NGỌC ở Thành Phố, ông đang ủ rũ vì chuyện gì đó.");
    }

    private static string MucTieu8(NvChinhTienDo td)
    {
        if (TinhTrang(8) == NpcQuestIcon.DA_XONG) return L.T("Hộp nhạc đã chơi trọn bài!");
        if (td.nv < 8) return L.T("Xong nhiệm vụ 7 để mở.");
        if (td.buoc == 0) return L.T("Đến gặp THƯƠNG NHÂN PHƯƠNG XA ở Làng, ông vừa đi buôn về.");
        // DaNgheDuNv8 decides when to switch to the final hint. Until then the counter shows
        // SoDaNgheNv8 against the length of NGUOI_NHO.
        if (!DaNgheDuNv8(td)) return L.F("Đi nghe ba người ngân bài hát · đã nghe {0}/{1}. Tới gần ai thì bấm \"Nghe ngân\" dưới chân người đó.", SoDaNgheNv8(td), NhiemVu8DuLieu.NGUOI_NHO.Length);
        return L.T("Đã nghe đủ ba đoạn! Gõ lại trên cây đàn rồi về THƯƠNG NHÂN PHƯƠNG XA lên dây.");
    }

    private static string MucTieu7(NvChinhTienDo td)
    {
        if (TinhTrang(7) == NpcQuestIcon.DA_XONG) return L.T("Hội Đèn Đêm đã đoàn tụ bên đống lửa!");
        if (td.nv < 7) return L.T("Xong nhiệm vụ 6 để mở.");
        switch (td.buoc)
        {
            case 0: return L.T("Đến gặp LÃO GÁC ĐÊM ở Khu Rừng, lão có chuyện muốn nhờ.");
            case 2: return L.T("Đủ năm lá hồi âm! Mang về cho LÃO GÁC ĐÊM.");
            default:
                // Inside the default step, letters in `thuHong` take priority over delivery
                // progress. The delivered count is shown against a fixed total of 5, not against a
                // collection size.
                if (td.thuHong.Count > 0) return L.F("Có {0} lá thư bị bóc nhầm! Về nhờ LÃO GÁC ĐÊM niêm lại.", td.thuHong.Count);
                return L.F("Hỏi chuyện 7 người gom manh mối, tự suy ra lá nào của ai và họ rảnh lúc nào rồi mới đưa · đã trao {0}/{1}.", td.daGiao.Count, 5);
        }
    }

    private static int GioGame()
    {
        // Returns -1 when no TimeManager instance exists, so callers must read -1 as "hour
        // unknown" rather than as a real hour.
        return TimeManager.Instance != null ? TimeManager.Instance.currentHour.Value : -1;
    }

    private static Image VeThu(Transform cha, string ten, Vector2 tam, float rong, int sap, bool hong)
    {
        // The card is `rong` wide and 0.7×`rong` tall, with a centred seal of 0.36×`rong`. For
        // example, `rong` 100 gives a 100×70 card and a 36×36 seal. `sap` is clamped into the
        // MAU_SAP range, so any value picks a valid colour.
        Image the = GiaoDienChung.Anh(cha, ten, tam, new Vector2(rong, rong * 0.7f), TcUi.The, hong ? new Color32(106, 94, 76, 255) : new Color32(238, 223, 188, 255), true);
        GiaoDienChung.Anh(the.transform, "Sap", Vector2.zero, new Vector2(rong * 0.36f, rong * 0.36f), HinhTron(), MAU_SAP[Mathf.Clamp(sap, 0, MAU_SAP.Length - 1)], false);
        // A set `hong` flag gives the card a darker colour and overlays an "X" whose font size is
        // half the card width.
        if (hong)
        {
            GiaoDienChung.Chu(the.transform, "Hong", "X", Vector2.zero, new Vector2(rong, rong * 0.7f), rong * 0.5f, TcUi.RUBY, TextAlignmentOptions.Center, true);
        }
        return the;
    }

    private static string MucTieu6(NvChinhTienDo td)
    {
        if (TinhTrang(6) == NpcQuestIcon.DA_XONG) return L.T("Bộ tranh ép hoa của Cô Hoa đã xong!");
        if (td.nv < 6) return L.T("Xong nhiệm vụ 5 để mở.");
        switch (td.buoc)
        {
            case 0: return L.T("Đến gặp CÔ HOA MÙA XUÂN ở Thành Phố, cô đang cần người giúp.");
            case 2: return L.T("Đủ ba con rồi! Mang về cho CÔ HOA MÙA XUÂN.");
            // Progress is `daBat.Count` over `buom.Count`, so the total follows whatever list of
            // butterflies the record holds.
            default: return L.F("Vợt đúng ba loài bướm Cô Hoa tả · đã vợt {0}/{1}.", td.daBat.Count, td.buom.Count);
        }
    }

    private static string MucTieu5(NvChinhTienDo td)
    {
        if (TinhTrang(5) == NpcQuestIcon.DA_XONG) return L.T("Cô giúp việc đã về làng!");
        if (td.nv < 5) return L.T("Xong nhiệm vụ 4 để mở.");
        // Step 1 has its own line. Every step from 2 up uses the default branch, where `monCam` at
        // or below zero means no sickle has been taken yet.
        switch (td.buoc)
        {
            case 0: return L.T("Đến gặp NGƯỜI QUẢN LÝ NHÂN CÔNG ở Làng nhận nhiệm vụ.");
            case 1: return L.T("Xuống NHÀ TÙ, tìm cô giúp việc đứng cạnh Quản Giáo, bấm \"Dẫn đi\".");
            default:
                if (td.monCam <= 0) return L.T("Dẫn cô giúp việc lên THÀNH PHỐ, tới THỢ RÈN lấy đúng cây liềm của cô.");
                return L.T("Bấm \"Đưa liềm\" dưới chân cô giúp việc. Sai thì quay lại Thợ Rèn chọn cây khác.");
        }
    }

    private static string MucTieu4(NvChinhTienDo td)
    {
        if (TinhTrang(4) == NpcQuestIcon.DA_XONG) return L.T("Đã tìm lại chùm chìa khoá!");
        if (td.nv < 4) return L.T("Xong nhiệm vụ 3 để mở.");
        switch (td.buoc)
        {
            case 0: return L.T("Đến gặp NGƯỜI QUẢN LÝ NHÂN CÔNG ở Làng, ông đang cuống lên vì chuyện gì đó.");
            case 2: return L.T("Chó đã nhả Chùm Chìa Khoá! Mang về trả NGƯỜI QUẢN LÝ NHÂN CÔNG.");
            default:
                // A bone count at or below zero switches the hint to fetching another bone, even
                // while `buoc` is still the feeding step.
                if (td.xuong <= 0) return L.T("Hết xương rồi! Về gặp NGƯỜI QUẢN LÝ NHÂN CÔNG xin khúc khác.");
                return L.T("Cho chó ăn khúc xương: tới gần con chó nào đó, bấm \"Cho ăn\" dưới chân nó.");
        }
    }

    private static string MucTieu3(NvChinhTienDo td)
    {
        if (TinhTrang(3) == NpcQuestIcon.DA_XONG) return L.T("Tiệc Mùa Gặt đã êm!");
        if (td.nv < 3) return L.T("Xong nhiệm vụ 2 để mở.");
        if (td.buoc == 0) return L.T("Đến gặp TRƯỞNG LÀNG, ông có việc muốn nhờ.");
        // SoDaMoi takes no progress argument, unlike the other counters here. The total is the
        // length of the KHACH array, and reaching it switches to the seating hint.
        int moi = SoDaMoi();
        int tong = NhiemVu3DuLieu.KHACH.Length;
        if (moi < tong) return L.F("Mời 7 vị khách dự tiệc · đã mời {0}/{1}. Tới gần ai thì bấm \"Mời dự tiệc\" dưới chân người đó.", moi, tong);
        return L.T("Đủ 7 vị khách! Về gặp TRƯỞNG LÀNG xếp chỗ ngồi.");
    }

    private void DongBang()
    {
        // Unity's Destroy is deferred to the end of the frame. Clearing the field right away makes
        // later null checks see the panel as closed in the same frame.
        if (bang != null) Destroy(bang);
        bang = null;
    }

    private void MoHoiThoai(string ma)
    {
        // Every other panel is closed first, so only this dialogue is open and each panel's
        // reference is cleared before the new window is built.
        DongHoiThoai(); DongBang(); DongBangDung(); DongBangXep(); DongSo(); DongBangNhac(); DongBangGhep();
        DongBangKbb(); DongBangRen(); DongBangLat(); DongBangCau(); DongBangXe(); DongBangBr(); DongBangLk(); DongBangKc(); DongBangCh();
        // `hgBen` and `hgPhanUng` survive only when the dialogue reopens on one of the two BEN
        // codes. Any other NPC resets them to -1 and null.
        if (ma != NhiemVu17DuLieu.BEN[0] && ma != NhiemVu17DuLieu.BEN[1]) { hgBen = -1; hgPhanUng = null; }
        // The title is the player name for MA_NGUOI, or empty when `nguoiTrao` is null. Two codes
        // get fixed names. Otherwise the name comes from the first lookup that returns a non-null
        // `ten`, falling back to an empty string.
        string ten = ma == MA_NGUOI ? (nguoiTrao != null ? nguoiTrao.playerName.Value : "")
                   : ma == "NPCMayorInteraction" ? "Trưởng Làng"
                   : ma == MA_GIUP_VIEC ? "Cô Giúp Việc"
                   : NhiemVu3DuLieu.TimKhach(ma)?.ten
                   ?? NhiemVu2DuLieu.TimNhanChung(ma)?.ten
                   ?? NhiemVuChinhDuLieu.Tim(ma)?.ten
                   ?? "";
        // The box's close action is DongHoiThoai, and its root object is written into `hoiThoai`,
        // which DongHoiThoai later destroys.
        RectTransform hopNgoai = GiaoDienChung.DungBang(transform, "HoiThoaiNhiemVu", L.T(ten),
            new Vector2(1180f, 640f), THU_TU_HOI_THOAI, DongHoiThoai, out hoiThoai);
        // Every choice and result field is reset here so a selection or outcome from the previous
        // NPC cannot show on the new one. Here -1 means nothing chosen and 0 means no result yet.
        maHoiThoai = ma;
        trang = 0;
        choKetQua = false;
        phanHoi = null;
        thuChon = -1;
        xacNhanVach = false;
        vachKetQua = 0;
        tangKetQua = 0;
        tangMa = null;
        traKetQua = 0;
        traMa = null;
        traK = -1;
        traChon = -1;
        dichKetQua = 0;
        dichMa = null;
        dichChon = -1;
        chiMatDang = false;
        chiMatChon = -1;
        chiMatKq = 0;

        RectTransform khungAnh = GiaoDienChung.Khung(hopNgoai, "ChanDung", new Vector2(-400f, -20f), new Vector2(280f, 360f));
        anhChanDung = GiaoDienChung.Anh(khungAnh, "Anh", Vector2.zero, new Vector2(240f, 320f), null, Color.white, false);
        anhChanDung.preserveAspect = true;
        // VeHoiThoai returns early when `ruotHoiThoai` is null, so it must run only after the body
        // area is assigned here.
        ruotHoiThoai = GiaoDienChung.Hop(hopNgoai, "Ruot", new Vector2(150f, -20f), new Vector2(760f, 500f));
        VeHoiThoai();
    }

    private void DongHoiThoai()
    {
        // Nulling `maHoiThoai` and the image references lets CapNhatHinhHoiThoai and VeHoiThoai
        // detect a closed dialogue and do nothing.
        if (hoiThoai != null) Destroy(hoiThoai);
        hoiThoai = null;
        ruotHoiThoai = null;
        anhChanDung = null;
        maHoiThoai = null;
    }

    private void CapNhatHinhHoiThoai()
    {
        // Nothing is updated if the window is closed or there is no local player instance. The
        // scene lookup below needs the player's scene.
        if (anhChanDung == null || maHoiThoai == null || PlayerStats.Instance == null) return;
        // The source object is the other player for MA_NGUOI, the helper object for MA_GIUP_VIEC,
        // or otherwise the NPC found in the player's own scene. Any of these can be null.
        Transform npc = maHoiThoai == MA_NGUOI
            ? nguoiTrao != null ? nguoiTrao.transform : null
            : maHoiThoai == MA_GIUP_VIEC
                ? giupViec != null ? giupViec.transform : null
                : NhiemVuChinhDuLieu.TimNPCTrongScene(maHoiThoai, PlayerStats.Instance.gameObject.scene);
        SpriteRenderer nguon = HinhCua(maHoiThoai, npc);
        // The portrait is hidden when no renderer or sprite is found. When the source sprite is
        // flipped, a -1 x scale mirrors the portrait to match.
        anhChanDung.enabled = nguon != null && nguon.sprite != null;
        if (anhChanDung.enabled)
        {
            anhChanDung.sprite = nguon.sprite;
            anhChanDung.rectTransform.localScale = new Vector3(nguon.flipX ? -1f : 1f, 1f, 1f);
        }
    }

    private void VeHoiThoai()
    {
        if (ruotHoiThoai == null) return;
        // Removes the previous page's elements before a new page is drawn into the same body.
        for (int i = ruotHoiThoai.childCount - 1; i >= 0; i--) Destroy(ruotHoiThoai.GetChild(i).gameObject);
        // Until `goi` arrives, only a loading page is shown and no branch reads progress.
        if (goi == null) { TrangChu(L.T("Đang tải..."), null); return; }
        NvChinhTienDo td = goi.td;
        // The mayor has its own priority list and always returns, so that code never reaches the
        // general chain below. Any `td.nv` other than 1 or 2 ends on the quest-3 page.
        if (maHoiThoai == "NPCMayorInteraction")
        {
            if (td.nv == 40 || (td.nv == 41 && vuaXongNv40)) { VeTruongLang40(td); return; }
            if (LaNguoiThuGom(td, maHoiThoai)) { VeThuGom(td); return; }
            // `tangKetQua == 1` together with a matching `tangMa` keeps the result page open after
            // `td.nv` has already moved past 29.
            if (td.nv == 29 || (tangKetQua == 1 && tangMa == maHoiThoai)) { VeMon29(td); return; }
            // The trade page needs a pending result, or a task for this NPC other than the plain
            // greeting. Otherwise the mayor falls through to later pages.
            if ((td.nv == 31 || (traKetQua == 1 && traMa == maHoiThoai)) && (traKetQua != 0 || ViecCua(maHoiThoai) != Viec.ChaoHoi)) { VeTraDo31(td); return; }
            if (LaNguoiDich33(td, maHoiThoai)) { VeDich33(td); return; }
            if (LaNguoiTin38(td, maHoiThoai)) { VeTinDon38(td); return; }
            if (td.nv == 1) VeTruongLang1(td);
            else if (td.nv == 2) VeTruongLang2(td);
            else VeTruongLang3(td);
            return;
        }
        if (maHoiThoai == MA_GIUP_VIEC) { VeGiupViec(td); return; }
        if (maHoiThoai == MA_NGUOI) { VeTraoKhan(td); return; }
        if (LaNguoiThuGom(td, maHoiThoai)) { VeThuGom(td); return; }
        // Most branches below follow one pattern. They match quest N, or quest N+1 while its
        // `vuaXongNvN` flag is set, so the closing page stays up after progress advances. ViecCua
        // not being ChaoHoi sends NPCs still owed a greeting to the intro instead. Branch order
        // matters, because codes such as NPCArenaInteraction appear for several quests.
        if ((td.nv == 39 || (td.nv == 40 && vuaXongNv39)) && maHoiThoai == "NPC_LandLord" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeQuanLyDat39(td); return; }
        if ((td.nv == 38 || (td.nv == 39 && vuaXongNv38)) && maHoiThoai == "NPCArenaInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeDauTruong38(td); return; }
        if ((td.nv == 37 || (td.nv == 38 && vuaXongNv37)) && maHoiThoai == "NPC_BlackMarket" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeChoDen37(td); return; }
        if (LaNguoiTin38(td, maHoiThoai)) { VeTinDon38(td); return; }
        if ((td.nv == 36 || (td.nv == 37 && vuaXongNv36)) && maHoiThoai == "NPC_UpgradeEquipment" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeThoRen36(td); return; }
        if ((td.nv == 35 || (td.nv == 36 && vuaXongNv35)) && maHoiThoai == "NPCShopInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeThuongNhan35(td); return; }
        if ((td.nv == 34 || (td.nv == 35 && vuaXongNv34)) && maHoiThoai == "PrisonWardenNPC" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeQuanGiao34(td); return; }
        if ((td.nv == 33 || (td.nv == 34 && vuaXongNv33)) && maHoiThoai == "NPCMerchantInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeThuongNhan33(td); return; }
        if ((td.nv == 32 || (td.nv == 33 && vuaXongNv32)) && maHoiThoai == "NPCLuckyWheelInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeThayBoi32(td); return; }
        if (LaNguoiDich33(td, maHoiThoai)) { VeDich33(td); return; }
        if ((td.nv == 31 || (td.nv == 32 && vuaXongNv31)) && maHoiThoai == "NPCArenaInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeDauTruong31(td); return; }
        if ((td.nv == 30 || (td.nv == 31 && vuaXongNv30)) && maHoiThoai == "NPCElectionInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeBauCu30(td); return; }
        if ((td.nv == 31 || (traKetQua == 1 && traMa == maHoiThoai)) && NhiemVu31DuLieu.NhanDuoc(maHoiThoai) && (traKetQua != 0 || ViecCua(maHoiThoai) != Viec.ChaoHoi)) { VeTraDo31(td); return; }
        if ((td.nv == 14 || (td.nv == 15 && vuaXongNv14)) && maHoiThoai == "NPC_UpgradeEquipment" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeThoRen14(td); return; }
        // Unlike its neighbours, this kitchen page has no greeting check, so it opens even while
        // the greeting is still owed.
        if ((td.nv == 29 || (td.nv == 30 && vuaXongNv29)) && maHoiThoai == "NPCSummerEventInteraction") { VeBep29(td); return; }
        if ((td.nv == 28 || (td.nv == 29 && vuaXongNv28)) && maHoiThoai == "NPCLuckyWheelInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeThayBoi28(td); return; }
        if ((td.nv == 29 || (tangKetQua == 1 && tangMa == maHoiThoai)) && NhiemVu29DuLieu.ChiSo(maHoiThoai) >= 0) { VeMon29(td); return; }
        if ((td.nv == 27 || (td.nv == 28 && vuaXongNv27)) && maHoiThoai == "NPC_EquipmentShop" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeThoTrangBi27(td); return; }
        if ((td.nv == 26 || (td.nv == 27 && vuaXongNv26)) && maHoiThoai == "NPC_Wanderer" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeLaoLang26(td); return; }
        if ((td.nv == 25 || (td.nv == 26 && vuaXongNv25)) && maHoiThoai == "SurvivalRegisterNPC" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeGacSuong25(td); return; }
        if ((td.nv == 24 || (td.nv == 25 && vuaXongNv24)) && maHoiThoai == "NPC_HamNguc" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeHam24(td); return; }
        if ((td.nv == 23 || (td.nv == 24 && vuaXongNv23)) && maHoiThoai == "NPC_AutumnEvent" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeLaoNgu23(td); return; }
        if ((td.nv == 22 || (td.nv == 23 && vuaXongNv22)) && maHoiThoai == "NPC_BlackMarket" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeChoDen22(td); return; }
        if ((td.nv == 21 || (td.nv == 22 && vuaXongNv21)) && maHoiThoai == "NPC_LandLord" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeKho21(td); return; }
        if ((td.nv == 20 || (td.nv == 21 && vuaXongNv20)) && maHoiThoai == "WorldBossNPC" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeGac20(td); return; }
        if ((td.nv == 19 || (td.nv == 20 && vuaXongNv19)) && maHoiThoai == "NPCSummerEventInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeBep19(td); return; }
        // Storytellers for quest 19 are chosen by KeTinDon on the progress record. There is no
        // just-finished case, so they stop at quest 20.
        if (td.nv == 19 && KeTinDon(td, maHoiThoai) >= 0) { VeNguoiKe19(td); return; }
        if ((td.nv == 18 || (td.nv == 19 && vuaXongNv18)) && maHoiThoai == "NPCElectionInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeCanBo18(td); return; }
        if ((td.nv == 17 || (td.nv == 18 && vuaXongNv17)) && maHoiThoai == "NPCSpringEventInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeCoHoa17(td); return; }
        if (td.nv == 17 && NhiemVu17DuLieu.ChiSoBen(maHoiThoai) >= 0) { VeBen17(td); return; }
        if ((td.nv == 16 || (td.nv == 17 && vuaXongNv16)) && maHoiThoai == "NPCPetUpgradeInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeChuyenGia16(td); return; }
        if ((td.nv == 15 || (td.nv == 16 && vuaXongNv15)) && maHoiThoai == "NPC_Wanderer" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeOngLao15(td); return; }
        if (td.nv == 15 && NhiemVu15DuLieu.ChiSo(maHoiThoai) >= 0) { VeDoiDo15(td); return; }
        if ((td.nv == 10 || (td.nv == 11 && vuaXongNv10)) && maHoiThoai == "NPC_WinterEvent" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeBaTuyet10(td); return; }
        if ((td.nv == 12 || (td.nv == 13 && vuaXongNv12)) && maHoiThoai == "NPC_Digger" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeThoDao12(td); return; }
        if ((td.nv == 13 || (td.nv == 14 && vuaXongNv13)) && maHoiThoai == "PrisonWardenNPC" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeQuanGiao13(td); return; }
        if (td.nv == 13 && NhiemVu13DuLieu.ChiSo(maHoiThoai) >= 0) { VeNghiPham13(td); return; }
        // For quest 11, the just-finished case applies only to the NPCLuckyWheelInteraction code.
        // Other opponents stop showing their page once `td.nv` reaches 12.
        if ((td.nv == 11 || (td.nv == 12 && vuaXongNv11 && maHoiThoai == "NPCLuckyWheelInteraction")) && NhiemVu11DuLieu.ChiSo(maHoiThoai) >= 0) { VeCaoThu11(td); return; }
        if (td.nv == 4 && maHoiThoai == "NPC_FarmWorkerShop" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeNguoiGiao4(td); return; }
        if (td.nv == 5 && maHoiThoai == "NPC_FarmWorkerShop" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeNguoiGiao5(td); return; }
        if (td.nv == 5 && maHoiThoai == "NPC_UpgradeEquipment") { VeThoRen5(td); return; }
        // Quests 6 to 9 give the quest NPC's page during its own quest and the next one, which
        // replaces the `vuaXong` flag used elsewhere.
        if (td.nv == 6 || td.nv == 7)
        {
            if (maHoiThoai == "NPCSpringEventInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeNguoiGiao6(td); return; }
        }
        if (td.nv == 7 || td.nv == 8)
        {
            if (maHoiThoai == "NightHunterNPC" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeLao7(td); return; }
        }
        if (td.nv == 8 || td.nv == 9)
        {
            if (maHoiThoai == "NPCMerchantInteraction" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeThuongNhan8(td); return; }
        }
        if (td.nv == 9 || td.nv == 10)
        {
            if (maHoiThoai == "NPC_GemUpgrade" && ViecCua(maHoiThoai) != Viec.ChaoHoi) { VeThoGhep9(td); return; }
        }
        // Page checks for specific NPCs (listeners for 8, holders for 7) come after the
        // quest-giver checks, so a giver who is also listed gets the giver page.
        if (td.nv == 8 && NhiemVu8DuLieu.ChiSoNguoi(maHoiThoai) >= 0)
        {
            VeNguoiNho8(td);
            return;
        }
        if (td.nv == 7 && NhiemVu7DuLieu.ChiSoGiu(maHoiThoai) >= 0)
        {
            VeNguoiGiu7(td);
            return;
        }
        NhiemVu2DuLieu.NhanChung nhanChung = NhiemVu2DuLieu.TimNhanChung(maHoiThoai);
        // Witness and guest pages need ViecCua to equal ChaoHoi, the reverse of the other
        // branches. NPCs already greeted skip them and reach the intro.
        if (td.nv == 2 && nhanChung != null && ViecCua(maHoiThoai) == Viec.ChaoHoi)
        {
            VeNhanChung(nhanChung);
            return;
        }
        NhiemVu3DuLieu.Khach khach = NhiemVu3DuLieu.TimKhach(maHoiThoai);
        if (td.nv == 3 && khach != null && ViecCua(maHoiThoai) == Viec.ChaoHoi)
        {
            VeKhach(khach);
            return;
        }
        // Fallback for any NPC no branch claimed. It may close the dialogue when the code has no
        // intro entry.
        VeGioiThieu1();
    }

    private void VeGioiThieu1()
    {
        // An unknown code has no intro text, so the window closes instead of showing an empty
        // page.
        NhiemVuChinhDuLieu.NpcGioiThieu npc = NhiemVuChinhDuLieu.Tim(maHoiThoai);
        if (npc == null) { DongHoiThoai(); return; }
        int tong = npc.loi.Length;
        // `trang` is clamped before indexing, and the page counter appears only when there is more
        // than one line. With 3 lines and `trang` 0, the first line shows with "1/3" and a "Tiếp"
        // button.
        TrangChu(L.T(npc.loi[Mathf.Clamp(trang, 0, tong - 1)]), tong > 1 ? $"{trang + 1}/{tong}" : null);
        if (trang < tong - 1)
        {
            // The button advances `trang` and redraws the whole page through VeHoiThoai, which
            // clears the old elements first.
            NutDuoi(L.T("Tiếp"), () => { trang++; VeHoiThoai(); });
        }
        else
        {
            NutDuoi(L.T("Đã hiểu"), () =>
            {
                // The greeting is sent only while ViecCua still reports ChaoHoi, so rereading an
                // intro does not send CmdNvChao again. The dialogue closes either way.
                if (ViecCua(maHoiThoai) == Viec.ChaoHoi) PlayerStats.Instance?.CmdNvChao(maHoiThoai);
                DongHoiThoai();
            });
        }
    }
}
