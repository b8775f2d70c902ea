/*
 * Server-side handlers for main-quest puzzles 26 through 31, each paired with a TargetRpc that
 * passes the server's verdict to NhiemVuChinhUI on the owning client. Every ServerRpc first
 * requires loaded quest data, the matching quest number and step 1; otherwise it resends the quest
 * state with NvGuiTrangThai. Most handlers then check nearness to a named scene object and a
 * Time.time cooldown, grade the submission against the player's stored puzzle values, and on
 * success either call the quest's completion method or save with NvGhi and resend state.
 * Exceptions are logged rather than rethrown.
 */
using System;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerStats : NetworkBehaviour
{
    [ServerRpc]
    public void CmdNvQuaSong(int[] chuyen)
    {
        try
        {
            // A stale or out-of-order request only gets the current state resent, so the client
            // can resync.
            if (!nvChinhDaNap || nvChinh.nv != 26 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPC_Wanderer")) { TargetNotifyClient(Owner, "Hãy lại gần Ông Lão Lang Thang hơn!"); return; }
            // nvHanTrinh is shared by quests 26, 27 and 28, and a request inside the wait is
            // dropped without any reply.
            if (Time.time < nvHanTrinh) return;
            // The deadline is set before grading, so a wrong answer also has to wait before the
            // next try.
            nvHanTrinh = Time.time + NhiemVuChinhConfig.Lay().giayChoTrinhLai;
            // Grades the submitted crossings against the puzzle values stored in nvChinh; qsBo is
            // kept as an int, and only 1 counts as true.
            bool dung = NhiemVu26DuLieu.Cham(nvChinh.qsDo, nvChinh.qsHai, nvChinh.qsCho, nvChinh.qsBo == 1, chuyen);
            // A null submission reports zero crossings to the client.
            int soChuyen = chuyen != null ? chuyen.Length : 0;
            TargetNvSongKetQua(Owner, dung, soChuyen);
            // Only a correct answer changes quest progress; a wrong one changes nothing but the
            // cooldown.
            if (dung) NvXongNv26(soChuyen);
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Qua sông: {e}"); }
    }

    /// <summary>
    /// Runs on the owner's client only, forwarding the verdict and crossing count to the quest UI.
    /// </summary>
    [TargetRpc]
    void TargetNvSongKetQua(NetworkConnection conn, bool dung, int soChuyen)
    {
        try { NhiemVuChinhUI.NhanKetQuaSong(dung, soChuyen); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả qua sông: {e}"); }
    }

    [ServerRpc]
    public void CmdNvXepRuong(int[] dat)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 27 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPC_EquipmentShop")) { TargetNotifyClient(Owner, "Hãy lại gần Thợ Bán Trang Bị hơn!"); return; }
            if (Time.time < nvHanTrinh) return;
            nvHanTrinh = Time.time + NhiemVuChinhConfig.Lay().giayChoTrinhLai;
            // The layout is checked against the width, height and piece data stored for this
            // player.
            bool dung = NhiemVu27DuLieu.ChamXep(nvChinh.xhRong, nvChinh.xhCao, nvChinh.xhManh, dat);
            TargetNvRuongKetQua(Owner, dung);
            if (dung) NvXongNv27();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Xếp rương: {e}"); }
    }

    [TargetRpc]
    void TargetNvRuongKetQua(NetworkConnection conn, bool dung)
    {
        try { NhiemVuChinhUI.NhanKetQuaRuong(dung); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả xếp rương: {e}"); }
    }

    [ServerRpc]
    public void CmdNvVeBua(int[] net)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 28 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPCLuckyWheelInteraction")) { TargetNotifyClient(Owner, "Hãy lại gần Thầy Bói Vòng Quay hơn!"); return; }
            if (Time.time < nvHanTrinh) return;
            nvHanTrinh = Time.time + NhiemVuChinhConfig.Lay().giayChoTrinhLai;
            // The drawn strokes are checked against the stored points and edges for this player.
            bool dung = NhiemVu28DuLieu.Cham(nvChinh.vnDiem, nvChinh.vnCanh, net);
            TargetNvBuaKetQua(Owner, dung);
            if (dung) NvXongNv28();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Vẽ bùa: {e}"); }
    }

    [TargetRpc]
    void TargetNvBuaKetQua(NetworkConnection conn, bool dung)
    {
        try { NhiemVuChinhUI.NhanKetQuaBua(dung); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả vẽ bùa: {e}"); }
    }

    [ServerRpc]
    public void CmdNvTangMon(string ma)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 29 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            // A code that is not in quest 29's table is ignored without a reply.
            int cs = NhiemVu29DuLieu.ChiSo(ma);
            if (cs < 0) return;
            // A recipient who already got a dish cannot be counted twice.
            if (nvChinh.tmTang.Contains(ma)) { NvGuiTrangThai(); return; }
            NhiemVu29DuLieu.Mon mang = NhiemVu29DuLieu.MON[cs];
            // The recipient code also names the scene object whose distance is checked.
            if (!NvDungCanh(ma)) { TargetNotifyClient(Owner, $"Hãy lại gần {mang.ten} hơn!"); return; }
            // Gifts use their own cooldown, nvHanTang, separate from the puzzle one.
            if (Time.time < nvHanTang) { TargetNotifyClient(Owner, "Từ từ thôi, để người ta nếm đã!"); return; }
            nvHanTang = Time.time + NhiemVuChinhConfig.Lay().giayChoTangNv29;
            ItemData mon = NhiemVu29DuLieu.Item(cs);
            if (mon == null)
            {
                Debug.LogError($"[Nhiệm vụ chính] NV29: không tìm thấy món '{mang.mon}' (Resources/Cook) cho {mang.ten}.");
                TargetNotifyClient(Owner, "Món này chưa có trong game, báo admin giúp nhé!");
                return;
            }
            // The item is looked up by its display name first and then by its asset name; ten
            // stays null when the player holds neither.
            string ten = null;
            if (!string.IsNullOrEmpty(mon.itemName) && ServerCountItem(mon.itemName) > 0)
                ten = mon.itemName;
            else if (ServerCountItem(mon.name) > 0)
                ten = mon.name;
            // The item is consumed only when one was found; the short-circuit skips consumption
            // otherwise.
            bool du = ten != null && ServerTryConsumeItem(ten, 1);
            if (du)
                TargetRemoveItemFromBackpack(Owner, ten, 1);
            // The client hears the outcome even on failure, so it can show a missing dish.
            TargetNvTangKetQua(Owner, ma, du);
            if (!du) return;
            nvChinh.tmTang.Add(ma);
            // A gift also marks the recipient as heard, without adding a duplicate.
            if (!nvChinh.nghe.Contains(ma)) nvChinh.nghe.Add(ma);
            // The quest completes once every entry in MON has received its dish.
            if (NhiemVu29DuLieu.SoDaTang(nvChinh.tmTang) >= NhiemVu29DuLieu.MON.Length)
                NvXongNv29();
            else
            {
                NvGhi();
                NvGuiTrangThai();
            }
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Tặng món {ma}: {e}"); }
    }

    [TargetRpc]
    void TargetNvTangKetQua(NetworkConnection conn, string ma, bool co)
    {
        try { NhiemVuChinhUI.NhanKetQuaTang(ma, co); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả tặng món: {e}"); }
    }

    [ServerRpc]
    public void CmdNvNopDem(int cau, int so)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 30 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            // i is the position of the question in the player's own list; dtKhoa and dtCau are
            // parallel lists indexed by it.
            int i = nvChinh.dtCau.IndexOf(cau);
            if (i < 0 || cau < 0 || cau >= NhiemVu30DuLieu.CAU.Length) { NvGuiTrangThai(); return; }
            if (nvChinh.dtDung.Contains(cau)) { NvGuiTrangThai(); return; }
            while (nvChinh.dtKhoa.Count < nvChinh.dtCau.Count) nvChinh.dtKhoa.Add(0);
            // The list is padded with zeros before this point so index i exists. If the lock ends
            // at 1000 and NvGiayNay returns 970, conLai is 30 and the answer is refused.
            long conLai = nvChinh.dtKhoa[i] - NvGiayNay();
            if (conLai > 0) { TargetNotifyClient(Owner, $"Câu này vừa nộp sai, đi đếm lại đi! {conLai} giây nữa mới nộp lại được."); return; }
            // The count is clamped to 0..60 before it is compared with the stored answer.
            so = Mathf.Clamp(so, 0, 60);
            bool dung = so == NhiemVu30DuLieu.CAU[cau].dap;
            TargetNvDemKetQua(Owner, cau, dung);
            if (!dung)
            {
                // A wrong count locks only this question for giayKhoaSaiNv30 seconds, and the lock
                // is saved, unlike the Time.time cooldowns.
                nvChinh.dtKhoa[i] = NvGiayNay() + NhiemVuChinhConfig.Lay().giayKhoaSaiNv30;
                NvGhi();
                NvGuiTrangThai();
                return;
            }
            nvChinh.dtDung.Add(cau);
            // Completes once every assigned question is counted correct.
            if (NhiemVu30DuLieu.SoDung(nvChinh.dtCau, nvChinh.dtDung) >= nvChinh.dtCau.Count)
                NvXongNv30();
            else
            {
                NvGhi();
                NvGuiTrangThai();
            }
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nộp số đếm: {e}"); }
    }

    [TargetRpc]
    void TargetNvDemKetQua(NetworkConnection conn, int cau, bool dung)
    {
        try { NhiemVuChinhUI.NhanKetQuaDem(cau, dung); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả đếm: {e}"); }
    }

    [ServerRpc]
    public void CmdNvTraDo(string ma, int k)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 31 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            // Codes that are not accepted recipients are dropped without a reply.
            if (!NhiemVu31DuLieu.NhanDuoc(ma)) return;
            // k must be a valid item index, be in the player's bag list dlTui and not be returned
            // yet.
            if (k < 0 || k >= NhiemVu31DuLieu.DO.Length || !nvChinh.dlTui.Contains(k) || nvChinh.dlTra.Contains(k))
            { NvGuiTrangThai(); return; }
            // The display name comes from quest 29's table, looked up by the same code.
            string tenMaster = NhiemVu29DuLieu.MON[NhiemVu29DuLieu.ChiSo(ma)].ten;
            if (!NvDungCanh(ma)) { TargetNotifyClient(Owner, $"Hãy lại gần {tenMaster} hơn!"); return; }
            if (Time.time < nvHanTra) { TargetNotifyClient(Owner, "Từ từ thôi, để người ta xem kỹ đã!"); return; }
            nvHanTra = Time.time + NhiemVuChinhConfig.Lay().giayChoTraNv31;
            // A return is right only when item k's owner matches the chosen recipient; a wrong one
            // still uses up the cooldown.
            bool dung = NhiemVu31DuLieu.DO[k].chu == ma;
            TargetNvTraKetQua(Owner, ma, k, dung);
            if (!dung) return;
            nvChinh.dlTra.Add(k);
            if (NhiemVu31DuLieu.SoDaTra(nvChinh.dlTui, nvChinh.dlTra) >= nvChinh.dlTui.Count)
                NvXongNv31();
            else
            {
                NvGhi();
                NvGuiTrangThai();
            }
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Trả đồ {ma}: {e}"); }
    }

    [TargetRpc]
    void TargetNvTraKetQua(NetworkConnection conn, string ma, int k, bool dung)
    {
        try { NhiemVuChinhUI.NhanKetQuaTraDo(ma, k, dung); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả trả đồ: {e}"); }
    }
}
