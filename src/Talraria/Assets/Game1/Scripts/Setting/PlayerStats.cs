using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// Runs on the server when the requester's client asks another player to sign the quest 18
    /// form. A new request overwrites any earlier pending one, because the single slot pair
    /// nvKyCho/nvKyHan lives on the requester. The invitation goes to the signer's own connection
    /// through TargetNvMoiKy, and the signer's reply comes back through CmdNvTraLoiKy.
    /// </summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvXinKy(NetworkObject doiTuong)
    {
        try
        {
            // Any stage other than quest 18 step 1 just resends the current quest state, so a
            // client with stale UI is corrected.
            if (!nvChinhDaNap || nvChinh.nv != 18 || nvChinh.buoc != 1)
            { NvGuiTrangThai(); return; }
            PlayerStats nguoiKy = doiTuong != null ? doiTuong.GetComponent<PlayerStats>() : null;
            // The target must be another player in the same scene with a live owner connection,
            // because the invitation is later sent to that connection.
            if (nguoiKy == null || nguoiKy == this || nguoiKy.gameObject.scene != gameObject.scene
                || nguoiKy.Owner == null || !nguoiKy.Owner.IsValid) return;
            // Chặn gửi dồn: mỗi lần xin chữ ký cách nhau vài giây.
            if (Time.time < nvKyHen)
            { TargetNotifyClient(Owner, "Từ từ đã, chờ người ta trả lời!"); return; }
            // The 3 second cooldown starts before the distance and eligibility checks below, so a
            // rejected attempt still blocks the next one.
            nvKyHen = Time.time + 3f;
            NhiemVuChinhConfig cau = NhiemVuChinhConfig.Lay();
            string tenNguoiKy = nguoiKy.playerName.Value;
            float gioi = cau.banKinhServer;
            // Casting to Vector2 drops z before the squared comparison. With banKinhServer 4, any
            // planar offset whose squared length exceeds 16 is rejected.
            if (((Vector2)(nguoiKy.transform.position - transform.position)).sqrMagnitude > gioi * gioi)
            { TargetNotifyClient(Owner, "Hãy lại gần " + tenNguoiKy + " hơn!"); return; }
            // Three signatures is the cap; step 2 begins once kyTen reaches that count.
            if (nvChinh.kyTen.Count >= 3) { NvGuiTrangThai(); return; }
            if (!nguoiKy.nvChinhDaNap || nguoiKy.nvChinh == null || !nguoiKy.NvDuocNhan())
            { TargetNotifyClient(Owner, tenNguoiKy + " còn đang làm hướng dẫn tân thủ, chưa ký được."); return; }
            // Duplicate signers are matched by account name, not by the display name shown in the
            // messages.
            if (nvChinh.kyTk.Contains(nguoiKy.accountUsername))
            { TargetNotifyClient(Owner, tenNguoiKy + " đã ký đơn của bạn rồi, nhờ người khác nhé!"); return; }
            if (nguoiKy.NvDaKyHomNayDu(cau))
            { TargetNotifyClient(Owner, "Hôm nay " + tenNguoiKy + " đã ký đủ đơn rồi."); return; }
            // This is only an early affordability check against the minimum. The actual
            // contribution is chosen again when the signer answers, since their coins may change
            // in between.
            if (nguoiKy.coins.Value < NhiemVu18DuLieu.MucThap(cau))
            {
                TargetNotifyClient(Owner, string.Format("{0} không có nổi {1} xu để góp làm cầu.",
                    tenNguoiKy, NhiemVu18DuLieu.MucThap(cau)));
                return;
            }
            // The expiry deadline comes from config giayMoiKyNv18.
            nvKyCho = nguoiKy; nvKyHan = Time.time + cau.giayMoiKyNv18;
            nguoiKy.TargetNvMoiKy(nguoiKy.Owner, playerName.Value, NetworkObject);
            TargetNotifyClient(Owner, "Đã xin chữ ký của " + tenNguoiKy + ", chờ người ấy trả lời...");
        }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Xin chữ ký: {0}", e)); }
    }

    /// <summary>
    /// Runs on the signer's object, so this is the signer and nguoiXin is the requester.
    /// Signer-side data (daily count, coins) is updated and saved before the requester's form.
    /// </summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvTraLoiKy(NetworkObject nguoiXin, bool dongY)
    {
        try
        {
            PlayerStats nguoiHoi = nguoiXin != null ? nguoiXin.GetComponent<PlayerStats>() : null;
            // A reply is accepted only if the requester's pending slot points at this signer,
            // which rejects forged or stale replies.
            if (nguoiHoi == null || nguoiHoi == this || nguoiHoi.nvKyCho != this) return;
            bool hetHan = Time.time > nguoiHoi.nvKyHan;
            // The pending slot is cleared before the expiry result is checked, so a late answer, a
            // refusal, or any return below uses up the request.
            nguoiHoi.nvKyCho = null;
            if (hetHan) { TargetNotifyClient(Owner, "Lời xin chữ ký đã quá hạn."); return; }
            // The requester's quest may have moved on or filled up while waiting, so their state
            // is checked again.
            if (!nguoiHoi.nvChinhDaNap || nguoiHoi.nvChinh.nv != 18
                || nguoiHoi.nvChinh.buoc != 1 || nguoiHoi.nvChinh.kyTen.Count >= 3) return;
            if (!dongY)
            { nguoiHoi.TargetNotifyClient(nguoiHoi.Owner, playerName.Value + " đã từ chối ký đơn."); return; }
            if (!nvChinhDaNap || this.nvChinh == null) return;
            NhiemVuChinhConfig cau = NhiemVuChinhConfig.Lay();
            if (nguoiHoi.nvChinh.kyTk.Contains(accountUsername) || NvDaKyHomNayDu(cau)) return;
            // BocXuGop returns a negative value when the signer cannot afford the minimum. Zero is
            // a valid contribution, and coins are spent only when it is above zero.
            int xuGop = NhiemVu18DuLieu.BocXuGop(cau, coins.Value);
            if (xuGop < 0)
            {
                TargetNotifyClient(Owner, string.Format("Bạn không có nổi {0} xu để góp.",
                    NhiemVu18DuLieu.MucThap(cau)));
                nguoiHoi.TargetNotifyClient(nguoiHoi.Owner,
                    playerName.Value + " không có đủ xu để góp làm cầu."); return;
            }
            int ngay = NhiemVu18DuLieu.HomNay();
            // kyNgay stores the day from HomNay. When a new day starts, kySoLan resets to 0 before
            // the increment. For example, the first signature of a new day leaves kySoLan at 1.
            if (this.nvChinh.kyNgay != ngay) { this.nvChinh.kyNgay = ngay; this.nvChinh.kySoLan = 0; }
            this.nvChinh.kySoLan++;
            NvGhi();
            if (xuGop > 0) SpendCoins(xuGop);
            TargetNvDaKy(Owner, nguoiHoi.playerName.Value, xuGop);
            // kyTen, kyTk and kyXu are parallel lists; each signature appends to all three so that
            // index i describes the same signer.
            nguoiHoi.nvChinh.kyTen.Add(playerName.Value);
            nguoiHoi.nvChinh.kyTk.Add(accountUsername);
            nguoiHoi.nvChinh.kyXu.Add(xuGop);
            if (nguoiHoi.nvChinh.kyTen.Count >= 3) nguoiHoi.nvChinh.buoc = 2;
            nguoiHoi.NvGhi();
            nguoiHoi.TargetNvKyKetQua(nguoiHoi.Owner, playerName.Value, xuGop, nguoiHoi.nvChinh.kyTen.Count);
            nguoiHoi.NvGuiTrangThai();
            Debug.Log(string.Format("[Nhiệm vụ chính] {0} ký đơn NV18 cho {1}, góp {2} xu.",
                accountUsername, nguoiHoi.accountUsername, xuGop));
        }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Trả lời xin chữ ký: {0}", e)); }
    }

    /// <summary>
    /// Hands in the completed form. Only step 2 of quest 18 is accepted, and the player must be
    /// near the scene object NvDungCanh looks up by name. The reward is granted before the state
    /// advances to quest 19 step 0, and nghe is cleared for the new quest.
    /// </summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvNopDon()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 18 || nvChinh.buoc != 2)
            { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPCElectionInteraction"))
            { TargetNotifyClient(Owner, "Hãy lại gần Cán Bộ Bầu Cử hơn!"); return; }
            NhiemVuChinhConfig cau = NhiemVuChinhConfig.Lay();
            NvPhatQua(18, "Lá Đơn Ba Chữ Ký");
            nvChinh.nv = 19; nvChinh.buoc = 0; nvChinh.nghe.Clear(); NvGhi(); NvGuiTrangThai();
            Debug.Log("[Nhiệm vụ chính] " + accountUsername + " hoàn thành nhiệm vụ 18.");
        }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Nộp đơn: {0}", e)); }
    }

    /// <summary>
    /// Runs on the signer's client and passes the requester's name and object to the UI. That
    /// object is later sent back as nguoiXin.
    /// </summary>
    [TargetRpc]
    private void TargetNvMoiKy(NetworkConnection conn, string nguoiXin, NetworkObject doiTuong)
    {
        // UI errors are caught and logged here, so they stay on this client and never reach the
        // server call that sent them.
        try { NhiemVuChinhUI.NhanMoiKy(nguoiXin, doiTuong); }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Nhận lời xin chữ ký: {0}", e)); }
    }

    [TargetRpc]
    private void TargetNvDaKy(NetworkConnection conn, string nguoiXin, int xu)
    {
        try { NhiemVuChinhUI.NhanDaKy(nguoiXin, xu); }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Nhận đã ký: {0}", e)); }
    }

    [TargetRpc]
    private void TargetNvKyKetQua(NetworkConnection conn, string nguoiKy, int xu, int soChuKy)
    {
        try { NhiemVuChinhUI.NhanKetQuaKy(nguoiKy, xu, soChuKy); }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Nhận kết quả ký: {0}", e)); }
    }

    /// <summary>
    /// Checks the player's four-entry account of the rumour for quest 19 step 1. Every rumour
    /// person in tdNguoi must have been heard, by index, and the player must be near the NPC.
    /// </summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvKhaiTinDon(int[] khai)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 19 || nvChinh.buoc != 1)
            { NvGuiTrangThai(); return; }
            if (khai == null || khai.Length != 4) return;
            for (int i = 0; i < nvChinh.tdNguoi.Count; i++)
                if (!NvDaNgheTinDon(i))
                { TargetNotifyClient(Owner, "Hãy lần ra tới người tận mắt trông thấy đã!"); return; }
            if (!NvDungCanh("NPCSummerEventInteraction"))
            { TargetNotifyClient(Owner, "Hãy lại gần Bếp Trưởng Mùa Hè hơn!"); return; }
            if (Time.time < nvHanTrinh)
            { TargetNotifyClient(Owner, "Bình tĩnh nào, nghĩ kỹ rồi hãy kể!"); return; }
            // The resubmit delay from giayChoTrinhLai starts before grading, so a wrong answer
            // must also wait it out.
            nvHanTrinh = Time.time + NhiemVuChinhConfig.Lay().giayChoTrinhLai;
            // SoSai counts the mismatches between khai and tdGoc, and that count is sent to the
            // client whether the answer passes or not.
            int soSai = NhiemVu19DuLieu.SoSai(nvChinh.tdGoc, khai);
            TargetNvKhaiKetQua(Owner, soSai);
            if (soSai > 0)
            { nvChinh.tdSai++; NvGhi(); return; }           // Khai sai: được khai lại
            NhiemVuChinhConfig.Lay();
            NvPhatQua(19, "Tin Đồn Biến Dạng");
            nvChinh.nv = 20;                                 // NV 20: Người Gác Quảng Trường
            nvChinh.buoc = 0; nvChinh.nghe.Clear(); NvGhi(); NvGuiTrangThai();
            Debug.Log(string.Format("[Nhiệm vụ chính] {0} hoàn thành nhiệm vụ 19 (khai sai {1} lần).",
                accountUsername, nvChinh.tdSai));
        }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Khai tin đồn: {0}", e)); }
    }

    [TargetRpc]
    private void TargetNvKhaiKetQua(NetworkConnection conn, int soSai)
    {
        try { NhiemVuChinhUI.NhanKetQuaKhai(soSai); }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Nhận kết quả khai: {0}", e)); }
    }

    /// <summary>
    /// Asks the guard one question by index. The index must fall inside NhiemVu20DuLieu.CAU, not
    /// repeat an earlier question, and stay under soCauNv20 questions in total.
    /// </summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvHoiGac(int cau)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 20 || nvChinh.buoc != 1)
            { NvGuiTrangThai(); return; }
            if (cau < 0 || cau >= NhiemVu20DuLieu.CAU.Length || nvChinh.gcHoi.Contains(cau))
            { NvGuiTrangThai(); return; }                   // Câu không hợp lệ hoặc đã hỏi
            NhiemVuChinhConfig gac = NhiemVuChinhConfig.Lay();
            if (nvChinh.gcHoi.Count >= gac.soCauNv20)
            { TargetNotifyClient(Owner, "Hết câu hỏi rồi, đoán đi thôi!"); return; }
            if (!NvDungCanh("WorldBossNPC"))
            { TargetNotifyClient(Owner, "Hãy lại gần Người Gác Quảng Trường hơn!"); return; }
            // Requests inside the 0.5 second window are dropped silently. Because this check comes
            // after validation, invalid requests never start the timer.
            if (Time.time < nvGacHen) return;
            nvGacHen = Time.time + 0.5f;
            bool dung = NhiemVu20DuLieu.TraLoi(nvChinh.gcMon, cau);
            // gcHoi and gcTra are parallel lists; the yes/no answer from TraLoi for the hidden
            // gcMon is stored as 1 or 0.
            nvChinh.gcHoi.Add(cau); nvChinh.gcTra.Add(dung ? 1 : 0);
            NvGhi(); NvGuiTrangThai();
        }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Hỏi Người Gác: {0}", e)); }
    }

    /// <summary>
    /// Guesses the guard's hidden item. The guess shares the nvGacHen timer with questions but sets
    /// a longer 2 second wait.
    /// </summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvDoanMon(int mon)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 20 || nvChinh.buoc != 1)
            { NvGuiTrangThai(); return; }
            if (mon < 0 || mon >= NhiemVu20DuLieu.MON.Length) return;
            if (!NvDungCanh("WorldBossNPC"))
            { TargetNotifyClient(Owner, "Hãy lại gần Người Gác Quảng Trường hơn!"); return; }
            if (Time.time < nvGacHen) return;
            nvGacHen = Time.time + 2f;
            int monDung = nvChinh.gcMon;
            // The correct index is sent back even when the guess is wrong, and it is read before
            // NvBocMonGac runs on the wrong-guess path.
            TargetNvDoanKetQua(Owner, mon == monDung, monDung);
            // A correct guess finishes through NvXongNv20. A wrong one counts gcLanSai and calls
            // NvBocMonGac before saving and resending state.
            if (mon == monDung) NvXongNv20();
            else { nvChinh.gcLanSai++; NvBocMonGac(); NvGhi(); NvGuiTrangThai(); }
        }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Đoán món: {0}", e)); }
    }

    [TargetRpc]
    private void TargetNvDoanKetQua(NetworkConnection conn, bool dung, int monDung)
    {
        try { NhiemVuChinhUI.NhanKetQuaDoan(dung, monDung); }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Nhận kết quả đoán: {0}", e)); }
    }

    /// <summary>
    /// Records one weighing of bags for quest 21. NvCanDuoc gates entry silently, and HopLe rejects
    /// plates that do not hold equal numbers of bags.
    /// </summary>
    [ServerRpc(RequireOwnership = true)]
    public void CmdNvCanBao(int trai, int phai)
    {
        try
        {
            if (!NvCanDuoc()) return;
            if (!NhiemVu21DuLieu.HopLe(trai, phai))
            { TargetNotifyClient(Owner, "Hai đĩa phải đặt số bao bằng nhau!"); return; }
            // The number of weighings is capped by soLanCanNv21 through the length of cbKq.
            if (nvChinh.cbKq.Count >= NhiemVuChinhConfig.Lay().soLanCanNv21)
            { TargetNotifyClient(Owner, "Cân mòn trục rồi, chỉ ra bao bị tráo thôi!"); return; }
            if (Time.time < nvCanHen) return;
            nvCanHen = Time.time + 0.6f;
            // cbTrai, cbPhai and cbKq grow together, one entry per weighing. The result comes from
            // Can using the bag setup cbBao and the flag cbNang == 1.
            nvChinh.cbTrai.Add(trai); nvChinh.cbPhai.Add(phai);
            nvChinh.cbKq.Add(NhiemVu21DuLieu.Can(nvChinh.cbBao, nvChinh.cbNang == 1, trai, phai));
            NvGhi(); NvGuiTrangThai();
        }
        catch (System.Exception e)
        { Debug.LogError(string.Format("[Nhiệm vụ chính] Cân bao: {0}", e)); }
    }
}
