/*
 * Runs a turn-based card duel between the player and the warden NPC over shared state: the market
 * list `cho`, the hand list `tay`, the current `phase`, and gold, curse and shield values for each
 * side. `StartGame` resets that state and fills the market, then `VongMoi` begins each round.
 * Button clicks enter through `DanhLa`, skip and `ChonHang`, and each one is ignored unless the
 * game is active and the phase matches. `ChonHang` resolves the player's pick, the warden's turn,
 * the refill and the end checks in a fixed order. `Ve` redraws every button and stat line from the
 * state after each change.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Game Chợ Đen với Quản Giáo (game số 5 ở nhà tù).
/// - Mỗi vòng: rút một lá hành động (DrawAction), được đánh một lá (PlayAction),
///   chọn một lá hàng trên chợ (PickLoot), Quản Giáo chọn sau, chợ được bổ sung (RefillLoot).
/// - Hàng càng liều (Hot, Forbidden) càng nhiều vàng nhưng càng nặng nguyền; nguyền chạm trần là thua.
/// - Hết số vòng: ai nhiều vàng hơn thắng (hoà tính thua). Đóng bàn giữa chừng tính thua.
/// </summary>
public class BlackMarketGameManager : TroChoiQuanGiao, IHuongDanTheBai
{
    public static BlackMarketGameManager Instance;

    [Header("UI References")]
    public GameObject blackMarketPanel;
    public Button[] btnMarketCards;      // các lá hàng trên chợ
    public Button[] btnHandCards;        // các lá hành động trên tay
    public Button btnSkipAction;
    public Button btnCloseGame;
    public TextMeshProUGUI txtStatus;
    public TextMeshProUGUI txtPlayerStats;
    public TextMeshProUGUI txtNpcStats;

    [Header("Luật")]
    public int soVong = 6;
    public int tranNguyen = 10;
    public int soLaTay = 3;

    private readonly List<BlackMarketCardData> cho = new List<BlackMarketCardData>();
    private readonly List<BlackMarketCardData> tay = new List<BlackMarketCardData>();
    private BMPhase phase;
    private int vong, vangMinh, nguyenMinh, vangNpc, nguyenNpc;
    private bool khienMinh, khienNpc;

    /// <summary>
    /// Only the first instance becomes `Instance`. A duplicate destroys itself and returns before
    /// wiring any listeners, so clicks are never handled twice.
    /// </summary>
    private void Awake()
    {
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
        if (blackMarketPanel != null) blackMarketPanel.SetActive(false);
        for (int i = 0; btnMarketCards != null && i < btnMarketCards.Length; i++)
        {
            // Each lambda captures its own copy of the index, because a `for` loop shares one `i`
            // across all iterations.
            int o = i;
            if (btnMarketCards[i] != null) btnMarketCards[i].onClick.AddListener(() => ChonHang(o));
        }
        for (int i = 0; btnHandCards != null && i < btnHandCards.Length; i++)
        {
            int o = i;
            if (btnHandCards[i] != null) btnHandCards[i].onClick.AddListener(() => DanhLa(o));
        }
        // Skipping is only accepted during PlayAction. It moves to loot picking with no action
        // message.
        if (btnSkipAction != null) btnSkipAction.onClick.AddListener(() => { if (isGameActive && phase == BMPhase.PlayAction) SangChonHang(""); });
        if (btnCloseGame != null) btnCloseGame.onClick.AddListener(() => DongBan(blackMarketPanel));
    }

    public void StartGame(int betAmount, PrisonWardenNPC warden)
    {
        BatDauVan(betAmount, warden);
        vong = 0;
        vangMinh = vangNpc = nguyenMinh = nguyenNpc = 0;
        khienMinh = khienNpc = false;
        cho.Clear();
        tay.Clear();
        // The market size matches the number of market buttons, or 4 when the array is null. The
        // hand starts empty and gets its first card in `VongMoi`.
        int soCho = btnMarketCards != null ? btnMarketCards.Length : 4;
        while (cho.Count < soCho) cho.Add(TaoHang());
        if (blackMarketPanel != null) blackMarketPanel.SetActive(true);
        VongMoi();
    }

    // ---------------- Vòng chơi ----------------

    private void VongMoi()
    {
        vong++;
        phase = BMPhase.DrawAction;
        // A card is drawn only while the hand is below `soLaTay`, so with the default of 3 a full
        // hand skips the draw. The DrawAction phase is passed through at once.
        if (tay.Count < soLaTay) tay.Add(TaoHanhDong());
        phase = BMPhase.PlayAction;
        DatChu(txtStatus, $"Vòng {vong}/{soVong}: đánh một lá hành động hoặc bỏ qua.");
        Ve();
    }

    private void DanhLa(int o)
    {
        if (!isGameActive || phase != BMPhase.PlayAction || o < 0 || o >= tay.Count) return;
        var la = tay[o];
        // The card is removed before it takes effect, so it can be played only once.
        tay.RemoveAt(o);
        SangChonHang(ApHanhDong(la.actionType, true));
    }

    private void SangChonHang(string cauTruoc)
    {
        phase = BMPhase.PickLoot;
        DatChu(txtStatus, (string.IsNullOrEmpty(cauTruoc) ? "" : cauTruoc + "\n") + "Chọn một lá hàng trên chợ.");
        Ve();
    }

    private void ChonHang(int o)
    {
        if (!isGameActive || phase != BMPhase.PickLoot || o < 0 || o >= cho.Count) return;
        var h = cho[o];
        vangMinh += h.goldReward;
        nguyenMinh += h.cursePenalty;
        // The taken slot is set to null. The warden's search skips null slots and the refill
        // replaces them.
        cho[o] = null;
        GameAudioManager.Play("coin");
        string cau = $"Bạn lấy {h.cardName}.";
        // The player's curse cap is checked before the warden moves, so reaching the cap loses
        // even if the warden would have gone over later.
        if (nguyenMinh >= tranNguyen) { EndGame(false, cau + " Nguyền chạm trần — bạn THUA!"); return; }

        // Quản Giáo: đánh một lá hành động nếu lợi, rồi chọn lá hàng nhiều vàng nhất mà không chạm trần.
        cau += " " + NpcLuot();
        if (nguyenNpc >= tranNguyen) { EndGame(true, cau + " Quản Giáo bị nguyền quá tay — bạn THẮNG!"); return; }

        // The market is refilled before the last-round check, so the final redraw shows a full
        // market.
        phase = BMPhase.RefillLoot;
        for (int i = 0; i < cho.Count; i++) if (cho[i] == null) cho[i] = TaoHang();
        if (vong >= soVong)
        {
            bool thang = vangMinh > vangNpc;
            EndGame(thang, cau + $"\nHết chợ: {vangMinh} vàng so với {vangNpc} — bạn {(thang ? "THẮNG" : "THUA")}!");
            return;
        }
        VongMoi();
        // `VongMoi` already wrote its own status line; this call replaces it so that the round
        // summary stays visible above the new prompt.
        DatChu(txtStatus, cau + $"\nVòng {vong}/{soVong}: đánh một lá hành động hoặc bỏ qua.");
    }

    private string NpcLuot()
    {
        string cau = "";
        // With `tranNguyen` 10, the warden purifies once its curse reaches 7 or more. Otherwise,
        // when the player leads by more than 40 gold, it steals half of the time.
        if (nguyenNpc >= tranNguyen - 3) cau = ApHanhDong(BMActionType.Purify, false) + " ";
        else if (vangMinh > vangNpc + 40 && Random.value < 0.5f) cau = ApHanhDong(BMActionType.Steal, false) + " ";
        int chon = -1;
        for (int i = 0; i < cho.Count; i++)
        {
            var h = cho[i];
            // The warden picks the highest-gold slot that keeps its curse below the cap. For
            // example, with 4 curse and a cap of 10, only cards with a penalty of 5 or less are
            // allowed.
            if (h == null || nguyenNpc + h.cursePenalty >= tranNguyen) continue;
            if (chon < 0 || h.goldReward > cho[chon].goldReward) chon = i;
        }
        // If every card would reach the cap, the warden takes the first slot that is not null.
        // `ChonHang` then sees the cap reached and gives the player the win.
        if (chon < 0) for (int i = 0; i < cho.Count; i++) if (cho[i] != null) { chon = i; break; }
        if (chon < 0) return cau;
        var lay = cho[chon];
        vangNpc += lay.goldReward;
        nguyenNpc += lay.cursePenalty;
        cho[chon] = null;
        return cau + $"Quản Giáo lấy {lay.cardName}.";
    }

    /// Áp một lá hành động; laMinh = người chơi đánh.
    private string ApHanhDong(BMActionType a, bool laMinh)
    {
        string ai = laMinh ? "Bạn" : "Quản Giáo";
        // A shield raised by the opponent blocks only PassCurse and Steal. It is used up by that
        // one block, and Purify, MarketCrash and DarkShield pass through it.
        bool biChan = (laMinh ? khienNpc : khienMinh) && (a == BMActionType.PassCurse || a == BMActionType.Steal);
        if (biChan)
        {
            if (laMinh) khienNpc = false; else khienMinh = false;
            return ai + " dùng " + TenHanhDong(a) + " nhưng bị Khiên Bóng Tối chặn.";
        }
        switch (a)
        {
            case BMActionType.Purify:
                // Purify lowers curse by 3 and clamps at 0, so 2 curse becomes 0.
                if (laMinh) nguyenMinh = Mathf.Max(0, nguyenMinh - 3); else nguyenNpc = Mathf.Max(0, nguyenNpc - 3);
                return ai + " thanh tẩy 3 nguyền.";
            case BMActionType.PassCurse:
                // The amount moved is the smaller of 2 and the player's own curse, so with 1 curse
                // only 1 moves.
                if (laMinh) { int n = Mathf.Min(2, nguyenMinh); nguyenMinh -= n; nguyenNpc += n; }
                else { int n = Mathf.Min(2, nguyenNpc); nguyenNpc -= n; nguyenMinh += n; }
                return ai + " đẩy 2 nguyền sang đối thủ.";
            case BMActionType.MarketCrash:
                // Every slot, including emptied ones, gets a new card.
                for (int i = 0; i < cho.Count; i++) cho[i] = TaoHang();
                return ai + " làm sập chợ — hàng mới lên kệ.";
            case BMActionType.Steal:
                // The steal uses integer math: 47 gold gives 47*3/10 = 14.
                if (laMinh) { int v = vangNpc * 3 / 10; vangNpc -= v; vangMinh += v; return ai + $" trộm {v} vàng."; }
                else { int v = vangMinh * 3 / 10; vangMinh -= v; vangNpc += v; return ai + $" trộm {v} vàng."; }
            case BMActionType.DarkShield:
                // Raising a shield when one is already up changes nothing; only one block is
                // stored.
                if (laMinh) khienMinh = true; else khienNpc = true;
                return ai + " dựng Khiên Bóng Tối.";
        }
        return "";
    }

    private void EndGame(bool thang, string cau)
    {
        DatChu(txtStatus, cau);
        BaoKetQua(thang);
        // The screen is redrawn after the result is reported, so the buttons reflect the final
        // state.
        Ve();
    }

    // ---------------- Lá bài ----------------

    private static BlackMarketCardData TaoHang()
    {
        // The chances are Safe 50%, Hot 35% and Forbidden 15%. `Random.Range` with ints excludes
        // the upper bound: Safe gives 8–15 gold and 0–1 curse, Hot gives 18–29 gold and 2–3 curse,
        // Forbidden gives 35–54 gold and 4–6 curse.
        float r = Random.value;
        if (r < 0.5f) return new BlackMarketCardData("Hàng Sạch", LootRiskLevel.Safe, Random.Range(8, 16), Random.Range(0, 2));
        if (r < 0.85f) return new BlackMarketCardData("Hàng Nóng", LootRiskLevel.Hot, Random.Range(18, 30), Random.Range(2, 4));
        return new BlackMarketCardData("Hàng Cấm", LootRiskLevel.Forbidden, Random.Range(35, 55), Random.Range(4, 7));
    }

    private static BlackMarketCardData TaoHanhDong()
    {
        // Draws an int from 0 to 4 and casts it to `BMActionType`, the same range that
        // `DanhSachLa` lists.
        var a = (BMActionType)Random.Range(0, 5);
        return new BlackMarketCardData(TenHanhDong(a), a, MoTaHanhDong(a));
    }

    private static string TenHanhDong(BMActionType a)
    {
        switch (a)
        {
            case BMActionType.Purify: return "Thanh Tẩy";
            case BMActionType.PassCurse: return "Đẩy Nguyền";
            case BMActionType.MarketCrash: return "Sập Chợ";
            case BMActionType.Steal: return "Trộm";
            // Any value not matched above is shown as the shield.
            default: return "Khiên Bóng Tối";
        }
    }

    private static string MoTaHanhDong(BMActionType a)
    {
        switch (a)
        {
            case BMActionType.Purify: return "Bỏ 3 nguyền của mình.";
            case BMActionType.PassCurse: return "Đẩy 2 nguyền sang đối thủ.";
            case BMActionType.MarketCrash: return "Thay toàn bộ hàng trên chợ.";
            case BMActionType.Steal: return "Lấy 30% vàng của đối thủ.";
            default: return "Chặn một lần Đẩy Nguyền hoặc Trộm.";
        }
    }

    // ---------------- Vẽ ----------------

    private void Ve()
    {
        for (int i = 0; btnMarketCards != null && i < btnMarketCards.Length; i++)
            VeLa(btnMarketCards[i], i < cho.Count ? cho[i] : null, isGameActive && phase == BMPhase.PickLoot);
        for (int i = 0; btnHandCards != null && i < btnHandCards.Length; i++)
            VeLa(btnHandCards[i], i < tay.Count ? tay[i] : null, isGameActive && phase == BMPhase.PlayAction);
        if (btnSkipAction != null) btnSkipAction.interactable = isGameActive && phase == BMPhase.PlayAction;
        DatChu(txtPlayerStats, $"Bạn: {vangMinh} vàng · {nguyenMinh}/{tranNguyen} nguyền{(khienMinh ? " · Khiên" : "")}");
        DatChu(txtNpcStats, $"Quản Giáo: {vangNpc} vàng · {nguyenNpc}/{tranNguyen} nguyền{(khienNpc ? " · Khiên" : "")}");
    }

    private static void VeLa(Button b, BlackMarketCardData la, bool choBam)
    {
        if (b == null) return;
        // An empty or emptied slot hides its button until it is refilled.
        b.gameObject.SetActive(la != null);
        if (la == null) return;
        b.interactable = choBam;
        var chu = b.GetComponentInChildren<TextMeshProUGUI>();
        if (chu != null) chu.text = la.GetDisplayText();
        var img = b.GetComponent<Image>();
        if (img != null && la.cardSprite != null) img.sprite = la.cardSprite;
    }

    public string TieuDeHuongDan => "Chợ Đen";
    /// <summary>
    /// Built from `soVong` and `tranNguyen`, so the rules text follows the inspector values.
    /// </summary>
    public string LuatChoi => $"Chơi {soVong} vòng. Mỗi vòng rút một lá hành động, được đánh một lá, rồi chọn một lá hàng; Quản Giáo chọn sau. "
        + $"Hàng liều nhiều vàng nhưng nặng nguyền — nguyền chạm {tranNguyen} là thua. Hết vòng, ai nhiều vàng hơn thắng.";
    public List<DongHuongDan> DanhSachLa()
    {
        var ds = new List<DongHuongDan>
        {
            new DongHuongDan(null, "Hàng Sạch", "Ít vàng, gần như không nguyền."),
            new DongHuongDan(null, "Hàng Nóng", "Vàng khá, 2-3 nguyền."),
            new DongHuongDan(null, "Hàng Cấm", "Nhiều vàng, 4-6 nguyền."),
        };
        // Adds one row for each of the five action values 0–4, after the three fixed loot rows.
        for (int i = 0; i < 5; i++) ds.Add(new DongHuongDan(null, TenHanhDong((BMActionType)i), MoTaHanhDong((BMActionType)i)));
        return ds;
    }
}
