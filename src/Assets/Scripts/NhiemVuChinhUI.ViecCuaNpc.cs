/*
 * Maps an NPC identifier string to a Viec value for the progress object TD, so a caller can ask
 * what a given NPC should show right now. ViecCua reads TD once, dispatches on td.nv, then on
 * td.buoc, and compares ma against fixed identifiers or per-number data classes such as
 * NhiemVu7DuLieu together with lists kept in td such as td.nghe. In many numbers one named NPC
 * returns NhanNhiemVu at td.buoc 0, and the NPC named in the previous number returns GapTruongLang
 * while its vuaXongNv flag is set. Branches that do not return fall through to a shared
 * NhiemVuThuGom check and then to Viec.Khong. NguoiDoiCo reads paired entries from td.dcNpc for
 * the td.nv 15 branch.
 */
using UnityEngine;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Returns Viec.Khong when TD is null; otherwise picks a value by td.nv first and td.buoc
    /// second, comparing ma with C# string equality, so identifiers must match exactly, including
    /// case.
    /// </summary>
    static Viec ViecCua(string ma)
    {
        // Read TD once into a local so every check below works on the same object reference.
        NvChinhTienDo td = TD;
        if (td == null)
        {
            return Viec.Khong;
        }

        // Computed once because the td.nv 1 to 5 branches and the td.nv 40 branch test this
        // identifier; later numbers compare ma directly.
        bool laMayor = ma == "NPCMayorInteraction";
        // Every path in this branch returns, so td.nv 1 never reaches the NhiemVuThuGom check.
        if (td.nv == 1)
        {
            if (laMayor)
            {
                if (td.buoc == 0)
                {
                    // At td.buoc 0 the result depends on goi.duocNhan: false gives GapTruongLang,
                    // true gives NhanNhiemVu.
                    return !goi.duocNhan ? Viec.GapTruongLang : Viec.NhanNhiemVu;
                }
                // Example: with TongCanGap() 5 and SoDaGap() 3 this returns GapTruongLang; once
                // SoDaGap() reaches 5, the next check returns VeTraLoi instead.
                if (td.buoc == 1 && SoDaGap() < TongCanGap())
                {
                    return Viec.GapTruongLang;
                }
                // td.buoc 1 gets here only when the count is complete, while td.buoc 2 gives
                // VeTraLoi unconditionally.
                if (td.buoc == 1 || td.buoc == 2)
                {
                    return Viec.VeTraLoi;
                }
                return Viec.Khong;
            }
            // Any other NPC gets ChaoHoi only at td.buoc 1, only if it is listed by
            // DanhSachCanChao, and only if ma is not yet in td.gap; the cheaper Contains test runs
            // before the list scan.
            if (td.buoc == 1 && !td.gap.Contains(ma)
                && NhiemVuChinhDuLieu.DanhSachCanChao().Exists(n => n.ma == ma))
            {
                return Viec.ChaoHoi;
            }
            return Viec.Khong;
        }

        // From here on the branches form one if/else-if chain; when a branch does not return,
        // control leaves the chain and reaches the NhiemVuThuGom check rather than going straight
        // to Khong.
        if (td.nv == 2)
        {
            if (laMayor)
            {
                if (td.buoc == 0)
                {
                    // Unlike td.nv 1, td.buoc 0 here does not consult goi.duocNhan.
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    // Example: if NHAN_CHUNG has 3 entries, SoDaNghe() 2 gives GapTruongLang and
                    // SoDaNghe() 3 gives VeTraLoi.
                    return SoDaNghe() < NhiemVu2DuLieu.NHAN_CHUNG.Length ? Viec.GapTruongLang : Viec.VeTraLoi;
                }
                // td.buoc 2 and above, and negative values, show GapTruongLang only while
                // vuaXongNv2 is set.
                return vuaXongNv2 ? Viec.GapTruongLang : Viec.Khong;
            }
            // Only NPCs found by TimNhanChung and not yet in td.nghe return ChaoHoi; any other
            // identifier falls out of the chain.
            if (td.buoc == 1 && NhiemVu2DuLieu.TimNhanChung(ma) != null && !td.nghe.Contains(ma))
            {
                return Viec.ChaoHoi;
            }
        }
        else if (td.nv == 3)
        {
            if (laMayor)
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    // Same shape as td.nv 2, counting SoDaMoi() against the length of KHACH
                    // instead.
                    return SoDaMoi() < NhiemVu3DuLieu.KHACH.Length ? Viec.GapTruongLang : Viec.VeTraLoi;
                }
                // vuaXongNv3 is read again by the td.nv 4 branch for this same NPC.
                return vuaXongNv3 ? Viec.GapTruongLang : Viec.Khong;
            }
            // The same td.nghe membership test as td.nv 2, with the lookup done through TimKhach.
            if (td.buoc == 1 && NhiemVu3DuLieu.TimKhach(ma) != null && !td.nghe.Contains(ma))
            {
                return Viec.ChaoHoi;
            }
        }
        else if (td.nv == 4)
        {
            if (laMayor)
            {
                // At td.nv 4 this NPC only repeats the vuaXongNv3 result from the td.nv 3 branch.
                return vuaXongNv3 ? Viec.GapTruongLang : Viec.Khong;
            }
            // Only NPC_FarmWorkerShop has a rule at td.nv 4; every other identifier returns Khong
            // and never reaches the NhiemVuThuGom check.
            if (ma != "NPC_FarmWorkerShop")
            {
                return Viec.Khong;
            }
            if (td.buoc == 0)
            {
                return Viec.NhanNhiemVu;
            }
            if (td.buoc == 1)
            {
                // A positive td.xuong, for example 3, gives GapTruongLang; 0 or a negative value
                // gives VeTraLoi.
                return td.xuong <= 0 ? Viec.VeTraLoi : Viec.GapTruongLang;
            }
            if (td.buoc == 2)
            {
                return Viec.VeTraLoi;
            }
            // td.buoc 3 and above, and negative values, end here.
            return vuaXongNv4 ? Viec.GapTruongLang : Viec.Khong;
        }
        else if (td.nv == 5)
        {
            if (laMayor)
            {
                // At td.nv 5 this identifier returns Khong at every td.buoc.
                return Viec.Khong;
            }
            if (ma == "NPC_FarmWorkerShop")
            {
                // Any td.buoc other than 0 shows the vuaXongNv4 flag, the same one the td.nv 4
                // branch reads for this NPC.
                if (td.buoc != 0)
                {
                    return vuaXongNv4 ? Viec.GapTruongLang : Viec.Khong;
                }
                return Viec.NhanNhiemVu;
            }
            // Only td.buoc 2 counts: a td.monCam of 0 or below gives ChaoHoi, a positive value
            // gives GapTruongLang. Other NPCs fall through to the NhiemVuThuGom check.
            if (ma == "NPC_UpgradeEquipment" && td.buoc == 2)
            {
                return td.monCam <= 0 ? Viec.ChaoHoi : Viec.GapTruongLang;
            }
        }
        else if (td.nv == 6)
        {
            // Only NPCSpringEventInteraction has a rule at td.nv 6, and this branch returns on
            // every path.
            if (ma != "NPCSpringEventInteraction")
            {
                return Viec.Khong;
            }
            if (td.buoc == 0)
            {
                return Viec.NhanNhiemVu;
            }
            if (td.buoc == 1)
            {
                // td.buoc 1 gives GapTruongLang without consulting any other state.
                return Viec.GapTruongLang;
            }
            if (td.buoc == 2)
            {
                return Viec.VeTraLoi;
            }
            // td.buoc 3 and above use vuaXongNv6, which the td.nv 7 branch also reads for this
            // NPC.
            return vuaXongNv6 ? Viec.GapTruongLang : Viec.Khong;
        }
        else if (td.nv == 7)
        {
            if (ma == "NPCSpringEventInteraction")
            {
                return vuaXongNv6 ? Viec.GapTruongLang : Viec.Khong;
            }
            if (ma == "NightHunterNPC")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    // An empty td.thuHong gives GapTruongLang; one or more entries give VeTraLoi.
                    return td.thuHong.Count <= 0 ? Viec.GapTruongLang : Viec.VeTraLoi;
                }
                if (td.buoc == 2)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv7 ? Viec.GapTruongLang : Viec.Khong;
            }
            // Only identifiers with a non-negative ChiSoGiu result qualify, and only at td.buoc 1:
            // ChaoHoi until ma is in td.nghe, GapTruongLang after that.
            if (td.buoc == 1 && NhiemVu7DuLieu.ChiSoGiu(ma) >= 0)
            {
                return td.nghe.Contains(ma) ? Viec.GapTruongLang : Viec.ChaoHoi;
            }
        }
        else if (td.nv == 8)
        {
            if (ma == "NightHunterNPC")
            {
                return vuaXongNv7 ? Viec.GapTruongLang : Viec.Khong;
            }
            if (ma == "NPCMerchantInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    // DaNgheDuNv8 chooses between VeTraLoi and GapTruongLang. Unlike most
                    // branches, td.buoc 2 and above return GapTruongLang without checking a
                    // vuaXongNv flag.
                    return DaNgheDuNv8(td) ? Viec.VeTraLoi : Viec.GapTruongLang;
                }
                return Viec.GapTruongLang;
            }
            if (td.buoc == 1 && NhiemVu8DuLieu.ChiSoNguoi(ma) >= 0)
            {
                return td.nghe.Contains(ma) ? Viec.GapTruongLang : Viec.ChaoHoi;
            }
        }
        else if (td.nv == 9)
        {
            if (ma == "NPCMerchantInteraction")
            {
                // vuaXongNv8 is read only here, during td.nv 9.
                return vuaXongNv8 ? Viec.GapTruongLang : Viec.Khong;
            }
            if (ma == "NPC_GemUpgrade")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                // td.buoc 1 gives VeTraLoi; any other non-zero value, negatives included, gives
                // GapTruongLang without a flag check.
                return td.buoc == 1 ? Viec.VeTraLoi : Viec.GapTruongLang;
            }
        }
        else if (td.nv == 10)
        {
            if (ma == "NPC_GemUpgrade")
            {
                return vuaXongNv9 ? Viec.GapTruongLang : Viec.Khong;
            }
            if (ma == "NPC_WinterEvent")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                // td.buoc 2 and above show vuaXongNv10, which the td.nv 11 branch also reads for
                // this NPC.
                return vuaXongNv10 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 11)
        {
            // NPC_WinterEvent is matched before the index lookup so that vuaXongNv10 can return
            // GapTruongLang; if the flag is clear, the identifier goes through the lookup like any
            // other.
            if (ma == "NPC_WinterEvent" && vuaXongNv10)
            {
                return Viec.GapTruongLang;
            }
            // Every path after this returns, so td.nv 11 never reaches the NhiemVuThuGom check; a
            // negative cs returns Khong at once.
            int cs = NhiemVu11DuLieu.ChiSo(ma);
            if (cs < 0)
            {
                return Viec.Khong;
            }
            if (td.buoc == 0)
            {
                // At td.buoc 0 only cs 0 offers NhanNhiemVu.
                return cs == 0 ? Viec.NhanNhiemVu : Viec.Khong;
            }
            if (td.buoc == 1)
            {
                // Only the NPC whose cs equals td.kbbNguoi gets ChaoHoi. Example: with td.kbbNguoi
                // 2, cs 2 returns ChaoHoi and cs 0 returns Khong.
                return cs == td.kbbNguoi ? Viec.ChaoHoi : Viec.Khong;
            }
            // Later or negative steps show GapTruongLang only for cs 0 and only while vuaXongNv11
            // is set.
            return cs == 0 && vuaXongNv11 ? Viec.GapTruongLang : Viec.Khong;
        }
        else if (td.nv == 12)
        {
            // During td.nv 12, vuaXongNv11 is shown at NPCLuckyWheelInteraction, while the td.nv
            // 11 branch shows it at cs 0.
            if (ma == "NPCLuckyWheelInteraction" && vuaXongNv11)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_Digger")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    // A positive td.luotDo, for example 1, gives GapTruongLang; 0 or below gives
                    // VeTraLoi.
                    return td.luotDo > 0 ? Viec.GapTruongLang : Viec.VeTraLoi;
                }
                if (td.buoc == 2)
                {
                    return Viec.VeTraLoi;
                }
                // td.buoc 3 and above return Khong here; vuaXongNv12 is read by the td.nv 13
                // branch instead.
                return Viec.Khong;
            }
        }
        else if (td.nv == 13)
        {
            if (ma == "NPC_Digger" && vuaXongNv12)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "PrisonWardenNPC")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                if (td.buoc == 2)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv13 ? Viec.GapTruongLang : Viec.Khong;
            }
            // Same pattern as td.nv 7: NPCs with a non-negative NhiemVu13DuLieu.ChiSo at td.buoc 1
            // give ChaoHoi until ma is in td.nghe, then GapTruongLang.
            if (td.buoc == 1 && NhiemVu13DuLieu.ChiSo(ma) >= 0)
            {
                return td.nghe.Contains(ma) ? Viec.GapTruongLang : Viec.ChaoHoi;
            }
        }
        else if (td.nv == 14)
        {
            if (ma == "PrisonWardenNPC" && vuaXongNv13)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_UpgradeEquipment")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv14 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 15)
        {
            if (ma == "NPC_UpgradeEquipment" && vuaXongNv14)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_Wanderer")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                if (td.buoc == 2)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv15 ? Viec.GapTruongLang : Viec.Khong;
            }
            // NguoiDoiCo returns -1 for an unknown NPC, for a too-short td.dcNpc, and also when
            // the stored entry is itself -1; each of these falls through.
            if (td.buoc == 1 && NguoiDoiCo(td, ma) != -1)
            {
                return td.nghe.Contains(ma) ? Viec.GapTruongLang : Viec.ChaoHoi;
            }
        }
        else if (td.nv == 16)
        {
            if (ma == "NPC_Wanderer" && vuaXongNv15)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCPetUpgradeInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv16 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 17)
        {
            if (ma == "NPCPetUpgradeInteraction" && vuaXongNv16)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCSpringEventInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                if (td.buoc == 2)
                {
                    return Viec.VeTraLoi;
                }
                // td.buoc 3 and above return Khong here; vuaXongNv17 is read by the td.nv 18
                // branch instead.
                return Viec.Khong;
            }
            // ben is computed before td.buoc is checked, so the lookup runs for every identifier
            // that reaches this line.
            int ben = NhiemVu17DuLieu.ChiSoBen(ma);
            if (ben >= 0 && td.buoc == 1)
            {
                // While td.hgCam is -1, every NPC with a non-negative ben gets ChaoHoi.
                if (td.hgCam == -1)
                {
                    return Viec.ChaoHoi;
                }
                // Example: a td.hgCam of 2 gives GapTruongLang to the NPC with ben 2 and VeTraLoi
                // to the NPCs with ben 0 or 1.
                return td.hgCam == ben ? Viec.GapTruongLang : Viec.VeTraLoi;
            }
        }
        else if (td.nv == 18)
        {
            if (ma == "NPCSpringEventInteraction" && vuaXongNv17)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCElectionInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                if (td.buoc == 2)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv18 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 19)
        {
            if (ma == "NPCElectionInteraction" && vuaXongNv18)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCSummerEventInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    // DaHoiDuNv19 chooses VeTraLoi when true and GapTruongLang when false; td.buoc
                    // 2 and above return Khong.
                    return DaHoiDuNv19(td) ? Viec.VeTraLoi : Viec.GapTruongLang;
                }
                return Viec.Khong;
            }
            // KeTinDon is evaluated before td.buoc, so it is called for every identifier that
            // reaches this line.
            if (KeTinDon(td, ma) >= 0 && td.buoc == 1)
            {
                return td.nghe.Contains(ma) ? Viec.GapTruongLang : Viec.ChaoHoi;
            }
        }
        else if (td.nv == 20)
        {
            if (ma == "NPCSummerEventInteraction" && vuaXongNv19)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "WorldBossNPC")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv20 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 21)
        {
            if (ma == "WorldBossNPC" && vuaXongNv20)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_LandLord")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv21 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 22)
        {
            if (ma == "NPC_LandLord" && vuaXongNv21)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_BlackMarket")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv22 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 23)
        {
            if (ma == "NPC_BlackMarket" && vuaXongNv22)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_AutumnEvent")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv23 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 24)
        {
            if (ma == "NPC_AutumnEvent" && vuaXongNv23)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_HamNguc")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv24 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 25)
        {
            if (ma == "NPC_HamNguc" && vuaXongNv24)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "SurvivalRegisterNPC")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                if (td.buoc == 2)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv25 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 26)
        {
            if (ma == "SurvivalRegisterNPC" && vuaXongNv25)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_Wanderer")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv26 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 27)
        {
            if (ma == "NPC_Wanderer" && vuaXongNv26)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_EquipmentShop")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv27 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 28)
        {
            if (ma == "NPC_EquipmentShop" && vuaXongNv27)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCLuckyWheelInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv28 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 29)
        {
            if (ma == "NPCLuckyWheelInteraction" && vuaXongNv28)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCSummerEventInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    // At td.buoc 1 this NPC returns GapTruongLang if ma is in either td.tmTang or
                    // td.nghe, and ChaoHoi otherwise.
                    return td.tmTang.Contains(ma) || td.nghe.Contains(ma) ? Viec.GapTruongLang : Viec.ChaoHoi;
                }
                return vuaXongNv29 ? Viec.GapTruongLang : Viec.Khong;
            }
            // NPCs already in td.tmTang fail this test and fall out of the chain to the
            // NhiemVuThuGom check.
            if (td.buoc == 1 && NhiemVu29DuLieu.ChiSo(ma) >= 0 && !td.tmTang.Contains(ma))
            {
                return td.nghe.Contains(ma) ? Viec.GapTruongLang : Viec.ChaoHoi;
            }
        }
        else if (td.nv == 30)
        {
            if (ma == "NPCSummerEventInteraction" && vuaXongNv29)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCElectionInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                // td.buoc 1 always gives GapTruongLang; other non-zero values depend on
                // vuaXongNv30.
                return td.buoc == 1 ? Viec.GapTruongLang : (vuaXongNv30 ? Viec.GapTruongLang : Viec.Khong);
            }
        }
        else if (td.nv == 31)
        {
            if (ma == "NPCElectionInteraction" && vuaXongNv30)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCArenaInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                return td.buoc == 1 ? Viec.GapTruongLang : (vuaXongNv31 ? Viec.GapTruongLang : Viec.Khong);
            }
            // Example: with 3 entries in td.dlTui and SoDaTra 2, any NPC accepted by NhanDuoc
            // returns GapTruongLang; at SoDaTra 3 the test fails and it falls through.
            if (td.buoc == 1 && NhiemVu31DuLieu.NhanDuoc(ma)
                && NhiemVu31DuLieu.SoDaTra(td.dlTui, td.dlTra) < td.dlTui.Count)
            {
                return Viec.GapTruongLang;
            }
        }
        else if (td.nv == 32)
        {
            if (ma == "NPCArenaInteraction" && vuaXongNv31)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCLuckyWheelInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                if (td.buoc == 2)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv32 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 33)
        {
            if (ma == "NPCLuckyWheelInteraction" && vuaXongNv32)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCMerchantInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    // When td.khQuen is false this NPC gives ChaoHoi; when it is true,
                    // GapTruongLang.
                    return td.khQuen ? Viec.GapTruongLang : Viec.ChaoHoi;
                }
                if (td.buoc == 2)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv33 ? Viec.GapTruongLang : Viec.Khong;
            }
            // Other NPCs are considered only once td.khQuen is set.
            if (td.buoc == 1 && td.khQuen)
            {
                int vt = NhiemVu33DuLieu.ViTri(td.khCau, ma);
                // The bounds test keeps vt a valid index into td.khBuoc before it is read. A value
                // of 2 or more falls through, 1 gives VeTraLoi, and 0 or below gives ChaoHoi.
                if (vt >= 0 && vt < td.khBuoc.Count && td.khBuoc[vt] < 2)
                {
                    return td.khBuoc[vt] == 1 ? Viec.VeTraLoi : Viec.ChaoHoi;
                }
            }
        }
        else if (td.nv == 34)
        {
            if (ma == "NPCMerchantInteraction" && vuaXongNv33)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "PrisonWardenNPC")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.VeTraLoi;
                }
                return vuaXongNv34 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 35)
        {
            if (ma == "PrisonWardenNPC" && vuaXongNv34)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCShopInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                // td.nv 35 has no VeTraLoi step for this NPC: td.buoc 1 gives GapTruongLang and
                // later steps use vuaXongNv35.
                return vuaXongNv35 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 36)
        {
            if (ma == "NPCShopInteraction" && vuaXongNv35)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_UpgradeEquipment")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                return vuaXongNv36 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 37)
        {
            if (ma == "NPC_UpgradeEquipment" && vuaXongNv36)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_BlackMarket")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                return vuaXongNv37 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        else if (td.nv == 38)
        {
            if (ma == "NPC_BlackMarket" && vuaXongNv37)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPCArenaInteraction")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    // td.kcNghe holds int values: fewer than 4 entries give GapTruongLang, 4 or
                    // more give VeTraLoi.
                    return td.kcNghe.Count < 4 ? Viec.GapTruongLang : Viec.VeTraLoi;
                }
                return vuaXongNv38 ? Viec.GapTruongLang : Viec.Khong;
            }
            if (td.buoc == 1)
            {
                // The cs returned by TinCuaNguoi is the value looked up in td.kcNghe, so an NPC
                // whose cs is already listed gets no rule here.
                int cs = TinCuaNguoi(td, ma);
                if (cs >= 0 && !td.kcNghe.Contains(cs))
                {
                    return Viec.ChaoHoi;
                }
            }
        }
        else if (td.nv == 39)
        {
            if (ma == "NPCArenaInteraction" && vuaXongNv38)
            {
                return Viec.GapTruongLang;
            }
            if (ma == "NPC_LandLord")
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                return vuaXongNv39 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        // This test sits outside the chain. It runs for any td.nv without a branch, for branches
        // that did not return, and for td.nv 40, so if NhiemVuThuGom.La(40) or La(39) is true,
        // td.nv 40 goes to ViecThuGom and skips the branch below. Testing td.nv - 1 also sends the
        // number right after a NhiemVuThuGom number to ViecThuGom.
        if (NhiemVuThuGom.La(td.nv) || NhiemVuThuGom.La(td.nv - 1))
        {
            return ViecThuGom(td, ma);
        }
        else if (td.nv == 40)
        {
            if (ma == "NPC_LandLord" && vuaXongNv39)
            {
                return Viec.GapTruongLang;
            }
            if (laMayor)
            {
                if (td.buoc == 0)
                {
                    return Viec.NhanNhiemVu;
                }
                if (td.buoc == 1)
                {
                    return Viec.GapTruongLang;
                }
                return vuaXongNv40 ? Viec.GapTruongLang : Viec.Khong;
            }
        }
        // Result for a non-null TD when no rule above matched.
        return Viec.Khong;
    }
    /// <summary>
    /// Reads pairs from td.dcNpc: the entry for NhiemVu15DuLieu.ChiSo value cs sits at cs * 2, and
    /// cs * 2 + 1 must also exist. Example: cs 1 needs a Count of at least 4 and returns
    /// td.dcNpc[2], while a Count of 3 returns -1. A null td or a negative cs also returns -1.
    /// </summary>
    static int NguoiDoiCo(NvChinhTienDo td, string ma)
    {
        int cs = NhiemVu15DuLieu.ChiSo(ma);
        if (td == null || cs < 0 || cs * 2 + 1 >= td.dcNpc.Count)
        {
            return -1;
        }
        return td.dcNpc[cs * 2];
    }
}
