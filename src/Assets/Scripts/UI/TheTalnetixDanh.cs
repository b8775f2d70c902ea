using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// THẺ TALNETIX DANH dùng CHUNG — một khuôn duy nhất cho mọi bảng talnetix danh.
/// Mỗi người một thẻ: khung theo hạng + nhân vật mặc đồ thật (HinhNhanVatUI) + huy chương hạng 1/2/3 / "#N"
/// + tên + dòng phụ + điểm bằng màu hạng, đều lấy từ dữ liệu sống.
/// </summary>
public static class TheTalnetixDanh
{
    /// <summary>
    /// Card width and height, grid spacing, and podium height, in UI units.
    /// </summary>
    public const float THE_W = 176f, THE_H = 238f, CACH = 12f, BUC_H = 316f;

    private static readonly Color NEN_VUA = new Color(0.30f, 0.19f, 0.08f, 0.95f), CHU_SANG = new Color(1f, 0.96f, 0.85f),
                                  CHU_MO = new Color(0.93f, 0.84f, 0.62f),     XANH_MINH = new Color(0.49f, 1f, 0.60f);

    private static TMP_FontAsset fontDam, fontThuong;
    /// <summary>
    /// A cached appearance older than this many seconds of unscaled time is ignored and requested
    /// again.
    /// </summary>
    private const float GIAY_NHO = 60f;
    /// <summary>
    /// Name to (unscaled time received, appearance).
    /// </summary>
    private static readonly Dictionary<string, KeyValuePair<float, NgoaiHinhDong>> daBiet = new Dictionary<string, KeyValuePair<float, NgoaiHinhDong>>();
    /// <summary>
    /// Name to characters shown bare until that name's appearance arrives.
    /// </summary>
    private static readonly Dictionary<string, List<HinhNhanVatUI>> dangCho = new Dictionary<string, List<HinhNhanVatUI>>();
    /// <summary>
    /// Characters dressed without their title. Destroyed entries are pruned only in GanTheoTen.
    /// </summary>
    private static readonly HashSet<HinhNhanVatUI> khongDanhHieu = new HashSet<HinhNhanVatUI>();
    /// <summary>
    /// Makes sure NhanNgoaiHinh is subscribed at most once. The subscription is static and is never
    /// removed.
    /// </summary>
    private static bool daNghe;

    public static void LayFont(out TMP_FontAsset dam, out TMP_FontAsset thuong)
    {
        // Fonts are borrowed from WandererUI the first time it exists, then kept in statics.
        if (fontDam == null && WandererUI.Instance != null)
        {
            if (WandererUI.Instance.txtQuestTitle != null) fontDam = WandererUI.Instance.txtQuestTitle.font;
            if (WandererUI.Instance.txtQuestDetail != null) fontThuong = WandererUI.Instance.txtQuestDetail.font;
        }
        dam = fontDam != null ? fontDam : GameFont.Font;
        thuong = fontThuong != null ? fontThuong : dam;
    }

    /// <summary>Hạng 1 giữa bục, hạng 2 trái · 3 phải, hạng 4+ xếp lưới bên dưới.</summary>
    public static void Ve(RectTransform noiDung, IList<DongTalnetixDanh> ds, float rong)
    {
        // Destroy only takes effect at the end of the frame. Deactivating first keeps old cards
        // out of layout and drawing this frame.
        for (int i = noiDung.childCount - 1; i >= 0; i--) { GameObject go = noiDung.GetChild(i).gameObject; go.SetActive(false); Object.Destroy(go); }
        // A null or empty list leaves the container empty and sends no request.
        if (ds == null || ds.Count == 0) return;
        var canTen = new List<string>();

        RectTransform buc = TaoKhung(noiDung, "BucTalnetix", 0, 0, rong, BUC_H);
        buc.gameObject.AddComponent<LayoutElement>().preferredHeight = BUC_H;
        float tam = rong / 2f;
        // For rong = 600: bucW = 200, wPhu = 184, h1 = 200. Ranks 2 and 3 sit one bucW either side
        // of centre, 26 lower, so the cards never overlap.
        float bucW = Mathf.Min(300f, rong / 3f), wPhu = Mathf.Min(262f, bucW - 16f), h1 = Mathf.Min(300f, bucW);
        if (ds.Count > 1) TheBuc(buc, ds[1], tam - bucW, 26f, wPhu, 290f, 58f, canTen);
        if (ds.Count > 0) TheBuc(buc, ds[0], tam, 0f, h1, BUC_H, 66f, canTen);
        if (ds.Count > 2) TheBuc(buc, ds[2], tam + bucW, 26f, wPhu, 290f, 58f, canTen);

        if (ds.Count > 3)
        {
            GameObject go = new GameObject("Luoi", typeof(RectTransform)); RectTransform luoi = (RectTransform)go.transform;
            luoi.SetParent(noiDung, false);
            GridLayoutGroup gl = go.AddComponent<GridLayoutGroup>();
            gl.cellSize = new Vector2(THE_W, THE_H); gl.spacing = new Vector2(CACH, CACH);
            // For rong = 600: (600 + 12) / (176 + 12) = 3.25, giving 3 columns. There is always at
            // least 1.
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount; gl.constraintCount = Mathf.Max(1, Mathf.FloorToInt((rong + CACH) / (THE_W + CACH)));
            gl.childAlignment = TextAnchor.UpperCenter;
            for (int i = 3; i < ds.Count; i++)
            {
                GameObject ho = new GameObject("Hang_" + ds[i].hang, typeof(RectTransform)); ho.transform.SetParent(luoi, false);
                DoThe((RectTransform)ho.transform, ds[i], THE_W, THE_H, 46f, false, canTen);
            }
        }
        // Sends one request after every card has queued its name.
        XinNgoaiHinh(canTen);
    }

    // ==== VẼ THẺ ====

    /// <summary>Màu của hạng: vàng, bạc, đồng; hạng 4+ màu xanh.</summary>
    public static Color MauHang(int hang)
    {
        if (hang == 1) return new Color(1f, 0.80f, 0.2f);
        if (hang == 2) return new Color(0.80f, 0.84f, 0.90f);
        if (hang == 3) return new Color(0.85f, 0.52f, 0.25f);
        return new Color(0.45f, 0.7f, 0.95f);
    }

    /// <summary>Màu chữ điểm trên thẻ có khung: vàng, bạc, đồng đậm; hạng 4+ dùng màu nhãn chung.</summary>
    public static Color MauHangChu(int hang)
    {
        if (hang == 1) return new Color32(176, 122, 16, 255);
        if (hang == 2) return new Color32(94, 110, 134, 255);
        if (hang == 3) return new Color32(156, 85, 42, 255);
        return GiaoDienChung.C_NHAN;
    }

    /// <summary>Khung THẺ theo hạng lấy từ GiaoDienChung; không có bộ ảnh thì trả null (vẽ nền màu).</summary>
    private static Sprite KhungTheC(DongTalnetixDanh d)
    {
        GiaoDienChung g = GiaoDienChung.Lay();
        if (!GiaoDienChung.CoC) return null;
        // The player's own card frame takes priority over the rank frame.
        if (d.laMinh && g.theMinh != null) return g.theMinh;
        if (d.hang == 1 && g.theVang != null) return g.theVang;
        if (d.hang == 2 && g.theBac != null) return g.theBac;
        if (d.hang == 3 && g.theDong != null) return g.theDong;
        return g.theC;  // hạng 4+ dùng thẻ C
    }

    /// <summary>Huy chương theo hạng: vàng, bạc, đồng; hạng 4+ dùng huy chương thường.</summary>
    public static Sprite HuyChuong(int hang)
    {
        GiaoDienChung g = GiaoDienChung.Lay();
        if (!GiaoDienChung.CoC) return null;
        return hang == 3 ? g.huyDong : hang == 2 ? g.huyBac : hang == 1 ? g.huyVang : g.huyThuong;
    }

    /// <summary>Một ảnh trang trí full-rect (cuon9 = khung cắt 9 ô, không = ảnh giữ tỉ lệ).</summary>
    public static Image TaoAnh(RectTransform rt, Sprite anh, bool cuon9 = true)
    {
        Image im = rt.gameObject.AddComponent<Image>();
        im.sprite = anh; im.type = cuon9 ? Image.Type.Sliced : Image.Type.Simple; im.preserveAspect = !cuon9;
        im.color = Color.white; im.raycastTarget = false; return im;
    }

    private static void TheBuc(RectTransform buc, DongTalnetixDanh d, float tamX, float y, float w, float h, float tiLe, List<string> canTen)
    {
        GameObject go = new GameObject("Hang_" + d.hang, typeof(RectTransform)); RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(buc, false);
        rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f); rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(tamX, -y); rt.sizeDelta = new Vector2(w, h);
        DoThe(rt, d, w, h, tiLe, true, canTen);
    }

    /// <summary>Vẽ một thẻ vào khung rt (canh góc trái-trên).
    /// tiLeHinh: tỉ lệ hình nhân vật; lon: thẻ trên bục (hạng 1-3).</summary>
    public static void DoThe(RectTransform rt, DongTalnetixDanh d, float w, float h, float tiLeHinh, bool lon, List<string> canTen)
    {
        TMP_FontAsset dam, thuong; LayFont(out dam, out thuong);
        Color mau = MauHang(d.hang);
        Sprite khung = KhungTheC(d);
        bool coKhung = khung != null;
        // Inset is 8 inside a frame sprite and 4 inside a plain coloured background.
        float m = coKhung ? 8f : 4f;
        if (coKhung) TaoAnh(rt, khung, true);
        else TaoNen(rt, d.laMinh ? XANH_MINH : mau);
        RectTransform rt2 = TaoKhung(rt, "Ruot", m, m, w - 2f * m, h - 2f * m);
        if (!coKhung) TaoNen(rt2, NEN_VUA);
        Color chuSang = coKhung ? GiaoDienChung.C_CHU : CHU_SANG, chuMo = coKhung ? GiaoDienChung.C_PHU : CHU_MO;

        // Hình nhân vật
        float hinhW = coKhung ? (lon ? 146f : 108f) : (lon ? 168f : 124f);
        float tramW = w - 2f * m;
        bool petRieng = !string.IsNullOrEmpty(d.petId);
        // With a pet, the character shifts left by 16% of the inner width. The pet box starts at
        // 42% and spans the remaining 58%.
        HinhNhanVatUI hinh = TaoKhung(rt2, "Hinh", petRieng ? -tramW * 0.16f : 0f, 6f, tramW, hinhW).gameObject.AddComponent<HinhNhanVatUI>();
        hinh.KhoiTao(tiLeHinh, new Vector2(0f, tiLeHinh * 1.05f + 6f));
        GanNgoaiHinh(hinh, d, canTen);
        // Có pet: nhân vật dịch sang trái, pet đứng bên phải
        if (petRieng)
        {
            HinhPetUI hinhPet = TaoKhung(rt2, "KhungPet", tramW * 0.42f, 6f, tramW * 0.58f, hinhW).gameObject.AddComponent<HinhPetUI>();
            hinhPet.KhoiTao(tiLeHinh, new Vector2(0f, 0.05f * tiLeHinh + 6f), tramW * 0.55f, hinhW * 0.72f);
            hinhPet.Dung(d.petId);
        }

        float cot = tramW - 8f;  // bề rộng cột chữ
        // Ảnh gốc góc trên phải
        if (d.anhGoc != null)
        {
            float go = lon ? 70 : 50;
            RectTransform og = TaoKhung(rt2, "AnhGoc", tramW - go - 6f, 6f, go, go);
            GiaoDienChung g = GiaoDienChung.Lay();
            RectTransform longCon;
            if (coKhung && g.oDo != null) { TaoAnh(og, g.oDo); longCon = TaoKhung(og, "Anh", go * 0.20f, go * 0.20f, go * 0.60f, go * 0.60f); }
            else { TaoNen(og, d.mauGoc); RectTransform lk = TaoKhung(og, "Long", 3, 3, go - 6, go - 6); TaoNen(lk, new Color(0.12f, 0.07f, 0.03f, 0.95f)); longCon = TaoKhung(lk, "Anh", 2, 2, go - 10, go - 10); }
            Image anhGoc = longCon.gameObject.AddComponent<Image>(); anhGoc.sprite = d.anhGoc; anhGoc.preserveAspect = true; anhGoc.raycastTarget = false;
        }

        // Huy chương góc trên trái
        Sprite huy = HuyChuong(d.hang);
        if (huy != null)
        {
            // Ranks 1 to 3 get a square medal showing only the number. Other ranks get a wider
            // plate showing "#N".
            bool mo = d.hang <= 3;   // đồng, bạc, vàng: huy chương vuông, chỉ ghi số hạng
            float hw = mo ? (lon ? 58f : 46f) : (lon ? 60f : 48f), hh = mo ? hw : (lon ? 34 : 28);
            RectTransform huyRt = TaoKhung(rt2, "Hang", 2, 2, hw, hh);
            TaoAnh(huyRt, huy, false);
            TextMeshProUGUI so = TaoChu(huyRt, mo ? d.hang.ToString() : "#" + d.hang, mo ? (lon ? 22f : 18f) : (lon ? 19f : 16f), GiaoDienChung.C_CHU, TextAlignmentOptions.Center, dam, true);
            Phu(so.rectTransform);
            // Lowers the top edge by 18% of the medal height so the number sits lower inside the
            // medal art.
            if (mo) so.rectTransform.offsetMax = new Vector2(0, -hh * 0.18f);
        }
        else  // không có bộ ảnh: viên màu
        {
            RectTransform huyRt = TaoKhung(rt2, "Hang", 6, 6, lon ? 54 : 42, lon ? 40 : 32);
            TaoNen(huyRt, mau);
            Phu(TaoChu(huyRt, "#" + d.hang, lon ? 24f : 19f, new Color(0.15f, 0.08f, 0.02f), TextAlignmentOptions.Center, dam, true).rectTransform);
        }

        // Cột chữ dưới hình
        float w2 = cot, y = hinhW + 8f;
        DatTL(TaoChu(rt2, d.ten, lon ? 22f : 17f, d.laMinh ? (coKhung ? GiaoDienChung.C_TIEUDE : XANH_MINH) : chuSang, TextAlignmentOptions.Center, dam, true).rectTransform, 4, y, w2, lon ? 28 : 24);
        y += lon ? 28f : 23f;
        if (!string.IsNullOrEmpty(d.dong1)) DatTL(TaoChu(rt2, d.dong1, lon ? 17f : 14f, chuMo, TextAlignmentOptions.Center, thuong, false).rectTransform, 4, y, w2, 20);
        y += lon ? 21f : 18f;
        if (!string.IsNullOrEmpty(d.dong2)) DatTL(TaoChu(rt2, d.dong2, lon ? 16 : 13, chuSang, TextAlignmentOptions.Center, thuong, false).rectTransform, 4, y, w2, 20);
        y += lon ? 22f : 19f;
        // A null score shows as empty text.
        DatTL(TaoChu(rt2, d.diem ?? "", lon ? 24f : 18f, coKhung ? MauHangChu(d.hang) : mau, TextAlignmentOptions.Center, dam, true).rectTransform, 4, y, w2, lon ? 30 : 24);
    }

    // Mặc ngoại hình cho nhân vật trên thẻ (bỏ danh hiệu nếu thẻ được đánh dấu không danh hiệu).
    private static void Mac(HinhNhanVatUI h, NgoaiHinhDong nh)
    { if (h != null && nh != null) h.Dung(nh.gioiTinh, nh.trangPhuc, nh.canh, nh.haoRaldavex, khongDanhHieu.Contains(h) ? "" : nh.danhHieu); }

    /// <summary>Gắn nhân vật cho một thẻ SINH RIÊNG sau Ve: có ngoại hình/cache là
    /// mặc lập tức, chưa thì thêm tên vào danh sách cần xin và mặc khi server trả về.
    /// coDanhHieu=false bỏ danh hiệu trên nhân vật.</summary>
    public static void GanTheoTen(HinhNhanVatUI hinh, string ten, List<string> canTen, bool coDanhHieu = true)
    {
        if (hinh == null) return;
        if (!coDanhHieu) khongDanhHieu.Add(hinh);
        // Drops destroyed characters so the set does not keep dead entries.
        khongDanhHieu.RemoveWhere(h => h == null);
        GanNgoaiHinh(hinh, new DongTalnetixDanh { ten = ten }, canTen);
    }

    /// <summary>Xin ngoại hình cho các tên đã gom từ những thẻ sinh riêng sau Ve.</summary>
    public static void XinNgoaiHinhCho(List<string> canTen) { XinNgoaiHinh(canTen); }

    /// <summary>Có sẵn → mặc liền; chưa → xếp hàng chờ + thêm tên vào xấp sẽ đòi lên server.</summary>
    private static void GanNgoaiHinh(HinhNhanVatUI hinh, DongTalnetixDanh d, List<string> canTen)
    {
        NgoaiHinhDong nh = d.ngoaiHinh;
        KeyValuePair<float, NgoaiHinhDong> cho;
        // The cache is only consulted when the row carries no appearance of its own, and only
        // while the entry is under GIAY_NHO seconds old.
        if (nh == null && !string.IsNullOrEmpty(d.ten) && daBiet.TryGetValue(d.ten, out cho)
            && Time.unscaledTime - cho.Key < GIAY_NHO) nh = cho.Value;
        if (nh != null) { Mac(hinh, nh); return; }
        // While waiting, the character is shown bare so a reused view never shows someone else's
        // outfit.
        hinh.Dung(0, "", "", "", "");   // chờ: đồ trần chứ không để đồ người khác
        if (string.IsNullOrEmpty(d.ten)) return;
        List<HinhNhanVatUI> h;
        if (!dangCho.TryGetValue(d.ten, out h)) { h = new List<HinhNhanVatUI>(); dangCho[d.ten] = h; }
        // Destroyed waiters are dropped before the new one is queued.
        h.RemoveAll(x => x == null); h.Add(hinh);
        // Each name is requested at most once per batch.
        if (!canTen.Contains(d.ten)) canTen.Add(d.ten);
    }

    private static void XinNgoaiHinh(List<string> ten)
    {
        if (ten.Count == 0) return;
        // Without PlayerStats.Instance no request goes out. Waiters remain in dangCho until a
        // later reply carries their name.
        if (!daNghe) { PlayerStats.OnNgoaiHinh += NhanNgoaiHinh; daNghe = true; }
        // Xin qua PlayerStats; kết quả về qua sự kiện OnNgoaiHinh.
        if (PlayerStats.Instance != null) PlayerStats.Instance.CmdXinNgoaiHinh(ten.ToArray());
    }

    // Gói ngoại hình về: lưu cache và mặc cho mọi thẻ đang chờ đúng tên.
    private static void NhanNgoaiHinh(NgoaiHinhDong[] ds)
    {
        if (ds == null) return;
        foreach (NgoaiHinhDong nh in ds)
        {
            if (nh == null || string.IsNullOrEmpty(nh.ten)) continue;
            // The timestamp lets GanNgoaiHinh judge freshness against GIAY_NHO.
            daBiet[nh.ten] = new KeyValuePair<float, NgoaiHinhDong>(Time.unscaledTime, nh);
            List<HinhNhanVatUI> h;
            if (dangCho.TryGetValue(nh.ten, out h))
            {
                // Mac skips waiters destroyed since they were queued.
                foreach (HinhNhanVatUI x in h) Mac(x, nh);
                // Removing the entry ensures each waiter is dressed once, by the first reply for
                // its name.
                dangCho.Remove(nh.ten);
            }
        }
    }

    // ==== CƠ BẢN canh GÓC TRÁI-TRÊN ====

    public static RectTransform TaoKhung(Transform cha, string ten, float x, float y, float w, float h)
    {
        GameObject go = new GameObject(ten, typeof(RectTransform));
        go.transform.SetParent(cha, false);
        RectTransform rt = (RectTransform)go.transform;
        DatTL(rt, x, y, w, h);
        return rt;
    }

    /// <summary>
    /// Anchors and pivot are at the top-left. y grows downward, hence -y.
    /// </summary>
    public static void DatTL(RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }

    /// <summary>
    /// Stretches rt to fill its parent exactly.
    /// </summary>
    public static void Phu(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
    }

    public static Image TaoNen(RectTransform rt, Color mau)
    {
        Image img = rt.gameObject.AddComponent<Image>();
        img.sprite = UISpriteFactory.RoundedBackground();
        img.type = Image.Type.Sliced;
        img.color = mau; img.raycastTarget = false;
        return img;
    }

    public static TextMeshProUGUI TaoChu(Transform cha, string noiDung, float co, Color mau, TextAlignmentOptions canh, TMP_FontAsset font, bool dam)
    {
        GameObject go = new GameObject("Chu", typeof(RectTransform));
        go.transform.SetParent(cha, false);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font; else GameFont.ApDung(t);
        t.text = noiDung; t.fontSize = co; t.color = mau;
        t.alignment = canh; t.fontStyle = dam ? FontStyles.Bold : FontStyles.Normal;
        // Text never wraps. Overlong text ends in an ellipsis.
        t.enableWordWrapping = false; t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false; t.richText = true;
        return t;
    }

    // ==== ĐỊNH DẠNG ====

    public static string SoGon(long v)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Negative values always take this branch. N0 uses the current culture's group separator.
        if (v < 100000L) return v.ToString("N0");
        // 123456 becomes 123.456, formatted as "123,5k".
        if (v < 1000000L) return (v / 1000f).ToString("0.#", inv).Replace('.', ',') + "k";
        // 2500000 becomes "2,5" plus the localised suffix.
        if (v < 1000000000L) return (v / 1000000f).ToString("0.##", inv).Replace('.', ',') + L.T("tr");
        return (v / 1000000000f).ToString("0.##", inv).Replace('.', ',') + " " + L.T("tỷ");
    }
}
