/*
 * Server-side half of the player object for seasonal events: it pushes event state to the owning
 * client, applies inventory changes the events require, and relays client commands. Send helpers
 * check that `Owner` exists and is valid, then call a `[TargetRpc]` wrapper that forwards to its
 * `RpcLogic___` method. `[ServerRpc]` wrappers forward client commands the same way. The GioTo,
 * Halloween and SuKienTet sections each keep their own cooldown field, call the event's `DamBao`
 * before reading `DangChay`, and run their login hook inside try/catch. When an event is not
 * running, that event's items are stripped from both backpack and chest.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// Sends only to this object's owning connection. It does nothing when there is no owner or the
    /// connection is no longer valid, so it is harmless to call on an object without a client.
    /// </summary>
    public void GsGuiDongDi(int id)
    {
        if (base.Owner != null && base.Owner.IsValid)
            TargetGsDongDi(base.Owner, id);
    }

    public void GsGuiDapFx(int id)
    {
        if (base.Owner != null && base.Owner.IsValid)
            TargetGsDapFx(base.Owner, id);
    }

    [TargetRpc]
    private void TargetGsDong(NetworkConnection conn, string map, int[] id, int[] dang, float[] x, float[] y)
    {
        RpcLogic___TargetGsDong___3187431624(conn, map, id, dang, x, y);
    }

    [TargetRpc]
    private void TargetGsDongMoi(NetworkConnection conn, string map, int id, int dang, float x, float y)
    {
        RpcLogic___TargetGsDongMoi___12443656(conn, map, id, dang, x, y);
    }

    [TargetRpc]
    private void TargetGsDongDi(NetworkConnection conn, int id)
    {
        RpcLogic___TargetGsDongDi___2681120339(conn, id);
    }

    [TargetRpc]
    private void TargetGsDapFx(NetworkConnection conn, int id)
    {
        RpcLogic___TargetGsDapFx___2681120339(conn, id);
    }

    // Xe Noel: gửi xe đang đẩy + quà đang rải ra máy người chơi.
    public void GsGuiXe()
    {
        // A null `XeDang` means no cart is active, and nothing is sent.
        GiangSinh.Xe xe = GiangSinh.XeDang;
        if (base.Owner == null || !base.Owner.IsValid || xe == null) return;
        // The gift list is flattened into four arrays that share an index, so entry i of `id`,
        // `x`, `y` and `roi` all describe the same gift.
        int[] id = new int[xe.qua.Count];
        float[] x = new float[xe.qua.Count];
        float[] y = new float[xe.qua.Count];
        float[] roi = new float[xe.qua.Count];
        for (int i = 0; i < xe.qua.Count; i++)
        {
            id[i] = xe.qua[i].id;
            x[i] = xe.qua[i].p.x;
            y[i] = xe.qua[i].p.y;
            roi[i] = xe.qua[i].roi;
        }
        // The cart's position is sent as seconds elapsed in unscaled time rather than as a start
        // timestamp. For example, `batDau` 100 with `unscaledTime` 112.5 sends 12.5, alongside the
        // a→b endpoints and the total `giay`.
        TargetGsXe(base.Owner, GiangSinhConfig.Lay().sceneXe, xe.id, xe.a.x, xe.a.y, xe.b.x,
            xe.b.y, xe.giay, Time.unscaledTime - xe.batDau, id, x, y, roi);
    }

    // Quà bay/biến: báo máy người chơi bỏ quà có id đó.
    public void GsGuiQuaDi(int id)
    {
        if (base.Owner != null && base.Owner.IsValid)
            TargetGsQuaDi(base.Owner, id);
    }

    [TargetRpc]
    private void TargetGsXe(NetworkConnection conn, string map, int idXe, float ax, float ay,
        float bx, float by, float giay, float daBay, int[] id, float[] x, float[] y, float[] roi)
    {
        RpcLogic___TargetGsXe___2711856285(conn, map, idXe, ax, ay, bx, by, giay, daBay, id, x, y, roi);
    }

    // Gửi điểm và số hôm nay ra máy người chơi.
    private void GsGuiThongTin()
    {
        // This needs a live owner, a running event and a participant record; if any is missing,
        // nothing is sent.
        if (base.Owner == null || !base.Owner.IsValid || !GiangSinh.DangChay) return;
        GiangSinh.Nguoi me = GiangSinh.LayNguoi(this);
        if (me == null) return;
        // `DemNguoiTuyet` is cast to int, which drops any fractional part.
        TargetGsThongTin(base.Owner, me.d.diem, GiangSinh.TatHomNay(me), (int)GiangSinh.DemNguoiTuyet);
    }

    // ==================== GIỖ TỔ HÙNG VƯƠNG ====================
    // Chọn phe; lễ vật rơi theo phe.
    private bool GtChanSpam(float giay = 0.3f)
    {
        // Returns true while still inside the cooldown, meaning the caller should reject the
        // request. Blocked calls do not extend the window. For example, a call at 10.0 sets
        // `_hanGt` to 10.3, a call at 10.2 is blocked, and a call at 10.3 passes.
        if (Time.unscaledTime < _hanGt) return true;
        _hanGt = Time.unscaledTime + giay;
        return false;
    }

    private void GtBao(string cau)
    {
        if (base.Owner != null && base.Owner.IsValid)
            TargetNotifyClient(base.Owner, cau);
    }

    private bool GtSanSang()
    {
        // `DamBao` runs before `DangChay` is read, so the running flag reflects the event's
        // current state.
        GioTo.DamBao();
        if (!GioTo.DangChay)
        {
            GtBao(L.S("Hội Giỗ Tổ chưa diễn ra hoặc đã kết thúc."));
            return false;
        }
        return true;
    }

    private GioTo.Nguoi GtNguoiCoPhe()
    {
        // Two different failures, record not loaded and no side chosen, both return null after
        // notifying the player, so callers only need a null check.
        GioTo.Nguoi me = GioTo.LayNguoi(this);
        if (me == null)
        {
            GtBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây."));
            return null;
        }
        if (me.phe == 0)
        {
            GtBao(L.S("Bạn chưa chọn phe — tới Cụ Thủ Từ chọn Sơn Tinh hay Thủy Tinh trước nhé."));
            return null;
        }
        return me;
    }

    // Gọi khi đăng nhập — lỗi của sự kiện không làm hỏng chuỗi đăng nhập, chỉ ghi Console.
    public void GtKhiDangNhap()
    {
        // Any exception is logged and swallowed so the rest of the login sequence keeps running.
        try
        {
            GioTo.DamBao();
            GtGuiTrangThai();
            // Once the event is over, offerings are removed silently. Otherwise `LayNguoi` is
            // called only for its side effect, and its result is discarded.
            if (!GioTo.DangChay) GtDonLeVat(false);   // sự kiện đã kết thúc
            else GioTo.LayNguoi(this);
        }
        catch (Exception e) { Debug.LogError("[Giỗ Tổ] Đăng nhập: " + e); }
    }

    // Gửi trạng thái sự kiện ra máy người chơi.
    public void GtGuiTrangThai()
    {
        if (base.Owner == null || !base.Owner.IsValid) return;
        TargetGtTrangThai(base.Owner, GioTo.DangChay, GioTo.KetThuc);
    }

    // Hết sự kiện: lễ vật trong ba lô và rương biến mất.
    public void GtDonLeVat(bool bao)
    {
        // This strips offerings from the backpack, then from the chest, and notifies only if
        // something was removed and `bao` is set.
        InventorySaveData save = ParseServerInventory();
        int soBo = 0;
        if (save != null && save.items != null)
        {
            // Iterating backwards keeps `RemoveAt` from shifting entries that have not been
            // visited yet.
            for (int i = save.items.Count - 1; i >= 0; i--)
            {
                InventoryItemData jj = save.items[i];
                if (jj != null && !string.IsNullOrEmpty(jj.itemName) && GioToConfig.LaLeVat(jj.itemName))
                {
                    // `soBo` sums item amounts, not stacks, and the inventory is saved and pushed
                    // only when it changed.
                    soBo += jj.amount;
                    save.items.RemoveAt(i);
                }
            }
            if (soBo > 0) SaveAndPushInventory(save);
        }
        PlayerChest rg = GetComponent<PlayerChest>();
        // The chest applies the same `LaLeVat` predicate and returns how many it removed.
        if (rg != null) soBo += rg.ServerBoMonTheo(GioToConfig.LaLeVat);
        if (soBo > 0 && bao) GtBao(L.S("Hội Giỗ Tổ đã kết thúc: lễ vật còn lại đã được dâng về đền. Rương vẫn mở được nhé!"));
    }

    // Thêm lễ vật vào ba lô — đầy thì thôi.
    private void GtThemLeVat(int phe, int so)
    {
        if (so <= 0) return;
        // The item is looked up from the side's offering file name; an unknown item adds nothing.
        ItemData mon = ItemData.FindItem(GioToConfig.LeVatCua(phe));
        if (mon == null) return;
        // Only the amount `ServerAddItem` actually accepted is reported to the client; any surplus
        // is not given.
        int duoc = ServerAddItem(mon, so);
        if (duoc > 0) TargetAddItemToBackpack(base.Owner, mon, duoc);
    }

    private int GtPheDangChay()
    {
        // Returns 0 when the event is off or the record is missing, so the drop methods' side
        // checks against 1 or 2 fail.
        if (!GioTo.DangChay) return 0;
        GioTo.Nguoi me = GioTo.LayNguoi(this);
        return me == null ? 0 : me.phe;
    }

    // Phe 1: lễ vật rơi khi thu hoạch, theo số phút cây đã mọc.
    public void GtRoiKhiThuHoach(float giayMoc)
    {
        if (GtPheDangChay() != 1) return;
        GioToConfig c = GioToConfig.Lay();
        float phut = giayMoc / 60f;
        // The expected drop scales with growth time. For example, with `phutChacChan` 10 and
        // `phutRoiHai` 30: 5 minutes gives 0.5, 10–29 minutes give 1, and 30 or more give 2.
        // `Mathf.Max(1f, …)` avoids dividing by zero or by a fraction.
        float soLe = phut >= c.phutRoiHai ? 2f : (phut >= c.phutChacChan ? 1f : phut / Mathf.Max(1f, c.phutChacChan));
        // The float is multiplied by side 1's rate, and `LamTron` turns it into a whole count.
        GtThemLeVat(1, GioTo.LamTron(soLe * GioTo.HeSoRoi(1)));
    }

    // Phe 1: lễ vật rơi khi đào mỏ.
    public void GtRoiKhiDaoMo()
    {
        if (GtPheDangChay() != 1) return;
        GtThemLeVat(1, GioTo.LamTron(GioToConfig.Lay().daMoiNhatDao * GioTo.HeSoRoi(1)));
    }

    // Phe 2: lễ vật rơi khi câu cá, theo tỉ lệ thường/VIP.
    public void GtRoiKhiCauCa(bool vip)
    {
        if (GtPheDangChay() != 2) return;
        GioToConfig c = GioToConfig.Lay();
        // The config values are percentages. For example, 25 becomes 0.25, which is scaled by side
        // 2's rate and rounded by `LamTron`.
        float tyLe = (vip ? c.phanTramBayVip : c.phanTramBayThuong) / 100f;
        GtThemLeVat(2, GioTo.LamTron(tyLe * GioTo.HeSoRoi(2)));
    }

    // ==================== BẢNG XẾP HẠNG ====================
    // Gửi điểm / hạng ra máy người chơi.
    private void GtGuiThongTin(bool kemTop)
    {
        if (base.Owner == null || !base.Owner.IsValid || !GioTo.DangChay) return;
        GioTo.Nguoi me = GioTo.LayNguoi(this);
        if (me == null) return;
        int hang = 0;
        // A rank is looked up only for players with a side and a positive today value. The
        // username match ignores case, and `hang` stays 0 when the player is not in the list.
        if (me.phe > 0 && GioTo.DangHomNay(me) > 0)
        {
            List<DatabaseManager.SuKienDongTop> top = GioTo.Top100(me.phe);
            for (int i = 0; i < top.Count; i++)
                if (string.Equals(top[i].user, accountUsername, StringComparison.OrdinalIgnoreCase))
                {
                    hang = i + 1;
                    break;
                }
        }
        // These default to empty arrays so the RPC receives non-null arrays even when `kemTop` is
        // false.
        string[] ten1 = Array.Empty<string>(), ten2 = Array.Empty<string>();
        int[] so1 = Array.Empty<int>(), so2 = Array.Empty<int>();
        if (kemTop)
        {
            LayTop(GioTo.Top100(1), out ten1, out so1);
            LayTop(GioTo.Top100(2), out ten2, out so2);
        }
        // `SoNguoi`, `NguoiDang` and `Tong` are indexed by side number, 1 and 2, and each is
        // packed into a two-element array.
        TargetGtThongTin(base.Owner, me.phe, me.d.diem, GioTo.DangHomNay(me), hang,
            new int[] { GioTo.SoNguoi[1], GioTo.SoNguoi[2] },
            new int[] { GioTo.NguoiDang[1], GioTo.NguoiDang[2] },
            new long[] { GioTo.Tong[1], GioTo.Tong[2] }, GioTo.KetQuaTruoc, kemTop, ten1, so1, ten2, so2);
    }

    private static void LayTop(List<DatabaseManager.SuKienDongTop> top, out string[] ten, out int[] so)
    {
        // Sends at most 20 rows; a shorter list yields shorter arrays.
        int soDong = Mathf.Min(20, top.Count);
        ten = new string[soDong];
        so = new int[soDong];
        for (int i = 0; i < soDong; i++)
        {
            ten[i] = top[i].ten;
            so[i] = top[i].loc;
        }
    }

    // ==================== HALLOWEEN ====================
    private bool HwChanSpam(float giay = 0.3f)
    {
        // This is the same cooldown rule as `GtChanSpam`, with its own `_hanHw` deadline.
        if (Time.unscaledTime < _hanHw) return true;
        _hanHw = Time.unscaledTime + giay;
        return false;
    }

    private void HwBao(string cau)
    {
        if (base.Owner != null && base.Owner.IsValid)
            TargetNotifyClient(base.Owner, cau);
    }

    private bool HwSanSang()
    {
        Halloween.DamBao();
        if (!Halloween.DangChay)
        {
            HwBao(L.S("Sự kiện Halloween chưa diễn ra hoặc đã kết thúc."));
            return false;
        }
        return true;
    }

    private Halloween.Nguoi HwNguoi()
    {
        // Unlike `GtNguoiCoPhe`, only a missing record is rejected, since there is no side to
        // check.
        Halloween.Nguoi me = Halloween.LayNguoi(this);
        if (me == null) HwBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây."));
        return me;
    }

    private static string HwTen(string tep)
    {
        ItemData mon = ItemData.FindItem(tep);
        return mon == null ? null : mon.itemName;
    }

    // Có Bộ Đầu Bí Ngô trong ba lô hay không.
    public bool HwCoBoDo()
    {
        string ten = HwTen("HW_bo_bi_ngo");
        return !string.IsNullOrEmpty(ten) && ServerCountItem(ten) > 0;
    }

    public void HwKhiDangNhap()
    {
        try
        {
            Halloween.DamBao();
            // The networked `hwBiNgo` flag is reset on every login before state is recomputed.
            hwBiNgo.Value = false;
            HwGuiTrangThai();
            if (!Halloween.DangChay)
            {
                HwThuBoDo(false);
                return;
            }
            Halloween.Nguoi me = Halloween.LayNguoi(this);
            // A stored wearing flag is cleared if the outfit is no longer in the backpack, keeping
            // the record consistent with the inventory.
            if (me != null && Halloween.DangTuMac(me) && !HwCoBoDo())
                Halloween.DatTuMac(me, false);
            // Runs only while the event is active, after the wearing flag has been corrected.
            Halloween.CapNhatHien(this);
        }
        catch (Exception e) { Debug.LogError("[Halloween] Đăng nhập: " + e); }
    }

    public void HwGuiTrangThai()
    {
        if (base.Owner == null || !base.Owner.IsValid) return;
        TargetHwTrangThai(base.Owner, Halloween.DangChay, Halloween.KetThuc);
    }

    // Hết Halloween: thu Bộ Đầu Bí Ngô trong ba lô và rương.
    public void HwThuBoDo(bool bao)
    {
        InventorySaveData save = ParseServerInventory();
        int soBo = 0;
        if (save != null && save.items != null)
        {
            // Removes every entry matching `LaBoDo`, walking backwards for safe `RemoveAt`, and
            // saves only if anything was removed.
            for (int i = save.items.Count - 1; i >= 0; i--)
            {
                InventoryItemData jj = save.items[i];
                if (jj != null && HalloweenConfig.LaBoDo(jj.itemName))
                {
                    soBo += jj.amount;
                    save.items.RemoveAt(i);
                }
            }
            if (soBo > 0) SaveAndPushInventory(save);
        }
        PlayerChest rg = GetComponent<PlayerChest>();
        // The chest is swept with the same predicate, and its count is added to the total used for
        // the notice.
        if (rg != null) soBo += rg.ServerBoMonTheo(HalloweenConfig.LaBoDo);
        if (soBo > 0 && bao)
            HwBao(L.S("Halloween đã qua: Bộ Đầu Bí Ngô đã được thu lại (năm sau mua lại nhé). Kẹo Ma và Rương Bí Ngô vẫn giữ."));
    }

    // Báo máy người chơi đang bị ám và còn bao nhiêu giây.
    public void HwBaoBiAm(bool biAm, float giay)
    {
        if (base.Owner != null && base.Owner.IsValid)
            TargetHwBiAm(base.Owner, biAm, giay);
    }

    [TargetRpc]
    private void TargetHwBiAm(NetworkConnection conn, bool biAm, float giay)
    {
        RpcLogic___TargetHwBiAm___3621715770(conn, biAm, giay);
    }

    /// <summary>
    /// Called on the client and executed on the server through the `RpcLogic` method.
    /// </summary>
    [ServerRpc]
    public void CmdHwMuaKeo(int so)
    {
        RpcLogic___CmdHwMuaKeo___3316948804(so);
    }

    [ServerRpc]
    public void CmdHwMuaBoDo()
    {
        RpcLogic___CmdHwMuaBoDo___2166136261();
    }

    [ServerRpc]
    public void CmdHwMac(int viTri, string tenMon)
    {
        RpcLogic___CmdHwMac___2801973956(viTri, tenMon);
    }

    [ServerRpc]
    public void CmdHwAnKeo(int viTri, string tenMon, int so)
    {
        RpcLogic___CmdHwAnKeo___987676289(viTri, tenMon, so);
    }

    [ServerRpc]
    public void CmdHwChoKeo(int objectIdNguoiMac)
    {
        RpcLogic___CmdHwChoKeo___3316948804(objectIdNguoiMac);
    }

    [TargetRpc]
    private void TargetHwKetQua(NetworkConnection conn, int kq, int diem, int ruong)
    {
        RpcLogic___TargetHwKetQua___70229263(conn, kq, diem, ruong);
    }

    public void HwGuiKeoBung(int objectId)
    {
        if (base.Owner != null && base.Owner.IsValid)
            TargetHwKeoBung(base.Owner, objectId);
    }

    [TargetRpc]
    private void TargetHwKeoBung(NetworkConnection conn, int objectId)
    {
        RpcLogic___TargetHwKeoBung___2681120339(conn, objectId);
    }

    [ServerRpc]
    public void CmdHwDoi(int chiSo, int so)
    {
        RpcLogic___CmdHwDoi___1692629761(chiSo, so);
    }

    // ==================== BẢNG XẾP HẠNG ====================
    // Gửi điểm / hạng ra máy người chơi.
    public void HwGuiThongTin(bool kemTop)
    {
        if (base.Owner == null || !base.Owner.IsValid || !Halloween.DangChay) return;
        Halloween.Nguoi me = Halloween.LayNguoi(this);
        if (me == null) return;
        List<DatabaseManager.SuKienDongTop> top = Halloween.Top100();
        int hang = 0;
        // Only players with a positive `loc` are searched for in the top list; otherwise the rank
        // is reported as 0.
        if (me.d.loc > 0)
            for (int i = 0; i < top.Count; i++)
                if (string.Equals(top[i].user, accountUsername, StringComparison.OrdinalIgnoreCase))
                {
                    hang = i + 1;
                    break;
                }
        string[] ten = Array.Empty<string>();
        int[] so = Array.Empty<int>();
        if (kemTop)
        {
            // Caps at 20 rows, the same limit as `LayTop`.
            int soDong = Mathf.Min(20, top.Count);
            ten = new string[soDong];
            so = new int[soDong];
            for (int i = 0; i < soDong; i++)
            {
                ten[i] = top[i].ten;
                so[i] = top[i].loc;
            }
        }
        TargetHwThongTin(base.Owner, me.d.diem, me.d.loc, hang, Halloween.DangTuMac(me), Halloween.LuaHomNay(me), kemTop, ten, so);
    }

    // Chi phí sức khoẻ cho mỗi lần làm.
    private float SkkChiPhi(float goc)
    {
        // A base cost of zero or less means free, and `DaKham` is not consulted.
        return goc <= 0f ? 0f : DaKham.ChiPhiMau(this, goc);
    }
    private int SkkSoLanDu(float goc, int muon)
	{
        float phi = SkkChiPhi(goc);
        // With no cost, the full request is allowed, though a negative `muon` becomes 0.
        if (phi <= 0f || muon <= 0) return Mathf.Max(0, muon);
        // Counts how many actions fit while leaving 0.01 health. For example, health 10 and cost 3
        // gives floor(9.99/3) = 3, while health 9 gives floor(8.99/3) = 2.
        return Mathf.Clamp(Mathf.FloorToInt((CurrentHealth - 0.01f) / phi), 0, muon);
    }
    private bool SkkDu(float goc, int lan = 1)
    {
        float phi = SkkChiPhi(goc);
        if (phi <= 0f) return true;
        // Health must be strictly greater than the total cost, with `lan` below 1 treated as 1. On
        // failure the player is told how much is needed.
        if (CurrentHealth <= phi * Mathf.Max(1, lan)) { SkkBaoThieu(phi * Mathf.Max(1, lan)); return false; }
        return true;
    }
    private void SkkTru(float goc, int lan = 1)
    {
        // A negative `lan` is treated as 0, so nothing is deducted.
        float phi = SkkChiPhi(goc) * Mathf.Max(0, lan);
        if (phi <= 0f) return;
        // chỉ trừ phần đang có, luôn chừa lại một chút sức khoẻ
        ServerTruSucKhoe(Mathf.Min(phi, Mathf.Max(0f, CurrentHealth - 0.01f)));
    }
    private void SkkBaoThieu(float can)
    {
        if (base.Owner != null && base.Owner.IsValid)
            TargetNotifyClient(base.Owner, L.S("Không đủ sức khoẻ (cần {0:0.#}) — ăn đồ hồi phục rồi làm tiếp nhé!", can));
    }
    private void SkkBaoGiam(int duoc, int muon)
    {
        // The notice is sent only when the allowed count was reduced below the request.
        if (duoc < muon && base.Owner != null && base.Owner.IsValid)
            TargetNotifyClient(base.Owner, L.S("Sức khoẻ chỉ đủ làm {0}/{1} lần — ăn đồ hồi phục rồi làm tiếp.", duoc, muon));
    }

    // ==================== SỰ KIỆN TẾT ====================
    private bool SkChanSpam(float giay = 0.3f)
    {
        // This is the same cooldown rule as the other sections, using `_hanSk`.
        if (Time.unscaledTime < _hanSk) return true;
        _hanSk = Time.unscaledTime + giay;
        return false;
    }

    private static ItemData SkMon(string tenFile)
    {
        return ItemData.FindItem(tenFile);
    }

    private static string SkTen(string tenFile)
    {
        ItemData ii = ItemData.FindItem(tenFile);
        // Falls back to the file name itself when no item matches, so messages always have some
        // text.
        return ii == null ? tenFile : ii.itemName;
    }

    private void SkBao(string cau)
    {
        if (base.Owner != null && base.Owner.IsValid)
            TargetNotifyClient(base.Owner, cau);
    }

    private bool SkSanSang()
    {
        SuKienTet.DamBao();
        if (!SuKienTet.DangChay)
        {
            SkBao(L.S("Sự kiện Tết chưa diễn ra hoặc đã kết thúc."));
            return false;
        }
        return true;
    }

    // Thêm đồ thưởng vào ba lô; đầy thì gửi thư để khỏi mất. Trả về số đã đưa vào ba lô.
    private int SkThemDo(ItemData mon, int so, string lyDoThu, string tieuDeThu = null)
    {
        // Returns only the amount placed in the backpack; any remainder goes by mail when a
        // mailbox component is present.
        if (mon == null || so <= 0) return 0;
        int duoc = ServerAddItem(mon, so);
        if (duoc > 0) TargetAddItemToBackpack(base.Owner, mon, duoc);
        int roi = so - duoc;
        if (roi > 0)
        {
            PlayerMailbox hc = GetComponent<PlayerMailbox>();
            if (hc != null)
                hc.SendMail(tieuDeThu ?? L.S("Quà Tết (ba lô đầy)"),
                    L.S("Ba lô đầy nên {0} gửi qua thư.", lyDoThu),
                    0, 0, mon.itemName, roi);
        }
        return duoc;
    }

    // Gọi khi đăng nhập — lỗi của sự kiện không làm hỏng chuỗi đăng nhập, chỉ ghi Console.
    public void SkKhiDangNhap()
    {
        try
        {
            SuKienTet.DamBao();
            SkGuiTrangThai();
            // When the event is over at login, leftover Tết items are removed without a notice.
            if (!SuKienTet.DangChay) SkDonDoTet(false);  // đã hết Tết
        }
        catch (Exception e) { Debug.LogError("[Sự Kiện Tết] Đăng nhập: " + e); }
    }

    public void SkGuiTrangThai()
    {
        if (base.Owner == null || !base.Owner.IsValid) return;
        TargetSkTrangThai(base.Owner, SuKienTet.DangChay, SuKienTet.Dot, SuKienTet.KetThuc, SuKienTet.TongLoc);
    }

    // Hết Tết: đồ Tết trong ba lô và rương biến mất.
    public void SkDonDoTet(bool bao)
    {
        // This uses the same backpack-then-chest sweep as `GtDonLeVat`, with `LaDoTet` as the
        // predicate.
        InventorySaveData save = ParseServerInventory();
        int soBo = 0;
        if (save != null && save.items != null)
        {
            for (int i = save.items.Count - 1; i >= 0; i--)
            {
                InventoryItemData jj = save.items[i];
                if (jj != null && !string.IsNullOrEmpty(jj.itemName) && SuKienTetConfig.LaDoTet(jj.itemName))
                {
                    soBo += jj.amount;
                    save.items.RemoveAt(i);
                }
            }
            if (soBo > 0) SaveAndPushInventory(save);
        }
        PlayerChest rg = GetComponent<PlayerChest>();
        if (rg != null) soBo += rg.ServerBoMonTheo(SuKienTetConfig.LaDoTet);
        if (soBo > 0 && bao)
            SkBao(L.S("Sự kiện Tết đã kết thúc: nguyên liệu, bánh và lì xì Tết còn lại đã biến mất."));
    }

    // Rơi nguyên liệu Tết khi thu hoạch; ba lô đầy thì thôi.
    public void SkRoiKhiThuHoach(float giayMoc)
    {
        if (!SuKienTet.DangChay) return;
        // `SoRoi` converts growth time into a count, and each drop is a separate weighted draw
        // from `nguyenLieuRoi`, one item at a time.
        int soRoi = SuKienTet.SoRoi(giayMoc);
        SuKienTetConfig cfg = SuKienTetConfig.Lay();
        for (int i = 0; i < soRoi; i++)
        {
            ItemData mon = SkMon(SuKienTet.BocTrongSo(cfg.nguyenLieuRoi));
            // An unknown item from the draw is skipped, so fewer items than `soRoi` may be given.
            if (mon == null) continue;
            int duoc = ServerAddItem(mon, 1);
            if (duoc > 0) TargetAddItemToBackpack(base.Owner, mon, duoc);
        }
    }

}
