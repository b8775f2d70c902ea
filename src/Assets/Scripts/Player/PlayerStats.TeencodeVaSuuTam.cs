/*
 * Holds the server and client RPC entry points for the Teencode feature, plus the command for
 * using collectible ("Sưu Tầm") items. Each ServerRpc passes the caller and its arguments to a
 * static TeencodeServer method. Each TargetRpc raises a matching client event. Both kinds wrap the
 * call in a try/catch that logs the exception instead of letting it escape the RPC. CmdHocSuuTam
 * works on the server copy of the inventory: it consumes items from one slot, records the new use
 * count, saves and pushes the inventory, recalculates stats, then notifies the owner.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;

public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// Passes this component as the caller so TeencodeServer knows which player answered. Any
    /// exception is logged under the "[Teencode]" tag and the RPC just returns.
    /// </summary>
    [ServerRpc]
    public void CmdTcPkTraLoi(string dapAn)
    {
        try
        {
            TeencodeServer.PkTraLoi(this, dapAn);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] PkTraLoi: {e}");
        }
    }

    [ServerRpc]
    public void CmdTcBxh()
    {
        try
        {
            TeencodeServer.Bxh(this);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] Bxh: {e}");
        }
    }

    [ServerRpc]
    public void CmdTcAdminAn(long id, bool an)
    {
        try
        {
            TeencodeServer.AdminAn(this, id, an);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] AdminAn: {e}");
        }
    }

    [ServerRpc]
    public void CmdTcAdminCam(string ten, int soNgay)
    {
        try
        {
            TeencodeServer.AdminCam(this, ten, soNgay);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] AdminCam: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcVi(NetworkConnection conn, TcViDong v)
    {
        try
        {
            OnTcVi?.Invoke(v);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] Vi: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcBai(NetworkConnection conn, int loai, int trang, TcBaiDong[] ds, bool het)
    {
        try
        {
            // A null array from the server reaches listeners as an empty array, so handlers can
            // iterate without a null check. The same substitution is used for the comment, shop,
            // leaderboard and inventory arrays.
            OnTcBai?.Invoke(loai, trang, ds ?? new TcBaiDong[0], het);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] Bai: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcBaiCapNhat(NetworkConnection conn, TcBaiDong b)
    {
        try
        {
            OnTcBaiCapNhat?.Invoke(b);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] BaiCapNhat: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcBinhLuan(NetworkConnection conn, long id, TcBlDong[] ds)
    {
        try
        {
            OnTcBinhLuan?.Invoke(id, ds ?? new TcBlDong[0]);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] BinhLuan: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcHoSo(NetworkConnection conn, TcHoSoDong h)
    {
        try
        {
            OnTcHoSo?.Invoke(h);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] HoSo: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcShop(NetworkConnection conn, TcShopDong[] ds)
    {
        try
        {
            OnTcShop?.Invoke(ds ?? new TcShopDong[0]);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] Shop: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcPk(NetworkConnection conn, TcPkDong d)
    {
        try
        {
            OnTcPk?.Invoke(d);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] Pk: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcBxh(NetworkConnection conn, TcBxhDong[] ds)
    {
        try
        {
            OnTcBxh?.Invoke(ds ?? new TcBxhDong[0]);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] Bxh: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcGiaoDien(NetworkConnection conn, TcGiaoDienDong g)
    {
        // The value is stored before the event fires, so it is kept even when no listener is
        // subscribed or a listener throws.
        TcGiaoDienCuaToi = g;
        try
        {
            OnTcGiaoDien?.Invoke(g);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] GiaoDien: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcDaDang(NetworkConnection conn)
    {
        try
        {
            OnTcDaDang?.Invoke();
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] DaDang: {e}");
        }
    }

    [TargetRpc]
    public void TargetTcKho(NetworkConnection conn, int[] ids, int[] so)
    {
        // The two arrays are cached as-is and neither is ever left null.
        TcKhoIds = ids ?? new int[0];
        TcKhoSo = so ?? new int[0];
        try
        {
            OnTcKho?.Invoke(TcKhoIds, TcKhoSo);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Teencode] Kho: {e}");
        }
    }

    // Dùng món Sưu Tầm trong túi để học hoặc lên cấp hiệu ứng
    [ServerRpc]
    public void CmdHocSuuTam(int viTri, string tenMon, int soLuong)
    {
        // Calls that arrive before the stored deadline are dropped silently. unscaledTime keeps
        // this window independent of Time.timeScale.
        if (Time.unscaledTime < _hanBamSuuTam) return;
        _hanBamSuuTam = Time.unscaledTime + GIAY_GOP_GUI_KHO;

        InventorySaveData data = ParseServerInventory();
        if (!KhopMonTaiO(data, viTri, tenMon)) return;

        InventoryItemData slot = data.items[viTri];
        ItemData item = ItemData.FindItem(slot.itemName);
        if (item == null || !item.LaSuuTam()) return;

        ThuCuoiConfig cfg = ThuCuoiConfig.Lay();
        int daDung = SoDaDungSuuTam(data.suuTamDaHoc, item.suuTam, item.suuTamSo);
        // conLai is how many more items may be used before the count reaches MocCuoiSuuTam. At
        // zero or below, nothing is consumed.
        int conLai = cfg.MocCuoiSuuTam - daDung;
        if (conLai <= 0)
        {
            TargetNotifyClient(Owner, L.S("{0} đã đạt cấp tối đa — món này có thể đem tặng hoặc bán.", L.Ten(item.itemName)));
            return;
        }

        // The requested amount is clamped to between 1 and the slot's amount, then capped by
        // conLai. For example, asking for 5 with 3 in the slot and 2 remaining uses 2, and asking
        // for 0 uses 1.
        int dung = Mathf.Min(Mathf.Clamp(soLuong, 1, slot.amount), conLai);
        int capCu = cfg.CapSuuTam(daDung);
        int daDungMoi = daDung + dung;
        int capMoi = cfg.CapSuuTam(daDungMoi);

        data.suuTamDaHoc = GhiSoDaDung(data.suuTamDaHoc, MaSuuTam(item.suuTam, item.suuTamSo), daDungMoi);
        // Only the first use of this collectible calls DatBat.
        if (daDung == 0)
            DatBat(data, item.suuTam, item.suuTamSo);

        slot.amount -= dung;
        // An emptied slot is removed from the list rather than kept with amount zero.
        if (slot.amount <= 0)
            data.items.RemoveAt(viTri);

        SaveAndPushInventory(data);
        RecalculateEquipmentStats(serverInventoryJson);

        string ten = L.Ten(item.itemName);
        int mocKe = cfg.MocKeSuuTam(daDungMoi);

        if (daDung == 0)
            TargetNotifyClient(Owner, L.S("Đã học {0}! Đổi qua lại bằng nút Sưu Tầm ở góc dưới.", ten));

        // The level-up message replaces the progress message. It is skipped when capCu is 0, which
        // covers a first use that lifts the level from 0, because the learned message is sent
        // instead.
        if (capMoi > capCu && capCu > 0)
        {
            TargetNotifyClient(Owner, L.S("{0} lên Cấp {1}! Hiệu ứng đẹp hơn rồi.", ten, capMoi));
            return;
        }

        if (daDung > 0)
        {
            // When mocKe is zero or less, the max-level text is sent instead of the progress
            // count.
            TargetNotifyClient(Owner, mocKe > 0
                ? L.S("{0}: đã dùng {1}/{2} để lên Cấp {3}.", ten, daDungMoi, mocKe, capMoi + 1)
                : L.S("{0} đã đạt cấp tối đa!", ten));
        }
    }
}
