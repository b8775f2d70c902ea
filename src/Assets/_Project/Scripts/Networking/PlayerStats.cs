/*
 * Adds server RPCs to the networked player component; each runs on the server when a client calls
 * it and passes this PlayerStats and its arguments straight to the matching static method on
 * TeencodeServer. These methods keep no state and do no checks of their own. Each call has its own
 * try/catch, so an exception is logged with a tag naming the operation and does not escape the RPC
 * handler.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using MySql.Data.MySqlClient;
using System;

public partial class PlayerStats : NetworkBehaviour {

    // ========== TẦNG 20: TEENCODE — BẢNG TIN DIỄN ĐÀN ==========

    [ServerRpc] public void CmdTcXoaBai(long id) { try { TeencodeServer.XoaBai(this, id); } catch (Exception e) { Debug.LogError($"[Teencode] XoaBai: {e}"); } }
    [ServerRpc] public void CmdTcTim(long id) { try { TeencodeServer.Tim(this, id); } catch (Exception e) { Debug.LogError($"[Teencode] Tim: {e}"); } }
    [ServerRpc] public void CmdTcTheoDoi(string ten, bool theo) { try { TeencodeServer.TheoDoi(this, ten, theo); } catch (Exception e) { Debug.LogError($"[Teencode] TheoDoi: {e}"); } }
    [ServerRpc] public void CmdTcHoSo(string ten) { try { TeencodeServer.HoSo(this, ten); } catch (Exception e) { Debug.LogError($"[Teencode] HoSo: {e}"); } }
    /// <summary>
    /// The icon array is forwarded exactly as received, so it may be null or of any length; nothing
    /// here limits its size.
    /// </summary>
    [ServerRpc] public void CmdTcBinhLuan(long id, byte[] icon) { try { TeencodeServer.BinhLuan(this, id, icon); } catch (Exception e) { Debug.LogError($"[Teencode] BinhLuan: {e}"); } }
    /// <summary>
    /// The third argument is fixed to null, so a client cannot set it through this RPC.
    /// </summary>
    [ServerRpc] public void CmdTcXinBinhLuan(long id) { try { TeencodeServer.XinBinhLuan(this, id, null); } catch (Exception e) { Debug.LogError($"[Teencode] XinBinhLuan: {e}"); } }
    [ServerRpc] public void CmdTcBaoCao(long id) { try { TeencodeServer.BaoCao(this, id); } catch (Exception e) { Debug.LogError($"[Teencode] BaoCao: {e}"); } }
    [ServerRpc] public void CmdTcDoan(long id, string dapAn) { try { TeencodeServer.Doan(this, id, dapAn); } catch (Exception e) { Debug.LogError($"[Teencode] Doan: {e}"); } }
    [ServerRpc] public void CmdTcDayBai(long id) { try { TeencodeServer.DayBai(this, id); } catch (Exception e) { Debug.LogError($"[Teencode] DayBai: {e}"); } }

    /// <summary>
    /// Both values come unchecked from the client, so a zero or negative soDonVi reaches DoiRuby
    /// unchanged.
    /// </summary>
    [ServerRpc] public void CmdTcDoiRuby(bool kimCuong, int soDonVi) { try { TeencodeServer.DoiRuby(this, kimCuong, soDonVi); } catch (Exception e) { Debug.LogError($"[Teencode] DoiRuby: {e}"); } }

    [ServerRpc] public void CmdTcShop() { try { TeencodeServer.Shop(this); } catch (Exception e) { Debug.LogError($"[Teencode] Shop: {e}"); } }
    [ServerRpc] public void CmdTcMua(int doId) { try { TeencodeServer.Mua(this, doId); } catch (Exception e) { Debug.LogError($"[Teencode] Mua: {e}"); } }
    [ServerRpc] public void CmdTcGiaoDien() { try { TeencodeServer.GiaoDien(this); } catch (Exception e) { Debug.LogError($"[Teencode] GiaoDien: {e}"); } }
    [ServerRpc] public void CmdTcMuaGiaoDien(int id) { try { TeencodeServer.MuaGiaoDien(this, id); } catch (Exception e) { Debug.LogError($"[Teencode] MuaGiaoDien: {e}"); } }
    /// <summary>
    /// Because loai is a byte, a client can only send 0 to 255 here, but id is any int.
    /// </summary>
    [ServerRpc] public void CmdTcDungGiaoDien(byte loai, int id) { try { TeencodeServer.DungGiaoDien(this, loai, id); } catch (Exception e) { Debug.LogError($"[Teencode] DungGiaoDien: {e}"); } }
    /// <summary>
    /// The log tag reads Kho even though the method called is GuiKho.
    /// </summary>
    [ServerRpc] public void CmdTcKho() { try { TeencodeServer.GuiKho(this); } catch (Exception e) { Debug.LogError($"[Teencode] Kho: {e}"); } }

    // ========== PHÒNG PK ==========
    [ServerRpc] public void CmdTcPkVao() { try { TeencodeServer.PkVao(this); } catch (Exception e) { Debug.LogError($"[Teencode] PkVao: {e}"); } }
    /// <summary>
    /// The flag passed to PkRoi is always false when a client triggers this call.
    /// </summary>
    [ServerRpc] public void CmdTcPkRoi() { try { TeencodeServer.PkRoi(this, false); } catch (Exception e) { Debug.LogError($"[Teencode] PkRoi: {e}"); } }
}
