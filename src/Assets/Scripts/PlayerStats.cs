/*
 * Loads a player's main quest progress on the server, keeps it in nvChinh, writes it back and
 * sends it to the owning client. ServerNapNhiemVuChinh reads JSON through DatabaseManager and
 * deserializes it. It then fills any null collections and repairs the stored state: a quest saved
 * at buoc 3 moves to the next quest at buoc 0, and per-quest data that fails its check is
 * generated again. It ends by setting nvChinhDaNap, which NvGuiTrangThai needs before it will send
 * anything. NvGhi saves the whole object back as JSON.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using TMPro;
using MySql.Data.MySqlClient;

public partial class PlayerStats : NetworkBehaviour
{
    void ServerNapNhiemVuChinh() {
        // Without an account name or a database instance there is nothing to load, so nvChinhDaNap
        // stays false and NvGuiTrangThai keeps returning early.
        if (string.IsNullOrEmpty(accountUsername) || DatabaseManager.Instance == null) return;
        var json = DatabaseManager.Instance.NhiemVuChinhDoc(accountUsername);
        if (json == null) return;
        // nvChinh is cleared first so a parse failure cannot leave the previous object in place;
        // the null check below then replaces it with a new one.
        nvChinh = null;
        if (json.Length > 0) {
            try { nvChinh = JsonUtility.FromJson<NvChinhTienDo>(json); }
            catch (System.Exception e) { Debug.LogWarning("[Nhiệm vụ chính] JSON hỏng của " + accountUsername + ": " + e.Message); }
        }
        // From here every list and string field is made non-null, so the checks below and the rest
        // of the class can call Count, Clear or compare without null tests. Older saved JSON that
        // lacks a field is handled the same way.
        if (nvChinh == null) nvChinh = new NvChinhTienDo();
        if (nvChinh.gap == null) nvChinh.gap = new List<string>();
        if (nvChinh.cau == null) nvChinh.cau = new List<int>();
        if (nvChinh.nghe == null) nvChinh.nghe = new List<string>();
        if (nvChinh.buom == null) nvChinh.buom = new List<int>();
        if (nvChinh.daBat == null) nvChinh.daBat = new List<int>();
        if (nvChinh.thuGio == null) nvChinh.thuGio = new List<int>();
        if (nvChinh.thuSap == null) nvChinh.thuSap = new List<int>();
        if (nvChinh.manh == null) nvChinh.manh = new List<int>();
        if (nvChinh.daGiao == null) nvChinh.daGiao = new List<int>();
        if (nvChinh.thuHong == null) nvChinh.thuHong = new List<int>();
        if (nvChinh.nhacKhoang == null) nvChinh.nhacKhoang = new List<int>();
        if (nvChinh.nhacNguoi == null) nvChinh.nhacNguoi = new List<int>();
        if (nvChinh.khanTu == null) nvChinh.khanTu = "";
        if (nvChinh.khanTraoCho == null) nvChinh.khanTraoCho = "";
        if (nvChinh.doLs == null) nvChinh.doLs = new List<int>();
        if (nvChinh.gmCau == null) nvChinh.gmCau = new List<int>();
        if (nvChinh.dcNpc == null) nvChinh.dcNpc = new List<int>();
        if (nvChinh.thiSeed == null) nvChinh.thiSeed = new List<int>();
        if (nvChinh.thiKq == null) nvChinh.thiKq = new List<int>();
        if (nvChinh.thiBatDau == null) nvChinh.thiBatDau = new List<long>();
        if (nvChinh.hgTinh == null) nvChinh.hgTinh = new List<int>();
        if (nvChinh.hgGian == null) nvChinh.hgGian = new List<int>();
        if (nvChinh.hgLog == null) nvChinh.hgLog = new List<int>();
        if (nvChinh.kyTen == null) nvChinh.kyTen = new List<string>();
        if (nvChinh.kyTk == null) nvChinh.kyTk = new List<string>();
        if (nvChinh.kyXu == null) nvChinh.kyXu = new List<int>();
        if (nvChinh.tdGoc == null) nvChinh.tdGoc = new List<int>();
        if (nvChinh.tdNguoi == null) nvChinh.tdNguoi = new List<int>();
        if (nvChinh.tdTat == null) nvChinh.tdTat = new List<int>();
        if (nvChinh.tdBan == null) nvChinh.tdBan = new List<int>();
        if (nvChinh.tdChuyen == null) nvChinh.tdChuyen = new List<int>();
        if (nvChinh.gcHoi == null) nvChinh.gcHoi = new List<int>();
        if (nvChinh.gcTra == null) nvChinh.gcTra = new List<int>();
        if (nvChinh.cbTrai == null) nvChinh.cbTrai = new List<int>();
        if (nvChinh.cbPhai == null) nvChinh.cbPhai = new List<int>();
        if (nvChinh.cbKq == null) nvChinh.cbKq = new List<int>();
        if (nvChinh.okMa == null) nvChinh.okMa = new List<int>();
        if (nvChinh.okThu == null) nvChinh.okThu = new List<int>();
        if (nvChinh.okKq == null) nvChinh.okKq = new List<int>();
        if (nvChinh.rnCap == null) nvChinh.rnCap = new List<int>();
        if (nvChinh.cgMap == null) nvChinh.cgMap = new List<string>();
        if (nvChinh.cgCo == null) nvChinh.cgCo = new List<int>();
        if (nvChinh.cgX == null) nvChinh.cgX = new List<float>();
        if (nvChinh.cgY == null) nvChinh.cgY = new List<float>();
        if (nvChinh.cgNhat == null) nvChinh.cgNhat = new List<int>();
        if (nvChinh.qsHai == null) nvChinh.qsHai = new List<int>();
        if (nvChinh.xhManh == null) nvChinh.xhManh = new List<int>();
        if (nvChinh.vnDiem == null) nvChinh.vnDiem = new List<int>();
        if (nvChinh.vnCanh == null) nvChinh.vnCanh = new List<int>();
        if (nvChinh.tmTang == null) nvChinh.tmTang = new List<string>();
        if (nvChinh.dtCau == null) nvChinh.dtCau = new List<int>();
        if (nvChinh.dtDung == null) nvChinh.dtDung = new List<int>();
        if (nvChinh.dtKhoa == null) nvChinh.dtKhoa = new List<long>();
        if (nvChinh.dlTui == null) nvChinh.dlTui = new List<int>();
        if (nvChinh.dlTra == null) nvChinh.dlTra = new List<int>();
        if (nvChinh.kcNghe == null) nvChinh.kcNghe = new List<int>();
        if (nvChinh.ybVat == null) nvChinh.ybVat = new List<int>();
        if (nvChinh.ybHieu == null) nvChinh.ybHieu = new List<int>();
        if (nvChinh.ybXong == null) nvChinh.ybXong = new List<int>();
        if (nvChinh.khCau == null) nvChinh.khCau = new List<int>();
        if (nvChinh.khPu == null) nvChinh.khPu = new List<int>();
        if (nvChinh.khBuoc == null) nvChinh.khBuoc = new List<int>();
        if (nvChinh.tgDa == null) nvChinh.tgDa = new List<int>();
        if (nvChinh.tgLoai == null) nvChinh.tgLoai = new List<string>();
        // Each block of this kind moves a quest left at buoc 3 to the next quest at buoc 0. Every
        // advance sets buoc to 0 and every advance needs buoc == 3, so one load can only move one
        // quest forward. For example, nv 1 at buoc 3 ends this pass as nv 2 at buoc 0.
        if (nvChinh.nv == 29 && nvChinh.buoc == 3) {
            nvChinh.nv = 30;
            nvChinh.buoc = 0;
            nvChinh.nghe.Clear();
        }
        if (nvChinh.nv == 30 && nvChinh.buoc == 3) {
            nvChinh.nv = 31; nvChinh.buoc = 0; nvChinh.nghe.Clear();
        }
        // Quest 30 at buoc 1 gets new data from NvBocPhieu when dtCau fails NhiemVu30DuLieu.HopLe
        // or dtKhoa does not pair one to one with it. For example, 4 dtCau entries with 3 dtKhoa
        // entries are regenerated.
        if (nvChinh.nv == 30 && nvChinh.buoc == 1 &&
            (!NhiemVu30DuLieu.HopLe(nvChinh.dtCau, nvChinh.dtCau.Count) || nvChinh.dtKhoa.Count != nvChinh.dtCau.Count))
            NvBocPhieu();
        if (nvChinh.nv == 31 && nvChinh.buoc == 1 &&
            !NhiemVu31DuLieu.HopLe(nvChinh.dlTui, nvChinh.dlTui.Count))
            NvBocTuiDo();
        if (nvChinh.nv == 31 && nvChinh.buoc == 3) {
            nvChinh.nv = 32; nvChinh.buoc = 0; nvChinh.nghe.Clear();
        }
        if (nvChinh.nv == 32 && nvChinh.buoc == 3) {
            nvChinh.nv = 33; nvChinh.buoc = 0; nvChinh.khQuen = false;
        }
        // At buoc 1 or 2 with invalid ybVat/ybHieu, the step is reset from the result of
        // NvBocYemBua: true gives buoc 1, false gives buoc 0.
        if (nvChinh.nv == 32 && (nvChinh.buoc == 1 || nvChinh.buoc == 2) &&
            !NhiemVu32DuLieu.HopLe(nvChinh.ybVat, nvChinh.ybHieu))
            nvChinh.buoc = NvBocYemBua() ? 1 : 0;
        if (nvChinh.nv == 33 && (nvChinh.buoc == 1 || nvChinh.buoc == 2) &&
            !NhiemVu33DuLieu.HopLe(nvChinh.khCau, nvChinh.khPu, nvChinh.khBuoc)) {
            // buoc is forced to 1 after NvBocKhach, so a player who was at buoc 2 goes back to
            // buoc 1 with the new data.
            NvBocKhach(); nvChinh.buoc = 1;
        }
        if (nvChinh.nv == 33 && nvChinh.buoc == 3) {
            nvChinh.nv = 34; nvChinh.buoc = 0;
        }
        // From quest 34 to 39, a zero seed at buoc 1 calls that quest's generator before play
        // resumes.
        if (nvChinh.nv == 34 && nvChinh.buoc == 1 && nvChinh.qcSeed == 0)
            NvLuotQuaCauMoi();
        if (nvChinh.nv == 34 && nvChinh.buoc == 3) {
            nvChinh.nv = 35; nvChinh.buoc = 0;
        }
        if (nvChinh.nv == 35 && nvChinh.buoc == 1 && nvChinh.ghSeed == 0)
            NvBocGiaoHang();
        if (nvChinh.nv == 35 && nvChinh.buoc == 3) {
            nvChinh.nv = 36; nvChinh.buoc = 0;
        }
        if (nvChinh.nv == 36 && nvChinh.buoc == 1 && nvChinh.brSeed == 0)
            NvBocBanhRang();
        if (nvChinh.nv == 36 && nvChinh.buoc == 3) {
            nvChinh.nv = 37; nvChinh.buoc = 0;
        }
        if (nvChinh.nv == 37 && nvChinh.buoc == 3) {
            nvChinh.nv = 38; nvChinh.buoc = 0;
        }
        if (nvChinh.nv == 37 && nvChinh.buoc == 1 && nvChinh.lkSeed == 0) NvBocKho();
        if (nvChinh.nv == 38 && nvChinh.buoc == 1 && nvChinh.kcSeed == 0) NvBocKeoCo();
        if (nvChinh.nv == 38 && nvChinh.buoc == 3) {
            nvChinh.nv = 39; nvChinh.buoc = 0;
        }
        if (nvChinh.nv == 39 && nvChinh.buoc == 1 && nvChinh.chSeed == 0) NvBocDamChay();
        if (nvChinh.nv == 39 && nvChinh.buoc == 3) {
            nvChinh.nv = 40; nvChinh.buoc = 0; nvChinh.nghe.Clear();
            // NvThiDeMoi runs only at the moment quest 40 starts here, after nghe is cleared.
            NvThiDeMoi();
        }
        // NvThiDuMang runs for quest 40 at any buoc, including a quest 40 that was just started by
        // the block above.
        if (nvChinh.nv == 40) NvThiDuMang();
        if (nvChinh.nv == 40 && nvChinh.buoc == 3) {
            nvChinh.nv = 41; nvChinh.buoc = 0; NvThuGomMoi();
        }
        // For quests that NhiemVuThuGom.La accepts, NvThuGomDuMang runs on every load. Progress is
        // saved right away only when NvThuGomKiemDu reports true.
        if (NhiemVuThuGom.La(nvChinh.nv)) { NvThuGomDuMang(); if (NvThuGomKiemDu()) NvGhi(); }

        // Quests 1 to 29 are checked below in falling number order. Since each advance resets buoc
        // to 0, this order cannot chain advances.
        if (nvChinh.nv == 28 && nvChinh.buoc == 3) { nvChinh.nv = 29; nvChinh.buoc = 0; nvChinh.nghe.Clear(); }
        if (nvChinh.nv == 27 && nvChinh.buoc == 3) { nvChinh.nv = 28; nvChinh.buoc = 0; }

        if (nvChinh.nv == 28 && nvChinh.buoc == 1 && !NhiemVu28DuLieu.HopLe(nvChinh.vnDiem, nvChinh.vnCanh))
            NvBocBua();
        if (nvChinh.nv == 26 && nvChinh.buoc == 3) { nvChinh.nv = 27; nvChinh.buoc = 0; }
        if (nvChinh.nv == 27 && nvChinh.buoc == 1 && !NhiemVu27DuLieu.HopLe(nvChinh.xhRong, nvChinh.xhCao, nvChinh.xhManh))
            NvBocRuong();
        if (nvChinh.nv == 25 && nvChinh.buoc == 3) { nvChinh.nv = 26; nvChinh.buoc = 0; }
        if (nvChinh.nv == 26 && nvChinh.buoc == 1 && !NhiemVu26DuLieu.HopLe(nvChinh.qsDo, nvChinh.qsHai, nvChinh.qsCho))
            NvBocQuaSong();
        if (nvChinh.nv == 24 && nvChinh.buoc == 3) { nvChinh.nv = 25; nvChinh.buoc = 0; }
        if (nvChinh.nv == 25 && nvChinh.buoc == 1 && !NhiemVu25DuLieu.HopLe(nvChinh))
            NvBocChuong();
        if (nvChinh.nv == 21 && nvChinh.buoc == 3) { nvChinh.nv = 22; nvChinh.buoc = 0; }
        if (nvChinh.nv == 22 && nvChinh.buoc == 3) { nvChinh.nv = 23; nvChinh.buoc = 0; }
        if (nvChinh.nv == 23 && nvChinh.buoc == 3) { nvChinh.nv = 24; nvChinh.buoc = 0; }

        // Quest 22 needs a valid okMa and exactly two okThu entries per okKq entry. For example, 3
        // okKq need 6 okThu; otherwise NvThayKhoa runs.
        if (nvChinh.nv == 22 && nvChinh.buoc == 1 &&
            (!NhiemVu22DuLieu.HopLe(nvChinh.okMa) || nvChinh.okThu.Count != nvChinh.okKq.Count * 2))
            NvThayKhoa();
        if (nvChinh.nv == 23 && nvChinh.buoc == 1 && !NhiemVu23DuLieu.HopLe(nvChinh.rnCap, nvChinh.rnCan))
            NvBocNuoc();
        if (nvChinh.nv == 24 && nvChinh.buoc == 1 && !NhiemVu24DuLieu.HopLe(nvChinh.dtBan))
            NvBayDuoc();
        if (nvChinh.nv == 20 && nvChinh.buoc == 3) { nvChinh.nv = 21; nvChinh.buoc = 0; }
        if (nvChinh.nv == 21 && nvChinh.buoc == 1) {
            // cbBao must lie in 0..11 and cbNang must be 0 or 1. cbTrai and cbPhai must each have
            // the same length as cbKq; anything else calls NvBocBao.
            if (nvChinh.cbBao < 0 || nvChinh.cbBao >= 12 ||
                nvChinh.cbNang < 0 || nvChinh.cbNang > 1 ||
                nvChinh.cbTrai.Count != nvChinh.cbKq.Count ||
                nvChinh.cbPhai.Count != nvChinh.cbKq.Count)
                NvBocBao();
        }
        if (nvChinh.nv == 18 && nvChinh.buoc == 3) { nvChinh.nv = 19; nvChinh.buoc = 0; }
        if (nvChinh.nv == 19 && nvChinh.buoc == 3) { nvChinh.nv = 20; nvChinh.buoc = 0; }
        if (nvChinh.nv == 19 && nvChinh.buoc == 1) {
            // Quest 19 expects exactly 4 tdGoc, 4 tdNguoi and 16 tdBan entries.
            if (nvChinh.tdGoc.Count != 4 || nvChinh.tdNguoi.Count != 4 ||
                nvChinh.tdBan.Count != 16)
                NvBocTinDon();
        }
        if (nvChinh.nv == 20 && nvChinh.buoc == 1) {
            // gcMon is an index into NhiemVu20DuLieu.MON, so values outside 0..MON.Length-1 are
            // regenerated.
            if (nvChinh.gcMon < 0 || nvChinh.gcMon >= NhiemVu20DuLieu.MON.Length) NvBocMonGac();
        }
        if (nvChinh.nv == 16 && nvChinh.buoc == 3) { nvChinh.nv = 17; nvChinh.buoc = 0; }
        if (nvChinh.nv == 17 && nvChinh.buoc == 3) { nvChinh.nv = 18; nvChinh.buoc = 0; }
        if (nvChinh.nv == 17 && nvChinh.buoc == 1) {
            if (nvChinh.hgTinh.Count != 2 || nvChinh.hgGian.Count != 2)
                NvBocHoaGiai();
        }
        if (nvChinh.nv == 15 && nvChinh.buoc == 3) { nvChinh.nv = 16; nvChinh.buoc = 0; }
        if (nvChinh.nv == 14 && nvChinh.buoc == 3) { nvChinh.nv = 15; nvChinh.buoc = 0; }
        if (nvChinh.nv == 15 && nvChinh.buoc == 1 && !NhiemVu15DuLieu.HopLe(nvChinh.dcNpc, nvChinh.dcCam))
            NvBocDoiDo();
        if (nvChinh.nv == 13 && nvChinh.buoc == 3) { nvChinh.nv = 14; nvChinh.buoc = 0; }
        if (nvChinh.nv == 11 && nvChinh.buoc == 3) { nvChinh.nv = 12; nvChinh.buoc = 0; }
        if (nvChinh.nv == 13 && nvChinh.buoc == 1) {
            // gmCau needs one entry per NhiemVu13DuLieu.NGHI_PHAM element, and gmGia must be a
            // valid index into that array. Failing either calls NvBocGiaMao with -1.
            if (nvChinh.gmCau.Count != NhiemVu13DuLieu.NGHI_PHAM.Length ||
                nvChinh.gmGia < 0 || nvChinh.gmGia >= NhiemVu13DuLieu.NGHI_PHAM.Length)
                NvBocGiaMao(-1);
        }
        if (nvChinh.nv == 1 && nvChinh.buoc == 3) { nvChinh.nv = 2; nvChinh.buoc = 0; }
        if (nvChinh.nv == 2 && nvChinh.buoc == 3) { nvChinh.nv = 3; nvChinh.buoc = 0; nvChinh.nghe.Clear(); }
        if (nvChinh.nv == 3 && nvChinh.buoc == 3) { nvChinh.nv = 4; nvChinh.buoc = 0; }
        if (nvChinh.nv == 4 && nvChinh.buoc == 3) { nvChinh.nv = 5; nvChinh.buoc = 0; }
        if (nvChinh.nv == 5 && nvChinh.buoc == 3) { nvChinh.nv = 6; nvChinh.buoc = 0; }
        if (nvChinh.nv == 6 && nvChinh.buoc == 3) { nvChinh.nv = 7; nvChinh.buoc = 0; }

        // Quest 7 at buoc 1 or 2 needs exactly 5 thuGio and 5 thuSap entries.
        if (nvChinh.nv == 7 && (nvChinh.buoc == 1 || nvChinh.buoc == 2))
            if (nvChinh.thuGio.Count != 5 || nvChinh.thuSap.Count != 5)
                nvChinh.buoc = 0; // Lỗi mới đi từ đầu, chứ khỏi tính từ thư cũ.

        if (nvChinh.nv == 7 && nvChinh.buoc == 3) { nvChinh.nv = 8; nvChinh.buoc = 0; nvChinh.nghe.Clear(); }

        if (nvChinh.nv == 10 && nvChinh.buoc == 3) { nvChinh.nv = 11; nvChinh.buoc = 0; }
        // kbbLuat, its chuoi and a chuoi of length 4 are all required; a missing or short rule set
        // calls NvBocKbb.
        if (nvChinh.nv == 11 && nvChinh.buoc == 1 && (nvChinh.kbbLuat == null || nvChinh.kbbLuat.chuoi == null || nvChinh.kbbLuat.chuoi.Length != 4))
            NvBocKbb();

        if (nvChinh.nv == 9 && nvChinh.buoc == 3) { nvChinh.nv = 10; nvChinh.buoc = 0; }
        if (nvChinh.nv == 8 && nvChinh.buoc == 3) { nvChinh.nv = 9; nvChinh.buoc = 0; }
        // Quest 8 at buoc 1 with other than 6 nhacKhoang or 3 nhacNguoi entries goes back to buoc
        // 0 instead of being regenerated.
        if (nvChinh.nv == 8 && nvChinh.buoc == 1 &&
            (nvChinh.nhacKhoang.Count != 6 ||
             nvChinh.nhacNguoi.Count != 3))
            nvChinh.buoc = 0;

        // New buom values invalidate the old daBat records, so daBat is cleared together with the
        // re-roll.
        if (nvChinh.nv == 6 && nvChinh.buoc == 1 && nvChinh.buom.Count != 3) {
            nvChinh.buom = NhiemVu6DuLieu.BocLoai();
            nvChinh.daBat.Clear();
        }

        // Quest 5 is never resumed at buoc 2. It drops to buoc 0 with monCam reset, and the change
        // is saved at once.
        if (nvChinh.nv == 5 && nvChinh.buoc == 2) { nvChinh.buoc = 0; nvChinh.monCam = 0; NvGhi(); }

        // Set only after all repairs, so a state sent later always reflects the repaired progress.
        nvChinhDaNap = true;
        // The networked nvDaNhanKhan value is copied from the loaded progress on every load.
        nvDaNhanKhan.Value = nvChinh.daNhanKhan;
    }

    /// <summary>
    /// Writes the full progress object as JSON. When DatabaseManager.Instance is null the call does
    /// nothing.
    /// </summary>
    void NvGhi() => DatabaseManager.Instance?.NhiemVuChinhGhi(accountUsername, JsonUtility.ToJson(nvChinh));
    /// <summary>
    /// True only when the hd data has been loaded and hdBuoc is a final step according to
    /// HuongDanConfig.LaKetThuc.
    /// </summary>
    bool NvDuocNhan() => hdDaNap && HuongDanConfig.LaKetThuc(hdBuoc);

    /// <summary>
    /// Finds the NPC with code ma in the player's own scene and tests the distance against
    /// banKinhServer. The Vector2 cast drops z and the comparison uses squares. For example, r = 3
    /// and an offset of (2, 2, 5) give 8 ≤ 9, which counts as in range; a missing NPC gives false.
    /// </summary>
    bool NvDungCanh(string ma) {
        Transform npc = NhiemVuChinhDuLieu.TimNPCTrongScene(ma, gameObject.scene);
        if (npc == null) return false;
        float r = NhiemVuChinhConfig.Lay().banKinhServer;
        return ((Vector2)(npc.position - transform.position)).sqrMagnitude <= r * r;
    }

    /// <summary>
    /// Nothing is sent before the load has finished or when the owner connection is missing or
    /// invalid.
    /// </summary>
    void NvGuiTrangThai() {
        if (!nvChinhDaNap || Owner == null || !Owner.IsValid) return;
        NvChinhTienDo goc = NvBanGuiXuong();
        // kyTk is never sent to the client. If NvBanGuiXuong returned nvChinh itself, a JSON
        // round-trip copy is made first, so emptying kyTk does not erase the server's own list.
        if (goc.kyTk != null && goc.kyTk.Count > 0) {
            if (goc == nvChinh) goc = JsonUtility.FromJson<NvChinhTienDo>(JsonUtility.ToJson(nvChinh));
            goc.kyTk = new List<string>();
        }
        // duocNhan and laAdmin are computed at send time, and laAdmin is true for any IsAdmin
        // above 0.
        var gt = new NvChinhGoiTin { td = goc, duocNhan = NvDuocNhan(), laAdmin = IsAdmin > 0 };
        TargetNvTrangThai(Owner, JsonUtility.ToJson(gt));
    }
}
