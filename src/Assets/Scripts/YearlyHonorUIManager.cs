using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// [UI][CLIENT] Bảng Vinh Danh cả năm: giữ top Xuân, Hạ, Thu, Đông và Tổng năm mà
/// <see cref="YearlyHonorManager"/> gửi về qua các TargetReceive*.
/// </summary>
public class YearlyHonorUIManager : MonoBehaviour
{
    public static YearlyHonorUIManager Instance;

    public GameObject mainPanel;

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
