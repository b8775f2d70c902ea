using System;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Broadcast;
using FishNet.Transporting;

/// <summary>Sự Kiện Hoa — 8/3 và 20/10 (Cô Bán Hoa). Lớp trạng thái phía Server: dịp nào đang chạy,
/// thời hạn, tổng số bó hoa đã tặng, và các lệnh Admin bật/gia hạn/kết thúc.</summary>
public static class SuKienHoa
{
    const string MA = "hoa";

    /// <summary>
    /// daNap makes DamBao load only once. tongBan marks that TongBo changed since the last write;
    /// Nhip clears it when it saves.
    /// </summary>
    static bool daNap, tongBan;

    /// <summary>Mốc bắt đầu đợt đang chạy (giây Unix)</summary>
    public static long Dot { get; private set; }
    public static long KetThuc { get; private set; }
    /// <summary>1 = 8/3, 2 = 20/10, hoặc 0 = không diễn ra</summary>
    public static int Dip { get; private set; }
    /// <summary>Số bó hoa đã được tặng trong đợt</summary>
    public static long TongBo { get; private set; }

    /// <summary>
    /// After the end time passes, Dip stays above 0 until Chot runs, so for a few seconds DangChay
    /// is false while Dip is still set.
    /// </summary>
    public static bool DangChay => daNap && Dip > 0 && KetThuc > SuKienTetConfig.BayGioUnix();

    /// <summary>Nạp trạng thái một lần và tạo <see cref="SuKienHoaServer"/> lo phần nhịp giờ</summary>
    public static void DamBao()
    {
        // With no DatabaseManager, daNap stays false, so a later call retries the load and no
        // timer object is created yet.
        if (daNap || DatabaseManager.Instance == null) return;
        daNap = true;
        var t = DatabaseManager.Instance.SuKienDocTrangThai(MA);
        // With no stored row, everything stays 0, which means the event is off.
        if (t.co) { Dot = t.dot; KetThuc = t.ketThuc; Dip = t.trangThai; TongBo = t.tongLoc; }

        var go = new GameObject("[SuKienHoaServer]");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<SuKienHoaServer>();
        Debug.Log($"[Sự Kiện Hoa] Nạp trạng thái: dịp={Dip}, đợt={Dot}, hết={KetThuc}, bó={TongBo}");
    }

    /// <summary>Cộng thêm một bó hoa được tặng và đánh dấu để <see cref="SuKienHoaServer"/> ghi lại.</summary>
    public static void CongBo() { TongBo++; tongBan = true; }

    // === ADMIN ===

    public static string AdminBat(int dip, int soNgay)
    {
        DamBao();
        if (DangChay) return "Sự kiện Hoa đang chạy rồi. Dùng Gia hạn hoặc Kết thúc.";
        // Each check calls DamBao first so the other event's state is loaded before its DangChay
        // is read, since they share one NPC spot.
        SuKienTet.DamBao(); if (SuKienTet.DangChay) return "Sự kiện Tết đang chạy (cùng chỗ đứng NPC) — kết thúc Tết trước đã.";
        GioTo.DamBao(); if (GioTo.DangChay) return "Sự kiện Giỗ Tổ đang chạy (cùng chỗ đứng NPC) — kết thúc Giỗ Tổ trước đã.";
        TraoCo.DamBao(); if (TraoCo.DangChay) return "Sự kiện Trao Cờ 30/4 đang chạy (cùng chỗ đứng NPC) — kết thúc Trao Cờ trước đã.";
        CuaKenh.DamBao(); if (CuaKenh.DangChay) return "Sự kiện Hè Cua Kềnh đang chạy (cùng chỗ đứng NPC) — kết thúc Cua Kềnh trước đã.";
        TrungThu.DamBao(); if (TrungThu.DangChay) return "Sự kiện Trung Thu đang chạy (cùng chỗ đứng NPC) — kết thúc Trung Thu trước đã.";
        Halloween.DamBao(); if (Halloween.DangChay) return "Sự kiện Halloween đang chạy (cùng chỗ đứng NPC) — kết thúc Halloween trước đã.";
        GiangSinh.DamBao(); if (GiangSinh.DangChay) return "Sự kiện Giáng Sinh đang chạy (cùng chỗ đứng NPC) — kết thúc Giáng Sinh trước đã.";
        // Dip > 0 here means the last round expired but was never closed. Closing it first saves
        // its final total and announces it before the values are reset.
        if (Dip > 0) Chot();

        // Any value other than 2 is treated as 1.
        dip = dip == 2 ? 2 : 1;
        var cfg = SuKienHoaConfig.Lay();
        // Zero or negative uses the config default. Larger values are capped, e.g. 200 becomes
        // 120.
        soNgay = soNgay > 0 ? Mathf.Min(soNgay, 120) : cfg.soNgayMacDinh;

        long bay = SuKienTetConfig.BayGioUnix();
        Dot = bay;
        // The long cast keeps the product from overflowing int, e.g. 15 days = 1,296,000 seconds.
        KetThuc = bay + soNgay * (long)86400;
        Dip = dip;
        TongBo = 0;

        // Lets the new round send its one-day warning again.
        SuKienHoaServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, Dip, 0, true);

        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Cô Bán Hoa đã về {SuKienTet.TenScene(SuKienTetConfig.Lay().sceneDat)}! Sự kiện {SuKienHoaConfig.TenDip(Dip)} bắt đầu, kéo dài {soNgay} ngày. "
            + "Gói bó hoa rồi tặng các bạn nữ — cả hai cùng nhận quà, có cả Bí Kíp hành động và Vé vào map!");
        return $"Đã BẬT sự kiện {SuKienHoaConfig.TenDip(Dip)} {soNgay} ngày.";
    }

    public static string AdminGiaHan(int soNgay)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Hoa không chạy, không gia hạn được.";
        // Clamped to 1..60 and added to the current end, not to now, e.g. 5 days left + 10 = 15
        // days left.
        soNgay = Mathf.Clamp(soNgay, 1, 60);
        KetThuc += soNgay * 86400L;
        SuKienHoaServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, Dip, TongBo, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Sự kiện {SuKienHoaConfig.TenDip(Dip)} được gia hạn thêm {soNgay} ngày!");
        return $"Đã gia hạn {soNgay} ngày.";
    }

    public static string AdminKetThuc()
    {
        DamBao();
        if (Dip <= 0) return "Sự kiện Hoa không chạy.";
        Chot();
        return "Đã KẾT THÚC sự kiện Hoa.";
    }

    public static string AdminTrangThai()
    {
        DamBao();
        // Dip > 0 while not running means the time is up and the next Nhip will call Chot.
        if (!DangChay) return Dip <= 0 ? "Sự kiện Hoa đang TẮT." : "Sự kiện Hoa đã hết giờ, đang chờ chốt.";
        long con = KetThuc - SuKienTetConfig.BayGioUnix();
        // For example, con = 90000 shows 1 day 1 hour.
        return $"{SuKienHoaConfig.TenDip(Dip)} · còn {con / 86400} ngày {(con % 86400) / 3600} giờ · đã tặng {TongBo:N0} bó hoa";
    }

    public static void Chot()
    {
        if (Dip <= 0 || DatabaseManager.Instance == null) return;
        // The name is read before Dip is zeroed, because TenDip(0) returns the 8/3 name.
        string ten = SuKienHoaConfig.TenDip(Dip);
        // Dip is zeroed before the write so the stored row records the round as ended.
        Dip = 0;
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, Dip, TongBo, true);
        ChatTheGioi($"Sự kiện {ten} đã khép lại với {TongBo:N0} bó hoa được trao. Cảm ơn mọi người, hẹn gặp lại dịp sau!");

        // Bó hoa đã gói nhưng chưa tặng thì mất khi sự kiện kết thúc.
        foreach (var s in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (s != null && s.IsServerInitialized) { s.HoaDonBoHoa(true); s.HoaGuiTrangThai(); }
    }

    // === GIỜ ===

    /// <summary>Gọi mỗi ~5 giây từ <see cref="SuKienHoaServer"/> — chịu cả việc ghi TongBo nền lẫn
    /// chốt dịp khi hết giờ</summary>
    internal static void Nhip()
    {
        if (!daNap) return;

        // Closing comes first, and the return skips the background write because Chot already
        // saved TongBo.
        if (Dip > 0 && SuKienTetConfig.BayGioUnix() >= KetThuc) { Chot(); return; }

        if (Dip > 0 && tongBan && DatabaseManager.Instance != null)
        {
            // The flag is cleared before the write, so a CongBo during the write marks a new
            // change.
            tongBan = false;
            DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, Dip, TongBo, false);
        }
    }

    internal static long ConLaiGiay => Dip > 0 ? KetThuc - SuKienTetConfig.BayGioUnix() : 0;

    public static void GuiTrangThaiChoMoiNguoi()
    {
        foreach (var s in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (s != null && s.IsServerInitialized) s.HoaGuiTrangThai();
    }
    public static void ChatTheGioi(string cau)
    {
        var m = FishNet.InstanceFinder.ServerManager; if (m == null || string.IsNullOrEmpty(cau)) return;
        m.Broadcast(new WorldChatBroadcastMsg { senderName = "Cô Bán Hoa", message = cau });
        Debug.Log("[Sự Kiện Hoa] " + cau);
    }

    // === BỐC QUÀ ===

    /// <summary>Bốc theo trọng số ở từng món (<see cref="SuKienHoaConfig.NhomQua.mon"/>)</summary>
    public static string BocTrongSo(List<SuKienHoaConfig.MonTrongSo> ds)
    {
        // Negative weights count as zero. If all weights are zero, r is 0 and the first item is
        // returned.
        float tong = 0f; foreach (var d in ds) tong += Mathf.Max(0f, d.trongSo);
        float r = UnityEngine.Random.value * tong;
        // The last item is the fallback when float rounding leaves r slightly above 0. An empty
        // list returns null.
        foreach (var d in ds) { r -= Mathf.Max(0f, d.trongSo); if (r <= 0f) return d.ten; }
        return ds.Count > 0 ? ds[ds.Count - 1].ten : null;
    }

    /// <summary>Bốc một nhóm theo tỉ lệ của từng nhóm (<see cref="SuKienHoaConfig.NhomQua.tiLe"/>)</summary>
    public static SuKienHoaConfig.NhomQua BocNhom(List<SuKienHoaConfig.NhomQua> ds)
    {
        float tong = 0f; foreach (var d in ds) tong += Mathf.Max(0f, d.tiLe);
        float r = UnityEngine.Random.value * tong;
        foreach (var d in ds) { r -= Mathf.Max(0f, d.tiLe); if (r <= 0f) return d; }
        // The list must not be empty, because an empty list indexes -1 and throws.
        return ds[ds.Count - 1];
    }
}

/// <summary>Tác vụ giờ — mỗi 5 giây chốt đợt khi hết giờ, ghi TongBo và nhắc trước một ngày.</summary>
public class SuKienHoaServer : MonoBehaviour
{
    /// <summary>
    /// Starts at 0, so the first Update runs a tick at once.
    /// </summary>
    float hen;
    /// <summary>
    /// Static and not stored, so it resets whenever the server process restarts.
    /// </summary>
    static bool daNhac;

    public static void DatLaiNhac() => daNhac = false;

    void Update()
    {
        if (Time.unscaledTime < hen) return;
        // unscaledTime keeps ticks running when Time.timeScale is 0.
        hen = Time.unscaledTime + 5f;
        try
        {
            SuKienHoa.Nhip();

            // Warns once, when 86400 seconds or fewer remain.
            if (SuKienHoa.DangChay && !daNhac && SuKienHoa.ConLaiGiay <= 86400)
            {
                daNhac = true;
                SuKienHoa.ChatTheGioi("Còn 1 ngày nữa Cô Bán Hoa về quê! Bó hoa chưa tặng sẽ héo mất khi hết sự kiện, tặng nhanh nhé.");
            }
        }
        catch (Exception e) { Debug.LogError("[Sự Kiện Hoa] Nhịp: " + e); }
    }
}
