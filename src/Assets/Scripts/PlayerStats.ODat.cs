using FishNet.Connection;
using FishNet.Object;

// Ô đất thế giới qua mạng (ODatMang): lệnh cuốc/gieo/tưới/bón/phá/thu, xin/bỏ xem trạng thái ô của một map.
public partial class PlayerStats : NetworkBehaviour
{
    // C -> S: thao tác trên ô số <ma> của scene <scene> (hanhDong = FarmInteraction.HanhDong)
    [ServerRpc]
    public void CmdODat(string scene, int ma, byte hanhDong, string thamSo)
    {
        ODatMang.Lenh(this, scene, ma, hanhDong, thamSo);
    }

    // C -> S: xin trạng thái mọi ô của map vừa vào (và nhận thay đổi về sau)
    [ServerRpc]
    public void CmdODatXem(string scene)
    {
        ODatMang.Xem(this, scene);
    }

    // C -> S: thôi xem map (map đã gỡ ở client)
    [ServerRpc]
    public void CmdODatBo(string scene)
    {
        ODatMang.BoXem(this, scene);
    }

    // S -> C: gói trạng thái ô (moDau/ketThuc đánh dấu lượt gửi toàn bộ map)
    [TargetRpc]
    public void TargetODat(NetworkConnection conn, string scene, byte[] goi, bool moDau, bool ketThuc)
    {
        ODatMang.NhanGoi(scene, goi, moDau, ketThuc);
    }

    // S -> C: hiệu ứng thao tác trên một ô cho người đứng gần
    [TargetRpc]
    public void TargetODatHieuUng(NetworkConnection conn, string scene, int ma, byte loai, string chu)
    {
        ODatMang.NhanHieuUng(scene, ma, loai, chu);
    }
}
