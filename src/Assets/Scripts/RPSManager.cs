/*
 * Drives the rock-paper-scissors panel that opens when a trap is checked. StartMinigame remembers
 * the trap and enables the three buttons. The first click sends that choice to the trap's server
 * RPC and locks the buttons. DisplayOutcomeUI shows both choices and the result, then forgets the
 * trap. The daChon flag and the currentTrap reference together allow only one choice per opening.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Bảng Oẳn tù tì (Kéo-Búa-Bao) khi kiểm tra bẫy thú.
/// - AnimalTrap mở bảng (TargetOpenRPSMinigame); người chơi chọn một trong ba, gửi lên bẫy.
/// - Server phân xử; kết quả về qua PlayerStats.TargetRPSOutcome → DisplayOutcomeUI.
/// </summary>
public class RPSManager : MonoBehaviour
{
    public static RPSManager Instance;

    [Header("UI References")]
    public GameObject rpsPanel;
    public TextMeshProUGUI txtStatus;
    public TextMeshProUGUI txtPlayerChoice;
    public TextMeshProUGUI txtMonsterChoice;
    public Button btnRock;
    public Button btnPaper;
    public Button btnScissors;
    public Button btnClose;

    private AnimalTrap currentTrap;
    private bool daChon;

    private void Awake()
    {
        // Only the first instance becomes the singleton. Later copies destroy their GameObject and
        // return before any button listeners are attached.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        if (rpsPanel != null) rpsPanel.SetActive(false);
        if (btnRock != null) btnRock.onClick.AddListener(() => Chon(RPSChoice.Rock));
        if (btnPaper != null) btnPaper.onClick.AddListener(() => Chon(RPSChoice.Paper));
        if (btnScissors != null) btnScissors.onClick.AddListener(() => Chon(RPSChoice.Scissors));
        if (btnClose != null) btnClose.onClick.AddListener(Dong);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Mở bảng cho cái bẫy vừa kiểm tra.</summary>
    public void StartMinigame(AnimalTrap trap)
    {
        currentTrap = trap;
        daChon = false;
        if (rpsPanel != null) rpsPanel.SetActive(true);
        DatChu(txtStatus, "Oẳn tù tì! Chọn Kéo, Búa hoặc Bao để bắt con thú.");
        DatChu(txtPlayerChoice, "");
        DatChu(txtMonsterChoice, "");
        BatNut(true);
    }

    private void Chon(RPSChoice chon)
    {
        // A second click, or any click after an outcome or after closing, is ignored here. In
        // those cases either daChon is already set or the trap has been cleared.
        if (daChon || currentTrap == null) return;
        daChon = true;
        BatNut(false);
        DatChu(txtPlayerChoice, TenLuaChon(chon));
        DatChu(txtStatus, "Đang chờ con thú ra tay...");
        currentTrap.SubmitRPSChoiceServerRpc(chon);
    }

    /// <summary>Kết quả server gửi về.</summary>
    public void DisplayOutcomeUI(bool isWin, RPSChoice serverChoice, RPSChoice clientChoice, string message)
    {
        // The panel is reactivated because the outcome can arrive after the player closed it. The
        // buttons stay disabled until the next StartMinigame.
        if (rpsPanel != null) rpsPanel.SetActive(true);
        BatNut(false);
        DatChu(txtPlayerChoice, TenLuaChon(clientChoice));
        DatChu(txtMonsterChoice, TenLuaChon(serverChoice));
        DatChu(txtStatus, (isWin ? "THẮNG! " : "THUA! ") + message);
        currentTrap = null;
    }

    private void Dong()
    {
        if (rpsPanel != null) rpsPanel.SetActive(false);
        // Closing does not reset daChon; only StartMinigame clears it for the next round.
        currentTrap = null;
    }

    private void BatNut(bool bat)
    {
        if (btnRock != null) btnRock.interactable = bat;
        if (btnPaper != null) btnPaper.interactable = bat;
        if (btnScissors != null) btnScissors.interactable = bat;
    }

    private static void DatChu(TextMeshProUGUI t, string s)
    {
        if (t != null) t.text = s;
    }

    /// <summary>
    /// An unrecognised choice maps to an empty string, so that side of the panel shows blank.
    /// </summary>
    private static string TenLuaChon(RPSChoice c)
    {
        switch (c)
        {
            case RPSChoice.Rock: return "Búa";
            case RPSChoice.Paper: return "Bao";
            case RPSChoice.Scissors: return "Kéo";
            default: return "";
        }
    }
}
