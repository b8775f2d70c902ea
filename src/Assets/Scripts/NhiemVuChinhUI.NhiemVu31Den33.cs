/*
 * Draws the dialog screens and quest-board panels for quests 31 to 33 in a partial UI class, and
 * turns taps on the map into charm-breaking requests for quest 32. Each action follows the same
 * loop. A button sets choKetQua, sends a Cmd through PlayerStats.Instance, redraws with VeHoiThoai
 * and starts MoKhoaLenDay. Later a server-result handler stores the outcome in shared fields
 * (traKetQua/traMa/traK, or dichKetQua/dichMa) and redraws. The drawing methods branch on those
 * fields, compared against maHoiThoai, so a result appears only in the dialog of the NPC it
 * belongs to. Map taps have their own wait flag, choGiai, which clears either on the server reply
 * or when the henGiai deadline passes.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    // Bảng trả đồ thất lạc (nv31)
    private void VeTraDo31(NvChinhTienDo td)
    {
        // The current dialog id; result fields are compared against it so that a result for a
        // different NPC is never drawn here.
        string ma = maHoiThoai;
        // True only when the latest server result was a correct return (traKetQua 1) for this same
        // NPC and traK is a valid index into DO; that case draws the thank-you view instead of the
        // picker.
        bool trungCho = traKetQua == 1 && traMa == ma && traK >= 0 && traK < NhiemVu31DuLieu.DO.Length;
        // Unreturned bag items, filled only during quest 31 step 1; indexes outside DO or already
        // in dlTra are skipped.
        List<int> viChuaTra = new List<int>();
        if (td.nv == 31 && td.buoc == 1)
            foreach (int v in td.dlTui)
                if (v >= 0 && v < NhiemVu31DuLieu.DO.Length && !td.dlTra.Contains(v)) viChuaTra.Add(v);
        // With no fresh success to show and nothing left to hand over, the dialog just closes.
        if (!trungCho && viChuaTra.Count == 0) { DongHoiThoai(); return; }

        // Non-null only in the success branch, which is the only place that reads it.
        NhiemVu31DuLieu.Do doMoi = trungCho ? NhiemVu31DuLieu.DO[traK] : null;

        if (trungCho)
        {
            // The item picture is optional; when no sprite exists the thank-you text is still
            // drawn at the same spot.
            Sprite sp = NhiemVu31DuLieu.Anh(traK);
            if (sp != null)
            {
                var a = GiaoDienChung.Anh(ruotHoiThoai, "AnhDo", new Vector2(0f, 175f), new Vector2(110f, 110f), sp, Color.white);
                a.preserveAspect = true;
            }
            var chu = GiaoDienChung.Chu(GiaoDienChung.Khung(ruotHoiThoai, "Loi",
                new Vector2(0f, -10f), new Vector2(760f, 230f)), "Chu",
                L.F("Đã trả {0}!", L.T(doMoi.ten)) + "\n\n\"" + L.T(doMoi.camOn) + "\"",
                Vector2.zero, new Vector2(710f, 210f), 28f, GiaoDienChung.KEM,
                TextAlignmentOptions.TopLeft, false);
            // Hội thoại chứa toàn bộ lời cảm ơn: tự co chữ để cả hộp luôn hiện trọn.
            chu.enableAutoSizing = true;
            chu.fontSizeMin = 18f;
            chu.fontSizeMax = 28f;
            // Clearing the result on close means the next visit falls back to the picker, or
            // closes if the bag is empty.
            NutDuoi(L.T("Đóng"), () => { traKetQua = 0; traMa = null; DongHoiThoai(); });
            return;
        }

        // A selection that is no longer in the unreturned list is dropped, so the hint and the
        // give button never point at a missing item.
        if (!viChuaTra.Contains(traChon)) traChon = -1;
        // A wrong-owner result for this NPC (traKetQua 2) shows the NPC-specific refusal built
        // from ma and the rejected item traK; otherwise the default greeting is shown.
        string loi = traKetQua == 2 && traMa == ma
            ? L.T(NhiemVu31DuLieu.LoiSai(ma, traK))
            : L.T("Bạn nhặt được đồ của ta à? Đưa ta xem nào.");
        // With an item selected, the hint line shows that item's clue text; otherwise it tells the
        // player how to pick one.
        string huongDan = traChon >= 0
            ? "\n<color=#C9B895><i>" + L.T(NhiemVu31DuLieu.DO[traChon].ten) + ": " + L.T(NhiemVu31DuLieu.DO[traChon].dauVet) + "</i></color>"
            : "\n<color=#C9B895>" + L.T("Chọn một món trong túi đồ rồi bấm \"Đưa món này\".") + "</color>";
        // Hội thoại: chữ co theo ô.
        var t0 = GiaoDienChung.Chu(GiaoDienChung.Khung(ruotHoiThoai, "Loi", new Vector2(0f, 200f), new Vector2(760f, 96f)), "Chu",
            loi + huongDan, Vector2.zero, new Vector2(730f, 88f), 22f, GiaoDienChung.KEM);
        t0.enableAutoSizing = true;
        t0.fontSizeMin = 14f;
        t0.fontSizeMax = 22f;
        // At most 8 items are drawn, in two columns: even i sits at x -190, odd i at +190, and the
        // row y is 110 - (i/2)*78. For example, i = 5 gives x 190 and y 110 - 2*78 = -46.
        for (int i = 0; i < viChuaTra.Count && i < 8; i++)
        {
            // k is copied per iteration so that each click listener captures its own item index.
            int k = viChuaTra[i];
            bool duoc = k == traChon;
            var o = GiaoDienChung.NutVang(ruotHoiThoai, "Do" + k, "", new Vector2(i % 2 == 0 ? -190f : 190f, 110f - (i / 2) * 78f), new Vector2(370f, 70f), 20f, out _);
            Sprite sp = NhiemVu31DuLieu.Anh(k);
            if (sp != null)
            {
                var a0 = GiaoDienChung.Anh(o.transform, "Anh", new Vector2(-145f, 0f), new Vector2(54f, 54f), sp, Color.white);
                a0.preserveAspect = true;
            }
            var chuT = GiaoDienChung.Chu(o.transform, "Ten", (duoc ? ">> " : "") + L.T(NhiemVu31DuLieu.DO[k].ten),
                new Vector2(35f, 0f), new Vector2(280f, 60f), 21f,
                duoc ? GiaoDienChung.TD : GiaoDienChung.KEM, TextAlignmentOptions.Left, true);
            // Tên món dài: tự co theo nút.
            chuT.enableAutoSizing = true;
            chuT.fontSizeMin = 14f;
            chuT.fontSizeMax = 21f;
            // Clicking selects the item and clears a shown wrong result, so the clue hint replaces
            // the refusal text before the redraw.
            o.onClick.AddListener(() => { traChon = k; if (traKetQua == 2) traKetQua = 0; VeHoiThoai(); });
        }
        NutPhu(L.T("Đóng"), () => { traKetQua = 0; traMa = null; DongHoiThoai(); });
        // While a reply is pending, the label becomes "..." and the handler below ignores clicks.
        NutDuoi(choKetQua ? "..." : L.T("Đưa món này"), () =>
        {
        // Nothing is sent without a selection or a local player, or while a previous request is
        // still waiting.
        if (choKetQua || traChon < 0 || PlayerStats.Instance == null) return;
        choKetQua = true; traKetQua = 0; traMa = null;      // xoá ngay kết quả chọn cũ — VeHoiThoai rẽ theo nó
        // Sends the NPC id and the chosen item index; the outcome comes back through
        // KhiCoKetQuaTraDo.
        PlayerStats.Instance.CmdNvTraDo(ma, traChon);
        VeHoiThoai();
        StartCoroutine(MoKhoaLenDay());
        });
    }

    // Server báo kết quả đúng/sai: mở lại hội thoại nếu chưa mở
    private void KhiCoKetQuaTraDo(string ma, int k, bool dung)
    {
        // The dialog is reopened, or switched to the answering NPC, before the result is stored,
        // so the redraw at the end targets that NPC.
        if (hoiThoai == null || maHoiThoai != ma) MoHoiThoai(ma);
        // traKetQua 1 means correct and 2 means wrong; clearing choKetQua re-enables the give
        // button.
        choKetQua = false; traMa = ma; traK = k; traKetQua = dung ? 1 : 2;
        // Âm báo kết quả: đúng chủ = lên vui, sai đồ = lạc tông.
        if (dung) {
            // The returned item leaves the list, so the selection is reset.
            traChon = -1;
            HopNhac.ChoiDay(new int[] { 2, 4, 6, 4, 6 }, 0.12f);
            var tdT = TD;
            // Remaining count is bag size minus items already counted as returned minus one for
            // the item just confirmed. For example, 5 in the bag with 3 counted leaves 1. A null
            // TD yields 0, which shows the all-returned message.
            int conM = tdT != null ? tdT.dlTui.Count - NhiemVu31DuLieu.SoDaTra(tdT.dlTui, tdT.dlTra) - 1 : 0;
            GameNotice.Show(conM <= 0
                ? L.T("Đã trả hết đồ thất lạc! Ghé NPC Đấu Trường nghe lời cảm ơn.")
                : L.F("Trả đúng chủ rồi! Còn {0} món nữa.", conM), GameNotice.Kind.Good);
        } else HopNhac.ChoiLacTong();
        // Redraws so the success or refusal view replaces the waiting state.
        VeHoiThoai();
    }

    // Thầy Bói Vòng Quay: hội thoại theo bước của nv32.
    private void VeThayBoi32(NvChinhTienDo td)
    {
        // Any quest other than 32 is treated as step 3, which lands in the finished branch.
        int buoc = td.nv == 32 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                // Step 0 shows the multi-page briefing; accepting sends CmdNvNhan and closes.
                TrangNhieu(NhiemVu32DuLieu.LOI_GIAO, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
                break;
            case 1:
                // Step 1 adds the per-map charm summary from TomTatBua under the instruction text.
                TrangChu(L.T("Bùa còn ở những map nào, thầy ghi trong bảng Nhiệm Vụ rồi. Thấy chỗ nào lạ thì lại gần chạm thẳng vào nó.") +
                    "\n\n" + TomTatBua(td), null);
                NutPhu(L.T("Đóng"), DongHoiThoai);
                // Closes the dialog, preselects quest 32 on the board and opens the board.
                NutDuoi(L.T("Xem bảng"), () => { DongHoiThoai(); bangChon = 32; MoBang(); });
                break;
            case 2:
                TrangChu(L.T("Giải hết rồi à? Kể thầy nghe con thấy những gì nào!"), null);
                NutPhu(L.T("Đóng"), DongHoiThoai);
                // Step 2 uses the same pending pattern as the give button: "..." while waiting,
                // and CmdNvBaoBua is sent once.
                NutDuoi(choKetQua ? "..." : L.T("Kể lại"), () =>
                {
                    if (choKetQua) return;
                    choKetQua = true; PlayerStats.Instance?.CmdNvBaoBua(); VeHoiThoai();
                    StartCoroutine(MoKhoaLenDay());
                });
                break;
            default:
                // vuaXongNv32 shows the ending pages once; confirming clears it so later visits
                // get the short line.
                if (vuaXongNv32) TrangNhieu(NhiemVu32DuLieu.LOI_KET, L.T("Cảm ơn thầy!"), () => { vuaXongNv32 = false; DongHoiThoai(); });
                else { TrangChu(L.T("Từ hôm con giải bùa, quẻ nào thầy gieo cũng ra may."), null); NutDuoi(L.T("Đóng"), DongHoiThoai); }
                break;
        }
    }

    // ---------- Người Lạ Ở Làng (nv33) ----------
    private void VeThuongNhan33(NvChinhTienDo td)
    {
        // Same mapping as quest 32: outside quest 33, the finished branch is used.
        int buoc = td.nv == 33 ? td.buoc : 3;
        switch (buoc)
        {
            case 0:
                TrangNhieu(NhiemVu33DuLieu.LOI_GIAO, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
                break;
            case 1:
                // Until khQuen is set, the player must first greet the guest with an emote; after
                // that, progress is SoXong over the size of khBuoc.
                if (!td.khQuen)
                {
                    TrangChu(L.T("Ông bạn ta đang vẫy chào bạn kìa! Chào lại ông ấy đi: mở ô chat, bấm nút biểu cảm rồi gửi mặt CHÀO (đứng gần ông ấy). Làm quen xong ông ấy mới chịu đi theo."), null);
                    NutDuoi(L.T("Đã hiểu"), DongHoiThoai);
                }
                else
                {
                    TrangChu(L.T("Danh sách những người cần gặp ở trong bảng Nhiệm Vụ. Tới gặp từng người, bấm \"Phiên dịch\" dưới chân họ.") +
                        "\n\n" + L.F("Đã phiên dịch xong {0}/{1} người.", NhiemVu33DuLieu.SoXong(td.khBuoc), td.khBuoc.Count), null);
                    NutPhu(L.T("Đóng"), DongHoiThoai);
                    NutDuoi(L.T("Xem danh sách"), () => { DongHoiThoai(); bangChon = 33; MoBang(); });
                }
                break;
            case 2:
                TrangChu(L.T("Đi chào đủ cả rồi à? Ông bạn ta trông vui hẳn ra kìa!"), null);
                NutPhu(L.T("Đóng"), DongHoiThoai);
                // Step 2 sends CmdNvKhachVe under the same single-pending guard.
                NutDuoi(choKetQua ? "..." : L.T("Tiễn khách"), () =>
                {
                    if (choKetQua) return;
                    choKetQua = true; PlayerStats.Instance?.CmdNvKhachVe(); VeHoiThoai();
                    StartCoroutine(MoKhoaLenDay());
                });
                break;
            default:
                // The ending pages show once while vuaXongNv33 is set, then give way to the short
                // farewell line.
                if (vuaXongNv33) TrangNhieu(NhiemVu33DuLieu.LOI_KET, L.T("Cảm ơn!"), () => { vuaXongNv33 = false; DongHoiThoai(); });
                else { TrangChu(L.T("Ông bạn ta về nước rồi, còn hẹn mùa sau quay lại thăm bạn đấy."), null); NutDuoi(L.T("Đóng"), DongHoiThoai); }
                break;
        }
    }

    // Người này có đang cần phiên dịch (hoặc vừa nhận kết quả dịch) không
    private bool LaNguoiDich33(NvChinhTienDo td, string ma)
    {
        // && binds tighter than ||, so there are two cases. The first is quest 33 step 1 or 2
        // after the greeting, with this NPC on the list; the lucky-wheel NPC is excluded while
        // vuaXongNv32 is set. The second is any pending correct translation result for this NPC,
        // whatever the quest.
        return td.nv == 33 && td.khQuen && (td.buoc == 1 || td.buoc == 2)
                && NhiemVu33DuLieu.ViTri(td.khCau, ma) >= 0
                && (ma != "NPCLuckyWheelInteraction" || !vuaXongNv32)
            || dichKetQua == 1 && dichMa == ma;
    }

    // Bong bóng biểu cảm có mặt động bên trong
    private static void AnhEmo(Transform cha, string ten, Vector2 tam, float co)
    {
        // Without the library, the bubble is drawn transparent with Color.clear and the face gets
        // a null animation.
        EmojiLibrary thuVien = EmojiLibrary.Get();
        EmojiLibrary.HoatAnh dong = thuVien != null ? thuVien.LayDong(NhiemVu33DuLieu.SoEmo(ten)) : null;
        Image bong = GiaoDienChung.Anh(cha, "Emo", tam, new Vector2(co, co), thuVien != null ? thuVien.bongBong : null,
            thuVien != null && thuVien.bongBong != null ? Color.white : Color.clear);
        bong.preserveAspect = true;
        // The bubble does not block raycasts, so buttons drawn under it still get clicks.
        bong.raycastTarget = false;
        // The face image is a child spanning the inner bubble area, 0.1–0.9 horizontally and
        // 0.24–0.93 vertically; zero offsets make it scale with the size co.
        var mat = new GameObject("Mat", typeof(RectTransform), typeof(Image));
        var rt = mat.GetComponent<RectTransform>();
        rt.SetParent(bong.transform, false);
        rt.anchorMin = new Vector2(0.1f, 0.24f);
        rt.anchorMax = new Vector2(0.9f, 0.93f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        Image anhMat = mat.GetComponent<Image>();
        anhMat.preserveAspect = true;
        anhMat.raycastTarget = false;
        EmojiChay.Gan(anhMat, dong);
    }

    // Bảng phiên dịch nét mặt của vị khách cho từng người (nv33)
    private void VeDich33(NvChinhTienDo td)
    {
        // viTri is this NPC's slot in the quest lists; it is checked against khBuoc because
        // khBuoc[viTri] is read below, and the question id must index CAU. Otherwise the dialog
        // closes.
        string ma = maHoiThoai;
        int viTri = NhiemVu33DuLieu.ViTri(td.khCau, ma);
        if (viTri < 0 || viTri >= td.khBuoc.Count || td.khCau[viTri] < 0 || td.khCau[viTri] >= NhiemVu33DuLieu.CAU.Length)
        {
            DongHoiThoai();
            return;
        }
        NhiemVu33DuLieu.Cau cau = NhiemVu33DuLieu.CAU[td.khCau[viTri]];
        string tenNguoi = L.T(NhiemVu33DuLieu.TenNguoi(ma));

        // A correct translation for this NPC with a valid dichChon shows the guest's reaction
        // emote, the player's chosen wording and the NPC's reply.
        if (dichKetQua == 1 && dichMa == ma && dichChon >= 0 && dichChon < cau.pu.Length)
        {
            NhiemVu33DuLieu.PhanUng pu = cau.pu[dichChon];
            AnhEmo(ruotHoiThoai, pu.emo, new Vector2(0f, 165f), 130f);
            var chu = GiaoDienChung.Chu(GiaoDienChung.Khung(ruotHoiThoai, "Loi", new Vector2(0f, -25f), new Vector2(760f, 220f)), "Chu",
                L.F("Bạn dịch: \"{0}\"", L.T(pu.noi)) + "\n\n" + tenNguoi + ": \"" + L.T(pu.dap) + "\"",
                Vector2.zero, new Vector2(710f, 200f), 27f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
            chu.enableAutoSizing = true;
            chu.fontSizeMin = 18f;
            chu.fontSizeMax = 27f;
            // Clearing the result on close returns later visits to the per-step views.
            NutDuoi(L.T("Đóng"), () => { dichKetQua = 0; dichMa = null; DongHoiThoai(); });
            return;
        }

        // Per-person state: 0 still needs the emote, 1 is translating, and 2 or more is done.
        int buoc = td.khBuoc[viTri];
        if (buoc == 0)
        {
            string loi = "\"" + L.T(cau.loi) + "\"\n\n<color=#C9B895>" +
                L.T("Vị khách đứng cạnh bạn, ngơ ngác chưa hiểu gì. Hãy nói lại cho ông ấy bằng NÉT MẶT: mở ô chat, bấm nút biểu cảm, gửi mặt hợp nhất với câu trên (đứng gần người này).") + "</color>";
            // Admins also see the list of accepted faces.
            if (goi.laAdmin) loi += "\n<color=#E0607A>[Admin] mặt đúng: " + string.Join(", ", cau.dung) + "</color>";
            TrangChu(loi, null);
            NutDuoi(L.T("Đã hiểu"), DongHoiThoai);
            return;
        }
        if (buoc >= 2)
        {
            TrangChu("\"" + L.T(cau.loi) + "\"\n\n" + L.T("Đã phiên dịch xong cho người này."), null);
            NutDuoi(L.T("Đóng"), DongHoiThoai);
            return;
        }
        // khPu may be shorter than the other lists; a missing or out-of-range reaction shows a
        // loading placeholder instead of the options.
        int puHien = viTri < td.khPu.Count ? td.khPu[viTri] : -1;
        if (puHien < 0 || puHien >= cau.pu.Length)
        {
            TrangChu(L.T("Đang tải..."), null);
            NutDuoi(L.T("Đóng"), DongHoiThoai);
            return;
        }

        var chuCau = GiaoDienChung.Chu(GiaoDienChung.Khung(ruotHoiThoai, "Cau", new Vector2(0f, 205f), new Vector2(760f, 80f)), "Chu",
            tenNguoi + ": \"" + L.T(cau.loi) + "\"", Vector2.zero, new Vector2(730f, 72f), 21f, TcUi.MO, TextAlignmentOptions.MidlineLeft, false);
        chuCau.enableAutoSizing = true;
        chuCau.fontSizeMin = 14f;
        chuCau.fontSizeMax = 21f;
        // The guest's current reaction emote is drawn on the left, beside the hint text.
        AnhEmo(ruotHoiThoai, cau.pu[puHien].emo, new Vector2(-300f, 90f), 120f);

        // After a wrong translation for this NPC, a red retry line is prepended to the
        // instruction.
        string huongDan = (dichKetQua == 2 && dichMa == ma
                ? "<color=#E0607A>" + tenNguoi + ": \"" + L.T("Hả, thật à? ... Nhìn mặt ông ấy đâu có giống thế. Bạn dịch lại xem nào.") + "\"</color>\n"
                : "")
            + L.F("Vị khách đáp lại bằng nét mặt này. Bạn dịch lại cho {0}:", tenNguoi);
        var chuHd = GiaoDienChung.Chu(ruotHoiThoai, "HuongDan", huongDan, new Vector2(80f, 90f), new Vector2(580f, 110f), 23f,
            GiaoDienChung.KEM, TextAlignmentOptions.MidlineLeft, false);
        chuHd.enableAutoSizing = true;
        chuHd.fontSizeMin = 15f;
        chuHd.fontSizeMax = 23f;

        // ThuTuDich gives the display order. Each button sends chon, an index into cau.pu, not its
        // position i. Buttons stack at y = 10 - i*64, so i = 3 sits at -182.
        int[] thuTu = NhiemVu33DuLieu.ThuTuDich(td.khCau[viTri]);
        for (int i = 0; i < thuTu.Length; i++)
        {
            int chon = thuTu[i];
            Button nut = GiaoDienChung.NutVang(ruotHoiThoai, "Dich" + i, "", new Vector2(0f, 10f - i * 64f), new Vector2(760f, 58f), 20f, out _);
            var chuNut = GiaoDienChung.Chu(nut.transform, "Chu", L.T(cau.pu[chon].noi), Vector2.zero, new Vector2(720f, 52f), 21f,
                GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
            chuNut.enableAutoSizing = true;
            chuNut.fontSizeMin = 14f;
            chuNut.fontSizeMax = 21f;
            // The label does not take raycasts, so clicks reach the button beneath it.
            chuNut.raycastTarget = false;
            nut.onClick.AddListener(() =>
            {
                if (choKetQua || PlayerStats.Instance == null) return;
                // The previous result is cleared before sending so the redraw shows the options,
                // not a stale outcome.
                choKetQua = true; dichKetQua = 0; dichMa = null;
                PlayerStats.Instance.CmdNvKhachDich(ma, chon);
                VeHoiThoai();
                StartCoroutine(MoKhoaLenDay());
            });
            // All options are disabled while a reply is pending.
            if (choKetQua) nut.interactable = false;
        }
        NutPhu(L.T("Đóng"), DongHoiThoai);
    }

    // Tóm tắt bùa nv32 cho thầy bói, theo từng map
    private static string TomTatBua(NvChinhTienDo td)
    {
        // One bullet per map, with newlines only between entries; no maps give an empty string.
        // kv.Value.y is the solved count and kv.Value.x the total.
        var sb = new StringBuilder();
        foreach (var kv in NhiemVu32DuLieu.TheoMap(td.ybVat, td.ybXong))
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append("•  ").Append(L.F("{0}: đã giải {1}/{2} chỗ", L.T(TenMap.Hien(kv.Key)), kv.Value.y, kv.Value.x));
        }
        return sb.ToString();
    }

    // ====================== Chi tiết (bảng Nhiệm Vụ dùng chung) ======================
    private void VeChiTiet32(RectTransform p)
    {
        var td = TD;
        // The finished state comes from the NPC quest status, not from td.buoc.
        bool xong = TinhTrang(32) == NpcQuestIcon.DA_XONG;
        bool dangLam = td.nv == 32 && (td.buoc == 1 || td.buoc == 2);
        int tong = td.ybVat.Count;
        int daGiai = NhiemVu32DuLieu.SoDaGiai(td.ybVat, td.ybXong);
        GiaoDienChung.Chu(p, "Ten", L.T("Làng Bị Yểm Bùa"), new Vector2(0f, 320f), new Vector2(1040f, 50f), 34f,
            GiaoDienChung.TD, TextAlignmentOptions.Left, true);

        // The goal text is chosen in order: finished, then locked (nv below 32), step 0, step 2,
        // and otherwise the progress line. A finished quest therefore overrides every step text.
        string muc =
            xong ? L.T("Con yêu tinh đã bị lật tẩy, đồ đạc trong vùng về lại như cũ!") :
            td.nv < 32 ? L.T("Xong nhiệm vụ 31 để mở.") :
            td.buoc == 0 ? L.T("Lên THÀNH PHỐ gặp THẦY BÓI VÒNG QUAY, thầy bấm quẻ thấy điềm lạ.") :
            td.buoc == 2 ? L.T("Giải hết bùa rồi! Về kể cho Thầy Bói Vòng Quay nghe.") :
            L.F("Tới các map bên dưới, tìm đồ vật KHÁC THƯỜNG (lộn ngược, nằm ngang, đổi màu, mờ như ma...), lại gần rồi CHẠM vào nó · đã giải {0}/{1}.", daGiai, tong);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0f, 235f), new Vector2(1040f, 100f)), "Chu", muc,
            Vector2.zero, new Vector2(1000f, 90f), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        // Per-map rows are drawn only while the quest is active or finished and at least one charm
        // exists.
        if ((dangLam || xong) && tong > 0)
        {
            var danh = NhiemVu32DuLieu.TheoMap(td.ybVat, td.ybXong);
            // The row height splits 420 across the maps, capped at 80: 3 maps give 80 and 7 give
            // 60. Each box is 8 shorter to leave a gap.
            float chieuDung = Mathf.Min(80f, 420f / Mathf.Max(1, danh.Count));
            for (int i = 0; i < danh.Count; i++)
            {
                // A map shows as done when the quest is finished or its solved count reaches its
                // total.
                bool duoc = xong || danh[i].Value.y >= danh[i].Value.x;
                var ko = GiaoDienChung.Khung(p, "Map" + i, new Vector2(0f, 140f - i * chieuDung), new Vector2(1040f, chieuDung - 8f));
                GiaoDienChung.Chu(ko, "Ten", L.T(TenMap.Hien(danh[i].Key)), new Vector2(-280f, 0f), new Vector2(440f, 50f), 26f,
                    duoc ? TcUi.XANH : GiaoDienChung.TD, TextAlignmentOptions.Left, true);
                // Dòng phụ luôn hiện: "Đã giải hết" hoặc "Đã giải 0/4 chỗ"
                string chu = duoc ? L.T("Đã giải hết") : L.F("Đã giải {0}/{1} chỗ", danh[i].Value.y, danh[i].Value.x);
                GiaoDienChung.Chu(ko, "Dem", chu, new Vector2(300f, 0f), new Vector2(380f, 50f), 24f,
                    duoc ? TcUi.XANH : GiaoDienChung.KEM, TextAlignmentOptions.Right, true);
            }
            if (goi.laAdmin)
            {
                // Admin: liệt kê từng bùa, nơi đặt và kiểu yểm
                var suaKey = BoBuaNv32.Lay();
                var chuAd = new StringBuilder("[Admin] ");
                for (int i = 0; i < td.ybVat.Count && i < td.ybHieu.Count; i++)
                {
                    var vv = suaKey != null && td.ybVat[i] >= 0 && td.ybVat[i] < suaKey.vat.Count ? suaKey.vat[td.ybVat[i]] : null;
                    int huAd = Mathf.Clamp(td.ybHieu[i], 0, NhiemVu32DuLieu.TEN_HU.Length - 1);
                    chuAd.Append(td.ybXong.Contains(td.ybVat[i]) ? "(xong) " : "").Append('#').Append(td.ybVat[i]).Append(' ')
                        .Append(vv != null ? vv.scene + " " + vv.ghiChu : "?").Append(" · ").Append(NhiemVu32DuLieu.TEN_HU[huAd]).Append("   ");
                }
                var suaCh = GiaoDienChung.Chu(p, "Admin", chuAd.ToString(), new Vector2(0f, -250f), new Vector2(1040f, 60f), 14f,
                    TcUi.RUBY, TextAlignmentOptions.TopLeft);
                suaCh.enableAutoSizing = true;
                suaCh.fontSizeMin = 10f;
                suaCh.fontSizeMax = 14f;
            }
        }
        var suaMeo = GiaoDienChung.Chu(p, "Meo",
            L.T("Mẹo: đồ bị yểm thường lấp lánh nhè nhẹ. Lại gần rồi CHẠM thẳng vào vật đó (không có nút). Chạm nhầm đồ bình thường không sao cả."),
            new Vector2(0f, -320f), new Vector2(1040f, 50f), 19f, TcUi.MO, TextAlignmentOptions.TopLeft);
        suaMeo.enableAutoSizing = true;
        suaMeo.fontSizeMin = 13f;
        suaMeo.fontSizeMax = 19f;
        // The admin solve-all button appears only during step 1 and sends CmdNvAdmin(68).
        if (goi.laAdmin && dangLam && td.buoc == 1)
        {
            Button nutGiai = GiaoDienChung.NutVang(p, "AdminGiai", "[Admin] Giải hết bùa", new Vector2(380f, 320f), new Vector2(260f, 44f), 18f, out _);
            nutGiai.onClick.AddListener(() => PlayerStats.Instance?.CmdNvAdmin(68));
        }
    }

    // Bùa ở bản đồ: dàn lại khi gói đổi (nv đổi/vào map mới), giữ & khóa khi cần
    private void CapNhatBua(PlayerStats me)
    {
        var td = TD;
        // Charms should be live only in quest 32 step 1 with a local player; once buaLang exists,
        // the method keeps running so the charms can be cleared.
        bool nen = me != null && td != null && td.nv == 32 && td.buoc == 1;
        if (!nen && buaLang == null) return;
        // Created lazily under this transform the first time charms are needed.
        if (buaLang == null) buaLang = BuaLangNv32.Tao(transform);
        // Charms are re-laid only when the goi object reference changes; passing nulls clears them
        // when the quest is inactive.
        if (!ReferenceEquals(goi, goiBua))
        {
            goiBua = goi;
            if (nen) buaLang.DatDe(td.ybVat, td.ybHieu, td.ybXong); else buaLang.DatDe(null, null, null);
        }
        // The tap wait ends at henGiai even if no server reply arrives.
        if (choGiai && Time.unscaledTime >= henGiai) choGiai = false;

        // Taps are ignored while charms are inactive, none remain charmed, or the board is open;
        // any press in progress is dropped.
        if (!nen || !buaLang.CoVatDangYem || DangMoBang) { chamXuong = false; return; }
        if (Input.GetMouseButtonDown(0))
        {
            // A press counts only if it is not over UI and uses fewer than two touches.
            chamXuong = !UIClickGuard.IsPointerOverUI() && Input.touchCount < 2;
            chamDiem = Input.mousePosition; chamLuc = Time.unscaledTime;
        }
        else if (chamXuong && Input.GetMouseButtonUp(0))
        {
            chamXuong = false;
            // A tap is a release within 30 pixels and 0.8 s of the press; anything longer is
            // treated as a drag. The press position is what gets tested.
            if ((Vector2)Input.mousePosition - chamDiem is Vector2 lech && lech.magnitude <= 30f
                && Time.unscaledTime - chamLuc <= 0.8f)
                ThuChamBua(me, chamDiem);
        }
    }

    private void ThuChamBua(PlayerStats me, Vector2 man)
    {
        Camera cam = Camera.main;
        if (cam == null || choGiai || buaLang == null) return;
        // The depth -camera z makes the point land on the z = 0 plane when the camera sits at
        // negative z.
        Vector3 the = cam.ScreenToWorldPoint(
            new Vector3(man.x, man.y, -cam.transform.position.z));
        // TimVat returns a charmed object index near that point in the player's scene, or a
        // negative value when none is hit.
        int vat = buaLang.TimVat(the, me.gameObject.scene);
        if (vat < 0) return;
        // Blocks further taps for up to 3 s; CapNhatBua lifts the block at henGiai, and the server
        // reply lifts it earlier.
        choGiai = true;
        henGiai = Time.unscaledTime + 3f;
        me.CmdNvGiaiBua(vat);
    }

    // Kết quả giải bùa từ server: luôn mở khoá chế độ chờ
    private void KhiCoKetQuaGiaiBua(int vat, bool duoc, int conLai)
    {
        // Cleared before the success check so that a refusal also re-enables taps.
        choGiai = false;
        if (!duoc)
        {
            GameNotice.Show(L.T("Xa quá, bùa chưa tan! Lại gần vật đó hơn rồi chạm lại."), GameNotice.Kind.Warn);
            return;
        }
        // The charm is removed locally right away; conLai comes from the server.
        if (buaLang != null) buaLang.GiaiBua(vat);
        // Chuông xua tà.
        HopNhac.ChoiDay(new int[] { 4, 6, 4, 2, 4 }, 0.1f);
        GameNotice.Show(conLai > 0 ? L.F("Giải bùa rồi! Còn {0} chỗ nữa.", conLai) : L.T("Đã giải hết bùa! Về kể cho Thầy Bói Vòng Quay nghe."), GameNotice.Kind.Good);
    }
}
