/*
 * Server-side handlers and client RPCs for a player's interactions, effects, achievement frame,
 * rainbow outfit and guide progress. CmdHanhDongVui checks an interaction request aimed at another
 * online player and charges for it. It then records the cooldowns and calls RpcHanhDongVui on the
 * receiver's object, so every client plays the bubble, notice and effect. The frame and outfit
 * commands need the achievement book loaded first; they change it, save it, update the synced
 * value and resend the state through GuiVien. The guide commands read or persist the hdBuoc step.
 * Every command except CmdHanhDongVui catches and logs its own exceptions.
 */
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using MySql.Data.MySqlClient;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// Checks run in a set order, and the payment comes after every rejection check, so a refused
    /// request is never charged: config, self-target, presence, scene and distance, shared
    /// cooldown, per-target cooldown, unlock, then payment.
    /// </summary>
    [ServerRpc]
    public void CmdHanhDongVui(byte loai, string tenNguoiNhan)
    {
        var cauHinh = HanhDongVuiConfig.Lay();
        var thong = HanhDongVuiConfig.Thong((HanhDongVui)loai);
        var muc = cauHinh.Tim((HanhDongVui)loai);
        // The request stops silently if the config entries are missing, muc.bat is false or the
        // price is negative.
        if (thong == null || muc == null || !muc.bat || muc.gia < 0) return; // gia<0 = admin cấm dùng
        // The check compares against the caller's own synced name, so a player cannot target
        // themselves.
        if (string.IsNullOrEmpty(tenNguoiNhan) || tenNguoiNhan == playerName.Value) return; // không tự trêu mình

        // The receiver is found only among online players by exact name; when it is missing or not
        // spawned, the caller gets a notice and nothing else happens.
        PlayerFriendManager ban = PlayerFriendManager.FindOnlinePlayer(tenNguoiNhan);
        PlayerStats nguoiNhan = ban != null ? ban.GetComponent<PlayerStats>() : null;
        if (nguoiNhan == null || !nguoiNhan.IsSpawned)
        {
            TargetNotifyClient(base.Owner, L.S("{0} không còn online.", tenNguoiNhan));
            return;
        }
        // Vector2.Distance drops the z coordinate, so only the planar distance is compared with
        // khoangCachToiDa.
        if (nguoiNhan.gameObject.scene != base.gameObject.scene
            || Vector2.Distance(nguoiNhan.transform.position, base.transform.position) > cauHinh.khoangCachToiDa)
        {
            TargetNotifyClient(base.Owner, L.S("Phải đứng cùng map và ở gần {0} mới làm được.", tenNguoiNhan));
            return;
        }

        // Unscaled time keeps cooldowns independent of Time.timeScale. With hdvChoTiep 105 and
        // bayGio 102.3, the notice says CeilToInt(2.7) = 3 seconds.
        float bayGio = Time.unscaledTime;
        if (bayGio < hdvChoTiep)
        {
            TargetNotifyClient(base.Owner, L.S("Chờ {0} giây nữa nhé.", Mathf.CeilToInt(hdvChoTiep - bayGio)));
            return;
        }
        // The per-target wait applies only to actions whose thong.treu is set. With
        // choTreuCungNguoi 30, lanCuoi 100 and bayGio 112, the request is refused with 18 seconds
        // left.
        if (thong.treu && hdvTreuLanCuoi.TryGetValue(tenNguoiNhan, out float lanCuoi) && bayGio - lanCuoi < cauHinh.choTreuCungNguoi)
        {
            TargetNotifyClient(base.Owner, L.S("Vừa trêu {0} rồi, chờ {1} giây nữa nhé.", tenNguoiNhan,
                Mathf.CeilToInt(cauHinh.choTreuCungNguoi - (bayGio - lanCuoi))));
            return;
        }

        // These actions must be unlocked in the server-side inventory, and the condition below
        // exempts them from payment.
        if (thong.talnetixVien)
        {
            InventorySaveData kho = ParseServerInventory();
            if (kho == null || !SuKienHoaConfig.DaMo(kho.moTalnetixVien, SuKienHoaConfig.MaHanhDong((HanhDongVui)loai)))
            {
                TargetNotifyClient(base.Owner, L.S("Chưa mở hành động này — tìm Bí Kíp ở sự kiện Hoa nhé."));
                return;
            }
        }

        // Payment is also skipped when KhachMienPhi returns true for this actor, receiver and
        // action.
        if (!thong.talnetixVien && !KetDuyenServer.KhachMienPhi(this, nguoiNhan, (HanhDongVui)loai))
        {
            if (muc.traKC)
            {
                // The balance is checked before spending. A gia of 0 passes and spends nothing.
                if (diamonds.Value < muc.gia)
                {
                    TargetNotifyClient(base.Owner, L.S("Không đủ kim cương! Cần {0} KC.", muc.gia));
                    return;
                }
                SpendDiamonds(muc.gia);
            }
            else
            {
                if (coins.Value < muc.gia)
                {
                    TargetNotifyClient(base.Owner, L.S("Không đủ xu! Cần {0:N0} xu.", muc.gia));
                    return;
                }
                SpendCoins(muc.gia);
            }
        }

        // The shared cooldown and per-target timestamp are written only after every check and
        // payment succeed, so a rejected attempt starts no cooldown.
        hdvChoTiep = bayGio + cauHinh.choChung;
        if (thong.treu)
        {
            // Clearing the whole map once it holds more than 200 names keeps its size bounded, but
            // it also resets this player's per-target waits for everyone.
            if (hdvTreuLanCuoi.Count > 200) hdvTreuLanCuoi.Clear();
            hdvTreuLanCuoi[tenNguoiNhan] = bayGio;
        }
        // Because the RPC is invoked on the receiver's object, base inside RpcHanhDongVui refers
        // to the receiver, while nguoiLam carries the actor.
        nguoiNhan.RpcHanhDongVui(loai, this); // phát trên người nhận, kèm người làm
    }

    // ObserversRpc: phát cho MỌI client thấy hiệu ứng/bóng nói/thông báo
    [ObserversRpc]
    private void RpcHanhDongVui(byte loai, PlayerStats nguoiLam)
    {
        // Batch-mode or server processes return before any visuals are created.
        if (Application.isBatchMode || GameAudioManager.IsServerProcess) return; // server không cần hiệu ứng
        var thong = HanhDongVuiConfig.Thong((HanhDongVui)loai);
        if (thong == null) return;

        // A null actor yields an empty name, which suppresses the receiver's notice below.
        string tenNguoiLam = nguoiLam != null ? nguoiLam.playerName.Value : "";
        string tenNguoiNhan = playerName.Value;
        // Bóng nói trên đầu người làm
        if (nguoiLam != null)
        {
            // The bubble is searched among inactive children too, and it is activated before
            // ShowBubble so it can display.
            PlayerChatBubble bong = nguoiLam.GetComponentInChildren<PlayerChatBubble>(true);
            if (bong != null)
            {
                if (!bong.gameObject.activeSelf) bong.gameObject.SetActive(true);
                bong.ShowBubble(L.F(thong.noi, tenNguoiNhan));
            }
        }
        // Thông báo chỉ hiện cho người nhận
        if (base.IsOwner && !string.IsNullOrEmpty(tenNguoiLam))
        {
            // IsOwner is evaluated on the receiver's object, so only the receiver's own client
            // shows this notice. The colour depends on thong.treu.
            GameNotice.Show(L.F(thong.bao, tenNguoiLam), thong.treu ? GameNotice.Kind.Purple : GameNotice.Kind.Gold);
        }
        // A null actor transform is passed through as null.
        HieuUngHanhDong.Phat((HanhDongVui)loai, nguoiLam != null ? nguoiLam.transform : null, base.transform);
    }

    // Hiệu ứng hồi máu — phát cho MỌI client
    [ObserversRpc]
    private void RpcHoiMau()
    {
        if (CauHinhHieuUng.Lay().batHoiMauBuff) HieuUngNho.HoiMau(transform);
    }

    // Hiệu ứng buff theo loại — phát cho TẤT CẢ client, mỗi loại một màu
    [ObserversRpc]
    private void RpcBuff(byte loai)
    {
        if (!CauHinhHieuUng.Lay().batHoiMauBuff) return;
        // The palette is indexed by loai modulo 7; for example, loai 9 picks index 2, the light
        // blue.
        var mau = new[] { new Color(1f, 0.85f, 0.35f), new Color(1f, 0.45f, 0.35f), new Color(0.45f, 0.8f, 1f), new Color(0.6f, 1f, 0.5f), new Color(0.85f, 0.55f, 1f), new Color(1f, 0.6f, 0.85f), new Color(1f, 1f, 0.7f) };
        HieuUngNho.Buff(transform, mau[loai % mau.Length]);
    }

    // Nháy "Trúng đòn!" — phát cho MỌI client
    [ObserversRpc]
    private void RpcTrungDon()
    {
        HieuUngNhanVat.ChopTrungDon(gameObject);
    }
    // Hiệu ứng TRẠNG THÁI — phát cho MỌI client
    [ObserversRpc]
    private void RpcTrangThai(byte tt, float giay)
    {
        // If Cua returns null, the status update is skipped.
        var hieuUng = HieuUngNhanVat.Cua(gameObject, false);
        if (hieuUng != null) hieuUng.DatTrangThai((HieuUngNhanVat.TrangThai)tt, giay);
    }

    // ==== VIỀN DANH VỌNG — theo sổ thành tựu của TÀI KHOẢN → đổi thì ghi lại ====

    [ServerRpc]
    public void CmdXemVien()
    {
        try
        {
            GuiVien();
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("[Viền] Xem: {0}", ex));
        }
    }

    [ServerRpc]
    public void CmdChonVien(byte ma)
    {
        try
        {
            // Choosing is refused until the achievement book has loaded.
            if (!daNapThanhTuu || thanhTuu == null)
            {
                TargetNotifyClient(base.Owner, "Sổ thành tựu chưa nạp xong, thử lại sau nhé!");
                return;
            }
            // The frame must be allowed by the set unlocked from the current group percentages.
            if (!DuocDeo(VienMoKhoa(TinhPhanTramNhom()), ma))
            {
                TargetNotifyClient(base.Owner, "Bạn chưa mở khoá viền này!");
                return;
            }
            // Marking thanhTuuBan and saving happen before the synced value changes, so other
            // clients see the new frame, then the owner gets the refreshed state.
            thanhTuu.vien = ma;
            thanhTuuBan = true;
            SaveToDatabase();
            syncVien.Value = ma;
            GuiVien();
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("[Viền] Chọn: {0}", ex));
        }
    }

    // Bật/tắt Áo Cầu Vồng (chỉ khi đã có)
    [ServerRpc]
    public void CmdBatAoCauVong(bool bat)
    {
        try
        {
            // Before the book loads, the request is dropped without a notice.
            if (!daNapThanhTuu || thanhTuu == null) return;
            if (!thanhTuu.coAoCauVong)
            {
                TargetNotifyClient(base.Owner, "Bạn chưa có Áo Cầu Vồng!");
                return;
            }
            thanhTuu.batAoCauVong = bat;
            thanhTuuBan = true;
            SaveToDatabase();
            syncAoCauVong.Value = bat;
            GuiVien();
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("[Viền] Áo cầu vồng: {0}", ex));
        }
    }

    /// <summary>
    /// Forwards the frame state to OnVienDanhVong listeners; with no listeners it does nothing.
    /// </summary>
    [TargetRpc]
    private void TargetVien(NetworkConnection conn, uint moKhoa, byte[] pt, byte dangDeo, bool coAo, bool batAo)
    {
        OnVienDanhVong?.Invoke(moKhoa, pt, dangDeo, coAo, batAo);
    }

    // Lệnh "full": admin mở toàn bộ sổ thành tựu; người thường thì coi như chat khu vực
    [ServerRpc]
    public void CmdChatFull()
    {
        try
        {
            // IsAdmin of zero or less is treated as a normal player, and the text "full" is sent
            // on as area chat.
            if (IsAdmin <= 0)
            {
                GetComponent<PlayerChat>()?.ServerChatKhuVuc("full");
                return;
            }
            // A load is attempted, then the state is checked again, because the load may not
            // finish within this call.
            if (!daNapThanhTuu) ServerNapThanhTuu();
            if (!daNapThanhTuu || thanhTuu == null)
            {
                TargetNotifyClient(base.Owner, "Sổ thành tựu chưa nạp xong, thử lại sau vài giây.");
                return;
            }
            ThanhTuuConfig cauHinh = ThanhTuuConfig.Lay();
            int soMuc = 0;
            foreach (ThanhTuuDinhNghia dinhNghia in cauHinh.danhSach)
            {
                if (dinhNghia == null) continue;
                // The Moc(4) target of each definition is used; definitions with a target of zero
                // or less are skipped. Counts are only raised, never lowered, and soMuc counts how
                // many were raised.
                long moc = dinhNghia.Moc(4);
                if (moc <= 0L) continue;
                ThanhTuuMuc muc = LayMucThanhTuu(dinhNghia.loai);
                if (muc.dem < moc)
                {
                    muc.dem = moc;
                    soMuc++;
                }
            }
            thanhTuu.coAoCauVong = true;
            thanhTuu.batAoCauVong = true;
            // The score is recomputed after the counts change and before saving, so the stored
            // score matches them.
            thanhTuu.diem = TinhDiemThanhTuu();
            thanhTuuBan = true;
            SaveToDatabase();
            syncAoCauVong.Value = true;
            GuiThanhTuu();
            GuiVien();
            int soSuuTam = ServerFullSuuTam();
            TargetNotifyClient(base.Owner, string.Format("[ADMIN] Đã FULL sổ thành tựu ({0} mục) + mở Áo Cầu Vồng + {1} hiệu ứng sưu tầm cấp tối đa (mở Siêu Cấp — đứng yên 10 giây để xem). Ông Lão → thẻ Viền Danh Vọng để đeo thử.", soMuc, soSuuTam));
            Debug.Log("[Admin] " + accountUsername + " dùng lệnh full sổ thành tựu.");
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("[Admin] full: {0}", ex));
        }
    }

    [ServerRpc]
    public void CmdHdXin()
    {
        try
        {
            // Nothing is sent until the guide step has loaded.
            if (hdDaNap) TargetHdTrangThai(base.Owner, hdBuoc, false); // false = tự bật khi chưa xong
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("[Hướng dẫn] Xin: {0}", ex));
        }
    }
    [ServerRpc]
    public void CmdHdBuoc(int moi)
    {
        try
        {
            // Any validation of the requested step is left to ServerHdLenMoc.
            ServerHdLenMoc(moi);
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("[Hướng dẫn] Lên mốc {0}: {1}", moi, ex));
        }
    }
    [ServerRpc]
    public void CmdHdBoQua()
    {
        try
        {
            // Skipping does nothing once the guide is at an end step; otherwise the skip marker is
            // persisted and the task state is resent.
            if (!hdDaNap || HuongDanConfig.LaKetThuc(hdBuoc)) return;
            hdBuoc = HuongDanConfig.MOC_BO_QUA;
            DatabaseManager.Instance?.HuongDanGhi(accountUsername, hdBuoc);
            NvGuiTrangThai(); // sổ nhiệm vụ biết ngay là đã được nhận nhiệm vụ
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("[Hướng dẫn] Bỏ qua: {0}", ex));
        }
    }
    [ServerRpc]
    public void CmdHdXemLai()
    {
        try
        {
            if (!hdDaNap) return;
            // Admins reset to step 0 and persist it; other players get their current step with the
            // flag set to true.
            if (IsAdmin > 0)
            {
                hdBuoc = 0;
                DatabaseManager.Instance?.HuongDanGhi(accountUsername, hdBuoc);
                TargetHdTrangThai(base.Owner, hdBuoc, false);
            }
            else TargetHdTrangThai(base.Owner, hdBuoc, true); // true = gọi tay → luôn hiện
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("[Hướng dẫn] Xem lại: {0}", ex));
        }
    }
}
