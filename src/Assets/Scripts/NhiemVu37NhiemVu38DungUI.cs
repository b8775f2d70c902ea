/*
 * Builds the Prison Zone panels for main quests 37 and 38 inside the shared main-quest UI class.
 * For 37 it draws a briefing card and a separate sneaking board, whose state is recomputed from
 * the level seed and the recorded step list `buocLk` on every move, redraw and undo. A finished
 * run is sent to the server with `CmdNvLenKho`, and `choLk` locks input until `KhiCoKetQuaLenKho`
 * or a four-second timer clears it. In exam mode (`Thi(3)`), the board reads an exam seed, hides
 * undo and reset, and submits when a run ends. For 38 it works out which NPC holds which rumour
 * from `kcSeed`, shows asked and unasked rumours, and records a heard rumour through
 * `CmdNvNgheTin`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Giao diện và cách dẫn khách cho hai việc của Khu Nhà Tù.
///
/// 37 Lẻn Vào Kho là một trò đi và tránh: sân kho nhìn từ trên, chỗ chó đang nhìn tô đỏ,
/// nút đi có hướng rõ ràng, lùi một bước khi lỡ đi sai. Mở riêng từ tấm thẻ Nhiệm Vụ Chính.
///
/// 38 cho đi hỏi lần lượt cả bốn người và ghi lại câu họ nói, rồi mới xếp đội ra sân.
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    // ==================== 37: Lẻn Vào Kho ====================

    private void VeChiTiet37(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool xong = TinhTrang(37) == NpcQuestIcon.DA_XONG;
        // The board button is only offered while quest 37 is at step 1, the sneaking step; the
        // subtitle chain above covers done, locked, step 0 and step 1.
        bool dangLam = td.nv == 37 && td.buoc == 1;

        GiaoDienChung.Chu(p, "Ten", L.T("Lẻn Vào Kho"), new Vector2(0f, 320f), new Vector2(1040f, 50f), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        string phu = xong ? L.T("Cuốn sổ nợ đã về tay Chợ Đen, không ai hay biết.")
            : td.nv < 37 ? L.T("Xong nhiệm vụ 36 để mở.")
            : td.buoc == 0 ? L.T("Xuống NHÀ TÙ gặp THƯƠNG NHÂN CHỢ ĐEN, ông có việc kín cần nhờ.")
            : L.T("Lẻn vào kho lấy cuốn sổ nợ rồi ra lại cửa mà không để chó thấy.");
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0f, 235f), new Vector2(1040f, 100f)), "Chu", phu,
            Vector2.zero, new Vector2(1000f, 90f), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);

        var luat = GiaoDienChung.Chu(GiaoDienChung.Khung(p, "Luat", new Vector2(0f, 60f), new Vector2(1040f, 210f)), "Chu",
            L.T("Mỗi lượt: đi 1 ô hoặc đứng chờ · chó đi tới đi lui, nhìn thẳng 3 ô về hướng sắp đi · tường và bụi cây chặn tầm nhìn, đứng trong bụi thì không bị thấy · 1 khúc xương: ném ra thì chó trong tầm 4 ô đứng gặm 3 lượt.")
            + "\n\n" + L.T("Mẹo: ô tô đỏ là chỗ chó đang nhìn. Đứng chờ một hai lượt cho chó quay lưng rồi hẵng đi. Đường thẳng ngắn nhất thường bị bắt."),
            Vector2.zero, new Vector2(1000f, 196f), 22f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        // Auto-sizing lets the long rules text shrink to 14 pt instead of overflowing the
        // 196-unit-high box.
        luat.enableAutoSizing = true; luat.fontSizeMin = 14f; luat.fontSizeMax = 22f;

        if (dangLam)
        {
            // The main quest panel is closed before the board opens, so the two panels are not
            // shown at once.
            GiaoDienChung.NutVang(p, "MoLk", L.T("Mở bảng lẻn kho"), new Vector2(0f, -150f), new Vector2(420f, 84f), 28f, out TextMeshProUGUI _)
                .onClick.AddListener(() => { DongBang(); MoBangLk(); });
        }
    }

    // --- Bảng 37 trong bảng Nhiệm Vụ Chính ---

    private void DongBangLk()
    {
        if (bangLk != null) Destroy(bangLk);
        // Clearing `ruotLk` makes `VeBangLk` return early while no board exists, for example when
        // the delayed unlock or a server result arrives after the panel was closed.
        bangLk = null; ruotLk = null;
    }

    private static Vector2 ViTriOLk(int o)
    {
        // Centres the grid on the frame: cell coordinates are shifted by 4.5 columns and 3.5 rows
        // and scaled by `O_LK`, so a cell with Xo 0, Yo 0 sits 4.5 cells left of and 3.5 cells
        // below the centre.
        return new Vector2((NhiemVu37De.Xo(o) - 4.5f) * O_LK,
            (NhiemVu37De.Yo(o) - 3.5f) * O_LK);
    }

    private void MoBangLk()
    {
        NvChinhTienDo td = TD;
        bool phong = Thi(3);
        // An exam uses its own seed; otherwise the seed comes from saved progress, and 0 means no
        // level has been handed out.
        int seed = phong ? SeedThi(3) : (td != null ? td.lkSeed : 0);
        // Outside an exam the board only opens at quest 37 step 1; any failed check tears down a
        // leftover board.
        if (td == null || (!phong && (td.nv != 37 || td.buoc != 1)) || seed == 0) { DongBangLk(); return; }
        NhiemVu37De.De de = NhiemVu37De.Tao(seed);
        if (de == null) { DongBangLk(); return; }
        // Steps are kept when the same seed is reopened, so closing and reopening resumes the run;
        // a new seed starts from an empty step list.
        if (seed != seedLk) { buocLk.Clear(); seedLk = seed; nemLk = false; }
        DongBangLk();
        deLk = de;
        RectTransform bang = GiaoDienChung.DungBang(transform, "BangLenKho", phong ? TieuDeThi(3) : L.T("Lẻn Vào Kho"), new Vector2(1500f, 860f), THU_TU_SO, DongBangLk, out bangLk);
        ruotLk = GiaoDienChung.Hop(bang, "Ruot", Vector2.zero, new Vector2(1500f, 860f));
        VeBangLk();
        if (phong) GanDongHoThi(bang);
    }

    // Hướng: 0 lên, 1 phải, 2 xuống, 3 trái, 4 đứng chờ.
    // Kết quả: 0 chưa xong, 1 bị chó bắt, 2 thành công, 3 bước không hợp lệ, 4 hết giờ.
    private void HanhDongLk(int a)
    {
        // Bone throws share the action channel with moves: 100 + cell index, so throwing at cell
        // 17 is action 117, never confused with the direction codes 0–4.
        const int THEM = 100; // a = THEM + o: ném xương vào ô o
        // `choLk` blocks further moves while a finished run is waiting for the server.
        if (deLk == null || choLk) return;
        bool phong = Thi(3);
        if (phong && thiDaNop) return;
        NhiemVu37De.TrangThai cu = NhiemVu37De.Chay(deLk, buocLk);
        // Once a run has ended (caught, success or time-out), new actions are ignored until the
        // player undoes or restarts.
        if (cu.ketQua != 0) return; // phiên này đã xong
        buocLk.Add(a);
        NhiemVu37De.TrangThai st = NhiemVu37De.Chay(deLk, buocLk);
        // A rejected action is taken back off the list, so `buocLk` only ever holds steps that
        // replay as valid.
        if (st.ketQua == 3) { buocLk.RemoveAt(buocLk.Count - 1); GameNotice.Show(a >= THEM ? L.T("Ném không tới chỗ đó (tối đa 4 ô, không vào tường).") : L.T("Không đi được vào đó.")); return; }
        if (phong) // Phòng thi: không nộp từng bước, chạy xong là nộp cả bài (chó bắt/hết giờ/ra cửa có sổ)
        {
            if (st.ketQua == 1) HopNhac.ChoiLacTong();
            // In an exam any ending, success or failure, submits the attempt, and there is no undo
            // to recover afterwards.
            if (st.ketQua != 0) NopThi(3);
            VeBangLk(); return;
        }
        if (st.ketQua == 1) HopNhac.ChoiLacTong();
        // Only a successful run is sent; the full step list goes to the server, and input is
        // locked until a reply or the four-second timeout.
        if (st.ketQua == 2 && PlayerStats.Instance != null)
        {
            choLk = true;
            PlayerStats.Instance.CmdNvLenKho(buocLk.ToArray());
            StartCoroutine(MoKhoaLk());
        }
        VeBangLk();
    }

    /// <summary>Chạm một ô để đi tới đó; đang bật ném xương thì ô đó là chỗ ném.</summary>
    private void ChamOLk(int o)
    {
        if (deLk == null) return;
        // The player's current cell comes from replaying the steps; a tap only counts if it is one
        // orthogonal step away.
        NhiemVu37De.TrangThai st = NhiemVu37De.Chay(deLk, buocLk);
        // In throw mode the tapped cell is the bone target regardless of distance; range and walls
        // are checked by the replay, which rejects the throw as result 3.
        if (nemLk) { nemLk = false; HanhDongLk(100 + o); VeBangLk(); return; }
        int dx = NhiemVu37De.Xo(o) - NhiemVu37De.Xo(st.nguoi), dy = NhiemVu37De.Yo(o) - NhiemVu37De.Yo(st.nguoi);
        if (Math.Abs(dx) + Math.Abs(dy) != 1) return;
        // Rows increase upward: with the player at (3,2), tapping (3,3) gives dy = 1 and action 0
        // (up), tapping (2,2) gives dx = -1 and action 3 (left).
        HanhDongLk(dy == 1 ? 0 : dx == 1 ? 1 : dy == -1 ? 2 : 3);
    }

    private void VeBangLk()
    {
        if (ruotLk == null || deLk == null) return;
        // Each redraw rebuilds the whole board from scratch, so no drawn object holds state
        // between moves.
        for (int i = ruotLk.childCount - 1; i >= 0; i--) Destroy(ruotLk.GetChild(i).gameObject);
        NhiemVu37De.De de = deLk;
        NhiemVu37De.TrangThai st = NhiemVu37De.Chay(de, buocLk);
        bool phong = Thi(3);

        // Vùng mắt chó trải cả lượt vừa rồi.
        HashSet<int> mat = new HashSet<int>();
        // All dogs' lines of sight are merged into one set so overlapping views shade a cell only
        // once.
        for (int k = 0; k < de.SoCho; k++)
            foreach (int o in NhiemVu37De.TamNhin(de, st, k)) mat.Add(o);
        HashSet<int> dungXuong = new HashSet<int>();
        // Every cell on any dog's patrol route gets a small paw-mark dot, showing where dogs may
        // walk.
        foreach (var chg in de.tuan) foreach (int o in chg) dungXuong.Add(o);

        RectTransform khung = GiaoDienChung.Khung(ruotLk, "Kho", TAM_LK, new Vector2(644f, 520f));
        for (int o = 0; o < de.o.Length; o++)
        {
            Vector2 v = ViTriOLk(o);
            int loai = de.o[o]; // 1 tường, 2 bụi cây
            Color nen = loai == 2 ? new Color(0.27f, 0.55f, 0.27f, 1f) : loai == 1 ? new Color(0.24f, 0.18f, 0.13f, 1f) : new Color(0.62f, 0.5f, 0.36f, 1f);
            if (o == de.cua) nen = new Color(0.85f, 0.7f, 0.4f, 1f);
            var o1 = GiaoDienChung.Anh(khung, "O" + o, v, new Vector2(O_LK - 3f, O_LK - 3f), null, nen, false);
            // Walls get no button, so they cannot be tapped as a move or throw target.
            if (loai != 1)
            {
                o1.raycastTarget = true;
                // `oo` is copied per iteration so each button's lambda keeps its own cell index.
                int oo = o; o1.gameObject.AddComponent<Button>().onClick.AddListener(() => ChamOLk(oo));
            }
            if (loai == 2) GiaoDienChung.Anh(o1.transform, "La", Vector2.zero, new Vector2(O_LK * 0.8f, O_LK * 0.8f), HinhTron(), new Color(0.18f, 0.42f, 0.18f, 1f), false).raycastTarget = false;
            if (dungXuong.Contains(o)) GiaoDienChung.Anh(o1.transform, "Vet", Vector2.zero, new Vector2(10f, 10f), HinhTron(), new Color(0.25f, 0.15f, 0.08f, 0.6f), false).raycastTarget = false;
            if (mat.Contains(o) && loai != 1) GiaoDienChung.Anh(o1.transform, "Thay", Vector2.zero, new Vector2(O_LK - 3f, O_LK - 3f), null, new Color(1f, 0.15f, 0.1f, 0.38f), false).raycastTarget = false;
            if (o == de.cua) GiaoDienChung.Chu(o1.transform, "Cua", L.T("Cửa"), Vector2.zero, new Vector2(O_LK, 24f), 16f, new Color(0.25f, 0.15f, 0.05f, 1f), TextAlignmentOptions.Center).raycastTarget = false;
        }
        // The book is drawn at its start cell only until the player picks it up; after that the
        // player marker shows its label instead.
        if (!st.coSo)
        {
            ItemData so = ItemData.FindItem("Hq_Sach");
            Image soImg = GiaoDienChung.Anh(khung, "So", ViTriOLk(de.so), new Vector2(46f, 46f), so != null ? so.icon : HinhTron(), so != null ? Color.white : new Color(0.9f, 0.85f, 0.3f, 1f), false);
            soImg.preserveAspect = true; soImg.raycastTarget = false;
        }
        // A negative `st.xuong` means no bone is lying on the board.
        if (st.xuong >= 0)
        {
            Image xImg = GiaoDienChung.Anh(khung, "Xuong", ViTriOLk(st.xuong), new Vector2(40f, 40f), NhiemVu4DuLieu.Anh("nv4_xuong"), Color.white, false);
            xImg.preserveAspect = true; xImg.raycastTarget = false;
        }
        for (int k = 0; k < de.SoCho; k++)
        {
            Vector2 vt = ViTriOLk(NhiemVu37De.ViTriCho(de, st, k));
            int h = NhiemVu37De.HuongCho(de, st, k);
            Vector2 huong = new Vector2(NhiemVu37De.DX[h], NhiemVu37De.DY[h]);
            // The red snout sits 24 units from the dog toward its heading and is rotated by atan2
            // of the direction, e.g. heading right (1,0) gives 0° and heading up (0,1) gives 90°.
            Image mui = GiaoDienChung.Anh(khung, "Mui" + k, vt + huong * 24f, new Vector2(18f, 8f), null, new Color(0.85f, 0.12f, 0.08f, 1f), false);
            mui.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(huong.y, huong.x) * Mathf.Rad2Deg);
            mui.raycastTarget = false;
            Image chImg = GiaoDienChung.Anh(khung, "Cho" + k, vt, new Vector2(52f, 52f), NhiemVu26DuLieu.Anh(0), Color.white, false);
            chImg.preserveAspect = true; chImg.raycastTarget = false;
            if (st.gam[k] > 0) GiaoDienChung.Chu(khung, "Gam" + k, L.F("gặm {0}", st.gam[k]), vt + new Vector2(0f, 30f), new Vector2(70f, 20f), 14f, Color.white, TextAlignmentOptions.Center).raycastTarget = false;
        }
        Image banImg = GiaoDienChung.Anh(khung, "Ban", ViTriOLk(st.nguoi), new Vector2(42f, 42f), HinhTron(), st.ketQua == 1 ? new Color(1f, 0.35f, 0.3f, 1f) : new Color(1f, 0.86f, 0.35f, 1f), false);
        banImg.raycastTarget = false;
        GiaoDienChung.Chu(banImg.transform, "Chu", st.coSo ? L.T("Sổ") : L.T("Bạn"), Vector2.zero, new Vector2(42f, 24f), 14f, new Color(0.25f, 0.12f, 0.04f, 1f), TextAlignmentOptions.Center).raycastTarget = false;
        var guiDan = GiaoDienChung.Chu(ruotLk, "Luat", L.T("Mỗi lượt: đi 1 ô hoặc đứng chờ · chó đi tới đi lui, nhìn thẳng 3 ô về hướng sắp đi · tường và bụi cây chặn tầm nhìn, đứng trong bụi thì không bị thấy · 1 khúc xương: ném ra thì chó trong tầm 4 ô đứng gặm 3 lượt."),
            new Vector2(TAM_LK.x, -300f), new Vector2(760f, 70f), 15f, TcUi.MO, TextAlignmentOptions.Center, false);
        guiDan.enableAutoSizing = true; guiDan.fontSizeMin = 11f; guiDan.fontSizeMax = 15f;

        RectTransform phai = GiaoDienChung.Khung(ruotLk, "Phai", new Vector2(450f, -10f), new Vector2(480f, 760f));
        string nghi; Color mauNghi = GiaoDienChung.KEM;
        // Message priority: capture, time-out and success outrank throw mode, which outranks the
        // plain turn hints.
        if (st.ketQua == 1) { nghi = L.T("Bị chó phát hiện! Bấm \"Lùi 1 bước\" hoặc \"Làm lại\"."); mauNghi = TcUi.RUBY; }
        else if (st.ketQua == 4) { nghi = L.T("Trời sắp sáng rồi, đi lâu quá! Làm lại thôi."); mauNghi = TcUi.RUBY; }
        else if (st.ketQua == 2) { nghi = L.T("Ra tới cửa an toàn với cuốn sổ!"); mauNghi = TcUi.XANH; }
        else if (nemLk) { nghi = L.T("Chạm vào ô muốn ném xương (cách bạn tối đa 4 ô)."); mauNghi = GiaoDienChung.VANG; }
        else if (st.luot == 0) nghi = L.T("Bạn đang đứng ở cửa. Chạm ô bên cạnh hoặc bấm nút hướng để đi.");
        else nghi = L.F("Lượt {0}. {1}", st.luot, st.coSo ? L.T("Đã cầm sổ nợ! Giờ quay ra cửa.") : L.T("Tìm cuốn sổ nợ ở trong kho."));
        var bao = GiaoDienChung.Chu(phai, "Bao", nghi, new Vector2(0f, 300f), new Vector2(440f, 110f), 22f, mauNghi, TextAlignmentOptions.Center);
        bao.enableAutoSizing = true; bao.fontSizeMin = 14f; bao.fontSizeMax = 22f;

        Vector2 tamND = new Vector2(0f, 110f);
        NutLk(phai, "Len", L.T("Lên"), tamND + new Vector2(0f, 82f), () => HanhDongLk(0));
        NutLk(phai, "Trai", L.T("Trái"), tamND + new Vector2(-140f, 0f), () => HanhDongLk(3));
        NutLk(phai, "Cho", L.T("Đứng chờ"), tamND, () => HanhDongLk(4));
        NutLk(phai, "Phai", L.T("Phải"), tamND + new Vector2(140f, 0f), () => HanhDongLk(1));
        NutLk(phai, "Xuong", L.T("Xuống"), tamND + new Vector2(0f, -82f), () => HanhDongLk(2));
        var nem = GiaoDienChung.NutVang(phai, "NemXuong", st.daNem ? L.T("Đã ném xương") : (nemLk ? L.T("Huỷ ném") : L.T("Ném xương")),
            new Vector2(0f, -70f), new Vector2(300f, 60f), 22f, out TextMeshProUGUI nt);
        // Only one bone per run, and throwing is disabled once the run has ended or is locked.
        nem.interactable = !st.daNem && st.ketQua == 0 && !choLk;
        nem.onClick.AddListener(() => { nemLk = !nemLk; VeBangLk(); });

        var lui = GiaoDienChung.NutVang(phai, "Lui", L.T("Lùi 1 bước"), new Vector2(-80f, -150f), new Vector2(150f, 56f), 20f, out nt);
        lui.interactable = buocLk.Count > 0 && !choLk;
        // Undo also works after a capture or time-out, because removing the last step makes the
        // replay result 0 again; it cancels any pending throw.
        lui.onClick.AddListener(() => { if (buocLk.Count > 0 && !choLk) { buocLk.RemoveAt(buocLk.Count - 1); nemLk = false; VeBangLk(); } });
        var moi = GiaoDienChung.NutVang(phai, "LamLai", L.T("Làm lại"), new Vector2(80f, -150f), new Vector2(150f, 56f), 20f, out nt);
        moi.interactable = !choLk;
        moi.onClick.AddListener(() => { if (choLk) return; buocLk.Clear(); nemLk = false; VeBangLk(); });
        if (phong)
        {
            // Undo and reset are hidden in an exam, so each move is final.
            lui.gameObject.SetActive(false); moi.gameObject.SetActive(false);
            var thi = GiaoDienChung.Chu(phai, "ThiLk", L.T("Phòng thi: không được lùi bước. Ra tới cửa có sổ là tự nộp bài, bị chó thấy là trượt."),
                new Vector2(0f, -150f), new Vector2(440f, 60f), 17f, GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
            thi.enableAutoSizing = true; thi.fontSizeMin = 12f; thi.fontSizeMax = 17f;
        }
        var meo = GiaoDienChung.Chu(phai, "Meo", L.T("Mẹo: ô tô đỏ là chỗ chó đang nhìn. Đứng chờ một hai lượt cho chó quay lưng rồi hẵng đi. Đường thẳng ngắn nhất thường bị bắt."),
            new Vector2(0f, -250f), new Vector2(440f, 110f), 16f, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        meo.enableAutoSizing = true; meo.fontSizeMin = 11f; meo.fontSizeMax = 16f;
        if (goi != null && goi.laAdmin)
        {
            GiaoDienChung.NutVang(phai, "AdminGiai", "[Admin] Tự giải", new Vector2(0f, -340f), new Vector2(300f, 44f), 16f, out nt)
                .onClick.AddListener(() =>
                {
                    if (choLk) return;
                    // Searches for a route that does not use the bone; a null result means this
                    // level cannot be solved that way, and the button does nothing.
                    NhiemVu37De.GiaiKhongXuong(deLk, out List<int> buocTu);
                    if (buocTu == null) return; // seed này phải dùng xương
                    buocLk.Clear(); buocLk.AddRange(buocTu); nemLk = false;
                    // In an exam the solved steps are submitted directly, without the success
                    // check used in normal play.
                    if (Thi(3)) { NopThi(3); VeBangLk(); return; }
                    if (NhiemVu37De.Chay(deLk, buocLk).ketQua == 2 && PlayerStats.Instance != null)
                    {
                        choLk = true;
                        PlayerStats.Instance.CmdNvLenKho(buocLk.ToArray());
                        StartCoroutine(MoKhoaLk());
                    }
                    VeBangLk();
                });
        }
    }

    private void NutLk(RectTransform cha, string ten, string chu, Vector2 tam, UnityAction khiBam)
    {
        var nut = GiaoDienChung.NutVang(cha, ten, chu, tam, new Vector2(130f, 70f), 21f, out TextMeshProUGUI _);
        nut.onClick.AddListener(khiBam);
    }

    /// <summary>
    /// A fallback unlock: if no server result has cleared `choLk` within four real-time seconds,
    /// input is freed and the board is redrawn if it is still open.
    /// </summary>
    private IEnumerator MoKhoaLk() { yield return new WaitForSecondsRealtime(4f); if (choLk) { choLk = false; if (bangLk != null) VeBangLk(); } }

    private void KhiCoKetQuaLenKho(int ketQua)
    {
        choLk = false;
        // Success closes the board; any other result unlocks input and redraws, keeping the step
        // list so the player can adjust it.
        if (ketQua == 2) { DongBangLk(); HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f); GameNotice.Show(L.T("Lấy được sổ nợ ra ngoài êm ru! Mang về cho Thương Nhân Chợ Đen."), GameNotice.Kind.Good); }
        else { GameNotice.Show(L.T("Chưa ra được, thử lại nhé."), GameNotice.Kind.Warn); if (bangLk != null) VeBangLk(); }
    }

    // ==================== 38: hỏi bốn người rồi xếp lại ====================

    /// <summary>Chỗ của người giữ tin đồn trong đề 38, hoặc -1 nếu người này không giữ tin nào.</summary>
    private static int TinCuaNguoi(NvChinhTienDo td, string ma)
    {
        // Rumour ownership is rebuilt from `kcSeed` each call; it returns the index of the first
        // rumour slot whose NPC code matches `ma`.
        if (td == null || td.nv != 38 || td.kcSeed == 0 || ma == null) return -1;
        NhiemVu38De.De de = NhiemVu38De.Tao(td.kcSeed);
        if (de == null) return -1;
        for (int i = 0; i < de.nguoi.Length; i++)
            if (NhiemVu38De.NGUOI_TIN[de.nguoi[i]] == ma) return i;
        return -1;
    }

    /// <summary>
    /// The black market trader is left out as a rumour source while `vuaXongNv37` is set, even if
    /// the level assigns him a rumour.
    /// </summary>
    private bool LaNguoiTin38(NvChinhTienDo td, string ma) => td.nv == 38 && td.buoc == 1
        && TinCuaNguoi(td, ma) >= 0 && (ma != "NPC_BlackMarket" || !vuaXongNv37);

    // ==================== Đấu đội hình ====================

    private static string ConLaiGio(long han)
    {
        long giay = han - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // An expired or past deadline returns an empty string, which callers test with `Length >
        // 0`.
        if (giay <= 0) return "";
        // Minutes are rounded up, with a carry into hours: 3601 s gives 1 hour 1 minute, and 7170
        // s gives 1 hour plus (3570+59)/60 = 60 minutes, carried to 2 hours 0 minutes.
        long gio = giay / 3600, phut = (giay % 3600 + 59) / 60;
        if (phut >= 60) { gio++; phut -= 60; }
        return gio > 0 ? L.F("{0} giờ {1} phút", gio, phut) : L.F("{0} phút", Mathf.Max(1, (int)phut));
    }

    private static string DongTin38(NhiemVu38De.De de, NvChinhTienDo td, int k)
    {
        string ma = NhiemVu38De.NGUOI_TIN[de.nguoi[k]];
        string ten = L.T(NhiemVu33DuLieu.TenNguoi(ma));
        // A heard rumour shows its quote; an unheard one shows who to ask and on which map.
        return td.kcNghe.Contains(k) ? ten + ": \"" + L.T(NhiemVu38De.Chu(de.tin[k])) + "\""
            : L.F("Chưa hỏi: {0} ({1})", ten, L.T(TenMap.Hien(NhiemVu33DuLieu.MapNguoi(ma))));
    }

    private void VeDauTruong38(NvChinhTienDo td)
    {
        // When quest 38 is not the active quest the code falls to step 3 handling, the finished
        // branch.
        int buoc = td.nv == 38 ? td.buoc : 3;
        if (buoc == 0)
        {
            TrangNhieu(NhiemVu38DuLieu.LOI_GIAO, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
            return;
        }
        if (buoc == 1)
        {
            NhiemVu38De.De de = td.kcSeed != 0 ? NhiemVu38De.Tao(td.kcSeed) : null;
            StringBuilder nd = new StringBuilder(L.T("Danh sách người cần hỏi và bảng xếp đội ở trong bảng Nhiệm Vụ. Nghe đủ bốn tin đồn mới được ra sân."));
            // One line per rumour slot, in slot order, marking which of the four have already been
            // heard.
            if (de != null) for (int k = 0; k < de.tin.Length; k++) nd.Append("\n•  ").Append(DongTin38(de, td, k));
            string con = ConLaiGio(td.kcHen);
            // The wait notice only appears while the rematch deadline `kcHen` is still in the
            // future.
            if (con.Length > 0) nd.Append("\n\n").Append(L.F("Làng bên chưa chịu đấu lại. Còn {0} nữa mới ra sân được (tính từ lúc thua).", con));
            TrangChu(nd.ToString());
            NutPhu(L.T("Đóng"), DongHoiThoai);
            NutDuoi(L.T("Xếp đội"), () => { DongHoiThoai(); MoBangKc(); });
            return;
        }
        if (vuaXongNv38)
        {
            // The closing dialogue is shown once; clearing `vuaXongNv38` makes later visits show
            // the trophy text.
            TrangNhieu(NhiemVu38DuLieu.LOI_KET, L.T("Cảm ơn!"), () => { vuaXongNv38 = false; DongHoiThoai(); });
            return;
        }
        TrangChu(L.T("Chiếc cúp kéo co đêm hội giờ đặt trang trọng ở Đình Làng."));
        NutDuoi(L.T("Đóng"), DongHoiThoai);
    }

    private void VeTinDon38(NvChinhTienDo td)
    {
        string ma = maHoiThoai;
        int i = TinCuaNguoi(td, ma);
        NhiemVu38De.De de = td.kcSeed != 0 ? NhiemVu38De.Tao(td.kcSeed) : null;
        // Closes the dialogue when the current NPC holds no rumour or no level seed exists.
        if (i < 0 || de == null) { DongHoiThoai(); return; }
        // The opener line is chosen by slot index, wrapping with modulo when there are more slots
        // than openers.
        string nd = L.T(NhiemVu38DuLieu.MO_DAU[i % NhiemVu38DuLieu.MO_DAU.Length]) + L.T(NhiemVu38De.Chu(de.tin[i]));
        if (td.kcNghe.Contains(i))
        {
            // A rumour already heard can be read again but offers no record button, so it is not
            // sent twice.
            TrangChu(nd + "\n\n<color=#C9B895>" + L.T("Tin này đã ghi vào bảng xếp đội rồi.") + "</color>");
            NutDuoi(L.T("Đóng"), DongHoiThoai);
            return;
        }
        TrangChu(nd);
        // Recording sends the NPC code, not the slot index, to the server.
        NutDuoi(L.T("Ghi lại"), () => { PlayerStats.Instance?.CmdNvNgheTin(ma); DongHoiThoai(); });
    }
}
