/*
 * Builds the screens for two main quests: quest 38, where the player spreads five strong, five
 * normal and five thin villagers over three tug-of-war matches, and quest 39, where the player
 * finds where and at what hour a field fire started. Each quest has a detail panel that reads
 * progress from TD and rebuilds its puzzle from a stored seed. Each also has a board whose draw
 * method destroys and recreates all of its children after every change. For quest 38 the
 * allocation lives in chiaKc, a snapshot is sent through PlayerStats.CmdNvKeoCo, and the reply is
 * reported in KhiCoKetQuaKeoCo. Quest 39 can also run as exam 4 with its own seed, and
 * CapNhatLuaCh steps its fire simulation hour by hour.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    void VeChiTiet38(RectTransform p)
    {
        // dangLam is true only on quest 38, step 1, which is the only state where the rumor box
        // and board button appear.
        NvChinhTienDo td = TD; bool xong = TinhTrang(38) == NpcQuestIcon.DA_XONG;
        bool dangLam = td.nv == 38 && td.buoc == 1;
        GiaoDienChung.Chu(p, "Ten", L.T("Kéo Co Đêm Hội"), new Vector2(0f, 320f), new Vector2(1040f, 50f), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        // The objective is chosen in this order: finished, still locked behind quest 37, step 0
        // (go to the arena), and anything else (collect rumors and win).
        string mt = xong ? L.T("Làng mình thắng kéo co đêm hội, chiếc cúp đặt ở Đình Làng.") : td.nv < 38 ? L.T("Xong nhiệm vụ 37 để mở.")
            : td.buoc == 0 ? L.T("Lên THÀNH PHỐ gặp NPC ĐẤU TRƯỜNG, làng cần người chỉ huy đội kéo co.")
            : L.T("Đi hỏi đủ 4 tin đồn về đội làng bên, rồi xếp đội thắng ít nhất 2 trận.");
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235f), new Vector2(1040f, 100f)), "Chu", mt, Vector2.zero, new Vector2(1000f, 90f), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);

        // A zero kcSeed means no puzzle has been assigned yet, so nothing is generated and the
        // rumor box is skipped.
        NhiemVu38De.De de = dangLam && td.kcSeed != 0 ? NhiemVu38De.Tao(td.kcSeed) : null;
        if (de != null)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // A newline is added only between bullets, so the box never starts with a blank line.
            for (int i = 0; i < de.tin.Length; i++) { if (sb.Length > 0) sb.Append('\n'); sb.Append("•  ").Append(DongTin38(de, td, i)); }
            // An empty string from ConLaiGio is treated as no cooldown left, so the wait line only
            // appears while a rematch is still blocked.
            string cho = ConLaiGio(td.kcHen);
            if (cho.Length > 0) sb.Append("\n").Append(L.F("Làng bên chưa chịu đấu lại. Còn {0} nữa mới ra sân được (tính từ lúc thua).", cho));
            if (td.kcLanThua > 0) sb.Append("\n").Append(L.F("Đã thua {0} lần.", td.kcLanThua));
            // Only admins see this line, which reveals the opponents' real split de.ho.
            if (goi.laAdmin) sb.Append("\n<color=#E0607A>[Admin] Họ chia: ").Append(string.Join(",", de.ho)).Append("</color>");
            TextMeshProUGUI t = GiaoDienChung.Chu(GiaoDienChung.Khung(p, "Tin", new Vector2(0, 60f), new Vector2(1040f, 220f)), "Chu", sb.ToString(), Vector2.zero, new Vector2(1000f, 206f), 22f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
            // Auto-sizing between 14 and 22 lets a long rumor list plus the extra lines fit the
            // fixed 206-high box.
            t.enableAutoSizing = true; t.fontSizeMin = 14f; t.fontSizeMax = 22f;
            // The quest panel is closed before the board opens, so the two never overlap.
            GiaoDienChung.NutVang(p, "MoKc", L.T("Mở bảng xếp đội"), new Vector2(0, -150f), new Vector2(420f, 84f), 28f, out var _).onClick.AddListener(() => { DongBang(); MoBangKc(); });
        }
        TextMeshProUGUI meo = GiaoDienChung.Chu(p, "Meo", L.T("Khoẻ = sức 3, thường = 2, gầy = 1 · mỗi trận đúng 5 người · trận nào bên mình cộng sức LỚN HƠN thì thắng (bằng nhau là hoà) · thắng 2/3 trận là thắng.") + "\n" + L.T("Mẹo: chẳng cần thắng cả ba. Biết trận nào họ dồn người khoẻ thì cho người gầy ra \"chịu thua\" trận đó, dồn sức thắng hai trận còn lại."),
            new Vector2(0, -300f), new Vector2(1040f, 80f), 18f, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        meo.enableAutoSizing = true; meo.fontSizeMin = 12f; meo.fontSizeMax = 18f;
    }

    // ---------------- Bảng xếp đội 38 ----------------

    void MoBangKc()
    {
        NvChinhTienDo td = TD;
        // If the quest state no longer allows the board, any stale board is closed instead of
        // drawn.
        if (td == null || td.nv != 38 || td.buoc != 1 || td.kcSeed == 0) { DongBangKc(); return; }
        NhiemVu38De.De de = NhiemVu38De.Tao(td.kcSeed); if (de == null) { DongBangKc(); return; }
        // The allocation survives closing and reopening for the same seed. A new seed means new
        // opponents, so it resets to nine zeros.
        if (td.kcSeed != seedKc) { chiaKc = new int[9]; seedKc = td.kcSeed; }
        DongBangKc();
        deKc = de;
        // DungBang receives DongBangKc as its close callback and hands back the board root in
        // bangKc, which DongBangKc later destroys.
        RectTransform khung = GiaoDienChung.DungBang(transform, "BangKeoCo", L.T("Kéo Co Đêm Hội"), new Vector2(1500f, 860f), THU_TU_SO, DongBangKc, out bangKc);
        ruotKc = GiaoDienChung.Hop(khung, "Ruot", Vector2.zero, new Vector2(1500f, 860f));
        VeBangKc();
    }

    void DongBangKc()
    {
        // Nulling ruotKc as well makes any later VeBangKc call, such as the one from MoKhoaKc,
        // return early once the board is gone.
        if (bangKc != null) Destroy(bangKc);
        bangKc = null; ruotKc = null;
    }

    void VeBangKc()
    {
        if (ruotKc == null || deKc == null) return;
        for (int i = ruotKc.childCount - 1; i >= 0; i--) Destroy(ruotKc.GetChild(i).gameObject);
        NvChinhTienDo td = TD; NhiemVu38De.De de = deKc;
        string[] ten = { L.T("Khoẻ (sức 3)"), L.T("Thường (sức 2)"), L.T("Gầy (sức 1)") };
        for (int t = 0; t < 3; t++)
        {
            // The three match columns sit at x = -480, -160 and 160, which are 320 apart.
            RectTransform cot = GiaoDienChung.Khung(ruotKc, "Tran" + t, new Vector2(-480 + t * 320, 110f), new Vector2(300f, 380f));
            GiaoDienChung.Chu(cot, "Ten", L.F("Trận {0}", t + 1), new Vector2(0, 160f), new Vector2(280f, 36f), 26f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            // chiaKc holds counts at index match*3 + type, where type 0 is strong, 1 is normal and
            // 2 is thin. For example, chiaKc[4] is the normal villagers in match 2.
            int tong = chiaKc[t * 3] + chiaKc[t * 3 + 1] + chiaKc[t * 3 + 2];
            for (int p = 0; p < 3; p++)
            {
                float y = 92f - p * 82f;
                GiaoDienChung.Chu(cot, "Loai" + p, ten[p], new Vector2(0, y + 22f), new Vector2(280f, 26f), 17f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
                // These copies are needed because the lambdas would otherwise capture the shared
                // loop variables and all see their final values.
                int tran = t, loai = p;
                // Minus stops at zero. Any edit clears kqKc so an old result no longer shows
                // against a changed lineup.
                GiaoDienChung.NutVang(cot, "Tru" + p, "-", new Vector2(-80f, y - 14f), new Vector2(64f, 48f), 28f, out var _).onClick.AddListener(() => { if (chiaKc[tran * 3 + loai] > 0) { chiaKc[tran * 3 + loai]--; kqKc = null; VeBangKc(); } });
                GiaoDienChung.Chu(cot, "So" + p, chiaKc[t * 3 + p].ToString(), new Vector2(0, y - 14f), new Vector2(70f, 48f), 30f, GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
                GiaoDienChung.NutVang(cot, "Cong" + p, "+", new Vector2(80f, y - 14f), new Vector2(64f, 48f), 28f, out var _).onClick.AddListener(() => {
                    int tongT = chiaKc[tran * 3] + chiaKc[tran * 3 + 1] + chiaKc[tran * 3 + 2];
                    // conLai sums this type across all three matches. If strong counts are 2, 2
                    // and 1, the type is used up and plus is refused in every match. Each match is
                    // also capped at 5 people.
                    int conLai = chiaKc[loai] + chiaKc[3 + loai] + chiaKc[6 + loai];
                    if (tongT >= 5 || conLai >= 5) return;
                    chiaKc[tran * 3 + loai]++; kqKc = null; VeBangKc();
                });
            }
            // The total turns green only when the match has exactly 5 people.
            GiaoDienChung.Chu(cot, "Tong", L.F("{0}/5 người · sức {1}", tong, NhiemVu38De.Suc(chiaKc, t)), new Vector2(0, -160f), new Vector2(280f, 34f), 20f, tong == 5 ? TcUi.XANH : GiaoDienChung.KEM, TextAlignmentOptions.Center, true);
        }
        // Each type starts at 5, so these are the villagers of each type still unplaced.
        int duKhoe = 5 - chiaKc[0] - chiaKc[3] - chiaKc[6], duTb = 5 - chiaKc[1] - chiaKc[4] - chiaKc[7], duGay = 5 - chiaKc[2] - chiaKc[5] - chiaKc[8];
        GiaoDienChung.Chu(ruotKc, "Con", L.F("Còn chưa xếp: khoẻ {0} · thường {1} · gầy {2}", duKhoe, duTb, duGay), new Vector2(-160f, -110f), new Vector2(940f, 34f), 21f, GiaoDienChung.KEM, TextAlignmentOptions.Center, true);
        if (!string.IsNullOrEmpty(kqKc))
        {
            TextMeshProUGUI kq = GiaoDienChung.Chu(ruotKc, "KetQua", kqKc, new Vector2(-160f, -190f), new Vector2(940f, 110f), 20f, mauKqKc, TextAlignmentOptions.Center, true);
            kq.enableAutoSizing = true; kq.fontSizeMin = 13f; kq.fontSizeMax = 20f;
        }
        string cho = ConLaiGio(td != null ? td.kcHen : 0);
        bool duTinDon = td != null && td.kcNghe.Count >= 4;
        GiaoDienChung.NutVang(ruotKc, "XepLai", L.T("Xếp lại từ đầu"), new Vector2(-400f, -300f), new Vector2(260f, 64f), 22f, out var _).onClick.AddListener(() => { chiaKc = new int[9]; kqKc = null; VeBangKc(); });
        // The label priority is: waiting for a reply, then cooldown, then too few rumors, then
        // ready.
        string nhanRa = choKc ? "..." : cho.Length > 0 ? L.F("Chờ {0}", cho) : !duTinDon ? L.T("Chưa đủ tin đồn") : L.T("Ra sân kéo co");
        Button nut = GiaoDienChung.NutVang(ruotKc, "RaSan", nhanRa, new Vector2(-60f, -300f), new Vector2(360f, 70f), 24f, out var _);
        // The button is enabled only when there is no pending reply, no cooldown, at least 4
        // rumors heard, and NhiemVu38De.HopLe accepts the allocation.
        nut.interactable = !choKc && cho.Length == 0 && duTinDon && NhiemVu38De.HopLe(chiaKc);
        nut.onClick.AddListener(() =>
        {
            // The checks are repeated here because state can change between drawing the button and
            // the click.
            if (choKc || PlayerStats.Instance == null || !NhiemVu38De.HopLe(chiaKc)) return;
            // The cloned snapshot keeps the reported result tied to what was sent, even if the
            // player edits afterward. choKc is set before redrawing so the button shows "..." and
            // is disabled.
            choKc = true; chiaKcGui = (int[])chiaKc.Clone(); PlayerStats.Instance.CmdNvKeoCo(chiaKcGui); VeBangKc(); StartCoroutine(MoKhoaKc());
        });
        if (goi != null && goi.laAdmin)
        {
            GiaoDienChung.NutVang(ruotKc, "AdminXep", "[Admin] Xếp cách chắc thắng", new Vector2(270f, -300f), new Vector2(260f, 50f), 15f, out var _).onClick.AddListener(() =>
            {
                // CachChac may return null, in which case nothing changes. The clone keeps later
                // +/- edits off the returned array.
                int[] bai = NhiemVu38De.CachChac(deKc);
                if (bai != null) { chiaKc = (int[])bai.Clone(); VeBangKc(); }
            });
        }
        TextMeshProUGUI luat = GiaoDienChung.Chu(ruotKc, "Luat", L.T("Khoẻ = sức 3, thường = 2, gầy = 1 · mỗi trận đúng 5 người · trận nào bên mình cộng sức LỚN HƠN thì thắng (bằng nhau là hoà) · thắng 2/3 trận là thắng."), new Vector2(-160f, -365f), new Vector2(940f, 40f), 15f, TcUi.MO, TextAlignmentOptions.Center, false);
        luat.enableAutoSizing = true; luat.fontSizeMin = 11f; luat.fontSizeMax = 15f;

        RectTransform cotTin = GiaoDienChung.Khung(ruotKc, "Phai", new Vector2(540f, 20f), new Vector2(380f, 720f));
        GiaoDienChung.Chu(cotTin, "TieuDe", L.T("Tin đồn về làng bên"), new Vector2(0, 325f), new Vector2(350f, 34f), 22f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        // Rumors whose index is in kcNghe are drawn in the normal colour, and unheard ones in the
        // dim MO colour. Boxes are stacked 118 apart, starting at y = 240.
        if (td != null)
            for (int i = 0; i < de.tin.Length; i++)
            {
                bool nghe = td.kcNghe.Contains(i);
                TextMeshProUGUI tin = GiaoDienChung.Chu(GiaoDienChung.Khung(cotTin, "TinO" + i, new Vector2(0, 240f - i * 118f), new Vector2(360f, 108f)), "Chu", DongTin38(de, td, i), Vector2.zero, new Vector2(340f, 98f), 18f, nghe ? GiaoDienChung.KEM : TcUi.MO, TextAlignmentOptions.MidlineLeft, false);
                tin.enableAutoSizing = true; tin.fontSizeMin = 12f; tin.fontSizeMax = 18f;
            }
        TextMeshProUGUI meoK = GiaoDienChung.Chu(cotTin, "Meo", L.T("Mẹo: chẳng cần thắng cả ba. Biết trận nào họ dồn người khoẻ thì cho người gầy ra \"chịu thua\" trận đó, dồn sức thắng hai trận còn lại."), new Vector2(0, -270f), new Vector2(350f, 150f), 16f, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        meoK.enableAutoSizing = true; meoK.fontSizeMin = 11f; meoK.fontSizeMax = 16f;
    }

    IEnumerator MoKhoaKc()
    {
        // Realtime waiting is unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(4f);
        // If the reply already arrived, KhiCoKetQuaKeoCo has cleared choKc and nothing is left to
        // do. Otherwise this re-enables the button so a missing reply cannot lock it.
        if (!choKc) yield break;
        choKc = false;
        if (bangKc != null) VeBangKc();
    }

    void KhiCoKetQuaKeoCo(bool thang, int ho0, int ho1, int ho2)
    {
        choKc = false;
        int[] ho = { ho0, ho1, ho2 };
        // The sent snapshot is preferred, and the current allocation is used only when no snapshot
        // exists.
        int[] chia = chiaKcGui ?? chiaKc;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int t = 0; t < 3; t++)
        {
            int minh = NhiemVu38De.Suc(chia, t);
            if (sb.Length > 0) sb.Append("   ·   ");
            // Higher strength wins and equal strength is a draw. For example, mine 9 against
            // theirs 8 gives "(thắng)".
            string kq = minh > ho[t] ? L.T("(thắng)") : minh == ho[t] ? L.T("(hoà)") : L.T("(thua)");
            sb.Append(L.F("Trận {0}: mình {1} – họ {2} ", t + 1, minh, ho[t])).Append(kq);
        }
        if (thang)
        {
            // On a win the board closes and the per-match summary appears only in the notice.
            DongBangKc();
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f);
            GameNotice.Show(L.T("Thắng kéo co rồi! Ghé NPC Đấu Trường nhận thưởng.") + "\n" + sb, GameNotice.Kind.Good);
            return;
        }
        HopNhac.ChoiLacTong();
        // On a loss the board stays open and shows the summary in ruby until the next edit clears
        // kqKc.
        kqKc = sb + "\n" + L.T("Thua mất rồi... Làng bên sẽ đổi đội hình. Tin đồn cũ không dùng được nữa, phải đi hỏi lại, sang ngày hôm sau mới đấu lại được.");
        mauKqKc = TcUi.RUBY;
        GameNotice.Show(L.T("Thua mất rồi! Sau 24 giờ mới đấu lại được, phải đi hỏi tin đồn mới."), GameNotice.Kind.Warn);
        if (bangKc != null) VeBangKc();
    }

    // ---------------- Điều tra lửa đồng 39 ----------------

    static string ThuPham39(NvChinhTienDo td)
    {
        // Returns an empty string when there is no progress or no seed, otherwise the localized
        // culprit chosen by the seed.
        NhiemVu39De.De de = td != null && td.chSeed != 0 ? NhiemVu39De.Tao(td.chSeed) : null;
        return de == null ? "" : L.T(NhiemVu39De.THU_PHAM[de.thuPham]);
    }

    void VeQuanLyDat39(NvChinhTienDo td)
    {
        // Any quest other than 39 is mapped to 3, so it falls into the default branch.
        switch (td.nv == 39 ? td.buoc : 3)
        {
            case 0:
                TrangNhieu(NhiemVu39DuLieu.LOI_GIAO, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
                break;
            case 1:
                TrangChu(L.T("Bản vẽ vệt cháy ở trong bảng điều tra. Chọn chỗ và giờ lửa bắt đầu, bấm \"Mô phỏng\" xem có khớp không.") + "\n\n" + L.T("Mỗi giờ lửa bén sang 4 ô bên cạnh · THEO CHIỀU GIÓ lan 2 ô · ruộng nước và đường đất không cháy · gió đổi hướng lúc nửa đêm · vệt cháy vẽ lúc 05:00 sáng."));
                NutPhu(L.T("Đóng"), DongHoiThoai); NutDuoi(L.T("Điều tra"), () => { DongHoiThoai(); MoBangCh(); }); break;
            default:
                // vuaXongNv39 makes the ending dialogue play once. It is cleared when the player
                // thanks the NPC, and later visits get the short closing line.
                if (vuaXongNv39) { TrangNhieu(NhiemVu39DuLieu.LoiKet(ThuPham39(td)), L.T("Cảm ơn ông!"), () => { vuaXongNv39 = false; DongHoiThoai(); }); }
                else { TrangChu(L.T("Từ hôm ấy ngoài đồng có treo biển cấm lửa, chẳng ai dám hút thuốc nữa.")); NutDuoi(L.T("Đóng"), DongHoiThoai); }
                break;
        }
    }

    void VeChiTiet39(RectTransform p)
    {
        NvChinhTienDo td = TD; bool xong = TinhTrang(39) == NpcQuestIcon.DA_XONG;
        bool dangLam = td.nv == 39 && td.buoc == 1;
        GiaoDienChung.Chu(p, "Ten", L.T("Truy Nguồn Đám Cháy"), new Vector2(0f, 320f), new Vector2(1040f, 50f), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        string mt = xong ? L.T("Đã tìm ra chỗ lửa bắt đầu, ngoài đồng giờ treo biển cấm lửa.") : td.nv < 39 ? L.T("Xong nhiệm vụ 38 để mở.")
            : td.buoc == 0 ? L.T("Xuống ĐỒNG ĐẤT gặp QUẢN LÝ ĐẤT, đống rơm ngoài đồng vừa cháy đêm qua.")
            : L.T("Tìm chỗ và giờ lửa bắt đầu sao cho mô phỏng khớp đúng vệt cháy.");
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235f), new Vector2(1040f, 100f)), "Chu", mt, Vector2.zero, new Vector2(1000f, 90f), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        TextMeshProUGUI luat = GiaoDienChung.Chu(GiaoDienChung.Khung(p, "Luat", new Vector2(0, 60f), new Vector2(1040f, 210f)), "Chu", L.T("Mỗi giờ lửa bén sang 4 ô bên cạnh · THEO CHIỀU GIÓ lan 2 ô · ruộng nước và đường đất không cháy · gió đổi hướng lúc nửa đêm · vệt cháy vẽ lúc 05:00 sáng.") + "\n\n" + L.T("Mẹo: chỗ đen nhất là chỗ cháy lâu nhất, lửa thường bắt đầu quanh đó. Mô phỏng ra vệt to quá thì cho lửa bắt đầu muộn hơn, nhỏ quá thì sớm hơn."), Vector2.zero, new Vector2(1000f, 196f), 22f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        luat.enableAutoSizing = true; luat.fontSizeMin = 14f; luat.fontSizeMax = 22f;
        // The investigation button appears only on quest 39, step 1, and it closes this panel
        // before opening the board.
        if (dangLam)
            GiaoDienChung.NutVang(p, "MoCh", L.T("Mở bảng điều tra"), new Vector2(0, -150f), new Vector2(420f, 84f), 28f, out var _).onClick.AddListener(() => { DongBang(); MoBangCh(); });
    }

    /// <summary>
    /// Maps a cell to board-local position by subtracting 5.5 columns and 4 rows, then scaling by
    /// O_CH. For example, a cell with Xo 0 and Yo 0 lands at (-5.5*O_CH, -4*O_CH).
    /// </summary>
    static Vector2 ViTriOCh(int o) { return new Vector2((NhiemVu39De.Xo(o) - 5.5f) * O_CH, (NhiemVu39De.Yo(o) - 4f) * O_CH); }

    /// <summary>
    /// Level 3 gets the darkest colour and level 2 brown. Every other value falls through to
    /// orange.
    /// </summary>
    static Color MauMucChay(int m)
    {
        if (m == 3) return new Color(0.16f, 0.14f, 0.13f, 0.95f);
        if (m == 2) return new Color(0.40f, 0.25f, 0.15f, 0.92f);
        return new Color(0.74f, 0.42f, 0.18f, 0.9f);
    }

    void MoBangCh()
    {
        NvChinhTienDo td = TD;
        bool thi = Thi(4);
        // The exam seed takes priority over the quest seed, and with no progress the seed is 0.
        int seed = thi ? SeedThi(4) : td != null ? td.chSeed : 0;
        // Progress is required even in the exam. Outside it, the board opens only on quest 39,
        // step 1, and a zero seed always closes it.
        if (td == null || (!thi && (td.nv != 39 || td.buoc != 1)) || seed == 0) { DongBangCh(); return; }
        NhiemVu39De.De de = NhiemVu39De.Tao(seed); if (de == null) { DongBangCh(); return; }
        // A new seed clears the chosen cell (-1), resets the start hour to 3, and drops any
        // simulation, comparison and exam simulation count.
        if (seed != seedCh) { seedCh = seed; oCh = -1; gioCh = 3; simCh = null; ssCh = null; moPhongThiCh = 0; }
        DongBangCh();
        deCh = de;
        RectTransform khung = GiaoDienChung.DungBang(transform, "BangDamChay", thi ? TieuDeThi(4) : L.T("Truy Nguồn Đám Cháy"), new Vector2(1500f, 860f), THU_TU_SO, DongBangCh, out bangCh);
        ruotCh = GiaoDienChung.Hop(khung, "Ruot", Vector2.zero, new Vector2(1500f, 860f));
        VeBangCh();
        // The exam clock is attached only after the board has been built and drawn.
        if (thi) GanDongHoThi(khung);
    }

    void DongBangCh()
    {
        if (bangCh != null) Destroy(bangCh);
        // Clearing chayCh stops the fire simulation along with closing the board.
        bangCh = null; ruotCh = null; chayCh = false;
    }

    void CapNhatLuaCh()
    {
        // tCh counts simulated hours since the run started, scaled by the config rate and
        // independent of timeScale.
        tCh += Time.unscaledDeltaTime * NhiemVuChinhConfig.Lay().gioMoiGiayNv39;
        // The shown hour is the start hour plus whole elapsed hours, capped at 9. For example,
        // gioCh 3 with tCh 2.4 gives 5. The board is redrawn only when this hour changes.
        int gh = Mathf.Min(9, gioCh + Mathf.FloorToInt(tCh));
        if (gh != gioHienCh) { gioHienCh = gh; VeBangCh(); }
        // The run ends 0.6 hours after reaching hour 9 (tCh ≥ 6.6 when starting at 3), so the last
        // frame stays visible. The result is then compared with the real burn, and the jingle
        // plays for a match only outside the exam.
        if (gh >= 9 && tCh >= (9 - gioCh) + 0.6f) { chayCh = false; ssCh = NhiemVu39De.SoVoiThat(deCh, simCh); if (ssCh.Dung && !Thi(4)) HopNhac.ChoiDay(new[] { 2, 4, 6 }, 0.12f); VeBangCh(); }
    }
}
