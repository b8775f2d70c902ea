/*
 * Handles the server side of seasonal events for one player: picking up gift boxes dropped by a
 * moving vehicle, opening stocking and bag items, trading event points plus coins for listed
 * items, admin event commands, and picking a side in a second event. Each Cmd method first runs a
 * spam throttle and, where used, a readiness check. It then validates against config and
 * server-side inventory, changes shared event state, and reports back to the owner through
 * TargetRpc callbacks that forward to client-side UI classes. When opening items, rewards are
 * rolled and the result animation is sent before the items are consumed.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;

public partial class PlayerStats
{
    // ─── Giáng Sinh: hộp quà rơi từ xe ───

    [TargetRpc]
    private void TargetGsQuaDi(NetworkConnection conn, int soQua)
    {
        XeTuanLocVe.NhanQuaDi(soQua);
    }

    [ServerRpc]
    public void CmdGsNhatQua(int id)
    {
        // Uses a 0.3 s throttle; a throttled or not-ready call returns without any message.
        if (GsChanSpam(0.3f) || !GsSanSang()) return;

        var cfg = GiangSinhConfig.Lay();
        GiangSinh.Xe xe = GiangSinh.XeDang;
        GiangSinh.Qua qua = GiangSinh.TimQua(id);
        // A missing vehicle, a missing box, or a player outside the configured vehicle scene all
        // get the same "already taken" message.
        if (xe == null || qua == null || gameObject.scene.name != cfg.sceneXe)
        {
            GsBao(L.S("Hộp quà này đã có người nhặt rồi."));
            return;
        }
        // Hộp chưa chạm đất thì chưa nhặt được
        if (Time.unscaledTime - xe.batDau < qua.roi - 0.2f) return;
        // Distance is measured in 2D, so z is ignored.
        if (Vector2.Distance((Vector2)transform.position, qua.p) > cfg.banKinhNhat)
        {
            GsBao(L.S("Lại gần hộp quà hơn nhé!"));
            return;
        }

        // The per-drop counter is keyed by account username, so the limit applies per account for
        // each drop. An account with no entry counts as 0.
        int daNhat = xe.daNhat.TryGetValue(accountUsername, out int n) ? n : 0;
        if (daNhat >= cfg.nhatToiDa)
        {
            GsBao(L.S("Lượt thả này bạn đã nhặt đủ {0} hộp — nhường người khác nhé!", cfg.nhatToiDa));
            return;
        }

        ItemData hop = ItemData.FindItem("Hop_Qua");
        if (hop == null)
        {
            GsBao("Thiếu dữ liệu Hộp Quà Mùa Đông trên máy chủ.");
            return;
        }
        // Free space for one box is checked before the box is removed from the world, so a full
        // backpack leaves the box for someone else.
        if (ServerChoTrongConLai(hop, 1) < 1)
        {
            GsBao(L.S("Ba lô đầy, dọn bớt rồi nhặt nhé!"));
            return;
        }

        var skk = SucKhoeSuKienConfig.Lay();
        if (!SkkDu(skk.gsNhatQua, 1)) return;

        // State changes only once every check has passed: remove the box, bump the counter, deduct
        // stamina, then grant the item.
        GiangSinh.BoQua(qua);
        xe.daNhat[accountUsername] = daNhat + 1;
        SkkTru(skk.gsNhatQua, 1);

        // ServerAddItem returns how many were actually added; the client is only told when that is
        // above zero.
        int them = ServerAddItem(hop, 1);
        if (them > 0) TargetAddItemToBackpack(Owner, hop, them);

        GsBao(L.S("Nhặt được {0}! ({1}/{2} lượt này)", hop.itemName, daNhat + 1, cfg.nhatToiDa));
        GameAudioManager.PlayAt("coin", transform.position, gameObject, 14f);
    }

    // ─── Mở Chiếc Tất Noel: ra Kim Cương ───

    [ServerRpc]
    public void CmdGsMoTat(int viTri, string tenMon, int so)
    {
        if (GsChanSpam(0.6f)) return;

        var cfg = GiangSinhConfig.Lay();
        InventorySaveData inv = ParseServerInventory();
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;

        // The item is resolved from the server inventory slot rather than from the client's
        // string.
        ItemData tat = ItemData.FindItem(inv.items[viTri].itemName);
        if (!GiangSinhConfig.LaTat(tat)) return;

        int co = ServerCountItem(tat.itemName);
        if (co <= 0) return;
        // Example: asking for 50 with 8 owned and a cap of 10 opens 8. A request of 0 becomes 1,
        // and a cap of 0 or less is treated as 1.
        so = Mathf.Clamp(so, 1, Mathf.Min(co, Mathf.Max(1, cfg.toiDaMoMotLan)));

        int tong = 0;
        int lonNhat = 0;
        for (int i = 0; i < so; i++)
        {
            // Each stocking is rolled independently; the sum is granted and the largest single
            // roll is kept for the announcement.
            int kc = cfg.BocKcTat();
            tong += kc;
            lonNhat = Mathf.Max(lonNhat, kc);
        }

        // Animation type 12 shows a single tier-4 "#kc" entry holding the total. The big-win flag
        // uses the largest single roll, not the total.
        TargetGsMo(Owner, 12, so, new[] { "#kc" }, new[] { tong }, new[] { 4 }, lonNhat >= 7);

        // Diamonds are added only if the stockings are consumed.
        if (!ServerTryConsumeItem(tat.itemName, so)) return;
        TargetRemoveItemFromBackpack(Owner, tat.itemName, so);
        AddDiamonds(tong);

        if (lonNhat >= 7)
            GiangSinh.ChatTheGioi(string.Format("{0} mở Chiếc Tất Noel trúng {1} Kim Cương!", playerName.Value, lonNhat));
        ThanhTuu.Cong(this, LoaiThanhTuu.MoHopQua, so);
    }

    // ─── Mở Túi Quà Noel: bốc món theo nhóm ───

    [ServerRpc]
    public void CmdGsMoTui(int viTri, string tenMon, int so)
    {
        if (GsChanSpam(0.6f)) return;

        var cfg = GiangSinhConfig.Lay();
        InventorySaveData inv = ParseServerInventory();
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;

        ItemData tui = ItemData.FindItem(inv.items[viTri].itemName);
        if (!GiangSinhConfig.LaTui(tui)) return;

        int co = ServerCountItem(tui.itemName);
        if (co <= 0) return;
        so = Mathf.Clamp(so, 1, Mathf.Min(co, Mathf.Max(1, cfg.toiDaMoMotLan)));

        var gom = new Dictionary<string, int>();
        var bac = new Dictionary<string, int>();
        string monLon = "";
        for (int i = 0; i < so; i++)
        {
            // Each draw picks a group, then a weighted item inside it. A null group or an empty
            // name skips that draw, yet all `so` bags are still consumed.
            SuKienTetConfig.NhomRuot nhom = SuKienTet.BocNhom(cfg.ruotTui);
            string mon = nhom != null ? SuKienTet.BocTrongSo(nhom.mon) : null;
            if (string.IsNullOrEmpty(mon)) continue;

            // The displayed tier is the higher of the group's tier and the item's own configured
            // tier.
            int b = Mathf.Max(nhom.bac, cfg.BacCua(mon));
            Cong(gom, bac, mon, Mathf.Max(1, nhom.soLuong), b);
            // Only tier-4-or-higher items from the "hop" group trigger a world announcement, and
            // the last such draw wins.
            if (b >= 4 && nhom.ma == "hop") monLon = mon;
        }

        // Bậc thấp trước; cùng bậc thì món nhiều hơn đứng trước
        var thuTu = new List<string>(gom.Keys);
        // Example: A (tier 1, ×5), B (tier 1, ×2), C (tier 4, ×1) sorts to A, B, C.
        thuTu.Sort((x, y) =>
        {
            if (bac[x] == bac[y]) return gom[y].CompareTo(gom[x]);
            return bac[x].CompareTo(bac[y]);
        });

        var ten = new List<string>();
        var soLuong = new List<int>();
        var bacMon = new List<int>();
        foreach (string mon in thuTu)
        {
            ten.Add(mon);
            soLuong.Add(gom[mon]);
            bacMon.Add(bac[mon]);
        }

        TargetGsMo(Owner, 13, so, ten.ToArray(), soLuong.ToArray(), bacMon.ToArray(), false);

        if (!ServerTryConsumeItem(tui.itemName, so)) return;
        TargetRemoveItemFromBackpack(Owner, tui.itemName, so);

        // Each distinct item is granted once with its summed amount, in the sorted order.
        foreach (string mon in thuTu)
            SkThemDo(ItemData.FindItem(mon), gom[mon], L.S("quà mở {0}", tui.itemName), L.S("Quà Giáng Sinh (ba lô đầy)"));

        if (!string.IsNullOrEmpty(monLon))
            GiangSinh.ChatTheGioi(playerName.Value + " mở Túi Quà Noel trúng " + (ItemData.FindItem(monLon)?.itemName ?? monLon) + "!");
        ThanhTuu.Cong(this, LoaiThanhTuu.MoHopQua, so);
    }

    [TargetRpc]
    private void TargetGsMo(NetworkConnection conn, int loai, int soCai, string[] ten, int[] so, int[] bac, bool trungLon)
    {
        if (MoBanhTetFx.Phat(loai, soCai, ten, so, bac, trungLon))
            BatDauHoanKho();
    }

    // ─── Đổi điểm Giáng Sinh lấy quà ───

    [ServerRpc]
    public void CmdGsDoi(int chiSo, int so)
    {
        if (GsChanSpam(0.3f) || !GsSanSang()) return;

        var cfg = GiangSinhConfig.Lay();
        // The index comes from the client, so it is bounds-checked against the exchange list.
        if (chiSo < 0 || chiSo >= cfg.quay.Count) return;

        GiangSinhConfig.MonQuay mon = cfg.quay[chiSo];
        ItemData item = ItemData.FindItem(mon.ten);
        if (item == null)
        {
            GsBao("Món này chưa có trên máy chủ.");
            return;
        }

        GiangSinh.Nguoi nguoi = GsNguoi();
        if (nguoi == null) return;

        // Type-2 entries allow up to 300 per trade and others 5; points and coins then lower this.
        // With diem 10, 35 points, xu 100, 250 coins and a request of 5, the result is min(5, 3) =
        // 3, then min(3, 2) = 2.
        so = Mathf.Clamp(so, 1, mon.kieu == 2 ? 300 : 5);
        // Max(1) guards the division below against a zero or negative point cost.
        int diem = Mathf.Max(1, mon.diem);
        so = Mathf.Min(so, nguoi.d.diem / diem);
        if (mon.xu > 0) so = Mathf.Min(so, coins.Value / mon.xu);
        if (so <= 0)
        {
            GsBao(L.S("Chưa đủ: cần {0} điểm + {1:N0} xu (đang có {2} điểm, {3:N0} xu).", diem, mon.xu, nguoi.d.diem, coins.Value));
            return;
        }

        int them = ServerAddItem(item, so);
        if (them <= 0)
        {
            GsBao(L.S("Ba lô đầy, dọn bớt rồi đổi lại."));
            return;
        }
        TargetAddItemToBackpack(Owner, item, them);

        // Points and coins are charged only for `them`, the amount that actually fit in the
        // backpack. Points are saved before coins are spent.
        nguoi.d.diem -= diem * them;
        GiangSinh.LuuDiem(nguoi);
        if (mon.xu > 0) SpendCoins(mon.xu * them);

        GsBao(L.S("Đã đổi {0} {1} (−{2} điểm, −{3:N0} xu).", them, item.itemName, diem * them, mon.xu * them));
        GsGuiThongTin();
    }

    [ServerRpc]
    public void CmdGsXin()
    {
        if (GsChanSpam(0.5f)) return;
        // Event state is ensured before both status and info are pushed to the client.
        GiangSinh.DamBao();
        GsGuiTrangThai();
        GsGuiThongTin();
    }

    [TargetRpc]
    private void TargetGsThongTin(NetworkConnection conn, int diem, int tat, int demNguoiTuyet)
    {
        GiangSinhClient.NhanThongTin(diem, tat, demNguoiTuyet);
    }

    // ─── Lệnh Admin cho sự kiện Giáng Sinh ───

    [ServerRpc]
    public void CmdGsAdmin(int lenh, int soNgay)
    {
        // The admin check comes before the throttle, so non-admins never reach the throttle.
        if (IsAdmin <= 0) return;
        if (GsChanSpam(1f)) return;

        string ketQua;
        // soNgay is only used by commands 1, 2 and 4. Any value outside 1–5 just returns the
        // status.
        switch (lenh)
        {
            case 1: ketQua = GiangSinh.AdminBat(soNgay); break;
            case 2: ketQua = GiangSinh.AdminGiaHan(soNgay); break;
            case 3: ketQua = GiangSinh.AdminKetThuc(); break;
            case 4: ketQua = GiangSinh.AdminRaiNgay(soNgay); break;
            case 5: ketQua = GiangSinh.AdminGoiXe(); break;
            default: ketQua = GiangSinh.AdminTrangThai(); break;
        }

        Debug.Log(string.Format("[Admin] {0} · sự kiện Giáng Sinh lệnh {1}: {2}", accountUsername, lenh, ketQua));
        // The reply always appends the current status after the command's result.
        TargetGsAdmin(Owner, ketQua + "\n" + GiangSinh.AdminTrangThai());
    }

    [TargetRpc]
    private void TargetGsAdmin(NetworkConnection conn, string cau)
    {
        GiangSinhClient.NhanAdmin(cau);
    }

    // ─── Giỗ Tổ: chọn phe ───

    [TargetRpc]
    private void TargetGtTrangThai(NetworkConnection conn, bool chay, long ketThuc)
    {
        GioToClient.NhanTrangThai(chay, ketThuc);
    }

    [ServerRpc]
    public void CmdGtChonPhe(int phe)
    {
        if (GtChanSpam(1f) || !GtSanSang()) return;
        // Only sides 1 and 2 are valid; 0 means no side chosen yet.
        if (phe != 1 && phe != 2) return;

        GioTo.Nguoi nguoi = GioTo.LayNguoi(this);
        if (nguoi == null)
        {
            GtBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây."));
            return;
        }
        // Once a side is set it stays locked for the whole event.
        if (nguoi.phe != 0)
        {
            GtBao(L.S("Bạn đã theo phe {0} rồi — phe khoá cả sự kiện.", L.S(GioToConfig.TenPhe(nguoi.phe))));
            return;
        }

        GioTo.ChonPhe(nguoi, phe);
        GtBao(phe == 1
            ? L.S("Bạn đã theo phe Sơn Tinh! Thu hoạch ruộng và đào mỏ để nhặt Đá Núi Tản rồi mang về dâng.")
            : L.S("Bạn đã theo phe Thủy Tinh! Mua bẫy ở Cụ Thủ Từ, câu cá để nhặt Ngọc Sóng rồi mang về dâng."));
        GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 14f);
        GtGuiThongTin(true);
    }
}
