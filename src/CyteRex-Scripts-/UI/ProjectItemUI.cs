/*
 * Shows one town project in a list row and sends coin donations for it. Setup stores the row's
 * index, fills the labels and slider, locks the inputs once the project is completed, and wires
 * btnDonate to Gop. Gop reads the typed amount, checks it, and passes it with the stored index to
 * TownManager.Instance.DonateToProjectServerRpc. Clicks do nothing until Setup has run.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Một dòng dự án thị trấn trong bảng Trưởng Làng (MayorUIManager): tên, mô tả, tiến độ góp xu,
/// ô nhập số xu + nút Góp → TownManager.DonateToProjectServerRpc.
/// </summary>
public class ProjectItemUI : MonoBehaviour
{
    public TextMeshProUGUI txtName;
    public TextMeshProUGUI txtDescription;
    public TextMeshProUGUI txtProgress;
    public Slider progressBar;
    public TMP_InputField inputAmount;
    public Button btnDonate;

    /// <summary>
    /// Stays -1 until Setup runs, and Gop returns early while it is negative.
    /// </summary>
    private int projectIndex = -1;

    public void Setup(int index, TownProject project)
    {
        projectIndex = index;
        if (txtName != null) txtName.text = project.projectName;
        if (txtDescription != null) txtDescription.text = project.description;
        if (txtProgress != null)
            txtProgress.text = project.isCompleted
                ? "<color=#00FF88>Đã hoàn thành!</color>"
                : $"{project.currentCoins:N0} / {project.targetCoins:N0} xu";
        if (progressBar != null)
        {
            progressBar.minValue = 0;
            // Max(1, …) keeps the range non-empty when targetCoins is 0, giving a 0..1 bar. The
            // Slider clamps its value, so 1500 coins against a target of 1000 shows a full bar.
            progressBar.maxValue = Mathf.Max(1, project.targetCoins);
            progressBar.value = project.currentCoins;
        }
        if (btnDonate != null)
        {
            btnDonate.interactable = !project.isCompleted;
            // Setup can run again on the same row when the list refreshes. Clearing the listeners
            // first stops Gop from being attached twice and sending two donations per click.
            btnDonate.onClick.RemoveAllListeners();
            btnDonate.onClick.AddListener(Gop);
        }
        if (inputAmount != null) inputAmount.interactable = !project.isCompleted;
    }

    private void Gop()
    {
        if (projectIndex < 0 || TownManager.Instance == null) return;
        int soXu = 0;
        // TryParse fails on empty text, non-numbers and values outside the int range. Zero and
        // negative amounts are refused as well, and each of these cases shows a warning.
        if (inputAmount == null || !int.TryParse(inputAmount.text, out soXu) || soXu <= 0)
        {
            GameNotice.Show("Nhập số xu muốn góp!", GameNotice.Kind.Warn);
            return;
        }
        TownManager.Instance.DonateToProjectServerRpc(projectIndex, soXu);
        // The input is cleared as soon as the request is sent, without waiting for the server's
        // answer.
        if (inputAmount != null) inputAmount.text = "";
    }
}
