/*
 * Handles the server side of main-quest stages 4 to 7 (feeding the dog, leading the helper,
 * netting butterflies, delivering letters), plus the target RPCs that send each action's result to
 * the owning client. Every command first checks that the quest state is loaded and that nvChinh.nv
 * and nvChinh.buoc match its stage and step. A call at the wrong stage or step just resends the
 * current state through NvGuiTrangThai. An accepted change is saved with NvGhi and then pushed
 * with NvGuiTrangThai. Butterfly netting and letter delivery share the nvHanTrinh cooldown.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Nhiệm vụ chính, cảnh 4 đến 7 (cho chó ăn, dẫn giúp việc, vợt bướm, đưa thư): lệnh gửi lên server
/// và kết quả trả về client.
/// </summary>
public partial class PlayerStats
{
    #region Nhiệm vụ 4 (cho chó ăn)

    /// <summary>Xin một khúc xương ở Người Quản Lý Nhân Công.</summary>
    [ServerRpc]
    public void CmdNvXinXuong()
    {
        try
        {
            // A mismatch here is treated as the client being out of sync: no error, just a fresh
            // copy of the state.
            if (!nvChinhDaNap || nvChinh.nv != 4 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            // xuong acts as a held-bone flag, so a second bone cannot be taken while one is still
            // held.
            if (nvChinh.xuong > 0)
            {
                TargetNotifyClient(base.Owner, "Bạn vẫn còn khúc xương chưa cho ăn!");
                NvGuiTrangThai();
                return;
            }
            // When NvDungCanh rejects this NPC id, only a notice is sent and the state is not
            // resent.
            if (!NvDungCanh("NPC_FarmWorkerShop"))
            {
                TargetNotifyClient(base.Owner, "Hãy lại gần Người Quản Lý Nhân Công hơn!");
                return;
            }
            nvChinh.xuong = 1;
            NvGhi();
            NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Xin xương: {ex}");
        }
    }

    /// <summary>Cho con chó ăn khúc xương đang cầm; đủ lần hoặc gặp may thì chó trả chìa khoá.</summary>
    [ServerRpc]
    public void CmdNvChoAn(NetworkObject cho)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 4 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (nvChinh.xuong <= 0)
            {
                TargetNotifyClient(base.Owner, "Hết xương rồi! Về xin Người Quản Lý Nhân Công khúc khác.");
                NvGuiTrangThai();
                return;
            }
            // A missing object, one without DogAI, or one in another scene is dropped silently,
            // without a reply.
            DogAI dog = cho != null ? cho.GetComponent<DogAI>() : null;
            if (dog == null || cho.gameObject.scene != gameObject.scene) return;
            float banKinh = NhiemVuChinhConfig.Lay().banKinhServer;
            // The Vector2 cast drops z, and comparing squared lengths avoids a square root. With
            // banKinhServer 3 the limit is 9, so an offset of (2, 2) gives 8 and is accepted.
            if (((Vector2)(cho.transform.position - transform.position)).sqrMagnitude > banKinh * banKinh)
            {
                TargetNotifyClient(base.Owner, "Hãy lại gần con chó hơn!");
                return;
            }
            NhiemVuChinhConfig cf = NhiemVuChinhConfig.Lay();
            // The bone is used up on every feed, whether or not the dog returns the key.
            nvChinh.xuong = 0;
            nvChinh.lanChoAn++;
            // The return is certain once lanChoAn reaches soLanToiDa; before that it depends on a
            // roll. With soLanToiDa 5 and tiLeChoTraDo 0.2, feeds one to four each have a 20%
            // chance and the fifth always succeeds.
            bool tra = nvChinh.lanChoAn >= cf.soLanToiDa || Random.value < cf.tiLeChoTraDo;
            if (tra) nvChinh.buoc = 2;
            dog.ServerGamXuong(transform.position, 3f);
            NvGhi();
            // The feed result goes to the client before the state push, so the UI gets the outcome
            // first.
            TargetNvChoAnKetQua(base.Owner, tra, nvChinh.lanChoAn);
            NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Cho chó ăn: {ex}");
        }
    }

    /// <summary>Trả chìa khoá cho Người Quản Lý Nhân Công và nhận quà nhiệm vụ 4.</summary>
    [ServerRpc]
    public void CmdNvTraDo()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 4 || nvChinh.buoc != 2) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPC_FarmWorkerShop"))
            {
                TargetNotifyClient(base.Owner, "Hãy lại gần Người Quản Lý Nhân Công hơn!");
                return;
            }
            NhiemVuChinhConfig.Lay();
            NvPhatQua(4, "Lũ Chó Tha Chìa Khoá");
            // Clearing monCam and xuong gives stage 5 a clean start. lanChoAn is kept, so the log
            // line below can report it.
            nvChinh.nv = 5; nvChinh.buoc = 0; nvChinh.monCam = 0; nvChinh.xuong = 0;
            NvGhi();
            NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 4 sau {nvChinh.lanChoAn} lần cho chó ăn.");
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Trả chìa khoá: {ex}");
        }
    }

    /// <summary>
    /// Runs on the client that owns conn and hands the feed outcome to NhiemVuChinhUI.
    /// </summary>
    [TargetRpc]
    private void TargetNvChoAnKetQua(NetworkConnection conn, bool tra, int lan)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaChoAn(tra, lan);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả cho chó ăn: {ex}");
        }
    }

    #endregion

    #region Nhiệm vụ 5 (dẫn giúp việc)

    /// <summary>Dẫn giúp việc từ chỗ Quản Giáo: sang bước tìm đúng cái liềm.</summary>
    [ServerRpc]
    public void CmdNvDanGiupViec()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 5 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("PrisonWardenNPC"))
            {
                TargetNotifyClient(base.Owner, "Cô giúp việc đang ở Nhà Tù, chỗ Quản Giáo!");
                return;
            }
            // Nothing is held when the sickle step begins.
            nvChinh.buoc = 2;
            nvChinh.monCam = 0;
            NvGhi();
            NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Dẫn giúp việc: {ex}");
        }
    }

    /// <summary>Cầm một cái liềm ở chỗ Thợ Rèn.</summary>
    [ServerRpc]
    public void CmdNvLayLiem(int i)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 5 || nvChinh.buoc != 2) { NvGuiTrangThai(); return; }
            // An index outside LIEM is dropped without a reply.
            if (i < 0 || i >= NhiemVu5DuLieu.LIEM.Length) return;
            if (!NvDungCanh("NPC_UpgradeEquipment"))
            {
                TargetNotifyClient(base.Owner, "Hãy lại gần Thợ Rèn hơn!");
                return;
            }
            // monCam stores the index plus one, so 0 means empty-handed. For example, i = 2 gives
            // monCam 3, and picking again replaces the held sickle.
            nvChinh.monCam = i + 1;
            NvGhi();
            NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Lấy liềm: {ex}");
        }
    }

    /// <summary>Đưa cái đang cầm cho cô giúp việc: đúng là xong, sai thì mất cái đang cầm.</summary>
    [ServerRpc]
    public void CmdNvDuaLiem()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 5 || nvChinh.buoc != 2 || nvChinh.monCam <= 0) { NvGuiTrangThai(); return; }
            // This undoes the +1 offset: monCam 3 matches monDung 2.
            bool dung = nvChinh.monCam - 1 == nvChinh.monDung;
            // The right-or-wrong result is sent before any reward or state change.
            TargetNvDuaLiemKetQua(base.Owner, dung);
            if (dung)
            {
                NhiemVuChinhConfig.Lay();
                NvPhatQua(5, "Dẫn Người Giúp Việc Về");
                nvChinh.nv = 6; nvChinh.buoc = 0;
                Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 5.");
            }
            // The held sickle is cleared in both cases, so after a wrong hand-over the player must
            // pick again.
            nvChinh.monCam = 0;
            NvGhi();
            NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Đưa liềm: {ex}");
        }
    }

    /// <summary>
    /// Runs on the owning client and passes the hand-over outcome to the UI.
    /// </summary>
    [TargetRpc]
    private void TargetNvDuaLiemKetQua(NetworkConnection conn, bool dung)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaDuaLiem(dung);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả đưa liềm: {ex}");
        }
    }

    #endregion

    #region Nhiệm vụ 6 (vợt bướm)

    /// <summary>Vợt một con bướm theo loại, có hạn chờ giữa hai lần vợt.</summary>
    [ServerRpc]
    public void CmdNvVotBuom(string loai)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 6 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            // An empty type or one longer than 64 characters is rejected without a reply.
            if (string.IsNullOrEmpty(loai) || loai.Length > 64) return;
            if (Time.time < nvHanTrinh)
            {
                TargetNotifyClient(base.Owner, "Từ từ thôi, vợt vội là bướm bay hết!");
                return;
            }
            // The cooldown is set before the catch is judged, so a miss also costs the wait.
            nvHanTrinh = Time.time + NhiemVuChinhConfig.Lay().giayChoTrinhLai;
            string ma = NhiemVu6DuLieu.ChuanHoa(loai);
            // This finds the player's assigned butterfly whose code matches the normalised type.
            // The ?. handles a LayBuom result of null.
            int idx = nvChinh.buom.FindIndex(i => NhiemVu6DuLieu.LayBuom(i)?.ma == ma);
            // kq is 0 for a butterfly not on the list, 2 for one already caught, and 1 for a new
            // catch.
            int kq = idx < 0 ? 0 : nvChinh.daBat.Contains(nvChinh.buom[idx]) ? 2 : 1;
            if (kq == 1)
            {
                nvChinh.daBat.Add(nvChinh.buom[idx]);
                // The step advances only when every assigned butterfly is in daBat.
                if (nvChinh.buom.TrueForAll(i => nvChinh.daBat.Contains(i))) nvChinh.buoc = 2;
                NvGhi();
            }
            // The last argument is the number still missing. With 3 assigned and 2 caught it is 1.
            TargetNvVotKetQua(base.Owner, kq, nvChinh.buom.Count - nvChinh.daBat.Count);
            // Misses and repeats change nothing, so nothing is saved and the state is not resent.
            if (kq == 1) NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Vợt bướm: {ex}");
        }
    }

    /// <summary>Nộp bướm cho Cô Hoa Mùa Xuân khi đã vợt đủ.</summary>
    [ServerRpc]
    public void CmdNvNopBuom()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 6 || nvChinh.buoc != 2) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPCSpringEventInteraction"))
            {
                TargetNotifyClient(base.Owner, "Hãy lại gần Cô Hoa Mùa Xuân hơn!");
                return;
            }
            NhiemVuChinhConfig.Lay();
            NvPhatQua(6, "Bắt Bướm Hiếm");
            // nghe is cleared so stage 7 starts without leftovers.
            nvChinh.nv = 7; nvChinh.buoc = 0; nvChinh.nghe.Clear();
            NvGhi();
            NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 6.");
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nộp bướm: {ex}");
        }
    }

    /// <summary>
    /// Runs on the owning client with the result code and the number left to catch.
    /// </summary>
    [TargetRpc]
    private void TargetNvVotKetQua(NetworkConnection conn, int ketQua, int conLai)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaVotBuom(ketQua, conLai);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả vợt bướm: {ex}");
        }
    }

    #endregion

    #region Nhiệm vụ 7 (đưa thư)

    /// <summary>Đưa thư: phía server mới tra được thư nào là của ai.</summary>
    [ServerRpc]
    public void CmdNvDuaThu(string ma, int sap)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 7 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            // ma serves as both the recipient lookup key and the NPC id for the proximity check
            // below.
            int nhan = NhiemVu7DuLieu.ChiSoNhan(ma);
            // Letter slots run from 0 to 4, and both per-recipient lists must hold exactly five
            // entries; otherwise the call is dropped silently.
            if (nhan < 0 || sap < 0 || sap >= 5 || nvChinh.thuGio.Count != 5 || nvChinh.thuSap.Count != 5) return;
            if (nvChinh.daGiao.Contains(nhan)) { NvGuiTrangThai(); return; }
            // A slot already handed over or damaged cannot be used again until it is resealed.
            if (NvThuDaTrao(sap) || nvChinh.thuHong.Contains(sap))
            {
                TargetNotifyClient(base.Owner, "Lá thư đó không còn lành trong tay bạn!");
                NvGuiTrangThai();
                return;
            }
            string ten = NhiemVu7DuLieu.NHAN[nhan].ten;
            if (!NvDungCanh(ma))
            {
                TargetNotifyClient(base.Owner, "Hãy lại gần " + ten + " hơn!");
                return;
            }
            // The cooldown is checked after proximity, so a rejected out-of-range attempt does not
            // use it up.
            if (Time.time < nvHanTrinh)
            {
                TargetNotifyClient(base.Owner, "Bình tĩnh nào, nghĩ kỹ rồi hãy đưa!");
                return;
            }
            nvHanTrinh = Time.time + NhiemVuChinhConfig.Lay().giayChoTrinhLai;
            // Without a TimeManager, gio is -1 and the delivery-hour check below is skipped.
            int gio = global::TimeManager.Instance != null ? global::TimeManager.Instance.currentHour.Value : -1;
            int kq;
            // Wrong hour: the letter stays intact and nothing is saved.
            if (gio >= 0 && !NhiemVu7DuLieu.TrongKhung(nvChinh.thuGio[nhan], gio))
            {
                kq = 1;
            }
            else if (nvChinh.thuSap[nhan] != sap)
            {
                // Right hour but the wrong letter: that slot becomes damaged.
                kq = 2;
                nvChinh.thuHong.Add(sap);
            }
            else
            {
                kq = 0;
                nvChinh.daGiao.Add(nhan);
                // The step advances once five distinct recipients have been served.
                if (nvChinh.daGiao.Count >= 5) nvChinh.buoc = 2;
            }
            // A wrong-hour attempt leaves no saved trace and triggers no state push.
            if (kq != 1) NvGhi();
            TargetNvDuaThuKetQua(base.Owner, kq, nhan, sap);
            if (kq != 1) NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Đưa thư: {ex}");
        }
    }

    /// <summary>Niêm lại các thư hỏng ở chỗ Lão Gác Đêm.</summary>
    [ServerRpc]
    public void CmdNvNiemLai()
    {
        try
        {
            // With no damaged letters, or at the wrong step, the call only resyncs.
            if (!nvChinhDaNap || nvChinh.nv != 7 || nvChinh.buoc != 1 || nvChinh.thuHong.Count == 0)
            {
                NvGuiTrangThai();
                return;
            }
            if (!NvDungCanh("NightHunterNPC"))
            {
                TargetNotifyClient(base.Owner, "Hãy lại gần Lão Gác Đêm hơn!");
                return;
            }
            // Every damaged slot is restored in one visit.
            nvChinh.thuHong.Clear();
            NvGhi();
            NvGuiTrangThai();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[Nhiệm vụ chính] Niêm lại thư: {ex}");
        }
    }

    #endregion
}
