/*
 * Builds the turtle-race HUD in code and keeps it in step with the local player's registration.
 * The shoot button appears only while the local PlayerArenaShooter is registered, and Update
 * closes every panel once that stops being true. Opening a turtle's menu stores that turtle so the
 * three item buttons can send their index to it through CmdBuyItem. Leaderboard JSON from the
 * registration NPC is parsed into ranked rows and passed to BangTalnetixDanhUI.HienDon.
 */
using FishNet;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// UI đua rùa:
///  - Nút "BẮN" cục bộ, chỉ hiện khi đã đăng ký.
///  - Click rùa → menu item (Speed/Shield/Heal) mua bằng kim cương, 1 lần.
///  - BXH tuần hiện tại khi NPC đăng ký gửi về.
/// UI dựng bằng code ở Awake; nút gắn sự kiện bằng AddListener.
/// </summary>
public class ArenaHudUI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. A second HUD destroys its own GameObject, so this keeps pointing at the first
    /// one.
    /// </summary>
    public static ArenaHudUI Instance;

    /// <summary>
    /// BuildUI treats a non-null shootBtn as proof that everything is already assigned and builds
    /// nothing. Any other field left empty then stays null, and the null checks below skip its
    /// feature.
    /// </summary>
    [Header("Tham chiếu UI (tool tự gán — chỉnh tay được)")]
    [SerializeField] private Button shootBtn;
    [SerializeField] private GameObject menuRoot;
    [SerializeField] private Button menuCloseBtn;
    [SerializeField] private Button menuCatcherBtn;
    /// <summary>
    /// Size 3 matches the three buttons BuildUI creates. Each button's index is the item id passed
    /// to BuyItem.
    /// </summary>
    [SerializeField] private Button[] itemBtns = new Button[3];
    [SerializeField] private GameObject lbRoot;
    [SerializeField] private TextMeshProUGUI lbText;
    [SerializeField] private Button lbCloseBtn;
    [SerializeField] private Button lbCatcherBtn;
    [SerializeField] private TextMeshProUGUI menuTitle;

    /// <summary>
    /// Set when the menu opens and not cleared on close, so BuyItem targets whichever turtle was
    /// opened last.
    /// </summary>
    private ArenaTurtle currentTurtle; // con rùa đang xem menu

    void Awake()
    {
        // The duplicate check runs before BuildUI, so a second copy creates no UI. BuildUI must
        // come before WireEvents so the created buttons exist when listeners are attached.
        if (Instance == null) Instance = this; else { Destroy(gameObject); return; }
        BuildUI();
        WireEvents();
        if (shootBtn != null) shootBtn.gameObject.SetActive(false); // cho tới khi đã đăng ký
        // Forces both panels hidden at start, even when they were assigned already active.
        CloseMenu();
        CloseLb();
    }

    void Update()
    {
        // Polled every frame from the networked registered value, so the HUD follows server-side
        // registration changes without subscribing to anything.
        bool inArena = PlayerArenaShooter.Local != null && PlayerArenaShooter.Local.registered.Value;
        // SetActive is only called when the visible state actually differs.
        if (shootBtn != null && shootBtn.gameObject.activeSelf != inArena)
            shootBtn.gameObject.SetActive(inArena);
        // Losing registration also closes any open turtle menu or leaderboard.
        if (!inArena)
        {
            if (menuRoot != null && menuRoot.activeSelf) CloseMenu();
            if (lbRoot != null && lbRoot.activeSelf) CloseLb();
        }
    }

    private void OnShoot()
    {
        if (PlayerArenaShooter.Local != null) PlayerArenaShooter.Local.FireAtCurrent();
    }

    // ===== Menu rùa =====
    public void OpenTurtleMenu(ArenaTurtle turtle)
    {
        if (menuRoot == null) return;
        // Clicking the same turtle while its menu is open toggles the menu closed. A different
        // turtle replaces currentTurtle and leaves the menu open.
        if (menuRoot.activeSelf && currentTurtle == turtle) { CloseMenu(); return; } // bấm lại = đóng
        currentTurtle = turtle;
        if (menuTitle != null)
        {
            // A null turtle shows a cost of 0 instead of throwing.
            int cost = turtle != null ? turtle.itemDiamondCost : 0;
            menuTitle.text = $"Rùa của bạn — mua 1 item ({cost} kim cương, 1 lần)";
        }
        menuRoot.SetActive(true);
    }

    private void CloseMenu()
    {
        if (menuRoot != null) menuRoot.SetActive(false);
    }

    private void BuyItem(int id)
    {
        if (currentTurtle != null) currentTurtle.CmdBuyItem(id, null);
        // The menu closes after any item click, whether or not a turtle is set.
        CloseMenu();
    }

    // ===== BXH tuần (đã đăng ký, không có rùa, bấm cậu NPC) =====
    [System.Serializable] private class RowData { public string name; public int count; }
    /// <summary>
    /// These shapes mirror the expected JSON, an object with a rows array of name/count entries.
    /// JsonUtility needs Serializable classes with public fields.
    /// </summary>
    [System.Serializable] private class TurtleLbData { public RowData[] rows; }

    public void ShowLeaderboard(string json)
    {
        TurtleLbData d = null;
        // Malformed JSON is swallowed and leaves d null. That produces an empty row list, so the
        // empty-state text is shown instead of an exception.
        try { d = JsonUtility.FromJson<TurtleLbData>(json); } catch { }
        string me = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        var rows = new System.Collections.Generic.List<DongTalnetixDanh>();
        // Rank is the array position plus one, so the server's order is taken as rank order; the
        // third entry gets rank 3. A row is flagged as the player's own when its name equals the
        // local playerName.
        if (d != null && d.rows != null)
            for (int i = 0; i < d.rows.Length; i++)
                rows.Add(new DongTalnetixDanh { hang = i + 1, ten = d.rows[i].name,
                    laMinh = d.rows[i].name == me, diem = L.F("{0:N0} lượt", d.rows[i].count) });
        BangTalnetixDanhUI.HienDon(L.T("BXH DẮT RÙA TUẦN NÀY"), L.T("Dắt rùa về đích nhiều nhất tuần — hết tuần, top đầu được thưởng."), rows,
            BangTalnetixDanhUI.DongHangCuaMinh(rows, L.T("Bạn chưa có tên trên bảng tuần này.")), L.T("Chưa có ai dắt rùa tuần này."));
    }

    private void CloseLb()
    {
        if (lbRoot != null) lbRoot.SetActive(false);
    }

    // ===== Gắn sự kiện + dựng UI (giữ trên ArenaHudUI cho gọn) =====
    private void WireEvents()
    {
        Wire(shootBtn, OnShoot);
        // id copies i so each lambda captures its own value. Capturing i directly would make every
        // button use the final loop value, 3.
        for (int i = 0; i < itemBtns.Length; i++)
        {
            int id = i; // id = index item (0 speed,1 shield,2 heal)
            if (itemBtns[i] != null)
            {
                // Clearing the runtime listeners first means a repeated wiring never makes one
                // click buy twice.
                itemBtns[i].onClick.RemoveAllListeners();
                itemBtns[i].onClick.AddListener(() => BuyItem(id));
            }
        }
        Wire(menuCloseBtn, CloseMenu);
        Wire(menuCatcherBtn, CloseMenu);
        Wire(lbCloseBtn, CloseLb);
        Wire(lbCatcherBtn, CloseLb);
    }

    /// <summary>
    /// Null-safe helper that replaces a button's runtime listeners with a single action.
    /// </summary>
    private void Wire(Button b, UnityEngine.Events.UnityAction a)
    {
        if (b != null) { b.onClick.RemoveAllListeners(); b.onClick.AddListener(a); }
    }

    public void BuildUI()
    {
        if (shootBtn != null) return; // đã gắn
        Transform parent = PvpUiUtil.ResolveUIParent(this);

        // --- Nút Bắn (góc phải trên) ---
        var btn = new GameObject("ArenaShootBtn", typeof(RectTransform));
        btn.transform.SetParent(parent, false);
        var brt = btn.GetComponent<RectTransform>();
        // With anchors and pivot at the top-right, the offset (-40,-120) places the 120px square
        // button 40 left of and 120 below that corner.
        brt.anchorMin = brt.anchorMax = new Vector2(1f, 1f);
        brt.pivot = new Vector2(1f, 1f);
        brt.anchoredPosition = new Vector2(-40f, -120f);
        brt.sizeDelta = new Vector2(120f, 120f);
        var img = btn.AddComponent<Image>();
        img.color = new Color(0.80f, 0.25f, 0.2f);
        shootBtn = btn.AddComponent<Button>();
        shootBtn.targetGraphic = img;
        // The label fills the whole button and ignores raycasts, so clicks reach the Button.
        MakeStretchLabel(btn.transform, "BẮN", 26f);

        // --- Menu rùa (3 item) ---
        Transform mcenter = MakeFullPanel(parent, "ArenaTurtleMenu", new Vector2(400f, 300f),
            out menuRoot, out menuCatcherBtn, out menuCloseBtn);
        // This placeholder title is overwritten by OpenTurtleMenu with the current diamond cost.
        menuTitle = PvpUiUtil.Label(mcenter, "Rùa của bạn — mua 1 item", 15f, new Color(1f, 0.9f, 0.5f), new Vector2(0.5f, 1f), new Vector2(0f, -18f), new Vector2(380f, 44f), TextAlignmentOptions.Center, true);
        // The y offsets 54, 2 and -50 space the 46px-tall buttons 52 apart, which leaves a 6px gap
        // between them.
        itemBtns[0] = MakeItemBtn(mcenter, "Chạy nhanh (60s)", new Vector2(0f, 54f), new Color(0.2f, 0.45f, 0.3f));
        itemBtns[1] = MakeItemBtn(mcenter, "Bảo hộ 60s (2 phát mất 1 máu)", new Vector2(0f, 2f), new Color(0.25f, 0.4f, 0.6f));
        itemBtns[2] = MakeItemBtn(mcenter, "Hồi 50 máu", new Vector2(0f, -50f), new Color(0.5f, 0.3f, 0.55f));

        // --- BXH ---
        Transform lcenter = MakeFullPanel(parent, "ArenaLeaderboard", new Vector2(460f, 440f),
            out lbRoot, out lbCatcherBtn, out lbCloseBtn);
        PvpUiUtil.Label(lcenter, "🏆 BXH DẮT RÙA TUẦN NÀY", 18f, new Color(1f, 0.9f, 0.5f), new Vector2(0.5f, 1f), new Vector2(0f, -18f), new Vector2(440f, 40f), TextAlignmentOptions.Center, true);
        // Kept as a reference in lbText and created empty.
        lbText = PvpUiUtil.Label(lcenter, "", 15f, Color.white, new Vector2(0.5f, 1f), new Vector2(0f, -66f), new Vector2(420f, 320f), TextAlignmentOptions.TopLeft, false);
    }

    private Button MakeItemBtn(Transform parent, string label, Vector2 pos, Color col)
    {
        Button b = PvpUiUtil.Button(parent, "Item", pos, new Vector2(340f, 46f), col, out var t);
        t.text = label;
        return b;
    }

    /// <summary>Panel có catcher bán-trong-suốt (bấm để đóng) + nút Đóng.</summary>
    private Transform MakeFullPanel(Transform parent, string name, Vector2 size, out GameObject root, out Button catcher, out Button closeBtn)
    {
        // The root stretches over the whole parent, so the catcher beneath it can cover the
        // screen.
        root = new GameObject(name, typeof(RectTransform));
        root.transform.SetParent(parent, false);
        var rt = root.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;

        // catcher phủ toàn màn với Image bán trong suốt để nhận click
        var catcherGo = new GameObject("Catcher", typeof(RectTransform));
        catcherGo.transform.SetParent(root.transform, false);
        var cr = catcherGo.GetComponent<RectTransform>(); cr.anchorMin = Vector2.zero; cr.anchorMax = Vector2.one; cr.offsetMin = cr.offsetMax = Vector2.zero;
        // The 45%-alpha black image dims everything behind the panel and acts as the raycast
        // target for clicks outside it. Transition None keeps it from tinting when pressed.
        var cim = catcherGo.AddComponent<Image>(); cim.color = new Color(0, 0, 0, 0.45f);
        catcher = catcherGo.AddComponent<Button>(); catcher.transition = Selectable.Transition.None; catcher.targetGraphic = cim;

        // The panel is added after the catcher, so it draws on top and clicks inside it hit the
        // panel rather than closing it.
        var panelGo = new GameObject("Panel", typeof(RectTransform));
        panelGo.transform.SetParent(root.transform, false);
        var prt = panelGo.GetComponent<RectTransform>();
        prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
        prt.pivot = new Vector2(0.5f, 0.5f);
        prt.sizeDelta = size;
        var pimg = panelGo.AddComponent<Image>();
        pimg.color = new Color(0.17f, 0.19f, 0.18f, 1f);

        // The offset -size.y/2 + 30 puts the button near the panel's bottom edge. For the 300-high
        // menu that is -150 + 30 = -120.
        closeBtn = PvpUiUtil.Button(panelGo.transform, "Close", new Vector2(0f, -size.y / 2f + 30f), new Vector2(140f, 40f), new Color(0.45f, 0.25f, 0.25f), out var ct);
        ct.text = "Đóng";
        // The panel starts hidden. The inner panel is returned so callers add content to the
        // visible box rather than the full-screen root.
        root.SetActive(false);
        return panelGo.transform;
    }

    private void MakeStretchLabel(Transform parent, string text, float size)
    {
        var go = new GameObject("T", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.text = text; tmp.fontSize = size; tmp.color = Color.white;
        // raycastTarget off keeps the text from swallowing clicks meant for its parent button.
        tmp.alignment = TextAlignmentOptions.Center; tmp.raycastTarget = false;
    }
}
