/*
 * Server-side player logic on a FishNet NetworkBehaviour. Most paths read or change per-player
 * data, either inventory parsed from JSON or records loaded through DatabaseManager, and then
 * report back to the owning client with Target* calls or by saving. The achievement methods and
 * the daily-counter methods share one order: a load method sets a loaded flag, and the add and
 * save methods do nothing until that flag is set. A separate group of static members holds
 * inventory updates in a queue while a gift-opening effect plays, and replays them in order when
 * it ends.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using FishNet.Connection;
using FishNet.Managing;

public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// Static, so one subscriber list is shared by every PlayerStats instance rather than tied to a
    /// single player object.
    /// </summary>
    public static event System.Action<ThanhTuuGoiTin> OnThanhTuu;

    public static event System.Action<BangVangDong[], int, int>
        OnBangVang;

    /// <summary>
    /// Scans every loaded PlayerStats on each call and compares names with an ordinal,
    /// case-insensitive match. It returns the first hit, or null if none. When two players share a
    /// name, which one comes first follows FindObjectsOfType order, and Unity does not define that
    /// order.
    /// </summary>
    private PlayerStats FindPlayerByName(string name)
    {
        foreach (PlayerStats nguoiChoi in Object.FindObjectsOfType<PlayerStats>())
        {
            if (nguoiChoi.playerName.Value.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                return nguoiChoi;
        }
        return null;
    }

    /// <summary>
    /// Moves this player next to the target. It uses a direct move when both are in the same scene,
    /// and a scene transfer through PlayerTeleport otherwise. In both cases the mine visibility
    /// flag is copied from the target, so the admin appears in the same layer.
    /// </summary>
    [Server]
    private void AdminTeleportToPlayer(PlayerStats target)
    {
        if (target == null) return;
        Vector3 diemDen = PlayerTeleport.ScatterAround(target.transform.position, 0.8f);
        string sceneDich = target.gameObject.scene.name;
        string sceneMinh = gameObject.scene.name;
        PlayerVisibility hienThiMinh = GetComponent<PlayerVisibility>();
        PlayerVisibility hienThiDich = target.GetComponent<PlayerVisibility>();
        // False when the target has no PlayerVisibility, so the admin ends up outside a mine.
        bool dichTrongMo = hienThiDich != null && hienThiDich.isInMine.Value;

        // An empty target scene name is treated as the same scene and takes the direct-move path.
        if (string.IsNullOrEmpty(sceneDich) || sceneDich == sceneMinh)
        {
            transform.position = diemDen;
            Rigidbody2D rb = GetComponent<Rigidbody2D>();
            if (rb != null)
            {
                // The Rigidbody2D position is set as well as the transform, so physics does not
                // restore the old position. Velocity is zeroed so leftover movement does not carry
                // the player away from the destination.
                rb.position = diemDen;
                rb.linearVelocity = Vector2.zero;
            }
            FishNet.Component.Transforming.NetworkTransform nt
                = GetComponent<FishNet.Component.Transforming.NetworkTransform>();
            if (nt != null) nt.Teleport();
            if (hienThiMinh != null) hienThiMinh.ServerSetMineState(dichTrongMo);
            TargetTeleportAdmin(Owner, diemDen);
            TargetNotifyClient(Owner, "[Admin] Đã dịch chuyển tới " + target.playerName.Value + ".");
            return;
        }

        PlayerTeleport dichChuyen = GetComponent<PlayerTeleport>();
        // Without a PlayerTeleport component the player is not moved at all; only the owner is
        // notified.
        if (dichChuyen == null)
        {
            TargetNotifyClient(Owner, "[Admin] Nhân vật thiếu PlayerTeleport nên không sang map khác được!");
            return;
        }
        TargetNotifyClient(Owner, "[Admin] Đang sang map '" + sceneDich + "' tới chỗ " + target.playerName.Value + "...");
        dichChuyen.ServerTeleportTo(sceneDich, diemDen);
        if (hienThiMinh != null) hienThiMinh.ServerSetMineState(dichTrongMo);
    }

    /// <summary>
    /// Puts one unit of an unequipped item back in the bag data. It stacks onto the first entry
    /// whose name matches and whose upgrade data is the same. Otherwise it appends a new entry, so
    /// upgraded or rolled copies never merge with plain ones. Null inventory, null list or an empty
    /// name do nothing.
    /// </summary>
    private static void ReturnEquipmentToBag(InventorySaveData inv, string itemName, InventoryItemData data)
    {
        if (inv == null || inv.items == null || string.IsNullOrEmpty(itemName)) return;
        InventoryItemData monTra = new InventoryItemData { itemName = itemName, amount = 1 };
        monTra.CopyStatsFrom(data);
        foreach (InventoryItemData mon in inv.items)
        {
            if (ItemNameMatches(mon.itemName, itemName) && SameUpgradeData(mon, monTra))
            {
                mon.amount++;
                return;
            }
        }
        inv.items.Add(monTra);
    }

    /// <summary>
    /// Maps an equip type to its slot index, 0 to 4. Any other type gives -1, which callers must
    /// treat as no slot; for example, Wing gives 1.
    /// </summary>
    public static int OTrangBiCua(ItemData.EquipType loai)
    {
        switch (loai)
        {
            case ItemData.EquipType.Title:   return 0;
            case ItemData.EquipType.Wing:    return 1;
            case ItemData.EquipType.Aura:    return 2;
            case ItemData.EquipType.Outfit:  return 3;
            case ItemData.EquipType.Special: return 4;
            default:                         return -1;
        }
    }

    /// <summary>
    /// Rebuilds equipment bonuses from inventory JSON. It returns early on an empty string or a
    /// failed parse, leaving the previous values in place. Percent totals are stored on every peer.
    /// Max health and set tier are written only on the server, yet the health event fires
    /// everywhere.
    /// </summary>
    public void RecalculateEquipmentStats(string invJson)
    {
        if (string.IsNullOrEmpty(invJson)) return;
        InventorySaveData inv = JsonUtility.FromJson<InventorySaveData>(invJson);
        if (inv == null) return;

        float mauGoc = 100f;
        float congMau = 0f;
        float phanTramMau = 0f;
        float phanTramExp = 0f;
        float phanTramGiaBan = 0f;
        float phanTramHoiMau = 0f;

        if (inv.equippedItems != null)
        {
            for (int o = 0; o < inv.equippedItems.Length; o++)
            {
                string tenMon = inv.equippedItems[o];
                if (string.IsNullOrEmpty(tenMon)) continue;
                ItemData item = ItemData.FindItem(tenMon);
                if (item == null || item.type != ItemData.ItemType.Equipment) continue;

                // Per-slot data is read from a parallel array by the same index. If that array is
                // missing or shorter than the slot list, the slot uses item base stats only.
                InventoryItemData duLieu = inv.equippedItemsData != null && o < inv.equippedItemsData.Length
                    ? inv.equippedItemsData[o] : null;
                // With useRandomStatsOnly set, the item's base stats are dropped and only rolled,
                // stone and scaled values count.
                bool dungChiSoGoc = duLieu == null || !duLieu.useRandomStatsOnly;
                float mau = dungChiSoGoc ? item.bonusMaxHealth : 0f;
                float mauPhanTram = dungChiSoGoc ? item.bonusHealthPercent : 0f;
                float hoiMau = dungChiSoGoc ? item.healthRegenPercent : 0f;
                float exp = dungChiSoGoc ? item.bonusExpPercent : 0f;
                float giaBan = dungChiSoGoc ? item.bonusSellPricePercent : 0f;

                if (duLieu != null)
                {
                    mau += duLieu.randMaxHealth;
                    mauPhanTram += duLieu.randHealthPercent;
                    hoiMau += duLieu.randHealthRegenPercent;
                    exp += duLieu.randExpPercent;
                    giaBan += duLieu.randSellPricePercent;
                    DaKham.CongChiSoDa(duLieu, ref mau, ref mauPhanTram, ref hoiMau, ref exp, ref giaBan);

                    // Multipliers apply after rolled and stone bonuses are added, so they scale
                    // the whole sum. For example, base 20 plus roll 5 with multiplier 1.5 gives
                    // (20+5)*1.5 = 37.5.
                    mau *= duLieu.heSoMaxHealth;
                    mauPhanTram *= duLieu.heSoHealthPercent;
                    hoiMau *= duLieu.heSoHealthRegen;
                    exp *= duLieu.heSoExpPercent;
                    giaBan *= duLieu.heSoSellPrice;
                }

                congMau += mau;
                phanTramMau += mauPhanTram;
                phanTramHoiMau += hoiMau;
                phanTramExp += exp;
                phanTramGiaBan += giaBan;
            }
        }

        ThuCuoiCongChiSo(inv, ref congMau, ref phanTramMau, ref phanTramHoiMau, ref phanTramExp, ref phanTramGiaBan);
        DaKham.TinhDaDacBietDangDeo(this, inv);

        equipmentBonusExpPercent = phanTramExp;
        equipmentBonusSellPricePercent = phanTramGiaBan;
        equipmentHealthRegenPercent = phanTramHoiMau;

        if (IsServerInitialized)
        {
            // Percent is a fraction added to 1. With phanTramMau 0.2, congMau 30 and no potion
            // bonus, max health is 100*1.2+30 = 150.
            maxHealth = mauGoc * (1f + phanTramMau) + congMau + ThuocManh(LoaiThuoc.MauToiDa);
            // Clamps current health down when the new maximum is lower; it is never raised here.
            if (currentHealth.Value > maxHealth)
                CurrentHealth = maxHealth;
            equipSetTier.Value = TinhCapBoTrangBi(inv);
        }
        OnHealthChanged?.Invoke(currentHealth.Value, maxHealth);
    }

    /// <summary>
    /// All-or-nothing removal. It first totals all matching stacks and returns false without
    /// touching anything if they fall short. Then it deducts from the end of the list backwards.
    /// For example, stacks of 3 then 4, removing 5, leaves the later stack at 0 and the earlier one
    /// at 2. Emptied and null entries are then removed.
    /// </summary>
    private static bool TruTrongKho(InventorySaveData inv, string ten, int soLuong)
    {
        if (inv == null || inv.items == null || string.IsNullOrEmpty(ten) || soLuong <= 0) return false;

        int tong = 0;
        foreach (InventoryItemData mon in inv.items)
        {
            if (mon != null && ItemNameMatches(mon.itemName, ten))
                tong += mon.amount;
        }
        if (tong < soLuong) return false;

        int conPhaiTru = soLuong;
        for (int i = inv.items.Count - 1; i >= 0 && conPhaiTru > 0; i--)
        {
            InventoryItemData mon = inv.items[i];
            if (mon != null && ItemNameMatches(mon.itemName, ten))
            {
                int tru = Mathf.Min(mon.amount, conPhaiTru);
                mon.amount -= tru;
                conPhaiTru -= tru;
            }
        }
        inv.items.RemoveAll(x => x == null || x.amount <= 0);
        return true;
    }

    /// <summary>
    /// Forwards to TargetKetQuaNangCap with the last flag fixed to false.
    /// </summary>
    public void TargetUpgradeResult(NetworkConnection conn, bool success, int newLevel, string message)
    {
        TargetKetQuaNangCap(conn, success, newLevel, message, false);
    }

    /// <summary>
    /// Picks a reward stone and reports its tier through hang. First, if any special stones exist,
    /// a percent roll against tiLeDacBietPhanGiai can return one of them at tier 4. Otherwise a
    /// tier is rolled, and if no stone exists at that tier the search drops one tier at a time. It
    /// returns null with hang 0 when nothing is found.
    /// </summary>
    private static ItemData BocDaPhanGiai(DaKhamConfig c, int soMon, out int hang)
    {
        hang = 0;
        System.Collections.Generic.List<ItemData> daDacBiet = DaKham.TatCaDaDacBiet();
        if (daDacBiet.Count > 0 && Random.Range(0f, 100f) < c.tiLeDacBietPhanGiai)
        {
            hang = 4;
            return daDacBiet[Random.Range(0, daDacBiet.Count)];
        }

        float tiLeHang2, tiLeHang3;
        c.TiLePhanGiai(soMon, out tiLeHang2, out tiLeHang3);
        float tung = Random.Range(0f, 100f);
        // The tier-3 band comes first, then tier 2, then tier 1. With tiLeHang3 = 10 and tiLeHang2
        // = 30, a roll of 5 gives 3, 25 gives 2 and 50 gives 1.
        int hangBoc = tung < tiLeHang3 ? 3 : tung < tiLeHang3 + tiLeHang2 ? 2 : 1;

        LoaiDaKham[] cacLoai = new LoaiDaKham[]
        {
            LoaiDaKham.Mau, LoaiDaKham.MauPhanTram, LoaiDaKham.HoiMau,
            LoaiDaKham.KinhNghiem, LoaiDaKham.GiaBan
        };
        for (int h = hangBoc; h >= 1; h--)
        {
            ItemData da = DaKham.TimDaChiSo(cacLoai[Random.Range(0, cacLoai.Length)], h);
            if (da == null)
            {
                // The random stat type had no stone at this tier, so each type is tried in fixed
                // order before dropping a tier.
                foreach (LoaiDaKham loai in cacLoai)
                {
                    da = DaKham.TimDaChiSo(loai, h);
                    if (da != null) break;
                }
            }
            if (da != null)
            {
                hang = h;
                return da;
            }
        }
        return null;
    }

    /// <summary>
    /// Throttles each effect type separately. A repeat inside HIEU_UNG_GIAN_CACH seconds of
    /// Time.time is dropped. The timestamp updates only when an RPC is actually sent, so dropped
    /// calls do not extend the wait.
    /// </summary>
    public void ServerHieuUngDau(HieuUngDau loai)
    {
        if (!IsServerInitialized || loai == HieuUngDau.Khong) return;
        int ma = (int)loai;
        float lanCuoi;
        if (hieuUngLanCuoi.TryGetValue(ma, out lanCuoi) && Time.time - lanCuoi < HIEU_UNG_GIAN_CACH) return;
        hieuUngLanCuoi[ma] = Time.time;
        RpcHieuUngDau(ma);
    }

    /// <summary>
    /// Skips sending when there is no valid owner connection, for example after disconnect.
    /// </summary>
    private void KetQuaDa(int loai, bool thanhCong, string thongBao, bool daTung = false)
    {
        if (Owner != null && Owner.IsValid)
            TargetKetQuaDa(Owner, loai, thanhCong, thongBao, daTung);
    }

    /// <summary>
    /// Removes rich-text tags with a non-greedy match before display, so "&lt;b&gt;Hi&lt;/b&gt;"
    /// shows as "Hi". Null is shown as empty text.
    /// </summary>
    private static void TargetNotifyClientLocal(string msg)
    {
        GameNotice.Show(System.Text.RegularExpressions.Regex.Replace(msg ?? "", "<.*?>", ""),
            GameNotice.Kind.Info);
    }

    /// <summary>
    /// Returns true once the record is usable. After the first successful load it only applies the
    /// day rollover.
    /// </summary>
    private bool HnNap()
    {
        if (hnDaNap)
        {
            HnSangNgay();
            return true;
        }
        if (DatabaseManager.Instance == null || string.IsNullOrEmpty(accountUsername)) return false;
        string json = DatabaseManager.Instance.HamNgucDoc(accountUsername);
        // Null means the read failed: it returns false and stays unloaded, so a later call
        // retries. An empty string means no record yet and gets a fresh default. Unparsable JSON
        // is also replaced by a default.
        if (json == null) return false;
        hnLuu = null;
        if (!string.IsNullOrEmpty(json))
        {
            try { hnLuu = JsonUtility.FromJson<HamNgucLuu>(json); }
            catch { }
        }
        if (hnLuu == null) hnLuu = new HamNgucLuu();
        hnDaNap = true;
        HnSangNgay();
        return true;
    }

    /// <summary>
    /// Compares a yyyyMMdd key in server local time. On a new day it resets both the used and
    /// bought counters. It needs hnLuu to be non-null, which the load guarantees.
    /// </summary>
    private void HnSangNgay()
    {
        string homNay = System.DateTime.Now.ToString("yyyyMMdd");
        if (hnLuu.ngay == homNay) return;
        hnLuu.ngay = homNay;
        hnLuu.luotDaDung = 0;
        hnLuu.luotMua = 0;
    }

    private void HnGhi()
    {
        // Writes only after a successful load, so a stored record that was never read is not
        // replaced by defaults.
        if (!hnDaNap || DatabaseManager.Instance == null) return;
        DatabaseManager.Instance.HamNgucGhi(accountUsername, JsonUtility.ToJson(hnLuu),
            hnLuu.tangCaoNhat, hnLuu.tickTotNhat, hnLuu.petDanDau);
    }

    private int HnLuotCon()
    {
        // Remaining = 3 + bought − used, floored at 0. For example, 1 bought and 2 used leaves 2.
        return Mathf.Max(0, 3 + hnLuu.luotMua - hnLuu.luotDaDung);
    }

    private void HnGuiThongTin()
    {
        HamNgucThongTinGoi goi = new HamNgucThongTinGoi
        {
            tangCaoNhat = hnLuu.tangCaoNhat,
            luotCon = HnLuotCon(),
            luotMuaCon = Mathf.Max(0, 2 - hnLuu.luotMua),
            giaMuaLuot = 5
        };
        TargetHamNgucThongTin(Owner, JsonUtility.ToJson(goi));
    }

    /// <summary>
    /// Gives as many as fit into the backpack and mirrors that count to the client. Any remainder
    /// is mailed. With no PlayerMailbox the remainder is only logged and is not delivered.
    /// </summary>
    private void HnTraMon(string tenMon, int soLuong)
    {
        if (soLuong <= 0) return;
        ItemData item = ItemData.FindItem(tenMon);
        if (item == null)
        {
            Debug.LogError("[Hầm Ngục] Không có vật phẩm '" + tenMon
                + "' — chạy tool NongTrai Tools ▸ Hầm Ngục ▸ Tạo huy chương.");
            return;
        }
        int daVaoBaLo = ServerAddItem(item, soLuong);
        if (daVaoBaLo > 0)
            TargetAddItemToBackpack(Owner, item, daVaoBaLo);
        int thua = soLuong - daVaoBaLo;
        if (thua <= 0) return;

        PlayerMailbox hopThu = GetComponent<PlayerMailbox>();
        if (hopThu != null)
        {
            hopThu.SendMail("Quà Hầm Ngục Thú Cưng",
                "Ba lô của bạn đã đầy nên phần quà này được gửi qua thư.",
                0, 0, item.itemName, thua);
            return;
        }
        Debug.LogError(string.Format("[Hầm Ngục] {0}: không có hộp thư để gửi {1} {2} thừa!",
            playerName.Value, thua, item.itemName));
    }

    /// <summary>
    /// Spends medals to raise a pet's stats permanently. It uses the given pet id, or the active
    /// pet when the id is empty. Types 1 to 3 select attack, defense or health. Health gives 10 per
    /// medal.
    /// </summary>
    public void ServerHamNgucDungHuyChuong(int loai, int soLuong, string petGuid)
    {
        if (!IsServerInitialized || loai < 1 || loai > 3 || soLuong <= 0) return;
        PlayerPetManager quanLyPet = GetComponent<PlayerPetManager>();
        if (quanLyPet == null || quanLyPet.petSystemData == null) return;
        if (string.IsNullOrEmpty(petGuid))
            petGuid = quanLyPet.petSystemData.activePetId;
        GameSave.PlayerPetData pet = string.IsNullOrEmpty(petGuid) ? null
            : quanLyPet.petSystemData.pets.Find(p => p != null && p.id == petGuid);
        if (pet == null)
        {
            TargetNotifyClient(Owner, "Hãy cho một thú cưng đi theo rồi mới dùng huy chương!");
            return;
        }

        string tenHuyChuong;
        switch (loai)
        {
            case 1:  tenHuyChuong = "HC_HamNguc_Cong"; break;
            case 2:  tenHuyChuong = "HC_HamNguc_Thu";  break;
            default: tenHuyChuong = "HC_HamNguc_Mau";  break;
        }
        ItemData huyChuong = ItemData.FindItem(tenHuyChuong);
        if (huyChuong == null) return;

        // Uses no more than the player owns. Asking for 5 health medals while holding 3 spends 3
        // and adds 30.
        int soDung = Mathf.Min(soLuong, ServerCountItem(huyChuong.itemName));
        // If consuming fails, no stats change and the backpack is not touched.
        if (soDung <= 0 || !ServerTryConsumeItem(huyChuong.itemName, soDung))
        {
            TargetNotifyClient(Owner, "Bạn không có " + huyChuong.itemName + "!");
            return;
        }
        TargetRemoveItemFromBackpack(Owner, huyChuong.itemName, soDung);

        string moTa;
        if (loai == 1)
        {
            pet.hnAtk += soDung;
            moTa = string.Format("+{0} công", soDung);
        }
        else if (loai == 2)
        {
            pet.hnDef += soDung;
            moTa = string.Format("+{0} thủ", soDung);
        }
        else
        {
            pet.hnHp += soDung * 10;
            moTa = string.Format("+{0} máu", soDung * 10);
        }
        // Saved before syncing, so the client is sent data that is already persisted.
        SaveToDatabase();
        quanLyPet.SyncPetDataToClient();
        PetBaseData goc = Resources.Load<PetBaseData>("Pets/" + pet.petId);
        TargetNotifyClient(Owner, (goc != null ? goc.petName : "Thú cưng") + " nhận vĩnh viễn " + moTa + "!");
    }

    /// <summary>
    /// Opens or extends the deferral window. The deadline grows from whichever is later, the
    /// current deadline or now. With deadline 12, now 10 and HOAN_KHO_MOI_HOP 3, it becomes 15, so
    /// back-to-back openings stack.
    /// </summary>
    private static void BatDauHoanKho()
    {
        dangHoanKho = true;
        hoanKhoDen  = UnityEngine.Mathf.Max(hoanKhoDen,
                          UnityEngine.Time.unscaledTime)
                      + HOAN_KHO_MOI_HOP;
        GiamSatHoanKho.DamBao();
    }

    private static void NhaKhoHoan()
    {
        dangHoanKho = false;
        hoanKhoDen  = 0f;
        if (viecKhoHoan.Count == 0) return;
        // Replays a copy and clears the queue first, so an action that queues new work does not
        // change the list being iterated.
        System.Collections.Generic.List<System.Action> b
            = new System.Collections.Generic.List<System.Action>(viecKhoHoan);
        viecKhoHoan.Clear();
        foreach (System.Action viec in b)
        {
            // Each action has its own try/catch, so one failure is logged without stopping the
            // rest.
            try { viec(); }
            catch (System.Exception ex)
            { UnityEngine.Debug.LogError(
                "[PlayerStats] Áp cập nhật ba lô bị giữ lỗi: " + ex.Message); }
        }
    }

    // true nghĩa là đã giữ lại, người gọi phải trả về.
    private static bool HoanNeuDangMoHop(System.Action viec)
    {
        // Not deferring, so the caller applies its update immediately.
        if (!dangHoanKho) return false;
        // The deadline has passed, so older queued updates are flushed first, keeping them ahead
        // of the caller's update.
        if (UnityEngine.Time.unscaledTime > hoanKhoDen)
        { NhaKhoHoan(); return false; }
        viecKhoHoan.Add(viec);
        return true;
    }

    internal static void KiemTraHoanKho()
    {
        if (!dangHoanKho) return;
        // && binds tighter than ||, so release happens when both effects have stopped, or when the
        // deadline has passed whatever the effects are doing.
        if (!GiftBoxOpenFx.DangChay && !MoBanhTetFx.DangChay
            || UnityEngine.Time.unscaledTime > hoanKhoDen)
            NhaKhoHoan();
    }

    [Server]
    public void ServerNapThanhTuu()
    {
        // Loads only once per object; later calls return at once.
        if (daNapThanhTuu) return;
        if (string.IsNullOrEmpty(accountUsername)
            || DatabaseManager.Instance == null) return;
        string json = DatabaseManager.Instance.ThanhTuuDoc(accountUsername);
        if (json == null) return;                  // Truy vấn lỗi: đừng nạp sổ rỗng
        ThanhTuuSaveData lay = null;               // đè lên bản cũ.
        if (json.Length > 0)
        {
            try { lay = UnityEngine.JsonUtility.FromJson<ThanhTuuSaveData>(json); }
            catch (System.Exception ex)
            { UnityEngine.Debug.LogError("[Thành Tựu] Đọc hỏng sổ của "
                + accountUsername + ": " + ex.Message); }
        }
        if (lay == null) lay = new ThanhTuuSaveData();
        if (lay.muc == null) lay.muc = new System.Collections.Generic.List<ThanhTuuMuc>();
        if (lay.ngoaiTrang == null) lay.ngoaiTrang = new System.Collections.Generic.List<string>();
        if (lay.ngayCuoi == null) lay.ngayCuoi = "";
        thanhTuu = lay;
        mucThanhTuu.Clear();
        foreach (ThanhTuuMuc m in thanhTuu.muc)
        {
            if (m == null) continue;
            LoaiThanhTuu g;
            // Ids that are not enum names stay in the list and are saved back, but are not
            // indexed. For duplicate ids the first entry wins.
            if (System.Enum.TryParse(m.id, out g) && !mucThanhTuu.ContainsKey(g))
                mucThanhTuu[g] = m;
        }
        tapNgoaiTrang = new System.Collections.Generic.HashSet<string>(thanhTuu.ngoaiTrang);
        khoDaQuetNgoaiTrang = null;
        daNapThanhTuu = true;
        // Pending amounts are applied only after the loaded flag is set, because CongThanhTuuNoiBo
        // ignores calls before that. They are applied without owner notices.
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>> choCong
            = DatabaseManager.Instance.ThanhTuuLayCho(accountUsername);
        foreach (System.Collections.Generic.KeyValuePair<string, long> kv in choCong)
        {
            LoaiThanhTuu lt;
            if (System.Enum.TryParse(kv.Key, out lt))
                CongThanhTuuNoiBo(lt, kv.Value, false);
        }
        CapNhatGiaTriThanhTuu();
        thanhTuu.diem = TinhDiemThanhTuu();
        thanhTuuBan = true;
        SaveToDatabase();
        UnityEngine.Debug.Log(string.Format(
            "[Thành Tựu] Nạp sổ của {0}: {1} mục, {2} điểm.",
            accountUsername, thanhTuu.muc.Count, thanhTuu.diem));
        // A failure here is logged and does not undo the load.
        try { ServerApDungVien(); }
        catch (System.Exception ex)
        { UnityEngine.Debug.LogError(
            "[Viền] Áp dụng lúc nạp: " + ex.Message); }
    }

    /// <summary>
    /// Writes only when the dirty flag is set, and clears it before writing. A failure while
    /// updating values is logged and does not block the save.
    /// </summary>
    private void LuuThanhTuu(bool ngay)
    {
        if (!daNapThanhTuu || thanhTuu == null) return;
        if (DatabaseManager.Instance == null
            || string.IsNullOrEmpty(accountUsername)) return;
        try { CapNhatGiaTriThanhTuu(); }
        catch (System.Exception ex)
        { UnityEngine.Debug.LogError(
            "[Thành Tựu] Cập nhật giá trị lỗi: " + ex.Message); }
        if (!thanhTuuBan) return;
        thanhTuuBan = false;
        thanhTuu.diem = TinhDiemThanhTuu();
        DatabaseManager.Instance.ThanhTuuGhi(accountUsername,
            UnityEngine.JsonUtility.ToJson(thanhTuu), thanhTuu.diem, ngay);
    }

    /// <summary>
    /// Ignored off the server, so clients cannot change progress through this entry point.
    /// </summary>
    public void ServerCongThanhTuu(LoaiThanhTuu loai, long so)
    {
        if (!IsServerInitialized) return;
        CongThanhTuuNoiBo(loai, so, true);
    }

    /// <summary>
    /// New entries go into both the saved list and the lookup, so they persist on the next write.
    /// </summary>
    private ThanhTuuMuc LayMucThanhTuu(LoaiThanhTuu loai)
    {
        ThanhTuuMuc m;
        if (mucThanhTuu.TryGetValue(loai, out m)) return m;
        m = new ThanhTuuMuc { id = loai.ToString() };
        thanhTuu.muc.Add(m);
        mucThanhTuu[loai] = m;
        return m;
    }

    private void CongThanhTuuNoiBo(LoaiThanhTuu loai, long so, bool baoTin)
    {
        // Zero or negative amounts, and types with no definition, are ignored.
        if (!daNapThanhTuu || thanhTuu == null || so <= 0) return;
        ThanhTuuDinhNghia dinhNghia = ThanhTuuConfig.Lay().Tim(loai);
        if (dinhNghia == null) return;
        ThanhTuuMuc m = LayMucThanhTuu(loai);
        int bacTruoc = dinhNghia.BacDat(m.dem);
        // Saturating add. With dem at long.MaxValue − 2 and so = 5, dem stays at long.MaxValue
        // instead of overflowing.
        m.dem = long.MaxValue - m.dem < so ? long.MaxValue : m.dem + so;
        int bacSau = dinhNghia.BacDat(m.dem);
        thanhTuuBan = true;
        SaveToDatabase();
        // Score is recomputed and a notice sent only when the tier rises. TenBac receives bacSau −
        // 1.
        if (bacSau > bacTruoc)
        {
            thanhTuu.diem = TinhDiemThanhTuu();
            if (baoTin && Owner != null && Owner.IsValid)
            {
                ThanhTuuConfig cv = ThanhTuuConfig.Lay();
                TargetThanhTuuDatBac(Owner, "Đạt thành tựu <b>"
                    + dinhNghia.ten + "</b> — bậc <b>"
                    + cv.TenBac(bacSau - 1)
                    + "</b>! Tới gặp Ông Lão để nhận quà.");
            }
        }
    }
}
