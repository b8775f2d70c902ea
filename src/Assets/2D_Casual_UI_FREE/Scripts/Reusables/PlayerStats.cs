using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

public partial class PlayerStats : NetworkBehaviour
{
    // ===================== TRUNG THU =====================
    // Moon Festival: mỗi người chơi dắt TỐI ĐA 1 thỏ; dụ thỏ và cho thỏ ăn đều tốn bánh.
    #region Trung thu (rong thỏ)

    [ServerRpc]
    public void CmdTtAn(int slot, string tenItem, int soLuong)
    {
        if (TtChanSpam(0.6f)) return;
        var cau = TrungThuConfig.Lay();

        // Rút N lần ngay TRÊN SERVER — client chỉ gửi nguyên liệu; kết quả server ghi mới là thật.
        var data = ParseServerInventory();
        // The slot must hold the named item in the server's own inventory. Otherwise the client
        // could claim an item it does not have.
        if (!KhopMonTaiO(data, slot, tenItem)) return;
        var monData = ItemData.FindItem(data.items[slot].itemName);
        if (!TrungThuConfig.LaBanh(monData)) return;

        int coSan = ServerCountItem(monData.itemName);
        if (coSan <= 0) return;
        // Tối thiểu 1 lần: bánh 1 đơn vị thì vẫn ăn vừa.
        soLuong = Mathf.Clamp(soLuong, 1, Mathf.Min(coSan, Mathf.Max(1, cau.toiDaMotLan)));

        var boCong = new System.Collections.Generic.Dictionary<string, int>();
        var boBac = new System.Collections.Generic.Dictionary<string, int>();
        string phaoThangThuong = "";
        for (int i = 0; i < soLuong; i++)
        {
            var nhom = SuKienTet.BocNhom(cau.ruotBanh);
            string mon = nhom != null ? SuKienTet.BocTrongSo(nhom.mon) : null;
            if (string.IsNullOrEmpty(mon)) continue; // bỏ qua nhóm không rút được món
            // An item's rank is the higher of its group's rank and its own configured rank.
            int bacMon = Mathf.Max(nhom.bac, cau.BacCua(mon));
            // A group amount of 0 or less still gives 1.
            Cong(boCong, boBac, mon, Mathf.Max(1, nhom.soLuong), bacMon);
            // Món bậc cao từ nhóm "hop" được báo lên kênh thế giới.
            if (bacMon >= 4 && nhom.ma == "hop") phaoThangThuong = mon;
        }

        var nhommon = new System.Collections.Generic.List<string>(boCong.Keys);
        // Items are ordered by rank, lowest first; items of equal rank put the larger count first.
        // The client receives them in this order.
        nhommon.Sort((mon1, mon2) =>
        {
            if (boBac[mon1] != boBac[mon2]) return boBac[mon1].CompareTo(boBac[mon2]);
            return boCong[mon2].CompareTo(boCong[mon1]);
        });
        var monList = new System.Collections.Generic.List<string>();
        var soList = new System.Collections.Generic.List<int>();
        var bacList = new System.Collections.Generic.List<int>();
        foreach (var nhommon1 in nhommon) { monList.Add(nhommon1); soList.Add(boCong[nhommon1]); bacList.Add(boBac[nhommon1]); }
        // Màn mở gửi NGAY; nguyên liệu trừ sau.
        TargetTtMo(Owner, 9, soLuong, monList.ToArray(), soList.ToArray(), bacList.ToArray());
        // Items are only granted when this removal succeeds, so one batch of cakes never pays out
        // twice.
        if (!ServerTryConsumeItem(monData.itemName, soLuong)) return; // snapshot đã cũ → bỏ lượt
        TargetRemoveItemFromBackpack(Owner, monData.itemName, soLuong);
        foreach (var nhommon1 in nhommon)
            SkThemDo(ItemData.FindItem(nhommon1), boCong[nhommon1], L.S("quà ăn {0}", monData.itemName),
                L.S("Quà Trung Thu (ba lô đầy)"));
        if (!string.IsNullOrEmpty(phaoThangThuong))
            TrungThu.ChatTheGioi(playerName.Value + " ăn Bánh Trung Thu trúng " + (ItemData.FindItem(phaoThangThuong)?.itemName ?? phaoThangThuong) + "!");
        ThanhTuu.Cong(this, LoaiThanhTuu.MoHopQua, soLuong);
    }

    // Màn mở bánh phía client.
    [TargetRpc]
    void TargetTtMo(NetworkConnection _, int loai, int soCai, string[] ten, int[] so, int[] bac)
    { if (MoBanhTetFx.Phat(loai, soCai, ten, so, bac, false)) BatDauHoanKho(); }

    /// <summary>Xin danh sách Thỏ Ngọc đang rong ở map hiện tại.</summary>
    [ServerRpc]
    public void CmdTtXinTho()
    {
        if (TtChanSpam(0.5f)) return;
        TrungThu.DamBao();
        TtGuiHoangCuaMap();
    }

    [TargetRpc]
    void TargetTtHoang(NetworkConnection _, string map, int[] id, int[] tham, float[] x, float[] y)
    { ThoNgocVe.NhanDanhSach(map, id, tham, x, y); }
    /// <summary>Một con mới vừa rong ra.</summary>
    [TargetRpc]
    void TargetTtHoangMoi(NetworkConnection _, string map, int id, int tham, float x, float y)
    { ThoNgocVe.NhanMoi(map, id, tham, x, y); }
    [TargetRpc]
    void TargetTtHoangDi(NetworkConnection _, int id) => ThoNgocVe.NhanDi(id);

    /// <summary>Người chơi bắt một con thỏ đang rong → dắt theo + ăn 1 bánh.</summary>
    [ServerRpc]
    public void CmdTtDat(int id)
    {
        // All refusals come before any cost. A rejected request never spends cakes or event
        // health.
        if (TtChanSpam(0.5f) || !TtSanSang()) return;
        var cau = TrungThuConfig.Lay();
        var tho = TrungThu.TimHoang(id);
        // A rabbit in another scene counts as gone. The map list is sent again so the client drops
        // it.
        if (tho == null || tho.map != gameObject.scene.name)
        {
            TtBao(L.S("Thỏ Ngọc này đã đi mất rồi."));
            TtGuiHoangCuaMap();
            return;
        }
        if (Vector2.Distance(transform.position, tho.p) > cau.banKinhDat)
        {
            TtBao(L.S("Lại gần Thỏ Ngọc hơn chút nữa nhé!"));
            return;
        }
        // Tối đa 1 thỏ / người chơi.
        if (TrungThu.ThoCua(this) != null)
        {
            TtBao(L.S("Bạn đang dắt một con rồi — nộp cho Chị Hằng trước đã."));
            return;
        }
        // A player who is in a contest cannot catch a new rabbit.
        if (TrungThu.TranhCua(this) != null) return;
        // Bị nhốt không đi dụ thỏ được. (isImprisoned là SyncVar — giá trị thật ở server.)
        if (isImprisoned.Value) return;
        // Chi phí SAU mọi lần từ chối.
        if (TtNguoi() == null) return;
        var skTrungThu = SucKhoeSuKienConfig.Lay();
        // Kiểm SK đủ trước, trừ bánh, rồi mới trừ SK.
        if (!SkkDu(skTrungThu.ttDatTho, 1)) return;
        if (!TtTruBanh(1))
        {
            TtBao(L.S("Cần 1 Bánh Trung Thu để dụ thỏ đi theo — đổi bánh ở Chị Hằng nhé."));
            return;
        }
        SkkTru(skTrungThu.ttDatTho, 1);
        TrungThu.BatDauDat(this, tho);
        TtBao(L.S("Thỏ Ngọc ăn bánh rồi đi theo bạn! Tham ăn {0} · dắt về Chị Hằng ở {1} trong {2:0} phút.",
            TrungThuConfig.Sao(tho.tham), SuKienTet.TenScene(SuKienTetConfig.Lay().sceneDat), cau.phutHanDat));
        GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 14f);
    }

    /// <summary>Chủ thỏ cho thỏ ăn 1 bánh khi thỏ đòi ăn.</summary>
    [ServerRpc]
    public void CmdTtChoAn()
    {
        if (TtChanSpam(0.4f) || !TtSanSang()) return;
        var tho = TrungThu.ThoCua(this);
        // A rabbit that is being contested cannot be fed.
        if (tho == null || tho.tranh != null) return;
        if (!tho.doi)
        {
            TtBao(L.S("Thỏ Ngọc đang no, chưa đòi ăn."));
            return;
        }
        if (!TtTruBanh(1))
        {
            TtBao(L.S("Hết Bánh Trung Thu rồi! Thỏ sẽ bỏ đi nếu không được ăn."));
            return;
        }
        TrungThu.ChoAn(tho);
        TtGuiDoi(false, 0f);
        // daAn is read after ChoAn, so the shown count includes this cake.
        TtBao(L.S("Thỏ Ngọc ăn ngon lành! Đã ăn {0}/{1} bánh.", tho.daAn, tho.tham));
    }

    /// <summary>Bỏ thỏ về trăng — tự thoát khi không muốn dắt nữa.</summary>
    [ServerRpc]
    public void CmdTtTha()
    {
        if (TtChanSpam(0.5f)) return;
        var tho = TrungThu.ThoCua(this);
        // Thỏ đang bị tranh thì không thả được.
        if (tho == null || tho.tranh != null) return;
        TrungThu.BoDat(tho, L.S("Bạn đã thả Thỏ Ngọc về trăng."));
    }

    [TargetRpc]
    void TargetTtDoi(NetworkConnection _, bool doi, float giay)
    { TrungThuClient.NhanDoi(doi, giay); }

    /// <summary>
    /// Tranh thỏ của một NGƯỜI CHƠI khác đang dắt (cùng map). Tốn bánh.
    /// </summary>
    [ServerRpc]
    public void CmdTtTranh(int objectIdChu)
    {
        if (TtChanSpam(0.6f) || !TtSanSang()) return;
        var cau = TrungThuConfig.Lay();
        var cu = TrungThu.TimNguoiTheoObject(objectIdChu);
        // A player cannot contest their own rabbit, and the owner must be in the same scene.
        if (cu == null || cu == this || cu.gameObject.scene != gameObject.scene) return;
        var thoCu = TrungThu.ThoCua(cu);
        if (thoCu == null) { TtBao(L.S("Người này không dắt thỏ nào.")); return; }
        if (thoCu.tranh != null) { TtBao(L.S("Thỏ này đang bị người khác tranh rồi.")); return; }
        if (TrungThu.ThoCua(this) != null) { TtBao(L.S("Bạn đang dắt thỏ rồi, không tranh thêm được.")); return; }
        // Neither side may already be in another contest.
        if (TrungThu.TranhCua(this) != null || TrungThu.TranhCua(cu) != null) return;
        // Tù nhân không tranh thỏ.
        if (isImprisoned.Value) return;
        // The contest range is one unit wider than the catching range.
        if (Vector2.Distance(transform.position, cu.transform.position) > cau.banKinhDat + 1f)
        { TtBao(L.S("Lại gần hơn mới tranh được!")); return; }
        // Unscaled time keeps the protection window independent of time scale.
        if (Time.unscaledTime < thoCu.yenDen)
        { TtBao(L.S("Thỏ vừa đổi chủ, còn được yên {0:0} giây nữa.", thoCu.yenDen - Time.unscaledTime)); return; }
        if (TrungThu.GanChiHang(cu, cau.vungCamTranh))
        { TtBao(L.S("Gần Chị Hằng không được tranh thỏ!")); return; }
        // The count is checked first so the player gets a message. TtTruBanh below does the actual
        // removal.
        if (TtDemBanh() < cau.banhTranh)
        { TtBao(L.S("Tranh thỏ cần {0} Bánh Trung Thu.", cau.banhTranh)); return; }
        if (TtNguoi() == null) return;
        // Kiểm SK đủ trước, trừ bánh, rồi mới trừ SK.
        if (!SkkDu(SucKhoeSuKienConfig.Lay().ttTranhTho, 1)) return;
        if (!TtTruBanh(cau.banhTranh)) return;
        SkkTru(SucKhoeSuKienConfig.Lay().ttTranhTho, 1);
        TrungThu.BatDauTranh(thoCu, this);
    }

    [ServerRpc]
    public void CmdTtRaTay(int tay)
    {
        // Only hands 0 to 2 are accepted. Other values are dropped without reply.
        if (tay < 0 || tay > 2) return;
        TrungThu.RaTay(this, tay);
    }

    [TargetRpc]
    void TargetTtTranh(NetworkConnection _, string tenDoi, bool laNguoiDat, float giay, int tham, int daAn)
    { ThoTranhUI.Mo(tenDoi, laNguoiDat, giay, tham, daAn); }

    // Kết quả một ván tranh thỏ gửi xuống client.
    [TargetRpc]
    void TargetTtVan(NetworkConnection _, int tayToi, int tayDoi, int kq, bool het, int van, float giay)
    { ThoTranhUI.NhanVan(tayToi, tayDoi, kq, het, van, giay); }
    #endregion
}
