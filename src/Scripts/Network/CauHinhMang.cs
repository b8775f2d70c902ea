using FishNet;
using FishNet.Managing;
using UnityEngine;

/// <summary>
/// Cấu hình mạng áp 1 lần, để chỉnh ở ĐÂY thay vì tìm lại trong Inspector.
///  - MTU reserve 6 byte: chỉ đặt khi socket CHƯA mở.
///  - Timeout client từ xa: 180 giây.
/// </summary>
public static class CauHinhMang
{
    public const int CHUA_MTU = 6;
    public const ushort GIAY_CHO = 180;

    public static void ApDung()
    {
        NetworkManager mang = InstanceFinder.NetworkManager;
        // Without a NetworkManager nothing is applied.
        if (mang == null) return;

        // MTU chỉ đổi được ở socket CHƯA mở.
        if (!mang.IsServerStarted && !mang.IsClientStarted
            && mang.TransportManager != null
            && mang.TransportManager.GetMTUReserve() != CHUA_MTU)
            mang.TransportManager.SetMTUReserve(CHUA_MTU);

        if (mang.ServerManager != null)
            mang.ServerManager.SetRemoteClientTimeout(RemoteTimeoutType.Development,
                                                      GIAY_CHO);
    }
}
