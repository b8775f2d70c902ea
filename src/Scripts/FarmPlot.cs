using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// A farm plot whose seven GiaTriODat values are the synced state. The server advances growth in
/// XetSinhTruong, and a client can show predicted values through BatTap/TatTap until the server's
/// values arrive.
/// </summary>
public class FarmPlot : MonoBehaviour
{
    public enum PlotState
    {
        Locked = 0,
        Raw = 1,
        Tilled = 2,
        Planted = 3,
        Dead = 4,
    }

    public static readonly List<FarmPlot> AllPlots = new List<FarmPlot>();

    [Header("Renderers")]
    public SpriteRenderer soilRenderer;
    public SpriteRenderer cropRenderer;

    [Header("Hình ảnh Đất")]
    public Sprite rawSoilSprite;
    public Sprite tilledSoilSprite;
    public Sprite wateredSoilSprite;
    public Sprite lockedSprite;

    [Header("Cấu hình Đất Khóa")]
    public PlotState initialPlotState = PlotState.Raw;
    public int zoneID;
    
    [Header("Cấu hình Phát Sáng")]
    [Tooltip("Màu khung ngắm khi chỉ vào ô. Vàng ấm hợp nền đất hơn xanh lạnh.")]
    public Color mauKhungChon = new Color(1f, 0.92f, 0.55f, 1f);
    public float deadDuration = 10f;
    private PlotHighlightFx khungChon;

    public readonly GiaTriODat<PlotState> currentState = new GiaTriODat<PlotState>(PlotState.Raw);
    public readonly GiaTriODat<bool> isWatered = new GiaTriODat<bool>(false);
    public readonly GiaTriODat<int> currentStage = new GiaTriODat<int>(0);
    public readonly GiaTriODat<string> cropOwnerID = new GiaTriODat<string>("");
    public readonly GiaTriODat<string> cropOwnerName = new GiaTriODat<string>("");
    public readonly GiaTriODat<string> plantedSeedName = new GiaTriODat<string>("");
    public readonly GiaTriODat<double> stageStartTime = new GiaTriODat<double>(0);

    [System.NonSerialized] public bool isRestored; // đã nạp save?
    [System.NonSerialized] public FamFarmZone famZone;
    public bool isFamPlot => famZone != null;

    // Ẩn ô đất theo board nội (tắt renderer và vùng bấm).
    private bool anTheoFam;
    private Collider2D vungBam;

    /// <summary>Đánh dấu board nội cần lưu khi ô đất thuộc board nội đổi trạng thái.</summary>
    private void MarkFamDirty()
    {
        if (famZone != null && FamFarmManager.Instance != null)
            FamFarmManager.Instance.MarkDirty(famZone.famId);
    }

    private bool daKhoiTao;
    private bool daKhoiDongServer;

    /// <summary>Đăng ký AllPlots + GiaTriODat trước bất kỳ gọi nào từ bên ngoài.</summary>
    private void Awake()
    {
        DamBaoKhoiTao();
    }

    /// <summary>
    /// This runs at most once per plot, even though Awake, KhoiDongServer, ApDungTuMang and BatTap
    /// all call it, because those can run before Awake. The flag is set first so any re-entry
    /// returns immediately.
    /// </summary>
    private void DamBaoKhoiTao()
    {
        if (daKhoiTao) return;
        daKhoiTao = true;
        famZone = GetComponentInParent<FamFarmZone>(true);
        vungBam = GetComponent<Collider2D>();
        // The initial state is set before khiDoi and OnChange are attached, so it neither flags
        // the plot for sync nor triggers a redraw.
        currentState.DatBanDau(initialPlotState);
        // One shared delegate, so a change to any synced field marks the whole plot once.
        var dirty = new System.Action(KhiGiaTriDoi);
        currentState.khiDoi = dirty;
        isWatered.khiDoi = dirty;
        currentStage.khiDoi = dirty;
        cropOwnerID.khiDoi = dirty;
        cropOwnerName.khiDoi = dirty;
        plantedSeedName.khiDoi = dirty;
        stageStartTime.khiDoi = dirty;
        currentState.OnChange += OnPlotStateChanged;
        isWatered.OnChange += OnWaterStateChanged;
        currentStage.OnChange += OnStageChanged;
        plantedSeedName.OnChange += OnSeedNameChanged;
        // The Contains check keeps AllPlots free of duplicates. OnDestroy is the only place that
        // removes the plot.
        if (!AllPlots.Contains(this)) AllPlots.Add(this);

        // Ô đất board nội trên Client bắt đầu ở trạng thái ẩn.
        if (famZone != null && !ODatMang.LaServer)
        {
            anTheoFam = true;
        }
    }

    void Start()
    {
        ODatMang.DangKy(this);
        UpdateVisuals();
    }

    void OnDestroy()
    {
        AllPlots.Remove(this);
    }

    // --- Giá trị đổi trên Server thì gắn cờ để Đồng bộ ---

    private void KhiGiaTriDoi()
    {
        // Only the server queues plots for sync. On a client, field changes just redraw.
        if (ODatMang.LaServer) ODatMang.DanhDau(this);
    }

    /// <summary>Bắt đầu logic ô đất trên Server, mỗi ô chỉ chạy một lần.</summary>
    public void KhoiDongServer()
    {
        if (daKhoiDongServer) return;
        daKhoiDongServer = true;
        DamBaoKhoiTao(); // phòng trường hợp gọi trước Awake
        // Nạp trạng thái đất/cây đã lưu. (ô đất nội board tự nạp ở FamFarmManager.)
        if (!isFamPlot && WorldSaveManager.Instance != null)
            WorldSaveManager.Instance.RestorePlotState(this);
    }

    public ItemData GetPlantedSeedData()
    {
        return ItemData.FindItem(plantedSeedName.Value);
    }

    // Cache hạt đang trồng để khỏi tra ItemData.FindItem mỗi lần.
    // Chỉ tra lại khi tên hạt đổi.
    private ItemData hatNho;
    private string tenHatDaNho;

    private ItemData HatDangTrong()
    {
        string ten = plantedSeedName.Value;
        if (ten != tenHatDaNho) { tenHatDaNho = ten; hatNho = ItemData.FindItem(ten); }
        return hatNho;
    }

    /// <summary>
    /// bayGio must be on the same clock as stageStartTime. A stage advances only while the plot is
    /// watered, and advancing clears the water, so each stage needs its own watering. Example: 4
    /// sprites give stages 0..3, where 3 is mature, so at least three waterings and 3 ×
    /// timePerStage are needed.
    /// </summary>
    public void XetSinhTruong(double bayGio)
    {
        if (currentState.Value == PlotState.Planted && isWatered.Value)
        {
            ItemData seed = HatDangTrong();
            if (seed == null || seed.growthStages == null || seed.growthStages.Length == 0) return;
            // This is the index of the last sprite, which is the mature stage.
            int cayDaTrongThanhCong = seed.growthStages.Length - 1;
            if (currentStage.Value >= cayDaTrongThanhCong) return;

            if (bayGio - stageStartTime.Value >= seed.timePerStage)
            {
                currentStage.Value++;
                MarkFamDirty();
                isWatered.Value = false;
                // The clock is restarted only when more stages remain. At the mature stage it is
                // no longer read.
                if (currentStage.Value < cayDaTrongThanhCong)
                {
                    stageStartTime.Value = bayGio;
                }
            }
        }
        else if (currentState.Value == PlotState.Dead)
        {
            // Once Dead, stageStartTime is compared against deadDuration. After that many seconds
            // the plot returns to Raw with every crop field cleared.
            if (bayGio - stageStartTime.Value >= deadDuration)
            {
                currentState.Value = PlotState.Raw;
                currentStage.Value = 0;
                isWatered.Value = false;
                plantedSeedName.Value = "";
                cropOwnerID.Value = "";
                cropOwnerName.Value = "";
                MarkFamDirty();
            }
        }
    }

    /// <summary>
    /// Returns 0 when the plot is not Planted, has no seed data, or is mature. A dry plot reports
    /// the full timePerStage because its timer is treated as paused. Example: timePerStage 60 with
    /// 45 s elapsed gives 15. An overdue stage clamps to 0 until the server ticks it.
    /// </summary>
    public float GetRemainingTime()
    {
        if (currentState.Value != PlotState.Planted) return 0f;
        ItemData seedData = GetPlantedSeedData();
        if (seedData == null || seedData.growthStages == null) return 0f;
        int cayDaTrongThanhCong = seedData.growthStages.Length - 1;
        if (currentStage.Value >= cayDaTrongThanhCong) return 0f;
        
        // Dừng tính thời gian nếu chưa tưới nước
        if (!isWatered.Value) return seedData.timePerStage; 
        
        double diff = ODatMang.BayGio() - stageStartTime.Value;
        return Mathf.Max(0f, seedData.timePerStage - (float)diff);
    }

    // --- Áp dụng trạng thái từ Server ---
    public void ApDungTuMang(PlotState st, bool tuoi, int stage, double moc, string hat, string ten, string maChu)
    {
        DamBaoKhoiTao();
        // The single | is deliberate: every field must be applied even after an earlier one
        // reports a change, and || would stop at the first true.
        bool doi = currentState.DatTuMang(st) | isWatered.DatTuMang(tuoi) | currentStage.DatTuMang(stage)
            | stageStartTime.DatTuMang(moc) | plantedSeedName.DatTuMang(hat ?? "")
            | cropOwnerName.DatTuMang(ten ?? "") | cropOwnerID.DatTuMang(maChu ?? "");
        if (doi) UpdateVisuals();
    }

    // ----- Bắt tay trên Client: vẽ ngay, khỏi đợi 1 vòng mạng -----

    /// <summary>true từ lúc bắt tay đến khi hủy.</summary>
    public bool DangTap { get; private set; }

    /// <summary>Client: vẽ ô đất ngay theo giá trị dự đoán.</summary>
    public void BatTap(PlotState st, bool tuoi, int stage, string hat, string chu)
    {
        if (ODatMang.LaServer) return;
        DamBaoKhoiTao();
        DangTap = true;
        currentState.DatDe(st);
        isWatered.DatDe(tuoi);
        currentStage.DatDe(stage);
        plantedSeedName.DatDe(hat ?? "");
        cropOwnerName.DatDe(chu ?? "");
        cropOwnerID.DatDe("");
        stageStartTime.DatDe(ODatMang.BayGio()); // Client cũng chiếu đồng hồ phát triển trước
        UpdateVisuals();
    }

    /// <summary>Client: hủy bắt tay, trả lại giá trị cũ.</summary>
    public void TatTap()
    {
        if (!DangTap) return;
        DangTap = false;
        currentState.BoDe();
        isWatered.BoDe();
        currentStage.BoDe();
        plantedSeedName.BoDe();
        cropOwnerName.BoDe();
        cropOwnerID.BoDe();
        stageStartTime.BoDe();
        UpdateVisuals();
    }

    // --- Hiển thị trực quan ---
    /// <summary>Ô đất chung: không thuộc board nội hay nhóm đất riêng.</summary>
    public bool LaDatChung => famZone == null && GetComponentInParent<LandPlotGroup>() == null;

    // ----- Ẩn/hiện theo trạng thái field (FamFarmManager gọi) -----

    public void DatAnTheoFam(bool an)
    {
        // Skips the redraw when the hidden state does not change.
        if (anTheoFam == an) return;
        anTheoFam = an;
        UpdateVisuals();
    }

    /// <summary>
    /// A hidden plot turns off the collider, both renderers and the highlight frame, and returns
    /// before any sprite is chosen.
    /// </summary>
    void UpdateVisuals()
    {
        if (ODatMang.LaServerRieng) return; // Server riêng không vẽ đất/cây
        // Ẩn cả renderer LẪN vùng bấm: Unity raycast bỏ qua renderer tắt, nên vùng bấm phải
        // tắt riêng để ô ẩn không còn nhận click.
        if (vungBam != null) vungBam.enabled = !anTheoFam;
        if (anTheoFam)
        {
            if (soilRenderer != null) soilRenderer.enabled = false;
            if (cropRenderer != null) cropRenderer.enabled = false;
            if (khungChon != null) khungChon.Tat();
            return;
        }
        // Vẽ Đất
        if (soilRenderer != null)
        {
            soilRenderer.enabled = true;
            switch (currentState.Value)
            {
                case PlotState.Locked:
                    soilRenderer.sprite = lockedSprite;
                    break;
                case PlotState.Raw:
                    soilRenderer.sprite = rawSoilSprite;
                    break;
                case PlotState.Tilled:
                // These three states share the soil sprite, which differs only by whether the plot
                // is watered.
                case PlotState.Planted:
                case PlotState.Dead:
                    soilRenderer.sprite = isWatered.Value ? wateredSoilSprite : tilledSoilSprite;
                    break;
            }
        }

        // Vẽ Cây
        if (cropRenderer != null)
        {
            if (currentState.Value == PlotState.Planted)
            {
                ItemData seedData = HatDangTrong();
                // The bounds check keeps the stage index inside growthStages.
                if (seedData != null && seedData.growthStages != null && currentStage.Value < seedData.growthStages.Length)
                {
                    cropRenderer.sprite = seedData.growthStages[currentStage.Value];
                    cropRenderer.enabled = true;
                }
                else cropRenderer.enabled = false;
            }
            else if (currentState.Value == PlotState.Dead)
            {
                // A dead plot still reads the seed to show its withered sprite, which is why
                // plantedSeedName is kept until the reset to Raw.
                ItemData seedData = HatDangTrong();
                if (seedData != null && seedData.deadCropSprite != null)
                {
                    cropRenderer.sprite = seedData.deadCropSprite;
                    cropRenderer.enabled = true;
                }
                else cropRenderer.enabled = false;
            }
            else
            {
                cropRenderer.enabled = false;
            }
        }
    }

    void OnPlotStateChanged(PlotState prev, PlotState next, bool asServer) { UpdateVisuals(); }
    void OnWaterStateChanged(bool prev, bool next, bool asServer) { UpdateVisuals(); }
    void OnStageChanged(int prev, int next, bool asServer) { UpdateVisuals(); }
    void OnSeedNameChanged(string prev, string next, bool asServer) { UpdateVisuals(); }

    public void SetHighlight(bool isHighlighted)
    {
        // Giữ nguyên màu gốc.
        if (soilRenderer != null) soilRenderer.color = Color.white;

        // A hidden plot never shows a highlight.
        if (!isHighlighted || anTheoFam)
        {
            if (khungChon != null) khungChon.Tat();
            return;
        }

        // The frame is built once. Its size comes from the soil bounds at that moment, so later
        // sprite changes do not resize it.
        if (khungChon == null)
        {
            var go = new GameObject("KhungChonO");
            go.transform.SetParent(transform, false);
            khungChon = go.AddComponent<PlotHighlightFx>();

            Vector2 kichThuoc = soilRenderer != null && soilRenderer.sprite != null
                ? (Vector2)soilRenderer.bounds.size
                : Vector2.one;
            // Cây nằm trên đất (cropRenderer) nên khung phải cao hơn cây mới không bị che.
            int thuTu = cropRenderer != null ? cropRenderer.sortingOrder + 1
                      : soilRenderer != null ? soilRenderer.sortingOrder + 2
                      : 2;
            khungChon.Dung(kichThuoc, thuTu, mauKhungChon);
        }
        khungChon.Bat();
    }
}
