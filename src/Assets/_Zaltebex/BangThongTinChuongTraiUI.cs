/*
 * Shows a panel listing the animals in the same scene as the opened barn board, optionally only
 * those owned by the local player, with one template-cloned row per animal showing its owner, care
 * state, good/poor product odds and a real-time forecast of growth, next product and death. Mo
 * must be called with the board first: it loads the prefab-to-item names, rebuilds the rows and
 * fills them. After that, Update closes the panel on Escape or when the player leaves, and once
 * per unscaled second rebuilds the rows if the sorted animal list changed, then refreshes every
 * row's text. Forecasts simulate future midnights from the animal's synced age, daysToAdult,
 * daysPerProduct and harvestsRemaining, and turn nights into real time at 15 real seconds per game
 * minute.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bang duyet toan bo chuong trai lang.
///
/// - Liet ke MOI con trong chuong dang o cung canh voi nguoi xem.
/// - Chon cua toi / tat ca.
/// - Con nao cung icon, ten, tinh trang (an / vuot ve / san do + %),
///   lay ngay tu animalItem, de khong lech.
/// - Du doan THEO MOC THOI GIAN: con chua lon se lon SAU BAO LAU,
///   mon ke tiep ra sau bao lau, cham du thi ra mon nao, HET LUOT thi chet
///   (co rot mon nao khong). Tinh tu `daysPerProduct` / `daysToAdult` /
///   `harvestsRemaining`, nen doi daysPerProduct la tu cap nhat.
/// - Sua dong mau la moi dong tu theo.
/// </summary>
public class BangThongTinChuongTraiUI : MonoBehaviour
{
    /// <summary>
    /// Awake and Dong hide this and Mo shows it; DangMo reads its activeSelf, so Update does
    /// nothing while it is hidden.
    /// </summary>
    [Header("Khung bảng (bật/tắt cả bảng)")]
    public GameObject panel;

    [Header("Chữ")]
    public TextMeshProUGUI tieuDe;

    [Tooltip("Dòng giải thích luật tội ác. Code tự điền theo mức phạt hiện tại.")]
    public TextMeshProUGUI chuThich;

    [Tooltip("Hiện khi không có con nào.")]
    public TextMeshProUGUI chuTrong;

    [Header("Danh sách")]
    [Tooltip("Content của ScrollRect — nơi các dòng được thêm vào.")]
    public RectTransform noiDung;

    /// <summary>
    /// Cloned once per listed animal under noiDung and hidden in Awake, so only the clones are
    /// visible; Mo refuses to open without it.
    /// </summary>
    [Tooltip("Dòng mẫu. Chỉnh dòng này là mọi dòng đổi theo. Lúc chạy nó tự ẩn.")]
    public BangChuongTraiHang hangMau;

    [Header("Màu")]
    public Color mauDong = new Color(0.14f, 0.15f, 0.2f, 0.95f);
    /// <summary>
    /// Background for rows owned by the local player; other rows use mauDong.
    /// </summary>
    public Color mauDongCuaToi = new Color(0.12f, 0.24f, 0.16f, 0.95f);
    /// <summary>
    /// Passed to GiaoDienChung.ToNut to colour whichever filter button is currently selected; the
    /// other button gets mauNutTat.
    /// </summary>
    public Color mauNutBat = new Color(0.95f, 0.72f, 0.25f, 1f);
    public Color mauNutTat = new Color(0.30f, 0.32f, 0.40f, 1f);

    [Header("Nút")]
    public Button nutDong;
    public Button nutTatCa;
    public Button nutCuaToi;

    [Tooltip("Nền mờ phía sau — bấm vào là đóng bảng. Để trống nếu không muốn.")]
    public Button nenMo;

    // ------------------------------------------------------------------

    public static BangThongTinChuongTraiUI Instance { get; private set; }

    /// <summary>
    /// Its scene decides which animals are listed, and its position and khoangCachMo decide
    /// auto-closing; Dong sets it to null.
    /// </summary>
    private BangThongTinChuongTrai bienDangMo;
    /// <summary>
    /// True for the "mine only" filter; Mo does not reset it, so the last choice carries over to
    /// the next opening.
    /// </summary>
    private bool chiCuaToi;
    /// <summary>
    /// Unscaled time of the next refresh, which limits list checks and text updates to once per
    /// second.
    /// </summary>
    private float hanCapNhat;
    /// <summary>
    /// Kept in the same order LocConVat returned, because DanhSachDaDoi compares rows to animals
    /// index by index.
    /// </summary>
    private readonly List<BangChuongTraiHang> cacDong = new List<BangChuongTraiHang>();
    /// <summary>
    /// Keyed by prefab name and refilled by NapTenCon on each Mo.
    /// </summary>
    private readonly Dictionary<string, ItemData> itemTheoPrefab = new Dictionary<string, ItemData>();

    private void Awake()
    {
        // Single instance: any later copy destroys its own GameObject.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        if (hangMau != null) hangMau.gameObject.SetActive(false);

        if (nutDong != null) nutDong.onClick.AddListener(Dong);
        if (nenMo != null) nenMo.onClick.AddListener(Dong);
        if (nutTatCa != null) nutTatCa.onClick.AddListener(() => DatLoc(false));
        if (nutCuaToi != null) nutCuaToi.onClick.AddListener(() => DatLoc(true));

        if (panel != null) panel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public static BangThongTinChuongTraiUI TimBang()
    {
        if (Instance != null) return Instance;
        // Instance is only set in Awake, so this search also includes inactive objects, which lets
        // it find a panel whose Awake has not run yet.
        return FindAnyObjectByType<BangThongTinChuongTraiUI>(FindObjectsInactive.Include);
    }

    // =================================================================
    //  MO / DONG
    // =================================================================

    public void Mo(BangThongTinChuongTrai bien)
    {
        if (panel == null || noiDung == null || hangMau == null)
        {
            Debug.LogError("[BangThongTinChuongTraiUI] Chưa gán đủ Panel / Noi Dung / Hang Mau trong Inspector.");
            return;
        }

        bienDangMo = bien;
        // Reloaded on each opening so row names follow the current BarnManager mappings.
        NapTenCon();

        if (chuThich != null)
        {
            chuThich.text =
                $"Thu hoạch thú người khác: +{5} tội ác " +
                $"(chỉ +{3} nếu đã vuốt ve nó)  |  " +
                $"Vuốt ve giúp không bị gì  |  Thời gian là giờ thật";
        }

        panel.SetActive(true);
        DungLaiDanhSach();
        CapNhatTatCa();
        // Rows were just filled, so the first periodic refresh is pushed one second out.
        hanCapNhat = Time.unscaledTime + 1f;
    }

    public void Dong()
    {
        if (panel != null) panel.SetActive(false);
        bienDangMo = null;
    }

    public bool DangMo => panel != null && panel.activeSelf;

    private void DatLoc(bool cuaToi)
    {
        chiCuaToi = cuaToi;
        // The filter changes which animals are listed, so the rows are rebuilt, then refreshed so
        // the button colours flip right away.
        DungLaiDanhSach();
        CapNhatTatCa();
    }

    // =================================================================
    //  CAP NHAT
    // =================================================================

    private void Update()
    {
        if (!DangMo) return;

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Dong();
            return;
        }

        // Di xa khoi bien hoac sang canh khac thi bang tu dong.
        if (bienDangMo == null || PlayerStats.Instance == null
            || PlayerStats.Instance.gameObject.scene != bienDangMo.gameObject.scene
            || Vector2.Distance(bienDangMo.transform.position, PlayerStats.Instance.transform.position)
                > bienDangMo.khoangCachMo + 3f)
        {
            // Closes if the board was destroyed, there is no local player, the player is in
            // another scene, or the player is more than khoangCachMo + 3 units away; for example,
            // with khoangCachMo 2 the panel closes beyond 5 units.
            Dong();
            return;
        }

        // Unscaled time keeps this one-second throttle running even when timeScale is 0.
        if (Time.unscaledTime < hanCapNhat) return;
        hanCapNhat = Time.unscaledTime + 1f;

        // Con vat chet hoac vua sinh ra thi phai dung lai danh sach.
        if (DanhSachDaDoi())
        {
            // Rows are only recreated when membership or order changed; otherwise the existing
            // rows are just refreshed.
            DungLaiDanhSach();
        }
        CapNhatTatCa();
    }

    // =================================================================
    //  DANH SACH
    // =================================================================

    private UnityEngine.SceneManagement.Scene SceneChuong =>
        bienDangMo != null ? bienDangMo.gameObject.scene : default;

    /// <summary>
    /// Filters AllAnimals to the board's scene and the current filter, then sorts them: local
    /// player's animals first, then by owner name, then by display name, both case-insensitive.
    /// </summary>
    private List<AnimalAI> LocConVat()
    {
        List<AnimalAI> ketQua = new List<AnimalAI>();
        if (bienDangMo == null) return ketQua;

        string toi = TenToi();

        foreach (AnimalAI a in AnimalAI.AllAnimals)
        {
            if (a == null) continue;
            if (a.gameObject.scene != SceneChuong) continue;
            if (chiCuaToi && !LaCuaToi(a, toi)) continue;
            ketQua.Add(a);
        }

        // Cua toi len dau, roi xep on dinh de dong khong nhay lung tung.
        ketQua.Sort((x, y) =>
        {
            // y is compared against x so that true (owned) sorts before false.
            int thuTuCuaToi = LaCuaToi(y, toi).CompareTo(LaCuaToi(x, toi));
            if (thuTuCuaToi != 0) return thuTuCuaToi;

            int thuTuChu = string.Compare(x.chuThaTen.Value, y.chuThaTen.Value, System.StringComparison.OrdinalIgnoreCase);
            if (thuTuChu != 0) return thuTuChu;

            return string.Compare(TenCon(x), TenCon(y), System.StringComparison.OrdinalIgnoreCase);
        });
        return ketQua;
    }

    /// <summary>
    /// Empty when there is no local player, which makes LaCuaToi false for every animal.
    /// </summary>
    private static string TenToi()
    {
        return PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
    }

    private static bool LaCuaToi(AnimalAI a, string toi)
    {
        // Ownership is plain name equality and also needs CoChu and a non-empty local name.
        return a.CoChu && !string.IsNullOrEmpty(toi) && a.chuThaTen.Value == toi;
    }

    /// <summary>
    /// Re-runs filter and sort; a different count or a different animal at any index means a
    /// rebuild, for example a newborn whose owner name sorts earlier shifts every later index.
    /// </summary>
    private bool DanhSachDaDoi()
    {
        List<AnimalAI> conVat = LocConVat();
        if (conVat.Count != cacDong.Count) return true;

        for (int i = 0; i < conVat.Count; i++)
        {
            // A null entry means the row object was destroyed, so the list is rebuilt.
            if (cacDong[i] == null || cacDong[i].con != conVat[i]) return true;
        }
        return false;
    }

    private void DungLaiDanhSach()
    {
        foreach (BangChuongTraiHang cu in cacDong)
        {
            if (cu != null) Destroy(cu.gameObject);
        }
        cacDong.Clear();

        List<AnimalAI> conVat = LocConVat();
        foreach (AnimalAI a in conVat)
        {
            // Each clone keeps its animal in con, which CapNhatDong reads on every refresh.
            BangChuongTraiHang dong = Instantiate(hangMau, noiDung);
            dong.gameObject.SetActive(true);
            dong.name = "Hang_" + a.gameObject.name;
            dong.con = a;
            cacDong.Add(dong);
        }

        if (chuTrong != null)
        {
            // The empty message shows only when there are no rows, and its wording depends on the
            // filter.
            chuTrong.gameObject.SetActive(cacDong.Count == 0);
            chuTrong.text = chiCuaToi ? "Bạn chưa thả con vật nào vào chuồng làng." : "Chuồng đang trống.";
        }
    }

    /// <summary>
    /// The title counts every animal in the scene regardless of filter, for example "4/10 con" when
    /// TownManager exists or "4 con" without it.
    /// </summary>
    private void CapNhatTatCa()
    {
        int tong = 0;
        foreach (AnimalAI a in AnimalAI.AllAnimals)
        {
            if (a != null && a.gameObject.scene == SceneChuong) tong++;
        }

        if (tieuDe != null)
        {
            string suc = TownManager.Instance != null ? $"/{TownManager.Instance.maxAnimalCapacity.Value}" : "";
            tieuDe.text = $"Chuồng Trại Làng  |  {tong}{suc} con";
        }

        if (nutTatCa != null) GiaoDienChung.ToNut(nutTatCa.targetGraphic as Image, !chiCuaToi, mauNutBat, mauNutTat);
        if (nutCuaToi != null) GiaoDienChung.ToNut(nutCuaToi.targetGraphic as Image, chiCuaToi, mauNutBat, mauNutTat);

        string toi = TenToi();
        foreach (BangChuongTraiHang dong in cacDong) CapNhatDong(dong, toi);
    }

    // =================================================================
    //  MOT DONG
    // =================================================================

    private void NapTenCon()
    {
        itemTheoPrefab.Clear();
        BarnManager barn = BarnManager.Instance;
        if (barn == null || barn.animalMappings == null) return;

        foreach (AnimalMapping m in barn.animalMappings)
        {
            // When two mappings share a prefab name, the later one overwrites the earlier one.
            if (m.animalItem != null && m.animalPrefab != null)
                itemTheoPrefab[m.animalPrefab.name] = m.animalItem;
        }
    }

    private string TenCon(AnimalAI a)
    {
        // Strips Unity's "(Clone)" suffix so "Cow(Clone)" matches the key "Cow"; unmapped animals
        // fall back to the stripped name.
        string tenPrefab = a.gameObject.name.Replace("(Clone)", "").Trim();
        return itemTheoPrefab.TryGetValue(tenPrefab, out ItemData mon) ? mon.itemName : tenPrefab;
    }

    private void CapNhatDong(BangChuongTraiHang d, string toi)
    {
        if (d == null) return;
        AnimalAI a = d.con;
        // A row whose animal has been destroyed is left untouched until the next rebuild.
        if (a == null) return;

        bool cuaToi = LaCuaToi(a, toi);

        if (d.nen != null) d.nen.color = cuaToi ? mauDongCuaToi : mauDong;

        // The sprite is copied from the live renderer on every refresh, so it follows sprite
        // changes; without a sprite, the row's image is left as it was.
        if (d.anhCon != null && a.spriteRenderer != null && a.spriteRenderer.sprite != null)
        {
            d.anhCon.sprite = a.spriteRenderer.sprite;
            d.anhCon.color = Color.white;
        }

        GanChu(d.ten, TenCon(a));
        GanChu(d.chu, !a.CoChu
            ? "<color=#AAB2BF>Chủ: không có (của chung)</color>"
            : (cuaToi ? "<color=#7CFC8A>Chủ: BẠN</color>" : "<color=#FFB86B>Chủ: " + a.chuThaTen.Value + "</color>"));
        GanChu(d.chamSoc, (a.hasEatenToday.Value ? "<color=#7CFC8A>Đã ăn</color>" : "<color=#FF8080>Chưa ăn</color>")
                        + "  |  "
                        + (a.hasPettedToday.Value ? "<color=#7CFC8A>Đã vuốt ve</color>" : "<color=#FF8080>Chưa vuốt ve</color>"));

        // Fills the product odds frames before the status text.
        CapNhatDuDoan(d, a);
        GanChu(d.tinhTrang, ChuTinhTrang(a));
    }

    private static void GanChu(TextMeshProUGUI t, string s)
    {
        if (t != null) t.text = s;
    }

    // ------------------------------------------------------------------
    //  DU DOAN
    // ------------------------------------------------------------------

    private void CapNhatDuDoan(BangChuongTraiHang d, AnimalAI a)
    {
        ItemData mon = a.goodHarvestItem;
        ItemData cui = a.poorHarvestItem;

        // Dang san do thi khong con la "du doan" nua — thu duoc la ra ngay.
        if (a.isProductReady.Value)
        {
            // The product is already decided by isNextProductPoor, so only that item is shown at
            // full brightness and the poor frame is hidden.
            ItemData moThu = a.isNextProductPoor.Value ? cui : mon;
            GanChu(d.tieuDeDuDoan, "<color=#7CFC8A>SẴN SÀNG THU</color>");
            GanIcon(d.khungTot, d.iconTot, d.chuTot, moThu, a.isNextProductPoor.Value ? "Đồ cùi" : "Đồ tốt", 1f);
            if (d.khungCui != null) d.khungCui.SetActive(false);
            if (d.chuCui != null) d.chuCui.gameObject.SetActive(false);
            return;
        }

        // Counts as happy only when fed and petted today. The chance is clamped to 0–100: with
        // poorItemChanceWhenSad 30, poor is 30% and good is 70%, so the good icon is bright (1)
        // and the poor one dimmed (0.55). At 50/50 the good icon stays bright because the poor
        // test is a strict greater-than.
        bool duTuoi = a.hasEatenToday.Value && a.hasPettedToday.Value;
        float phanTramCui = Mathf.Clamp(duTuoi ? a.poorItemChanceWhenHappy : a.poorItemChanceWhenSad, 0f, 100f);
        float phanTramTot = 100f - phanTramCui;

        GanChu(d.tieuDeDuDoan,
            a.isAdult.Value
                ? (duTuoi ? "Dự đoán (đã chăm đủ)" : "Dự đoán (chưa chăm đủ)")
                : "Dự đoán khi lớn");

        GanIcon(d.khungTot, d.iconTot, d.chuTot, mon, $"Tốt {phanTramTot:0}%", phanTramTot >= phanTramCui ? 1f : 0.55f);
        GanIcon(d.khungCui, d.iconCui, d.chuCui, cui, $"Cùi {phanTramCui:0}%", phanTramCui > phanTramTot ? 1f : 0.55f);
    }

    private static void GanIcon(GameObject khung, Image icon, TextMeshProUGUI chu, ItemData mon, string nhan, float doSang)
    {
        // Re-enabled because the ready-product branch may have hidden the poor frame earlier.
        if (khung != null) khung.SetActive(true);

        bool coHinh = mon != null && mon.icon != null;
        if (icon != null)
        {
            icon.sprite = coHinh ? mon.icon : null;
            // Without an icon, the image is made fully transparent rather than disabled.
            icon.color = coHinh ? new Color(doSang, doSang, doSang, 1f) : new Color(1f, 1f, 1f, 0f);
        }

        if (chu != null)
        {
            chu.gameObject.SetActive(true);
            // Ghi ca ten mon duoi nhan, de khung icon co rong thi nguoi xem
            // van biet la mon gi.
            string tenMon = mon != null ? mon.itemName : "?";
            chu.text = nhan + "\n<size=70%>" + tenMon + "</size>";
        }
    }

    // ------------------------------------------------------------------
    //  TINH RA SAN PHAM THEO GIO THAT
    // ------------------------------------------------------------------

    /// <summary>
    /// Con vat co ra san pham vao DEM `n` (n = 1 la dem sap toi) khong.
    /// </summary>
    private static bool RaSanPhamLucNuaDem(AnimalAI a, int n)
    {
        // Age on night n is the synced age plus n-1; both period values are clamped to at least 1.
        // Before adulthood nothing is produced, then every chuKy nights counted from tuoiLon.
        // Example: daysToAdult 3, daysPerProduct 2, age 2 gives n=1 none, n=2 yes, n=3 none, n=4
        // yes. An adult still younger than tuoiLon clamps the offset to 0 and produces.
        int tuoiLon = Mathf.Max(1, a.daysToAdult);
        int chuKy = Mathf.Max(1, a.daysPerProduct);
        int tuoi = a.ngaySongDongBo.Value + (n - 1);

        if (!a.isAdult.Value && tuoi < tuoiLon) return false;

        int neoChuKy = Mathf.Max(0, tuoi - tuoiLon);
        return neoChuKy % chuKy == 0;
    }

    /// <summary>Dem thu `k` ra san pham, ke tu bay gio. -1 neu khong co.</summary>
    private static int NuaDemRaLanThu(AnimalAI a, int k)
    {
        // Scans only the next 500 nights; for the example above, k=2 returns 4.
        int dem = 0;
        for (int n = 1; n <= 500; n++)
        {
            if (RaSanPhamLucNuaDem(a, n) && ++dem == k) return n;
        }
        return -1;
    }

    private static string ChuTinhTrang(AnimalAI a)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        int tuoiLon = Mathf.Max(1, a.daysToAdult);

        // --- Con chua lon: bao lau nua se lon ---
        if (!a.isAdult.Value)
        {
            // At least one night; for example, daysToAdult 5 at age 3 gives 2 nights.
            int nguaDeLon = Mathf.Max(1, tuoiLon - a.ngaySongDongBo.Value);
            sb.AppendLine("- Lớn hẳn sau <color=#FFE08A>" + ThoiGianToiNuaDem(nguaDeLon) + "</color>");
        }

        // --- Mon ke tiep ra luc nao ---
        // Dang co san pham thi khong co "mon ke tiep" — thu duoc la co ngay.
        if (a.isProductReady.Value)
        {
            sb.AppendLine("- <color=#7CFC8A>Đang có sản phẩm, thu được ngay</color>");
        }
        else
        {
            // -1 means no product within 500 nights, so the line is left out.
            int dem = NuaDemRaLanThu(a, 1);
            if (dem > 0)
                sb.AppendLine("- Sản phẩm tiếp theo sau <color=#FFE08A>" + ThoiGianToiNuaDem(dem) + "</color>");
        }

        // --- Chet sau bao lau, neu thu deu tay ---
        // Tinh tu LUOT CON LAI, khong phai tong luot goc.

        int luotConLai = Mathf.Max(0, a.harvestsRemaining.Value);
        string moiNeu = a.finalDropItem != null ? ", rơi " + a.finalDropItem.itemName : "";
        sb.AppendLine($"- Còn <color=#FFE08A>{luotConLai}</color> lần thu");

        // A ready product is one harvest already available, so it is taken off the count of future
        // nights; with 3 left and one ready, death comes on the 2nd future producing night, and
        // with 1 left and one ready the next harvest kills.
        int thuConLaiSauLanNay = luotConLai - (a.isProductReady.Value ? 1 : 0);
        if (luotConLai <= 0)
        {
            sb.Append("- Hết lượt thu");
        }
        else if (thuConLaiSauLanNay <= 0)
        {
            sb.Append("- <color=#FF8080>Thu lần tới là con vật chết" + moiNeu + "</color>");
        }
        else
        {
            // Called the earliest because it assumes every product is harvested on the night it
            // appears; -1 beyond 500 nights falls back to the untimed text.
            int chetSau = NuaDemRaLanThu(a, thuConLaiSauLanNay);
            sb.Append(chetSau > 0
                ? "- Chết sớm nhất sau <color=#FF8080>" + ThoiGianToiNuaDem(chetSau) + "</color> (khi thu hết lượt" + moiNeu + ")"
                : "- Chết khi thu hết lượt" + moiNeu);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Game minutes to the coming midnight plus 1440 per extra night, times 15 real seconds; at
    /// 18:00, n=1 gives 360×15 = 5400 s, or 1 h 30 min, and n=2 adds 21600 s, giving "7 giờ 30 phút
    /// (2 ngày game)". Without TimeManager it returns a plain day count.
    /// </summary>
    private static string ThoiGianToiNuaDem(int n)
    {
        TimeManager tm = TimeManager.Instance;
        if (tm == null) return n + " ngày";

        // 15 giay that = 1 phut game
        int giayDenDem = (1440 - (tm.currentHour.Value * 60 + tm.currentMinute.Value) + (n - 1) * 24 * 60) * 15;
        int gio = giayDenDem / 3600;
        int phut = (giayDenDem % 3600) / 60;

        // Under an hour shows minutes only, and at least 1 minute.
        string cachNoi = gio > 0 ? $"{gio} giờ {phut} phút" : $"{Mathf.Max(1, phut)} phút";
        return n <= 1 ? cachNoi : $"{cachNoi} ({n} ngày game)";
    }
}
