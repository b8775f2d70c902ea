/*
 * Handles the owning client's Giỗ Tổ event requests on the server. Each Cmd method receives only
 * an intent, such as a count, a slot, an item name or a menu index. It then applies GtChanSpam and
 * usually GtSanSang, clamps the numbers and changes inventory, currency or event points. Results
 * go back through GtBao and the TargetRpc methods. Every server-side inventory change is paired
 * with a TargetAddItemToBackpack or TargetRemoveItemFromBackpack call carrying the same count, so
 * the client's backpack view stays in step. Event data for the player comes from GtNguoiCoPhe and
 * is passed to GioTo.Luu or GioTo.CongDang after each change.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using System;
using MySql.Data.MySqlClient;
using FishNet.Object.Synchronizing;
using FishNet.Object;
using FishNet.Connection;
using GameKit.Dependencies.Utilities;

/// <summary>
/// Sự kiện Giỗ Tổ: máy chủ kiểm tra và tính mọi con số; client chỉ gửi ý định
/// (hành động + số lượng/ô/mã vật phẩm) và hiển thị kết quả do server đẩy về qua <c>[TargetRpc]</c>.
/// </summary>
public partial class PlayerStats
{
    /// <summary>
    /// Runs on the client for conn and forwards every argument unchanged to
    /// GioToClient.NhanThongTin, so the parameter order must match on both sides.
    /// </summary>
    [TargetRpc] private void TargetGtThongTin(NetworkConnection conn, int phe, int diem, int homNay, int hang,
                                             int[] soNguoi, int[] nguoiDang, long[] tong, int ketQuaTruoc,
                                             bool coTop, string[] ten1, int[] so1, string[] ten2, int[] so2)
    {
        GioToClient.NhanThongTin(phe, diem, homNay, hang, soNguoi, nguoiDang, tong, ketQuaTruoc, coTop, ten1, so1, ten2, so2);
    }

    /// <summary>Dâng lễ vật cho phe của mình.</summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdGtDang(int a)
    {
        if (GtChanSpam(0.3f) || !GtSanSang()) return;
        GioTo.Nguoi n = GtNguoiCoPhe();
        if (n == null) return;
        GioToConfig cfg = GioToConfig.Lay();
        string leVat = GioToConfig.LeVatCua(n.phe);
        string ten = ItemData.FindItem(leVat)?.itemName;
        if (string.IsNullOrEmpty(ten)) { GtBao("Thiếu dữ liệu lễ vật trên máy chủ."); return; }
        int coSan = ServerCountItem(ten);
        if (coSan <= 0) { GtBao(L.S("Bạn chưa có {0} nào để dâng.", ten)); return; }
        // The upper bound is the smaller of the stock held and ten times toiDaMotLan (at least 1).
        // For example, with toiDaMotLan 5 and 30 held, a request for 100 becomes 30 and a request
        // for 0 becomes 1.
        a = Mathf.Clamp(a, 1, Mathf.Min(coSan, Mathf.Max(1, cfg.toiDaMotLan) * 10));

        // Sức khỏe sự kiện: mỗi lượt dâng tiêu tốn lễ vật và điểm Sức khỏe sự kiện.
        SucKhoeSuKienConfig skk = SucKhoeSuKienConfig.Lay();
        int soLeVatMoiLan = Mathf.Max(1, skk.gioToSoLeVat);
        // This is ceiling division. For example, 7 offerings with 3 per use gives (7 + 2) / 3 = 3
        // uses.
        int soLanCanDung = (a + soLeVatMoiLan - 1) / soLeVatMoiLan;   // làm tròn lên
        int soLanDu = SkkSoLanDu(skk.gioToDang, soLanCanDung);
        if (soLanDu <= 0) { SkkBaoThieu(SkkChiPhi(skk.gioToDang)); return; }
        // When only some of the uses can be paid for, the offering shrinks to what they cover. For
        // example, 2 affordable uses at 3 each lowers a to 6, so the item count and the uses
        // charged stay consistent.
        if (soLanDu < soLanCanDung)
        {
            SkkBaoGiam(soLanDu * soLeVatMoiLan, a);
            a = soLanDu * soLeVatMoiLan;
            soLanCanDung = soLanDu;
        }

        // Consumption comes first, so a failed consume leaves the backpack, event health and
        // faction total untouched.
        if (!ServerTryConsumeItem(ten, a)) return;
        TargetRemoveItemFromBackpack(Owner, ten, a);
        SkkTru(skk.gioToDang, soLanCanDung);
        GioTo.CongDang(n, a);
        GtBao(L.S("Đã dâng {0} {1} cho phe {2} (hôm nay {3}).", a, ten, L.S(GioToConfig.TenPhe(n.phe)), n.d.loc));
        GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 14f);
        GtGuiThongTin(false);
    }

    /// <summary>Mua bẫy cá (chỉ phe Thủy Tinh): bẫy VIP trả bằng Kim Cương, bẫy thường trả bằng xu.</summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdGtMuaBay(bool vip, int so)
    {
        if (GtChanSpam(0.3f) || !GtSanSang()) return;
        GioTo.Nguoi n = GtNguoiCoPhe();
        if (n == null) return;
        if (n.phe != 2) { GtBao(L.S("Bẫy cá chỉ bán cho phe Thủy Tinh.")); return; }
        GioToConfig cfg = GioToConfig.Lay();
        ItemData bay = ItemData.FindItem(vip ? "BayCaVIP" : "BayCa");
        if (bay == null) { GtBao("Thiếu dữ liệu bẫy cá trên máy chủ."); return; }
        so = Mathf.Clamp(so, 1, Mathf.Max(1, cfg.toiDaMotLan));
        // Space is checked before any charge, so a full backpack costs nothing.
        if (ServerChoTrongConLai(bay, so) < so)
        {
            GtBao(L.S("Ba lô không đủ chỗ cho {0} {1}! Dọn bớt rồi mua lại.", so, bay.itemName));
            return;
        }

        // The price is widened to long before multiplying, so the total is not computed in int.
        long gia = (long)(vip ? cfg.giaBayVipKc : cfg.giaBayThuongXu) * so;
        if (vip)
        {
            if (diamonds.Value < gia) { GtBao(L.S("Không đủ Kim Cương! Cần {0}.", gia)); return; }
            if (gia > 0) SpendDiamonds((int)gia);
        }
        else
        {
            if (coins.Value < gia) { GtBao(L.S("Không đủ xu! Cần {0:N0}.", gia)); return; }
            if (gia > 0) SpendCoins((int)gia);
        }

        int duoc = ServerAddItem(bay, so);
        if (duoc > 0) TargetAddItemToBackpack(Owner, bay, duoc);
        // Hoàn tiền phần không vào được ba lô.
        if (duoc < so)
        {
            // This refunds only the undelivered units. For example, if 5 were bought and 3 were
            // added, 2 units' price goes back in the same currency.
            long hoan = (long)(vip ? cfg.giaBayVipKc : cfg.giaBayThuongXu) * (so - duoc);
            if (vip) AddDiamonds((int)hoan);
            else AddCoins((int)hoan);
        }
        GtBao(L.S("Đã mua {0} {1}.", duoc, bay.itemName));
    }

    /// <summary>Góp rương thắng (loai 0) hoặc rương an ủi để lấy điểm.</summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdGtGop(int loai, int so)
    {
        if (GtChanSpam(0.3f) || !GtSanSang()) return;
        GioTo.Nguoi n = GtNguoiCoPhe();
        if (n == null) return;
        GioToConfig cfg = GioToConfig.Lay();
        bool thang = loai == 0;
        string ten = ItemData.FindItem(thang ? "GTR_ruong_thang" : "GTR_ruong_an_ui")?.itemName;
        if (string.IsNullOrEmpty(ten)) return;
        // ServerCountItem bounds the request to what is held. ServerTryConsumeItem is still the
        // final check, and its failure sends the "you don't have" message.
        so = Mathf.Clamp(so, 1, Mathf.Min(ServerCountItem(ten), Mathf.Max(1, cfg.toiDaMotLan)));
        if (!ServerTryConsumeItem(ten, so)) { GtBao(L.S("Bạn không có {0}.", ten)); return; }
        TargetRemoveItemFromBackpack(Owner, ten, so);
        // Points equal the per-chest value times the count. For example, 3 chests worth 10 each
        // give 30.
        int diem = (thang ? cfg.diemRuongThang : cfg.diemRuongAnUi) * so;
        n.d.diem += diem;
        GioTo.Luu(n);
        GtBao(L.S("Đã góp {0} {1}: +{2} điểm (đang có {3}).", so, ten, diem, n.d.diem));
        GtGuiThongTin(false);
    }

    /// <summary>Đổi điểm lấy món trong danh sách quầy.</summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdGtDoi(int chiSo, int so)
    {
        if (GtChanSpam(0.3f) || !GtSanSang()) return;
        GioToConfig cfg = GioToConfig.Lay();
        if (chiSo < 0 || chiSo >= cfg.quay.Count) return;
        GioToConfig.MonQuay mon = cfg.quay[chiSo];
        ItemData dd = ItemData.FindItem(mon.ten);
        if (dd == null) { GtBao("Món này chưa có trên máy chủ."); return; }
        GioTo.Nguoi n = GtNguoiCoPhe();
        if (n == null) return;
        // Menu entries with kieu 2 allow up to 300 per request, and all others allow 5.
        so = Mathf.Clamp(so, 1, mon.kieu == 2 ? 300 : 5);
        int gia = Mathf.Max(1, mon.diem);
        // The count is cut to what the points can buy. For example, with 250 points and a price of
        // 100, at most 2 are bought. Zero then triggers the not-enough-points message.
        so = Mathf.Min(so, n.d.diem / gia);
        if (so <= 0) { GtBao(L.S("Chưa đủ điểm: cần {0}, đang có {1}.", gia, n.d.diem)); return; }
        int duoc = ServerAddItem(dd, so);
        if (duoc <= 0) { GtBao(L.S("Ba lô đầy, dọn bớt rồi đổi lại.")); return; }
        TargetAddItemToBackpack(Owner, dd, duoc);
        // Points are deducted only for the units actually added, so a partly full backpack charges
        // less.
        n.d.diem -= gia * duoc;
        GioTo.Luu(n);
        GtBao(L.S("Đã đổi {0} {1} (-{2} điểm, còn {3}).", duoc, dd.itemName, gia * duoc, n.d.diem));
        GtGuiThongTin(false);
    }

    /// <summary>Client xin trạng thái và thông tin sự kiện (kèm bảng xếp hạng nếu kemTop).</summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdGtXin(bool kemTop)
    {
        if (GtChanSpam(0.5f)) return;
        GioTo.DamBao();
        GtGuiTrangThai();
        GtGuiThongTin(kemTop);
    }

    [TargetRpc] private void TargetGtMo(NetworkConnection conn, int loai, int soCai, string[] ten, int[] so, int[] bac)
    {
        // BatDauHoanKho starts only when MoBanhTetFx.Phat returns true.
        if (MoBanhTetFx.Phat(loai, soCai, ten, so, bac, false)) BatDauHoanKho();
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdGtMo(int viTri, string tenMon, int so)
    {
        if (GtChanSpam(0.6f)) return;
        GioToConfig cfg = GioToConfig.Lay();
        InventorySaveData inv = ParseServerInventory();
        // KhopMonTaiO must confirm the server inventory slot against tenMon. The item is then
        // looked up from the server's copy of the slot, not from the client's string.
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;
        ItemData dd = ItemData.FindItem(inv.items[viTri].itemName);
        if (!GioToConfig.LaRuong(dd)) return;
        // Only the winning chest uses the ruotThang table, gets the extra-draw chance and is sent
        // with display type 4. Every other chest uses type 5.
        bool lao = dd.name == "GTR_ruong_thang";

        int coSan = ServerCountItem(dd.itemName);
        if (coSan <= 0) return;
        so = Mathf.Clamp(so, 1, Mathf.Min(coSan, Mathf.Max(1, cfg.toiDaMotLan)));

        // Mỗi rương bốc theo bảng nhóm của cấu hình.
        var gop = new Dictionary<string, int>();
        var bac = new Dictionary<string, int>();
        List<SuKienTetConfig.NhomRuot> nhom = lao ? cfg.ruotThang : cfg.ruotAnUi;
        string trungLon = "";
        for (int l = 0; l < so; l++)
        {
            // Rương thắng: thỉnh thoảng được thêm 1 lượt bốc.
            int luot = 1 + ((lao && UnityEngine.Random.value * 100f < cfg.tiLeMonHaiThang) ? 1 : 0);
            for (int j = 0; j < luot; j++)
            {
                SuKienTetConfig.NhomRuot nh = SuKienTet.BocNhom(nhom);
                string ten0 = SuKienTet.BocTrongSo(nh.mon);
                if (string.IsNullOrEmpty(ten0)) continue;
                // The reported tier is the higher of the group's tier and the item's own
                // configured tier.
                int tier = Mathf.Max(nh.bac, cfg.BacCua(ten0));
                Cong(gop, bac, ten0, Mathf.Max(1, nh.soLuong), tier);
                // Only a tier 4 or higher item from the group with ma "hop" qualifies. A later
                // qualifying draw overwrites an earlier one, so only the last is announced.
                if (tier >= 4 && nh.ma == "hop") trungLon = ten0;
            }
        }

        // Gom theo bậc, trong bậc theo số lượng giảm dần.
        var ten = new List<string>(gop.Keys);
        // The sort is by ascending tier, then by descending count within a tier. For example,
        // (tier 1 ×5), (tier 1 ×2) and (tier 3 ×1) are listed in that order.
        ten.Sort((d, z) => bac[d] != bac[z] ? bac[d].CompareTo(bac[z]) : gop[z].CompareTo(gop[d]));
        var ten2 = new List<string>();
        var so2 = new List<int>();
        var bac2 = new List<int>();
        foreach (string t in ten) { ten2.Add(t); so2.Add(gop[t]); bac2.Add(bac[t]); }
        TargetGtMo(Owner, lao ? 4 : 5, so, ten2.ToArray(), so2.ToArray(), bac2.ToArray());

        if (!ServerTryConsumeItem(dd.itemName, so)) return;
        TargetRemoveItemFromBackpack(Owner, dd.itemName, so);
        // Each combined item is granted once with its summed count, along with two localized
        // labels passed to SkThemDo.
        foreach (string t in ten)
            SkThemDo(ItemData.FindItem(t), gop[t], L.S("quà mở {0}", dd.itemName), L.S("Quà Giỗ Tổ (ba lô đầy)"));

        // Trúng món lớn thì báo kênh thế giới.
        if (!string.IsNullOrEmpty(trungLon)) GioTo.ChatTheGioi($"{playerName.Value} mở {dd.itemName} trúng {ItemData.FindItem(trungLon)?.itemName ?? trungLon}!");

        // The achievement progress grows by the number of chests opened, not by the number of
        // draws.
        ThanhTuu.Cong(this, LoaiThanhTuu.MoHopQua, so);
    }

    // =============================================================================
    // ADMIN — bật/gia hạn/kết thúc/xem trạng thái sự kiện Giỗ Tổ.

    [TargetRpc] private void TargetGtAdmin(NetworkConnection conn, string cau) => GioToClient.NhanAdmin(cau);

    [ServerRpc(RequireOwnership = true)]
    public void CmdGtAdmin(int lenh, int soNgay)
    {
        // The admin check comes before the throttle, so requests from non-admins return at once.
        if (IsAdmin <= 0) return;
        if (GtChanSpam(1f)) return;

        string kq;
        // Commands 1 to 3 start, extend or end the event. Any other value just reports the status.
        switch (lenh)
        {
            case 1: kq = GioTo.AdminBat(soNgay); break;
            case 2: kq = GioTo.AdminGiaHan(soNgay); break;
            case 3: kq = GioTo.AdminKetThuc(); break;
            default: kq = GioTo.AdminTrangThai(); break;
        }
        Debug.Log($"[Admin] {accountUsername} · sự kiện Giỗ Tổ lệnh {lenh}: {kq}");
        // The reply adds a fresh AdminTrangThai after the command result, so the admin sees the
        // state after the change.
        TargetGtAdmin(Owner, kq + "\n" + GioTo.AdminTrangThai());
    }

    /// <summary>
    /// Runs on the client for conn and passes the running flag and end value straight to
    /// HalloweenClient.NhanTrangThai.
    /// </summary>
    [TargetRpc] private void TargetHwTrangThai(NetworkConnection conn, bool chay, long ketThuc)
    {
        HalloweenClient.NhanTrangThai(chay, ketThuc);
    }
}
