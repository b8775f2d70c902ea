/*
 * Runs one round of the warden's grid game: StartGame clears the two index sets, scatters distinct
 * random trap cells and draws every cell face down. Each cell button, wired once in Awake, calls
 * LatO with its own index. LatO records the cell, redraws it and either reveals all traps and ends
 * as a loss, or updates progress and ends as a win once enough safe cells are open. VeO and the
 * progress text read the same trap and opened sets, so both must be reset before any cell is
 * drawn.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Game Lưới với Quản Giáo (game số 1 ở nhà tù).
/// - Lưới ô úp, trong đó giấu một số bẫy.
/// - Lật đủ số ô an toàn là thắng; lật trúng bẫy là thua; đóng bàn giữa chừng tính thua.
/// - Kết quả báo về qua PrisonWardenNPC.ClaimCardGameRewardServerRpc.
/// </summary>
public class GridGameManager : TroChoiQuanGiao, IHuongDanTheBai
{
    public static GridGameManager Instance;

    [Header("UI References")]
    public GameObject gridGamePanel;
    public Button[] cellButtons;          // các ô lưới, đọc theo hàng
    public TextMeshProUGUI txtStatus;
    public TextMeshProUGUI txtProgress;
    public Button btnCloseGame;

    [Header("Luật")]
    [Tooltip("Số bẫy giấu trong lưới.")]
    public int soBay = 5;
    [Tooltip("Lật bấy nhiêu ô an toàn là thắng.")]
    public int soOCanLat = 6;

    [Header("Hình")]
    public Sprite anhOUp;
    public Sprite anhOAnToan;
    public Sprite anhBay;

    private readonly HashSet<int> bay = new HashSet<int>();
    private readonly HashSet<int> daLat = new HashSet<int>();

    private void Awake()
    {
        // Only the first instance is kept; a later copy destroys its whole GameObject and returns
        // before wiring any buttons.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
        if (gridGamePanel != null) gridGamePanel.SetActive(false);
        for (int i = 0; cellButtons != null && i < cellButtons.Length; i++)
        {
            // Copying the index gives each lambda its own cell number; capturing i directly would
            // hand every button the loop's final value.
            int o = i;
            if (cellButtons[i] != null) cellButtons[i].onClick.AddListener(() => LatO(o));
        }
        if (btnCloseGame != null) btnCloseGame.onClick.AddListener(() => DongBan(gridGamePanel));
    }

    public void StartGame(int betAmount, PrisonWardenNPC warden)
    {
        BatDauVan(betAmount, warden);
        bay.Clear();
        daLat.Clear();
        int soO = cellButtons != null ? cellButtons.Length : 0;
        // Keeps at least one trap and at least one safe cell: with 9 cells and soBay 5 the round
        // uses 5 traps, and with 4 cells it uses 3.
        int soBayThat = Mathf.Clamp(soBay, 1, Mathf.Max(1, soO - 1));
        while (bay.Count < soBayThat && soO > 0) bay.Add(Random.Range(0, soO));
        for (int i = 0; i < soO; i++) VeO(i, false);
        if (gridGamePanel != null) gridGamePanel.SetActive(true);
        DatChu(txtStatus, "Lật ô! Tránh " + soBayThat + " cái bẫy Quản Giáo giấu trong lưới.");
        VeTienDo();
    }

    /// <summary>
    /// The win target is capped by the number of safe cells: 9 cells with 5 traps gives min(6, 4) =
    /// 4, so the target can always be reached.
    /// </summary>
    private int SoCanLat => Mathf.Min(soOCanLat, (cellButtons != null ? cellButtons.Length : 0) - bay.Count);

    private void LatO(int o)
    {
        // Clicks after the round ends, or on a cell already opened, do nothing.
        if (!isGameActive || daLat.Contains(o)) return;
        daLat.Add(o);
        bool trungBay = bay.Contains(o);
        VeO(o, true);
        if (trungBay)
        {
            GameAudioManager.Play("lose");
            // On a loss every trap is turned face up, not just the one that was clicked.
            foreach (int b in bay) VeO(b, true);
            EndGame(false, "Trúng bẫy! Bạn thua ván này.");
            return;
        }
        GameAudioManager.Play("click");
        VeTienDo();
        if (daLat.Count >= SoCanLat) EndGame(true, "Lật đủ ô an toàn — bạn THẮNG!");
    }

    private void EndGame(bool thang, string cau)
    {
        DatChu(txtStatus, cau);
        BaoKetQua(thang);
    }

    /// <summary>
    /// With mo false the cell is face down and clickable; with mo true it is disabled and shows the
    /// trap or safe sprite and mark. Invalid or missing cells are skipped.
    /// </summary>
    private void VeO(int o, bool mo)
    {
        if (cellButtons == null || o < 0 || o >= cellButtons.Length || cellButtons[o] == null) return;
        Button b = cellButtons[o];
        b.interactable = !mo;
        Image img = b.GetComponent<Image>();
        if (img != null) img.sprite = !mo ? anhOUp : bay.Contains(o) ? anhBay : anhOAnToan;
        TextMeshProUGUI chu = b.GetComponentInChildren<TextMeshProUGUI>();
        if (chu != null) chu.text = !mo ? "" : bay.Contains(o) ? "X" : "✓";
    }

    private void VeTienDo()
    {
        DatChu(txtProgress, "An toàn: " + daLat.Count + "/" + SoCanLat);
    }

    public string TieuDeHuongDan => "Game Lưới";
    /// <summary>
    /// Uses the raw soBay and soOCanLat settings, not the clamped values a round actually plays
    /// with.
    /// </summary>
    public string LuatChoi => "Lưới có " + soBay + " ô bẫy giấu kín. Lật lần lượt từng ô: lật đủ " + soOCanLat
        + " ô an toàn là thắng, lật trúng bẫy là thua. Rời bàn giữa chừng tính là thua.";
    public List<DongHuongDan> DanhSachLa() => new List<DongHuongDan>
    {
        new DongHuongDan(anhOAnToan, "Ô an toàn", "Tính một bước tới chiến thắng."),
        new DongHuongDan(anhBay, "Ô bẫy", "Lật trúng là thua ngay."),
    };
}
