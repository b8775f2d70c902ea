/*
 * Server-side logic for main quests 21 through 39 on a player's PlayerStats. Each quest has a
 * setup routine that rolls a fresh puzzle into the shared nvChinh record and a completion routine
 * that finishes it. Puzzles come either from a System.Random seeded by UnityEngine.Random or from
 * a stored int seed that the client and server can rebuild. Completion routines follow one order:
 * pay the reward with NvPhatQua, raise nvChinh.nv, reset buoc to 0, clear nghe and the next
 * quest's fields, save with NvGhi, then push state with NvGuiTrangThai. NvNgheChat is the public
 * chat hook that drives quest 33.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using System;

public partial class PlayerStats : NetworkBehaviour
{
    // =================== NHIỆM VỤ CHÍNH — SERVER TỰ QUYẾT ===================
    // Server bốc đề, chấm, phát thưởng và chuyển sang nhiệm vụ kế tiếp.

    // --------------- NV21: Mười Hai Bao Hạt ---------------

    private void NvBocBao()
    {
        // The int overload of Range excludes its maximum, so cbBao is 0 to 11 and cbNang is 0 or
        // 1. The three lists are emptied so results from the previous roll do not carry into this
        // one.
        nvChinh.cbBao  = UnityEngine.Random.Range(0, 12);
        nvChinh.cbNang = UnityEngine.Random.Range(0, 2);
        nvChinh.cbTrai.Clear();
        nvChinh.cbPhai.Clear();
        nvChinh.cbKq.Clear();
    }

    /// <summary>
    /// Passes only when the quest record is loaded, the player is on quest 21 step 1, the wait has
    /// run out, and the player is near NPC_LandLord. A state mismatch sends no notice and only
    /// resends state so the client can resync.
    /// </summary>
    private bool NvCanDuoc()
    {
        if (!nvChinhDaNap || nvChinh.nv != 21 || nvChinh.buoc != 1)
        {
            NvGuiTrangThai();
            return false;
        }
        // With cbHen at 1000 and NvGiayNay() at 985, conCho is 15 and that number goes into the
        // notice. At or past cbHen the value is zero or negative, so the check passes.
        long conCho = nvChinh.cbHen - NvGiayNay();
        if (conCho > 0)
        {
            TargetNotifyClient(Owner, $"Quản Lý Đất đang gom 12 bao mới, chờ thêm {conCho} giây nữa nhé!");
            return false;
        }
        if (!NvDungCanh("NPC_LandLord"))
        {
            TargetNotifyClient(Owner, "Hãy lại gần Quản Lý Đất hơn!");
            return false;
        }
        return true;
    }

    private void NvXongNv21()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(21, "Mười Hai Bao Hạt");
        // Quest fields change before NvGhi so the saved record already shows the advance.
        // NvGuiTrangThai then sends that saved state to the client.
        nvChinh.nv = 22;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        NvGhi();
        NvGuiTrangThai();
        // The cbLanSai fields are not cleared on completion, so the log can still read the error
        // count after the advance.
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 21 (chỉ sai {nvChinh.cbLanSai} lần).");
    }

    // --------------- NV22: Ổ Khoá Hạt Ngọc ---------------

    private void NvThayKhoa()
    {
        // A seed from Range(int.MinValue, int.MaxValue) can be any int except int.MaxValue. okThu
        // and okKq are emptied so the new lock starts with no attempts.
        nvChinh.okMa = NhiemVu22DuLieu.Boc(new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)));
        nvChinh.okThu.Clear();
        nvChinh.okKq.Clear();
    }

    private void NvXongNv22()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(22, "Ổ Khoá Hạt Ngọc");
        nvChinh.nv = 23;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        NvGhi();
        NvGuiTrangThai();
        // okLanDoi is not reset here, so the log reports how many locks were swapped during this
        // quest.
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 22 (thay {nvChinh.okLanDoi} ổ khoá).");
    }

    // --------------- NV23: Đong Nước Muối ---------------

    private void NvBocNuoc()
    {
        NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
        NhiemVu23DuLieu.De de = NhiemVu23DuLieu.Sinh(
            new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)),
            cfg.buocItNv23, Mathf.Max(cfg.buocItNv23, cfg.buocNhieuNv23));
        // The list constructor copies de.cap, so nvChinh.rnCap does not share its list with the
        // generated puzzle.
        nvChinh.rnCap = new List<int>(de.cap);
        nvChinh.rnCan = de.can;
        nvChinh.rnIt  = de.itNhat;
    }

    private void NvXongNv23(int soBuoc)
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(23, "Đong Nước Muối");
        nvChinh.nv = 24;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        NvGhi();
        NvGuiTrangThai();
        // soBuoc comes from the caller and is logged next to the minimum rnIt stored when the
        // puzzle was rolled.
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 23 ({soBuoc} bước, ít nhất {nvChinh.rnIt}).");
    }

    // --------------- NV24: Thắp Đuốc Hầm Cũ ---------------

    private void NvBayDuoc()
    {
        // The number passed to Bay comes from the config value soChamBayNv24.
        nvChinh.dtBan = NhiemVu24DuLieu.Bay(
            new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)),
            NhiemVuChinhConfig.Lay().soChamBayNv24);
    }

    private void NvXongNv24()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(24, "Thắp Đuốc Hầm Cũ");
        nvChinh.nv = 25;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 24 (xin bàn khác {nvChinh.dtLanBay} lần).");
    }

    // --------------- NV25: Chuông Gió Lạc ---------------

    private void NvBocChuong()
    {
        nvChinh.cgMap  = NhiemVu25DuLieu.BocMap(new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)));
        // These four lists run in parallel with cgMap: index i in each list refers to the same
        // bell. They are rebuilt at length three with zeros, so no bell is flagged or picked up
        // and all positions start at 0.
        nvChinh.cgCo   = new List<int>   { 0, 0, 0 };
        nvChinh.cgX    = new List<float> { 0f, 0f, 0f };
        nvChinh.cgY    = new List<float> { 0f, 0f, 0f };
        nvChinh.cgNhat = new List<int>   { 0, 0, 0 };
    }

    // Chỉ số chuông (0..2) nằm ở map hiện tại, chưa nhặt, có/không có cờ theo canCo; -1 nếu không có.
    private int NvChuongODay(bool canCo)
    {
        // Returns -1 when NhiemVu25DuLieu.HopLe rejects the record or the object's scene is
        // invalid, so the three-step loop never runs on a bad record.
        if (!NhiemVu25DuLieu.HopLe(nvChinh) || !gameObject.scene.IsValid()) return -1;

        string tenMap = gameObject.scene.name;
        for (int i = 0; i < 3; i++)
        {
            // A bell matches when its map equals the current scene name, cgNhat is 0 (not picked
            // up) and its flag state equals canCo. With canCo false, the first unflagged, unpicked
            // bell on this map in index order is returned.
            if (nvChinh.cgMap[i] == tenMap && nvChinh.cgNhat[i] == 0 && (nvChinh.cgCo[i] != 0) == canCo)
                return i;
        }
        return -1;
    }

    private void NvXongNv25()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(25, "Chuông Gió Lạc");
        nvChinh.nv = 26;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 25.");
    }

    // --------------- NV26: Chở Thú Qua Sông ---------------

    private void NvBocQuaSong()
    {
        NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
        // Both bounds come from config, and the upper bound is clamped as in quest 23.
        NhiemVu26DuLieu.De de = NhiemVu26DuLieu.Sinh(
            new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)),
            cfg.buocItNv26, Mathf.Max(cfg.buocItNv26, cfg.buocNhieuNv26));
        nvChinh.qsDo  = de.thu;
        nvChinh.qsHai = de.cap;
        nvChinh.qsCho = de.cho;
        // The generator's bool boNang is stored as 1 or 0 in qsBo.
        nvChinh.qsBo  = de.boNang ? 1 : 0;
        nvChinh.qsIt  = de.itNhat;
    }

    private void NvXongNv26(int soChuyen)
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(26, "Chở Thú Qua Sông");
        nvChinh.nv = 27;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 26 ({soChuyen} chuyến, ít nhất {nvChinh.qsIt}).");
    }

    // --------------- NV27: Xếp Hàng Vào Rương ---------------

    private void NvBocRuong()
    {
        NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
        // Chest width and height are passed as configured. Only the piece-count range is clamped
        // so its maximum is at least its minimum.
        NhiemVu27DuLieu.De de = NhiemVu27DuLieu.Sinh(
            new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)),
            cfg.rongRuongNv27, cfg.caoRuongNv27,
            cfg.manhItNv27, Mathf.Max(cfg.manhItNv27, cfg.manhNhieuNv27));
        nvChinh.xhRong = de.rong;
        nvChinh.xhCao  = de.cao;
        nvChinh.xhManh = de.manh;
    }

    private void NvXongNv27()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(27, "Xếp Hàng Vào Rương");
        nvChinh.nv = 28;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 27.");
    }

    // --------------- NV28: Bùa Một Nét ---------------

    private void NvBocBua()
    {
        NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
        // Grid size and stroke bounds come from config, with the stroke maximum clamped.
        // veBuaToiDaNv28 is passed through as a further limit.
        NhiemVu28DuLieu.De de = NhiemVu28DuLieu.Sinh(
            new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)),
            cfg.cotNv28, cfg.hangNv28,
            cfg.netItNv28, Mathf.Max(cfg.netItNv28, cfg.netNhieuNv28),
            cfg.veBuaToiDaNv28);
        nvChinh.vnDiem = de.diem;
        nvChinh.vnCanh = de.canh;
    }

    private void NvXongNv28()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(28, "Bùa Một Nét");
        nvChinh.nv = 29;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        // tmTang is emptied as quest 29 begins, following the same rule as every other completion
        // routine here: the next quest's fields start empty.
        nvChinh.tmTang.Clear();
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 28.");
    }

    // --------------- NV29: Món Ruột Cả Làng ---------------

    private void NvXongNv29()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(29, "Món Ruột Cả Làng");
        nvChinh.nv = 30;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        // The dt lists are emptied on entering quest 30, so NvBocPhieu always starts from blank
        // lists.
        nvChinh.dtCau.Clear();
        nvChinh.dtDung.Clear();
        nvChinh.dtKhoa.Clear();
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 29.");
    }

    // --------------- NV30: Điều Tra Dân Số ---------------

    private void NvBocPhieu()
    {
        nvChinh.dtCau = NhiemVu30DuLieu.Boc(
            NhiemVuChinhConfig.Lay().soCauNv30,
            new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)));
        nvChinh.dtDung.Clear();
        nvChinh.dtKhoa.Clear();
        // dtKhoa gets one 0L per question so it lines up index for index with dtCau. Four
        // questions give [0, 0, 0, 0].
        foreach (int _ in nvChinh.dtCau) nvChinh.dtKhoa.Add(0L);
    }

    private void NvXongNv30()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(30, "Điều Tra Dân Số");
        nvChinh.nv = 31;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        nvChinh.dlTui.Clear();
        nvChinh.dlTra.Clear();
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 30.");
    }

    // --------------- NV31: Đồ Thất Lạc ---------------

    private void NvBocTuiDo()
    {
        nvChinh.dlTui = NhiemVu31DuLieu.Boc(
            NhiemVuChinhConfig.Lay().soDoNv31,
            new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)));
        // Only the returned list is emptied. dlTui is replaced outright by the newly drawn list.
        nvChinh.dlTra.Clear();
    }

    private void NvXongNv31()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(31, "Đồ Thất Lạc");
        nvChinh.nv = 32;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        nvChinh.ybVat.Clear();
        nvChinh.ybHieu.Clear();
        nvChinh.ybXong.Clear();
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 31.");
    }

    // --------------- NV32: Làng Bị Yểm Bùa ---------------

    private bool NvBocYemBua()
    {
        // If NhiemVu32DuLieu.Boc reports failure, false is returned and ybVat, ybHieu and ybXong
        // keep their old contents. The fields are assigned only on success, so callers must check
        // the result.
        if (!NhiemVu32DuLieu.Boc(
                NhiemVuChinhConfig.Lay().soChoNv32,
                new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)),
                out List<int> vat, out List<int> hieu))
            return false;

        nvChinh.ybVat  = vat;
        nvChinh.ybHieu = hieu;
        nvChinh.ybXong.Clear();
        return true;
    }

    private void NvXongNv32()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(32, "Làng Bị Yểm Bùa");
        nvChinh.nv = 33;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        nvChinh.khQuen = false;
        nvChinh.khCau.Clear();
        nvChinh.khPu.Clear();
        nvChinh.khBuoc.Clear();
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 32.");
    }

    // --------------- NV33: Vị Khách Không Nói Được ---------------

    private void NvBocKhach()
    {
        NhiemVu33DuLieu.Boc(NhiemVuChinhConfig.Lay().soNguoiNv33,
            new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)),
            out List<int> cau, out List<int> pu);
        nvChinh.khCau = cau;
        nvChinh.khPu  = pu;
        nvChinh.khBuoc = new List<int>();
        // khBuoc gets one 0 per visitor in cau. NvNgheChat sets khBuoc[i] to 1 once visitor i is
        // answered. khQuen is set back to false so the greeting stage comes first.
        foreach (int _ in cau) nvChinh.khBuoc.Add(0);
        nvChinh.khQuen = false;
    }

    /// <summary>
    /// Result codes sent through TargetNvKhachKetQua are 0 for a wrong emoji, 1 for the accepted
    /// greeting, 2 for a correct answer with khPu, and 3 while the cooldown runs. The second and
    /// third arguments are -1 when no visitor applies.
    /// </summary>
    public void NvNgheChat(string tin)
    {
        // Bất kỳ exception nào ở đây cũng bị nuốt để không làm hỏng luồng chat.
        try
        {
            // Chat is ignored unless the record is loaded, non-null, on quest 33, and at step 1.
            if (!nvChinhDaNap || nvChinh == null || nvChinh.nv != 33) return;  // NV33: nói chuyện với vị khách
            if (nvChinh.buoc != 1)
                return;

            // Text that is not an emoji, or an emoji id with no name from TenEmo, is dropped
            // without sending anything to the client.
            if (!EmojiLibrary.TryDecode(tin, out int idEmo)) return;
            string tenEmo = NhiemVu33DuLieu.TenEmo(idEmo);
            if (tenEmo == null) return;

            // ---------- Vẫn đang đòi teen_chao ----------
            if (!nvChinh.khQuen)
            {
                // In the greeting stage, messages sent away from NPCMerchantInteraction or during
                // the cooldown are ignored silently.
                if (!NvDungCanh("NPCMerchantInteraction") || Time.time < nvKhHen) return;
                if (tenEmo == "teen_chao")
                {
                    nvChinh.khQuen = true;
                    NvGhi();
                    NvGuiTrangThai();
                    TargetNvKhachKetQua(Owner, 1, -1, -1);
                }
                else
                {
                    // A wrong greeting sets a fixed two-second cooldown on Time.time. A mistake at
                    // 10.0 blocks further tries until 12.0.
                    nvKhHen = Time.time + 2f;
                    TargetNvKhachKetQua(Owner, 0, -1, -1);
                }
                return;
            }

            // ---------- Tìm vị khách chưa xong đang đứng cạnh ----------
            int vitri = -1;
            // Bounding the loop by both counts keeps a saved khBuoc that is shorter than khCau
            // from indexing out of range. The first unfinished visitor with a valid CAU index
            // whose marker the player stands near is chosen.
            for (int i = 0; i < nvChinh.khCau.Count && i < nvChinh.khBuoc.Count; i++)
            {
                int cSrv = nvChinh.khCau[i];
                if (nvChinh.khBuoc[i] != 0) continue;
                if (cSrv < 0 || cSrv >= NhiemVu33DuLieu.CAU.Length) continue;    // chỉ số lưu không hợp lệ thì bỏ qua
                if (!NvDungCanh(NhiemVu33DuLieu.CAU[cSrv].ma)) continue;
                vitri = i;
                break;
            }
            if (vitri < 0) return;

            // During the cooldown the visitor stage answers with code 3 and the visitor's index,
            // unlike the greeting stage, which stays silent.
            if (Time.time < nvKhHen)
            {
                TargetNvKhachKetQua(Owner, 3, vitri, -1);
                return;
            }

            if (NhiemVu33DuLieu.Dung(nvChinh.khCau[vitri], tenEmo))
            {
                // The visitor is marked done and saved before the client learns its khPu value, so
                // the reward state is persisted first.
                nvChinh.khBuoc[vitri] = 1;
                NvGhi();
                NvGuiTrangThai();
                TargetNvKhachKetQua(Owner, 2, vitri, nvChinh.khPu[vitri]);
            }
            else
            {
                // A wrong answer sets a cooldown of giayChoSaiNv33 seconds from config instead of
                // the fixed two seconds used in the greeting stage.
                nvKhHen = Time.time + NhiemVuChinhConfig.Lay().giayChoSaiNv33;
                TargetNvKhachKetQua(Owner, 0, vitri, -1);
            }
        }
        catch (Exception e)
        {
            // Exceptions are logged and not rethrown, so any state changed before the throw stays
            // as it is.
            Debug.LogError($"[Nhiệm vụ chính] NV33 nghe chat: {e}");
        }
    }

    private void NvXongNv33()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(33, "Vị Khách Không Nói Được");
        nvChinh.nv = 34;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        // qcSeed is set to 0, which NvBocQuaCau never draws, so the first seed drawn for quest 34
        // always passes the inequality check.
        nvChinh.qcSeed = 0;
        nvChinh.qcHen = 0L;
        nvChinh.qcLanSai = 0;
        nvChinh.qcDem = 0;
        nvChinh.qcDung = 0;
        nvChinh.qcSaiDem = 0;
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 33.");
    }

    // --------------- NV34: Quả Cầu Tua Lại ---------------

    // Seed mới luôn khác seed cũ.
    private void NvBocQuaCau()
    {
        int seed;
        do
        {
            // Range(1, int.MaxValue) yields 1 to int.MaxValue - 1. The loop repeats only on an
            // exact repeat of the stored seed, so each new seed differs from the previous one.
            seed = UnityEngine.Random.Range(1, int.MaxValue);
        } while (seed == nvChinh.qcSeed);
        nvChinh.qcSeed = seed;
    }

    private void NvLuotQuaCauMoi()
    {
        // The round counters are zeroed before a new seed is drawn, so each new round starts from
        // zero on a different puzzle.
        nvChinh.qcDem = 0;
        nvChinh.qcDung = 0;
        nvChinh.qcSaiDem = 0;
        NvBocQuaCau();
    }

    private void NvXongNv34()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(34, "Quả Cầu Tua Lại");
        nvChinh.nv = 35;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        nvChinh.ghSeed = 0;
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 34.");
    }

    // --------------- NV35: Chuyến Xe Bò Cuối Ngày ---------------

    private void NvBocGiaoHang()
    {
        int seed;
        do
        {
            // Follows the quest 34 pattern. ghSeed was set to 0 by NvXongNv34, so the first draw
            // always succeeds.
            seed = UnityEngine.Random.Range(1, int.MaxValue);
        } while (seed == nvChinh.ghSeed);
        nvChinh.ghSeed = seed;
    }

    private void NvXongNv35()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(35, "Chuyến Xe Bò Cuối Ngày");
        nvChinh.nv = 36;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        nvChinh.brSeed = 0;
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 35.");
    }

    // --------------- NV36: Bánh Răng Tháp Đồng Hồ ---------------

    private void NvBocBanhRang()
    {
        int seed;
        do
        {
            seed = UnityEngine.Random.Range(1, int.MaxValue);
        } while (seed == nvChinh.brSeed || NhiemVu36De.Tao(seed) == null);
        nvChinh.brSeed = seed;
    }

    private void NvXongNv36()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(36, "Bánh Răng Tháp Đồng Hồ");
        nvChinh.nv = 37;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        nvChinh.lkSeed = 0;
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 36.");
    }

    // --------------- NV37: Lẻn Vào Kho ---------------

    private void NvBocKho()
    {
        int seed;
        do
        {
            seed = UnityEngine.Random.Range(1, int.MaxValue);
        } while (seed == nvChinh.lkSeed || NhiemVu37De.Tao(seed) == null);
        nvChinh.lkSeed = seed;
    }

    private void NvXongNv37()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(37, "Lẻn Vào Kho");
        nvChinh.nv = 38;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        nvChinh.kcSeed = 0;
        nvChinh.kcNghe.Clear();
        nvChinh.kcHen = 0L;
        nvChinh.kcLanThua = 0;
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 37.");
    }

    // --------------- NV38: Kéo Co Đêm Hội ---------------

    private void NvBocKeoCo()
    {
        int seed;
        do
        {
            seed = UnityEngine.Random.Range(1, int.MaxValue);
        } while (seed == nvChinh.kcSeed || NhiemVu38De.Tao(seed) == null);
        nvChinh.kcSeed = seed;
        // kcNghe is emptied together with the new seed, so nothing stored under the old seed
        // survives into the new one.
        nvChinh.kcNghe.Clear();
    }

    private void NvXongNv38()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(38, "Kéo Co Đêm Hội");
        nvChinh.nv = 39;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        nvChinh.chSeed = 0;
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 38.");
    }

    // --------------- NV39: Truy Nguồn Đám Cháy ---------------

    private void NvBocDamChay()
    {
        int seed;
        do
        {
            seed = UnityEngine.Random.Range(1, int.MaxValue);
        } while (seed == nvChinh.chSeed || NhiemVu39De.Tao(seed) == null);
        nvChinh.chSeed = seed;
    }

    private void NvXongNv39()
    {
        NhiemVuChinhConfig.Lay();
        NvPhatQua(39, "Truy Nguồn Đám Cháy");
        nvChinh.nv = 40;
        nvChinh.buoc = 0;
        nvChinh.nghe.Clear();
        // NvThiDeMoi runs after nv becomes 40. The thiHen timer and the thiLanTruot count are then
        // reset before the save.
        NvThiDeMoi();
        nvChinh.thiHen = 0L;
        nvChinh.thiLanTruot = 0;
        NvGhi();
        NvGuiTrangThai();
        Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 39.");
    }
}
