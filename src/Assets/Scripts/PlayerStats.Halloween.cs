/*
 * These are the server-side handlers for the Halloween commands: buying candy with coins, buying
 * the pumpkin suit with diamonds, toggling the suit, eating candy to heal, giving candy to a
 * pumpkin wearer, and exchanging points at the counter. Each handler first passes HwChanSpam, and
 * most also check HwSanSang, then verify distance, slot, balance or bag space before changing
 * anything. Results go back to the player through HwBao messages and backpack target RPCs,
 * followed by HwGuiThongTin to refresh the shown totals. The last three methods run on the
 * receiving client and only forward to HalloweenClient, HalloweenUI or BiNgoVe.
 */
using System;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

// ====================================================================
// Sự kiện Halloween — phần chạy của các RPC Hw* (khai báo ở NetNhanVat.cs):
// mua Kẹo Ma / Bộ Đầu Bí Ngô, mặc bộ đồ, ăn kẹo, cho kẹo giải trừ Bí Ngô, đổi điểm ở quầy,
// và các gói trả về máy người chơi. Trạng thái sự kiện ở Halloween (server), HalloweenClient (client).
// ====================================================================
public partial class PlayerStats
{
    /// <summary>Mua Kẹo Ma bằng xu ở Bà Phù Thủy.</summary>
    public void RpcLogic___CmdHwMuaKeo___3316948804(int so)
    {
        // The spam throttle runs first, so rapid repeats exit before HwGanBaPhuThuy has a chance
        // to send its distance message.
        if (HwChanSpam(0.4f) || !HwSanSang() || !HwGanBaPhuThuy()) return;
        HalloweenConfig cf = HalloweenConfig.Lay();
        ItemData keo = ItemData.FindItem(HalloweenConfig.KEO);
        if (keo == null) { HwBao("Thiếu dữ liệu Kẹo Ma trên máy chủ."); return; }
        // The amount is clamped to 1 to 50, then lowered to what fits in the bag. For example, a
        // request for 30 with room for 12 becomes 12.
        so = Mathf.Clamp(so, 1, 50);
        so = Mathf.Min(so, ServerChoTrongConLai(keo, so));
        if (so <= 0) { HwBao(L.S("Ba lô đầy, dọn bớt rồi mua nhé.")); return; }
        // The price is computed as a long, so the multiplication itself cannot overflow an int.
        long gia = (long)cf.xuMoiKeo * so;
        if (coins.Value < gia) { HwBao(L.S("Thiếu {0:N0} xu để mua {1} Kẹo Ma.", gia - coins.Value, so)); return; }
        SpendCoins((int)gia);
        int duoc = ServerAddItem(keo, so);
        if (duoc > 0) TargetAddItemToBackpack(Owner, keo, duoc);
        // ServerAddItem can add fewer than were paid for. For example, if 12 are paid for and 10
        // are added, 2 × xuMoiKeo is refunded.
        if (duoc < so) AddCoins(cf.xuMoiKeo * (so - duoc));
        HwBao(L.S("Đã mua {0} Kẹo Ma (−{1:N0} xu).", duoc, (long)cf.xuMoiKeo * duoc));
        GameAudioManager.PlayAt("coin", transform.position, gameObject, 14f);
        HwGuiThongTin(false);
    }

    /// <summary>Mua Bộ Đầu Bí Ngô bằng KC (mỗi người giữ 1 bộ).</summary>
    public void RpcLogic___CmdHwMuaBoDo___2166136261()
    {
        if (HwChanSpam(0.6f) || !HwSanSang() || !HwGanBaPhuThuy()) return;
        HalloweenConfig cf = HalloweenConfig.Lay();
        ItemData bo = ItemData.FindItem(HalloweenConfig.BO_DO);
        if (bo == null) { HwBao("Thiếu dữ liệu Bộ Đầu Bí Ngô trên máy chủ."); return; }
        // Each person may hold only one suit, and this check runs before any balance or space
        // test.
        if (HwCoBoDo()) { HwBao(L.S("Bạn đã có Bộ Đầu Bí Ngô rồi.")); return; }
        if (diamonds.Value < cf.kcBoDo) { HwBao(L.S("Thiếu {0} Kim Cương để mua {1}.", cf.kcBoDo - diamonds.Value, bo.itemName)); return; }
        // Bag space is confirmed before the diamonds are spent, so a full bag costs nothing.
        if (ServerChoTrongConLai(bo, 1) < 1) { HwBao(L.S("Ba lô đầy, dọn bớt rồi mua nhé.")); return; }
        SpendDiamonds(cf.kcBoDo);
        int duoc = ServerAddItem(bo, 1);
        // If the add still fails, the diamonds are returned and the handler stops without a
        // message.
        if (duoc <= 0) { AddDiamonds(cf.kcBoDo); return; }
        TargetAddItemToBackpack(Owner, bo, duoc);
        HwBao(L.S("Đã mua {0}! Bấm Dùng trong ba lô để đội vào đi lừa kẹo.", bo.itemName));
        GameAudioManager.PlayAt("coin", transform.position, gameObject, 14f);
        HwGuiThongTin(false);
    }

    /// <summary>Dùng Bộ Đầu Bí Ngô ở ô ba lô: đang cởi thì đội vào, đang đội thì cởi ra.</summary>
    public void RpcLogic___CmdHwMac___2801973956(int viTri, string tenMon)
    {
        if (HwChanSpam(0.5f) || !HwSanSang()) return;
        InventorySaveData inv = ParseServerInventory();
        // inv.items[viTri] is read only after KhopMonTaiO accepts the slot index and item name
        // that the client sent.
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;
        if (!HalloweenConfig.LaBoDo(inv.items[viTri].itemName)) return;
        Halloween.Nguoi me = HwNguoi();
        if (me == null) return;
        // This is a toggle: the current self-worn state decides whether this call puts the suit on
        // or takes it off.
        bool mac = !Halloween.DangTuMac(me);
        // Only putting the suit on is blocked by imprisonment or TatThuCuoi. Taking it off is
        // always allowed.
        if (mac && (isImprisoned.Value || DaKham.TatThuCuoi(this))) { HwBao(L.S("Ở đây không đội bí ngô được.")); return; }
        Halloween.DatTuMac(me, mac);
        Halloween.CapNhatHien(this);
        HwBao(mac ? L.S("Đã đội Bộ Đầu Bí Ngô — đi lừa kẹo thôi!") : L.S("Đã cởi Bộ Đầu Bí Ngô."));
        HwGuiThongTin(false);
    }

    /// <summary>Tự ăn Kẹo Ma hồi sức khoẻ (ăn được cả sau sự kiện) — không ăn quá số cần cho đầy.</summary>
    public void RpcLogic___CmdHwAnKeo___987676289(int viTri, string tenMon, int so)
    {
        // There is no HwSanSang check here, so candy can still be eaten once the event has
        // stopped.
        if (HwChanSpam(0.4f)) return;
        HalloweenConfig cf = HalloweenConfig.Lay();
        InventorySaveData inv = ParseServerInventory();
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;
        ItemData keo = ItemData.FindItem(inv.items[viTri].itemName);
        if (!HalloweenConfig.LaKeo(keo)) return;
        float thieu = maxHealth - CurrentHealth;
        if (thieu <= 0.5f) { HwBao(L.S("Sức khoẻ đang đầy rồi.")); return; }
        // The number of candies needed is rounded up. For example, max 100, current 70 and
        // mauMoiKeo 15 give a deficit of 30, so 2 candies. The 0.1 floor prevents a division by
        // zero.
        int can = Mathf.CeilToInt(thieu / Mathf.Max(0.1f, cf.mauMoiKeo));
        // Mathf.Clamp checks the upper bound last, so owning no candy makes the maximum 0, so
        // becomes 0, and the next line returns.
        so = Mathf.Clamp(so, 1, Mathf.Min(can, ServerCountItem(keo.itemName)));
        if (so <= 0 || !ServerTryConsumeItem(keo.itemName, so)) return;
        TargetRemoveItemFromBackpack(Owner, keo.itemName, so);
        Heal(cf.mauMoiKeo * so);
        // Heal on its own does not push the new value here, so the owner's health UI is refreshed
        // explicitly.
        if (Owner != null && Owner.IsValid) TargetForceUpdateHealthUI(Owner, CurrentHealth, maxHealth);
        HwBao(L.S("Ăn {0} Kẹo Ma: +{1:0} sức khoẻ.", so, cf.mauMoiKeo * so));
    }

    /// <summary>Cho 1 Kẹo Ma người đội bí ngô (chạm vào bí ngô). Bí Ngô THẬT: rương + điểm;
    /// GIẢ: mất kẹo; kẻ đội lốt: mình bị lừa, kẻ lừa được điểm + xu (+ rương may rủi).
    /// Chỉ người cho kẹo biết kết quả, người xung quanh thấy kẹo bung.</summary>
    public void RpcLogic___CmdHwChoKeo___3316948804(int objectIdNguoiMac)
    {
        if (HwChanSpam(0.6f) || !HwSanSang()) return;
        HalloweenConfig cf = HalloweenConfig.Lay();
        PlayerStats mac = Halloween.TimNguoiTheoObject(objectIdNguoiMac);
        // The target must be a different player in the same scene whose hwBiNgo flag is set.
        if (mac == null || mac == this || mac.gameObject.scene != gameObject.scene || !mac.hwBiNgo.Value) return;
        if (Vector2.Distance(transform.position, mac.transform.position) > 3f) { HwBao(L.S("Lại gần bí ngô hơn chút nữa!")); return; }
        Halloween.Am am = Halloween.AmCua(mac);
        Halloween.Nguoi nguoiMac = Halloween.LayNguoi(mac);
        // The wearer must either carry an am or be wearing the suit by choice. If neither holds,
        // nothing happens and no candy is spent.
        if (am == null && !Halloween.DangTuMac(nguoiMac)) return;
        Halloween.Nguoi me = HwNguoi();
        if (me == null) return;
        string tenKeo = HwTen(HalloweenConfig.KEO);
        if (string.IsNullOrEmpty(tenKeo) || ServerCountItem(tenKeo) <= 0) { HwBao(L.S("Bạn chưa có Kẹo Ma — mua ở Bà Phù Thủy nhé.")); return; }
        SucKhoeSuKienConfig kk = SucKhoeSuKienConfig.Lay();
        // The event health cost is checked before the candy is consumed and deducted only after,
        // so a failed check takes nothing.
        if (!SkkDu(kk.hwChoKeo, 1)) return;
        if (!ServerTryConsumeItem(tenKeo, 1)) return;
        TargetRemoveItemFromBackpack(Owner, tenKeo, 1);
        SkkTru(kk.hwChoKeo, 1);

        // kq is 1 for a real pumpkin, 0 for a fake one, and −1 for a self-worn disguise. diem and
        // ruong stay 0 unless the pumpkin is real.
        int kq, diem = 0, ruong = 0;
        if (am != null)
        {
            kq = am.that ? 1 : 0;
            if (am.that)
            {
                diem = cf.diemThat;
                ruong = cf.ruongThat;
                SkThemDo(ItemData.FindItem(HalloweenConfig.RUONG), ruong, L.S("quà giải trừ Bí Ngô"), L.S("Quà Halloween (ba lô đầy)"));
                Halloween.CongDiem(me, diem);
            }
            // The am is removed whether it was real or fake, and the wearer receives keoAnUi
            // candies in both cases.
            Halloween.BoAm(am, true);
            mac.SkThemDo(ItemData.FindItem(HalloweenConfig.KEO), cf.keoAnUi, L.S("quà được giải trừ"), L.S("Quà Halloween (ba lô đầy)"));
            mac.HwBao(L.S("{0} đã cho bạn Kẹo Ma, giải trừ bí ngô! +{1} Kẹo Ma.", playerName.Value, cf.keoAnUi));
        }
        else
        {
            kq = -1;
            // A trick counts only once per giver–wearer pair and only while the wearer is under
            // the daily cap. The giver's candy is spent either way.
            if (!Halloween.DaLuaCap(accountUsername, mac.accountUsername) && Halloween.LuaHomNay(nguoiMac) < cf.luaToiDaNgay)
            {
                Halloween.GhiLuaCap(accountUsername, mac.accountUsername);
                Halloween.DemLua(nguoiMac);
                Halloween.CongDiem(nguoiMac, cf.diemLua);
                mac.AddCoins(cf.xuLua);
                // The chest chance is a percentage. For example, phanTramRuongLua 25 gives a chest
                // on about a quarter of counted tricks.
                bool coRuong = UnityEngine.Random.value * 100f < cf.phanTramRuongLua;
                if (coRuong) mac.SkThemDo(ItemData.FindItem(HalloweenConfig.RUONG), 1, L.S("quà lừa kẹo"), L.S("Quà Halloween (ba lô đầy)"));
                mac.HwBao(coRuong ? L.S("Lừa được kẹo của {0}! +{1} điểm, +{2:N0} xu, +1 Rương Bí Ngô.", playerName.Value, cf.diemLua, cf.xuLua)
                                  : L.S("Lừa được kẹo của {0}! +{1} điểm, +{2:N0} xu.", playerName.Value, cf.diemLua, cf.xuLua));
            }
            else mac.HwBao(L.S("{0} cho bạn Kẹo Ma (hôm nay không tính thêm lần lừa).", playerName.Value));
        }
        // Only the giver receives kq. Everyone in the map gets the candy burst, keyed by the
        // wearer's ObjectId.
        TargetHwKetQua(Owner, kq, diem, ruong);
        foreach (PlayerStats p in Halloween.NguoiTrongMap(gameObject.scene.name)) p.HwGuiKeoBung(mac.ObjectId);
        HwGuiThongTin(false);
        mac.HwGuiThongTin(false);
    }

    /// <summary>Đổi điểm lấy món ở quầy Bà Phù Thủy — chỉ trừ điểm đang có, không trừ tổng điểm top.</summary>
    public void RpcLogic___CmdHwDoi___1692629761(int chiSo, int so)
    {
        if (HwChanSpam(0.3f) || !HwSanSang()) return;
        HalloweenConfig cf = HalloweenConfig.Lay();
        // An out-of-range counter index is rejected without a message.
        if (chiSo < 0 || chiSo >= cf.quay.Count) return;
        HalloweenConfig.MonQuay mon = cf.quay[chiSo];
        ItemData hang = ItemData.FindItem(mon.ten);
        if (hang == null) { HwBao("Món này chưa có trên máy chủ."); return; }
        Halloween.Nguoi me = HwNguoi();
        if (me == null) return;
        // The price floor of 1 keeps the affordability division that follows from dividing by
        // zero.
        int gia = Mathf.Max(1, mon.diem);
        // Only kieu 2 allows multiples, up to 300. For example, 250 points at a price of 60 with
        // 10 requested gives 4.
        so = Mathf.Min(Mathf.Clamp(so, 1, mon.kieu == 2 ? 300 : 1), me.d.diem / gia);
        if (so <= 0) { HwBao(L.S("Chưa đủ điểm: cần {0}, đang có {1}.", gia, me.d.diem)); return; }
        int duoc = ServerAddItem(hang, so);
        if (duoc <= 0) { HwBao(L.S("Ba lô đầy, dọn bớt rồi đổi lại.")); return; }
        TargetAddItemToBackpack(Owner, hang, duoc);
        // Points are deducted only for what was actually added, and only the spendable total
        // changes.
        me.d.diem -= gia * duoc;
        Halloween.LuuDiem(me);
        HwBao(L.S("Đã đổi {0} {1} (−{2} điểm, còn {3}).", duoc, hang.itemName, gia * duoc, me.d.diem));
        HwGuiThongTin(false);
    }

    private bool HwGanBaPhuThuy()
    {
        // The player must be within 3 units; otherwise they are told to come closer.
        if (Halloween.GanBaPhuThuy(this, 3f)) return true;
        HwBao(L.S("Hãy lại gần Bà Phù Thủy hơn!"));
        return false;
    }

    // ---------- Server → máy người chơi ----------

    public void RpcLogic___TargetHwBiAm___3621715770(NetworkConnection conn, bool biAm, float giay)
    {
        // This runs on the owning client and passes the state and its duration on unchanged.
        HalloweenClient.NhanBiAm(biAm, giay);
    }

    public void RpcLogic___TargetHwKetQua___70229263(NetworkConnection conn, int kq, int diem, int ruong)
    {
        // The result is shown only on the giver's machine, since the server targets only the
        // giver's connection.
        HalloweenUI.HienKetQua(kq, diem, ruong);
    }

    public void RpcLogic___TargetHwKeoBung___2681120339(NetworkConnection conn, int objectId)
    {
        // Every player in the map receives this, so each one plays the burst on the wearer's
        // object.
        BiNgoVe.KeoBung(objectId);
    }
}
