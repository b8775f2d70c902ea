/*
 * Each update, this code decides which quest marker to draw over each known NPC and which single
 * nearby target gets the floating greet button. CapNhatDauVaNutChao walks the cached id list from
 * TatCaMa and looks each NPC up in the player's own scene. It asks ViecCua for that NPC's state
 * and draws the marker through VeDau. It also weighs moving targets (butterflies, the helper,
 * dogs, other players), but only while the progress TD sits at the matching quest and step. The
 * closest candidate inside the configured radius wins, and fields such as maNutChao, buomNut,
 * choNut, nguoiNut and nguoiKy record what was picked. Instance helpers keep sprite, marker and
 * chat-bubble lookups in per-id dictionaries.
 */
using System.Collections.Generic;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Dấu chấm than trên đầu NPC nhận nhiệm vụ (chỉ người ở đúng đoạn nhiệm vụ mới thấy),
///   và nút chào hiện khi lại gần. Gắn lên nhân vật mình, ổn định theo scene và độ sâu của hình.</summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Maps quest numbers 16 through 39 to their static flags; any other number, for example 15 or
    /// 40, falls to the default and returns false.
    /// </summary>
    static bool VuaXong(int nv)
    {
        switch (nv)
        {
            case 39: return vuaXongNv39;
            case 38: return vuaXongNv38;
            case 37: return vuaXongNv37;
            case 36: return vuaXongNv36;
            case 35: return vuaXongNv35;
            case 34: return vuaXongNv34;
            case 33: return vuaXongNv33;
            case 32: return vuaXongNv32;
            case 31: return vuaXongNv31;
            case 30: return vuaXongNv30;
            case 29: return vuaXongNv29;
            case 28: return vuaXongNv28;
            case 27: return vuaXongNv27;
            case 26: return vuaXongNv26;
            case 25: return vuaXongNv25;
            case 24: return vuaXongNv24;
            case 23: return vuaXongNv23;
            case 22: return vuaXongNv22;
            case 21: return vuaXongNv21;
            case 20: return vuaXongNv20;
            case 19: return vuaXongNv19;
            case 18: return vuaXongNv18;
            case 17: return vuaXongNv17;
            case 16: return vuaXongNv16;
            default: return false;
        }
    }

    // Vị trí của người này trong danh sách người ở nhiệm vụ 19, -1 nếu không có.
    static int KeTinDon(NvChinhTienDo td, string ma)
    {
        // A negative index means the id is not in the quest 19 table, and a null progress gives -1
        // too. Otherwise the index is looked up in tdNguoi: if ChiSo gives 2 and tdNguoi is [5, 2,
        // 0, 1], the result is 1.
        int c = NhiemVu19DuLieu.ChiSo(ma);
        return c < 0 || td == null ? -1 : td.tdNguoi.IndexOf(c);
    }

    // Số người trong danh sách nhiệm vụ 19 mà mình đã hỏi.
    static int SoDaHoiNv19(NvChinhTienDo td)
    {
        int n = 0;
        // Negative entries are skipped. An entry counts only when that person's ma from NGUOI is
        // in nghe, so a repeated entry would be counted twice. td must not be null here.
        foreach (int v in td.tdNguoi)
            if (v >= 0 && td.nghe.Contains(NhiemVu19DuLieu.NGUOI[v].ma)) n++;
        return n;
    }

    // Đã hỏi đủ cả bốn người.
    static bool DaHoiDuNv19(NvChinhTienDo td) =>
        td.tdNguoi.Count == 4 && SoDaHoiNv19(td) >= 4;

    // Đã nghe đủ mọi người trong danh sách phụ của nhiệm vụ 8.
    static bool DaNgheDuNv8(NvChinhTienDo td)
    {
        // Returns true for an empty NGUOI_NHO; td must not be null.
        foreach (NhiemVu8DuLieu.Nguoi nguoi in NhiemVu8DuLieu.NGUOI_NHO)
            if (!td.nghe.Contains(nguoi.ma)) return false;
        return true;
    }

    // Đưa được thư chưa.
    static bool DuaThuDuoc(string ma)
    {
        NvChinhTienDo td = TD;
        int c = NhiemVu7DuLieu.ChiSoNhan(ma);
        // All checks must hold: quest 7 at step 1, the id is a known recipient, it has been heard,
        // and its recipient index is not yet in daGiao.
        return td != null && td.nv == 7 && td.buoc == 1 && c >= 0 && td.nghe.Contains(ma) && !td.daGiao.Contains(c);
    }

    /// <summary>Thư nào đang nhắn trả nhưng người nhận chưa đưa tận tay.</summary>
    static List<int> ThuDangCam(NvChinhTienDo td)
    {
        List<int> ds = new List<int>();
        // Outside quest 7 step 1 the result is an empty list, never null.
        if (td == null || td.nv != 7 || td.buoc != 1) return ds;
        // Letters are numbered 0 to 4. A letter is listed when it is not in thuHong and no
        // recipient has it yet. For example, thuHong {1} with letter 3 already given yields [0, 2,
        // 4].
        for (int x = 0; x < 5; x++)
            if (!td.thuHong.Contains(x) && NguoiNhanSap(td, x) < 0) ds.Add(x);
        return ds;
    }

    // Người nhận đã được giao thư số x, -1 nếu chưa có ai.
    static int NguoiNhanSap(NvChinhTienDo td, int x)
    {
        // daGiao holds recipient indices, and thuSap indexed by recipient gives that recipient's
        // letter number. Out-of-range indices are ignored, and the first match is returned.
        foreach (int ma in td.daGiao)
            if (ma >= 0 && ma < td.thuSap.Count && td.thuSap[ma] == x) return ma;
        return -1;
    }

    static bool CoViecGap()
    {
        // With no progress, quest 1's giver is the one checked. Only the two states below count as
        // urgent.
        NhiemVuChinhUI.Viec v = ViecCua(NhiemVuChinhDuLieu.NguoiGiao(TD != null ? TD.nv : 1));
        return v == NhiemVuChinhUI.Viec.NhanNhiemVu || v == NhiemVuChinhUI.Viec.VeTraLoi;
    }

    static List<string> TatCaMa()
    {
        // The static list is filled on the first call and reused afterwards. Ids from NHAN_CHUNG
        // and KHACH are added only if not already present; NPC table entries are added without
        // that check.
        if (TAT_CA_MA.Count == 0)
        {
            TAT_CA_MA.Add("NPCMayorInteraction");
            TAT_CA_MA.Add("NPC_Wanderer");   // Ông Lão Lang Thang: giao NV15, NV26, là chặng của NV29, NV31, NV38
            foreach (NhiemVuChinhDuLieu.NpcGioiThieu npc in NhiemVuChinhDuLieu.NPC) TAT_CA_MA.Add(npc.ma);
            foreach (NhiemVu2DuLieu.NhanChung nc in NhiemVu2DuLieu.NHAN_CHUNG)
                if (!TAT_CA_MA.Contains(nc.ma)) TAT_CA_MA.Add(nc.ma);
            foreach (NhiemVu3DuLieu.Khach k in NhiemVu3DuLieu.KHACH)
                if (!TAT_CA_MA.Contains(k.ma)) TAT_CA_MA.Add(k.ma);
        }
        return TAT_CA_MA;
    }

    /// <summary>
    /// True while any dialog or panel reference is set; it is used below to hide the greet button
    /// while one is open.
    /// </summary>
    bool DangMoBang => hoiThoai != null || bang != null || bangDung != null || bangXep != null || soGo != null || bangNhac != null
        || bangGhep != null || bangKhan != null || bangKbb != null || bangRen != null || bangLat != null
        || bangKhai != null || bangGac != null || bangCan != null || bangKhoa != null || bangNuoc != null || bangDuoc != null || bangSong != null || bangRuong != null || bangBua != null || bangCau != null || bangXe != null || bangBr != null || bangLk != null || bangKc != null || bangCh != null;

    // Hiện dấu chấm than trên đầu NPC nhận nhiệm vụ (chỉ ở đúng đoạn đó) và nút chào khi người mình lại gần.
    void CapNhatDauVaNutChao(PlayerStats me)
    {
        // maGan and xaNhat hold the best candidate so far. Distances stay squared and are compared
        // with banKinh squared, so no square root is needed. With banKinh 2 the limit is 4, and an
        // offset of (1, 1.5) gives 3.25, which is inside.
        string maGan = null;
        float xaNhat = float.MaxValue;
        Scene oMinh = me != null ? me.gameObject.scene : default;
        float banKinh = NhiemVuChinhConfig.Lay().banKinhHienNut;
        foreach (string ma in TatCaMa())
        {
            // When me or goi is null, npc is null and v is Khong, yet VeDau is still called for
            // every id.
            Transform npc = me != null && goi != null ? NhiemVuChinhDuLieu.TimNPCTrongScene(ma, oMinh) : null;
            Viec v = npc != null ? ViecCua(ma) : Viec.Khong;
            VeDau(ma, npc, v);
            if (v == Viec.Khong || npc == null) continue;
            // The Vector3 difference converts to Vector2, dropping z, so depth does not affect
            // distance.
            Vector2 diem = npc.position - me.transform.position;
            float d = diem.sqrMagnitude;
            // The strict comparison lets an earlier id keep the spot on a tie, so TatCaMa order
            // breaks ties. Later candidate groups replace it only when strictly closer.
            if (d <= banKinh * banKinh && d < xaNhat)
            {
                xaNhat = d;
                maGan = ma;
            }
        }

        // Bướm đêm nhỏ hơn NPC và đổi chỗ liên tục, nên xét riêng để nút chào bắt được ở tay.
        buomNut = null;
        // Butterflies are candidates only in quest 6 step 1 while choVot is false.
        if (me != null && TD != null && TD.nv == 6 && TD.buoc == 1 && !choVot)
            foreach (ButterflyAI b in BuomTrongScene(oMinh))
            {
                if (b == null || !b.isActiveAndEnabled) continue;
                Vector2 diem = (Vector2)(b.transform.position - me.transform.position);
                float d = diem.sqrMagnitude;
                if (d <= banKinh * banKinh && d < xaNhat) { xaNhat = d; maGan = MA_BUOM; buomNut = b; }
            }

        // The helper needs NhinThay. Its marker is drawn whatever the distance; only the button
        // choice uses the radius.
        Transform nguoiGiup = me != null && giupViec != null && giupViec.NhinThay ? giupViec.transform : null;
        Viec vGiup = nguoiGiup != null ? ViecGiupViec() : Viec.Khong;
        VeDau(MA_GIUP_VIEC, nguoiGiup, vGiup);
        if (vGiup != Viec.Khong && nguoiGiup != null)
        {
            Vector2 diemGiup = (Vector2)(nguoiGiup.position - me.transform.position);
            float dGiup = diemGiup.sqrMagnitude;
            if (dGiup <= banKinh * banKinh && dGiup < xaNhat) { xaNhat = dGiup; maGan = MA_GIUP_VIEC; }
        }

        choNut = null;
        // Dogs count only in quest 4 step 1 with at least one xuong and choChoAn false.
        if (me != null && TD != null && TD.nv == 4 && TD.buoc == 1 && TD.xuong > 0 && !choChoAn)
            foreach (DogAI c in ChoTrongScene(oMinh))
            {
                if (c == null || !c.isActiveAndEnabled) continue;
                Vector2 diem = (Vector2)(c.transform.position - me.transform.position);
                float d = diem.sqrMagnitude;
                if (d <= banKinh * banKinh && d < xaNhat) { xaNhat = d; maGan = MA_CHO; choNut = c; }
            }

        nguoiNut = null;
        // Quest 10 step 1 only, skipping self, inactive players and those whose nvDaNhanKhan is
        // already true.
        if (me != null && TD != null && TD.nv == 10 && TD.buoc == 1 && !choKetQua)
            foreach (PlayerStats ng in NguoiTrongScene(oMinh))
            {
                if (ng == null || ng == me || !ng.isActiveAndEnabled) continue;
                if (ng.nvDaNhanKhan.Value) continue;   // đã được xem tên
                Vector2 diem = (Vector2)(ng.transform.position - me.transform.position);
                float d = diem.sqrMagnitude;
                if (d <= banKinh * banKinh && d < xaNhat) { xaNhat = d; maGan = MA_NGUOI; nguoiNut = ng; }
            }

        // Nhiệm vụ ký tên: người ở gần chưa ký thì hỏi bằng nút chào.
        nguoiKy = null;
        if (me != null && TD != null && TD.nv == 18 && TD.buoc == 1)
        {
            // Scanning pauses only while choKy is set and henChoKy has not passed; after that time
            // it resumes even if choKy is still true.
            bool cho = choKy && Time.unscaledTime < henChoKy;
            if (!cho)
                foreach (PlayerStats ng in NguoiTrongScene(oMinh))
                {
                    if (ng == null || ng == me || !ng.isActiveAndEnabled) continue;
                    // Signatures are matched by playerName, so two players with the same name
                    // share one entry.
                    if (TD.kyTen.Contains(ng.playerName.Value)) continue;   // bỏ người đã ký
                    Vector2 diem = (Vector2)(ng.transform.position - me.transform.position);
                    float d = diem.sqrMagnitude;
                    if (d <= banKinh * banKinh && d < xaNhat) { xaNhat = d; maGan = MA_KY; nguoiKy = ng; }
                }
        }
        // DamBaoNutChao runs only when the button must show; if the button still does not exist,
        // nothing more is done.
        bool hien = maGan != null && !DangMoBang;
        if (hien) DamBaoNutChao();
        if (nutChao == null) return;
        nutChao.gameObject.SetActive(hien);
        if (!hien) return;
        // Kept so the click handling knows which id, or special marker id, was chosen.
        maNutChao = maGan;
        // The first matching branch sets the label. Special markers for player targets come first,
        // then quest sub-steps, the dog, butterfly and helper, then giver or receiver, then
        // per-quest fallbacks, with "Chào hỏi" as the default. For example, in quest 19 step 1 a
        // listed person gets "Hỏi chuyện" even if also a receiver. Every label goes through L.T.
        chuNutChao.text = maGan == MA_NGUOI ? L.T("Trao khăn") : maGan == MA_KY ? L.T("Xin chữ ký") : TD != null && TD.nv == 19 && TD.buoc == 1 && KeTinDon(TD, maGan) >= 0 ? L.T("Hỏi chuyện")
            : TD != null && TD.nv == 17 && TD.buoc == 1 && NhiemVu17DuLieu.ChiSoBen(maGan) >= 0
                ? (TD.hgCam >= 0 && TD.hgCam != NhiemVu17DuLieu.ChiSoBen(maGan) ? L.T("Đưa lời") : L.T("Hỏi chuyện"))
            : TD != null && TD.nv == 15 && TD.buoc == 1 && NguoiDoiCo(TD, maGan) != -1 && !(vuaXongNv14 && maGan == "NPC_UpgradeEquipment")
            ? L.T("Đổi đồ") : TD != null && TD.nv == 11 && TD.buoc == 1 && NhiemVu11DuLieu.ChiSo(maGan) == TD.kbbNguoi ? L.T("Kéo Búa Bao")
            : TD != null && TD.nv == 29 && TD.buoc == 1 && NhiemVu29DuLieu.ChiSo(maGan) >= 0 && maGan != "NPCSummerEventInteraction"
                && !(vuaXongNv28 && maGan == "NPCLuckyWheelInteraction") ? (TD.nghe.Contains(maGan) ? L.T("Tặng món") : L.T("Hỏi món"))
            : TD != null && TD.nv == 31 && TD.buoc == 1 && NhiemVu31DuLieu.NhanDuoc(maGan) && !(vuaXongNv30 && maGan == "NPCElectionInteraction") ? L.T("Trả đồ")
            : TD != null && TD.nv == 33 && TD.buoc == 1 && TD.khQuen && NhiemVu33DuLieu.ViTri(TD.khCau, maGan) >= 0
                && !(vuaXongNv32 && maGan == "NPCLuckyWheelInteraction") ? L.T("Phiên dịch")
            : TD != null && TD.nv == 38 && TD.buoc == 1 && TinCuaNguoi(TD, maGan) >= 0
                && !(vuaXongNv37 && maGan == "NPC_BlackMarket") ? L.T("Hỏi chuyện")
            : maGan == MA_CHO ? L.T("Cho ăn") : maGan == MA_BUOM ? L.T("Vợt") : maGan == MA_GIUP_VIEC ? (TD != null && TD.monCam > 0 ? L.T("Đưa liềm") : L.T("Dẫn đi"))
            : TD != null && TD.nv == 5 && maGan == "NPC_UpgradeEquipment" ? L.T("Lấy liềm")
            : maGan == "NPCMayorInteraction" ? L.T("Nhiệm vụ") : TD != null && maGan == NhiemVuChinhDuLieu.NguoiGiao(TD.nv) ? L.T("Nhiệm vụ")
            : TD != null && maGan == NguoiNhanViec(TD.nv) ? L.T("Nhiệm vụ")
            : TD != null && TD.nv > 41 && NhiemVuThuGom.La(TD.nv) && maGan == NhiemVuChinhDuLieu.NguoiGiao(TD.nv - 1) ? L.T("Nhiệm vụ")
            : (TD != null && TD.nv == 13 && NhiemVu13DuLieu.ChiSo(maGan) >= 0) ? L.T("Hỏi chuyện")
            : (TD != null && TD.nv == 8 && NhiemVu8DuLieu.ChiSoNguoi(maGan) >= 0) ? L.T("Nghe ngân")
            : (TD != null && TD.nv == 7 && NhiemVu7DuLieu.ChiSoGiu(maGan) >= 0) ? (!DuaThuDuoc(maGan) ? L.T("Hỏi chuyện") : L.T("Đưa thư"))
            : (TD != null && TD.nv == 3) ? L.T("Mời dự tiệc") : (TD != null && TD.nv == 2) ? L.T("Hỏi chuyện") : L.T("Chào hỏi");

        // Special ids resolve to their stored references; any other id is looked up again in the
        // player's scene.
        Transform dich = maGan == MA_NGUOI ? (nguoiNut != null ? nguoiNut.transform : null) : (maGan == MA_KY ? (nguoiKy != null ? nguoiKy.transform : null) : maGan == MA_CHO ? (choNut != null ? choNut.transform : null) : maGan == MA_BUOM ? (buomNut != null ? buomNut.transform : null) : maGan == MA_GIUP_VIEC ? (giupViec != null ? giupViec.transform : null) : NhiemVuChinhDuLieu.TimNPCTrongScene(maGan, oMinh));
        Camera cam = Camera.main;
        // Without a target or a main camera, the button is hidden for this update.
        if (dich == null || cam == null) { nutChao.gameObject.SetActive(false); return; }
        SpriteRenderer hinh = HinhCua(maGan, dich);
        // The button sits 0.05 below the sprite's bottom edge at z 0, or 0.2 below the pivot when
        // there is no sprite.
        Vector3 vuaNgay = hinh != null && hinh.sprite != null ? new Vector3(hinh.bounds.center.x, hinh.bounds.min.y - 0.05f, 0f) : dich.position - new Vector3(0f, 0.2f, 0f);
        canvasNoi.transform.position = vuaNgay;   // ngay dưới chân NPC, không che tên
        // The camera is assigned only when it changed.
        if (canvasNoi.worldCamera != cam) canvasNoi.worldCamera = cam;
        // The NPC's sorting layer is copied, with order +40, so the button draws over that sprite.
        if (hinh != null) { canvasNoi.sortingLayerID = hinh.sortingLayerID; canvasNoi.sortingOrder = hinh.sortingOrder + 40; }

        // NPC gặp lại khi đang làm từng nhiệm vụ, ngoài người giao.
        string NguoiNhanViec(int nv)
        {
            // Quests 7 to 40 have a receiver, and some NPCs recur across quests. Other numbers
            // give null, which never equals the non-null maGan, so that branch is skipped.
            switch (nv)
            {
                case 7: return "NPCSpringEventInteraction";
                case 8: return "NightHunterNPC";
                case 9: return "NPCMerchantInteraction";
                case 10: return "NPC_GemUpgrade";
                case 11: return "NPC_WinterEvent";
                case 12: return "NPCLuckyWheelInteraction";
                case 13: return "NPC_Digger";
                case 14: return "PrisonWardenNPC";
                case 15: return "NPC_UpgradeEquipment";
                case 16: return "NPC_Wanderer";
                case 17: return "NPCPetUpgradeInteraction";
                case 18: return "NPCSpringEventInteraction";
                case 19: return "NPCElectionInteraction";
                case 20: return "NPCSummerEventInteraction";
                case 21: return "WorldBossNPC";
                case 22: return "NPC_LandLord";
                case 23: return "NPC_BlackMarket";
                case 24: return "NPC_AutumnEvent";
                case 25: return "NPC_HamNguc";
                case 26: return "SurvivalRegisterNPC";
                case 27: return "NPC_Wanderer";
                case 28: return "NPC_EquipmentShop";
                case 29: return "NPCLuckyWheelInteraction";
                case 30: return "NPCSummerEventInteraction";
                case 31: return "NPCElectionInteraction";
                case 32: return "NPCArenaInteraction";
                case 33: return "NPCLuckyWheelInteraction";
                case 34: return "NPCMerchantInteraction";
                case 35: return "PrisonWardenNPC";
                case 36: return "NPCShopInteraction";
                case 37: return "NPC_UpgradeEquipment";
                case 38: return "NPC_BlackMarket";
                case 39: return "NPCArenaInteraction";
                case 40: return "NPC_LandLord";
                default: return null;
            }
        }
    }

    // Bong bong chat cua NPC: lay tu truong chatBubble cua script cung ten, hoac cac con co ten bubble/chat/bongbong.
    bool DangNoi(string ma, Transform npc)
    {
        // The cached list is rebuilt when the id is new or any cached object was destroyed.
        if (npc == null) return false;
        if (!bongBong.TryGetValue(ma, out List<GameObject> ds) || ds.Exists(g => g == null))
        {
            ds = new List<GameObject>();
            foreach (MonoBehaviour mb in npc.GetComponents<MonoBehaviour>())
            {
                // Only a component whose type name equals the id is read. Its chatBubble field is
                // fetched by reflection whatever its visibility, and kept when it is a live
                // GameObject.
                if (mb == null || mb.GetType().Name != ma) continue;
                System.Reflection.FieldInfo tr = mb.GetType().GetField("chatBubble", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (tr != null && tr.GetValue(mb) is GameObject ct && ct != null) ds.Add(ct);
            }
            // Inactive children are included and the root is skipped. Names match
            // case-insensitively and must carry a UI Graphic or SpriteRenderer; duplicates are not
            // added.
            foreach (Transform t in npc.GetComponentsInChildren<Transform>(true))
            {
                if (t == npc) continue;
                string ten = t.name.ToLowerInvariant();
                if ((ten.Contains("bubble") || ten.Contains("chat") || ten.Contains("bongbong"))
                    && !ds.Contains(t.gameObject)
                    && (t.GetComponent<UnityEngine.UI.Graphic>() != null || t.GetComponent<SpriteRenderer>() != null)) ds.Add(t.gameObject);
            }
            bongBong[ma] = ds;
        }
        // The NPC counts as talking when any cached bubble is active in the hierarchy.
        foreach (GameObject g in ds) if (g != null && g.activeInHierarchy) return true;
        return false;
    }

    SpriteRenderer DauCua(string ma, bool can)
    {
        // A destroyed renderer compares equal to null, so it is recreated when can is true.
        if (dau.TryGetValue(ma, out SpriteRenderer s) && s != null) return s;
        if (!can) return null;
        var go = new GameObject("DauNhiemVu_" + ma);
        // Parented to this object, so the marker moves with the player's character unless
        // repositioned.
        go.transform.SetParent(transform, false);
        go.transform.localScale = Vector3.one * 1.1f;   // to cho de thay
        s = go.AddComponent<SpriteRenderer>();
        s.sortingOrder = 5000;                         // len tren moi con
        dau[ma] = s;
        return s;
    }

    // Chọn hình to nhất trong thân NPC, bỏ viền bản sao và hình nằm trong canvas.
    SpriteRenderer HinhCua(string ma, Transform npc)
    {
        if (npc == null) return null;
        // The cached sprite is reused only while it still belongs to this NPC.
        if (boNhoHinh.TryGetValue(ma, out SpriteRenderer cu) && cu != null && cu.transform.IsChildOf(npc)) return cu;
        SpriteRenderer hinh = npc.GetComponent<SpriteRenderer>();
        // The root sprite is preferred. Otherwise the largest active child by bounds area wins,
        // skipping VienBanSao copies and anything under a Canvas.
        if (hinh == null || hinh.sprite == null)
        {
            float tot = 0f;
            hinh = null;
            foreach (SpriteRenderer r in npc.GetComponentsInChildren<SpriteRenderer>(false))
            {
                if (r.sprite == null || r.GetComponent<VienBanSao>() != null || r.GetComponentInParent<Canvas>() != null) continue;
                float dien = r.bounds.size.x * r.bounds.size.y;
                if (dien > tot) { tot = dien; hinh = r; }
            }
        }
        // A null result is cached too, but the check above fails for null, so the next call
        // searches again.
        boNhoHinh[ma] = hinh;
        return hinh;
    }

    // Dinh dau NPC: tu dinh sprite (tinh bang bounds cho dung moi form quay phai/trai, lat), neu khong co sprite thi uoc luong.
    static Vector3 DinhDau(Transform npc, SpriteRenderer hinh)
    {
        // Bounds follow flips and facing, so the top centre stays correct. Without a sprite, 1.2
        // above the pivot is used.
        if (hinh != null && hinh.sprite != null) { var b = hinh.bounds; return new Vector3(b.center.x, b.max.y, 0f); }
        return npc.position + new Vector3(0f, 1.2f, 0f);
    }
}
