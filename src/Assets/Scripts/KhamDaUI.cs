/*
 * Drives a four-tab window that upgrades equipment, sockets stones into the selected equipment
 * slot, merges stat stones and breaks down white items. The tab bar switches content panels. The
 * three stone tabs redraw from backpack slots grouped by Gom and from the equipment slot picked in
 * NPC_UpgradeEquipment, while the upgrade tab hands its refresh to NPC_UpgradeEquipment.LamMoi.
 * Each action button sends a command through PlayerStats, and BatDauCho then locks the action
 * buttons until NhanKetQua arrives or six unscaled seconds pass. Update polls a hash of backpack,
 * selected slot and currency every 0.4 seconds and redraws only when it changes.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cửa sổ Nâng Cấp gộp 4 tab: Nâng Cấp | Khảm Đá | Ghép Đá | Phân Giải.
///
/// Đá chỉ số: mỗi viên có cấp và loại (Máu, %Máu, Hồi máu, KN, Giá bán).
/// Ô 5 của món là đá đặc biệt.
///
/// Ô trang bị thật lấy qua NPC_UpgradeEquipment (ô đang chọn) và
/// InventoryManager.equipmentSlots. Kho đá/đồ trắng gom từ
/// InventoryManager.allBackpackSlots.
/// </summary>
public class KhamDaUI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and OnEnable, and cleared in OnDestroy only if it still points to this
    /// instance, so destroying an older window does not null a newer one's reference.
    /// </summary>
    public static KhamDaUI Instance;

    [Header("Thanh tab (thứ tự: Nâng Cấp, Khảm Đá, Ghép Đá, Phân Giải)")]
    public Button[] nutTab = new Button[4];
    /// <summary>
    /// Only the panel whose index equals the active tab is set active; null entries are skipped.
    /// </summary>
    public GameObject[] noiDungTab = new GameObject[4];
    public Color mauTabChon = new Color(1f, 0.82f, 0.35f);
    public Color mauTabThuong = Color.white;
    /// <summary>
    /// Highlight for selected list rows, read through MauChon only when GiaoDienChung.CoC is false.
    /// </summary>
    public Color mauOChon = new Color(1f, 0.9f, 0.3f);

    /// <summary>
    /// Cột chọn ô trang bị + tên món + 5 ô chỉ số. Hiện ở tab Nâng Cấp và
    /// Khảm Đá, ẩn ở hai tab Ghép/Phân Giải.
    /// </summary>
    [Tooltip("Cột chọn ô trang bị + tên món + 5 ô chỉ số. Hiện ở tab Nâng Cấp và Khảm Đá, ẩn ở hai tab kia.")]
    public GameObject nhomTrangBi;

    /// <summary>
    /// ChonTab clamps any requested index into 0..3, so for example 7 opens TAB_PHAN_GIAI and -1
    /// opens TAB_NANG_CAP.
    /// </summary>
    public const int TAB_NANG_CAP = 0, TAB_KHAM = 1, TAB_GHEP = 2, TAB_PHAN_GIAI = 3;

    [Header("Tab Khảm Đá")]
    [Tooltip("6 ô: 0–4 là đá chỉ số, 5 là đá đặc biệt")]
    public Image[] oDaNen = new Image[6];
    /// <summary>
    /// An icon is hidden when its box has no stone or the stone has no icon; the matching oDaChu
    /// entry then shows text instead.
    /// </summary>
    public Image[] oDaIcon = new Image[6];
    public TextMeshProUGUI[] oDaChu = new TextMeshProUGUI[6];
    [Header("Ô mẫu cho danh sách (tắt sẵn; con: Icon, Ten, SoLuong)")]
    public GameObject oMau;

    /// <summary>
    /// VeDanhSach keeps one child per listed kind here, and surplus children are deactivated rather
    /// than destroyed.
    /// </summary>
    public Transform khamDanhSach;
    public TextMeshProUGUI khamThongTin;
    public TextMeshProUGUI khamKetQua;
    /// <summary>
    /// Wired to GuiKham(false), the gold-only option; khamNutKC calls GuiKham(true), which also
    /// charges diamonds.
    /// </summary>
    public Button khamNutVang;
    public Button khamNutKC;

    [Header("Tab Ghép Đá")]
    public Transform ghepDanhSach;
    public TextMeshProUGUI ghepThongTin;
    public TextMeshProUGUI ghepKetQua;
    public Button ghepNut;

    [Header("Tab Phân Giải")]
    public Transform pgDanhSach;
    public TextMeshProUGUI pgThongTin;
    public TextMeshProUGUI pgKetQua;
    public Button pgNut;

    /// <summary>Tự bỏ đồ trắng vào giỏ đến mức tối đa cho phép.</summary>
    [Tooltip("Nút tự bỏ đồ trắng vào giỏ (bố cục tạo tên 'Btn_PhanGiai_TuChon' cạnh Btn_PhanGiai — bỏ trống thì tự tìm).")]
    public Button pgTuChon;

    /// <summary>Nút bỏ chọn hết (tên 'Btn_PhanGiai_BoChon' — bỏ trống thì tự tìm).</summary>
    [Tooltip("Nút bỏ chọn hết (tên 'Btn_PhanGiai_BoChon' — bỏ trống thì tự tìm).")]
    public Button pgBoChon;

    /// <summary>
    /// Maps each item kind to how many of its copies are queued for breakdown. VePhanGiai trims the
    /// counts to what the backpack still holds, and a successful breakdown result empties the map.
    /// </summary>
    readonly Dictionary<ItemData, int> gioPhanGiai = new Dictionary<ItemData, int>();
    /// <summary>
    /// Active tab index; it stays within TAB_NANG_CAP..TAB_PHAN_GIAI because ChonTab clamps it.
    /// </summary>
    int tab;
    /// <summary>
    /// Signature recorded at the last redraw. Update compares against it to decide whether a redraw
    /// is needed.
    /// </summary>
    int chuKyCu = int.MinValue;
    /// <summary>
    /// Stones picked in the socket and merge tabs. A redraw clears a pick when that kind no longer
    /// appears in the backpack.
    /// </summary>
    ItemData daKhamChon, daGhepChon;
    /// <summary>
    /// True from sending a command until a result arrives or the wait times out. While it is set,
    /// the action buttons stay non-interactable and the send methods return early.
    /// </summary>
    bool dangCho;
    /// <summary>
    /// Unscaled-time deadline for the wait, set to Time.unscaledTime + HET_CHO_GIAY.
    /// </summary>
    float choDen;
    const float HET_CHO_GIAY = 6f;
    // Xác nhận 2 bước khi khảm thay Đá đặc biệt: lần bấm đầu chỉ cảnh báo,
    // phải bấm lại trong vài giây mới gửi.
    float xacNhanDen;
    /// <summary>
    /// Stone and payment mode of the warning press. The second press counts only when both match;
    /// this field is reset to null by ChonTab, by picking another stone, and after sending.
    /// </summary>
    ItemData xacNhanDa;
    bool xacNhanKC;

    // ---------------------------------------------------------------- VÒNG ĐỜI

    void Awake()
    {
        // Instance is set before GanNut so the handle exists as early as possible; button wiring
        // happens only here, once per object.
        Instance = this;
        GanNut();
    }

    void OnEnable()
    {
        Instance = this;
        // Subscribing here and unsubscribing in OnDisable means slot changes are heard only while
        // the window is enabled, and reopening does not add a second handler.
        NPC_UpgradeEquipment.KhiChonO += KhiChonO;
        // Any wait left over from a previous opening is dropped, and the window always opens on
        // the upgrade tab.
        dangCho = false;
        ChonTab(TAB_NANG_CAP);
    }

    void OnDisable()
    {
        NPC_UpgradeEquipment.KhiChonO -= KhiChonO;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void GanNut()
    {
        for (int i = 0; i < nutTab.Length; i++)
            if (nutTab[i] != null)
            {
                int t = i; // BẮT BUỘC: lambda bắt thẳng i thì mọi nút cùng gọi tab cuối
                // Removing all listeners first keeps a repeated GanNut from stacking duplicate
                // handlers, though it also drops listeners assigned in the inspector.
                nutTab[i].onClick.RemoveAllListeners();
                nutTab[i].onClick.AddListener(() => ChonTab(t));
            }
        GanCu(khamNutVang, () => GuiKham(false));
        GanCu(khamNutKC, () => GuiKham(true));
        GanCu(ghepNut, GuiGhep);
        GanCu(pgNut, GuiPhanGiai);

        // Hai nút tiện ích của tab Phân Giải nằm cùng cha với nút Phân giải;
        // bỏ trống trường thì tìm theo tên.
        Transform choTren = pgNut != null ? pgNut.transform.parent : null;
        // TimNut uses Transform.Find with a plain name, so only direct children of the Phân giải
        // button's parent are searched.
        if (pgTuChon == null && choTren != null) pgTuChon = TimNut(choTren, "Btn_PhanGiai_TuChon");
        if (pgBoChon == null && choTren != null) pgBoChon = TimNut(choTren, "Btn_PhanGiai_BoChon");
        GanCu(pgTuChon, TuChonPhanGiai);
        // The clear button empties the whole basket and redraws; VePhanGiai then disables it until
        // something is queued again.
        GanCu(pgBoChon, () => { gioPhanGiai.Clear(); VeLai(); });
    }

    /// <summary>Tìm nút con theo tên; không có thì trả null.</summary>
    static Button TimNut(Transform cha, string ten)
    {
        Transform o = cha.Find(ten);
        return o != null ? o.GetComponent<Button>() : null;
    }

    /// <summary>
    /// Does nothing for an unassigned button; otherwise it replaces every existing click listener
    /// with the given action.
    /// </summary>
    static void GanCu(Button b, UnityEngine.Events.UnityAction a)
    {
        if (b == null) return;
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(a);
    }

    void Update()
    {
        // Hết giờ chờ mà chưa có kết quả — nhả ra để bấm lại được.
        if (dangCho && Time.unscaledTime > choDen)
        {
            dangCho = false;
            VeLai();
        }

        // The upgrade tab is refreshed by NPC_UpgradeEquipment, so polling is skipped there; the
        // wait timeout above still runs on every tab.
        if (tab == TAB_NANG_CAP) return;
        // Unscaled time keeps the 0.4-second poll running even when Time.timeScale is 0.
        demKiemTra += Time.unscaledDeltaTime;
        if (demKiemTra < 0.4f) return;
        demKiemTra = 0f;
        // For example, selling one stone changes a slot amount, which changes the hash and
        // triggers a single redraw.
        if (ChuKyKho() != chuKyCu) VeLai();
    }
    float demKiemTra;

    void KhiChonO(int o)
    {
        // A different selected slot matters only to the socket tab, which draws that slot's
        // stones.
        if (tab == TAB_KHAM) VeLai();
    }

    // ---------------------------------------------------------------- TAB

    public void ChonTab(int t)
    {
        // Entering any tab cancels a pending two-step confirmation and clears all three result
        // lines further down.
        tab = Mathf.Clamp(t, TAB_NANG_CAP, TAB_PHAN_GIAI);
        for (int i = 0; i < noiDungTab.Length; i++)
            if (noiDungTab[i] != null) noiDungTab[i].SetActive(i == tab);
        for (int i = 0; i < nutTab.Length; i++)
        {
            if (nutTab[i] == null) continue;
            Image n = nutTab[i].GetComponent<Image>();
            // GiaoDienChung.ToNut receives whether this button is the active tab, plus the two tab
            // colours.
            if (n != null) GiaoDienChung.ToNut(n, i == tab, mauTabChon, mauTabThuong);
        }

        // Cột trang bị hiện ở hai tab cần đến nó, ẩn ở hai tab còn lại.
        if (nhomTrangBi != null) nhomTrangBi.SetActive(tab == TAB_NANG_CAP || tab == TAB_KHAM);

        xacNhanDa = null;
        if (khamKetQua != null) khamKetQua.text = "";
        if (ghepKetQua != null) ghepKetQua.text = "";
        if (pgKetQua != null) pgKetQua.text = "";

        // On the upgrade tab, VeLai would draw nothing, so the refresh goes to
        // NPC_UpgradeEquipment instead.
        if (tab == TAB_NANG_CAP)
        {
            if (NPC_UpgradeEquipment.Instance != null) NPC_UpgradeEquipment.Instance.LamMoi();
        }
        else
        {
            VeLai();
        }
    }

    /// <summary>Server trả kết quả khảm / ghép / phân giải. loai: 0 khảm, 1 ghép,
    /// 2 phân giải. Thông báo nằm trên chính tab gây ra nó; tab đó không hiện
    /// thì hiện thông báo chung.</summary>
    public void NhanKetQua(int loai, bool thanhCong, string thongBao)
    {
        // Any result ends the wait, even one that belongs to a tab that is not open.
        dangCho = false;
        // loai 1 selects ghepKetQua and 0 selects khamKetQua; any other value falls through to
        // pgKetQua.
        TextMeshProUGUI nhan = loai == 1 ? ghepKetQua
                             : (loai == 0 ? khamKetQua : pgKetQua);

        // isActiveAndEnabled is false when the owning tab's panel is hidden. The message then goes
        // to GameNotice with rich-text tags removed by the non-greedy pattern, so "<b>Ok</b>"
        // becomes "Ok".
        if (nhan != null && nhan.isActiveAndEnabled)
        {
            nhan.color = thanhCong ? new Color(0.45f, 1f, 0.45f) : new Color(1f, 0.45f, 0.45f);
            nhan.text = thongBao;
        }
        else
        {
            GameNotice.Show(Regex.Replace(thongBao ?? "", "<.*?>", ""), GameNotice.Kind.Info);
        }

        // Only a successful breakdown empties the basket; after a failure the same selection stays
        // queued and can be sent again.
        if (loai == 2 && thanhCong) gioPhanGiai.Clear();
        // Socketing changes the equipment, so the upgrade panel's data is refreshed as well as
        // this window.
        if (NPC_UpgradeEquipment.Instance != null) NPC_UpgradeEquipment.Instance.LamMoi();
        VeLai();
    }

    /// <summary>
    /// Starts the visual effect, arms the timeout, and redraws at once so every action button turns
    /// non-interactable immediately.
    /// </summary>
    void BatDauCho(Sprite icon)
    {
        HieuUngRenDo.BatDau(icon, null);
        dangCho = true;
        choDen = Time.unscaledTime + HET_CHO_GIAY;
        VeLai();
    }

    // ---------------------------------------------------------------- DỮ LIỆU

    static IEnumerable<InventorySlot> CacOBaLo()
    {
        // Yields lazily, so each enumeration reads the current backpack. Null GameObjects, objects
        // without InventorySlot, empty slots and non-positive amounts are skipped; a missing
        // manager or slot list yields nothing.
        InventoryManager inv = InventoryManager.Instance;
        if (inv == null || inv.allBackpackSlots == null) yield break;
        foreach (GameObject o in inv.allBackpackSlots)
        {
            if (o == null) continue;
            InventorySlot s = o.GetComponent<InventorySlot>();
            if (s != null && s.currentItem != null && s.amount > 0) yield return s;
        }
    }

    /// <summary>Đá/đồ trong ba lô, gom theo loại, giữ số lượng.</summary>
    static List<KeyValuePair<ItemData, int>> Gom(System.Func<InventorySlot, bool> loc)
    {
        // Sums amounts per ItemData over slots that pass loc and keeps first-seen order through
        // thuTu. For example, slots A×3, B×1, A×2 give [(A,5), (B,1)].
        Dictionary<ItemData, int> dem = new Dictionary<ItemData, int>();
        List<ItemData> thuTu = new List<ItemData>();
        foreach (InventorySlot s in CacOBaLo())
        {
            if (!loc(s)) continue;
            if (!dem.ContainsKey(s.currentItem)) { dem[s.currentItem] = 0; thuTu.Add(s.currentItem); }
            dem[s.currentItem] += s.amount;
        }
        List<KeyValuePair<ItemData, int>> ds = new List<KeyValuePair<ItemData, int>>();
        foreach (ItemData d in thuTu) ds.Add(new KeyValuePair<ItemData, int>(d, dem[d]));
        return ds;
    }

    /// <summary>Sắp hiển thị: đá đặc biệt trước, rồi đá chỉ số theo loại rồi cấp.</summary>
    static int ThuTuDa(ItemData d)
    {
        // Special stones sort by their daDacBiet enum value and stat stones by 100 + type×10 +
        // level, so type 2 level 3 gives 123. Specials come first while their enum values stay
        // below 100.
        if (d.LaDaDacBiet()) return (int)d.daDacBiet;
        return 100 + (int)d.loaiDaKham * 10 + d.capDaKham;
    }

    /// <summary>Chữ ký KHO + Ô ĐANG CHỌN + tiền: đổi là vẽ lại ngay.</summary>
    int ChuKyKho()
    {
        // unchecked lets the multiply-add hash wrap on overflow instead of throwing when overflow
        // checking is enabled for the project.
        unchecked
        {
            int h = 17;
            foreach (InventorySlot s in CacOBaLo())
            {
                // Slot order feeds the hash, so moving an item to another backpack slot also
                // changes the signature.
                h = h * 31 + s.currentItem.GetInstanceID();
                h = h * 31 + s.amount;
                // Including StatsSignature makes upgrades or new stones on a backpack item trigger
                // a redraw; a null signature hashes as an empty string.
                if (s.upgradeData != null) h = h * 31 + (s.upgradeData.StatsSignature() ?? "").GetHashCode();
            }
            // The selected equipment slot is not part of the backpack, so it is hashed separately
            // to catch changes made to the item being socketed.
            InventorySlot o = ODangChon();
            if (o != null && o.currentItem != null)
            {
                h = h * 31 + o.currentItem.GetInstanceID();
                if (o.upgradeData != null) h = h * 31 + (o.upgradeData.StatsSignature() ?? "").GetHashCode();
            }
            // Vàng/kim cương cũng vào chữ ký để trạng thái các nút theo kịp tiền.
            PlayerStats ps = PlayerStats.Instance;
            if (ps != null) { h = h * 31 + ps.coins.Value; h = h * 31 + ps.diamonds.Value; }
            return h;
        }
    }

    /// <summary>Chỉ số của ô TRANG BỊ đang chọn, -1 là chưa chọn ô nào.</summary>
    static int ChiSoODangChon()
    {
        // Returns -1 when NPC_UpgradeEquipment has no instance.
        return NPC_UpgradeEquipment.Instance != null
            ? NPC_UpgradeEquipment.Instance.SelectedSlotIndex : -1;
    }

    /// <summary>Ô trang bị thật đang được chọn — nguồn dữ liệu của tab Khảm Đá.</summary>
    static InventorySlot ODangChon()
    {
        // Returns null when the manager or equipmentSlots is missing, when nothing is selected
        // (-1), or when the index is outside the array.
        int i = ChiSoODangChon();
        return (InventoryManager.Instance != null && InventoryManager.Instance.equipmentSlots != null
                && i >= 0 && i < InventoryManager.Instance.equipmentSlots.Length)
            ? InventoryManager.Instance.equipmentSlots[i] : null;
    }

    // ---------------------------------------------------------------- VẼ

    void VeLai()
    {
        // The signature is stored before drawing so the next poll sees no change for this same
        // state. On the upgrade tab only the signature is updated.
        chuKyCu = ChuKyKho();
        switch (tab)
        {
            case TAB_KHAM: VeKham(); break;
            case TAB_GHEP: VeGhep(); break;
            case TAB_PHAN_GIAI: VePhanGiai(); break;
        }
    }

    // ---------------------------------------------------------------- TAB KHẢM ĐÁ

    /// <summary>
    /// Trạng thái đá của món đang chọn: ô 0–4 là đá chỉ số, ô 5 là đá đặc biệt.
    /// </summary>
    void VeKham()
    {
        DaKhamConfig cg = DaKhamConfig.Lay();
        PlayerStats ps = PlayerStats.Instance;

        InventorySlot o = ODangChon();
        bool coMon = o != null && o.currentItem != null && o.currentItem.type == ItemData.ItemType.Equipment;
        InventoryItemData du = coMon ? o.upgradeData : null;

        // Boxes below coDa show a stone, or "?" when its stored name is not found. Other boxes
        // show "Trống" within the allowed count and "—" beyond it; for example, with soODaChiSo 3
        // and two stones, box 2 reads "Trống" and boxes 3–4 read "—".
        int coDa   = du != null ? du.SoDaChiSo : 0;
        // A negative configured count is treated as 0; five boxes are drawn whatever the
        // configuration says.
        int soO    = Mathf.Max(0, cg.soODaChiSo);
        for (int i = 0; i < 5; i++)
        {
            ItemData viec = du != null && i < coDa ? ItemData.FindItem(du.daChiSo[i]) : null;
            string    chu = !coMon ? "" : (i < coDa
                            ? (viec != null ? TenNgan(viec) : "?")
                            : (i < soO ? "Trống" : "—"));
            VeODa(i, viec, chu, coMon && i < coDa);
        }
        // Ô 5 — đá đặc biệt.
        ItemData dacBiet = du != null && !string.IsNullOrEmpty(du.daDacBiet)
            ? ItemData.FindItem(du.daDacBiet) : null;
        VeODa(5, dacBiet, !coMon ? "" : (dacBiet != null ? TenNgan(dacBiet) : "★ Trống"),
            dacBiet != null);

        // Lists every socketable stone, both stat and special, so a special stone can be picked
        // here too.
        List<KeyValuePair<ItemData, int>> ds = Gom(s => s.currentItem.LaDaKham());
        ds.Sort((a, b) => ThuTuDa(a.Key).CompareTo(ThuTuDa(b.Key)));
        if (daKhamChon != null && !ds.Exists(x => x.Key == daKhamChon)) daKhamChon = null;

        VeDanhSach(khamDanhSach, ds, daKhamChon, it =>
        {
            daKhamChon = it;
            // Picking a stone cancels any pending confirmation made with a different stone.
            xacNhanDa = null;
            VeLai();
        });

        bool kVang = false, kKC = false;
        string ghiChu;
        // With no item the message depends on whether a slot is selected, then on whether the
        // backpack has stones, then on whether a stone is picked; only the last branch can enable
        // the buttons.
        if (!coMon)
            ghiChu = ChiSoODangChon() < 0
                ? "Chọn một ô trang bị ở cột bên trái."
                : "Ô trang bị này đang trống.";
        else if (ds.Count == 0)
            ghiChu = $"<b>{o.currentItem.itemName}</b>  —  đá chỉ số {coDa}/{soO}\n\nBa lô chưa có viên đá nào.\nĐá có trong hộp đá, hoặc phân giải đồ trắng.";
        else if (daKhamChon == null)
            ghiChu = $"<b>{o.currentItem.itemName}</b>  —  đá chỉ số {coDa}/{soO}\n\nChọn một viên đá bên dưới.";
        else
        {
            ItemData da = daKhamChon;
            bool laDacBiet = da.LaDaDacBiet();
            int cap = da.capDaKham;
            // Special stones use flat costs and chances from the config, while stat stones take
            // the value that DaKhamConfig.TheoCap returns for their level.
            int vang = laDacBiet ? cg.giaKhamDacBietVang : DaKhamConfig.TheoCap(cg.giaKhamVang, cap);
            int kc = laDacBiet ? cg.giaKhamDacBietKC : DaKhamConfig.TheoCap(cg.giaKhamKC, cap);
            float tiVang = DaKham.CongMayMan(ps, laDacBiet ? cg.tiLeKhamDacBietVang : DaKhamConfig.TheoCap(cg.tiLeKhamVang, cap));
            float tiKC   = DaKham.CongMayMan(ps, laDacBiet ? cg.tiLeKhamDacBietKC   : DaKhamConfig.TheoCap(cg.tiLeKhamKC, cap));

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append($"<b>{da.itemName}</b>  →  {o.currentItem.itemName}\n");
            sb.Append(laDacBiet ? $"<color=#E7A6FF>{DaKham.MoTaDacBiet(da.daDacBiet)}</color>\n"
                              : $"<color=#FFD37A>{DaKham.ChuGiaTri(da)}</color>   (đá chỉ số {coDa}/{soO})\n");
            sb.Append($"Vàng: {vang:N0}  —  tỉ lệ <color=#00FFFF>{tiVang:0.#}%</color>\n");
            sb.Append($"Vàng + {kc} KC  —  tỉ lệ <color=#FF66FF>{tiKC:0.#}%</color>\n");
            if (DaKham.Co(ps, DaDacBiet.MayMan)) sb.Append("<color=#7CFC00>(đã cộng Đá May Mắn)</color>\n");
            // Only stat stones are blocked when the item is full; a special stone goes to box 5
            // and replaces any existing one.
            bool dayRoi = !laDacBiet && coDa >= soO;
            if (dayRoi)
                sb.Append($"<color=#FF6666>Món này đã đủ {soO} viên đá chỉ số.</color>");
            else if (laDacBiet && du != null && !string.IsNullOrEmpty(du.daDacBiet))
            {
                ItemData cu = ItemData.FindItem(du.daDacBiet);
                sb.Append("<color=#FFB347>Thành công sẽ THAY " + (cu != null ? cu.itemName : du.daDacBiet) + " (viên cũ mất).</color>");
            }
            else
                sb.Append("<color=#9AA4B2>Thất bại: mất viên đá và phí, trang bị không sao. Khảm là vĩnh viễn.</color>");
            ghiChu = sb.ToString();

            int vangCo = ps != null ? ps.coins.Value    : 0;
            int kcCo   = ps != null ? ps.diamonds.Value : 0;
            // The gold button needs enough gold. The diamond button needs both gold and diamonds,
            // matching the "Vàng + KC" cost line above.
            kVang = !dayRoi && vangCo >= vang;
            kKC   = !dayRoi && vangCo >= vang && kcCo >= kc;
        }
        if (khamThongTin != null) khamThongTin.text = ghiChu;
        // Even when affordable, the buttons stay locked while a result is awaited.
        if (khamNutVang != null) khamNutVang.interactable = kVang && !dangCho;
        if (khamNutKC != null)   khamNutKC.interactable   = kKC   && !dangCho;
    }

    /// <summary>
    /// The index checks let the three arrays be shorter than six without throwing.
    /// </summary>
    void VeODa(int i, ItemData da, string chu, bool coDa)
    {
        if (i < oDaIcon.Length && oDaIcon[i] != null)
        {
            oDaIcon[i].sprite = da != null ? da.icon : null;
            oDaIcon[i].enabled = da != null && da.icon != null;
            oDaIcon[i].preserveAspect = true;
        }
        if (i < oDaChu.Length && oDaChu[i] != null)
            // Có ảnh thì bỏ chữ; không có ảnh thì hiện chữ thay.
            oDaChu[i].text = (da != null && da.icon != null) ? "" : chu;
        // Filled boxes take the stone-type colour; empty boxes are white or a translucent dark
        // grey, depending on GiaoDienChung.CoC.
        if (i < oDaNen.Length && oDaNen[i] != null)
            oDaNen[i].color = coDa ? MauDa(da)
                            : (GiaoDienChung.CoC ? Color.white : new Color(0.25f, 0.25f, 0.28f, 0.9f));
    }

    void GuiKham(bool kc)
    {
        // Does nothing while waiting, with no stone picked, or without a local PlayerStats.
        if (dangCho || daKhamChon == null || PlayerStats.Instance == null) return;
        int o = ChiSoODangChon();
        InventorySlot trangBi = ODangChon(); // máy chủ tự kiểm tra: phải là Equipment
        if (o < 0 || trangBi == null || trangBi.currentItem == null) return;

        // ÉP XÁC NHẬN 2 BƯỚC CHỈ KHI SẮP THAY ĐÁ ĐẶC BIỆT ĐÃ CÓ.
        InventoryItemData du0 = trangBi.upgradeData;
        // Confirmation applies only when the picked stone is special and the item already carries
        // a special stone.
        if (daKhamChon.LaDaDacBiet() && du0 != null && !string.IsNullOrEmpty(du0.daDacBiet))
        {
            // For example, a gold press at t=10 warns, and a gold press at t=13 sends; a press at
            // t=15, or a diamond press instead, warns again and restarts the 4-second window.
            bool lai = ReferenceEquals(xacNhanDa, daKhamChon) && xacNhanKC == kc
                       && Time.unscaledTime < xacNhanDen;
            if (!lai)
            {
                xacNhanDa = daKhamChon;
                xacNhanKC = kc;
                xacNhanDen = Time.unscaledTime + 4f;
                if (khamKetQua != null)
                {
                    khamKetQua.color = new Color(1f, 0.75f, 0.3f);
                    khamKetQua.text = "Món này đã có đá đặc biệt — thành công sẽ thay viên cũ. Bấm lần nữa để xác nhận.";
                }
                // Returns without BatDauCho, so the buttons stay usable for the confirming press.
                return;
            }
        }
        xacNhanDa = null;

        if (khamKetQua != null) { khamKetQua.color = Color.white; khamKetQua.text = "Đang khảm..."; }
        // Sends the slot index, the stone asset's name and the payment mode; the result comes back
        // through NhanKetQua.
        PlayerStats.Instance.CmdKhamDa(o, daKhamChon.name, kc);
        BatDauCho(daKhamChon.icon);
    }

    // ---------------------------------------------------------------- TAB GHÉP ĐÁ

    void VeGhep()
    {
        DaKhamConfig cg = DaKhamConfig.Lay();
        PlayerStats ps = PlayerStats.Instance;

        // Only stat stones are listed, since special stones have no level to merge into.
        List<KeyValuePair<ItemData, int>> ds = Gom(s => s.currentItem.LaDaChiSo());
        ds.Sort((a, b) => ThuTuDa(a.Key).CompareTo(ThuTuDa(b.Key)));
        if (daGhepChon != null && !ds.Exists(x => x.Key == daGhepChon)) daGhepChon = null;

        VeDanhSach(ghepDanhSach, ds, daGhepChon, it => { daGhepChon = it; VeLai(); });

        // At least two stones per merge, even if the config gives a smaller number.
        int soVien = Mathf.Max(2, cg.soVienGhep);
        bool kNut = false;
        string ghiChu;
        if (ds.Count == 0)
        {
            ghiChu = "Ba lô chưa có đá chỉ số nào.\nĐá đặc biệt không có cấp nên không ghép được.";
        }
        else if (daGhepChon == null)
            ghiChu = $"Chọn một loại đá.\n{soVien} viên cùng loại cùng cấp → 1 viên cấp trên.";
        else
        {
            ItemData da = daGhepChon;
            int so = 0;
            foreach (KeyValuePair<ItemData, int> kv in ds) if (kv.Key == da) so = kv.Value;
            // Level 5 is treated as the top; otherwise the next level's asset is looked up and may
            // be missing, which blocks the merge.
            ItemData ra = da.capDaKham < 5 ? DaKham.TimDaChiSo(da.loaiDaKham, da.capDaKham + 1) : null;
            // The fee is chosen by the current level of the stones being merged.
            int phi = DaKhamConfig.TheoCap(cg.giaGhepVang, da.capDaKham);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append($"<b>{da.itemName}</b>  ({DaKham.ChuGiaTri(da)})\nĐang có: {so} viên\n\n");
            if (da.capDaKham >= 5)
                sb.Append("<color=#FFD37A>Đá đã ở cấp cao nhất.</color>");
            else if (ra == null)
                sb.Append($"<color=#FF6666>Chưa có asset đá cấp {da.capDaKham + 1}.</color>");
            else
            {
                sb.Append($"{soVien} × {da.itemName}\n→ 1 × <color=#FFD37A>{ra.itemName}</color> ({DaKham.ChuGiaTri(ra)})\n");
                sb.Append($"Phí: {phi:N0} vàng  —  chắc chắn thành công");
                if (so < soVien) sb.Append($"\n<color=#FF6666>Còn thiếu {soVien - so} viên.</color>");
                // Stays false at top level, when the next asset is missing, or when there is no
                // player; otherwise it needs enough stones and gold.
                kNut = so >= soVien && ps != null && ps.coins.Value >= phi;
            }
            ghiChu = sb.ToString();
        }
        if (ghepThongTin != null) ghepThongTin.text = ghiChu;
        if (ghepNut != null) ghepNut.interactable = kNut && !dangCho;
    }

    void GuiGhep()
    {
        if (dangCho || daGhepChon == null || PlayerStats.Instance == null) return;
        if (ghepKetQua != null) { ghepKetQua.color = Color.white; ghepKetQua.text = "Đang ghép..."; }
        // Sends the asset name only; the merge result comes back through NhanKetQua.
        PlayerStats.Instance.CmdGhepDa(daGhepChon.name);
        BatDauCho(daGhepChon.icon);
    }

    // ---------------------------------------------------------------- TAB PHÂN GIẢI

    int SoMonTrongGio()
    {
        // Counts copies, not kinds: {A:2, B:1} gives 3.
        int s = 0;
        foreach (int v in gioPhanGiai.Values) s += v;
        return s;
    }

    /// <summary>Mỗi lần bấm bỏ thêm một bản vào giỏ; đã bỏ hết số có trong ba lô
    /// thì bấm nữa là rút ra.</summary>
    void BamODoTrang(ItemData it, int coTrongBaLo)
    {
        // Each press adds one copy until the queued count equals the backpack count; the next
        // press removes the entry. With 2 in the backpack, presses give 1, 2, then 0. Removal
        // still works when the basket is full.
        DaKhamConfig cg = DaKhamConfig.Lay();
        // TryGetValue leaves da at 0 for an item not yet queued.
        int da; gioPhanGiai.TryGetValue(it, out da);
        if (da >= coTrongBaLo)
        {
            gioPhanGiai.Remove(it);           // đã hết thì rút
        }
        else if (SoMonTrongGio() >= cg.soMonPhanGiaiToiDa)
        {
            // Giỏ đầy: nói rõ lý do không bỏ thêm được.
            if (pgKetQua != null)
            {
                pgKetQua.color = new Color(1f, 0.8f, 0.4f);
                pgKetQua.text = $"Tối đa {cg.soMonPhanGiaiToiDa} món một lần.";
            }
        }
        else gioPhanGiai[it] = da + 1;
        VeLai();
    }

    /// <summary>Tự bỏ đồ trắng vào giỏ đến mức tối đa cho phép.</summary>
    void TuChonPhanGiai()
    {
        // Walks kinds in backpack order and adds copies until the limit. For example, with a limit
        // of 10, 3 already queued and a first kind with 4 copies (1 queued), lay = min(7, 3) = 3.
        DaKhamConfig cg = DaKhamConfig.Lay();
        List<KeyValuePair<ItemData, int>> ds = Gom(s => DaKham.LaDoTrang(s.currentItem, s.upgradeData));
        foreach (KeyValuePair<ItemData, int> kv in ds)
        {
            // The remaining room is recomputed each pass because the previous kind may have used
            // some of it.
            int con = cg.soMonPhanGiaiToiDa - SoMonTrongGio();
            if (con <= 0) break;
            int coSan; gioPhanGiai.TryGetValue(kv.Key, out coSan);
            int lay = Mathf.Min(con, kv.Value - coSan);
            if (lay > 0) gioPhanGiai[kv.Key] = coSan + lay;
        }
        VeLai();
    }

    void VePhanGiai()
    {
        DaKhamConfig cg = DaKhamConfig.Lay();
        PlayerStats ps = PlayerStats.Instance;

        List<KeyValuePair<ItemData, int>> ds = Gom(s => DaKham.LaDoTrang(s.currentItem, s.upgradeData));

        // Giỏ lưu theo MÓN: số trong giỏ không được vượt số bản đang có trong ba lô.
        Dictionary<ItemData, int> coSan = new Dictionary<ItemData, int>();
        foreach (KeyValuePair<ItemData, int> kv in ds) coSan[kv.Key] = kv.Value;
        // The keys are copied because removing entries from a Dictionary while enumerating it
        // throws.
        foreach (ItemData da in new List<ItemData>(gioPhanGiai.Keys))
        {
            int con; coSan.TryGetValue(da, out con);
            // Kinds gone from the backpack are dropped, and the others are clamped down to the
            // current copy count.
            if (con <= 0) { gioPhanGiai.Remove(da); continue; }
            if (gioPhanGiai[da] > con) gioPhanGiai[da] = con;
        }

        // No row is passed as selected; basket highlighting is applied below instead. The click
        // passes the backpack count from coSan.
        VeDanhSach(pgDanhSach, ds, null, it =>
        {
            int con; coSan.TryGetValue(it, out con);
            BamODoTrang(it, con);
        });

        // Ô đã bỏ vào giỏ: nền đổi màu chọn và số thành "X/tổng".
        if (pgDanhSach != null)
            for (int i = 0; i < ds.Count && i < pgDanhSach.childCount; i++)
            {
                Transform o = pgDanhSach.GetChild(i);
                int da; gioPhanGiai.TryGetValue(ds[i].Key, out da);
                Image nen = o.GetComponent<Image>();
                if (nen != null && da > 0) nen.color = MauChon;

                Transform so = o.Find("SoLuong");
                GiaoDienChung.DatSoTrenO(so != null ? so.GetComponent<TextMeshProUGUI>() : null,
                    da > 0 ? $"<color=#7CFC00>{da}</color>/{ds[i].Value}"
                           : (ds[i].Value > 1 ? "x" + ds[i].Value : ""));
            }

        int gio = SoMonTrongGio();

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        if (ds.Count == 0)
            sb.Append("Ba lô không có đồ trắng nào.\nĐồ trắng = trang bị ra từ hộp quà: cấp 0, chưa khảm, không chỉ số.\n\n");
        else
            sb.Append("Bấm vào đồ trắng để bỏ vào giỏ (bấm tiếp khi đã bỏ hết là rút ra).\n\n");
        // The count turns green once the minimum is reached.
        string mauSo = gio >= cg.soMonPhanGiaiToiThieu ? "#7CFC00" : "#FF8080";
        sb.Append($"Đã chọn: <color={mauSo}><b>{gio}</b></color> / {cg.soMonPhanGiaiToiDa} món  <size=85%>(ít nhất {cg.soMonPhanGiaiToiThieu})</size>\n");
        sb.Append($"Phí: {cg.giaPhanGiai:N0} vàng — ra 1 viên đá:\n");
        if (gio >= cg.soMonPhanGiaiToiThieu)
        {
            cg.TiLePhanGiai(gio, out float c2, out float c3);
            // The special-stone share counts only if at least one special stone exists, and it is
            // clamped to 0..100.
            float dacBiet = DaKham.TatCaDaDacBiet().Count > 0
                ? Mathf.Clamp(cg.tiLeDacBietPhanGiai, 0f, 100f) : 0f;
            float chiSo = 100f - dacBiet;
            // The stat share is split among levels. With dacBiet 10, c2 20 and c3 5, chiSo is 90,
            // giving 67.5% level 1, 18% level 2 and 4.5% level 3, a total of 100% with the 10%
            // special.
            sb.Append($"  Đá chỉ số cấp 1: {chiSo * (100f - c2 - c3) / 100f:0.##}%\n");
            if (c2 > 0) sb.Append($"  <color=#7FD8FF>Đá chỉ số cấp 2: {chiSo * c2 / 100f:0.##}%</color>\n");
            if (c3 > 0) sb.Append($"  <color=#FF9E5E>Đá chỉ số cấp 3: {chiSo * c3 / 100f:0.##}%</color>\n");
            if (dacBiet > 0) sb.Append($"  <color=#E7A6FF>Đá đặc biệt: {dacBiet:0.##}%</color>\n");
        }
        sb.Append($"<size=85%>Từ {cg.cap2TuSoMon} món có cơ hội ra cấp 2, từ {cg.cap3TuSoMon} món có thêm cấp 3.</size>\n");
        if (DaKham.Co(ps, DaDacBiet.MayMan))
            sb.Append($"<color=#7CFC00>Đá May Mắn: {cg.mayManCongTiLe:0.#}% được bốc lại, giữ viên hiếm hơn.</color>");
        if (pgThongTin != null) pgThongTin.text = sb.ToString();

        // Requires the count to be between the minimum and maximum, no pending wait, a player, and
        // enough gold for the fee.
        if (pgNut != null) pgNut.interactable = gio >= cg.soMonPhanGiaiToiThieu
                                              && gio <= cg.soMonPhanGiaiToiDa
                                              && !dangCho
                                              && ps != null && ps.coins.Value >= cg.giaPhanGiai;
        if (pgTuChon != null) pgTuChon.interactable = ds.Count > 0 && gio < cg.soMonPhanGiaiToiDa && !dangCho;
        if (pgBoChon != null) pgBoChon.interactable = gio > 0 && !dangCho;
    }

    void GuiPhanGiai()
    {
        if (dangCho || PlayerStats.Instance == null) return;
        // Gửi theo MÓN: mỗi bản trong giỏ là một tên trong danh sách.
        List<string> gui = new List<string>();
        // Expands the basket into one name per copy, so {A:2, B:1} becomes [A, A, B]. itemName is
        // sent here, while socketing and merging send the asset name.
        foreach (KeyValuePair<ItemData, int> kv in gioPhanGiai)
            for (int i = 0; i < kv.Value; i++) gui.Add(kv.Key.itemName);
        if (gui.Count == 0) return;
        if (pgKetQua != null) { pgKetQua.color = Color.white; pgKetQua.text = "Đang phân giải..."; }
        PlayerStats.Instance.CmdPhanGiai(gui.ToArray());
        Sprite anh = null;
        // The effect uses the icon of the first basket entry enumerated; an empty basket already
        // returned above.
        foreach (KeyValuePair<ItemData, int> kv in gioPhanGiai) { anh = kv.Key.icon; break; }
        BatDauCho(anh);
    }

    // ---------------------------------------------------------------- DANH SÁCH

    /// <summary>Ô mẫu chép cho mỗi món; có số lượng thì vẽ "x n".</summary>
    void VeDanhSach(Transform cha, List<KeyValuePair<ItemData, int>> ds, ItemData dangChon,
                    System.Action<ItemData> bam)
    {
        // Reuses existing children and instantiates from oMau only while too few exist, so row i
        // always shows ds[i].
        if (cha == null || oMau == null) return;
        int viec = 0;
        for (; viec < ds.Count; viec++)
        {
            while (cha.childCount <= viec) Instantiate(oMau, cha, false);
            GameObject o = cha.GetChild(viec).gameObject;
            o.SetActive(true);
            ItemData it = ds[viec].Key;
            int soLuong = ds[viec].Value;
            bool chon = it == dangChon;

            Image nen = o.GetComponent<Image>();
            // The selected row uses MauChon; the others use the colour of their stone type.
            if (nen != null) nen.color = chon ? MauChon : MauDa(it);

            Transform hinh = o.transform.Find("Icon");
            Image anh = hinh != null ? hinh.GetComponent<Image>() : null;
            if (anh != null) { anh.sprite = it.icon; anh.enabled = it.icon != null; anh.preserveAspect = true; }

            Transform ten = o.transform.Find("Ten");
            TextMeshProUGUI nhan = ten != null ? ten.GetComponent<TextMeshProUGUI>() : null;
            if (nhan != null)
            {
                nhan.text = TenNgan(it);
                // Icon đã có chữ sẵn thì ẩn nhãn tên để chữ không chồng nhau.
                nhan.gameObject.SetActive(!(GiaoDienChung.CoC && it.icon != null));
            }

            Transform sl = o.transform.Find("SoLuong");
            GiaoDienChung.DatSoTrenO(sl != null ? sl.GetComponent<TextMeshProUGUI>() : null,
                soLuong > 1 ? "x" + soLuong : "");

            Button b = o.GetComponent<Button>();
            // Listeners are replaced on every redraw so recycled rows never fire a handler from an
            // earlier list; it is declared inside the loop, so each row captures its own item.
            if (b != null) { b.onClick.RemoveAllListeners(); b.onClick.AddListener(() => bam(it)); }
        }
        // Rows beyond the list are hidden but kept for later reuse.
        for (; viec < cha.childCount; viec++) cha.GetChild(viec).gameObject.SetActive(false);
    }

    /// <summary>
    /// Stat stones become a type label plus "\nCấp n". Other items use itemName, falling back to
    /// the asset name, with a leading "Đá " removed, so "Đá May Mắn" becomes "May Mắn".
    /// </summary>
    static string TenNgan(ItemData it)
    {
        if (it == null) return "";
        if (it.LaDaChiSo())
        {
            string loai;
            switch (it.loaiDaKham)
            {
                case LoaiDaKham.Mau:        loai = "Máu";          break;
                case LoaiDaKham.MauPhanTram: loai = "%Máu";        break;
                case LoaiDaKham.HoiMau:      loai = "Hồi máu";     break;
                case LoaiDaKham.KinhNghiem:  loai = "Kinh nghiệm"; break;
                case LoaiDaKham.GiaBan:      loai = "Giá bán";     break;
                default:                     loai = "Đá";          break;
            }
            return $"{loai}\nCấp {it.capDaKham}";
        }
        string t = it.itemName ?? it.name;
        if (t.StartsWith("Đá ")) t = t.Substring(3);
        return t;
    }

    Color MauChon {
        // Uses a fixed pink when GiaoDienChung.CoC is true and the inspector colour mauOChon
        // otherwise.
        get { return GiaoDienChung.CoC ? new Color(1f, 0.74f, 0.84f) : mauOChon; }
    }

    /// <summary>Màu nền theo LOẠI đá; với giao diện có icon thì làm nhạt đi,
    /// riêng món không phải đá giữ nền trắng.</summary>
    static Color MauDa(ItemData it)
    {
        // When GiaoDienChung.CoC is true, stones and null are blended 68% toward white. Red (0.70,
        // 0.25, 0.25) becomes about (0.90, 0.76, 0.76), while any non-stone item gets plain white.
        Color goc = MauDaGoc(it);
        if (!GiaoDienChung.CoC) return goc;
        if (it == null || it.LaDaChiSo() || it.LaDaDacBiet()) return Color.Lerp(goc, Color.white, 0.68f);
        return Color.white;
    }

    /// <summary>
    /// The special check runs before the type switch, so every special stone is purple whatever its
    /// loaiDaKham. Null is dark grey, and an unlisted type gets the blue-grey fallback.
    /// </summary>
    static Color MauDaGoc(ItemData it)
    {
        if (it == null) return new Color(0.30f, 0.30f, 0.33f);
        if (it.LaDaDacBiet()) return new Color(0.55f, 0.35f, 0.75f);
        switch (it.loaiDaKham)
        {
            case LoaiDaKham.Mau:         return new Color(0.70f, 0.25f, 0.25f);
            case LoaiDaKham.MauPhanTram: return new Color(0.75f, 0.35f, 0.50f);
            case LoaiDaKham.HoiMau:      return new Color(0.25f, 0.60f, 0.35f);
            case LoaiDaKham.KinhNghiem:  return new Color(0.25f, 0.45f, 0.75f);
            case LoaiDaKham.GiaBan:      return new Color(0.75f, 0.60f, 0.20f);
            default:                      return new Color(0.35f, 0.38f, 0.45f);
        }
    }
}
