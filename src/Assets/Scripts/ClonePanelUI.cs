/*
 * A client-side panel that shows the local player's clone, lets the player give it work, and sends
 * every button press to the server as a command on PlayerClone.Local. State arrives as
 * CloneStateMsg through the PlayerClone.OnTrangThai event, and Ve redraws it only while root is
 * visible. Open asks the server for fresh state and at once draws the last cached copy. Storage
 * cells, job rows and backpack deposit rows are all rebuilt from inactive template objects, and
 * DonSach clears the previous rows each time. Input fields are read with int.TryParse, so blank or
 * non-numeric text becomes 0 before any clamping.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bảng Phân Thân: xem trạng thái, kho đồ và giao việc cho phân thân.
/// Gọi Open()/Close() khi cần.
///
/// Gắn vào GameObject "CloneUIPanel" trong CloneCanvas.
/// Các ô kho và dòng nghề được nhân bản từ mẫu theo dữ liệu server gửi về.
/// </summary>
public class ClonePanelUI : MonoBehaviour
{
    /// <summary>
    /// Single scene-wide instance set in Awake. A second copy destroys its own GameObject, and
    /// OnDestroy clears the reference only while it still points at this object.
    /// </summary>
    public static ClonePanelUI Instance;

    [Header("Khung")]
    [SerializeField] private GameObject root;
    [SerializeField] private Button btnDong;

    [Header("Thông tin")]
    [SerializeField] private TextMeshProUGUI txtTen;
    [SerializeField] private TextMeshProUGUI txtMau;
    [SerializeField] private Image thanhMau;
    [SerializeField] private TextMeshProUGUI txtNgheHienTai;
    [SerializeField] private TextMeshProUGUI txtKho;

    [Header("Kho đồ")]
    [Tooltip("Content của Scroll View chứa các ô đồ.")]
    [SerializeField] private Transform khoContent;
    [Tooltip("Ô MẪU trong kho. Cần object con tên 'Icon' (Image) và 'TxtCount' (TMP).")]
    [SerializeField] private GameObject mauODo;

    [Header("Danh sách nghề")]
    [SerializeField] private Transform ngheContent;
    [Tooltip("DÒNG MẪU chọn nghề. Cần object con tên 'Label' (TMP) và có Button.")]
    [SerializeField] private GameObject mauDongNghe;

    [Header("Nút")]
    [SerializeField] private Button btnThuHoach;
    [SerializeField] private Button btnNghiViec;
    [Tooltip("Đặt trần kim cương cho MỖI LẦN phân thân tự hồi máu. 0 = chỉ ăn đồ trong kho.")]
    [SerializeField] private Button btnMuaMau;

    [Tooltip("Chụp lại bộ đồ hiện tại của chủ cho phân thân mặc. " +
        "Nó giữ bộ đó mãi cho tới lần bấm sau — không bám theo trang bị theo thời gian thực.")]
    [SerializeField] private Button btnCapNhatNgoaiHinh;

    [Tooltip("Bật/tắt cho phân thân đi theo chủ.")]
    [SerializeField] private Button btnTheoChu;

    [SerializeField] private TMP_InputField oSoKimCuong;

    [Header("Nạp đồ từ ba lô")]
    [Tooltip("Khung chứa danh sách đồ trong ba lô có thể nạp. Bật/tắt bằng nút Nạp đồ.")]
    [SerializeField] private GameObject khungNapDo;
    [SerializeField] private Button btnMoNapDo;
    [SerializeField] private Transform napContent;
    [Tooltip("Ô MẪU trong danh sách nạp. Cần object con tên 'Icon' (Image) và 'TxtCount' (TMP).")]
    [SerializeField] private GameObject mauONap;

    [Header("Kim cương & đấu trường rùa")]
    [SerializeField] private TMP_InputField oNapKimCuong;
    [SerializeField] private Button btnNapKimCuong;
    [SerializeField] private TMP_InputField oGioiHanRua;
    [SerializeField] private Button btnDatGioiHanRua;

    [Header("Nhịp làm việc")]
    [Tooltip("Số PHÚT GAME giữa hai hành động. Để trống rồi bấm là quay về mặc định của nghề.")]
    [SerializeField] private TMP_InputField oNhipPhut;
    [SerializeField] private Button btnDatNhip;

    void Awake()
    {
        // The duplicate returns before its templates are hidden or its buttons wired, so only the
        // surviving instance sets up the panel.
        if (Instance == null) Instance = this; else { Destroy(gameObject); return; }

        // Dòng mẫu để Unity giữ làm gốc nhân bản, không hiện ra khi mở bảng.
        if (mauODo != null) mauODo.SetActive(false);
        if (mauDongNghe != null) mauDongNghe.SetActive(false);
        if (mauONap != null) mauONap.SetActive(false);
        // The deposit frame starts hidden, so the first press of btnMoNapDo opens it and builds
        // the list.
        if (khungNapDo != null) khungNapDo.SetActive(false);

        NoiSuKien();
        // The panel starts closed, and Ve ignores state updates until Open activates root.
        if (root != null) root.SetActive(false);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void OnEnable()
    {
        // The subscription follows this component's enabled state. Drawing is further gated inside
        // Ve by root being active.
        PlayerClone.OnTrangThai += Ve;
    }

    void OnDisable()
    {
        PlayerClone.OnTrangThai -= Ve;
    }

    private void NoiSuKien()
    {
        // PlayerClone.Local is read at click time rather than captured here, so a clone that
        // appears after Awake is still reached. A click with no local clone does nothing.
        Gan(btnDong, Close);
        Gan(btnThuHoach, () => { if (PlayerClone.Local != null) PlayerClone.Local.CmdThuHoach(); });
        Gan(btnNghiViec, () => {
            // Quitting work is sent as an assignment of CloneJob.Ranh, through the same command
            // the job rows use.
            if (PlayerClone.Local != null) PlayerClone.Local.CmdGiaoViec((int)CloneJob.Ranh);
        });
        Gan(btnMuaMau, DatTranHoiMau);
        Gan(btnCapNhatNgoaiHinh, () => { if (PlayerClone.Local != null) PlayerClone.Local.CmdCapNhatNgoaiHinh(); });
        Gan(btnTheoChu, () => { if (PlayerClone.Local != null) PlayerClone.Local.CmdBatTatTheoChu(); });
        Gan(btnMoNapDo, BatTatNapDo);
        Gan(btnNapKimCuong, NapKimCuong);
        Gan(btnDatGioiHanRua, DatGioiHanRua);
        Gan(btnDatNhip, DatNhip);
    }

    private void DatNhip()
    {
        if (PlayerClone.Local == null) return;
        int phut = 0;
        // A blank or non-numeric field leaves phut at 0, which the field's tooltip describes as
        // going back to the job's default cadence.
        if (oNhipPhut != null) int.TryParse(oNhipPhut.text, out phut);
        PlayerClone.Local.CmdDatNhipHanhDong(phut);
    }

    /// <summary>Gắn sự kiện mà không để chồng chéo với listener cũ.</summary>
    private static void Gan(Button b, UnityEngine.Events.UnityAction a)
    {
        if (b == null) return;
        // RemoveAllListeners clears only listeners added from code, so calling Gan again replaces
        // the handler instead of stacking a second one. Listeners set in the Inspector stay.
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(a);
    }

    // ==========================================================
    // ==================  MỞ / ĐÓNG & YÊU CẦU  =================
    // ==========================================================

    public void Open()
    {
        if (root == null) return;

        // root must be active before Ve runs below, because Ve returns early while root is hidden.
        root.SetActive(true);

        // Xin server gửi trạng thái mới; trong lúc chờ thì vẽ từ bản cuối đã nhận.
        if (PlayerClone.Local != null) PlayerClone.Local.CmdXemBang();
        // The request goes out first. The cached TrangThaiCuoi, drawn only when CoDuLieu is set,
        // fills the panel until the reply comes back through OnTrangThai.
        if (PlayerClone.CoDuLieu) Ve(PlayerClone.TrangThaiCuoi);
    }

    public void Close()
    {
        if (root != null) root.SetActive(false);
    }

    private void DatTranHoiMau()
    {
        if (PlayerClone.Local == null) return;

        int soKC = 0;
        if (oSoKimCuong != null) int.TryParse(oSoKimCuong.text, out soKC);
        // Negative input is raised to 0, so "-5" is sent as 0. The button's tooltip says 0 means
        // only items in storage are eaten.
        PlayerClone.Local.CmdDatTranHoiMau(Mathf.Max(0, soKC));
    }

    // ==========================================================
    // ==================  NẠP ĐỒ VÀ KIM CƯƠNG  =================
    // ==========================================================

    private void BatTatNapDo()
    {
        if (khungNapDo == null) return;
        // The toggle is based on the frame's own activeSelf. The list is rebuilt only on opening,
        // so it shows the backpack as it was at that moment.
        bool hienMo = !khungNapDo.activeSelf;
        khungNapDo.SetActive(hienMo);
        if (hienMo) VeDanhSachNapDo();
    }

    /// <summary>
    /// Chỉ liệt kê những gì kho phân thân nhận: đồ ăn hồi máu, phao cá và máy đào.
    /// </summary>
    private void VeDanhSachNapDo()
    {
        if (napContent == null || mauONap == null) return;

        // Old rows are cleared before the backpack lookup, so if the lookup below returns early
        // the list is left empty.
        DonSach(napContent, mauONap);

        InventoryManager kho = InventoryManager.Instance;
        if (kho == null || kho.allBackpackSlots == null) return;

        // Gom theo tên: 40 con cá bống không cần 40 dòng trong danh sách.
        Dictionary<string, int> gom = new Dictionary<string, int>();
        // mauItem keeps one ItemData per name, used for the icon. If several slots share a name,
        // the last one seen wins.
        Dictionary<string, ItemData> mauItem = new Dictionary<string, ItemData>();

        foreach (GameObject o in kho.allBackpackSlots)
        {
            if (o == null) continue;
            InventorySlot s = o.GetComponent<InventorySlot>();
            if (s == null || s.currentItem == null || s.amount <= 0) continue;
            // Slots that are empty, hold a non-positive amount or fail KhoNhan are skipped.
            if (!KhoNhan(s.currentItem)) continue;

            string ten = s.currentItem.itemName;
            gom.TryGetValue(ten, out int cu);
            // Amounts are summed per name. For example, two slots of the same food holding 25 and
            // 15 give one row showing x40.
            gom[ten] = cu + s.amount;
            mauItem[ten] = s.currentItem;
        }

        foreach (var kv in gom)
        {
            ItemData item = mauItem[kv.Key];
            GameObject dong = Instantiate(mauONap, napContent);
            dong.SetActive(true);
            dong.name = "Nap_" + kv.Key;

            Transform ti = dong.transform.Find("Icon");
            Image img = ti != null ? ti.GetComponent<Image>() : null;
            if (img != null)
            {
                img.sprite = item.icon;
                img.enabled = img.sprite != null;
            }

            Transform tc = dong.transform.Find("TxtCount");
            GiaoDienChung.DatSoTrenO(tc != null ? tc.GetComponent<TextMeshProUGUI>() : null,
                "x" + kv.Value);

            // The key and total are copied into locals so each row's click handler sends its own
            // item and amount.
            string ten = kv.Key;
            int so = kv.Value;
            Button btn = dong.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() =>
                {
                    // A click deposits the whole total counted when the list was drawn, for
                    // example all 40, not one unit. The list is then rebuilt by name through
                    // Invoke after 0.4 seconds.
                    if (PlayerClone.Local != null) PlayerClone.Local.CmdBoDoVaoKho(ten, so);
                    // Đợi lượt đồng bộ ba lô rồi mới vẽ lại danh sách.
                    Invoke(nameof(VeDanhSachNapDo), 0.4f);
                });
            }
        }
    }

    /// <summary>Những đồ kho phân thân nhận. Phao cá là món đặc biệt — phải xét riêng.</summary>
    private static bool KhoNhan(ItemData it)
    {
        if (it == null) return false;
        // The checks run in order, so any item with a positive healthRestoreAmount is accepted
        // whatever its category.
        if (it.healthRestoreAmount > 0f) return true;                       // đồ ăn hồi máu
        if (it.category == ItemData.ItemCategory.FishTrap_Normal) return true;  // phao thường
        if (it.category == ItemData.ItemCategory.FishTrap_VIP) return true;     // phao VIP
        // An item not matched above is accepted only if it has laMayDao set.
        return it.laMayDao;                                                     // máy đào
    }

    private void NapKimCuong()
    {
        if (PlayerClone.Local == null) return;

        int soLuong = 0;
        if (oNapKimCuong != null) int.TryParse(oNapKimCuong.text, out soLuong);

        // Zero, negative, blank or non-numeric input shows an info notice and sends nothing.
        if (soLuong <= 0) { GameNotice.Show("Nhập số kim cương muốn nạp.", GameNotice.Kind.Info); return; }

        PlayerClone.Local.CmdBoKimCuongVaoKho(soLuong);
    }

    private void DatGioiHanRua()
    {
        if (PlayerClone.Local == null) return;

        int soLan = 0;
        // For example, "35" is sent as 20, while "-3" and a blank field are sent as 0.
        if (oGioiHanRua != null) int.TryParse(oGioiHanRua.text, out soLan);
        // Giữ trong khoảng 0–20, tránh gửi số vô lý.
        PlayerClone.Local.CmdDatGioiHanRua(Mathf.Clamp(soLan, 0, 20));
    }

    // ==========================================================
    // ==================  VẼ GIAO DIỆN  ========================
    // ==========================================================

    private void Ve(CloneStateMsg m)
    {
        // Đang đóng thì khỏi vẽ — vẽ rồi cũng chẳng ai thấy mà còn hút client.
        if (root == null || !root.activeSelf) return;

        // With no clone, only the name and job texts are replaced and both the storage and job
        // lists are emptied. The health, bar and storage texts keep what they last showed.
        if (!m.coPhanThan)
        {
            if (txtTen != null) txtTen.text = "Chưa có Phân Thân";
            if (txtNgheHienTai != null) txtNgheHienTai.text = "Ghép 5 viên Xì Teen cấp 3 khác màu để tạo.";
            DonSach(khoContent, mauODo);
            DonSach(ngheContent, mauDongNghe);
            return;
        }

        CloneJob nghe = (CloneJob)m.nghe;
        // def supplies the job's ten and moTa strings for the current-job line.
        var def = CloneJobInfo.Lay(nghe);

        // The name is the player's own playerName with a "PT_" prefix. It is not set when
        // PlayerStats.Instance is missing.
        if (txtTen != null && PlayerStats.Instance != null)
            txtTen.text = "PT_" + PlayerStats.Instance.playerName.Value;

        if (txtMau != null) txtMau.text = $"{m.mau:0} / {m.mauToiDa:0}";
        // The max-health check avoids dividing by zero. For example, 30 of 120 fills the bar to
        // 0.25, and Clamp01 caps anything above max at 1.
        if (thanhMau != null && m.mauToiDa > 0f) thanhMau.fillAmount = Mathf.Clamp01(m.mau / m.mauToiDa);

        if (txtNgheHienTai != null)
            txtNgheHienTai.text = nghe == CloneJob.Ranh
                ? "Đang rảnh — hãy giao việc cho nó."
                : $"{def.ten}  ·  {MoTaHao(nghe, m.nhipPhut)}\n<size=80%>{def.moTa}</size>";

        if (txtKho != null)
        {
            // A doBenMayDao above 0 reports the uses left; 0 or less reports that there is no
            // digger.
            string mayDao = m.doBenMayDao > 0
                ? $"  ·  Máy đào còn {m.doBenMayDao} lượt"
                : "  ·  Chưa có máy đào";
            string tranHoi = m.tranHoiMau > 0
                ? $"tối đa {m.tranHoiMau} KC/lần"
                : "chỉ ăn đồ, không dùng KC";
            txtKho.text = $"Vàng: {m.khoVang:N0}   ·   Kim cương: {m.khoKimCuong:N0}   ·   "
                        + $"Kinh nghiệm: {m.khoXp:N0}\n"
                        + $"<size=80%>Tự hồi máu: {tranHoi}  ·  Đăng ký đấu trường: {m.gioiHanRua} lần/ngày{mayDao}</size>";
        }
        // Fields are filled from server state only while empty, so a value the player is typing is
        // not overwritten by later updates. The heal cap and cadence are filled only when
        // positive, but the arena limit is filled even when 0.
        if (oSoKimCuong != null && string.IsNullOrEmpty(oSoKimCuong.text) && m.tranHoiMau > 0)
            oSoKimCuong.text = m.tranHoiMau.ToString();
        if (oGioiHanRua != null && string.IsNullOrEmpty(oGioiHanRua.text))
            oGioiHanRua.text = m.gioiHanRua.ToString();
        if (oNhipPhut != null && string.IsNullOrEmpty(oNhipPhut.text) && m.nhipPhut > 0)
            oNhipPhut.text = m.nhipPhut.ToString();

        // The cadence field and its button are locked for jobs where CloneJobInfo.ChoDatNhip is
        // false.
        bool choDatNhip = CloneJobInfo.ChoDatNhip(nghe);
        if (oNhipPhut != null) oNhipPhut.interactable = choDatNhip;
        if (btnDatNhip != null) btnDatNhip.interactable = choDatNhip;

        // Both lists are rebuilt in full on every state message received while the panel is open.
        VeKho(m);
        VeDanhSachNghe(nghe);
    }

    /// <summary>Nêu mức hao máu của nghề, hoặc nói rõ là không hao máu.</summary>
    private static string MoTaHao(CloneJob nghe, int nhipPhut)
    {
        // A per-hour cost takes precedence. The per-action cost is described only when the
        // per-hour cost is 0 or less.
        float gio = CloneJobInfo.MauMoiGio(nghe);
        if (gio > 0f) return $"hao {gio:0.#} máu mỗi giờ game";

        float lan = CloneJobInfo.MauMoiHanhDong(nghe);
        if (lan <= 0f) return "không hao máu";
        // Without a positive cadence, only the per-action cost is shown.
        if (nhipPhut <= 0) return $"hao {lan:0.#} máu mỗi việc";

        // For example, lan 2.5 and nhipPhut 15 give "hao 2.5 máu mỗi việc, 15 phút game một việc
        // (...)". The "0.#" format drops a zero decimal, so 2.0 prints as 2.
        string cho = CloneJobInfo.ChoDatNhip(nghe) ? "tự đặt được" : "cố định";
        return $"hao {lan:0.#} máu mỗi việc, {nhipPhut} phút game một việc ({cho})";
    }

    private void VeKho(CloneStateMsg m)
    {
        if (khoContent == null) return;
        // Clearing happens before the template check, so with no template every child of
        // khoContent is removed and nothing is drawn.
        DonSach(khoContent, mauODo);
        if (mauODo == null || m.kho == null) return;

        for (int i = 0; i < m.kho.Length; i++)
        {
            CloneSlotMsg s = m.kho[i];
            // Slots with no name or a non-positive count are treated as empty and get no cell.
            if (string.IsNullOrEmpty(s.tenMon) || s.soLuong <= 0) continue;

            // Món ngoài danh mục vẫn hiện, chỉ không có hình.
            ItemData item = ItemData.FindItem(s.tenMon);

            GameObject o = Instantiate(mauODo, khoContent);
            o.SetActive(true);
            o.name = "O_" + s.tenMon;

            Transform ti = o.transform.Find("Icon");
            Image img = ti != null ? ti.GetComponent<Image>() : null;
            if (img != null)
            {
                img.sprite = item != null ? item.icon : null;
                // Turning the Image off when there is no sprite keeps an empty icon from drawing
                // as a solid rectangle.
                img.enabled = img.sprite != null;
            }

            Transform tc = o.transform.Find("TxtCount");
            GiaoDienChung.DatSoTrenO(tc != null ? tc.GetComponent<TextMeshProUGUI>() : null,
                "x" + s.soLuong);

            // Bấm vào ô là cho phân thân ăn 1 món đó.
            string ten = s.tenMon;
            Button btn = o.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() =>
                {
                    // Each click sends one unit of this cell's item. The count shown changes only
                    // when the next state message arrives.
                    if (PlayerClone.Local != null) PlayerClone.Local.CmdChoAn(ten, 1);
                });
            }
        }
    }

    private void VeDanhSachNghe(CloneJob dangLam)
    {
        if (ngheContent == null || mauDongNghe == null) return;
        DonSach(ngheContent, mauDongNghe);

        // There is one row per job from TatCaNghe. The rows are rebuilt in full so the marker
        // moves to whichever job is current.
        foreach (CloneJob job in CloneJobInfo.TatCaNghe())
        {
            var def = CloneJobInfo.Lay(job);

            GameObject o = Instantiate(mauDongNghe, ngheContent);
            o.SetActive(true);
            o.name = "Nghe_" + job;

            Transform tl = o.transform.Find("Label");
            // When no child is named Label, this falls back to the first TextMeshProUGUI under the
            // row, inactive children included.
            TextMeshProUGUI lb = tl != null ? tl.GetComponent<TextMeshProUGUI>() : o.GetComponentInChildren<TextMeshProUGUI>(true);
            if (lb != null)
            {
                string danh = job == dangLam ? "<color=#7CFF9A>▶ </color>" : "";
                // Rows describe each job at its default cadence from PhutMacDinh, not the clone's
                // current nhipPhut, so these figures can differ from the current-job line.
                lb.text = danh + def.ten + "  <size=75%>(" + MoTaHao(job, CloneJobInfo.PhutMacDinh(job)) + ")</size>";
            }

            // chon is a per-iteration copy captured by the click handler, so each row assigns its
            // own job.
            CloneJob chon = job;
            Button btn = o.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() => { if (PlayerClone.Local != null) PlayerClone.Local.CmdGiaoViec((int)chon); });
            }
        }
    }

    /// <summary>Dọn sạch các dòng đã dựng, giữ lại mẫu gốc để còn dùng sau này.</summary>
    private static void DonSach(Transform cha, GameObject mau)
    {
        if (cha == null) return;
        // Children are walked from last to first, and the template is skipped. The template
        // therefore survives as the source for the next Instantiate even when it sits inside the
        // container.
        for (int i = cha.childCount - 1; i >= 0; i--)
        {
            GameObject con = cha.GetChild(i).gameObject;
            if (mau != null && con == mau) continue;
            // Destroy takes effect at the end of the frame, so the old rows still exist briefly
            // beside the new ones created right after this call.
            Destroy(con);
        }
    }
}
