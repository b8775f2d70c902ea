using FishNet.Object;
using UnityEngine;

// Thú Cưỡi / Bóng Bay / Sưu Tầm: chỉ số cộng vào nhân vật, đồng bộ món đang chọn, sổ sưu tầm.
public partial class PlayerStats : NetworkBehaviour
{
    // suuTamCap = cấp Dấu chân + cấp Khung chat × 10 + cấp Tên × 100 (+ SIEU_CAP khi Siêu Cấp đang bật)
    private const int SIEU_CAP = 1000;

    /// <summary>Đủ mọi hiệu ứng sưu tầm cấp tối đa và đang bật Siêu Cấp (đọc từ SyncVar, đúng ở mọi máy).</summary>
    public bool CoSieuCap => suuTamCap.Value >= SIEU_CAP;

    // ---------- Sổ sưu tầm: "D1:5,K2:1" = mã:số món đã dùng ----------

    public static string MaSuuTam(ItemData.LoaiSuuTam loai, int so)
    {
        string dau = loai == ItemData.LoaiSuuTam.DauChan ? "D" : loai == ItemData.LoaiSuuTam.KhungChat ? "K" : "T";
        return dau + so;
    }

    public static string MaTrongMuc(string muc)
    {
        if (string.IsNullOrEmpty(muc)) return "";
        int hai = muc.IndexOf(':');
        return (hai < 0 ? muc : muc.Substring(0, hai)).Trim();
    }

    private static int SoTrongMuc(string muc)
    {
        int hai = muc.IndexOf(':');
        return hai >= 0 && int.TryParse(muc.Substring(hai + 1), out int so) ? so : 1;
    }

    public static int SoDaDungSuuTam(string danhSach, ItemData.LoaiSuuTam loai, int so)
    {
        if (string.IsNullOrEmpty(danhSach) || so <= 0) return 0;
        string ma = MaSuuTam(loai, so);
        foreach (string muc in danhSach.Split(','))
            if (MaTrongMuc(muc) == ma) return SoTrongMuc(muc);
        return 0;
    }

    public static bool DaHocSuuTam(string danhSach, ItemData.LoaiSuuTam loai, int so) => SoDaDungSuuTam(danhSach, loai, so) > 0;

    public static string GhiSoDaDung(string danhSach, string ma, int so)
    {
        var moi = new System.Collections.Generic.List<string>();
        bool daGhi = false;
        foreach (string muc in (danhSach ?? "").Split(','))
        {
            if (MaTrongMuc(muc).Length == 0) continue;
            if (MaTrongMuc(muc) == ma) { moi.Add(ma + ":" + so); daGhi = true; }
            else moi.Add(muc);
        }
        if (!daGhi) moi.Add(ma + ":" + so);
        return string.Join(",", moi);
    }

    /// <summary>Số hiệu ứng đã đạt cấp tối đa; tong = tổng số hiệu ứng có trong game.</summary>
    public static int DemToiDaSuuTam(string danhSach, out int tong)
    {
        int cuoi = ThuCuoiConfig.Lay().MocCuoiSuuTam, da = 0;
        tong = 0;
        foreach (ItemData.LoaiSuuTam loai in BA_LOAI)
        {
            string[] ma = SuuTamBang.Ma(loai);
            tong += ma.Length;
            for (int i = 0; i < ma.Length; i++) if (SoDaDungSuuTam(danhSach, loai, i + 1) >= cuoi) da++;
        }
        return da;
    }

    /// <summary>Bật hiệu ứng số <paramref name="so"/> (0 = tắt) cho loại tương ứng.</summary>
    public static void DatBat(InventorySaveData inv, ItemData.LoaiSuuTam loai, int so)
    {
        if (inv == null) return;
        if (loai == ItemData.LoaiSuuTam.DauChan) inv.dauChanBat = so;
        else if (loai == ItemData.LoaiSuuTam.KhungChat) inv.khungChatBat = so;
        else if (loai == ItemData.LoaiSuuTam.Ten) inv.tenBat = so;
    }

    /// <summary>Kẹo nào bồi dòng chỉ số nào (xem ThuCuoiChiSo).</summary>
    private static int DongCuaKeo(ItemData.LoaiDoNuoiThu keo)
    {
        switch (keo)
        {
            case ItemData.LoaiDoNuoiThu.KeoMau: return 0;
            case ItemData.LoaiDoNuoiThu.KeoSucBen: return 1;
            case ItemData.LoaiDoNuoiThu.KeoHoiSuc: return 2;
            case ItemData.LoaiDoNuoiThu.KeoTriTue: return 3;
            case ItemData.LoaiDoNuoiThu.KeoMatVang: return 4;
            default: return 5;
        }
    }

    /// <summary>Con thú / quả bóng đang chọn (theo SyncVar) không còn trong kho — cần tính lại chỉ số.</summary>
    private bool ThuCuoiVuaMat(InventorySaveData inv)
    {
        return (!string.IsNullOrEmpty(thuCuoiId.Value) && ThuCuoiChiSo.TimMonDangChon(inv, false) == null)
            || (!string.IsNullOrEmpty(bongBayId.Value) && ThuCuoiChiSo.TimMonDangChon(inv, true) == null);
    }

    /// <summary>
    /// Cộng chỉ số thú cưỡi + bóng bay đang chọn vào tổng trang bị, rồi đồng bộ món đang chọn,
    /// hiệu ứng sưu tầm đang bật và cấp của chúng (server: SyncVar; chủ nhân vật: bản client).
    /// </summary>
    private void ThuCuoiCongChiSo(InventorySaveData inv, ref float congMau, ref float phanTramMau,
        ref float phanTramHoiMau, ref float phanTramExp, ref float phanTramGiaBan)
    {
        InventoryItemData thu = ThuCuoiChiSo.TimMonDangChon(inv, false);
        InventoryItemData bong = ThuCuoiChiSo.TimMonDangChon(inv, true);
        ItemData dThu = thu != null ? ItemData.FindItem(thu.itemName) : null;
        ItemData dBong = bong != null ? ItemData.FindItem(bong.itemName) : null;
        foreach (var cap in new[] { (thu, dThu), (bong, dBong) })
        {
            if (cap.Item1 == null) continue;
            congMau += ThuCuoiChiSo.GiaTri(cap.Item1, cap.Item2, 0);
            phanTramMau += ThuCuoiChiSo.GiaTri(cap.Item1, cap.Item2, 1);
            phanTramHoiMau += ThuCuoiChiSo.GiaTri(cap.Item1, cap.Item2, 2);
            phanTramExp += ThuCuoiChiSo.GiaTri(cap.Item1, cap.Item2, 3);
            phanTramGiaBan += ThuCuoiChiSo.GiaTri(cap.Item1, cap.Item2, 4);
        }

        if (IsOwner)
        {
            thuCuoiConClient = thu;
            bongBayConClient = bong;
            suuTamDaHocClient = inv.suuTamDaHoc ?? "";
        }
        if (IsServerInitialized)
        {
            thuCuoiId.Value = dThu != null ? dThu.itemName : "";
            thuCuoiMau.Value = thu != null ? thu.mauNhuom : 0;
            thuCuoiTocDo.Value = ThuCuoiChiSo.GiaTri(thu, dThu, 5);
            bongBayId.Value = dBong != null ? dBong.itemName : "";
            bongBayMauDay.Value = bong != null ? bong.mauDay : 0;
            if (dThu == null) dangCuoi.Value = false;
            if (dBong == null) dangCamBong.Value = false;

            ThuCuoiConfig cfg = ThuCuoiConfig.Lay();
            int[] bat = { inv.dauChanBat, inv.khungChatBat, inv.tenBat };
            int goi = 0, heSo = 1;
            for (int i = 0; i < BA_LOAI.Length; i++, heSo *= 10)
            {
                int daDung = SoDaDungSuuTam(inv.suuTamDaHoc, BA_LOAI[i], bat[i]);
                if (daDung <= 0) bat[i] = 0;
                goi += Mathf.Clamp(cfg.CapSuuTam(daDung), 0, 9) * heSo;
            }
            int daToiDa = DemToiDaSuuTam(inv.suuTamDaHoc, out int tong);
            if (tong > 0 && daToiDa >= tong && !inv.sieuCapTat) goi += SIEU_CAP;
            dauChanId.Value = bat[0];
            khungChatId.Value = bat[1];
            tenHieuUngId.Value = bat[2];
            suuTamCap.Value = goi;
        }
        HoaDongBo(inv);
    }

    /// <summary>Cấp hệ trang bị (0..5): đeo đủ 5 ô trang bị thì bằng cấp cường hoá thấp nhất trong bộ.</summary>
    private static int TinhCapBoTrangBi(InventorySaveData inv)
    {
        if (inv == null || inv.equippedItems == null || inv.equippedItems.Length < 5) return 0;
        int cap = int.MaxValue;
        for (int o = 0; o < 5; o++)
        {
            ItemData item = ItemData.FindItem(inv.equippedItems[o]);
            if (item == null || item.type != ItemData.ItemType.Equipment) return 0;
            InventoryItemData d = inv.equippedItemsData != null && o < inv.equippedItemsData.Length ? inv.equippedItemsData[o] : null;
            cap = Mathf.Min(cap, d != null ? d.upgradeLevel : 0);
        }
        return Mathf.Clamp(cap, 0, 5);
    }

    /// <summary>[Admin] Học mọi hiệu ứng sưu tầm tới cấp tối đa; trả về số hiệu ứng.</summary>
    private int ServerFullSuuTam()
    {
        InventorySaveData inv = ParseServerInventory();
        int cuoi = ThuCuoiConfig.Lay().MocCuoiSuuTam, so = 0;
        foreach (ItemData.LoaiSuuTam loai in BA_LOAI)
        {
            string[] ma = SuuTamBang.Ma(loai);
            foreach (string m in ma) { inv.suuTamDaHoc = GhiSoDaDung(inv.suuTamDaHoc, m, cuoi); so++; }
            if (ma.Length > 0 && !DaHocSuuTam(inv.suuTamDaHoc, loai, loai == ItemData.LoaiSuuTam.DauChan ? inv.dauChanBat
                : loai == ItemData.LoaiSuuTam.KhungChat ? inv.khungChatBat : inv.tenBat))
                DatBat(inv, loai, 1);
        }
        inv.sieuCapTat = false;
        SaveAndPushInventory(inv);
        RecalculateEquipmentStats(serverInventoryJson);
        return so;
    }
}
