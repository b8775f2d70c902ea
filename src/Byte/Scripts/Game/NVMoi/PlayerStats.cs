/*
 * Server-side steps of main quests 15, 16 and 17, plus client receivers that hand server results
 * to NhiemVuChinhUI. Each ServerRpc checks that nvChinh is loaded and sits at the expected nv and
 * buoc, and usually resends state through NvGuiTrangThai when it does not. It then checks
 * NvDungCanh before changing nvChinh, saving with NvGhi and pushing state. Quest 15 swaps items
 * with NPCs until item 1 is held, quest 16 runs a pair-matching board kept only in server fields,
 * and quest 17 relays messages that move two hgGian values. Every method catches and logs its own
 * exceptions instead of throwing.
 */
using FishNet.Connection;
using FishNet.Object;
using System;
using UnityEngine;

public partial class PlayerStats : NetworkBehaviour
{
    // ==================== NHIỆM VỤ CHÍNH: RÈN (client nhận) ====================

    [TargetRpc]
    void TargetNvBatDauRen(NetworkConnection conn, int[] duLieu)
    {
        // Runs on the owning client; the array goes to the UI unchecked, and a failure there is
        // only logged.
        try
        {
            NhiemVuChinhUI.NhanBatDauRen(duLieu);
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận bắt đầu rèn: {e}");
        }
    }

    [TargetRpc]
    void TargetNvRenKetQua(NetworkConnection conn, int cd, int ketQua)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaRen(cd, ketQua);
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả gõ búa: {e}");
        }
    }

    // ==================== NV15: TỪ KẸP TÓC TỚI CON BÒ ====================

    [ServerRpc]
    public void CmdNvDoiDo(string ma)
    {
        try
        {
            // A wrong quest or step resends the server's state so the client UI can resync instead
            // of staying stale.
            if (!nvChinhDaNap || nvChinh.nv != 15 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }

            // A negative index means an unknown NPC code; a code missing from nvChinh.nghe is also
            // dropped, here without resending state.
            int nguoi = NvNguoiDoi(ma);
            if (nguoi < 0 || !nvChinh.nghe.Contains(ma))
                return;

            if (!NvDungCanh(ma))
            {
                TargetNotifyClient(Owner, "Hãy lại gần " + NhiemVu15DuLieu.NGUOI[nguoi].ten + " hơn!");
                return;
            }

            // One-second throttle; the deadline is set only after the proximity check passes, so a
            // rejected "too far" call does not use it.
            if (Time.time < nvDoiHen)
                return;
            nvDoiHen = Time.time + 1f;

            // dcNpc holds two ints per trader: slot 2n is what trader n holds and 2n+1 what it
            // wants, so trader 3 uses slots 6 and 7.
            int monDangGiu = nvChinh.dcNpc[nguoi * 2];
            int monMuon = nvChinh.dcNpc[nguoi * 2 + 1];
            if (monMuon != nvChinh.dcCam)
            {
                TargetNotifyClient(Owner, NhiemVu15DuLieu.NGUOI[nguoi].ten + " không thèm món bạn đang cầm.");
                NvGuiTrangThai();
                return;
            }

            // đổi: NPC giữ món người chơi đưa, người chơi cầm món NPC vừa giữ
            nvChinh.dcNpc[nguoi * 2] = monMuon;
            // After the swap the trader wants back the item it gave away. Example: it holds 5 and
            // wants 3, and the player holds 3; afterwards it holds 3 and wants 5, and the player
            // holds 5, so trading with it again undoes the swap.
            nvChinh.dcNpc[nguoi * 2 + 1] = monDangGiu;
            nvChinh.dcCam = monDangGiu;
            // dcLanDoi counts every swap, reversals included, and is logged on completion;
            // receiving item 1 moves the quest to step 2.
            nvChinh.dcLanDoi++;
            if (monDangGiu == 1)
                nvChinh.buoc = 2;

            NvGhi();
            NvGuiTrangThai();
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Đổi đồ: {e}");
        }
    }

    [ServerRpc]
    public void CmdNvNopBo()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 15 || nvChinh.buoc != 2)
            {
                NvGuiTrangThai();
                return;
            }

            // Hand-in needs step 2 and closeness to the "NPC_Wanderer" object.
            if (!NvDungCanh("NPC_Wanderer"))
            {
                TargetNotifyClient(Owner, "Hãy lại gần Ông Lão Lang Thang hơn!");
                return;
            }

            NhiemVuChinhConfig.Lay();
            NvPhatQua(15, "Từ Kẹp Tóc Tới Con Bò");
            // Moves to quest 16 at step 0 and clears nghe so quest 15's list does not carry over.
            nvChinh.nv = 16;
            nvChinh.buoc = 0;
            nvChinh.nghe.Clear();
            NvGhi();
            NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 15 sau {nvChinh.dcLanDoi} lần đổi.");
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nộp bò: {e}");
        }
    }

    // ==================== NV16: LẬT HỘP ====================

    [ServerRpc]
    public void CmdNvBatDauLat()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 16 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }

            if (!NvDungCanh("NPCPetUpgradeInteraction"))
            {
                TargetNotifyClient(Owner, "Hãy lại gần Chuyên Gia Thú Cưng hơn!");
                return;
            }

            // nvLatHen is shared with CmdNvLat, so the first flip after a new board waits this
            // full second.
            if (Time.time < nvLatHen)
                return;
            nvLatHen = Time.time + 1f;

            NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
            // System.Random is seeded from Unity's generator; the int overload of Range excludes
            // int.MaxValue.
            var rng = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            string[] ban = NhiemVu16DuLieu.BayBan(rng, cfg.soCapNv16);
            // A null board means too few pets with icons; nothing in the board fields is changed
            // before returning.
            if (ban == null)
            {
                Debug.LogError($"[Nhiệm vụ chính] NV16: Resources/Pets không đủ {cfg.soCapNv16} pet có icon.");
                TargetNotifyClient(Owner, "Lũ thú trốn kỹ quá, chưa tìm được... quay lại sau nhé!");
                return;
            }

            // New board: no box matched, no pending first pick, and at least one turn even if the
            // config gives zero or less. The client learns only the box count and turns; each pet
            // is revealed one flip at a time.
            nvLatBan = ban;
            nvLatMo = new bool[ban.Length];
            nvLatDau = -1;
            nvLatLuot = Mathf.Max(1, cfg.soLuotNv16);
            TargetNvBatDauLat(Owner, ban.Length, nvLatLuot);
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Bày bàn lật hộp: {e}");
        }
    }

    [ServerRpc]
    public void CmdNvLat(int o)
    {
        try
        {
            // These rejections are silent. The index guard refuses out-of-range boxes, already
            // matched boxes and the box that is the pending first pick.
            if (!nvChinhDaNap || nvChinh.nv != 16 || nvChinh.buoc != 1 || nvLatBan == null)
                return;
            if (o < 0 || o >= nvLatBan.Length || nvLatMo[o] || o == nvLatDau)
                return;
            if (Time.time < nvLatHen)
                return;
            // Flips are throttled to one per 0.12 seconds.
            nvLatHen = Time.time + 0.12f;

            // ô thứ nhất của lượt: chỉ cho xem
            if (nvLatDau < 0)
            {
                // The first pick of a turn only reveals its pet, with result 0, and costs no turn.
                nvLatDau = o;
                TargetNvLatKetQua(Owner, o, nvLatBan[o], 0, nvLatLuot, NvSoDoiLat());
                return;
            }

            // The second pick uses a turn and clears the pending pick; unmatched boxes stay closed
            // and can be picked again.
            int oDau = nvLatDau;
            nvLatDau = -1;
            nvLatLuot--;

            bool trung = nvLatBan[oDau] == nvLatBan[o];
            if (trung)
            {
                nvLatMo[oDau] = true;
                nvLatMo[o] = true;
            }

            int soDoi = NvSoDoiLat();
            // The board is done when matched pairs cover every box; for example, 12 boxes finish
            // at 6 pairs.
            bool hetBan = soDoi * 2 >= nvLatBan.Length;

            // 1 = trúng, 2 = trượt, 3 = hết lượt, 4 = xong bàn
            int ketQua;
            // A match is checked first, so a final pair found on the last turn gives 4, not 3.
            if (trung)
                ketQua = hetBan ? 4 : 1;
            else
                ketQua = nvLatLuot <= 0 ? 3 : 2;

            TargetNvLatKetQua(Owner, o, nvLatBan[o], ketQua, nvLatLuot, soDoi);
            // On result 3 the board is discarded and later flips return early until CmdNvBatDauLat
            // builds a new one.
            if (ketQua == 3)
                nvLatBan = null;
            if (ketQua == 4)
                NvXongNv16();
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Mở hộp: {e}");
        }
    }

    [TargetRpc]
    void TargetNvBatDauLat(NetworkConnection conn, int soHop, int soLuot)
    {
        try
        {
            NhiemVuChinhUI.NhanBatDauLat(soHop, soLuot);
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận bàn lật hộp: {e}");
        }
    }

    [TargetRpc]
    void TargetNvLatKetQua(NetworkConnection conn, int o, string thu, int ketQua, int conLuot, int soDoi)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaLat(o, thu, ketQua, conLuot, soDoi);
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả mở hộp: {e}");
        }
    }

    // ==================== NV17: LỜI NHẮN GIẢNG HOÀ ====================

    [ServerRpc]
    public void CmdNvHgNhan(string ma)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 17 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }

            // A negative side means an unknown NPC code; a message already being carried (hgCam
            // not -1) also blocks picking up another.
            int ben = NhiemVu17DuLieu.ChiSoBen(ma);
            if (ben < 0 || nvChinh.hgCam != -1)
            {
                NvGuiTrangThai();
                return;
            }

            if (!NvDungCanh(ma))
            {
                TargetNotifyClient(Owner, "Hãy lại gần " + NhiemVu17DuLieu.TEN_BEN[ben] + " hơn!");
                return;
            }

            // hgCam records which side's message is carried; hgCau is 0 or 1 because the int Range
            // excludes its upper bound.
            nvChinh.hgCam = ben;
            nvChinh.hgCau = UnityEngine.Random.Range(0, 2);
            NvGhi();
            NvGuiTrangThai();
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nghe lời nhắn: {e}");
        }
    }

    [ServerRpc]
    public void CmdNvHgDua(int cach)
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 17 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }

            // These bounds protect the indexing below: hgCam picks a side, cach a column of
            // HIEU_UNG, and both lists need exactly two entries.
            if (nvChinh.hgCam < 0 || nvChinh.hgCam > 1 || cach < 0 || cach > 2
                || nvChinh.hgTinh.Count != 2 || nvChinh.hgGian.Count != 2)
            {
                NvGuiTrangThai();
                return;
            }

            // lời đang cầm được đưa sang bên còn lại
            int ben = 1 - nvChinh.hgCam;
            // Delivery goes to the opposite side; a message from side 0 is delivered to side 1.
            if (!NvDungCanh(NhiemVu17DuLieu.BEN[ben]))
            {
                TargetNotifyClient(Owner, "Hãy lại gần " + NhiemVu17DuLieu.TEN_BEN[ben] + " hơn!");
                return;
            }

            if (Time.time < nvHgHen)
                return;
            nvHgHen = Time.time + 1f;

            NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
            // hgTinh is clamped to 0..3 to index a HIEU_UNG row. The change is added and hgGian
            // kept in 0..100, so 90 plus 15 becomes 100.
            int tinh = Mathf.Clamp(nvChinh.hgTinh[ben], 0, 3);
            int doi = NhiemVu17DuLieu.HIEU_UNG[tinh, cach];
            nvChinh.hgGian[ben] = Mathf.Clamp(nvChinh.hgGian[ben] + doi, 0, 100);

            // The log stores one triple per delivery (side, cach, change); trimming whole triples
            // past 24 entries keeps the last 8 deliveries.
            nvChinh.hgLog.Add(ben);
            nvChinh.hgLog.Add(cach);
            nvChinh.hgLog.Add(doi);
            while (nvChinh.hgLog.Count > 24)
                nvChinh.hgLog.RemoveRange(0, 3);

            // 0 = tiếp tục, 1 = cạch mặt (làm lại), 2 = đã hoà
            int ketQua;
            // Reaching 100 is checked before reconciliation. It resets both sides to gianDauNv17,
            // counts the failure, and drops the carried message, so the player must pick up again
            // with CmdNvHgNhan.
            if (nvChinh.hgGian[ben] >= 100)
            {
                ketQua = 1;
                nvChinh.hgGian[0] = nvChinh.hgGian[1] = cfg.gianDauNv17;
                nvChinh.hgCam = -1;
                nvChinh.hgLanVo++;
            }
            else if (nvChinh.hgGian[0] <= cfg.nguongHoaNv17 && nvChinh.hgGian[1] <= cfg.nguongHoaNv17)
            {
                // Both sides at or below nguongHoaNv17 completes the relay and moves to step 2.
                ketQua = 2;
                nvChinh.hgCam = -1;
                nvChinh.buoc = 2;
            }
            else
            {
                // Otherwise the player now carries the receiving side's reply back to the other
                // side, with a fresh random hgCau.
                ketQua = 0;
                nvChinh.hgCam = ben;
                nvChinh.hgCau = UnityEngine.Random.Range(0, 2);
            }

            NvGhi();
            // The client gets hgTinh clamped to 0..3, matching the row used for the change.
            TargetNvHgKetQua(Owner, ben, cach, doi, ketQua, Mathf.Clamp(nvChinh.hgTinh[ben], 0, 3));
            NvGuiTrangThai();
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Đưa lời: {e}");
        }
    }

    [ServerRpc]
    public void CmdNvHgXong()
    {
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 17 || nvChinh.buoc != 2)
            {
                NvGuiTrangThai();
                return;
            }

            if (!NvDungCanh("NPCSpringEventInteraction"))
            {
                TargetNotifyClient(Owner, "Hãy lại gần Cô Hoa Mùa Xuân hơn!");
                return;
            }

            NhiemVuChinhConfig.Lay();
            NvPhatQua(17, "Lời Nhắn Giảng Hoà");
            // Moves to quest 18 at step 0 and empties the kyTen, kyTk and kyXu lists before
            // saving.
            nvChinh.nv = 18;
            nvChinh.buoc = 0;
            nvChinh.kyTen.Clear();
            nvChinh.kyTk.Clear();
            nvChinh.kyXu.Clear();
            NvGhi();
            NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 17 (cạch mặt {nvChinh.hgLanVo} lần).");
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Báo Cô Hoa: {e}");
        }
    }

    [TargetRpc]
    void TargetNvHgKetQua(NetworkConnection conn, int ben, int cach, int doi, int ketQua, int tinh)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaHg(ben, cach, doi, ketQua, tinh);
        }
        catch (Exception e)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả đưa lời: {e}");
        }
    }
}
