using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.UI;
using MySql.Data.MySqlClient;
using TMPro;
using System;

// ==================================================
// NightHunterShopUI — menu của lão gác đêm: thu mua Linh Hồn, bán dầu đèn,
// nâng cấp theo sơ đồ điều kiện và bảng xếp hạng tuần.
// Nếu prefab chưa gán sẵn thì BuildUI() tự dựng giao diện bằng code.
// ==================================================
public class NightHunterShopUI : MonoBehaviour
{
    public static NightHunterShopUI Instance;

    [Header("Tham chiếu UI (tool tự gán — chỉnh tay được)")]
    [SerializeField] GameObject shopRoot;
    [SerializeField] Button     catcherBtn;
    [SerializeField] Button     closeBtn;
    // Mặc định màu Unity (alpha chỉ 0.5) khiến nút khoá XUYÊN ra sau, chữ đọc không nổi —
    // người chơi tưởng nút ẩn hoặc hỏng. Alpha cao ~0.9-1 thì vẫn rõ là nút đang khoá.
    [Header("Hiển thị")]
    [Tooltip("Màu nút khi CHƯA ĐỦ điều kiện (thiếu hồn, hết hàng...).\n" +
             "Mặc định của Unity là alpha 0.5 nên nút chìm hẳn vào nền, chữ đọc không ra. " +
             "Để alpha cao (0.9-1) thì vẫn nhìn rõ mà vẫn biết là đang khoá.")]
    [SerializeField] Color mauNutKhoa = new Color(0.66f, 0.66f, 0.66f, 1f);
    [SerializeField] TextMeshProUGUI messageText;

    // ----- cột thu mua -----
    [SerializeField] TextMeshProUGUI soulsText;
    [SerializeField] TextMeshProUGUI priceText;
    [SerializeField] TextMeshProUGUI capText;
    // Dầu đèn nằm ngay trong menu thu mua — không cần đứng cạnh đèn mới mua được.
    [SerializeField] TextMeshProUGUI oilText;
    [SerializeField] Button sellAllBtn;
    [SerializeField] Button sell10Btn;
    [SerializeField] Button sell100Btn;
    [SerializeField] Button oilBtn;
    [SerializeField] Button lbBtn;

    // ----- bảng xếp hạng tuần -----
    [Header("Bảng xếp hạng")]
    [SerializeField] GameObject lbRoot;
    [SerializeField] TextMeshProUGUI lbText;
    [SerializeField] Button lbCloseBtn;
    [SerializeField] Button lbCatcherBtn;

    // ----- sơ đồ điều-kiện -----
    //   nodeBtns[i] / nodeLabels[i]  = nút của node thứ i  (thứ tự mở của game)
    //   tên + trạng thái ("Lv x/N" | "X hồn" | "Đã tối đa") gộp vào label của nút.
    [SerializeField] Button[] nodeBtns = new Button[11];
    /// <summary>
    /// Sized 11 to match the fixed node loops in Refresh and BuildUpgradeColumns.
    /// </summary>
    [SerializeField] TextMeshProUGUI[] nodeLabels = new TextMeshProUGUI[11];

    // State hiện tại = bản tin server gửi, ĐÃ CHUẨN HOÁ đủ 11 node.
    NightShopState state;
    NightHunterNPC currentNpc;

    void Awake()
    {
        // A second instance destroys itself and returns before building any UI.
        if (Instance == null) Instance = this; else { Destroy(gameObject); return; }
        // BuildUI must run before TuDongC.Gan and WireEvents, so code-built buttons exist when
        // they are wired. Both panels then start hidden.
        BuildUI();
        TuDongC.Gan(shopRoot);
        TuDongC.Gan(lbRoot);
        WireEvents();
        Close();
        CloseLeaderboard();
    }

    void OnDestroy()
    {
        // Only the live instance clears the static. A destroyed duplicate leaves it untouched.
        if (Instance == this) Instance = null;
    }

    /// <summary>json = NightShopState server gửi, message = lời lão gác đêm</summary>
    public void Show(string json, string message, NightHunterNPC npc)
    {
        currentNpc = npc;
        Show(json, message);
    }

    public void Show(string json, string message)
    {
        // Without a root nothing opens and the previous state is kept.
        if (shopRoot == null) return;

        // Malformed or empty JSON falls back to a default state instead of throwing.
        try { state = JsonUtility.FromJson<NightShopState>(json); }
        catch { state = null; }
        if (state == null) state = new NightShopState();

        // CHUẨN HOÁ: server cũ / gói lỗi → luôn đủ 11 mục, không bao giờ thiếu nút.
        state.upgrades = NightHunterConfig.NormalizeUpgrades(state.upgrades);

        shopRoot.SetActive(true);
        Refresh(message);
    }

    void Refresh(string message)
    {
        if (messageText != null) messageText.text = message ?? "";
        if (state == null) return;

        // ----- cột thu mua -----
        if (soulsText != null)
            soulsText.text = $" Kho Linh Hồn: <b>{state.souls:N0}</b>";
        if (priceText != null)
        {
            // Hiện người chơi có lợi hay bị thiệt khi bán lúc này — một dòng là đủ, không cần
            // dashboard. Mức giá tự là phanh chống farm: ai cũng thu là giá tụt.
            string mood = MarketMood(state.basePrice);
            priceText.text = $"Giá thu mua: <b>{state.unitPrice:N0}</b> vàng / hồn\n<size=12>{mood}</size>";
        }
        if (capText != null)
            // Chỉ đếm để người chơi thấy hôm nay mình kiếm được bao nhiêu.
            capText.text = $"<size=12>Hôm nay đã kiếm {state.earnedToday:N0} vàng từ Linh Hồn</size>";
        if (oilText != null)
            oilText.text = $"Bình dầu — {state.oilPrice:N0} vàng\n<size=12>Đèn đang có {Mathf.RoundToInt(state.oilPercent * 100f)}% dầu</size>";

        // ----- 11 node nâng cấp -----
        for (int nut = 0; nut < 11; nut++)
        {
            NightHunterConfig.NodeDef def = NightHunterConfig.GetNode(nut);     // theo THỨ TỰ MỞ
            if (def == null) continue;
            if (nodeLabels == null || nut >= nodeLabels.Length) continue;

            // Safe only because Show normalises upgrades to 11 entries before Refresh runs.
            int lvl = state.upgrades[nut];                     // cấp hiện tại của node
            bool xong = lvl >= def.maxLevel;
            int cost = NightHunterConfig.UpgradeCost(lvl);
            // A maxed node is never affordable, so its button stays disabled even when souls
            // exceed the cost.
            bool duHon = !xong && state.souls >= cost;

            if (nodeLabels[nut] != null)
                nodeLabels[nut].text = $"<b>{def.name}</b>  <size=11>Lv {lvl}/{def.maxLevel}</size>\n"
                                     + $"<size=11>{def.effect}</size>   "
                                     + (xong ? "<color=#8FE3A8>ĐÃ TỐI ĐA</color>"
                                             : (duHon ? $"<color=#FFD98A>{cost:N0} hồn</color>"
                                                      : $"<color=#C8A8FF>{cost:N0} hồn</color>"));
            if (nodeBtns != null && nut < nodeBtns.Length && nodeBtns[nut] != null)
                nodeBtns[nut].interactable = duHon;
        }

        // Sell-all needs any souls. The 10 and 100 buttons need at least that many.
        bool coHon = state.souls > 0;
        if (sellAllBtn != null) sellAllBtn.interactable = coHon;
        if (sell10Btn  != null) sell10Btn.interactable  = state.souls >= 10;
        if (sell100Btn != null) sell100Btn.interactable = state.souls >= 100;
    }

    // Mức giá = phanh chống farm.
    // GIÁ CAO = khan hàng, bán được giá;
    // GIÁ THẤP = ngập hàng, nên chờ ít lâu rồi hãy bán.
    string MarketMood(int basePrice)
    {
        // The mood comes from basePrice while the line shows unitPrice. For example, a base of 55
        // reads "normal" and 31 reads "flooded".
        if (basePrice >= 65) return "Thị trường đang khan hàng — bán được giá!";
        if (basePrice >= 50) return "Thị trường bình thường.";
        if (basePrice >= 32) return "Nhiều người vừa bán, giá đang xuống.";
        return "Ngập hàng — giá chạm sàn, nên chờ ít lâu.";
    }

    // =================== BẢNG XẾP HẠNG TUẦN ===================

    /// <summary>json = NightLbData {rows:[{name, souls},...]} đã xếp theo số Linh Hồn giảm dần</summary>
    public void ShowLeaderboard(string json)
    {
        NightLbData d = null;
        // A parse failure leaves d null, so the table gets no rows and shows its empty-week
        // message.
        try { d = JsonUtility.FromJson<NightLbData>(json); } catch { }

        string me = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";

        // Một quy ước, không mỗi bảng một kiểu — dùng chung BangTalnetixDanhUI.
        List<DongTalnetixDanh> rows = new List<DongTalnetixDanh>();
        if (d != null && d.rows != null)
            for (int i = 0; i < d.rows.Length; i++)
                rows.Add(new DongTalnetixDanh
                {
                    hang = i + 1,
                    ten = d.rows[i].name,
                    laMinh = d.rows[i].name == me,
                    diem = L.F("{0:N0} hồn", d.rows[i].souls)
                });

        BangTalnetixDanhUI.HienDon(
            L.T("BXH THỢ SĂN TUẦN NÀY"),
            L.T("Mang về nhiều Linh Hồn nhất tuần — hết tuần, top đầu được thưởng Linh Hồn."),
            rows,
            BangTalnetixDanhUI.DongHangCuaMinh(rows, L.T("Bạn chưa có tên trên bảng tuần này.")),
            L.T("Tuần này chưa ai săn được hồn nào."));
    }

    // ========== BUTTON CALLBACKS (tên nhớ cho designer) ==========

    public void Close()
    {
        if (shopRoot != null) shopRoot.SetActive(false);
    }

    void CloseLeaderboard()
    {
        if (lbRoot != null) lbRoot.SetActive(false);
    }

    void Sell(int amount)
    {
        // Opened through Show(json, message) without an NPC, these buttons send nothing.
        if (currentNpc != null)
            currentNpc.CmdSellSouls(amount);
    }

    void BuyUpgrade(int node)
    {
        if (currentNpc != null)
            currentNpc.CmdBuyUpgrade(node);
    }

    void BuyOil()
    {
        if (currentNpc != null)
            currentNpc.CmdBuyOil();
    }

    void OpenLeaderboard()
    {
        if (currentNpc != null)
            currentNpc.CmdLeaderboard();
    }

    void WireEvents()
    {
        Wire(closeBtn,   Close);
        Wire(catcherBtn, Close);
        Wire(lbCloseBtn,   CloseLeaderboard);
        Wire(lbCatcherBtn, CloseLeaderboard);
        // The sell-all button sends 0 as the amount.
        Wire(sellAllBtn, () => Sell(0));
        Wire(sell10Btn,  () => Sell(10));
        Wire(sell100Btn, () => Sell(100));
        Wire(oilBtn,     BuyOil);
        Wire(lbBtn,      OpenLeaderboard);

        // Mỗi nút node mua đúng node có chỉ số của nó.
        if (nodeBtns != null)
        {
            for (int nut = 0; nut < nodeBtns.Length; nut++)
            {
                // Copy the index per iteration. A lambda capturing the loop variable would see its
                // final value, so every button would buy node nodeBtns.Length.
                int idx = nut;
                if (nodeBtns[nut] != null)
                {
                    nodeBtns[nut].onClick.RemoveAllListeners();
                    nodeBtns[nut].onClick.AddListener(() => BuyUpgrade(idx));
                }
            }
        }
    }

    void Wire(Button b, System.Action a)
    {
        if (b == null) return;
        // Clearing first keeps repeated wiring, or listeners already on a prefab button, from
        // firing twice.
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(() => a());
    }

    // Alpha cao ~0.9-1, KHÔNG để 0.5 như mặc định — nút khoá phải vẫn đọc ra chữ.
    void DatMauNutKhoa(Button b)
    {
        if (b == null) return;
        ColorBlock mau = b.colors;
        mau.disabledColor = mauNutKhoa;
        b.colors = mau;
    }

    // =================== DỰNG UI BẰNG CODE ===================

    public void BuildUI()
    {
        // Code-built UI is used only when no prefab root is assigned. Then both the shop and the
        // leaderboard are built together.
        if (shopRoot != null) return;

        Transform uiParent = PvpUiUtil.ResolveUIParent(this);

        // ----- menu chính -----
        shopRoot = new GameObject("NightHunterShop", typeof(RectTransform));
        // worldPositionStays = false keeps the RectTransform values as local layout under the UI
        // parent.
        shopRoot.transform.SetParent(uiParent, false);
        RectTransform rootRt = shopRoot.GetComponent<RectTransform>();
        rootRt.anchorMin = Vector2.zero;
        rootRt.anchorMax = Vector2.one;
        rootRt.offsetMin = rootRt.offsetMax = Vector2.zero;

        // Created before the panel, so it sits behind it. Clicks land on the catcher, and close
        // the shop, only outside the panel.
        catcherBtn = MakeCatcher(shopRoot.transform);

        GameObject panel = new GameObject("Panel", typeof(RectTransform));
        panel.transform.SetParent(shopRoot.transform, false);
        RectTransform panelRt = panel.GetComponent<RectTransform>();
        panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0.5f);
        panelRt.pivot = new Vector2(0.5f, 0.5f);
        panelRt.sizeDelta = new Vector2(940f, 580f);
        panel.AddComponent<Image>().color = new Color(0.09f, 0.1f, 0.15f, 0.98f);
        Transform p = panel.transform;

        PvpUiUtil.Label(p, " LÃO GÁC ĐÊM", 22f, new Color(1f, 0.85f, 0.5f),
            new Vector2(0.5f, 1f), new Vector2(0f, -16f), new Vector2(900f, 34f), TextAlignmentOptions.Center, true);
        messageText = PvpUiUtil.Label(p, "", 14f, new Color(0.8f, 0.86f, 0.95f),
            new Vector2(0.5f, 1f), new Vector2(0f, -52f), new Vector2(900f, 26f), TextAlignmentOptions.Center, false);

        BuildLeftColumn(p);
        BuildUpgradeColumns(p);

        TextMeshProUGUI closeLabel;
        closeBtn = PvpUiUtil.Button(p, "Close", new Vector2(0f, -258f), new Vector2(160f, 40f),
            new Color(0.35f, 0.22f, 0.25f), out closeLabel);
        closeLabel.text = "Đóng";
        // Hidden until Show is called.
        shopRoot.SetActive(false);

        // ----- bảng xếp hạng -----
        lbRoot = new GameObject("NightHunterLeaderboard", typeof(RectTransform));
        lbRoot.transform.SetParent(uiParent, false);
        RectTransform lbRt = lbRoot.GetComponent<RectTransform>();
        lbRt.anchorMin = Vector2.zero;
        lbRt.anchorMax = Vector2.one;
        lbRt.offsetMin = lbRt.offsetMax = Vector2.zero;

        lbCatcherBtn = MakeCatcher(lbRoot.transform);

        GameObject lbPanel = new GameObject("Panel", typeof(RectTransform));
        lbPanel.transform.SetParent(lbRoot.transform, false);
        RectTransform lbPanelRt = lbPanel.GetComponent<RectTransform>();
        lbPanelRt.anchorMin = lbPanelRt.anchorMax = new Vector2(0.5f, 0.5f);
        lbPanelRt.pivot = new Vector2(0.5f, 0.5f);
        lbPanelRt.sizeDelta = new Vector2(480f, 460f);
        lbPanel.AddComponent<Image>().color = new Color(0.09f, 0.1f, 0.15f, 0.98f);

        PvpUiUtil.Label(lbPanel.transform, " BXH THỢ SĂN TUẦN NÀY", 18f, new Color(1f, 0.85f, 0.5f),
            new Vector2(0.5f, 1f), new Vector2(0f, -18f), new Vector2(460f, 34f), TextAlignmentOptions.Center, true);
        lbText = PvpUiUtil.Label(lbPanel.transform, "", 14f, Color.white,
            new Vector2(0.5f, 1f), new Vector2(0f, -62f), new Vector2(440f, 330f), TextAlignmentOptions.TopLeft, false);

        TextMeshProUGUI lbCloseLabel;
        lbCloseBtn = PvpUiUtil.Button(lbPanel.transform, "Close", new Vector2(0f, -196f), new Vector2(150f, 40f),
            new Color(0.35f, 0.22f, 0.25f), out lbCloseLabel);
        lbCloseLabel.text = "Đóng";
        lbRoot.SetActive(false);
    }

    void BuildLeftColumn(Transform p)
    {
        GameObject col = new GameObject("SellColumn", typeof(RectTransform));
        col.transform.SetParent(p, false);
        RectTransform colRt = col.GetComponent<RectTransform>();
        colRt.anchorMin = colRt.anchorMax = new Vector2(0.5f, 0.5f);
        colRt.pivot = new Vector2(0.5f, 0.5f);
        colRt.sizeDelta = new Vector2(290f, 420f);
        colRt.anchoredPosition = new Vector2(-310f, -20f);
        Image bg = col.AddComponent<Image>();
        bg.color = new Color(0.13f, 0.15f, 0.21f, 0.9f);
        // The column background doesn't catch clicks of its own.
        bg.raycastTarget = false;
        Transform c = col.transform;

        soulsText = PvpUiUtil.Label(c, " Kho Linh Hồn: 0", 17f, new Color(0.55f, 0.95f, 0.85f),
            new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(270f, 26f), TextAlignmentOptions.Center, true);
        priceText = PvpUiUtil.Label(c, "", 15f, new Color(1f, 0.88f, 0.6f),
            new Vector2(0.5f, 1f), new Vector2(0f, -48f), new Vector2(270f, 48f), TextAlignmentOptions.Center, false);
        capText = PvpUiUtil.Label(c, "", 12f, new Color(0.75f, 0.8f, 0.9f),
            new Vector2(0.5f, 1f), new Vector2(0f, -100f), new Vector2(270f, 22f), TextAlignmentOptions.Center, false);

        TextMeshProUGUI label;
        sellAllBtn = PvpUiUtil.Button(c, "SellAll", new Vector2(0f, 62f), new Vector2(250f, 44f),
            new Color(0.18f, 0.42f, 0.34f), out label);
        label.text = "Bán TẤT CẢ";
        sell100Btn = PvpUiUtil.Button(c, "Sell100", new Vector2(0f, 12f), new Vector2(250f, 38f),
            new Color(0.17f, 0.33f, 0.29f), out label);
        label.text = "Bán 100 hồn";
        sell10Btn = PvpUiUtil.Button(c, "Sell10", new Vector2(0f, -30f), new Vector2(250f, 38f),
            new Color(0.17f, 0.33f, 0.29f), out label);
        label.text = "Bán 10 hồn";
        // Only the sell buttons get the locked colour, since Refresh never disables the oil or
        // leaderboard buttons.
        DatMauNutKhoa(sellAllBtn);
        DatMauNutKhoa(sell100Btn);
        DatMauNutKhoa(sell10Btn);

        oilText = PvpUiUtil.Label(c, "", 13f, new Color(1f, 0.85f, 0.55f),
            new Vector2(0.5f, 0.5f), new Vector2(0f, -66f), new Vector2(270f, 34f), TextAlignmentOptions.Center, false);
        oilBtn = PvpUiUtil.Button(c, "Oil", new Vector2(0f, -108f), new Vector2(250f, 42f),
            new Color(0.45f, 0.33f, 0.15f), out label);
        label.text = "Mua Bình Dầu";
        lbBtn = PvpUiUtil.Button(c, "Lb", new Vector2(0f, -158f), new Vector2(250f, 40f),
            new Color(0.28f, 0.26f, 0.42f), out label);
        label.text = "Bảng xếp hạng tuần";
    }

    // 3 cột nhánh, mỗi cột tối đa 4 node xếp từ trên xuống.
    void BuildUpgradeColumns(Transform p)
    {
        float[] cotX = { -52f, 155f, 362f };
        float[] hangY = { 150f, 92f, 34f, -24f };

        for (int nhanh = 0; nhanh < 3; nhanh++)
            PvpUiUtil.Label(p, NightHunterConfig.BRANCH_NAMES[nhanh], 15f, new Color(1f, 0.82f, 0.45f),
                new Vector2(0.5f, 0.5f), new Vector2(cotX[nhanh], 196f), new Vector2(196f, 24f), TextAlignmentOptions.Center, true);

        int[] demTrongNhanh = new int[3];
        Color[] mauNhanh =
        {
            new Color(0.4f, 0.3f, 0.14f),
            new Color(0.38f, 0.2f, 0.22f),
            new Color(0.17f, 0.32f, 0.34f)
        };

        for (int nut = 0; nut < 11; nut++)
        {
            NightHunterConfig.NodeDef def = NightHunterConfig.GetNode(nut);
            if (def == null) continue;

            // An out-of-range branch is folded into column 0 or 2.
            int nhanh = Mathf.Clamp(def.branch, 0, 2);
            // The row counter advances even for a skipped node. A fifth node in one branch gets no
            // button, and Refresh then skips its null label.
            int hang = demTrongNhanh[nhanh]++;
            if (hang >= hangY.Length) continue;

            TextMeshProUGUI label;
            Button btn = PvpUiUtil.Button(p, "Node" + nut, new Vector2(cotX[nhanh], hangY[hang]), new Vector2(196f, 52f),
                mauNhanh[nhanh], out label);
            label.fontSize = 12.5f;
            label.alignment = TextAlignmentOptions.Left;
            label.text = def.name;
            DatMauNutKhoa(btn);

            // Slot index equals node order, matching the indices used by Refresh and WireEvents.
            if (nodeBtns != null && nut < nodeBtns.Length) nodeBtns[nut] = btn;
            if (nodeLabels != null && nut < nodeLabels.Length) nodeLabels[nut] = label;
        }
    }

    // Lớp nền tối phủ kín màn hình — bấm ra ngoài là đóng.
    Button MakeCatcher(Transform root)
    {
        GameObject go = new GameObject("Catcher", typeof(RectTransform));
        go.transform.SetParent(root, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        Image img = go.AddComponent<Image>();
        img.color = new Color(0f, 0f, 0f, 0.55f);
        Button btn = go.AddComponent<Button>();
        // No transition, so the dim overlay doesn't tint on hover or press.
        btn.transition = Selectable.Transition.None;
        btn.targetGraphic = img;
        return btn;
    }
}
