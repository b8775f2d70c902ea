/*
 * Draws the main-quest panel: a scrolling column of 51 cards on the left (quests 1–50 plus one
 * locked "???" card), a details pane on the right picked by quest number, and admin buttons when
 * the data packet marks the player as admin. MoBang rebuilds the whole panel on every call, so
 * refreshing and changing the selection both go back through it. Each card gets its status from
 * TinhTrang, its progress line from TienDoNgan and its reward row from VeHangQua, which shortens
 * amounts with SoGon. The selected quest survives rebuilds in bangChon, and progress text is read
 * from the shared TD state.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    void MoBang()
    {
        // Closing first means a rebuild never stacks a second panel on the old one. DongBang is
        // also passed to DungBang as the close callback.
        DongBang();
        // With no local PlayerStats there is no way to request quest data or send admin commands,
        // so nothing is drawn.
        if (PlayerStats.Instance == null) return;
        var d = GiaoDienChung.DungBang(transform, "BangNhiemVu", L.T("Nhiệm Vụ"), new Vector2(1500, 860), THU_TU_BANG, DongBang, out bang);
        // With no packet yet, the panel shows only a loading line and asks the server with
        // CmdNvXin. The list appears only when MoBang runs again after goi is set.
        if (goi == null) { GiaoDienChung.Chu(d, "Cho", L.T("Đang tải nhiệm vụ..."), Vector2.zero, new Vector2(800, 60), 30, GiaoDienChung.KEM, TextAlignmentOptions.Center, false); PlayerStats.Instance.CmdNvXin(); return; }
        // The current quest is clamped to 1..50, so the default selection is always a real card.
        // For example, TD.nv = 0 gives 1 and TD.nv = 60 gives 50.
        int tiep = Mathf.Clamp(TD.nv, 1, 50);
        // Bấm ô nào thì xem ô đó, miễn là ô đã mở (đang làm hoặc xong). Đóng bảng giữ lựa chọn.
        int nv = bangChon >= 1 && bangChon <= 50 && TinhTrang(bangChon) > NpcQuestIcon.CHUA_MO ? bangChon : tiep;

        // The column's bottom edge is raised for admins to leave room for the admin buttons.
        // Admin: height 345 − (−222) = 567, centred at y 61.5. Others: height 740, centred at y
        // −25.
        float tren = 345, duoi = goi.laAdmin ? -222f : -395f;
        var cot = TcUi.Cuon(d, "CotNV", new Vector2(-545, (tren + duoi) / 2f), new Vector2(350, tren - duoi), 6, out _);
        // The loop runs to 51, one past the last quest. The extra card is always treated as
        // locked, shows "???", has no reward row and is only 74 high.
        for (int i = 1; i <= 51; i++)
        {
            // TinhTrang is asked only for 1..50, so the placeholder card never looks up a status.
            int st = i <= 50 ? TinhTrang(i) : NpcQuestIcon.CHUA_MO; bool coQua = i <= 50;
            float cao = coQua ? CAO_THE_QUA : 74f;
            // The selected card (nv) gets a TD-coloured frame and every other card gets VANG, so
            // the highlight follows bangChon or the clamped current quest.
            var o = GiaoDienChung.Anh(cot, "TheNV" + i, Vector2.zero, new Vector2(340, cao), TcUi.The, i == nv ? GiaoDienChung.TD : GiaoDienChung.VANG, true);
            TcUi.LE(o.gameObject, -1f, cao);
            // Locked cards get a darker, slightly transparent inner panel instead of LONG.
            var vo = GiaoDienChung.Anh(o.transform, "Long", Vector2.zero, new Vector2(330, cao - 10), TcUi.The, st == NpcQuestIcon.CHUA_MO ? new Color(0.17f, 0.12f, 0.07f, 0.85f) : GiaoDienChung.LONG, true).GetComponent<RectTransform>();
            string ghi = coQua ? $"{i} · {L.T(TEN_NV[i])}" : $"{i} · ???";
            // The name sits higher (y 27 rather than 13) on cards that have a reward row
            // underneath.
            GiaoDienChung.Chu(vo, "Ten", ghi, new Vector2(0, coQua ? 27 : 13), new Vector2(300, 32), 21, st == NpcQuestIcon.CHUA_MO ? TcUi.MO : GiaoDienChung.TD, TextAlignmentOptions.Left, true);
            // The subtitle has three cases: done, in progress (a short progress text from
            // TienDoNgan), or locked ("finish the previous quest to unlock").
            string pho = st == NpcQuestIcon.DA_XONG ? L.T("Đã xong") : st == NpcQuestIcon.DANG_LAM ? TienDoNgan(i) : L.T("Xong nhiệm vụ trước để mở");
            GiaoDienChung.Chu(vo, "Phu", pho, new Vector2(0, coQua ? 1 : -16), new Vector2(300, 28), 17, st == NpcQuestIcon.DA_XONG ? TcUi.XANH : st == NpcQuestIcon.DANG_LAM ? GiaoDienChung.KEM : TcUi.MO, TextAlignmentOptions.Left, false);
            // Finished quests still draw their rewards, but dimmed, through the daNhan flag.
            if (coQua) VeHangQua(vo, i, st == NpcQuestIcon.DA_XONG);
            // Any status at or below CHUA_MO counts as locked and gets no button, so those cards
            // cannot be clicked.
            if (st <= NpcQuestIcon.CHUA_MO) continue;
            // k copies i so each listener keeps its own quest number rather than the loop
            // variable. A click stores the choice in bangChon and rebuilds the whole panel.
            o.raycastTarget = true; int k = i; o.gameObject.AddComponent<Button>().onClick.AddListener(() => { bangChon = k; MoBang(); });
        }

        var p = GiaoDienChung.Hop(d, "ChiTiet", new Vector2(190, -10), new Vector2(1060, 700));
        // Quests 1–40 each have their own details drawer. Any other number (41–50) falls through
        // to VeChiTietThuGom, which is given the number.
        if (nv == 1) VeChiTiet1(p);
        else if (nv == 2) VeChiTiet2(p);
        else if (nv == 3) VeChiTiet3(p);
        else if (nv == 4) VeChiTiet4(p);
        else if (nv == 5) VeChiTiet5(p);
        else if (nv == 6) VeChiTiet6(p);
        else if (nv == 7) VeChiTiet7(p);
        else if (nv == 8) VeChiTiet8(p);
        else if (nv == 9) VeChiTiet9(p);
        else if (nv == 10) VeChiTiet10(p);
        else if (nv == 11) VeChiTiet11(p);
        else if (nv == 12) VeChiTiet12(p);
        else if (nv == 13) VeChiTiet13(p);
        else if (nv == 14) VeChiTiet14(p);
        else if (nv == 15) VeChiTiet15(p);
        else if (nv == 16) VeChiTiet16(p);
        else if (nv == 17) VeChiTiet17(p);
        else if (nv == 18) VeChiTiet18(p);
        else if (nv == 19) VeChiTiet19(p);
        else if (nv == 20) VeChiTiet20(p);
        else if (nv == 21) VeChiTiet21(p);
        else if (nv == 22) VeChiTiet22(p);
        else if (nv == 23) VeChiTiet23(p);
        else if (nv == 24) VeChiTiet24(p);
        else if (nv == 25) VeChiTiet25(p);
        else if (nv == 26) VeChiTiet26(p);
        else if (nv == 27) VeChiTiet27(p);
        else if (nv == 28) VeChiTiet28(p);
        else if (nv == 29) VeChiTiet29(p);
        else if (nv == 30) VeChiTiet30(p);
        else if (nv == 31) VeChiTiet31(p);
        else if (nv == 32) VeChiTiet32(p);
        else if (nv == 33) VeChiTiet33(p);
        else if (nv == 34) VeChiTiet34(p);
        else if (nv == 35) VeChiTiet35(p);
        else if (nv == 36) VeChiTiet36(p);
        else if (nv == 37) VeChiTiet37(p);
        else if (nv == 38) VeChiTiet38(p);
        else if (nv == 39) VeChiTiet39(p);
        else if (nv == 40) VeChiTiet40(p);
        else VeChiTietThuGom(p, nv);

        if (goi.laAdmin)
        {
            // Nút đầu cả bảng: gỡ kẹt người chơi.
            GiaoDienChung.NutVang(d, "AdminGoKet", "[Admin] Gỡ kẹt người chơi",
                new Vector2(-545, 392), new Vector2(320, 44), 19, out var trenCung).onClick.AddListener(MoBangAdminNv);
            // The labels are matched to the command codes in lenh by index. Quests past 40 share
            // four generic labels: redo, almost enough (one short), clear today's limit, finish
            // now.
            string[] nhan = nv == 1 ? new[] { "[Admin] Làm lại tất cả", "[Admin] Chào hết", "[Admin] Tới phần hỏi" }
                : nv == 2 ? new[] { "[Admin] Làm lại NV2", "[Admin] Nghe hết" }
                : nv == 3 ? new[] { "[Admin] Làm lại NV3", "[Admin] Mời hết" }
                : nv == 4 ? new[] { "[Admin] Làm lại NV4", "[Admin] Có chìa khoá" }
                : nv == 5 ? new[] { "[Admin] Làm lại NV5", "[Admin] Giúp việc đi theo" }
                : nv == 6 ? new[] { "[Admin] Làm lại NV6", "[Admin] Có bướm" }
                : nv == 7 ? new[] { "[Admin] Làm lại NV7", "[Admin] Hỏi hết 7 người", "[Admin] Đưa hết thư" }
                : nv == 8 ? new[] { "[Admin] Làm lại NV8", "[Admin] Nghe hết 3 người" }
                : nv == 9 ? new[] { "[Admin] Làm lại NV9" }
                : nv == 10 ? new[] { "[Admin] Làm lại NV10", "[Admin] Xoá cờ đã nhận khăn" }
                : nv == 11 ? new[] { "[Admin] Làm lại NV11", "[Admin] Tới Bà Tuyết" }
                : nv == 12 ? new[] { "[Admin] Làm lại NV12", "[Admin] Có hũ bạc" }
                : nv == 13 ? new[] { "[Admin] Làm lại NV13", "[Admin] Hỏi hết 12 người" }
                : nv == 14 ? new[] { "[Admin] Làm lại NV14" }
                : nv == 15 ? new[] { "[Admin] Làm lại NV15", "[Admin] Có con bò" }
                : nv == 16 ? new[] { "[Admin] Làm lại NV16", "[Admin] Xong ngay NV16" }
                : nv == 17 ? new[] { "[Admin] Làm lại NV17", "[Admin] Làm lành ngay" }
                : nv == 18 ? new[] { "[Admin] Làm lại NV18", "[Admin] Đủ 3 chữ ký", "[Admin] Xoá giới hạn ký hôm nay" }
                : nv == 19 ? new[] { "[Admin] Làm lại NV19", "[Admin] Hỏi hết 4 người" }
                : nv == 20 ? new[] { "[Admin] Làm lại NV20", "[Admin] Xong ngay NV20" }
                : nv == 21 ? new[] { "[Admin] Làm lại NV21", "[Admin] Xong ngay NV21" }
                : nv == 22 ? new[] { "[Admin] Làm lại NV22", "[Admin] Xong ngay NV22" }
                : nv == 23 ? new[] { "[Admin] Làm lại NV23", "[Admin] Xong ngay NV23" }
                : nv == 24 ? new[] { "[Admin] Làm lại NV24", "[Admin] Xong ngay NV24" }
                : nv == 25 ? new[] { "[Admin] Làm lại NV25", "[Admin] Nhặt đủ 3 chuông" }
                : nv == 26 ? new[] { "[Admin] Làm lại NV26", "[Admin] Xong ngay NV26" }
                : nv == 27 ? new[] { "[Admin] Làm lại NV27", "[Admin] Xong ngay NV27" }
                : nv == 28 ? new[] { "[Admin] Làm lại NV28", "[Admin] Xong ngay NV28" }
                : nv == 29 ? new[] { "[Admin] Làm lại NV29", "[Admin] Xong ngay NV29" }
                : nv == 30 ? new[] { "[Admin] Làm lại NV30", "[Admin] Xong ngay NV30" }
                : nv == 31 ? new[] { "[Admin] Làm lại NV31", "[Admin] Xong ngay NV31" }
                : nv == 32 ? new[] { "[Admin] Làm lại NV32", "[Admin] Giải hết bùa" }
                : nv == 33 ? new[] { "[Admin] Làm lại NV33", "[Admin] Xong ngay NV33", "[Admin] Dịch xong trừ 1" }
                : nv == 34 ? new[] { "[Admin] Làm lại NV34", "[Admin] Xong ngay NV34", "[Admin] Xoá chờ 24 giờ" }
                : nv == 35 ? new[] { "[Admin] Làm lại NV35", "[Admin] Xong ngay NV35" }
                : nv == 36 ? new[] { "[Admin] Làm lại NV36", "[Admin] Xong ngay NV36" }
                : nv == 37 ? new[] { "[Admin] Làm lại NV37", "[Admin] Xong ngay NV37" }
                : nv == 38 ? new[] { "[Admin] Làm lại NV38", "[Admin] Xong ngay NV38", "[Admin] Nghe đủ tin + xoá chờ" }
                : nv == 39 ? new[] { "[Admin] Làm lại NV39", "[Admin] Xong ngay NV39" }
                : nv == 40 ? new[] { "[Admin] Làm lại NV40", "[Admin] Xong ngay NV40", "[Admin] Kỳ thi mới, đỗ sẵn 3 vòng" }
                : new[] { $"[Admin] Làm lại NV{nv}", "[Admin] Gần đủ (thiếu 1)", "[Admin] Xoá hạn mức hôm nay", $"[Admin] Xong ngay NV{nv}" };
            // Each command code sits at the same index as its label in nhan. The button loop
            // indexes lenh by nhan's length, so every lenh array must be at least as long as its
            // label array. For collection quests the code order is +0, +4, +2, +3. For example, nv
            // 45 gives 2450 redo, 2454 almost enough, 2452 clear limit, 2453 finish.
            int[] lenh = nv == 1 ? new[] { 0, 1, 2 }
                : nv == 2 ? new[] { 4, 3 }
                : nv == 3 ? new[] { 6, 5 }
                : nv == 4 ? new[] { 8, 7 }
                : nv == 5 ? new[] { 10, 9 }
                : nv == 6 ? new[] { 12, 11 }
                : nv == 7 ? new[] { 13, 14, 15 }
                : nv == 8 ? new[] { 16, 17 }
                : nv == 9 ? new[] { 18 }
                : nv == 10 ? new[] { 19, 20 }
                : nv == 11 ? new[] { 21, 22 }
                : nv == 12 ? new[] { 23, 24 }
                : nv == 13 ? new[] { 25, 26 }
                : nv == 14 ? new[] { 27 }
                : nv == 15 ? new[] { 28, 29 }
                : nv == 16 ? new[] { 32, 33 }
                : nv == 17 ? new[] { 34, 35 }
                : nv == 18 ? new[] { 36, 37, 38 }
                : nv == 19 ? new[] { 39, 40 }
                : nv == 20 ? new[] { 41, 42 }
                : nv == 21 ? new[] { 43, 44 }
                : nv == 22 ? new[] { 45, 46 }
                : nv == 23 ? new[] { 47, 48 }
                : nv == 24 ? new[] { 49, 50 }
                : nv == 25 ? new[] { 51, 52 }
                : nv == 26 ? new[] { 53, 54 }
                : nv == 27 ? new[] { 55, 56 }
                : nv == 28 ? new[] { 57, 58 }
                : nv == 29 ? new[] { 59, 60 }
                : nv == 30 ? new[] { 62, 63 }
                : nv == 31 ? new[] { 64, 65 }
                : nv == 32 ? new[] { 67, 68 }
                : nv == 33 ? new[] { 69, 70, 71 }
                : nv == 34 ? new[] { 72, 73, 74 }
                : nv == 35 ? new[] { 75, 76 }
                : nv == 36 ? new[] { 77, 78 }
                : nv == 37 ? new[] { 79, 80 }
                : nv == 38 ? new[] { 81, 82, 83 }
                : nv == 39 ? new[] { 84, 85 }
                : nv == 40 ? new[] { 86, 87, 88 }
                // NV thu gom: mã lệnh 2000 + NV·10 + số hiệu lệnh.
                : new[] { 2000 + nv * 10, 2000 + nv * 10 + 4, 2000 + nv * 10 + 2, 2000 + nv * 10 + 3 };
            // Buttons stack downward from y −252 in steps of 54, so the third button (l = 2) sits
            // at −360.
            for (int l = 0; l < nhan.Length; l++)
            {
                // Copying the code into a local gives each listener its own value to capture.
                int ma = lenh[l];
                // A press sends the code through CmdNvAdmin and closes the panel. The
                // null-conditional call skips sending if the local player is gone.
                GiaoDienChung.NutVang(d, $"Admin{l}", nhan[l], new Vector2(-545, -252 - l * 54f), new Vector2(320, 48), 20, out var nhanAn)
                    .onClick.AddListener(() => { PlayerStats.Instance?.CmdNvAdmin(ma); DongBang(); });
            }
        }
    }

    // Hàng thưởng dưới ô danh sách: xu · kc · vật phẩm (icon thật). Hết chỗ thì thôi vẽ thêm.
    static void VeHangQua(RectTransform the, int nv, bool daNhan)
    {
        // With no config there is nothing to draw, and the card keeps an empty reward area.
        var config = NhiemVuChinhConfig.Lay();
        if (config == null) return;
        int xu = config.QuaXuCua(nv), kc = config.QuaKcCua(nv);
        var vp = config.QuaVatPhamCua(nv);
        // x is a left-to-right cursor along the card. Each drawn part moves it right, and the next
        // part is placed at the new x.
        float x = -152f;
        // Xong rồi: phần thưởng mờ đi tại chỗ, chữ chuyển sang màu nhạt.
        Color sac = daNhan ? new Color(1f, 1f, 1f, 0.4f) : Color.white;
        Color chu = daNhan ? TcUi.MO : GiaoDienChung.KEM;
        if (xu > 0)
        {
            var anhXu = GiaoDienChung.Anh(the, "QuaXu", new Vector2(x + 15, -29), new Vector2(30, 30), null, sac);
            // The animated frames come from the config. The daNhan flag is passed through as well.
            AnhQuaDong.GanKhung(anhXu, config.anhXuDong, config.giayMoiKhungQua, daNhan);
            if (anhXu.sprite == null) anhXu.color = GiaoDienChung.VANG; // chưa có ảnh thì tô vàng tạm
            // Worked coin example, 15000: the icon is centred at −137, x moves to −119, the text
            // "15k" is centred at −85, and x ends at −47.
            x += 33;
            GiaoDienChung.Chu(the, "SoXu", SoGon(xu), new Vector2(x + 34, -29), new Vector2(68, 28), 19, chu, TextAlignmentOptions.Left, true);
            x += 72;
        }
        if (kc > 0)
        {
            var anhKc = GiaoDienChung.Anh(the, "QuaKc", new Vector2(x + 15, -29), new Vector2(30, 30), null, sac);
            AnhQuaDong.GanKhung(anhKc, config.anhKcDong, config.giayMoiKhungQua, daNhan);
            // The fallback tint keeps sac.a, so a finished quest's diamond icon stays dimmed even
            // without a sprite.
            if (anhKc.sprite == null) anhKc.color = new Color(0.45f, 0.85f, 1f, sac.a);
            x += 33;
            // Unlike coins, diamonds are written in full without SoGon, in a narrower 44-wide
            // slot.
            GiaoDienChung.Chu(the, "SoKc", kc.ToString(), new Vector2(x + 22, -29), new Vector2(44, 28), 19, chu, TextAlignmentOptions.Left, true);
            x += 48;
        }
        foreach (var tui in vp)
        {
            // Items stop once the cursor passes 140. An item that starts at or before 140 is still
            // drawn and may run a little past that point.
            if (x > 140f) break;
            var anhVp = GiaoDienChung.Anh(the, "QuaVp", new Vector2(x + 15, -29), new Vector2(30, 30), tui.item.icon, sac);
            // preserveAspect keeps item icons of different shapes from being stretched into the
            // 30×30 slot.
            anhVp.preserveAspect = true;
            AnhQuaDong.GanNhun(anhVp, daNhan);
            x += 33;
            // The "xN" count appears only for stacks larger than one, and it takes another 34 of
            // width.
            if (tui.soLuong > 1)
            {
                GiaoDienChung.Chu(the, "SoVp", "x" + tui.soLuong, new Vector2(x + 16, -29), new Vector2(32, 28), 17, chu, TextAlignmentOptions.Left);
                x += 34;
            }
        }
    }

    // 1500 → "1k" · 15 000 → "15k" · 100 000 → "100k" · 1 500 000 → "1,5tr".
    static string SoGon(int so)
    {
        // Millions are written in "tr" with at most one decimal place and a comma. For example,
        // 1,500,000 → 1.5 → "1,5tr", while 2,000,000 is a whole number and gives "2tr".
        if (so >= 1000000)
        {
            float tr = so / 1000000f;
            // Invariant culture makes sure the decimal mark is '.', so the Replace call always
            // turns it into the comma shown to players.
            string t = Mathf.Approximately(tr, Mathf.Round(tr)) ? Mathf.RoundToInt(tr).ToString()
                : tr.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
            return t + "tr";
        }
        // Integer division truncates, so 1999 gives "1k" and 999,999 gives "999k". Values below
        // 1000, including negative ones, are printed as they are.
        if (so >= 1000) return so / 1000 + "k";
        return so.ToString();
    }

    // Mô tả ngắn tiến độ hiện dưới tên nhiệm vụ trong danh sách.
    static string TienDoNgan(int nv)
    {
        // All quests read the one shared progress state TD. In MoBang this text is asked for only
        // on cards whose status is in progress.
        var t = TD;
        // Quest 1 is checked first because it has its own step rules. Step 2 is the question
        // phase, and any other non-zero step counts people met.
        if (nv == 1) return t.buoc == 0 ? L.T("Chưa nhận")
            : t.buoc == 2 ? L.F("Trả lời câu hỏi · {0}/{1}", Mathf.Min(t.cauDang + 1, t.cau.Count), t.cau.Count)
            : L.F("Đã gặp {0}/{1}", SoDaGap(), TongCanGap());
        // Every other quest shows "not accepted" at step 0, before any quest-specific text.
        if (t.buoc == 0) return L.T("Chưa nhận");

        // Nhiệm vụ thu gom có mô tả tiến độ riêng.
        if (NhiemVuThuGom.La(nv)) return TienDoThuGom(t, nv);
        if (nv == 40)
        {
            // thiHen is compared with the current Unix time in seconds. While it lies in the
            // future, the card shows "waiting for the next exam" instead of the counts.
            if (t.thiHen > System.DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return L.T("Chờ kỳ thi sau");
            // DemThi is called with 1 for passes and 2 for fails.
            return L.F("Phòng thi · đỗ {0} · trượt {1}", DemThi(t, 1), DemThi(t, 2));
        }
        if (nv == 39) return L.T("Tìm chỗ và giờ lửa bắt đầu");
        if (nv == 38)
        {
            if (t.kcHen > System.DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return L.T("Chờ làng bên chịu đấu lại");
            // The number of rumours heard is shown against a fixed 4.
            return L.F("Đã nghe {0}/{1} tin đồn", t.kcNghe.Count, 4);
        }
        if (nv == 37) return L.T("Lẻn vào kho lấy sổ nợ");
        if (nv == 36) return L.T("Lắp bánh răng cho đồng hồ Đình Làng");
        if (nv == 35) return L.T("Xếp lộ trình xe bò giao 6 kiện hàng");
        if (nv == 34)
        {
            if (t.qcHen > System.DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return L.T("Chờ quả cầu sáng lại");
            return L.F("Đêm {0}/{1} · đúng {2} · sai {3}",
                t.qcDem + 1, NhiemVuChinhConfig.Lay().soDemNv34, t.qcDung, t.qcSaiDem);
        }
        if (nv == 33)
        {
            if (!t.khQuen) return L.T("Làm quen với vị khách");
            // Until khQuen is set the card only asks the player to get acquainted. After that,
            // step 2 means returning the guest, and other steps count translations.
            return t.buoc == 2 ? L.T("Đưa khách về cho Thương Nhân")
                : L.F("Đã phiên dịch {0}/{1} người", NhiemVu33DuLieu.SoXong(t.khBuoc), t.khBuoc.Count);
        }
        if (nv == 32)
            return t.buoc == 2 ? L.T("Về kể cho Thầy Bói")
                : L.F("Đã giải {0}/{1} chỗ", NhiemVu32DuLieu.SoDaGiai(t.ybVat, t.ybXong), t.ybVat.Count);
        if (nv == 31) return L.F("Đã trả {0}/{1} món", NhiemVu31DuLieu.SoDaTra(t.dlTui, t.dlTra), t.dlTui.Count);
        if (nv == 30) return L.F("Đã đếm đúng {0}/{1} câu", NhiemVu30DuLieu.SoDung(t.dtCau, t.dtDung), t.dtCau.Count);
        if (nv == 29) return L.F("Đã tặng {0}/{1} món", NhiemVu29DuLieu.SoDaTang(t.tmTang), NhiemVu29DuLieu.MON.Length);
        if (nv == 28) return L.T("Vẽ bùa một nét");
        if (nv == 27) return L.T("Xếp kín rương hàng");
        if (nv == 26) return L.T("Chở cả bầy thú qua sông");
        if (nv == 25) return t.buoc == 2 ? L.T("Mang chuông về cho Người Gác")
            : L.F("Đã nhặt {0}/{1} chuông", NhiemVu25DuLieu.SoDaNhat(t), 3);
        if (nv == 24) return L.T("Thắp sáng cả 25 cây đuốc");
        if (nv == 23) return L.F("Đong đúng {0} lít nước muối", t.rnCan);
        // okKq is counted in pairs, so 6 entries show as 3 tries.
        if (nv == 22) return L.F("Đã thử {0}/{1} lần", t.okKq.Count / 2, NhiemVuChinhConfig.Lay().soLanThuNv22);
        if (nv == 21) return L.F("Đã cân {0}/{1} lần", t.cbKq.Count, NhiemVuChinhConfig.Lay().soLanCanNv21);
        if (nv == 20) return L.F("Đã hỏi {0}/{1} câu", t.gcHoi.Count, NhiemVuChinhConfig.Lay().soCauNv20);
        if (nv == 19)
            return DaHoiDuNv19(t) ? L.T("Về kể chuyện thật cho Bếp Trưởng")
                : L.F("Đã hỏi {0}/{1} người", SoDaHoiNv19(t), 4);
        if (nv == 18)
            return t.buoc == 2 ? L.T("Mang đơn về cho Cán Bộ")
                : L.F("Đã có {0}/3 chữ ký", t.kyTen.Count);
        if (nv == 17) return t.buoc == 2 ? L.T("Về báo Cô Hoa") : L.T("Đưa lời giữa hai người");
        if (nv == 16) return L.T("Tìm lũ thú trốn trong hộp");
        if (nv == 15)
            return t.buoc == 2 ? L.T("Dắt bò về cho Ông Lão")
                : L.F("Đang cầm: {0}", L.T(NhiemVu15DuLieu.TenDo(t.dcCam)));
        if (nv == 14) return L.T("Rèn con dao ở Thợ Rèn");
        if (nv == 13)
            return t.buoc == 2 ? L.T("Về báo Quản Giáo")
                : L.F("Đã hỏi {0}/{1} người", SoDaHoiNv13(t), NhiemVu13DuLieu.NGHI_PHAM.Length);
        if (nv == 12)
            return t.buoc == 2 ? L.T("Mang hũ bạc về cho Thợ Đào")
                : L.F("Que còn {0} lượt dò", t.luotDo);
        // kbbNguoi is clamped into 0..number of masters, so the count never shows below 0 or above
        // the total.
        if (nv == 11) return L.F("Đã hạ {0}/{1} cao thủ", Mathf.Clamp(t.kbbNguoi, 0, NhiemVu11DuLieu.CAO_THU.Length), NhiemVu11DuLieu.CAO_THU.Length);
        if (nv == 10) return L.T("Trao khăn cho một người lạ");
        if (nv == 9) return L.T("Ghép tấm ảnh ở Thợ Ghép Ngọc");
        if (nv == 8) return L.F("Đã nghe {0}/{1} người ngân", SoDaNgheNv8(t), NhiemVu8DuLieu.NGUOI_NHO.Length);
        if (nv == 7)
            return t.buoc == 2 ? L.T("Mang hồi âm về cho Lão")
                : L.F("Đã trao {0}/{1} lá thư", t.daGiao.Count, 5);
        if (nv == 6)
            return t.buoc == 2 ? L.T("Mang bướm về cho Cô Hoa")
                : L.F("Đã vợt {0}/{1} con", t.daBat.Count, t.buom.Count);
        if (nv == 5)
            return t.buoc == 1 ? L.T("Tới Nhà Tù đón cô giúp việc")
                : t.monCam > 0 ? L.T("Đưa liềm cho cô giúp việc")
                : L.T("Lấy liềm ở Thợ Rèn");
        if (nv == 4)
            return t.buoc == 2 ? L.T("Mang chìa khoá về")
                : L.F("Đã cho chó ăn {0} lần", t.lanChoAn);
        if (nv == 3) return L.F("Đã mời {0}/{1} khách", SoDaMoi(), NhiemVu3DuLieu.KHACH.Length);
        if (nv == 2) return L.F("Đã nghe {0}/{1} nhân chứng", SoDaNghe(), NhiemVu2DuLieu.NHAN_CHUNG.Length);
        // Any quest number not matched above gets quest 3's guest-invite text.
        return L.F("Đã mời {0}/{1} khách", SoDaMoi(), NhiemVu3DuLieu.KHACH.Length);
    }

    void VeChiTiet1(RectTransform p)
    {
        // The title and goal box come first, then a scrolling list of every NPC to greet, grouped
        // under map headings.
        var t = TD;
        GiaoDienChung.Chu(p, "Ten", L.T("Làm quen Buôn Làng"), new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu", MucTieu1(t),
            Vector2.zero, new Vector2(1000, 90), 25, GiaoDienChung.KEM, TextAlignmentOptions.Center);
        var khung = GiaoDienChung.Khung(p, "DanhSach", new Vector2(0, -70), new Vector2(1040, 490));
        var c = TcUi.Cuon(khung, "Cuon", Vector2.zero, new Vector2(1020, 470), 4, out _);
        // scene remembers the last heading drawn. A new heading appears only when the map changes,
        // so entries must arrive grouped by scene or the same map heading repeats.
        string scene = null;
        // Once quest 1 is finished, every NPC shows as met, whatever t.gap holds.
        bool xong = TinhTrang(1) == NpcQuestIcon.DA_XONG;
        foreach (var g in NhiemVuChinhDuLieu.DanhSachCanChao())
        {
            if (g.scene != scene) { scene = g.scene; TcUi.ChuHang(TcUi.Hang(c, "Khu", 40, 8, TextAnchor.MiddleLeft), L.T(TenMap.Hien(g.scene)), 26, GiaoDienChung.TD, -1f, 1f, TextAlignmentOptions.Left, true); }
            bool gap = xong || t.gap.Contains(g.ma);
            var h = TcUi.Hang(c, "Npc", 36, 8, TextAnchor.MiddleLeft);
            TcUi.ChuHang(h, "   " + L.T(g.ten), 24, gap ? TcUi.MO : GiaoDienChung.KEM);
            // The status is right-aligned in a 170-wide column. Met NPCs show it green with their
            // name muted, and unmet ones show it in ruby.
            TcUi.ChuHang(h, gap ? L.T("Đã gặp") : L.T("Chưa gặp"), 22, gap ? TcUi.XANH : TcUi.RUBY, 170, 0, TextAlignmentOptions.Right);
        }
    }
}
