/*
 * Runs the dialogue and panel screens for several village quests: a chest-packing puzzle, gifting
 * each villager their favourite dish, a counting survey, and returning lost items. In the chest
 * puzzle, ruongDat holds three ints per piece (rotation, origin x, origin y; a negative x means
 * the piece is still in the tray), ruongXoay holds each tray piece's pending rotation, and
 * ruongChon is the held piece or -1. The click handlers change that state and then call
 * MoBangRuong, which destroys and rebuilds the whole panel. Requests to the server set choKetQua
 * to block input. Results come back through KhiCoKetQuaRuong, KhiCoKetQuaTang and KhiCoKetQuaDem,
 * which clear the flag and redraw.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Closes the dialogue, the quest board and any earlier chest panel, then rebuilds the panel
    /// from the current state. It draws nothing unless the progress is at quest 27, step 1, with
    /// valid chest data.
    /// </summary>
    private void MoBangRuong()
    {
        DongHoiThoai();
        DongBang();
        DongBangRuong();
        NvChinhTienDo td = TD;
        if (td == null || td.nv != 27 || td.buoc != 1 || !NhiemVu27DuLieu.HopLe(td.xhRong, td.xhCao, td.xhManh))
            return;
        List<List<(int x, int y)>> danhSach = NhiemVu27DuLieu.Tach(td.xhManh);
        List<string> ten = NhiemVu27DuLieu.DatTen(danhSach);
        // The key joins the width, height and piece data, for example "4x3:" plus the joined
        // pieces. When the puzzle changes, or the piece count no longer matches, DatLaiRuong
        // resets the placement state so no old positions carry over.
        string khoa = td.xhRong + "x" + td.xhCao + ":" + string.Join(",", td.xhManh);
        if (khoa != ruongKhoa || ruongXoay.Length != danhSach.Count)
        {
            ruongKhoa = khoa;
            DatLaiRuong(danhSach.Count);
            ruongKq = "";
        }
        int rong = td.xhRong, cao = td.xhCao;
        // Occupancy grid indexed y*rong+x: -1 means empty, otherwise it holds the index of the
        // piece covering the cell. It is used only to colour cells, and cells outside the chest
        // are skipped instead of failing.
        int[] luoi = new int[rong * cao];
        for (int i = 0; i < luoi.Length; i++) luoi[i] = -1;
        int daXep = 0;
        for (int i = 0; i < danhSach.Count; i++)
        {
            // A piece with a negative origin x is still in the tray, so it adds nothing to the
            // grid or the placed count.
            if (ruongDat[i * 3 + 1] < 0) continue;
            daXep++;
            foreach (var (dx, dy) in NhiemVu27DuLieu.Xoay(danhSach[i], ruongDat[i * 3]))
            {
                int x = ruongDat[i * 3 + 1] + dx, y = ruongDat[i * 3 + 2] + dy;
                if (x >= 0 && y >= 0 && x < rong && y < cao) luoi[y * rong + x] = i;
            }
        }

        RectTransform goc = GiaoDienChung.DungBang(transform, "BangXepRuong", L.T("Xếp Hàng Vào Rương"), new Vector2(1600f, 980f), 3150, DongBangRuong, out bangRuong);
        GiaoDienChung.Chu(goc, "Dem", L.F("Đã xếp {0}/{1} món", daXep, danhSach.Count),
            new Vector2(-480f, 410f), new Vector2(560f, 44f), 26f, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(goc, "Co", L.F("Rương {0}×{1} ô", rong, cao),
            new Vector2(480f, 410f), new Vector2(560f, 44f), 22f, TcUi.MO, TMPro.TextAlignmentOptions.Right, false);
        TMPro.TextMeshProUGUI goi = GiaoDienChung.Chu(goc, "HuongDan", L.T("Chạm món bên phải để cầm, chạm lần nữa để xoay. Rồi chạm một ô trong rương: CHẤM ĐỎ của món sẽ rơi vào đúng ô đó. Chạm món đã nằm trong rương để nhấc ra."),
            new Vector2(0f, 352f), new Vector2(1480f, 56f), 20f, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center, false);
        goi.enableAutoSizing = true;
        goi.fontSizeMin = 13f;
        goi.fontSizeMax = 20f;

        // Rương: một bảng ô vuông, ô đã có món tô theo màu của món đó.
        float kich = Mathf.Min(88f, Mathf.Min(600f / rong, 560f / cao));
        Vector2 tamRuong = new Vector2(-370f, -10f);
        GiaoDienChung.Anh(goc, "VoRuong", tamRuong, new Vector2(rong * kich + 28f, cao * kich + 28f), null,
            new Color(0.45f, 0.29f, 0.15f, 1f), false);
        for (int hang = 0; hang < cao; hang++)
            for (int cot = 0; cot < rong; cot++)
            {
                // The loop counters are copied because the click lambda would otherwise capture
                // the shared loop variables and every cell would report the last value.
                int x = cot, y = hang;
                int o = luoi[hang * rong + cot];
                // Cells are centred on tamRuong and rows are flipped, because grid y grows
                // downward while UI y grows upward. For example, with rong=4, column 0 sits 1.5
                // cells left of centre.
                Vector2 viTri = tamRuong + new Vector2((cot - (rong - 1) / 2f) * kich,
                    ((cao - 1) / 2f - hang) * kich);
                Image ngan = GiaoDienChung.Anh(goc, "O" + cot + "_" + hang, viTri, new Vector2(kich - 4f, kich - 4f),
                    null, o >= 0 ? MauManh(o) : new Color(0.16f, 0.12f, 0.09f, 1f), false);
                ngan.raycastTarget = true;
                ngan.gameObject.AddComponent<Button>().onClick.AddListener(() => ChamORuong(x, y));
            }
        for (int i = 0; i < danhSach.Count; i++)
        {
            if (ruongDat[i * 3 + 1] < 0) continue;
            // Each placed piece's name label sits on the cell holding its red dot, which is the
            // anchor returned by Cham for its placed rotation.
            var (dx, dy) = NhiemVu27DuLieu.Cham(NhiemVu27DuLieu.Xoay(danhSach[i], ruongDat[i * 3]));
            int x = ruongDat[i * 3 + 1] + dx, y = ruongDat[i * 3 + 2] + dy;
            Vector2 viTri = tamRuong + new Vector2((x - (rong - 1) / 2f) * kich, ((cao - 1) / 2f - y) * kich);
            TMPro.TextMeshProUGUI nhanKho = GiaoDienChung.Chu(goc, "TenDat" + i, L.T(ten[i]), viTri,
                new Vector2(kich * 1.6f, kich * 0.5f), 16f, GiaoDienChung.NAU, TMPro.TextAlignmentOptions.Center, true);
            nhanKho.enableAutoSizing = true;
            nhanKho.fontSizeMin = 10f;
            nhanKho.fontSizeMax = 16f;
        }

        // Khay bên phải: những món chưa đặt, mỗi cái một ô để chạm cầm lên rồi xoay.
        int soKhay = 0;
        for (int i = 0; i < danhSach.Count; i++)
        {
            if (ruongDat[i * 3 + 1] >= 0) continue;
            // id is a per-iteration copy so each tray button's lambda keeps its own piece index.
            int id = i;
            // Tray slots are laid out three per row, 220 apart, with rows 185 apart. For example,
            // the fifth slot (soKhay=4) is column 1, row 1, at (445, 70).
            Vector2 viTri = new Vector2(225f + (soKhay % 3) * 220f, 255f - (soKhay / 3) * 185f);
            bool dangCam = i == ruongChon;
            Image khay = GiaoDienChung.Anh(goc, "Khay" + i, viTri, new Vector2(208f, 172f), null,
                dangCam ? new Color(1f, 0.85f, 0.35f, 0.45f) : new Color(1f, 1f, 1f, 0.08f), false);
            khay.raycastTarget = true;
            khay.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                // The first tap on a tray piece picks it up; a tap on the piece already held turns
                // it a quarter step, with rotation kept in 0..3.
                if (ruongChon == id) { ruongXoay[id] = (ruongXoay[id] + 1) % 4; HopNhac.ChoiNot(2); }
                else { ruongChon = id; HopNhac.ChoiNot(4); }
                ruongKq = "";
                MoBangRuong();
            });
            // Vẽ mẩu đã xoay ngay trong khay.
            List<(int x, int y)> hinhXoay = NhiemVu27DuLieu.Xoay(danhSach[i], ruongXoay[i]);
            (int x, int y) cham = NhiemVu27DuLieu.Cham(hinhXoay);
            int rongMau = 0, caoMau = 0;
            // The tray preview's bounding box is the largest x+1 and y+1 of the rotated shape.
            // This is only correct if Xoay returns non-negative offsets.
            foreach (var (px, py) in hinhXoay) { if (px + 1 > rongMau) rongMau = px + 1; if (py + 1 > caoMau) caoMau = py + 1; }
            float kichKhay = Mathf.Min(30f, Mathf.Min(180f / rongMau, 120f / caoMau));
            foreach (var (x, y) in hinhXoay)
            {
                Vector2 toaDo = new Vector2((x - (rongMau - 1) / 2f) * kichKhay, 12f + ((caoMau - 1) / 2f - y) * kichKhay);
                Image o = GiaoDienChung.Anh(khay.transform, "C" + x + "_" + y, toaDo, new Vector2(kichKhay - 2f, kichKhay - 2f),
                    null, MauManh(i), false);
                // The red dot marks the anchor cell, which is the cell that lands on the tapped
                // chest cell when the piece is dropped.
                if (x == cham.x && y == cham.y)
                    GiaoDienChung.Anh(o.transform, "Cham", Vector2.zero, new Vector2(kichKhay * 0.4f, kichKhay * 0.4f),
                        HinhTron(), new Color(0.85f, 0.10f, 0.10f, 1f), false);
            }
            GiaoDienChung.Chu(khay.transform, "Ten", L.T(ten[i]), new Vector2(0f, -70f), new Vector2(200f, 28f),
                18f, dangCam ? GiaoDienChung.VANG : GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center, true);
            soKhay++;
        }
        if (soKhay == 0)
            GiaoDienChung.Chu(goc, "Het", L.T("Đã đặt hết các món!"), new Vector2(445f, 160f),
                new Vector2(600f, 40f), 24f, GiaoDienChung.VANG, TMPro.TextAlignmentOptions.Center, true);

        UnityEngine.UI.Button n = GiaoDienChung.NutVang(goc, "Xoay", L.T("Xoay món đang cầm"), new Vector2(445f, -430f),
            new Vector2(380f, 64f), 24f, out _);
        // Rotating is only possible while a held piece is still in the tray. The click handler
        // checks the same condition again because the panel may be stale.
        n.interactable = ruongChon >= 0 && ruongDat[ruongChon * 3 + 1] < 0;
        n.onClick.AddListener(() => { if (ruongChon < 0 || ruongDat[ruongChon * 3 + 1] >= 0) return; ruongXoay[ruongChon] = (ruongXoay[ruongChon] + 1) % 4; HopNhac.ChoiNot(2); MoBangRuong(); });
        // "Remove all" saves the rotation array, resets placements through DatLaiRuong, then
        // restores the saved array, so pieces return to the tray with the rotation they had. It is
        // ignored while a result is pending.
        GiaoDienChung.NutVang(goc, "BoHet", L.T("Bỏ hết ra"), new Vector2(-370f, -430f), new Vector2(300f, 64f), 24f, out _)
            .onClick.AddListener(() => { if (choKetQua) return; int n2 = ruongXoay.Length; int[] gio = ruongXoay; DatLaiRuong(n2); ruongXoay = gio; ruongKq = ""; MoBangRuong(); });
        GiaoDienChung.Chu(goc, "Kq", ruongKq, new Vector2(0f, -380f), new Vector2(1400f, 36f), 22f, TcUi.RUBY, TMPro.TextAlignmentOptions.Center, true);
    }

    /// <summary>Chạm trúng món đã đặt thì nhấc ra; chạm ô trống thì thả món đang cầm vào, chấm đỏ
    /// của món nằm tại ô vừa chạm.</summary>
    private void ChamORuong(int x, int y)
    {
        // A tap on any cell of a placed piece lifts that piece. Its placed rotation is copied back
        // into ruongXoay and it becomes the held piece, so it can be dropped again unchanged.
        NvChinhTienDo td = TD;
        if (td == null || choKetQua) return;
        List<List<(int x, int y)>> danhSach = NhiemVu27DuLieu.Tach(td.xhManh);
        int rong = td.xhRong, cao = td.xhCao;
        // Taps are ignored if the placement state no longer matches the piece count, for example
        // when it has not yet been reset for a new puzzle.
        if (ruongDat.Length != danhSach.Count * 3) return;
        for (int i = 0; i < danhSach.Count; i++)
        {
            if (ruongDat[i * 3 + 1] < 0) continue;
            foreach (var (dx, dy) in NhiemVu27DuLieu.Xoay(danhSach[i], ruongDat[i * 3]))
                if (ruongDat[i * 3 + 1] + dx == x && ruongDat[i * 3 + 2] + dy == y)
                {
                    ruongXoay[i] = ruongDat[i * 3];
                    ruongDat[i * 3 + 1] = -1; ruongDat[i * 3 + 2] = -1;
                    ruongChon = i;
                    ruongKq = "";
                    HopNhac.ChoiNot(1);
                    MoBangRuong();
                    return;
                }
        }
        // A tap on an empty cell does something only when a tray piece is held; otherwise a hint
        // is shown.
        if (ruongChon < 0 || ruongDat[ruongChon * 3 + 1] >= 0)
        {
            ruongKq = L.T("Chạm một món bên phải để cầm lên trước đã.");
            MoBangRuong();
            return;
        }
        // The origin is the tapped cell minus the anchor offset. For example, a tap on (3,2) with
        // the anchor at (1,0) puts the origin at (2,2).
        var (ax, ay) = NhiemVu27DuLieu.Cham(NhiemVu27DuLieu.Xoay(danhSach[ruongChon], ruongXoay[ruongChon]));
        int gocX = x - ax, gocY = y - ay;
        // The drop is tried on a copy, and ruongDat is replaced only if every piece still fits, so
        // a failed drop leaves the state unchanged.
        int[] thu = (int[])ruongDat.Clone();
        thu[ruongChon * 3] = ruongXoay[ruongChon];
        thu[ruongChon * 3 + 1] = gocX;
        thu[ruongChon * 3 + 2] = gocY;
        if (!VuaRuong(rong, cao, danhSach, thu))
        {
            ruongKq = L.T("Món này không vừa chỗ đó!");
            HopNhac.ChoiNot(0);
            MoBangRuong();
            return;
        }
        ruongDat = thu;
        HopNhac.ChoiKeng(1);
        ruongKq = "";
        int vua = ruongChon;
        ruongChon = -1;
        // After a drop, the next unplaced piece is picked in cyclic order starting after the one
        // just placed. For example, with 4 pieces and piece 2 just placed, the order is 3, 0, 1,
        // then 2.
        for (int i = 1; i <= danhSach.Count; i++)
        {
            int id = (vua + i) % danhSach.Count;
            if (ruongDat[id * 3 + 1] >= 0) continue;
            ruongChon = id;
            break;
        }
        // When no tray piece is left, the layout is sent to the server and input is locked until
        // KhiCoKetQuaRuong arrives.
        if (ruongChon < 0)
        {
            choKetQua = true;
            ruongKq = "...";
            PlayerStats.Instance?.CmdNvXepRuong((int[])ruongDat.Clone());
            StartCoroutine(MoKhoaLenDay());
        }
        MoBangRuong();
    }

    /// <summary>
    /// Marks every covered cell of each placed piece (R is the width, C the height). It returns
    /// false as soon as any cell lies outside the chest or overlaps an earlier piece. A piece is
    /// skipped only when both its x and y are negative.
    /// </summary>
    private static bool VuaRuong(int R, int C, List<List<(int x, int y)>> ds, int[] dat)
    {
        bool[] phu = new bool[R * C];
        for (int i = 0; i < ds.Count; i++)
        {
            if (dat[i * 3 + 1] < 0 && dat[i * 3 + 2] < 0) continue;
            foreach (var (dx, dy) in NhiemVu27DuLieu.Xoay(ds[i], dat[i * 3]))
            {
                int x = dat[i * 3 + 1] + dx, y = dat[i * 3 + 2] + dy;
                if (x < 0 || y < 0 || x >= R || y >= C || phu[y * R + x]) return false;
                phu[y * R + x] = true;
            }
        }
        return true;
    }

    private void DongBangRuong()
    {
        if (bangRuong != null) Destroy(bangRuong);
        bangRuong = null;
    }

    /// <summary>
    /// On success, clearing ruongKhoa forces a fresh reset the next time the puzzle opens; the NPC
    /// dialogue then continues with the quest-27 completion flag set. On failure, the message is
    /// redrawn only if the panel is still open.
    /// </summary>
    private void KhiCoKetQuaRuong(bool dung)
    {
        choKetQua = false;
        if (dung)
        {
            DongBangRuong();
            ruongKhoa = "";
            ruongKq = "";
            vuaXongNv27 = true;
            trang = 0;
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f, null, null, 0);
            MoHoiThoai("NPC_EquipmentShop");
            return;
        }
        HopNhac.ChoiLacTong();
        ruongKq = L.T("Thợ lắc đầu: rương chưa kín. Xếp lại thử nhé!");
        if (bangRuong != null) MoBangRuong();
    }

    private void VeBep29(NvChinhTienDo td)
    {
        // Any progress that is not quest 29 is drawn with the finished-quest branch, as step 3.
        int buoc = td.nv == 29 ? td.buoc : 3;
        if (buoc == 0)
        { TrangNhieu(NhiemVu29DuLieu.LOI_GIAO, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); }); return; }
        if (buoc == 1)
        {
            int soDa = NhiemVu29DuLieu.SoDaTang(td.tmTang), tong = NhiemVu29DuLieu.MON.Length;
            string tinh = L.F("Đã tặng {0}/{1} người.", soDa, tong);
            // The chef is also one of the recipients. After his dish has been given, the progress
            // page is shown unless the gift to him has only just succeeded.
            if (td.tmTang.Contains("NPCSummerEventInteraction"))
            {
                if (tangKetQua != 1 || tangMa != "NPCSummerEventInteraction")
                { TrangChu(L.T("Đi hỏi mọi người món ruột đi, nấu đúng món rồi tặng tận tay. Quên ai thì mở nút Nhiệm Vụ mà xem.") + "\n\n" + tinh, null);
                    NutDuoi(L.T("Đóng"), DongHoiThoai); return; }
            }
            VeMonNguoi(td, NhiemVu29DuLieu.ChiSo("NPCSummerEventInteraction"), tinh);
            return;
        }
        else
        {
            if (tangKetQua == 1 && tangMa == "NPCSummerEventInteraction")
            {
                VeMonNguoi(td, NhiemVu29DuLieu.ChiSo("NPCSummerEventInteraction"), null);
                return;
            }
            if (vuaXongNv29)
            { TrangNhieu(NhiemVu29DuLieu.LOI_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv29 = false; DongHoiThoai(); }); return; }
            TrangChu(L.T("Cuốn sổ món ruột của làng ta để ngay trên bếp. Ai đọc cũng khen người nấu!"), null);
            NutDuoi(L.T("Đóng"), DongHoiThoai);
        }
    }

    private void VeMon29(NvChinhTienDo td)
    {
        // Maps the current dialogue code to a dish index; an unknown code gives a negative index,
        // and VeMonNguoi then closes the dialogue.
        VeMonNguoi(td, NhiemVu29DuLieu.ChiSo(maHoiThoai), null);
    }

    /// <summary>Một người trong làng: nếu chính người này vừa tặng đúng thì kể món ngon, còn lại là trang gợi ý món.</summary>
    private void VeMonNguoi(NvChinhTienDo td, int i, string themDong)
    {
        if (i < 0)
        {
            // Không phải người trong danh sách: tắt hội thoại thay vì vẽ rỗng.
            DongHoiThoai();
            return;
        }
        NhiemVu29DuLieu.Mon mon = NhiemVu29DuLieu.MON[i];
        // The success page appears only for the person whose gift was just confirmed as correct.
        // Closing it clears that result so the next visit shows the normal page.
        if (tangKetQua == 1 && tangMa == mon.ma)
        {
            ItemData item = NhiemVu29DuLieu.Item(i);
            if (item != null && item.icon != null)
                GiaoDienChung.Anh(ruotHoiThoai, "AnhMon", new Vector2(0f, 175f), new Vector2(110f, 110f), item.icon,
                    Color.white, false).preserveAspect = true;
            TMPro.TextMeshProUGUI loiThoai = GiaoDienChung.Chu(
                GiaoDienChung.Khung(ruotHoiThoai, "Loi", new Vector2(0f, -10f), new Vector2(760f, 230f)), "Chu",
                L.F("Đã tặng {0}!", L.T(NhiemVu29DuLieu.TenMon(i))) + "\n\n\"" + L.T(mon.camOn) + "\"",
                Vector2.zero, new Vector2(710f, 210f), 28f, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.TopLeft, false);
            loiThoai.enableAutoSizing = true;
            loiThoai.fontSizeMin = 18f;
            loiThoai.fontSizeMax = 28f;
            NutDuoi(L.T("Đóng"), () => { tangKetQua = 0; tangMa = null; DongHoiThoai(); });
            return;
        }

        // Outside quest 29 step 1, or once this person has received their dish, only the
        // remembered-taste line is shown.
        if (td.nv != 29 || td.buoc != 1 || td.tmTang.Contains(mon.ma))
        {
            TrangChu(L.T("Món bạn tặng ngon lắm, ta vẫn còn nhớ vị!"), null);
            NutDuoi(L.T("Đóng"), DongHoiThoai);
            return;
        }
        // HashSet.Add returns false for a code already present, so CmdNvNghe is sent at most once
        // per code while the set holds it, and not at all if progress already records it.
        if (!td.nghe.Contains(mon.ma) && daXinNgheNv29.Add(mon.ma))
            PlayerStats.Instance?.CmdNvNghe(mon.ma);
        string m = (tangKetQua == 2 && tangMa == mon.ma ? L.T("Ta xem hết ba lô của bạn rồi... Đây không phải món ta thích! Nghe ta tả lại cho kỹ nhé.")
            : L.T("Món ta thích ấy à...")) + "\n\n\"" + L.T(mon.goiY) + "\"";
        if (!string.IsNullOrEmpty(themDong)) m += "\n\n" + themDong;
        TrangChu(m, null);
        NutPhu(L.T("Đóng"), () => { tangKetQua = 0; tangMa = null; DongHoiThoai(); });
        // Giving a gift locks input, clears the last result, sends the dish code, and redraws
        // right away so the button reads "..." until the reply arrives.
        NutDuoi(choKetQua ? "..." : L.T("Tặng món"), () =>
        {
            if (choKetQua) return;
            choKetQua = true;
            tangKetQua = 0;
            tangMa = null;
            PlayerStats.Instance?.CmdNvTangMon(mon.ma);
            VeHoiThoai();
            StartCoroutine(MoKhoaLenDay());
        });
    }

    private void KhiCoKetQuaTang(string ma, bool co)
    {
        // The dialogue for that code is reopened if it is closed or showing someone else. The
        // stored result (1 correct, 2 wrong) is what VeMonNguoi reads when it redraws.
        if (hoiThoai == null || maHoiThoai != ma) MoHoiThoai(ma);
        choKetQua = false;
        tangMa = ma;
        tangKetQua = co ? 1 : 2;
        if (co)
        {
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f, null, null, 0);
            // The count subtracts this gift as well. For example, with 6 dishes and 4 recorded as
            // given, it shows 1 person left; at zero or below, the all-done notice is shown.
            int con = NhiemVu29DuLieu.MON.Length - NhiemVu29DuLieu.SoDaTang(TD?.tmTang) - 1;
            GameNotice.Show(con <= 0 ? L.T("Đã tặng đủ món ruột cho cả làng! Ghé Bếp Trưởng Mùa Hè nghe lời cảm ơn.")
                : L.F("Tặng đúng món rồi! Còn {0} người nữa.", con), GameNotice.Kind.Good);
        }
        else HopNhac.ChoiLacTong();
        VeHoiThoai();
    }

    private void VeBauCu30(NvChinhTienDo td)
    {
        // Any progress that is not quest 30 is drawn as the finished step.
        int buoc = td.nv == 30 ? td.buoc : 3;
        if (buoc == 0)
        { TrangNhieu(NhiemVu30DuLieu.LOI_GIAO, L.T("Nhận phiếu"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); }); return; }
        if (buoc == 1)
        {
            TrangChu(L.T("Phiếu điều tra của bạn ở trong bảng Nhiệm Vụ đấy. Đếm kỹ nhé, con nào bay qua bay lại thì đứng yên mà đếm, đừng đếm trùng!")
                + "\n\n" + L.F("Đã đếm đúng {0}/{1} câu.", NhiemVu30DuLieu.SoDung(td.dtCau, td.dtDung), td.dtCau.Count), null);
            NutPhu(L.T("Đóng"), DongHoiThoai);
            // Closes the dialogue and opens the quest board on the survey tab (30).
            NutDuoi(L.T("Xem phiếu"), () => { DongHoiThoai(); bangChon = 30; MoBang(); });
        }
        else
        {
            if (vuaXongNv30)
            { TrangNhieu(NhiemVu30DuLieu.LOI_KET, L.T("Cảm ơn anh!"), () => { vuaXongNv30 = false; DongHoiThoai(); }); return; }
            TrangChu(L.T("Sổ dân số nộp lên rồi, trên khen làng mình đông vui nhất vùng. Cả bướm lẫn ốc!"), null);
            NutDuoi(L.T("Đóng"), DongHoiThoai);
        }
    }

    private void KhiCoKetQuaDem(int cau, bool dung)
    {
        choNopNv30 = false;
        if (dung)
        {
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f, null, null, 0);
            NvChinhTienDo td = TD;
            // With no progress data, con is 0, which selects the all-done message. Otherwise it
            // counts the remaining questions after this correct one.
            int con = td != null ? td.dtCau.Count - NhiemVu30DuLieu.SoDung(td.dtCau, td.dtDung) - 1 : 0;
            GameNotice.Show(con <= 0 ? L.T("Phiếu điều tra đủ cả rồi! Về Làng gặp Cán Bộ Bầu Cử nghe lời cảm ơn.")
                : L.F("Đếm đúng rồi! Còn {0} câu nữa.", con), GameNotice.Kind.Good);
        }
        else
        {
            HopNhac.ChoiLacTong();
            // The wrong-answer notice reads the lock time from the quest config, so the shown
            // number follows that setting.
            GameNotice.Show(L.F("Sai rồi! Câu này khoá {0} giây, đi đếm lại cho kỹ nhé.",
                NhiemVuChinhConfig.Lay().giayKhoaSaiNv30), GameNotice.Kind.Warn);
        }
    }

    private void VeDauTruong31(NvChinhTienDo td)
    {
        // Any progress that is not quest 31 is drawn as the finished step.
        int buoc = td.nv == 31 ? td.buoc : 3;
        if (buoc == 0)
        { TrangNhieu(NhiemVu31DuLieu.LOI_GIAO, L.T("Nhận túi đồ"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); }); return; }
        if (buoc == 1)
        {
            TrangChu(L.T("Túi đồ thất lạc ở trong bảng Nhiệm Vụ đấy. Nhìn dấu vết mà đoán, tới gặp người đó bấm \"Trả đồ\".")
                + "\n\n" + L.F("Đã trả {0}/{1} món.", NhiemVu31DuLieu.SoDaTra(td.dlTui, td.dlTra), td.dlTui.Count), null);
            NutPhu(L.T("Đóng"), DongHoiThoai);
            // Closes the dialogue and opens the quest board on the lost-items tab (31).
            NutDuoi(L.T("Xem túi đồ"), () => { DongHoiThoai(); bangChon = 31; MoBang(); });
        }
        else
        {
            if (vuaXongNv31)
            { TrangNhieu(NhiemVu31DuLieu.LOI_KET, L.T("Cảm ơn!"), () => { vuaXongNv31 = false; DongHoiThoai(); }); return; }
            TrangChu(L.T("Khán đài sạch bong rồi, khán giả ai cũng khen ban tổ chức chu đáo. Công của bạn đấy!"), null);
            NutDuoi(L.T("Đóng"), DongHoiThoai);
        }
    }
}
