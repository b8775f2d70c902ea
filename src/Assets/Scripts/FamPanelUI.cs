/*
 * Drives the guild ("fam") screen: it either reuses panels assigned in the scene or builds them in
 * code, then shows the main panel, the browse panel, the leaderboard, an icon picker, a shared
 * dialog and a small open button. User actions go to the server through PlayerFam.Local commands,
 * and the server's JSON replies come back through the public Show* methods, which parse them and
 * rebuild rows under listContent or other content roots. Shared state (currentTab, info, the
 * football caches and the pending dialog and icon callbacks) links a request to the reply that
 * renders it. Reply handlers for list tabs drop data when currentTab no longer matches. Awake must
 * run BuildUI before WireEvents, because wiring reads the button fields that BuildUI may create.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Giao diện FAM. Nút nhỏ luôn hiện ở góc trái "🏰 Fam" mở bảng chính.
/// </summary>
public class FamPanelUI : MonoBehaviour
{
    /// <summary>
    /// Single live instance: Awake sets it or destroys any later copy, and OnDestroy clears it only
    /// when this object is the one stored.
    /// </summary>
    public static FamPanelUI Instance;

    // =====================================================================
    //  TRẠNG THÁI
    // =====================================================================
    private enum Tab
    {
        /// <summary>
        /// Order matters: UpdateTabVisuals and WireEvents map tabButtons[i] to (Tab)i, so Info is 0
        /// and Football is 4, and the tab buttons must be laid out in this same order.
        /// </summary>
        Info,
        Members,
        Apps,
        Warehouse,
        Football
    }

    /// <summary>
    /// Bỏ tick nếu bạn muốn TỰ chọn màu nút trong Inspector.
    ///
    /// Để tick thì code ghi đè màu nền từng nút theo ý nghĩa của nó
    /// (đỏ = nguy hiểm, xanh = đồng ý...). Đó là lý do màu bạn chỉnh
    /// tay bị mất mỗi lần bảng vẽ lại.
    /// </summary>
    [Tooltip("BỎ TICK nếu bạn muốn tự chọn màu nút trong Inspector.\n\n" +
             "Để tick thì code ghi đè màu nền từng nút theo ý nghĩa của nó " +
             "(đỏ = nguy hiểm, xanh = đồng ý...). Đó là lý do màu bạn chỉnh " +
             "tay bị mất mỗi lần bảng vẽ lại.")]
    [SerializeField] private bool codeDatMauNut = true;

    /// <summary>
    /// Reset to Info by Open; the Show* list handlers compare against it and ignore replies meant
    /// for another tab.
    /// </summary>
    private Tab currentTab = Tab.Info;
    /// <summary>
    /// Football data cached between replies; each reply replaces one piece and, if the Football tab
    /// is current, the whole tab is rebuilt from all three. A reply that fails to parse sets its
    /// field to null.
    /// </summary>
    private FbInfoData fbInfo;
    private FbSquadList fbSquad;
    private FbMatchList fbMatches;

    /// <summary>
    /// User ids picked locally for the football roster; being a set, one user can only be counted
    /// once. It is cleared only when entering the Football tab from another tab, and overwritten
    /// from the server's squad once the fam is registered.
    /// </summary>
    private readonly HashSet<string> fbSelected = new HashSet<string>();

    // ---------------- Bảng chính ----------------
    [Header("Bảng chính")]
    [SerializeField] private GameObject root;
    /// <summary>
    /// When root is assigned in the Inspector, BuildUI keeps these scene objects; otherwise BuildUI
    /// creates every one of them and assigns these fields.
    /// </summary>
    [SerializeField] private GameObject panel;
    [SerializeField] private TextMeshProUGUI headerText;
    [SerializeField] private TextMeshProUGUI bodyText;
    [SerializeField] private RectTransform listContent;
    [SerializeField] private GameObject listRoot;
    /// <summary>
    /// Index i must be the button for (Tab)i; BuildUI only warns when fewer than SO_THE_CAN_CO are
    /// assigned.
    /// </summary>
    [SerializeField] private Button[] tabButtons;
    [SerializeField] private GameObject noFamRoot;
    /// <summary>
    /// RefreshCurrentTab always sets noFamRoot and hasFamRoot to opposite visibility from famId.
    /// </summary>
    [SerializeField] private GameObject hasFamRoot;
    [SerializeField] private Transform actionBar;
    /// <summary>
    /// Catcher buttons are the dimmed full-screen backgrounds; WireEvents makes a click on them
    /// close their own panel, like the close button.
    /// </summary>
    [SerializeField] private Button mainCatcher;
    [SerializeField] private Button mainCloseBtn;
    [SerializeField] private Button createBtn;
    [SerializeField] private Button findBtn;

    // ---------------- Bảng tìm fam ----------------
    [Header("Bảng tìm fam")]
    [SerializeField] private GameObject browseRoot;
    /// <summary>
    /// browseContent receives one row per fam from ShowBrowse; browseSearch text is sent as the
    /// filter by RequestBrowse.
    /// </summary>
    [SerializeField] private RectTransform browseContent;
    [SerializeField] private TMP_InputField browseSearch;
    [SerializeField] private Button browseSearchBtn;
    [SerializeField] private Button browseCloseBtn;
    [SerializeField] private Button browseCatcher;

    // ---------------- Bảng xếp hạng ----------------
    [Header("Bảng xếp hạng")]
    [SerializeField] private GameObject lbRoot;
    /// <summary>
    /// lbText only carries the "no fam yet" message; real leaderboard rows are added as its
    /// siblings and it is hidden while they show.
    /// </summary>
    [SerializeField] private TextMeshProUGUI lbText;
    /// <summary>
    /// Its minHeight is dropped to 60 whenever the message is shown.
    /// </summary>
    [SerializeField] private LayoutElement lbTextLayout;
    [SerializeField] private Button lbCloseBtn;
    [SerializeField] private Button lbCatcher;

    // ---------------- Hộp thoại ----------------
    [Header("Hộp thoại")]
    [SerializeField] private GameObject dlgRoot;
    /// <summary>
    /// One dialog serves both confirm and prompt; dlgInput is hidden for confirms, so DialogOk
    /// passes an empty string then.
    /// </summary>
    [SerializeField] private TextMeshProUGUI dlgText;
    [SerializeField] private TMP_InputField dlgInput;
    [SerializeField] private Button dlgOk;
    [SerializeField] private Button dlgCancel;
    [SerializeField] private Button dlgCatcher;

    // ------------- Bảng chọn icon fam -------------
    [Header("Bảng chọn icon fam")]
    [SerializeField] private GameObject iconRoot;
    /// <summary>
    /// iconContent is cleared and refilled by ShowIconPicker each time it opens.
    /// </summary>
    [SerializeField] private RectTransform iconContent;
    [SerializeField] private TextMeshProUGUI iconTitle;
    [SerializeField] private Button iconCloseBtn;
    [SerializeField] private Button iconCatcher;

    /// <summary>
    /// Các icon động trên dòng bảng xếp hạng, gom lúc vẽ để <see cref="Update"/>
    /// khỏi phải quét cả cây.
    /// </summary>
    private readonly List<KeyValuePair<Image, FamIconEntry>> lbIconDong = new List<KeyValuePair<Image, FamIconEntry>>();

    /// <summary>
    /// Icon fam bên trái dòng tiêu đề trên bảng chính. Ẩn khi chưa có fam
    /// hoặc fam chưa có icon.
    /// </summary>
    [Header("Icon fam hiện tại (góc bảng chính)")]
    [SerializeField] private Image headerIcon;
    /// <summary>
    /// Set by ShowInfo from the fam's icon id; Update uses it to animate headerIcon.
    /// headerIconLastSprite remembers the sprite last assigned so Update only writes on a frame
    /// change.
    /// </summary>
    private FamIconEntry headerIconEntry;
    private Sprite headerIconLastSprite;

    // ---------------- Nút mở ----------------
    [Header("Nút mở bảng")]
    [SerializeField] private GameObject openButtonRoot;
    /// <summary>
    /// WireEvents binds this to Open.
    /// </summary>
    [SerializeField] private Button openBtn;

    // =====================================================================
    //  Ô MẪU — để trống thì code tự dựng như cũ.
    //
    //  Gắn mẫu thì bảng nhân bản mẫu của bạn thay vì tự dựng.
    //  Yêu cầu bên trong ô mẫu (đặt tên ĐÚNG tên, sai là không nhận):
    //      Ô mẫu           → có Label (TextMeshProUGUI)       [mauDong]
    //      Ô mẫu nút       → có Text  (TextMeshProUGUI)       [mauNutDong]
    //      Ô mẫu icon      → có Img (Image) + Label            [mauOIcon]
    //      Ô mẫu nút hành động → có Text (TextMeshProUGUI)    [mauNutHanhDong]
    // =====================================================================
    [Header("Ô mẫu (để trống thì code tự dựng như cũ)")]
    [Tooltip("MỘT DÒNG trong mọi danh sách: thành viên, đơn xin vào, kho, xếp hạng.\n" +
             "Cần một object con tên 'Label' mang TextMeshProUGUI để code điền chữ vào.")]
    [SerializeField] private GameObject mauDong;

    /// <summary>
    /// Each row button is cloned into the row and renamed "Btn" plus its index, which AddRowButton
    /// relies on when counting and re-laying buttons.
    /// </summary>
    [Tooltip("NÚT nhỏ gắn bên phải một dòng (Duyệt / Từ chối / Đuổi...).\n" +
             "Cần một object con tên 'Text' mang TextMeshProUGUI.")]
    [SerializeField] private GameObject mauNutDong;

    [Tooltip("MỘT Ô trong bảng chọn icon fam.\n" +
             "Cần object con tên 'Img' (Image, chỗ đặt ảnh icon) và 'Label' (TextMeshProUGUI).")]
    [SerializeField] private GameObject mauOIcon;

    [Tooltip("NÚT trên thanh hành động dưới đáy bảng (Nông trại, Góp vàng, Rời fam...).\n" +
             "Cần một object con tên 'Text' mang TextMeshProUGUI.")]
    [SerializeField] private GameObject mauNutHanhDong;

    /// <summary>
    /// Pending dialog and icon-picker actions; CloseDialog and CloseIconPicker null them, so each
    /// is fired at most once per opening.
    /// </summary>
    private Action<string> dlgCallback;
    private Action<string> iconCallback;
    /// <summary>
    /// Last fam info parsed by ShowInfo; null until the first good reply. Role checks, the action
    /// bar and the distribute prompt all read it, so they show member-level behaviour until it
    /// arrives.
    /// </summary>
    private FamInfoData info;

    /// <summary>
    /// Kích thước ô kho fam (rộng, cao, khoảng cách) và chiều cao một dòng danh sách.
    /// </summary>
    private const float KHO_O_RONG = 132f;
    /// <summary>
    /// Used by VeLuoiKho: each warehouse cell is 132 by 168 with 12 between cells.
    /// </summary>
    private const float KHO_O_CAO = 168f;
    private const float KHO_O_CACH = 12f;
    /// <summary>
    /// Content of the horizontal button row under actionBar; created once by HangNutHanhDong and
    /// reused, null before that.
    /// </summary>
    private RectTransform hangNut;
    /// <summary>
    /// Height forced onto every row cloned from mauDong.
    /// </summary>
    private const float CAO_DONG = 72f;

    /// <summary>
    /// Số thẻ bảng Fam cần có: Thông tin, Thành viên, Đơn xin, Kho fam, Đá bóng.
    /// </summary>
    public const int SO_THE_CAN_CO = 5;

    // =====================================================================
    //  UNITY
    // =====================================================================

    /// <summary>
    /// Lấy chữ trong ô: con tên [ten], thiếu thì chữ bất kỳ bên trong.
    /// </summary>
    private static TextMeshProUGUI TimChu(GameObject g, string ten)
    {
        // Prefers the named child's TextMeshProUGUI; if the child is missing or has none, falls
        // back to the first one anywhere below g, inactive objects included. Null g gives null.
        if (g == null) return null;
        var c = g.transform.Find(ten);
        if (c != null)
        {
            var t = c.GetComponent<TextMeshProUGUI>();
            if (t != null) return t;
        }
        return g.GetComponentInChildren<TextMeshProUGUI>(true);
    }

    /// <summary>
    /// Nhân bản một ô mẫu và bật nó lên.
    /// </summary>
    private GameObject NhanBan(GameObject mau, Transform cha)
    {
        // Clones are switched on because TatOMau leaves the templates inactive and a clone copies
        // that state.
        var g = Instantiate(mau, cha);
        g.SetActive(true);
        return g;
    }

    private void Awake()
    {
        // A second panel in the scene destroys itself and returns before building or wiring
        // anything.
        if (Instance == null) Instance = this;
        else
        {
            Destroy(gameObject);
            return;
        }

        // Must run first: it either keeps scene references or creates all panels and fills the
        // button fields that WireEvents reads.
        BuildUI();

        TuDongC.Gan(root);

        // Binds every close, catcher, tab and action button; Wire removes old listeners first, so
        // scene-set listeners are replaced.
        WireEvents();

        // Tắt các ô mẫu sau khi BuildUI xong; bản nhân bản tự bật lại.
        TatOMau();

        // Starts with every panel hidden and both pending callbacks cleared.
        CloseAll();
    }

    /// <summary>
    /// Tắt bốn ô mẫu (dòng, nút dòng, icon, nút hành động) và cha chung của
    /// chúng, trừ khi cha là chính bảng này.
    /// </summary>
    private void TatOMau()
    {
        // The shared parent is taken from the first assigned template only, so the templates are
        // expected to sit under one holder object.
        Transform cha = null;
        foreach (var m in new GameObject[] { mauDong, mauNutDong, mauOIcon, mauNutHanhDong })
        {
            if (m == null) continue;
            if (cha == null) cha = m.transform.parent;
            m.SetActive(false);
        }
        // The holder is switched off too, unless it is this panel's own object, which would
        // disable the whole UI.
        if (cha != null && cha != transform && cha.gameObject != gameObject)
            cha.gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        // Subscribed only while enabled and removed in OnDisable, so a disabled panel receives no
        // state callbacks.
        PlayerFam.OnFamStateChanged += OnFamStateChanged;
    }

    private void OnDisable()
    {
        PlayerFam.OnFamStateChanged -= OnFamStateChanged;
    }

    private void OnDestroy()
    {
        // Clears the static only if it still points here, so destroying a rejected duplicate
        // leaves the real instance in place.
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // The open button is visible exactly while a local player exists; the activeSelf
        // comparison avoids calling SetActive every frame.
        bool moBang = PlayerFam.Local != null;
        if (openButtonRoot != null && openButtonRoot.activeSelf != moBang)
            openButtonRoot.SetActive(moBang);

        // Icon fam động trên bảng chính: chỉ đổi sprite khi khung hình đổi.
        if (headerIconEntry != null && headerIconEntry.IsAnimated &&
            headerIcon != null && headerIcon.gameObject.activeInHierarchy)
        {
            // GetFrameAt picks the frame for the current time; writing only when it differs from
            // the cached sprite keeps frame-to-frame work to a comparison.
            var f = headerIconEntry.GetFrameAt(Time.time);
            if (f != null && f != headerIconLastSprite)
            {
                headerIcon.sprite = f;
                headerIconLastSprite = f;
            }
        }

        // Icon động trên dòng của bảng xếp hạng — dùng list đã gom lúc vẽ.
        if (lbIconDong.Count > 0 && lbRoot != null && lbRoot.activeInHierarchy)
        {
            // Entries whose Image has been destroyed compare equal to null and are skipped;
            // ShowLeaderboard clears and refills this list whenever rows are rebuilt.
            for (int i = 0; i < lbIconDong.Count; i++)
            {
                var img = lbIconDong[i].Key;
                if (img == null) continue;
                var f = lbIconDong[i].Value.GetFrameAt(Time.time);
                if (f != null && img.sprite != f) img.sprite = f;
            }
        }
    }

    private void OnFamStateChanged()
    {
        // Fam changes only trigger new requests when the main panel is actually open.
        if (root != null && root.activeSelf) RefreshCurrentTab();
    }

    // =====================================================================
    //  MỞ / ĐÓNG
    // =====================================================================
    public void Open()
    {
        // Without a local player there is nothing to send requests through, so the panel stays
        // shut and a warning is shown.
        if (PlayerFam.Local == null)
        {
            GameNotice.Show("Chưa vào game xong!", GameNotice.Kind.Warn);
            return;
        }
        // Opening always lands on the Info tab, whatever tab was open before.
        root.SetActive(true);
        currentTab = Tab.Info;
        RefreshCurrentTab();
    }

    public void Close()
    {
        // Hides only the main panel; browse, leaderboard, dialog and icon picker keep their state.
        if (root != null) root.SetActive(false);
    }

    private void CloseBrowse()
    {
        if (browseRoot != null) browseRoot.SetActive(false);
    }

    public void CloseLeaderboard()
    {
        if (lbRoot != null) lbRoot.SetActive(false);
    }

    private void CloseDialog()
    {
        if (dlgRoot != null) dlgRoot.SetActive(false);
        // Dropping the callback means a cancel or outside click never runs the pending action
        // later.
        dlgCallback = null;
    }

    private void CloseIconPicker()
    {
        if (iconRoot != null) iconRoot.SetActive(false);
        iconCallback = null;
    }

    /// <summary>
    /// Used at startup; each Close method tolerates a missing root.
    /// </summary>
    public void CloseAll()
    {
        Close();
        CloseBrowse();
        CloseLeaderboard();
        CloseDialog();
        CloseIconPicker();
    }

    // =====================================================================
    //  BẢNG CHỌN ICON FAM
    // =====================================================================
    public void ShowIconPicker(string title, Action<string> onPick)
    {
        // Without an icon panel the call does nothing and onPick is never invoked.
        if (iconRoot == null) return;
        iconCallback = onPick;
        if (iconTitle != null) iconTitle.text = title;

        ClearChildren(iconContent);
        // The list is rebuilt every time, so library changes show on the next opening; an empty
        // library gets one info row instead.
        var list = FamIconLibrary.All();
        if (list.Count == 0)
        {
            AddInfoRowTo(iconContent,
                "Chưa có icon nào trong thư viện.\n" +
                "Báo quản trị viên thêm ảnh vào Assets/Resources/FamIcons.asset");
        }
        else
        {
            foreach (var e in list) AddIconRow(e);
        }
        iconRoot.SetActive(true);
    }

    /// <summary>
    /// Builds one selectable row, from mauOIcon when assigned, else from code; both paths hand the
    /// entry's id to the pending icon callback.
    /// </summary>
    private void AddIconRow(FamIconEntry e)
    {
        if (iconContent == null) return;
        // Falls back to the id when the entry has no display name; animated entries also show
        // their frame count.
        string display = string.IsNullOrEmpty(e.displayName) ? e.id : e.displayName;
        string desc = e.IsAnimated
            ? $"<b>{display}</b>  <size=78%><color=#8FE3A8>animation ({e.frames.Length} frame)</color></size>"
            : $"<b>{display}</b>";

        // Có ô mẫu thì nhân bản mẫu; không thì dựng bằng code bên dưới.
        if (mauOIcon != null)
        {
            // Template path: needs a child "Img" for the preview; a missing Image simply leaves
            // the row without a picture.
            var obj = NhanBan(mauOIcon, iconContent);
            obj.name = "Icon_" + e.id;
            var imgT = obj.transform.Find("Img");
            var img = imgT != null ? imgT.GetComponent<Image>() : null;
            if (img != null)
            {
                img.sprite = e.FirstFrame;
                img.preserveAspect = true;
                // Không có ảnh thì mờ đi
                img.color = e.FirstFrame != null ? Color.white : new Color(1, 1, 1, 0.15f);
            }
            var lbl = TimChu(obj, "Label");
            if (lbl != null) lbl.text = desc;
            // Copied into a local so each row's lambda keeps its own id.
            string idChon = e.id;
            var bt = obj.GetComponent<Button>();
            if (bt == null) bt = obj.AddComponent<Button>();
            // A cloned template may carry listeners copied from the template, so they are cleared
            // before adding this row's.
            bt.onClick.RemoveAllListeners();
            bt.onClick.AddListener(() =>
            {
                // The callback is copied before CloseIconPicker nulls it; this lets the callback
                // open another dialog, such as the change-icon confirm, without being wiped.
                var cb = iconCallback;
                CloseIconPicker();
                cb?.Invoke(idChon);
            });
            return;
        }

        // Code path: a 52-high row whose background Image is the button's target, so a click
        // anywhere on the row picks the icon.
        var go = new GameObject("Icon_" + e.id, typeof(RectTransform));
        go.transform.SetParent(iconContent, false);
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 52);
        var le = go.AddComponent<LayoutElement>();
        le.minHeight = 52; le.preferredHeight = 52;

        // Nền dòng = vùng chọn luôn, click đâu cũng chọn
        var bg = go.AddComponent<Image>();
        bg.color = new Color(0.15f, 0.17f, 0.21f, 0.9f);
        var btn = go.AddComponent<Button>();
        btn.targetGraphic = bg;
        // Same copy-then-close order as the template path, for the same reason.
        string pickedId = e.id;
        btn.onClick.AddListener(() =>
        {
            var cb = iconCallback;
            CloseIconPicker();
            cb?.Invoke(pickedId);
        });

        // Ảnh preview bên trái
        var imgGo = new GameObject("Img", typeof(RectTransform));
        // Preview sits at the left middle, 40 by 40, 10 units in from the edge, and ignores
        // raycasts so the row button gets the click.
        imgGo.transform.SetParent(go.transform, false);
        var imgRT = imgGo.GetComponent<RectTransform>();
        imgRT.anchorMin = imgRT.anchorMax = new Vector2(0f, 0.5f);
        imgRT.pivot = new Vector2(0f, 0.5f);
        imgRT.sizeDelta = new Vector2(40, 40);
        imgRT.anchoredPosition = new Vector2(10, 0);
        var img2 = imgGo.AddComponent<Image>();
        img2.raycastTarget = false;
        img2.preserveAspect = true;
        img2.sprite = e.FirstFrame;
        if (e.FirstFrame == null)
            img2.color = new Color(1, 1, 1, 0.15f); // Không có ảnh thì mờ đi

        // Nhãn bên phải
        var txtGo = new GameObject("Label", typeof(RectTransform));
        // The label stretches over the row but starts 60 units in, past the 10 + 40 preview plus a
        // gap.
        txtGo.transform.SetParent(go.transform, false);
        var txtRT = txtGo.GetComponent<RectTransform>();
        txtRT.anchorMin = new Vector2(0f, 0f);
        txtRT.anchorMax = new Vector2(1f, 1f);
        txtRT.offsetMin = new Vector2(60, 0);
        txtRT.offsetMax = new Vector2(-10, 0);
        var txt = txtGo.AddComponent<TextMeshProUGUI>();
        // Same text as desc above, built again for this path.
        string display2 = string.IsNullOrEmpty(e.displayName) ? e.id : e.displayName;
        txt.text = e.IsAnimated
            ? $"<b>{display2}</b>  <size=78%><color=#8FE3A8>animation ({e.frames.Length} frame)</color></size>"
            : $"<b>{display2}</b>";
        txt.fontSize = 14;
        txt.color = Color.white;
        txt.alignment = TextAlignmentOptions.Left;
        txt.raycastTarget = false;
    }

    /// <summary>
    /// Called on a server push: re-requests data for the main panel and re-runs the browse search,
    /// but only for panels currently open.
    /// </summary>
    public void OnServerRefresh()
    {
        if (root != null && root.activeSelf) RefreshCurrentTab();
        if (browseRoot != null && browseRoot.activeSelf) RequestBrowse();
    }

    // =====================================================================
    //  LÀM MỚI THEO TAB
    // =====================================================================
    private void RefreshCurrentTab()
    {
        // Chooses between the no-fam and has-fam layouts, then sends the requests whose replies
        // fill the current tab.
        var p = PlayerFam.Local;
        if (p == null) return;

        // A famId above zero counts as being in a fam; zero or negative means none.
        bool hasFam = p.famId.Value > 0;
        if (noFamRoot != null) noFamRoot.SetActive(!hasFam);
        if (hasFamRoot != null) hasFamRoot.SetActive(hasFam);

        if (!hasFam)
        {
            if (headerText != null) headerText.text = "BANG HỘI — bạn chưa có fam";

            // Lời giới thiệu ưu tiên ô "GioiThieu" trong NoFam, thiếu thì ghi vào bodyText.
            TextMeshProUGUI gioiThieu = null;
            // The intro text goes into a child named "GioiThieu" under noFamRoot when that has a
            // text component, otherwise into bodyText.
            if (noFamRoot != null)
            {
                var g = noFamRoot.transform.Find("GioiThieu");
                if (g != null) gioiThieu = g.GetComponent<TextMeshProUGUI>();
            }
            var dich = gioiThieu != null ? gioiThieu : bodyText;
            if (dich != null)
            {
                dich.text =
                    $"Bạn chưa ở trong fam nào.\n\n" +
                    $"• <b>Lập fam riêng</b>: tốn {FamConfig.CREATE_COST_DIAMOND:N0} kim cương\n" +
                    "• <b>Xin vào fam có sẵn</b>: trả phí kim cương do chủ fam đặt\n" +
                    "  (phí được hoàn lại nếu bị từ chối hoặc bạn huỷ đơn)\n\n" +
                    "Vào fam bạn sẽ có: nông trại chung, kho vật phẩm, quỹ vàng/kim cương\n" +
                    "và điểm cống hiến để đổi lấy đồ trong kho.";
            }
            // Leftover rows from an earlier fam are removed and the list hidden, so only the intro
            // shows.
            ClearRows();
            if (listRoot != null) listRoot.SetActive(false);
            return;
        }

        // Info luôn cần: tiêu đề và thanh hành động dựa vào nó.
        p.CmdRequestInfo();

        // Info is requested on every refresh whatever the tab, because the header and action bar
        // come from it; each case then adds that tab's own request.
        switch (currentTab)
        {
            case Tab.Info:
                // The Info tab has no rows; ShowInfo writes its content into bodyText.
                if (listRoot != null) listRoot.SetActive(false); // Nội dung Thông tin nằm ở bodyText
                break;
            case Tab.Members:
                p.CmdRequestMembers();
                break;
            case Tab.Apps:
                p.CmdRequestApps();
                break;
            case Tab.Warehouse:
                p.CmdRequestWarehouse();
                break;
            // Three replies may arrive in any order; each one re-renders the tab from whatever has
            // been cached so far.
            case Tab.Football:
                // Cả ba đều cần: info cho nút đăng ký, squad cho bảng chọn, matches cho lịch
                p.CmdFbRequestInfo();
                p.CmdFbRequestSquad();
                p.CmdFbRequestMatches();
                break;
        }
        // Uses the info already held; the reply to CmdRequestInfo runs it again with fresh data.
        UpdateTabVisuals();
    }

    /// <summary>
    /// Entering Football from another tab clears the local picks; staying on Football keeps them,
    /// since the squad reply comes after this call.
    /// </summary>
    private void SwitchTab(Tab t)
    {
        // Vào tab đá bóng mới xoá lựa chọn cũ. KHÔNG xoá mỗi lần render:
        // server gửi squad về SAU lúc này.
        if (t == Tab.Football && currentTab != Tab.Football)
            fbSelected.Clear();
        currentTab = t;
        RefreshCurrentTab();
    }

    /// <summary>
    /// Current tab is drawn white and the others grey-green, by comparing each button index with
    /// the Tab value.
    /// </summary>
    private void UpdateTabVisuals()
    {
        if (tabButtons == null) return;
        for (int i = 0; i < tabButtons.Length; i++)
        {
            if (tabButtons[i] == null) continue;
            bool cur = (int)currentTab == i;
            var img = tabButtons[i].GetComponent<Image>();
            if (img != null) img.color = cur ? Color.white : new Color(0.8f, 0.85f, 0.83f);
        }

        // Deputy or leader counts as officer; with no info yet, the Applications tab stays hidden.
        bool isOfficer = info != null && info.myRole >= FamConfig.ROLE_DEPUTY;
        // The length check keeps a scene with fewer tab buttons from indexing past the array.
        if (tabButtons.Length > (int)Tab.Apps && tabButtons[(int)Tab.Apps] != null)
            tabButtons[(int)Tab.Apps].gameObject.SetActive(isOfficer);

        // Không còn là phó/chủ mà đang ở tab Đơn xin thì quay về Thông tin.
        if (!isOfficer && currentTab == Tab.Apps)
        {
            // Falls back to Info locally, clearing the list; no new request is sent here.
            currentTab = Tab.Info;
            ClearRows();
            if (listRoot != null) listRoot.SetActive(false);
        }
    }

    // =====================================================================
    //  NHẬN DỮ LIỆU
    // =====================================================================
    public void ShowInfo(string json)
    {
        // Empty JSON is ignored; a parse failure nulls info and returns, leaving the header and
        // action bar as they were.
        if (string.IsNullOrEmpty(json)) return;
        try { info = JsonUtility.FromJson<FamInfoData>(json); }
        catch { info = null; }
        if (info == null) return;

        if (headerText != null)
        {
            // Header line: name, level, members against cap, animal cap derived from memberCap,
            // and the viewer's role name.
            headerText.text =
                $" <b>{info.famName}</b>   <size=70%>Cấp {info.level} · " +
                $"{info.memberCount}/{info.memberCap} thành viên · Chuồng {FamConfig.FarmAnimalCap(info.memberCap)} con · " +
                $"Bạn là {FamConfig.RoleName(info.myRole)}</size>";
        }

        // Icon fam ở góc trái bảng: chỉ hiện khi fam có icon.
        headerIconEntry = FamIconLibrary.Get(info.iconId);
        // Clearing the cached sprite makes Update write the first animated frame even when the new
        // icon shares a sprite with the old one.
        headerIconLastSprite = null;
        if (headerIcon != null)
        {
            // Hidden when the fam has no icon or the icon has no first frame.
            bool show = headerIconEntry != null && headerIconEntry.FirstFrame != null;
            headerIcon.gameObject.SetActive(show);
            if (show) headerIcon.sprite = headerIconEntry.FirstFrame;
        }

        // The long body text is only written while Info is the current tab, so other tabs keep
        // bodyText empty.
        if (currentTab == Tab.Info && bodyText != null)
        {
            DamBaoCuonThongTin();
            // Progress is shown within the current level: with xpCurLevel 1000, xpNextLevel 3000
            // and guildXp 1800, curXp is 800 and reqXp 2000, giving 800/2,000.
            long reqXp = info.xpNextLevel - info.xpCurLevel;
            long curXp = info.guildXp - info.xpCurLevel;

            // The capacity and farm-row lines switch to a "maxed" wording when the server flags
            // them, instead of showing costs.
            string padCap = info.capMaxed
                ? "Nâng sức chứa: <color=#8FE3A8>đã tối đa</color>"
                : $"Nâng sức chứa (+{FamConfig.CAP_STEP} chỗ, chuồng +{FamConfig.CAP_STEP} con): fam cấp " +
                  $"<b>{info.capReqLevel}</b> + <b>{info.capGold:N0}</b> vàng + " +
                  $"<b>{info.capDiamond:N0}</b> KC";
            string padRow = info.rowMaxed
                ? "Mở hàng đất: <color=#8FE3A8>đã hết hàng để mở</color>"
                : $"Mở hàng đất kế tiếp: <b>{info.rowGold:N0}</b> vàng (bấm cái cọc trong nông trại)";
            // Builds the whole Info page; plot count is farmRows times PLOTS_PER_ROW, e.g. 3 rows
            // of 10 give 30.
            bodyText.text =
                "<b>Chủ fam:</b> " + info.leaderName + "\n" +
                "<b>Thông báo:</b> " + (string.IsNullOrEmpty(info.notice) ? "<i>(chưa có)</i>" : info.notice) + "\n" +
                $"<b>Cấp bang:</b> {curXp:N0}/{reqXp:N0} để lên cấp {info.level + 1} " +
                $"<size=78%>(mỗi ô cây +{FamConfig.GUILD_XP_CROP_HARVEST}, mỗi sản phẩm vật nuôi +{FamConfig.GUILD_XP_ANIMAL_HARVEST}; góp tiền không tính)</size>\n" +
                $"<b>Phí xin vào:</b> {info.joinFee:N0} kim cương · " +
                $"<b>Điểm cống hiến của bạn:</b> {info.myCp:N0}\n\n" +
                // Hai quỹ hiện cạnh nhau để thấy quỹ nào phát được, quỹ nào chỉ để nâng cấp.
                "<color=#9ED8FF>▌QUỸ NÔNG TRẠI</color> — thu từ cây & vật nuôi\n" +
                $"    <b>{info.farmGold:N0}</b> vàng · <b>{info.farmXp:N0}</b> XP nhân vật " +
                "<size=78%>(phát cho thành viên, KHÁC XP bang)</size>\n" +
                "    <size=78%>Đây là quỹ DUY NHẤT phát được cho thành viên.</size>\n" +
                "<color=#FF8A80>▌QUỸ CỐNG NẠP</color> — thành viên góp & phí gia nhập\n" +
                $"    <b>{info.donaGold:N0}</b> vàng · <b>{info.donaDiamond:N0}</b> kim cương\n" +
                "    <size=78%>Chỉ dùng để nâng cấp, không phát cho ai được.</size>\n\n" +
                "<size=84%><color=#C8A8FF>Khi nâng cấp: trừ Quỹ Cống Nạp TRƯỚC, hết mới lấy sang Quỹ Nông Trại — " +
                "tiêu tới đó là mất phần phát cho thành viên.</color></size>\n" +
                $"<b>Nông trại:</b> {info.farmRows}/{FamConfig.FARM_ROWS_MAX} hàng " +
                $"({info.farmRows * FamConfig.PLOTS_PER_ROW} ô)\n" +
                padRow + "\n" + padCap;
        }

        // The action bar depends on info's role and capacity flags, so it is rebuilt after every
        // info reply, and tab visibility after that.
        BuildActionBar();
        UpdateTabVisuals();
    }

    /// <summary>
    /// Bọc bodyText trong một ScrollRect để phần Thông tin cuộn được.
    /// Đã có vùng cuộn thì không làm gì.
    /// </summary>
    private void DamBaoCuonThongTin()
    {
        // Runs at most once in effect: when bodyText already has a ScrollRect above it (inactive
        // ones included) it returns at once.
        if (bodyText == null || bodyText.GetComponentInParent<ScrollRect>(true) != null) return;

        // The new scroll area copies bodyText's anchors, pivot, position and size so it takes the
        // text's old place.
        var anh = bodyText.rectTransform;
        var cuonGo = new GameObject("CuonThongTin", typeof(RectTransform));
        cuonGo.layer = bodyText.gameObject.layer;
        var cuon = (RectTransform)cuonGo.transform;
        cuon.SetParent(anh.parent, false);
        // Same sibling index keeps drawing order unchanged.
        cuon.SetSiblingIndex(anh.GetSiblingIndex());
        cuon.anchorMin = anh.anchorMin;
        cuon.anchorMax = anh.anchorMax;
        cuon.pivot = anh.pivot;
        cuon.anchoredPosition = anh.anchoredPosition;
        cuon.sizeDelta = anh.sizeDelta;

        // A fully transparent Image gives the area something to receive drag raycasts; RectMask2D
        // clips the text to the area.
        cuonGo.AddComponent<Image>().color = new Color(0, 0, 0, 0); // để nền Info lộ ra
        cuonGo.AddComponent<RectMask2D>();

        var cuonScroll = cuonGo.AddComponent<ScrollRect>();
        cuonScroll.horizontal = false;
        cuonScroll.vertical = true;
        cuonScroll.movementType = ScrollRect.MovementType.Clamped;
        cuonScroll.scrollSensitivity = 30f;

        // Chữ neo ở mép trên: chữ dài ra thì Content cao lên về phía DƯỚI.
        anh.SetParent(cuon, false);
        // Text becomes the scroll content, anchored across the top, so extra lines grow it
        // downwards.
        anh.anchorMin = new Vector2(0f, 1f);
        anh.anchorMax = new Vector2(1f, 1f);
        anh.pivot = new Vector2(0.5f, 1f);
        anh.anchoredPosition = Vector2.zero;
        // With stretched horizontal anchors, a width delta of -8 makes the text 8 units narrower
        // than the viewport.
        anh.sizeDelta = new Vector2(-8f, anh.sizeDelta.y);

        // The ContentSizeFitter sets the text height to its preferred height, which gives the
        // ScrollRect something to scroll.
        bodyText.enableWordWrapping = true;
        bodyText.overflowMode = TextOverflowModes.Overflow;
        bodyText.gameObject.AddComponent<ContentSizeFitter>()
            .verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        cuonScroll.viewport = cuon;
        cuonScroll.content = anh;
    }

    /// <summary>
    /// Ignored unless Members is current; a parse failure or empty list shows one info row.
    /// </summary>
    public void ShowMembers(string json)
    {
        if (currentTab != Tab.Members) return;
        ClearRows();
        if (listRoot != null) listRoot.SetActive(true);
        if (bodyText != null) bodyText.text = "";

        FamMemberList list = null;
        try { list = JsonUtility.FromJson<FamMemberList>(json); } catch { }
        if (list == null || list.rows == null || list.rows.Length == 0)
        {
            AddInfoRow("Chưa có thành viên nào.");
            return;
        }

        // Before info arrives the viewer is treated as a plain member, so no management buttons
        // appear.
        int myRole = info != null ? info.myRole : FamConfig.ROLE_MEMBER;
        foreach (var r in list.rows)
        {
            // Green dot for online members, grey for offline.
            string dot = r.online ? "<color=#7FE08A>●</color>" : "<color=#777777>●</color>";
            string label =
                $"{dot} <b>{r.name}</b>\n" +
                $"<size=80%>{FamConfig.RoleName(r.role)} · " +
                $"{r.cp:N0} điểm (tổng {r.totalCp:N0})</size>";

            // Buttons added below stack to the left of each other on this row.
            var row = AddRow(label);

            // Chỉ chủ fam thăng/giáng, phát quỹ và nhường chủ — trừ chính mình.
            bool self = r.isMe;
            // Leader-only actions (promote, demote, distribute, transfer) are offered on every row
            // except the viewer's own.
            if (myRole >= FamConfig.ROLE_LEADER && !self)
            {
                // Members can be promoted and deputies demoted; a row with any other role gets
                // neither.
                if (r.role == FamConfig.ROLE_MEMBER)
                    AddRowButton(row, "Thăng phó", new Color(0.22f, 0.38f, 0.30f),
                        () => Send(p => p.CmdPromote(r.user)));
                else if (r.role == FamConfig.ROLE_DEPUTY)
                    AddRowButton(row, "Giáng chức", new Color(0.36f, 0.30f, 0.20f),
                        () => Send(p => p.CmdDemote(r.user)));

                // Opens the two-step gold then XP prompt for this member.
                AddRowButton(row, "Phát quỹ", new Color(0.24f, 0.32f, 0.44f),
                    () => PromptDistribute(r));

                // Transfer goes through a confirm first; the command is only sent on OK.
                AddRowButton(row, "Nhường chủ", new Color(0.4f, 0.3f, 0.18f),
                    () => ShowConfirm(
                        $"Nhường CHỦ FAM cho {r.name}?\n\n" +
                        "Bạn sẽ trở thành thành viên thường và không lấy lại được.",
                        () => Send(p => p.CmdTransfer(r.user))));
            }

            // Đuổi: chủ đuổi phó + thường, phó đuổi thường. Không đuổi chính mình, không đuổi chủ.
            if (!self && r.role != FamConfig.ROLE_LEADER &&
                (myRole >= FamConfig.ROLE_LEADER ||
                 (myRole == FamConfig.ROLE_DEPUTY && r.role == FamConfig.ROLE_MEMBER)))
            {
                // Reached when the target is neither the viewer nor the leader, and the viewer is
                // a leader, or a deputy looking at a plain member; a deputy viewing another deputy
                // gets no kick button.
                AddRowButton(row, "Đuổi", new Color(0.45f, 0.22f, 0.22f),
                    () => ShowConfirm(
                        $"Đuổi {r.name} khỏi fam?\n\n" +
                        "Họ sẽ MẤT TRẮNG toàn bộ điểm cống hiến và phần đã góp.",
                        () => Send(p => p.CmdKick(r.user))));
            }
        }
    }

    /// <summary>
    /// Only rendered on the Applications tab, which UpdateTabVisuals shows to officers only.
    /// </summary>
    public void ShowApplications(string json)
    {
        if (currentTab != Tab.Apps) return;
        ClearRows();
        if (listRoot != null) listRoot.SetActive(true);
        if (bodyText != null) bodyText.text = "";

        FamAppList list = null;
        try { list = JsonUtility.FromJson<FamAppList>(json); } catch { }
        if (list == null || list.rows == null || list.rows.Length == 0)
        {
            AddInfoRow("Hiện chưa có ai xin vào fam.");
            return;
        }

        foreach (var r in list.rows)
        {
            // Each applicant shows the diamond fee already paid, with accept and reject buttons
            // that send at once without a confirm.
            var row = AddRow($"<b>{r.name}</b>\n" +
                             $"<size=80%>đã trả {r.fee:N0} kim cương</size>");
            AddRowButton(row, "Duyệt", new Color(0.22f, 0.42f, 0.28f),
                () => Send(p => p.CmdAccept(r.user)));
            AddRowButton(row, "Từ chối", new Color(0.42f, 0.24f, 0.24f),
                () => Send(p => p.CmdReject(r.user)));
        }
    }

    /// <summary>
    /// Warehouse tab: an intro row with the viewer's points, then a grid of item cells.
    /// </summary>
    public void ShowWarehouse(string json)
    {
        if (currentTab != Tab.Warehouse) return;
        ClearRows();
        if (listRoot != null) listRoot.SetActive(true);
        if (bodyText != null) bodyText.text = "";

        FamWarehouseList list = null;
        try { list = JsonUtility.FromJson<FamWarehouseList>(json); } catch { }

        // The intro row needs parsed data for myCp, so it is skipped when parsing failed.
        if (list != null)
        {
            AddInfoRow("Kho chứa sản phẩm vật nuôi của nông trại fam — dùng " +
                       $"điểm cống hiến để lấy ra. Bạn đang có <b>{list.myCp:N0}</b> điểm.");
        }

        if (list == null || list.rows == null || list.rows.Length == 0)
        {
            AddInfoRow("Kho fam đang trống.");
            return;
        }

        // Clicking a cell opens a quantity prompt; the grid itself is one row in the list.
        AddInfoRow("Bấm vào ô vật phẩm để rút.");
        VeLuoiKho(list.rows);
    }

    /// <summary>
    /// Vẽ kho dạng lưới, số cột tính theo bề rộng khung danh sách.
    /// </summary>
    private void VeLuoiKho(FamItemRow[] rows)
    {
        // Column count follows the list width: for 850, (850 - 10 + 12) / (132 + 12) = 5.9,
        // floored to 5; 12 items then need 3 rows.
        if (listContent == null) return;

        // Before layout the rect can still be zero wide, so 850 is used instead whenever the width
        // is 10 or less.
        float ngangKhung = listContent.rect.width > 10f ? listContent.rect.width : 850f;
        int soCot = Mathf.Max(1, Mathf.FloorToInt((ngangKhung - 10f + KHO_O_CACH) / (KHO_O_RONG + KHO_O_CACH)));
        int soHang = Mathf.CeilToInt((float)rows.Length / soCot);

        var go = new GameObject("LuoiKho", typeof(RectTransform));
        go.transform.SetParent(listContent, false);
        // Height is worked out ahead: 3 rows give 3 * 168 + 2 * 12 + 10 = 538, set on both the
        // rect and a LayoutElement so the scrolling list reserves the whole grid.
        float chieuCao = soHang * KHO_O_CAO + (soHang - 1) * KHO_O_CACH + 10f;
        ((RectTransform)go.transform).sizeDelta = new Vector2(0, chieuCao);
        var le = go.AddComponent<LayoutElement>();
        le.minHeight = chieuCao;
        le.preferredHeight = chieuCao;

        // Fixed column count matches soCot, so the grid wraps exactly where the height sum
        // assumed.
        var layout = go.AddComponent<GridLayoutGroup>();
        layout.cellSize = new Vector2(KHO_O_RONG, KHO_O_CAO);
        layout.spacing = new Vector2(KHO_O_CACH, KHO_O_CACH);
        layout.padding = new RectOffset(5, 5, 5, 5);
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        layout.constraintCount = soCot;
        layout.childAlignment = TextAnchor.UpperLeft;

        foreach (var r in rows)
            VeOKho(go.transform, r);
    }

    /// <summary>
    /// Builds one clickable warehouse cell: a framed icon with its count, the item name and the
    /// point cost per item.
    /// </summary>
    private void VeOKho(Transform cha, FamItemRow r)
    {
        var go = new GameObject("O_" + r.item, typeof(RectTransform));
        go.transform.SetParent(cha, false);

        // Nền ô
        var bg = go.AddComponent<Image>();
        bg.color = new Color(0.15f, 0.17f, 0.21f, 0.92f);

        var btn = go.AddComponent<Button>();
        btn.targetGraphic = bg;

        // Bấm là hỏi rút bao nhiêu
        var dong = r;
        // The click captures dong, a local copy of the row, for the prompt and command.
        btn.onClick.AddListener(() =>
        {
            ShowPrompt(
                $"Rút bao nhiêu <b>{dong.item}</b>?\nKho có {dong.amount:N0} · {dong.cp} điểm/cái",
                "1",
                s =>
                {
                    // Non-numeric, zero or negative input sends nothing; the server gets the item
                    // name and count.
                    if (int.TryParse(s, out int n) && n > 0)
                        Send(p => p.CmdWithdraw(dong.item, n));
                });
        });

        // When GiaoDienChung.CoC is true the cell, frame and texts take images and colours from
        // GiaoDienChung; otherwise plain tints are used.
        bool coC = GiaoDienChung.CoC;
        GiaoDienChung gd = GiaoDienChung.Lay();
        if (coC) GiaoDienChung.DatAnh(bg, gd.theC, true);

        // Khung chứa icon và số lượng
        var ovien = TaoKhungCon(go.transform, "Khung", new Vector2(0.5f, 1f),
            new Vector2(0f, -10f), new Vector2(80, 80));
        // The frame image is a dark tint that ignores raycasts, so the cell button beneath still
        // gets clicks.
        var khungImg = ovien.gameObject.AddComponent<Image>();
        khungImg.color = new Color(0, 0, 0, 0.35f);
        khungImg.raycastTarget = false;
        if (coC)
        {
            // A multiplier of 2 changes how the assigned frame image is scaled on this smaller
            // frame.
            GiaoDienChung.DatAnh(khungImg, gd.oDo, true);
            khungImg.pixelsPerUnitMultiplier = 2f;
        }

        // An unknown item, or one without an icon, gets no icon object; the frame and count still
        // show.
        var itData = ItemData.FindItem(r.item);
        if (itData != null && itData.icon != null)
        {
            var icon = TaoKhungCon(ovien, "Icon", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(54, 54));
            icon.pivot = new Vector2(0.5f, 0.5f);
            var img = icon.gameObject.AddComponent<Image>();
            img.sprite = itData.icon;
            img.preserveAspect = true; img.raycastTarget = false;
        }

        // Số lượng ở góc dưới phải của khung
        var soLuong = TaoChuKho(ovien, "SoLuong", "", 15, TextAlignmentOptions.BottomRight, Vector2.zero, Vector2.one, new Vector2(2f, 1f), new Vector2(-3f, -1f), Color.white);
        // The count text goes through GiaoDienChung.DatSoTrenO when CoC is set, otherwise it is
        // written directly.
        if (coC) GiaoDienChung.DatSoTrenO(soLuong, $"x{r.amount:N0}");
        else soLuong.text = $"x{r.amount:N0}";

        // Tên vật phẩm và giá điểm dưới khung
        var ten = TaoChuKho(go.transform, "Ten", r.item, coC ? 15f : 11f,
            TextAlignmentOptions.Center,
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(8f, 30f), new Vector2(-8f, 66f),
            coC ? GiaoDienChung.C_CHU : Color.white);
        // The name wraps and autosizes down to 10, ending in an ellipsis if it still does not fit
        // its strip.
        ten.textWrappingMode = TextWrappingModes.Normal;
        ten.enableAutoSizing = true;
        ten.fontSizeMin = 10; ten.fontSizeMax = coC ? 15f : 11f;
        ten.overflowMode = TextOverflowModes.Ellipsis;
        var diem = TaoChuKho(go.transform, "Diem", $"{r.cp} điểm/cái", coC ? 14f : 10f,
            TextAlignmentOptions.Center,
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(6f, 6f), new Vector2(-6f, 34f),
            coC ? GiaoDienChung.C_TIEUDE : new Color(1f, 0.85f, 0.4f));
        // The cost line never wraps and may spill past its rect rather than be cut.
        diem.overflowMode = TextOverflowModes.Overflow;
        diem.textWrappingMode = TextWrappingModes.NoWrap;
    }

    /// <summary>
    /// Pivot is always top-centre whatever the anchor, so vt is measured from the child's top edge;
    /// callers wanting a centred child reset the pivot afterwards.
    /// </summary>
    private static RectTransform TaoKhungCon(Transform cha, string ten, Vector2 neo, Vector2 vt, Vector2 co)
    {
        var go = new GameObject(ten, typeof(RectTransform));
        go.transform.SetParent(cha, false);
        var r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = neo;
        r.pivot = new Vector2(0.5f, 1f);
        r.anchoredPosition = vt; r.sizeDelta = co;
        return r;
    }

    /// <summary>
    /// New texts take bodyText's font and material when it exists, so generated cells match the
    /// panel's text.
    /// </summary>
    private TextMeshProUGUI TaoChuKho(Transform cha, string ten, string chu, float co, TextAlignmentOptions canh,
        Vector2 neoMin, Vector2 neoMax, Vector2 leMin, Vector2 leMax, Color mau)
    {
        var go = new GameObject(ten, typeof(RectTransform));
        go.transform.SetParent(cha, false);
        var r = (RectTransform)go.transform;
        r.anchorMin = neoMin; r.anchorMax = neoMax;
        r.offsetMin = leMin; r.offsetMax = leMax;
        var t = go.AddComponent<TextMeshProUGUI>();
        t.text = chu; t.fontSize = co; t.color = mau; t.alignment = canh;
        t.enableWordWrapping = true; t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        if (bodyText != null)
        {
            t.font = bodyText.font;
            t.fontSharedMaterial = bodyText.fontSharedMaterial;
        }
        return t;
    }

    // =====================================================================
    //  BẢNG "FAM CÂU LẠC BỘ BÓNG ĐÁ"
    //
    //  Dựng bằng code và dựng lại MỖI LẦN — không nối thêm vào cái đã hiện.
    // =====================================================================

    // ---------------- Nhận dữ liệu ----------------
    public void ShowFbInfo(string json)
    {
        // Any parse failure leaves fbInfo null, which RenderFootball shows as "loading".
        try { fbInfo = JsonUtility.FromJson<FbInfoData>(json); }
        catch { fbInfo = null; }
        if (currentTab == Tab.Football) RenderFootball();
    }

    public void ShowFbSquad(string json)
    {
        // The squad reply carries the member list and pick limits.
        try { fbSquad = JsonUtility.FromJson<FbSquadList>(json); }
        catch { fbSquad = null; }

        // Nếu fam đã đăng ký, đồng bộ vùng chọn theo server.
        if (fbSquad != null && fbSquad.rows != null && fbInfo != null && fbInfo.famDaDangKy)
        {
            // When the fam is already registered, local picks are replaced by the server's chosen
            // flags; this depends on fbInfo from an earlier reply saying so.
            fbSelected.Clear();
            foreach (var r in fbSquad.rows) if (r.chon) fbSelected.Add(r.user);
        }

        // Stored even when another tab is open; only rendering is skipped.
        if (currentTab == Tab.Football) RenderFootball();
    }

    public void ShowFbMatches(string json)
    {
        // Matches are cached the same way and drawn under the schedule header.
        try { fbMatches = JsonUtility.FromJson<FbMatchList>(json); }
        catch { fbMatches = null; }
        if (currentTab == Tab.Football) RenderFootball();
    }

    // ---------------- Dựng toàn bộ tab Football ----------------
    // Nằm ngay trong cái listRoot hiện có, dùng chung ClearRows/AddRow/AddRowButton.
    private void RenderFootball()
    {
        // Rebuilds every row from the three caches on each call, so calling it again after a local
        // pick is enough to refresh the view.
        ClearRows();
        if (listRoot != null) listRoot.SetActive(true);
        if (bodyText != null) bodyText.text = "";

        // Until fbInfo arrives only a loading row is shown, even if squad or matches came first.
        if (fbInfo == null)
        {
            AddInfoRow("Đang tải thông tin giải...");
            return;
        }

        // Trạng thái giải luôn hiện.
        AddInfoRow($"<b>{fbInfo.trangThai}</b>" +
                   (fbInfo.coGiai ? $"   ·   {fbInfo.soDoiDaDangKy}/{fbInfo.soDoiToiDa} fam đã đăng ký" : ""));
        // The optional note row appears only when the server sends text.
        if (!string.IsNullOrEmpty(fbInfo.ghiChu)) AddInfoRow(fbInfo.ghiChu);

        // Without an active tournament nothing below the status is shown.
        if (!fbInfo.coGiai) return;

        // ---- Khu vực đăng ký ----
        if (fbInfo.famDaDangKy && fbInfo.doiHinh != null && fbInfo.doiHinh.Length > 0)
        {
            AddInfoRow("<color=#8FE3A8>Đội hình đã đăng ký:</color> " + string.Join(", ", fbInfo.doiHinh));
            // Unregistering is offered only while registration is open and the viewer is the
            // leader.
            if (fbInfo.dangMoDangKy && fbInfo.toiLaChuFam)
            {
                var row = AddRow("<i>Muốn đổi người thì rút đăng ký rồi chọn lại</i>");
                AddRowButton(row, "Rút ĐK", new Color(0.44f, 0.24f, 0.24f),
                    () => ShowConfirm("Rút đăng ký giải đá bóng?",
                        () => Send(p => p.CmdFbUnregister())));
            }
        }

        // Picking is possible only while registration is open, the viewer is the leader and the
        // fam is not yet registered.
        bool coTheChon = fbInfo.dangMoDangKy && fbInfo.toiLaChuFam && !fbInfo.famDaDangKy;
        if (coTheChon)
        {
            // Until the squad arrives, defaults of 5 maximum and 1 minimum are used.
            int can = fbSquad != null ? fbSquad.canChon : 5;
            int toiThieu = fbSquad != null ? fbSquad.canChonToiThieu : 1;
            // A minimum below 1 is raised to 1.
            if (toiThieu < 1) toiThieu = 1;
            // With minimum 3 and maximum 5 the heading reads 3–5; when the minimum reaches the
            // maximum, one number is shown. The count turns green once the minimum is met.
            AddInfoRow("<b>Chọn " + (toiThieu >= can ? $"{can}" : $"{toiThieu}–{can}") + " cầu thủ</b> — đang chọn " +
                       $"<color={(fbSelected.Count >= toiThieu ? "#8FE3A8" : "#FFD98A")}>" +
                       $"{fbSelected.Count}/{can}</color>");

            if (fbSquad != null && fbSquad.rows != null)
            {
                foreach (var r in fbSquad.rows)
                {
                    // Each row's tick and button label follow whether the user is in the local
                    // set.
                    bool chon = fbSelected.Contains(r.user);
                    string dot = r.online ? "<color=#7FE08A>●</color>" : "<color=#777777>●</color>";
                    string tick = chon ? "<color=#8FE3A8>✔</color> " : "";
                    var row = AddRow($"{tick}{dot} <b>{r.name}</b>");
                    // Copied so each button's lambda toggles its own user.
                    string user = r.user;

                    AddRowButton(row, chon ? "Bỏ chọn" : "Chọn",
                        chon ? new Color(0.40f, 0.28f, 0.22f) : new Color(0.22f, 0.38f, 0.30f),
                        () =>
                        {
                            // Removes if picked; adds only while below the maximum; otherwise
                            // warns. Any outcome re-renders.
                            if (fbSelected.Contains(user)) fbSelected.Remove(user);
                            else if (fbSelected.Count < can) fbSelected.Add(user);
                            else GameNotice.Show($"Chỉ được chọn {can} người!", GameNotice.Kind.Warn);
                            RenderFootball();
                        });
                }
            }

            // Same minimum as above, computed again for the footer row.
            int toiThieu2 = fbSquad != null ? fbSquad.canChonToiThieu : 1;
            if (toiThieu2 < 1) toiThieu2 = 1;
            // The register button appears only when enough players are picked; otherwise the row
            // states how many are still missing.
            bool du = fbSelected.Count >= toiThieu2;
            var nut = AddRow(du ? "<color=#8FE3A8>Đủ người rồi, bấm Đăng ký!</color>"
                                : $"<i>Còn thiếu {toiThieu2 - fbSelected.Count} người</i>");
            if (du)
                AddRowButton(nut, "ĐĂNG KÝ", new Color(0.22f, 0.42f, 0.28f), () =>
                {
                    // The picks are copied into an array when the button is pressed, and the
                    // confirm sends that copy.
                    var arr = new string[fbSelected.Count];
                    fbSelected.CopyTo(arr);
                    ShowConfirm(
                        $"Đăng ký {arr.Length} cầu thủ này vào giải đá bóng?\n\n" +
                        "<size=84%>Trong ngày thi đấu, thành viên KHÔNG thể rời fam hay bị đuổi.</size>",
                        () => Send(p => p.CmdFbRegister(arr)));
                });
        }

        // ---- Công cụ admin: xử kết quả ngẫu nhiên cho vòng đang chạy ----
        if (fbInfo.laAdmin && fbInfo.state == FootballConfig.TOUR_RUNNING)
        {
            // Shown only to admins while a round is running; it asks the server to simulate the
            // remaining matches of that round.
            var row = AddRow("<color=#C08080><b>[Admin]</b> Xử kết quả ngẫu nhiên cho vòng đang chạy</color>");
            AddRowButton(row, "Xử vòng", new Color(0.42f, 0.24f, 0.30f), () =>
                ShowConfirm(
                    "Xử kết quả NGẪU NHIÊN cho toàn bộ trận chưa đá của vòng này?\n\n" +
                    "<size=84%>Dùng để thử bảng đấu khi chưa có trận đấu thật.</size>",
                    () => Send(p => p.CmdFbAdminSimulate())));
        }

        // ---- Lịch thi đấu ----
        if (fbMatches != null && fbMatches.rows != null && fbMatches.rows.Length > 0)
        {
            AddInfoRow("<b>LỊCH THI ĐẤU</b>");
            // Starting at -1 forces a header before the first match; a new header is printed
            // whenever round differs from the previous row, so rows grouped by round give one
            // header each.
            int vongTruoc = -1;
            foreach (var m in fbMatches.rows)
            {
                if (m.round != vongTruoc)
                {
                    AddInfoRow("<color=#9ED8FF>▌" + m.tenVong + "</color>");
                    vongTruoc = m.round;
                }
                // Finished matches show the score, live ones a "playing" tag, all others "vs".
                string ti = m.state == FootballConfig.MATCH_DONE ? $"<b>{m.ti1} - {m.ti2}</b>"
                          : m.state == FootballConfig.MATCH_PLAYING ? "<color=#FFD98A>đang đá</color>"
                          : "vs";
                string dong = $"{m.doi1}  {ti}  {m.doi2}";
                // The viewer's own fam's matches are highlighted.
                if (m.laFamToi) dong = "<color=#FFD98A>" + dong + "</color>";
                AddInfoRow(dong);
            }
        }
    }

    /// <summary>
    /// Rebuilds the browse list from scratch on each reply; a failed parse counts as no fams.
    /// </summary>
    public void ShowBrowse(string json)
    {
        ClearChildren(browseContent);
        FamBrowseList list = null;
        try { list = JsonUtility.FromJson<FamBrowseList>(json); } catch { }

        if (list == null || list.rows == null || list.rows.Length == 0)
        {
            AddInfoRowTo(browseContent, "Chưa có fam nào. Hãy là người đầu tiên lập fam!");
            return;
        }

        foreach (var r in list.rows)
        {
            // Full when members reach or pass the cap.
            bool full = r.memberCount >= r.memberCap;
            string label =
                $"<b>{r.famName}</b>\n" +
                $"<size=80%>Cấp {r.level} · Chủ: {r.leaderName} · " +
                $"{r.memberCount}/{r.memberCap} người · Phí: " +
                $"<color=#FFD98A>{r.joinFee:N0} KC</color>" +
                (full ? " · <color=#E08A80>ĐÃ ĐẦY</color>" : "") + "</size>";

            var row = AddRowTo(browseContent, label);
            // An existing application offers cancel; a full fam without an application gets no
            // button at all.
            if (r.applied)
            {
                AddRowButton(row, "Huỷ đơn", new Color(0.42f, 0.28f, 0.22f),
                    () => Send(p => p.CmdCancelApply(r.famId)));
            }
            else if (!full)
            {
                AddRowButton(row, "Xin vào", new Color(0.22f, 0.40f, 0.30f),
                    () => ShowConfirm(
                        $"Xin vào fam [{r.famName}]?\n\nSẽ giam <b>{r.joinFee:N0} kim cương</b> cho tới khi được duyệt.\n" +
                        "Bị từ chối hoặc bạn huỷ đơn thì được hoàn lại đủ.",
                        () => Send(p => p.CmdApply(r.famId))));
            }
        }
    }

    /// <summary>
    /// Rows are added beside lbText in its parent; needs both lbRoot and lbText.
    /// </summary>
    public void ShowLeaderboard(string json)
    {
        if (lbRoot == null || lbText == null) return;
        FamLbList list = null;
        try { list = JsonUtility.FromJson<FamLbList>(json); } catch { }

        // Mỗi fam là một dòng riêng; xoá các dòng cũ, giữ lại lbText.
        var cha = lbText.transform.parent as RectTransform;
        // Cleared before the old rows are destroyed so Update stops animating their images.
        lbIconDong.Clear();
        if (cha != null)
        {
            // Every child but lbText is destroyed; Destroy takes effect at frame end, and walking
            // backwards keeps indices valid either way.
            for (int i = cha.childCount - 1; i >= 0; i--)
            {
                var ct = cha.GetChild(i);
                if (ct != lbText.transform) UnityEngine.Object.Destroy(ct.gameObject);
            }
        }

        // Without a parent or with no rows, lbText shows the message (empty when only the parent
        // is missing) and the panel opens.
        if (cha == null || list == null || list.rows == null || list.rows.Length == 0)
        {
            lbText.gameObject.SetActive(true);
            lbText.text = list == null || list.rows == null || list.rows.Length == 0
                ? "Chưa có fam nào được lập." : "";
            if (lbTextLayout != null) lbTextLayout.minHeight = 60;
            lbRoot.SetActive(true);
            return;
        }

        // The message text is hidden so rows alone fill the list.
        lbText.gameObject.SetActive(false);

        for (int i = 0; i < list.rows.Length; i++)
        {
            var r = list.rows[i];
            // Ranks 1 to 3 get gold, silver and bronze colours; lower ranks print plain, e.g.
            // index 4 shows #5.
            string thuHang = i == 0 ? "<color=#FFD24A>#1</color>"
                            : i == 1 ? "<color=#D8DEE9>#2</color>"
                            : i == 2 ? "<color=#E0A060>#3</color>" : $"#{i + 1}";
            string label =
                $"{thuHang}  <b>{r.famName}</b>\n" +
                $"<size=80%>Cấp {r.level} · {r.guildXp:N0} XP · " +
                $"{r.memberCount} người · {r.farmRows} hàng đất · Chủ: {r.leaderName}</size>";

            // A null row is skipped without an icon.
            var dong = AddRowTo(cha, label);
            if (dong == null) continue;
            GanIconChoDong(dong, FamIconLibrary.Get(r.iconId));
        }
        lbRoot.SetActive(true);
    }

    /// <summary>
    /// Gắn icon fam vào mép trái một dòng bảng xếp hạng và đẩy chữ sang phải cho khỏi đè.
    /// </summary>
    private void GanIconChoDong(GameObject dong, FamIconEntry e)
    {
        // Icon size follows the row height, 40 if not laid out: a 72 row gives 72 - 6 = 66,
        // clamped to 48; a 40 row gives 34.
        float cao = 40f;
        var dongRT = dong.GetComponent<RectTransform>();
        if (dongRT != null && dongRT.rect.height > 1f) cao = dongRT.rect.height;

        const float OP = 6f, KE = 14f;
        float co = Mathf.Clamp(cao - OP, 24f, 48f);

        var go = new GameObject("FamIcon", typeof(RectTransform));
        go.transform.SetParent(dong.transform, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.sizeDelta = new Vector2(co, co);
        rt.anchoredPosition = new Vector2(OP, 0f);
        var img = go.AddComponent<Image>();
        img.raycastTarget = false;
        img.preserveAspect = true;
        // A missing entry or frame leaves the image fully transparent but still in place.
        img.sprite = e != null ? e.FirstFrame : null;
        // Không có ảnh thì trong suốt.
        img.color = img.sprite != null ? Color.white : new Color(1, 1, 1, 0);
        // Only animated icons are tracked for Update; static ones keep their first frame.
        if (e != null && e.IsAnimated)
            lbIconDong.Add(new KeyValuePair<Image, FamIconEntry>(img, e));

        // Chữ giãn ngang thì đẩy mép trái qua khỏi icon.
        var chu = TimChu(dong, "Label");
        // Only horizontally stretched labels are moved; their left offset becomes at least size
        // plus 14, e.g. 48 + 14 = 62.
        if (chu != null)
        {
            var rct = chu.rectTransform;
            if (!Mathf.Approximately(rct.anchorMin.x, rct.anchorMax.x))
                rct.offsetMin = new Vector2(Mathf.Max(rct.offsetMin.x, co + KE), rct.offsetMin.y);
        }
    }

    // =====================================================================
    //  GỬI LỆNH SERVER
    // =====================================================================
    private void Send(Action<PlayerFam> action)
    {
        // Every command goes through here: with no local player a warning is shown and the action
        // is dropped.
        var p = PlayerFam.Local;
        if (p == null) { GameNotice.Show("Mất kết nối với nhân vật!", GameNotice.Kind.Warn); return; }
        action(p);
    }

    private void RequestBrowse()
    {
        // A missing search box sends an empty filter.
        string search = browseSearch != null ? browseSearch.text : "";
        Send(p => p.CmdBrowse(search));
    }

    /// <summary>
    /// Two chained prompts, gold then XP; the second opens from the first's callback, which runs
    /// after the dialog closed. Unparseable input counts as 0, and nothing is sent when both are
    /// zero.
    /// </summary>
    private void PromptDistribute(FamMemberRow r)
    {
        ShowPrompt($"Phát cho <b>{r.name}</b> bao nhiêu VÀNG từ Quỹ Nông Trại?\n" +
                   $"(Quỹ đang có {(info != null ? info.farmGold : 0):N0} vàng)", "0",
            sGold =>
            {
                int gold = int.TryParse(sGold, out var g) ? g : 0;
                ShowPrompt($"Phát cho <b>{r.name}</b> bao nhiêu XP?\n" +
                           $"(Quỹ đang có {(info != null ? info.farmXp : 0):N0} XP — chỉ phát được cho người đang online)", "0",
                    sXp =>
                    {
                        int xp = int.TryParse(sXp, out var x) ? x : 0;
                        if (gold > 0 || xp > 0)
                            Send(p => p.CmdDistribute(r.user, gold, xp));
                    });
            });
    }

    // =====================================================================
    //  HỘP THOẠI DÙNG CHUNG
    // =====================================================================
    public void ShowConfirm(string message, Action onYes)
    {
        // Wraps the no-argument action as a string callback that ignores the hidden input.
        if (dlgRoot == null) return;
        dlgText.text = message;
        if (dlgInput != null) dlgInput.gameObject.SetActive(false);
        dlgCallback = _ => onYes?.Invoke();
        dlgRoot.SetActive(true);
    }

    /// <summary>
    /// Replaces any pending callback and pre-fills the input, null becoming empty.
    /// </summary>
    public void ShowPrompt(string message, string defaultValue, Action<string> onOk)
    {
        if (dlgRoot == null) return;
        dlgText.text = message;
        if (dlgInput != null)
        {
            dlgInput.gameObject.SetActive(true);
            dlgInput.text = defaultValue ?? "";
        }
        dlgCallback = onOk;
        dlgRoot.SetActive(true);
    }

    /// <summary>
    /// Input is read only when the box is visible; the callback is copied before CloseDialog nulls
    /// it, so it may open another dialog.
    /// </summary>
    private void DialogOk()
    {
        var cb = dlgCallback;
        string val = dlgInput != null && dlgInput.gameObject.activeSelf ? dlgInput.text : "";
        CloseDialog();
        cb?.Invoke(val);
    }

    // =====================================================================
    //  THANH HÀNH ĐỘNG
    // =====================================================================
    private void BuildActionBar()
    {
        // Needs info for the role; buttons go into the scroll row, or into actionBar itself when
        // that is not a RectTransform.
        if (actionBar == null || info == null) return;

        // Nút đổ vào hàng cuộn, không đổ thẳng vào actionBar.
        var hang = HangNutHanhDong();
        // Old buttons are destroyed before new ones are added.
        for (int i = hang.childCount - 1; i >= 0; i--)
            Destroy(hang.GetChild(i).gameObject);

        // Mỗi lần dựng lại thì cuộn về đầu hàng.
        if (hangNut != null)
        {
            // Each rebuild scrolls the row back to its start and stops any running scroll motion.
            hangNut.anchoredPosition = Vector2.zero;
            var cuon = hangNut.GetComponentInParent<ScrollRect>();
            if (cuon != null) cuon.StopMovement();
        }

        // x is only used when the container has no layout group: buttons are placed left to right,
        // each step adding the width plus 6.
        float x = -390f;
        System.Action<string, Color, UnityEngine.Events.UnityAction> make =
            (text, color, cb) =>
        {
            // Code-built buttons are 126 wide; template buttons keep their own width.
            float rong = 126f;

            Button btn;
            TextMeshProUGUI lbl;
            if (mauNutHanhDong != null)
            {
                var bv = NhanBan(mauNutHanhDong, hang);
                bv.name = text;

                var rvm = bv.GetComponent<RectTransform>();
                // Template width drives the x step, and positions are set only when no layout
                // group arranges them.
                rong = rvm.sizeDelta.x;
                if (hang.GetComponent<HorizontalOrVerticalLayoutGroup>() == null)
                {
                    rvm.anchorMin = rvm.anchorMax = new Vector2(0.5f, 0.5f);
                    rvm.pivot = new Vector2(0.5f, 0.5f);
                    rvm.anchoredPosition = new Vector2(x, 0);
                }
                btn = bv.GetComponent<Button>();
                if (btn == null) btn = bv.AddComponent<Button>();
                btn.onClick.RemoveAllListeners();

                var imgBar = bv.GetComponent<Image>();
                // Background colour is forced only while codeDatMauNut is ticked.
                if (imgBar != null && codeDatMauNut) imgBar.color = color;

                lbl = TimChu(bv, "Text");
            }
            else
            {
                // Without a template the button comes from PvpUiUtil.Button at the running x.
                btn = PvpUiUtil.Button(hang, text, new Vector2(x, 0), new Vector2(rong, 34f),
                                       color, out lbl);
                if (lbl != null) lbl.fontSize = 12.5f;
            }

            if (lbl != null) lbl.text = text;
            if (btn != null) btn.onClick.AddListener(cb);

            // In the scroll row each button is widened to fit its text so the horizontal layout
            // can size it.
            if (hang != actionBar && btn != null)
                VuaChuNut(btn.gameObject, lbl, 52f, 120f, 18f);

            x += rong + 6f;
        };

        // The panel closes before the farm command is sent.
        make("🌾 Nông trại",     new Color(0.22f, 0.40f, 0.26f),
            () => { Close(); Send(p => p.CmdEnterFamFarm()); });

        // Donations accept only positive integers; other input sends nothing.
        make("Góp vàng",        new Color(0.36f, 0.30f, 0.16f),
            () => ShowPrompt(
                "Góp bao nhiêu vàng vào Quỹ Cống Nạp?\n" +
                $"<size=84%>Cứ {FamConfig.GOLD_PER_CP:N0} vàng = 1 điểm cống hiến. " +
                $"Góp KHÔNG làm tăng cấp bang.</size>",
                "10000",
                s => { if (int.TryParse(s, out int n) && n > 0) Send(p => p.CmdDonateGold(n)); }));

        make("Góp kim cương",   new Color(0.26f, 0.32f, 0.46f),
            () => ShowPrompt(
                "Góp bao nhiêu kim cương vào Quỹ Cống Nạp?\n" +
                $"<size=84%>1 kim cương = {FamConfig.CP_PER_DIAMOND} điểm cống hiến. " +
                $"Góp KHÔNG làm tăng cấp bang.</size>",
                "10",
                s => { if (int.TryParse(s, out int n) && n > 0) Send(p => p.CmdDonateDiamond(n)); }));

        // Leaders get the management buttons; every other role gets only the leave button.
        if (info.myRole >= FamConfig.ROLE_LEADER)
        {
            // Hidden once capacity is maxed; the confirm shows the next cap and cost.
            if (!info.capMaxed)
                make("Nâng sức chứa", new Color(0.30f, 0.26f, 0.44f),
                    () => ShowConfirm(
                        $"Nâng sức chứa lên {info.memberCap + FamConfig.CAP_STEP} người " +
                        $"(chuồng {FamConfig.FarmAnimalCap(info.memberCap + FamConfig.CAP_STEP)} con)?\n\n" +
                        $"Yêu cầu: fam cấp {info.capReqLevel} (đang cấp {info.level})\n" +
                        $"Chi phí: {info.capGold:N0} vàng + {info.capDiamond:N0} kim cương\n\n" +
                        $"<size=84%>Vàng trừ Quỹ Cống Nạp ({info.donaGold:N0}) trước, thiếu mới lấy " +
                        $"Quỹ Nông Trại ({info.farmGold:N0}) — phần lấy sang là mất phần phát cho thành viên.</size>",
                        () => Send(p => p.CmdUpgradeCap())));

            // Only parsing is checked here; any parsed integer is sent, and the stated range is
            // only text in the prompt.
            make("Đặt phí vào", new Color(0.34f, 0.28f, 0.20f),
                () => ShowPrompt(
                    $"Phí xin vào fam là bao nhiêu kim cương?\n" +
                    $"<size=84%>Từ {FamConfig.JOIN_FEE_MIN} đến {FamConfig.JOIN_FEE_MAX:N0}</size>",
                    info.joinFee.ToString(),
                    s => { if (int.TryParse(s, out int n)) Send(p => p.CmdSetJoinFee(n)); }));

            // Any text, empty included, is sent as the new notice.
            make("Sửa thông báo", new Color(0.26f, 0.28f, 0.34f),
                () => ShowPrompt("Thông báo của fam:", info.notice,
                    s => Send(p => p.CmdSetNotice(s))));

            // Picker then confirm: the picker copies its callback before closing, so the confirm
            // can open from it.
            make("Đổi icon", new Color(0.32f, 0.24f, 0.40f),
                () => ShowIconPicker(
                    $"Đổi icon fam <size=84%>(tốn {FamConfig.CHANGE_ICON_COST_DIAMOND} kim cương của bạn)</size>",
                    icon => ShowConfirm(
                        $"Đổi sang icon này?\n\nTốn <b>{FamConfig.CHANGE_ICON_COST_DIAMOND} kim cương</b> " +
                        "lấy từ túi riêng của bạn, không trừ quỹ fam.",
                        () => Send(p => p.CmdChangeIcon(icon)))));

            // Disband always asks for confirmation first.
            make("Giải tán fam", new Color(0.46f, 0.20f, 0.20f),
                () => ShowConfirm(
                    "GIẢI TÁN fam?\n\n" +
                    "Chỉ làm được khi fam chỉ còn mình bạn.\n" +
                    "Nông trại sẽ bị xoá sạch. Không thể hoàn tác!",
                    () => Send(p => p.CmdDisband())));
        }
        else
        {
            // Leaving also asks first.
            make("Rời fam", new Color(0.44f, 0.24f, 0.24f),
                () => ShowConfirm(
                    "Rời khỏi fam?\n\n" +
                    "Bạn sẽ MẤT TRẮNG toàn bộ điểm cống hiến và mọi thứ đã góp.",
                    () => Send(p => p.CmdLeave())));
        }
    }

    /// <summary>
    /// Hàng cuộn ngang trên thanh hành động, dựng một lần rồi dùng lại.
    /// actionBar không phải RectTransform thì trả về chính nó.
    /// </summary>
    private Transform HangNutHanhDong()
    {
        // Built once; later calls return the cached row.
        if (hangNut != null) return hangNut;

        var cha = actionBar as RectTransform;
        // A plain Transform bar cannot host a scroll view, so buttons go straight into it.
        if (cha == null) return actionBar;

        // The bar is centred horizontally and resized to 1120 by 64 to hold the scroll view.
        cha.anchoredPosition = new Vector2(0, cha.anchoredPosition.y);
        cha.sizeDelta = new Vector2(1120, 64);

        // The view fills the bar; its Image is made transparent and only receives drag input,
        // while RectMask2D clips the row.
        var viewGo = new GameObject("CuonNut", typeof(RectTransform),
            typeof(RectMask2D), typeof(ScrollRect), typeof(Image));
        var view = (RectTransform)viewGo.transform;
        view.SetParent(cha, false);
        view.anchorMin = Vector2.zero; view.anchorMax = Vector2.one;
        view.offsetMin = view.offsetMax = Vector2.zero;
        // Nền trong suốt, chỉ để nhận kéo cuộn.
        viewGo.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0f);

        // The row grows sideways: anchored to the left edge, stretched vertically, width set by
        // the ContentSizeFitter.
        var hangGo = new GameObject("HangNut", typeof(RectTransform),
            typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
        hangNut = (RectTransform)hangGo.transform;
        hangNut.SetParent(view, false);
        hangNut.anchorMin = new Vector2(0, 0);
        hangNut.anchorMax = new Vector2(0, 1);
        hangNut.pivot = new Vector2(0, 0.5f);
        hangNut.anchoredPosition = Vector2.zero;
        hangNut.sizeDelta = Vector2.zero;
        var hLay = hangGo.GetComponent<HorizontalLayoutGroup>();
        hLay.spacing = 10f;
        hLay.padding = new RectOffset(4, 4, 6, 6);
        hLay.childAlignment = TextAnchor.MiddleLeft;
        // Width control is on so LayoutElement widths from VuaChuNut are used; force-expand is off
        // so buttons keep those widths.
        hLay.childControlWidth = hLay.childControlHeight = true;
        hLay.childForceExpandWidth = hLay.childForceExpandHeight = false;
        hangGo.GetComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Horizontal only, clamped, so the row cannot be dragged past its ends.
        var scroll = viewGo.GetComponent<ScrollRect>();
        scroll.content = hangNut;
        scroll.viewport = view;
        scroll.horizontal = true; scroll.vertical = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 30f;
        return hangNut;
    }

    /// <summary>
    /// Cho chữ trên nút hiện đủ một dòng và nới nút theo bề rộng chữ.
    /// </summary>
    private static void VuaChuNut(GameObject nut, TextMeshProUGUI l, float cao, float rongMin, float coChu)
    {
        // Width is the text's preferred width plus 40, never below rongMin: a 70-wide label gives
        // 110, raised to 120.
        if (l == null) return;
        l.enableAutoSizing = false;
        l.fontSize = coChu;
        l.textWrappingMode = TextWrappingModes.NoWrap;
        l.overflowMode = TextOverflowModes.Overflow;
        l.alignment = TextAlignmentOptions.Center;
        var lrt = l.rectTransform;
        lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
        lrt.offsetMin = lrt.offsetMax = Vector2.zero;
        l.margin = new Vector4(18f, 0f, 18f, 0f);
        float rong = Mathf.Max(rongMin, l.GetPreferredValues(l.text, 2000f, cao).x + 40f);
        // The width is written to both the LayoutElement and sizeDelta so it holds with or without
        // a layout group.
        var le = nut.GetComponent<LayoutElement>() ?? nut.AddComponent<LayoutElement>();
        le.preferredWidth = rong;
        le.minWidth = rong;
        le.preferredHeight = cao;
        le.minHeight = cao;
        ((RectTransform)nut.transform).sizeDelta = new Vector2(rong, cao);
    }

    /// <summary>
    /// Clears the shared list used by the members, applications, warehouse and football tabs.
    /// </summary>
    private void ClearRows()
    {
        ClearChildren(listContent);
    }

    private void ClearChildren(RectTransform content)
    {
        // Destroys every child; a null content does nothing.
        if (content == null) return;
        for (int i = content.childCount - 1; i >= 0; i--)
            Destroy(content.GetChild(i).gameObject);
    }

    /// <summary>Một dòng có chữ bên trái. Trả về để gắn tiếp nút</summary>
    private GameObject AddRow(string label) => AddRowTo(listContent, label);

    /// <summary>
    /// Null content returns null, and callers adding buttons skip a null row.
    /// </summary>
    private GameObject AddRowTo(RectTransform content, string label)
    {
        if (content == null) return null;

        // Có ô mẫu dòng thì nhân bản mẫu.
        if (mauDong != null)
        {
            // Template rows are named "Row" and filled through their "Label" child.
            var ngang = NhanBan(mauDong, content);
            ngang.name = "Row";
            var chu = TimChu(ngang, "Label");
            if (chu != null) chu.text = label;

            // Ép chiều cao dòng theo CAO_DONG.
            var le = ngang.GetComponent<LayoutElement>() ?? ngang.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = CAO_DONG;
            var rtm = (RectTransform)ngang.transform;
            rtm.sizeDelta = new Vector2(rtm.sizeDelta.x, CAO_DONG);

            // Chữ phủ cả dòng, tự co cỡ chữ cho vừa.
            if (chu != null)
            {
                // The label fills the row with 16 and 4 margins and autosizes between 12 and 20;
                // AddRowButton later pulls its right edge in past the buttons.
                var rct = chu.rectTransform;
                rct.anchorMin = Vector2.zero; rct.anchorMax = Vector2.one;
                rct.offsetMin = new Vector2(16, 4); rct.offsetMax = new Vector2(-16, -4);
                chu.textWrappingMode = TextWrappingModes.Normal;
                chu.enableAutoSizing = true;
                chu.fontSizeMin = 12; chu.fontSizeMax = 20;
                chu.alignment = TextAlignmentOptions.MidlineLeft;
                chu.overflowMode = TextOverflowModes.Ellipsis;
            }
            return ngang;
        }

        // Code-built rows are 40 high with a label inset 10 on each side.
        var go = new GameObject("Row", typeof(RectTransform));
        go.transform.SetParent(content, false);
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 40);
        var le2 = go.AddComponent<LayoutElement>();
        le2.minHeight = 40; le2.preferredHeight = 40;

        var bg = go.AddComponent<Image>();
        bg.color = new Color(0.15f, 0.17f, 0.21f, 0.85f);
        // The row background ignores raycasts so only the buttons in it take clicks.
        bg.raycastTarget = false; // Dòng chỉ chữ, nút con vẫn bấm được

        var lblGo = new GameObject("Label", typeof(RectTransform));
        lblGo.transform.SetParent(go.transform, false);
        var lblRT = lblGo.GetComponent<RectTransform>();
        lblRT.anchorMin = new Vector2(0, 0);
        lblRT.anchorMax = new Vector2(1, 1);
        lblRT.offsetMin = new Vector2(10, 0);
        lblRT.offsetMax = new Vector2(-10, 0);
        var lbl = lblGo.AddComponent<TextMeshProUGUI>();
        lbl.text = label;
        lbl.fontSize = 14;
        lbl.color = Color.white;
        lbl.alignment = TextAlignmentOptions.Left;
        lbl.raycastTarget = false;
        return go;
    }

    /// <summary>Dòng thông báo trạng thái, không có nút</summary>
    private void AddInfoRow(string msg) => AddInfoRowTo(listContent, msg);

    /// <summary>
    /// Info rows use muted text and lose their background, so they read as notes, not entries.
    /// </summary>
    private void AddInfoRowTo(RectTransform content, string msg)
    {
        var row = AddRowTo(content, GiaoDienChung.CoC ? "<color=#5F7570>" + msg + "</color>" : "<i><color=#9AA4B2>" + msg + "</color></i>");

        if (row != null)
        {
            var imgRow = row.GetComponent<Image>();
            if (imgRow != null) imgRow.color = new Color(0f, 0f, 0f, 0f); // Dòng thông báo không có nền
        }
    }

    // ----- Nút nhỏ gắn bên phải dòng -----
    private void AddRowButton(GameObject row, string text, Color color, UnityEngine.Events.UnityAction onClick)
    {
        // Buttons stack right to left; a null row is ignored.
        if (row == null) return;

        // Đếm số nút đã có để xếp nút mới sang trái.
        int soNut = 0;
        // Existing buttons are counted by the "Btn" name prefix, so other children whose names
        // start with Btn would also be counted.
        for (int i = 0; i < row.transform.childCount; i++)
            if (row.transform.GetChild(i).name.StartsWith("Btn")) soNut++;

        GameObject go;
        if (mauNutDong != null)
        {
            go = NhanBan(mauNutDong, row.transform);
        }
        else
        {
            go = new GameObject("Btn", typeof(RectTransform));
            go.transform.SetParent(row.transform, false);
            var rt0 = go.GetComponent<RectTransform>();
            rt0.sizeDelta = new Vector2(96, 28);

            var bg0 = go.AddComponent<Image>();
            var btn0 = go.AddComponent<Button>();
            btn0.targetGraphic = bg0;

            var txtGo0 = new GameObject("Text", typeof(RectTransform));
            txtGo0.transform.SetParent(go.transform, false);
            var txtRT0 = txtGo0.GetComponent<RectTransform>();
            txtRT0.anchorMin = Vector2.zero;
            txtRT0.anchorMax = Vector2.one;
            txtRT0.offsetMin = txtRT0.offsetMax = Vector2.zero;
            var txt0 = txtGo0.AddComponent<TextMeshProUGUI>();
            txt0.fontSize = 12;
            txt0.color = Color.white;
            txt0.alignment = TextAlignmentOptions.Center;
            txt0.raycastTarget = false;
        }
        // Renamed with its index so later counts and re-layout can find it.
        go.name = "Btn" + soNut;

        // Without a layout group, button n sits at -8 - n * (width + 4) from the right: the third
        // 96-wide button lands at -208.
        if (row.GetComponent<HorizontalOrVerticalLayoutGroup>() == null)
        {
            var r0 = go.GetComponent<RectTransform>();
            r0.anchorMin = r0.anchorMax = new Vector2(1, 0.5f);
            r0.pivot = new Vector2(1, 0.5f);
            r0.anchoredPosition = new Vector2(-8 - soNut * (r0.sizeDelta.x + 4), 0);
        }

        // Tô màu nền nút theo nghĩa của nó
        var bgImg = go.GetComponent<Image>();
        // Colour is forced only while codeDatMauNut is ticked.
        if (bgImg != null && codeDatMauNut) bgImg.color = color;

        var btn = go.GetComponent<Button>();
        if (btn == null) btn = go.AddComponent<Button>();
        // Cleared first because a cloned template may carry listeners.
        btn.onClick.RemoveAllListeners();
        btn.onClick.AddListener(onClick);

        var txt = TimChu(go, "Text");
        if (txt != null) txt.text = text;

        // Template buttons vary in width, so after sizing this one to its text, every button in
        // the row is placed again from the right edge.
        if (mauNutDong != null && row.GetComponent<HorizontalOrVerticalLayoutGroup>() == null)
        {
            VuaChuNut(go, txt, 44f, 128f, 16f);

            // Xếp lại mọi nút từ mép phải theo bề rộng thật của chúng.
            float xs = 12f;
            // Each button ends 8 left of the previous: widths 128 and 150 put them at -12 and
            // -148, leaving xs at 306.
            for (int i = 0; i < row.transform.childCount; i++)
            {
                var ct = row.transform.GetChild(i) as RectTransform;
                if (ct == null || !ct.name.StartsWith("Btn")) continue;
                ct.anchorMin = ct.anchorMax = new Vector2(1, 0.5f);
                ct.pivot = new Vector2(1, 0.5f);
                ct.anchoredPosition = new Vector2(-xs, 0);
                xs += ct.sizeDelta.x + 8;
            }

            // Chừa chỗ cho các nút bên phải chữ của dòng.
            var le = TimChu(row, "Label");
            // The label's right edge moves to -(xs + 8), -314 in that case, so text never runs
            // under the buttons.
            if (le != null)
                le.rectTransform.offsetMax = new Vector2(-(xs + 8), le.rectTransform.offsetMax.y);
        }
    }

    // =====================================================================
    //  WIRE EVENTS
    // =====================================================================
    private void WireEvents()
    {
        // Catchers and close buttons share the same close action for each panel.
        Wire(mainCatcher, Close);
        Wire(mainCloseBtn, Close);

        Wire(browseCatcher, CloseBrowse);
        Wire(browseCloseBtn, CloseBrowse);
        Wire(browseSearchBtn, RequestBrowse);

        Wire(lbCatcher, CloseLeaderboard);
        Wire(lbCloseBtn, CloseLeaderboard);

        Wire(dlgCatcher, CloseDialog);
        Wire(dlgOk, DialogOk);
        Wire(dlgCancel, CloseDialog);

        Wire(openBtn, Open);

        Wire(iconCatcher, CloseIconPicker);
        Wire(iconCloseBtn, CloseIconPicker);
        // Create flow: name prompt, then icon picker, then the create command with both; a blank
        // or whitespace name stops it.
        Wire(createBtn, () =>
        {
            ShowPrompt(
                $"Đặt tên cho fam của bạn:\n<size=84%>{FamConfig.NAME_MIN}-{FamConfig.NAME_MAX} ký tự, " +
                "chỉ chữ, số, dấu cách</size>", "",
                name =>
                {
                    if (string.IsNullOrWhiteSpace(name)) return;
                    ShowIconPicker(
                        "Chọn icon cho fam <size=84%>(lần đầu miễn phí)</size>",
                        icon => Send(pf => pf.CmdCreateFam(name, icon)));
                });
        });
        // Shows the browse panel and sends the search at once.
        Wire(findBtn, () =>
        {
            if (browseRoot != null) browseRoot.SetActive(true);
            RequestBrowse();
        });

        if (tabButtons != null)
        {
            for (int i = 0; i < tabButtons.Length; i++)
            {
                // idx is copied per loop pass so each button switches to its own tab.
                int idx = i;
                Wire(tabButtons[i], () => SwitchTab((Tab)idx));
            }
        }
    }

    private void Wire(Button b, UnityEngine.Events.UnityAction action)
    {
        // Null buttons are skipped, so scenes may leave any of them unassigned.
        if (b == null) return;
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(action);
    }

    // =====================================================================
    //  XÂY UI
    // =====================================================================
    public void BuildUI()
    {
        // Bảng đã dựng sẵn trong scene thì không dựng thêm, chỉ cảnh báo khi thiếu thẻ.
        if (root != null)
        {
            // A scene-built panel is kept as is and nothing is built; with fewer tab buttons than
            // SO_THE_CAN_CO only a warning is logged.
            int soThe = tabButtons != null ? tabButtons.Length : 0;
            if (soThe < SO_THE_CAN_CO)
                Debug.LogWarning($"[FamPanelUI] Bảng Fam dựng sẵn trong scene chỉ có {soThe}/{SO_THE_CAN_CO} " +
                                 "thẻ nên thẻ mới sẽ KHÔNG hiện. Chạy: NongTrai Tools > Fam (Bang Hội) > "
                                 + "'2c. Vá thẻ còn thiếu vào bảng Fam' rồi lưu UIScene.");
            return;
        }

        // All built panels share the parent PvpUiUtil.ResolveUIParent returns; build order sets
        // sibling order.
        var cha = PvpUiUtil.ResolveUIParent(this);

        BuildMainPanel(cha);
        BuildBrowsePanel(cha);
        BuildLeaderboardPanel(cha);
        BuildIconPicker(cha);
        BuildDialog(cha);
        BuildOpenButton(cha);
    }

    // ---------- Khung chung ----------
    private GameObject MakeFullscreenRoot(Transform parent, string name, out Button catcher)
    {
        // Full-screen holder whose first child is a 60% black catcher button behind the panel
        // added next.
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        var cGo = new GameObject("Catcher", typeof(RectTransform));
        cGo.transform.SetParent(go.transform, false);
        var cRT = cGo.GetComponent<RectTransform>();
        cRT.anchorMin = Vector2.zero; cRT.anchorMax = Vector2.one;
        cRT.offsetMin = cRT.offsetMax = Vector2.zero;
        var img = cGo.AddComponent<Image>();
        img.color = new Color(0, 0, 0, 0.6f);
        // No transition, so the dim overlay does not flash when clicked.
        catcher = cGo.AddComponent<Button>();
        catcher.transition = Selectable.Transition.None;
        catcher.targetGraphic = img;

        return go;
    }

    private GameObject MakePanel(Transform parent, Vector2 size)
    {
        // Centred panel of the given size, added after the catcher so it draws on top and takes
        // clicks first.
        var go = new GameObject("Panel", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        var img = go.AddComponent<Image>();
        img.color = new Color(0.10f, 0.11f, 0.14f, 0.98f);
        return go;
    }

    // ---------- Bảng chính ----------
    private void BuildMainPanel(Transform parent)
    {
        // Builds header, hidden icon, tabs, body text, list and action bar for members, plus
        // create and find buttons for players without a fam.
        root = MakeFullscreenRoot(parent, "FamPanel", out mainCatcher);
        panel = MakePanel(root.transform, new Vector2(900, 600));
        Transform p = panel.transform;

        headerText = PvpUiUtil.Label(p, "BANG HỘI", 19, new Color(1f, 0.86f, 0.55f),
            new Vector2(0.5f, 1f), new Vector2(0, -14), new Vector2(860, 30), TextAlignmentOptions.Center, true);

        // Icon fam bên trái dòng tiêu đề.
        var iGo = new GameObject("HeaderIcon", typeof(RectTransform));
        iGo.transform.SetParent(p, false);
        var iRT = iGo.GetComponent<RectTransform>();
        iRT.anchorMin = iRT.anchorMax = new Vector2(0f, 1f);
        iRT.pivot = new Vector2(0f, 1f);
        iRT.sizeDelta = new Vector2(40, 40);
        iRT.anchoredPosition = new Vector2(14, -10);
        headerIcon = iGo.AddComponent<Image>();
        headerIcon.raycastTarget = false;
        headerIcon.preserveAspect = true;
        // Tạo ẩn, ShowInfo kích hoạt rồi điền sprite
        iGo.SetActive(false);

        // Phần dành cho người đã có fam: tab, danh sách, thanh hành động.
        hasFamRoot = new GameObject("HasFam", typeof(RectTransform));
        hasFamRoot.transform.SetParent(p, false);
        var hasFamRT = hasFamRoot.GetComponent<RectTransform>();
        hasFamRT.anchorMin = Vector2.zero; hasFamRT.anchorMax = Vector2.one;
        hasFamRT.offsetMin = hasFamRT.offsetMax = Vector2.zero;

        string[] tabNames = { "Thông tin", "Thành viên", "Đơn xin", "Kho fam", "⚽ Đá bóng" };
        tabButtons = new Button[tabNames.Length];
        // Five tabs spaced 152 apart are centred: totalW 608, startX -304, giving x at -304, -152,
        // 0, 152 and 304.
        float totalW = 152 * (tabNames.Length - 1);
        float startX = -totalW * 0.5f;
        for (int i = 0; i < tabNames.Length; i++)
        {
            var b = PvpUiUtil.Button(hasFamRoot.transform, "Tab" + i,
                new Vector2(startX + i * 152, 232), new Vector2(146, 34),
                new Color(0.18f, 0.20f, 0.24f), out var txt);
            txt.text = tabNames[i]; txt.fontSize = 13.5f;
            tabButtons[i] = b;
        }

        // Body text and list share the same 850 by 330 area; Info shows the text, other tabs show
        // the list.
        bodyText = PvpUiUtil.Label(hasFamRoot.transform, "", 14.5f, new Color(0.88f, 0.92f, 0.98f),
            new Vector2(0.5f, 1f), new Vector2(0, -100), new Vector2(850, 330), TextAlignmentOptions.TopLeft, false);

        // Vùng danh sách dùng chung cho thành viên / đơn xin / kho
        listRoot = MakeScroll(hasFamRoot.transform, new Vector2(0, 20), new Vector2(850, 330), out listContent);

        // Thanh hành động dưới cùng
        var abGo = new GameObject("ActionBar", typeof(RectTransform));
        abGo.transform.SetParent(hasFamRoot.transform, false);
        var ab = abGo.GetComponent<RectTransform>();
        ab.anchorMin = ab.anchorMax = new Vector2(0.5f, 0.5f);
        ab.pivot = new Vector2(0.5f, 0.5f);
        ab.sizeDelta = new Vector2(860, 40);
        // The bar sits 212 below centre and is later resized by HangNutHanhDong.
        ab.anchoredPosition = new Vector2(0, -212);
        actionBar = abGo.transform;

        // Khung hiển thị riêng khi người chơi chưa có fam
        noFamRoot = new GameObject("NoFam", typeof(RectTransform));
        noFamRoot.transform.SetParent(p, false);
        var noFamRT = noFamRoot.GetComponent<RectTransform>();
        noFamRT.anchorMin = Vector2.zero; noFamRT.anchorMax = Vector2.one;
        noFamRT.offsetMin = noFamRT.offsetMax = Vector2.zero;

        createBtn = PvpUiUtil.Button(noFamRoot.transform, "Create",
            new Vector2(-150, -180), new Vector2(260, 46),
            new Color(0.22f, 0.40f, 0.28f), out var t1);
        t1.text = $"Lập fam ({FamConfig.CREATE_COST_DIAMOND:N0} KC)";

        findBtn = PvpUiUtil.Button(noFamRoot.transform, "Find",
            new Vector2(150, -180), new Vector2(260, 46),
            new Color(0.24f, 0.32f, 0.46f), out var t2);
        t2.text = "Tìm fam để xin vào";

        mainCloseBtn = PvpUiUtil.Button(p, "Close",
            new Vector2(0, -272), new Vector2(150, 36),
            new Color(0.34f, 0.22f, 0.24f), out var t3);
        t3.text = "Đóng";

        // Starts hidden; Open shows it.
        root.SetActive(false);
    }

    // ---------- Bảng tìm fam ----------
    private void BuildBrowsePanel(Transform parent)
    {
        // Search box and button sit above a scroll list whose content receives ShowBrowse rows.
        browseRoot = MakeFullscreenRoot(parent, "FamBrowse", out browseCatcher);
        var panel = MakePanel(browseRoot.transform, new Vector2(820, 560));
        Transform p = panel.transform;

        PvpUiUtil.Label(p, "🔍 TÌM FAM", 19, new Color(1f, 0.86f, 0.55f),
            new Vector2(0.5f, 1f), new Vector2(0, -14), new Vector2(780, 30), TextAlignmentOptions.Center, true);

        browseSearch = MakeInput(p, new Vector2(-120, 208), new Vector2(480, 34), "Gõ tên fam để lọc...");
        browseSearchBtn = PvpUiUtil.Button(p, "Search",
            new Vector2(190, 208), new Vector2(140, 34),
            new Color(0.24f, 0.34f, 0.46f), out var t);
        t.text = "Tìm";

        // Only the content is kept; the scroll object itself is not stored.
        MakeScroll(p, new Vector2(0, -10), new Vector2(780, 380), out browseContent);

        browseCloseBtn = PvpUiUtil.Button(p, "Close",
            new Vector2(0, -250), new Vector2(150, 36),
            new Color(0.34f, 0.22f, 0.24f), out var t2);
        t2.text = "Đóng";

        browseRoot.SetActive(false);
    }

    // ---------- Bảng xếp hạng ----------
    private void BuildLeaderboardPanel(Transform parent)
    {
        lbRoot = MakeFullscreenRoot(parent, "FamLeaderboard", out lbCatcher);
        var panel = MakePanel(lbRoot.transform, new Vector2(760, 560));
        Transform p = panel.transform;

        PvpUiUtil.Label(p, "🏆 BẢNG XẾP HẠNG FAM", 19, new Color(1f, 0.86f, 0.55f),
            new Vector2(0.5f, 1f), new Vector2(0, -14), new Vector2(720, 30), TextAlignmentOptions.Center, true);

        // lbText chỉ dùng cho thông báo khi chưa có fam nào.
        MakeScroll(p, new Vector2(0, 10), new Vector2(720, 420), out var clbRT);
        // The message text is the first child of the scroll content; leaderboard rows are added
        // beside it.
        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(clbRT, false);
        textGo.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 400);
        lbTextLayout = textGo.AddComponent<LayoutElement>();
        // The min height of 400 is later lowered to 60 when the message is shown.
        lbTextLayout.minHeight = 400;
        lbText = textGo.AddComponent<TextMeshProUGUI>();
        lbText.fontSize = 15;
        lbText.color = Color.white;
        lbText.alignment = TextAlignmentOptions.TopLeft;
        lbText.raycastTarget = false;

        lbCloseBtn = PvpUiUtil.Button(p, "Close",
            new Vector2(0, -248), new Vector2(150, 36),
            new Color(0.34f, 0.22f, 0.24f), out var t);
        t.text = "Đóng";

        lbRoot.SetActive(false);
    }

    // ---------- Bảng chọn icon fam ----------
    private void BuildIconPicker(Transform parent)
    {
        // Title text is replaced per use by ShowIconPicker.
        iconRoot = MakeFullscreenRoot(parent, "FamIconPicker", out iconCatcher);
        var panel = MakePanel(iconRoot.transform, new Vector2(620, 540));
        Transform p = panel.transform;

        iconTitle = PvpUiUtil.Label(p, "Chọn icon cho fam", 18, new Color(1f, 0.86f, 0.55f),
            new Vector2(0.5f, 1f), new Vector2(0, -16), new Vector2(580, 44), TextAlignmentOptions.Center, true);

        MakeScroll(p, new Vector2(0, 0), new Vector2(580, 380), out var cic);
        iconContent = cic;

        iconCloseBtn = PvpUiUtil.Button(p, "Close",
            new Vector2(0, -238), new Vector2(150, 36),
            new Color(0.34f, 0.22f, 0.24f), out var t);
        t.text = "Huỷ";

        iconRoot.SetActive(false);
    }

    // ---------- Hộp thoại chung ----------
    private void BuildDialog(Transform parent)
    {
        // The shared dialog; WireEvents binds OK to DialogOk, while cancel and catcher only close.
        dlgRoot = MakeFullscreenRoot(parent, "FamDialog", out dlgCatcher);
        var panel = MakePanel(dlgRoot.transform, new Vector2(560, 300));
        Transform p = panel.transform;

        dlgText = PvpUiUtil.Label(p, "", 15, Color.white,
            new Vector2(0.5f, 1f), new Vector2(0, -24), new Vector2(520, 130), TextAlignmentOptions.Top, false);

        dlgInput = MakeInput(p, new Vector2(0, -20), new Vector2(420, 38), "Nhập vào đây...");

        dlgOk = PvpUiUtil.Button(p, "Ok", new Vector2(-90, -105), new Vector2(150, 40),
            new Color(0.22f, 0.42f, 0.30f), out var t1);
        t1.text = "Đồng ý";

        dlgCancel = PvpUiUtil.Button(p, "Cancel", new Vector2(90, -105), new Vector2(150, 40),
            new Color(0.38f, 0.24f, 0.24f), out var t2);
        t2.text = "Huỷ";

        // Moved last among the panels built so far, so the dialog draws above them.
        dlgRoot.transform.SetAsLastSibling();
        dlgRoot.SetActive(false);
    }

    // ---------- Nút mở ----------
    private void BuildOpenButton(Transform parent)
    {
        // Placed at the left edge a little below centre and hidden; Update shows it once a local
        // player exists.
        openButtonRoot = new GameObject("FamOpenButton", typeof(RectTransform));
        openButtonRoot.transform.SetParent(parent, false);
        var rt = openButtonRoot.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.sizeDelta = new Vector2(96, 36);
        rt.anchoredPosition = new Vector2(8, -40);

        openBtn = PvpUiUtil.Button(openButtonRoot.transform, "OpenFam", Vector2.zero, new Vector2(96, 36),
            new Color(0.24f, 0.34f, 0.26f, 0.95f), out var t);
        t.text = "🏰 Fam";
        t.fontSize = 14;
        openButtonRoot.SetActive(false);
    }

    // ---------- Danh sách cuộn ----------
    private GameObject MakeScroll(Transform parent, Vector2 pos, Vector2 size, out RectTransform content)
    {
        // Vertical-only scroll view with its own viewport; content is anchored to the top and
        // grows down as rows are added.
        var scrollGo = new GameObject("Scroll", typeof(RectTransform));
        scrollGo.transform.SetParent(parent, false);
        var rt = scrollGo.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;

        var bg = scrollGo.AddComponent<Image>();
        bg.color = new Color(0.07f, 0.08f, 0.1f, 0.7f);

        var scroll = scrollGo.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 24f;

        scrollGo.AddComponent<RectMask2D>();

        var contentGo = new GameObject("Content", typeof(RectTransform));
        contentGo.transform.SetParent(scrollGo.transform, false);
        content = contentGo.GetComponent<RectTransform>();
        content.anchorMin = new Vector2(0, 1);
        content.anchorMax = new Vector2(1, 1);
        content.pivot = new Vector2(0.5f, 1);
        content.offsetMin = new Vector2(4, 0);
        content.offsetMax = new Vector2(-4, 0);

        var layout = contentGo.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 4;
        layout.padding = new RectOffset(4, 4, 4, 4);
        // Height control is off so each row keeps the height it sets; width is stretched to the
        // list.
        layout.childControlHeight = false;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;

        // Content height follows the total preferred height of its rows.
        var csf = contentGo.AddComponent<ContentSizeFitter>();
        csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.viewport = rt;
        scroll.content = content;
        return scrollGo;
    }

    // ---------- Ô nhập ----------
    private TMP_InputField MakeInput(Transform parent, Vector2 pos, Vector2 size, string placeholder)
    {
        // Single-line TMP input field with a clipped text area and a placeholder.
        var go = new GameObject("Input", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;

        var bg = go.AddComponent<Image>();
        bg.color = new Color(0.16f, 0.18f, 0.22f, 1f);

        var input = go.AddComponent<TMP_InputField>();
        input.targetGraphic = bg;

        var textArea = new GameObject("Text Area", typeof(RectTransform));
        textArea.transform.SetParent(go.transform, false);
        var taRT = textArea.GetComponent<RectTransform>();
        taRT.anchorMin = Vector2.zero; taRT.anchorMax = Vector2.one;
        taRT.offsetMin = new Vector2(10, 4); taRT.offsetMax = new Vector2(-10, -4);
        textArea.AddComponent<RectMask2D>();

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(textArea.transform, false);
        var tRT = textGo.GetComponent<RectTransform>();
        tRT.anchorMin = Vector2.zero; tRT.anchorMax = Vector2.one;
        tRT.offsetMin = tRT.offsetMax = Vector2.zero;
        var txt = textGo.AddComponent<TextMeshProUGUI>();
        txt.fontSize = 15;
        txt.color = Color.white;
        txt.alignment = TextAlignmentOptions.Left;

        var holderGo = new GameObject("Placeholder", typeof(RectTransform));
        holderGo.transform.SetParent(textArea.transform, false);
        var hRT = holderGo.GetComponent<RectTransform>();
        hRT.anchorMin = Vector2.zero; hRT.anchorMax = Vector2.one;
        hRT.offsetMin = hRT.offsetMax = Vector2.zero;
        var holder = holderGo.AddComponent<TextMeshProUGUI>();
        holder.text = placeholder;
        holder.fontSize = 15;
        holder.color = new Color(0.6f, 0.64f, 0.7f, 0.8f);
        holder.alignment = TextAlignmentOptions.Left;

        // The viewport, text and placeholder must be assigned for the field to display and edit
        // text.
        input.textViewport = taRT;
        input.textComponent = txt;
        input.placeholder = holder;
        input.lineType = TMP_InputField.LineType.SingleLine;
        return input;
    }
}
