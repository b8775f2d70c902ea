using FishNet.Object;

// Đá khảm: kết quả khảm / ghép / phân giải về bảng KhamDaUI (không mở bảng thì hiện thông báo chung).
public partial class PlayerStats : NetworkBehaviour
{
    private void HienKetQuaDa(int loai, bool thanhCong, string thongBao)
    {
        if (KhamDaUI.Instance != null) KhamDaUI.Instance.NhanKetQua(loai, thanhCong, thongBao);
        else TargetNotifyClientLocal(thongBao);
    }
}
