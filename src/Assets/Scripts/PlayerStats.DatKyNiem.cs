/*
 * Server RPCs forward each land action from a client to the matching static DatKyNiemServer
 * method, with this player as the first argument and the client's values passed on unchanged.
 * Target RPCs carry results back to one connection: a raw byte packet, an overview record, or a
 * destination point. Each forwarding call and each event invocation sits in a try/catch, so an
 * exception is logged with the action's name instead of escaping the RPC.
 */
using FishNet.Object;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using TMPro;
public partial class PlayerStats : NetworkBehaviour
{
    // ==========================================
    //          HỆ THỐNG ĐẤT KỶ NIỆM
    // ==========================================
    [ServerRpc]
    public void CmdDkGieoNhanh(string hat)
    {
        try { DatKyNiemServer.GieoNhanh(this, hat); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] GieoNhanh: {e}"); }
    }
    [ServerRpc]
    public void CmdDkTuoiNhanh(int idManh)
    {
        // The id goes to the server logic with no range check in this method.
        try { DatKyNiemServer.TuoiNhanh(this, idManh); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] TuoiNhanh: {e}"); }
    }
    [ServerRpc]
    public void CmdDkThuNhanh(int idManh)
    {
        try { DatKyNiemServer.ThuNhanh(this, idManh); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] ThuNhanh: {e}"); }
    }
    /// <summary>
    /// BonPhan and Thu take both a plot id and the value o, while BoOTrong below takes only o.
    /// </summary>
    [ServerRpc]
    public void CmdDkBonPhan(int idManh, int o)
    {
        try { DatKyNiemServer.BonPhan(this, idManh, o); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] BonPhan: {e}"); }
    }
    [ServerRpc]
    public void CmdDkThu(int idManh, int o)
    {
        try { DatKyNiemServer.Thu(this, idManh, o); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] Thu: {e}"); }
    }
    [ServerRpc]
    public void CmdDkBoOTrong(int o)
    {
        try { DatKyNiemServer.BoOTrong(this, o); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] BoOTrong: {e}"); }
    }
    [ServerRpc]
    public void CmdDkThaThu(string vatPham)
    {
        try { DatKyNiemServer.ThaThu(this, vatPham); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] ThaThu: {e}"); }
    }
    [ServerRpc]
    public void CmdDkVatNuoi(int idManh, int vatId)
    {
        try { DatKyNiemServer.VatNuoi(this, idManh, vatId); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] VatNuoi: {e}"); }
    }
    [ServerRpc]
    public void CmdDkChoAn(int soLuong)
    {
        try { DatKyNiemServer.ChoAn(this, soLuong); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] ChoAn: {e}"); }
    }

    /// <summary>
    /// The bool them is passed through as is, and ChoPhep receives it to choose between its cases.
    /// </summary>
    [ServerRpc]
    public void CmdDkChoPhep(string ten, bool them)
    {
        try { DatKyNiemServer.ChoPhep(this, ten, them); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] ChoPhep: {e}"); }
    }
    [ServerRpc]
    public void CmdDkAdminDatLai(int id)
    {
        try { DatKyNiemServer.AdminDatLai(this, id); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] AdminDatLai: {e}"); }
    }
    [ServerRpc]
    public void CmdDkAdminKhoaXay(int id, int soNgay)
    {
        try { DatKyNiemServer.AdminKhoaXay(this, id, soNgay); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] AdminKhoaXay: {e}"); }
    }

    /// <summary>
    /// The packet is handed on without being read, and the ?. means nothing happens if OnDkManh has
    /// no subscribers.
    /// </summary>
    [TargetRpc]
    public void TargetDkManh(FishNet.Connection.NetworkConnection conn, byte[] goi)
    {
        try { OnDkManh?.Invoke(goi); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] Vẽ mảnh: {e}"); }
    }
    [TargetRpc]
    public void TargetDkTongQuan(FishNet.Connection.NetworkConnection conn,
        int[] ids, string[] ten, bool[] kyNiem, int daBan, int giaXu, int manhCuaToi,
        bool daNap, int manhNguoiAy)
    {
        // A null array becomes a zero-length one, so a null ten gives ten.Length == 0 and readers
        // need no null check.
        var tq = new DkTongQuan
        {
            ids = ids ?? new int[0],
            ten = ten ?? new string[0],
            kyNiem = kyNiem ?? new bool[0],
            daBan = daBan,
            giaXu = giaXu,
            manhCuaToi = manhCuaToi,
            daNap = daNap,
            manhNguoiAy = manhNguoiAy,
        };
        // The overview is stored before the event fires, so DkTongQuanGanNhat holds it even if a
        // handler throws.
        DkTongQuanGanNhat = tq;
        try { OnDkTongQuan?.Invoke(tq); }
        catch (System.Exception e) { Debug.LogError($"[Đất Kỷ Niệm] Tổng quan: {e}"); }
    }
    /// <summary>
    /// Unlike the other RPCs here, this one has no try/catch around its call.
    /// </summary>
    [TargetRpc]
    public void TargetDkDiToi(FishNet.Connection.NetworkConnection conn, Vector3 dich) { DkDiToiTaiCho(dich); }
}
