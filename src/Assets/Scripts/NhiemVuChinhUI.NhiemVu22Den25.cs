/*
 * Drives the dialogue and puzzle panels for main quests 22 to 25: the lock-guess result, a
 * three-barrel water-measuring puzzle, a 5×5 torch-toggling board and a bell hunt by sound. Each
 * quest has a dialogue method that branches on the quest step, and the puzzles have a panel
 * builder that destroys and rebuilds the whole panel after every change. They also have a result
 * handler that takes the server's verdict. Submissions go through PlayerStats commands, set
 * choKetQua to block repeats and start MoKhoaLenDay. Each result handler clears choKetQua so the
 * player can act again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    // ============ NV22 KHOÁ ============
    void KhiCoKetQuaKhoa(int dung, int lech, bool doiKhoa, int[] maCu)
    {
        // The pending flag is cleared and every khoaThu slot is reset to -1 whatever the outcome,
        // so the next attempt starts from empty slots.
        choKetQua = false;
        for (int j = 0; j < khoaThu.Length; j++) khoaThu[j] = -1;
        if (dung >= 4) // 4 or 5 - accepted
        {
            // On acceptance the lock panel is closed, the last result text is dropped, the
            // just-finished flag is set and trang goes back to 0 before the NPC_BlackMarket
            // dialogue opens.
            DongBangKhoa();
            khoaKqCuoi = "";
            vuaXongNv22 = true;
            trang = 0;
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f);
            MoHoiThoai("NPC_BlackMarket");
            return;
        }
        // Failure feedback plays note 6 once per correct hit and then note 1 once per misplaced
        // one. For example, dung=2 and lech=1 play [6, 6, 1], and when both are zero a single note
        // 0 plays instead.
        var nhip = new List<int>();
        for (int j = 0; j < dung; j++) nhip.Add(6);
        for (int j = 0; j < lech; j++) nhip.Add(1);
        if (nhip.Count > 0) HopNhac.ChoiDay(nhip, 0.22f);
        else HopNhac.ChoiNot(0);
        khoaKqCuoi = dung + lech == 0 ? L.T("Ổ khoá im re... không hạt nào đúng màu.")
            : L.F("Ổ khoá kêu: cạch ×{0}, tách ×{1}", dung, lech);
        // When the lock was replaced, each old code index is turned into a colour name from
        // NhiemVu22DuLieu.MAU and out-of-range indices show "?". A null maCu gives an empty list,
        // and the result line above is then overwritten.
        if (doiKhoa)
        {
            var ten = new List<string>();
            if (maCu != null)
                foreach (var m in maCu) ten.Add(m >= 0 && m < NhiemVu22DuLieu.MAU.Length ? L.T(NhiemVu22DuLieu.MAU[m]) : "?");
            GameNotice.Show(L.F("Rắc! Ổ khoá tự khoá chặt rồi. Mã cũ là: {0}. Chợ Đen thay ổ khoá mới, thử lại nào!", string.Join(" · ", ten)), GameNotice.Kind.Warn);
            khoaKqCuoi = L.T("Ổ khoá mới, thử lại từ đầu nhé!");
        }
        // The panel is only redrawn if it is still open, so a result arriving after the player
        // closed it does not reopen it.
        if (bangKhoa != null) MoBangKhoa();
    }

    // ============ NV23 ĐONG NƯỚC ============
    void VeLaoNgu23(NvChinhTienDo td)
    {
        // If the progress record is on another quest this one counts as step 3, which falls
        // through to the after-quest branches below.
        int buoc = td.nv == 23 ? td.buoc : 3;
        if (buoc == 0)
        {
            TrangNhieu(NhiemVu23DuLieu.LOI_GIAO, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
            return;
        }
        if (buoc == 1)
        {
            // With invalid capacity data the NPC shows a placeholder line and offers no button
            // into the puzzle.
            if (!NhiemVu23DuLieu.HopLe(td.rnCap, td.rnCan))
            {
                TrangChu(L.T("..."), null);
                return;
            }
            // Argument {0} is the target volume and {1} to {3} are the three barrel capacities in
            // order.
            TrangChu(L.F("Ba cái thùng ở ngay đây: {1}, {2} và {3} lít. Cần đúng {0} lít nhé.", td.rnCan, td.rnCap[0], td.rnCap[1], td.rnCap[2]),
                null);
            NutDuoi(L.T("Ra đong nước"), () => MoBangNuoc());
            return;
        }
        // The closing page shows once after success. With rnIt = 6, a submission of 6 moves gets
        // the praise line and 8 moves gets the longer one. A stored count of 0 adds neither, and
        // the button clears both the flag and the count.
        if (vuaXongNv23)
        {
            var doc = new List<string>();
            if (nuocSoBuocNop > 0)
                doc.Add(nuocSoBuocNop <= td.rnIt
                    ? L.F("Chỉ {0} lần rót! Ông nội ta ngày xưa cũng chỉ giỏi đến thế là cùng.", nuocSoBuocNop)
                    : L.F("Được rồi, đúng {0} lít! Rót hơi nhiều lần ({1} lần, khéo thì {2} lần là đủ), nhưng đúng là quý.", td.rnCan, nuocSoBuocNop, td.rnIt));
            foreach (var l in NhiemVu23DuLieu.LOI_KET) doc.Add(l);
            TrangNhieu(doc.ToArray(), L.T("Cảm ơn lão!"), () => { vuaXongNv23 = false; nuocSoBuocNop = 0; DongHoiThoai(); });
            return;
        }
        TrangChu(L.T("Mẻ cá giống ấy lớn nhanh lắm. Cảm ơn cháu lần nữa!"), null);
        NutDuoi(L.T("Đóng"), () => DongHoiThoai());
    }

    /// <summary>
    /// A move code is source*4 + target, where target 3 means empty the source and source 3 means
    /// fill. So 12+i fills barrel i, i*4+3 empties it, and 2 pours barrel 0 into barrel 2.
    /// </summary>
    void DiNuoc(int ma)
    {
        var td = TD;
        // Moves are ignored without progress data, with invalid capacities, or once 300 moves are
        // recorded.
        if (td == null || !NhiemVu23DuLieu.HopLe(td.rnCap, td.rnCan) || nuocBuoc.Count >= 300) return;
        // The levels are copied before the move so the loop below can tell whether anything
        // actually changed.
        var truoc = (int[])nuocCo.Clone();
        if (!NhiemVu23DuLieu.Di(td.rnCap, nuocCo, ma)) return;
        bool doi = false;
        for (int j = 0; j < nuocCo.Length; j++) if (nuocCo[j] != truoc[j]) { doi = true; break; }
        if (!doi) return; // nothing poured - not a step
        // Only moves that changed a level are stored, because undo rebuilds the state by replaying
        // this list.
        nuocBuoc.Add(ma);
        // Sound depends on the move: an empty plays note 0, a fill plays note 4 and a pour plays
        // note 2.
        HopNhac.ChoiNot(ma % 4 == 3 ? 0 : ma / 4 == 3 ? 4 : 2);
        MoBangNuoc();
    }

    void MoBangNuoc()
    {
        // The dialogue, any other panel and the previous water panel are all closed before the
        // panel is rebuilt.
        DongHoiThoai();
        DongBang();
        DongBangNuoc();
        var td = TD;
        // The panel only appears while quest 23 is at step 1 with valid data.
        if (td == null || td.nv != 23 || td.buoc != 1 || !NhiemVu23DuLieu.HopLe(td.rnCap, td.rnCan)) return;
        // The tag fingerprints the puzzle, for example "8-5-3:4". If the server changes the
        // capacities or the target, the levels and move history are wiped.
        string tag = td.rnCap[0] + "-" + td.rnCap[1] + "-" + td.rnCap[2] + ":" + td.rnCan;
        if (tag != nuocKhoa) { nuocKhoa = tag; System.Array.Clear(nuocCo, 0, nuocCo.Length); nuocBuoc.Clear(); }
        var p = GiaoDienChung.DungBang(transform, "BangDongNuoc", L.T("Đong Nước Muối"), new Vector2(1500, 980),
            THU_TU_SO, DongBangNuoc, out bangNuoc);
        GiaoDienChung.Chu(p, "Can", L.F("Cần đúng {0} lít", td.rnCan), new Vector2(0, 410), new Vector2(600, 54),
            34f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(p, "Buoc", L.F("Đã làm {0} bước", nuocBuoc.Count), new Vector2(-520, 410), new Vector2(380, 40),
            23f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
        GiaoDienChung.Chu(p, "It", L.F("Khéo thì {0} bước", td.rnIt), new Vector2(520, 410), new Vector2(380, 40),
            21f, TcUi.MO, TextAlignmentOptions.Right);
        // 3 wooden barrels, water level scaled by the largest bucket.
        int scale = Mathf.Max(td.rnCap[0], Mathf.Max(td.rnCap[1], td.rnCap[2]));
        // The largest barrel is drawn 400 units tall. With capacities 8, 5 and 3, perL is 50, so
        // the 5-litre barrel is 250 high.
        float perL = 400f / scale;
        float day = -150;
        var go = new Color(0.42f, 0.28f, 0.16f);
        for (int i = 0; i < 3; i++)
        {
            int idx = i;
            // The barrels sit at x = -460, 0 and 460 on a shared bottom line at y = -150.
            float x = -460 + i * 460;
            float h = td.rnCap[i] * perL;
            GiaoDienChung.Anh(p, "Vo" + i, new Vector2(x, day + h / 2f), new Vector2(214, h + 14), null, go);
            GiaoDienChung.Anh(p, "Long" + i, new Vector2(x, day + h / 2f + 3), new Vector2(194, h), null, new Color(0.13f, 0.10f, 0.08f));
            // The water uses the same scale as the barrel and the same +3 offset as the inner
            // fill, so it lines up with it. Empty barrels draw no water.
            float w = nuocCo[i] * perL;
            if (w > 0) GiaoDienChung.Anh(p, "Nuoc" + i, new Vector2(x, day + w / 2f + 3), new Vector2(194, w), null, new Color(0.30f, 0.62f, 0.92f, 0.95f));
            GiaoDienChung.Chu(p, "Ten" + i, L.F("Thùng {0} lít", td.rnCap[i]), new Vector2(x, day + h + 38), new Vector2(300, 40),
                24f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            // A barrel holding exactly the target amount gets a larger gold label.
            bool xong = nuocCo[i] == td.rnCan;
            GiaoDienChung.Chu(p, "Co" + i, L.F("{0} lít", nuocCo[i]), new Vector2(x, day + 30), new Vector2(190, 44),
                xong ? 30f : 26f, xong ? GiaoDienChung.VANG : GiaoDienChung.KEM, TextAlignmentOptions.Center, true);
            // 3 actions per barrel: fill, empty, pour to each other barrel
            GiaoDienChung.NutVang(p, "Muc" + i, L.T("Múc đầy"), new Vector2(x - 78, -230), new Vector2(150, 54), 21f, out _).onClick.AddListener(() => DiNuoc(12 + idx));
            GiaoDienChung.NutVang(p, "Bo" + i, L.T("Đổ bỏ"), new Vector2(x + 78, -230), new Vector2(150, 54), 21f, out _).onClick.AddListener(() => DiNuoc(idx * 4 + 3));
            // k places the two pour buttons side by side under each barrel, skipping the barrel
            // itself.
            int k = 0;
            for (int to = 0; to < 3; to++)
            {
                if (to == i) continue;
                // The target index is copied into a local so each button's closure keeps its own
                // value.
                int dich = to;
                GiaoDienChung.NutVang(p, "Rot" + i + to, L.F("Rót → {0}L", td.rnCap[to]), new Vector2(x - 78 + k * 156, -292), new Vector2(150, 54), 21f, out _).onClick.AddListener(() => DiNuoc(idx * 4 + dich));
                k++;
            }
        }
        // A full reset clears both the levels and the history, and the tag is left alone so the
        // puzzle stays the same.
        GiaoDienChung.NutVang(p, "LamLai", L.T("Đổ hết, làm lại"), new Vector2(-470, -385), new Vector2(300, 62), 23f, out _).onClick.AddListener(() =>
        {
            System.Array.Clear(nuocCo, 0, nuocCo.Length);
            nuocBuoc.Clear();
            MoBangNuoc();
        });
        // Undo removes the last move, then replays the rest from empty barrels with the capacities
        // current at click time. It is disabled when there is nothing to undo.
        var lui = GiaoDienChung.NutVang(p, "Lui", L.T("Lùi 1 bước"), new Vector2(-150, -385), new Vector2(260, 62), 23f, out _);
        lui.interactable = nuocBuoc.Count > 0;
        lui.onClick.AddListener(() =>
        {
            if (nuocBuoc.Count == 0) return;
            nuocBuoc.RemoveAt(nuocBuoc.Count - 1);
            System.Array.Clear(nuocCo, 0, nuocCo.Length);
            foreach (int m in nuocBuoc) NhiemVu23DuLieu.Di(TD.rnCap, nuocCo, m);
            MoBangNuoc();
        });
        var gui = GiaoDienChung.NutVang(p, "Nop", L.T("Mang cho Lão Ngư"), new Vector2(330, -385), new Vector2(420, 66), 26f, out _);
        // The submit button is only enabled while CoDu says the levels meet the target.
        gui.interactable = NhiemVu23DuLieu.CoDu(nuocCo, td.rnCan);
        gui.onClick.AddListener(() =>
        {
            // The guard repeats the enable check and blocks double submission until
            // KhiCoKetQuaNuoc clears choKetQua. The whole move list goes to the server, not just
            // the final levels.
            if (choKetQua || !NhiemVu23DuLieu.CoDu(nuocCo, TD.rnCan)) return;
            choKetQua = true;
            if (chuNuocKq != null) { chuNuocKq.text = "..."; chuNuocKq.color = GiaoDienChung.KEM; }
            PlayerStats.Instance?.CmdNvNopNuoc(nuocBuoc.ToArray());
            StartCoroutine(MoKhoaLenDay());
        });
        // The result label is kept in a field so the result handler can write the server's reply
        // into it.
        chuNuocKq = GiaoDienChung.Chu(p, "Kq", "", new Vector2(0, -450), new Vector2(1300, 36), 21f, TcUi.RUBY, TextAlignmentOptions.Center);
    }

    void DongBangNuoc()
    {
        // The text reference is cleared with the panel so a late result does not write into a
        // destroyed label.
        if (bangNuoc != null) Destroy(bangNuoc);
        bangNuoc = null;
        chuNuocKq = null;
    }

    void KhiCoKetQuaNuoc(bool dung, int soBuoc)
    {
        choKetQua = false;
        // On success the tag and history are cleared so the next panel starts fresh. The server's
        // move count is kept for the closing praise.
        if (dung)
        {
            DongBangNuoc();
            nuocKhoa = "";
            nuocBuoc.Clear();
            nuocSoBuocNop = soBuoc;
            vuaXongNv23 = true;
            trang = 0;
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f);
            MoHoiThoai("NPC_AutumnEvent");
        }
        else
        {
            // On failure the panel and moves stay in place so the player can keep pouring from
            // where they were.
            HopNhac.ChoiLacTong();
            if (chuNuocKq != null) { chuNuocKq.text = L.T("Lão Ngư lắc đầu: chưa đúng số lít đâu!"); chuNuocKq.color = TcUi.RUBY; }
        }
    }

    // ============ NV24 HẦM NGỤC - 5×5 chạm lan toả ============
    void VeHam24(NvChinhTienDo td)
    {
        var cfg = NhiemVuChinhConfig.Lay();
        int buoc = td.nv == 24 ? td.buoc : 3;
        if (buoc == 0)
        {
            string[] loi = new string[NhiemVu24DuLieu.LOI_GIAO.Length];
            // The intro lines are format strings that take the configured touch limit.
            for (int j = 0; j < loi.Length; j++) loi[j] = L.F(NhiemVu24DuLieu.LOI_GIAO[j], cfg.soChamToiDaNv24);
            TrangNhieu(loi, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
            return;
        }
        if (buoc == 1)
        {
            TrangChu(L.T("Đuốc vẫn đang chờ cháu. Nhớ: chạm một cây là 5 cây cùng đổi."), null);
            NutDuoi(L.T("Xuống hầm"), () => MoBangDuoc());
            return;
        }
        if (vuaXongNv24)
        {
            TrangNhieu(NhiemVu24DuLieu.LOI_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv24 = false; DongHoiThoai(); });
            return;
        }
        TrangChu(L.T("Đuốc dưới hầm giờ cháy ngày cháy đêm. Cảm ơn cháu!"), null);
        NutDuoi(L.T("Đóng"), () => DongHoiThoai());
    }

    void MoBangDuoc()
    {
        DongHoiThoai();
        DongBang();
        DongBangDuoc();
        var td = TD;
        if (td == null || td.nv != 24 || td.buoc != 1 || !NhiemVu24DuLieu.HopLe(td.dtBan)) return;
        // duocGoc holds the starting board. When the server board differs, the local board and
        // touch list restart from it.
        if (td.dtBan != duocGoc)
        {
            duocGoc = td.dtBan;
            duocBan = td.dtBan;
            duocCham.Clear();
        }
        var cfg = NhiemVuChinhConfig.Lay();
        var p = GiaoDienChung.DungBang(transform, "BangThapDuoc", L.T("Thắp Đuốc Hầm Cũ"), new Vector2(1300, 980),
            THU_TU_SO, DongBangDuoc, out bangDuoc);
        // The counter turns red once 3 or fewer touches remain, for example at 17 of 20.
        GiaoDienChung.Chu(p, "Cham", L.F("Đã chạm {0}/{1}", duocCham.Count, cfg.soChamToiDaNv24), new Vector2(-380, 410), new Vector2(460, 44),
            26f, cfg.soChamToiDaNv24 - duocCham.Count <= 3 ? TcUi.RUBY : GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(p, "Chay", L.F("Đang cháy {0}/{1}", NhiemVu24DuLieu.Dem(duocBan), 25), new Vector2(380, 410), new Vector2(460, 44),
            26f, GiaoDienChung.VANG, TextAlignmentOptions.Right, true);
        var go = new Color(0.42f, 0.28f, 0.16f);
        for (int o = 0; o < 25; o++)
        {
            int oo = o;
            // Cell o sits at row o/5 and column o%5 and is lit when bit o of duocBan is set. Row 0
            // is drawn at the top (y = 354) and column 2 at x = 0.
            int d = o / 5, c = o % 5;
            bool thap = (duocBan >> o & 1) != 0;
            var vt = new Vector2((c - 2) * 142f, 70f + (2 - d) * 142f);
            var cay = GiaoDienChung.Anh(p, "O" + o, vt, new Vector2(132, 132), null, thap ? new Color(0.36f, 0.22f, 0.10f) : new Color(0.11f, 0.09f, 0.08f));
            // Torch handle
            GiaoDienChung.Anh(cay.transform, "Can", new Vector2(0, -34), new Vector2(14, 56), null, go);
            if (thap)
            {
                GiaoDienChung.Anh(cay.transform, "Raldavex", new Vector2(0, 14), new Vector2(110, 110), HinhTron(), new Color(1f, 0.62f, 0.15f, 0.35f), false);
                GiaoDienChung.Anh(cay.transform, "Lua", new Vector2(0, 14), new Vector2(54, 74), HinhTron(), new Color(1f, 0.55f, 0.12f));
                GiaoDienChung.Anh(cay.transform, "Loi", new Vector2(0, 8), new Vector2(28, 40), HinhTron(), new Color(1f, 0.93f, 0.55f));
            }
            else GiaoDienChung.Anh(cay.transform, "Tro", new Vector2(0, -4), new Vector2(26, 18), HinhTron(), new Color(0.30f, 0.27f, 0.25f));
            // Raycasting is enabled on the cell image so the added Button receives clicks.
            cay.raycastTarget = true;
            var nb = cay.gameObject.AddComponent<Button>();
            nb.onClick.AddListener(() => ChamDuoc(oo));
        }
        GiaoDienChung.NutVang(p, "BayLai", L.T("Bày lại như cũ"), new Vector2(-300, -330), new Vector2(330, 64), 24f, out _).onClick.AddListener(() =>
        {
            // Resetting restores the starting board locally without asking the server.
            duocBan = duocGoc;
            duocCham.Clear();
            MoBangDuoc();
        });
        GiaoDienChung.NutVang(p, "Khac", L.T("Xin bàn khác"), new Vector2(300, -330), new Vector2(330, 64), 24f, out _).onClick.AddListener(() =>
        {
            if (choKetQua) return;
            // A new board comes from the server, and the same pending flag blocks repeat requests
            // meanwhile.
            choKetQua = true;
            PlayerStats.Instance?.CmdNvBayLaiDuoc();
            StartCoroutine(MoKhoaLenDay());
        });
        var meo = GiaoDienChung.Chu(p, "Meo", L.T("Mẹo: chạm một cây hai lần là như chưa chạm, và chạm trước hay sau đều ra cùng một kết quả. Thử làm sáng từng hàng từ trên xuống: cây nào hàng trên còn tắt thì chạm cây ngay dưới nó. Hàng cuối còn tắt thì đổi vài cây hàng đầu rồi làm lại."), new Vector2(0, -420), new Vector2(1180, 80), 19f, TcUi.MO, TextAlignmentOptions.Top);
        meo.enableAutoSizing = true; meo.fontSizeMin = 13; meo.fontSizeMax = 19;
    }

    void ChamDuoc(int o)
    {
        // Touches are ignored while a submission or board request is pending.
        if (choKetQua) return;
        var cfg = NhiemVuChinhConfig.Lay();
        bool thap = (duocBan >> o & 1) != 0;
        // The click note depends on the state before the touch: note 1 if the torch was lit, note
        // 5 if it was dark.
        duocBan = NhiemVu24DuLieu.Cham(duocBan, o);
        duocCham.Add(o);
        HopNhac.ChoiNot(thap ? 1 : 5);
        // 0x1FFFFFF has all 25 low bits set, meaning every torch is lit. The full touch list is
        // then sent for the server to check.
        if (duocBan == 0x1FFFFFF)
        {
            choKetQua = true;
            PlayerStats.Instance?.CmdNvThapDuoc(duocCham.ToArray());
            StartCoroutine(MoKhoaLenDay());
        }
        else if (duocCham.Count >= cfg.soChamToiDaNv24)
        {
            GameNotice.Show(L.T("Gió lùa qua hầm, đuốc lại về như cũ! Thử lại nhé."), GameNotice.Kind.Warn);
            duocBan = duocGoc;
            duocCham.Clear();
        }
        // The panel is rebuilt after every touch, including the solving one, so the board reflects
        // the latest state.
        MoBangDuoc();
    }

    void DongBangDuoc()
    {
        if (bangDuoc != null) Destroy(bangDuoc);
        bangDuoc = null;
    }

    void KhiCoKetQuaDuoc(bool dung)
    {
        choKetQua = false;
        if (dung)
        {
            DongBangDuoc();
            // Setting duocGoc to -1 marks no board as loaded before the closing dialogue opens.
            duocGoc = -1;
            duocCham.Clear();
            vuaXongNv24 = true;
            trang = 0;
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f);
            MoHoiThoai("NPC_HamNguc");
        }
        else
        {
            HopNhac.ChoiLacTong();
            GameNotice.Show(L.T("Có cây đuốc chưa bắt lửa, bày lại thử nhé."), GameNotice.Kind.Warn);
            // A rejected solution goes back to the starting board, and the panel is only redrawn
            // if it is open.
            duocBan = duocGoc;
            duocCham.Clear();
            if (bangDuoc != null) MoBangDuoc();
        }
    }

    // ============ NV25 GÁC SƯƠNG - 3 chuông ============
    void VeGacSuong25(NvChinhTienDo td)
    {
        // As in the other quests, progress on a different quest maps to step 3 and falls through
        // to the after-quest branches.
        int buoc = td.nv == 25 ? td.buoc : 3;
        if (buoc == 0)
        {
            TrangNhieu(NhiemVu25DuLieu.LOI_GIAO, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
            return;
        }
        if (buoc == 1)
        {
            // One bullet line is added per bell, saying either that it was picked up or which map
            // it fell on.
            string d = "";
            if (NhiemVu25DuLieu.HopLe(td))
            {
                for (int i = 0; i < 3; i++)
                    d += "\n• " + L.F("{0}: {1}", L.T(NhiemVu25DuLieu.TEN_CHUONG[i]), td.cgNhat[i] != 0 ? L.T("đã nhặt") : L.F("rơi ở {0}", TenMap.Hien(td.cgMap[i])));
            }
            TrangChu(L.F("Đã tìm được {0}/{1} chiếc. Tới đúng vùng chuông rơi rồi lắng tai nghe, tiếng to dần là đi đúng hướng.", NhiemVu25DuLieu.SoDaNhat(td), 3) + d, null);
            // The relocation button is offered only when some bell is still not picked up and
            // already has a known position.
            bool con = false;
            if (NhiemVu25DuLieu.HopLe(td))
                for (int i = 0; i < 3; i++) if (td.cgNhat[i] == 0 && td.cgCo[i] != 0) con = true;
            if (con) NutPhu(L.T("Chuông ở chỗ không tới được"), () => { PlayerStats.Instance?.CmdNvChuongDoiCho(); DongHoiThoai(); });
            NutDuoi(L.T("Đóng"), () => DongHoiThoai());
            return;
        }
        if (buoc == 2)
        {
            TrangChu(L.T("Đủ cả ba chiếc rồi! Nghe xem này... leng keng, leng keng. Để ta treo lên lại nào."), null);
            NutDuoi(L.T("Treo chuông lại"), () =>
            {
                // Hanging the bells uses the same pending guard as the puzzle submissions.
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvTreoChuong();
                StartCoroutine(MoKhoaLenDay());
            });
            return;
        }
        if (vuaXongNv25)
        {
            TrangNhieu(NhiemVu25DuLieu.LOI_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv25 = false; DongHoiThoai(); });
            return;
        }
        TrangChu(L.T("Ba chiếc chuông vẫn kêu đều mỗi khi có gió. Phố mình đỡ sương hẳn!"), null);
        NutDuoi(L.T("Đóng"), () => DongHoiThoai());
    }

    void CapNhatChuong(PlayerStats me)
    {
        var td = TD;
        // The first bell not yet picked up whose map name equals the player's current scene is the
        // one that can be heard.
        int chuongNgheThay = -1;
        if (me != null && td != null && td.nv == 25 && td.buoc == 1 && NhiemVu25DuLieu.HopLe(td))
        {
            string map = me.gameObject.scene.name;
            for (int i = 0; i < 3; i++)
                if (td.cgMap[i] == map && td.cgNhat[i] == 0) { chuongNgheThay = i; break; }
        }
        bool hien = false;
        bool dangNgan = false;
        if (chuongNgheThay >= 0 && td.cgCo[chuongNgheThay] == 0)
        {
            // Position not known yet - ask the server, rate-limited
            if (Time.unscaledTime >= henXinChoChuong)
            {
                henXinChoChuong = Time.unscaledTime + 4f;
                PlayerStats.Instance?.CmdNvChuongXinCho();
            }
        }
        else if (chuongNgheThay >= 0)
        {
            dangNgan = true;
            var cfg = NhiemVuChinhConfig.Lay();
            var banh = new Vector2(td.cgX[chuongNgheThay], td.cgY[chuongNgheThay]);
            var ta = (Vector2)me.transform.position;
            float xa = Vector2.Distance(banh, ta);
            // Strength falls off linearly with distance, and the hearing range is never below 5.
            // With range 30 and distance 12, manh = 0.6.
            float manh = Mathf.Clamp01(1f - xa / Mathf.Max(5f, cfg.ngheXaNv25));
            if (manh > 0 && Time.unscaledTime >= henChuong)
            {
                // The gap between chimes shrinks from 2.8 s to 0.6 s as strength rises, with ±15%
                // jitter (manh 0.6 gives about 1.48 s). Volume is 0.06 + 0.94·manh^1.6, about
                // 0.475 here. Pan follows the horizontal offset over 6 units, capped at ±0.9, and
                // pitch shifts by the vertical offset over 15, capped at ±0.12.
                henChuong = Time.unscaledTime + Mathf.Lerp(2.8f, 0.6f, manh) * Random.Range(0.85f, 1.15f);
                HopNhac.ChoiChuong(chuongNgheThay,
                    0.06f + 0.94f * Mathf.Pow(manh, 1.6f),
                    Mathf.Clamp((banh.x - ta.x) / 6f, -1f, 1f) * 0.9f,
                    1f + Mathf.Clamp((banh.y - ta.y) / 15f, -0.12f, 0.12f));
                songT = 0f;
                songManh = manh;
            }
            // The pick-up button is shown only within the pick-up radius and while no puzzle panel
            // is open.
            hien = xa <= cfg.banKinhNhatNv25 && !DangMoBang;
        }
        // This runs on every call, with dangNgan true only while a bell with a known position is
        // being heard.
        CapNhatSongChuong(me, dangNgan);
        if (!hien)
        {
            if (canvasChuong != null && canvasChuong.gameObject.activeSelf) canvasChuong.gameObject.SetActive(false);
            return;
        }
        DamBaoNutChuong();
        if (!canvasChuong.gameObject.activeSelf) canvasChuong.gameObject.SetActive(true);
        // The pick-up wait ends once henChoNhat passes, which re-enables the button.
        if (choNhat && Time.unscaledTime >= henChoNhat) choNhat = false;
        nutNhatChuong.interactable = !choNhat;
        var cam = Camera.main;
        // Without a main camera the canvas stays active but is not repositioned this call.
        if (cam == null) return;
        var baseR = HinhCua(MA_TOI, me.transform);
        // The button is anchored just below the sprite's bounds when one is found, otherwise 0.2
        // units below the player's position.
        Vector3 dinh = baseR != null && baseR.sprite != null
            ? new Vector3(baseR.bounds.center.x, baseR.bounds.min.y - 0.05f, 0)
            : me.transform.position - new Vector3(0, 0.2f, 0);
        canvasChuong.transform.position = dinh;
        if (canvasChuong.worldCamera != cam) canvasChuong.worldCamera = cam;
        if (baseR != null)
        {
            canvasChuong.sortingLayerID = baseR.sortingLayerID;
            // The canvas uses the sprite's sorting layer, 40 orders higher, so it draws above the
            // character.
            canvasChuong.sortingOrder = baseR.sortingOrder + 40;
        }
    }
}
