/*
 * Runs on the server for one player's main quest at numbers 37 to 40, step 1, and sends the
 * outcome back to the owning client. Each ServerRpc first checks that nvChinh is loaded and at the
 * expected quest and step; if not, it resends state with NvGuiTrangThai and ignores the input. It
 * then applies a per-player Time.time cooldown and rebuilds the puzzle from a stored seed with the
 * matching Tao call. It judges the submission against that puzzle, saves with NvGhi, and replies
 * through a TargetRpc that only forwards to NhiemVuChinhUI. A zero seed or a null puzzle makes the
 * handler draw a new one, save, and resend state. Every handler catches and logs all exceptions.
 */
using UnityEngine;
using UnityEngine.UI;
using FishNet.Object;
using FishNet.Object.Synchronizing;

public partial class PlayerStats : NetworkBehaviour
{
    #region FishNet RPC
    /// <summary>
    /// The client sends only the step sequence. The outcome comes from replaying it with
    /// NhiemVu37De.Chay against the server's puzzle built from lkSeed.
    /// </summary>
    [ServerRpc]
    public void CmdNvLenKho(int[] buoc)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 37 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }
            // Null, empty, or longer-than-80 sequences are dropped with no reply, before the
            // cooldown is touched.
            if (buoc == null || buoc.Length == 0 || buoc.Length > 80) return;
            if (Time.time < nvKhoHen) return;
            // The cooldown is set before the seed check, so the redraw path also uses it up. A
            // call at time 10.0 blocks further calls until 11.5.
            nvKhoHen = Time.time + 1.5f;

            if (nvChinh.lkSeed == 0)
            {
                // Chưa có đề kho thì bốc lại.
                NvBocKho();
                NvGhi();
                NvGuiTrangThai();
                return;
            }
            NhiemVu37De.De de = NhiemVu37De.Tao(nvChinh.lkSeed);
            // A seed that yields no puzzle is handled like a zero seed.
            if (de == null) { NvBocKho(); NvGhi(); NvGuiTrangThai(); return; }
            NhiemVu37De.TrangThai tt = NhiemVu37De.Chay(de, buoc);
            // The result code is sent whatever it is, but only 2 completes quest 37, and that
            // happens after the reply.
            TargetNvLenKhoKetQua(Owner, tt.ketQua);
            if (tt.ketQua == 2) NvXongNv37();
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Lẻn kho: {e}");
        }
    }

    /// <summary>
    /// Runs only on the owner's client.
    /// </summary>
    [TargetRpc]
    private void TargetNvLenKhoKetQua(FishNet.Connection.NetworkConnection conn, int ketQua)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaLenKho(ketQua);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả lẻn kho: {e}");
        }
    }

    /// <summary>
    /// The loop matches ma against NGUOI_TIN for each person in the puzzle and keeps the last
    /// matching position. If de.nguoi is {5, 2, 7} and NGUOI_TIN[2] equals ma, tinh becomes 1. That
    /// puzzle position, not the person id, is what gets stored.
    /// </summary>
    [ServerRpc]
    public void CmdNvNgheTin(string ma)
    {
        try
        {
            // Unlike CmdNvKeoCo, a zero kcSeed does not trigger a draw here.
            if (!nvChinhDaNap || nvChinh.nv != 38 || nvChinh.buoc != 1 || nvChinh.kcSeed == 0)
            { NvGuiTrangThai(); return; }
            NhiemVu38De.De de = NhiemVu38De.Tao(nvChinh.kcSeed);
            if (de == null) return;

            int tinh = -1;
            for (int t = 0; t < de.nguoi.Length; t++)
                if (NhiemVu38De.NGUOI_TIN[de.nguoi[t]] == ma) tinh = t;
            // An unknown ma or an already-recorded position changes nothing, so kcNghe never holds
            // duplicates.
            if (tinh < 0 || nvChinh.kcNghe.Contains(tinh)) { NvGuiTrangThai(); return; }

            // Too far away: the player is told and nothing is recorded.
            if (!NvDungCanh(ma))
            {
                TargetNotifyClient(Owner, "Hãy lại gần người này hơn!");
                return;
            }

            nvChinh.kcNghe.Add(tinh);
            NvGhi();
            NvGuiTrangThai();
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nghe tin kéo co: {e}");
        }
    }

    [ServerRpc]
    public void CmdNvKeoCo(int[] chia)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 38 || nvChinh.buoc != 1)
            { NvGuiTrangThai(); return; }
            // Invalid splits are rejected before the cooldown is consumed.
            if (!NhiemVu38De.HopLe(chia)) return;

            if (Time.time < nvKeoCoHen) return;
            nvKeoCoHen = Time.time + 2f;

            // kcHen is an end time in NvGiayNay seconds. With conLai = 5430 the message reads 1
            // hour 30 minutes (5430 / 3600 = 1; 1830 / 60 = 30).
            long conLai = nvChinh.kcHen - NvGiayNay();
            if (conLai > 0)
            {
                TargetNotifyClient(Owner, $"Làng bên chưa chịu đấu lại, còn {conLai / 3600} giờ {(conLai % 3600) / 60} phút nữa.");
                NvGuiTrangThai();
                return;
            }

            // Drawing a puzzle ends this call; the player must gather the rumours before playing
            // it.
            if (nvChinh.kcSeed == 0)
            {
                NvBocKeoCo();
                NvGhi();
                NvGuiTrangThai();
                return;
            }
            // Because CmdNvNgheTin adds no duplicates, this needs four different positions.
            if (nvChinh.kcNghe.Count < 4)
            {
                TargetNotifyClient(Owner, "Đi hỏi cho đủ bốn tin đồn đã rồi hẵng ra sân!");
                return;
            }

            NhiemVu38De.De de = NhiemVu38De.Tao(nvChinh.kcSeed);
            if (de == null) { NvBocKeoCo(); NvGhi(); NvGuiTrangThai(); return; }

            // At least two won rounds completes quest 38. The three strengths are sent back in
            // both cases.
            int ta = NhiemVu38De.SoTranThang(chia, de.ho);
            int s0 = NhiemVu38De.Suc(de.ho, 0), s1 = NhiemVu38De.Suc(de.ho, 1), s2 = NhiemVu38De.Suc(de.ho, 2);
            if (ta >= 2)
            {
                TargetNvKeoCoKetQua(Owner, true, s0, s1, s2);
                NvXongNv38();
            }
            else
            {
                // s0 to s2 were taken from the lost puzzle before NvBocKeoCo replaces it, so the
                // client is shown the puzzle it just lost against. The lockout runs
                // giayKhoaThuaNv38 seconds from now.
                nvChinh.kcLanThua++;
                nvChinh.kcHen = NvGiayNay() + NhiemVuChinhConfig.Lay().giayKhoaThuaNv38;
                NvBocKeoCo();
                NvGhi();
                NvGuiTrangThai();
                TargetNvKeoCoKetQua(Owner, false, s0, s1, s2);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Kéo co: {e}");
        }
    }

    [TargetRpc]
    private void TargetNvKeoCoKetQua(FishNet.Connection.NetworkConnection conn, bool thang, int ho0, int ho1, int ho2)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaKeoCo(thang, ho0, ho1, ho2);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả kéo co: {e}");
        }
    }

    /// <summary>
    /// Quest 39 uses a 1.5 s cooldown, set before the seed check as in CmdNvLenKho.
    /// </summary>
    [ServerRpc]
    public void CmdNvTruyLua(int o, int gio)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 39 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }
            if (Time.time < nvDamChayHen) return;
            nvDamChayHen = Time.time + 1.5f;

            if (nvChinh.chSeed == 0)
            {
                // Chưa có đề đám cháy thì bốc lại.
                NvBocDamChay();
                NvGhi();
                NvGuiTrangThai();
                return;
            }
            NhiemVu39De.De de = NhiemVu39De.Tao(nvChinh.chSeed);
            if (de == null) { NvBocDamChay(); NvGhi(); NvGuiTrangThai(); return; }
            // The client's two values are spread through the puzzle with Lan, and SoVoiThat's Dung
            // alone decides completion.
            var lan = NhiemVu39De.Lan(de, o, gio);
            var ket = NhiemVu39De.SoVoiThat(de, lan);
            TargetNvTruyLuaKetQua(Owner, ket.Dung);
            if (ket.Dung) NvXongNv39();
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Truy lửa: {e}");
        }
    }

    [TargetRpc]
    private void TargetNvTruyLuaKetQua(FishNet.Connection.NetworkConnection conn, bool dung)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaTruyLua(dung);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả truy lửa: {e}");
        }
    }

    [ServerRpc]
    public void CmdNvThiVao(int vong)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 40 || nvChinh.buoc != 1)
            { NvGuiTrangThai(); return; }
            // The round must lie in [0, SO_VONG), and the 0.6 s cooldown is only consumed after
            // this check.
            if (vong < 0 || vong >= NhiemVu40De.SO_VONG) return;
            if (Time.time < nvThiHen) return;
            nvThiHen = Time.time + 0.6f;

            if (NvThiQuaGio())
            {
                TargetNotifyClient(Owner, "Vòng đang thi đã hết giờ mà chưa nộp bài, tính là trượt.");
                return;
            }
            long nay = NvGiayNay();
            long conLai = nvChinh.thiHen - nay;
            // thiHen is the time the next exam opens, in the same seconds as kcHen.
            if (conLai > 0)
            {
                TargetNotifyClient(Owner, $"Kỳ thi sau còn {conLai / 3600} giờ {(conLai % 3600) / 60} phút nữa mới mở.");
                NvGuiTrangThai();
                return;
            }
            // Any nonzero thiKq means the round is already graded, with 1 for pass and 2 for fail.
            if (nvChinh.thiKq[vong] != 0) { NvGuiTrangThai(); return; }
            // Chỉ thi từng vòng một
            for (int t = 0; t < 5; t++)
                if (t != vong && nvChinh.thiKq[t] == 0 && nvChinh.thiBatDau[t] > 0)
                {
                    // A round counts as in progress when it is started but not graded. The loop
                    // checks a fixed five entries.
                    TargetNotifyClient(Owner, $"Đang thi vòng {t + 1}, nộp bài vòng đó trước đã!");
                    return;
                }

            // A zero thiBatDau means the round has not started. With no seed yet, one draw
            // coroutine is started with a random seed only if none is running, and this call
            // returns without opening the round.
            if (nvChinh.thiBatDau[vong] == 0)
            {
                // Chưa có đề thì bốc đề mới
                if (nvChinh.thiSeed[vong] == 0)
                {
                    if (nvThiBoc == null || nvThiBoc.IsCompleted)
                        StartCoroutine(NvThiBocDe(vong, Random.Range(int.MinValue, int.MaxValue)));
                    return;
                }
                // The start time is stamped only once, so re-entering a started round keeps its
                // original clock.
                nvChinh.thiBatDau[vong] = nay;
                NvGhi();
            }
            NvThiGuiMo(vong);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Vào thi: {e}");
        }
    }

    [ServerRpc]
    public void CmdNvThiNop(int vong, int[] tl)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 40 || nvChinh.buoc != 1)
            { NvGuiTrangThai(); return; }
            if (vong < 0 || vong >= NhiemVu40De.SO_VONG) return;
            NvThiDuMang();
            // Graded, unstarted or unseeded rounds cannot be submitted.
            if (nvChinh.thiKq[vong] != 0 || nvChinh.thiBatDau[vong] == 0 || nvChinh.thiSeed[vong] == 0)
            { NvGuiTrangThai(); return; }
            // Over-long answers are passed to Cham as null.
            if (tl != null && tl.Length > 64) tl = null;

            // With a start of 1000 and NvThiGiay() of 300, a submission after 1320 is late because
            // of the 20 s grace. A late answer is failed without calling Cham.
            bool quaGio = NvGiayNay() > nvChinh.thiBatDau[vong] + NvThiGiay() + 20;
            bool dung = !quaGio && NhiemVu40De.Cham(vong, nvChinh.thiSeed[vong], tl);
            int dapAn = -1;
            // Only round 0 reports an answer, taken from NhiemVu34De.Tao on the same seed; other
            // rounds send -1.
            if (vong == 0)
            {
                var dt = NhiemVu34De.Tao(nvChinh.thiSeed[0]);
                if (dt != null) dapAn = dt.trom;
            }
            // The grade is stored before NvThiTongKet, so the total includes this round. The
            // result is sent before NvThiApDung acts on it.
            nvChinh.thiKq[vong] = dung ? 1 : 2;
            int tong = NvThiTongKet();
            TargetNvThiKetQua(Owner, vong, dung, quaGio, tong, NvThiDem(1), NvThiDem(2), dapAn);
            NvThiApDung(tong);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nộp bài thi: {e}");
        }
    }

    /// <summary>
    /// Forwards the opened round and its remaining time to the UI.
    /// </summary>
    [TargetRpc]
    private void TargetNvThiMo(FishNet.Connection.NetworkConnection conn, int vong, int conLai)
    {
        try
        {
            NhiemVuChinhUI.NhanThiMo(vong, conLai);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận mở vòng thi: {e}");
        }
    }

    /// <summary>
    /// Forwards the grade, the total, the pass and fail counts, and the answer to the UI.
    /// </summary>
    [TargetRpc]
    private void TargetNvThiKetQua(FishNet.Connection.NetworkConnection conn, int vong, bool dung, bool quaGio, int tong, int soDo, int soTruot, int dapAn)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaThi(vong, dung, quaGio, tong, soDo, soTruot, dapAn);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả thi: {e}");
        }
    }
    #endregion
}
