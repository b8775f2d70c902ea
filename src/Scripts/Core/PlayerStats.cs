/*
 * Handles server-side requests and client-side replies for an achievement book, a looks and
 * leaderboard relay, a potion timer push, and a daily CuaKenh event. Each ServerRpc first checks
 * that data is loaded, that the call is not throttled, and for the event that the player is in the
 * right scene and close enough. It then changes the server-held inventory, currency or daily
 * counters, saves where needed, and answers the Owner through TargetRpc methods. On the client,
 * those TargetRpc methods raise events such as OnThanhTuu, OnBangVang, OnNgoaiHinh and OnThuocDoi.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Component.Observing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;

public partial class PlayerStats : NetworkBehaviour
{
    // ─── SỔ THÀNH TỰU ───

    /// <summary>Client xin sổ thành tựu: máy chủ nạp (nếu chưa), cập nhật giá trị rồi gửi về.</summary>
    [ServerRpc]
    public void CmdXinThanhTuu()
    {
        // If the book is not loaded yet, a load is attempted here. The second check catches a load
        // that still has not completed, so the client is told to retry instead of receiving an
        // empty book.
        if (!daNapThanhTuu) ServerNapThanhTuu();
        if (!daNapThanhTuu)
        {
            TargetNotifyClient(Owner, "Máy chủ chưa đọc xong sổ thành tựu, thử lại sau vài giây.");
            return;
        }
        // Counts are refreshed before sending so the client sees current progress.
        CapNhatGiaTriThanhTuu();
        GuiThanhTuu();
    }

    /// <summary>Nhận quà mọi bậc đã đạt của một loại thành tựu (loaiChon &lt; 0 = tất cả loại).
    /// Đồ không vừa ba lô được gửi qua hòm thư.</summary>
    [ServerRpc]
    public void CmdNhanThanhTuu(int loaiChon)
    {
        if (!daNapThanhTuu || thanhTuu == null)
        {
            TargetNotifyClient(Owner, "Máy chủ chưa đọc xong sổ thành tựu, thử lại sau vài giây.");
            return;
        }
        // Rewards go through the server inventory. Without it the request is refused before any
        // tier is marked claimed.
        if (string.IsNullOrEmpty(serverInventoryJson))
        {
            TargetNotifyClient(Owner, "Máy chủ chưa nạp xong kho đồ, thử lại sau!");
            return;
        }

        // Counts are refreshed first so that tiers reached just now can be claimed in this same
        // call.
        CapNhatGiaTriThanhTuu();
        ThanhTuuConfig cauHinh = ThanhTuuConfig.Lay();

        long tongXu = 0L;
        long tongKimCuong = 0L;
        int soBac = 0;
        bool coDoVaoBaLo = false;
        // doDaVao sums, per item name, what actually entered the backpack, for the notice.
        // doGuiThu keeps the leftover amounts that must be mailed.
        var doDaVao = new Dictionary<string, int>();
        var doGuiThu = new List<KeyValuePair<ItemData, int>>();

        foreach (ThanhTuuDinhNghia dinhNghia in cauHinh.danhSach)
        {
            if (dinhNghia == null) continue;
            // A negative loaiChon claims every type. Otherwise only definitions whose enum value
            // equals loaiChon are processed.
            if (loaiChon >= 0 && (int)dinhNghia.loai != loaiChon) continue;

            ThanhTuuMuc muc = LayMucThanhTuu(dinhNghia.loai);
            int bacDat = dinhNghia.BacDat(muc.dem);
            // Pays every reached but unclaimed tier, never past five. Example: if BacDat gives 3
            // and daNhan is 1, Qua(1) and Qua(2) are paid, daNhan ends at 3 and soBac rises by 2.
            while (muc.daNhan < bacDat && muc.daNhan < 5)
            {
                QuaBacThanhTuu qua = dinhNghia.Qua(muc.daNhan);
                muc.daNhan++;
                soBac++;
                // A tier with no reward is still marked claimed and still counted in soBac.
                if (qua == null) continue;

                // Negative reward values are clamped to zero so they cannot subtract currency.
                tongXu += Mathf.Max(0, qua.xu);
                tongKimCuong += Mathf.Max(0, qua.kimCuong);
                if (qua.vatPham == null) continue;

                foreach (QuaVatPham vatPham in qua.vatPham)
                {
                    if (vatPham == null || vatPham.item == null || vatPham.soLuong <= 0) continue;

                    // ServerAddItem returns how many units fit. Example: soLuong 10 and daThem 7
                    // put 7 into doDaVao and queue 3 for mail.
                    int daThem = ServerAddItem(vatPham.item, vatPham.soLuong);
                    if (daThem > 0)
                    {
                        coDoVaoBaLo = true;
                        doDaVao.TryGetValue(vatPham.item.itemName, out int cu);
                        doDaVao[vatPham.item.itemName] = cu + daThem;
                    }
                    if (daThem < vatPham.soLuong)
                        doGuiThu.Add(new KeyValuePair<ItemData, int>(vatPham.item, vatPham.soLuong - daThem));
                }
            }
        }

        // Nothing was claimable. The book is resent anyway so the client view matches the
        // refreshed counts.
        if (soBac == 0)
        {
            TargetNotifyClient(Owner, "Chưa có quà nào để nhận — cố thêm chút nữa nhé!");
            GuiThanhTuu();
            return;
        }

        // Caps the grant so the balance cannot pass int.MaxValue. Example: with coins at
        // 2,147,483,000 and tongXu at 1,000, only 647 is added.
        if (tongXu > 0L) AddCoins((int)Math.Min(tongXu, (long)int.MaxValue - coins.Value));
        if (tongKimCuong > 0L) AddDiamonds((int)Math.Min(tongKimCuong, (long)int.MaxValue - diamonds.Value));

        // Each leftover becomes its own mail carrying no currency. If there is no PlayerMailbox,
        // the leftover is only logged.
        PlayerMailbox hopThu = GetComponent<PlayerMailbox>();
        foreach (var phan in doGuiThu)
        {
            if (hopThu != null)
                hopThu.SendMail("Quà Sổ Thành Tựu", "Ba lô đầy nên phần quà thành tựu này gửi qua thư. Mở thư để nhận nhé!", 0, 0, phan.Key.itemName, phan.Value);
            else
                Debug.LogError($"[Thành Tựu] {accountUsername} đầy ba lô mà không có hòm thư — mất {phan.Value} {phan.Key.itemName}.");
        }

        // The score is recomputed after daNhan changed, and the state is saved before the client
        // is told.
        thanhTuu.diem = TinhDiemThanhTuu();
        thanhTuuBan = true;
        SaveToDatabase();
        // The full inventory is resent only when at least one item entered the backpack.
        if (coDoVaoBaLo) TargetLoadInventory(Owner, serverInventoryJson);

        var thongBao = new StringBuilder($"Nhận quà {soBac} bậc thành tựu:");
        if (tongXu > 0L) thongBao.Append($" +{tongXu:N0} xu");
        if (tongKimCuong > 0L) thongBao.Append($" · +{tongKimCuong:N0} kim cương");
        foreach (var mon in doDaVao) thongBao.Append($" · {mon.Value} {mon.Key}");
        if (doGuiThu.Count > 0) thongBao.Append(" · (phần còn lại đã gửi vào hòm thư)");
        TargetThanhTuuNhanQua(Owner, thongBao.ToString());

        Debug.Log($"[Thành Tựu] {accountUsername} nhận {soBac} bậc: {tongXu} xu, {tongKimCuong} KC, {doDaVao.Count} loại đồ, {doGuiThu.Count} gửi thư.");
        GuiThanhTuu();
    }

    /// <summary>Xin ngoại hình của các nhân vật theo tên (chặn spam 0.5 giây).</summary>
    [ServerRpc]
    public void CmdXinNgoaiHinh(string[] tenNhanVat)
    {
        if (tenNhanVat == null || tenNhanVat.Length == 0) return;
        // A per-player 0.5 second throttle uses unscaled time, so time-scale changes do not affect
        // it. Rejected calls are dropped silently.
        if (Time.unscaledTime < lanXinNgoaiHinh + 0.5f) return;
        lanXinNgoaiHinh = Time.unscaledTime;
        ThanhTuuServer.XinNgoaiHinh(this, tenNhanVat);
    }

    [TargetRpc]
    public void TargetNgoaiHinh(NetworkConnection conn, NgoaiHinhDong[] ds)
    {
        // A null array is replaced by an empty one, so subscribers never receive null.
        OnNgoaiHinh?.Invoke(ds ?? new NgoaiHinhDong[0]);
    }

    [ServerRpc]
    public void CmdXinBangVang()
    {
        ThanhTuuServer.XinBangVang(this);
    }

    [TargetRpc]
    private void TargetThanhTuu(NetworkConnection conn, string[] ids, long[] dem, int[] daNhan, int diem)
    {
        var goiTin = new ThanhTuuGoiTin { diem = diem };
        // ids, dem and daNhan are parallel arrays. Ids that do not parse as LoaiThanhTuu are
        // skipped, and a missing entry in a shorter array becomes 0.
        for (int i = 0; ids != null && i < ids.Length; i++)
        {
            if (!Enum.TryParse(ids[i], out LoaiThanhTuu loai)) continue;
            goiTin.dem[loai] = dem != null && i < dem.Length ? dem[i] : 0L;
            goiTin.daNhan[loai] = daNhan != null && i < daNhan.Length ? daNhan[i] : 0;
        }
        OnThanhTuu?.Invoke(goiTin);
    }

    [TargetRpc]
    private void TargetThanhTuuDatBac(NetworkConnection conn, string thongBao)
    {
        GameAudioManager.Play("level_up", 1f, 1f);
        GameNotice.Show(thongBao, GameNotice.Kind.Good);
    }

    [TargetRpc]
    private void TargetThanhTuuNhanQua(NetworkConnection conn, string thongBao)
    {
        GameAudioManager.Play("reward", 1f, 1f);
        GameNotice.Show(thongBao, GameNotice.Kind.Good);
    }

    [TargetRpc]
    public void TargetBangVang(NetworkConnection conn, BangVangDong[] dong, int hangCuaToi, int diemCuaToi)
    {
        OnBangVang?.Invoke(dong ?? new BangVangDong[0], hangCuaToi, diemCuaToi);
    }

    // ─── THUỐC ───

    [TargetRpc]
    private void TargetDoiThuoc(NetworkConnection conn, string chuoi)
    {
        // The timer state is replaced before OnThuocDoi fires, so listeners read the new values.
        hanThuocClient = DocChuoiThuoc(chuoi);
        OnThuocDoi?.Invoke();
    }

    // ─── SỰ KIỆN CUA KỀNH ───

    [TargetRpc]
    private void TargetCkTrangThai(NetworkConnection conn, bool chay, long ketThuc)
    {
        CuaKenhClient.NhanTrangThai(chay, ketThuc);
    }

    /// <summary>Nhận Kem Que miễn phí mỗi ngày ở Cô Bán Kem.</summary>
    [ServerRpc]
    public void CmdCkNhanKem()
    {
        // The throttle is checked before CkSanSang, and both must pass.
        if (CkChanSpam(1f) || !CkSanSang()) return;

        SuKienTetConfig suKien = SuKienTetConfig.Lay();
        // The player must be in the sceneDat scene and within tamVoi + 3 units of viTriGoc +
        // viTriOngDo.
        if (gameObject.scene.name != suKien.sceneDat
            || Vector2.Distance((Vector2)transform.position, suKien.viTriGoc + suKien.viTriOngDo) > suKien.tamVoi + 3f)
        {
            CkBao(L.S("Hãy lại gần Cô Bán Kem hơn!"));
            return;
        }

        CuaKenh.Nguoi nguoi = CkNguoi();
        if (nguoi == null) return;

        CuaKenhConfig cauHinh = CuaKenhConfig.Lay();
        CuaKenh.DemNgay dem = CuaKenh.Dem(nguoi);
        if (dem.nhanKem)
        {
            CkBao(L.S("Hôm nay bạn nhận kem rồi, mai quay lại nhé!"));
            return;
        }

        ItemData kem = ItemData.FindItem("HE_kem_que");
        if (kem == null)
        {
            CkBao("Thiếu dữ liệu Kem Que trên máy chủ.");
            return;
        }
        // Room for the full kemMienPhi amount is checked before the daily flag is set, so a full
        // backpack does not use up the day's claim.
        if (ServerChoTrongConLai(kem, cauHinh.kemMienPhi) < cauHinh.kemMienPhi)
        {
            CkBao(L.S("Ba lô không đủ chỗ cho {0} Kem Que! Dọn bớt rồi nhận lại.", cauHinh.kemMienPhi));
            return;
        }

        // The flag is stored through GhiDem before the items are added.
        dem.nhanKem = true;
        CuaKenh.GhiDem(nguoi, dem);
        CkThemKem(cauHinh.kemMienPhi);
        CkBao(L.S("Nhận {0} Kem Que! Mang tới cho Cua Kềnh ăn, hoặc tự ăn hồi máu.", cauHinh.kemMienPhi));
        GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 14f);
        CkGuiThongTin(false);
    }

    /// <summary>Ăn Kem Que ở ô ba lô viTri để hồi máu — không ăn quá số cần cho đầy máu.</summary>
    [ServerRpc]
    public void CmdCkAnKem(int viTri, string tenMon, int so)
    {
        if (CkChanSpam(0.4f)) return;

        CuaKenhConfig cauHinh = CuaKenhConfig.Lay();
        InventorySaveData kho = ParseServerInventory();
        // KhopMonTaiO checks the slot against the client-sent name before kho.items[viTri] is
        // read.
        if (!KhopMonTaiO(kho, viTri, tenMon)) return;

        ItemData mon = ItemData.FindItem(kho.items[viTri].itemName);
        if (!CuaKenhConfig.LaKem(mon)) return;

        // A gap of 0.5 or less is treated as full health.
        float mauThieu = maxHealth - CurrentHealth;
        if (mauThieu <= 0.5f)
        {
            CkBao(L.S("Máu đang đầy rồi."));
            return;
        }

        // The most that can be eaten is the number needed to fill health. Example: mauThieu 45 and
        // mauMoiKem 20 give ceil(2.25) = 3. The 0.1 floor keeps a zero or negative mauMoiKem from
        // dividing by zero.
        int canToiDa = Mathf.CeilToInt(mauThieu / Mathf.Max(0.1f, cauHinh.mauMoiKem));
        // The requested count is limited to what is needed and what is owned. The so <= 0 check
        // and the consume call reject whatever is left invalid.
        so = Mathf.Clamp(so, 1, Mathf.Min(canToiDa, ServerCountItem(mon.itemName)));
        if (so <= 0 || !ServerTryConsumeItem(mon.itemName, so)) return;

        // The client removes the same count only after the server has consumed it.
        TargetRemoveItemFromBackpack(Owner, mon.itemName, so);
        Heal(cauHinh.mauMoiKem * so);
        if (Owner != null && Owner.IsValid)
            TargetForceUpdateHealthUI(Owner, CurrentHealth, maxHealth);
        CkBao(L.S("Ăn {0} Kem Que, mát lạnh! +{1:0} máu.", so, cauHinh.mauMoiKem * so));
    }

    /// <summary>Cho Cua Kềnh ăn Kem Que: trừ kem và sức khỏe sự kiện, cộng điểm, giảm giận của cua.</summary>
    [ServerRpc]
    public void CmdCkChoAn()
    {
        // The throttle, then readiness, then distance to the CuaKenh target are checked in that
        // order before any state is read.
        if (CkChanSpam(0.5f) || !CkSanSang() || !CkGanCua()) return;

        CuaKenhConfig cauHinh = CuaKenhConfig.Lay();
        CuaKenh.Nguoi nguoi = CkNguoi();
        if (nguoi == null) return;

        CuaKenh.DemNgay dem = CuaKenh.Dem(nguoi);
        // Feeding is capped at anToiDaNgay per day, counted through dem.an.
        if (dem.an >= cauHinh.anToiDaNgay)
        {
            CkBao(L.S("Hôm nay bạn đã cho cua ăn đủ {0} lần rồi.", cauHinh.anToiDaNgay));
            return;
        }

        string tenKem = ItemData.FindItem("HE_kem_que")?.itemName;
        if (string.IsNullOrEmpty(tenKem)) return;

        if (ServerCountItem(tenKem) < cauHinh.kemMoiLan)
        {
            CkBao(L.S("Cần đủ {0} Kem Que mỗi lần cho ăn.", cauHinh.kemMoiLan));
            return;
        }
        // SkkDu is checked before any Kem Que is consumed, so a failure costs nothing. SkkTru runs
        // only after the consume succeeds.
        if (!SkkDu(SucKhoeSuKienConfig.Lay().cuaChoAn, 1)) return;
        if (!ServerTryConsumeItem(tenKem, cauHinh.kemMoiLan)) return;

        TargetRemoveItemFromBackpack(Owner, tenKem, cauHinh.kemMoiLan);
        SkkTru(SucKhoeSuKienConfig.Lay().cuaChoAn, 1);
        dem.an++;
        CuaKenh.GhiDem(nguoi, dem);
        // Records the current CuaKenh.LuotCua on nguoi, then adds diemAn points and reduces anger
        // by giamGianAn.
        nguoi.luotDaAn = CuaKenh.LuotCua;
        CuaKenh.CongDiem(nguoi, cauHinh.diemAn);
        TargetCkKetQua(Owner, -1, -1, 2, cauHinh.diemAn);
        CuaKenh.TruGian(this, cauHinh.giamGianAn, false);
        CkGuiThongTin(false);
    }
}
