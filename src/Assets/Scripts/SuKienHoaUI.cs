/*
 * Builds and runs the flower-event screens: a two-tab player panel (wrapping bouquets and a guide)
 * and a separate admin panel. Every public static entry point goes through Lay, which lazily
 * creates one persistent component instance. All screen state lives on that instance. DungBang
 * builds the frame and tab buttons once. VeNoiDung then destroys and rebuilds the content box
 * whenever the tab, a pack counter or the client data changes. Player and admin actions are sent
 * through PlayerStats command calls. Update refreshes only the header line, once a second.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sự kiện Hoa — bảng <see cref="Mo"/> có hai thẻ: Gói bó hoa / Hướng dẫn.
///  • Admin (8/3 · 20/10): Bật sự kiện, Gia hạn, Xem trạng thái, Kết thúc.
/// </summary>
public class SuKienHoaUI : MonoBehaviour
{
    /// <summary>
    /// Passed to GiaoDienChung.DungBang when the main panel is built; the admin panel passes 980 in
    /// the same argument.
    /// </summary>
    private const int THU_TU = 960;
    /// <summary>
    /// Colour for any "have/need" line where the player falls short; lines with enough use a fixed
    /// green.
    /// </summary>
    private static readonly Color32 MAU_THIEU = new Color32(216, 69, 85, 255);
    /// <summary>
    /// Single instance shared by all static entry points; only Lay assigns it.
    /// </summary>
    private static SuKienHoaUI inst;

    /// <summary>
    /// Root object of the main panel, filled by the out parameter of DungBang; null means the panel
    /// is closed, and most redraw paths check it.
    /// </summary>
    private GameObject bang;
    private RectTransform khung;
    private RectTransform noiDung;
    private TextMeshProUGUI dongTren;
    private readonly List<Image> nutThe = new List<Image>();
    /// <summary>
    /// Selected tab: 0 draws the bouquet tab, any other value draws the guide.
    /// </summary>
    private int the;
    /// <summary>
    /// Index 0 is the pink bouquet and 1 the gold one. The instance persists, so the chosen counts
    /// survive closing and reopening the panel.
    /// </summary>
    private readonly int[] soGoi = { 1, 1 };      // số gói đang chọn cho mỗi bó

    /// <summary>
    /// Returns the existing instance or creates it on a new GameObject. The data-change
    /// subscription is made only on this first creation, because later calls return early. The
    /// handler redraws only while the main panel is open.
    /// </summary>
    private static SuKienHoaUI Lay()
    {
        if (inst != null) return inst;
        var go = new GameObject("[SuKienHoaUI]");
        // Keeps the instance, and so its panels and state, across scene loads.
        DontDestroyOnLoad(go);
        inst = go.AddComponent<SuKienHoaUI>();
        SuKienHoaClient.DoiDuLieu += () => { if (inst != null && inst.bang != null) inst.VeNoiDung(); };
        return inst;
    }

    /// <summary>Hủy bảng đang mở (nếu có).</summary>
    public static void DongNeuMo()
    {
        if (inst != null && inst.bang != null)
        {
            // Unity's Destroy is deferred, so the field is cleared by hand; later checks then
            // treat the panel as closed within the same frame.
            Destroy(inst.bang);
            inst.bang = null;
        }
    }

    /// <summary>Vẽ lại nội dung nếu bảng đang mở.</summary>
    public static void VeLai()
    {
        if (inst != null && inst.bang != null) inst.VeNoiDung();
    }

    /// <summary>Mở bảng sự kiện khi sự kiện đang diễn ra.</summary>
    public static void Mo()
    {
        // Refuses to open outside the running event and shows a warning instead.
        if (!SuKienHoaClient.DangChay)
        {
            GameNotice.Show(L.T("Sự kiện Hoa chưa diễn ra."), GameNotice.Kind.Warn);
            return;
        }
        Lay().DungBang();
    }

    // dòng trên tự cập nhật mỗi giây
    private float henDem;

    // ============ bảng chính ============

    private void DungBang()
    {
        // Opening again replaces any existing panel; the close callback destroys the root and
        // clears bang.
        if (bang != null) Destroy(bang);
        khung = GiaoDienChung.DungBang(transform, "BangCoBanHoa",
            L.T("Cô Bán Hoa · ") + L.T(SuKienHoaConfig.TenDip(SuKienHoaClient.Dip)),
            new Vector2(1260, 820), THU_TU, () => { if (bang != null) Destroy(bang); bang = null; }, out bang);

        // The old tab Images belong to a destroyed panel, so the list is rebuilt from scratch.
        nutThe.Clear();
        var ten = new[] { "Gói bó hoa", "Hướng dẫn" };
        for (int i = 0; i < ten.Length; i++)
        {
            // Copies the loop index so that each click lambda keeps its own tab number.
            int ii = i;
            var nut = GiaoDienChung.NutVang(khung, "The" + i, L.T(ten[i]),
                new Vector2(-150f + i * 300f, 300f), new Vector2(280f, 62f), 26f, out _);
            nut.onClick.AddListener(() =>
            {
                the = ii;
                VeNoiDung();
                GameAudioManager.Play("ui_click", 1f, 1f);
            });
            // Keeps the tab Images so that VeNoiDung can highlight the selected tab.
            nutThe.Add(nut.GetComponent<Image>());
        }

        dongTren = GiaoDienChung.Chu(khung, "DongTren", "", new Vector2(0, 238f),
            new Vector2(1160f, 40f), 24f, GiaoDienChung.C_CHU, TextAlignmentOptions.Center);
        VeNoiDung();
        GameAudioManager.Play("ui_open", 1f, 1f);
    }

    /// <summary>
    /// Uses unscaled time, so the header still ticks while the game's timeScale is 0. A refresh at
    /// 10.2 s schedules the next one at 11.2 s.
    /// </summary>
    private void Update()
    {
        if (bang == null || Time.unscaledTime < henDem) return;
        henDem = Time.unscaledTime + 1f;
        if (dongTren != null) dongTren.text = DongTren();
    }

    /// <summary>
    /// Header text: the occasion name, the client's remaining-time string, and the village-wide
    /// bouquet total formatted with thousand separators.
    /// </summary>
    private static string DongTren()
    {
        return L.F("{0} · {1} · Cả làng đã tặng <b>{2:N0}</b> bó hoa",
            L.T(SuKienHoaConfig.TenDip(SuKienHoaClient.Dip)),
            SuKienHoaClient.ChuConLai(), SuKienHoaClient.TongBo);
    }

    /// <summary>
    /// Returns early until DungBang has built the frame. It then highlights the tab, refreshes the
    /// header, and throws away the old content box, so each tab draws into an empty box.
    /// </summary>
    private void VeNoiDung()
    {
        if (khung == null) return;
        for (int i = 0; i < nutThe.Count; i++)
            if (nutThe[i] != null) GiaoDienChung.DatNut(nutThe[i], i == the);
        if (dongTren != null) dongTren.text = DongTren();
        if (noiDung != null) Destroy(noiDung.gameObject);

        noiDung = GiaoDienChung.Hop(khung, "NoiDung", new Vector2(0, -70), new Vector2(1180f, 580f));
        if (the == 0) VeGoi();
        else VeHuongDan();
    }

    // ============ THẺ 1 — Gói Bó Hoa (hai bó) ============

    private static List<KeyValuePair<ItemData, int>> HoaDangCo()
    {
        var gom = new Dictionary<ItemData, int>();
        string j = PlayerStats.Instance != null ? PlayerStats.Instance.serverInventoryJson : null;
        InventorySaveData d = null;
        try { if (!string.IsNullOrEmpty(j)) d = JsonUtility.FromJson<InventorySaveData>(j); } catch { }
        if (d != null && d.items != null)
        {
            foreach (var r in d.items)
            {
                if (r == null) continue;
                var item = ItemData.FindItem(r.itemName);
                if (item == null || !SuKienHoaConfig.LaHoa(item.name)) continue;
                // Stacks of the same flower are summed, so rows of 3 and 5 roses become one entry
                // of 8.
                gom[item] = (gom.TryGetValue(item, out int c) ? c : 0) + r.amount;
            }
        }
        // Sorts ascending by sell price, with ties broken by ordinal item name. SeDung relies on
        // this order to consume the cheapest flowers first.
        var ds = new List<KeyValuePair<ItemData, int>>(gom);
        ds.Sort((a, b) => a.Key.sellPrice != b.Key.sellPrice
            ? a.Key.sellPrice.CompareTo(b.Key.sellPrice)
            : string.CompareOrdinal(a.Key.itemName, b.Key.itemName));
        return ds;
    }

    /// <summary>Liệt kê hoa sẽ dùng — hoa rẻ nhất trước.</summary>
    private static string SeDung(List<KeyValuePair<ItemData, int>> hoa, int can)
    {
        // Takes flowers greedily in list order until the need is met. For example, needing 10 with
        // [rose 4, lily 3] gives "4 rose, 3 lily" followed by a shortfall of 3. No flowers at all
        // gives the placeholder text.
        var dong = new List<string>();
        foreach (var kv in hoa)
        {
            if (can <= 0) break;
            int r = Mathf.Min(can, kv.Value);
            dong.Add(string.Format("{0} {1}", r, L.T(kv.Key.itemName)));
            can -= r;
        }
        if (dong.Count == 0) return L.T("(chưa có hoa)");
        return string.Join(", ", dong) + (can > 0 ? L.F(" (thiếu {0} bông)", can) : "");
    }

    /// <summary>
    /// Draws two columns: g = 0 is the pink bouquet on the left, and g = 1 is the gold bouquet on
    /// the right. co is the total of all flowers held.
    /// </summary>
    private void VeGoi()
    {
        var cf = SuKienHoaConfig.Lay();
        var hoa = HoaDangCo();
        int co = 0;
        foreach (var kv in hoa) co += kv.Value;
        var ps = PlayerStats.Instance;

        for (int g = 0; g < 2; g++)
        {
            bool vang = g == 1;
            int ll = g;                          // tránh closure dính biến vòng lặp
            var o = GiaoDienChung.Khung(noiDung, "Bo" + g, new Vector2(vang ? 295f : -295f, 0f), new Vector2(560f, 570f));

            var item = ItemData.FindItem(vang ? "BOHOA_vang" : "BOHOA_hong");
            var anh = GiaoDienChung.Anh(o, "Icon", new Vector2(-170f, 205f), new Vector2(110f, 110f),
                item != null ? item.icon : null, Color.white);
            anh.preserveAspect = true;
            anh.raycastTarget = false;
            GiaoDienChung.Chu(o, "Ten", item != null ? L.T(item.itemName) : (vang ? "Bó Hoa Ruy Băng Vàng" : "Bó Hoa Ruy Băng Hồng"),
                new Vector2(60f, 228f), new Vector2(330f, 50f), 28f, GiaoDienChung.TD, TextAlignmentOptions.Left, true).enableAutoSizing = true;

            // Per-bouquet cost from config: a flower count, plus diamonds for gold or coins for
            // pink.
            int hoaMot = vang ? cf.hoaRuyBangVang : cf.hoaRuyBangHong;
            long tienMot = vang ? cf.kcRuyBangVang : cf.xuRuyBangHong;
            string gia = vang ? L.F("{0} bông hoa + {1} Kim Cương", hoaMot, tienMot)
                              : L.F("{0} bông hoa + {1:N0} xu", hoaMot, tienMot);
            GiaoDienChung.Chu(o, "Gia", gia, new Vector2(60f, 182f), new Vector2(330f, 40f), 20f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
            GiaoDienChung.Chu(o, "GhiChu", vang ? L.T("Quà xịn hơn, có cơ hội ra Xì Teen")
                                                : L.T("Hoa loại nào cũng được"),
                new Vector2(60f, 148f), new Vector2(330f, 34f), 17f, GiaoDienChung.C_PHU, TextAlignmentOptions.Left);

            // ── phần đếm + tối đa
            int soGoiMuon = Mathf.Max(1, soGoi[g]);
            long co2 = ps == null ? 0 : (vang ? ps.diamonds.Value : ps.coins.Value);
            // Affordable count is the smaller of flowers ÷ flowers-per-bouquet and currency ÷
            // price-per-bouquet. Max(1, …) avoids dividing by zero. With 25 flowers at 10 each and
            // 5000 coins at 1000 each, min(2, 5) = 2. The currency quotient is capped at
            // int.MaxValue before the int cast.
            int conThe = Mathf.Min(co / Mathf.Max(1, hoaMot), (int)Mathf.Min(int.MaxValue, co2 / Math.Max(1, tienMot)));
            // Also capped by the per-request limit toiDaMotLan, and floored at 0.
            conThe = Mathf.Clamp(conThe, 0, cf.toiDaMotLan);

            // Green when the held flowers cover the chosen count, otherwise MAU_THIEU.
            GiaoDienChung.Chu(o, "HoaCo", L.F("Hoa trong ba lô: {0}/{1} bông", co, hoaMot * soGoiMuon),
                new Vector2(0, 92f), new Vector2(500f, 34f), 22f,
                co >= hoaMot * soGoiMuon ? new Color32(120, 225, 120, 255) : MAU_THIEU, TextAlignmentOptions.Center);
            GiaoDienChung.Chu(o, "TienCo", vang ? L.F("Kim cương: {0}/{1}", co2, tienMot * soGoiMuon)
                                                : L.F("Xu: {0:N0}/{1:N0}", co2, tienMot * soGoiMuon),
                new Vector2(0, 56f), new Vector2(500f, 34f), 22f,
                co2 >= tienMot * soGoiMuon ? new Color32(120, 225, 120, 255) : MAU_THIEU, TextAlignmentOptions.Center);
            // Preview of exactly which flowers the chosen count would consume, cheapest first.
            var later = GiaoDienChung.Chu(o, "SeDung", L.T("Sẽ dùng: ") + SeDung(hoa, hoaMot * soGoiMuon),
                new Vector2(0, -2f), new Vector2(500f, 70f), 17f, GiaoDienChung.KEM, TextAlignmentOptions.Center);
            later.enableAutoSizing = true;
            later.fontSizeMin = 12f;
            later.fontSizeMax = 17f;

            // ── bộ đếm số gói
            float yDem = -105f;
            // Counter buttons keep the value between 1 and toiDaMotLan. Each click calls
            // VeNoiDung, which rebuilds this column, so the captured values are never stale.
            Nut(o, "Tru10", "−10", new Vector2(-225f, yDem), new Vector2(80f, 54f), () => { soGoi[ll] = Mathf.Max(1, soGoi[ll] - 10); VeNoiDung(); });
            Nut(o, "Tru1", "−1", new Vector2(-143f, yDem), new Vector2(70f, 54f), () => { soGoi[ll] = Mathf.Max(1, soGoi[ll] - 1); VeNoiDung(); });
            GiaoDienChung.Chu(o, "So", soGoiMuon.ToString(), new Vector2(-58f, yDem), new Vector2(90f, 54f), 32f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            Nut(o, "Cong1", "+1", new Vector2(27f, yDem), new Vector2(70f, 54f), () => { soGoi[ll] = Mathf.Min(cf.toiDaMotLan, soGoi[ll] + 1); VeNoiDung(); });
            Nut(o, "Cong10", "+10", new Vector2(109f, yDem), new Vector2(80f, 54f), () => { soGoi[ll] = Mathf.Min(cf.toiDaMotLan, soGoi[ll] + 10); VeNoiDung(); });
            // Snapshot of the affordable count at draw time. Tối đa sets the counter to it, but
            // never below 1, even when nothing is affordable.
            int tD = conThe;
            Nut(o, "ToiDa", L.T("Tối đa"), new Vector2(210f, yDem), new Vector2(100f, 54f), () => { soGoi[ll] = Mathf.Max(1, tD); VeNoiDung(); }, 19f);

            GiaoDienChung.Chu(o, "GoiDuoc", L.F("Gói được tối đa: {0}", conThe),
                new Vector2(0, -160f), new Vector2(500f, 34f), 20f,
                conThe >= soGoiMuon ? new Color32(120, 225, 120, 255) : MAU_THIEU, TextAlignmentOptions.Center);

            // Sends the column index and the counter read at click time, at least 1, to the server
            // command.
            Nut(o, "Goi", L.F("Gói {0} bó", soGoiMuon), new Vector2(0, -220f), new Vector2(300f, 62f),
                () => PlayerStats.Instance?.CmdHoaGoi(ll, Mathf.Max(1, soGoi[ll])), 24f);
        }
    }

    /// <summary>
    /// Shared gold-button helper: runs the optional action first, then plays the click sound.
    /// </summary>
    private static Button Nut(Transform cha, string ten, string chu, Vector2 tam, Vector2 co, Action bam, float coChu = 22f)
    {
        var nut = GiaoDienChung.NutVang(cha, ten, chu, tam, co, coChu, out _);
        nut.onClick.AddListener(() => { bam?.Invoke(); GameAudioManager.Play("ui_click", 1f, 1f); });
        return nut;
    }

    // ============ THẺ 2 — Hướng dẫn ============

    private void VeHuongDan()
    {
        var o = GiaoDienChung.Khung(noiDung, "HD", Vector2.zero, new Vector2(1170f, 570f));
        // The viewport is clipped by RectMask2D. Its fully transparent Image still takes raycasts,
        // so drags over empty space reach the ScrollRect.
        var vung = new GameObject("VungNhin", typeof(RectTransform), typeof(Image), typeof(RectMask2D)).GetComponent<RectTransform>();
        vung.SetParent(o, false);
        vung.anchorMin = Vector2.zero;
        vung.anchorMax = Vector2.one;
        vung.offsetMin = new Vector2(34f, 24f);
        vung.offsetMax = new Vector2(-38f, -24f);
        var mien = vung.GetComponent<Image>();
        mien.color = new Color(0, 0, 0, 0f);
        mien.raycastTarget = true;
        var chu = GiaoDienChung.Chu(vung, "Chu", ChuHuongDan(), Vector2.zero, new Vector2(100f, 100f),
            19f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        chu.lineSpacing = 6f;
        var rt = chu.rectTransform;
        // Anchors the text to the top edge and stretches it horizontally, so its height alone sets
        // the scroll extent.
        rt.anchorMin = new Vector2(0, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = Vector2.zero;
        // Height is the text's preferred height when laid out at width 1084, plus 16 units of
        // padding.
        float cao = chu.GetPreferredValues(chu.text, 1084f, 0).y + 16f;
        rt.sizeDelta = new Vector2(-8f, cao);
        var sz = o.gameObject.AddComponent<ScrollRect>();
        sz.horizontal = false;
        sz.viewport = vung;
        sz.content = rt;
        // Clamped stops the content at its ends instead of letting it overscroll.
        sz.movementType = ScrollRect.MovementType.Clamped;
        sz.scrollSensitivity = 40f;
    }

    /// <summary>
    /// Maps a reward-group code to its display label, appending the quantity for item groups. Any
    /// unknown code is shown as the raw code.
    /// </summary>
    private static string TenNhom(SuKienHoaConfig.NhomQua n)
    {
        switch (n.ma)
        {
            case "nong_san": return L.F("Nông sản ×{0}", n.soLuong);
            case "hat": return L.F("Hạt giống ×{0}", n.soLuong);
            case "hat_tot": return L.F("Hạt giống Tốt / Hảo Hạng ×{0}", n.soLuong);
            case "nhuom": return L.T("Thuốc nhuộm thú (8 màu)");
            case "day": return L.T("Cuộn dây màu (Cầu Vồng hiếm hơn)");
            case "keo": return L.T("Kẹo thú cưỡi");
            case "da": return L.T("Đá Thăng Sao");
            case "ve": return L.T("Vé Giảm Tội Ác / Vé Dịch Chuyển");
            case "xi_teen": return L.T("Xì Teen cấp 1 (Đỏ / Xanh Dương / Xanh Lá / Vàng)");
            case "bi_kip": return L.T("Bí Kíp — mở vĩnh viễn 1 trong 6 hành động");
            case "ve_vao_map": return L.T("Vé — mở 1 trong 11 hiệu ứng vào map");
            default: return n.ma;
        }
    }

    /// <summary>
    /// Builds the rich-text guide. Costs, reward odds, Bí Kíp names and entry effects all come from
    /// config, so the guide follows config changes.
    /// </summary>
    private static string ChuHuongDan()
    {
        // Heading style: bigger, yellow and bold, with its own line break.
        string Tieu(string x) { return "<size=23><color=#FFD24A><b>" + x + "</b></color></size>\n"; }
        SuKienHoaConfig cf = SuKienHoaConfig.Lay();
        var t = new StringBuilder();

        t.Append(Tieu(L.T("1. Gói bó hoa"))).Append(L.F("Mang hoa trong ba lô tới Cô Bán Hoa. Ruy Băng Hồng: {0} bông hoa + {1:N0} xu. Ruy Băng Vàng: {2} bông hoa + {3} Kim Cương. Hoa loại nào cũng được — cô dùng hoa rẻ nhất trước để giữ hoa quý cho bạn.", cf.hoaRuyBangHong, cf.xuRuyBangHong, cf.hoaRuyBangVang, cf.kcRuyBangVang)).Append("\n\n");

        t.Append(Tieu(L.T("2. Tặng hoa"))).Append(L.T("Bạn nam mở ba lô bấm chọn bó hoa, rồi chạm vào một bạn nữ đang đứng gần → Tặng quà. Không qua thư: cả hai nhận quà vào thẳng ba lô ngay, hai bên nói lời chúc và tim bay. Trong sự kiện, nút Tặng quà chỉ tặng được bó hoa. Ba lô ai đầy thì chưa tặng được (bó hoa vẫn còn).")).Append("\n\n");

        t.Append(Tieu(L.T("3. Quà mỗi người nhận")));
        t.Append(L.T("<b>Ruy Băng Hồng</b>")).Append('\n');
        // Odds use the "0.##" format, so 12.5 prints as "12.5%" and 10 prints as "10%".
        foreach (var n in cf.quaHong) t.Append("   • ").Append(TenNhom(n)).Append(": ").Append(n.tiLe.ToString("0.##")).Append("%\n");
        t.Append(L.T("<b>Ruy Băng Vàng</b>")).Append('\n');
        foreach (var n in cf.quaVang) t.Append("   • ").Append(TenNhom(n)).Append(": ").Append(n.tiLe.ToString("0.##")).Append("%\n");
        t.Append('\n');

        t.Append(Tieu(L.T("4. Bí Kíp · Hành động vĩnh viễn"))).Append(L.T("Bấm Dùng Bí Kíp trong ba lô để mở vĩnh viễn, rồi dùng miễn phí ở nút Hành Động khi chạm người chơi:")).Append('\n');
        // Falls back to the entry's file name when no action config or name is found.
        foreach (var bk in SuKienHoaConfig.BI_KIP)
            t.Append("   • ").Append(L.T(HanhDongVuiConfig.Thong(bk.loai)?.ten ?? bk.file)).Append('\n');
        t.Append('\n');

        t.Append(Tieu(L.T("5. Vé · Hiệu ứng vào map"))).Append(L.T("Bấm Dùng Vé để mở, chọn ở Tủ Sưu Tầm → Vào map. Mỗi lần sang map mới, mọi người thấy bạn xuất hiện theo kiểu đã chọn:")).Append('\n');
        foreach (var v in SuKienHoaConfig.VAO_MAP)
            t.Append("   • ").Append(L.T(v.nhan)).Append('\n');
        t.Append('\n');

        t.Append(Tieu(L.T("Lưu ý"))).Append(L.T("Hết sự kiện, bó hoa chưa tặng sẽ héo mất. Bí Kíp, Vé và mọi quà đã nhận giữ mãi."));
        return t.ToString();
    }

    // ============ ADMIN (8/3 · 20/10) ============

    private GameObject bangAdmin;
    private TextMeshProUGUI chuAdmin;
    /// <summary>
    /// Placeholder only; MoAdmin overwrites it with soNgayMacDinh from config each time the panel
    /// opens.
    /// </summary>
    private int soNgayAdmin = 15;
    /// <summary>
    /// Selected occasion: 1 is the first (8/3) button and 2 the second (20/10).
    /// </summary>
    private int dipAdmin = 1;

    /// <summary>
    /// Builds the admin panel and replaces any open one. Command codes per button: 0 view status, 1
    /// start (with occasion and days), 2 extend by days, 3 end.
    /// </summary>
    public static void MoAdmin()
    {
        var u = Lay();
        if (u.bangAdmin != null) Destroy(u.bangAdmin);
        u.soNgayAdmin = SuKienHoaConfig.Lay().soNgayMacDinh;
        var o = GiaoDienChung.DungBang(u.transform, "BangAdminHoa", "Admin · Sự Kiện Hoa",
            new Vector2(900f, 640f), 980, () => { if (u.bangAdmin != null) Destroy(u.bangAdmin); }, out u.bangAdmin);

        u.chuAdmin = GiaoDienChung.Chu(o, "TrangThai", "Đang hỏi máy chủ…", new Vector2(0, 175), new Vector2(820f, 110f),
            22f, GiaoDienChung.C_CHU, TextAlignmentOptions.Center);

        // Clears the occasion buttons from any previous admin panel before adding the new ones.
        u.nutDip.Clear();
        for (int i = 1; i <= 2; i++)
        {
            int ii = i;
            var nut = GiaoDienChung.NutVang(o, "Dip" + i, i == 1 ? "8/3" : "20/10",
                new Vector2(i == 1 ? -110f : 110f, 85f), new Vector2(200f, 56f), 24f, out _);
            nut.onClick.AddListener(() => { u.dipAdmin = ii; u.VeDip(); });
            u.nutDip.Add(nut.GetComponent<Image>());
        }
        // Highlights the occasion that is already selected.
        u.VeDip();

        // số ngày
        GiaoDienChung.Chu(o, "NhanNgay", "Số ngày:", new Vector2(-300f, 10f), new Vector2(160f, 50f), 24f,
            GiaoDienChung.C_CHU, TextAlignmentOptions.Right);
        Nut(o, "Tru5", "−5", new Vector2(-170f, 10f), new Vector2(80f, 52f), () => u.DoiNgay(-5));
        Nut(o, "Tru1", "−1", new Vector2(-90f, 10f), new Vector2(70f, 52f), () => u.DoiNgay(-1));
        u.chuSoNgay = GiaoDienChung.Chu(o, "SoNgay", u.soNgayAdmin.ToString(), new Vector2(0, 10f), new Vector2(100f, 52f),
            30f, GiaoDienChung.C_TIEUDE, TextAlignmentOptions.Center, true);
        Nut(o, "Cong1", "+1", new Vector2(90f, 10f), new Vector2(70f, 52f), () => u.DoiNgay(1));
        Nut(o, "Cong5", "+5", new Vector2(170f, 10f), new Vector2(80f, 52f), () => u.DoiNgay(5));

        Nut(o, "Bat", "Bật sự kiện", new Vector2(-280f, -90f), new Vector2(250f, 60f),
            () => PlayerStats.Instance?.CmdHoaAdmin(1, u.dipAdmin, u.soNgayAdmin));
        Nut(o, "GiaHan", "Gia hạn số ngày", new Vector2(0f, -90f), new Vector2(250f, 60f),
            () => PlayerStats.Instance?.CmdHoaAdmin(2, 0, u.soNgayAdmin));
        Nut(o, "XemLai", "Xem trạng thái", new Vector2(280f, -90f), new Vector2(250f, 60f),
            () => PlayerStats.Instance?.CmdHoaAdmin(0, 0, 0));

        Nut(o, "KetThuc", "Kết thúc sự kiện", new Vector2(0f, -175f), new Vector2(320f, 60f),
            () =>
            {
                // Two-step confirmation: the first click opens a 5-second window and shows a
                // warning. A second click inside the window sends the end command and resets the
                // window.
                if (Time.unscaledTime < u.xacNhanDen)
                {
                    u.xacNhanDen = 0;
                    PlayerStats.Instance?.CmdHoaAdmin(3, 0, 0);
                }
                else
                {
                    u.xacNhanDen = Time.unscaledTime + 5f;
                    if (u.chuAdmin != null) u.chuAdmin.text = "Bấm lần nữa trong 5 giây để KẾT THÚC sự kiện Hoa (bó hoa chưa tặng sẽ mất).";
                }
            }, 22f);

        // Asks for the status as soon as the panel opens; the placeholder stays until chuAdmin is
        // overwritten.
        PlayerStats.Instance?.CmdHoaAdmin(0, 0, 0);
    }

    private readonly List<Image> nutDip = new List<Image>();

    /// <summary>
    /// Highlights the button whose position plus one equals dipAdmin.
    /// </summary>
    private void VeDip()
    {
        for (int i = 0; i < nutDip.Count; i++)
            if (nutDip[i] != null) GiaoDienChung.DatNut(nutDip[i], i + 1 == dipAdmin);
    }

    private TextMeshProUGUI chuSoNgay;
    private float xacNhanDen;

    /// <summary>
    /// Keeps the day count between 1 and 120, so 118 + 5 becomes 120 and 3 − 5 becomes 1.
    /// </summary>
    private void DoiNgay(int d)
    {
        soNgayAdmin = Mathf.Clamp(soNgayAdmin + d, 1, 120);
        if (chuSoNgay != null) chuSoNgay.text = soNgayAdmin.ToString();
    }

    /// <summary>
    /// Writes into the admin status line while it exists. Once that panel is destroyed, Unity's
    /// null check on chuAdmin fails and the text is shown as an info notice instead.
    /// </summary>
    public static void HienAdmin(string cau)
    {
        if (inst != null && inst.chuAdmin != null)
        {
            inst.chuAdmin.text = cau;
            return;
        }
        GameNotice.Show(cau, GameNotice.Kind.Info);
    }
}
