/*
 * Handles main-quest requests on the server and relays results and effects to clients through
 * FishNet RPCs. Each ServerRpc checks the loaded quest state in nvChinh, changes it only after
 * every guard passes, then saves with NvGhi and pushes the new state with NvGuiTrangThai. Quest 1
 * runs in order: CmdNvNhan sets buoc to 1, CmdNvChao records greeted NPCs, CmdNvBatDauHoi draws
 * questions and sets buoc to 2, and CmdNvTraLoi grades answers until NvHoanThanh1. The Kd RPCs
 * only forward their data to the static KetDuyenUI and KetDuyenHinh methods on the receiving
 * client.
 */
using System;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;

public partial class PlayerStats : NetworkBehaviour {
    [TargetRpc] public void TargetKdHoiChiaTay(NetworkConnection conn, string tenNguoiHoi) => KetDuyenUI.HienHoiChiaTay(tenNguoiHoi);

    /// <summary>
    /// TargetRpc bodies run only on the client that owns the given connection, so the server can
    /// send panel data to one player rather than to all observers.
    /// </summary>
    [TargetRpc] void TargetKdThongTin(NetworkConnection conn, KdThongTin tt) => KetDuyenUI.NhanThongTin(tt);
    [TargetRpc] void TargetKdBang(NetworkConnection conn, byte tab, KdDongBang[] ds) => KetDuyenUI.NhanBang(tab, ds);
    [TargetRpc] public void TargetKdThatTichSang(NetworkConnection conn, long sangDen) => KetDuyenHinh.DatSangOThuoc(sangDen);
    /// Hiệu ứng ở client (server không tự chạy).
    [ObserversRpc] public void RpcKdHieuUng(byte loai, string tenKia)
    {
        // Batch-mode or server processes return early, so the visual call runs only on clients
        // that render.
        if (Application.isBatchMode || GameAudioManager.IsServerProcess) return;
        KetDuyenHinh.HieuUng(this, loai, tenKia);
    }

    [ObserversRpc] public void RpcKdLe(byte buoc, string tenKia)
    {
        if (Application.isBatchMode || GameAudioManager.IsServerProcess) return;
        KetDuyenHinh.Le(this, buoc, tenKia);
    }

    /// Mở/refresh tấm Nhiệm vụ chính.
    [ServerRpc] public void CmdNvXin()
    {
        // Each handler catches and logs its own exceptions, so a failure is logged and does not
        // propagate out of the RPC.
        try { NvGuiTrangThai(); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Xin: {e}"); }
    }

    /// Bấm nút NHẬN nhiệm vụ.
    [ServerRpc] public void CmdNvNhan()
    {
        try
        {
            // A quest that is not loaded, is already accepted (buoc not 0), or has a number above
            // 50 is refused. The state is resent so the client panel matches the server again,
            // e.g. nv 51 only gets a refresh.
            if (!nvChinhDaNap || nvChinh.buoc != 0 || nvChinh.nv > 50)
            {
                NvGuiTrangThai();
                return;
            }
            if (!NvDuocNhan())
            {
                TargetNotifyClient(Owner, "Cháu cứ làm xong phần hướng dẫn tân thủ đã, rồi quay lại đây ta giao việc cho nhé!");
                return;
            }
            // Every guard down to the proximity check runs before nvChinh is changed, so a refusal
            // leaves the saved quest untouched. For quest 32 this makes a trial draw with a
            // throwaway Random, discards both outputs, and only tests that enough items are
            // available.
            if (nvChinh.nv == 32
                && !NhiemVu32DuLieu.Boc(NhiemVuChinhConfig.Lay().soChoNv32, new System.Random(), out _, out _))
            {
                Debug.LogError("[Nhiệm vụ chính] NV32: chưa có đủ đồ yểm bùa — chạy tool \"NV32 · Quét đồ trang trí yểm bùa\" rồi build lại.");
                TargetNotifyClient(Owner, "Thầy Bói còn đang bấm quẻ, con quay lại sau nhé!");
                return;
            }
            if (nvChinh.nv == 33 && !NhiemVu33DuLieu.DuEmoji())
            {
                Debug.LogError("[Nhiệm vụ chính] NV33: Resources/EmojiLibrary thiếu biểu cảm nhiệm vụ cần (xem tên ở NhiemVu33DuLieu.E_*).");
                TargetNotifyClient(Owner, "Ông bạn của Thương Nhân còn đang nghỉ chân, bạn quay lại sau nhé!");
                return;
            }
            // Collect-type quests need their ThuGom config here because NvThuGomMoi runs further
            // down on acceptance.
            if (NhiemVuThuGom.La(nvChinh.nv) && NhiemVuChinhConfig.Lay().ThuGom(nvChinh.nv) == null)
            {
                Debug.LogError(
                    $"[Nhiệm vụ chính] NV{nvChinh.nv}: thiếu cấu hình thuGom trong CauHinhNhiemVuChinh.");
                TargetNotifyClient(Owner, "Việc này chưa sẵn sàng, bạn quay lại sau nhé!");
                return;
            }
            if (!NvDungCanh(NhiemVuChinhDuLieu.NguoiGiao(nvChinh.nv)))
            {
                TargetNotifyClient(Owner, "Hãy lại gần " + NhiemVuChinhDuLieu.TenNguoiGiao(nvChinh.nv) + " hơn!");
                return;
            }
            // buoc 1 marks the quest as accepted, which makes the guard above refuse a second
            // accept.
            nvChinh.buoc = 1;
            // Only quest 1 keeps its nghe list; every later quest starts with it empty.
            if (nvChinh.nv >= 2) nvChinh.nghe.Clear();
            if (nvChinh.nv == 4)
            {
                nvChinh.xuong = 1;
                nvChinh.lanChoAn = 0;
            }
            if (nvChinh.nv == 5)
            {
                // The integer Random.Range excludes its upper bound, so monDung is a valid LIEM
                // index. With 4 entries it is 0 to 3.
                nvChinh.monDung = UnityEngine.Random.Range(0, NhiemVu5DuLieu.LIEM.Length);
                nvChinh.monCam = 0;
            }
            if (nvChinh.nv == 6)
            {
                nvChinh.buom = NhiemVu6DuLieu.BocLoai();
                nvChinh.daBat.Clear();
            }
            if (nvChinh.nv == 7)
                NvBocDeThu();
            if (nvChinh.nv == 8)
                NvBocHopNhac();
            if (nvChinh.nv == 9)
                nvChinh.monDung = UnityEngine.Random.Range(0, NhiemVu9DuLieu.ANH.Length);
            if (nvChinh.nv == 11) NvBocKbb();
            if (nvChinh.nv == 12)
            {
                nvChinh.luotDo = NhiemVuChinhConfig.Lay().soLuotDoNv12;
                nvChinh.coHu = false; nvChinh.doLs.Clear(); nvChinh.doLanSac = 0;
            }
            if (nvChinh.nv == 13)
            {
                NvBocGiaMao(-1);
                nvChinh.gmLanSai = 0;
            }
            if (nvChinh.nv == 15)
                NvBocDoiDo();
            if (nvChinh.nv == 17) NvBocHoaGiai();
            if (nvChinh.nv == 19) NvBocTinDon();
            if (nvChinh.nv == 20)
            {
                NvBocMonGac();
                nvChinh.gcLanSai = 0;
            }
            if (nvChinh.nv == 21)
            {
                NvBocBao();
                nvChinh.cbLanSai = 0; nvChinh.cbHen = 0L;
            }
            if (nvChinh.nv == 22)
            {
                NvThayKhoa();
                nvChinh.okLanDoi = 0;
            }
            if (nvChinh.nv == 23) NvBocNuoc();
            if (nvChinh.nv == 24)
            {
                NvBayDuoc();
                nvChinh.dtLanBay = 0;
            }
            if (nvChinh.nv == 25)
                NvBocChuong();
            if (nvChinh.nv == 26)
                NvBocQuaSong();
            if (nvChinh.nv == 27)
                NvBocRuong();
            if (nvChinh.nv == 28)
                NvBocBua();
            if (nvChinh.nv == 29)
                nvChinh.tmTang.Clear();
            if (nvChinh.nv == 30)
                NvBocPhieu();
            if (nvChinh.nv == 31)
                NvBocTuiDo();
            if (nvChinh.nv == 32)
                NvBocYemBua();
            if (nvChinh.nv == 33)
                NvBocKhach();
            if (nvChinh.nv == 34)
            {
                NvLuotQuaCauMoi();
                nvChinh.qcLanSai = 0; nvChinh.qcHen = 0L;
            }
            if (nvChinh.nv == 35)
                NvBocGiaoHang();
            if (nvChinh.nv == 36) NvBocBanhRang();
            if (nvChinh.nv == 37) NvBocKho();
            if (nvChinh.nv == 38)
            {
                NvBocKeoCo();
                nvChinh.kcHen = 0L; nvChinh.kcLanThua = 0;
            }
            if (nvChinh.nv == 39)
                NvBocDamChay();
            if (nvChinh.nv == 40)
            {
                NvThiDeMoi();
                nvChinh.thiHen = 0L; nvChinh.thiLanTruot = 0;
            }
            // This runs in addition to any quest-number block above, for every quest that
            // NhiemVuThuGom.La accepts.
            if (NhiemVuThuGom.La(nvChinh.nv)) NvThuGomMoi();
            if (nvChinh.nv == 18)
            {
                nvChinh.kyTen.Clear(); nvChinh.kyTk.Clear(); nvChinh.kyXu.Clear();
                // nvKyCho is cleared together with the three signing lists, so nothing pending
                // carries over into a fresh attempt.
                nvKyCho = null;
            }
            // The state is saved before it is sent, so the client never sees progress that was not
            // written.
            NvGhi();
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận: {e}"); }
    }

    /// Chào một NPC trong danh sách cần chào.
    [ServerRpc] public void CmdNvChao(string ma)
    {
        try
        {
            // Calls outside quest 1 step 1 are dropped without any reply.
            if (!nvChinhDaNap || nvChinh.nv != 1 || nvChinh.buoc != 1) return;
            NhiemVuChinhDuLieu.NpcGioiThieu m = NhiemVuChinhDuLieu.Tim(ma);
            // The code must resolve to an NPC and also appear in the greeting list. Unknown or
            // unlisted codes are ignored.
            if (m == null || !NhiemVuChinhDuLieu.DanhSachCanChao().Exists(x => x.ma == ma)) return;
            // A repeated greeting neither adds a duplicate nor saves; it only refreshes the
            // client.
            if (nvChinh.gap.Contains(ma)) { NvGuiTrangThai(); return; }
            if (!NvDungCanh(ma)) { TargetNotifyClient(Owner, "Hãy lại gần " + m.ten + " hơn!"); return; }
            nvChinh.gap.Add(ma);
            NvGhi();
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Chào {ma}: {e}"); }
    }

    /// Bắt đầu phần hỏi khi đã chào đủ.
    [ServerRpc] public void CmdNvBatDauHoi()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 1 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            // The question phase starts only when NvSoConThieu reports zero NPCs left to greet.
            if (NvSoConThieu() > 0) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPCMayorInteraction")) { TargetNotifyClient(Owner, "Hãy lại gần Trưởng Làng hơn!"); return; }
            // cau holds indices into CAU_HOI, and cauDang is the position of the current question
            // within that list.
            nvChinh.cau = NvRutCauHoi();
            nvChinh.cauDang = 0;
            nvChinh.buoc = 2;
            NvGhi();
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Bắt đầu hỏi: {e}"); }
    }

    /// Cháu bấm một đáp án. Server chấm; đúng thì câu sau, đúng hết thì nhiệm vụ xong.
    [ServerRpc] public void CmdNvTraLoi(int thuTu, int chon)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 1 || nvChinh.buoc != 2) { NvGuiTrangThai(); return; }
            // thuTu must equal the current position, so a late or repeated click is answered with
            // a refresh. For example, a second tap on question 2 after moving to question 3 is not
            // graded again.
            if (thuTu != nvChinh.cauDang || nvChinh.cauDang < 0 || nvChinh.cauDang >= nvChinh.cau.Count) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPCMayorInteraction")) { TargetNotifyClient(Owner, "Hãy lại gần Trưởng Làng hơn!"); return; }
            int cs = nvChinh.cau[nvChinh.cauDang];
            // A stored index outside CAU_HOI is skipped as if answered, and can complete the
            // quest, so the player is never stuck on it.
            if (cs < 0 || cs >= NhiemVuChinhDuLieu.CAU_HOI.Length) { nvChinh.cauDang++; if (nvChinh.cauDang >= nvChinh.cau.Count) NvHoanThanh1(); NvGhi(); NvGuiTrangThai(); return; }   // bỏ qua câu mồ côi, không kẹt
            NhiemVuChinhDuLieu.CauHoi q = NhiemVuChinhDuLieu.CAU_HOI[cs];
            bool dung = chon == q.dung;
            // The verdict is sent before the check. A wrong answer leaves cauDang unchanged and
            // saves nothing, so the same question can be retried.
            TargetNvKetQua(Owner, dung, q.npc);
            if (!dung) return;
            nvChinh.cauDang++;
            // With 3 questions, the third correct answer sets cauDang to 3, which equals the count
            // and calls NvHoanThanh1 before the save.
            if (nvChinh.cauDang >= nvChinh.cau.Count) NvHoanThanh1();
            NvGhi();
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Trả lời: {e}"); }
    }
}
