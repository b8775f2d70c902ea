/*
 * Creates one persistent instance after the first scene loads. Each frame it mirrors
 * PlayerStats.Instance into up to three runtime-built buttons, placed in the same row as an
 * existing button found by name, with each visible button one slot further left. A NutGiu handler
 * on each button tells a tap (Bam) from a hold (HienBang), which shows a stats panel that hides on
 * a timer after release. The third button opens a collection panel that VeTu rebuilds whenever the
 * learned list or the combined selection key changes. The static HoiSoLuong opens a
 * quantity-picker dialog through the same singleton.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Cụm nút thú cưỡi / bóng bay / tủ sưu tầm, nằm cạnh nút ẩn giao diện.
/// Chạm nút = cưỡi/cầm; giữ nút = xem chỉ số.
/// </summary>
public class ThuCuoiUI : MonoBehaviour
{
    /// <summary>
    /// Name passed to GameObject.Find. That object's RectTransform supplies the parent, anchors,
    /// pivot, size and base position for every button built here.
    /// </summary>
    const string TEN_NUT_CHUP = "Btn_AnGiaoDien";
    /// <summary>
    /// Horizontal gap between neighbouring button slots. It is also the vertical gap between a
    /// button and the stats panel.
    /// </summary>
    const float KHOANG_CACH = 10f;

    /// <summary>
    /// Set once in KhoiDong. HoiSoLuong returns without doing anything while it is null.
    /// </summary>
    static ThuCuoiUI _ban;
    RectTransform nutChup;
    /// <summary>
    /// Earliest unscaled time for the next GameObject.Find attempt, so a missing anchor is searched
    /// for at most once per second.
    /// </summary>
    float hanTimNut;
    Nut nutThu, nutBong, nutTu;
    RectTransform bang;
    TextMeshProUGUI chuBang;
    /// <summary>
    /// Unscaled time at which Update hides the stats panel. A value of 0 means no hide is pending.
    /// </summary>
    float hanAnBang;
    GameObject bangTu;
    /// <summary>
    /// Copy of suuTamDaHocClient taken at the last VeTu. Update redraws an open collection panel
    /// when the live list differs from it.
    /// </summary>
    string daHocDangVe;
    /// <summary>
    /// Selection-and-level key recorded at the last VeTu. It holds -1 only before the first draw.
    /// </summary>
    int dangBatVe = -1;
    GameObject bangSoLuong;

    // Tự khởi tạo sau khi nạp cảnh đầu — đổi cảnh cũng không mất.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void KhoiDong()
    {
        // Stays off in batch mode and never creates a second instance.
        if (Application.isBatchMode || _ban != null) return;
        var go = new GameObject("[ThuCuoiUI]");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _ban = go.AddComponent<ThuCuoiUI>();
    }

    void Update()
    {
        // Unity's overloaded == treats destroyed objects as null, so this catches a destroyed
        // anchor or button. All references are cleared so DungHaiNut rebuilds next frame. bangTu
        // hangs under this persistent object, so it is destroyed explicitly.
        if (nutThu != null && (nutThu.rt == null || nutChup == null)) { nutThu = nutBong = nutTu = null; nutChup = null; bang = null; chuBang = null; if (bangTu != null) UnityEngine.Object.Destroy(bangTu); bangTu = null; }
        var me = PlayerStats.Instance;
        // A null Value becomes "", so the emptiness checks treat unset and empty the same way.
        string idT = me != null ? me.thuCuoiId.Value ?? "" : "";
        string idB = me != null ? me.bongBayId.Value ?? "" : "";
        string danhSach = me != null ? me.suuTamDaHocClient ?? "" : "";
        // With nothing to show, hide whatever exists and return early, so buttons are only built
        // once some id or learned entry appears.
        if (string.IsNullOrEmpty(idT) && string.IsNullOrEmpty(idB) && string.IsNullOrEmpty(danhSach))
        {
            if (nutThu != null) nutThu.rt.gameObject.SetActive(false);
            if (nutBong != null) nutBong.rt.gameObject.SetActive(false);
            if (nutTu != null) nutTu.rt.gameObject.SetActive(false);
            AnBang();
            return;
        }
        // Builds lazily. Until the anchor is found, the whole frame is skipped.
        if (nutThu == null && !DungHaiNut()) return;
        // Each visible button takes the next slot and hidden ones take none, so there are no gaps.
        // For example, with idT empty and idB set, nutBong lands in slot 1.
        int viTri = 1;   // ô 0 là nút ẩn giao diện
        CapNhat(nutThu, idT, me.dangCuoi.Value, ref viTri);
        CapNhat(nutBong, idB, me.dangCamBong.Value, ref viTri);
        // The icon comes from the first comma-separated learned code. dangDung is passed as false,
        // so this button always keeps its idle look.
        CapNhat(nutTu, string.IsNullOrEmpty(danhSach) ? "" : SuuTamBang.FileItem(PlayerStats.MaTrongMuc(danhSach.Split(',')[0])), false, ref viTri);
        if (bangTu != null && bangTu.activeSelf && danhSach != daHocDangVe) VeTu();
        // Fires only after a release has scheduled a hide; HienBang and AnBang both reset the
        // timer to 0.
        if (bang != null && bang.gameObject.activeSelf && hanAnBang > 0 && Time.unscaledTime > hanAnBang) AnBang();
    }

    /// <summary>
    /// Caches idDangHien and trangThai so the icon lookup and the label/background refresh run only
    /// when the id or the in-use state actually changes.
    /// </summary>
    void CapNhat(Nut n, string id, bool dangDung, ref int viTri)
    {
        bool co = !string.IsNullOrEmpty(id);
        if (n.rt.gameObject.activeSelf != co) n.rt.gameObject.SetActive(co);
        // Clearing the cached id forces the icon to reload when the same id reappears later.
        if (!co) { n.idDangHien = ""; return; }
        // Copied anchors put buttons in the anchor's coordinate space. With an anchor width of
        // 100, slot 1 sits 110 units left of the anchor and slot 2 sits 220 units left.
        n.rt.anchoredPosition = nutChup.anchoredPosition - new Vector2((nutChup.sizeDelta.x + KHOANG_CACH) * viTri, 0f);
        viTri++;
        if (id != n.idDangHien)
        {
            n.idDangHien = id;
            var item = ItemData.FindItem(id);
            n.anh.sprite = item != null ? item.icon : null;
            n.anh.enabled = n.anh.sprite != null;
        }
        // trangThai starts at -1, so the first call always writes the label and background.
        int tt = dangDung ? 1 : 0;
        if (tt != n.trangThai)
        {
            n.trangThai = tt;
            n.chu.text = n.laTu ? L.T("Sưu Tầm") : n.laBong ? (dangDung ? L.T("Cất") : L.T("Cầm")) : (dangDung ? L.T("Xuống") : L.T("Cưỡi"));
            GiaoDienChung.DatNut(n.nen, dangDung);
        }
    }

    bool DungHaiNut()
    {
        if (nutChup == null)
        {
            if (Time.unscaledTime < hanTimNut) return false;
            hanTimNut = Time.unscaledTime + 1f;
            var go = GameObject.Find(TEN_NUT_CHUP);
            // The assignment inside the test also fails when the found object has no
            // RectTransform.
            if (go == null || (nutChup = go.GetComponent<RectTransform>()) == null) return false;
        }
        nutThu = DungNut("Btn_ThuCuoi", false);
        nutBong = DungNut("Btn_BongBay", true);
        nutTu = DungNut("Btn_SuuTam", false);
        // DungNut only takes laBong, so the collection flag is set afterwards.
        nutTu.laTu = true;
        return true;
    }

    /// <summary>
    /// Per-button state. trangThai is -1 before the first draw, 0 when idle and 1 when in use.
    /// </summary>
    class Nut
    {
        public bool laBong, laTu;
        public RectTransform rt;
        public Image nen, anh;
        public TextMeshProUGUI chu;
        public string idDangHien;
        public int trangThai = -1;
    }

    Nut DungNut(string ten, bool laBong)
    {
        var n = new Nut { laBong = laBong };
        var go = new GameObject(ten, typeof(RectTransform), typeof(Image), typeof(Button));
        n.rt = (RectTransform)go.transform;
        // Cùng hàng với nút ẩn giao diện — cùng điểm neo màn hình, nằm trước nó trong Hierarchy.
        n.rt.SetParent(nutChup.parent, false);
        // Each new button takes the anchor's current index and pushes the anchor one step later.
        // The final order is nutThu, nutBong, nutTu, then the anchor.
        n.rt.SetSiblingIndex(nutChup.GetSiblingIndex());
        n.rt.anchorMin = nutChup.anchorMin;
        n.rt.anchorMax = nutChup.anchorMax;
        n.rt.pivot = nutChup.pivot;
        n.rt.sizeDelta = nutChup.sizeDelta;
        n.nen = go.GetComponent<Image>();
        var packG = GiaoDienChung.Lay();
        // Without a loaded pack or nutKem, a flat dark colour is used instead of DatNut.
        if (packG != null && packG.nutKem != null) GiaoDienChung.DatNut(n.nen, false);
        else n.nen.color = new Color(0.15f, 0.16f, 0.2f, 0.85f);
        var s = n.rt.sizeDelta;
        // Icon and label sizes are fractions of the anchor size: the icon is 62% and raised
        // slightly, and the label fills a band near the bottom.
        n.anh = GiaoDienChung.Anh(n.rt, "Anh", new Vector2(0f, s.y * 0.08f), s * 0.62f, null, Color.white, false);
        n.anh.preserveAspect = true;
        n.chu = GiaoDienChung.Chu(n.rt, "Chu", "", new Vector2(0f, -s.y * 0.34f),
            new Vector2(s.x * 0.9f, s.y * 0.26f), s.y * 0.2f, GiaoDienChung.NAU, TextAlignmentOptions.Center, false);
        n.chu.enableAutoSizing = true; n.chu.fontSizeMin = 10f; n.chu.fontSizeMax = s.y * 0.2f;
        // Chạm = cưỡi/cầm; giữ = xem chỉ số, nhả ra thì hẹn tắt bảng.
        var bam = go.AddComponent<NutGiu>();
        bam.khiCham = () => Bam(n);
        bam.khiGiu = () => HienBang(n);
        bam.khiTha = () => { if (bang != null && bang.gameObject.activeSelf) hanAnBang = Time.unscaledTime + 3f; };   // nhả ra = 3 giây sau tắt bảng
        // Button.onClick is never used; taps arrive through NutGiu, and the built-in tint
        // transition is turned off.
        go.GetComponent<Button>().transition = Selectable.Transition.None;
        // Starts hidden; CapNhat activates it once there is an id to show.
        go.SetActive(false);
        return n;
    }

    void Bam(Nut n)
    {
        PlayerStats me = PlayerStats.Instance;
        if (me == null) return;
        // The collection button opens its panel even when the stats panel is showing.
        if (n.laTu) { MoTu(); return; }
        if (bang != null && bang.gameObject.activeSelf) { AnBang(); return; }   // đang xem chỉ số thì chạm = tắt
        // Sends the negation of the current value. The label changes only when CapNhat later sees
        // the new dangCamBong or dangCuoi.
        if (n.laBong) me.CmdCamBong(!me.dangCamBong.Value);
        else me.CmdCuoiThu(!me.dangCuoi.Value);
        GameAudioManager.Play("equip", 0.8f, 1f);
    }

    void HienBang(Nut n)
    {
        PlayerStats me = PlayerStats.Instance;
        if (me == null || n == null) return;
        if (n.laTu) { MoTu(); return; }
        // Built once under the buttons' parent and reused by every later hold.
        if (bang == null)
        {
            var kich = new Vector2(430f, 330f);
            bang = GiaoDienChung.Hop(n.rt.parent, "Bang_ThuCuoi", Vector2.zero, kich);
            bang.anchorMin = nutChup.anchorMin; bang.anchorMax = nutChup.anchorMax;
            bang.pivot = new Vector2(1f, 0f);   // neo ở góc phải-dưới của bảng
            var kh = GiaoDienChung.Khung(bang, "Khung", Vector2.zero, kich);
            chuBang = GiaoDienChung.Chu(kh, "Chu", "", Vector2.zero, kich - new Vector2(40f, 30f),
                24f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
            chuBang.enableAutoSizing = true; chuBang.fontSizeMin = 14f; chuBang.fontSizeMax = 24f;
        }
        // Adding size × (1 − pivot) moves from the button's pivot to its top-right corner. With
        // the panel pivot at (1,0), the panel sits above the button, right edges aligned. For a
        // 100×100 button with a centred pivot, the offset is (50, 60).
        bang.anchoredPosition = n.rt.anchoredPosition + new Vector2(n.rt.sizeDelta.x * (1f - n.rt.pivot.x), n.rt.sizeDelta.y * (1f - n.rt.pivot.y) + KHOANG_CACH);
        var item = ItemData.FindItem(n.laBong ? me.bongBayId.Value : me.thuCuoiId.Value);
        InventoryItemData con = n.laBong ? me.bongBayConClient : me.thuCuoiConClient;
        string ten = item != null ? L.T(item.itemName) : "";
        chuBang.text = "<color=#FFD24A><b>" + ten + "</b></color>" + ThuCuoiChiSo.MoTa(con, item);
        bang.gameObject.SetActive(true);
        bang.SetAsLastSibling();   // vẽ sau cùng — không bị che bởi bảng khác ở panel chung
        // Cancels any hide left over from an earlier release.
        hanAnBang = 0f;
    }

    void AnBang()
    {
        if (bang != null && bang.gameObject.activeSelf) bang.gameObject.SetActive(false);
        hanAnBang = 0f;
    }

    // ===== Tủ sưu tầm — trang mở rộng, CHỈ sưu tầm mới đụng tới, không đụng giao diện gốc =====

    void MoTu()
    {
        // Always rebuilds from scratch. The close callback destroys the panel and clears bangTu,
        // which stops VeTu and Update2Tu.
        AnBang();
        if (bangTu != null) UnityEngine.Object.Destroy(bangTu);
        GiaoDienChung.DungBang(transform, "BangSuuTam", L.T("Tủ Sưu Tầm"), new Vector2(1240f, 980f), 950, () =>
        {
            if (bangTu != null) UnityEngine.Object.Destroy(bangTu);
            bangTu = null;
        }, out bangTu);
        VeTu();
    }

    void Update2Tu()
    {
        PlayerStats me = PlayerStats.Instance;
        if (bangTu == null || me == null) return;
        // Key = level × 1000000 + dauChanId × 10000 + khungChatId × 100 + tenHieuUngId. With level
        // 2 and ids 3, 1, 4, the key is 2030104. Each id stays separable only while it is below
        // 100.
        if (me.dauChanId.Value * 10000 + me.khungChatId.Value * 100 + me.tenHieuUngId.Value + me.suuTamCap.Value * 1000000 != dangBatVe) VeTu();   // đổi đồ đang bật hoặc cấp
    }

    /// <summary>
    /// Runs after every Update, so a key change is noticed in the same frame it appears.
    /// </summary>
    void LateUpdate() { Update2Tu(); }

    void VeTu()
    {
        PlayerStats me = PlayerStats.Instance;
        if (bangTu == null || me == null) return;
        var bang = bangTu.transform.Find("Bang");
        if (bang == null) return;
        // DestroyImmediate removes the old node at once. A deferred Destroy would leave two
        // "NoiDung" children, and a later Find could pick the stale one.
        var cu = bang.Find("NoiDung"); if (cu != null) UnityEngine.Object.DestroyImmediate(cu.gameObject);
        var nd = GiaoDienChung.Hop(bang, "NoiDung", new Vector2(0f, -40f), new Vector2(1180f, 820f));
        daHocDangVe = me.suuTamDaHocClient ?? "";
        dangBatVe = me.dauChanId.Value * 10000 + me.khungChatId.Value * 100 + me.tenHieuUngId.Value + me.suuTamCap.Value * 1000000;
        ItemData.LoaiSuuTam[] loai = { ItemData.LoaiSuuTam.DauChan, ItemData.LoaiSuuTam.KhungChat, ItemData.LoaiSuuTam.Ten };
        string[] tenDong = { "Dấu chân", "Khung chat", "Hiệu ứng tên" };
        int[] dangBat = { me.dauChanId.Value, me.khungChatId.Value, me.tenHieuUngId.Value };
        for (int dong = 0; dong < 3; dong++)
        {
            // Rows sit at y 250, 10 and -230, with each title 85 units above its cells.
            float y = 250f - dong * 240f;
            GiaoDienChung.Chu(nd, "TieuDe" + dong, L.T(tenDong[dong]), new Vector2(-470f, y + 85f),
                new Vector2(220f, 40f), 28f, GiaoDienChung.NAU_NEN, TextAlignmentOptions.Left, true);
            string[] ma = SuuTamBang.Ma(loai[dong]);
            int nBien = ma.Length;
            int tong = nBien + 1;   // ô Tắt + các biến thể
            float o = 100f;
            // Cell spacing shrinks to fit 1130 units. For example, 11 variants give tong 12, a
            // step of 1130/12 ≈ 94.2 and a first cell at about -518. Small sets keep a step of 106
            // and stay centred.
            float buoc = Mathf.Min(106f, 1130f / tong);
            float baiDau = -(tong - 1) * buoc / 2f;
            for (int i = 0; i <= nBien; i++)
            {
                // The last loop index becomes soHieu 0 and is drawn rightmost; indexes 0..nBien-1
                // become variants 1..nBien.
                int soHieu = i == nBien ? 0 : i + 1;
                // The off cell counts as owned, so it is always labelled and clickable.
                bool daDo = soHieu == 0 || PlayerStats.DaHocSuuTam(daHocDangVe, loai[dong], soHieu);
                bool dangBatO = dangBat[dong] == soHieu;
                var o1 = GiaoDienChung.Anh(nd, $"O{dong}_{i}",
                    new Vector2(baiDau + i * buoc, y), new Vector2(o, 120f), null, Color.white, true);
                GiaoDienChung.DatNut(o1, dangBatO);
                o1.raycastTarget = true;   // bắt click
                if (soHieu > 0)
                {
                    var item = ItemData.FindItem(SuuTamBang.FileItem(PlayerStats.MaSuuTam(loai[dong], soHieu)));
                    var icon = GiaoDienChung.Anh(o1.transform, "Icon", new Vector2(0f, 14f),
                        new Vector2(66f, 66f), item != null ? item.icon : null,
                        daDo ? Color.white : new Color(0f, 0f, 0f, 0.55f), false);
                    icon.preserveAspect = true;
                }
                var ten = GiaoDienChung.Chu(o1.transform, "Ten", soHieu == 0 ? L.T("Tắt") : (daDo ? L.T(SuuTamBang.Ten(loai[dong], soHieu)) : "?"),
                    new Vector2(0f, soHieu == 0 ? 0f : -37f), new Vector2(o - 14f, soHieu == 0 ? 34f : 26f),   // Tắt (Empty) nằm giữa ô
                    16f, GiaoDienChung.NAU, TextAlignmentOptions.Center, false);
                ten.enableAutoSizing = true; ten.fontSizeMin = 9f; ten.fontSizeMax = soHieu == 0 ? 24f : 16f;
                if (soHieu > 0) ten.textWrappingMode = TextWrappingModes.NoWrap;   // Tắt (Empty) xuống dòng tùy ý
                // Only owned cells get a level bar and a Button. Unowned cells show a dimmed icon
                // and "?".
                if (daDo)
                {
                    if (soHieu > 0) VeCap(nd, o1.rectTransform.anchoredPosition, loai[dong], soHieu);
                    // Per-cell copies captured by the click lambda.
                    var l = (int)loai[dong]; var sh = soHieu;
                    o1.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                    {
                        var st = PlayerStats.Instance;
                        if (st != null) st.CmdBatSuuTam(l, sh);
                        GameAudioManager.Play("equip", 0.8f, 1f);
                    });
                }
            }
            int coT = 0;
            foreach (var m in (me.suuTamDaHocClient ?? "").Split(','))
                if (m.Length > 1 && m[0] == PlayerStats.MaSuuTam(loai[dong], 1)[0]) coT++;
            GiaoDienChung.Chu(nd, "Dem" + dong, L.F("Đã có {0}/{1}", coT, nBien),
                new Vector2(470f, y + 85f), new Vector2(220f, 40f), 22f, GiaoDienChung.NAU_NEN, TextAlignmentOptions.Right, false);
        }
        VeSieuCap(nd, me);   // mọi hiệu ứng đạt cấp tối đa mới mở Siêu Cấp, có nút bật/tắt
    }

    /// <summary>Siêu Cấp: mọi hiệu ứng đạt cấp tối đa mới mở; khi đã mở thì có nút BẬT/TẮT.</summary>
    void VeSieuCap(RectTransform nd, PlayerStats st)
    {
        // Returns how many effects are at max level and, through tong, how many exist.
        int daDo = PlayerStats.DemToiDaSuuTam(daHocDangVe, out int tong);
        // tong > 0 keeps an empty collection from counting as complete.
        bool coSieuCap = tong > 0 && daDo >= tong;
        Color duong = new Color32(200, 130, 20, 255);
        string chu = coSieuCap
            ? L.F("★ SIÊU CẤP đã mở — đứng yên {0} giây: một bé cute xé không gian lao tới, đồ bung thành cầu lửa rồi hút về mặc lại!", Mathf.RoundToInt(ThuCuoiConfig.Lay().giayDungYenSieuCap))
            : L.F("★ Siêu Cấp: {0}/{1} hiệu ứng đạt cấp tối đa — đủ hết sẽ mở màn diễn đặc biệt khi đứng yên.", daDo, tong);
        var nut = GiaoDienChung.NutVang(nd, "NutVaoMap", L.T("Vào map"), new Vector2(-480f, -372f), new Vector2(200f, 60f), 22f, out _);
        nut.onClick.AddListener(() => { VaoMapUI.Mo(); GameAudioManager.Play("ui_click", 1f, 1f); });
        // When unlocked, the text is narrower and centred to leave room for the toggle at x 470.
        var thong = GiaoDienChung.Chu(nd, "SieuCap", chu,
            new Vector2(coSieuCap ? 0f : 110f, -372f), new Vector2(coSieuCap ? 700f : 920f, 60f),
            20f, coSieuCap ? duong : GiaoDienChung.NAU_NEN, TextAlignmentOptions.Left, true);
        thong.enableAutoSizing = true; thong.fontSizeMin = 12f; thong.fontSizeMax = 22f;
        thong.raycastTarget = false;
        if (!coSieuCap) return;
        // The toggle shows CoSieuCap as it was at draw time. A click sends its negation.
        bool sanDau = st.CoSieuCap;
        var nutTC = GiaoDienChung.Anh(nd, "NutSieuCap", new Vector2(470f, -372f),
            new Vector2(180f, 60f), null, Color.white, true);
        GiaoDienChung.DatNut(nutTC, sanDau);
        nutTC.raycastTarget = true;   // bật để nút này bấm được
        var nhanTC = GiaoDienChung.Chu(nutTC.transform, "Chu", sanDau ? L.T("Đang bật") : L.T("Đang tắt"),
            Vector2.zero, new Vector2(170f, 50f), 22f, GiaoDienChung.NAU,
            TextAlignmentOptions.Center, false);
        nhanTC.raycastTarget = false;
        nutTC.gameObject.AddComponent<Button>().onClick.AddListener(() =>
        {
            var s = PlayerStats.Instance;
            if (s != null) s.CmdBatSieuCap(!s.CoSieuCap);
            GameAudioManager.Play("equip", 0.8f, 1f);
        });
    }


    /// <summary>Dải cấp + tiến độ (đến cấp kế tiếp)</summary>
    void VeCap(RectTransform nd, Vector2 o, ItemData.LoaiSuuTam loai, int soHieu)
    {
        ThuCuoiConfig cfg = ThuCuoiConfig.Lay();
        int da = PlayerStats.SoDaDungSuuTam(daHocDangVe, loai, soHieu);
        int cap = cfg.CapSuuTam(da);
        int trần = cfg.MocKeSuuTam(da);
        // moc is the threshold of the current level taken from mocCapSuuTam[cap-1], or 0 when cap
        // is below 1 or past the array.
        int moc = cap >= 1 && cap - 1 < cfg.mocCapSuuTam.Length ? cfg.mocCapSuuTam[cap - 1] : 0;
        // Fraction of the way from the current threshold to the next. With moc 10, trần 30 and da
        // 16, it is 6/20 = 0.3. When trần is not above 0, the level is maxed and the bar is full.
        // Max(1, …) avoids dividing by zero.
        float phanDa = trần > 0 ? Mathf.Clamp01((float)(da - moc) / Mathf.Max(1, trần - moc)) : 1f;
        Color mauVang = new Color32(255, 210, 74, 255);
        GiaoDienChung.Chu(nd, $"Cap{loai}{soHieu}", L.F("Cấp {0}", cap), o + new Vector2(0f, -74f),
            new Vector2(100f, 24f), 18f, trần > 0 ? GiaoDienChung.NAU_NEN : new Color32(200, 130, 20, 255), TextAlignmentOptions.Center, true).raycastTarget = false;
        var rnen = GiaoDienChung.Anh(nd, $"Thanh{loai}{soHieu}", o + new Vector2(0f, -94f), new Vector2(92f, 12f), null, new Color(0.25f, 0.16f, 0.08f, 0.85f), false);
        rnen.raycastTarget = false;
        var ray = GiaoDienChung.Anh(rnen.rectTransform, "Day", Vector2.zero, Vector2.zero, null, trần > 0 ? new Color32(120, 210, 90, 255) : mauVang, false);
        ray.raycastTarget = false;
        var ry = ray.rectTransform;
        // Fill width follows anchorMax.x = phanDa, inset by 2 units. At 0 the right inset is
        // dropped so the offsets do not cross.
        ry.anchorMin = new Vector2(0f, 0f); ry.anchorMax = new Vector2(phanDa, 1f);
        ry.offsetMin = new Vector2(2f, 2f); ry.offsetMax = new Vector2(phanDa > 0f ? -2f : 0f, -2f);
        GiaoDienChung.Chu(nd, $"So{loai}{soHieu}", trần > 0 ? $"{da}/{trần}" : L.T("Tối đa"),
            o + new Vector2(0f, -114f), new Vector2(100f, 22f), 16f, GiaoDienChung.NAU_NEN, TextAlignmentOptions.Center, false).raycastTarget = false;
    }

    // ===== Hộp hỏi số lượng (dùng chung khi cho thú ăn kẹo; tự dựng UI) =====

    /// <summary>Hỏi cho ăn bao nhiêu: 1/10/50/Tất cả (nút nào vượt số đang có thì ẩn bớt).</summary>
    public static void HoiSoLuong(string tenMon, Sprite icon, int toiDa, Action<int> gui, string tieuDe = null, string cauHoi = null)
    {
        if (_ban == null || gui == null) return;
        // A toiDa of 1 or less, including 0 or negative, sends 1 at once without showing a dialog.
        if (toiDa <= 1) { gui(1); return; }
        _ban.DungBangSoLuong(tenMon, icon, toiDa, gui, tieuDe, cauHoi);
    }

    void DungBangSoLuong(string tenMon, Sprite icon, int toiDa, Action<int> gui, string tieuDe, string cauHoi)
    {
        // Only one dialog exists at a time; a new request replaces the old one.
        if (bangSoLuong != null) UnityEngine.Object.Destroy(bangSoLuong);
        var ph = GiaoDienChung.DungBang(transform, "BangAnKeo", tieuDe ?? L.T("Cho thú ăn"), new Vector2(760f, 520f), 950, () =>
        {
            if (bangSoLuong != null) UnityEngine.Object.Destroy(bangSoLuong);
        }, out bangSoLuong);
        if (icon != null)
        {
            var anh = GiaoDienChung.Anh(ph, "Icon", new Vector2(0f, 95f), new Vector2(110f, 110f), icon, Color.white, false);
            anh.preserveAspect = true;
        }
        GiaoDienChung.Chu(ph, "Hoi", cauHoi ?? L.F("Cho ăn bao nhiêu {0}? (đang có {1})", L.T(tenMon), toiDa),
            new Vector2(0f, 5f), new Vector2(660f, 60f), 28f, GiaoDienChung.NAU_NEN, TextAlignmentOptions.Center, false);
        int[] mauNut = { 1, 10, 50, toiDa };
        float x = -255f;
        for (int i = 0; i < mauNut.Length; i++)
        {
            // With toiDa 30, buttons 1 and 10 show, 50 is skipped, and "all" sends 30. Only shown
            // buttons advance x by 170, so skipped ones leave no gap.
            int n = Mathf.Min(mauNut[i], toiDa);
            if (i == 3 || mauNut[i] < toiDa)   // "Tất cả" luôn hiện; nút số chỉ hiện khi nhỏ hơn tổng
            {
                var chu = i == 3 ? L.T("Tất cả") : n.ToString();
                var b = GiaoDienChung.NutVang(ph, "Nut" + i, chu, new Vector2(x, -110f), new Vector2(160f, 80f), 30f, out _);
                b.onClick.AddListener(() =>
                {
                    // Sends the amount captured for this button, then closes the dialog.
                    gui(n);
                    if (bangSoLuong != null) UnityEngine.Object.Destroy(bangSoLuong);
                });
                x += 170f;
            }
        }
    }

    /// <summary>Nhấn rồi nhả = chạm; giữ đủ lâu (giayGiuXemChiSo) = xem chỉ số, nhả ra = báo thả.</summary>
    class NutGiu : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler,
                                  UnityEngine.EventSystems.IPointerExitHandler
    {
        public Action khiCham, khiGiu, khiTha;
        bool dangDe, daGiu;
        float tDe;
        /// <summary>
        /// Every press resets the hold state and restarts the timer.
        /// </summary>
        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e) { dangDe = true; daGiu = false; tDe = Time.unscaledTime; }
        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData e)
        {
            // Ignores a release after OnPointerExit has already ended a hold.
            if (!dangDe) return;
            dangDe = false;
            if (daGiu) khiTha?.Invoke(); else khiCham?.Invoke();
        }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)   // rê chuột ra khỏi nút khi đang giữ = như nhả
        {
            // Leaving before the hold fires keeps dangDe set, so a later OnPointerUp still reports
            // a tap.
            if (!dangDe || !daGiu) return;
            dangDe = false;
            khiTha?.Invoke();
        }
        void Update()
        {
            // Reads the threshold from config every frame. daGiu makes khiGiu fire at most once
            // per press.
            if (dangDe && !daGiu && Time.unscaledTime - tDe >= ThuCuoiConfig.Lay().giayGiuXemChiSo)
            {
                daGiu = true;
                khiGiu?.Invoke();
            }
        }
    }
}
