/*
 * Drives two client-side panel flows and an admin tool. A timed test runs while `td.nv` is 40 and
 * `td.buoc` is 1. It shows a per-round countdown from the realtime deadlines in `thiHan` and
 * auto-submits when one expires. Submission needs a two-tap confirm, sends answers through
 * `CmdNvThiNop`, and re-enables itself after 6 seconds if no result arrives. `KhiCoKetQuaThi` then
 * clears the round. Collection quests map `td.buoc` to a dialogue and to a row-by-row progress
 * panel with a throttled hand-in button, and `KhiCoKetQuaThuGom` reports what was accepted. The
 * flags `thiDaNop`, `thiVong`, `thiGiayHien` and the static `vuaXongThuGom` are shared by these
 * methods, so each path resets them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Serializing.Helping;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Computes whole seconds left as the ceiling of the deadline minus realtime, clamped at zero.
    /// A negative deadline yields -1 (blank text) and a submitted round yields -2. For example, a
    /// deadline 125.3 s away gives 126, shown as 2:06. The text turns ruby from 60 down to 0.
    /// </summary>
    private void CapNhatDongHoThi()
    {
        // `thiVong` is -1 when no round is open, so this also stops indexing `thiHan` at -1.
        if (chuDongHoThi == null || thiVong < 0 || thiVong >= thiHan.Length) return;
        int con = thiHan[thiVong] < 0f ? -1 : Mathf.Max(0, Mathf.CeilToInt(thiHan[thiVong] - Time.realtimeSinceStartup));
        if (thiDaNop) con = -2;
        // The label is rewritten only when the second changes. `NopThi` sets `thiGiayHien` to -1
        // so the next call always repaints.
        if (con == thiGiayHien) return;
        thiGiayHien = con;
        chuDongHoThi.text = con == -2 ? L.T("Đã nộp bài...") : con < 0 ? "" : L.F("Còn {0}:{1}", con / 60, (con % 60).ToString("00"));
        chuDongHoThi.color = con >= 0 && con <= 60 ? TcUi.RUBY : GiaoDienChung.VANG;
    }

    /// <summary>
    /// Outside test state (`td.nv` 40, `td.buoc` 1) this clears `thiVong`, so the countdown and the
    /// auto-submit below do nothing.
    /// </summary>
    private void CapNhatThi()
    {
        var td = TD;
        if (td == null || td.nv != 40 || td.buoc != 1)
        {
            thiVong = -1;
            return;
        }
        CapNhatDongHoThi();
        float luc = Time.realtimeSinceStartup;

        // Auto-submits the open round once its deadline passes. `NopThi` sets `thiDaNop`, so this
        // fires again only after `MoKhoaThi` or a result clears the flag.
        if (thiVong >= 0 && !thiDaNop && thiHan[thiVong] >= 0f && luc >= thiHan[thiVong] && DangThiVong(td, thiVong))
        {
            GameNotice.Show(L.T("Hết giờ! Máy tự nộp bài đang làm."), GameNotice.Kind.Warn);
            NopThi(thiVong);
        }

        // Hỏi lại server mỗi 10s khi một vòng đang thi đã quá giờ mà chưa có kết quả.
        if (luc >= thiHenHoiKiem && PlayerStats.Instance != null)
            for (int v = 0; v < 5; v++)
                if (DangThiVong(td, v) && thiHan[v] >= 0f && luc > thiHan[v] + 20f + 3f)
                {
                    // Only rounds more than 23 s past their deadline are re-queried, at most one
                    // per pass, and the next query waits 10 s. A deadline at 300 s triggers the
                    // first query once realtime exceeds 323.
                    thiHenHoiKiem = luc + 10f;
                    PlayerStats.Instance.CmdNvThiVao(v);
                    break;
                }
    }

    /// <summary>
    /// The button is disabled when `duocBam` is false or a submission is pending. Its label is
    /// passed to the click handler so the confirm step can rewrite it.
    /// </summary>
    private Button NutNopThi(RectTransform cha, int vong, Vector2 tam, Vector2 co, bool duocBam)
    {
        TextMeshProUGUI chu;
        var nut = GiaoDienChung.NutVang(cha, "NopBaiThi", thiDaNop ? "..." : L.T("Nộp bài"), tam, co, 26f, out chu);
        // Auto-sizing keeps the label between 14 and 26 points inside the fixed button size.
        chu.enableAutoSizing = true; chu.fontSizeMin = 14f; chu.fontSizeMax = 26f;
        nut.interactable = duocBam && !thiDaNop;
        nut.onClick.AddListener(() => XacNhanNopThi(vong, chu));
        return nut;
    }

    /// <summary>
    /// A first tap, or any tap more than 3 s after the previous one, only arms the button and
    /// changes its label. A second tap within 3 s submits. For example, taps at 10 s and 12 s
    /// submit, but taps at 10 s and 14 s just re-arm.
    /// </summary>
    private void XacNhanNopThi(int vong, TextMeshProUGUI chu)
    {
        if (thiDaNop) return;
        if (Time.unscaledTime - thiXacNhanLuc > 3f) { thiXacNhanLuc = Time.unscaledTime; if (chu != null) chu.text = L.T("Bấm lần nữa để nộp"); return; }
        NopThi(vong);
    }

    /// <summary>
    /// Marks the round submitted before sending, so auto-submit and repeated taps return early.
    /// Resetting `thiXacNhanLuc` to -10 makes the next submission need two taps again.
    /// </summary>
    private void NopThi(int vong)
    {
        if (thiDaNop || PlayerStats.Instance == null || !Thi(vong)) return;
        thiDaNop = true; thiXacNhanLuc = -10f; thiGiayHien = -1;
        PlayerStats.Instance.CmdNvThiNop(vong, TraLoiThi(vong));
        StartCoroutine(MoKhoaThi(vong));
        VeLaiBangThi(vong);
    }

    /// <summary>
    /// Packs each round's in-progress answers into an int array: one choice for round 0, a pair for
    /// round 4, and the collected lists otherwise. `datBr` is cloned, so edits after sending do not
    /// touch the sent array. Unknown rounds send an empty array.
    /// </summary>
    private int[] TraLoiThi(int vong)
    {
        switch (vong)
        {
            case 0: return new int[] { chonThiCau };
            case 1: return loXe.ToArray();
            case 2: return datBr != null ? (int[])datBr.Clone() : new int[0];
            case 3: return buocLk.ToArray();
            case 4: return new int[] { oCh, gioCh };
            default: return new int[0];
        }
    }

    /// <summary>
    /// Waits 6 realtime seconds, unaffected by `Time.timeScale`. If a result has arrived,
    /// `KhiCoKetQuaThi` has already cleared `thiDaNop` and `thiVong`, so this exits without
    /// redrawing.
    /// </summary>
    private System.Collections.IEnumerator MoKhoaThi(int vong)
    {
        yield return new WaitForSecondsRealtime(6f);
        // Kết quả chưa về mà vẫn đang giữ lượt nộp thì mở lại nút để bấm nộp lại.
        if (!thiDaNop || thiVong != vong) yield break;
        thiDaNop = false; VeLaiBangThi(vong);
    }

    /// <summary>
    /// Lays out 8 tap targets in two columns and four rows, 72 units apart. Choice 5, for instance,
    /// lands at x 78 and y 18 − 2·72 = −126. Unselected targets are nearly transparent but still
    /// receive raycasts.
    /// </summary>
    private void VeChonThiCau(RectTransform phai, NhiemVu34De.De de)
    {
        for (int moC = 0; moC < 8; moC++)
        {
            int k = moC;
            var vtC = new Vector2(moC % 2 == 0 ? -78f : 78f, 18f - (moC / 2) * 72f);
            var anh = GiaoDienChung.Anh(phai, "ChonThi" + moC, vtC, new Vector2(150f, 68f), HinhTron(),
                k == chonThiCau ? new Color(1f, 0.85f, 0.35f, 0.45f) : new Color(1f, 1f, 1f, 0.001f), true);
            anh.raycastTarget = true;
            // `k` is copied per iteration so each listener keeps its own index. Taps are ignored
            // after submitting, and `MoBangCau` redraws to move the highlight.
            anh.gameObject.AddComponent<Button>().onClick.AddListener(() => { if (thiDaNop) return; chonThiCau = k; MoBangCau(); });
        }
        // Submitting round 0 stays disabled until a choice is made (`chonThiCau >= 0`).
        NutNopThi(phai, 0, new Vector2(0, -272), new Vector2(280f, 56f), chonThiCau >= 0);

        // Only admin users see the answer label. It is placed on the parent of `phai`, outside the
        // choice grid, indexed by `de.trom`.
        if (goi != null && goi.laAdmin && de != null)
        {
            var cha = phai.parent as RectTransform;
            if (cha != null)
                GiaoDienChung.Chu(cha, "AdminThiCau", "<color=#E0607A>[Admin] Đáp án: " + NhiemVu34De.TEN_NGUOI[de.trom] + "</color>",
                    new Vector2(555f, -390f), new Vector2(330f, 26f), 15f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        }
    }

    /// <summary>
    /// Setting the round's deadline to -1 stops `CapNhatThi` from auto-submitting or re-querying
    /// it, including when it was late. The board closes only if this round is the open one.
    /// </summary>
    private void KhiCoKetQuaThi(int vong, bool dung, bool quaGio, int tong, int soDo, int soTruot, int dapAn)
    {
        thiDaNop = false;
        if (vong >= 0 && vong < thiHan.Length) thiHan[vong] = -1f; // xong rồi (quá giờ cũng thế), máy khỏi đếm mãi
        if (thiVong == vong) { thiVong = -1; DongBangThi(vong); }

        string phan = quaGio ? L.F("Vòng {0}: nộp quá giờ, tính là trượt.", vong + 1)
                    : dung ? L.F("Vòng {0}: ĐỖ!", vong + 1) : L.F("Vòng {0}: trượt.", vong + 1);
        // For a failed round 0, the correct name is appended only when `dapAn` is a valid index
        // 0–7.
        if (vong == 0 && !dung && dapAn >= 0 && dapAn < 8)
            phan += " " + L.F("Đêm ấy Bóng Sương đội lốt {0}.", L.T(NhiemVu34De.TEN_NGUOI[dapAn]));

        // `tong` 1 ends with a pass notice and does not reopen the board. `tong` 2 reports overall
        // failure. Any other value gives the per-round tally, and both of those reopen board 40.
        if (tong == 1) { HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f); GameNotice.Show(phan + "\n" + L.F("Đỗ {0} vòng · ĐỖ TRẠNG NGUYÊN! Về gặp Trưởng Làng.", soDo), GameNotice.Kind.Good); return; }
        if (tong == 2) { HopNhac.ChoiLacTong(); GameNotice.Show(phan + "\n" + L.F("Trượt {0} vòng, hỏng kỳ thi này rồi. Sang ngày hôm sau mới thi lại được, đề mới hết.", soTruot), GameNotice.Kind.Warn); bangChon = 40; MoBang(); return; }
        if (dung) HopNhac.ChoiDay(new[] { 2, 4, 6 }, 0.12f); else HopNhac.ChoiLacTong();
        GameNotice.Show(phan + "\n" + L.F("Đã đỗ {0} · trượt {1} · cần đỗ {2} vòng.", soDo, soTruot, SoVongDo), dung ? GameNotice.Kind.Good : GameNotice.Kind.Warn);
        bangChon = 40; MoBang();
    }

    /// <summary>
    /// Reads the config through `NhiemVuChinhConfig.Lay()` on every call instead of caching it.
    /// </summary>
    private static NhiemVuChinhConfig.ThuGomNv CfgThuGom(int nv) { return NhiemVuChinhConfig.Lay().ThuGom(nv); }

    /// <summary>
    /// Returns 0 when progress is missing or the row index is beyond `td.tgDa`, so new config rows
    /// start empty.
    /// </summary>
    private static int DaThuGom(NvChinhTienDo td, int i) { return td != null && td.tgDa != null && i >= 0 && i < td.tgDa.Count ? td.tgDa[i] : 0; }

    private static HashSet<string> LoaiThuGom(NvChinhTienDo td, int i)
    {
        return NhiemVuThuGomChia.TachLoai(td != null && td.tgLoai != null && i >= 0 && i < td.tgLoai.Count ? td.tgLoai[i] : "");
    }

    /// <summary>
    /// The counter counts only when `tgNgay` matches `HomNay()`. A value left from an earlier day
    /// reads as 0 without any reset.
    /// </summary>
    private static int HomNayDaNop(NvChinhTienDo td)
    {
        return td != null && td.tgNgay == NhiemVuThuGomChia.HomNay() ? td.tgHomNay : 0;
    }

    /// <summary>
    /// Each row is capped at its required amount before summing, so overfilling one row cannot
    /// raise the total. Rows needing 100 and 50 with 120 and 10 collected give (100+10)·100/150,
    /// which floors to 73%. `long` keeps the multiplication from overflowing.
    /// </summary>
    private static int PhanTramThuGom(NvChinhTienDo td, NhiemVuChinhConfig.ThuGomNv cfg)
    {
        if (cfg == null || cfg.dong == null) return 0;
        long can = 0, da = 0;
        for (int i = 0; i < cfg.dong.Count; i++)
        {
            var d = cfg.dong[i];
            if (d == null) continue;
            can += d.soLuong;
            da += Mathf.Min(DaThuGom(td, i), d.soLuong);
        }
        return can <= 0 ? 0 : (int)(da * 100 / can);
    }

    /// <summary>
    /// At `td.buoc` 2 this shows only the return-to-giver line. Otherwise it shows the percentage
    /// and today's count against `tranMoiNgay`, or 0 without config.
    /// </summary>
    private static string TienDoThuGom(NvChinhTienDo td, int nv)
    {
        var t = NhiemVuThuGom.Cua(nv);
        if (td.buoc == 2) return L.F("Đủ hàng · về gặp {0}", L.T(t.tenNguoiGiao));
        var cfg = CfgThuGom(nv);
        return L.F("Đã gom {0}% · hôm nay {1}/{2}", PhanTramThuGom(td, cfg), HomNayDaNop(td), cfg != null ? cfg.tranMoiNgay : 0);
    }

    private static bool LaNguoiThuGom(NvChinhTienDo td, string ma)
    {
        // The check passes if either the current entry or the previous one is a collection quest,
        // so the previous giver is still reachable right after finishing.
        if (td == null || !NhiemVuThuGom.La(td.nv) && !NhiemVuThuGom.La(td.nv - 1)) return false;
        if (NhiemVuThuGom.Cua(td.nv)?.nguoiGiao == ma) return true;
        // Vừa xong nhiệm vụ trước thì người giao nhiệm vụ đó vẫn còn lời để nói.
        return td.nv > 41 && vuaXongThuGom == td.nv - 1 && ma == NhiemVuChinhDuLieu.NguoiGiao(td.nv - 1);
    }

    /// <summary>
    /// The return-to-previous-giver cases are tested before the step mapping. Otherwise, a giver
    /// who also gives the current quest would get step-0 handling instead of the follow-up talk.
    /// </summary>
    private static Viec ViecThuGom(NvChinhTienDo td, string ma)
    {
        if (td.nv == 41 && ma == "NPCMayorInteraction" && vuaXongNv40)
            return Viec.GapTruongLang;
        if (td.nv > 41 && vuaXongThuGom == td.nv - 1 && ma == NhiemVuChinhDuLieu.NguoiGiao(td.nv - 1))
            return Viec.GapTruongLang;
        if (NhiemVuThuGom.Cua(td.nv)?.nguoiGiao != ma) return Viec.Khong;
        switch (td.buoc)
        {
            case 0: return Viec.NhanNhiemVu;
            case 1: return Viec.GapTruongLang;
            case 2: return Viec.VeTraLoi;
            // Past step 2, the giver offers talk only while `vuaXongThuGom` still marks this quest
            // as just finished.
            default: return vuaXongThuGom == td.nv ? Viec.GapTruongLang : Viec.Khong;
        }
    }

    private void VeThuGom(NvChinhTienDo td)
    {
        // Gặp lại người giao nhiệm vụ vừa xong thì nghe lời cảm ơn của nhiệm vụ đó.
        if (td.nv > 41 && vuaXongThuGom == td.nv - 1 && maHoiThoai == NhiemVuChinhDuLieu.NguoiGiao(td.nv - 1) && NhiemVuThuGom.Cua(td.nv)?.nguoiGiao != maHoiThoai)
        {
            var truoc = NhiemVuThuGom.Cua(td.nv - 1);
            // Clearing `vuaXongThuGom` on close means the thank-you pages are shown once.
            TrangNhieu(truoc.loiKet, L.T("Cảm ơn!"), () => { vuaXongThuGom = 0; DongHoiThoai(); });
            return;
        }
        var cu = NhiemVuThuGom.Cua(td.nv);
        switch (td.buoc)
        {
            case 0:
                TrangNhieu(cu.loiGiao, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
                break;
            case 1:
            {
                var cfgDang = CfgThuGom(td.nv);
                string dangCk = L.T(cu.loiDang) + "\n\n" + L.F("Đã gom {0}% · hôm nay đã nộp {1}/{2}", PhanTramThuGom(td, cfgDang), HomNayDaNop(td), cfgDang != null ? cfgDang.tranMoiNgay : 0);
                // `nvDang` captures the quest number at draw time for the "open book" button's
                // listener.
                TrangChu(dangCk, null); NutPhu(L.T("Đóng"), DongHoiThoai); int nvDang = td.nv;
                NutDuoi(L.T("Mở sổ thu gom"), () => { bangChon = nvDang; MoBang(); });
                break;
            }
            case 2:
                TrangChu(L.T(cu.loiDu), null); NutPhu(L.T("Đóng"), DongHoiThoai);
                // This only sends the hand-in command; the dialogue stays open.
                NutDuoi(L.T("Giao hàng"), () => { PlayerStats.Instance?.CmdNvThuGomGiao(); });
                break;
            default:
                if (vuaXongThuGom == td.nv)
                    TrangNhieu(cu.loiKet, L.T("Cảm ơn!"), () => { vuaXongThuGom = 0; DongHoiThoai(); });
                else
                {
                    TrangChu(L.T(cu.loiDaXong), null);
                    NutDuoi(L.T("Đóng"), DongHoiThoai);
                }
                break;
        }
    }

    /// <summary>
    /// Renders the header, a status line chosen from completion and `td.buoc`, then one tappable
    /// row per config line. A selectable hint line follows, and during step 1 a throttled hand-in
    /// button.
    /// </summary>
    private void VeChiTietThuGom(RectTransform p, int nv)
    {
        var td = TD; var truyen = NhiemVuThuGom.Cua(nv); var cfg = CfgThuGom(nv);
        if (truyen == null) return;
        bool xongXuoi = TinhTrang(nv) == NpcQuestIcon.DA_XONG;
        bool langHien = td.nv == nv;
        bool dangGui = langHien && td.buoc == 1;

        GiaoDienChung.Chu(p, "Ten", L.T(truyen.ten), new Vector2(0f, 320f), new Vector2(1040f, 50f), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        string mucTieu = xongXuoi ? L.F("Đã giao đủ hàng cho {0}. Cảm ơn bạn!", L.T(truyen.tenNguoiGiao))
            : !langHien ? L.F("Xong nhiệm vụ {0} để mở.", nv - 1)
            : td.buoc == 0 ? L.F("Gặp {0} để nhận việc.", L.T(truyen.tenNguoiGiao))
            : td.buoc == 2 ? L.F("Đủ hàng rồi! Về gặp {0}, bấm \"Giao hàng\" để nhận quà.", L.T(truyen.tenNguoiGiao))
            : L.F("Gom đủ mọi dòng bên dưới cho {0}. Có hàng trong ba lô thì bấm \"Nộp hàng\" (rương không tính). Mỗi ngày nộp tối đa {1} món.", L.T(truyen.tenNguoiGiao), cfg != null ? cfg.tranMoiNgay.ToString("N0") : "0");
        var cdMuc = GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0f, 255f), new Vector2(1040f, 76f)),
            "Chu", mucTieu, Vector2.zero, new Vector2(1010f, 68f), 21f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        cdMuc.enableAutoSizing = true; cdMuc.fontSizeMin = 13f; cdMuc.fontSizeMax = 21f;

        if (cfg == null || cfg.dong == null || cfg.dong.Count == 0)
        {
            GiaoDienChung.Chu(p, "Thieu", L.T("Nhiệm vụ này chưa có cấu hình hàng cần gom (CauHinhNhiemVuChinh · thuGom)."), new Vector2(0f, 60f), new Vector2(1000f, 60f), 22f, TcUi.RUBY, TextAlignmentOptions.Center, false);
            return;
        }

        int soDong = cfg.dong.Count;
        // More than 8 rows switch to 44-unit rows spaced 47 apart. With 10 rows, the last row sits
        // at 190 − 9·47 = −233.
        float cao = soDong > 8 ? 44f : 50f;
        float buoc = soDong > 8 ? 47f : 52f;
        float dauTien = 190f;
        // Changing the quest clears the selected row so a selection does not carry across quests.
        if (tgChonNv != nv) { tgChonNv = nv; tgChonDong = -1; }
        for (int i = 0; i < soDong; i++)
        {
            var dong = cfg.dong[i];
            if (dong == null) continue;
            int k = i;
            // A finished quest shows every row full, whatever progress data remains.
            int da = xongXuoi ? dong.soLuong : DaThuGom(td, i);
            int canLoai = NhiemVuThuGom.CanLoai(dong);
            int duLoai = xongXuoi ? canLoai : Mathf.Min(LoaiThuGom(td, i).Count, canLoai);
            // A row counts as done only when both the amount and the number of distinct kinds are
            // met.
            bool xongDong = da >= dong.soLuong && duLoai >= canLoai;
            float y = dauTien - i * buoc;

            // Cả dòng là một nút bấm: chạm vào để xem dòng đó nhận những món nào, còn thiếu loại nào.
            var dong0 = GiaoDienChung.Anh(p, "Dong" + i, new Vector2(0f, y), new Vector2(1040f, cao), null,
                i == tgChonDong ? new Color(0.45f, 0.32f, 0.12f, 0.75f) : new Color(0.17f, 0.11f, 0.06f, 0.55f), false);
            dong0.raycastTarget = true;
            // Tapping the selected row deselects it; `MoBang` redraws to show the detail.
            dong0.gameObject.AddComponent<Button>().onClick.AddListener(() => { tgChonDong = tgChonDong == k ? -1 : k; MoBang(); });

            // Icon + tên vật + thanh tiến độ + số lượng + số loại đã nộp / tổng loại hợp lệ
            var danh_s = NhiemVuThuGom.MonCua(dong.mon);
            Sprite anh_s = danh_s.Count > 0 ? danh_s[0].icon : null;
            if (anh_s != null)
                GiaoDienChung.Anh(dong0.transform, "Icon", new Vector2(-490f, 0f), new Vector2(cao - 8f, cao - 8f), anh_s, Color.white, false).preserveAspect = true;
            var ten = GiaoDienChung.Chu(dong0.transform, "Ten", L.T(NhiemVuThuGom.NhanCua(dong)), new Vector2(-285f, 0f),
                new Vector2(360f, cao - 4f), 21f, xongDong ? TcUi.XANH : GiaoDienChung.KEM, TextAlignmentOptions.Left, true);
            ten.enableAutoSizing = true; ten.fontSizeMin = 12f; ten.fontSizeMax = 21f;
            float ti_le = dong.soLuong > 0 ? Mathf.Clamp01((float)da / dong.soLuong) : 0f;
            GiaoDienChung.Anh(dong0.transform, "Thanh", new Vector2(95f, 0f), new Vector2(330f, 22f), null, new Color(0f, 0f, 0f, 0.55f), false);
            if (ti_le > 0f)
                GiaoDienChung.Anh(dong0.transform, "Day", new Vector2(95f - 330f * (1f - ti_le) * 0.5f, 0f), new Vector2(330f * ti_le, 22f), null, xongDong ? TcUi.XANH : GiaoDienChung.VANG, false);
            GiaoDienChung.Chu(dong0.transform, "So", string.Format("{0:N0} / {1:N0}", Mathf.Min(da, dong.soLuong), dong.soLuong), new Vector2(95f, 0f), new Vector2(330f, 24f), 17f, Color.white, TextAlignmentOptions.Center, true);
            string van_loai = canLoai > 0 ? L.F("{0}/{1} loại", duLoai, canLoai) : "";
            if (xongDong) van_loai = L.T("Đủ");
            // The kind count is green when the row is done, yellow while kinds are missing, and
            // muted otherwise.
            GiaoDienChung.Chu(dong0.transform, "Loai", van_loai, new Vector2(380f, 0f), new Vector2(240f, cao - 4f), 19f, xongDong ? TcUi.XANH : (canLoai > 0 && duLoai < canLoai ? GiaoDienChung.VANG : TcUi.MO), TextAlignmentOptions.Center, true);
        }

        // Chạm vào một dòng sẽ liệt kê những món dòng đó nhận.
        float yDong = dauTien - soDong * buoc - 18f;
        string phu = L.T("Chạm vào một dòng để xem nó nhận những món nào, còn thiếu loại nào.");
        if (tgChonDong >= 0 && tgChonDong < soDong && cfg.dong[tgChonDong] != null)
        {
            var dong = cfg.dong[tgChonDong];
            var danh = NhiemVuThuGom.MonCua(dong.mon);
            var da2 = xongXuoi ? null : LoaiThuGom(td, tgChonDong);
            int canLoai = NhiemVuThuGom.CanLoai(dong);
            var ten2 = new List<string>();
            // `da2` is null for a finished quest, so `conThieu` is false and the full item list is
            // shown.
            bool conThieu = canLoai > 0 && da2 != null && da2.Count < canLoai;
            foreach (var m in danh) if (!conThieu || !da2.Contains(m.itemName)) ten2.Add(L.T(m.itemName));
            int gioiHan = 14;
            // The list is capped at 14 names. A row accepting 20 items shows 14 and then "(+6)".
            string chu = string.Join(", ", ten2.Count > gioiHan ? ten2.GetRange(0, gioiHan) : ten2) + (ten2.Count > gioiHan ? L.F(" … (+{0})", ten2.Count - gioiHan) : "");
            phu = danh.Count <= 1 ? L.F("Nhận: {0}.", chu)
                : conThieu ? L.F("Còn thiếu {0} loại nữa. Chưa nộp: {1}.", canLoai - da2.Count, chu)
                : L.F("Nhận {0} loại: {1}.", danh.Count, chu);
        }
        var cdPhu = GiaoDienChung.Chu(p, "Phu", phu, new Vector2(0f, yDong), new Vector2(1040f, 46f), 17f, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        cdPhu.enableAutoSizing = true; cdPhu.fontSizeMin = 11f; cdPhu.fontSizeMax = 17f;

        if (dangGui)
        {
            // `conlai` floors at 0, and the button is disabled once today's cap is reached.
            int danhom = HomNayDaNop(td); int conlai = Mathf.Max(0, cfg.tranMoiNgay - danhom);
            GiaoDienChung.Chu(p, "HomNay", L.F("Hôm nay đã nộp {0} / {1} món · tổng {2}%", danhom.ToString("N0"), cfg.tranMoiNgay.ToString("N0"), PhanTramThuGom(td, cfg)), new Vector2(-220f, -318f), new Vector2(600f, 40f), 21f, conlai > 0 ? GiaoDienChung.KEM : GiaoDienChung.VANG, TextAlignmentOptions.Left, true);
            TextMeshProUGUI chu;
            var nut = GiaoDienChung.NutVang(p, "Nop", conlai > 0 ? L.T("Nộp hàng trong ba lô") : L.T("Mai nộp tiếp"),
                new Vector2(330f, -318f), new Vector2(360f, 58f), 22f, out chu);
            chu.enableAutoSizing = true; chu.fontSizeMin = 13f; chu.fontSizeMax = 22f;
            nut.interactable = conlai > 0;
            nut.onClick.AddListener(() =>
            {
                // Clicks within 2.2 s of the last send are dropped, using unscaled time.
                if (Time.unscaledTime < tgHenNop || PlayerStats.Instance == null) return;
                tgHenNop = Time.unscaledTime + 2.2f;
                PlayerStats.Instance.CmdNvThuGomNop();
            });
        }
        else if (langHien && td.buoc == 2)
            GiaoDienChung.Chu(p, "HomNay", L.F("Đủ hàng! Về gặp {0} để giao.", L.T(truyen.tenNguoiGiao)), new Vector2(0f, -318f), new Vector2(1000f, 44f), 24f, TcUi.XANH, TextAlignmentOptions.Center, true);
    }

    /// <summary>
    /// `lyDo` 1–3 each show a rejection notice. Any other value falls through to the accepted-items
    /// summary.
    /// </summary>
    private void KhiCoKetQuaThuGom(int lyDo, string[] ten, int[] so)
    {
        var cfg = TD != null ? CfgThuGom(TD.nv) : null;
        switch (lyDo)
        {
            case 1:
                GameNotice.Show(L.F("Hôm nay đã nộp đủ {0} món rồi, mai quay lại nộp tiếp nhé!", cfg != null ? cfg.tranMoiNgay.ToString("N0") : "?"), GameNotice.Kind.Warn);
                return;
            case 2:
                GameNotice.Show(L.T("Ba lô không có món nào nhiệm vụ này cần (đồ trong rương không tính)."), GameNotice.Kind.Warn);
                return;
            case 3:
                GameNotice.Show(L.T("Những món trong ba lô đã nộp đủ số rồi, cần thêm món khác."), GameNotice.Kind.Warn);
                return;
        }
        if (ten == null || so == null) return;
        int tong = 0;
        var loai = new List<string>();
        // Stops at the shorter array. All counts are summed, but only the first 6 names are
        // listed; 8 kinds show 6 plus "(+2 loại)".
        for (int i = 0; i < ten.Length && i < so.Length; i++)
        {
            tong += so[i];
            if (loai.Count < 6) loai.Add(string.Format("{0} ×{1:N0}", L.T(ten[i]), so[i]));
        }
        string them = ten.Length > 6 ? L.F(" … (+{0} loại)", ten.Length - 6) : "";
        GameNotice.Show(L.F("Đã nộp {0} món: {1}", tong.ToString("N0"), string.Join(", ", loai) + them), GameNotice.Kind.Good);
    }

    /// <summary>
    /// Static entry point that goes through the static `may` instance and warns if it has not been
    /// set.
    /// </summary>
    public static void MoAdminGoKet()
    {
        if (may != null) may.MoBangAdminNv();
        else GameNotice.Show("Bảng nhiệm vụ chưa sẵn sàng, thử lại sau.", GameNotice.Kind.Warn);
    }

    /// <summary>
    /// The existing panel is closed first so repeated opens do not stack copies. The name field is
    /// refilled from `tenAdminNv`.
    /// </summary>
    private void MoBangAdminNv()
    {
        DongBangAdminNv();
        // Không cứ phải chủ máy đang online: kẹt được là lúc người ta offline, chờ vào game chỉnh thì đã muộn.
        var khung = GiaoDienChung.DungBang(transform, "BangAdminNhiemVu", L.T("Admin · Gỡ kẹt nhiệm vụ"), new Vector2(1000f, 620f), 3160, DongBangAdminNv, out bangAdminNv);
        var huong = GiaoDienChung.Chu(khung, "HuongDan", "Gõ TÊN NHÂN VẬT (hoặc tên tài khoản) của người bị kẹt — để trống là chính mình. Người đó online hay offline đều sửa được.\n• Cho qua: sang nhiệm vụ sau, KHÔNG quà.  • Hoàn thành: sang nhiệm vụ sau CÓ quà (chỉ khi người đó đang online).\n• Đưa về NV số: về nhiệm vụ đó, trạng thái chưa nhận (đề mới bốc khi nhận). Nút sửa phải bấm 2 lần.", new Vector2(0f, 190f), new Vector2(920f, 120f), 19f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false); huong.enableAutoSizing = true; huong.fontSizeMin = 12f; huong.fontSizeMax = 19f;
        GiaoDienChung.Chu(khung, "NhanTen", "Tên:", new Vector2(-400f, 85f), new Vector2(120f, 56f), 24f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        oTenAdminNv = TcUi.ONhap(khung, "OTen", new Vector2(60, 85), new Vector2(780f, 60f), "Tên nhân vật hoặc tài khoản", 24f, 40);
        oTenAdminNv.text = tenAdminNv;

        // Buttons pass action codes 0–3; the last argument is false only for the view action 0.
        NutAdminNv(khung, "Xem", "Xem đang ở NV nào", new Vector2(-300, -10), 0, false);
        NutAdminNv(khung, "ChoQua", "Cho qua (không quà)", new Vector2(0, -10), 1, true);
        NutAdminNv(khung, "HoanThanh", "Hoàn thành (có quà)", new Vector2(300, -10), 2, true);

        GiaoDienChung.Chu(khung, "NhanSo", "Đưa về NV số:", new Vector2(-330f, -110f), new Vector2(260f, 56f), 24f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        // Limited to 3 characters and integer entry; the placeholder range is built from 50.
        oSoAdminNv = TcUi.ONhap(khung, "OSo", new Vector2(-90, -110), new Vector2(160f, 60f), "1–" + 50, 24f, 3);
        oSoAdminNv.contentType = TMP_InputField.ContentType.IntegerNumber;
        NutAdminNv(khung, "Nhay", "Đưa về", new Vector2(200, -110), 3, true);

        GiaoDienChung.Chu(khung, "KetQua", "Kết quả hiện ở dòng thông báo.", new Vector2(0f, -210f), new Vector2(900f, 40f), 18f, TcUi.MO, TextAlignmentOptions.Center, false);
    }
}
