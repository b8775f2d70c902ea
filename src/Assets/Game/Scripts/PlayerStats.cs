/*
 * Handles, for one player, the flower event and the flag-giving event. Server RPCs first throttle
 * repeated calls, then check the request against server-side state: inventory slots, distance to a
 * point or guest, unlock codes and flag-holding data. Only after those checks do they change and
 * save that state. Results go back to the owner through TargetRpc calls and to everyone through
 * ObserversRpc calls. Client-side RPCs return early in batch mode or in the server process, so
 * visuals and UI only run on players' machines.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using MySql.Data.MySqlClient;
using UnityEngine;

public partial class PlayerStats : NetworkBehaviour
{
    // ============================================================
    // HOA — tặng hoa, mở hộp/hiệu ứng, chọn hiệu ứng vào map
    // ============================================================

    // ---------- Tặng hoa ----------
    [TargetRpc]
    private void TargetHoaGoiXong(NetworkConnection conn, bool ok)
    {
        // Passes the server's yes/no gift result to the client-side event handler.
        SuKienHoaClient.NhanGoiXong(ok);
    }

    [ObserversRpc]
    private void RpcTangHoa(PlayerStats nguoiTang, byte iTang, byte iDap, bool vang)
    {
        // A headless or server process has no one to show bubbles, effects or sounds to, so it
        // skips all visuals.
        if (Application.isBatchMode || GameAudioManager.IsServerProcess) return;

        // bong bóng ngắn phía người tặng
        if (nguoiTang != null)
        {
            PlayerChatBubble bubble = nguoiTang.GetComponentInChildren<PlayerChatBubble>(true);
            if (bubble != null)
            {
                if (!bubble.gameObject.activeSelf) bubble.gameObject.SetActive(true);
                // Clamps the networked byte to a valid phrase index so an out-of-range value
                // cannot throw. For example, iTang 200 with five phrases gives index 4.
                bubble.ShowBubble(L.T(SuKienHoaConfig.CAU_TANG[Mathf.Clamp(iTang, 0, SuKienHoaConfig.CAU_TANG.Length - 1)]));
            }
        }

        // hiệu ứng hoa bay về người nhận
        HieuUngHanhDong.Phat(HanhDongVui.Hoa, nguoiTang != null ? nguoiTang.transform : null, transform);
        // Unity will not start a coroutine on an inactive object, so the delayed reply runs only
        // while this component is active and enabled.
        if (isActiveAndEnabled) StartCoroutine(HoaDapLai(iDap));
    }

    // ---------- Mở hộp bí kíp / hiệu ứng vào map ----------
    [ServerRpc(RequireOwnership = true)]
    public void CmdHoaDung(int viTri, string tenMon)
    {
        if (HoaChanSpam(0.4f)) return;
        InventorySaveData inv = ParseServerInventory();
        // Both the slot index and the item name must match the server inventory, so a stale slot
        // from the client cannot consume a different item.
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;
        InventoryItemData d = inv.items[viTri];
        ItemData item = ItemData.FindItem(d.itemName);
        if (item == null) return;

        // An item found in the secret-book list takes priority over a ticket number. An item that
        // is neither returns here before anything is consumed.
        int biKip = SuKienHoaConfig.SoBiKip(item.name);
        int veSo = SuKienHoaConfig.SoVe(item.name);
        string ma;
        if (biKip >= 0) ma = SuKienHoaConfig.MaHanhDong(SuKienHoaConfig.BI_KIP[biKip].Item2);
        else if (veSo > 0) ma = SuKienHoaConfig.MaVaoMap(veSo);
        else return;

        // An effect that is already unlocked is reported to the player and returns before the item
        // count is reduced.
        if (SuKienHoaConfig.DaMo(inv.moTalnetixVien, ma)) { HoaBao(L.S("Bạn đã mở cái này rồi.")); return; }

        inv.moTalnetixVien = SuKienHoaConfig.ThemMa(inv.moTalnetixVien, ma);
        // Fills the slot only when no entrance effect is selected. With vaoMapBat 0 and veSo 2 it
        // becomes 2, but an existing choice of 1 is kept.
        if (veSo > 0 && inv.vaoMapBat <= 0) inv.vaoMapBat = veSo;   // mở là tự gắn luôn
        d.amount -= 1;
        // Removing the emptied slot shifts every later slot down one index.
        if (d.amount <= 0) inv.items.RemoveAt(viTri);
        SaveAndPushInventory(inv);
        RecalculateEquipmentStats(serverInventoryJson);

        if (biKip >= 0)
        {
            string ten = HanhDongVuiConfig.Thong(SuKienHoaConfig.BI_KIP[biKip].Item2)?.ten ?? item.itemName;
            HoaBao(L.S("Đã mở VĨNH VIỄN hành động {0}! Chạm vào người chơi → Hành Động để dùng miễn phí.", ten));
        }
        else
        {
            // Ticket numbers start at 1, so ticket veSo reads its name from VAO_MAP[veSo - 1].
            HoaBao(L.S("Đã mở hiệu ứng vào map {0}! Chọn trong Tủ Sưu Tầm → Vào map.", SuKienHoaConfig.VAO_MAP[veSo - 1].Item2));
        }
        GameAudioManager.PlayAt("level_up", transform.position, gameObject, 14f);
    }

    // ---------- Chọn / tắt hiệu ứng vào map ----------
    [ServerRpc(RequireOwnership = true)]
    public void CmdChonVaoMap(int so)
    {
        if (HoaChanSpam(GIAY_GOP_GUI_KHO)) return;
        InventorySaveData inv = ParseServerInventory();
        // A value of 0 turns the effect off, so valid values run from 0 to VAO_MAP.Length. With
        // three effects, 0 through 3 are accepted.
        if (inv == null || so < 0 || so > SuKienHoaConfig.VAO_MAP.Length) return;
        // Turning the effect off needs no unlock, but choosing any effect requires its code in the
        // unlocked list.
        if (so > 0 && !SuKienHoaConfig.DaMo(inv.moTalnetixVien, SuKienHoaConfig.MaVaoMap(so))) return;
        // Choosing the effect that is already selected returns without saving or recalculating.
        if (inv.vaoMapBat == so) return;
        inv.vaoMapBat = so;
        SaveAndPushInventory(inv);
        RecalculateEquipmentStats(serverInventoryJson);
    }

    // ---------- Vào map ----------
    [ObserversRpc]
    private void RpcVaoMap(byte kieu)
    {
        if (Application.isBatchMode || GameAudioManager.IsServerProcess) return;
        VaoMapQuanLy.Nhan(this, kieu);
    }

    // ---------- Admin sự kiện Hoa (cần IsAdmin) ----------
    [ServerRpc(RequireOwnership = true)]
    public void CmdHoaAdmin(int lenh, int dip, int soNgay)
    {
        // Admin rights are read from server state, not from anything the client sends.
        if (IsAdmin <= 0 || HoaChanSpam(1f)) return;   // server tự kiểm IsAdmin — không trust client
        string trangThaiMoi;
        // Command 1 starts the event with an occasion and a number of days, 2 extends it, 3 ends
        // it, and any other value only reads the status.
        switch (lenh)
        {
            case 1: trangThaiMoi = SuKienHoa.AdminBat(dip, soNgay); break;
            case 2: trangThaiMoi = SuKienHoa.AdminGiaHan(soNgay); break;
            case 3: trangThaiMoi = SuKienHoa.AdminKetThuc(); break;
            default: trangThaiMoi = SuKienHoa.AdminTrangThai(); break;
        }
        Debug.Log($"[Admin] {accountUsername} · sự kiện Hoa lệnh {lenh}: {trangThaiMoi}");
        // Sends the owner the command's result on one line and the current status below it.
        TargetHoaAdmin(Owner, trangThaiMoi + "\n" + SuKienHoa.AdminTrangThai());
    }

    [TargetRpc]
    private void TargetHoaAdmin(NetworkConnection conn, string cau)
    {
        SuKienHoaUI.HienAdmin(cau);
    }

    // ============================================================
    // TRAO CỜ — nhận cờ ở Cô Phát Cờ, trao cho vị khách trên map
    // Mỗi lần trao +1 Phong Bao 30/4 về ba lô.
    // ============================================================

    // ---------- Cầm cờ ----------
    [ServerRpc(RequireOwnership = true)]
    public void CmdTcLayCo()
    {
        if (TcChanSpam(0.6f) || !TcSanSang()) return;
        SuKienTetConfig cfg = SuKienTetConfig.Lay();
        // Phải đứng cạnh Cô Phát Cờ
        if (gameObject.scene.name != cfg.sceneDat
            || Vector2.Distance(transform.position, cfg.viTriGoc + cfg.viTriOngDo) > cfg.tamVoi + 3f)
        { TcBao(L.S("Hãy lại gần Cô Phát Cờ hơn!")); return; }
        TraoCo.Nguoi thanhLayCo = TraoCo.LayNguoi(this);
        if (thanhLayCo == null) { TcBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây.")); return; }
        // A player who already holds a flag in the event data only has the synced flag refreshed,
        // with no stamina charged.
        if (thanhLayCo.camCo)
        {
            tcCamCo.Value = true;
            TcBao(L.S("Bạn đang cầm cờ rồi — đi tìm khách để trao nhé!"));
            TcGuiThongTin(false);
            return;
        }
        // Stamina is checked before any state changes and is deducted only after the flag is
        // recorded and saved.
        if (!SkkDu(SucKhoeSuKienConfig.Lay().traoCoLayCo, 1)) return;
        thanhLayCo.camCo = true;
        tcCamCo.Value = true;
        TraoCo.Luu(thanhLayCo, false);
        SkkTru(SucKhoeSuKienConfig.Lay().traoCoLayCo, 1);
        TcBao(L.S("Đã nhận 1 lá cờ! Đi khắp các map tìm những vị khách nhỏ để trao cờ."));
        GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 14f);
        TcGuiThongTin(false);
    }

    // ---------- Trao cờ cho một vị khách ----------
    [ServerRpc(RequireOwnership = true)]
    public void CmdTcTrao(int id)
    {
        if (TcChanSpam(0.4f) || !TcSanSang()) return;
        TraoCoConfig cfg = TraoCoConfig.Lay();
        TraoCo.Khach khach = TraoCo.TimKhach(id);
        // Khách phải còn trên CHÍNH map người trao — khách map khác không nhận
        if (khach == null || khach.map != gameObject.scene.name)
        {
            TcBao(L.S("Vị khách này đã rời đi rồi."));
            TcGuiKhachCuaMap();
            return;
        }
        // The guest's stored position must lie within the configured giving radius.
        if (Vector2.Distance(transform.position, khach.p) > cfg.banKinhTrao)
        { TcBao(L.S("Lại gần vị khách hơn chút nữa nhé!")); return; }
        TraoCo.Nguoi nguoiTrao = TraoCo.LayNguoi(this);
        if (nguoiTrao == null) { TcBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây.")); return; }
        if (!nguoiTrao.camCo) { TcBao(L.S("Bạn chưa cầm cờ — tới Cô Phát Cờ nhận cờ trước nhé!")); return; }
        // Trừ cờ + ghi nhận
        nguoiTrao.camCo = false;
        // The flag is cleared in both the saved data and the synced variable, so the client sees
        // that the player is no longer holding one.
        tcCamCo.Value = false;
        // The running count of flags given is increased here and shown in the success message.
        nguoiTrao.d.loc++;
        TraoCo.Luu(nguoiTrao, false);
        TraoCo.KhachNhanCo(khach, this);
        // Thưởng Phong Bao 30/4
        ItemData pb = ItemData.FindItem("LE304_phong_bao");
        // A missing reward item is logged as an error, but the flag still counts as given.
        if (pb != null) SkThemDo(pb, 1, L.S("Phong Bao 30/4"), L.S("Quà Trao Cờ (ba lô đầy)"));
        else Debug.LogError("[Trao Cờ] Thiếu vật phẩm LE304_phong_bao");
        TcBao(L.S("Trao cờ thành công! +1 Phong Bao 30/4 (đã trao {0} lá). Quay về Cô Phát Cờ lấy lá mới nhé.", nguoiTrao.d.loc));
        GameAudioManager.PlayAt("coin", transform.position, gameObject, 14f);
        TcGuiThongTin(false);
    }

    // ---------- Xin danh sách khách của map ----------
    [ServerRpc(RequireOwnership = true)]
    public void CmdTcXinKhach()
    {
        if (TcChanSpam(0.5f)) return;
        // Called before the list is sent so the guest data is in place.
        TraoCo.DamBao();
        TcGuiKhachCuaMap();
    }

    // ---------- Server → client ----------
    [TargetRpc]
    private void TargetTcTrangThai(NetworkConnection conn, bool chay, long ketThuc)
        => TraoCoClient.NhanTrangThai(chay, ketThuc);

    /// <summary>
    /// The four arrays are parallel: index i of each describes the same guest.
    /// </summary>
    [TargetRpc]
    private void TargetTcKhach(NetworkConnection conn, string map, int[] id, int[] kieu, float[] x, float[] y)
        => TraoCoKhachVe.NhanDanhSach(map, id, kieu, x, y);

    [TargetRpc]
    private void TargetTcKhachMoi(NetworkConnection conn, string map, int id, int kieu, float x, float y)
        => TraoCoKhachVe.NhanKhachMoi(map, id, kieu, x, y);
}
