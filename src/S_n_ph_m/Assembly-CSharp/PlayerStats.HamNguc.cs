/*
 * Runs the server side of the pet dungeon and forwards results to the owning client.
 * CmdHamNgucBatDau checks the request, snapshots each pet's stats, spends one attempt, and stores
 * the run (floor, random seed, team, start time) in hn* fields before sending them to the client.
 * CmdHamNgucKetThuc must come next: it replays the client's log with HamNgucMoPhong.ChayLai using
 * that stored state and pays rewards from the server's replay result. CmdHamNgucXinBxh serves a
 * leaderboard cached for a set interval. The TargetRpc methods only pass JSON to static handlers
 * on the owner's client.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

// Hầm Ngục Thú Cưng: vào ải, chấm kết quả (mô phỏng lại nhật ký của máy khách), huy chương, bảng xếp hạng.
public partial class PlayerStats : NetworkBehaviour
{
    [TargetRpc]
    private void TargetHamNgucThongTin(NetworkConnection conn, string json) => HamNgucUI.NhanThongTin(json);

    [TargetRpc]
    private void TargetHamNgucBxh(NetworkConnection conn, string json) => HamNgucUI.NhanBxh(json);

    [TargetRpc]
    private void TargetHamNgucBatDau(NetworkConnection conn, string json) => HamNgucTranDau.BatDau(json);

    [TargetRpc]
    private void TargetHamNgucKetQua(NetworkConnection conn, string json) => HamNgucTranDau.NhanKetQua(json);

    [ServerRpc]
    public void CmdHamNgucDungHuyChuong(int loai, int soLuong, string petGuid)
    {
        ServerHamNgucDungHuyChuong(loai, soLuong, petGuid);
    }

    [ServerRpc]
    public void CmdHamNgucXinBxh()
    {
        if (!HnNap() || DatabaseManager.Instance == null) return;
        // The database is read only when the cache is empty or past its expiry, at most once per
        // GIAY_LAM_MOI_BXH seconds.
        if (hnBxh == null || Time.unscaledTime >= hnBxhHan)
        {
            hnBxh = DatabaseManager.Instance.HamNgucDocBxh(HamNgucConfig.SO_DONG_BXH).ToArray();
            hnBxhHan = Time.unscaledTime + HamNgucConfig.GIAY_LAM_MOI_BXH;
        }
        // The player's own best floor and tick come from hnLuu, not the cached list, so they are
        // current even when the list is stale.
        var goi = new HamNgucBxhGoi { ds = hnBxh, tangCuaToi = hnLuu.tangCaoNhat, tickCuaToi = hnLuu.tickTotNhat };
        TargetHamNgucBxh(base.Owner, JsonUtility.ToJson(goi));
    }

    /// <summary>Vào ải: kiểm lượt, tầng, đội hình; chụp chỉ số pet; cấp hạt giống rồi cho máy khách chơi.</summary>
    [ServerRpc]
    public void CmdHamNgucBatDau(int tang, string[] petGuids, int phienBan)
    {
        // An unfinished run blocks a new start only until GIAY_HET_HAN_LUOT has passed. After that
        // it is overwritten.
        if (hnDangChay && Time.unscaledTime - hnBatDauLuc < HamNgucConfig.GIAY_HET_HAN_LUOT)
        { TargetNotifyClient(base.Owner, "Bạn đang leo Hầm Ngục rồi!"); return; }
        if (phienBan != HamNgucConfig.PHIEN_BAN) { TargetNotifyClient(base.Owner, "Phiên bản Hầm Ngục đã cũ, hãy cập nhật game."); return; }
        if (!HnNap()) return;
        if (HnLuotCon() <= 0) { TargetNotifyClient(base.Owner, "Hôm nay bạn đã hết lượt Hầm Ngục!"); return; }
        // The floor must be between 1 and one past the highest cleared floor, capped at SO_TANG.
        // With tangCaoNhat 4, floors 1–5 are allowed. This check and the team-size check fail
        // silently.
        if (tang < 1 || tang > Mathf.Min(HamNgucConfig.SO_TANG, hnLuu.tangCaoNhat + 1)) return;
        if (petGuids == null || petGuids.Length == 0 || petGuids.Length > HamNgucConfig.SoPetToiDa(tang)) return;

        PlayerPetManager ppm = GetComponent<PlayerPetManager>();
        if (ppm == null || ppm.petSystemData == null) return;
        var doi = new HamNgucPetVao[petGuids.Length];
        for (int i = 0; i < petGuids.Length; i++)
        {
            string guid = petGuids[i];
            GameSave.PlayerPetData pet = ppm.petSystemData.pets.Find(p => p != null && p.id == guid);
            PetBaseData goc = pet != null ? Resources.Load<PetBaseData>("Pets/" + pet.petId) : null;
            // IndexOf finds the first match, so a repeated guid gives a different index and
            // rejects the team. Unknown pets and missing assets are refused too.
            if (goc == null || System.Array.IndexOf(petGuids, guid) != i) { TargetNotifyClient(base.Owner, "Đội hình không hợp lệ!"); return; }
            PetConfig.ChiSo cs = PetConfig.TinhChiSo(goc, pet);
            // Whatever the four chances leave below 100 becomes tiLeBo. For example 40+20+15+10
            // gives 15, and a total over 100 gives 0. An unset multiplier defaults to 300 (3×) and
            // an unset charge to 3.
            int tong = goc.attackChance + goc.defendChance + goc.skillChance + goc.healChance;
            doi[i] = new HamNgucPetVao
            {
                guid = pet.id, petId = pet.petId, mau = cs.hp, cong = cs.atk, thu = cs.def,
                tiLeDanh = goc.attackChance, tiLeThu = goc.defendChance, tiLeChieu = goc.skillChance, tiLeHoi = goc.healChance,
                tiLeBo = Mathf.Max(0, 100 - tong),
                heSoChieu100 = goc.skillDamageMultiplier > 0f ? Mathf.RoundToInt(goc.skillDamageMultiplier * 100f) : 300,
                noCan = goc.requiredSkillCharge > 0 ? goc.requiredSkillCharge : 3
            };
        }

        // The attempt is spent and saved before play. It is refunded only when the log can't be
        // replayed or the run took too long.
        hnLuu.luotDaDung++;
        HnGhi();
        hnDangChay = true;
        hnTang = tang;
        // Random.Range's upper bound is exclusive, so the seed is 1..int.MaxValue-1 and survives
        // the cast to int for the JSON packet.
        hnHatGiong = (uint)Random.Range(1, int.MaxValue);
        hnDoi = doi;
        hnBatDauLuc = Time.unscaledTime;
        var goi = new HamNgucBatDauGoi { phienBan = phienBan, tang = tang, hatGiong = (int)hnHatGiong, doi = doi };
        TargetHamNgucBatDau(base.Owner, JsonUtility.ToJson(goi));
    }

    /// <summary>Hết lượt leo: server chạy lại nhật ký của máy khách rồi mới phát thưởng theo kết quả của chính server.</summary>
    [ServerRpc]
    public void CmdHamNgucKetThuc(byte[] nhatKy)
    {
        if (!hnDangChay || !HnNap()) return;
        // Cleared at once, so a second end call for the same run fails the first check.
        hnDangChay = false;
        var kq = new HamNgucKetQuaGoi { tang = hnTang, hopLe = true };
        float giayThat = Time.unscaledTime - hnBatDauLuc;
        // A run past the time limit skips the replay and is handled like an unreadable log.
        HamNgucMoPhong m = giayThat > HamNgucConfig.GIAY_HET_HAN_LUOT ? null : HamNgucMoPhong.ChayLai(hnTang, hnHatGiong, hnDoi, nhatKy);
        if (m == null)
        {
            kq.hopLe = false; kq.hoanLuot = true; kq.loi = "Lượt leo không đọc được hoặc đã quá hạn — đã hoàn lượt.";
            hnLuu.luotDaDung = Mathf.Max(0, hnLuu.luotDaDung - 1);
        }
        else if (giayThat * 100f < (float)m.tick / HamNgucConfig.TICK_MOI_GIAY * HamNgucConfig.PHAN_TRAM_THOI_GIAN_TOI_THIEU)
        {
            // Rejects runs faster than the replay allows. If TICK_MOI_GIAY were 20 and the minimum
            // 50%, 600 ticks (30 s simulated) would need at least 15 real seconds. This branch
            // doesn't refund the attempt.
            kq.hopLe = false; kq.loi = "Lượt leo kết thúc nhanh bất thường — không tính.";
        }
        else
        {
            kq.thang = m.thang;
            kq.dotToi = m.dotToi;
            kq.giay = m.tick / HamNgucConfig.TICK_MOI_GIAY;
            kq.soLanBiCham = m.soLanBiCham;
            kq.sucKhoeMat = Mathf.Min(HamNgucConfig.SUC_KHOE_MAT_TOI_DA, m.soLanBiCham * HamNgucConfig.SUC_KHOE_MAT_MOI_LAN_CHAM);
            // The penalty is capped at SUC_KHOE_MAT_TOI_DA, and the damage never takes health
            // below 1. At 5 health, a 10-point penalty deals 4.
            if (kq.sucKhoeMat > 0) TakeDamage(Mathf.Min(kq.sucKhoeMat, Mathf.Max(0f, CurrentHealth - 1f)));
            // Because the start check caps floors at tangCaoNhat + 1, this branch is a win on the
            // next new floor, which pays first-clear rewards.
            if (m.thang && hnTang > hnLuu.tangCaoNhat)
            {
                kq.lanDau = true;
                kq.hcMoiLoai = HamNgucConfig.HuyChuongLanDau(hnTang);
                kq.xu = HamNgucConfig.XuLanDau(hnTang);
                kq.manh = HamNgucConfig.LaTangTrum(hnTang) ? HamNgucConfig.MANH_TANG_TRUM : 0;
                kq.hopThuCung = HamNgucConfig.TangTangHopThuCung(hnTang) ? 1 : 0;
                HnTraMon(HamNgucConfig.ITEM_HC_CONG, kq.hcMoiLoai);
                HnTraMon(HamNgucConfig.ITEM_HC_THU, kq.hcMoiLoai);
                HnTraMon(HamNgucConfig.ITEM_HC_MAU, kq.hcMoiLoai);
                HnTraMon("Mảnh Thú Cưng", kq.manh);
                HnTraMon(HamNgucConfig.ITEM_HOP_THU_CUNG, kq.hopThuCung);
                hnLuu.tangCaoNhat = hnTang;
                hnLuu.tickTotNhat = m.tick;
                // Stores the petId of the first team slot, or an empty string for an empty team.
                hnLuu.petDanDau = hnDoi.Length > 0 ? hnDoi[0].petId : "";
            }
            else if (m.thang)
            {
                kq.xu = HamNgucConfig.XuQuaLai(hnTang);
                kq.quaNuoi = HamNgucConfig.QuaNuoiPetQuaLai(hnTang);
                HnTraMon(HamNgucConfig.ITEM_QUA_NUOI_PET, kq.quaNuoi);
                // Repeat wins on the highest floor can only lower its best tick.
                if (hnTang == hnLuu.tangCaoNhat && m.tick < hnLuu.tickTotNhat) hnLuu.tickTotNhat = m.tick;
            }
            else kq.xu = HamNgucConfig.XuQuaLai(hnTang) * HamNgucConfig.PHAN_TRAM_AN_UI / 100;
            AddCoins(kq.xu);
        }
        // Saved in every branch, so a refund or new records persist even for an invalid run.
        HnGhi();
        SaveToDatabase();
        TargetHamNgucKetQua(base.Owner, JsonUtility.ToJson(kq));
        HnGuiThongTin();
    }
}
