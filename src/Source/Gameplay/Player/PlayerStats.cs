using UnityEngine;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using FishNet.Object.Synchronizing;
using System.Linq; // NẠP THƯ VIỆN THÊM ĐỂ SẮP XẾP BẢNG XẾP HẠNG

public partial class PlayerStats : NetworkBehaviour
{
    // ==========================================
    // NHIỆM VỤ CHÍNH: LUỒNG CLIENT -> SERVER
    // ==========================================

    [ServerRpc]
    public void CmdNvThuGomNop()
    {
        // Any exception is only logged; the client then gets neither a result nor a state refresh.
        try
        {
            // Any call outside step 1 only resends the state, so a client that is out of sync
            // catches up.
            if (!nvChinhDaNap || !NhiemVuThuGom.La(nvChinh.nv) || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (Time.time < nvHanThuGom) { TargetNotifyClient(Owner, "Từ từ thôi, đang đếm hàng!"); return; }
            // The 2-second window is set before the config and inventory checks, so even a failed
            // attempt uses up the window.
            nvHanThuGom = Time.time + 2f;

            var cau = NhiemVuChinhConfig.Lay().ThuGom(nvChinh.nv);
            if (cau == null || cau.dong == null || cau.dong.Count == 0)
            {
                Debug.LogError("[Nhiệm vụ chính] NV" + nvChinh.nv + ": thiếu cấu hình thuGom trong CauHinhNhiemVuChinh.");
                TargetNotifyClient(Owner, "Nhiệm vụ này chưa cấu hình xong, báo admin giúp nhé!");
                return;
            }

            NvThuGomDuMang();
            // If the delivery is already complete, save and resend the state without touching the
            // inventory.
            if (NvThuGomKiemDu()) { NvGhi(); NvGuiTrangThai(); return; } // phòng trường hợp cũ còn kẹt

            // ---- Chỉ lấy trần còn được nộp, gọn gàng 1 lần đọc DB ----
            int con = NvThuGomConTran(cau);
            // Result codes sent to the client: 0 means handed in, 1 means no room left under the
            // limit, 2 means nothing usable in the inventory, 3 means the plan took nothing.
            if (con <= 0) { TargetNvThuGomKetQua(Owner, 1, new string[0], new int[0]); return; }

            InventorySaveData inv = null;
            // Inventory JSON that cannot be parsed is treated the same as an empty inventory (code
            // 2).
            try { inv = JsonUtility.FromJson<InventorySaveData>(serverInventoryJson); } catch { inv = null; }
            if (inv == null || inv.items == null) { TargetNvThuGomKetQua(Owner, 2, new string[0], new int[0]); return; }

            var dongT = NvThuGomDong(cau);

            // Tên hàng nhiệm vụ đòi — để bỏ qua nhanh mấy món không liên quan
            var soNv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in dongT) soNv.UnionWith(d.ten);

            // This array runs parallel to inv.items and is filled before anything is removed; the
            // removal loop below relies on both having the same order and length.
            var tenCuaOSlot = new string[inv.items.Count];          // ô i = món nhiệm vụ nào (null nếu không phải)
            var coTheNop = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // kho có bao nhiêu
            for (int i = 0; i < inv.items.Count; i++)
            {
                var id = inv.items[i];
                if (id == null || id.amount <= 0 || string.IsNullOrEmpty(id.itemName)) continue;
                // Any stack with an instanceId is skipped, so unique equipment can never be handed
                // in, even if its name matches.
                if (!string.IsNullOrEmpty(id.instanceId)) continue;          // trang bị — bỏ
                // Strip the 7-character "(Clone)" suffix so the lookup uses the base name, e.g.
                // "X(Clone)" becomes "X".
                string tenSach = id.itemName.EndsWith("(Clone)") ? id.itemName.Substring(0, id.itemName.Length - 7) : id.itemName;
                var data = ItemData.FindItem(tenSach);
                if (data == null || data.type == ItemData.ItemType.Equipment || string.IsNullOrEmpty(data.itemName)) continue;
                if (!soNv.Contains(data.itemName)) continue;
                tenCuaOSlot[i] = data.itemName;
                coTheNop.TryGetValue(data.itemName, out int cu);
                coTheNop[data.itemName] = cu + id.amount;
            }
            if (coTheNop.Count == 0) { TargetNvThuGomKetQua(Owner, 2, new string[0], new int[0]); return; }

            // ---- Chia theo ngân sách ----
            var lay = NhiemVuThuGomChia.LapKeHoach(dongT, coTheNop, con);
            if (lay.Count == 0) { TargetNvThuGomKetQua(Owner, 3, new string[0], new int[0]); return; }

            // ---- Trừ kho: chỉ trừ những ô đã lập kế hoạch, chỉ số lượng vừa chia ----
            var trừ = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int tong = 0;
            foreach (var l in lay) { trừ.TryGetValue(l.ten, out int c); trừ[l.ten] = c + l.so; tong += l.so; }

            // Walk the slots from the end because RemoveAt(i) shifts every later slot down; going
            // backwards keeps tenCuaOSlot[i] pointing at the same item as inv.items[i].
            for (int i = inv.items.Count - 1; i >= 0; i--)
            {
                string ten = tenCuaOSlot[i];
                if (ten == null) continue;
                if (!trừ.TryGetValue(ten, out int can)) continue;
                if (can <= 0) continue;
                var id = inv.items[i];
                // Take what is still owed from this slot. For example, if 5 are owed and the slot
                // holds 8, it keeps 3. If the slot holds 3, it is removed and the remaining 2 are
                // taken from an earlier slot.
                if (id.amount > can) { id.amount -= can; trừ[ten] = 0; }
                else { trừ[ten] = can - id.amount; inv.items.RemoveAt(i); } // xoá NGUYÊN object: slot trống
            }
            // Kế hoạch chia tính trên cùng quyển sách nên phải khớp đúng, lệch là có lỗi phía trên → không ghi DB
            foreach (var kv in trừ)
                if (kv.Value != 0)
                {
                    Debug.LogError("[Nhiệm vụ chính] Nộp thu gom: trừ lệch " + kv.Key + " (" + kv.Value + ") — huỷ lần nộp.");
                    // Returning here, before serverInventoryJson is reassigned, leaves the saved
                    // inventory untouched; the edited copy in inv is simply dropped.
                    NvGuiTrangThai(); return;
                }

            serverInventoryJson = JsonUtility.ToJson(inv);
            SaveToDatabaseNow();
            HenGuiKho();

            // ---- Cộng đã giao ----
            int homNay = NhiemVuThuGomChia.HomNay();
            // The daily counter only adds up deliveries from the same day; the first delivery on a
            // new day resets it to 0 first.
            if (nvChinh.tgNgay != homNay) { nvChinh.tgNgay = homNay; nvChinh.tgHomNay = 0; }
            nvChinh.tgHomNay += tong;
            for (int i = 0; i < dongT.Count; i++)
            {
                // This assumes tgDa and tgLoai have at least dongT.Count entries.
                nvChinh.tgDa[i] = dongT[i].da;
                nvChinh.tgLoai[i] = NhiemVuThuGomChia.NoiLoai(dongT[i].loai);
            }
            // Only step 2 allows CmdNvThuGomGiao, so completion depends on every row being done,
            // not on the daily limit.
            if (NhiemVuThuGomChia.XongHet(dongT)) nvChinh.buoc = 2;   // qua hôm sau cũng vẫn nộp đồ lấy thưởng
            NvGhi();

            // lay can list the same item more than once, one entry per row it fills. Merge them so
            // the client gets one line per item, e.g. 3 + 2 becomes 5.
            var tenH = new List<string>(); var soH = new List<int>();
            foreach (var l in lay)
            {
                int k = tenH.IndexOf(l.ten);
                if (k >= 0) soH[k] += l.so; else { tenH.Add(l.ten); soH.Add(l.so); }
            }
            TargetNvThuGomKetQua(Owner, 0, tenH.ToArray(), soH.ToArray());
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError("[Nhiệm vụ chính] Nộp hàng thu gom: " + e); }
    }

    // Giao hàng ở NPC thu gom: bước 2 → xong luôn (thưởng chưa lĩnh)
    [ServerRpc]
    public void CmdNvThuGomGiao()
    {
        try
        {
            if (!nvChinhDaNap || !NhiemVuThuGom.La(nvChinh.nv) || nvChinh.buoc != 2) { NvGuiTrangThai(); return; }
            if (!NvDungCanh(NhiemVuChinhDuLieu.NguoiGiao(nvChinh.nv)))
            {
                TargetNotifyClient(Owner, "Hãy lại gần " + NhiemVuChinhDuLieu.TenNguoiGiao(nvChinh.nv) + " hơn!");
                return;
            }
            NvXongThuGom();
        }
        catch (Exception e) { Debug.LogError("[Nhiệm vụ chính] Giao hàng thu gom: " + e); }
    }

    [TargetRpc]
    void TargetNvThuGomKetQua(NetworkConnection conn, int lyDo, string[] ten, int[] so)
    {
        // This runs on the client; UI errors are logged and not passed back to the server.
        try { NhiemVuChinhUI.NhanKetQuaThuGom(lyDo, ten, so); }
        catch (Exception e) { Debug.LogError("[Nhiệm vụ chính] Nhận kết quả nộp thu gom: " + e); }
    }

    [ServerRpc]
    public void CmdNvAdminNguoi(string ten, int viec, int nv)
    {
        try
        {
            // viec must lie between NV_ADMIN_XEM and NV_ADMIN_NHAY inclusive, and only admins get
            // past this check.
            if (IsAdmin <= 0 || viec < NV_ADMIN_XEM || viec > NV_ADMIN_NHAY) return;
            ten = (ten ?? "").Trim();

            // Người đang online thì tác động trực tiếp + đẩy trạng thái xuống luôn — đúng như mong đợi của admin
            var trenMang = ten.Length == 0 ? this : DaKham.TimNguoiChoi(ten, ten);
            if (trenMang != null)
            {
                if (!trenMang.nvChinhDaNap || trenMang.nvChinh == null) { TargetNotifyClient(Owner, "[ADMIN] Người này chưa nạp xong tiến độ nhiệm vụ, thử lại sau vài giây."); return; }
                // Unlocking is only allowed for online players; the offline path passes false.
                string xong = trenMang.NvAdminApDung(trenMang.nvChinh, viec, nv, allowUnlock: true);
                if (viec != NV_ADMIN_XEM) { trenMang.NvGhi(); trenMang.NvGuiTrangThai();
                    if (trenMang != this) trenMang.TargetNotifyClient(trenMang.Owner, "Admin vừa chỉnh tiến độ nhiệm vụ chính của bạn.");
                    Debug.Log("[Nhiệm vụ chính] ADMIN " + accountUsername + " chỉnh " + trenMang.accountUsername + ": " + xong); }
                TargetNotifyClient(Owner, "[ADMIN] " + trenMang.playerName.Value + " (online): " + xong);
                return;
            }

            // Offline: phải đúng TÊN ĐĂNG NHẬP trong bảng accounts, không hiểu nhầm tên nhân vật
            var db = DatabaseManager.Instance;
            if (db == null) return;
            string tk = db.GetUsernameByCharName(ten);
            // If no character has this name, the input is tried as an account username.
            if (string.IsNullOrEmpty(tk)) tk = ten;   // gõ thẳng tài khoản offline vẫn được

            bool choCo;
            // choCo false means no such account; a null json means the read failed; an empty
            // string means no saved progress, which starts from a fresh NvChinhTienDo.
            string json = db.NhiemVuChinhDocTaiKhoan(tk, out choCo);
            if (!choCo) { TargetNotifyClient(Owner, "[ADMIN] Không có nhân vật / tài khoản nào tên \"" + ten + "\"."); return; }
            if (json == null) { TargetNotifyClient(Owner, "[ADMIN] Đọc tiến độ của \"" + ten + "\" bị lỗi, không sửa gì."); return; }

            NvChinhTienDo td = null;
            if (json.Length > 0)
            {
                try { td = JsonUtility.FromJson<NvChinhTienDo>(json); } catch { td = null; }
            }
            if (td == null) td = new NvChinhTienDo();
            NvDuMangTd(td);

            string kqOff = NvAdminApDung(td, viec, nv, allowUnlock: false);
            // For offline players, viewing and NV_ADMIN_HOAN_THANH are never written back here;
            // their result is only reported.
            if (viec != NV_ADMIN_XEM && viec != NV_ADMIN_HOAN_THANH)
            {
                db.NhiemVuChinhGhi(tk, JsonUtility.ToJson(td));
                Debug.Log("[Nhiệm vụ chính] ADMIN " + accountUsername + " chỉnh " + tk + " (offline): " + kqOff);
            }
            TargetNotifyClient(Owner, "[ADMIN] " + ten + " (offline): " + kqOff);
        }
        catch (Exception e) { Debug.LogError("[Nhiệm vụ chính] Admin chỉnh người chơi " + ten + ": " + e); }
    }

    // NPC "Người Gác Sương Quên": đổi chỗ chuông — bỏ mấy cái đã nghe khỏi MAP CŨ,
    // để quay lại map đó nhặt chuông mới.
    [ServerRpc]
    public void CmdNvChuongDoiCho()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 25 || nvChinh.buoc != 1 || !NhiemVu25DuLieu.HopLe(nvChinh))
            {
                NvGuiTrangThai(); return;
            }
            if (!NvDungCanh("SurvivalRegisterNPC"))
            {
                TargetNotifyClient(Owner, "Hãy lại gần Người Gác Sương Quên hơn!"); return;
            }
            int beDi = 0;
            // Only bells that are placed but not yet picked up are cleared; bells already picked
            // up stay counted.
            for (int i = 0; i < 3; i++)
                if (nvChinh.cgNhat[i] == 0 && nvChinh.cgCo[i] != 0) { nvChinh.cgCo[i] = 0; beDi++; }
            NvGhi();
            TargetNotifyClient(Owner, beDi > 0
                ? "Gió đổi hướng rồi, chuông bị thổi sang chỗ khác. Quay lại map đó nghe lại nhé!"
                : "Chuông nào chưa nhặt thì vào map đó là nghe thấy ngay.");
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError("[Nhiệm vụ chính] Đổi chỗ chuông: " + e); }
    }

    // ==========================================
    // NHIỆM VỤ CHÍNH — SERVER -> CLIENT
    // ==========================================

    [TargetRpc]
    void TargetNvTrangThai(NetworkConnection conn, string json)
    {
        try { NhiemVuChinhUI.NhanTrangThai(json); }
        catch (Exception e) { Debug.LogError("[Nhiệm vụ chính] Nhận trạng thái: " + e); }
    }

    [TargetRpc]
    void TargetNvKetQua(NetworkConnection conn, bool dung, string maNpc)
    {
        try { NhiemVuChinhUI.NhanKetQua(dung, maNpc); }
        catch (Exception e) { Debug.LogError("[Nhiệm vụ chính] Nhận kết quả: " + e); }
    }

    // ==========================================
    // 6. TÁC VỤ ADMIN
    // ==========================================

    // ==========================================
    // ADMIN RESET DỮ LIỆU BANG (CÓ TẮT SERVER TỰ ĐỘNG)
    // ==========================================
    [ServerRpc]
    public void CmdAdminResetFam(NetworkConnection conn = null)
    {
        if (IsAdmin <= 0) return;

        // [Ghi chú] Nếu đang trong lúc đếm ngược reset mà admin lỡ bấm lại thì khỏi làm bừa.
        if (TatMayDeReset.DangChay)
        {
            TargetNotifyClient(conn, "[Admin] Đang trong quá trình tắt server để reset rồi.");
            return;
        }
        // [Ghi chú] Server chỉ GHI FILE LỆNH rồi tự tắt. Lần khởi động tiếp theo sẽ xoá sạch
        // dữ liệu Bang rồi xoá file lệnh. Không đụng DB lúc server đang sống.
        string duong = DatabaseManager.DuongDanFileLenh("XoaDuLieuFam.lenh");
        try
        {
            // The command file must be written before the shutdown starts; if the write fails, the
            // method returns and no countdown begins.
            System.IO.File.WriteAllText(duong,
                "Lệnh reset dữ liệu Bang do admin '" + accountUsername + "' đặt lúc " +
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ".\n" +
                "Server sẽ xoá sạch dữ liệu Bang + giải bóng đá ở LẦN KHỞI ĐỘNG TIẾP THEO rồi tự xoá file này.\n" +
                "Muốn huỷ thì xoá file này TRƯỚC khi bật lại server.");
        }
        catch (Exception e)
        {
            TargetNotifyClient(conn, "[Admin] Không ghi được file lệnh reset: " + e.Message);
            return;
        }

        Debug.LogWarning("[Admin] " + accountUsername + " đặt lệnh RESET BANG. File: " + duong);

        // {0} is filled in by TatMayDeReset with the seconds left.
        TatMayDeReset.BatDau("Server sẽ khởi động lại sau {0} giây để làm mới toàn bộ dữ liệu Bang. Vui lòng thoát game.");
    }

    // XOÁ SẠCH TOÀN BỘ dữ liệu game — khởi lại từ số 0. Giữ giftcodes.
    // Server chỉ GHI FILE LỆNH rồi tự tắt; lần khởi động tiếp theo sẽ sao lưu DB ra thư mục
    // rồi xoá trắng mọi bảng.
    [ServerRpc]
    public void CmdAdminXoaSachTatCa(string xacNhan, NetworkConnection conn = null)
    {
        if (IsAdmin <= 0) return;

        // Bấm nhầm là mất sạch: ép phải gõ đúng cụm XÁC NHẬN vào ô Target Player mới chạy.
        if (!string.Equals((xacNhan ?? "").Trim(), "XOA TAT CA", StringComparison.OrdinalIgnoreCase))
        {
            TargetNotifyClient(conn, "[Admin] Gõ đúng \"XOA TAT CA\" vào ô Target Player rồi mới bấm.");
            return;
        }
        if (TatMayDeReset.DangChay)
        {
            TargetNotifyClient(conn, "[Admin] Đang trong quá trình tắt server rồi.");
            return;
        }

        try
        {
            System.IO.File.WriteAllText(XoaSachDuLieu.DuongDanLenh,
                "Lệnh XOÁ SẠCH TOÀN BỘ dữ liệu do admin '" + accountUsername + "' đặt lúc " +
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ".\n" +
                "Lần khởi động tiếp theo: sao lưu DB ra thư mục SaoLuuDB" +
                " rồi xoá trắng mọi bảng (giữ giftcodes,\ntạo lại tài khoản admin như mới). Xong tự xoá file này.\n" +
                "Muốn HUỶ thì xoá file này TRƯỚC khi bật lại server.");
        }
        catch (Exception e)
        {
            TargetNotifyClient(conn, "[Admin] Không ghi được file lệnh: " + e.Message);
            return;
        }

        Debug.LogWarning("[Admin] " + accountUsername + " đặt lệnh XOÁ SẠCH TOÀN BỘ. File: " + XoaSachDuLieu.DuongDanLenh);
        TatMayDeReset.BatDau("Server sẽ tắt sau {0} giây để làm mới toàn bộ dữ liệu. Vui lòng thoát game.");
    }

    // Lệnh yêu cầu dữ liệu ban đầu từ Client lên Server
    [ServerRpc]
    private void CmdRequestInitialData()
    {
        string skillJson = serverSkillJson;
        // With no saved skill JSON, build it from the live SkillManager. If there is none, the
        // client gets the empty value unchanged.
        if (string.IsNullOrEmpty(skillJson))
        {
            SkillManager sm = GetComponent<SkillManager>();
            if (sm != null)
            {
                GameSave.SkillSaveData sData = new GameSave.SkillSaveData();
                sData.skillPoints = SkillPoints;
                foreach (var s in sm.skills)
                {
                    sData.skills.Add(new GameSave.SkillLevelSaveData { skillName = s.skillName, level = s.currentLevel });
                }
                skillJson = JsonUtility.ToJson(sData);
            }
        }
        TargetLoadSkillData(Owner, skillJson);

        // Chỉ bật chữ nói khi đã có tài khoản đăng nhập.
        if (!string.IsNullOrEmpty(accountUsername))
            TargetBatChuNoi(Owner);
    }

    // Bật chữ nói trên đầu nhân vật ở client
    [TargetRpc]
    void TargetBatChuNoi(NetworkConnection conn)
    {
        // The component may be missing on this object, so the null check is needed.
        ChuNoiTrenDau chu = GetComponent<ChuNoiTrenDau>();
        if (chu != null)
            chu.BatSau();
    }
}
