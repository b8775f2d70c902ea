using System;
using FishNet.Object;

// Teencode: các sự kiện phía client, do các TargetTc* (PlayerStats.TeencodeVaSuuTam.cs) phát cho giao diện.
public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// These events are static, so all PlayerStats instances share one set of listeners. Each is
    /// raised only by its matching TargetTc* RPC, and listeners must unsubscribe themselves.
    /// </summary>
    public static event Action<TcViDong> OnTcVi;
    public static event Action<int, int, TcBaiDong[], bool> OnTcBai;       // loại, trang, bài, hết
    public static event Action<TcBaiDong> OnTcBaiCapNhat;
    public static event Action<long, TcBlDong[]> OnTcBinhLuan;
    public static event Action<TcHoSoDong> OnTcHoSo;
    public static event Action<TcShopDong[]> OnTcShop;
    public static event Action<TcPkDong> OnTcPk;
    public static event Action<TcBxhDong[]> OnTcBxh;
    public static event Action<TcGiaoDienDong> OnTcGiaoDien;
    public static event Action OnTcDaDang;
    public static event Action<int[], int[]> OnTcKho;                      // id đồ, số lượng
}
