/*
 * Server-side handlers and client callbacks for two seasonal events on PlayerStats: the Tết event
 * (hanging lì xì on the mai tree for lộc, a free daily pick, opening bánh and lì xì, admin
 * control) and the Hoa event (bundling flowers into bouquets). Each ServerRpc first throttles with
 * SkChanSpam or HoaChanSpam, then checks event readiness, inventory and the Sức Khoẻ cost. It
 * removes items or currency, grants rewards and then answers through a TargetRpc that forwards to
 * SuKienTetClient, SuKienHoaClient or MoBanhTetFx. Per-player event progress comes from
 * SuKienTet.LayNguoi and must be written back with SuKienTet.Luu after each change.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public partial class PlayerStats
{
    // ================= SỰ KIỆN TẾT · NPC Ông Đồ =================

    // Treo lì xì (vàng/đỏ) lên cây mai → lộc.
    [ServerRpc]
    public void CmdSkTreo(int loai, int so)
    {
        // Throttle first so rapid repeats never touch inventory or the event record.
        if (SkChanSpam(0.3f) || !SkSanSang()) return;
        SuKienTetConfig cfg = SuKienTetConfig.Lay();
        DatabaseManager.SuKienNguoiDb nguoi = SuKienTet.LayNguoi(this);
        // A null record means the event data is not loaded yet, so nothing is consumed and the
        // player is told to retry.
        if (nguoi == null) { SkBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây.")); return; }

        // Only loai 1 selects gold; every other value, including invalid ones, falls back to red.
        bool vang = loai == 1;
        string ten = SkTen(vang ? "TET_li_xi_vang" : "TET_li_xi_do"); // "Lì xì vàng / đỏ"
        int co = ServerCountItem(ten);
        if (co <= 0) { SkBao(L.S("Bạn không có {0}.", ten)); return; }
        // The requested count is forced into 1..min(owned, 999); for example owning 4 and asking
        // 10 gives 4, and asking 0 gives 1.
        so = Mathf.Clamp(so, 1, Mathf.Min(co, 999));
        // NPC Sức Khoẻ: thiếu Sức Khoẻ → giảm số lì xì được treo; hết Sức Khoẻ → không treo được.
        SucKhoeSuKienConfig kkCfg = SucKhoeSuKienConfig.Lay();
        // SkkSoLanDu returns how many of the requested hangings the player's Sức Khoẻ covers, so
        // the count can only shrink here, before any item is consumed.
        int kSo = SkkSoLanDu(kkCfg.tetTreoLiXi, so);
        if (kSo <= 0) { SkkBaoThieu(SkkChiPhi(kkCfg.tetTreoLiXi)); return; }
        SkkBaoGiam(kSo, so);
        so = kSo;
        // Consumption happens only after every check has passed; if it fails the player keeps both
        // the items and the Sức Khoẻ.
        if (!ServerTryConsumeItem(ten, so)) { SkBao(L.S("Bạn không có {0}.", ten)); return; }
        TargetRemoveItemFromBackpack(Owner, ten, so);
        // Sức Khoẻ is charged for the final count only after the items are actually removed.
        SkkTru(kkCfg.tetTreoLiXi, so);

        // Lộc scales per envelope, e.g. locVang 5 and 3 gold envelopes give 15.
        int diem = (vang ? cfg.locVang : cfg.locDo) * so;
        nguoi.loc += diem;
        SuKienTet.Luu(nguoi);
        // The same points are added to the player's own total, saved, and also added to the
        // event-wide total through CongLoc.
        SuKienTet.CongLoc(diem);
        SkBao(L.S("Đã treo {0} {1} lên cây mai: +{2} lộc (tổng {3}).", so, ten, diem, nguoi.loc));
        SkGuiThongTin(true);
    }

    // Hái lộc đầu xuân MIỄN PHÍ (1 lì xì vàng / ngày).
    [ServerRpc]
    public void CmdSkHaiLoc()
    {
        if (SkChanSpam(1f) || !SkSanSang()) return;
        SuKienTetConfig cfg = SuKienTetConfig.Lay();
        DatabaseManager.SuKienNguoiDb nguoi = SuKienTet.LayNguoi(this);
        if (nguoi == null) { SkBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây.")); return; }
        // Today's day number comes from the current Unix time shifted by gioLechNgay, so the daily
        // reset follows that offset rather than UTC midnight.
        int nay = SuKienTetConfig.NgayVN(SuKienTetConfig.BayGioUnix(), cfg.gioLechNgay);
        // One pick per day: the stored day equals today once a pick has succeeded.
        if (nguoi.ngayHai == nay) { SkBao(L.S("Hôm nay bạn đã hái lộc rồi, mai quay lại nhé!")); return; }

        ItemData item = SkMon("TET_li_xi_vang");
        if (item == null) return;
        // Sức Khoẻ is only checked here; it is charged after the item is really added.
        if (!SkkDu(SucKhoeSuKienConfig.Lay().tetHaiLoc, 1)) return;
        int themDuoc = ServerAddItem(item, 1);
        // With a full backpack nothing is recorded, so today's pick stays available.
        if (themDuoc <= 0) { SkBao(L.S("Ba lô đầy! Dọn bớt rồi hái lộc lại (lượt hôm nay vẫn còn).")); return; }
        TargetAddItemToBackpack(Owner, item, themDuoc);
        SkkTru(SucKhoeSuKienConfig.Lay().tetHaiLoc, 1);
        // The day is stamped only after the item and Sức Khoẻ charge succeed.
        nguoi.ngayHai = nay;
        SuKienTet.Luu(nguoi);
        SkBao(L.S("Hái lộc đầu xuân: +1 {0}!", item.itemName));
        GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 14f);
        SkGuiThongTin(false);
    }

    // Xin thông tin bảng lộc (kemTop: kèm bảng xếp hạng).
    [ServerRpc]
    public void CmdSkXin(bool kemTop)
    {
        // Unlike the other Tết commands this skips SkSanSang, so status can be requested at any
        // time; DamBao runs before anything is sent.
        if (SkChanSpam(0.5f)) return;
        SuKienTet.DamBao();
        // Trạng thái cây mai — gửi mọi lần.
        SkGuiTrangThai();
        SkGuiThongTin(kemTop);
    }

    [TargetRpc]
    private void TargetSkThongTin(NetworkConnection conn, int diem, int loc, bool daHai, int hang, long tongLoc, bool coTop, string[] topTen, int[] topLoc)
    {
        // Passes the player's points, lộc, whether today's pick is used, rank, the event total and
        // an optional top list to the client UI.
        SuKienTetClient.NhanThongTin(diem, loc, daHai, hang, tongLoc, coTop, topTen, topLoc);
    }

    // Mở bánh chưng/dày (gom nguyên liệu, có thể rớt "Gói tiếp") hoặc lì xì (tiền + kim cương).
    [ServerRpc]
    public void CmdSkMo(int viTri, string tenMon, int so)
    {
        if (SkChanSpam(0.6f) || !SkSanSang()) return;
        SuKienTetConfig cfg = SuKienTetConfig.Lay();
        InventorySaveData data = ParseServerInventory();
        // Rejects the request unless the named item really sits in the given slot.
        if (!KhopMonTaiO(data, viTri, tenMon)) return;
        ItemData mon = SkMon(data.items[viTri].itemName);
        if (mon == null) return;

        // Maps the item asset name to a type: 0 bánh chưng, 1 bánh dày, 2 red lì xì, 3 gold lì xì;
        // anything else is -1 and refused.
        int loai = mon.name == "TET_banh_chung" ? 0
                 : mon.name == "TET_banh_day"  ? 1
                 : mon.name == "TET_li_xi_do"  ? 2
                 : mon.name == "TET_li_xi_vang" ? 3 : -1;
        if (loai < 0) { SkBao(L.S("Món này mang tới Ông Đồ để gói bánh.")); return; }

        int covat = ServerCountItem(mon.itemName);
        // The count is capped by owned copies and toiDaMotLan, with the cap raised to at least 1
        // when toiDaMotLan is 0 or negative.
        so = Mathf.Clamp(so, 1, Mathf.Min(covat, Mathf.Max(1, cfg.toiDaMotLan)));
        if (covat <= 0) return;

        // Rewards are summed by item name with their rarity tier, so repeated drops of one item
        // become one line.
        var nguyen = new Dictionary<string, int>();
        var bac = new Dictionary<string, int>(); // kèm bậc hiếm để sắp xếp hiển thị
        long xu = 0;
        int kc = 0;
        bool trungLon = false;
        string baoTin = "";

        if (loai <= 1) // bánh chưng (0) / bánh dày (1) — gom nguyên liệu
        {
            List<SuKienTetConfig.NhomRuot> dsNhom = loai == 0 ? cfg.ruotChung : cfg.ruotDay;
            for (int v = 0; v < so; v++)
            {
                // Each bánh chưng rolls a second drop group with tiLeMonHaiChung percent chance;
                // bánh dày always rolls one group.
                int nhom = 1 + (loai == 0 && UnityEngine.Random.value * 100f < cfg.tiLeMonHaiChung ? 1 : 0); // 1-2
                for (int n = 0; n < nhom; n++)
                {
                    SuKienTetConfig.NhomRuot nhomRot = SuKienTet.BocNhom(dsNhom);
                    // A "goi_tiep" group grants its whole fixed ingredient list at tier 0 instead
                    // of one weighted item.
                    if (nhomRot.ma == "goi_tiep")
                    {
                        foreach (SuKienTetConfig.NguyenLieu nl in nhomRot.goiTiep) Cong(nguyen, bac, nl.ten, nl.so, 0);
                    }
                    else
                    {
                        string tenMonThuong = SuKienTet.BocTrongSo(nhomRot.mon);
                        if (!string.IsNullOrEmpty(tenMonThuong))
                            Cong(nguyen, bac, tenMonThuong, Mathf.Max(1, nhomRot.soLuong), Mathf.Max(nhomRot.bac, cfg.BacCua(tenMonThuong)));
                    }
                }
            }
        }
        else // lì xì đỏ / vàng — tiền + kim cương
        {
            List<SuKienTetConfig.MocLiXi> dsMoc = loai == 2 ? cfg.liXiDo : cfg.liXiVang;
            for (int v = 0; v < so; v++)
            {
                SuKienTetConfig.MocLiXi moc = SuKienTet.BocLiXi(dsMoc);
                xu += moc.xu;
                kc += moc.kc;
                // One big envelope marks the whole opening as a big win.
                if (moc.xu >= cfg.xuTrungLon || moc.kc >= cfg.kcTrungLon) trungLon = true;
                if (moc.baoChat)
                {
                    string txt = moc.kc > 0 ? string.Format("{0} Kim Cương", moc.kc) : string.Format("{0:N0} xu", moc.xu);
                    // The first coin announcement is kept unless a diamond one appears, which
                    // always replaces it, so a diamond prize is the one broadcast.
                    if (baoTin.Length == 0 || moc.kc > 0) baoTin = txt;
                }
            }
        }

        // Gói danh sách hiển thị: món thường sắp bậc hiếm tăng dần, rồi xu, rồi KC.
        var tenMon2 = new List<string>(nguyen.Keys);
        // Items sort by tier ascending and, within one tier, by amount descending.
        tenMon2.Sort((d, a) => bac[d] == bac[a] ? nguyen[a].CompareTo(nguyen[d]) : bac[d].CompareTo(bac[a]));
        var hien = new List<string>();
        var soHien = new List<int>();
        var bacHien = new List<int>();
        foreach (string t in tenMon2) { hien.Add(t); soHien.Add(nguyen[t]); bacHien.Add(bac[t]); }
        // Coins are clamped to int range for display; they show at tier 4 only for a big win with
        // no diamonds, otherwise tier 2.
        if (xu > 0) { hien.Add("#xu"); soHien.Add((int)Mathf.Min(xu, int.MaxValue)); bacHien.Add(trungLon && kc == 0 ? 4 : 2); }
        if (kc > 0) { hien.Add("#kc"); soHien.Add(kc); bacHien.Add(4); }

        // Báo cho chủ trước khi trừ đồ (nếu trừ thất bại thì đồ vẫn nằm nguyên trong ba lô).
        TargetSkMo(Owner, loai, so, hien.ToArray(), soHien.ToArray(), bacHien.ToArray(), trungLon);
        if (!ServerTryConsumeItem(mon.itemName, so)) return;
        TargetRemoveItemFromBackpack(Owner, mon.itemName, so);

        // Rewards are granted only after the opened items are removed.
        foreach (string t in tenMon2) SkThemDo(SkMon(t), nguyen[t], L.S("quà mở {0}", mon.itemName));
        if (xu > 0) AddCoins((int)Mathf.Min(xu, int.MaxValue));
        if (kc > 0) AddDiamonds(kc);
        // The world chat message is sent only when some drawn envelope had baoChat set.
        if (baoTin.Length > 0) SuKienTet.ChatTheGioi(playerName.Value + " mở " + mon.itemName + " trúng " + baoTin + "! Chúc mừng năm mới!");
        ThanhTuu.Cong(this, LoaiThanhTuu.MoHopQua, so); // thành tựu (mở gói bánh/lì xì)
    }

    [TargetRpc]
    private void TargetSkMo(NetworkConnection conn, int loai, int soCai, string[] ten, int[] so, int[] bac, bool trungLon)
    {
        // The backpack refresh starts only when the effect reports it played.
        if (MoBanhTetFx.Phat(loai, soCai, ten, so, bac, trungLon))
            BatDauHoanKho();
    }

    // Admin điều khiển sự kiện (Bat / GiaHan / KetThuc / Huy / TrangThai).
    [ServerRpc]
    public void CmdSkAdmin(int lenh, int soNgay, string xacNhan)
    {
        // Non-admins are dropped silently, before throttling.
        if (IsAdmin <= 0) return;
        if (SkChanSpam(1f)) return;
        string tb;
        switch (lenh)
        {
            case 1: tb = SuKienTet.AdminBat(soNgay); break;
            case 2: tb = SuKienTet.AdminGiaHan(soNgay); break;
            case 3: tb = SuKienTet.AdminKetThuc(true); break;
            // Command 4 ends the event without gifts and runs only when the confirmation text is
            // exactly "HUY"; otherwise it returns the instruction message.
            case 4: tb = (xacNhan == "HUY") ? SuKienTet.AdminKetThuc(false) : "Gõ HUY vào ô xác nhận để huỷ (không phát quà)."; break;
            // Any unknown command number just returns the status.
            default: tb = SuKienTet.AdminTrangThai(); break;
        }
        Debug.Log($"[Admin] {accountUsername} · sự kiện Tết lệnh {lenh}: {tb}");
        // The reply always appends the current status after the command result.
        TargetSkAdmin(Owner, tb + "\n" + SuKienTet.AdminTrangThai());
    }

    [TargetRpc]
    private void TargetSkAdmin(NetworkConnection conn, string cau)
    {
        SuKienTetClient.NhanAdmin(cau);
    }

    // Server → client: trạng thái sự kiện Hoa.
    [TargetRpc]
    private void TargetHoaTrangThai(NetworkConnection conn, bool chay, int dip, long ketThuc, long tongBo)
    {
        SuKienHoaClient.NhanTrangThai(chay, dip, ketThuc, tongBo);
    }

    // Client → server: gói bó hoa (loai 1 = vàng, còn lại = hồng) từ hoa trong ba lô.
    [ServerRpc]
    public void CmdHoaGoi(int loai, int so)
    {
        if (HoaChanSpam(0.3f)) return;
        SuKienHoa.DamBao();
        if (!SuKienHoa.DangChay) { HoaBao(L.S("Sự kiện Hoa chưa diễn ra hoặc đã kết thúc.")); return; }

        SuKienHoaConfig cfg = SuKienHoaConfig.Lay();
        bool vang = loai == 1;
        ItemData bo = ItemData.FindItem(vang ? "BOHOA_vang" : "BOHOA_hong");
        if (bo == null) { HoaBao("Thiếu dữ liệu bó hoa trên máy chủ."); return; }
        // The request is clamped to 1..toiDaMotLan, with a cap of at least 1.
        so = Mathf.Clamp(so, 1, Mathf.Max(1, cfg.toiDaMotLan));

        int hoaMoiBo = Mathf.Max(1, vang ? cfg.hoaRuyBangVang : cfg.hoaRuyBangHong);
        // Gold bouquets cost diamonds and pink cost coins, each per bouquet.
        long giaMoiBo = vang ? cfg.kcRuyBangVang : cfg.xuRuyBangHong;

        // Gom miếng hoa trong ba lô (mọi loại hoa).
        InventorySaveData data = ParseServerInventory();
        var hoa = new System.Collections.Generic.Dictionary<string, int>();
        var gia = new System.Collections.Generic.Dictionary<string, int>();
        if (data?.items != null)
        {
            foreach (InventoryItemData s in data.items)
            {
                ItemData def = s == null ? null : ItemData.FindItem(s.itemName);
                if (def == null || !SuKienHoaConfig.LaHoa(def.name)) continue;
                // Amounts from every slot of the same flower are summed under its display name,
                // and its sell price is recorded for the ordering below.
                hoa[def.itemName] = (hoa.TryGetValue(def.itemName, out int c) ? c : 0) + s.amount;
                gia[def.itemName] = def.sellPrice;
            }
        }
        int tongHoa = 0;
        foreach (int v in hoa.Values) tongHoa += v;

        // Kiểm tra đủ hoa + tiền cho `so` bó.
        long tien = vang ? diamonds.Value : coins.Value;
        var thieu = new System.Collections.Generic.List<string>();
        // Shortfalls are computed for the full request, e.g. 10 flowers per bouquet, 3 bouquets
        // and 25 flowers reports 5 missing.
        if (tongHoa < hoaMoiBo * so) thieu.Add(L.S("{0} bông hoa", hoaMoiBo * so - tongHoa));
        if (tien < giaMoiBo * so) thieu.Add(vang ? L.S("{0} Kim Cương", giaMoiBo * so - tien) : L.S("{0:N0} xu", giaMoiBo * so - tien));
        if (thieu.Count > 0)
        {
            HoaBao(L.S("Thiếu {0} để gói {1} {2}.", string.Join(", ", thieu), so, bo.itemName));
            TargetHoaGoiXong(Owner, false);
            return;
        }

        // Chỗ trống ba lô → số bó thực tế; thiếu Sức Khoẻ → chỉ gói được bấy nhiêu.
        int choGoi = HoaConCho(bo, so);
        if (choGoi <= 0) { HoaBao(L.S("Ba lô đầy, dọn bớt rồi gói nhé.")); TargetHoaGoiXong(Owner, false); return; }
        so = choGoi;
        SucKhoeSuKienConfig kkCfg = SucKhoeSuKienConfig.Lay();
        int kSo = SkkSoLanDu(kkCfg.hoaGoiBo, so);
        if (kSo <= 0) { SkkBaoThieu(SkkChiPhi(kkCfg.hoaGoiBo)); TargetHoaGoiXong(Owner, false); return; }
        SkkBaoGiam(kSo, so);
        so = kSo;

        // Trừ hoa từ rẻ → đắt (để dành hoa hiếm)
        var phim = new System.Collections.Generic.List<string>(hoa.Keys);
        // Cheapest flowers by sell price go first, with ties ordered by name so the choice is
        // repeatable.
        phim.Sort((c, a) => gia[c] == gia[a] ? string.CompareOrdinal(c, a) : gia[c].CompareTo(gia[a]));
        int conCan = hoaMoiBo * so;
        var donDung = new System.Collections.Generic.List<string>();
        foreach (string ten in phim)
        {
            if (conCan <= 0) break;
            int tru = Mathf.Min(conCan, hoa[ten]);
            if (tru <= 0) continue;
            // If one kind cannot be consumed the loop moves to the next kind with the same
            // remaining need.
            if (!ServerTryConsumeItem(ten, tru)) continue;
            TargetRemoveItemFromBackpack(Owner, ten, tru);
            conCan -= tru;
            donDung.Add($"{tru} {ten}");
        }
        if (vang) SpendDiamonds((int)(giaMoiBo * so));
        else SpendCoins((int)(giaMoiBo * so));

        // ServerAddItem returns how many bouquets actually fit, and that number is what gets
        // reported and sent to the client.
        int themDuoc = ServerAddItem(bo, so);
        if (themDuoc > 0) TargetAddItemToBackpack(Owner, bo, themDuoc);
        SkkTru(kkCfg.hoaGoiBo, so);
        HoaBao(L.S("Đã gói {0} {1} (dùng {2}).", themDuoc, bo.itemName, string.Join(", ", donDung)));
        TargetHoaGoiXong(Owner, themDuoc > 0);
    }
}
