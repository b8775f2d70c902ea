/*
 * Server-side handlers for main quests 21 to 25, each run on this player's object when its owner
 * sends a ServerRpc. Each handler checks that the quest data is loaded and that the quest is at
 * the expected number and step. It then applies a per-player Time.time cooldown and often requires
 * standing near a named NPC. The client's answer is graded through a quest helper, and the handler
 * either calls that quest's finish method or records progress. Saving goes through NvGhi and state
 * is pushed with NvGuiTrangThai. Results reach only the owning client through TargetRpcs that
 * forward to NhiemVuChinhUI.
 */
using UnityEngine;
using MySql.Data.MySqlClient;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using System.Collections.Generic;
using FishNet.Authenticating;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Transporting;

public partial class PlayerStats : NetworkBehaviour
{
    #region NHIỆM VỤ CHÍNH 2.0 — nhiệm vụ 21:

    [ServerRpc]
    public void CmdNvChiBao(int bao, bool nang)
    {
        try
        {
            // Unlike the other handlers, the loaded and quest checks here go through NvCanDuoc,
            // and a failure sends no state back.
            if (!NvCanDuoc()) return;
            // Out-of-range indices (only 0 to 11 pass) are dropped before the cooldown is touched,
            // so they cost no wait.
            if (bao < 0 || bao >= 12) return;
            if (Time.time < nvCanHen) return;
            // The 2-second cooldown is set before grading, so wrong and right answers both start
            // it.
            nvCanHen = Time.time + 2f;
            int dungBao = nvChinh.cbBao;
            bool dungNang = nvChinh.cbNang == 1;
            // Both parts must match: the right index with the wrong flag still counts as a miss.
            bool dung = (bao == dungBao && nang == dungNang);
            // The result, including the correct index and flag, is sent before the state below
            // changes.
            TargetNvChiBaoKetQua(Owner, dung, dungBao, dungNang);
            if (dung) NvXongNv21();
            else
            {
                nvChinh.cbLanSai++;
                // cbHen is an absolute time in NvGiayNay units. The miss also increments cbLanSai
                // and reshuffles through NvBocBao before saving.
                nvChinh.cbHen = NvGiayNay() + NhiemVuChinhConfig.Lay().giayXepLaiNv21;
                NvBocBao();
                NvGhi();
                NvGuiTrangThai();
            }
        }
        catch (System.Exception ex)
        {
            // Exceptions are logged and not rethrown, so a failing call leaves the client without
            // a reply.
            Debug.LogError(string.Format("[Nhiệm vụ chính] Chỉ bao: {0}", ex));
        }
    }
    /// <summary>
    /// Runs on the owning client only and passes the result straight to the UI.
    /// </summary>
    [TargetRpc]
    private void TargetNvChiBaoKetQua(FishNet.Connection.NetworkConnection conn, bool dung, int baoDung, bool nangDung)
    {
        try { NhiemVuChinhUI.NhanKetQuaChiBao(dung, baoDung, nangDung); }
        catch (System.Exception ex) { Debug.LogError(string.Format("[Nhiệm vụ chính] Nhận kết quả chỉ bao: {0}", ex)); }
    }

    // ---------------------------------------------------------------------
    //  🔐 Nhiệm vụ 22: ổ khóa.
    // ---------------------------------------------------------------------
    [ServerRpc]
    public void CmdNvThuKhoa(int[] thu)
    {
        try
        {
            // A wrong quest or step resends the state so the client can catch up instead of
            // getting silence.
            if (!nvChinhDaNap || nvChinh.nv != 22 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            // A malformed guess is rejected before the cooldown is consumed.
            if (!NhiemVu22DuLieu.HopLe(thu)) return;
            if (!NvDungCanh("NPC_BlackMarket")) { TargetNotifyClient(Owner, "Hãy lại gần Thương Nhân Chợ Đen hơn!"); return; }
            if (Time.time < nvKhoaHen) return;   // 0.8s — chống bấm dồn dập
            nvKhoaHen = Time.time + 0.8f;

            // Creates a fresh code when the stored one fails validation, for example when none has
            // been set yet.
            if (!NhiemVu22DuLieu.HopLe(nvChinh.okMa)) NvThayKhoa();

            NhiemVu22DuLieu.Cham(nvChinh.okMa, thu, out int dung, out int lech);
            // A copy is taken before NvThayKhoa can replace the code, so any reveal shows the code
            // the player was actually guessing.
            int[] ma = nvChinh.okMa.ToArray();
            // A result of four in dung solves the lock; the solved case skips recording the
            // attempt.
            if (dung == 4)
            {
                TargetNvKhoaKetQua(Owner, dung, lech, false, ma);
                NvXongNv22();
                return;
            }
            // okKq gets two entries per attempt, so Count / 2 is the number of attempts. With
            // soLanThuNv22 = 6, the sixth miss gives Count 12, and 12 / 2 = 6 swaps the lock.
            nvChinh.okThu.AddRange(thu);
            nvChinh.okKq.Add(dung); nvChinh.okKq.Add(lech);
            bool doiKhoa = nvChinh.okKq.Count / 2 >= NhiemVuChinhConfig.Lay().soLanThuNv22;
            if (doiKhoa) { nvChinh.okLanDoi++; NvThayKhoa(); }
            // The old code is revealed only when the lock was swapped; otherwise an empty array is
            // sent.
            TargetNvKhoaKetQua(Owner, dung, lech, doiKhoa, doiKhoa ? ma : new int[0]);
            NvGhi();
            NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format("[Nhiệm vụ chính] Thử ổ khoá: {0}", ex));
        }
    }
    [TargetRpc]
    private void TargetNvKhoaKetQua(FishNet.Connection.NetworkConnection conn, int dung, int lech, bool doiKhoa, int[] maCu)
    {
        try { NhiemVuChinhUI.NhanKetQuaKhoa(dung, lech, doiKhoa, maCu); }
        catch (System.Exception ex) { Debug.LogError(string.Format("[Nhiệm vụ chính] Nhận kết quả ổ khoá: {0}", ex)); }
    }

    // ---------------------------------------------------------------------
    //  🌙 Nhiệm vụ 23: đong nước.
    // ---------------------------------------------------------------------
    [ServerRpc]
    public void CmdNvNopNuoc(int[] buoc)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 23 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPC_AutumnEvent")) { TargetNotifyClient(Owner, "Hãy lại gần Lão Ngư Mùa Thu hơn!"); return; }
            // Unlike quests 22 and 24, hitting this cooldown sends a message. Its length comes
            // from giayChoTrinhLai in the config.
            if (Time.time < nvHanTrinh) { TargetNotifyClient(Owner, "Từ từ thôi, kẻo đổ hết nước muối!"); return; }
            nvHanTrinh = Time.time + NhiemVuChinhConfig.Lay().giayChoTrinhLai;

            bool dung = NhiemVu23DuLieu.Cham(nvChinh.rnCap, nvChinh.rnCan, buoc);
            // A null step list is reported as 0 steps.
            int soBuoc = buoc != null ? buoc.Length : 0;
            TargetNvNuocKetQua(Owner, dung, soBuoc);
            // A wrong answer saves nothing; only the cooldown changes.
            if (dung) NvXongNv23(soBuoc);
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format("[Nhiệm vụ chính] Nộp nước: {0}", ex));
        }
    }
    [TargetRpc]
    private void TargetNvNuocKetQua(FishNet.Connection.NetworkConnection conn, bool dung, int soBuoc)
    {
        try { NhiemVuChinhUI.NhanKetQuaNuoc(dung, soBuoc); }
        catch (System.Exception ex) { Debug.LogError(string.Format("[Nhiệm vụ chính] Nhận kết quả đong nước: {0}", ex)); }
    }

    // ---------------------------------------------------------------------
    //  🔥 Nhiệm vụ 24: thắp đuốc.
    // ---------------------------------------------------------------------
    [ServerRpc]
    public void CmdNvThapDuoc(int[] cham)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 24 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPC_HamNguc")) { TargetNotifyClient(Owner, "Hãy lại gần Người Gác Hầm hơn!"); return; }
            if (Time.time < nvDuocHen) return;   // 1s — chống spam
            nvDuocHen = Time.time + 1f;

            // The maximum number of touches comes from the config and is enforced inside ChamLai.
            bool ketQua = NhiemVu24DuLieu.ChamLai(nvChinh.dtBan, cham, NhiemVuChinhConfig.Lay().soChamToiDaNv24);
            TargetNvDuocKetQua(Owner, ketQua);
            if (ketQua) NvXongNv24();
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format("[Nhiệm vụ chính] Thắp đuốc: {0}", ex));
        }
    }
    [ServerRpc]
    public void CmdNvBayLaiDuoc()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 24 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            // This shares nvDuocHen with CmdNvThapDuoc. Re-laying therefore blocks lighting for 5
            // seconds, and a lighting try within the last second blocks re-laying.
            if (Time.time < nvDuocHen) return;   // 5s — chống spam bày lại
            nvDuocHen = Time.time + 5;
            // The re-lay count is raised before NvBayDuoc lays the torches out again.
            nvChinh.dtLanBay++;
            NvBayDuoc();
            NvGhi();
            NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format("[Nhiệm vụ chính] Bày lại đuốc: {0}", ex));
        }
    }
    [TargetRpc]
    private void TargetNvDuocKetQua(FishNet.Connection.NetworkConnection conn, bool dung)
    {
        try { NhiemVuChinhUI.NhanKetQuaDuoc(dung); }
        catch (System.Exception ex) { Debug.LogError(string.Format("[Nhiệm vụ chính] Nhận kết quả thắp đuốc: {0}", ex)); }
    }

    // ---------------------------------------------------------------------
    //  🔔 Nhiệm vụ 25: chuông.
    // ---------------------------------------------------------------------
    [ServerRpc]
    public void CmdNvChuongXinCho()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 25 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            int ve = NvChuongODay(false);
            // A negative slot index means there is no bell to place, so only the state is resent.
            if (ve < 0) { NvGuiTrangThai(); return; }
            // Chống spam: mỗi lần có thể gọi Physics2D.OverlapCircleAll tới 300 lần
            if (Time.time < nvChuongHen) return;
            nvChuongHen = Time.time + 2f;
            NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
            Vector2 cho;

            // Tries the config spacing from obstacles first, then spacing 0, and falls back to the
            // search below only when both fail.
            if (!NhiemVu12DuLieu.ChonDiem(gameObject.scene, cfg.cachVatCanNv25, out cho)
             && !NhiemVu12DuLieu.ChonDiem(gameObject.scene, 0, out cho))
            {
                Debug.LogWarning("[Nhiệm vụ chính] NV25: map " + gameObject.scene.name
                          + " không chọn được chỗ theo nền đất, chọn quanh người chơi.");
                cho = transform.position;
                // Tries up to 300 random points within 14 units. Points overlapping a solid
                // collider of this scene within 0.8 are rejected, as are points within 6 units of
                // the player. If none pass, the spot stays at the player's position.
                for (int i = 0; i < 300; i++)
                {
                    Vector2 thu = (Vector2)transform.position + UnityEngine.Random.insideUnitCircle * 14f;
                    bool chenTuongGo = false;
                    foreach (Collider2D k in Physics2D.OverlapCircleAll(thu, 0.8f))
                        if (k != null && !k.isTrigger && k.gameObject.scene == gameObject.scene) { chenTuongGo = true; break; }
                    if (!chenTuongGo && Vector2.Distance(thu, transform.position) > 6f) { cho = thu; break; }
                }
            }
            // Marks slot ve as placed and stores its coordinates for the pickup range check.
            nvChinh.cgCo[ve] = 1; nvChinh.cgX[ve] = cho.x; nvChinh.cgY[ve] = cho.y;
            NvGhi();
            NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format("[Nhiệm vụ chính] Chọn chỗ chuông: {0}", ex));
        }
    }

    [ServerRpc]
    public void CmdNvNhatChuong()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 25 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (Time.time < nvChuongHen) return;   // 1s — chống spam
            nvChuongHen = Time.time + 1f;
            int k = NvChuongODay(true);
            // The check compares squared distances to avoid a square root. A config radius of 1.4
            // becomes 2.0, so a squared offset above 4 fails.
            float banKinh = NhiemVuChinhConfig.Lay().banKinhNhatNv25 + 0.6f;   // +0.6 = bù độ trễ đồng bộ
            // A negative index also fails here, and neither failure starts anything but the
            // cooldown already set.
            if (k < 0 || ((Vector2)transform.position - new Vector2(nvChinh.cgX[k], nvChinh.cgY[k])).sqrMagnitude > banKinh * banKinh)
            {
                TargetNotifyClient(Owner, "Chưa thấy chuông đâu cả, lắng tai nghe tiếp nhé!");
                return;
            }
            nvChinh.cgNhat[k] = 1;
            // Three collected bells move the quest to step 2, which CmdNvTreoChuong requires.
            if (NhiemVu25DuLieu.SoDaNhat(nvChinh) >= 3) nvChinh.buoc = 2;
            NvGhi();
            TargetNvNhatChuongKetQua(Owner, k);
            NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format("[Nhiệm vụ chính] Nhặt chuông: {0}", ex));
        }
    }
    [ServerRpc]
    public void CmdNvTreoChuong()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 25 || nvChinh.buoc != 2) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("SurvivalRegisterNPC")) { TargetNotifyClient(Owner, "Hãy lại gần Người Gác Sương Quên hơn!"); return; }
            // This step has no cooldown; the step and proximity checks are the only guards before
            // finishing.
            NvXongNv25();
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format("[Nhiệm vụ chính] Treo chuông: {0}", ex));
        }
    }
    [TargetRpc]
    private void TargetNvNhatChuongKetQua(FishNet.Connection.NetworkConnection conn, int k)
    {
        try { NhiemVuChinhUI.NhanKetQuaNhatChuong(k); }
        catch (System.Exception ex) { Debug.LogError(string.Format("[Nhiệm vụ chính] Nhận kết quả nhặt chuông: {0}", ex)); }
    }
    #endregion
}
