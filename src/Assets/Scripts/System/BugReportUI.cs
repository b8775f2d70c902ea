/*
 * Runs an in-game bug report window with three views: a submit form, a report list and a report
 * detail pane. ShowSubmitView, ShowListView and the detail handlers keep only one of them active
 * at a time. The widgets come from the Inspector, or BuildUI creates them under the nearest Canvas
 * when mainPanel is empty; either way WireEvents then attaches the button handlers. User actions
 * go to BugReportManager.Instance through its Cmd methods. The list is filled by ClearReportList,
 * then one AddReportToList per report, then OnReportsLoaded, and these share _loadedCount. Opening
 * a report stores its id in idDangXem for the reply and delete buttons, and laAdmin decides
 * whether the reply controls show.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BugReportUI : MonoBehaviour
{
    /// <summary>
    /// Single live instance. Awake destroys any later copy, and TogglePanel reclaims the slot for
    /// whichever object it is called on.
    /// </summary>
    public static BugReportUI Instance { get; private set; }

    // ── Unity Inspector References ──
    [Header("UI References")]
    [SerializeField] private GameObject mainPanel;
    /// <summary>
    /// submitView, listView and detailView are sibling views inside mainPanel. The Show methods and
    /// the detail handlers switch between them by toggling their active state.
    /// </summary>
    [SerializeField] private GameObject submitView;
    [SerializeField] private GameObject listView;
    [SerializeField] private GameObject detailView;

    [Header("Submit View References")]
    [SerializeField] private TMP_InputField titleInput;
    [SerializeField] private TMP_InputField contentInput;
    [SerializeField] private TextMeshProUGUI submitFeedbackText;
    [SerializeField] private Button sendBtn;

    [Header("List View References")]
    [SerializeField] private Transform listContainer;
    /// <summary>
    /// The template row is expected to sit inside listContainer. Awake deactivates it and
    /// ClearReportList skips it, so it is kept for cloning and never shows as an entry.
    /// </summary>
    [Tooltip("DÒNG MẪU cho danh sách báo lỗi. Dựng một dòng như ý ngay trong Content của Scroll View rồi kéo vào đây; dòng đó phải có component DongDanhSachUI.\n\nCần: Chữ chính (tiêu đề) · Chữ phụ (ngày) · Chữ trạng thái · Nút 1 (Xem).\nĐể trống thì code tự dựng dòng như cũ.")]
    [SerializeField] private GameObject mauDongBaoLoi;

    [Header("Detail View References")]
    [SerializeField] private TextMeshProUGUI detailTitleTxt;
    [SerializeField] private TextMeshProUGUI detailContentTxt;
    [SerializeField] private TextMeshProUGUI detailAdminReplyTxt;
    [SerializeField] private TextMeshProUGUI detailDateTxt;
    [SerializeField] private Button detailCloseBtn;
    [SerializeField] private TMP_InputField adminReplyInput;
    [SerializeField] private Button adminReplyBtn;
    [SerializeField] private Button detailDeleteBtn;
    [SerializeField] private Button tabAdminBtn;
    /// <summary>
    /// Admin flag set only through DatQuyenAdmin. MoChiTiet reads it each time a report is opened,
    /// so a change takes effect on the next opened report.
    /// </summary>
    private bool laAdmin;

    [Header("Tab & Header References")]
    [SerializeField] private Button tabSubmitBtn;
    [SerializeField] private Button tabListBtn;
    [SerializeField] private Button closeBtn;

    private GameObject itemPrefab;

    /// <summary>
    /// True once the UI exists, either assigned in the Inspector or built by BuildUI. BuildUI also
    /// sets it when no Canvas is found, leaving mainPanel null, so TogglePanel checks both values.
    /// </summary>
    private bool isInitialized = false;
    /// <summary>
    /// Number of reports added since the last ClearReportList. OnReportsLoaded shows the empty-list
    /// message only when it is still zero.
    /// </summary>
    private int _loadedCount = 0;

    /// <summary>
    /// Id of the report open in the detail view. A value of -1 means none has been opened, and the
    /// reply and delete handlers do nothing while it is negative.
    /// </summary>
    private int idDangXem = -1;

    // ── Visual Constants ──
    private static readonly Color COL_BG = new Color(0.08f, 0.10f, 0.15f, 0.97f);
    private static readonly Color COL_PANEL = new Color(0.12f, 0.15f, 0.22f, 1f);
    private static readonly Color COL_TEXT = new Color(0.9f, 0.9f, 0.9f, 1f);
    private static readonly Color COL_ACCENT = new Color(0.35f, 0.65f, 1f, 1f);
    private static readonly Color COL_BTN_BLUE = new Color(0.25f, 0.45f, 0.85f, 1f);
    /// <summary>
    /// Shows or hides the admin tab. The reply input and button are switched here only while the
    /// detail view is open; otherwise MoChiTiet applies the flag the next time a report is opened.
    /// </summary>
    public void DatQuyenAdmin(bool co)
    {
        laAdmin = co;
        if (tabAdminBtn != null) tabAdminBtn.gameObject.SetActive(co);
        if (adminReplyInput != null && detailView != null && detailView.activeSelf)
        {
            adminReplyInput.gameObject.SetActive(co);
            if (adminReplyBtn != null) adminReplyBtn.gameObject.SetActive(co);
        }
    }

    /// <summary>
    /// Start runs after this object's Awake, so mainPanel here is already the assigned or freshly
    /// built panel.
    /// </summary>
    private void Start() { TuDongC.Gan(mainPanel); }

    private void Awake()
    {
        // The template is hidden before anything else, so it never appears as a real list row,
        // even on a duplicate that is about to be destroyed.
        if (mauDongBaoLoi != null) mauDongBaoLoi.SetActive(false);

        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // With no panel assigned the whole UI is built in code. Otherwise the Inspector widgets
        // are used as they are, and DatQuyenAdmin(false by default) hides the admin tab until
        // admin rights are granted.
        if (mainPanel == null)
        {
            BuildUI();
            WireEvents();
        }
        else
        {
            isInitialized = true;
            DatQuyenAdmin(laAdmin);
            WireEvents();
        }

        // Tat panel ngay dua
        if (mainPanel != null) mainPanel.SetActive(false);
    }

    /// <summary>
    /// Flips the panel between shown and hidden. If an earlier build failed because no Canvas was
    /// found (mainPanel still null), it retries the build here, and it returns quietly if that
    /// fails again.
    /// </summary>
    public void TogglePanel()
    {
        Instance = this;

        if (!isInitialized || mainPanel == null)
        {
            BuildUI();
            WireEvents();
        }

        if (mainPanel == null) return;

        bool state = !mainPanel.activeSelf;
        mainPanel.SetActive(state);

        // Each opening starts on the submit view and asks the manager for this player's reports
        // and for the admin flag. Closing sends nothing.
        if (state)
        {
            ShowSubmitView();

            if (BugReportManager.Instance != null)
            {
                BugReportManager.Instance.CmdLoadMyReports();
                BugReportManager.Instance.CmdHoiQuyenAdmin();
            }
        }
    }

    private void ShowSubmitView()
    {
        if (submitView) submitView.SetActive(true);
        if (listView) listView.SetActive(false);
        if (detailView) detailView.SetActive(false);
    }

    private void ShowListView()
    {
        if (submitView) submitView.SetActive(false);
        if (listView) listView.SetActive(true);
        if (detailView) detailView.SetActive(false);
    }

    /// <summary>
    /// Every button first has its runtime listeners removed, so calling this again after a rebuild
    /// does not stack duplicate handlers. Each block is skipped when its button is null, which
    /// allows partial Inspector setups.
    /// </summary>
    private void WireEvents()
    {
        if (closeBtn != null)
        {
            closeBtn.onClick.RemoveAllListeners();
            closeBtn.onClick.AddListener(() => { if (mainPanel) mainPanel.SetActive(false); });
        }

        if (sendBtn != null)
        {
            sendBtn.onClick.RemoveAllListeners();
            sendBtn.onClick.AddListener(OnClickSend);
        }

        if (tabSubmitBtn != null)
        {
            tabSubmitBtn.onClick.RemoveAllListeners();
            // Selected tabs turn COL_BTN_BLUE and the others turn the dim (0.22, 0.28, 0.40)
            // blue-grey.
            tabSubmitBtn.onClick.AddListener(() =>
            {
                ShowSubmitView();
                SetColor(tabSubmitBtn.gameObject, COL_BTN_BLUE);
                if (tabListBtn != null) SetColor(tabListBtn.gameObject, new Color(0.22f, 0.28f, 0.40f, 1f));
            });
        }

        if (tabListBtn != null)
        {
            tabListBtn.onClick.RemoveAllListeners();
            // The list tab asks for a fresh copy of the player's reports on every click, not only
            // when the panel opens.
            tabListBtn.onClick.AddListener(() =>
            {
                ShowListView();
                SetColor(tabListBtn.gameObject, COL_BTN_BLUE);
                if (tabSubmitBtn != null) SetColor(tabSubmitBtn.gameObject, new Color(0.22f, 0.28f, 0.40f, 1f));
                if (BugReportManager.Instance != null)
                    BugReportManager.Instance.CmdLoadMyReports();
            });
        }

        if (tabAdminBtn != null)
        {
            tabAdminBtn.onClick.RemoveAllListeners();
            // Reuses the same list view as the player's own reports, but fills it through
            // CmdAdminLoadPending and marks the tab orange, (0.75, 0.50, 0.25).
            tabAdminBtn.onClick.AddListener(() =>
            {
                ShowListView(); // hiện vùng danh sách trong khung Báo Lỗi
                SetColor(tabAdminBtn.gameObject, new Color(0.75f, 0.50f, 0.25f, 1f));
                if (tabSubmitBtn != null) SetColor(tabSubmitBtn.gameObject, new Color(0.22f, 0.28f, 0.40f, 1f));
                if (tabListBtn != null) SetColor(tabListBtn.gameObject, new Color(0.22f, 0.28f, 0.40f, 1f));
                if (BugReportManager.Instance != null)
                    BugReportManager.Instance.CmdAdminLoadPending();
            });
        }

        if (adminReplyBtn != null)
        {
            adminReplyBtn.onClick.RemoveAllListeners();
            adminReplyBtn.onClick.AddListener(() =>
            {
                // Requires an opened report. The reply text is sent as typed, with no trimming and
                // no empty check.
                if (idDangXem < 0 || adminReplyInput == null) return;
                if (BugReportManager.Instance == null) return;
                BugReportManager.Instance.CmdAdminReply(idDangXem, adminReplyInput.text);
                adminReplyInput.text = ""; // xóa ô trả lời sau khi gửi
            });
        }

        if (detailDeleteBtn != null)
        {
            detailDeleteBtn.onClick.RemoveAllListeners();
            // The view returns to the list straight after the request; it does not wait for any
            // result.
            detailDeleteBtn.onClick.AddListener(() =>
            {
                if (idDangXem < 0 || BugReportManager.Instance == null) return;
                BugReportManager.Instance.CmdDeleteReport(idDangXem); // server tải lại danh sách sau khi xoá
                if (detailView) detailView.SetActive(false);
                if (listView) listView.SetActive(true);
            });
        }

        // Going back only swaps views, so idDangXem keeps the last opened id until another report
        // is opened.
        if (detailCloseBtn != null)
        {
            detailCloseBtn.onClick.RemoveAllListeners();
            detailCloseBtn.onClick.AddListener(() =>
            {
                if (detailView) detailView.SetActive(false);
                if (listView) listView.SetActive(true);
            });
        }
    }

    // ── ClearReportList ──────────────────────────────────────────────────────
    public void ClearReportList()
    {
        // Starts a refill by resetting _loadedCount and removing rows. Children are collected
        // first and destroyed afterwards, so the loop over listContainer never runs while rows are
        // being removed. Unity's Destroy takes effect at the end of the frame, so old rows stay
        // children until then.
        if (listContainer == null) return;

        _loadedCount = 0;

        // Xóa các dòng đang hiện, giữ lại dòng mẫu
        var cacDong = new List<Transform>();
        foreach (Transform o in listContainer)
        {
            if (mauDongBaoLoi != null && o.gameObject == mauDongBaoLoi) continue; // giữ lại dòng mẫu
            cacDong.Add(o);
        }
        foreach (var o in cacDong) Destroy(o.gameObject);
    }

    // ── AddReportToList ──
    // Đếm thêm một báo lỗi rồi dựng dòng cho nó (từ dòng mẫu nếu có).
    public void AddReportToList(BugReportData report)
    {
        // Counts the report even when a row cannot be built, because the count drives the empty
        // message, not the row total.
        if (listContainer == null) return;
        _loadedCount++;
        BuildReportItem(report);
    }

    /// <summary>
    /// Call after the last AddReportToList. For example: Clear sets the count to 0, three Adds
    /// raise it to 3, and no message is added; with no Adds it stays 0 and a grey placeholder line
    /// is appended to the list.
    /// </summary>
    public void OnReportsLoaded()
    {
        if (listContainer == null) return;

        if (_loadedCount == 0)
        {
            GameObject emptyObj = new GameObject("EmptyText");
            emptyObj.transform.SetParent(listContainer, false);
            emptyObj.AddComponent<LayoutElement>().preferredHeight = 40;
            emptyObj.AddComponent<RectTransform>();
            TextMeshProUGUI emptyTxt = AddText(emptyObj.transform, "Hiện tại chưa có báo cáo nào.", 14, false);
            emptyTxt.color = Color.gray;
            var emptyRt = emptyTxt.GetComponent<RectTransform>();
            emptyRt.anchorMin = Vector2.zero; emptyRt.anchorMax = Vector2.one; emptyRt.sizeDelta = Vector2.zero;
        }
    }

    /// <summary>
    /// Wraps the message in green or red TMP rich-text color tags depending on success.
    /// </summary>
    public void OnSubmitResult(bool success, string message)
    {
        if (submitFeedbackText)
            submitFeedbackText.text = success ? "<color=green>" + message + "</color>" : "<color=red>" + message + "</color>";
    }

    // ── Gửi báo cáo ──────────────────────────────────────────────────────────
    private void OnClickSend()
    {
        // Both fields are trimmed before checking, so input made only of spaces counts as empty.
        // For example, "  " becomes "" and shows the red prompt without sending anything.
        if (titleInput == null || contentInput == null) return;

        string title = titleInput.text.Trim();
        string content = contentInput.text.Trim();

        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(content))
        {
            if (submitFeedbackText) submitFeedbackText.text = "<color=red>Vui lòng nhập đầy đủ tiêu đề và nội dung !</color>";
            return;
        }

        // On sending, the fields are cleared and a green thank-you is shown at once. A later
        // OnSubmitResult call can overwrite that feedback line.
        if (BugReportManager.Instance != null)
        {
            BugReportManager.Instance.CmdSubmitBugReport(title, content);
            titleInput.text = "";
            contentInput.text = "";
            if (submitFeedbackText) submitFeedbackText.text = "<color=green>Đã gửi báo cáo. Cảm ơn bạn đã góp ý</color>";
        }
        else
        {
            // Fallback nếu không online 
            if (submitFeedbackText) submitFeedbackText.text = "<color=red>Lỗi kết nối Server.</color>";
        }
    }

    /// <summary>
    /// BuildUI parents mainPanel to a Canvas that may be a parent or a sibling of this object, so
    /// the panel is destroyed explicitly rather than left behind.
    /// </summary>
    private void OnDestroy()
    {
        if (mainPanel != null) Destroy(mainPanel);
    }

    // ==========================================
    // DỰNG GIAO DIỆN THEO CODE (FALLBACK)
    // ==========================================

    private void BuildUI()
    {
        // Guard against building twice. Because isInitialized is set before the Canvas lookup, a
        // failed lookup still leaves mainPanel null, so TogglePanel can call this again.
        if (isInitialized && mainPanel != null) return;
        isInitialized = true;

        // The Canvas is searched on this object first, then its parents, then its children.
        Canvas cv = GetComponent<Canvas>();
        if (cv == null) cv = GetComponentInParent<Canvas>();
        if (cv == null) cv = GetComponentInChildren<Canvas>();
        if (cv == null) { Debug.LogError("[BugReportUI] Khong the tim thay Canvas de tao UI!"); return; }

        // Main Panel
        mainPanel = CreateBox(cv.transform, "BugReport_MainPanel", new Vector2(620, 520), Vector2.zero);
        SetColor(mainPanel, COL_BG);

        // Header
        GameObject header = CreateBox(mainPanel.transform, "Header", new Vector2(620, 50), new Vector2(0, 255));
        SetColor(header, COL_PANEL);
        AddText(header.transform, "Báo Lỗi - Hỗ Trợ Người Chơi", 20, true).color = COL_ACCENT;
        closeBtn = CreateButton(header.transform, "X", new Vector2(40, 40), new Vector2(285, 0));
        SetColor(closeBtn.gameObject, new Color(0.7f, 0.15f, 0.15f, 1f));
        closeBtn.GetComponentInChildren<TextMeshProUGUI>().text = "X";

        // Tabs Header Row
        GameObject tabRow = CreateBox(mainPanel.transform, "TabRow", new Vector2(620, 38), new Vector2(0, 215));
        SetColor(tabRow, new Color(0.09f, 0.12f, 0.18f, 1f));

        // Three 190-wide tabs at x = -205, 0 and 205 span -300..-110, -95..95 and 110..300,
        // leaving 15-unit gaps inside the 620-wide row.
        tabSubmitBtn = CreateButton(tabRow.transform, "Tab_Submit", new Vector2(190, 34), new Vector2(-205, 0));
        tabSubmitBtn.GetComponentInChildren<TextMeshProUGUI>().text = "Gửi Báo Cáo";
        tabSubmitBtn.GetComponentInChildren<TextMeshProUGUI>().fontSize = 14;
        SetColor(tabSubmitBtn.gameObject, COL_BTN_BLUE);

        tabListBtn = CreateButton(tabRow.transform, "Tab_List", new Vector2(190, 34), new Vector2(0, 0));
        tabListBtn.GetComponentInChildren<TextMeshProUGUI>().text = "Danh Sách Của Tôi";
        tabListBtn.GetComponentInChildren<TextMeshProUGUI>().fontSize = 14;
        SetColor(tabListBtn.gameObject, new Color(0.22f, 0.28f, 0.40f, 1f));

        // Nút tab Admin
        tabAdminBtn = CreateButton(tabRow.transform, "Tab_Admin", new Vector2(190, 34), new Vector2(205, 0));
        tabAdminBtn.GetComponentInChildren<TextMeshProUGUI>().text = "Chờ Xử Lý (Admin)";
        tabAdminBtn.GetComponentInChildren<TextMeshProUGUI>().fontSize = 14;
        SetColor(tabAdminBtn.gameObject, new Color(0.45f, 0.30f, 0.20f, 1f));
        // Hidden until DatQuyenAdmin(true) shows it.
        tabAdminBtn.gameObject.SetActive(false);

        // The submit and list views share the same 590x430 rect at y = -25, so they overlap and
        // depend on the Show methods keeping only one of them active.
        BuildSubmitView(mainPanel.transform);
        BuildListView(mainPanel.transform);
        BuildDetailView(mainPanel.transform);
    }

    private void BuildSubmitView(Transform parent)
    {
        submitView = CreateBox(parent, "SubmitView", new Vector2(590, 430), new Vector2(0, -25));
        SetColor(submitView, Color.clear);

        // Title Label
        var lblTitle = AddText(submitView.transform, "Tiêu đề:", 14, true);
        lblTitle.GetComponent<RectTransform>().anchoredPosition = new Vector2(-210, 185);
        lblTitle.color = COL_TEXT;
        titleInput = CreateInputField(submitView.transform, "Input_Title", new Vector2(570, 42), new Vector2(0, 155), false);

        // Content Label
        var lblContent = AddText(submitView.transform, "Nội dung mô tả lỗi:", 14, true);
        lblContent.GetComponent<RectTransform>().anchoredPosition = new Vector2(-195, 110);
        lblContent.color = COL_TEXT;
        contentInput = CreateInputField(submitView.transform, "Input_Content", new Vector2(570, 220), new Vector2(0, -15), true);

        submitFeedbackText = AddText(submitView.transform, "", 14, false);
        submitFeedbackText.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -140);
        submitFeedbackText.GetComponent<RectTransform>().sizeDelta = new Vector2(560, 40);
        submitFeedbackText.alignment = TextAlignmentOptions.Center;

        sendBtn = CreateButton(submitView.transform, "Btn_Send", new Vector2(200, 44), new Vector2(0, -185));
        sendBtn.GetComponentInChildren<TextMeshProUGUI>().text = "Gửi Báo Cáo";
    }

    private void BuildListView(Transform parent)
    {
        listView = CreateBox(parent, "ListView", new Vector2(590, 430), new Vector2(0, -25));
        SetColor(listView, Color.clear);
        listView.SetActive(false);

        // Rows are stacked with 8-unit spacing and padding. Width is controlled and
        // force-expanded, so a row's own width of 0 is stretched to the container.
        // childControlHeight is false, so each row keeps the height it sets itself, 68 for rows
        // built in code.
        VerticalLayoutGroup vlg = listView.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = 8;
        vlg.padding = new RectOffset(8, 8, 8, 8);
        vlg.childControlWidth = true;
        vlg.childControlHeight = false;
        vlg.childForceExpandWidth = true;
        vlg.childAlignment = TextAnchor.UpperCenter;
        // In the built UI the list view itself is the row container, so rows are added directly
        // under it without a scroll area.
        listContainer = listView.transform;
    }

    /// <summary>
    /// The detail texts are filled later by MoChiTiet. This method only creates them, the
    /// separators and the bottom row of buttons at y = -185.
    /// </summary>
    private void BuildDetailView(Transform parent)
    {
        detailView = CreateBox(parent, "DetailView", new Vector2(590, 450), new Vector2(0, -15));
        SetColor(detailView, COL_PANEL);
        detailView.SetActive(false);

        detailTitleTxt = AddText(detailView.transform, "", 16, true);
        detailTitleTxt.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 205);
        detailTitleTxt.GetComponent<RectTransform>().sizeDelta = new Vector2(560, 30);
        detailTitleTxt.color = COL_ACCENT;

        GameObject sep1 = CreateBox(detailView.transform, "Sep1", new Vector2(560, 2), new Vector2(0, 185));
        SetColor(sep1, new Color(1f, 1f, 1f, 0.2f));

        // Content 
        var lblCtn = AddText(detailView.transform, "Nội dung:", 12, false);
        lblCtn.color = Color.gray;
        lblCtn.GetComponent<RectTransform>().anchoredPosition = new Vector2(-250, 170);
        detailContentTxt = AddText(detailView.transform, "", 14, false);
        detailContentTxt.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 110);
        detailContentTxt.GetComponent<RectTransform>().sizeDelta = new Vector2(560, 100);
        detailContentTxt.alignment = TextAlignmentOptions.TopLeft;

        GameObject sep2 = CreateBox(detailView.transform, "Sep2", new Vector2(560, 2), new Vector2(0, 50));
        SetColor(sep2, new Color(1f, 1f, 1f, 0.2f));

        // Admin Reply
        var lblRep = AddText(detailView.transform, "Phản hồi từ Admin:", 12, false);
        lblRep.color = new Color(0.5f, 1f, 0.5f, 1f);
        lblRep.GetComponent<RectTransform>().anchoredPosition = new Vector2(-220, 35);
        detailAdminReplyTxt = AddText(detailView.transform, "", 14, false);
        detailAdminReplyTxt.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -40);
        detailAdminReplyTxt.GetComponent<RectTransform>().sizeDelta = new Vector2(560, 120);
        detailAdminReplyTxt.alignment = TextAlignmentOptions.TopLeft;

        detailDateTxt = AddText(detailView.transform, "", 12, false);
        detailDateTxt.color = Color.gray;
        detailDateTxt.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -135);
        detailDateTxt.GetComponent<RectTransform>().sizeDelta = new Vector2(560, 30);
        detailDateTxt.alignment = TextAlignmentOptions.Center;

        detailCloseBtn = CreateButton(detailView.transform, "Btn_DetailClose", new Vector2(150, 40), new Vector2(0, -185));
        detailCloseBtn.GetComponentInChildren<TextMeshProUGUI>(true).text = "Quay Lại";

        // Nút xoá báo cáo — server chỉ cho xoá báo cáo admin đã trả lời
        detailDeleteBtn = CreateButton(detailView.transform, "Btn_DetailDelete", new Vector2(120, 40), new Vector2(-200, -185));
        detailDeleteBtn.GetComponentInChildren<TextMeshProUGUI>(true).text = "Xoá";

        // Ô nhập + nút trả lời — chỉ  admin thấy
        adminReplyInput = CreateInputField(detailView.transform, "Input_AdminReply", new Vector2(400, 40), new Vector2(-95, -185), false);
        adminReplyBtn = CreateButton(detailView.transform, "Btn_AdminReply", new Vector2(120, 40), new Vector2(175, -185));
        adminReplyBtn.GetComponentInChildren<TextMeshProUGUI>(true).text = "Trả Lời";

        // The reply controls start hidden. MoChiTiet and DatQuyenAdmin show them only for admins.
        adminReplyInput.gameObject.SetActive(false);
        adminReplyBtn.gameObject.SetActive(false);
    }

    // ── TaoDongTuMau ──

    /// <summary>
    /// Dùng dòng mẫu trong Inspector để tạo dòng danh sách. Trả về true nếu dựng được,
    /// false nếu dòng mẫu thiếu component DongDanhSachUI.
    /// </summary>
    private bool TaoDongTuMau(BugReportData report)
    {
        // The clone is parented straight into listContainer, and it must be activated because the
        // template was deactivated in Awake.
        GameObject o = Instantiate(mauDongBaoLoi, listContainer);
        o.SetActive(true);

        var dong = o.GetComponent<DongDanhSachUI>();
        // A clone without DongDanhSachUI is destroyed and false is returned, so BuildReportItem
        // falls back to building the row in code.
        if (dong == null)
        {
            Debug.LogWarning("[BugReport] Dòng mẫu '" + mauDongBaoLoi.name + "' thiếu component DongDanhSachUI.");
            Destroy(o);
            return false;
        }

        // The third argument is true for any status other than 0, matching the built rows, where
        // only status 0 counts as pending.
        dong.DienBaoLoi(report.title, report.createdAt, report.status != 0);

        // Both the view button and the whole-row button open the same detail, through lambdas that
        // capture rp.
        var rp = report;
        dong.GanNut(dong.nut1, () => MoChiTiet(rp));
        dong.GanNut(dong.nutCaDong, () => MoChiTiet(rp));
        return true;
    }

    // ── MoChiTiet ──
    // Điền chữ vào khung chi tiết rồi mở nó; ô trả lời chỉ hiện khi là admin.
    private void MoChiTiet(BugReportData report)
    {
        // Each text is set only if assigned. An empty or null admin reply shows an italic
        // placeholder instead of a blank area.
        if (detailTitleTxt != null) detailTitleTxt.text = report.title;
        if (detailContentTxt != null) detailContentTxt.text = report.content;
        if (detailAdminReplyTxt != null) detailAdminReplyTxt.text =
            string.IsNullOrEmpty(report.adminReply) ? "<i>(Chưa có phản hồi)</i>" : report.adminReply;
        if (detailDateTxt != null) detailDateTxt.text = "Gửi: " + report.createdAt;

        // Stored so that the reply and delete handlers in WireEvents act on this report.
        idDangXem = report.id;

        // Chỉ admin mới thấy ô trả lời 
        if (adminReplyInput != null) adminReplyInput.gameObject.SetActive(laAdmin);
        if (adminReplyBtn != null) adminReplyBtn.gameObject.SetActive(laAdmin);

        // Xóa ô trả lời cũ 
        if (laAdmin && adminReplyInput != null) adminReplyInput.text = "";

        if (listView != null) listView.SetActive(false);
        if (detailView != null) detailView.SetActive(true);
    }

    /// <summary>
    /// Uses the Inspector template when there is one and it clones correctly. Otherwise it builds a
    /// 68-high row in code, with the title in the top half, the date in the bottom half, and a
    /// status label and a view button on the right.
    /// </summary>
    private void BuildReportItem(BugReportData report)
    {
        // Ưu tiên Tạo từ dòng mẫu đã chỉ định trong Inspector
        if (mauDongBaoLoi != null && TaoDongTuMau(report)) return;

        // Không có dòng mẫu hoặc thiếu component => code tự dựng như cũ, không gì thay đổi.



        // Item row
        GameObject row = new GameObject("ReportItem_" + report.id, typeof(RectTransform));
        row.transform.SetParent(listContainer, false);
        row.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 68);
        row.AddComponent<Image>().color = new Color(0.15f, 0.18f, 0.25f, 1f);

        // Tiêu đề
        TextMeshProUGUI titleT = AddText(row.transform, report.title, 14, true);
        RectTransform trt = titleT.GetComponent<RectTransform>();
        trt.anchorMin = new Vector2(0f, 0.5f); trt.anchorMax = new Vector2(1f, 1f);
        // The title and the date both keep 100 units free on the right for the status label and
        // the view button.
        trt.offsetMin = new Vector2(10, 0); trt.offsetMax = new Vector2(-100, -5);
        titleT.alignment = TextAlignmentOptions.BottomLeft;

        // Ngày tạo 
        TextMeshProUGUI dateT = AddText(row.transform, report.createdAt, 12, false);
        dateT.color = Color.gray;
        RectTransform drt = dateT.GetComponent<RectTransform>();
        drt.anchorMin = new Vector2(0f, 0f); drt.anchorMax = new Vector2(1f, 0.5f);
        drt.offsetMin = new Vector2(10, 5); drt.offsetMax = new Vector2(-100, 0);
        dateT.alignment = TextAlignmentOptions.TopLeft;

        // Trạng thái 
        string stText = report.status == 0 ? "<color=yellow>Đang chờ</color>" : "<color=green>Đã trả lời</color>";
        TextMeshProUGUI statT = AddText(row.transform, stText, 12, true);
        RectTransform srt = statT.GetComponent<RectTransform>();
        srt.anchorMin = new Vector2(1f, 0.5f); srt.anchorMax = new Vector2(1f, 1f);
        srt.pivot = new Vector2(1f, 0.5f); srt.sizeDelta = new Vector2(100, 20);
        srt.anchoredPosition = new Vector2(-10, -5); statT.alignment = TextAlignmentOptions.BottomRight;

        // Nút Xem
        Button viewBtn = CreateButton(row.transform, "BtnView", new Vector2(70, 30), new Vector2(-110, -15));
        RectTransform vrt = viewBtn.GetComponent<RectTransform>();
        vrt.anchorMin = new Vector2(1f, 0.5f); vrt.anchorMax = new Vector2(1f, 0.5f); vrt.pivot = new Vector2(1f, 0.5f);
        viewBtn.GetComponentInChildren<TextMeshProUGUI>(true).text = "Xem";
        SetColor(viewBtn.gameObject, COL_BTN_BLUE);
        // A new button needs no listener removal. The lambda captures report, so each row opens
        // its own entry.
        viewBtn.onClick.AddListener(() => MoChiTiet(report));
    }

    // ==========================================
    // UI HELPER METHODS
    // ==========================================

    private GameObject CreateBox(Transform parent, string name, Vector2 size, Vector2 pos)
    {
        // Every box gets an Image (white by default), so SetColor, which does nothing on objects
        // without an Image, works on it.
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        go.AddComponent<Image>();
        return go;
    }

    private void SetColor(GameObject go, Color c)
    {
        Image img = go.GetComponent<Image>();
        if (img != null) img.color = c;
    }

    /// <summary>
    /// The text object is created with a RectTransform, so callers can position it right away
    /// through GetComponent&lt;RectTransform&gt;.
    /// </summary>
    private TextMeshProUGUI AddText(Transform parent, string text, float size, bool isBold)
    {
        GameObject go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        if (isBold) t.fontStyle = FontStyles.Bold;
        return t;
    }

    /// <summary>
    /// The label is stretched to fill the button with anchors 0..1 and a zero sizeDelta. Its
    /// default text "Button" is overwritten by the callers.
    /// </summary>
    private Button CreateButton(Transform parent, string name, Vector2 size, Vector2 pos)
    {
        GameObject go = CreateBox(parent, name, size, pos);
        Button btn = go.AddComponent<Button>();
        TextMeshProUGUI t = AddText(go.transform, "Button", 14, true);
        t.alignment = TextAlignmentOptions.Center;
        t.color = Color.white;
        RectTransform bt = t.GetComponent<RectTransform>();
        bt.anchorMin = Vector2.zero; bt.anchorMax = Vector2.one; bt.sizeDelta = Vector2.zero;
        return btn;
    }

    /// <summary>
    /// Builds a TMP input field on a dark background. The text area is inset 10 units horizontally
    /// and 5 vertically, and RectMask2D clips text to it. The text component and viewport must be
    /// assigned for the field to display typed text.
    /// </summary>
    private TMP_InputField CreateInputField(Transform parent, string name, Vector2 size, Vector2 pos, bool multiLine)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.sizeDelta = size; rt.anchoredPosition = pos;
        go.AddComponent<Image>().color = new Color(0.05f, 0.07f, 0.1f, 1f);

        TMP_InputField inf = go.AddComponent<TMP_InputField>();
        GameObject txtArea = new GameObject("TextArea", typeof(RectTransform));
        txtArea.transform.SetParent(go.transform, false);
        RectTransform tart = txtArea.GetComponent<RectTransform>();
        tart.anchorMin = Vector2.zero; tart.anchorMax = Vector2.one;
        tart.offsetMin = new Vector2(10, 5); tart.offsetMax = new Vector2(-10, -5);
        txtArea.AddComponent<RectMask2D>();

        TextMeshProUGUI txtProt = AddText(txtArea.transform, "", 14, false);
        RectTransform trt = txtProt.GetComponent<RectTransform>();
        trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one; trt.sizeDelta = Vector2.zero;
        txtProt.color = Color.white;

        inf.textComponent = txtProt;
        inf.textViewport = tart;
        // Multi-line fields use MultiLineSubmit, where text wraps over several lines but Enter
        // submits, and the text is aligned top-left. Single-line fields keep TMP's default line
        // type.
        if (multiLine)
        {
            inf.lineType = TMP_InputField.LineType.MultiLineSubmit;
            txtProt.alignment = TextAlignmentOptions.TopLeft;
        }
        return inf;
    }
}
