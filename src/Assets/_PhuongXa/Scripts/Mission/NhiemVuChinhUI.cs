/*
 * Runs two puzzle panels of the main mission UI: a music box where the player fills blank note
 * cells and sends them to the server, and a seating chart where guests are placed around a round
 * table. Each panel is rebuilt from shared state: the progress object TD, the fill array from
 * Dien(), the seat array ngoi, and the selection fields. Edits update that state, then recolour
 * through ToMauO or redraw through VeBangXep. Submissions go out through PlayerStats commands and
 * set a pending flag, which the matching KhiCoKetQua handler clears. A 5-second coroutine unlocks
 * tuning if no answer comes, and a config cooldown spaces out seating attempts.
 */
using System.Collections;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Maps a grid cell to its slot in the fill array by counting the blank cells (cells inside a
    /// segment) before it, and returns -1 when the cell itself is not blank. With blanks at 3, 4
    /// and 10, cell 10 gives 2 and cell 5 gives -1. The grid labels, DienO and the admin fill all
    /// depend on this one ordering.
    /// </summary>
    static int ThuTuTrong(NvChinhTienDo td, int vt)
    {
        if (NhiemVu8DuLieu.DoanCua(td.nhacKhoang, vt) < 0) return -1;
        int n = 0;
        for (int i = 0; i < vt; i++)
            if (NhiemVu8DuLieu.DoanCua(td.nhacKhoang, i) >= 0) n++;
        return n;
    }

    /// <summary>
    /// Closes every other panel first so only this one stays open, then rebuilds the whole music
    /// box; clearing and admin fill call it again to refresh. Nothing is drawn unless a song exists
    /// for td.monDung and nhacKhoang holds exactly six values, three pairs where nhacKhoang[doan*2]
    /// is the cell that carries segment doan's number.
    /// </summary>
    void MoBangNhac()
    {
        DongHoiThoai();
        DongBang();
        DongSo();
        DongBangNhac();
        var td = TD;
        var bai = td != null ? NhiemVu8DuLieu.LayBai(td.monDung) : null;
        if (bai == null || td.nhacKhoang.Count != 6) return;

        var goc = GiaoDienChung.DungBang(transform, "BangHopNhac", L.T("Hộp Nhạc Phương Xa"), new Vector2(1400, 880), THU_TU_SO, DongBangNhac, out bangNhac);
        int[] d = Dien();
        GiaoDienChung.Chu(goc, "Bai", L.F("\"{0}\"  ·  đã nghe {1}/{2} người ngân", L.T(bai.ten), SoDaNgheNv8(td), NhiemVu8DuLieu.NGUOI_NHO.Length),
            new Vector2(0, 318), new Vector2(1300, 40), 25f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);

        // There are 24 cells in 3 rows of 8. The base colours are kept so ToMauO can restore a
        // cell once a highlight leaves it.
        oNhac = new Image[24];
        mauONhac = new Color[oNhac.Length];
        chuONhac = new TextMeshProUGUI[oNhac.Length];
        for (int vt = 0; vt < oNhac.Length; vt++)
        {
            int hang = vt / 8, cot = vt % 8;
            // Row-major layout: cell 10 is row 1, column 2, so it sits at (-455 + 260, 245 - 78) =
            // (-195, 167).
            Vector2 viTri = new Vector2(-455f + cot * 130f, 245f - hang * 78f);
            int doan = NhiemVu8DuLieu.DoanCua(td.nhacKhoang, vt);
            Color nen = doan >= 0 ? (Color)MAU_DOAN[doan] : GiaoDienChung.LONG;
            var o = GiaoDienChung.Anh(goc, "O" + vt, viTri, new Vector2(120, 64), TcUi.The,
                vt == oChon ? GiaoDienChung.TD : nen, true);
            oNhac[vt] = o;
            mauONhac[vt] = nen;
            // Cells outside any segment are fixed notes: they get only a dot and no button, and
            // their chuONhac entry stays null, which is why DienO checks for null.
            if (doan < 0)
            {
                GiaoDienChung.Anh(o.transform, "Not", Vector2.zero, new Vector2(22f, 22f), HinhTron(), GiaoDienChung.VANG, false);
                continue;
            }
            int thuTu = ThuTuTrong(td, vt);
            // Only the segment's listed cell shows the 1-based segment number.
            if (vt == td.nhacKhoang[doan * 2])
                GiaoDienChung.Chu(o.transform, "So", (doan + 1).ToString(), new Vector2(-46f, 20f), new Vector2(24f, 22f), 16f, GiaoDienChung.KEM, TextAlignmentOptions.Center, true);
            // Shows the note stored in this cell's fill slot, or ? while the slot holds -1.
            chuONhac[vt] = GiaoDienChung.Chu(o.transform, "Chu",
                thuTu >= 0 && d[thuTu] >= 0 ? L.T(NhiemVu8DuLieu.TEN_NOT[d[thuTu]]) : "?",
                Vector2.zero, new Vector2(110, 56), 26f, Color.white, TextAlignmentOptions.Center, true);
            o.raycastTarget = true;
            // The loop index is copied so each closure selects its own cell.
            int vtChon = vt;
            o.gameObject.AddComponent<Button>().onClick.AddListener(() => { oChon = vtChon; ToMauO(); });
        }
        // If the saved selection is unset or points at a fixed cell, it falls back to cell
        // nhacKhoang[0], so key presses have a target.
        if (oChon < 0 || NhiemVu8DuLieu.DoanCua(td.nhacKhoang, oChon) < 0)
        {
            oChon = td.nhacKhoang[0];
            ToMauO();
        }

        GiaoDienChung.Chu(goc, "ChuGiai",
            L.T("Ô màu là chỗ lặng: đỏ = đoạn 1 · xanh dương = đoạn 2 · xanh lá = đoạn 3. Chạm ô rồi gõ phím đàn để điền."),
            new Vector2(0, 50), new Vector2(1300, 30), 18f, TcUi.MO, TextAlignmentOptions.Center, false);

        GiaoDienChung.NutVang(goc, "NgheGoc", L.T("Nghe hộp nhạc"), new Vector2(-420, -5), new Vector2(260, 58), 22f, out _)
            .onClick.AddListener(() => ChoiCaBai(true, false));
        GiaoDienChung.NutVang(goc, "NgheDien", L.T("Nghe bản đã điền"), new Vector2(-140, -5), new Vector2(260, 58), 22f, out _)
            .onClick.AddListener(() => ChoiCaBai(false, true));
        GiaoDienChung.NutVang(goc, "XoaO", L.T("Xoá ô"), new Vector2(140, -5), new Vector2(260, 58), 22f, out _)
            .onClick.AddListener(() => DienO(-1, false));
        // Clearing everything rebuilds the panel instead of resetting labels one by one.
        GiaoDienChung.NutVang(goc, "XoaHet", L.T("Xoá hết"), new Vector2(420, -5), new Vector2(260, 58), 22f, out _)
            .onClick.AddListener(() => { XoaDien(); MoBangNhac(); });

        for (int i = 0; i < NhiemVu8DuLieu.TEN_NOT.Length; i++)
        {
            int not = i;
            // Keys sit 165 apart and each is 6 shorter than the one before, so key 0 is 170 tall
            // and key 3 is 152.
            var phim = GiaoDienChung.Anh(goc, "Phim" + i, new Vector2(-495f + i * 165f, -145f), new Vector2(150f, 170f - i * 6f), TcUi.The, MAU_PHIM[i], true);
            GiaoDienChung.Chu(phim.transform, "Ten", L.T(NhiemVu8DuLieu.TEN_NOT[i]), new Vector2(0, -50f), new Vector2(140, 40), 28f, Color.white, TextAlignmentOptions.Center, true);
            GiaoDienChung.Anh(phim.transform, "Dinh1", new Vector2(0, 55f), new Vector2(14f, 14f), HinhTron(), new Color(1f, 1f, 1f, 0.55f), false);
            phim.raycastTarget = true;
            // A key press plays its note and writes it with sangO true, so repeated presses fill
            // the blanks in order.
            phim.gameObject.AddComponent<Button>().onClick.AddListener(() => { HopNhac.ChoiNot(not); DienO(not, true); });
        }

        // There is one listen button per remembered person; CapNhatBangNhac enables each one only
        // when the player stands near that person.
        nutNgheNguoi = new Button[NhiemVu8DuLieu.NGUOI_NHO.Length];
        for (int i = 0; i < NhiemVu8DuLieu.NGUOI_NHO.Length; i++)
        {
            int kk = i;
            nutNgheNguoi[i] = GiaoDienChung.NutVang(goc, "NgheNguoi" + i, L.F("Nghe {0}", L.T(NhiemVu8DuLieu.NGUOI_NHO[i].ten)),
                new Vector2(-420f + i * 280f, -295f), new Vector2(270, 58), 19f, out _);
            nutNgheNguoi[i].onClick.AddListener(() => ChoiDoanCua(kk));
        }
        nutLenDay = GiaoDienChung.NutVang(goc, "LenDay", L.T("Lên dây"), new Vector2(430, -295), new Vector2(240, 64), 26f, out _);
        nutLenDay.onClick.AddListener(LenDay);

        chuBaoNhac = GiaoDienChung.Chu(goc, "Bao", L.T("Muốn nghe lại ai thì tới đứng gần người đó. Lên dây phải đứng cạnh Thương Nhân Phương Xa."),
            new Vector2(0, -360), new Vector2(1300, 36), 20f, TcUi.MO, TextAlignmentOptions.Center, false);

        // Admin: điền sẵn đáp án vào các ô lặng.
        if (goi != null && goi.laAdmin)
            GiaoDienChung.NutVang(goc, "AdminDien", "[Admin] Điền đáp án", new Vector2(520, 318), new Vector2(240, 40), 16f, out _)
                .onClick.AddListener(() =>
                {
                    // Walks the song's notes and copies each blank cell's correct note into the
                    // next fill slot, matching the numbering from ThuTuTrong, then saves and
                    // rebuilds.
                    int n = 0;
                    for (int vt = 0; vt < bai.not.Length; vt++)
                        if (NhiemVu8DuLieu.DoanCua(td.nhacKhoang, vt) >= 0) Dien()[n++] = bai.not[vt];
                    LuuDien();
                    MoBangNhac();
                });

        // Zeroing the throttle time makes the next call, including the one below, set the button
        // states at once.
        henKiemGan = 0f;
        CapNhatBangNhac(PlayerStats.Instance);
    }

    void DongBangNhac()
    {
        // With the widget references nulled, ToMauO and CapNhatBangNhac do nothing and DienO skips
        // its label update while the panel is closed.
        if (bangNhac != null) Destroy(bangNhac);
        bangNhac = null; oNhac = null; chuONhac = null; nutNgheNguoi = null; nutLenDay = null; chuBaoNhac = null;
    }

    // Ghi nốt vào ô đang chọn của mảng điền; sangO = điền xong thì nhảy sang ô lặng kế tiếp.
    void DienO(int not, bool sangO)
    {
        // Only blank cells have a fill slot, so a fixed cell under the selection does nothing.
        // Passing not = -1 clears the slot, as the clear-cell button does.
        var td = TD;
        if (td == null || oChon < 0) return;
        int thuTu = ThuTuTrong(td, oChon);
        if (thuTu < 0) return;
        Dien()[thuTu] = not;
        LuuDien();
        if (chuONhac != null && chuONhac[oChon] != null)
            chuONhac[oChon].text = not >= 0 ? L.T(NhiemVu8DuLieu.TEN_NOT[not]) : "?";
        // Moves to the next blank after the current one; from the last blank nothing is found and
        // the selection stays put.
        if (sangO)
            for (int i = oChon + 1; i < 24; i++)
                if (NhiemVu8DuLieu.DoanCua(td.nhacKhoang, i) >= 0) { oChon = i; break; }
        ToMauO();
    }

    void ToMauO()
    {
        if (oNhac == null) return;
        for (int vt = 0; vt < oNhac.Length; vt++)
        {
            if (oNhac[vt] == null) continue;
            // The lit cell oSang takes priority over the selected cell oChon, which takes priority
            // over the segment colour; the lit cell is also scaled by 1.1.
            oNhac[vt].color = vt == oSang ? new Color(1f, 0.93f, 0.55f, 1f) : vt == oChon ? GiaoDienChung.TD : mauONhac[vt];
            oNhac[vt].transform.localScale = vt == oSang ? Vector3.one * 1.1f : Vector3.one;
        }
    }

    void ToSangO(int vt)
    {
        // Any value outside 0 to 23, such as -1, turns the light off for every cell.
        oSang = vt;
        ToMauO();
    }

    // Bật/tắt nút theo vị trí hiện tại, tối đa mỗi 0,5s.
    void CapNhatBangNhac(PlayerStats me)
    {
        // unscaledTime keeps the check running when timeScale is 0; a null nutNgheNguoi means the
        // panel is closed.
        if (Time.unscaledTime < henKiemGan || nutNgheNguoi == null) return;
        henKiemGan = Time.unscaledTime + 0.5f;
        var td = TD;
        if (td == null || me == null) return;
        // The listening range is 1.6 times the config button radius, compared as a squared
        // distance. The Vector2 cast drops z, so only x/y distance counts: with a radius of 2, h
        // is 3.2 and a person 3 units away passes (9 ≤ 10.24).
        float h = NhiemVuChinhConfig.Lay().banKinhHienNut * 1.6f;
        for (int i = 0; i < nutNgheNguoi.Length; i++)
        {
            if (nutNgheNguoi[i] == null) continue;
            string ma = NhiemVu8DuLieu.NGUOI_NHO[i].ma;
            var npc = NhiemVuChinhDuLieu.TimNPCTrongScene(ma, me.gameObject.scene);
            bool gan = npc != null && ((Vector2)(npc.position - me.transform.position)).sqrMagnitude <= h * h;
            // A person can be replayed only once td.nghe lists them, and not while the music box
            // is playing.
            nutNgheNguoi[i].interactable = gan && td.nghe.Contains(ma) && !HopNhac.DangChoi;
        }
        if (nutLenDay != null)
        {
            bool dayDu = true;
            // Any -1 slot means a blank is still empty.
            foreach (int n in Dien()) if (n < 0) { dayDu = false; break; }
            // Tuning also needs enough people heard, no answer pending, and progress at mission 8,
            // step 1.
            nutLenDay.interactable = dayDu && DaNgheDuNv8(td) && !choKetQua && td.nv == 8 && td.buoc == 1;
        }
    }

    void LenDay()
    {
        // choKetQua blocks a second submission until KhiCoKetQuaLenDay or the timeout clears it.
        if (choKetQua || PlayerStats.Instance == null) return;
        choKetQua = true;
        // A cloned array is sent, so edits made while waiting do not change the submitted copy.
        PlayerStats.Instance.CmdNvLenDay((int[])Dien().Clone());
        if (chuBaoNhac != null)
        {
            chuBaoNhac.text = L.T("Đang lên dây...");
            chuBaoNhac.color = GiaoDienChung.KEM;
        }
        StartCoroutine(MoKhoaLenDay());
    }

    IEnumerator MoKhoaLenDay() // mở khoá nếu sau 5s vẫn chưa có kết quả
    {
        // The realtime wait keeps a zero timeScale from stalling the unlock.
        yield return new WaitForSecondsRealtime(5f);
        // If the result has already arrived, the flag is false and nothing is redrawn.
        if (!choKetQua) yield break;
        choKetQua = false;
        if (hoiThoai != null) VeHoiThoai();
    }

    // Kết quả lên dây từ server: mat là bit các đoạn đúng.
    void KhiCoKetQuaLenDay(int mat)
    {
        choKetQua = false;
        // The value 7 has bits 0, 1 and 2 set, meaning all three segments passed. It then opens
        // the merchant dialogue and plays through ChoiCaBai.
        if (mat == 7)
        {
            vuaXongNv8 = true;
            trang = 0;
            MoHoiThoai("NPCMerchantInteraction");
            ChoiCaBai(false, false);
            return;
        }
        HopNhac.ChoiLacTong();
        var sai = new System.Collections.Generic.List<string>();
        // Each clear bit names a wrong segment, counted from 1: mat = 5 (binary 101) lists "2",
        // and mat = 0 lists "1, 2, 3".
        for (int d = 0; d < 3; d++)
            if ((mat & (1 << d)) == 0) sai.Add((d + 1).ToString());
        string bao = L.F("Bánh răng kêu lạc tông! Đoạn {0} chưa đúng, nghe lại rồi sửa nhé.", string.Join(", ", sai));
        if (chuBaoNhac != null)
        {
            chuBaoNhac.text = bao;
            chuBaoNhac.color = TcUi.RUBY;
        }
        GameNotice.Show(bao, GameNotice.Kind.Warn);
    }

    static Vector2 ViTriGhe(int ghe)
    {
        // Seat 1 is at 90 degrees (the top), and each following seat is 45 degrees further
        // clockwise: seat 3 is at 0 degrees (right) and seat 5 at -90 degrees (bottom).
        float goc = (90f - (ghe - 1) * 45f) * Mathf.Deg2Rad;
        return TAM_BAN + new Vector2(Mathf.Cos(goc), Mathf.Sin(goc)) * BAN_KINH_GHE;
    }

    int GheCuaKhach(int k)
    {
        // ngoi is indexed by seat number and holds a guest index or -1. Seat 1 is never searched,
        // the first match wins, and 0 means the guest has no seat.
        for (int g = 2; g <= 8; g++) if (ngoi[g] == k) return g;
        return 0;
    }

    bool DuBayKhach()
    {
        // True only when every guest in KHACH has a seat; this gates the invite button in both
        // VeBangXep and XepCho.
        for (int k = 0; k < NhiemVu3DuLieu.KHACH.Length; k++)
            if (GheCuaKhach(k) == 0) return false;
        return true;
    }

    void MoBangXep()
    {
        // Resets the message, the pending flag and the guest selection before the first draw but
        // keeps ngoi, so earlier placements survive reopening.
        DongHoiThoai();
        DongBang();
        DongBangXep();
        var goc = GiaoDienChung.DungBang(transform, "BangXepCho", L.T("Xếp Chỗ Ngồi"), new Vector2(1660, 930), THU_TU_HOI_THOAI, DongBangXep, out bangXep);
        ruotXep = GiaoDienChung.Hop(goc, "Ruot", new Vector2(0, -25), new Vector2(1580, 800));
        thongBaoXep = null;
        choTrinh = false;
        khachChon = -1;
        VeBangXep();
    }

    void DongBangXep()
    {
        if (bangXep != null) Destroy(bangXep);
        bangXep = null;
        ruotXep = null;
        nutXep = null;
    }

    void VeBangXep()
    {
        if (ruotXep == null) return;
        // Every redraw destroys all children and rebuilds each widget from ngoi, khachChon and the
        // message fields, so those fields alone decide what is shown.
        for (int i = ruotXep.childCount - 1; i >= 0; i--) Destroy(ruotXep.GetChild(i).gameObject);

        // Cửa sổ cạnh bàn.
        float va = -22.5f * Mathf.Deg2Rad;
        // The window sits at -22.5 degrees, halfway between seats 3 and 4, at radius 393. Rotating
        // the 300x40 bar by 67.5 degrees sets its long side at right angles to that radius, along
        // the table edge.
        Vector2 viTriCua = TAM_BAN + new Vector2(Mathf.Cos(va), Mathf.Sin(va)) * 393f;
        var cua = GiaoDienChung.Anh(ruotXep, "CuaSo", viTriCua, new Vector2(300f, 40f), HinhTron(), new Color32(0x8F, 0xCF, 0xE3, 0xFF), false);
        cua.type = Image.Type.Sliced;
        cua.rectTransform.localEulerAngles = new Vector3(0f, 0f, 67.5f);
        GiaoDienChung.Chu(cua.transform, "Chu", L.T("CỬA SỔ"), Vector2.zero, new Vector2(290f, 36), 20f, new Color32(0x1E, 0x3A, 0x48, 0xFF), TextAlignmentOptions.Center, true);
        GiaoDienChung.Anh(ruotXep, "VienBan", TAM_BAN, new Vector2(400f, 400f), HinhTron(), new Color32(0x6B, 0x45, 0x1E, 0xFF), false);
        var mat = GiaoDienChung.Anh(ruotXep, "MatBan", TAM_BAN, new Vector2(384f, 384f), HinhTron(), new Color32(0xC9, 0x9A, 0x58, 0xFF), false);
        GiaoDienChung.Chu(mat.transform, "Ten", L.T("Tiệc Mùa Gặt"), new Vector2(0, 14), new Vector2(340, 50), 32f, new Color32(0x4A, 0x2A, 0x0E, 0xFF), TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(mat.transform, "Phu", L.T("số ghế tăng theo chiều kim đồng hồ"), new Vector2(0, -30), new Vector2(330, 40), 18f, new Color32(0x5A, 0x3A, 0x18, 0xFF), TextAlignmentOptions.Center, false);

        for (int g = 1; g <= 8; g++)
        {
            int ghe = g;
            // -2 marks the village head fixed on seat 1; -1 is an empty seat.
            int khach = g == 1 ? -2 : ngoi[g];
            // While a guest is selected every seat rim turns TD, and empty seats also highlight
            // their "trống" label through coTheDat.
            bool coTheDat = g > 1 && khach == -1 && khachChon >= 0;
            var gheImg = GiaoDienChung.Anh(ruotXep, "Ghe" + g, ViTriGhe(g), new Vector2(CO_GHE, CO_GHE), HinhTron(),
                g == 1 ? GiaoDienChung.TD : khachChon >= 0 ? GiaoDienChung.TD : GiaoDienChung.VANG, false);
            var long1 = GiaoDienChung.Anh(gheImg.transform, "Long", Vector2.zero, new Vector2(140f, 140f), HinhTron(),
                g == 1 ? (Color)new Color32(0x5A, 0x3A, 0x10, 0xFF) : GiaoDienChung.LONG, false);
            GiaoDienChung.Chu(long1.transform, "So", g.ToString(), new Vector2(0, 50), new Vector2(60, 30), 22f,
                NhiemVu3DuLieu.LaCuaSo(g) ? (Color)new Color32(0x8F, 0xCF, 0xE3, 0xFF) : TcUi.MO, TextAlignmentOptions.Center, true);

            if (khach != -1)
            {
                string file = khach == -2 ? "kh_tl" : NhiemVu3DuLieu.KHACH[khach].hinh;
                string ten = khach == -2 ? L.T("Trưởng Làng") : L.T(NhiemVu3DuLieu.KHACH[khach].ten);
                GiaoDienChung.Anh(long1.transform, "Hinh", new Vector2(0, 4), new Vector2(66, 66), NhiemVu3DuLieu.Anh(file), Color.white, false).preserveAspect = true;
                var tenChu = GiaoDienChung.Chu(long1.transform, "Ten", ten, new Vector2(0, -46), new Vector2(128, 34), 17f, GiaoDienChung.KEM, TextAlignmentOptions.Center, true);
                tenChu.enableAutoSizing = true;
                tenChu.fontSizeMin = 12;
                tenChu.fontSizeMax = 17;
            }
            else
                GiaoDienChung.Chu(long1.transform, "Trong", L.T("trống"), new Vector2(0, -4), new Vector2(120, 34), 20f, coTheDat ? GiaoDienChung.TD : TcUi.MO, TextAlignmentOptions.Center, false);

            if (g != 1) // ghế 1 giữ riêng cho Trưởng Làng
            {
                gheImg.raycastTarget = true;
                gheImg.gameObject.AddComponent<Button>().onClick.AddListener(() => ChamGhe(ghe));
            }
        }

        GiaoDienChung.Chu(ruotXep, "HuongDan", L.T("Chạm khách rồi chạm ghế để đặt · chạm ghế có người để mời đứng dậy"),
            new Vector2(410, 360), new Vector2(740, 40), 21f, TcUi.MO, TextAlignmentOptions.Center, false);

        for (int k = 0; k < NhiemVu3DuLieu.KHACH.Length; k++)
        {
            int chiSo = k;
            var kh = NhiemVu3DuLieu.KHACH[k];
            int ghe = GheCuaKhach(k);
            // Guests fill two columns, with even indexes on the left and odd on the right, in rows
            // 96 apart: guest 3 sits at (595, 184).
            Vector2 viTri = new Vector2(k % 2 == 0 ? 220f : 595f, 280f - (k / 2) * 96f);
            var theKhach = GiaoDienChung.Anh(ruotXep, "Khach" + k, viTri, new Vector2(360, 86), TcUi.The, khachChon == k ? GiaoDienChung.TD : GiaoDienChung.VANG, true);
            var long2 = GiaoDienChung.Anh(theKhach.transform, "Long", Vector2.zero, new Vector2(352f, 78f), TcUi.The,
                khachChon == k ? (Color)new Color32(0x5A, 0x3A, 0x10, 0xFF) : GiaoDienChung.LONG, true);
            var hinh = GiaoDienChung.Anh(long2.transform, "Hinh", new Vector2(-138, 0), new Vector2(64, 64), NhiemVu3DuLieu.Anh(kh.hinh), Color.white, false);
            hinh.preserveAspect = true;
            // Guests who already have a seat are dimmed in the list.
            if (ghe > 0) hinh.color = new Color(1f, 1f, 1f, 0.45f);
            var ten = GiaoDienChung.Chu(long2.transform, "Ten", L.T(kh.ten), new Vector2(35, 12), new Vector2(262, 36), 22f, ghe > 0 ? TcUi.MO : GiaoDienChung.KEM, TextAlignmentOptions.Left, true);
            ten.enableAutoSizing = true;
            ten.fontSizeMin = 15; ten.fontSizeMax = 22;
            GiaoDienChung.Chu(long2.transform, "Ghe", ghe > 0 ? L.F("đang ngồi ghế {0}", ghe) : L.T("chưa có chỗ"),
                new Vector2(35, -20), new Vector2(262, 30), 18f, ghe > 0 ? TcUi.XANH : TcUi.MO, TextAlignmentOptions.Left, false);
            theKhach.raycastTarget = true;
            // Tapping the selected guest again clears the selection.
            theKhach.gameObject.AddComponent<Button>().onClick.AddListener(() => { khachChon = khachChon == chiSo ? -1 : chiSo; VeBangXep(); });
        }

        var khung = GiaoDienChung.Khung(ruotXep, "LoiDan", new Vector2(410, -150), new Vector2(740, 150f));
        if (khachChon >= 0)
        {
            var kh = NhiemVu3DuLieu.KHACH[khachChon];
            GiaoDienChung.Chu(khung, "Ten", L.F("{0} dặn:", L.T(kh.ten)), new Vector2(0, 48), new Vector2(700, 36), 22f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
            GiaoDienChung.Chu(khung, "Dan", DongDan(kh), new Vector2(0, -16), new Vector2(700, 90), 22f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        }
        else
            GiaoDienChung.Chu(khung, "Goi", L.T("Chạm một vị khách để xem lời dặn của người đó."), Vector2.zero, new Vector2(700, 60), 22f, TcUi.MO, TextAlignmentOptions.Center, false);

        // XepCho and KhiCoKetQuaXep set thongBaoXep, while MoBangXep and ChamGhe clear it, so any
        // seat change hides an old result.
        if (!string.IsNullOrEmpty(thongBaoXep))
        {
            var tbChu = GiaoDienChung.Chu(ruotXep, "ThongBao", thongBaoXep, new Vector2(410, -270), new Vector2(740, 70f), 22f, mauThongBaoXep, TextAlignmentOptions.Center, true);
            tbChu.enableAutoSizing = true;
            tbChu.fontSizeMin = 15; tbChu.fontSizeMax = 22;
        }

        GiaoDienChung.NutVang(ruotXep, "NutSo", L.T("Sổ Khách Mời"), new Vector2(250, -355), new Vector2(300, 70), 25f, out _)
            .onClick.AddListener(MoSoKhach);
        nutXep = GiaoDienChung.NutVang(ruotXep, "NutMoi", choTrinh ? L.T("Đang mời...") : L.T("Mời vào tiệc"), new Vector2(590, -355), new Vector2(300, 70), 25f, out _);
        // The button needs all guests seated, no pending answer, and the cooldown henTrinh passed
        // at the moment of drawing.
        nutXep.interactable = DuBayKhach() && !choTrinh && Time.unscaledTime >= henTrinh;
        nutXep.onClick.AddListener(XepCho);
    }

    void ChamGhe(int ghe)
    {
        // Seat 1 and out-of-range numbers are ignored, matching VeBangXep, which adds buttons only
        // for seats 2 to 8.
        if (ghe < 2 || ghe > 8) return;
        if (khachChon >= 0)
        {
            // Moving a seated guest onto an occupied seat swaps them: guest 2 on seat 4 tapping
            // seat 6, held by guest 5, leaves ngoi[4] = 5 and ngoi[6] = 2. A guest with no seat
            // simply displaces the occupant, who becomes unseated, and tapping the guest's own
            // seat leaves it unchanged.
            int cu = GheCuaKhach(khachChon);
            int dang = ngoi[ghe];
            if (cu > 0) ngoi[cu] = dang >= 0 && dang != khachChon ? dang : -1;
            ngoi[ghe] = khachChon;
            khachChon = -1;
        }
        else if (ngoi[ghe] >= 0)
            ngoi[ghe] = -1;
        thongBaoXep = null;
        VeBangXep();
    }

    void XepCho()
    {
        if (!DuBayKhach() || choTrinh || Time.unscaledTime < henTrinh) return;
        // One entry per guest, in KHACH order, holding that guest's seat number.
        var soVeGhe = new int[NhiemVu3DuLieu.KHACH.Length];
        for (int k = 0; k < soVeGhe.Length; k++) soVeGhe[k] = GheCuaKhach(k);
        // choTrinh is set before the send, so the redraw below shows the pending label and
        // disables the button.
        choTrinh = true;
        thongBaoXep = L.T("Khách đang vào chỗ...");
        mauThongBaoXep = TcUi.MO;
        PlayerStats.Instance?.CmdNvXepCho(soVeGhe);
        VeBangXep();
    }

    // Kết quả từ server: 0 khách khó chịu = xong.
    void KhiCoKetQuaXep(int soKhoChiu)
    {
        choTrinh = false;
        // The cooldown starts on every result, success or failure, using the config delay.
        henTrinh = Time.unscaledTime + NhiemVuChinhConfig.Lay().giayChoTrinhLai;
        if (soKhoChiu == 0)
        {
            DongBangXep();
            DongSo();
            vuaXongNv3 = true;
            // On success every seat is emptied, so the next opening starts from a bare table.
            for (int i = 0; i < ngoi.Length; i++) ngoi[i] = -1;
            MoHoiThoai("NPCMayorInteraction");
            return;
        }
        // A negative count is read as an invalid arrangement rather than a number of unhappy
        // guests.
        thongBaoXep = soKhoChiu > 0
            ? L.F("Tiệc chưa êm đâu cháu, còn {0} vị khách đang khó chịu ra mặt kìa. Mở Sổ Khách Mời ra xem lại lời họ dặn.", soKhoChiu)
            : L.T("Mỗi vị khách một ghế, đủ 7 người nhé.");
        mauThongBaoXep = TcUi.RUBY;
        // The panel is redrawn only if it is still open; otherwise only the fields change.
        if (bangXep != null) VeBangXep();
    }
}
