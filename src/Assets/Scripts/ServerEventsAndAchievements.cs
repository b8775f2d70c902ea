using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Thông Báo Máy Chủ Sắp Tắt - Countdown nội bộ 10s (gửi qua WorldChat broadcast)
/// </summary>
public class TatMayDeReset : MonoBehaviour
{
    /// <summary>
    /// With steps of 5 seconds, a value of 10 gives announcements at 10 and 5, then the shutdown.
    /// </summary>
    private const int GIAY_DEM_NGUOC = 10;

    public static bool DangChay { get; private set; }

    /// <summary>
    /// Thông báo nội bộ đếm 10s rồi gửi qua WorldChat broadcast
    /// mauThongBao: "Server sẽ reset trong {0} giây..." - {0} sẽ được thay thành số giây thực tế
    /// </summary>
    public static void BatDau(string mauThongBao)
    {
        // This never resets, because the process quits at the end, so only the first call starts a
        // countdown.
        if (DangChay) return;
        DangChay = true;

        var go = new GameObject("[TatMayDeReset]");
        // Kept across scene loads so that a scene change does not stop the coroutine.
        DontDestroyOnLoad(go);
        var runner = go.AddComponent<TatMayDeReset>();
        runner.StartCoroutine(runner.Chay(mauThongBao));
    }

    IEnumerator Chay(string mau)
    {
        int con = GIAY_DEM_NGUOC;
        while (con > 0)
        {
            // Gửi qua WorldChat broadcast
            BaoToanServer(string.Format(mau, con));
            // Uses real time, so Time.timeScale does not affect the countdown.
            yield return new WaitForSecondsRealtime(Mathf.Min(5, con));
            con -= 5;
        }

        // Ngắt phiên đăng nhập của tất cả client (chống đăng nhập lại ngay sau reset)
        AuthManager.HuyTatCaPhien();
        // Đá toàn bộ client; danh sách tạo mới mỗi lần duyệt vì Disconnect tự gỡ client khỏi từ điển
        if (InstanceFinder.ServerManager != null)
        {
            foreach (NetworkConnection c in new List<NetworkConnection>(InstanceFinder.ServerManager.Clients.Values))
                if (c != null && c.IsActive && !c.IsLocalClient) c.Disconnect(true);
        }
        // Waits 3 seconds after the kicks before the save wait and the quit.
        yield return new WaitForSecondsRealtime(3f);
        Debug.LogWarning("[Admin] Tắt server để reset. BẬT LẠI SERVER để hoàn tất việc xoá dữ liệu.");
        if (DatabaseManager.Instance != null) DatabaseManager.Instance.ChoGhiXong(15);
        Application.Quit();
    }

    private static void BaoToanServer(string cau)
    {
        if (InstanceFinder.ServerManager == null) return;
        InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
        {
            senderName = "[Hệ Thống]",
            message = cau
        });
    }
}

/// <summary>
/// Bộ giám sát trên server, mỗi khung hình gọi kiểm tra hoàn kho.
/// </summary>
internal class GiamSatHoanKho : MonoBehaviour
{
    private static GiamSatHoanKho inst;

    /// <summary>
    /// Gắn bộ giám sát nếu server chưa có.
    /// </summary>
    public static void DamBao()
    {
        if (inst != null) return; // instance check
        var go = new GameObject("[GiamSatHoanKho]"); // create watcher GameObject
        DontDestroyOnLoad(go);
        inst = go.AddComponent<GiamSatHoanKho>(); // attach watcher component
    }

    private void Update()
    {
        PlayerStats.KiemTraHoanKho(); // per-frame polling
    }

    private void OnDestroy()
    {
        if (inst == this) inst = null; // release static reference
    }
}

/// <summary>
/// Gói dữ liệu thành tựu client nhận được
/// </summary>
public class ThanhTuuGoiTin
{
    public readonly Dictionary<LoaiThanhTuu, long> dem = new Dictionary<LoaiThanhTuu, long>();
    public readonly Dictionary<LoaiThanhTuu, int> daNhan = new Dictionary<LoaiThanhTuu, int>();
    public int diem;

    /// <summary>
    /// A type with no entry counts as 0.
    /// </summary>
    public long Dem(LoaiThanhTuu l) => dem.TryGetValue(l, out long v) ? v : 0L;
    public int DaNhan(LoaiThanhTuu l) => daNhan.TryGetValue(l, out int v) ? v : 0;

    public int SoQuaCho(ThanhTuuConfig c)
    {
        int n = 0;
        foreach (var d in c.danhSach)
            if (d != null) n += Mathf.Max(0, d.BacDat(Dem(d.loai)) - DaNhan(d.loai));
        return n;
    }
}
