/*
 * Runs the panels for the single plot the local player has selected. SelectPlot stores the plot
 * and its FarmInteraction, highlights the plot and opens both panels, and HideAllPanels undoes all
 * of that. While a plot is selected, Update rebuilds the info texts and the set of visible buttons
 * every frame from the plot's current values, and closes everything once the player is more than 3
 * units away. Each button forwards to a server RPC on the stored FarmInteraction. Planting and
 * fertilizing first push the player's client data to the server.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FarmUIManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; any later copy destroys its own GameObject, so this keeps
    /// pointing at the first one.
    /// </summary>
    public static FarmUIManager Instance;

    [Header("UI Panels")]
    public GameObject actionMenuPanel; // Bảng chứa các button tương tác (Cuốc đất, Gieo hạt, Tưới nước, Bón phân, Phá hủy)
    public GameObject cropInfoPanel;   // Bảng hiển thị thông tin cây trồng (Tên, Tên người trồng, Cấp độ, Thời gian còn lại)

    [Header("HUD Info Texts")]
    public TextMeshProUGUI txtCropName;
    public TextMeshProUGUI txtOwnerName;
    public TextMeshProUGUI txtStage;
    public TextMeshProUGUI txtRemainingTime;

    [Header("Nút bấm tương tác")]
    public Button btnTill;
    public Button btnPlant;
    public Button btnWater;
    public Button btnFertilize;
    public Button btnDestroy;

    /// <summary>
    /// Set and cleared together with targetInteraction. If the plot has no FarmInteraction
    /// component, targetInteraction stays null and every button click becomes a no-op.
    /// </summary>
    private FarmPlot targetPlot;
    private FarmInteraction targetInteraction;

    /// <summary>Ô đất đang mở panel.</summary>
    public FarmPlot DangChon => targetPlot;

    void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    void Start()
    {
        if (btnTill != null) btnTill.onClick.AddListener(OnTillClicked);
        if (btnPlant != null) btnPlant.onClick.AddListener(OnPlantClicked);
        if (btnWater != null) btnWater.onClick.AddListener(OnWaterClicked);
        if (btnFertilize != null) btnFertilize.onClick.AddListener(OnFertilizeClicked);
        if (btnDestroy != null) btnDestroy.onClick.AddListener(OnDestroyClicked);

        // Both panels start hidden whatever their state in the scene; targetPlot is still null
        // here, so no highlight call is made.
        HideAllPanels();
    }

    public void SelectPlot(FarmPlot plot)
    {
        // The previous plot is unhighlighted before it is replaced, or its frame would stay on.
        // Reselecting the same plot turns its highlight off and then straight back on.
        if (targetPlot != null) targetPlot.SetHighlight(false);

        targetPlot = plot;
        if (plot != null)
        {
            targetInteraction = plot.GetComponent<FarmInteraction>();
            plot.SetHighlight(true);
            if (actionMenuPanel != null) actionMenuPanel.SetActive(true);
            if (cropInfoPanel != null) cropInfoPanel.SetActive(true);
            UpdateUI();
        }
        else
        {
            // Passing null is the same as closing: highlight, references and panels are all
            // cleared.
            HideAllPanels();
        }
    }

    public void HideAllPanels()
    {
        // This must run before targetPlot is nulled on the next line, otherwise the highlight
        // could never be turned off.
        if (targetPlot != null) targetPlot.SetHighlight(false);
        targetPlot = null;
        targetInteraction = null;
        if (actionMenuPanel != null) actionMenuPanel.SetActive(false);
        if (cropInfoPanel != null) cropInfoPanel.SetActive(false);
    }

    void Update()
    {
        if (targetPlot != null)
        {
            // Because this runs every frame, the countdown text ticks down live without any event
            // from the plot.
            UpdateUI();

            // Tự động đóng bảng điều khiển khi người chơi di chuyển ra xa ô đất
            if (PlayerStats.Instance != null)
            {
                float distance = Vector2.Distance(PlayerStats.Instance.transform.position, targetPlot.transform.position);
                // For example, a player at (0, 0) and a plot at (2.5, 2) are about 3.2 units
                // apart, so the panels close. The check uses positions only, so a plot that moves
                // away closes the panels too.
                if (distance > 3.0f)
                {
                    HideAllPanels();
                    Debug.Log("<color=yellow>[UI Farm] Đi quá xa (3m), tự động đóng bảng điều khiển.</color>");
                }
            }
        }
    }

    void UpdateUI()
    {
        if (targetPlot == null) return;

        // Texts are only written while the info panel is active. Locked has no case, so a locked
        // plot keeps whatever texts were shown last.
        if (cropInfoPanel != null && cropInfoPanel.activeSelf)
        {
            switch (targetPlot.currentState.Value)
            {
                case FarmPlot.PlotState.Raw:
                    if (txtCropName != null) txtCropName.text = "Trạng thái: Đất hoang";
                    if (txtOwnerName != null) txtOwnerName.text = "Người sở hữu: Không có";
                    if (txtStage != null) txtStage.text = "Cấp độ lớn: --/--";
                    if (txtRemainingTime != null) txtRemainingTime.text = "Hành động: Cần cuốc đất";
                    break;
                case FarmPlot.PlotState.Tilled:
                    if (txtCropName != null) txtCropName.text = "Trạng thái: Đất đã tơi";
                    if (txtOwnerName != null) txtOwnerName.text = "Người sở hữu: Không có";
                    if (txtStage != null) txtStage.text = "Cấp độ lớn: 0/0";
                    if (txtRemainingTime != null) txtRemainingTime.text = "Hành động: Sẵn sàng gieo hạt";
                    break;
                case FarmPlot.PlotState.Planted:
                    // If the seed name does not resolve to an item, all four texts keep their
                    // previous values.
                    ItemData seedData = targetPlot.GetPlantedSeedData();
                    if (seedData != null)
                    {
                        if (txtCropName != null) txtCropName.text = "Cây trồng: " + seedData.itemName;
                        if (txtOwnerName != null) txtOwnerName.text = "Người trồng: " + targetPlot.cropOwnerName.Value;

                        // The last growth sprite is the mature stage, so a seed with 4 sprites
                        // shows stages 0/3 through 3/3.
                        int maxStage = seedData.growthStages.Length - 1;
                        if (txtStage != null) txtStage.text = $"Cấp độ lớn: {targetPlot.currentStage.Value}/{maxStage}";

                        // When the soil is dry, GetRemainingTime returns the full time per stage,
                        // which keeps this above zero and leads to the dry-soil message. It
                        // returns 0 once the final stage is reached, which leads to the harvest
                        // message.
                        float remaining = targetPlot.GetRemainingTime();
                        if (remaining > 0)
                        {
                            if (targetPlot.isWatered.Value)
                            {
                                // Worked example: 3725.4 seconds gives h = 1, m = (125.4 / 60)
                                // floored = 2, s = 5, shown as 01:02:05.
                                int h = Mathf.FloorToInt(remaining / 3600f);
                                int m = Mathf.FloorToInt((remaining % 3600f) / 60f);
                                int s = Mathf.FloorToInt(remaining % 60f);
                                if (txtRemainingTime != null) txtRemainingTime.text = $"Lớn sau: {h:D2}:{m:D2}:{s:D2}";
                            }
                            else
                            {
                                if (txtRemainingTime != null) txtRemainingTime.text = "<color=#FF8080>Đất khô! Cần tưới nước để lớn</color>";
                            }
                        }
                        else
                        {
                            if (txtRemainingTime != null) txtRemainingTime.text = "<color=#7CFF9A>Đã trưởng thành! Có thể thu hoạch</color>";
                        }
                    }
                    break;
                case FarmPlot.PlotState.Dead:
                    if (txtCropName != null) txtCropName.text = "Trạng thái: Cây héo tàn";
                    if (txtOwnerName != null) txtOwnerName.text = "Người sở hữu: Không có";
                    if (txtStage != null) txtStage.text = "Cấp độ lớn: Tàn";
                    if (txtRemainingTime != null) txtRemainingTime.text = "Hành động: Cần xới cỏ làm lại đất";
                    break;
            }
        }

        if (actionMenuPanel != null && actionMenuPanel.activeSelf)
        {
            // Each button is visible only in the states where its action applies. The visibility
            // is recomputed every frame, so a button disappears as soon as a server update changes
            // the state.
            if (btnTill != null) btnTill.gameObject.SetActive(targetPlot.currentState.Value == FarmPlot.PlotState.Raw);
            if (btnPlant != null) btnPlant.gameObject.SetActive(targetPlot.currentState.Value == FarmPlot.PlotState.Tilled);
            if (btnWater != null)
            {
                ItemData seedData = targetPlot.GetPlantedSeedData();
                // Watering needs a planted crop that is dry and not yet at its last stage, which
                // is the same limit where plot growth stops.
                bool canWater = targetPlot.currentState.Value == FarmPlot.PlotState.Planted &&
                                !targetPlot.isWatered.Value &&
                                seedData != null &&
                                targetPlot.currentStage.Value < seedData.growthStages.Length - 1;
                btnWater.gameObject.SetActive(canWater);
            }
            if (btnFertilize != null)
            {
                ItemData seedData = targetPlot.GetPlantedSeedData();
                // Fertilizing uses the same stage limit as watering but ignores whether the soil
                // is watered.
                bool canFertilize = targetPlot.currentState.Value == FarmPlot.PlotState.Planted &&
                                    seedData != null &&
                                    targetPlot.currentStage.Value < seedData.growthStages.Length - 1;
                btnFertilize.gameObject.SetActive(canFertilize);
            }
            // Destroy is offered for both living and dead crops, but not for raw or tilled soil.
            if (btnDestroy != null) btnDestroy.gameObject.SetActive(targetPlot.currentState.Value == FarmPlot.PlotState.Planted || targetPlot.currentState.Value == FarmPlot.PlotState.Dead);
        }
    }

    private void OnTillClicked()
    {
        // The click only sends the request to the server. The panel changes only after the plot's
        // synced state changes and the next frame's UpdateUI runs.
        if (targetInteraction != null) targetInteraction.TillPlotServerRpc();
    }

    private void OnPlantClicked()
    {
        if (targetInteraction != null)
        {
            // Lấy hạt giống đang chọn trên slot thanh hotbar hoặc balo
            if (InventoryManager.Instance != null && InventoryManager.Instance.SelectedSlot != null)
            {
                InventorySlot slot = InventoryManager.Instance.SelectedSlot;
                // Only an item of type Seed can be planted. Anything else in the selected slot
                // shows a warning and sends nothing.
                if (slot.currentItem != null && slot.currentItem.type == ItemData.ItemType.Seed)
                {
                    // Only the item's name goes into the request; the slot itself is not passed.
                    string seedToPlant = slot.currentItem.itemName;
                    
                    // Đồng bộ dữ liệu nhân vật lên Server trước khi gieo
                    if (PlayerStats.Instance != null)
                        PlayerStats.Instance.SyncClientDataToServer();

                    targetInteraction.PlantPlotServerRpc(seedToPlant);
                }
                else
                {
                    GameNotice.Show("Vật phẩm đang chọn không phải Hạt giống. Hãy chọn một gói hạt trong Balo!", GameNotice.Kind.Warn);
                }
            }
            else
            {
                GameNotice.Show("Hãy mở Balo và bấm chọn một loại Hạt giống trước khi gieo trồng!", GameNotice.Kind.Warn);
            }
        }
    }

    private void OnWaterClicked()
    {
        if (targetInteraction != null) targetInteraction.WaterPlotServerRpc();
    }

    private void OnFertilizeClicked()
    {
        if (targetInteraction != null)
        {
            // The client data is synced first here as well, so the server sees the player's
            // current data before the fertilize request arrives.
            if (PlayerStats.Instance != null)
                PlayerStats.Instance.SyncClientDataToServer();
            targetInteraction.FertilizePlotServerRpc();
        }
    }

    private void OnDestroyClicked()
    {
        if (targetInteraction != null) targetInteraction.DestroyPlotServerRpc();
    }
}
