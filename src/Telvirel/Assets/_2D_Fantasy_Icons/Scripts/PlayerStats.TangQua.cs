using FishNet.Object;

// Tặng quà qua hòm thư: nhớ ngày game lần cuối đã tặng (mỗi ngày game 1 lần), lưu ở accounts.gift_day.
public partial class PlayerStats : NetworkBehaviour
{
    [System.NonSerialized] private int ngayTangQuaCuoi = int.MinValue;   // MinValue = chưa đọc CSDL

    private int LayNgayTangQuaCuoi()
    {
        // The database is read only while the sentinel is still set. If DatabaseManager is
        // missing, the sentinel is returned.
        if (ngayTangQuaCuoi == int.MinValue && DatabaseManager.Instance != null)
            ngayTangQuaCuoi = DatabaseManager.Instance.DocNgayTangQua(accountUsername);
        return ngayTangQuaCuoi;
    }

    private bool GhiNgayTangQuaCuoi(int ngay)
    {
        if (DatabaseManager.Instance == null || !DatabaseManager.Instance.GhiNgayTangQua(accountUsername, ngay)) return false;
        // The cache is updated only after the database write succeeds.
        ngayTangQuaCuoi = ngay;
        return true;
    }
}
