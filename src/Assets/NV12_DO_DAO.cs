using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Serializing;
using MySql.Data.MySqlClient;

// -------- Nhiệm vụ 12 · Chiếc Que Dò & Hũ Bạc Chôn Dưới Đất (do Thợ Đào giao) --------
// Client chỉ gửi ServerRpc cho các nút Dò/Đào/Sạc que. Mọi kiểm tra (đúng nhiệm vụ, đúng bước,
// que còn pin, đang ở Đồng Đất, vị trí hũ) đều ở server. Vị trí hũ lưu trong tiến độ nhiệm vụ của nhân vật.
//
// -------- Nhiệm vụ 13 · Bóng Sương Trốn Khỏi Ngục (do Quản Giáo giao) --------
// Client chỉ gửi mã NPC bị vạch mặt. Server kiểm tra đã hỏi chuyện đủ các nghi phạm, đứng cạnh NPC đó
// và thời gian chờ giữa hai lần vạch, rồi so với kẻ giả mạo. Vạch sai thì cộng số lần sai.
//
// -------- Nhiệm vụ 14 · Nhịp Búa Của Thợ Rèn --------
// Server bốc nhịp mẫu cho từng công đoạn, giữ chúng theo phiên và chấm từng lần gõ của client.
// Phiên quá hạn thì bị huỷ, phải bắt đầu lại. Xong mọi công đoạn -> nhận thưởng, qua nhiệm vụ 15.
public partial class PlayerStats
{

    [TargetRpc] private void TargetNvKbbKetQua(NetworkConnection conn, int luaChon, int mayChon, int ketQua, int thang, int caoThu, bool xong)
    {
        try { NhiemVuChinhUI.NhanKetQuaKbb(luaChon, mayChon, ketQua, thang, caoThu, xong); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả kéo búa bao: {e}"); }
    }

    [TargetRpc] private void TargetNvDoKetQua(NetworkConnection conn, int buoc, int conLuot)
    {
        try { NhiemVuChinhUI.NhanKetQuaDo(buoc, conLuot); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả dò: {e}"); }
    }

    [TargetRpc] private void TargetNvDaoKetQua(NetworkConnection conn, bool trung, int conLuot)
    {
        try { NhiemVuChinhUI.NhanKetQuaDao(trung, conLuot); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả đào: {e}"); }
    }

    // ---------- SERVER: DÒ (báo khoảng cách tới hũ) ----------
    [ServerRpc]
    public void CmdNvDo()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 12 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (!NvO12()) { TargetNotifyClient(Owner, "Que dò chỉ rung ở Đồng Đất thôi!"); return; }
            if (nvChinh.luotDo <= 0) { TargetNotifyClient(Owner, "Que hết pin rồi! Về Thợ Đào sạc lại."); NvGuiTrangThai(); return; }
            var cfg = NhiemVuChinhConfig.Lay();
            // The cooldown is checked only after the quest, location and charge checks, and a
            // probe inside it returns with no reply. nvDoHen is shared with CmdNvDao, so a probe
            // also delays the next dig.
            if (Time.time < nvDoHen) return;
            nvDoHen = Time.time + cfg.giayChoDoNv12;

            if (!nvChinh.coHu)
            {
                Vector2 cho;
                // Tries first with the configured obstacle clearance, then with zero clearance.
                // Only if both fail is the probe aborted, and no charge is spent.
                if (!NhiemVu12DuLieu.ChonDiem(gameObject.scene, cfg.cachVatCanNv12, out cho) &&
                    !NhiemVu12DuLieu.ChonDiem(gameObject.scene, 0, out cho))
                {
                    // Không tìm được chỗ chôn -> không gắn điểm mặc định, báo log và dừng.
                    Debug.LogError("[Nhiệm vụ chính] NV12: không tìm được chỗ chôn hũ ở Đồng Đất (thiếu tilemap tên có 'NenDat'?).");
                    TargetNotifyClient(Owner, "Que dò chẳng rung gì cả... thử lại sau nhé.");
                    return;
                }
                nvChinh.coHu = true; nvChinh.huX = cho.x; nvChinh.huY = cho.y;
            }
            Vector2 viTri = transform.position;
            // The distance is rounded to whole units, so 3.6 is reported as 4.
            int khoangCach = Mathf.RoundToInt(Vector2.Distance(viTri, new Vector2(nvChinh.huX, nvChinh.huY)));
            nvChinh.luotDo--;
            // For example, x = 12.34 is stored as 123.
            nvChinh.doLs.Add(Mathf.RoundToInt(viTri.x * 10f));   // lưu 1 chữ số thập phân.
            nvChinh.doLs.Add(Mathf.RoundToInt(viTri.y * 10f));
            nvChinh.doLs.Add(khoangCach);
            while (nvChinh.doLs.Count > 36) nvChinh.doLs.RemoveRange(0, 3);
            NvGhi();
            TargetNvDoKetQua(Owner, khoangCach, nvChinh.luotDo);
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Dò: {e}"); }
    }

    // ---------- SERVER: ĐÀO (trúng -> buoc 2, trượt -> trừ pin) ----------
    [ServerRpc]
    public void CmdNvDao()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 12 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (!NvO12()) { TargetNotifyClient(Owner, "Hũ bạc chôn ở Đồng Đất cơ mà!"); return; }
            if (nvChinh.luotDo <= 0) { TargetNotifyClient(Owner, "Que hết pin rồi! Về Thợ Đào sạc lại."); NvGuiTrangThai(); return; }
            if (!nvChinh.coHu) { TargetNotifyClient(Owner, "Dò thử một lần đã rồi hãy đào!"); return; }
            var cfg = NhiemVuChinhConfig.Lay();
            if (Time.time < nvDoHen) return;
            nvDoHen = Time.time + cfg.giayChoDoNv12;
            float r = cfg.banKinhDaoNv12;
            // Compares squared lengths, so no square root is taken. With r = 1.5, a hit means the
            // squared distance is at most 2.25.
            bool trung = ((Vector2)transform.position - new Vector2(nvChinh.huX, nvChinh.huY)).sqrMagnitude <= r * r;
            if (trung)
            {
                nvChinh.buoc = 2;
            }
            else
            {
                // Only a miss costs a charge; a hit keeps the remaining charges.
                nvChinh.luotDo--;
            }
            NvGhi();
            TargetNvDaoKetQua(Owner, trung, nvChinh.luotDo);
            NvGuiTrangThai();
            // doLs.Count / 3 counts only the probes still in the log. That is at most 12, and the
            // log is cleared when the jar moves, hence the "+".
            if (trung) Debug.Log($"[Nhiệm vụ chính] {accountUsername} đào được hũ NV12 sau {nvChinh.doLs.Count / 3}+ lần dò.");
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Đào: {e}"); }
    }

    // ---------- SERVER: SẠC QUE (hết pin thì nạp lại lượt dò) ----------
    [ServerRpc]
    public void CmdNvSacQue()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 12 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            // A recharge is only allowed when the rod is empty.
            if (nvChinh.luotDo > 0) { NvGuiTrangThai(); return; }            // còn pin thì không cần sạc
            if (!NvDungCanh("NPC_Digger")) { TargetNotifyClient(Owner, "Hãy lại gần Thợ Đào hơn!"); return; }
            nvChinh.luotDo = NhiemVuChinhConfig.Lay().soLuotDoNv12;
            // Sau lần sạc pin thứ hai -> coi như đất vừa bị xới, hũ trôi
            // ra chỗ khác: bỏ vị trí hũ cũ, xoá nhật ký dò.
            if (++nvChinh.doLanSac >= 2)
            {
                // The counter is incremented before the comparison and reset here, so every second
                // recharge moves the jar.
                nvChinh.doLanSac = 0; nvChinh.coHu = false; nvChinh.doLs.Clear();
                TargetNotifyClient(Owner, "Thợ Đào: \"Đất ở Đồng Đất mới bị xới lại, hũ chắc trôi sang chỗ khác rồi. Dò lại từ đầu nhé!\"");
            }
            NvGhi();
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Sạc que: {e}"); }
    }

    // ---------- SERVER: TRẢ HŨ -> nhận Que Dò, qua 13 ----------
    [ServerRpc]
    public void CmdNvTraHu()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 12 || nvChinh.buoc != 2) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPC_Digger")) { TargetNotifyClient(Owner, "Hãy lại gần Thợ Đào hơn!"); return; }
            NhiemVuChinhConfig.Lay();
            NvPhatQua(12, "Que Dò Của Thợ Đào");
            // Clears the jar and probe log so they do not carry into quest 13. Quest 13 needs nghe
            // to list every suspect, so nghe also starts empty.
            nvChinh.nv = 13; nvChinh.buoc = 0; nvChinh.nghe.Clear(); nvChinh.coHu = false; nvChinh.doLs.Clear();
            NvGhi(); NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 12.");
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Trả hũ: {e}"); }
    }


    // ---------- SERVER: VẠCH MẶT ----------
    [ServerRpc]
    public void CmdNvVachMat(string ma)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 13 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            int chiSo = NhiemVu13DuLieu.ChiSo(ma);
            // An unknown NPC code is dropped silently and does not start the cooldown.
            if (chiSo < 0) return;
            foreach (var kh in NhiemVu13DuLieu.NGHI_PHAM)
                if (!nvChinh.nghe.Contains(kh.ma)) { TargetNotifyClient(Owner, "Hãy hỏi chuyện đủ 12 người trước đã!"); return; }
            if (!NvDungCanh(ma)) { TargetNotifyClient(Owner, "Hãy lại gần " + NhiemVu13DuLieu.NGHI_PHAM[chiSo].ten + " hơn!"); return; }
            // The cooldown only starts once all checks pass, so a rejected accusation does not
            // delay the next one.
            if (Time.time < nvVachHen) { TargetNotifyClient(Owner, "Bình tĩnh nào, nghĩ cho kỹ đã!"); return; }
            nvVachHen = Time.time + NhiemVuChinhConfig.Lay().giayChoVachMatNv13;
            // gmGia is compared as an index into NGHI_PHAM, the same index ChiSo returns.
            bool dung = chiSo == nvChinh.gmGia;
            if (dung) nvChinh.buoc = 2;
            else { nvChinh.gmLanSai++; NvBocGiaMao(chiSo); }
            NvGhi();
            TargetNvVachMatKetQua(Owner, dung, ma);
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Vạch mặt: {e}"); }
    }


    // ---------- SERVER: BÁO QUẢN GIÁO (nhận thưởng, qua 14) ----------
    [ServerRpc]
    public void CmdNvBaoQuanGiao()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 13 || nvChinh.buoc != 2) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("PrisonWardenNPC")) { TargetNotifyClient(Owner, "Hãy lại gần Quản Giáo hơn!"); return; }
            NhiemVuChinhConfig.Lay();
            NvPhatQua(13, "Bóng Sương Đội Lốt");
            nvChinh.nv = 14; nvChinh.buoc = 0; nvChinh.nghe.Clear();
            NvGhi(); NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 13 (vạch nhầm {nvChinh.gmLanSai} lần).");
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Báo Quản Giáo: {e}"); }
    }


    [TargetRpc] private void TargetNvVachMatKetQua(NetworkConnection conn, bool dung, string ma)
    {
        try { NhiemVuChinhUI.NhanKetQuaVachMat(dung, ma); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả vạch mặt: {e}"); }
    }



    // ---------- SERVER: BẮT ĐẦU RÈN (bốc nhịp mẫu mỗi công đoạn, lưu lại và gửi cho client) ----------
    [ServerRpc]
    public void CmdNvBatDauRen()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 14 || nvChinh.buoc != 1) { NvGuiTrangThai(); return; }
            if (!NvDungCanh("NPC_UpgradeEquipment")) { TargetNotifyClient(Owner, "Hãy lại gần Thợ Rèn hơn!"); return; }
            if (Time.time < nvRenHen) return;          // chờ 1 giây giữa hai lần bắt đầu
            nvRenHen = Time.time + 1f;
            var ngau = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            nvRenMau = new List<int[]>(); var goi = new List<int>();
            for (int i = 0; i < NhiemVu14DuLieu.CONG_DOAN.Length; i++)
            {
                var khoang = NhiemVu14DuLieu.BocMau(ngau, i);
                nvRenMau.Add(khoang);
                // Each stage pattern is sent prefixed by its length. For example, [a,b,c] and
                // [d,e] are packed as [3,a,b,c,2,d,e].
                goi.Add(khoang.Length);            // độ dài mẫu đứng trước các phần tử của nó.
                goi.AddRange(khoang);
            }
            // Starting again always resets to the first stage and restarts the session clock.
            nvRenCd = 0; nvRenBatDau = Time.time;
            TargetNvBatDauRen(Owner, goi.ToArray());
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Bắt đầu rèn: {e}"); }
    }


    // ---------- SERVER: GÕ (chấm nhịp -> trả kết quả + thưởng khi xong mọi công đoạn) ----------
    [ServerRpc]
    public void CmdNvRenGo(int cd, int[] khoang)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 14 || nvChinh.buoc != 1 || nvRenMau == null) { NvGuiTrangThai(); return; }
            // Sai công đoạn hoặc gói quá dài: bỏ qua, không chấm.
            if (cd != nvRenCd || khoang == null || khoang.Length > 16) return;
            if (!NvDungCanh("NPC_UpgradeEquipment")) { TargetNotifyClient(Owner, "Hãy lại gần Thợ Rèn hơn!"); return; }
            if (Time.time < nvRenHen) return;
            // There must be 0.3 s between taps. nvRenHen is shared with CmdNvBatDauRen, which sets
            // it to 1 s.
            nvRenHen = Time.time + 0.3f;
            var cfg = NhiemVuChinhConfig.Lay();
            // Phiên quá hạn -> huỷ phiên, báo client bắt đầu lại.
            if (Time.time - nvRenBatDau > cfg.giayNguoiNv14 + 10f) { nvRenMau = null; TargetNvRenKetQua(Owner, cd, -3); return; }

            int ket = NhiemVu14DuLieu.Cham(nvRenMau[cd], khoang, cfg.saiMsNv14, cfg.saiTiLeNv14);
            // Only -1 advances the stage; other codes are passed to the client unchanged.
            if (ket == -1) nvRenCd++;
            TargetNvRenKetQua(Owner, cd, ket);

            if (nvRenCd < NhiemVu14DuLieu.CONG_DOAN.Length) return;      // còn công đoạn sau
            // Dropping the session means no further taps are scored after the reward.
            nvRenMau = null;
            NvPhatQua(14, "Nhịp Búa Thợ Rèn");
            nvChinh.nv = 15; nvChinh.buoc = 0; nvChinh.nghe.Clear();
            NvGhi(); NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 14.");
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Gõ búa: {e}"); }
    }

}
