/*
 * Server-side handlers for a player's mount, balloon, SieuCap effect and collection toggles,
 * together with the FishNet RPC plumbing that carries them. Most actions come as a triple. An
 * RpcWriter checks that the caller is an initialized owning client and serializes the arguments
 * under a fixed RPC id. An RpcReader reads them back in the same order and runs the logic only on
 * an initialized server for the owning connection. An RpcLogic method does the work. The logic
 * methods read the server's copy of the inventory through ParseServerInventory, validate requests
 * against it, mutate it, and then call SaveAndPushInventory followed by RecalculateEquipmentStats.
 * Cooldowns are kept in unscaled-time deadline fields, and visible state such as riding is set
 * through synced values whose change callbacks DangKyOnChange attaches.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine.UI;
using System;
using FishNet.Managing.Scened;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting;

public partial class PlayerStats : NetworkBehaviour
{
/// <summary>
/// Attaches each change callback to its synced value. Because += adds another delegate on every
/// call, this must run once per instance, or each callback would fire once for every extra call.
/// </summary>
private void DangKyOnChange()
{
    diamonds.OnChange += OnDiamondsChanged;
    coins.OnChange += OnCoinsChanged;
    
    currentHealth.OnChange += OnHealthChangedCallback;
    syncMaxHealth.OnChange += OnMaxHealthChangedCallback;
    currentXP.OnChange += OnXPChangedCallback;
    currentLevel.OnChange += OnLevelChangedCallback;

    equippedTitleId.OnChange += OnTitleIdChanged;
    equippedWingId.OnChange += OnWingIdChanged;
    equippedAuraId.OnChange += OnAuraIdChanged;
    equippedOutfitId.OnChange += OnOutfitIdChanged;
    equippedSpecialId.OnChange += OnSpecialIdChanged;
    equipSetTier.OnChange += OnSetTierChanged;

    crimePoints.OnChange += OnCrimePointsChanged;
    minigameDataRaw.OnChange += OnMinigameDataChanged;
}

/// <summary>
/// Each public Cmd wrapper below calls its RpcLogic method directly in the calling process. The
/// RpcWriter methods are the ones that serialize arguments and send them to the server.
/// </summary>
[ServerRpc]
public void CmdBatSieuCap(bool bat) => RpcLogic___CmdBatSieuCap___1140765316(bat);
[ServerRpc]
public void CmdSieuCap() => RpcLogic___CmdSieuCap___2166136261();
/// <summary>
/// In this file it is called only from RpcLogic___CmdSieuCap, which passes a random seed.
/// </summary>
[ObserversRpc]
private void RpcSieuCap(int hat) => RpcLogic___RpcSieuCap___3316948804(hat);
/// <summary>
/// The two ints are a collection category, accepted only from 1 to 3, and an entry index, both
/// validated in RpcLogic___CmdBatSuuTam.
/// </summary>
[ServerRpc]
public void CmdBatSuuTam(int a, int b) => RpcLogic___CmdBatSuuTam___1692629761(a, b);
[ServerRpc]
public void CmdChonThuCuoi(int viTri, string tenMon) => RpcLogic___CmdChonThuCuoi___2801973956(viTri, tenMon);
[ServerRpc]
public void CmdCuoiThu(bool cuoi) => RpcLogic___CmdCuoiThu___1140765316(cuoi);
[ServerRpc]
public void CmdCamBong(bool cam) => RpcLogic___CmdCamBong___1140765316(cam);
/// <summary>
/// The arguments are the inventory slot, the item name expected in that slot, and how many of the
/// item to use.
/// </summary>
[ServerRpc]
public void CmdDungDoNuoiThu(int viTri, string tenMon, int soLuong) => RpcLogic___CmdDungDoNuoiThu___987676289(viTri, tenMon, soLuong);

/// <summary>
/// Sends the toggle as a single boolean under id 439. Only the owning client passes the checks, and
/// Store returns the pooled writer after sending.
/// </summary>
private void RpcWriter___Server_CmdBatSieuCap___1140765316(bool bat)
{
    if (!base.IsClientInitialized)
    {
        base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
    }
    else if (!base.IsOwner)
    {
        base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
    }
    else
    {
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteBoolean(bat);
        SendServerRpc(439u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }
}

/// <summary>Bật/tắt hào raldavex Siêu Cấp.</summary>
public void RpcLogic___CmdBatSieuCap___1140765316(bool bat)
{
    // This shares the _hanBamSuuTam deadline with RpcLogic___CmdBatSuuTam, so a toggle of either
    // blocks both for GIAY_GOP_GUI_KHO seconds of unscaled time. Calls inside that window are
    // dropped without any reply.
    if (UnityEngine.Time.unscaledTime < _hanBamSuuTam) return;
    _hanBamSuuTam = UnityEngine.Time.unscaledTime + GIAY_GOP_GUI_KHO;
    InventorySaveData inv = ParseServerInventory();
    // sieuCapTat stores the inverse of bat. Turning the effect on (bat = true) while sieuCapTat is
    // already false compares false == false, so the method returns before saving.
    if (inv == null || inv.sieuCapTat == !bat) return; // không thay đổi thì khỏi luu + báo lại client
    inv.sieuCapTat = !bat;
    SaveAndPushInventory(inv);
    RecalculateEquipmentStats(serverInventoryJson); // đẩy chỉ số mới về máy chủ nhân
}

private void RpcReader___Server_CmdBatSieuCap___1140765316(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
{
    bool bat = PooledReader0.ReadBoolean();
    // The logic runs only on an initialized server and only when the sending connection owns this
    // object, so no other client can toggle it for this player.
    if (base.IsServerInitialized && base.OwnerMatches(conn)) RpcLogic___CmdBatSieuCap___1140765316(bat);
}

    /// <summary>
    /// Sends an empty payload under id 440; the server chooses everything, including the seed.
    /// </summary>
    private void RpcWriter___Server_CmdSieuCap___2166136261()
    {
        if (!base.IsClientInitialized)
        {
            base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        if (!base.IsOwner)
        {
            base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            return;
        }

        Channel channel = Channel.Reliable;
        PooledWriter writer = WriterPool.Retrieve();
        base.SendServerRpc(440u, writer, channel, DataOrderType.Default);
        writer.Store();
    }

    public void RpcLogic___CmdSieuCap___2166136261()
    {
        // The guards run in order: the ability must be available, the map must allow mounts, and
        // the pumpkin flag must be off. Any failed check drops the request silently.
        if (!CoSieuCap) return;
        if (DaKham.TatThuCuoi(this)) return; // Map thi đấu: không hào raldavex Siêu Cấp
        if (hwBiNgo.Value) return;
        // Cooldown siêu cấp lấy từ ThuCuoiConfig, tối thiểu 3s.
        if (UnityEngine.Time.unscaledTime < _hanSieuCap) return;
        // The wait is the configured value but never less than 3 seconds: a configured 1.5 gives
        // 3, while 8 gives 8.
        _hanSieuCap = UnityEngine.Time.unscaledTime + UnityEngine.Mathf.Max(3f, ThuCuoiConfig.Lay().giayHoiSieuCapServer);
        // Integer Random.Range excludes its upper bound, so the seed runs from 1 to int.MaxValue -
        // 1 and is never 0.
        RpcSieuCap(UnityEngine.Random.Range(1, int.MaxValue));
    }

    private void RpcReader___Server_CmdSieuCap___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        if (base.IsServerInitialized && base.OwnerMatches(conn)) RpcLogic___CmdSieuCap___2166136261();
    }

    /// <summary>
    /// Broadcasts the seed to observers under id 441; only an initialized server can send it.
    /// </summary>
    private void RpcWriter___Observers_RpcSieuCap___3316948804(int hat)
    {
        if (!base.IsServerInitialized)
        {
            base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }

        Channel channel = Channel.Reliable;
        PooledWriter writer = WriterPool.Retrieve();
        writer.WriteInt32(hat);
        base.SendObserversRpc(441u, writer, channel, DataOrderType.Default, false, false, false);
        writer.Store();
    }

    // hat = seed: mọi máy (kể cả người gửi) nhận CÙNG seed cho hiệu ứng Siêu Cấp
    private void RpcLogic___RpcSieuCap___3316948804(int hat)
    {
        // An object without a SieuCapVisual component does nothing with the seed.
        SieuCapVisual sieuCap = base.GetComponent<SieuCapVisual>();
        if (sieuCap != null) sieuCap.BatDau(hat);
    }

    private void RpcReader___Observers_RpcSieuCap___3316948804(PooledReader PooledReader0, Channel channel)
    {
        int hat = PooledReader0.ReadInt32();
        // Observers apply the effect only after their client side is initialized.
        if (base.IsClientInitialized) RpcLogic___RpcSieuCap___3316948804(hat);
    }

    public void RpcLogic___CmdBatSuuTam___1692629761(int a, int b)
    {
        // This is the same shared deadline used by RpcLogic___CmdBatSieuCap.
        if (UnityEngine.Time.unscaledTime < _hanBamSuuTam) return;
        _hanBamSuuTam = UnityEngine.Time.unscaledTime + GIAY_GOP_GUI_KHO;
        // The range check comes before the cast, so the enum value is always 1, 2 or 3.
        if (a < 1 || a > 3) return;
        var loai = (ItemData.LoaiSuuTam)a;
        InventorySaveData inv = ParseServerInventory();
        // b = 0 passes without a learned check. A positive b must appear in inv.suuTamDaHoc for
        // that category, and a negative b is rejected. For example, a = 2 with b = 0 goes straight
        // to DatBat.
        if (b < 0 || (b > 0 && !DaHocSuuTam(inv.suuTamDaHoc, loai, b))) return;
        DatBat(inv, loai, b);
        SaveAndPushInventory(inv);
        RecalculateEquipmentStats(serverInventoryJson);
    }

    private void RpcReader___Server_CmdBatSuuTam___1692629761(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        // The ints are read as a, then b, so senders must write them in that order.
        int a = PooledReader0.ReadInt32();
        int b = PooledReader0.ReadInt32();
        if (base.IsServerInitialized && base.OwnerMatches(conn)) RpcLogic___CmdBatSuuTam___1692629761(a, b);
    }

        /// <summary>
        /// Writes the slot and then the name under id 442; the reader reads an int and then an
        /// allocated string.
        /// </summary>
        private void RpcWriter___Server_CmdChonThuCuoi___2801973956(int viTri, string tenMon)
        {
            if (!base.IsClientInitialized)
            {
                base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
                return;
            }
            if (!base.IsOwner)
            {
                base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
                return;
            }

            Channel channel = Channel.Reliable;
            PooledWriter writer = WriterPool.Retrieve();
            writer.WriteInt32(viTri);
            writer.WriteString(tenMon);
            base.SendServerRpc(442u, writer, channel, DataOrderType.Default);
            writer.Store();
        }

        public void RpcLogic___CmdChonThuCuoi___2801973956(int viTri, string tenMon)
        {
            // Kiểm vật phẩm THẬT trong kho server (client gửi viTri+tên, không tin máy chủ nhân)
            InventorySaveData inv = ParseServerInventory();
            // inv.items[viTri] is read only after KhopMonTaiO accepts the client's slot and name
            // against the server inventory.
            if (!KhopMonTaiO(inv, viTri, tenMon)) return;
            InventoryItemData mon = inv.items[viTri];
            ItemData nguon = ItemData.FindItem(mon.itemName);
            // Items that are not companions stop here. isBong then decides whether the balloon
            // selection or the mount selection is the one changed.
            if (!ThuCuoiChiSo.LaDoDongHanh(nguon)) return;
            bool isBong = nguon.LaBongBay();
            // Con thú cũ chưa từng cưỡi thì quay chỉ số lần đầu
            ThuCuoiChiSo.QuayNeuChuaCo(mon, nguon);
            string ten = nguon.itemName;
            // Chọn + cưỡi luôn: bấm "Dùng" là cưỡi luôn
            // Tách cưỡi / cầm bóng: cùng chọn lại con đang chọn là CẤT (bỏ chọn)
            if ((isBong ? inv.bongBayChon : inv.thuCuoiChon) == mon.maThuCuoi)
            {
                if (isBong) inv.bongBayChon = ""; else inv.thuCuoiChon = "";
                TargetNotifyClient(base.Owner, L.S("Đã cất {0}.", L.Ten(ten)));
            }
            else
            {
                if (isBong) inv.bongBayChon = mon.maThuCuoi; else inv.thuCuoiChon = mon.maThuCuoi;
                // Tên con vật thật từ ItemData — lời thoại theo con đang chọn.
                if (DaKham.TatThuCuoi(this))
                    TargetNotifyClient(base.Owner, L.S(
                        "Đã chọn {0}. Map này không dùng được — sang map khác rồi bấm nút ở góc dưới.",
                        L.Ten(ten)));
                else if (isBong)
                    TargetNotifyClient(base.Owner, L.S("Đã chọn {0}! Bấm nút bóng bay ở góc dưới để cầm, giữ nút để xem chỉ số.", L.Ten(ten)));
                else
                    TargetNotifyClient(base.Owner, L.S("Đã chọn {0}! Bấm nút thú cưỡi ở góc dưới để cưỡi, giữ nút để xem chỉ số.", L.Ten(ten)));
            }
            SaveAndPushInventory(inv);
            RecalculateEquipmentStats(serverInventoryJson);
            // Map thi đấu: chọn thì thôi chứ không bay
            if (!DaKham.TatThuCuoi(this) && !hwBiNgo.Value)
            {
                // Riding or holding starts only when the matching synced id is non-empty at this
                // point. This block only ever sets the flags to true.
                if (isBong && !string.IsNullOrEmpty(bongBayId.Value)) dangCamBong.Value = true;
                if (!isBong && !string.IsNullOrEmpty(thuCuoiId.Value)) dangCuoi.Value = true;
            }
        }

        private void RpcReader___Server_CmdChonThuCuoi___2801973956(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
        {
            int viTri = PooledReader0.ReadInt32();
            // ReadStringAllocated pairs with the WriteString call in the writer.
            string tenMon = PooledReader0.ReadStringAllocated();
            if (base.IsServerInitialized && base.OwnerMatches(conn))
            {
                RpcLogic___CmdChonThuCuoi___2801973956(viTri, tenMon);
            }
        }

    private void RpcWriter___Server_CmdCuoiThu___1140765316(bool cuoi)
    {
        if (!base.IsClientInitialized)
        {
            base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        if (!base.IsOwner)
        {
            base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            return;
        }

        Channel channel = Channel.Reliable;
        PooledWriter writer = WriterPool.Retrieve();
        writer.WriteBoolean(cuoi);
        base.SendServerRpc(443u, writer, channel, DataOrderType.Default);
        writer.Store();
    }

    public void RpcLogic___CmdCuoiThu___1140765316(bool cuoi)
    {
        // Idempotent: SyncVar đổi thì OnChange tự chạy trên mọi máy
        if (UnityEngine.Time.unscaledTime < _hanBamCuoi) return;
        // Uses the mount-only deadline _hanBamCuoi with giayChoBamCuoi from config. A request
        // inside the window is ignored, even a dismount.
        _hanBamCuoi = UnityEngine.Time.unscaledTime + ThuCuoiConfig.Lay().giayChoBamCuoi;
        // A dismount needs no other checks; clearing the synced flag is enough.
        if (!cuoi) { dangCuoi.Value = false; return; }
        // Đang đội bí ngô thì server từ chối cưỡi
        if (hwBiNgo.Value) { TargetNotifyClient(base.Owner, L.S("Đang đội bí ngô thì không cưỡi thú được.")); return; }
        // An empty thuCuoiId means no mount is chosen, so the request is refused with a hint.
        if (string.IsNullOrEmpty(thuCuoiId.Value))
        {
            TargetNotifyClient(base.Owner, "Bạn chưa chọn thú cưỡi — mở ba lô, bấm Dùng một con thú.");
            return;
        }
        // Map thi đấu: không cưỡi thú
        if (DaKham.TatThuCuoi(this)) { TargetNotifyClient(base.Owner, "Map này không cưỡi thú được."); return; }
        // This line is reached only after the pumpkin, selection and map checks all pass.
        dangCuoi.Value = true;
    }

    private void RpcReader___Server_CmdCuoiThu___1140765316(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        bool cuoi = PooledReader0.ReadBoolean();
        if (base.IsServerInitialized && base.OwnerMatches(conn))
        {
            RpcLogic___CmdCuoiThu___1140765316(cuoi);
        }
    }

    private void RpcWriter___Server_CmdCamBong___1140765316(bool cam)
    {
        if (!base.IsClientInitialized)
        {
            base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        if (!base.IsOwner)
        {
            base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            return;
        }

        Channel channel = Channel.Reliable;
        PooledWriter writer = WriterPool.Retrieve();
        writer.WriteBoolean(cam);
        base.SendServerRpc(444u, writer, channel, DataOrderType.Default);
        writer.Store();
    }

    public void RpcLogic___CmdCamBong___1140765316(bool cam)
    {
        // Hạn bấm riêng cho bóng bay, KHÔNG dùng chung với thú cưỡi
        if (UnityEngine.Time.unscaledTime < _hanBamBong) return;
        // The wait length matches mounting, but the deadline is tracked separately in _hanBamBong,
        // so a mount click does not delay a balloon click.
        _hanBamBong = UnityEngine.Time.unscaledTime + ThuCuoiConfig.Lay().giayChoBamCuoi;
        // Letting go of the balloon skips every other check.
        if (!cam) { dangCamBong.Value = false; return; }
        if (hwBiNgo.Value) { TargetNotifyClient(base.Owner, L.S("Đang đội bí ngô thì không cầm bóng bay được.")); return; }
        if (string.IsNullOrEmpty(bongBayId.Value))
        {
            TargetNotifyClient(base.Owner, "Bạn chưa chọn bóng bay — mở ba lô, bấm Dùng một quả bóng hoặc diều.");
            return;
        }
        // Map thi đấu: không cầm dây bay
        if (DaKham.TatThuCuoi(this)) { TargetNotifyClient(base.Owner, "Map này không cầm bóng bay được."); return; }
        dangCamBong.Value = true; // đồng bộ để mọi máy thấy chùm bóng của mình
    }

    private void RpcReader___Server_CmdCamBong___1140765316(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        bool cam = PooledReader0.ReadBoolean();
        if (base.IsServerInitialized && base.OwnerMatches(conn)) RpcLogic___CmdCamBong___1140765316(cam);
    }

    // ---------- ĐỒ NUÔI THÚ CƯỠI ----------

    private void RpcWriter___Server_CmdDungDoNuoiThu___987676289(int viTri, string tenMon, int soLuong)
    {
        if (!base.IsClientInitialized)
        {
            base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        if (!base.IsOwner)
        {
            base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            return;
        }

        Channel channel = Channel.Reliable;
        PooledWriter writer = WriterPool.Retrieve();
        writer.WriteInt32(viTri);
        writer.WriteString(tenMon);
        writer.WriteInt32(soLuong);
        base.SendServerRpc(445u, writer, channel, DataOrderType.Default);
        writer.Store();
    }

    /// <summary>
    /// Dùng kẹo/đá/thuốc nhuộm lên thú đang chọn — server trừ vật phẩm và tính chỉ số MỚI.
    /// Client chỉ gửi ý định (vị trí + tên + số lượng), không tin máy chủ nhân.
    /// </summary>
    public void RpcLogic___CmdDungDoNuoiThu___987676289(int viTri, string tenMon, int soLuong)
    {
        InventorySaveData inv = ParseServerInventory();
        // Nothing is read from the slot until the server confirms that it holds the named item.
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;
        InventoryItemData mon = inv.items[viTri];
        ItemData suat = ItemData.FindItem(mon.itemName);
        // Items that are not pet-care items are ignored without a message.
        if (suat == null || !suat.LaDoNuoiThu()) return;

        // Only the rope item CuonDayMau targets the selected balloon; every other care item
        // targets the selected mount.
        bool isBong = suat.doNuoiThu == ItemData.LoaiDoNuoiThu.CuonDayMau;
        InventoryItemData pet = ThuCuoiChiSo.TimMonDangChon(inv, isBong);
        if (pet == null)
        {
            TargetNotifyClient(base.Owner, isBong
                ? "Hãy chọn một quả bóng bay / diều trước (ba lô → Dùng)."
                : "Hãy chọn một thú cưỡi trước (ba lô → Dùng con thú).");
            return;
        }
        ItemData petData = ItemData.FindItem(pet.itemName);
        string tenThu = petData != null ? petData.itemName : pet.itemName;
        ThuCuoiConfig cfg = ThuCuoiConfig.Lay();

        // daTru is how many items to remove from the used slot at the end. Early returns, and item
        // types without a case here, leave it at 0, so nothing is saved.
        int daTru = 0;
        switch (suat.doNuoiThu)
        {
            case ItemData.LoaiDoNuoiThu.KeoMau:
            case ItemData.LoaiDoNuoiThu.KeoSucBen:
            case ItemData.LoaiDoNuoiThu.KeoHoiSuc:
            case ItemData.LoaiDoNuoiThu.KeoTriTue:
            case ItemData.LoaiDoNuoiThu.KeoMatVang:
            case ItemData.LoaiDoNuoiThu.KeoGio:
            {
                // DongCuaKeo maps each candy type to one stat line, and that line must already be
                // unlocked on the pet.
                int chiSo = DongCuaKeo(suat.doNuoiThu);
                if (!ThuCuoiChiSo.CoDong(pet, chiSo))
                {
                    TargetNotifyClient(base.Owner, L.S("{0} chưa có dòng {1} — dùng Kẹo Ngũ Sắc để mở thêm dòng.", L.Ten(tenThu), ThuCuoiChiSo.TenChiSo(chiSo)));
                    return;
                }
                // The requested amount is clamped to the stack in the slot. Asking for 50 with 12
                // in the slot eats at most 12, and a request of 0 or less becomes 1.
                int n = Mathf.Clamp(soLuong, 1, mon.amount);
                // AnKeo returns how many candies were actually eaten, which can be fewer than n,
                // and outputs the raw gain in dungSau. A result of zero means the line is at its
                // cap.
                daTru = ThuCuoiChiSo.AnKeo(pet, chiSo, n, out float dungSau);
                if (daTru <= 0)
                {
                    TargetNotifyClient(base.Owner, L.S("Dòng {0} của {1} đã đạt trần, không ăn thêm được.", ThuCuoiChiSo.TenChiSo(chiSo), L.Ten(tenThu)));
                    return;
                }
                float thucTeSauAn = ThuCuoiChiSo.GiaTri(pet, petData, chiSo); // đã × sao
                // The raw gain is multiplied by the star factor HeSoSao for the pet's current
                // star, so it matches the units of the total that GiaTri returns.
                TargetNotifyClient(base.Owner, L.S("{0} ăn {1} kẹo: {2} +{3} (bây giờ {4}).",
                    L.Ten(tenThu), daTru, ThuCuoiChiSo.TenChiSo(chiSo),
                    ThuCuoiChiSo.Chu(chiSo, dungSau * cfg.HeSoSao(ThuCuoiChiSo.Sao(pet))),
                    ThuCuoiChiSo.Chu(chiSo, thucTeSauAn)));
                break;
            }
            case ItemData.LoaiDoNuoiThu.KeoNguSac:
            {
                // MoDongMoi returns a negative index when there is no line left to open; otherwise
                // one candy is consumed.
                int dongMoi = ThuCuoiChiSo.MoDongMoi(pet);
                if (dongMoi < 0) { TargetNotifyClient(base.Owner, L.S("{0} đã đủ 5 dòng chỉ số.", L.Ten(tenThu))); return; }
                daTru = 1;
                TargetNotifyClient(base.Owner, L.S("{0} mở thêm dòng {1}!", L.Ten(tenThu), ThuCuoiChiSo.TenChiSo(dongMoi)));
                break;
            }
            case ItemData.LoaiDoNuoiThu.DaThangSao:
            {
                int sao = ThuCuoiChiSo.Sao(pet);
                if (sao >= cfg.SoSaoToiDa) { TargetNotifyClient(base.Owner, L.S("{0} đã đạt sao tối đa.", L.Ten(tenThu))); return; }
                // The stone cost is daLenSao at index star minus one, with a floor of 1, and falls
                // back to 1 when the table is null or too short. At 2 stars with {1, 3, 5}, index
                // 1 gives 3; at 4 stars the table is too short, so the cost is 1.
                int can = cfg.daLenSao != null && (sao - 1) < cfg.daLenSao.Length ? Mathf.Max(1, cfg.daLenSao[sao - 1]) : 1;
                int cuaBan = 0;
                // Stones are counted across every stack whose name matches, not only the slot the
                // client named.
                foreach (var m in inv.items) if (m != null && ItemNameMatches(m.itemName, suat.itemName)) cuaBan += m.amount;
                if (cuaBan < can)
                { TargetNotifyClient(base.Owner, L.S("Lên {0} sao cần {1} Đá Thăng Sao, bạn đang có {2}.", sao + 1, can, cuaBan)); return; }
                // TruTrongKho removes the stones across the inventory. This branch then saves and
                // returns on its own, skipping the single-slot subtraction at the end.
                TruTrongKho(inv, suat.itemName, can);
                pet.saoThu = sao + 1;
                TargetNotifyClient(base.Owner, L.S("{0} lên {1} sao! Toàn bộ chỉ số ×{2}.", L.Ten(tenThu), sao + 1, cfg.HeSoSao(sao + 1).ToString("0.##")));
                SaveAndPushInventory(inv);
                RecalculateEquipmentStats(serverInventoryJson);
                return; // đá đã trừ bằng TruTrongKho
            }
            case ItemData.LoaiDoNuoiThu.ThuocNhuom:
            {
                // The equality check uses the item's raw value before the clamp below.
                if (pet.mauNhuom == suat.doNuoiThuSo) { TargetNotifyClient(base.Owner, L.S("{0} đang mang màu này rồi.", L.Ten(tenThu))); return; }
                // The dye index is clamped into the palette: with 4 colors, index 9 becomes 3.
                // Index 0 is treated as the original color.
                pet.mauNhuom = Mathf.Clamp(suat.doNuoiThuSo, 0, Mathf.Max(0, cfg.mauNhuom.Length - 1));
                daTru = 1;
                TargetNotifyClient(base.Owner, pet.mauNhuom == 0 ? L.S("{0} đã về màu gốc.", L.Ten(tenThu)) : L.S("Đã nhuộm {0}!", L.Ten(tenThu)));
                break;
            }
            case ItemData.LoaiDoNuoiThu.CuonDayMau:
            {
                if (pet.mauDay == suat.doNuoiThuSo) { TargetNotifyClient(base.Owner, L.S("{0} đang dùng dây màu này rồi.", L.Ten(tenThu))); return; }
                // The rope color is clamped against cfg.mauDay in the same way.
                pet.mauDay = Mathf.Clamp(suat.doNuoiThuSo, 0, Mathf.Max(0, cfg.mauDay.Length - 1));
                daTru = 1;
                TargetNotifyClient(base.Owner, L.S("Đã thay dây cho {0}!", L.Ten(tenThu)));
                break;
            }
        }
        if (daTru <= 0) return;
        // Subtracts from the slot the client named. An emptied stack is removed, which shifts
        // every later index down by one.
        mon.amount -= daTru;
        if (mon.amount <= 0) inv.items.RemoveAt(viTri);
        SaveAndPushInventory(inv);
        RecalculateEquipmentStats(serverInventoryJson);
    }

    private void RpcReader___Server_CmdDungDoNuoiThu___987676289(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        int viTri = PooledReader0.ReadInt32();
        string tenMon = PooledReader0.ReadStringAllocated();
        int soLuong = PooledReader0.ReadInt32();
        if (base.IsServerInitialized && base.OwnerMatches(conn))
            RpcLogic___CmdDungDoNuoiThu___987676289(viTri, tenMon, soLuong);
    }

    /// <summary>
    /// Pairs an ItemData with an int count and a string group label.
    /// </summary>
    private struct QuaHoa
    {
        public ItemData mon;
        public int so;
        public string nhom;
    }
}
