/*
 * Builds and runs a single pet-dungeon panel that survives scene loads. Mo builds the hidden panel
 * once through Dung, then shows it, clears the cached info and asks for fresh data through a
 * PlayerStats command. The JSON reply passed to NhanThongTin is stored in tt, a floor is picked
 * and the panel is redrawn. VeLai redraws everything from tt, the selected floor tangChon, the
 * chosen team doiChon, the local player's pet list and medal item counts, and Update calls it
 * every half second while the panel is shown. Buttons send PlayerStats commands, and NhanBxh
 * converts a leaderboard JSON into rows for a separate board UI.
 */
using System.Collections.Generic;
using System.Text;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Chọn tầng, đội hình thú cưng, mua lượt, vào ải + cho huy chương + bảng xếp hạng.
/// Số liệu tầng tự hiển thị theo công thức server, huy chương đang có theo túi đồ — để lúc đứng ở
/// NPC người chơi biết đang mình có gì và mình được thưởng gì.
/// </summary>
public class HamNgucUI : MonoBehaviour
{
    /// <summary>
    /// The one instance, created lazily by Mo. NhanThongTin drops data while it is null, but
    /// NhanBxh never reads it.
    /// </summary>
    static HamNgucUI may;

    /// <summary>
    /// Root panel object set by DungBang. Its active state controls visibility and whether Update
    /// redraws.
    /// </summary>
    GameObject goc;
    TextMeshProUGUI chuThongTin, chuTang, chuChiTiet, chuDoi, chuHuyChuong;
    RectTransform danhSachPet;
    Button nutVao, nutMuaLuot;
    TextMeshProUGUI chuMuaLuot;
    TMP_FontAsset fontDam, fontThuong;

    /// <summary>
    /// Last parsed info. Null means not loaded: the panel shows "Đang tải...", the buy and enter
    /// buttons are disabled and VaoAi does nothing.
    /// </summary>
    HamNgucThongTinGoi tt;
    /// <summary>
    /// 1-based floor, kept within 1..min(50, tangCaoNhat + 1) once data exists.
    /// </summary>
    int tangChon = 1;
    /// <summary>
    /// Pet ids in the order they were selected. Index 0 is the pet that receives medals, and the
    /// oldest entry is dropped when the team is full.
    /// </summary>
    readonly List<string> doiChon = new List<string>();
    /// <summary>
    /// Unscaled time after which Update may redraw again.
    /// </summary>
    float veLaiLuc;

    public static void Mo()
    {
        // Opening is ignored while a dungeon match is in progress.
        if (HamNgucTranDau.DangChoi) return;
        if (may == null)
        {
            // First open only: create the host object, keep it across scenes and build the UI,
            // which leaves it hidden.
            var go = new GameObject("HamNgucUI");
            DontDestroyOnLoad(go);
            may = go.AddComponent<HamNgucUI>();
            may.Dung();
        }
        may.goc.SetActive(true);
        // Clearing tt makes the next NhanThongTin count as the first reply, so it re-selects the
        // newest playable floor.
        may.tt = null;
        may.VeLai();
        if (PlayerStats.Instance != null) PlayerStats.Instance.CmdHamNgucXinThongTin();
    }

    public static void Dong()
    {
        if (may != null && may.goc != null) may.goc.SetActive(false);
    }

    public static void NhanThongTin(string json)
    {
        if (may == null) return;
        HamNgucThongTinGoi t = null;
        // Parse errors are swallowed, so malformed or empty JSON leaves the current state
        // untouched.
        try { t = JsonUtility.FromJson<HamNgucThongTinGoi>(json); }
        catch { }
        if (t == null) return;

        // Must be read before tt is overwritten, or every reply would look like a later one.
        bool lanDau = may.tt == null;
        may.tt = t;
        //Mở ra là chọn luôn tầng mới nhất có thể đánh được
        if (lanDau) may.tangChon = Mathf.Clamp(t.tangCaoNhat + 1, 1, 50);
        // Later replies only re-limit the current choice. With tangCaoNhat 12 the ceiling is 13,
        // so a stale tangChon of 20 becomes 13. With 50 floors cleared the ceiling stays 50.
        may.tangChon = Mathf.Clamp(may.tangChon, 1, Mathf.Min(50, t.tangCaoNhat + 1));
        may.VeLai();
    }

    public static void NhanBxh(string json)
    {
        HamNgucBxhGoi b = null;
        try { b = JsonUtility.FromJson<HamNgucBxhGoi>(json); }
        catch { }
        if (b == null) return;
        // The player's own row is marked by comparing names; without PlayerStats the empty string
        // is compared.
        string minh = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        var dong = new List<DongTalnetixDanh>();
        if (b.ds != null)
            for (int i = 0; i < b.ds.Length; i++)
            {
                var r = b.ds[i];
                // The pet asset is loaded from Resources at "Pets/" + petId. An empty id or a
                // missing asset leaves the first text line blank.
                var pet = string.IsNullOrEmpty(r.petId) ? null : Resources.Load<PetBaseData>("Pets/" + r.petId);
                // tick / 10 is shown as minutes:seconds, so tick 1234 gives 123, shown as "2:03".
                int gy = r.tick / 10;
                dong.Add(new DongTalnetixDanh
                {
                    hang = i + 1, ten = r.ten, laMinh = r.ten == minh, petId = r.petId,
                    dong1 = pet != null ? L.T(pet.petName) : "",
                    dong2 = L.F("Qua tầng trong {0}:{1:00}", gy / 60, gy % 60),
                    diem = L.F("Tầng {0}", r.tang)
                });
            }
        // Text for the player's own standing: their floor when tangCuaToi is positive, otherwise a
        // note that no floor has been cleared.
        var hangToi = BangTalnetixDanhUI.DongHangCuaMinh(dong, b.tangCuaToi > 0
            ? L.F("Bạn đang ở tầng {0} — chưa vào top {1}.", b.tangCuaToi, 20) : L.T("Bạn chưa qua tầng nào của Hầm Ngục."));
        // Hands the title, the sorting rule text, the rows, the own-standing row and an empty-list
        // message to the shared board.
        BangTalnetixDanhUI.HienDon(L.T("HẦM NGỤC THÚ CƯNG"), L.T("Xếp theo tầng cao nhất. Bằng tầng thì ai qua tầng đó nhanh hơn xếp trên."), dong, hangToi, L.T("Chưa ai vượt qua tầng nào."));
    }

    // ------------------------------------------------------------------
    // Dựng giao diện
    // ------------------------------------------------------------------

    TextMeshProUGUI Chu(Transform cha, string s, float co, Vector2 vt, Vector2 kt, TextAlignmentOptions canh, bool dam = false)
    {
        // Creates a text child anchored and pivoted at the parent's top centre, so vt offsets from
        // the top edge. It uses the bold or regular font when one was loaded.
        var g = new GameObject("Chu", typeof(RectTransform));
        g.transform.SetParent(cha, false);
        var rt = (RectTransform)g.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f); rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = vt; rt.sizeDelta = kt;
        var t = g.AddComponent<TextMeshProUGUI>();
        var f = dam ? fontDam : fontThuong;
        if (f != null) t.font = f;
        t.text = s; t.fontSize = co; t.alignment = canh;
        // Colour comes from GiaoDienChung.MauChuC with a cream default. Raycasts are off so labels
        // never block clicks on the button underneath.
        t.color = GiaoDienChung.MauChuC(cha, new Color(1f, 0.96f, 0.85f)); t.enableWordWrapping = true; t.raycastTarget = false;
        t.richText = true;
        GiaoDienChung.GanBoMau(t);
        return t;
    }

    Button Nut(Transform cha, string s, Color mau, Vector2 vt, Vector2 kt, out TextMeshProUGUI chu, float co = 22f)
    {
        // Button backed by an Image. The Image gets a sliced frame sprite when GiaoDienChung
        // provides one, and when CoC is set, LamNut restyles it and the pixel multiplier goes back
        // to 1.
        var g = new GameObject("Nut", typeof(RectTransform), typeof(Image), typeof(Button));
        g.transform.SetParent(cha, false);
        var rt = (RectTransform)g.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f); rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = vt; rt.sizeDelta = kt;
        var img = g.GetComponent<Image>();
        img.color = mau;
        var gdc = GiaoDienChung.Lay();
        if (gdc != null && gdc.theBoGoc != null)
        {
            img.sprite = gdc.theBoGoc; img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = 2f;
        }
        if (GiaoDienChung.CoC) { GiaoDienChung.LamNut(img, mau); img.pixelsPerUnitMultiplier = 1f; }
        // The label's vt/kt are overridden right after: it stretches to fill the button, inset 18
        // px left and right and 6 px top and bottom.
        chu = Chu(g.transform, s, co, Vector2.zero, kt, TextAlignmentOptions.Center, true);
        var rc = chu.rectTransform;
        rc.anchorMin = Vector2.zero; rc.anchorMax = Vector2.one; rc.pivot = new Vector2(0.5f, 0.5f);
        rc.offsetMin = new Vector2(18f, 6f); rc.offsetMax = new Vector2(-18f, -6f);
        return g.GetComponent<Button>();
    }

    void Dung()
    {
        // Must run before any Chu call so labels get the loaded fonts.
        TheTalnetixDanh.LayFont(out fontDam, out fontThuong);
        //Outfit đã gắn ngữ trên canvas — để lại fontThuong đang có thì chữ trên bảng gỗ vẽ ra font Anh
        var gdc = GiaoDienChung.Lay();
        if (gdc != null && gdc.fontChu != null) fontThuong = gdc.fontChu;

        // Framed 1280x720 panel whose close action calls Dong. It also outputs goc, which every
        // later visibility check depends on.
        var khungCha = GiaoDienChung.DungBang(transform, "HamNgucUI", "Hầm Ngục Thú Cưng", new Vector2(1280f, 720f), 300, () => Dong(), out goc);
        var kem = GiaoDienChung.KEM; var tuDam = GiaoDienChung.TD; var nau = GiaoDienChung.NAU_NEN;

        //Dòng tóm tắt: tầng cao nhất + lượt còn
        chuThongTin = GiaoDienChung.Chu(khungCha, "ThongTin", "Đang tải...", new Vector2(0f, 245f), new Vector2(1100f, 36f), 24f, nau, TextAlignmentOptions.Center);

        //Cột trái: chọn tầng
        var cotTang = GiaoDienChung.Khung(khungCha, "Tang", new Vector2(-300f, 20f), new Vector2(560f, 400f));
        // The arrows step the floor by one. DoiTang clamps the result and redraws.
        GiaoDienChung.NutVang(cotTang, "Lui", "<", new Vector2(-220f, 160f), new Vector2(70f, 56f), 30f, out _).onClick.AddListener(() => DoiTang(-1));
        GiaoDienChung.NutVang(cotTang, "Toi", ">", new Vector2(220f, 160f), new Vector2(70f, 56f), 30f, out _).onClick.AddListener(() => DoiTang(1));
        chuTang = GiaoDienChung.Chu(cotTang, "Tang", "Tầng 1", new Vector2(0f, 160f), new Vector2(330f, 54f), 34f, tuDam, TextAlignmentOptions.Center, true);
        chuChiTiet = GiaoDienChung.Chu(cotTang, "ChiTiet", "", new Vector2(0f, -32f), new Vector2(520f, 310f), 20f, kem, TextAlignmentOptions.TopLeft);

        //Cột phải: đội hình
        var cotDoi = GiaoDienChung.Khung(khungCha, "Doi", new Vector2(300f, 20f), new Vector2(560f, 400f));
        chuDoi = GiaoDienChung.Chu(cotDoi, "Doi", "", new Vector2(0f, 168f), new Vector2(520f, 40f), 23f, tuDam, TextAlignmentOptions.Center, true);

        //Danh sách pet cuộn
        var ds = new GameObject("DanhSach", typeof(RectTransform), typeof(Image), typeof(ScrollRect), typeof(RectMask2D));
        ds.transform.SetParent(cotDoi, false);
        var dsRt = (RectTransform)ds.transform;
        dsRt.anchorMin = dsRt.anchorMax = new Vector2(0.5f, 0.5f);
        dsRt.pivot = new Vector2(0.5f, 0.5f);
        dsRt.anchoredPosition = new Vector2(0f, 6f);
        dsRt.sizeDelta = new Vector2(530f, 280f);
        // Background tint depends on whether CoC styling is active.
        ds.GetComponent<Image>().color = GiaoDienChung.CoC ? new Color(0.24f, 0.31f, 0.29f, 0.06f) : new Color(0f, 0f, 0f, 0.25f);
        var noi = new GameObject("NoiDung", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        noi.transform.SetParent(ds.transform, false);
        // Content is anchored to the top and stretched to full width. The VerticalLayoutGroup
        // stacks rows, and ContentSizeFitter grows the height to the rows' preferred total so the
        // ScrollRect has something to scroll.
        danhSachPet = (RectTransform)noi.transform;
        danhSachPet.anchorMin = new Vector2(0f, 1f); danhSachPet.anchorMax = new Vector2(1f, 1f);
        danhSachPet.pivot = new Vector2(0.5f, 1f); danhSachPet.sizeDelta = Vector2.zero;
        var vlg = noi.GetComponent<VerticalLayoutGroup>();
        vlg.spacing = 6f; vlg.padding = new RectOffset(6, 6, 6, 6);
        vlg.childControlWidth = true; vlg.childControlHeight = false; vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
        noi.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var sr = ds.GetComponent<ScrollRect>();
        sr.horizontal = false; sr.vertical = true; sr.viewport = dsRt; sr.content = danhSachPet;
        // Clamped stops the list from being dragged past its ends.
        sr.movementType = ScrollRect.MovementType.Clamped; sr.scrollSensitivity = 30f;

        //Nút lên huy chương — 3 loại, mỗi bấm dùng tối đa 10 cái
        string[] tenLoai = { "Công", "Thủ", "Máu" };
        for (int i = 0; i < 3; i++)
        {
            // Copies the type (1..3) into a per-iteration local. A lambda capturing i would see
            // the loop's final value, so every button would send 4.
            int loai = i + 1;
            // The three buttons sit at x = -172, 0 and 172.
            GiaoDienChung.NutVang(cotDoi, "HC" + loai, "+10 HC " + tenLoai[i], new Vector2((i - 1) * 172f, -168f), new Vector2(162f, 48f), 18f, out _)
                .onClick.AddListener(() => DungHuyChuong(loai));
        }
        chuHuyChuong = GiaoDienChung.Chu(khungCha, "HuyChuong", "", new Vector2(0f, -207f), new Vector2(1160f, 46f), 18f, nau, TextAlignmentOptions.Center);

        nutVao = GiaoDienChung.NutVang(khungCha, "VaoAi", "VÀO ẢI", new Vector2(-330f, -268f), new Vector2(280f, 72f), 30f, out _);
        nutVao.onClick.AddListener(VaoAi);
        nutMuaLuot = GiaoDienChung.NutVang(khungCha, "MuaLuot", "", new Vector2(0f, -268f), new Vector2(340f, 64f), 20f, out chuMuaLuot);
        nutMuaLuot.onClick.AddListener(() => { if (PlayerStats.Instance != null) PlayerStats.Instance.CmdHamNgucMuaLuot(); });
        GiaoDienChung.NutVang(khungCha, "Bxh", "Bảng xếp hạng", new Vector2(330f, -268f), new Vector2(280f, 64f), 22f, out _)
            .onClick.AddListener(() => { if (PlayerStats.Instance != null) PlayerStats.Instance.CmdHamNgucXinBxh(); });

        // Stays hidden until Mo activates it.
        goc.SetActive(false);
    }

    // ------------------------------------------------------------------
    // Vẽ lại
    // ------------------------------------------------------------------

    void DoiTang(int d)
    {
        // Without data only floor 1 is reachable.
        int gioiHan = tt != null ? Mathf.Min(50, tt.tangCaoNhat + 1) : 1;
        tangChon = Mathf.Clamp(tangChon + d, 1, gioiHan);
        VeLai();
    }

    void ChonPet(string guid)
    {
        // Clicking a selected pet removes it, so each row toggles.
        if (doiChon.Contains(guid)) doiChon.Remove(guid);
        else
        {
            // The team limit depends on the selected floor.
            int toiDa = HamNgucConfig.SoPetToiDa(tangChon);
            if (doiChon.Count >= toiDa) doiChon.RemoveAt(0); //Đầy thì bỏ con chọn lâu nhất
            doiChon.Add(guid);
        }
        VeLai();
    }

    void DungHuyChuong(int loai)
    {
        if (PlayerStats.Instance == null) return;
        // Medals need a target, which is the first selected pet.
        if (doiChon.Count == 0) { GameNotice.Show("Hãy chọn một thú cưng trong danh sách trước!", GameNotice.Kind.Warn); return; }
        //Lên cho con số [1] trong đội hình
        PlayerStats.Instance.CmdHamNgucDungHuyChuong(loai, 10, doiChon[0]);
    }

    void VaoAi()
    {
        // Entering requires loaded info, at least one pet and attempts left, checked in that
        // order.
        if (PlayerStats.Instance == null || tt == null) return;
        if (doiChon.Count == 0) { GameNotice.Show("Hãy chọn thú cưng ra trận!", GameNotice.Kind.Warn); return; }
        if (tt.luotCon <= 0) { GameNotice.Show("Hôm nay bạn đã hết lượt Hầm Ngục!", GameNotice.Kind.Warn); return; }
        // Sends the floor and the team ids in selection order.
        PlayerStats.Instance.CmdHamNgucBatDau(tangChon, doiChon.ToArray(), 1);
    }

    void Update()
    {
        if (goc == null || !goc.activeSelf) return;
        // Unscaled time keeps the half-second redraw running even when timeScale is 0.
        if (Time.unscaledTime < veLaiLuc) return;
        veLaiLuc = Time.unscaledTime + 0.5f;
        VeLai();
    }

    /// <summary>
    /// Finds the item by file name, then counts it by its display itemName. Returns 0 if the item
    /// or the inventory is missing.
    /// </summary>
    static int DemMon(string file)
    {
        var it = ItemData.FindItem(file);
        return it != null && InventoryManager.Instance != null ? InventoryManager.Instance.GetItemCount(it.itemName) : 0;
    }

    void VeLai()
    {
        if (goc == null) return;
        chuThongTin.text = tt == null
            ? "Đang tải..."
            : string.Format("Tầng cao nhất: <b>{0}/{1}</b>   ·   Lượt hôm nay: <b>{2}</b>", tt.tangCaoNhat, 50, tt.luotCon);
        chuMuaLuot.text = tt == null
            ? "Mua lượt"
            : string.Format("Mua lượt ({0} KC) — còn {1}", tt.giaMuaLuot, tt.luotMuaCon);
        // The buy button is disabled without data or when no purchases remain.
        nutMuaLuot.interactable = tt != null && tt.luotMuaCon > 0;

        //Số liệu + thưởng của TẦNG ĐANG CHỌN — khác tầng cao nhất khi đang xem xét trước
        bool laTangMoi = tt == null || tangChon > tt.tangCaoNhat;
        // Floors that LaTangTrum reports get an orange "(Trùm)" tag.
        chuTang.text = string.Format("Tầng {0}", tangChon) + (HamNgucConfig.LaTangTrum(tangChon) ? " <color=#FFB347>(Trùm)</color>" : "");
        int mauDauTien, congDauTien, thuDauTien;
        // Monster stats shown are those of wave 1 for the selected floor.
        HamNgucConfig.ChiSoQuaiCan(tangChon, 1, out mauDauTien, out congDauTien, out thuDauTien);
        var ct = new StringBuilder();
        ct.AppendLine(string.Format("<b>Quái đợt 1:</b> máu {0:N0} · công {1:N0} · thủ {2}", mauDauTien, congDauTien, thuDauTien));
        // Shows the monster count of wave 1 and of wave 5, with 5 waves fixed in the text.
        ct.AppendLine(string.Format("<b>Số quái:</b> {0} → {1} con mỗi đợt, {2} đợt", HamNgucConfig.SoQuai(tangChon, 1),
            HamNgucConfig.SoQuai(tangChon, 5), 5));
        ct.AppendLine(string.Format("<b>Thú cưng ra trận:</b> tối đa {0} con", HamNgucConfig.SoPetToiDa(tangChon)));
        ct.AppendLine();
        if (laTangMoi)
        {
            // The same medal count applies to each of the three types. The preview shows hc
            // attack, hc defence and hc×10 health, so hc 4 reads +4/+4/+40.
            int hc = HamNgucConfig.HuyChuongLanDau(tangChon);
            ct.AppendLine("<color=#FFD24A><b>THƯỞNG LẦN ĐẦU</b></color>");
            ct.AppendLine(string.Format("• Huy chương Công, Thủ, Máu: {0} cái mỗi loại", hc));
            ct.AppendLine(string.Format("   <size=85%>(+{0} công, +{1} thủ, +{2} máu vĩnh viễn)</size>",
                hc, hc, hc * 10));
            ct.AppendLine(string.Format("• {0:N0} xu", HamNgucConfig.XuLanDau(tangChon)));
            // Boss floors also list 3 pet shards, and floors flagged by TangTangHopThuCung list a
            // pet box.
            if (HamNgucConfig.LaTangTrum(tangChon)) ct.AppendLine(string.Format("• {0} Mảnh Thú Cưng", 3));
            if (HamNgucConfig.TangTangHopThuCung(tangChon)) ct.AppendLine("• 1 Hộp Thú Cưng");
        }
        else
        {
            // Floors already cleared only preview the replay coins and pet food.
            ct.AppendLine("<color=#9ED8FF><b>THƯỞNG QUA LẠI</b></color>");
            ct.AppendLine(string.Format("• {0:N0} xu", HamNgucConfig.XuQuaLai(tangChon)));
            ct.AppendLine(string.Format("• {0} quả nuôi thú cưng", HamNgucConfig.QuaNuoiPetQuaLai(tangChon)));
        }
        ct.AppendLine();
        ct.AppendLine("<size=85%><color=#B8C0CC>Thú cưng tự đánh. Bạn chạy nhặt tinh thể, mua nâng cấp, dùng chiêu hỗ trợ. "
            + string.Format("Bị quái chạm: choáng, rơi tinh thể và mất {0} sức khoẻ.</color></size>", 3));
        chuChiTiet.text = ct.ToString();

        //Đội hình
        int toiDa = HamNgucConfig.SoPetToiDa(tangChon);
        while (doiChon.Count > toiDa) doiChon.RemoveAt(0);
        // The team was trimmed from the front just above, so moving to a floor with a smaller
        // limit drops the oldest picks.
        chuDoi.text = string.Format("Đội hình ({0}/{1}) — bấm để chọn", doiChon.Count, toiDa);

        // Pets come from the local player's PlayerPetManager. Any missing link leaves ds null.
        var ppm = PlayerStats.Instance != null ? PlayerStats.Instance.GetComponent<PlayerPetManager>() : null;
        var ds = ppm != null && ppm.petSystemData != null ? ppm.petSystemData.pets : null;

        //Dựng lại danh sách chỉ khi dữ liệu pet đổi — mỗi khung vẽ lại cả chục dòng là sinh rác + tụt FPS
        var dauVan = new StringBuilder();
        // Fingerprint of every field shown in a row, including team position, so leveling, medals
        // or selection changes all trigger a rebuild.
        if (ds != null)
            foreach (var p in ds) if (p != null)
            dauVan.Append(p.id).Append(p.currentLevel).Append(p.starLevel).Append(p.hnAtk).Append(p.hnDef).Append(p.hnHp).Append(doiChon.IndexOf(p.id)).Append('|');
        // Compared against the fingerprint the current rows were built from.
        if (dauVan.ToString() != dauVanCu)
        {
            dauVanCu = dauVan.ToString();

            // Clears old rows back to front before rebuilding.
            for (int i = danhSachPet.childCount - 1; i >= 0; i--) Destroy(danhSachPet.GetChild(i).gameObject);
            if (ds != null)
            {
                //Pet đã thả đi vẫn còn trong đội hình thì bỏ khỏi đội trước khi vẽ dòng
                doiChon.RemoveAll(gid => ds.Find(p => p != null && p.id == gid) == null);

                var sapXep = new List<GameSave.PlayerPetData>(ds);
                // Pets whose base asset cannot be loaded are left out, since their stats and name
                // cannot be computed.
                sapXep.RemoveAll(p => p == null || Resources.Load<PetBaseData>("Pets/" + p.petId) == null);
                // Sorts by computed attack, highest first.
                sapXep.Sort((a, b) =>
                {
                    var ua = PetConfig.TinhChiSo(Resources.Load<PetBaseData>("Pets/" + a.petId), a, 0f).atk;
                    var ub = PetConfig.TinhChiSo(Resources.Load<PetBaseData>("Pets/" + b.petId), b, 0f).atk;
                    return ub.CompareTo(ua);
                });
                foreach (var p in sapXep)
                {
                    var bd = Resources.Load<PetBaseData>("Pets/" + p.petId);
                    var cs = PetConfig.TinhChiSo(bd, p, 0f);
                    // Team position, shown 1-based as [n]. A pet not in the team gets an empty
                    // slot "[  ]".
                    int vt = doiChon.IndexOf(p.id);
                    // The medal suffix shows attack/defence/health medals only when at least one
                    // is nonzero.
                    string hcTrenPet = p.hnAtk + p.hnDef + p.hnHp > 0 ? "  <color=#FFD24A>HC +" + p.hnAtk + "/" + p.hnDef + "/" + p.hnHp + "</color>" : "";
                    string nhan = (vt >= 0 ? "<color=#8FE3A8>[" + (vt + 1) + "]</color> " : "[  ] ")
                        + string.Format("<b>{0}</b>  cấp {1} · {2} sao\n", L.T(bd.petName), p.currentLevel, p.starLevel)
                        + string.Format("<size=85%>công {0:N0} · máu {1:N0} · thủ {2:N0}{3}</size>", cs.atk, cs.hp, cs.def, hcTrenPet);
                    // Each row's click toggles this pet's id through ChonPet, which redraws.
                    string guid = p.id;
                    // Selected pets get a green button, the others a dark one.
                    Nut(danhSachPet, nhan, vt >= 0 ? new Color(0.2f, 0.36f, 0.24f) : new Color(0.17f, 0.19f, 0.24f),
                        Vector2.zero, new Vector2(520f, 64f), out var chu, 20f).onClick.AddListener(() => ChonPet(guid));
                    chu.alignment = TextAlignmentOptions.Left;
                }
            }
            // Placeholder when the rebuilt list has no rows.
            if (danhSachPet.childCount == 0)
                Chu(danhSachPet, "Bạn chưa có thú cưng nào.", 22f, Vector2.zero, new Vector2(520f, 60f), TextAlignmentOptions.Center);
        }

        // Medal counts come from the inventory, one item file per type.
        int k = DemMon("HC_HamNguc_Cong");
        int th = DemMon("HC_HamNguc_Thu");
        int ma = DemMon("HC_HamNguc_Mau");
        chuHuyChuong.text = string.Format("Huy chương đang có — Công: <b>{0}</b> · Thủ: <b>{1}</b> · Máu: <b>{2}</b>\n", k, th, ma)
                          + "<size=85%>Cộng vĩnh viễn cho thú cưng số [1] trong đội đang chọn (mỗi lần bấm dùng tối đa 10 cái).</size>";
        // Same conditions that VaoAi checks.
        nutVao.interactable = tt != null && doiChon.Count > 0 && tt.luotCon > 0;
    }

    /// <summary>
    /// Fingerprint the current rows were built from, starting empty.
    /// </summary>
    string dauVanCu = "";
}
