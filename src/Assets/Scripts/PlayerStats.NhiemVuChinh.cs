/*
 * Drives a player's main quest progress on the server, all of it kept in the shared nvChinh
 * record: it pays rewards from config, moves nv and buoc forward, draws the random setups for
 * puzzle quests, runs the timed multi-round exam and the collection quests, and applies admin
 * shortcuts. The client RPCs first check that progress is loaded, that the current quest and step
 * match and that the player stands near the right NPC. Only then do they change nvChinh, save it
 * with NvGhi and push it back with NvGuiTrangThai. Most completion helpers share one order:
 * reward, then advance nv, then reset buoc to 0 and clear the nghe list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// NHIỆM VỤ CHÍNH — phần server dùng chung: phát thưởng, giờ, bản gửi xuống client, lệnh admin,
/// nghe lời khai (NV2/3/7/8/13/15/19/29), trình vụ án NV2, xếp chỗ NV3, bốc đề các nhiệm vụ
/// còn thiếu, kỳ thi NV40 và các nhiệm vụ thu gom NV41–50.
/// </summary>
public partial class PlayerStats : NetworkBehaviour
{
    // ==================== CHUNG ====================

    long NvGiayNay() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Phát quà một nhiệm vụ theo cấu hình: xu, kim cương, vật phẩm.</summary>
    void NvPhatQua(int nv, string ten)
    {
        // Config is read fresh on every call, so reward changes in config apply to the next
        // completion.
        var cfg = NhiemVuChinhConfig.Lay();
        // Zero or negative coin and diamond amounts are skipped, both in the grant and in the
        // message.
        int xu = cfg.QuaXuCua(nv), kc = cfg.QuaKcCua(nv);
        if (xu > 0) AddCoins(xu);
        if (kc > 0) AddDiamonds(kc);
        var sb = new StringBuilder("Hoàn thành nhiệm vụ \"" + ten + "\"!");
        if (xu > 0) sb.Append(" +").Append(xu.ToString("N0")).Append(" xu");
        if (kc > 0) sb.Append(" +").Append(kc).Append(" KC");
        bool coDo = false;
        foreach (var q in cfg.QuaVatPhamCua(nv))
        {
            // ServerAddItem returns how many were actually added; if soLuong is 5 and only 3 fit,
            // the message reads "+3 <name> (ba lô đầy, thiếu 2 <name>)".
            int duoc = ServerAddItem(q.item, q.soLuong);
            if (duoc > 0) { coDo = true; sb.Append(" +").Append(duoc).Append(' ').Append(q.item.itemName); }
            if (duoc < q.soLuong) sb.Append(" (ba lô đầy, thiếu ").Append(q.soLuong - duoc).Append(' ').Append(q.item.itemName).Append(')');
        }
        // The storage sync is scheduled only when at least one item actually landed.
        if (coDo) HenGuiKho();
        TargetNotifyClient(Owner, sb.ToString());
    }

    /// <summary>Bản tiến độ gửi xuống client: người thường không thấy đáp án chỉ admin mới xem.</summary>
    NvChinhTienDo NvBanGuiXuong()
    {
        // Admins receive the live object itself, answers included, not a copy.
        if (IsAdmin > 0) return nvChinh;
        // A JSON round-trip makes an independent copy, so blanking the answer fields below leaves
        // the server's own state untouched.
        var ban = JsonUtility.FromJson<NvChinhTienDo>(JsonUtility.ToJson(nvChinh));
        ban.huX = ban.huY = 0f;
        ban.gcMon = ban.cbBao = ban.cbNang = -1;
        ban.okMa.Clear();
        ban.tdGoc.Clear();
        return ban;
    }

    /// <summary>Tiến độ đọc từ DB (bản cũ) có thể thiếu danh sách: tạo rỗng cho đủ.</summary>
    static void NvDuMangTd(NvChinhTienDo td)
    {
        // Reflection walks every public field; only null string fields (set to "") and null
        // generic fields (given a new instance from the parameterless constructor) are changed,
        // and fields that already hold values are left alone.
        foreach (var f in typeof(NvChinhTienDo).GetFields())
            if (f.GetValue(td) == null && (f.FieldType == typeof(string) || f.FieldType.IsGenericType))
                f.SetValue(td, f.FieldType == typeof(string) ? "" : Activator.CreateInstance(f.FieldType));
    }

    /// <summary>Admin gỡ kẹt: 0 xem · 1 cho qua · 2 hoàn thành (có quà, chỉ khi online) · 3 nhảy tới nhiệm vụ nv.</summary>
    string NvAdminApDung(NvChinhTienDo td, int viec, int nv, bool allowUnlock)
    {
        // The old quest and step are captured first because every message reports them after td
        // has been changed.
        int cu = td.nv, buocCu = td.buoc;
        switch (viec)
        {
            // Skipping grants no reward.
            case NV_ADMIN_CHO_QUA:
                td.nv = cu + 1; td.buoc = 0; td.nghe.Clear();
                return $"bỏ qua NV{cu} (bước {buocCu}) → NV{td.nv}";
            case NV_ADMIN_HOAN_THANH:
                // When the player is offline nothing changes; only the reason is returned.
                if (!allowUnlock) return $"đang offline, không phát quà được · vẫn ở NV{cu} bước {buocCu}";
                NvPhatQua(cu, "Nhiệm vụ " + cu);
                td.nv = cu + 1; td.buoc = 0; td.nghe.Clear();
                return $"hoàn thành NV{cu} (có quà) → NV{td.nv}";
            case NV_ADMIN_NHAY:
                // The target is clamped into 1..NhiemVuThuGom.CUOI, so 0 becomes 1 and anything
                // past the last quest becomes the last.
                td.nv = Mathf.Clamp(nv, 1, NhiemVuThuGom.CUOI); td.buoc = 0; td.nghe.Clear();
                return $"NV{cu} bước {buocCu} → NV{td.nv}";
            default:
                // Any other code, including view, only reports; collection quests also show how
                // much was handed in today.
                return $"đang ở NV{cu} bước {buocCu}" + (NhiemVuThuGom.La(cu) ? $" · hôm nay đã nộp {td.tgHomNay}" : "");
        }
    }

    // ==================== NGHE LỜI KỂ ====================

    /// <summary>Ghi lời kể của một người vào sổ (nhân chứng NV2, khách NV3, người giữ mảnh NV7, người ngân NV8,
    /// nghi phạm NV13, người đổi đồ NV15, người kể tin đồn NV19, người nói món ruột NV29).</summary>
    [ServerRpc]
    public void CmdNvNghe(string ma)
    {
        try
        {
            // Listening only counts at step 1; a bad call resends state so the client can resync.
            if (!nvChinhDaNap || nvChinh.buoc != 1 || string.IsNullOrEmpty(ma)) { NvGuiTrangThai(); return; }
            int nv = nvChinh.nv;
            // The code must belong to the current quest's roster; any quest outside this chain
            // yields false.
            bool hop = nv == 2 ? NhiemVu2DuLieu.TimNhanChung(ma) != null
                : nv == 3 ? NhiemVu3DuLieu.TimKhach(ma) != null
                : nv == 7 ? NhiemVu7DuLieu.ChiSoGiu(ma) >= 0
                : nv == 8 ? NhiemVu8DuLieu.ChiSoNguoi(ma) >= 0
                : nv == 13 ? NhiemVu13DuLieu.ChiSo(ma) >= 0
                : nv == 15 ? NvNguoiDoi(ma) >= 0
                : nv == 19 ? NhiemVu19DuLieu.ChiSo(ma) >= 0
                : nv == 29 && NhiemVu29DuLieu.ChiSo(ma) >= 0;
            // Codes not on the roster are dropped silently, with no resync.
            if (!hop) return;
            // A repeat listen resends state but does not save again.
            if (nvChinh.nghe.Contains(ma)) { NvGuiTrangThai(); return; }
            // The distance check runs only after the code is known to be valid and new.
            if (!NvDungCanh(ma)) { TargetNotifyClient(Owner, "Hãy lại gần người ấy hơn!"); return; }
            // Record, save, then send, so the client never sees an entry that is not yet stored.
            nvChinh.nghe.Add(ma);
            NvGhi();
            NvGuiTrangThai();
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nghe {ma}: {e}"); }
    }

    // ==================== NV1 ====================

    int NvSoConThieu()
    {
        int n = 0;
        // Counts the NPCs on the greeting list whose code is not yet in gap; zero means everyone
        // has been greeted.
        foreach (var npc in NhiemVuChinhDuLieu.DanhSachCanChao()) if (!nvChinh.gap.Contains(npc.ma)) n++;
        return n;
    }

    /// <summary>Rút câu hỏi, mỗi câu về một người khác nhau trong danh sách đã chào.</summary>
    List<int> NvRutCauHoi()
    {
        var ds = new List<int>();
        var nguoi = NhiemVuChinhDuLieu.DanhSachCanChao();
        for (int i = 0; i < NhiemVuChinhDuLieu.CAU_HOI.Length; i++)
            if (nguoi.Exists(n => n.ma == NhiemVuChinhDuLieu.CAU_HOI[i].npc)) ds.Add(i);
        NhiemVuChinhDuLieu.Xao(ds, NvRd());
        // Shuffles, then takes the first soCauHoi, capped by what exists; with 8 eligible and
        // soCauHoi 5 it returns 5, with 3 eligible it returns 3.
        return ds.GetRange(0, Mathf.Min(NhiemVuChinhConfig.Lay().soCauHoi, ds.Count));
    }

    void NvHoanThanh1()
    {
        // Unlike NvXongTrinh, this neither saves nor sends state.
        NvPhatQua(1, "Làm Quen Buôn Làng");
        nvChinh.nv = 2; nvChinh.buoc = 0; nvChinh.nghe.Clear();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 1.");
    }

    // ==================== NV2 VỤ ÁN · NV3 XẾP CHỖ (trình Trưởng Làng) ====================

    /// <summary>Đủ điều kiện trình Trưởng Làng: đang làm nhiệm vụ, đã nghe đủ người, đứng gần, không bấm dồn.</summary>
    bool NvDuocTrinh(int nv, IEnumerable<string> canNghe, string loiThieu)
    {
        // Checks run in order: loaded state, matching quest at step 1, every required code heard,
        // closeness to the mayor, cooldown.
        if (!nvChinhDaNap || nvChinh.nv != nv || nvChinh.buoc != 1) { NvGuiTrangThai(); return false; }
        foreach (var ma in canNghe)
            if (!nvChinh.nghe.Contains(ma)) { TargetNotifyClient(Owner, loiThieu); return false; }
        if (!NvDungCanh("NPCMayorInteraction")) { TargetNotifyClient(Owner, "Hãy lại gần Trưởng Làng hơn!"); return false; }
        // The cooldown rejection is silent, with no message and no resync.
        if (Time.time < nvHanTrinh) return false;
        // The cooldown starts only once every check has passed, so attempts that fail on distance
        // or on missing witnesses never start it.
        nvHanTrinh = Time.time + NhiemVuChinhConfig.Lay().giayChoTrinhLai;
        return true;
    }

    void NvXongTrinh(int nv, string ten)
    {
        // Reward first, then advance, save and send in that order.
        NvPhatQua(nv, ten);
        nvChinh.nv = nv + 1; nvChinh.buoc = 0; nvChinh.nghe.Clear();
        NvGhi(); NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ {nv}.");
    }

    [ServerRpc]
    public void CmdNvTrinh(int[] chon)
    {
        try
        {
            // Every witness code in NHAN_CHUNG must have been heard before a verdict is accepted.
            if (!NvDuocTrinh(2, Array.ConvertAll(NhiemVu2DuLieu.NHAN_CHUNG, n => n.ma), "Hãy hỏi chuyện đủ 5 nhân chứng trước đã!")) return;
            int kq = NhiemVu2DuLieu.Cham(chon);
            // The result goes to the client before completion, so a wrong answer still gets its
            // feedback.
            TargetNvTrinhKetQua(Owner, kq);
            // Only a result of 0 completes the quest; any other value leaves the player at step 1
            // to try again after the cooldown.
            if (kq == 0) NvXongTrinh(2, "Ai Trộm Hạt Giống?");
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Trình vụ án: {e}"); }
    }

    [TargetRpc]
    void TargetNvTrinhKetQua(NetworkConnection conn, int kq)
    {
        // Runs on the owning client and hands the result to the quest UI.
        try { NhiemVuChinhUI.NhanKetQuaTrinh(kq); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả trình vụ án: {e}"); }
    }

    [ServerRpc]
    public void CmdNvXepCho(int[] ghe)
    {
        try
        {
            if (!NvDuocTrinh(3, Array.ConvertAll(NhiemVu3DuLieu.KHACH, k => k.ma), "Hãy mời đủ 7 vị khách trước đã!")) return;
            // Counts the uncomfortable guests for the submitted seating; 0 means every guest is
            // satisfied.
            int so = NhiemVu3DuLieu.SoKhoChiu(ghe);
            TargetNvXepKetQua(Owner, so);
            // Only a seating with no uncomfortable guests completes the quest.
            if (so == 0) NvXongTrinh(3, "Tiệc Mùa Gặt");
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Xếp chỗ: {e}"); }
    }

    [TargetRpc]
    void TargetNvXepKetQua(NetworkConnection conn, int soKhoChiu)
    {
        // Runs on the owning client and hands the count to the quest UI.
        try { NhiemVuChinhUI.NhanKetQuaXep(soKhoChiu); }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả xếp chỗ: {e}"); }
    }

    // ==================== BỐC ĐỀ NV7–20 ====================

    static System.Random NvRd() => new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));

    void NvBocDeThu()
    {
        var cfg = NhiemVuChinhConfig.Lay();
        // The number of pieces is bounded by the minimum and maximum set in config.
        var de = NhiemVu7De.Sinh(NvRd(), cfg.soManhToiThieuNv7, cfg.soManhToiDaNv7);
        // The lists are copied so nvChinh does not share them with the generated setup.
        nvChinh.thuGio = new List<int>(de.gio);
        nvChinh.thuSap = new List<int>(de.sap);
        nvChinh.manh = de.manh;
        // Clearing deliveries and ruined letters makes a redraw start from scratch.
        nvChinh.daGiao.Clear();
        nvChinh.thuHong.Clear();
    }

    /// <summary>Lá sáp này đã trao đúng người rồi chưa.</summary>
    bool NvThuDaTrao(int sap)
    {
        foreach (int nhan in nvChinh.daGiao)
            if (nhan >= 0 && nhan < nvChinh.thuSap.Count && nvChinh.thuSap[nhan] == sap) return true;
        return false;
    }

    void NvBocHopNhac()
    {
        // One Random feeds all three draws.
        var rd = NvRd();
        nvChinh.monDung = rd.Next(NhiemVu8DuLieu.BAI.Length);
        nvChinh.nhacKhoang = NhiemVu8DuLieu.BocKhoang(rd);
        nvChinh.nhacNguoi = NhiemVu8DuLieu.BocNguoi(rd);
    }

    void NvBocKbb()
    {
        nvChinh.kbbLuat = NhiemVu11DuLieu.BocLuat(NvRd());
        // A new rule set starts again at the first opponent, with history and win streak cleared.
        nvChinh.kbbNguoi = 0;
        nvKbbLs.Clear();
        nvKbbThangLien = 0;
    }

    /// <summary>Hũ bạc NV12 chỉ chôn ở Đồng Đất.</summary>
    bool NvO12() => gameObject.scene.name == "Land";

    /// <summary>Bốc lại bóng sương NV13 (tránh người vừa bị vạch nhầm); vạch nhầm thì lời khai đổi, phải hỏi lại.</summary>
    void NvBocGiaMao(int tranh)
    {
        nvChinh.gmGia = NhiemVu13DuLieu.Boc(NvRd(), nvChinh.gmCau, tranh);
        // tranh is -1 for a fresh draw; a value of 0 or more clears what was heard, so every
        // suspect must be questioned again.
        if (tranh >= 0) nvChinh.nghe.Clear();
    }

    void NvBocDoiDo()
    {
        nvChinh.dcNpc = NhiemVu15DuLieu.Sinh(NvRd());
        nvChinh.dcCam = 0;
        nvChinh.dcLanDoi = 0;
    }

    /// <summary>Chỉ số người tham gia đổi đồ NV15 (-1 nếu không tham gia).</summary>
    int NvNguoiDoi(string ma)
    {
        int i = NhiemVu15DuLieu.ChiSo(ma);
        // dcNpc keeps two entries per participant and the first must be 0 or more; for example i =
        // 2 needs Count > 4 and dcNpc[4] >= 0.
        return i >= 0 && i * 2 < nvChinh.dcNpc.Count && nvChinh.dcNpc[i * 2] >= 0 ? i : -1;
    }

    int NvSoDoiLat()
    {
        int n = 0;
        // A null board counts as zero open cards.
        if (nvLatMo != null) foreach (bool mo in nvLatMo) if (mo) n++;
        // Open cards are halved into pairs, so 5 open gives 2.
        return n / 2;
    }

    void NvXongNv16()
    {
        // The board is dropped before the reward and the quest change.
        nvLatBan = null;
        NvPhatQua(16, "Thú Cưng Trốn Hộp");
        nvChinh.nv = 17; nvChinh.buoc = 0; nvChinh.nghe.Clear();
        NvGhi(); NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 16.");
    }

    void NvBocHoaGiai()
    {
        int gian = NhiemVuChinhConfig.Lay().gianDauNv17;
        nvChinh.hgTinh = new List<int>(NhiemVu17DuLieu.BocTinh(NvRd()));
        // Both sides start with the same gianDauNv17 value; hgCam of -1 means nothing is held yet.
        nvChinh.hgGian = new List<int> { gian, gian };
        nvChinh.hgCam = -1;
        nvChinh.hgLog.Clear();
        nvChinh.hgLanVo = 0;
    }

    bool NvDaKyHomNayDu(NhiemVuChinhConfig cfg)
        => nvChinh != null && nvChinh.kyNgay == NhiemVu18DuLieu.HomNay() && nvChinh.kySoLan >= cfg.soLanKyMoiNgayNv18;

    void NvBocTinDon()
    {
        var de = NhiemVu19DuLieu.Sinh(NvRd());
        nvChinh.tdAi = de.ai;
        // The list is copied so nvChinh does not share it with the generated setup.
        nvChinh.tdGoc = new List<int>(de.goc);
        nvChinh.tdNguoi = de.nguoi;
        nvChinh.tdTat = de.tat;
        nvChinh.tdBan = de.ban;
        nvChinh.tdChuyen = de.chuyen;
        // The mistake count restarts with every new rumour chain.
        nvChinh.tdSai = 0;
    }

    /// <summary>Đã nghe người kể thứ i của chuỗi tin đồn chưa.</summary>
    bool NvDaNgheTinDon(int i)
    {
        // Out-of-range positions and stored indices give false instead of throwing.
        int ng = i < nvChinh.tdNguoi.Count ? nvChinh.tdNguoi[i] : -1;
        return ng >= 0 && ng < NhiemVu19DuLieu.NGUOI.Length && nvChinh.nghe.Contains(NhiemVu19DuLieu.NGUOI[ng].ma);
    }

    /// <summary>Bốc món người gác NV20 nghĩ tới (khác món cũ), xoá các câu đã hỏi.</summary>
    void NvBocMonGac()
    {
        int cu = nvChinh.gcMon, moi;
        // Redraws until the item differs from the previous one, unless only one item exists; the
        // starting value of -1 never matches.
        do moi = UnityEngine.Random.Range(0, NhiemVu20DuLieu.MON.Length);
        while (moi == cu && NhiemVu20DuLieu.MON.Length > 1);
        nvChinh.gcMon = moi;
        // The questions and answers for the old item are cleared along with it.
        nvChinh.gcHoi.Clear();
        nvChinh.gcTra.Clear();
    }

    void NvXongNv20()
    {
        NvPhatQua(20, "Người Gác Quảng Trường");
        nvChinh.nv = 21; nvChinh.buoc = 0; nvChinh.nghe.Clear();
        NvGhi(); NvGuiTrangThai();
        // The log also records the number of wrong guesses.
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 20 (đoán sai {nvChinh.gcLanSai} lần).");
    }

    // ==================== NV40: KỲ THI LÀNG ====================

    int NvThiGiay() => NhiemVuChinhConfig.Lay().giayMoiVongNv40;

    /// <summary>
    /// Pads the three exam lists with zeros up to SO_VONG and never trims them, so per-round
    /// indexing is safe after this call.
    /// </summary>
    void NvThiDuMang()
    {
        while (nvChinh.thiSeed.Count < NhiemVu40De.SO_VONG) nvChinh.thiSeed.Add(0);
        while (nvChinh.thiBatDau.Count < NhiemVu40De.SO_VONG) nvChinh.thiBatDau.Add(0L);
        while (nvChinh.thiKq.Count < NhiemVu40De.SO_VONG) nvChinh.thiKq.Add(0);
    }

    /// <summary>Kỳ thi mới: năm vòng chưa có đề, chưa thi.</summary>
    void NvThiDeMoi()
    {
        // After clearing and padding every round reads 0: no seed, not started, no result.
        nvChinh.thiSeed.Clear(); nvChinh.thiBatDau.Clear(); nvChinh.thiKq.Clear();
        NvThiDuMang();
    }

    /// <summary>Số vòng có kết quả k (1 đỗ · 2 trượt).</summary>
    int NvThiDem(int k)
    {
        int n = 0;
        // Result codes are 0 pending, 1 passed, 2 failed.
        foreach (int kq in nvChinh.thiKq) if (kq == k) n++;
        return n;
    }

    /// <summary>0 đang thi · 1 đỗ đủ số vòng · 2 trượt quá số vòng cho phép.</summary>
    int NvThiTongKet()
    {
        // Required passes are clamped to 1..SO_VONG.
        int can = Mathf.Clamp(NhiemVuChinhConfig.Lay().soVongDoNv40, 1, NhiemVu40De.SO_VONG);
        if (NvThiDem(1) >= can) return 1;
        // More failures than SO_VONG - can make passing impossible; if SO_VONG were 5 and can 3,
        // three passes return 1 and three failures (> 2) return 2.
        if (NvThiDem(2) > NhiemVu40De.SO_VONG - can) return 2;
        return 0;
    }

    void NvThiApDung(int tong)
    {
        if (tong == 1)
        {
            // Passing moves to quest 41 and sets up its collection state.
            NvPhatQua(40, "Kỳ Thi Làng");
            nvChinh.nv = 41; nvChinh.buoc = 0; nvChinh.nghe.Clear();
            NvThuGomMoi();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 40.");
        }
        else if (tong == 2)
        {
            // Failing counts the attempt, locks the exam until now + giayKhoaTruotNv40 and
            // prepares fresh rounds.
            nvChinh.thiLanTruot++;
            nvChinh.thiHen = NvGiayNay() + NhiemVuChinhConfig.Lay().giayKhoaTruotNv40;
            NvThiDeMoi();
        }
        // Saved and sent for every value of tong, including 0.
        NvGhi();
        NvGuiTrangThai();
    }

    /// <summary>Vòng đang thi quá giờ mà chưa nộp thì tính trượt. Trả true nếu có vòng bị tính trượt.</summary>
    bool NvThiQuaGio()
    {
        // Padding first keeps the per-round indexing below from going out of range.
        NvThiDuMang();
        bool co = false;
        long nay = NvGiayNay();
        for (int v = 0; v < NhiemVu40De.SO_VONG; v++)
            if (nvChinh.thiKq[v] == 0 && nvChinh.thiBatDau[v] > 0 && nay > nvChinh.thiBatDau[v] + NvThiGiay() + 20)
            { nvChinh.thiKq[v] = 2; co = true; }
        // The tally runs only when some round was just failed.
        if (co) NvThiApDung(NvThiTongKet());
        return co;
    }

    void NvThiGuiMo(int vong)
    {
        // Remaining seconds in the round, taken from the stored start time.
        long con = nvChinh.thiBatDau[vong] + NvThiGiay() - NvGiayNay();
        NvGuiTrangThai();
        // Floored at 1 so the client never gets zero or a negative time.
        TargetNvThiMo(Owner, vong, (int)Math.Max(1L, con));
    }

    /// <summary>Bốc đề vòng thi trên luồng phụ (sinh đề có thể lâu), xong thì mở vòng.</summary>
    IEnumerator NvThiBocDe(int vong, int seed)
    {
        // Seed search runs on a worker thread: up to 200 candidates from a Random built on seed,
        // returning the first that CoDe accepts, or 0 if none is found.
        nvThiBoc = Task.Run(() =>
        {
            var rd = new System.Random(seed);
            for (int lan = 0; lan < 200; lan++)
            {
                int s = rd.Next(1, int.MaxValue);
                if (NhiemVu40De.CoDe(vong, s)) return s;
            }
            return 0;
        });
        while (!nvThiBoc.IsCompleted) yield return null;
        // A faulted or cancelled task counts as no seed found.
        int moi = nvThiBoc.Status == TaskStatus.RanToCompletion ? nvThiBoc.Result : 0;
        // Progress may have changed during the search, so the seed is dropped unless the player is
        // still on quest 40, step 1.
        if (moi == 0 || !nvChinhDaNap || nvChinh.nv != 40 || nvChinh.buoc != 1) yield break;
        NvThiDuMang();
        // A round that already has a seed or a result is not overwritten, so an overlapping search
        // cannot reset it.
        if (nvChinh.thiSeed[vong] != 0 || nvChinh.thiKq[vong] != 0) yield break;
        nvChinh.thiSeed[vong] = moi;
        // The start time is stamped only after the seed is found, so search time does not eat into
        // the round.
        nvChinh.thiBatDau[vong] = NvGiayNay();
        NvGhi();
        NvThiGuiMo(vong);
    }

    // ==================== NV41–50: THU GOM ====================

    void NvThuGomMoi()
    {
        // Clears the counts, types and daily tracking, then sizes the lists for the current quest.
        nvChinh.tgDa.Clear(); nvChinh.tgLoai.Clear();
        nvChinh.tgNgay = 0; nvChinh.tgHomNay = 0;
        NvThuGomDuMang();
    }

    /// <summary>Số dòng đã gom khớp với cấu hình của nhiệm vụ đang làm.</summary>
    void NvThuGomDuMang()
    {
        var cau = NhiemVuChinhConfig.Lay().ThuGom(nvChinh.nv);
        int n = cau != null && cau.dong != null ? cau.dong.Count : 0;
        while (nvChinh.tgDa.Count < n) nvChinh.tgDa.Add(0);
        while (nvChinh.tgLoai.Count < n) nvChinh.tgLoai.Add("");
        // Both lists end up exactly as long as the config rows, padded with 0 or "" and trimmed if
        // longer; with no config they become empty.
        if (nvChinh.tgDa.Count > n) nvChinh.tgDa.RemoveRange(n, nvChinh.tgDa.Count - n);
        if (nvChinh.tgLoai.Count > n) nvChinh.tgLoai.RemoveRange(n, nvChinh.tgLoai.Count - n);
    }

    /// <summary>Đang gom mà đủ hết rồi thì chuyển sang bước giao hàng. True nếu có đổi.</summary>
    bool NvThuGomKiemDu()
    {
        var cau = NhiemVuChinhConfig.Lay().ThuGom(nvChinh.nv);
        // Only step 1 with at least one configured row can advance.
        if (nvChinh.buoc != 1 || cau == null || cau.dong == null || cau.dong.Count == 0) return false;
        if (!NhiemVuThuGomChia.XongHet(NvThuGomDong(cau))) return false;
        // Moves to delivery; the caller is responsible for saving.
        nvChinh.buoc = 2;
        return true;
    }

    /// <summary>Số món còn được nộp hôm nay.</summary>
    int NvThuGomConTran(NhiemVuChinhConfig.ThuGomNv cau)
        => cau.tranMoiNgay - (nvChinh.tgNgay == NhiemVuThuGomChia.HomNay() ? nvChinh.tgHomNay : 0);

    /// <summary>
    /// Builds one row per config line, combining the required count and types with what the player
    /// has handed in.
    /// </summary>
    List<NhiemVuThuGomChia.Dong> NvThuGomDong(NhiemVuChinhConfig.ThuGomNv cau)
    {
        // Resizing first keeps tgDa[i] and tgLoai[i] in range for every config row.
        NvThuGomDuMang();
        var l = new List<NhiemVuThuGomChia.Dong>();
        for (int i = 0; i < cau.dong.Count; i++)
        {
            var dong = cau.dong[i];
            var d = new NhiemVuThuGomChia.Dong
            {
                can = dong != null ? dong.soLuong : 0,
                da = nvChinh.tgDa[i],
                canLoai = NhiemVuThuGom.CanLoai(dong),
                loai = NhiemVuThuGomChia.TachLoai(nvChinh.tgLoai[i]),
            };
            if (dong != null) foreach (var it in NhiemVuThuGom.MonCua(dong.mon)) d.ten.Add(it.itemName);
            l.Add(d);
        }
        return l;
    }

    void NvXongThuGom()
    {
        // The quest number is read before advancing, because the reward and the log need the
        // finished quest.
        int nv = nvChinh.nv;
        NvPhatQua(nv, NhiemVuThuGom.Cua(nv).ten);
        nvChinh.nv = nv + 1; nvChinh.buoc = 0; nvChinh.nghe.Clear();
        // Collection state is reset so the next quest starts empty.
        NvThuGomMoi();
        NvGhi(); NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ {nv}.");
    }

    // ==================== LỆNH ADMIN TRONG SỔ ====================

    /// <summary>Nút admin trong bảng Nhiệm Vụ (mã lệnh theo từng nhiệm vụ, xem NhiemVuChinhUI; thu gom: 2000 + nv·10 + lệnh).</summary>
    [ServerRpc]
    public void CmdNvAdmin(int ma)
    {
        try
        {
            // Non-admins and unloaded progress are ignored without a reply.
            if (IsAdmin <= 0 || !nvChinhDaNap) return;
            string kq = NvAdminLenh(ma);
            // null means the command does not apply, so nothing is saved or announced.
            if (kq == null) return;
            NvGhi();
            NvGuiTrangThai();
            TargetNotifyClient(Owner, "[ADMIN] " + kq);
        }
        catch (Exception e) { Debug.LogError($"[Nhiệm vụ chính] Lệnh admin {ma}: {e}"); }
    }

    /// <summary>
    /// A code at position k restarts quest k + 1; for example code 4 restarts NV2 and code 0
    /// restarts NV1.
    /// </summary>
    static readonly int[] NV_LAM_LAI = { 0, 4, 6, 8, 10, 12, 13, 16, 18, 19, 21, 23, 25, 27, 28, 32, 34, 36, 39, 41, 43, 45, 47, 49, 51, 53, 55, 57, 59, 62, 64, 67, 69, 72, 75, 77, 79, 81, 84, 86 };
    /// <summary>
    /// Positions line up with the quest list below; for example code 33 finishes NV16 and code 87
    /// finishes NV40.
    /// </summary>
    static readonly int[] NV_XONG_NGAY = { 33, 35, 42, 44, 46, 48, 50, 54, 56, 58, 60, 63, 65, 70, 73, 76, 78, 80, 82, 85, 87 };

    string NvAdminLenh(int ma)
    {
        var td = nvChinh;
        if (ma >= 2000)
        {
            // Decodes 2000 + nv·10 + command; for example 2423 gives nv 42 and command 3.
            int nv = (ma - 2000) / 10, lenh = (ma - 2000) % 10;
            if (!NhiemVuThuGom.La(nv)) return null;
            // Restarting is allowed from any quest; every other command needs the player to be on
            // that quest.
            if (lenh == 0) { td.nv = nv; td.buoc = 0; NvThuGomMoi(); return $"làm lại NV{nv}"; }
            if (td.nv != nv) return null;
            if (lenh == 2) { td.tgHomNay = 0; return "xoá hạn mức hôm nay"; }
            if (lenh == 3) { NvXongThuGom(); return $"xong NV{nv}"; }
            if (lenh == 4)
            {
                var cau = NhiemVuChinhConfig.Lay().ThuGom(nv);
                if (cau == null) return null;
                var dongT = NvThuGomDong(cau);
                for (int i = 0; i < dongT.Count; i++)
                {
                    var d = dongT[i];
                    // Fills each row's types from its allowed item names, stopping once canLoai is
                    // reached.
                    foreach (var t in d.ten) { if (d.loai.Count >= d.canLoai) break; d.loai.Add(t); }
                    // Every row is filled to its count except the last, which gets one less (never
                    // below 0), so a single hand-in finishes the quest.
                    td.tgDa[i] = i == dongT.Count - 1 ? Mathf.Max(0, d.can - 1) : d.can;
                    td.tgLoai[i] = NhiemVuThuGomChia.NoiLoai(d.loai);
                }
                td.buoc = 1;
                return "gần đủ hàng (thiếu 1)";
            }
            return null;
        }
        // Restart codes are checked before finish codes and the switch.
        int viTri = Array.IndexOf(NV_LAM_LAI, ma);
        if (viTri >= 0)
        {
            int nv = viTri + 1;
            td.nv = nv; td.buoc = 0; td.nghe.Clear();
            // Restarting NV1 also clears greetings and the drawn questions.
            if (nv == 1) { td.gap.Clear(); td.cau.Clear(); td.cauDang = 0; }
            return $"làm lại NV{nv}";
        }
        int xong = Array.IndexOf(NV_XONG_NGAY, ma);
        if (xong >= 0)
        {
            // This list runs parallel to NV_XONG_NGAY by position.
            int nv = new[] { 16, 17, 20, 21, 22, 23, 24, 26, 27, 28, 29, 30, 31, 33, 34, 35, 36, 37, 38, 39, 40 }[xong];
            if (td.nv != nv) return null;
            // NV40 finishes through NvThiApDung, which also saves, sends and sets up quest 41.
            if (nv == 40) { NvThiApDung(1); return "xong NV40"; }
            NvPhatQua(nv, "Nhiệm vụ " + nv);
            td.nv = nv + 1; td.buoc = 0; td.nghe.Clear();
            // Finishing NV39 prepares a fresh exam with no lockout and no failed attempts.
            if (nv == 39) { NvThiDeMoi(); td.thiHen = 0L; td.thiLanTruot = 0; }
            if (nv == 16) nvLatBan = null;
            return $"xong NV{nv}";
        }
        switch (ma)
        {
            // Code 1 marks everyone greeted; code 2 also draws the questions and jumps to step 2.
            case 1:
            case 2:
                if (td.nv != 1) return null;
                td.buoc = 1;
                td.gap.Clear();
                foreach (var n in NhiemVuChinhDuLieu.DanhSachCanChao()) td.gap.Add(n.ma);
                if (ma == 2) { td.cau = NvRutCauHoi(); td.cauDang = 0; td.buoc = 2; }
                return ma == 1 ? "đã chào hết" : "tới phần hỏi";
            case 3: if (td.nv != 2) return null; foreach (var nc in NhiemVu2DuLieu.NHAN_CHUNG) NvAdminNghe(nc.ma); return "nghe hết nhân chứng";
            case 5: if (td.nv != 3) return null; foreach (var k in NhiemVu3DuLieu.KHACH) NvAdminNghe(k.ma); return "mời hết khách";
            case 7: if (td.nv != 4) return null; td.buoc = 2; return "có chìa khoá";
            case 9: if (td.nv != 5) return null; td.buoc = 2; td.monCam = 0; return "giúp việc đi theo";
            case 11: if (td.nv != 6) return null; td.daBat = new List<int>(td.buom); td.buoc = 2; return "có bướm";
            case 14:
                if (td.nv != 7) return null;
                // Walks holders by index until NguoiGiu returns null.
                for (int i = 0; NhiemVu7DuLieu.NguoiGiu(i) != null; i++) NvAdminNghe(NhiemVu7DuLieu.NguoiGiu(i).ma);
                return "hỏi hết người giữ mảnh";
            // Marks deliveries 0 through 4 and clears ruined letters.
            case 15: if (td.nv != 7) return null; td.daGiao = new List<int> { 0, 1, 2, 3, 4 }; td.thuHong.Clear(); td.buoc = 2; return "đưa hết thư";
            case 17:
                if (td.nv != 8) return null;
                foreach (var ng in NhiemVu8DuLieu.NGUOI_NHO) NvAdminNghe(ng.ma);
                return "nghe hết 3 người";
            // Works on any quest and clears both the stored flag and the networked value.
            case 20: td.daNhanKhan = false; nvDaNhanKhan.Value = false; return "xoá cờ đã nhận khăn";
            case 22: if (td.nv != 11) return null; td.kbbNguoi = NhiemVu11DuLieu.CAO_THU.Length - 1; nvKbbLs.Clear(); nvKbbThangLien = 0; return "tới cao thủ cuối";
            case 24: if (td.nv != 12) return null; td.buoc = 2; return "có hũ bạc";
            case 26: if (td.nv != 13) return null; foreach (var ng in NhiemVu13DuLieu.NGHI_PHAM) NvAdminNghe(ng.ma); return "hỏi hết nghi phạm";
            case 29: if (td.nv != 15) return null; td.dcCam = 1; td.buoc = 2; return "có con bò";
            case 37:
                if (td.nv != 18) return null;
                // The name, account and coin lists grow together, padded with placeholder entries
                // up to three.
                while (td.kyTen.Count < 3) { td.kyTen.Add("Admin " + (td.kyTen.Count + 1)); td.kyTk.Add("#admin" + td.kyTk.Count); td.kyXu.Add(0); }
                td.buoc = 2;
                return "đủ 3 chữ ký";
            // Works on any quest.
            case 38: td.kySoLan = 0; return "xoá giới hạn ký hôm nay";
            case 40:
                if (td.nv != 19) return null;
                // Only holders in the current chain are marked, and invalid indices are skipped.
                foreach (int ng in td.tdNguoi) if (ng >= 0 && ng < NhiemVu19DuLieu.NGUOI.Length) NvAdminNghe(NhiemVu19DuLieu.NGUOI[ng].ma);
                return "hỏi hết người kể";
            case 52: if (td.nv != 25) return null; td.cgNhat = new List<int> { 1, 1, 1 }; td.buoc = 2; return "nhặt đủ 3 chuông";
            case 61: if (td.nv != 29) return null; foreach (var m in NhiemVu29DuLieu.MON) NvAdminNghe(m.ma); return "nghe hết món ruột";
            case 66:
                if (td.nv != 31) return null;
                td.dlTra.Clear();
                // Copies every bag item except the last into the returned list.
                for (int i = 0; i + 1 < td.dlTui.Count; i++) td.dlTra.Add(td.dlTui[i]);
                return "trả hết trừ 1 món";
            case 68: if (td.nv != 32) return null; td.ybXong = new List<int>(td.ybVat); td.buoc = 2; return "giải hết bùa";
            case 71:
                if (td.nv != 33) return null;
                // Every entry except the last is set to 2.
                for (int i = 0; i + 1 < td.khBuoc.Count; i++) td.khBuoc[i] = 2;
                return "dịch xong trừ 1 người";
            // Works on any quest.
            case 74: td.qcHen = 0L; return "xoá chờ quả cầu";
            case 83:
                if (td.nv != 38) return null;
                td.kcNghe = new List<int> { 0, 1, 2, 3 }; td.kcHen = 0L;
                return "nghe đủ tin + xoá chờ";
            case 88:
                if (td.nv != 40) return null;
                NvThiDeMoi(); td.thiHen = 0L;
                // Only the first three rounds are marked passed; the exam is not tallied here, so
                // completion depends on soVongDoNv40 and a later tally.
                for (int v = 0; v < 3; v++) td.thiKq[v] = 1;
                return "kỳ thi mới, đỗ sẵn 3 vòng";
        }
        return null;
    }

    /// <summary>
    /// Adds a code only if it is not already there, so repeated admin calls create no duplicates.
    /// </summary>
    void NvAdminNghe(string ma) { if (!nvChinh.nghe.Contains(ma)) nvChinh.nghe.Add(ma); }
}
