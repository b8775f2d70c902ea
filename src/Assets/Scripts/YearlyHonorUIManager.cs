/*
 * Drives the honor board, which has five tabs: four seasons and the whole year. Opening the panel
 * or picking a tab records the tab being viewed and asks the server for that tab's top list.
 * Replies arrive through the Update*UI methods. Each one stores its list, with null becoming
 * empty, and turns the entries into rank, name and score rows. Rows are drawn only when the
 * reply's tab is still the one being viewed. The claim button sends the yearly reward request.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// [UI][CLIENT] Bảng Vinh Danh cả năm: giữ top Xuân, Hạ, Thu, Đông và Tổng năm mà
/// <see cref="YearlyHonorManager"/> gửi về qua các TargetReceive*, vẽ top của tab đang xem thành hàng.
/// </summary>
public class YearlyHonorUIManager : MonoBehaviour
{
    public static YearlyHonorUIManager Instance;

    public GameObject mainPanel;
    [Tooltip("Nút tab: 0 = Mùa Xuân, 1 = Mùa Hè, 2 = Mùa Thu, 3 = Mùa Đông, 4 = Cả Năm")]
    public Button[] tabButtons;
    [Tooltip("Nhận thưởng Top 5 cả năm của năm ngoái (chỉ Tháng 1)")]
    public Button claimButton;
    [Tooltip("Cha của các hàng top (hạng, tên, điểm) của tab đang xem")]
    public Transform noiDung;
    private int tabDangXem;

    public List<SpringTopData> springTop = new List<SpringTopData>();
    public List<SummerTopData> summerTop = new List<SummerTopData>();
    public List<AutumnTopData> autumnTop = new List<AutumnTopData>();
    public List<WinterTopData> winterTop = new List<WinterTopData>();
    public List<YearlyTopData> yearlyTop = new List<YearlyTopData>();
    public int displayedYear;

    private void Awake()
    {
        // The first instance is kept. Any later one destroys its whole GameObject.
        if (Instance == null) Instance = this;
        else if (Instance != this) Destroy(gameObject);
    }

    private void Start()
    {
        for (int i = 0; tabButtons != null && i < tabButtons.Length; i++)
        {
            // The index is copied so that each listener captures its own tab number. Capturing i
            // directly would hand every button the loop's final value.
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
        // Reopening the panel reloads the last viewed tab. Closing it sends no request.
        if (mainPanel.activeSelf) ChonTab(tabDangXem);
    }

    /// <summary>Chọn tab và xin server top của tab đó.</summary>
    public void ChonTab(int tab)
    {
        // The tab is set before the request so that VeHang accepts the matching reply.
        tabDangXem = tab;
        YearlyHonorManager.Instance?.RequestTopDataServerRpc(tab);
    }

    /// <summary>Đóng bảng (khi qua map).</summary>
    public void HidePanel()
    {
        if (mainPanel != null) mainPanel.SetActive(false);
    }

    public void UpdateSpringUI(List<SpringTopData> list)
    {
        springTop = list ?? new List<SpringTopData>();
        // The tab numbers 0–4 passed to VeHang must match the tab button order and the ChonTab
        // argument, or rows would never be drawn.
        VeHang(0, springTop.ConvertAll(d => (d.rank, d.charName, L.F("{0:N0} điểm", d.points))));
    }

    public void UpdateSummerUI(List<SummerTopData> list)
    {
        summerTop = list ?? new List<SummerTopData>();
        VeHang(1, summerTop.ConvertAll(d => (d.rank, d.charName, L.F("{0:N0} món", d.foodCount))));
    }

    public void UpdateAutumnUI(List<AutumnTopData> list)
    {
        autumnTop = list ?? new List<AutumnTopData>();
        VeHang(2, autumnTop.ConvertAll(d => (d.rank, d.charName, L.F("{0:N0} điểm", d.points))));
    }

    public void UpdateWinterUI(List<WinterTopData> list)
    {
        winterTop = list ?? new List<WinterTopData>();
        VeHang(3, winterTop.ConvertAll(d => (d.rank, d.charName, L.F("{0:N0} điểm", d.points))));
    }

    public void UpdateYearlyUI(List<YearlyTopData> list, int year)
    {
        yearlyTop = list ?? new List<YearlyTopData>();
        displayedYear = year;
        VeHang(4, yearlyTop.ConvertAll(d => (d.rank, d.charName, L.F("{0:N0} điểm", d.totalPoints))));
    }

    /// <summary>Vẽ lại các hàng của tab đang xem: hạng, tên, điểm.</summary>
    private void VeHang(int tab, List<(int hang, string ten, string diem)> dong)
    {
        // A reply for a tab that is not being viewed still updates its list but draws nothing, so
        // a late reply cannot overwrite the current tab.
        if (tab != tabDangXem || noiDung == null) return;
        // Destroy is deferred to the end of the frame, so the old rows still sit under noiDung
        // while the new ones are added.
        foreach (Transform con in noiDung) Destroy(con.gameObject);
        for (int i = 0; i < dong.Count; i++)
        {
            // Rows are 40 px tall and spaced 44 px apart going down. The third row (i = 2), for
            // example, sits at y = -88.
            RectTransform hang = GiaoDienChung.Hop(noiDung, "Hang" + dong[i].hang, new Vector2(0f, -i * 44f), new Vector2(640f, 40f));
            GiaoDienChung.Chu(hang, "So", "#" + dong[i].hang, new Vector2(-270f, 0f), new Vector2(80f, 40f), 22f,
                TheTalnetixDanh.MauHang(dong[i].hang), TextAlignmentOptions.Center, true);
            GiaoDienChung.Chu(hang, "Ten", dong[i].ten, new Vector2(-30f, 0f), new Vector2(380f, 40f), 22f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
            GiaoDienChung.Chu(hang, "Diem", dong[i].diem, new Vector2(240f, 0f), new Vector2(160f, 40f), 22f, GiaoDienChung.TD, TextAlignmentOptions.Right, true);
        }
    }
}
