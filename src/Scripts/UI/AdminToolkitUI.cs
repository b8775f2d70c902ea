/*
 * Builds and drives an in-game admin panel with six tabs. The tabs cover wealth, item spawning,
 * game time, account actions, boss and event launchers, and irreversible wipes. Mo creates one
 * persistent instance and calls Dung, which builds the window, the player-name row and the tab
 * buttons, then calls VeNoiDung. VeNoiDung rebuilds the content frame for the tab index in `the`
 * and dispatches to one Ve* method. Typed text is saved into `nho` by NhoChu before a tab switch
 * or close, and O puts it back when fields are rebuilt. Action buttons forward to
 * PlayerStats.Instance command methods. The two wipe actions need a second click within five
 * seconds, and Update reverts their labels when that window lapses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Bộ công cụ admin tập trung.</summary>
public class AdminToolkitUI : MonoBehaviour
{
    /// <summary>
    /// Lazily created singleton. Mo reuses it, so closing the window destroys only the panel
    /// object, not this component.
    /// </summary>
    static AdminToolkitUI inst;

    GameObject bang;
    RectTransform khung;
    RectTransform noiDung;
    TMP_InputField oNguoi;
    /// <summary>
    /// Index of the selected tab into TEN_THE. It survives closing and reopening, because Dung does
    /// not reset it.
    /// </summary>
    int the;
    /// <summary>
    /// Matches the position of the last TEN_THE entry. VeNoiDung uses it to give that tab button
    /// the nutPhu image when it is not selected.
    /// </summary>
    const int THE_NGUY_HIEM = 5;
    /// <summary>
    /// Image of each tab button, in TEN_THE order. Refilled on every Dung so VeNoiDung can restyle
    /// the tabs.
    /// </summary>
    readonly List<Image> nutThe = new List<Image>();

    TMP_InputField oXu, oKc, oCap, oKyNang;
    TMP_InputField oTim, oSoMon;
    RectTransform vungGoiY;
    TMP_InputField oNgay, oThang, oNam, oGio, oPhut;
    TMP_InputField oGioKhoa, oLyDo;
    TMP_InputField oXacNhanXoa;

    /// <summary>Chỉ dựng khi có giao diện: không chạy batch và đã có GiaoDienChung.</summary>
    public static bool CoThe => !Application.isBatchMode && GiaoDienChung.Lay() != null;

    /// <summary>
    /// Does nothing when CoThe is false, for example in batch mode. Otherwise each call rebuilds
    /// the window from scratch through Dung.
    /// </summary>
    public static void Mo()
    {
        if (!CoThe) return;
        if (inst == null)
        {
            // The host object is marked DontDestroyOnLoad, so the instance and its remembered text
            // in `nho` survive scene changes.
            var go = new GameObject("[AdminToolkitUI]");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<AdminToolkitUI>();
        }
        inst.Dung();
    }

    /// <summary>
    /// Close callback given to DungBang. NhoChu runs first so field contents are remembered before
    /// the widgets are destroyed.
    /// </summary>
    void Dong() { NhoChu(); if (bang != null) Destroy(bang); bang = null; }

    const int THU_TU = 900;

    /// <summary>Nhớ chữ đã gõ theo tên ô, mở lại bảng thì đổ ngược vào.</summary>
    readonly Dictionary<string, string> nho = new Dictionary<string, string>();

    // ---------------------------------------------------------------------
    // Dựng
    // ---------------------------------------------------------------------

    static readonly string[] TEN_THE = { "Tài sản", "Vật phẩm", "Thời gian", "Khoá & IP", "Boss & Sự kiện", "Nguy hiểm" };

    /// <summary>
    /// Destroys any existing window first, so calling Mo twice never leaves two panels. It then
    /// lays out the window, the player row and the tab column, and draws the current tab.
    /// </summary>
    void Dung()
    {
        if (bang != null) Destroy(bang);
        khung = GiaoDienChung.DungBang(transform, "BangAdminToolkit", "Admin Toolkit",
            new Vector2(1500f, 940f), THU_TU, Dong, out bang);

        GiaoDienChung.Chu(khung, "NhanNguoi", "Người chơi:", new Vector2(-560f, 362f),
            new Vector2(230f, 50f), 28f, GiaoDienChung.TD,
            TextAlignmentOptions.Right, true);
        oNguoi = O(khung, "ONguoi", new Vector2(-150f, 362f), new Vector2(560f, 66f),
            "Tên nhân vật (trống = chính bạn)", 26, false);
        Nut(khung, "Toi", "Tôi", new Vector2(195f, 362f), new Vector2(110f, 62f), 24f,
            false, () => { if (PlayerStats.Instance != null) oNguoi.text = PlayerStats.Instance.playerName.Value; });
        Nut(khung, "XoaTen", "Xoá", new Vector2(320f, 362f), new Vector2(120f, 62f), 24f,
            false, () => oNguoi.text = "");

        // Restores the last player name typed before the window was closed.
        if (nho.TryGetValue("nguoi", out string n)) oNguoi.text = n;

        // The old tab Images went away with the destroyed window, so the list is cleared before
        // the new buttons are added.
        nutThe.Clear();
        for (int i = 0; i < TEN_THE.Length; i++)
        {
            // Copies the loop index so each listener keeps its own tab number instead of sharing
            // the loop variable.
            int ii = i;
            // Tabs are stacked 92 units apart from y = 245. The sixth tab (i = 5) sits at 245 −
            // 460 = −215.
            var b = GiaoDienChung.NutVang(khung, "The" + i,
                TEN_THE[i], new Vector2(-590f, 245f - i * 92f),
                new Vector2(250f, 76f), 26f, out _);
            // NhoChu runs before `the` changes because VeNoiDung destroys the current tab's
            // fields. Without it, unsent input would be lost on a tab switch.
            b.onClick.AddListener(() => { NhoChu(); the = ii; VeNoiDung(); GameAudioManager.Play("ui_click"); });
            nutThe.Add(b.GetComponent<Image>());
        }

        VeNoiDung();
        GameAudioManager.Play("ui_open");
    }

    /// <summary>
    /// Restyles the tab buttons, then replaces the whole content frame and fills it for the
    /// selected tab.
    /// </summary>
    void VeNoiDung()
    {
        if (khung == null) return;
        var t = GiaoDienChung.Lay();
        for (int i = 0; i < nutThe.Count; i++)
        {
            if (nutThe[i] == null) continue;
            GiaoDienChung.DatNut(nutThe[i], i == the);
            // Mục Nguy hiểm dùng ảnh nút phụ khi không được chọn.
            if (i == THE_NGUY_HIEM && i != the && t != null && t.nutPhu != null) GiaoDienChung.DatAnh(nutThe[i], t.nutPhu, true);
        }

        // The rect returned by Khung is a child of the frame object. Destroying its parent removes
        // the entire previous tab, including the frame.
        if (noiDung != null) Destroy(noiDung.parent.gameObject);
        noiDung = GiaoDienChung.Khung(khung, "NoiDung", new Vector2(135f, -55f), new Vector2(1150f, 720f));

        // Only the danger tab sets these label references. Clearing them keeps BamResetFam,
        // BamXoaSach and Update from writing to labels of another tab.
        chuResetFam = chuXoaSach = null;
        // Any index other than 0–4 falls to the default case and shows the danger tab.
        switch (the)
        {
            case 0: VeTaiSan(); break;
            case 1: VeVatPham(); break;
            case 2: VeThoiGian(); break;
            case 3: VeKhoa(); break;
            case 4: VeBossSuKien(); break;
            default: VeNguyHiem(); break;
        }
    }

    static PlayerStats Toi => PlayerStats.Instance;
    /// <summary>
    /// The trimmed player name, or "" when the row is not built yet. Several actions pass ""
    /// through unchanged.
    /// </summary>
    string TenDich => oNguoi != null ? oNguoi.text.Trim() : "";

    // ---------------------------------------------------------------------
    // Tiện ích
    // ---------------------------------------------------------------------

    TMP_InputField O(Transform cha, string ten, Vector2 tam, Vector2 co, string goiY, int coChu, bool chiSo, int dai = 60)
    {
        var f = TcUi.ONhap(cha, ten, tam, co, goiY, coChu, dai);
        // Numeric fields are limited to integer entry. The `dai` argument (default 60) is passed
        // to TcUi.ONhap.
        if (chiSo) f.contentType = TMP_InputField.ContentType.IntegerNumber;
        f.textComponent.alignment = TextAlignmentOptions.Left;
        if (f.placeholder is TextMeshProUGUI ph) ph.alignment = TextAlignmentOptions.Left;
        // Restores text remembered under the name this field was created with. Fields rebuilt on a
        // tab switch or reopen get their old contents back.
        if (nho.TryGetValue(ten, out string v)) f.text = v;
        return f;
    }

    /// <summary>
    /// Standard button. When `chinh` is false it is styled through DatNut(…, false). Every click
    /// runs `bam` and then plays the click sound.
    /// </summary>
    static Button Nut(Transform cha, string ten, string chu, Vector2 tam, Vector2 co,
        float coChu, bool chinh, Action bam)
    {
        var b = GiaoDienChung.NutVang(cha, ten, chu, tam, co, coChu, out _);
        if (!chinh) GiaoDienChung.DatNut(b.GetComponent<Image>(), false);
        b.onClick.AddListener(() => { bam?.Invoke(); GameAudioManager.Play("ui_click"); });
        return b;
    }

    /// <summary>
    /// Warning-styled button. It takes the nutPhu image when available, and hands out its label so
    /// the caller can rewrite the text later.
    /// </summary>
    static Button NutDo(Transform cha, string ten, string chu, Vector2 tam, Vector2 co,
        float coChu, Action bam, out TextMeshProUGUI txt)
    {
        var b = GiaoDienChung.NutVang(cha, ten, chu, tam, co, coChu, out txt);
        var t = GiaoDienChung.Lay();
        if (t != null && t.nutPhu != null) GiaoDienChung.DatAnh(b.GetComponent<Image>(), t.nutPhu, true);
        b.onClick.AddListener(() => { bam?.Invoke(); GameAudioManager.Play("ui_click"); });
        return b;
    }

    void TieuDe(string chu)
    {
        GiaoDienChung.Chu(noiDung, "TieuDe", chu, new Vector2(0f, 312f), new Vector2(1080f, 44f),
            26f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
    }

    void Nhan(string ten, string chu, Vector2 tam, float rong = 220f)
    {
        GiaoDienChung.Chu(noiDung, ten, chu, tam, new Vector2(rong, 50f), 28f, GiaoDienChung.KEM,
            TextAlignmentOptions.Right, false);
    }

    void GhiChu(string chu, Vector2 tam, float rong = 620)
    {
        GiaoDienChung.Chu(noiDung, "GhiChu", chu, tam, new Vector2(rong, 60f), 21f, GiaoDienChung.C_PHU,
            TextAlignmentOptions.Left, false);
    }

    /// <summary>
    /// Returns 0 for a missing, blank or non-integer field. Callers treat 0 as "no change" or
    /// replace it with a default.
    /// </summary>
    static int So(TMP_InputField f)
    {
        if (f == null) return 0;
        return int.TryParse(f.text.Trim(), out int v) ? v : 0;
    }

    /// <summary>Giờ / phút: để trống = GIỮ NGUYÊN (-1), KHÔNG đổi thành 0.</summary>
    static int SoHoacTru1(TMP_InputField f)
    {
        // Blank and unparsable input both give −1. This lets hour and minute 0 be sent as a real
        // value.
        if (f == null || string.IsNullOrWhiteSpace(f.text)) return -1;
        return int.TryParse(f.text.Trim(), out int v) ? v : -1;
    }

    /// <summary>Nút nhanh cộng DỒN vào số đang có trong ô.</summary>
    static void Cong(TMP_InputField f, long them)
    {
        // A failed parse leaves `hien` at 0, so an empty or invalid field acts as zero.
        long.TryParse(f.text.Trim(), out long hien);
        // The sum is clamped to 0..int.MaxValue. Example: text "5000" plus 10,000 gives "15000",
        // and 2,147,480,000 plus 1,000,000 gives "2147483647".
        f.text = Math.Min(int.MaxValue, Math.Max(0, hien + them)).ToString();
    }

    /// <summary>
    /// Saves the player name under "nguoi" and every other tracked field under its GameObject name.
    /// Fields from tabs not shown are null and skipped.
    /// </summary>
    void NhoChu()
    {
        if (oNguoi != null) nho["nguoi"] = oNguoi.text;
        foreach (var f in new[] { oXu, oKc, oCap, oKyNang, oTim, oSoMon,
                oNgay, oThang, oNam, oGio, oPhut, oGioKhoa, oLyDo })
            if (f != null) nho[f.gameObject.name] = f.text;
    }

    /// <summary>
    /// All validation messages in this panel go through GameNotice as warnings.
    /// </summary>
    static void Bao(string cau) => GameNotice.Show(cau, GameNotice.Kind.Warn);

    // ---------------------------------------------------------------------
    // Tài sản — điền số bất kỳ, kể cả cấp 999
    // ---------------------------------------------------------------------

    void VeTaiSan()
    {
        TieuDe("Cộng tài sản cho người chơi ở ô trên (trống = chính bạn)");

        // Nút nhanh mỗi loại: cộng dồn, riêng cấp thì đặt thẳng.
        (string nhan, string o, string[] nut, long[] val, bool dat)[] dong =
        {
            ("Xu",         "OXu",     new[] { "+10k", "+100k", "+1tr" }, new long[] { 10_000, 100_000, 1_000_000 }, false),
            ("Kim cương",  "OKc",     new[] { "+10", "+100", "+1000" },  new long[] { 10, 100, 1_000 },             false),
            ("Đặt cấp",    "OCap",    new[] { "Cấp 10", "Cấp 30", "Cấp 50" }, new long[] { 10, 30, 50 },            true),
            ("Điểm kỹ năng","OKyNang",new[] { "+1", "+5", "+10" },       new long[] { 1, 5, 10 },                  false),
        };

        var o = new TMP_InputField[4];
        for (int i = 0; i < dong.Length; i++)
        {
            // Rows sit 100 units apart: y = 210, 110, 10, −90. The three quick buttons in each row
            // are at x = 105, 255 and 405.
            float y = 210f - i * 100f;
            Nhan("N" + i, dong[i].nhan, new Vector2(-385f, y));
            // Numeric fields with a length argument of 10, the digit count of int.MaxValue.
            o[i] = O(noiDung, dong[i].o, new Vector2(-125f, y), new Vector2(300f, 70f), "0", 26, true, 10);
            for (int k = 0; k < 3; k++)
            {
                // Per-iteration copies so each quick button captures its own row and button index.
                int ii = i, kk = k;
                Nut(noiDung, "Nhanh" + i + k, dong[i].nut[k], new Vector2(105f + k * 150f, y), new Vector2(140f, 64f), 24f,
                    false, () =>
                    {
                        // Rows flagged `dat` overwrite the field, so "Cấp 30" makes it exactly 30.
                        // The other rows add to the current number through Cong.
                        if (dong[ii].dat) o[ii].text = dong[ii].val[kk].ToString();
                        else Cong(o[ii], dong[ii].val[kk]);
                    });
            }
        }
        // Stored in fields so NhoChu and the send button can read them after the loop.
        oXu = o[0]; oKc = o[1]; oCap = o[2]; oKyNang = o[3];

        GhiChu("Ô để trống hoặc 0 = không đổi mục đó.", new Vector2(-230f, -285f), 600);

        Nut(noiDung, "Cong", "Cộng cho người chơi", new Vector2(345f, -285f), new Vector2(380f, 78f),
            28f, true, () =>
            {
                if (Toi == null) return;
                // Sends all four values in one call. A blank or 0 value reaches the command as 0,
                // and TenDich may be "".
                Toi.CmdAdminAddWealth(TenDich, So(oXu), So(oKc), So(oCap), So(oKyNang));
                // Fields are emptied right after sending so a second click does not repeat the
                // same grant.
                foreach (var f in new[] { oXu, oKc, oCap, oKyNang }) f.text = "";
            });
    }

    // ---------------------------------------------------------------------
    // Vật phẩm — cả bộ từ một chỗ, gõ vài chữ là thấy ngay
    // ---------------------------------------------------------------------

    static List<ItemData> tatCaMon;
    /// <summary>
    /// Search key for each entry of tatCaMon at the same index. Both lists are filled together and
    /// must stay aligned.
    /// </summary>
    static List<string> tenKhongDau;
    /// <summary>
    /// Asset name of the clicked suggestion. Any edit to the search box resets it to "".
    /// </summary>
    string fileChon = "";   // tên file của gợi ý đang chọn

    /// <summary>
    /// Loads the item catalogue once per run. The static lists are shared by all instances and
    /// never reloaded after the first fill.
    /// </summary>
    static void NapDanhSach()
    {
        if (tatCaMon != null) return;
        tatCaMon = new List<ItemData>();
        tenKhongDau = new List<string>();
        foreach (var t in ItemData.THU_MUC_VAT_PHAM)
        {
            // Null or empty folder names in THU_MUC_VAT_PHAM are skipped.
            if (string.IsNullOrEmpty(t)) continue;
            foreach (var f in Resources.LoadAll<ItemData>(t))
            {
                if (f == null) continue;
                tatCaMon.Add(f);
                // The key joins the display name and the asset name. A search can match either
                // one.
                tenKhongDau.Add(KhongDau(f.itemName + " " + f.name));
            }
        }
    }

    /// <summary>
    /// Folds text for accent-insensitive search by lowercasing, decomposing and dropping combining
    /// marks. Example: "Hồng" becomes "hong".
    /// </summary>
    static string KhongDau(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // 'đ' has no decomposed form, so it is replaced with 'd' before normalising, or it would
        // survive the mark stripping.
        string b = s.ToLowerInvariant().Replace('đ', 'd').Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(b.Length);
        foreach (char c in b) if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    void VeVatPham()
    {
        TieuDe("Tạo vật phẩm vào ba lô của bạn · gõ vài chữ để tìm");

        Nhan("NTim", "Tìm món", new Vector2(-385f, 220f), 220);
        oTim = O(noiDung, "OTim", new Vector2(85f, 220f), new Vector2(720f, 70f), "vd: hồng, kẹo, Hg_Cam…", 26, false);
        vungGoiY = GiaoDienChung.Hop(noiDung, "GoiY", new Vector2(85f, 40f), new Vector2(720f, 300f));
        // Typing clears the chosen suggestion, so the spawn button falls back to the raw typed
        // text until a row is clicked again.
        oTim.onValueChanged.AddListener(_ => { fileChon = ""; VeGoiY(); });

        Nhan("NSo", "Số lượng", new Vector2(-385f, -170f), 220);
        oSoMon = O(noiDung, "OSoMon", new Vector2(-165f, -170f), new Vector2(180f, 70f), "1", 26, true, 6);
        int[] nhanh = { 1, 10, 99 };
        for (int i = 0; i < 3; i++)
        {
            int kk = i;
            Nut(noiDung, "SoNhanh" + i, "×" + nhanh[i], new Vector2(20f + i * 125f, -170f), new Vector2(115f, 64f), 24f,
                false, () => oSoMon.text = nhanh[kk].ToString());
        }

        Nut(noiDung, "Tao", "Tạo vật phẩm", new Vector2(345f, -285f), new Vector2(380f, 78f),
            28f, true, () =>
            {
                if (Toi == null) return;
                // A clicked suggestion wins over the typed text. Otherwise the trimmed search text
                // is sent as the item file name.
                string file = !string.IsNullOrEmpty(fileChon) ? fileChon : oTim.text.Trim();
                if (string.IsNullOrEmpty(file)) { Bao("Gõ tên món hoặc chọn một gợi ý."); return; }
                int so = So(oSoMon);
                // An empty, zero or negative quantity becomes 1.
                if (so <= 0) so = 1;
                Toi.CmdAdminSpawnItem(file, so);
            });

        VeGoiY();
    }

    /// <summary>
    /// Rebuilds the suggestion list from the current search text. It shows up to five matches, or a
    /// hint or "no match" line.
    /// </summary>
    void VeGoiY()
    {
        if (vungGoiY == null) return;
        // Children are destroyed from the last index down, so the loop does not depend on
        // childCount changing during it.
        for (int i = vungGoiY.childCount - 1; i >= 0; i--)
            Destroy(vungGoiY.GetChild(i).gameObject);

        string tim = KhongDau(oTim != null ? oTim.text.Trim() : "");
        // Search needs at least two folded characters. Empty text shows the hint, while a single
        // character leaves the area blank.
        if (tim.Length < 2)
        {
            if (!string.IsNullOrEmpty(tim)) return;
            GiaoDienChung.Chu(vungGoiY, "Trong", "Gõ ít nhất 2 chữ để tìm.", new Vector2(0f, 120f), new Vector2(700f, 40f),
                21f, GiaoDienChung.C_PHU, TextAlignmentOptions.Left, false);
            return;
        }

        // The catalogue is loaded only once a search actually needs it.
        NapDanhSach();
        int dong = 0;
        // Scans in catalogue order and stops after five matches. Rows land at y = 120, 60, 0, −60
        // and −120.
        for (int i = 0; i < tatCaMon.Count && dong < 5; i++)
        {
            if (!tenKhongDau[i].Contains(tim)) continue;

            var food = tatCaMon[i];

            float y = 120f - dong * 60f;
            var hang = GiaoDienChung.Khung(vungGoiY, "GY" + dong, new Vector2(0f, y), new Vector2(720f, 54f));

            // The row for the current selection gets the selected button style.
            bool dangChon = fileChon == food.name;
            var khungHang = hang.parent.GetComponent<Image>();
            if (khungHang != null)
            {
                // The row frame is made raycastable because it is the object that receives the
                // Button added below.
                khungHang.raycastTarget = true;
                if (dangChon) GiaoDienChung.DatNut(khungHang, true);
            }
            var ic = GiaoDienChung.Anh(hang, "Icon", new Vector2(-330f, 0f), new Vector2(40f, 40f), food.icon);
            ic.preserveAspect = true;
            // The icon is hidden when the item has no sprite.
            ic.enabled = food.icon != null;

            var t1 = GiaoDienChung.Chu(hang, "Ten", food.itemName, new Vector2(-90f, 0f), new Vector2(420f, 40f), 24f,
                GiaoDienChung.KEM, TextAlignmentOptions.Left);
            t1.textWrappingMode = TextWrappingModes.NoWrap;
            t1.overflowMode = TextOverflowModes.Ellipsis;

            var t2 = GiaoDienChung.Chu(hang, "File", food.name, new Vector2(230f, 0f), new Vector2(220f, 40f), 17f,
                GiaoDienChung.C_PHU, TextAlignmentOptions.Right);
            t2.textWrappingMode = TextWrappingModes.NoWrap;
            t2.overflowMode = TextOverflowModes.Ellipsis;

            if (khungHang != null)
            {
                var btn = khungHang.gameObject.AddComponent<Button>();
                string file = food.name;
                // Clicking stores the asset name and redraws the list so the highlight moves to
                // that row. It does not touch the search text, which would clear fileChon.
                btn.onClick.AddListener(() => { fileChon = file; GameAudioManager.Play("ui_click"); VeGoiY(); });
            }
            dong++;
        }

        if (dong == 0)
            GiaoDienChung.Chu(vungGoiY, "Trong", "Không thấy món nào khớp.", new Vector2(0f, 120f), new Vector2(700f, 40f),
                21f, GiaoDienChung.C_PHU, TextAlignmentOptions.Left, false);
    }

    // ---------------------------------------------------------------------
    // Thời gian
    // ---------------------------------------------------------------------

    void VeThoiGian()
    {
        TieuDe("Đặt ngày giờ trong game");

        Nhan("NNgay", "Ngày", new Vector2(-430f, 200f), 130); oNgay = O(noiDung, "ONgay", new Vector2(-280f, 200f), new Vector2(140f, 70f), "", 26, true, 2);
        Nhan("NThang", "Tháng", new Vector2(-110f, 200f), 150); oThang = O(noiDung, "OThang", new Vector2(40f, 200f), new Vector2(140f, 70f), "", 26, true, 2);
        Nhan("NNam", "Năm", new Vector2(200f, 200f), 130); oNam = O(noiDung, "ONam", new Vector2(350f, 200f), new Vector2(160f, 70f), "", 26, true, 4);

        Nhan("NGio", "Giờ", new Vector2(-430f, 90f), 130); oGio = O(noiDung, "OGio", new Vector2(-280f, 90f), new Vector2(140f, 70f), "giữ", 26, true, 2);
        Nhan("NPhut", "Phút", new Vector2(-110f, 90f), 150); oPhut = O(noiDung, "OPhut", new Vector2(40f, 90f), new Vector2(140f, 70f), "giữ", 26, true, 2);

        GhiChu("Giờ / phút để trống = giữ nguyên. Ngày / tháng / năm để trống hoặc 0 = giữ nguyên.",
            new Vector2(-40f, -10f), 1000);

        Nut(noiDung, "CayLon", "Cây lớn ngay", new Vector2(-220f, -285f), new Vector2(330f, 78f), 26f, false,
            () => Toi?.CmdAdminTimeSpace(1, ""));

        // Day, month and year go through So, so blank means 0. Hour and minute go through
        // SoHoacTru1, so blank means −1. Both values leave that part unchanged, per the on-screen
        // note.
        Nut(noiDung, "DatGio", "Đặt thời gian", new Vector2(345f, -285f), new Vector2(380f, 78f),
            28f, true, () => Toi?.CmdAdminSetTime(So(oNgay), So(oThang), So(oNam),
                SoHoacTru1(oGio), SoHoacTru1(oPhut)));
    }

    // ---------------------------------------------------------------------
    // Khoá & vị trí
    // ---------------------------------------------------------------------

    bool CanTen()
    {
        // Unlike the wealth and spawn actions, these account actions reject an empty name and show
        // a warning instead.
        if (!string.IsNullOrEmpty(TenDich)) return true;
        Bao("Nhập tên nhân vật vào ô Người chơi ở trên.");
        return false;
    }

    void VeKhoa()
    {
        TieuDe("Thao tác với người chơi ở ô trên");

        Nut(noiDung, "DichChuyen", "Dịch chuyển tới", new Vector2(-330f, 220f), new Vector2(330f, 74f), 26f, false,
            () => { if (CanTen()) Toi?.CmdAdminTimeSpace(2, TenDich); });
        Nut(noiDung, "Da", "Đá khỏi game", new Vector2(15f, 220f), new Vector2(330f, 74f), 26f, false,
            () => { if (CanTen()) Toi?.CmdAdminTimeSpace(3, TenDich); });
        Nut(noiDung, "TraIp", "Tra IP", new Vector2(360f, 220f), new Vector2(330f, 74f), 26f, false,
            () => { if (CanTen()) Toi?.CmdAdminCheckIp(TenDich); });

        GiaoDienChung.Chu(noiDung, "TieuDeKhoa", "Khoá tài khoản", new Vector2(0f, 110f), new Vector2(1080f, 44f),
            26f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        Nhan("NGioKhoa", "Số giờ", new Vector2(-385f, 30f), 220);
        oGioKhoa = O(noiDung, "OGioKhoa", new Vector2(-165f, 30f), new Vector2(180f, 70f), "24", 26, true, 6);
        (string nhan, int gio)[] kh = { ("1 ngày", 24), ("7 ngày", 168), ("Vĩnh viễn", 87600) };
        for (int i = 0; i < 3; i++)
        {
            // Copies the hour count so each quick button writes its own value: 24, 168, or 87600
            // (3650 days).
            int gio = kh[i].gio;
            Nut(noiDung, "GioNhanh" + i, kh[i].nhan, new Vector2(30f + i * 160f, 30f), new Vector2(150f, 64f), 22f,
                false, () => oGioKhoa.text = gio.ToString());
        }

        Nhan("NLyDo", "Lý do", new Vector2(-385f, -70f), 220);
        oLyDo = O(noiDung, "OLyDo", new Vector2(85f, -70f), new Vector2(720f, 70f), "Người chơi sẽ thấy dòng này khi đăng nhập", 24, false, 120);

        // Unlocking sends 0 hours and an empty reason.
        Nut(noiDung, "MoKhoa", "Mở khoá", new Vector2(-220f, -285f), new Vector2(330f, 78f), 26f, false,
            () => { if (CanTen()) Toi?.CmdAdminBanAccount(TenDich, 0, ""); });
        NutDo(noiDung, "Khoa", "Khoá tài khoản", new Vector2(345f, -285f), new Vector2(380f, 78f),
            28f, () =>
            {
                if (!CanTen()) return;
                int gio = So(oGioKhoa);
                // Zero, blank or negative hours are refused here, so a ban is never sent with 0
                // hours.
                if (gio <= 0) { Bao("Nhập SỐ GIỜ khoá (vd 24). Muốn gỡ khoá thì bấm Mở khoá."); return; }
                Toi?.CmdAdminBanAccount(TenDich, gio, oLyDo.text.Trim());
            }, out _);
    }

    // ---------------------------------------------------------------------
    // Boss & sự kiện
    // ---------------------------------------------------------------------

    void VeBossSuKien()
    {
        TieuDe("Gọi boss · mở bảng sự kiện · công cụ khác");

        (string nhan, Action bam)[] nut =
        {
            ("Gọi Boss Thế Giới",   () => Toi?.CmdAdminSummonBoss(1)),
            ("Gọi Boss Mùa Đông",   () => Toi?.CmdAdminSummonBoss(2)),
            ("Sự Kiện Tết",         () => SuKienTetUI.MoAdmin()),
            ("Sự Kiện Hoa 8/3 · 20/10", () => SuKienHoaUI.MoAdmin()),
            ("Sự Kiện Giỗ Tổ",      () => GioToUI.MoAdmin()),
            ("Sự Kiện Trao Cờ 30/4", () => TraoCoUI.MoAdmin()),
            ("Sự Kiện Hè Cua Kềnh", () => CuaKenhUI.MoAdmin()),
            ("Sự Kiện Trung Thu",   () => TrungThuUI.MoAdmin()),
            ("Sự Kiện Halloween",   () => HalloweenUI.MoAdmin()),
            ("Sự Kiện Giáng Sinh",  () => GiangSinhUI.MoAdmin()),
            ("Gỡ kẹt nhiệm vụ",     () => NhiemVuChinhUI.MoAdminGoKet()),
            ("Quét lại sổ thẻ pet", () => Toi?.CmdAdminQuetLaiSoThe()),
            ("Đất Kỷ Niệm",         () => DatKyNiemHUD.MoAdmin()),
        };
        // Two columns at x = ±270 with rows 76 units apart. The thirteenth entry (i = 12) ends up
        // on its own at (−270, 205 − 6·76 = −251).
        for (int i = 0; i < nut.Length; i++)
        {
            // The action is copied out of the array so each button's listener gets its own
            // delegate.
            var cach = nut[i].bam;
            Nut(noiDung, "B" + i, nut[i].nhan,
                new Vector2(i % 2 == 0 ? -270f : 270f, 205f - (i / 2) * 76f), new Vector2(480f, 70f), 25f, false, cach);
        }

        GhiChu("Boss Mùa Đông tự biến mất sau vài phút. Quét sổ thẻ quét cả bảng tài khoản nên server khựng một nhịp.",
            new Vector2(-30f, -322f), 1020);
    }

    // ---------------------------------------------------------------------
    // Nguy hiểm
    // ---------------------------------------------------------------------

    const string CHU_RESET = "Reset dữ liệu Bang";
    const string CHU_XOA = "XOÁ SẠCH toàn bộ dữ liệu";

    TextMeshProUGUI chuResetFam, chuXoaSach;
    /// <summary>
    /// Deadlines in unscaled seconds for the second confirming click. A value of 0 means the button
    /// is not armed.
    /// </summary>
    float henResetFam, henXoaSach;

    /// <summary>
    /// Builds the two irreversible actions. The full wipe also needs typed confirmation text.
    /// </summary>
    void VeNguyHiem()
    {
        TieuDe("Thao tác không hoàn tác được — bấm 2 lần trong 5 giây");

        GhiChu("Xoá mọi bang, thành viên, kho, nông trại bang và giải bóng đá giữa các bang. "
              + "Server báo toàn server rồi TỰ TẮT; bật lại là xoá xong.",
            new Vector2(-30f, 220f), 1020);
        NutDo(noiDung, "ResetFam", CHU_RESET, new Vector2(0f, 130f), new Vector2(560f, 80f),
            27f, BamResetFam, out chuResetFam);

        GhiChu("Xoá sạch mọi tài khoản người chơi (giữ mã quà + tài khoản admin), có sao lưu DB. "
              + "Gõ đúng \"XOA TAT CA\" vào ô dưới.",
            new Vector2(-30f, -10f), 1020);
        oXacNhanXoa = O(noiDung, "OXacNhan", new Vector2(-150f, -100f), new Vector2(480f, 70f), "XOA TAT CA", 26, false, 20);
        NutDo(noiDung, "XoaSach", CHU_XOA, new Vector2(0f, -200f), new Vector2(560f, 80f),
            27f, BamXoaSach, out chuXoaSach);
    }

    /// <summary>
    /// Two-step confirmation. The first click arms a five-second window and changes the label, and
    /// a click inside that window sends the command.
    /// </summary>
    void BamResetFam()
    {
        // Unscaled time keeps the window at real seconds even if the time scale changes. Example:
        // arming at 100 s sets the deadline to 105 s, so a click at 103 s runs the reset.
        if (Time.unscaledTime > henResetFam)
        {
            henResetFam = Time.unscaledTime + 5f;
            if (chuResetFam != null) chuResetFam.text = "BẤM LẦN NỮA ĐỂ XOÁ BANG";
            Bao("Sẽ XOÁ SẠCH mọi bang rồi tắt server. Bấm lần nữa trong 5 giây để xác nhận.");
            return;
        }
        // Disarms before sending, so a third quick click starts a new confirmation instead of
        // sending again.
        henResetFam = 0f;
        if (chuResetFam != null) chuResetFam.text = CHU_RESET;
        Toi?.CmdAdminResetFam();
    }

    void BamXoaSach()
    {
        string xn = oXacNhanXoa != null ? oXacNhanXoa.text.Trim() : "";
        // The text is checked before arming, ignoring case, so "xoa tat ca" is also accepted. The
        // same trimmed text is passed on with the command.
        if (!string.Equals(xn, "XOA TAT CA", StringComparison.OrdinalIgnoreCase))
        {
            Bao("Gõ đúng \"XOA TAT CA\" vào ô xác nhận rồi mới bấm.");
            return;
        }
        // Same five-second double-click rule as BamResetFam, with its own deadline.
        if (Time.unscaledTime > henXoaSach)
        {
            henXoaSach = Time.unscaledTime + 5f;
            if (chuXoaSach != null) chuXoaSach.text = "BẤM LẦN NỮA — XOÁ TOÀN BỘ!";
            Bao("XOÁ SẠCH mọi tài khoản và dữ liệu (có sao lưu). Server sẽ tắt. Bấm lần nữa trong 5 giây.");
            return;
        }
        henXoaSach = 0f;
        if (chuXoaSach != null) chuXoaSach.text = CHU_XOA;
        Toi?.CmdAdminXoaSachTatCa(xn);
    }

    /// <summary>
    /// Each frame, any armed deadline that has passed is cleared and its button label restored. An
    /// unanswered first click then quietly expires.
    /// </summary>
    void Update()
    {
        if (henResetFam > 0f && Time.unscaledTime > henResetFam)
        { henResetFam = 0f; if (chuResetFam != null) chuResetFam.text = CHU_RESET; }
        if (henXoaSach > 0f && Time.unscaledTime > henXoaSach)
        { henXoaSach = 0f; if (chuXoaSach != null) chuXoaSach.text = CHU_XOA; }
    }
}
