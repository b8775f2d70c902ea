/*
 * Turns a click on a farm plot into an action. OnMouseDown ignores clicks over UI, while
 * BamTuHuongDan skips that check, and both run XuLyBam. XuLyBam refuses locked plots, plots rented
 * by another character name, and clicks from more than 3 units away. A planting at its last growth
 * stage is harvested through a server RPC, and any other state opens the plot menu via
 * FarmUIManager.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using FishNet.Object;

[RequireComponent(typeof(FarmPlot))]
[RequireComponent(typeof(FarmInteraction))]
public class ClickablePlot : MonoBehaviour
{
    private FarmPlot myPlot;
    private FarmInteraction myInteraction;
    private LandPlotGroup myLandGroup;

    void Awake()
    {
        myPlot = GetComponent<FarmPlot>();
        myInteraction = GetComponent<FarmInteraction>();
        myLandGroup = GetComponentInParent<LandPlotGroup>();
    }

    void OnMouseDown()
    {
        // Both the custom guard and the EventSystem check must pass, so a click over either kind
        // of UI is ignored.
        if (UIClickGuard.IsPointerOverUI()) return;
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;
        XuLyBam();
    }

    /// <summary>
    /// Kích hoạt hành vi bấm ô đất từ code, không qua kiểm tra trỏ chuột trên UI.
    /// </summary>
    public void BamTuHuongDan() => XuLyBam();

    private void XuLyBam()
    {
        if (myPlot == null || myInteraction == null) return;

        if (myPlot.currentState.Value == FarmPlot.PlotState.Locked)
        {
            // A locked plot only logs a message; the text depends on whether its land group is
            // rented.
            if (myLandGroup != null && !myLandGroup.isRented.Value)
                Debug.Log("Manh dat nay chua co nguoi thue. Hay den gap NPC Quan Ly Dat!");
            else
                Debug.Log("Khu dat nay dang bi khoa.");
            return;
        }

        if (myLandGroup != null && myLandGroup.isRented.Value)
        {
            // With no local PlayerStats the name is empty, so a rented plot is refused unless
            // tenantCharname is also empty.
            string currentPlayerCharName = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
            if (myLandGroup.tenantCharname.Value != currentPlayerCharName)
            {
                string tenantNameDisplay = myLandGroup.tenantCharname.Value;
                Debug.Log($"Day la dat cua [{tenantNameDisplay}]. Ban khong the tuong tac!");
                return;
            }
        }

        // Người chơi đứng quá xa ô đất thì không cho tương tác.
        if (PlayerStats.Instance != null
            && Vector2.Distance(PlayerStats.Instance.transform.position, transform.position) > 3f)
        {
            GameNotice.Show("Bạn đứng quá xa ô đất này, hãy lại gần hơn!", GameNotice.Kind.Warn);
            return;
        }

        // Only a seed with at least one growth stage can be auto-harvested; otherwise the click
        // falls through to the menu.
        if (myPlot.currentState.Value == FarmPlot.PlotState.Planted)
        {
            ItemData seed = myPlot.GetPlantedSeedData();
            if (seed != null && seed.growthStages != null && seed.growthStages.Length > 0)
            {
                int finalStageIndex = seed.growthStages.Length - 1;
                // The last stage counts as ripe: with four stages, a currentStage of 3 or more
                // harvests at once and hides all panels.
                if (myPlot.currentStage.Value >= finalStageIndex)
                {
                    Debug.Log("<color=green>[ClickablePlot] Cây chín! Tự động gọi Rpc thu hoạch lập tức.</color>");
                    myInteraction.HarvestPlotServerRpc();
                    if (FarmUIManager.Instance != null) FarmUIManager.Instance.HideAllPanels();
                    return;
                }
            }
        }

        // Reached for unplanted and still-growing plots; without a FarmUIManager, nothing happens.
        if (FarmUIManager.Instance != null)
        {
            Debug.Log($"[ClickablePlot] Click ô đất trạng thái {myPlot.currentState.Value}. Mở Menu Hành Động.");
            FarmUIManager.Instance.SelectPlot(myPlot);
        }
    }
}
