/*
 * Server-side handlers for two event features, plus target RPCs that pass the server's results to
 * the owning client's static receivers. Each command throttles repeated calls first and then
 * checks the request against server inventory or saved event points. Only after that does it
 * consume items, grant rewards and reply to Owner. Opening envelopes rolls each envelope
 * separately and sums the results. Cake crafting uses the recipe list for the current round and
 * day. Cakes turn into points, and points buy items from the exchange list. The admin command is
 * gated by IsAdmin.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class PlayerStats : NetworkBehaviour
{
    [TargetRpc]
    void TargetTcKhachDi(NetworkConnection conn, int id, int cach, string tenNguoi, bool laMinh)
        => TraoCoKhachVe.NhanKhachDi(id, cach, tenNguoi, laMinh);

    [ServerRpc]
    public void CmdTcXin(bool kemTop)
    {
        // TcChanSpam returning true rejects the call; each command passes its own minimum
        // interval.
        if (TcChanSpam(0.5f)) return;
        TraoCo.DamBao();
        TcGuiTrangThai();
        TcGuiThongTin(kemTop);
    }

    [TargetRpc]
    void TargetTcThongTin(NetworkConnection conn, bool camCo, int soCo,
        int hang, bool coTop, string[] ten, int[] so)
        => TraoCoClient.NhanThongTin(camCo, soCo, hang, coTop, ten, so);

    [ServerRpc]
    public void CmdTcMo(int viTri, string tenMon, int so)
    {
        if (TcChanSpam(0.6f)) return;
        TraoCoConfig c = TraoCoConfig.Lay();
        var inv = ParseServerInventory();
        // The client-sent slot index is trusted only after the item in that server-side slot
        // matches the name the client sent.
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;
        ItemData phong = ItemData.FindItem(inv.items[viTri].itemName);
        if (!TraoCoConfig.LaPhongBao(phong)) return;
        int con = ServerCountItem(phong.itemName);
        if (con <= 0) return;
        // Example: requested 50, owned 7, toiDaMotLan 10 gives 7. The Max(1, ...) keeps the cap at
        // least 1 even if toiDaMotLan is 0 or negative.
        so = Mathf.Clamp(so, 1, Mathf.Min(con, Mathf.Max(1, c.toiDaMotLan)));

        long tongXu = 0;
        int tongKc = 0;
        string baoChat = "";
        var veCong = new Dictionary<string, int>();
        for (int i = 0; i < so; i++)
        {
            SuKienTetConfig.MocLiXi moc = SuKienTet.BocLiXi(c.phongBao);
            tongXu += moc.xu;
            tongKc += moc.kc;
            // Only the last roll with baoChat set is kept, and that text is what gets announced in
            // world chat below.
            if (moc.baoChat) baoChat = moc.kc > 0
                ? string.Format("{0} Kim Cương", moc.kc)
                : string.Format("{0:N0} xu", moc.xu);
            // phanTramVe is read as a percent. With 25, about a quarter of the rolls add one
            // ticket, and each ticket is split evenly between the two ids.
            if (Random.value * 100f < c.phanTramVe)
            {
                string ma = Random.value < 0.5f ? "VE_giam_toi_ac" : "VE_dich_chuyen";
                veCong[ma] = (veCong.TryGetValue(ma, out int ve) ? ve : 0) + 1;
            }
        }
        var reTen = new List<string>();
        var reSo = new List<int>();
        var reBac = new List<int>();
        foreach (var kv in veCong)
        { reTen.Add(kv.Key); reSo.Add(kv.Value); reBac.Add(2); }
        // The coin total is summed as a long and capped to int.MaxValue here and again when
        // granted.
        if (tongXu > 0) { reTen.Add("#xu"); reSo.Add((int)Mathf.Min(tongXu, int.MaxValue)); reBac.Add(2); }
        if (tongKc > 0) { reTen.Add("#kc"); reSo.Add(tongKc); reBac.Add(4); }
        // The reveal reaches the client before consumption. Coins, diamonds, tickets, the
        // announcement and achievement progress below are applied only when ServerTryConsumeItem
        // succeeds.
        TargetTcMo(Owner, so, reTen.ToArray(), reSo.ToArray(), reBac.ToArray());

        if (!ServerTryConsumeItem(phong.itemName, so))
        {
            return;
        }
        TargetRemoveItemFromBackpack(Owner, phong.itemName, so);
        if (tongXu > 0) AddCoins((int)Mathf.Min(tongXu, int.MaxValue));
        if (tongKc > 0) AddDiamonds(tongKc);
        foreach (var kv in veCong)
            SkThemDo(ItemData.FindItem(kv.Key), kv.Value,
                L.S("quà mở Phong Bao", System.Array.Empty<object>()), L.S("Quà Trao Cờ (ba lô đầy)", System.Array.Empty<object>()));

        if (!string.IsNullOrEmpty(baoChat))
            TraoCo.ChatTheGioi(playerName.Value + " mở Phong Bao 30/4 trúng " + baoChat + "!");
        // Achievement progress counts every envelope opened, not every reward.
        ThanhTuu.Cong(this, LoaiThanhTuu.MoHopQua, so);
    }

    [TargetRpc]
    void TargetTcMo(NetworkConnection conn, int soCai, string[] ten, int[] so,
        int[] bac)
    {
        // BatDauHoanKho runs only when MoBanhTetFx.Phat returns true.
        if (MoBanhTetFx.Phat(6, soCai, ten, so, bac, false)) BatDauHoanKho();
    }

    // ===== Admin Trao Cờ =====
    [ServerRpc]
    public void CmdTcAdmin(int lenh, int soNgay)
    {
        // Non-admins are dropped before the throttle, so their calls never reach TcChanSpam.
        if (IsAdmin <= 0) return;
        if (TcChanSpam(1f)) return;
        string ketQua;
        // Commands 1 to 4 map to admin actions, and any other value only reports status. soNgay is
        // ignored for command 3 and the default.
        switch (lenh)
        {
            case 1: ketQua = TraoCo.AdminBat(soNgay); break;
            case 2: ketQua = TraoCo.AdminGiaHan(soNgay); break;
            case 3: ketQua = TraoCo.AdminKetThuc(); break;
            case 4: ketQua = TraoCo.AdminThaNgay(soNgay); break;
            default: ketQua = TraoCo.AdminTrangThai(); break;
        }
        Debug.Log($"[Admin] {accountUsername} · sự kiện Trao Cờ lệnh {lenh}: {ketQua}");
        TargetTcAdmin(Owner, ketQua + "\n" + TraoCo.AdminTrangThai());
    }

    [TargetRpc]
    void TargetTcAdmin(NetworkConnection conn, string cau)
        => TraoCoClient.NhanAdmin(cau);

    // ===== Sự kiện Trung Thu =====
    [TargetRpc]
    void TargetTtTrangThai(NetworkConnection conn, bool chay, long dot, long ketThuc)
        => TrungThuClient.NhanTrangThai(chay, dot, ketThuc);

    /// <summary>Làm bánh theo công thức của ngày hôm nay.</summary>
    [ServerRpc]
    public void CmdTtLamBanh(int ct, int so)
    {
        // The call is dropped if the throttle rejects it or if TtSanSang or TtGanChiHang returns
        // false.
        if (TtChanSpam(0.5f) || !TtSanSang() || !TtGanChiHang()) return;
        TrungThuConfig c = TrungThuConfig.Lay();
        // ct indexes the recipes for the current round and today, so an index a client saw on
        // another day can hit a different recipe or fail the bounds check.
        var ds = c.CongThucNgay(TrungThu.Dot, TrungThuConfig.HomNay());
        if (ct < 0 || ct >= ds.Length) return;
        ItemData banh = ItemData.FindItem("TT_banh_trung_thu");
        if (banh == null) { TtBao("Thiếu dữ liệu Bánh Trung Thu trên máy chủ."); return; }
        so = Mathf.Clamp(so, 1, Mathf.Max(1, c.toiDaMotLan));

        var dsItem = new List<ItemData>();
        var thieu = new List<string>();
        int duocLam = so;
        // duocLam ends as the smallest number of batches any ingredient covers. Example: 3 needed
        // per cake, 10 owned and 5 requested gives du 3. That adds a shortage entry "need 15, have
        // 10" and caps duocLam at 3.
        foreach (SuKienTetConfig.NguyenLieu nl in ds[ct])
        {
            ItemData item = ItemData.FindItem(nl.ten);
            if (item == null) { TtBao("Thiếu dữ liệu nông sản " + nl.ten + " trên máy chủ."); return; }
            dsItem.Add(item);
            int co = ServerCountItem(item.itemName);
            int du = co / Mathf.Max(1, nl.so);
            if (du < so) thieu.Add(L.S("{0} (cần {1}, có {2})", L.S(item.itemName), nl.so * so, co));
            duocLam = Mathf.Min(duocLam, du);
        }
        // The shortage list is shown only when nothing can be made; a partial batch is reported by
        // the success message instead.
        if (duocLam <= 0)
        { TtBao(L.S("Chưa đủ nguyên liệu: {0}.", string.Join(", ", thieu))); return; }
        // The batch is capped again by how many cakes the backpack can take.
        duocLam = Mathf.Min(duocLam, ServerChoTrongConLai(banh, duocLam));
        if (duocLam <= 0) { TtBao(L.S("Ba lô đầy, dọn bớt rồi làm bánh lại.")); return; }

        var skk = SucKhoeSuKienConfig.Lay();
        // SkkSoLanDu gives how many of the batches the event-stamina cost allows. Zero reports the
        // cost; otherwise SkkBaoGiam reports the reduction, and that count becomes the final
        // batch.
        int tru = SkkSoLanDu(skk.ttLamBanh, duocLam);
        if (tru <= 0)
        { SkkBaoThieu(SkkChiPhi(skk.ttLamBanh)); return; }
        SkkBaoGiam(tru, duocLam);
        duocLam = tru;

        // Server tự tính kết quả theo ngày, không tin số client gửi.
        for (int i = 0; i < dsItem.Count; i++)
        {
            // dsItem is index-aligned with ds[ct], so each ingredient is consumed at its recipe
            // amount times the final batch.
            int can = ds[ct][i].so * duocLam;
            if (!ServerTryConsumeItem(dsItem[i].itemName, can))
            {
                Debug.LogError("[Trung Thu] Trừ nguyên liệu lỗi " + dsItem[i].itemName);
                return;
            }
            TargetRemoveItemFromBackpack(Owner, dsItem[i].itemName, can);
        }
        // The count returned by ServerAddItem is the count mirrored to the client's backpack.
        int conLai = ServerAddItem(banh, duocLam);
        if (conLai > 0) TargetAddItemToBackpack(Owner, banh, conLai);
        SkkTru(skk.ttLamBanh, duocLam);
        TtBao(duocLam < so
            ? L.S("Làm được {0} Bánh Trung Thu (thiếu nguyên liệu cho số còn lại).", duocLam)
            : L.S("Làm được {0} Bánh Trung Thu thơm phức!", duocLam));
        GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 14f);
        TtGuiThongTin(false);
    }

    [ServerRpc]
    public void CmdTtDoiDiem(int so)
    {
        if (TtChanSpam(0.5f) || !TtSanSang() || !TtGanChiHang()) return;
        TrungThuConfig c = TrungThuConfig.Lay();
        TrungThu.Nguoi t = TtNguoi(); if (t == null) return;
        // The amount is capped by the cakes held. The check below catches a zero count or a failed
        // removal.
        so = Mathf.Clamp(so, 1, Mathf.Min(Mathf.Max(1, c.toiDaMotLan), TtDemBanh()));
        if (so <= 0 || !TtTruBanh(so)) { TtBao(L.S("Bạn không có Bánh Trung Thu nào.")); return; }
        // Example: 4 cakes at diemMoiBanh 10 add 40 points, saved right away through TrungThu.Luu.
        t.d.diem += so * c.diemMoiBanh;
        TrungThu.Luu(t);
        TtBao(L.S("Đổi {0} bánh lấy {1} điểm (đang có {2}).", so, so * c.diemMoiBanh, t.d.diem));
        GameAudioManager.PlayAt("coin", transform.position, gameObject, 14f);
        TtGuiThongTin(false);
    }

    [ServerRpc]
    public void CmdTtDoi(int chiSo, int so)
    {
        if (TtChanSpam(0.3f) || !TtSanSang()) return;
        TrungThuConfig c = TrungThuConfig.Lay();
        if (chiSo < 0 || chiSo >= c.quay.Count) return;
        TrungThuConfig.MonQuay mon = c.quay[chiSo];
        ItemData hang = ItemData.FindItem(mon.ten);
        if (hang == null) { TtBao("Món này chưa có trên máy chủ."); return; }
        TrungThu.Nguoi t = TtNguoi(); if (t == null) return;
        // Items with kieu 2 allow up to 300 per exchange and others allow 5.
        so = Mathf.Clamp(so, 1, mon.kieu == 2 ? 300 : 5);
        int gia = Mathf.Max(1, mon.diem);
        // Example: 250 points at price 60 caps the exchange at 4.
        so = Mathf.Min(so, t.d.diem / gia);
        if (so <= 0) { TtBao(L.S("Chưa đủ điểm: cần {0}, đang có {1}.", gia, t.d.diem)); return; }
        int conLai = ServerAddItem(hang, so);
        if (conLai <= 0) { TtBao(L.S("Ba lô đầy, dọn bớt rồi đổi lại.")); return; }
        TargetAddItemToBackpack(Owner, hang, conLai);
        // Points are charged only for the count actually added. If 4 were asked and 3 fit, 180
        // points are taken at price 60.
        t.d.diem -= gia * conLai;
        TrungThu.Luu(t);
        TtBao(L.S("Đã đổi {0} {1} (-{2} điểm, còn {3}).", conLai, hang.itemName, gia * conLai, t.d.diem));
        TtGuiThongTin(false);
    }
}
