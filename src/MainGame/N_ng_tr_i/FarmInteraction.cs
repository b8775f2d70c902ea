using FishNet.Connection;
using FishNet.Object;
using FishNet.Managing;
using UnityEngine;

/// <summary>
/// Tương tác với một ô đất nông trại. Client gửi lệnh (cuốc, gieo, tưới, bón, phá, thu) qua
/// PlayerStats; server kiểm tra quyền (lãnh địa thuê hoặc zone fam), thể lực, vật phẩm rồi thực hiện.
/// Hái trộm trên đất riêng của người khác bị phạt tội ác và phải chia lại một phần cho người gieo.
/// </summary>
[RequireComponent(typeof(FarmPlot))]
public class FarmInteraction : MonoBehaviour
{
    /// <summary>
    /// These byte values are sent through CmdODat, so changing them breaks the mapping between
    /// client and server.
    /// </summary>
    public enum HanhDong : byte
    {
        Cuoc = 1,
        Gieo = 2,
        Tuoi = 3,
        BonPhan = 4,
        Pha   = 5,
        Thu  = 6
    }
    
    private FarmPlot plot;
    private LandPlotGroup landGroup; // Lãnh địa nông trại (nếu có)
    private FamFarmZone famZone;     // Zone nông trại của fam (nếu có)

    // Bón phân: dùng item Phân Bón, không có thì trả kim cương
    private const string TEN_PHAN_BON = "Phân Bón";
    private const int KIM_CUONG_BON_PHAN = 5;

    // Tội ác người chơi nhận thêm khi phá hoặc hái trộm cây của người khác
    private const int TOI_AC_PHA_CAY = 1;

    // Hái trộm trên đất RIÊNG của người khác (ngoài zone fam): chia lại 1 nửa (làm tròn lên)
    // sản lượng cho người gieo.
    private const float TI_LE_CHIA_NGUOI_GIEO = 0.5f;
    
    private void Awake()
    {
        plot = GetComponent<FarmPlot>();
        // Inactive land groups are skipped, but inactive fam zones are found, so a plot under a
        // disabled fam zone still follows fam rules.
        landGroup = GetComponentInParent<LandPlotGroup>(); // Không tính lãnh địa đang inactive
        famZone = GetComponentInParent<FamFarmZone>(true);
    }
    
    /// <summary>
    /// Kiểm tra quyền trên lãnh địa nông trại (server-side).
    /// True nếu không thuộc lãnh địa (FARM thường), hoặc đã thuê, hoặc là chủ lãnh địa.
    /// </summary>
    private bool HasLandPermission(PlayerStats stats)
    {
        // Zone của fam: FamFarmManager quyết định
        if (famZone != null)
        {
            if (FamFarmManager.Instance == null)
                return false;
            return FamFarmManager.Instance.ServerCanUseZone(famZone, stats);
        }

        if (landGroup == null)
            return true; // Nông trại thường, không thuộc lãnh địa
        
        // Unrented land is denied to everyone, owner included.
        if (!landGroup.isRented.Value)
            return false; // Vườn chưa thuê thì không trồng được
        
        return landGroup.IsOwner(stats.accountUsername);
    }

    private void SaveAfterChange()
    {
        // Fam zones are only marked dirty for their manager; other plots trigger a full world
        // save.
        if (famZone != null)
        {
            if (FamFarmManager.Instance != null)
                FamFarmManager.Instance.MarkDirty(famZone.famId);
        }
        else if (WorldSaveManager.Instance != null)
        {
            WorldSaveManager.Instance.SaveWorldState();
        }
    }

        // === HÀM CLIENT GỬI YÊU CẦU ===
    
    public void TillPlotServerRpc() { GuiLenh(HanhDong.Cuoc, ""); }
    
    public void PlantPlotServerRpc(string seedName)
    {
        GuiLenh(HanhDong.Gieo, seedName);
    }

    public void WaterPlotServerRpc() { GuiLenh(HanhDong.Tuoi, ""); }

    public void FertilizePlotServerRpc()
    {
        GuiLenh(HanhDong.BonPhan, "");
    }

    public void DestroyPlotServerRpc() { GuiLenh(HanhDong.Pha, ""); }

    public void HarvestPlotServerRpc() { GuiLenh(HanhDong.Thu, ""); }

    // === CỔNG CHUNG: ô tập (hướng dẫn) do HuongDanUI xử lý, còn lại gửi lệnh lên server.
    private void GuiLenh(HanhDong hd, string thamSo)
    {
        // Tutorial plots are handled locally and never reach the server.
        if (plot.DangTap)
        {
            HuongDanUI.KhiLenhOTap(plot, hd, thamSo);
            return;
        }

        PlayerStats stats = PlayerStats.Instance;
        if (stats == null || !stats.IsSpawned)
            return;

        // Plots that cannot be mapped to a map and slot index are dropped silently.
        if (!ODatMang.LayMa(plot, out string map, out int o))
            return;

        // Null becomes an empty string before it is sent over the network.
        stats.CmdODat(map, o, (byte)hd, thamSo ?? "");
    }

    // Thực thi (SERVER)
    public void ServerThucHien(HanhDong hd, PlayerStats stats, string thamSo)
    {
        if (stats == null)
            return;

        NetworkConnection conn = stats.Owner;

        // Unknown action bytes match no case and are ignored.
        switch (hd)
        {
            case HanhDong.Cuoc: SvCuoc(stats, conn); break;
            case HanhDong.Gieo: SvGieo(stats, conn, thamSo); break;
            case HanhDong.Tuoi: SvTuoi(stats, conn); break;
            case HanhDong.BonPhan: SvBonPhan(stats, conn); break;
            case HanhDong.Pha: SvPha(stats, conn); break;
            case HanhDong.Thu: SvThu(stats, conn); break;
        }
    }

    private void SvCuoc(PlayerStats stats, NetworkConnection conn)
    {
        // Locked plots return before the permission check, so they log no warning.
        if (plot.currentState.Value == FarmPlot.PlotState.Locked)
            return;
        if (!HasLandPermission(stats))
        {
            Debug.LogWarning($"[FarmInteraction] " + stats.playerName.Value + " khong co quyen tren manh dat nay!");
            return;
        }

        if (plot.currentState.Value != FarmPlot.PlotState.Raw)
            return; // Chỉ cày đất hoang được
            
        float plotCost = DaKham.ChiPhiMau(stats, 10f);
        // Health equal to the cost is allowed, which can bring health to 0.
        if (stats.CurrentHealth < plotCost)
            return; // Quá mệt, không thể cày đất

        stats.TakeDamage(plotCost);
        stats.AddXP(15f);
        plot.currentState.Value = FarmPlot.PlotState.Tilled;
        plot.isWatered.Value = false;
        ODatMang.HieuUng(plot, ODatMang.LoaiHieuUng.Cuoc, "");

        SaveAfterChange();
    }

    private void SvGieo(PlayerStats stats, NetworkConnection conn, string seedName)
    {
        if (string.IsNullOrEmpty(seedName))
            return;

        if (!HasLandPermission(stats))
        {
            Debug.LogWarning($"[FarmInteraction] " + stats.playerName.Value + " khong co quyen tren manh dat nay!");
            return;
        }

        if (plot.currentState.Value != FarmPlot.PlotState.Tilled)
            return; // Chỉ gieo được đất đã cày
            
        float seedCost = DaKham.ChiPhiMau(stats, 5f);
        if (stats.CurrentHealth < seedCost)
            return; // Quá mệt, không thể gieo trồng

        // The seed is consumed before health is taken, so a missing seed costs no health.
        if (!stats.ServerTryConsumeItem(seedName, 1))
        {
            stats.TargetNotifyClient(conn, "Bạn không có hạt giống này!");
            return;
        }

        stats.TakeDamage(seedCost);
        stats.AddXP(20f);
        plot.plantedSeedName.Value = seedName;
        plot.currentState.Value = FarmPlot.PlotState.Planted;
        plot.currentStage.Value = 0;
        plot.isWatered.Value = false;
        plot.stageStartTime.Value = ODatMang.BayGio();
        
        // Set Farm Ownership
        plot.cropOwnerID.Value = conn.ClientId.ToString();
        plot.cropOwnerName.Value = stats.playerName.Value;

        // The server inventory was already reduced; this mirrors the change to the client
        // backpack.
        stats.TargetRemoveItemFromBackpack(conn, seedName, 1);
        ODatMang.HieuUng(plot, ODatMang.LoaiHieuUng.Gieo, seedName);
        
        ThanhTuu.Cong(stats, LoaiThanhTuu.GieoHat, 1);
        
        SaveAfterChange();
    }

    private void SvTuoi(PlayerStats stats, NetworkConnection conn)
    {
        if (!HasLandPermission(stats))
        {
            Debug.LogWarning($"[FarmInteraction] " + stats.playerName.Value + " khong co quyen tuoi nuoc manh dat nay!");
            return;
        }

        if (plot.isWatered.Value)
            return;

        if (plot.currentState.Value == FarmPlot.PlotState.Raw)
            return; // Đất hoang không cần tưới

        if (plot.currentState.Value == FarmPlot.PlotState.Dead)
            return; // Rẫy chết không cần tưới
            
        // Nếu cây đã chín, không tưới nữa
        ItemData plant = plot.GetPlantedSeedData();
        // If the seed data is missing, watering still goes ahead, as it does on tilled plots with
        // no seed. A stage at the last index means the crop is ripe.
        if (plant != null && plot.currentStage.Value >= plant.growthStages.Length - 1)
            return;
            
        float waterCost = DaKham.ChiPhiMau(stats, 3f);
        if (stats.CurrentHealth < waterCost)
            return; // Quá mệt, không thể tưới nước

        stats.TakeDamage(waterCost);
        stats.AddXP(10f);
        plot.isWatered.Value = true;
        // Watering restarts the stage timer.
        plot.stageStartTime.Value = ODatMang.BayGio();
        ODatMang.HieuUng(plot, ODatMang.LoaiHieuUng.Tuoi, "");
        
        SaveAfterChange();
    }

    private void SvBonPhan(PlayerStats stats, NetworkConnection conn)
    {
        if (!HasLandPermission(stats))
        {
            Debug.LogWarning($"[FarmInteraction] " + stats.playerName.Value + " khong co quyen bon phan manh dat nay!");
            return;
        }

        if (plot.currentState.Value != FarmPlot.PlotState.Planted)
            return; // Chỉ bón cho cây đang trồng

        ItemData plant = plot.GetPlantedSeedData();
        if (plant == null)
            return;

        int maxStage = plant.growthStages.Length - 1;
        // This guarantees the increment below never goes past the last stage.
        if (plot.currentStage.Value >= maxStage)
            return; // Cây đã chín

        // Ưu tiên dùng Phân Bón, không có thì trả kim cương
        if (stats.ServerTryConsumeItem(TEN_PHAN_BON, 1))
        {
            stats.TargetRemoveItemFromBackpack(conn, TEN_PHAN_BON, 1);
            stats.TargetNotifyClient(conn, "Đã dùng 1 Phân Bón, cây lớn thêm một giai đoạn!");
        }
        else if (stats.diamonds.Value >= KIM_CUONG_BON_PHAN)
        {
            stats.SpendDiamonds(KIM_CUONG_BON_PHAN);
            stats.TargetNotifyClient(conn, $"Không có {TEN_PHAN_BON}, đã dùng {KIM_CUONG_BON_PHAN} kim cương để bón.");
        }
        else
        {
            stats.TargetNotifyClient(conn, $"Bạn không có {TEN_PHAN_BON} và không đủ {KIM_CUONG_BON_PHAN} kim cương để bón!");
            return;
        }

        plot.currentStage.Value++;
        plot.stageStartTime.Value = ODatMang.BayGio();
        // Each fertilized stage needs watering again.
        plot.isWatered.Value = false;
        ODatMang.HieuUng(plot, ODatMang.LoaiHieuUng.BonPhan, "");

        SaveAfterChange();
    }

    private void SvPha(PlayerStats stats, NetworkConnection conn)
    {
        if (!HasLandPermission(stats))
        {
            Debug.LogWarning($"[FarmInteraction] " + stats.playerName.Value + " khong co quyen pha bo cay tren manh dat nay!");
            return;
        }

        if (plot.currentState.Value != FarmPlot.PlotState.Planted && plot.currentState.Value != FarmPlot.PlotState.Dead)
            return; // Không có cây để phá

        // Dỡ cây / dỡ rẫy chết: tốn 2 kim cương
        if (stats.diamonds.Value < 2)
            return; // Không đủ kim cương để phá

        // The fee is charged whether or not a crime is added.
        stats.SpendDiamonds(2);

        // Phạt tội ác khi nhổ cây của người khác
        string ownerName = plot.cropOwnerName.Value;

        // Đất fam: không phạt tội ác.
        // Đất ngoài zone fam: phá cây của người khác = +1 tội ác.
        if (famZone == null &&
            !string.IsNullOrEmpty(ownerName) && ownerName != stats.playerName.Value)
        {
            CrimeSystem crimeSystem = stats.GetComponent<CrimeSystem>();
            if (crimeSystem != null)
            {
                crimeSystem.ServerAddCrime(TOI_AC_PHA_CAY, true);
                Debug.Log($"[FarmInteraction] " + stats.playerName.Value + " phá cây của " + ownerName + "!");
            }
        }

        // The plot goes back to Raw and must be tilled again.
        plot.currentState.Value = FarmPlot.PlotState.Raw;
        plot.currentStage.Value = 0;
        plot.isWatered.Value = false;
        plot.plantedSeedName.Value = "";
        
        plot.cropOwnerID.Value = "";
        plot.cropOwnerName.Value = "";
        
        ODatMang.HieuUng(plot, ODatMang.LoaiHieuUng.Pha, "");
        SaveAfterChange();
    }

    private void SvThu(PlayerStats stats, NetworkConnection conn)
    {
        // Đất fam: không có quyền thì báo là nông trại của fam khác.
        bool permitted = HasLandPermission(stats);
        // Only fam-zone denials get a message; other denials return silently further down.
        if (famZone != null && !permitted)
        {
            stats.TargetNotifyClient(conn, "Đây là nông trại của fam khác!");
            return;
        }
        // Đất RIÊNG của người khác: lãnh địa chưa được thuê thì không thu
        if (!permitted && landGroup != null && !landGroup.isRented.Value)
            return;

        if (plot.currentState.Value != FarmPlot.PlotState.Planted)
            return; // Chỉ thu khi đang trồng

        // Lấy dữ liệu hạt giống đã trồng
        ItemData plant = plot.GetPlantedSeedData();
        // A crop with no harvest item cannot be harvested and stays Planted.
        if (plant == null || plant.harvestItem == null)
            return;

        int maxStage = plant.growthStages.Length - 1;
        if (plot.currentStage.Value < maxStage)
            return; // Chưa chín

        // Read the cultivator before it is cleared below. The compensation and the notice both use
        // this copy.
        string cultivatorName = plot.cropOwnerName.Value;
        bool hasCultivator = !string.IsNullOrEmpty(cultivatorName);
        // When no cultivator name was stored, ownership falls back to comparing the stored client
        // ID with this connection's ID.
        bool isOwner = hasCultivator
            ? cultivatorName == stats.playerName.Value
            : (!string.IsNullOrEmpty(plot.cropOwnerID.Value) &&
               plot.cropOwnerID.Value == conn.ClientId.ToString());
        bool cultivatorKnown = hasCultivator || !string.IsNullOrEmpty(plot.cropOwnerID.Value);
        // Theft is never counted inside a fam zone. It also needs a known cultivator, so a crop
        // with no stored owner can be harvested freely.
        bool isZoneTheft = famZone == null && cultivatorKnown && !isOwner; // đất riêng có rẫy → bị hái trộm

        // Trộm trên đất riêng của người khác: tội ác + báo lính canh
        if (isZoneTheft)
        {
            CrimeSystem thief = stats.GetComponent<CrimeSystem>();
            if (thief != null)
            {
                thief.ServerAddCrime(TOI_AC_PHA_CAY, true);
                Debug.Log($"[FarmInteraction] {stats.playerName.Value} hái trộm nông trại!");
            }
            DaKham.CanhGacBaoTrom(stats, cultivatorName, null, "nông sản");
        }
        
        // Sản lượng cơ bản
        int baseYield = UnityEngine.Random.Range(plant.minYield, plant.maxYield + 1);
        
        // Bonus cho chủ vườn
        if (isOwner)
            baseYield += plant.ownerBonusYield;
        
        // Kỹ năng LuckyHarvest
        SkillManager skills = stats.GetComponent<SkillManager>();
        if (skills != null)
        {
            SkillManager.Skill luckyVal = skills.GetSkill("LuckyHarvest");
            // The skill effect is used as a probability. The owner bonus is added before doubling
            // and the stone bonus after. Example: roll 3, +1 owner, doubled to 8, +2 stone = 10.
            if (luckyVal != null && UnityEngine.Random.value <= luckyVal.GetTotalEffect())
            {
                baseYield *= 2; // May mắn: gấp đôi sản lượng!
            }
        }
        
        // Đá Mùa Màng cộng thêm sản lượng
        baseYield += DaKham.ThemThuHoach(stats, DaDacBiet.MuaMang);
        
        // Sau thu hoạch ô chuyển sang Dead, bắt đầu tính giờ lại
        plot.currentState.Value = FarmPlot.PlotState.Dead;
        plot.cropOwnerID.Value = "";
        plot.cropOwnerName.Value = "";
        plot.stageStartTime.Value = ODatMang.BayGio();
        
        // In a fam zone the whole yield goes to FamFarmManager, not to the harvester's inventory.
        if (famZone != null)
        {
            if (FamFarmManager.Instance != null)
                FamFarmManager.Instance.ServerOnCropHarvested(famZone, plant.harvestItem, baseYield, stats);
        }
        else
        {
            // Đất riêng: cây bị trộm thì chia lại 1 nửa (làm tròn lên) cho người gieo.
            // Phần còn lại cho người hái như thường lệ.
            int compensation = 0;
            // Compensation is sent by name, so it needs a cultivator name. A crop known only by
            // client ID still counts as theft but pays no share.
            if (isZoneTheft && hasCultivator && baseYield > 0)
                compensation = Mathf.Clamp(Mathf.CeilToInt(baseYield * TI_LE_CHIA_NGUOI_GIEO), 1, baseYield);
            int ownerQty = baseYield - compensation; // cho người hái
            // The value returned by ServerAddItem is treated as the amount that fit. The rest goes
            // by mail below. ServerAddItem is skipped when the harvester's share is 0.
            int ownerLeft = ownerQty > 0 ? stats.ServerAddItem(plant.harvestItem, ownerQty) : 0;
            if (ownerLeft > 0)
                stats.TargetAddItemToBackpack(conn, plant.harvestItem, ownerLeft);
            int harvestOverflow = ownerQty - ownerLeft;
            if (harvestOverflow > 0)
            {
                PlayerMailbox harvestMb = stats.GetComponent<PlayerMailbox>();
                if (harvestMb != null)
                    harvestMb.SendMail("Nông sản thu hoạch", "Ba lô đầy nên nông sản được gửi qua thư.",
                        0, 0, plant.harvestItem.itemName, harvestOverflow);
            }
            
            if (compensation > 0)
            {
                ChiaChoNguoiGieo(cultivatorName, plant.harvestItem, compensation, stats.playerName.Value);
                stats.TargetNotifyClient(conn,
                    $"Hái trộm ruộng của {cultivatorName}! +1 tội ác và phải chia lại {compensation} {plant.harvestItem.itemName} cho chủ" +
                    (ownerQty > 0 ? $", bạn còn {ownerLeft}." : "."));
            }
        }

        ODatMang.HieuUng(plot, ODatMang.LoaiHieuUng.Thu, plant.harvestItem.itemName);

        ThanhTuu.Cong(stats, LoaiThanhTuu.ThuHoachCay, 1);

        // Example: 4 stages at 60 per stage gives 60 * 3 = 180. A single-stage plant still counts
        // one timePerStage.
        stats.SkRoiKhiThuHoach(plant.timePerStage * Mathf.Max(1, plant.growthStages.Length - 1));
        stats.GtRoiKhiThuHoach(plant.timePerStage * Mathf.Max(1, plant.growthStages.Length - 1));

        stats.CkRoiKhiThuHoach();

        SaveAfterChange();
    }

    /// <summary>
    /// Trả phần "chia lại" cho người trồng rẫy bị hái trộm (server-side): vào PlayerStats nếu
    /// đang có trên server, ba lô đầy thì gửi thư đính vật phẩm; không tìm thấy → gửi thư offline.
    /// </summary>
    private static void ChiaChoNguoiGieo(string tenNguoiGieo, ItemData item, int soLuong, string tenKeTrom)
    {
        if (item == null || soLuong <= 0 || string.IsNullOrEmpty(tenNguoiGieo))
            return;

        string logMsg = $"{tenKeTrom} đã hái trộm ruộng của bạn và bị phạt tội ác. " +
                        $"Theo luật làng, phần chia lại cho bạn: {soLuong} {item.itemName}.";

        PlayerStats planter = DaKham.TimNguoiChoi(tenNguoiGieo, null);
        if (planter != null && planter.IsServerInitialized)
        {
            // An empty serverInventoryJson counts as nothing delivered, so the whole share goes by
            // mail.
            int delivered = string.IsNullOrEmpty(planter.serverInventoryJson)
                ? 0
                : planter.ServerAddItem(item, soLuong);
            // The server-side add stands even without a valid connection; only the client mirror
            // and notice are skipped.
            bool online = planter.Owner != null && planter.Owner.IsValid;
            if (delivered > 0 && online)
            {
                planter.TargetAddItemToBackpack(planter.Owner, item, delivered);
                planter.TargetNotifyClient(planter.Owner,
                    $"{tenKeTrom} hái trộm ruộng của bạn! Bạn được chia lại {delivered} {item.itemName}.");
            }

            int overflow = soLuong - delivered;
            if (overflow > 0)
            {
                PlayerMailbox mb = planter.GetComponent<PlayerMailbox>();
                if (mb != null)
                    mb.SendMail("Nông sản bị hái trộm", logMsg + " (Ba lô đầy nên gửi qua thư.)",
                        0, 0, item.itemName, overflow);
            }
            // Returning here keeps a player found on the server from also getting the offline
            // mail.
            return;
        }

        // Người trồng offline: gửi thư (đính vật phẩm) — đăng nhập lại sẽ nhận.
        if (DatabaseManager.Instance != null)
            DatabaseManager.Instance.GuiThuVatPhamOffline(tenNguoiGieo, "Nông sản bị hái trộm", logMsg,
                                                           item.itemName, soLuong, 0, 0);
    }

    /// <summary>
    /// Hiệu ứng hình ảnh + âm thanh cục bộ cho các thao tác trên ô đất.
    /// </summary>
    public static void ChoiHieuUng(FarmPlot p, ODatMang.LoaiHieuUng loai, string chu)
    {
        if (p == null) return;
        Vector3 pos = p.transform.position;
        GameObject src = p.gameObject;
        VisualEffectManager vfx = VisualEffectManager.Instance;

        switch (loai)
        {
            case ODatMang.LoaiHieuUng.Gieo:
                GameAudioManager.PlayAt("plant", pos, src, 8f);
                if (vfx != null) vfx.PlaySeedEffect(pos, chu);
                break;
            case ODatMang.LoaiHieuUng.Thu:
                GameAudioManager.PlayAt("harvest", pos, src, 8f);
                if (vfx != null) vfx.PlayHarvestEffect(pos, chu);
                break;
            default:
                // Watering also plays an extra effect on the plot.
                if (loai == ODatMang.LoaiHieuUng.Tuoi) HieuUngNongTrai.Tuoi(p);
                string toolSfx = loai == ODatMang.LoaiHieuUng.Pha ? "Shovel"
                               : loai == ODatMang.LoaiHieuUng.BonPhan ? "Fertilizer"
                               : loai == ODatMang.LoaiHieuUng.Tuoi ? "WateringCan"
                               : "Hoe";
                // Fertilizing reuses the "plant" sound; tilling falls through to "Hoe" and "till".
                GameAudioManager.PlayAt(toolSfx == "WateringCan" ? "water"
                                      : toolSfx == "Fertilizer" ? "plant"
                                      : "till", pos, src, 8f);
                if (vfx != null) vfx.PlayToolEffect(pos, toolSfx);
                break;
        }
    }
}
