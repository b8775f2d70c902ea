/*
 * Carries the network calls for a player object: requests a client sends to the server about the
 * Kd actions, and replies the server sends back to one client to update its local UI. Each call is
 * split into three parts: a writer that checks state, serializes the arguments into a pooled
 * writer and sends them under a fixed numeric id; a reader that deserializes the same fields in
 * the same order on the receiving side; and a logic method that does the work. Server-bound
 * requests reach their logic only when the sending connection owns this object, and then hand off
 * to static methods on KetDuyenServer. Several of them first return early when KdQuaNhanh() is
 * true. Replies are dispatched on the client to HuongDanUI, KetDuyenUI or BangDuyenRaldavexTruong.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;


public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// Sends buoc and xemLai to the client behind conn. It can only run on an initialized server;
    /// elsewhere it logs a warning and sends nothing.
    /// </summary>
    private void RpcWriter___Target_TargetHdTrangThai___338960014(NetworkConnection conn, int buoc, bool xemLai)
    {
        if (!base.IsServerInitialized)
        {
            // The return after the warning means no writer is taken from the pool, so nothing
            // needs to be stored back on this path.
            base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        // Channel 0 is FishNet's reliable channel, so the message is delivered and not silently
        // dropped.
        Channel channel = 0;
        // The writer is borrowed from a shared pool and handed back by Store() once the send has
        // completed. It must not be touched after that.
        PooledWriter pooledWriter = WriterPool.Retrieve();
        // Field order is the wire format: the Int32 goes first and the Boolean second, and the
        // reader below reads them back in exactly this order.
        pooledWriter.WriteInt32(buoc);
        pooledWriter.WriteBoolean(xemLai);
        // Id 43 ties this message to the matching reader. The id and the field layout must change
        // together or the client will misread the payload.
        base.SendTargetRpc(43u, pooledWriter, channel, DataOrderType.Default, conn, excludeServer: false, excludeOwner: true);
        pooledWriter.Store();
    }

    /// <summary>
    /// Runs on the receiving client. The conn argument is not used; only buoc and xemLai are passed
    /// on to HuongDanUI.NhanTrangThai.
    /// </summary>
    private void RpcLogic___TargetHdTrangThai___338960014(NetworkConnection conn, int buoc, bool xemLai)
    {
        // The try/catch keeps an exception from the UI code out of the network read path and
        // reports it through Debug.LogError instead.
        try { HuongDanUI.NhanTrangThai(buoc, xemLai); }
        catch (System.Exception e) { Debug.LogError($"[Hướng dẫn] Nhận trạng thái: {e}"); }
    }

    /// <summary>
    /// Client-side entry for message 43. It reads the payload before any state check, so the fields
    /// are always consumed even when the call is then dropped.
    /// </summary>
    private void RpcReader___Target_TargetHdTrangThai___338960014(PooledReader PooledReader0, Channel channel)
    {
        int buoc = PooledReader0.ReadInt32();
        bool xemLai = PooledReader0.ReadBoolean();
        // If the client side is not initialized, the already-read values are discarded and no UI
        // is touched.
        if (!base.IsClientInitialized)
        {
            return;
        }
        // The local connection stands in for conn, because on the receiving side the target is
        // this client itself.
        this.RpcLogic___TargetHdTrangThai___338960014(base.LocalConnection, buoc, xemLai);
    }

    #region Kết Duyên — RPC trao đổi (Server là trung gian)

    /// <summary>
    /// Owner-only request to the server carrying a target name and two bytes. It refuses to send
    /// unless the client is active and owns this object.
    /// </summary>
    private void RpcWriter___Server_CmdKdCauHon___840533573(string tenDich, byte loai, byte nhan)
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        // The owner check on the sender is only a courtesy; the server repeats it with
        // OwnerMatches before running any logic.
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        // The string goes first and the two bytes after it, unpacked, so each byte takes one fixed
        // byte on the wire.
        pooledWriter.WriteString(tenDich);
        pooledWriter.WriteUInt8Unpacked(loai);
        pooledWriter.WriteUInt8Unpacked(nhan);
        // Sent under id 44 with the default ordering. The server reader reads the string and then
        // the two bytes back in this order.
        base.SendServerRpc(44u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Server-side logic. If KdQuaNhanh() returns true the request is dropped with no reply.
    /// Otherwise this object, as the asking player, is passed with the raw values to
    /// KetDuyenServer.CauHon.
    /// </summary>
    public void RpcLogic___CmdKdCauHon___840533573(string tenDich, byte loai, byte nhan) { if (KdQuaNhanh()) return; KetDuyenServer.CauHon(this, tenDich, loai, nhan); }

    /// <summary>
    /// Server-side entry for message 44. conn is the connection the message arrived on, and it is
    /// used only for the ownership check.
    /// </summary>
    private void RpcReader___Server_CmdKdCauHon___840533573(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        // ReadStringAllocated returns a newly allocated string, so the value stays valid after the
        // reader goes back to its pool.
        string tenDich = PooledReader0.ReadStringAllocated();
        byte loai = PooledReader0.ReadUInt8Unpacked();
        byte nhan = PooledReader0.ReadUInt8Unpacked();
        // The payload is read before these checks, so a rejected message still leaves the reader
        // past its fields.
        if (!base.IsServerInitialized) { return; }
        // Only the connection that owns this object may act through it, so one client cannot issue
        // requests on behalf of another player's object.
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdCauHon___840533573(tenDich, loai, nhan);
    }

    /// <summary>
    /// Sends a single Boolean under id 45, with the same client and owner preconditions as the
    /// other requests.
    /// </summary>
    private void RpcWriter___Server_CmdKdTraLoi___1140765316(bool dongY)
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteBoolean(dongY);
        base.SendServerRpc(45u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Unlike CauHon, this goes straight to KetDuyenServer.TraLoi with no KdQuaNhanh() check, so
    /// repeated replies are all forwarded.
    /// </summary>
    public void RpcLogic___CmdKdTraLoi___1140765316(bool dongY) { KetDuyenServer.TraLoi(this, dongY); }

    /// <summary>
    /// Reads the Boolean and forwards it only on an initialized server and only when the sender
    /// owns this object.
    /// </summary>
    private void RpcReader___Server_CmdKdTraLoi___1140765316(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        bool dongY = PooledReader0.ReadBoolean();
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdTraLoi___1140765316(dongY);
    }

    /// <summary>
    /// A request with no arguments. The pooled writer is still retrieved and stored, and an empty
    /// payload is sent under id 46.
    /// </summary>
    private void RpcWriter___Server_CmdKdGiatChi___2166136261()
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        base.SendServerRpc(46u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Forwards the owning player to KetDuyenServer.GiatChi with no KdQuaNhanh() check.
    /// </summary>
    public void RpcLogic___CmdKdGiatChi___2166136261() { KetDuyenServer.GiatChi(this); }

    /// <summary>
    /// Nothing is read because the message has no fields. Only the server-state and ownership
    /// checks gate the call.
    /// </summary>
    private void RpcReader___Server_CmdKdGiatChi___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdGiatChi___2166136261();
    }

    /// <summary>
    /// An argument-less request under id 47 with the same send preconditions as GiatChi.
    /// </summary>
    private void RpcWriter___Server_CmdKdDichChuyen___2166136261()
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        base.SendServerRpc(47u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Hands this player to KetDuyenServer.DichChuyen. Any conditions on the move itself are
    /// decided there.
    /// </summary>
    public void RpcLogic___CmdKdDichChuyen___2166136261() { KetDuyenServer.DichChuyen(this); }

    private void RpcReader___Server_CmdKdDichChuyen___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdDichChuyen___2166136261();
    }

    /// <summary>
    /// Sends one unpacked byte under id 48.
    /// </summary>
    private void RpcWriter___Server_CmdKdHanhDong___1246646286(byte loai)
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteUInt8Unpacked(loai);
        base.SendServerRpc(48u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// The loai byte is passed through unchanged to KetDuyenServer.HanhDong, with no KdQuaNhanh()
    /// check here.
    /// </summary>
    public void RpcLogic___CmdKdHanhDong___1246646286(byte loai) { KetDuyenServer.HanhDong(this, loai); }

    private void RpcReader___Server_CmdKdHanhDong___1246646286(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        byte loai = PooledReader0.ReadUInt8Unpacked();
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdHanhDong___1246646286(loai);
    }

    /// <summary>
    /// Sends a Boolean under id 49. Its wire layout matches TraLoi, but the id sets it apart.
    /// </summary>
    private void RpcWriter___Server_CmdKdTraLoiDiCung___1140765316(bool dongY)
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteBoolean(dongY);
        base.SendServerRpc(49u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Forwards dongY to KetDuyenServer.TraLoiDiCung, the counterpart that answers a
    /// TargetKdMoiDiCung prompt.
    /// </summary>
    public void RpcLogic___CmdKdTraLoiDiCung___1140765316(bool dongY) { KetDuyenServer.TraLoiDiCung(this, dongY); }

    private void RpcReader___Server_CmdKdTraLoiDiCung___1140765316(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        bool dongY = PooledReader0.ReadBoolean();
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdTraLoiDiCung___1140765316(dongY);
    }

    /// <summary>
    /// An argument-less request under id 50.
    /// </summary>
    private void RpcWriter___Server_CmdKdBuongTay___2166136261()
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        base.SendServerRpc(50u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Passes this player to KetDuyenServer.BuongTay with no KdQuaNhanh() check.
    /// </summary>
    public void RpcLogic___CmdKdBuongTay___2166136261() { KetDuyenServer.BuongTay(this); }

    private void RpcReader___Server_CmdKdBuongTay___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdBuongTay___2166136261();
    }

    /// <summary>
    /// Sends a Boolean under id 51. The value is carried as given, so both true and false reach the
    /// server.
    /// </summary>
    private void RpcWriter___Server_CmdKdDeoDanhHieu___1140765316(bool deo)
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteBoolean(deo);
        base.SendServerRpc(51u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Forwards deo to KetDuyenServer.DeoDanhHieu, which receives both the player and the requested
    /// state.
    /// </summary>
    public void RpcLogic___CmdKdDeoDanhHieu___1140765316(bool deo) { KetDuyenServer.DeoDanhHieu(this, deo); }

    private void RpcReader___Server_CmdKdDeoDanhHieu___1140765316(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        bool deo = PooledReader0.ReadBoolean();
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdDeoDanhHieu___1140765316(deo);
    }

    /// <summary>
    /// Sends one unpacked byte under id 52.
    /// </summary>
    private void RpcWriter___Server_CmdKdChiaTay___1246646286(byte kieu)
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteUInt8Unpacked(kieu);
        base.SendServerRpc(52u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Dropped when KdQuaNhanh() returns true; otherwise the kieu byte is passed to
    /// KetDuyenServer.ChiaTay.
    /// </summary>
    public void RpcLogic___CmdKdChiaTay___1246646286(byte kieu) { if (KdQuaNhanh()) return; KetDuyenServer.ChiaTay(this, kieu); }

    private void RpcReader___Server_CmdKdChiaTay___1246646286(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        byte kieu = PooledReader0.ReadUInt8Unpacked();
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdChiaTay___1246646286(kieu);
    }

    /// <summary>
    /// Sends one unpacked byte under id 53.
    /// </summary>
    private void RpcWriter___Server_CmdKdMuaNhan___1246646286(byte nhan)
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteUInt8Unpacked(nhan);
        base.SendServerRpc(53u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Dropped when KdQuaNhanh() returns true; otherwise nhan is passed to KetDuyenServer.MuaNhan.
    /// </summary>
    public void RpcLogic___CmdKdMuaNhan___1246646286(byte nhan) { if (KdQuaNhanh()) return; KetDuyenServer.MuaNhan(this, nhan); }

    private void RpcReader___Server_CmdKdMuaNhan___1246646286(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        byte nhan = PooledReader0.ReadUInt8Unpacked();
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdMuaNhan___1246646286(nhan);
    }

    /// <summary>
    /// Sends a byte followed by a Boolean under id 54. The reader must take the byte first, then
    /// the Boolean.
    /// </summary>
    private void RpcWriter___Server_CmdKdDatLe___2774100791(byte kieu, bool traKC)
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteUInt8Unpacked(kieu);
        pooledWriter.WriteBoolean(traKC);
        base.SendServerRpc(54u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Dropped when KdQuaNhanh() returns true; otherwise both values are passed to
    /// KetDuyenServer.DatLe.
    /// </summary>
    public void RpcLogic___CmdKdDatLe___2774100791(byte kieu, bool traKC) { if (KdQuaNhanh()) return; KetDuyenServer.DatLe(this, kieu, traKC); }

    private void RpcReader___Server_CmdKdDatLe___2774100791(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        byte kieu = PooledReader0.ReadUInt8Unpacked();
        bool traKC = PooledReader0.ReadBoolean();
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdDatLe___2774100791(kieu, traKC);
    }

    /// <summary>
    /// An argument-less request under id 55 whose answer comes back as a separate target message.
    /// </summary>
    private void RpcWriter___Server_CmdKdXinThongTin___2166136261()
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        base.SendServerRpc(55u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Builds the answer with KetDuyenServer.ThongTin(this) and sends it only to base.Owner, the
    /// connection that owns this object.
    /// </summary>
    public void RpcLogic___CmdKdXinThongTin___2166136261() { if (KdQuaNhanh()) return; TargetKdThongTin(base.Owner, KetDuyenServer.ThongTin(this)); }

    private void RpcReader___Server_CmdKdXinThongTin___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdXinThongTin___2166136261();
    }

    /// <summary>
    /// An argument-less request under id 56 for the table sent back through TargetKdBangQT.
    /// </summary>
    private void RpcWriter___Server_CmdKdXinBangQT___2166136261()
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        base.SendServerRpc(56u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Throttled by the kdChoQT timestamp, not by KdQuaNhanh(). For example, a call at unscaledTime
    /// 100 sets kdChoQT to 110 and replies; a call at 105 returns with nothing; a call at 110
    /// passes, since 110 &lt; 110 is false. Unscaled time keeps the 10 seconds independent of
    /// Time.timeScale.
    /// </summary>
    public void RpcLogic___CmdKdXinBangQT___2166136261() { if (Time.unscaledTime < kdChoQT) return; kdChoQT = Time.unscaledTime + 10f; TargetKdBangQT(base.Owner, KetDuyenServer.BangRaldavexTruong()); }

    /// <summary>
    /// On success the reply goes back to the owner as message 58 through TargetKdBangQT.
    /// </summary>
    private void RpcReader___Server_CmdKdXinBangQT___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdXinBangQT___2166136261();
    }

    /// <summary>
    /// An argument-less request under id 57.
    /// </summary>
    private void RpcWriter___Server_CmdKdDenRaldavexTruong___2166136261()
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        base.SendServerRpc(57u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Dropped when KdQuaNhanh() returns true; otherwise this player is passed to
    /// KetDuyenServer.DenRaldavexTruong.
    /// </summary>
    public void RpcLogic___CmdKdDenRaldavexTruong___2166136261() { if (KdQuaNhanh()) return; KetDuyenServer.DenRaldavexTruong(this); }

    private void RpcReader___Server_CmdKdDenRaldavexTruong___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdDenRaldavexTruong___2166136261();
    }

    /// <summary>
    /// Sends an array of KdDongBang rows to one connection under id 58, and only from an
    /// initialized server.
    /// </summary>
    private void RpcWriter___Target_TargetKdBangQT___1924707719(NetworkConnection conn, KdDongBang[] ds)
    {
        if (!base.IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        // The generic Write relies on FishNet's serializer for KdDongBang[], and the reader must
        // use the matching Read<KdDongBang[]>.
        pooledWriter.Write(ds);
        base.SendTargetRpc(58u, pooledWriter, channel, DataOrderType.Default, conn, excludeServer: false, excludeOwner: true);
        pooledWriter.Store();
    }

    /// <summary>
    /// Runs on the client and hands the rows to BangDuyenRaldavexTruong.NhanBang. conn is not used.
    /// </summary>
    public void RpcLogic___TargetKdBangQT___1924707719(NetworkConnection conn, KdDongBang[] ds) { BangDuyenRaldavexTruong.NhanBang(ds); }

    private void RpcReader___Target_TargetKdBangQT___1924707719(PooledReader PooledReader0, Channel channel)
    {
        // Deserializes the array before the client check, so the payload is consumed even if the
        // call is then ignored.
        KdDongBang[] ds = PooledReader0.Read<KdDongBang[]>();
        if (!base.IsClientInitialized) { return; }
        this.RpcLogic___TargetKdBangQT___1924707719(base.LocalConnection, ds);
    }

    /// <summary>
    /// Sends one unpacked tab byte under id 59.
    /// </summary>
    private void RpcWriter___Server_CmdKdXinBang___1246646286(byte tab)
    {
        if (!base.IsClientInitialized) { base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        if (!base.IsOwner) { base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. ."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteUInt8Unpacked(tab);
        base.SendServerRpc(59u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Dropped when KdQuaNhanh() returns true. Otherwise the same tab byte is sent back with the
    /// rows from KetDuyenServer.Bang(tab), so the reply carries which table it holds.
    /// </summary>
    public void RpcLogic___CmdKdXinBang___1246646286(byte tab) { if (KdQuaNhanh()) return; TargetKdBang(base.Owner, tab, KetDuyenServer.Bang(tab)); }

    private void RpcReader___Server_CmdKdXinBang___1246646286(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        // The tab byte is read before the server-state and ownership checks.
        byte tab = PooledReader0.ReadUInt8Unpacked();
        if (!base.IsServerInitialized) { return; }
        if (!base.OwnerMatches(conn)) { return; }
        this.RpcLogic___CmdKdXinBang___1246646286(tab);
    }

    // --- Đến server → client ---

    private void RpcWriter___Target_TargetKdLoiMoi___2984805404(NetworkConnection conn, string tenNguoiNgo, byte loai, byte nhan)
    {
        // Server-to-client message 60 with a name followed by two bytes; it logs a warning and
        // sends nothing unless the server is initialized.
        if (!base.IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteString(tenNguoiNgo);
        pooledWriter.WriteUInt8Unpacked(loai);
        pooledWriter.WriteUInt8Unpacked(nhan);
        base.SendTargetRpc(60u, pooledWriter, channel, DataOrderType.Default, conn, excludeServer: false, excludeOwner: true);
        pooledWriter.Store();
    }

    /// <summary>
    /// Shows the incoming request on the receiving client through KetDuyenUI.HienLoiNgo. The conn
    /// parameter goes unused here.
    /// </summary>
    public void RpcLogic___TargetKdLoiMoi___2984805404(NetworkConnection conn, string tenNguoiNgo, byte loai, byte nhan) { KetDuyenUI.HienLoiNgo(tenNguoiNgo, loai, nhan); }

    private void RpcReader___Target_TargetKdLoiMoi___2984805404(PooledReader PooledReader0, Channel channel)
    {
        // The fields are read in the writer's order: the string, then loai, then nhan.
        string tenNguoiNgo = PooledReader0.ReadStringAllocated();
        byte loai = PooledReader0.ReadUInt8Unpacked();
        byte nhan = PooledReader0.ReadUInt8Unpacked();
        if (!base.IsClientInitialized) { return; }
        this.RpcLogic___TargetKdLoiMoi___2984805404(base.LocalConnection, tenNguoiNgo, loai, nhan);
    }

    /// <summary>
    /// Server-to-client message 61 carrying a name and one byte, sent only from an initialized
    /// server.
    /// </summary>
    private void RpcWriter___Target_TargetKdMoiDiCung___3794826047(NetworkConnection conn, string tenNguoiMoi, byte kieu)
    {
        if (!base.IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        Channel channel = 0;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteString(tenNguoiMoi);
        pooledWriter.WriteUInt8Unpacked(kieu);
        base.SendTargetRpc(61u, pooledWriter, channel, DataOrderType.Default, conn, excludeServer: false, excludeOwner: true);
        pooledWriter.Store();
    }

    /// <summary>
    /// Passes the name and kieu to KetDuyenUI.HienMoiDiCung on the client. The answer travels back
    /// through the TraLoiDiCung request.
    /// </summary>
    public void RpcLogic___TargetKdMoiDiCung___3794826047(NetworkConnection conn, string tenNguoiMoi, byte kieu) { KetDuyenUI.HienMoiDiCung(tenNguoiMoi, kieu); }

    private void RpcReader___Target_TargetKdMoiDiCung___3794826047(PooledReader PooledReader0, Channel channel)
    {
        // The string is read before the byte, matching the writer above.
        string tenNguoiMoi = PooledReader0.ReadStringAllocated();
        byte kieu = PooledReader0.ReadUInt8Unpacked();
        if (!base.IsClientInitialized) { return; }
        this.RpcLogic___TargetKdMoiDiCung___3794826047(base.LocalConnection, tenNguoiMoi, kieu);
    }

    /// <summary>
    /// Public entry points marked as server RPCs. As written, each one calls its logic method
    /// directly rather than going through the writer and reader pair above.
    /// </summary>
    [ServerRpc] public void CmdKdChiaTay(byte kieu) => RpcLogic___CmdKdChiaTay___1246646286(kieu);
    [ServerRpc] public void CmdKdMuaNhan(byte nhan) => RpcLogic___CmdKdMuaNhan___1246646286(nhan);
    [ServerRpc] public void CmdKdDatLe(byte kieu, bool traKC) => RpcLogic___CmdKdDatLe___2774100791(kieu, traKC);
    [ServerRpc] public void CmdKdXinThongTin() => RpcLogic___CmdKdXinThongTin___2166136261();
    [ServerRpc] public void CmdKdXinBangQT() => RpcLogic___CmdKdXinBangQT___2166136261();
    [ServerRpc] public void CmdKdDenRaldavexTruong() => RpcLogic___CmdKdDenRaldavexTruong___2166136261();
    [ServerRpc] public void CmdKdXinBang(byte tab) => RpcLogic___CmdKdXinBang___1246646286(tab);
    /// <summary>
    /// Public entry points marked as target RPCs. Each forwards its connection and arguments
    /// straight to the matching client-side logic method.
    /// </summary>
    [TargetRpc] public void TargetKdBangQT(NetworkConnection conn, KdDongBang[] ds) => RpcLogic___TargetKdBangQT___1924707719(conn, ds);
    [TargetRpc] public void TargetKdLoiMoi(NetworkConnection conn, string tenNguoiNgo, byte loai, byte nhan) => RpcLogic___TargetKdLoiMoi___2984805404(conn, tenNguoiNgo, loai, nhan);
    [TargetRpc] public void TargetKdMoiDiCung(NetworkConnection conn, string tenNguoiMoi, byte kieu) => RpcLogic___TargetKdMoiDiCung___3794826047(conn, tenNguoiMoi, kieu);

    #endregion
}
