/*
 * Runs server-side stone actions for a player: inlaying a stone into a worn equipment slot,
 * combining stat stones into the next tier, and breaking plain items down into a stone. It also
 * covers pet combat playback, a head effect, client-side stone results, and dungeon info and
 * extra-entry purchases. Each stone command reads its limits and prices from DaKhamConfig.Lay()
 * and needs serverInventoryJson to be loaded. It charges coins or diamonds, rolls chance through
 * DaKham helpers, pushes the inventory to the owner, saves, and reports through KetQuaDa with a
 * KQ_ result kind. Dungeon commands read hnLuu only after HnNap succeeds.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using System.Collections.Generic;
using FishNet.Object.Synchronizing;
using System;
using System.Linq;
using System.Text.RegularExpressions;

public partial class PlayerStats
{
    #region Trận pet

    /// <summary>
    /// Client side: returns silently when no PetCombatVisualizer is in the scene, otherwise loads
    /// both pets' base assets from Resources under "Pets/" plus petId and hands everything to
    /// PlayCombat.
    /// </summary>
    [TargetRpc]
    public void TargetPetCombatResult(NetworkConnection conn, PetCombatManager.CombatResult result, NetworkObject p1Obj, NetworkObject p2Obj, GameSave.PlayerPetData p1, GameSave.PlayerPetData p2)
    {
        if (PetCombatVisualizer.Instance == null) return;
        // Resources.Load returns null when no asset has that path, so PlayCombat can receive a
        // null base for either pet.
        PetBaseData p1Base = Resources.Load<PetBaseData>("Pets/" + p1.petId);
        PetBaseData p2Base = Resources.Load<PetBaseData>("Pets/" + p2.petId);
        PetCombatVisualizer.Instance.PlayCombat(result, p1Obj, p2Obj, p1, p1Base, p2, p2Base);
    }

    #endregion

    #region Đá khảm — khảm, ghép, phân giải

    /// Khảm một viên đá vào trang bị đang mặc ở ô oTrangBi (0..4).
    [ServerRpc]
    public void CmdKhamDa(int oTrangBi, string tenDa, bool dungKimCuong)
    {
        DaKhamConfig cfg = DaKhamConfig.Lay();
        if (string.IsNullOrEmpty(serverInventoryJson))
        {
            KetQuaDa(KQ_KHAM, false, "Máy chủ chưa nạp xong kho đồ, thử lại sau!", false);
            return;
        }
        // Slots 0 to 4 match the five-entry equippedItemsData array built below.
        if (oTrangBi < 0 || oTrangBi > 4)
        {
            KetQuaDa(KQ_KHAM, false, "Ô trang bị không hợp lệ!", false);
            return;
        }
        ItemData da = ItemData.FindItem(tenDa);
        if (da == null || !da.LaDaKham())
        {
            KetQuaDa(KQ_KHAM, false, "Đó không phải đá khảm!", false);
            return;
        }
        InventorySaveData inv = ParseServerInventory();
        if (inv.equippedItems == null || oTrangBi >= inv.equippedItems.Length || string.IsNullOrEmpty(inv.equippedItems[oTrangBi]))
        {
            KetQuaDa(KQ_KHAM, false, "Ô này chưa mặc trang bị nào!", false);
            return;
        }
        ItemData trangBi = ItemData.FindItem(inv.equippedItems[oTrangBi]);
        if (trangBi == null || trangBi.type != ItemData.ItemType.Equipment)
        {
            KetQuaDa(KQ_KHAM, false, "Món ở ô này không khảm đá được!", false);
            return;
        }
        // Widens equippedItemsData to five entries, copying any existing ones, so indexing by
        // oTrangBi cannot go out of range.
        if (inv.equippedItemsData == null || inv.equippedItemsData.Length < 5)
        {
            InventoryItemData[] cu = inv.equippedItemsData;
            inv.equippedItemsData = new InventoryItemData[5];
            if (cu != null)
            {
                for (int i = 0; i < cu.Length && i < 5; i++)
                {
                    inv.equippedItemsData[i] = cu[i];
                }
            }
        }
        // An empty slot record gets one that names the worn item with amount 1, so stones have
        // somewhere to be stored.
        if (inv.equippedItemsData[oTrangBi] == null)
        {
            inv.equippedItemsData[oTrangBi] = new InventoryItemData { itemName = inv.equippedItems[oTrangBi], amount = 1 };
        }
        InventoryItemData duLieu = inv.equippedItemsData[oTrangBi];
        if (duLieu.daChiSo == null) duLieu.daChiSo = new string[0];
        bool dacBiet = da.LaDaDacBiet();
        // Only stat stones count against cfg.soODaChiSo; a special stone skips this cap because it
        // takes its own single slot.
        if (!dacBiet && duLieu.SoDaChiSo >= cfg.soODaChiSo)
        {
            KetQuaDa(KQ_KHAM, false, string.Format("Trang bị đã đủ {0} viên đá chỉ số!", cfg.soODaChiSo), false);
            return;
        }
        int cap = da.capDaKham;
        // Prices and rates come from per-tier tables via TheoCap with a default of 0, while
        // special stones use flat values. The diamond price is 0 whenever dungKimCuong is false.
        int giaVang = dacBiet ? cfg.giaKhamDacBietVang : DaKhamConfig.TheoCap<int>(cfg.giaKhamVang, cap, 0);
        int giaKC = !dungKimCuong ? 0 : dacBiet ? cfg.giaKhamDacBietKC : DaKhamConfig.TheoCap<int>(cfg.giaKhamKC, cap, 0);
        float tiLe = dungKimCuong
            ? (dacBiet ? cfg.tiLeKhamDacBietKC : DaKhamConfig.TheoCap<float>(cfg.tiLeKhamKC, cap, 0f))
            : (dacBiet ? cfg.tiLeKhamDacBietVang : DaKhamConfig.TheoCap<float>(cfg.tiLeKhamVang, cap, 0f));
        float tiLeGoc = tiLe;
        tiLe = DaKham.CongMayMan(this, tiLe);
        if (coins.Value < giaVang)
        {
            KetQuaDa(KQ_KHAM, false, string.Format("Không đủ vàng! Cần {0:N0}.", giaVang), false);
            return;
        }
        if (dungKimCuong && diamonds.Value < giaKC)
        {
            KetQuaDa(KQ_KHAM, false, string.Format("Không đủ kim cương! Cần {0}.", giaKC), false);
            return;
        }
        // Takes the first backpack stack with a positive amount whose name matches either the
        // stone's display name or its asset name.
        InventoryItemData daTrongBaLo = null;
        foreach (InventoryItemData mon in inv.items)
        {
            if (mon == null || mon.amount <= 0) continue;
            if (ItemNameMatches(mon.itemName, da.itemName) || ItemNameMatches(mon.itemName, da.name))
            {
                daTrongBaLo = mon;
                break;
            }
        }
        if (daTrongBaLo == null)
        {
            KetQuaDa(KQ_KHAM, false, "Không có " + da.itemName + " trong ba lô!", false);
            return;
        }
        // The stone and the payment are taken before the roll, so a failed inlay still costs them
        // while the equipment stays as it was.
        daTrongBaLo.amount--;
        if (daTrongBaLo.amount <= 0) inv.items.Remove(daTrongBaLo);
        SpendCoins(giaVang);
        if (giaKC > 0) SpendDiamonds(giaKC);

        bool thanhCong = DaKham.ThuTiLe(this, tiLeGoc);
        string thongBao;
        if (thanhCong)
        {
            // The achievement counter rises only on success.
            ThanhTuu.Cong(this, LoaiThanhTuu.KhamDa, 1L);
            if (dacBiet)
            {
                // A new special stone overwrites daDacBiet; the old one is looked up only to name
                // it in the message and is not returned to the backpack.
                ItemData daCu = string.IsNullOrEmpty(duLieu.daDacBiet) ? null : ItemData.FindItem(duLieu.daDacBiet);
                duLieu.daDacBiet = DaKham.TenLuu(da);
                thongBao = daCu != null
                    ? "Khảm thành công <color=#E7A6FF>" + da.itemName + "</color>! (đã thay " + daCu.itemName + ")"
                    : "Khảm thành công <color=#E7A6FF>" + da.itemName + "</color>!";
            }
            else
            {
                // Stat stones are appended, so [SoDaChiSo/soODaChiSo] reads, for example, [2/3]
                // after the second stone on a three-slot item.
                List<string> dsDa = new List<string>(duLieu.daChiSo);
                dsDa.Add(DaKham.TenLuu(da));
                duLieu.daChiSo = dsDa.ToArray();
                thongBao = string.Format("Khảm thành công {0} ({1})! [{2}/{3}]", da.itemName, DaKham.ChuGiaTri(da), duLieu.SoDaChiSo, cfg.soODaChiSo);
            }
        }
        else
        {
            // Shows tiLe, the rate after CongMayMan.
            thongBao = string.Format("Khảm thất bại! Mất 1 {0} (tỉ lệ {1:0.#}%). Trang bị không hề hấn gì.", da.itemName, tiLe);
        }
        // The JSON is rebuilt before stats are recalculated, pushed to the owner and saved, so all
        // three see the same inventory.
        inv.equippedItemsData[oTrangBi] = duLieu;
        serverInventoryJson = JsonUtility.ToJson(inv);
        RecalculateEquipmentStats(serverInventoryJson);
        if (base.Owner != null && base.Owner.IsValid)
        {
            TargetLoadInventory(base.Owner, serverInventoryJson);
        }
        SaveToDatabase();
        KetQuaDa(KQ_KHAM, thanhCong, thongBao, true);
    }

    /// Ghép nhiều viên đá chỉ số cùng cấp thành một viên cấp kế tiếp.
    [ServerRpc]
    public void CmdGhepDa(string tenDa)
    {
        DaKhamConfig cfg = DaKhamConfig.Lay();
        if (string.IsNullOrEmpty(serverInventoryJson))
        {
            KetQuaDa(KQ_GHEP, false, "Máy chủ chưa nạp xong kho đồ!", false);
            return;
        }
        ItemData da = ItemData.FindItem(tenDa);
        if (da == null || !da.LaDaChiSo())
        {
            KetQuaDa(KQ_GHEP, false, "Chỉ ghép được đá chỉ số (đá đặc biệt không có cấp)!", false);
            return;
        }
        if (da.capDaKham >= 5)
        {
            KetQuaDa(KQ_GHEP, false, "Đá đã ở cấp cao nhất!", false);
            return;
        }
        ItemData daMoi = DaKham.TimDaChiSo(da.loaiDaKham, da.capDaKham + 1);
        if (daMoi == null)
        {
            KetQuaDa(KQ_GHEP, false, string.Format("Chưa có đá {0} cấp {1}!", DaKham.TenLoai(da.loaiDaKham), da.capDaKham + 1), false);
            return;
        }
        // Needs at least two stones even if soVienGhep is set lower.
        int soVien = Mathf.Max(2, cfg.soVienGhep);
        // The gold price is indexed by the stone's current tier, not the resulting tier.
        int giaVang = DaKhamConfig.TheoCap<int>(cfg.giaGhepVang, da.capDaKham, 0);
        if (coins.Value < giaVang)
        {
            KetQuaDa(KQ_GHEP, false, string.Format("Không đủ vàng! Cần {0:N0}.", giaVang), false);
            return;
        }
        // The count check gives the message early. A failed consume falls back to the same
        // message.
        if (ServerCountItem(da.itemName) < soVien)
        {
            KetQuaDa(KQ_GHEP, false, string.Format("Cần {0} viên {1}!", soVien, da.itemName), false);
            return;
        }
        if (!ServerTryConsumeItem(da.itemName, soVien))
        {
            KetQuaDa(KQ_GHEP, false, string.Format("Cần {0} viên {1}!", soVien, da.itemName), false);
            return;
        }
        float tiLe = cfg.TiLeGhepTheoCap(da.capDaKham);
        if (!DaKham.ThuTiLe(this, tiLe))
        {
            // Stones kept on failure are clamped to the number consumed. With soVien 3 and
            // soVienGiuLaiKhiGhepHong 1, two are lost and one comes back. A setting of 5 would
            // return all 3.
            int giuLai = Mathf.Clamp(cfg.soVienGiuLaiKhiGhepHong, 0, soVien);
            if (giuLai > 0) ServerAddItem(da, giuLai);
            // Gold is charged on failure too, after the stones are settled.
            SpendCoins(giaVang);
            if (base.Owner != null && base.Owner.IsValid)
            {
                TargetLoadInventory(base.Owner, serverInventoryJson);
            }
            SaveToDatabase();
            // The rate shown is the one after CongMayMan.
            KetQuaDa(KQ_GHEP, false, string.Format("Ghép hỏng! (tỉ lệ {0:0.#}%) ", DaKham.CongMayMan(this, tiLe)) + string.Format("Mất {0} viên, giữ lại {1} {2}.", soVien - giuLai, giuLai, da.itemName), true);
            return;
        }
        // If the new stone does not fit, every consumed stone is returned, no gold is taken and
        // nothing is saved.
        if (ServerAddItem(daMoi, 1) <= 0)
        {
            ServerAddItem(da, soVien);
            if (base.Owner != null && base.Owner.IsValid)
            {
                TargetLoadInventory(base.Owner, serverInventoryJson);
            }
            KetQuaDa(KQ_GHEP, false, "Ba lô đầy, không có chỗ cho viên đá mới! Đã trả lại đá.", false);
            return;
        }
        SpendCoins(giaVang);
        SaveToDatabase();
        if (base.Owner != null && base.Owner.IsValid)
        {
            TargetLoadInventory(base.Owner, serverInventoryJson);
        }
        KetQuaDa(KQ_GHEP, true, string.Format("Ghép thành công! {0} {1} → 1 <color=#FFD37A>{2}</color>", soVien, da.itemName, daMoi.itemName), true);
    }

    /// Phân giải một nhóm đồ trắng thành một viên đá.
    [ServerRpc]
    public void CmdPhanGiai(string[] cacMon)
    {
        DaKhamConfig cfg = DaKhamConfig.Lay();
        if (string.IsNullOrEmpty(serverInventoryJson))
        {
            KetQuaDa(KQ_PHAN_GIAI, false, "Máy chủ chưa nạp xong kho đồ!", false);
            return;
        }
        // A null array counts as zero items, so it fails the minimum check.
        int soMon = cacMon != null ? cacMon.Length : 0;
        if (soMon < cfg.soMonPhanGiaiToiThieu)
        {
            KetQuaDa(KQ_PHAN_GIAI, false, string.Format("Cần ít nhất {0} món đồ trắng!", cfg.soMonPhanGiaiToiThieu), false);
            return;
        }
        if (soMon > cfg.soMonPhanGiaiToiDa)
        {
            KetQuaDa(KQ_PHAN_GIAI, false, string.Format("Tối đa {0} món một lần!", cfg.soMonPhanGiaiToiDa), false);
            return;
        }
        // Gold is only checked here; it is spent after a stone has been placed in the backpack.
        if (coins.Value < cfg.giaPhanGiai)
        {
            KetQuaDa(KQ_PHAN_GIAI, false, string.Format("Không đủ vàng! Cần {0:N0}.", cfg.giaPhanGiai), false);
            return;
        }
        InventorySaveData inv = ParseServerInventory();
        // Each name removes one unit from the first matching plain stack, so a repeated name
        // removes that many units.
        foreach (string tenMon in cacMon)
        {
            int viTri = -1;
            for (int i = 0; i < inv.items.Count; i++)
            {
                InventoryItemData mon = inv.items[i];
                // Only items that DaKham.LaDoTrang accepts qualify; the message gives the
                // condition as level 0, no stones and no stats.
                if (mon != null && mon.amount > 0 && ItemNameMatches(mon.itemName, tenMon) && DaKham.LaDoTrang(ItemData.FindItem(mon.itemName), mon))
                {
                    viTri = i;
                    break;
                }
            }
            if (viTri < 0)
            {
                KetQuaDa(KQ_PHAN_GIAI, false, "Thiếu đồ trắng '" + tenMon + "' (chỉ phân giải được trang bị cấp 0, chưa khảm, không chỉ số)!", false);
                return;
            }
            InventoryItemData monBo = inv.items[viTri];
            if (monBo.amount > 1) monBo.amount--;
            else inv.items.RemoveAt(viTri);
        }
        int bac;
        ItemData daRa = BocDaPhanGiai(cfg, soMon, out bac);
        if (daRa == null)
        {
            KetQuaDa(KQ_PHAN_GIAI, false, "Máy chủ chưa có đá nào để phân giải ra (chưa tạo asset đá)!", false);
            return;
        }
        // When DuocBocLai allows it, a second draw is made. It replaces the first only if its tier
        // bac is strictly higher, and a null second draw is ignored.
        if (DaKham.DuocBocLai(this))
        {
            int bacLai;
            ItemData daLai = BocDaPhanGiai(cfg, soMon, out bacLai);
            if (daLai != null && bacLai > bac)
            {
                daRa = daLai;
                bac = bacLai;
                DaKham.BaoMayManBocLai(this);
            }
        }
        if (ServerNhetVaoBaLo(inv, new InventoryItemData { itemName = daRa.itemName, amount = 1 }, 1) <= 0)
        {
            KetQuaDa(KQ_PHAN_GIAI, false, "Ba lô đầy!", false);
            return;
        }
        SpendCoins(cfg.giaPhanGiai);
        SaveAndPushInventory(inv);
        // The colour is chosen from the result: purple for a special stone, then by tier. Tier 3
        // or above is orange, tier 2 is blue, and anything lower is gold.
        string mau = daRa.LaDaDacBiet() ? "#E7A6FF" : bac >= 3 ? "#FF9E5E" : bac == 2 ? "#7FD8FF" : "#FFD37A";
        KetQuaDa(KQ_PHAN_GIAI, true, string.Format("Phân giải {0} món → <color={1}>{2}</color>!", soMon, mau, daRa.itemName), true);
    }

    [ObserversRpc]
    private void RpcHieuUngDau(int loai)
    {
        // Passing true also finds the effect on inactive children; the int is cast straight to
        // HieuUngDau.
        HieuUngDauNguoi hieuUng = GetComponentInChildren<HieuUngDauNguoi>(true);
        if (hieuUng != null) hieuUng.Phat((HieuUngDau)loai);
    }

    /// loai: 0 = khảm, 1 = ghép, 2 = phân giải. daTung = có chạy hiệu ứng rèn.
    [TargetRpc]
    private void TargetKetQuaDa(NetworkConnection conn, int loai, bool thanhCong, string thongBao, bool daTung)
    {
        // The final result display is wrapped so that both branches show it the same way.
        Action xong = () => HienKetQuaDa(loai, thanhCong, thongBao);
        // Without the forge animation, any running forge effect is cancelled, the fail sound plays
        // and the result shows at once.
        if (!daTung)
        {
            HieuUngRenDo.Huy();
            GameAudioManager.Play("upgrade_fail", 1f, 1f);
            xong();
            return;
        }
        // Rich-text tags are stripped with a non-greedy match. "Khảm thành công
        // <color=#E7A6FF>X</color>!" becomes "Khảm thành công X!". A null message becomes empty.
        string noiDung = Regex.Replace(thongBao ?? "", "<.*?>", "");
        // Kinds 0 and 1 get a success or failure title; any other kind gets the single decompose
        // title whatever thanhCong is.
        string tieuDe = loai == 0 ? (thanhCong ? "KHẢM THÀNH CÔNG" : "KHẢM THẤT BẠI")
                      : loai == 1 ? (thanhCong ? "GHÉP THÀNH CÔNG" : "GHÉP THẤT BẠI")
                      : "PHÂN GIẢI XONG";
        HieuUngRenDo.KetQua(thanhCong, L.T(tieuDe), noiDung, null, xong);
    }

    #endregion

    #region Hầm ngục — thông tin, mua lượt

    [ServerRpc]
    public void CmdHamNgucXinThongTin()
    {
        // Only a successful HnNap lets the owner receive dungeon info; otherwise they get a retry
        // notice.
        if (!HnNap())
        {
            TargetNotifyClient(base.Owner, "Máy chủ chưa đọc được dữ liệu Hầm Ngục, thử lại sau vài giây.");
            return;
        }
        HnGuiThongTin();
    }

    [ServerRpc]
    public void CmdHamNgucMuaLuot()
    {
        // This command returns silently when HnNap fails.
        if (!HnNap()) return;
        // Allows at most 2 bought entries while luotMua holds its current count, each costing 5
        // diamonds.
        if (hnLuu.luotMua >= 2)
        {
            TargetNotifyClient(base.Owner, string.Format("Mỗi ngày chỉ mua thêm được {0} lượt!", 2));
            return;
        }
        if (diamonds.Value < 5)
        {
            TargetNotifyClient(base.Owner, string.Format("Cần {0} Kim Cương để mua thêm lượt!", 5));
            return;
        }
        // The counter is raised before HnGhi and SaveToDatabase run, and the refreshed info is
        // sent last.
        SpendDiamonds(5);
        hnLuu.luotMua++;
        HnGhi();
        SaveToDatabase();
        TargetNotifyClient(base.Owner, string.Format("Đã mua thêm 1 lượt Hầm Ngục (-{0} Kim Cương).", 5));
        HnGuiThongTin();
    }

    #endregion
}
