/*
 * Builds the screens for two cases and the notebooks that go with them. For case 2, the player
 * picks one evidence item per witness into five time-ordered slots in `chonO`. Each change goes
 * through `ChonVat` or a slot tap, and each one redraws the whole panel through `VeBangDung`.
 * `Trinh` sends a copy of the slots via `PlayerStats`, and `KhiCoKetQuaTrinh` turns the returned
 * code into either closing the panel or showing a coloured hint. For case 7, the letter notebook
 * draws two 5×5 logic grids backed by a static 50-cell cache that `Luoi` loads from `PlayerPrefs`
 * and `LuuLuoi` writes back after every tap. `Dien` and `LuuDien` do the same for a 12-entry
 * telegraph state.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Puts the text in a framed box inside `ruotHoiThoai`; the page label is added only when
    /// `soTrang` is non-null.
    /// </summary>
    void TrangChu(string chu, string soTrang = null)
    {
        var l = GiaoDienChung.Chu(GiaoDienChung.Khung(ruotHoiThoai, "Loi", new Vector2(0, 50), new Vector2(760, 360)),
            "Chu", chu, Vector2.zero, new Vector2(710, 330), 30, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        // Auto-sizing lets long text shrink from 30 down to 20 before it overflows the 710×330
        // area.
        l.enableAutoSizing = true; l.fontSizeMin = 20; l.fontSizeMax = 30;
        if (soTrang != null) GiaoDienChung.Chu(ruotHoiThoai, "Trang", soTrang, new Vector2(-300, -195), new Vector2(140, 40),
            24, TcUi.MO, TextAlignmentOptions.Left, false);
    }
    void NutDuoi(string chu, UnityEngine.Events.UnityAction khiBam)
    {
        // The main button sits at x=230 on the bottom row, and `NutPhu` sits to its left at x=-75,
        // with the same size.
        GiaoDienChung.NutVang(ruotHoiThoai, "Nut", chu, new Vector2(230, -195), new Vector2(290, 74), 28, out var nhan)
            .onClick.AddListener(khiBam);
    }
    void NutPhu(string chu, UnityEngine.Events.UnityAction khiBam)
    {
        GiaoDienChung.NutVang(ruotHoiThoai, "NutPhu", chu, new Vector2(-75, -195), new Vector2(290, 74), 26, out var nhan)
            .onClick.AddListener(khiBam);
    }
    // ============================================================== VỤ ÁN 2

    bool DuNamO()
    {
        // A slot counts as filled only when it holds a positive id, so 0 or a negative value means
        // empty.
        foreach (int c in chonO) if (c <= 0) return false;
        return true;
    }

    void MoBangDung()
    {
        // Closes the dialogue, the other panel and any earlier reconstruction panel first, so
        // `bangDung` never points at a stale object.
        DongHoiThoai(); DongBang(); DongBangDung();
        var v = GiaoDienChung.DungBang(transform, "BangDungVuAn", L.T("Dựng Lại Vụ Án"), new Vector2(1660, 930), THU_TU_HOI_THOAI,
            DongBangDung, out bangDung);
        ruotDung = GiaoDienChung.Hop(v, "Ruot", new Vector2(0, -25), new Vector2(1580, 800));
        // The message and pending flag are reset, but `chonO` is kept, so selections survive
        // closing and reopening.
        thongBaoDung = null; choTrinh = false; VeBangDung();
    }

    void DongBangDung()
    {
        if (bangDung != null) Destroy(bangDung);
        // Nulling `ruotDung` makes `VeBangDung` return early, so a late server result does not
        // draw into a destroyed panel.
        bangDung = null; ruotDung = null; nutTrinh = null;
    }

    void VeBangDung()
    {
        if (ruotDung == null) return;
        // A full rebuild: every existing child is destroyed, and all slots, cards and buttons are
        // created again from current state.
        for (int k = ruotDung.childCount - 1; k >= 0; k--) Destroy(ruotDung.GetChild(k).gameObject);

        GiaoDienChung.Chu(ruotDung, "HuongDan", L.T("Xếp 5 vật chứng từ chuyện xảy ra SỚM NHẤT tới MUỘN NHẤT · mỗi nhân chứng đúng 1 món · chạm ô trên để bỏ ra"),
            new Vector2(0, 360), new Vector2(1560, 40), 23, TcUi.MO, TextAlignmentOptions.Center, false);

        string[] nhanO = { L.T("1 · sớm nhất"), "2", "3", "4", L.T("5 · muộn nhất") };
        for (int o = 0; o < 5; o++)
        {
            // Copies the loop index because a C# `for` variable is shared across iterations; a
            // lambda capturing `o` would see 5.
            int s = o;
            // Slots sit at x = -620 + o·310, which gives -620, -310, 0, 310 and 620, centred on
            // the panel; filled slots use the `TD` colour and empty ones `VANG`.
            var ngan = GiaoDienChung.Anh(ruotDung, "O" + o, new Vector2(-620 + o * 310, 225), new Vector2(290, 190),
                TcUi.The, chonO[o] > 0 ? GiaoDienChung.TD : GiaoDienChung.VANG, true);
            var tam = (RectTransform)GiaoDienChung.Anh(ngan.transform, "Long", Vector2.zero, new Vector2(282, 182), TcUi.The, GiaoDienChung.LONG, true).transform;
            GiaoDienChung.Chu(tam, "Nhan", nhanO[o], new Vector2(0, 70), new Vector2(260, 34), 21, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            if (chonO[o] > 0)
            {
                GiaoDienChung.Anh(tam, "Anh", new Vector2(0, 4), new Vector2(96, 96),
                    NhiemVu2DuLieu.Anh(chonO[o]), Color.white, false).preserveAspect = true;
                GiaoDienChung.Chu(tam, "Ten", L.T(NhiemVu2DuLieu.TimVat(chonO[o])?.ten ?? ""), new Vector2(0, -68), new Vector2(270, 36),
                    21, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
                ngan.raycastTarget = true;
                // Only filled slots get a button; tapping one empties it, clears the message and
                // redraws.
                ngan.gameObject.AddComponent<Button>().onClick.AddListener(() => { chonO[s] = 0; thongBaoDung = null; VeBangDung(); });
            }
            else GiaoDienChung.Chu(tam, "Trong", L.T("trống"), new Vector2(0, -10), new Vector2(260, 40), 22, TcUi.MO, TextAlignmentOptions.Center, false);
        }

        for (int n = 0; n < NhiemVu2DuLieu.NHAN_CHUNG.Length; n++)
        {
            var nc = NhiemVu2DuLieu.NHAN_CHUNG[n];
            // Witness rows step down by 82 units: row 0 is at y=60, row 1 at -22, row 2 at -104.
            float y = 60 - n * 82;
            GiaoDienChung.Chu(ruotDung, "NC" + n, L.T(nc.ten), new Vector2(-640, y), new Vector2(290, 70),
                23, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
            for (int k = 0; k < nc.vat.Length; k++)
            {
                int ma = nc.vat[k];
                // Marks cards whose item is already placed in any slot, so they are tinted like
                // filled slots.
                bool daChon = Array.IndexOf(chonO, ma) >= 0;
                // Card x = -280 + k·395 + 90, so items k=0, 1 and 2 land at -190, 205 and 600.
                var o = TheVat(ruotDung, ma, new Vector2(-280 + k * 395 + 90, y), new Vector2(380, 72), 21, 0);
                // The parent of the returned transform is looked up for an `Image`; when it has
                // none, the card gets no tint and no button.
                var ngan = o.parent.GetComponent<Image>();
                if (ngan != null)
                {
                    ngan.color = daChon ? GiaoDienChung.TD : GiaoDienChung.VANG;
                    ngan.raycastTarget = true;
                    ngan.gameObject.AddComponent<Button>().onClick.AddListener(() => ChonVat(ma));
                }
            }
        }

        if (!string.IsNullOrEmpty(thongBaoDung))
            GiaoDienChung.Chu(ruotDung, "ThongBao", thongBaoDung, new Vector2(-300, -355), new Vector2(940, 70),
                24, mauThongBao, TextAlignmentOptions.Left, true);

        GiaoDienChung.NutVang(ruotDung, "NutSo", L.T("Sổ Vật Chứng"), new Vector2(370, -355), new Vector2(270, 70), 25, out var nhanSo)
            .onClick.AddListener(MoSo);
        nutTrinh = GiaoDienChung.NutVang(ruotDung, "NutTrinh", choTrinh ? L.T("Đang xem...") : L.T("Trình Trưởng Làng"), new Vector2(650, -355), new Vector2(270, 70), 25, out var nhanTrinh);
        // This is evaluated only when the panel is drawn, so the button reflects the cooldown as
        // of the last redraw. `unscaledTime` keeps the cooldown independent of `Time.timeScale`.
        nutTrinh.interactable = DuNamO() && !choTrinh && Time.unscaledTime >= henTrinh;
        nutTrinh.onClick.AddListener(Trinh);
    }

    void ChonVat(int ma)
    {
        // Enforces one item per witness by reusing the slot that already holds an item from the
        // same witness. Otherwise the first empty slot is used. Example: if slot 0 holds item a
        // and b belongs to a's witness, choosing b replaces a in slot 0, and choosing a again
        // empties slot 0.
        int loai = NhiemVu2DuLieu.NhanChungCuaVat(ma);
        int o = -1;
        for (int k = 0; k < 5; k++) if (chonO[k] > 0 && NhiemVu2DuLieu.NhanChungCuaVat(chonO[k]) == loai) { o = k; break; }
        if (o < 0) for (int k = 0; k < 5; k++) if (chonO[k] <= 0) { o = k; break; }
        if (o < 0)
        {
            // All five slots are full and this witness is not among them, so nothing changes and
            // only a hint is shown.
            thongBaoDung = L.T("Đủ 5 ô rồi. Chạm một ô phía trên để bỏ ra trước."); mauThongBao = TcUi.MO; VeBangDung(); return;
        }
        // Choosing the item already in the target slot toggles it out.
        chonO[o] = chonO[o] == ma ? 0 : ma;
        thongBaoDung = null; VeBangDung();
    }

    void Trinh()
    {
        if (!DuNamO() || choTrinh || Time.unscaledTime < henTrinh) return;   // không spam — chặn bấm liên tục
        choTrinh = true;
        thongBaoDung = L.T("Trưởng Làng đang xem xét...");
        mauThongBao = TcUi.MO;
        // Sends a clone, so slot edits made after submission cannot change the array passed to the
        // command.
        PlayerStats.Instance?.CmdNvTrinh((int[])chonO.Clone());
        VeBangDung();
    }

    /// <summary>
    /// Result codes: 0 means success, 2 means correct items in the wrong order, 1 means an
    /// unrelated item was included, and any other value gets the generic rule reminder. The
    /// cooldown starts whatever the result.
    /// </summary>
    void KhiCoKetQuaTrinh(int kq)
    {
        choTrinh = false;
        henTrinh = Time.unscaledTime + NhiemVuChinhConfig.Lay().giayChoTrinhLai;   // cooldown trên nút
        if (kq == 0)
        {
            // The case-2 panels are closed before the mayor dialogue opens, so they do not stay on
            // screen behind it.
            DongBangDung();
            DongSo();
            vuaXongNv2 = true;
            for (int k = 0; k < 5; k++) chonO[k] = 0;   // chơi lại có bảng sạch
            MoHoiThoai("NPCMayorInteraction");
            return;
        }
        thongBaoDung = kq == 2 ? L.T("Đủ món rồi, nhưng chuyện không xảy ra theo thứ tự đó. Để ý giờ giấc trong lời kể.")
                     : kq == 1 ? L.T("Có món chẳng liên quan gì tới kẻ trộm cả. Đọc lại lời kể xem ai nói thật, ai bị đồn oan.")
                     : L.T("Mỗi nhân chứng đúng 1 món, đủ 5 món nhé.");
        mauThongBao = TcUi.RUBY;
        // Redraws only if the panel is still open, which shows the hint and the re-evaluated
        // submit button.
        if (bangDung != null) VeBangDung();
    }

    // ---------------- SỔ VẬT CHỨNG (mở được suốt vụ án) ----------------

    void MoSo()
    {
        DongSo();
        var v = GiaoDienChung.DungBang(transform, "SoVatChung", L.T("Sổ Vật Chứng"), new Vector2(1400, 900), THU_TU_SO, DongSo, out soGo);
        // The panel shell is still shown when `goi` is null, just without content.
        if (goi == null) return;
        // Once case 2 is finished, every witness counts as heard, whatever the `nghe` list holds.
        bool daXong = TinhTrang(2) == NpcQuestIcon.DA_XONG;
        var cuon = TcUi.Cuon(GiaoDienChung.Khung(v, "Nen", new Vector2(0, -40), new Vector2(1300, 720)), "Cuon",
            Vector2.zero, new Vector2(1280, 700), 6, out var cuonCo);
        foreach (var nc in NhiemVu2DuLieu.NHAN_CHUNG)
        {
            bool nghe = daXong || goi.td.nghe.Contains(nc.ma);
            var hang = TcUi.Hang(cuon, "Ten", 44f);
            TcUi.ChuHang(hang, L.T(nc.ten) + "  ·  " + L.T(TenMap.Hien(nc.scene)), 27, GiaoDienChung.TD, -1, 1, TextAlignmentOptions.Left, true);
            TcUi.ChuHang(hang, nghe ? L.T("Đã nghe") : L.T("Chưa nghe"), 22, nghe ? TcUi.XANH : TcUi.RUBY, 170, 0, TextAlignmentOptions.Right, false);
            if (nghe)
            {
                var loi = new GameObject("Loi", typeof(RectTransform));
                loi.transform.SetParent(cuon, false);
                var t = GiaoDienChung.Chu(loi.transform, "Chu", "\"" + L.T(string.Join(" ", nc.loi)) + "\"", Vector2.zero,
                    new Vector2(1240, 100), 22, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
                t.fontStyle = FontStyles.Italic;
                // Tự đo chiều cao chữ ở bề ngang 1240 rồi khoá cứng kích thước.
                float hThe = t.GetPreferredValues(t.text, 1240, 0).y + 8;
                t.rectTransform.sizeDelta = new Vector2(1240, hThe);
                TcUi.LE(loi, -1, hThe, -1);
                foreach (var ma in nc.vat)
                {
                    var hang2 = TcUi.Hang(cuon, "Vat", 70, 12);
                    var a = new GameObject("Anh", typeof(RectTransform));
                    a.transform.SetParent(hang2, false);
                    var im = a.AddComponent<Image>();
                    im.sprite = NhiemVu2DuLieu.Anh(ma);
                    im.preserveAspect = true;
                    im.raycastTarget = false;
                    TcUi.LE(a, 64, 64, -1);
                    var vat = NhiemVu2DuLieu.TimVat(ma);
                    TcUi.ChuHang(hang2, L.T(vat?.ten ?? ""), 23, GiaoDienChung.TD, 280, 0, TextAlignmentOptions.Left, true);
                    TcUi.ChuHang(hang2, L.T(vat?.ghiChu ?? ""), 21, GiaoDienChung.KEM, -1, 1, TextAlignmentOptions.Left, false);
                }
            }
        }
    }

    void DongSo()
    {
        if (soGo != null) Destroy(soGo);
        // `soLoai` records which notebook is open: 0 here and after `MoSo`, 1 for the guest book,
        // 2 for the letter book.
        soGo = null; soLoai = 0;
    }

    void MoSoKhach()
    {
        DongSo();
        var v = GiaoDienChung.DungBang(transform, "SoKhachMoi", L.T("Sổ Khách Mời"), new Vector2(1400, 900), THU_TU_SO, DongSo, out soGo);
        soLoai = 1;
        if (goi == null) return;
        // Same pattern as `MoSo`, but keyed to case 3 and its guest list; an invited guest shows
        // their quote plus one bullet row per entry in `dan`.
        bool daXong = TinhTrang(3) == NpcQuestIcon.DA_XONG;
        var cuon = TcUi.Cuon(GiaoDienChung.Khung(v, "Nen", new Vector2(0, -40), new Vector2(1300, 720)), "Cuon",
            Vector2.zero, new Vector2(1280, 700), 6, out var cuonCo);
        foreach (var k in NhiemVu3DuLieu.KHACH)
        {
            bool daMoi = daXong || goi.td.nghe.Contains(k.ma);
            var hang = TcUi.Hang(cuon, "Ten", 60f, 12);
            var a = new GameObject("Hinh", typeof(RectTransform));
            a.transform.SetParent(hang, false);
            var im = a.AddComponent<Image>();
            im.sprite = NhiemVu3DuLieu.Anh(k.hinh);
            im.preserveAspect = true;
            im.raycastTarget = false;
            TcUi.LE(a, 54, 54, -1);
            TcUi.ChuHang(hang, L.T(k.ten) + "  ·  " + L.T(TenMap.Hien(k.scene)), 27, GiaoDienChung.TD, -1, 1, TextAlignmentOptions.Left, true);
            TcUi.ChuHang(hang, daMoi ? L.T("Đã nhận lời") : L.T("Chưa mời"), 22, daMoi ? TcUi.XANH : TcUi.RUBY, 190, 0, TextAlignmentOptions.Right, false);
            if (daMoi)
            {
                var loi = new GameObject("Loi", typeof(RectTransform));
                loi.transform.SetParent(cuon, false);
                var t = GiaoDienChung.Chu(loi.transform, "Chu", "\"" + L.T(string.Join(" ", k.loi)) + "\"", Vector2.zero,
                    new Vector2(1240, 100), 22, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
                t.fontStyle = FontStyles.Italic;
                // Tự đo chiều cao chữ ở bề ngang 1240 rồi khoá cứng kích thước.
                float hThe = t.GetPreferredValues(t.text, 1240, 0).y + 8;
                t.rectTransform.sizeDelta = new Vector2(1240, hThe);
                TcUi.LE(loi, -1, hThe, -1);
                foreach (var dan in k.dan)
                    TcUi.ChuHang(TcUi.Hang(cuon, "Dan", 38), "      •  " + L.T(dan), 24, TcUi.XANH, -1, 1, TextAlignmentOptions.Left, true);
            }
        }
    }

    // ============================================================== VỤ ÁN 7

    static int[] Luoi()
    {
        // A lazily loaded static cache of 50 cells, holding the two 25-cell grids drawn by
        // `VeLuoi`. Each character becomes its digit clamped to 0..2, so characters below '0' give
        // 0 and letters give 2. A shorter string leaves the remaining cells at 0. Any exception
        // leaves the cells not yet read at 0.
        if (luoi != null) return luoi;
        luoi = new int[50];
        try
        {
            string s = PlayerPrefs.GetString(KHOA_LUOI, "");
            for (int i = 0; i < luoi.Length && i < s.Length; i++) luoi[i] = Mathf.Clamp(s[i] - '0', 0, 2);
        }
        catch { }
        return luoi;
    }
    static void LuuLuoi()
    {
        try
        {
            var sb = new StringBuilder(50);
            // Writes one digit character per cell, giving a 50-character string that `Luoi` can
            // read back.
            foreach (int v in Luoi()) sb.Append((char)('0' + v));
            PlayerPrefs.SetString(KHOA_LUOI, sb.ToString());
        }
        catch { }
    }
    /// <summary>
    /// Replaces the cache with all-empty cells and saves it immediately.
    /// </summary>
    static void XoaLuoi() { luoi = new int[50]; LuuLuoi(); }

    void MoSoThu()
    {
        DongSo();
        var v = GiaoDienChung.DungBang(transform, "SoThu", L.T("Sổ Thư"), new Vector2(1400, 900), THU_TU_SO, DongSo, out soGo);
        soLoai = 2;
        if (goi == null) return;
        var td = goi.td;
        bool daTraXong = TinhTrang(7) == NpcQuestIcon.DA_XONG;

        // --- trái: khung giờ + năm lá ---
        var trai = TcUi.Cuon(GiaoDienChung.Khung(v, "Nen", new Vector2(-330, -40), new Vector2(680, 760)), "Cuon",
            Vector2.zero, new Vector2(660, 740), 6, out _);
        TcUi.ChuHang(TcUi.Hang(trai, "Khung", 40f), L.T("Khung giờ rảnh (sớm → muộn)"), 25, GiaoDienChung.TD, -1, 1, TextAlignmentOptions.Left, true);
        TcUi.ChuHang(TcUi.Hang(trai, "DsKhung", 34f), "   " + NhiemVu7DuLieu.DanhSachKhung(), 22, GiaoDienChung.KEM, -1, 1, TextAlignmentOptions.Left, false);
        // A negative hour means the game time is unavailable, and the "now" line is skipped.
        int gioBay = GioGame();
        if (gioBay >= 0)
            TcUi.ChuHang(TcUi.Hang(trai, "Gio", 32f), "   " + L.F("Bây giờ: {0} giờ", gioBay), 21, TcUi.MO, -1, 1, TextAlignmentOptions.Left, false);
        TcUi.ChuHang(TcUi.Hang(trai, "TieuDeThu", 44f), L.T("Năm lá thư"), 25, GiaoDienChung.TD, -1, 1, TextAlignmentOptions.Left, true);
        for (int l = 0; l < 5; l++)
        {
            var hang = TcUi.Hang(trai, "Thu" + l, 46f, 12);
            int nguoi = NguoiNhanSap(td, l);
            bool hong = td.thuHong.Contains(l);
            // The seal is drawn broken only while the letter is in `thuHong` and case 7 is not
            // finished.
            TcUi.LE(VeThu(hang, "Hinh", Vector2.zero, 60, l, hong && !daTraXong).gameObject, 60, 42, -1);
            TcUi.ChuHang(hang, L.T("Sáp " + NhiemVu7DuLieu.SAP[l]), 22, GiaoDienChung.TD, 120, 0, TextAlignmentOptions.Left, true);
            // Status priority: handed to a recipient (with their free slot, or "?" when `thuGio`
            // has no entry or a negative one), then case finished, then broken, then "holding"
            // during step 1 of case 7, else blank.
            string ghi = nguoi >= 0
                ? L.F("Đã trao {0} · rảnh {1}", L.T(NhiemVu7DuLieu.NHAN[nguoi].ten), td.thuGio.Count > nguoi && td.thuGio[nguoi] >= 0 ? NhiemVu7DuLieu.TenKhung(td.thuGio[nguoi]) : "?")
                : daTraXong ? L.T("Đã trao")
                : hong ? L.T("Bị bóc nhầm, về nhờ Lão niêm lại")
                : td.nv == 7 && td.buoc == 1 ? L.T("Đang cầm") : "";
            TcUi.ChuHang(hang, ghi, 20, (nguoi >= 0 || daTraXong) ? TcUi.XANH : hong ? TcUi.RUBY : GiaoDienChung.KEM, -1, 1, TextAlignmentOptions.Left, false);
        }
        TcUi.ChuHang(TcUi.Hang(trai, "TieuDeManh", 44f), L.T("Manh mối"), 25, GiaoDienChung.TD, -1, 1, TextAlignmentOptions.Left, true);
        // Visits holders in the order 7, 0, 1, …, 6. After 7 it jumps to 0; after 6, i+1 is not
        // below 7, so i becomes -1 and the loop ends.
        for (int i = 7; i >= 0; i = i == 7 ? 0 : i + 1 < 7 ? i + 1 : -1)
        {
            var n = NhiemVu7DuLieu.NguoiGiu(i);
            // When `NguoiGiu` returns null, the row uses a fixed name and always counts as asked.
            string ten = n != null ? L.T(n.ten) + "  ·  " + L.T(TenMap.Hien(n.scene)) : L.T("Lão Gác Đêm");
            bool duoc = n == null || daTraXong || td.nghe.Contains(n.ma);
            var hangN = TcUi.Hang(trai, "Nguoi" + i, 36f);
            TcUi.ChuHang(hangN, ten, 22, duoc ? GiaoDienChung.KEM : TcUi.MO, -1, 1, TextAlignmentOptions.Left, true);
            if (!duoc) TcUi.ChuHang(hangN, L.T("Chưa hỏi"), 19, TcUi.RUBY, 120, 0, TextAlignmentOptions.Right, false);
            else for (int i2 = 0; i2 + 3 < td.manh.Count; i2 += 4)
                if (td.manh[i2] == i)
                {
                    var hangM = new GameObject("Manh", typeof(RectTransform));
                    hangM.transform.SetParent(trai, false);
                    var t = GiaoDienChung.Chu(hangM.transform, "Chu", "      •  " + NhiemVu7DuLieu.ChuManh(-1, td.manh[i2 + 1], td.manh[i2 + 2], td.manh[i2 + 3], L.T),
                        Vector2.zero, new Vector2(630, 30), 21, TcUi.XANH, TextAlignmentOptions.TopLeft, false);
                    float h = t.GetPreferredValues(t.text, 630, 0).y + 4;
                    t.rectTransform.sizeDelta = new Vector2(630, h);
                    TcUi.LE(hangM, -1, h, -1);
                }
        }

        // --- phải: lưới cột sớm→muộn ---
        var phai = GiaoDienChung.Khung(v, "Luoi", new Vector2(345, -40), new Vector2(650, 760));
        // The first grid uses cells 0..24 and the second 25..49, which together cover all 50 cells
        // of `Luoi`.
        VeLuoi(phai, L.T("Ai nhận lá nào?"), 345, dau: 0, laSap: true);
        VeLuoi(phai, L.T("Ai rảnh giờ nào?"), -10, dau: 25, laSap: false);
        GiaoDienChung.Chu(phai, "Meo", L.T("Chạm ô: X = không phải · O = đúng · chạm lần nữa để xoá"),
            new Vector2(0, -358), new Vector2(620, 30), 18, TcUi.MO, TextAlignmentOptions.Center, false);
    }

    void VeLuoi(RectTransform cha, string tieuDe, float yTieuDe, int dau, bool laSap)
    {
        GiaoDienChung.Chu(cha, "TieuDe" + dau, tieuDe, new Vector2(0, yTieuDe), new Vector2(620, 36),
            24, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        float yCot = yTieuDe - 46;
        for (int c = 0; c < 5; c++)
        {
            // Columns sit at x = -70 + c·86, which gives -70, 16, 102, 188 and 274.
            Vector2 ca = new Vector2(-70 + c * 86, yCot);
            if (laSap) GiaoDienChung.Anh(cha, "Cot" + dau + c, ca, new Vector2(34, 34), HinhTron(), (Color)MAU_SAP[c], false);
            else GiaoDienChung.Chu(cha, "Cot" + dau + c, NhiemVu7DuLieu.TenKhung(c), ca, new Vector2(84, 30),
                16, GiaoDienChung.KEM, TextAlignmentOptions.Center, true);
        }
        var luoi = Luoi();
        for (int dong = 0; dong < 5; dong++)
        {
            float y = yCot - 50 - dong * 54;
            var ch = GiaoDienChung.Chu(cha, "Ten" + dau + dong, L.T(NhiemVu7DuLieu.NHAN[dong].ten), new Vector2(-218, y),
                new Vector2(190, 46), 19, GiaoDienChung.KEM, TextAlignmentOptions.Left, true);
            ch.enableAutoSizing = true; ch.fontSizeMin = 12; ch.fontSizeMax = 19;
            for (int c = 0; c < 5; c++)
            {
                // Cell index = grid offset + row·5 + column. Example: in the second grid, row 2,
                // column 3 is 25 + 10 + 3 = 38.
                int o = dau + dong * 5 + c;
                var ngan = GiaoDienChung.Anh(cha, "O" + o, new Vector2(-70 + c * 86, y), new Vector2(80, 48), TcUi.The, GiaoDienChung.LONG, true);
                var tieuO = GiaoDienChung.Chu(ngan.transform, "C", "", Vector2.zero, new Vector2(76, 44), 30, Color.white, TextAlignmentOptions.Center, true);
                DatO(tieuO, luoi[o]);
                ngan.raycastTarget = true;
                // `o` and `tieuO` are declared inside the loop body, so each closure keeps its own
                // cell.
                ngan.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    var l = Luoi();
                    // Each tap cycles the cell empty → X → O → empty, and the whole grid is saved
                    // on every tap.
                    l[o] = (l[o] + 1) % 3;
                    DatO(tieuO, l[o]); LuuLuoi();
                });
            }
        }
    }
    static void DatO(TextMeshProUGUI ch, int v)
    {
        ch.text = v == 2 ? "O" : v == 1 ? "X" : "";
        // X is drawn in red and O in green; an empty cell has no text, so its colour does not
        // show.
        ch.color = v == 1 ? TcUi.RUBY : TcUi.XANH;
    }

    // ---------------- MÁY ĐIỆN TÍN (phòng Thợ Mạ Kẽm) ----------------

    static int[] Dien()
    {
        // A static cache of 12 entries where -1 means unset. Stored characters '0'..'6' load as
        // 0..6, and any other character, or a missing one, stays -1.
        if (dien != null) return dien;
        dien = new int[12];
        for (int i = 0; i < dien.Length; i++) dien[i] = -1;
        try
        {
            string s = PlayerPrefs.GetString(KHOA_DIEN, "");
            for (int i = 0; i < dien.Length && i < s.Length; i++)
                dien[i] = (s[i] >= '0' && s[i] <= '6') ? s[i] - '0' : -1;
        }
        catch { }
        return dien;
    }
    static void LuuDien()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            // Unset entries are written as '-', which `Dien` reads back as -1.
            foreach (int v in Dien()) sb.Append(v < 0 ? '-' : (char)('0' + v));
            PlayerPrefs.SetString(KHOA_DIEN, sb.ToString());
        }
        catch { }
    }
    /// <summary>
    /// Removes the saved key and drops the cache; calling `Dien` then rebuilds it with all 12
    /// entries at -1.
    /// </summary>
    static void XoaDien() { dien = null; try { PlayerPrefs.DeleteKey(KHOA_DIEN); } catch { } Dien(); }
}
