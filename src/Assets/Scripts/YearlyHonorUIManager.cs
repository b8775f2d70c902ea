using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// [UI][CLIENT] Bảng Vinh Danh cả năm: giữ top Xuân, Hạ, Thu, Đông và Tổng năm mà
/// <see cref="YearlyHonorManager"/> gửi về qua các TargetReceive*.
/// </summary>
public class YearlyHonorUIManager : MonoBehaviour
{
    public static YearlyHonorUIManager Instance;

    public GameObject mainPanel;
    [Tooltip("Nút tab: 0 = Mùa Xuân, 1 = Mùa Hè, 2 = Mùa Thu, 3 = Mùa Đông, 4 = Cả Năm")]
    public Button[] tabButtons;
    [Tooltip("Nhận thưởng Top 5 cả năm của năm ngoái (chỉ Tháng 1)")]
    public Button claimButton;
    private int tabDangXem;

    public List<SpringTopData> springTop = new List<SpringTopData>();
    public List<SummerTopData> summerTop = new List<SummerTopData>();
    public List<AutumnTopData> autumnTop = new List<AutumnTopData>();
    public List<WinterTopData> winterTop = new List<WinterTopData>();
    public List<YearlyTopData> yearlyTop = new List<YearlyTopData>();
    public int displayedYear;

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else if (Instance != this) Destroy(gameObject);
    }

    private void Start()
    {
        for (int i = 0; tabButtons != null && i < tabButtons.Length; i++)
        {
            int tab = i;
            if (tabButtons[i] != null) tabButtons[i].onClick.AddListener(() => ChonTab(tab));
        }
        if (claimButton != null)
            claimButton.onClick.AddListener(() => YearlyHonorManager.Instance?.RequestClaimYearlyRewardServerRpc());
    }

    /// <summary>Nút Talnetix Danh trên HUD: mở/đóng bảng; mở thì tải tab đang xem.</summary>
    public void TogglePanel()
    {
        if (mainPanel == null) return;
        mainPanel.SetActive(!mainPanel.activeSelf);
        if (mainPanel.activeSelf) ChonTab(tabDangXem);
    }

    /// <summary>Chọn tab và xin server top của tab đó.</summary>
    public void ChonTab(int tab)
    {
        tabDangXem = tab;
        YearlyHonorManager.Instance?.RequestTopDataServerRpc(tab);
    }

    /// <summary>Đóng bảng (khi qua map).</summary>
    public void HidePanel()
    {
        if (mainPanel != null) mainPanel.SetActive(false);
    }

    public void UpdateSpringUI(List<SpringTopData> list) { springTop = list ?? new List<SpringTopData>(); }
    public void UpdateSummerUI(List<SummerTopData> list) { summerTop = list ?? new List<SummerTopData>(); }
    public void UpdateAutumnUI(List<AutumnTopData> list) { autumnTop = list ?? new List<AutumnTopData>(); }
    public void UpdateWinterUI(List<WinterTopData> list) { winterTop = list ?? new List<WinterTopData>(); }

    public void UpdateYearlyUI(List<YearlyTopData> list, int year)
    {
        yearlyTop = list ?? new List<YearlyTopData>();
        displayedYear = year;
    }
}
