using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Managing.Scened;
using UnityEngine;
using TMPro; // Thư viện Dùng TextMeshPro
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>Mở Rương Bí Ngô: server rút rồi báo client hiện hiệu ứng cho xem.</summary>
    [ServerRpc]
    public void CmdHwMo(int slot, string itemName, int soLan)
    {
        if (HwChanSpam(0.6f)) return;
        var cfg = HalloweenConfig.Lay();

        var inv = ParseServerInventory();
        if (!KhopMonTaiO(inv, slot, itemName)) return; //Kiểm tra slot có đúng item đúng tên

        // The chest is looked up from the server inventory entry, not from the client-sent name.
        ItemData rong = ItemData.FindItem(inv.items[slot].itemName);
        if (!HalloweenConfig.LaRuong(rong)) return; //Có phải là rương không
        int co = ServerCountItem(rong.itemName);
        if (co <= 0) return; //Số rương đang có phải khác 0

        // Clamp example: with 3 chests and a cap of 10, a request for 50 opens 3 and a request for
        // 0 opens 1. The upper bound is never below 1 because co was checked to be positive above.
        soLan = Mathf.Clamp(soLan, 1, Mathf.Min(co, Mathf.Max(1, cfg.toiDaMoMotLan)));

        // Gom món rút được theo tên, kèm bậc cao nhất của món đó.
        var tong = new Dictionary<string, int>();
        var bac = new Dictionary<string, int>();
        string nguoiExport = "";
        for (int i = 0; i < soLan; i++)
        {
            SuKienTetConfig.NhomRuot nhom = SuKienTet.BocNhom(cfg.ruotRuong);
            string ten = nhom != null ? SuKienTet.BocTrongSo(nhom.mon) : null;
            // A draw with no group or no item adds nothing but still counts as one opened chest,
            // because soLan is not reduced.
            if (string.IsNullOrEmpty(ten)) continue;
            // The tier is the higher of the group tier and the item's own configured tier.
            int bacNay = Mathf.Max(nhom.bac, cfg.BacCua(ten));
            Cong(tong, bac, ten, Mathf.Max(1, nhom.soLuong), bacNay); //tổng số cái cộng vào
            // Only draws from the "hop" group at tier 4 or above trigger the world chat. If
            // several qualify, the last one drawn is announced.
            if (bacNay >= 4 && nhom.ma == "hop") nguoiExport = ten; //Nhặt ra món bậc 4     
        }

        //Tách ra các mảng để gửi xuống client, sắp theo bậc, cùng bậc thì số nhiều trước
        var thuTu = new List<string>(tong.Keys);
        // Lower tiers come first, and within a tier the larger count comes first. Example: A(tier
        // 2, x5), B(tier 2, x9), C(tier 4, x1) gives B, A, C.
        thuTu.Sort((c, v) => bac[c] == bac[v] ? tong[v].CompareTo(tong[c]) : bac[c].CompareTo(bac[v]));
        var ten2 = new List<string>();
        var so2 = new List<int>();
        var bac2 = new List<int>();
        foreach (string t in thuTu) { ten2.Add(t); so2.Add(tong[t]); bac2.Add(bac[t]); }
        // The client gets the effect data before any chests are removed. Rewards below are granted
        // only if consuming the chests succeeds.
        TargetHwMo(Owner, soLan, ten2.ToArray(), so2.ToArray(), bac2.ToArray());
        //Gửi trả rồi mới phát item về, trừ rương => mở rương
        if (!ServerTryConsumeItem(rong.itemName, soLan)) return;
        TargetRemoveItemFromBackpack(Owner, rong.itemName, soLan);

        foreach (string t in thuTu)
            SkThemDo(ItemData.FindItem(t), tong[t], L.S("quà mở {0}", rong.itemName), L.S("Quà Halloween (ba lô đầy)"));
        if (!string.IsNullOrEmpty(nguoiExport))
            Halloween.ChatTheGioi(playerName.Value + " mở Rương Bí Ngô trúng " + (ItemData.FindItem(nguoiExport)?.itemName ?? nguoiExport) + "!");
        ThanhTuu.Cong(this, LoaiThanhTuu.MoHopQua, soLan); //cộng mở rương
    }

    /// <summary>Client nhận về: phát hiệu ứng mở rương, phát xong thì hoàn kho.</summary>
    [TargetRpc]
    private void TargetHwMo(NetworkConnection conn, int soCai, string[] ten, int[] so, int[] bac)
    {
        // The inventory is restored only if the effect actually started playing.
        if (MoBanhTetFx.Phat(11, soCai, ten, so, bac, false)) BatDauHoanKho();
        //Phát animation
    }

    //HALLOWEEN
    /// <summary>Yêu cầu trạng thái sự kiện. true = kèm bảng xếp hạng.</summary>
    [ServerRpc]
    public void CmdHwXin(bool kemTop)
    {
        if (HwChanSpam(0.5f)) return;
        Halloween.DamBao();
        HwGuiTrangThai();
        HwGuiThongTin(kemTop);
    }

    /// <summary>Thông tin sự kiện Halloween và bảng xếp hạng (tên + số).</summary>
    [TargetRpc]
    private void TargetHwThongTin(NetworkConnection conn, int diem, int tong, int hang, bool tuMac, int lua, bool coTop, string[] ten, int[] so)
    {
        HalloweenClient.NhanThongTin(diem, tong, hang, tuMac, lua, coTop, ten, so);
    }

    /// <summary>Admin bảo trì sự kiện. (0 xem, 1 bật, 2 gia hạn, 3 kết thúc, 4 âm ngày).</summary>
    [ServerRpc]
    public void CmdHwAdmin(int lenh, int soNgay)
    {
        // Non-admin calls return before the spam throttle or any command runs.
        if (IsAdmin <= 0) return;
        if (HwChanSpam(1f)) return;
        string cau;
        switch (lenh)
        {
            case 1: cau = Halloween.AdminBat(soNgay); break;
            case 2: cau = Halloween.AdminGiaHan(soNgay); break;
            case 3: cau = Halloween.AdminKetThuc(); break;
            case 4: cau = Halloween.AdminAmNgay(soNgay); break;
            // Command 0 and any unknown value both fall through to a status report.
            default: cau = Halloween.AdminTrangThai(); break;
        }
        UnityEngine.Debug.Log($"[Admin] {accountUsername} · sự kiện Halloween lệnh {lenh}: {cau}"); //GHI NHẬT KÝ
        TargetHwAdmin(Owner, cau + "\n" + Halloween.AdminTrangThai());
    }

    /// <summary>Client: hiện kết quả lệnh admin.</summary>
    [TargetRpc]
    private void TargetHwAdmin(NetworkConnection conn, string cau)
    {
        HalloweenClient.NhanAdmin(cau);
    }

    //SỰ KIỆN TẾT
    /// <summary>Server nói: sự kiện Tết có chạy không, và còn bao lâu nữa.</summary>
    [TargetRpc]
    private void TargetSkTrangThai(NetworkConnection conn, bool chay, long dot, long ketThuc, long tongLoc)
    {
        SuKienTetClient.NhanTrangThai(chay, dot, ketThuc, tongLoc);
    }

    /// <summary>Gói bánh Tết tại bàn làm bánh (nguyên liệu + KC hoặc xu).
    /// <para><paramref name="loai"/>: 0 bánh chưng, 1 bánh dầy. <paramref name="so"/>: số cái muốn gói trong ĐỢT NÀY.</para></summary>
    [ServerRpc]
    public void CmdSkGoi(int loai, int so) 
    {
        if (SkChanSpam(0.3f) || !SkSanSang()) return;
        var cfg = SuKienTetConfig.Lay();
        bool bc = loai == 0;
        so = Mathf.Clamp(so, 1, Mathf.Max(1, cfg.toiDaMotLan)); //Giới hạn số cái mỗi lần
        var congThuc = bc ? cfg.congThucChung : cfg.congThucDay;
        ItemData mon = SkMon(bc ? "TET_banh_chung" : "TET_banh_day");
        if (mon == null) { SkBao("Thiếu dữ liệu bánh trên máy chủ."); return; }

        // Sức khỏe sự kiện: chỉ gói được số cái còn đủ sức khỏe.
        SucKhoeSuKienConfig sckCfg = SucKhoeSuKienConfig.Lay();
        // Cuts the batch down to what event health can pay for. Example: asking for 5 with health
        // for 3 gives 3.
        int cho = SkkSoLanDu(sckCfg.tetGoiBanh, so);
        if (cho <= 0)
        {
            SkkBaoThieu(SkkChiPhi(sckCfg.tetGoiBanh));
            // Every early return here tells the client the action finished, so its table lock is
            // released.
            TargetSkGoiXong(Owner, false); // bắt client giải phóng SkAp.ProcessAction nếu đang đè
            return;
        }
        SkkBaoGiam(cho, so);
        so = cho;

        // Thiếu gì thì liệt kê đúng cái thiếu.
        var thieu = new List<string>();
        foreach (var r in congThuc)
        {
            int can = r.so * so; //nguyên liệu * số bánh
            int co = ServerCountItem(SkTen(r.ten));
            if (co < can) thieu.Add(string.Format("{0} {1}", can - co, SkTen(r.ten))); //Nguyên liệu thiếu
        }
        // Computed in long so that price times count does not overflow during the balance checks.
        long kc = bc ? (long)cfg.kcBanhChung * so : (long)cfg.xuBanhDay * so; //Tính KC/xu cần trả
        if (bc && diamonds.Value < kc) thieu.Add(string.Format("{0} Kim Cương", kc - diamonds.Value)); 
        if (!bc && coins.Value < kc) thieu.Add(string.Format("{0:N0} xu", kc - coins.Value));

        if (thieu.Count > 0)
        {
            SkBao(L.S("Thiếu {0} để gói {1} {2}.", string.Join(", ", thieu), so, mon.itemName));
            TargetSkGoiXong(Owner, false); // bắt client giải phóng SkAp.ProcessAction nếu đang đè
            return;
        }

        // Trừ trước, nhét bánh sau.
        foreach (var r in congThuc) ServerTryConsumeItem(SkTen(r.ten), r.so * so);
        if (bc) SpendDiamonds((int)kc); else SpendCoins((int)kc);

        // Ba lô đầy thì hoàn lại phần không gói được.
        int duoc = ServerAddItem(mon, so);
        if (duoc > 0) TargetAddItemToBackpack(Owner, mon, duoc);
        // Health is charged only for the cakes that actually went into the backpack.
        SkkTru(sckCfg.tetGoiBanh, duoc);
        int tra = so - duoc;
        if (tra > 0)
        {
            // Trả lại đúng thứ mà mình đã trả.
            if (bc) AddDiamonds(cfg.kcBanhChung * tra); else AddCoins(cfg.xuBanhDay * tra);
            foreach (var r in congThuc)
            {
                ItemData n = SkMon(r.ten); //Trả số nguyên liệu lại
                if (n != null) SkThemDo(n, r.so * tra, "nguyên liệu hoàn lại", null);
            }
            SkBao(duoc > 0 ? L.S("Ba lô đầy: gói được {0}/{1} {2}, phần còn lại đã hoàn.", duoc, so, mon.itemName) : L.S("Ba lô đầy, chưa gói được. Dọn bớt ba lô rồi thử lại."));
        }
        else SkBao(L.S("Đã gói {0} {1}!", duoc, mon.itemName));
        // The client unlocks only after inventory and currency have been written on the server.
        TargetSkGoiXong(Owner, duoc > 0); // server ghi đủ rồi mới mở khóa client
        if (duoc > 0) SkGuiThongTin(false);
    }

    /// <summary>Client: server báo kết quả gói xong, lúc đó mới mở khóa bàn.</summary>
    [TargetRpc]
    private void TargetSkGoiXong(NetworkConnection conn, bool ok)
    {
        SuKienTetClient.NhanGoiXong(ok);
    }

    /// <summary>Góp bánh lấy điểm sự kiện.</summary>
    [ServerRpc]
    public void CmdSkGop(int loai, int so)
    {
        if (SkChanSpam(0.3f) || !SkSanSang()) return;
        var cfg = SuKienTetConfig.Lay();
        var nguoi = SuKienTet.LayNguoi(this);
        if (nguoi == null) { SkBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây.")); return; }
        bool bc = loai == 0;
        string te = SkTen(bc ? "TET_banh_chung" : "TET_banh_day");
        // The upper bound is the cakes actually held, and the consume check below rejects the call
        // if there are too few.
        so = Mathf.Clamp(so, 1, Mathf.Min(ServerCountItem(te), Mathf.Max(1, cfg.toiDaMotLan)));
        if (!ServerTryConsumeItem(te, so)) { SkBao(L.S("Bạn không có {0}.", te)); return; }

        TargetRemoveItemFromBackpack(Owner, te, so);
        int diem = (bc ? cfg.diemBanhChung : cfg.diemBanhDay) * so;
        nguoi.diem += diem;
        SuKienTet.Luu(nguoi);
        SkBao(L.S("Đã góp {0} {1}: +{2} điểm (đang có {3}).", so, te, diem, nguoi.diem));
        SkGuiThongTin(false);
    }

    /// <summary>Đổi quà. <paramref name="chiSo"/> là thứ tự trong danh sách hiển thị (client đã xếp giống file).</summary>
    [ServerRpc]
    public void CmdSkDoi(int chiSo, int so)
    {
        if (SkChanSpam(0.3f) || !SkSanSang()) return;
        var cfg = SuKienTetConfig.Lay();
        // chiSo comes from the client, so it is bounds-checked against the server's list.
        if (chiSo < 0 || chiSo >= cfg.quay.Count) return;
        var mon = cfg.quay[chiSo];
        var item = SkMon(mon.ten);
        if (item == null) { SkBao("Món này chưa có trên máy chủ."); return; }
        var nguoi = SuKienTet.LayNguoi(this);
        if (nguoi == null) { SkBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây.")); return; }

        so = Mathf.Clamp(so, 1, mon.laThuCuoi ? 5 : 300); // thú cưỡi tối đa 5, món khác tối đa 300 mỗi lần đổi
        int gia = Mathf.Max(1, mon.diem);
        // Integer division. Example: 250 points at a price of 100 allows at most 2.
        so = Mathf.Min(so, nguoi.diem / gia);
        if (so <= 0) { SkBao(L.S("Chưa đủ điểm: cần {0}, đang có {1}.", gia, nguoi.diem)); return; }

        int duoc = ServerAddItem(item, so);
        if (duoc <= 0) { SkBao(L.S("Ba lô đầy, dọn bớt rồi đổi lại.")); return; }

        TargetAddItemToBackpack(Owner, item, duoc);
        //Trừ điểm sự kiện tiêu dùng
        nguoi.diem -= gia * duoc;
        SuKienTet.Luu(nguoi);
        SkBao(L.S("Đã đổi {0} {1} (-{2} điểm, còn {3}).", duoc, item.itemName, gia * duoc, nguoi.diem) + (duoc < so ? L.S(" Ba lô đầy nên chỉ đổi được {0}.", duoc) : ""));
        SkGuiThongTin(false);
    }
}
