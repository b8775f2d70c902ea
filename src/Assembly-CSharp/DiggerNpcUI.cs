/*
 * Builds and drives one singleton panel for a digging NPC, with three action buttons and three
 * tabs: a paged 4×3 card price grid, four exchange recipe rows and a ranking text. Awake builds
 * the whole tree in code, wires the buttons, hides the panel and subscribes to four static
 * PlayerDigging events. Buttons and tab switches send commands through PlayerDigging.Local, and
 * the event handlers fill the pre-built cells from the messages that arrive. The price page state
 * (trangHienTai, tongSoTrang) and the per-cell maThe and chiSo are the shared state that the click
 * handlers read. BuildUI must run before WireEvents, because wiring binds to the buttons that
 * building creates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bảng chuyện Thợ Đào Kho Báu: ra lệnh, xem bảng giá thu mua, đổi thẻ và bảng xếp hạng.
/// </summary>
public class DiggerNpcUI : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake. Any later instance destroys itself in Awake.
    /// </summary>
    public static DiggerNpcUI Instance;

    private const int SO_COT = 4;
    private const int SO_HANG = 3;
    /// <summary>
    /// Twelve cells per page. This sizes oThe, and KhiCoBangGia walks the cells rather than the
    /// rows, so rows past the twelfth in a message are never shown.
    /// </summary>
    private const int MOI_TRANG = SO_COT * SO_HANG;
    /// <summary>
    /// Recipes past the fourth in a message get no row, because KhiCoDanhSachDoi loops over oDoi
    /// only.
    /// </summary>
    private const int SO_DONG_DOI = 4;

    // Bản giao diện biên dịch. Tăng lên khi đổi BỐ CỤC để bảng được dựng lại.
    public const int PHIEN_BAN = 3;
    /// <summary>
    /// Written as PHIEN_BAN when BuildUI runs and compared against it in CanDungLai, so a tree
    /// serialized with an older layout value reports that it needs rebuilding.
    /// </summary>
    [SerializeField, HideInInspector] private int phienBanDaDung;

    // -------- Cây giao diện --------
    [SerializeField] private GameObject goc;
    [SerializeField] private GameObject panel;

    [SerializeField] private TextMeshProUGUI txtTinhTrang;
    [SerializeField] private Button btnMuaMay;
    [SerializeField] private Button btnNhanNv;
    [SerializeField] private Button btnBanDo;
    [SerializeField] private TextMeshProUGUI lblMuaMay;
    [SerializeField] private TextMeshProUGUI lblNhanNv;

    [SerializeField] private Button btnTabGia;
    [SerializeField] private Button btnTabDoi;
    [SerializeField] private Button btnTabHang;
    [SerializeField] private Image vienTabGia;
    [SerializeField] private Image vienTabDoi;
    [SerializeField] private Image vienTabHang;

    [SerializeField] private GameObject nhomGia;
    /// <summary>
    /// This initializer is replaced by DungLuoiThe, which allocates a fresh array of MOI_TRANG
    /// cells.
    /// </summary>
    [SerializeField] private OThe[] oThe = new OThe[MOI_TRANG];
    [SerializeField] private TextMeshProUGUI txtTrang;
    [SerializeField] private TextMeshProUGUI txtGiaTrong;
    [SerializeField] private Button btnTruoc;
    [SerializeField] private Button btnSau;

    [SerializeField] private GameObject nhomDoi;
    /// <summary>
    /// Reallocated with SO_DONG_DOI entries by DungDongDoi.
    /// </summary>
    [SerializeField] private ODoi[] oDoi = new ODoi[4];
    [SerializeField] private TextMeshProUGUI txtDoiTrong;

    [SerializeField] private GameObject nhomHang;
    [SerializeField] private TextMeshProUGUI txtBXH;

    [SerializeField] private Button btnDong;

    // -------- Trạng thái --------
    private enum Che { Gia, Doi, Hang }
    /// <summary>
    /// Current tab, assigned only in DoiChe.
    /// </summary>
    private Che che = Che.Gia;
    /// <summary>
    /// Zero-based page index taken from the last price message. The previous and next buttons
    /// request this value minus or plus one.
    /// </summary>
    private int trangHienTai;
    /// <summary>
    /// Kept at 1 or more so the page label and the next-button check never work with zero pages.
    /// </summary>
    private int tongSoTrang = 1;
    /// <summary>
    /// Rows of the last price page. Row i is drawn into cell oThe[i].
    /// </summary>
    private readonly List<CardPriceRow> dongDangHien = new List<CardPriceRow>();

    // -------- Một ô thẻ trong lưới bảng giá --------
    [Serializable]
    public class OThe
    {
        public GameObject goc;
        public Image vien;
        public Image icon;
        public TextMeshProUGUI txtTen;
        public TextMeshProUGUI txtGia;
        public TextMeshProUGUI txtCo;          // "đã phát / giới hạn"
        public Button btnBan;
        public TextMeshProUGUI lblBan;
        /// <summary>
        /// Set from the row when the cell is filled and cleared when the cell is hidden. The sell
        /// handler does nothing while it is null or empty.
        /// </summary>
        [NonSerialized] public string maThe;   // rỗng = ô trống
    }

    // -------- Một dòng công thức đổi --------
    [Serializable]
    public class ODoi
    {
        public GameObject goc;
        public TextMeshProUGUI txtTen;
        public Image[] iconNguyenLieu = new Image[4];
        public TextMeshProUGUI[] txtNguyenLieu = new TextMeshProUGUI[4];
        public Image iconNhan;
        public TextMeshProUGUI txtNhan;
        public Button btnDoi;
        public TextMeshProUGUI lblDoi;
        /// <summary>
        /// Holds the recipe index sent by the message, not the row position. It is passed back
        /// unchanged to CmdDoiThe, and -1 makes the click a no-op.
        /// </summary>
        [NonSerialized] public int chiSo = -1; // -1 = ô trống
    }

    private void Awake()
    {
        // The first instance claims the singleton slot.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            // A duplicate returns before building or subscribing. Its OnDestroy still runs the
            // unsubscriptions, and removing a handler that was never added does nothing in C#
            // events.
            Destroy(gameObject);
            return;
        }

        // Building comes first because WireEvents binds to the buttons it creates. Dong then hides
        // the root so the panel starts closed.
        BuildUI();
        WireEvents();
        Dong();
        // The events are static. Handlers keep updating the texts and cells even while the panel
        // is hidden.
        PlayerDigging.OnTrangThai += KhiCoTrangThai;
        PlayerDigging.OnBangGia += KhiCoBangGia;
        PlayerDigging.OnBangXepHang += KhiCoBXH;
        PlayerDigging.OnDanhSachDoi += KhiCoDanhSachDoi;
    }

    /// <summary>
    /// Unsubscribes so the static events stop holding delegates to a destroyed object.
    /// </summary>
    private void OnDestroy()
    {
        PlayerDigging.OnTrangThai -= KhiCoTrangThai;
        PlayerDigging.OnBangGia -= KhiCoBangGia;
        PlayerDigging.OnBangXepHang -= KhiCoBXH;
        PlayerDigging.OnDanhSachDoi -= KhiCoDanhSachDoi;
    }

    // Cần dựng lại khi chưa có bảng hoặc bảng được dựng từ bản giao diện cũ.
    public bool CanDungLai()
    {
        // True when no root exists or the stored layout value differs from PHIEN_BAN.
        return goc == null || phienBanDaDung != PHIEN_BAN;
    }

    /// <summary>
    /// Creates every element once. A second call returns at the goc check, so a rebuild only
    /// happens after goc has become null.
    /// </summary>
    public void BuildUI()
    {
        if (goc != null)
        {
            return;
        }

        phienBanDaDung = PHIEN_BAN;

        Transform cha = PvpUiUtil.ResolveUIParent(this);
        panel = PvpUiUtil.Panel(cha, "DiggerNpcPanel", new Vector2(780f, 640f), new Color(0.08f, 0.09f, 0.12f, 0.985f));
        // goc is the panel's parent object, not the panel itself, so showing or hiding affects
        // that parent.
        goc = panel.transform.parent.gameObject;
        Transform t = panel.transform;

        PvpUiUtil.Label(t, "THỢ ĐÀO KHO BÁU", 22f, new Color(1f, 0.82f, 0.4f),
                        new Vector2(0.5f, 1f), new Vector2(0, -20), new Vector2(720, 30),
                        TextAlignmentOptions.Center, true);
        // Stays empty until KhiCoTrangThai writes the status.
        txtTinhTrang = PvpUiUtil.Label(t, "", 13.5f, new Color(0.85f, 0.9f, 0.98f),
                        new Vector2(0.5f, 1f), new Vector2(0, -54), new Vector2(720, 44),
                        TextAlignmentOptions.Center);

        // Ba nút nhiệm vụ nằm một hàng ngang.
        btnMuaMay = PvpUiUtil.Button(t, "BtnMuaMay", new Vector2(-215f, 228f), new Vector2(195f, 40f),
                        new Color(0.2f, 0.45f, 0.62f), out lblMuaMay);
        // This label and lblNhanNv are rewritten by KhiCoTrangThai to reflect the current state.
        lblMuaMay.text = "Mua máy đào";
        btnNhanNv = PvpUiUtil.Button(t, "BtnNhanNv", new Vector2(0f, 228f), new Vector2(195f, 40f),
                        new Color(0.22f, 0.52f, 0.3f), out lblNhanNv);
        lblNhanNv.text = "Nhận nhiệm vụ";
        btnBanDo = PvpUiUtil.Button(t, "BtnBanDo", new Vector2(215f, 228f), new Vector2(195f, 40f),
                        new Color(0.52f, 0.38f, 0.18f), out TextMeshProUGUI lblBanDo);
        lblBanDo.text = "Dùng bản đồ";
        // Ba tab nằm một hàng riêng dưới hàng nút nhiệm vụ.
        float rong = 180f;
        // Shared x positions, so tab i and its border line i sit in the same column.
        float[] xTab = new[] { -190f, 0f, 190f };
        btnTabGia = PvpUiUtil.Button(t, "TabGia", new Vector2(xTab[0], 178f), new Vector2(rong, 34f),
                        new Color(0.18f, 0.2f, 0.26f), out TextMeshProUGUI lGia);
        lGia.text = "Giá thu mua";
        btnTabDoi = PvpUiUtil.Button(t, "TabDoi", new Vector2(xTab[1], 178f), new Vector2(rong, 34f),
                        new Color(0.18f, 0.2f, 0.26f), out TextMeshProUGUI lDoi);
        lDoi.text = "\U0001F504 Đổi thẻ";
        btnTabHang = PvpUiUtil.Button(t, "TabHang", new Vector2(xTab[2], 178f), new Vector2(rong, 34f),
                        new Color(0.18f, 0.2f, 0.26f), out TextMeshProUGUI lHang);
        lHang.text = "\U0001F3C6 Xếp hạng";
        // Viền đánh dấu tab đang mở.
        vienTabGia = PvpUiUtil.Anh(t, "VienTabGia", new Vector2(xTab[0], 159f), new Vector2(rong, 3f), Color.white);
        // The borders are 3 px strips at y 159, just below the tabs. DoiChe recolors them to mark
        // the open tab.
        vienTabDoi = PvpUiUtil.Anh(t, "VienTabDoi", new Vector2(xTab[1], 159f), new Vector2(rong, 3f), Color.white);
        vienTabHang = PvpUiUtil.Anh(t, "VienTabHang", new Vector2(xTab[2], 159f), new Vector2(rong, 3f), Color.white);

        // ---------- Giá thu mua ----------
        nhomGia = TaoNhom(t, "NhomGia");
        // The grid and the empty-page message share the centre of nhomGia. The message is shown
        // only when a page has no rows.
        DungLuoiThe(nhomGia.transform);
        txtGiaTrong = PvpUiUtil.Label(nhomGia.transform, "", 14f, new Color(0.55f, 0.62f, 0.7f),
                        new Vector2(0.5f, 0.5f), new Vector2(0, 0), new Vector2(600, 60),
                        TextAlignmentOptions.Center);
        // The previous and next buttons sit at x ±130, with txtTrang between them at the same y of
        // -252.
        btnTruoc = PvpUiUtil.Button(nhomGia.transform, "BtnTruoc", new Vector2(-130f, -252f),
                        new Vector2(110f, 32f), new Color(0.28f, 0.3f, 0.38f), out TextMeshProUGUI lTruoc);
        lTruoc.text = "◀ Trước";
        btnSau = PvpUiUtil.Button(nhomGia.transform, "BtnSau", new Vector2(130f, -252f),
                        new Vector2(110f, 32f), new Color(0.28f, 0.3f, 0.38f), out TextMeshProUGUI lSau);
        lSau.text = "Sau ▶";
        txtTrang = PvpUiUtil.Label(nhomGia.transform, "", 13f, new Color(0.7f, 0.75f, 0.85f),
                        new Vector2(0.5f, 0.5f), new Vector2(0, -252f), new Vector2(160f, 20f),
                        TextAlignmentOptions.Center);

        // ---------- Đổi thẻ ----------
        nhomDoi = TaoNhom(t, "NhomDoi");
        // Builds the four recipe rows. txtDoiTrong overlays them and is shown only when no recipes
        // arrive.
        DungDongDoi(nhomDoi.transform);
        txtDoiTrong = PvpUiUtil.Label(nhomDoi.transform, "", 14f, new Color(0.55f, 0.62f, 0.7f),
                        new Vector2(0.5f, 0.5f), new Vector2(0, 0), new Vector2(620, 60),
                        TextAlignmentOptions.Center);

        // ---------- Bảng xếp hạng ----------
        nhomHang = TaoNhom(t, "NhomHang");
        // Anchored top-left so the ranking text grows downward from the group's top edge.
        txtBXH = PvpUiUtil.Label(nhomHang.transform, "", 13f, new Color(0.88f, 0.92f, 0.98f),
                        new Vector2(0f, 1f), new Vector2(36, -14), new Vector2(710, 330),
                        TextAlignmentOptions.TopLeft);

        // Parented to the panel rather than a group, so it stays visible on every tab.
        btnDong = PvpUiUtil.Button(t, "BtnDong", new Vector2(0f, -294f), new Vector2(150f, 32f),
                         new Color(0.5f, 0.25f, 0.25f), out TextMeshProUGUI lDong);
        lDong.text = "Đóng";

        PvpUiUtil.Label(t, "Thẻ chỉ bán hoặc đổi với Thợ Đào, không mua lại được.", 11.5f,
                        new Color(0.5f, 0.55f, 0.63f),
                        new Vector2(0.5f, 0f), new Vector2(0, 16), new Vector2(720, 16),
                        TextAlignmentOptions.Center);
    }

    /// <summary>Một nhóm nội dung — chỉ hiện một nhóm ở một thời điểm.</summary>
    private static GameObject TaoNhom(Transform cha, string ten)
    {
        // Anchors 0–1 with zero offsets make the group fill the panel. All three groups overlap,
        // and DoiChe keeps only one active.
        GameObject nhom = new GameObject(ten, typeof(RectTransform));
        nhom.transform.SetParent(cha, false);
        RectTransform rt = nhom.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return nhom;
    }

    // Lưới 4 cột × 3 hàng, mười hai thẻ một trang.

    private void DungLuoiThe(Transform cha)
    {
        const float rongO = 176f;
        const float caoO = 104f;
        const float buocX = 182f;
        const float buocY = 110f;
        // Centres the grid. x0 = -182 × 3 × 0.5 = -273, so the columns sit at -273, -91, 91 and
        // 273. A step of 182 against a width of 176 leaves 6 px gaps, and rows at 60, -50 and -160
        // leave 6 px gaps too.
        float x0 = -buocX * (SO_COT - 1) * 0.5f;
        float y0 = 60f;

        // Discards any serialized cells and starts a fresh array.
        oThe = new OThe[MOI_TRANG];

        for (int i = 0; i < MOI_TRANG; i++)
        {
            // Maps the index to column and row. For example, i = 5 gives column 1 and row 1, which
            // places the cell at (-91, -50).
            int cot = i % SO_COT;
            int hang = i / SO_COT;
            Vector2 viTri = new Vector2(x0 + cot * buocX, y0 - hang * buocY);

            OThe o = new OThe();

            o.goc = new GameObject("OThe_" + i, typeof(RectTransform));
            o.goc.transform.SetParent(cha, false);
            RectTransform rt = o.goc.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(rongO, caoO);
            rt.anchoredPosition = viTri;

            o.vien = o.goc.AddComponent<Image>();
            // This is only a starting color. KhiCoBangGia overwrites vien.color with a
            // rarity-based color for each filled cell.
            o.vien.color = GiaoDienChung.CoC ? Color.white : new Color(0.14f, 0.16f, 0.2f);
            if (GiaoDienChung.CoC)
            {
                GiaoDienChung.DatAnh(o.vien, GiaoDienChung.Lay().theC, true);
            }

            // Ảnh thẻ bên trái, tên và giá bên phải.
            float tren = caoO * 0.5f;
            // The icon is centred 32 px in from the cell's left edge (x -56) and 40 px below its
            // top (y 12).
            o.icon = PvpUiUtil.Anh(o.goc.transform, "Icon", new Vector2(-rongO * 0.5f + 32f, tren - 40f),
                             new Vector2(56f, 56f), Color.white);
            o.icon.preserveAspect = true;
            o.txtTen = PvpUiUtil.Label(o.goc.transform, "", 12f, Color.white,
                        new Vector2(0.5f, 0.5f), new Vector2(28f, 30f), new Vector2(rongO - 68f, 32f),
                        TextAlignmentOptions.Left, true);
            o.txtTen.textWrappingMode = TextWrappingModes.Normal;
            o.txtGia = PvpUiUtil.Label(o.goc.transform, "", 13f, new Color(1f, 0.85f, 0.4f),
                        new Vector2(0.5f, 0.5f), new Vector2(28f, 4f), new Vector2(rongO - 68f, 18f),
                        TextAlignmentOptions.Left, true);
            // The count text sits under the icon in the same x column, 22 px above the bottom
            // edge.
            o.txtCo = PvpUiUtil.Label(o.goc.transform, "", 11f, new Color(0.62f, 0.68f, 0.76f),
                        new Vector2(0.5f, 0.5f), new Vector2(-rongO * 0.5f + 32f, -tren + 22f),
                        new Vector2(60f, 16f), TextAlignmentOptions.Center);

            // The default label is replaced on each fill with the held count or "Không có".
            o.btnBan = PvpUiUtil.Button(o.goc.transform, "BtnBan", new Vector2(30f, -tren + 22f),
                            new Vector2(rongO - 76f, 24f), new Color(0.42f, 0.3f, 0.16f), out o.lblBan);
            o.lblBan.text = "Bán 1";
            o.lblBan.fontSize = 12f;

            oThe[i] = o;
        }
    }

    private void DungDongDoi(Transform cha)
    {
        const float rongDong = 700f;
        const float caoDong = 76f;
        const float buoc = 82f;
        // Rows are 76 px tall and step 82 px, giving 6 px gaps. Their y values are 108, 26, -56
        // and -138.
        float y0 = 108f;

        oDoi = new ODoi[SO_DONG_DOI];

        for (int i = 0; i < SO_DONG_DOI; i++)
        {
            ODoi d = new ODoi();

            d.goc = new GameObject("ODoi_" + i, typeof(RectTransform));
            d.goc.transform.SetParent(cha, false);
            RectTransform rt = d.goc.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(rongDong, caoDong);
            // Row i is placed at y0 - i × 82.
            rt.anchoredPosition = new Vector2(0f, y0 - i * buoc);

            Image img = d.goc.AddComponent<Image>();
            img.color = new Color(0.13f, 0.15f, 0.19f);
            if (GiaoDienChung.CoC)
            {
                GiaoDienChung.DatAnh(img, GiaoDienChung.Lay().theC, true);
            }

            // Tên công thức căn trái ở góc trên, dãy nguyên liệu nằm dưới nó.
            d.txtTen = PvpUiUtil.Label(d.goc.transform, "", 12.5f, new Color(0.92f, 0.95f, 1f),
                        new Vector2(0.5f, 0.5f), new Vector2(-rongDong * 0.5f + 114f, caoDong * 0.5f - 14f),
                        new Vector2(220f, 18f), TextAlignmentOptions.Left, true);

            // Bốn ô nguyên liệu, mỗi ô một ảnh và số đang có / số cần dưới ảnh.
            const int toiDaONguyenLieu = 4;
            float rongONguyenLieu = 74f;
            // Ingredient cells are at x -330, -256, -182 and -108. The arrow is at -8, the result
            // icon at 56, the result text at 180 and the button at 300.
            float viTriNl0 = -330f;
            d.iconNguyenLieu = new Image[toiDaONguyenLieu];
            d.txtNguyenLieu = new TextMeshProUGUI[toiDaONguyenLieu];
            for (int k = 0; k < toiDaONguyenLieu; k++)
            {
                float x = viTriNl0 + k * rongONguyenLieu;
                d.iconNguyenLieu[k] = PvpUiUtil.Anh(d.goc.transform, "NL_" + k,
                        new Vector2(x, -8f), new Vector2(40f, 40f), Color.white);
                d.iconNguyenLieu[k].preserveAspect = true;
                d.txtNguyenLieu[k] = PvpUiUtil.Label(d.goc.transform, "", 11f, Color.white,
                        new Vector2(0.5f, 0.5f), new Vector2(x, -32f), new Vector2(66f, 16f),
                        TextAlignmentOptions.Center, true);
            }
            // The arrow label is decoration only and is not stored.
            PvpUiUtil.Label(d.goc.transform, "→", 22f, new Color(0.7f, 0.76f, 0.85f),
                        new Vector2(0.5f, 0.5f), new Vector2(-8f, -8f), new Vector2(40f, 30f),
                        TextAlignmentOptions.Center, true);
            d.iconNhan = PvpUiUtil.Anh(d.goc.transform, "IconNhan", new Vector2(56f, -8f),
                        new Vector2(46f, 46f), Color.white);
            d.iconNhan.preserveAspect = true;
            d.txtNhan = PvpUiUtil.Label(d.goc.transform, "", 12f, new Color(0.75f, 1f, 0.8f),
                        new Vector2(0.5f, 0.5f), new Vector2(180f, -8f), new Vector2(180f, 36f),
                        TextAlignmentOptions.Left, true);
            d.txtNhan.textWrappingMode = TextWrappingModes.Normal;

            d.btnDoi = PvpUiUtil.Button(d.goc.transform, "BtnDoi", new Vector2(300f, -8f),
                            new Vector2(90f, 34f), new Color(0.24f, 0.5f, 0.34f), out d.lblDoi);
            d.lblDoi.text = "Đổi";

            oDoi[i] = d;
        }
    }

    // -------- Nối sự kiện --------

    public void WireEvents()
    {
        // Local is checked at click time because it can be absent or change after wiring.
        Noi(btnMuaMay, () => { if (PlayerDigging.Local != null) PlayerDigging.Local.CmdMuaMay(); });
        Noi(btnNhanNv, () => { if (PlayerDigging.Local != null) PlayerDigging.Local.CmdNhanNhiemVu(); });
        Noi(btnBanDo, () => { if (PlayerDigging.Local != null) PlayerDigging.Local.CmdDungBanDo(); });

        Noi(btnTabGia, () => DoiChe(Che.Gia));
        Noi(btnTabDoi, () => DoiChe(Che.Doi));
        Noi(btnTabHang, () => DoiChe(Che.Hang));

        // Only the lower bound is clamped, in XinTrang. Going past the last page is prevented by
        // KhiCoBangGia disabling btnSau.
        Noi(btnTruoc, () => XinTrang(trangHienTai - 1));
        Noi(btnSau, () => XinTrang(trangHienTai + 1));
        Noi(btnDong, Dong);

        if (oThe != null)
        {
        foreach (OThe ot in oThe)
            {
                if (ot == null) continue;
                // Each handler reads bat.maThe when clicked, so it sells whatever card that cell
                // shows at that moment.
                OThe bat = ot;
                Noi(bat.btnBan, () =>
                {
                    if (!string.IsNullOrEmpty(bat.maThe) && PlayerDigging.Local != null)
                    {
                        PlayerDigging.Local.CmdBanThe(bat.maThe, 1);
                        // The sell command and a reload of the same page are sent back to back.
                        // The refreshed counts arrive through OnBangGia.
                        XinTrang(trangHienTai);   // tải lại để giá và số đang có cập nhật
                    }
                });
            }
        }

        if (oDoi != null)
        {
        foreach (ODoi o in oDoi)
            {
                if (o == null) continue;
                ODoi bat = o;
                Noi(bat.btnDoi, () =>
                {
                    // chiSo is -1 for hidden rows, so their button does nothing.
                    if (bat.chiSo >= 0 && PlayerDigging.Local != null)
                    {
                        PlayerDigging.Local.CmdDoiThe(bat.chiSo);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Clearing the listeners first means calling WireEvents again does not stack duplicate
    /// handlers. A null button is skipped.
    /// </summary>
    private static void Noi(Button b, UnityEngine.Events.UnityAction a)
    {
        if (b == null) return;
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(a);
    }

    

    /// <summary>
    /// Shows the root even without a connection. In that case only a warning is shown, and the
    /// panel keeps whatever contents it last received.
    /// </summary>
    public void Mo()
    {
        if (goc != null) goc.SetActive(true);
        if (PlayerDigging.Local == null)
        {
            GameNotice.Show("Chưa kết nối được máy chủ.", GameNotice.Kind.Warn);
            return;
        }

        // Asks for the status, then opens the price tab. That tab requests trangHienTai, so
        // reopening the panel returns to the last viewed page rather than the first.
        PlayerDigging.Local.CmdXemTrangThai();
        DoiChe(Che.Gia);
    }

    public void Dong()
    {
        if (goc != null) goc.SetActive(false);
    }

    /// <summary>
    /// Switches the visible group and the border colors, then asks for that tab's data.
    /// </summary>
    private void DoiChe(Che c)
    {
        che = c;
        if (nhomGia != null) nhomGia.SetActive(c == Che.Gia);
        if (nhomDoi != null) nhomDoi.SetActive(c == Che.Doi);
        if (nhomHang != null) nhomHang.SetActive(c == Che.Hang);

        // Tab đang mở thì sáng viền, còn lại ẩn viền.
        Color sang = new Color(1f, 0.82f, 0.4f);
        // Fully transparent white hides a border without disabling its Image.
        Color mo = new Color(1f, 1f, 1f, 0f);
        if (vienTabGia != null) vienTabGia.color = che == Che.Gia ? sang : mo;
        if (vienTabDoi != null) vienTabDoi.color = che == Che.Doi ? sang : mo;
        if (vienTabHang != null) vienTabHang.color = che == Che.Hang ? sang : mo;

        // The visuals switch even with no connection. Data is requested only when Local exists.
        if (PlayerDigging.Local == null) return;
        switch (c)
        {
            // The price tab reloads the current page, while the other two tabs ask for fresh
            // lists.
            case Che.Gia: XinTrang(trangHienTai); break;
            case Che.Doi: PlayerDigging.Local.CmdXemDoi(); break;
            case Che.Hang: PlayerDigging.Local.CmdXemBXH(); break;
        }
    }

    private void XinTrang(int trang)
    {
        if (PlayerDigging.Local == null) return;
        // Negative requests become page 0. For example, pressing previous on page 0 would ask for
        // -1 and get 0.
        int moi = Mathf.Max(0, trang);
        PlayerDigging.Local.CmdXemBangGia(moi);
    }

    // -------- Tiếp nhận dữ liệu --------

    private void KhiCoTrangThai(DigStateMsg m)
    {
        // Runs whenever status arrives, even while the panel is hidden.
        if (txtTinhTrang == null) return;

        StringBuilder st = new StringBuilder();
        // A machine with zero or negative durability is shown the same way as having none.
        if (!m.coMayDao || m.doBenConLai <= 0)
        {
            st.Append("<color=#FF9090>Bạn chưa có máy đào.</color>  ");
            if (lblMuaMay != null) lblMuaMay.text = "Mua máy đào";
        }
        else
        {
            st.Append($"Máy đào còn <b>{m.doBenConLai}/{m.doBenToiDa}</b> lần.  ");
            if (lblMuaMay != null) lblMuaMay.text = "Máy còn dùng được";
        }

        // Counts only points whose daDao is false. A null list counts as zero, which reads as
        // having no task.
        int digPointCon = 0;
        if (m.diem != null)
        {
            foreach (DigPointMsg d in m.diem)
            {
                if (!d.daDao)
                {
                    digPointCon++;
                }
            }
        }
        if (digPointCon > 0)
        {
            st.Append($"Đang có nhiệm vụ: còn <b>{digPointCon}</b> điểm.");
            if (lblNhanNv != null) lblNhanNv.text = "Đang làm dở";
        }
        else
        {
            st.Append("Chưa có nhiệm vụ nào.");
            if (lblNhanNv != null) lblNhanNv.text = "Nhận nhiệm vụ";
        }

        // Digs left before the guaranteed card. For example, nguongBaoDam 10 and demKhongRaThe 7
        // give 3. A counter past the threshold shows 0.
        int conToiThieu = Mathf.Max(0, m.nguongBaoDam - m.demKhongRaThe);
        st.Append($"\n<size=11.5><color=#A9B4BF>Đào thêm {conToiThieu} nhát nữa không ra thẻ thì nhát sau chắc chắn có.</color></size>");

        txtTinhTrang.text = st.ToString();
    }

    private void KhiCoBangGia(CardPricePageMsg m)
    {
        // The page index is taken as sent, and the total is clamped to at least 1.
        trangHienTai = m.trang;
        tongSoTrang = Mathf.Max(1, m.tongSoTrang);

        dongDangHien.Clear();
        if (m.dong != null)
        {
            dongDangHien.AddRange(m.dong);
        }
        // Walks every cell, so the cells left over from a longer previous page are hidden below.
        for (int i = 0; i < oThe.Length; i++)
        {
            OThe o = oThe[i];
            // A null cell or root is skipped so the remaining cells still update.
            if (o == null || o.goc == null) continue;   // một ô hỏng không triệt cả bảng giá

            // Cells past the row count are hidden, and their maThe is cleared so a stale sell
            // click does nothing.
            if (i >= dongDangHien.Count)
            {
                o.goc.SetActive(false);
                o.maThe = null;
                continue;
            }

            CardPriceRow d = dongDangHien[i];
            o.goc.SetActive(true);
            o.maThe = d.maThe;

            // The rarity color is either lightened 78% toward white or scaled to 32% brightness,
            // depending on GiaoDienChung.CoC. For a channel of 1 that gives 1 or 0.32, and for 0
            // it gives 0.78 or 0.
            Color mauHiem = PetCardRarityUtil.Mau((PetCardRarity)d.bac);
            o.vien.color = GiaoDienChung.CoC
                ? Color.Lerp(mauHiem, Color.white, 0.78f)
                : new Color(mauHiem.r * 0.32f, mauHiem.g * 0.32f, mauHiem.b * 0.32f);

            // The icon is hidden when the item is not found or has no sprite.
            ItemData item = ItemData.FindItem(d.maThe);
            if (o.icon != null)
            {
                o.icon.sprite = item != null ? item.icon : null;
                o.icon.enabled = o.icon.sprite != null;
            }
            if (o.txtTen != null)
            {
                o.txtTen.text = d.tenThe;
                o.txtTen.color = GiaoDienChung.DamMau(mauHiem);
            }
            if (o.txtGia != null)
            {
                // N0 adds group separators for the current culture, followed by a "v" suffix.
                o.txtGia.text = $"{d.giaThuMua:N0}v";
            }
            if (o.txtCo != null)
            {
                o.txtCo.text = $"{d.daPhat}/{d.hanNgach}";
            }

            // Selling is enabled only when the player holds at least one copy.
            bool coDeBan = d.minhDangCo > 0;
            if (o.btnBan != null) o.btnBan.interactable = coDeBan;
            if (o.lblBan != null)
            {
                o.lblBan.text = coDeBan ? $"Bán 1  (có {d.minhDangCo})" : "Không có";
            }
        }

        if (txtGiaTrong != null)
        {
            // The empty message appears only when the page has no rows, and is hidden otherwise.
            bool rong = dongDangHien.Count == 0;
            txtGiaTrong.gameObject.SetActive(rong);
            if (rong)
            {
                txtGiaTrong.text = "Chưa ai đào được tấm thẻ nào.\nĐi đào đi rồi quay lại đây xem giá.";
            }
        }
        if (txtTrang != null)
        {
            // Shown one-based. For example, page 0 of 3 reads "Trang 1/3".
            txtTrang.text = $"Trang {trangHienTai + 1}/{tongSoTrang}";
        }
        if (btnTruoc != null) btnTruoc.interactable = trangHienTai > 0;
        // On page 2 of 3, next is disabled. On page 0, previous is disabled.
        if (btnSau != null) btnSau.interactable = trangHienTai < tongSoTrang - 1;
    }

    private void KhiCoDanhSachDoi(DoiDanhSachMsg m)
    {
        // A null recipe array is treated as empty, which hides all rows and shows txtDoiTrong.
        int soCongThuc = m.congThuc != null ? m.congThuc.Length : 0;
        for (int i = 0; i < oDoi.Length; i++)
        {
            ODoi o = oDoi[i];
            // A damaged row is skipped without stopping the others.
            if (o == null || o.goc == null) continue;   // một dòng hỏng không triệt cả bảng

            // Unused rows are hidden, and chiSo is reset so their button does nothing.
            if (i >= soCongThuc)
            {
                o.goc.SetActive(false);
                o.chiSo = -1;
                continue;
            }

            DoiCongThucMsg d = m.congThuc[i];
            o.goc.SetActive(true);
            o.chiSo = d.chiSo;

            if (o.txtTen != null)
            {
                o.txtTen.text = d.ten;
            }

            // Ô thừa ẩn đi, ô đủ thì nạp ảnh và chữ theo đúng thứ tự nguyên liệu;
            // nguyên liệu nhiều hơn số ô thì ô cuối ghi số còn lại.
            int soNguyenLieu = d.nguyenLieu != null ? d.nguyenLieu.Length : 0;
            for (int k = 0; k < o.iconNguyenLieu.Length; k++)
            {
                bool coCho = k < soNguyenLieu;
                // With more ingredients than the four cells, the last cell becomes a summary. For
                // example, 6 ingredients fill cells 0–2 normally, and cell 3 reads "+3 nữa",
                // covering ingredients 3, 4 and 5.
                bool laODungDeGomThua = k == o.iconNguyenLieu.Length - 1 && soNguyenLieu > o.iconNguyenLieu.Length;
                if (o.iconNguyenLieu[k] != null)
                {
                    // Unused and summary cells hide their icon. Icons with no sprite found are
                    // hidden too.
                    if (!coCho || laODungDeGomThua)
                    {
                        o.iconNguyenLieu[k].enabled = false;
                    }
                    else
                    {
                        ItemData lieu = ItemData.FindItem(d.nguyenLieu[k].maVatPham);
                        o.iconNguyenLieu[k].sprite = lieu != null ? lieu.icon : null;
                        o.iconNguyenLieu[k].enabled = o.iconNguyenLieu[k].sprite != null;
                    }
                }
                if (o.txtNguyenLieu[k] == null) continue;
                if (laODungDeGomThua)
                {
                    o.txtNguyenLieu[k].text = $"+{soNguyenLieu - o.iconNguyenLieu.Length + 1} nữa";
                    o.txtNguyenLieu[k].color = new Color(0.7f, 0.76f, 0.85f);
                }
                else if (coCho)
                {
                    DoiNguyenLieuMsg lieu = d.nguyenLieu[k];
                    // Green when the held amount meets the requirement, red otherwise.
                    bool du = lieu.dangCo >= lieu.canCo;
                    o.txtNguyenLieu[k].text = $"{lieu.dangCo}/{lieu.canCo}";
                    o.txtNguyenLieu[k].color = du ? new Color(0.55f, 1f, 0.65f) : new Color(1f, 0.55f, 0.55f);
                }
                else
                {
                    // Clears text left from an earlier recipe that had more ingredients.
                    o.txtNguyenLieu[k].text = "";
                }
            }

            ItemData nhan = ItemData.FindItem(d.maNhan);
            if (o.iconNhan != null)
            {
                o.iconNhan.sprite = nhan != null ? nhan.icon : null;
                o.iconNhan.enabled = o.iconNhan.sprite != null;
            }
            if (o.txtNhan != null)
            {
                o.txtNhan.text = $"{d.tenNhan}\n×{d.soLuongNhan}";
            }

            // The button follows the message's duNguyenLieu flag, not the per-ingredient
            // comparison above.
            if (o.btnDoi != null) o.btnDoi.interactable = d.duNguyenLieu;
            if (o.lblDoi != null)
            {
                o.lblDoi.text = d.duNguyenLieu ? "Đổi" : "Thiếu";
            }
        }

        if (txtDoiTrong != null)
        {
            // The empty message is shown only when the list has no recipes.
            bool rong = soCongThuc == 0;
            txtDoiTrong.gameObject.SetActive(rong);
            if (rong)
            {
                txtDoiTrong.text = "Thợ Đào chưa mở công thức đổi nào.\n(Quản trị viên đặt công thức ở PetCardExchangeManager)";
            }
        }
    }

    private void KhiCoBXH(DigRankMsg m)
    {
        // Builds one text for this panel, then sends the same rows to BangTalnetixDanhUI.
        if (txtBXH == null) return;

        // The closing time text is computed once from giayConLai for the header.
        string thoiGianChot = BangTalnetixDanhUI.ChuThoiGian(m.giayConLai);

        StringBuilder st = new StringBuilder();
        st.AppendLine(L.F("<b>BẢNG XẾP HẠNG ĐÀO — THÁNG {0} (giờ game)</b>", m.thangGame));
        st.AppendLine(L.F("<size=11><color=#8B97A3>Xếp theo giá trị xu của thẻ đào trong tháng mà bạn còn giữ — giá thẻ lên xuống theo số người đang giữ. Chốt bảng sau {0}.</color></size>", thoiGianChot));
        st.AppendLine();

        if (m.dong == null || m.dong.Length == 0)
        {
            st.AppendLine(L.T("<color=#8B97A3>Tháng này chưa ai còn giữ thẻ nào đào được.</color>"));
            st.AppendLine(L.T("<color=#8B97A3>Đào một tấm là bạn đứng đầu bảng ngay.</color>"));
        }
        else
        {
            foreach (DigRankRow d in m.dong)
            {
                // Ranks 1, 2 and 3 get their own colors, and every other rank shares one.
                string mau = d.hang == 1 ? "FFD24A" : d.hang == 2 ? "D8DCE4" : d.hang == 3 ? "D9915C" : "C2CBD4";
                // The player's own row is bolded and gets a trailing marker.
                string b0 = d.laMinh ? "<b>" : "";
                string b1 = d.laMinh ? "</b>" : "";
                string tom = d.laMinh ? "  <color=#7CFF9A>← " + L.T("bạn") + "</color>" : "";

                // theQuy is optional. When it is empty or not found, the row has no star suffix.
                ItemData the = !string.IsNullOrEmpty(d.theQuy) ? ItemData.FindItem(d.theQuy) : null;
                string mauThe = the != null ? PetCardRarityUtil.MaMauHex(the.cardRarity) : "";
                string goi = the != null ? $"  <color=#{mauThe}>★ {the.TenPetHienThi()}</color>" : "";

                st.AppendLine($"<color=#{mau}>{b0}#{d.hang}  {d.ten}{b1}</color>   " +
                              $"<b>{d.giaTri:N0}</b> xu  <color=#8B97A3>({d.soThe} {L.T("thẻ")})</color>{goi}{tom}");
            }
        }

        st.AppendLine();
        // A rank above 0 means the player is ranked. Otherwise a line saying they hold no dug
        // cards is shown.
        st.AppendLine(m.hangCuaMinh > 0
            ? L.F("Hạng của bạn: <b>#{0}</b> · {1:N0} xu", m.hangCuaMinh, m.giaTriCuaMinh)
            : L.T("Bạn chưa giữ thẻ nào đào được tháng này."));

        // ChuThuong returns an empty string when there are no gold rewards, so its Length decides
        // whether the reward line is added.
        string nhacThuong = ChuThuong(m);
        if (nhacThuong.Length > 0)
        {
            st.AppendLine($"<size=11><color=#FFD24A>{nhacThuong}</color></size>");
        }
        // Shown only when soQuaCho is positive.
        if (m.soQuaCho > 0)
        {
            st.AppendLine(L.F("<color=#FFD24A>Bạn có {0} phần thưởng chưa nhận — mở lại bảng này là nhận.</color>", m.soQuaCho));
        }

        txtBXH.text = st.ToString();

        // Đưa cùng dữ liệu sang bảng talnetix danh chung.
        List<DongTalnetixDanh> hai = new List<DongTalnetixDanh>();
        // Builds one DongTalnetixDanh per ranking row, with the same item lookup as the text
        // above.
        if (m.dong != null)
        {
            foreach (DigRankRow d in m.dong)
            {
                ItemData the = !string.IsNullOrEmpty(d.theQuy) ? ItemData.FindItem(d.theQuy) : null;
                hai.Add(new DongTalnetixDanh
                {
                    hang = d.hang,
                    ten = d.ten,
                    laMinh = d.laMinh,
                    dong1 = the != null ? L.F("<color=#{0}>★ {1}</color>", PetCardRarityUtil.MaMauHex(the.cardRarity), the.TenPetHienThi()) : "",
                    dong2 = L.F("{0} thẻ đang giữ", d.soThe),
                    diem = TheTalnetixDanh.SoGon(d.giaTri) + " xu",
                    anhGoc = the != null ? the.icon : null,
                    mauGoc = the != null ? PetCardRarityUtil.Mau(the.cardRarity) : Color.white,
                });
            }
        }
        // The same summary as the text version, but with SoGon amounts, and the reward reminder on
        // its own line.
        string hangCuaMinhDon = m.hangCuaMinh > 0
            ? L.F("Hạng của bạn: <color=#FFD24A><b>#{0}</b></color> · {1} xu", m.hangCuaMinh, TheTalnetixDanh.SoGon(m.giaTriCuaMinh))
            : L.T("Bạn chưa giữ thẻ nào đào được tháng này.");
        if (nhacThuong.Length > 0)
        {
            hangCuaMinhDon += $"\n<size=17><color=#FFD24A>{nhacThuong}</color></size>";
        }
        if (m.soQuaCho > 0)
        {
            hangCuaMinhDon += "   " + L.F("<color=#FFD24A>Có {0} phần thưởng chưa nhận — mở lại bảng này là nhận.</color>", m.soQuaCho);
        }
        // Passes the title, an empty second argument, the rows, the summary line and the
        // empty-list text.
        BangTalnetixDanhUI.HienDon(L.F("BXH ĐÀO THẺ — THÁNG {0}", m.thangGame),
            "",
            hai, hangCuaMinhDon,
            L.T("Tháng này chưa ai còn giữ thẻ nào đào được — đào một tấm là đứng đầu bảng ngay."));
        // The template's {0} is paired with giayConLai.
        BangTalnetixDanhUI.DatDemNguoc(
            L.T("Xếp theo giá trị xu của thẻ còn giữ · Chốt bảng & trao thưởng sau <color=#FFD24A><b>{0}</b></color>"),
            m.giayConLai);
    }

    /// <summary>Chữ nhắc thưởng: "Thưởng: #1 500 xu + 50 KC · #2 300 xu".</summary>
    private static string ChuThuong(DigRankMsg m)
    {
        // With no gold rewards, nothing is shown, even if diamond rewards exist.
        if (m.thuongVang == null || m.thuongVang.Length == 0) return "";
        StringBuilder sb = new StringBuilder(L.T("Thưởng:"));
        for (int i = 0; i < m.thuongVang.Length; i++)
        {
            // Diamonds are matched to gold by index. A missing or zero entry adds nothing to that
            // rank. Rank labels are i + 1.
            int kc = m.thuongKimCuong != null && i < m.thuongKimCuong.Length ? m.thuongKimCuong[i] : 0;
            sb.Append(i == 0 ? " " : " · ").Append('#').Append(i + 1)
              .Append(' ').Append(TheTalnetixDanh.SoGon(m.thuongVang[i])).Append(" xu");
            if (kc > 0) sb.Append(" + ").Append(kc).Append(" KC");
        }
        return sb.ToString();
    }
}
