using System;
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using System.Linq;
using System.Text; // Thêm thư viện Text để lấy danh sách tên trang bị
using System.Globalization; // Thêm thư viện để parse số thực chính xác (InvariantCulture)
using MySql.Data.MySqlClient; // Thêm thư viện MySQL
using UnityEngine.Tilemaps; // Thêm thư viện Tilemaps
using FishNet;
using FishNet.Managing.Timing;

using UnityEngine.SceneManagement;

public partial class PlayerStats : NetworkBehaviour
{
    // ================== NHIỆM VỤ CHÍNH #32: GIẢI BÙA ==================
    // Chạm điểm bùa -> hiện prompt (client) -> gửi yêu cầu kèm số nhận dạng.
    // Server tự xác định vị trí vật phẩm từ dữ liệu của server, không tin vị trí do
    // client gửi. Kiểm tra: đang giữ việc #32 ở bước 1, vật phẩm thuộc đúng danh
    // sách của việc đó, trong bán kính cho phép.
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvGiaiBua(int vat)
    {
        try
        {
            // A wrong quest or step only resends state, which pulls a desynced client back to the
            // server's view.
            if (!nvChinhDaNap || nvChinh.nv != 32 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }
            // An item outside this quest's list, or one already solved, is rejected. Resending
            // state lets the client correct itself, and the same item is never counted twice.
            if (!nvChinh.ybVat.Contains(vat) || nvChinh.ybXong.Contains(vat))
            {
                NvGuiTrangThai();
                return;
            }
            // Vật phẩm phải có thật trong thế giới. Nếu không tìm thấy -> coi như không hợp lệ.
            BoBuaNv32 bua = BoBuaNv32.Lay();
            BoBuaNv32.Vat vatRr = bua != null ? bua.LayVat(vat) : null;
            // If the item is not found, the set is re-rolled. State is saved and resent only when
            // NvBocYemBua reports a change; otherwise the call ends with no reply.
            if (vatRr == null)
            {
                // Bốc lại bộ bùa; nếu có thay đổi thì lưu và gửi lại trạng thái.
                if (NvBocYemBua())
                {
                    NvGhi();
                    NvGuiTrangThai();
                }
                return;
            }
            // The cooldown starts only after the item is confirmed to exist. An unknown item never
            // uses up the 0.5s, but a failed range check still does.
            if (Time.time < nvGiaiBuaHen) return;
            nvGiaiBuaHen = Time.time + 0.5f; // chống bấm dồn

            float gioiHan = NhiemVuChinhConfig.Lay().banKinhGiaiNv32;
            // Comparing squared lengths avoids a square root. With a limit of 3, any squared
            // distance up to 9 passes. The scene name must also match, so the same coordinates in
            // another scene never count.
            bool gan = gameObject.scene.IsValid() && gameObject.scene.name == vatRr.scene
                && ((Vector2)transform.position - vatRr.tam).sqrMagnitude <= gioiHan * gioiHan;
            if (!gan)
            {
                TargetNvGiaiBuaKetQua(Owner, vat, false, 0);
                return;
            }
            nvChinh.ybXong.Add(vat);
            // The remaining count uses SoDaGiai rather than ybXong.Count. Only the completions
            // that SoDaGiai counts against ybVat reduce it.
            int conLai = nvChinh.ybVat.Count - NhiemVu32DuLieu.SoDaGiai(nvChinh.ybVat, nvChinh.ybXong);
            // At zero or below, step 2 begins and CmdNvBaoBua becomes reachable.
            if (conLai <= 0) nvChinh.buoc = 2;
            NvGhi();
            TargetNvGiaiBuaKetQua(Owner, vat, true, conLai);
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Giải bùa: {e}"); }
    }

    // Gọi khi đã giải hết bùa (bước 2): kiểm tra đứng gần Thầy Bói rồi hoàn thành nhiệm vụ.
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvBaoBua()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 32 || nvChinh.buoc != 2)
            {
                NvGuiTrangThai();
                return;
            }
            if (!NvDungCanh("NPCLuckyWheelInteraction"))
            {
                TargetNotifyClient(Owner, "Hãy lại gần Thầy Bói Vòng Quay hơn!");
                return;
            }
            NvXongNv32();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Báo giải bùa: {e}"); }
    }

    [TargetRpc]
    private void TargetNvGiaiBuaKetQua(NetworkConnection conn, int vat, bool duoc, int conLai)
    {
        try { NhiemVuChinhUI.NhanKetQuaGiaiBua(vat, duoc, conLai); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả giải bùa: {e}"); }
    }

    #region Nhiệm vụ chính #33: Ông Khách Từ Phương Xa

    // Khách chọn một trong 3 cách dịch cho câu của một người. Server kiểm tra bước,
    // khoảng cách và thời gian chờ, so với đáp án đã lưu rồi mới tính bước.
    // Chọn sai không trừ gì, chỉ phải chờ hết thời gian chờ.
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvKhachDich(string ma, int chon)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 33 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }
            int i = NhiemVu33DuLieu.ViTri(nvChinh.khCau, ma);
            // The index must fit both khBuoc and khPu, because both are read below. An unknown
            // code returns with no reply.
            if (i < 0 || i >= nvChinh.khBuoc.Count || i >= nvChinh.khPu.Count) return;
            if (nvChinh.khBuoc[i] != 1)
            {
                NvGuiTrangThai();
                return;
            }
            if (chon < 0 || chon > 2) return;
            if (!NvDungCanh(ma))
            {
                TargetNotifyClient(Owner, "Hãy lại gần " + NhiemVu33DuLieu.TenNguoi(ma) + " hơn!");
                return;
            }
            if (Time.time < nvKhDichHen)
            {
                TargetNotifyClient(Owner, "Từ từ thôi, để người ta nghe kịp đã!");
                return;
            }

            // The 1.5s wait is set before the answer is checked, so right and wrong answers both
            // start it. This is the only penalty for a wrong choice.
            nvKhDichHen = Time.time + 1.5f;

            bool dung = chon == nvChinh.khPu[i];
            // Only a correct answer changes and saves state. The result at the end is sent either
            // way.
            if (dung)
            {
                nvChinh.khBuoc[i] = 2;
                // Step 2 begins once every sentence counted by SoXong is finished.
                if (NhiemVu33DuLieu.SoXong(nvChinh.khBuoc) >= nvChinh.khBuoc.Count)
                    nvChinh.buoc = 2;
                NvGhi();
                NvGuiTrangThai();
            }
            TargetNvDichKetQua(Owner, ma, dung, chon);
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Phiên dịch {ma}: {e}"); }
    }

    // Gọi sau khi mọi câu đã được dịch đúng. Kiểm tra khoảng cách rồi hoàn thành nhiệm vụ.
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvKhachVe()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 33 || nvChinh.buoc != 2)
            {
                NvGuiTrangThai();
                return;
            }
            if (!NvDungCanh("NPCMerchantInteraction"))
            {
                TargetNotifyClient(Owner, "Hãy lại gần Thương Nhân Phương Xa hơn!");
                return;
            }
            NvXongNv33();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Tiễn khách: {e}"); }
    }

    #endregion

    [TargetRpc]
    private void TargetNvKhachKetQua(NetworkConnection conn, int kq, int vt, int pu)
    {
        try { NhiemVuChinhUI.NhanKetQuaKhach(kq, vt, pu); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả khách: {e}"); }
    }

    [TargetRpc]
    private void TargetNvDichKetQua(NetworkConnection conn, string ma, bool dung, int chon)
    {
        try { NhiemVuChinhUI.NhanKetQuaDich(ma, dung, chon); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả phiên dịch: {e}"); }
    }

    #region Nhiệm vụ chính #34: Quản Giáo NPC

    // Chỉ ra kẻ trộm trong số 8 người. Quả cầu còn mờ (đang khóa) thì báo thời gian
    // còn lại. Đủ số lần đúng -> hoàn thành; sai quá nhiều -> khóa một thời gian và
    // đổi lượt mới; còn lại -> bốc đề kế tiếp.
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvChiMat(int nguoi)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 34 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }
            if (nguoi < 0 || nguoi >= 8) return;
            if (!NvDungCanh("PrisonWardenNPC"))
            {
                TargetNotifyClient(Owner, "Hãy lại gần Quản Giáo hơn!");
                return;
            }

            // qcHen and NvGiayNay are treated as seconds here. For example, 5400 remaining shows
            // as 1 hour 30 minutes.
            long conLai = nvChinh.qcHen - NvGiayNay();
            if (conLai > 0)
            {
                TargetNotifyClient(Owner, $"Quả cầu còn mờ, {conLai / 3600} giờ {(conLai % 3600) / 60} phút nữa mới soi lại được.");
                NvGuiTrangThai();
                return;
            }
            // A seed of 0 means no round exists yet. A fresh round is started and this pick is not
            // scored.
            if (nvChinh.qcSeed == 0)
            {
                NvLuotQuaCauMoi();
                NvGhi();
                NvGuiTrangThai();
                return;
            }

            // If no puzzle can be built from the stored seed, a new one is drawn instead of
            // scoring.
            NhiemVu34De.De de = NhiemVu34De.Tao(nvChinh.qcSeed);
            if (de == null)
            {
                NvBocQuaCau();
                NvGhi();
                NvGuiTrangThai();
                return;
            }

            NhiemVuChinhConfig cau = NhiemVuChinhConfig.Lay();
            // With soDemNv34 = 5 and soDungCanNv34 = 3, can is 3 and laMuon is 3. After 3 misses,
            // only 2 picks remain, so 3 correct becomes impossible. The clamp keeps can between 1
            // and laSom, so laMuon is at least 1.
            int laSom = Mathf.Max(1, cau.soDemNv34);
            int can = Mathf.Clamp(cau.soDungCanNv34, 1, laSom);
            int laMuon = laSom - can + 1;

            int that = de.trom;
            bool dung = nguoi == that;
            if (dung) nvChinh.qcDung++;
            else nvChinh.qcSaiDem++;

            // Success is checked before failure. The final correct pick wins even on the same
            // call.
            if (nvChinh.qcDung >= can)
            {
                // The result, with trangThai 1, goes out before NvXongNv34 completes the quest.
                TargetNvChiMatKetQua(Owner, true, nguoi, that, 1, nvChinh.qcDung, nvChinh.qcSaiDem);
                NvXongNv34();
                return;
            }

            int trangThai;
            // The counts are captured before NvLuotQuaCauMoi runs, so the client is told the
            // numbers from the round just played.
            int soD = nvChinh.qcDung, soS = nvChinh.qcSaiDem;
            if (nvChinh.qcSaiDem >= laMuon)
            {
                trangThai = 2;
                nvChinh.qcLanSai++;
                // A failed round locks the orb for giayKhoaTruotNv34 seconds from now. The check
                // at the top enforces it.
                nvChinh.qcHen = NvGiayNay() + cau.giayKhoaTruotNv34;
                NvLuotQuaCauMoi();
            }
            else
            {
                trangThai = 0;
                nvChinh.qcDem++;
                NvBocQuaCau();
            }
            NvGhi();
            NvGuiTrangThai();
            TargetNvChiMatKetQua(Owner, dung, nguoi, that, trangThai, soD, soS);
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Chỉ mặt: {e}"); }
    }

    [TargetRpc]
    private void TargetNvChiMatKetQua(NetworkConnection conn, bool dung, int chon, int that,
        int trangThai, int soDung, int soSai)
    {
        try { NhiemVuChinhUI.NhanKetQuaChiMat(dung, chon, that, trangThai, soDung, soSai); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả chỉ mặt: {e}"); }
    }

    #endregion
    #region Nhiệm vụ chính #35: Giao hàng cho Lão Hiệp Sĩ

    // Khách gửi lộ trình lên; server tự mô phỏng lộ trình, có kiểm tra an
    // ninh: (1) phải đang nhận NV #35, (2) giữa hai lần gửi phải cách nhau ít nhất 1.5s.
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvGiaoHang(int[] lo)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 35 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }
            // Routes must hold 1 to 24 steps. Anything else is dropped with no reply.
            if (lo == null || lo.Length == 0 || lo.Length > 24) return;
            if (Time.time < nvGiaoHangHen)
            {
                TargetNotifyClient(Owner, "Từ từ, xe bò còn đang quay đầu!");
                return;
            }

            // The cooldown is set before the seed checks, so even a call that only rolls a new
            // puzzle waits 1.5s.
            nvGiaoHangHen = Time.time + 1.5f;

            if (nvChinh.ghSeed == 0)
            {
                NvBocGiaoHang();
                NvGhi();
                NvGuiTrangThai();
                return;
            }

            NhiemVu35De.De de = NhiemVu35De.Tao(nvChinh.ghSeed);
            if (de == null)
            {
                NvBocGiaoHang();
                NvGhi();
                NvGuiTrangThai();
                return;
            }

            NhiemVu35De.KetQua kq = NhiemVu35De.MoPhong(de, lo);
            // The result is always sent. Only a passing simulation completes the quest, and a
            // failed attempt saves nothing.
            TargetNvGiaoHangKetQua(Owner, kq.dat, kq.loi, kq.loiKien);
            if (kq.dat) NvXongNv35();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Giao hàng: {e}"); }
    }

    [TargetRpc]
    private void TargetNvGiaoHangKetQua(NetworkConnection conn, bool dat, int loi, int loiKien)
    {
        try { NhiemVuChinhUI.NhanKetQuaGiaoHang(dat, loi, loiKien); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả giao hàng: {e}"); }
    }

    #endregion

    #region Nhiệm vụ chính #36 (bánh răng) (server tính — client chỉ vẽ)

    // Khách gửi cách lắp lên; server tự mô phỏng, có kiểm tra an
    // ninh: (1) phải đang nhận NV #36, (2) giữa hai lần gửi phải cách nhau ít nhất 1.5s,
    // (3) mô phỏng theo seed server đã lưu, chỉ hoàn thành (NvXongNv36) khi đạt.
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvLapBanhRang(int[] dat)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 36 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }
            // Layouts must hold 1 to 32 entries. Anything else is dropped with no reply.
            if (dat == null || dat.Length == 0 || dat.Length > 32) return;
            if (Time.time < nvBanhRangHen)
            {
                TargetNotifyClient(Owner, "Từ từ, để bánh răng quay hết vòng đã!");
                return;
            }
            // As with delivery, the wait starts before the seed checks, so a re-roll also uses the
            // 1.5s.
            nvBanhRangHen = Time.time + 1.5f;
            if (nvChinh.brSeed == 0)
            {
                NvBocBanhRang();
                NvGhi();
                NvGuiTrangThai();
                return;
            }
            NhiemVu36De.De de = NhiemVu36De.Tao(nvChinh.brSeed);
            if (de == null)
            {
                NvBocBanhRang();
                NvGhi();
                NvGuiTrangThai();
                return;
            }

            NhiemVu36De.KetQua kq = NhiemVu36De.MoPhong(de, dat);
            TargetNvBanhRangKetQua(Owner, kq.trangThai);
            // Completion depends on the server's own simulation of the stored seed, never on
            // anything the client reports.
            if (kq.Dat) NvXongNv36();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Lắp bánh răng: {e}"); }
    }

    [TargetRpc]
    private void TargetNvBanhRangKetQua(NetworkConnection conn, int trangThai)
    {
        try { NhiemVuChinhUI.NhanKetQuaBanhRang(trangThai); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả bánh răng: {e}"); }
    }

	#endregion

}
