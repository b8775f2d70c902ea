/*
 * Runs progression stages 7 to 11 held in nvChinh on the server, and sends the outcomes back to
 * the owning client. Each action has three parts. A writer runs on the owning client: it checks
 * that the client is active and owns the object, writes the arguments and sends a numbered RPC. A
 * reader runs on the server: it reads the same fields in the same order and drops the call unless
 * the server is initialized and the sender owns the object. A logic body then checks the stage,
 * NPC proximity and cooldowns, updates nvChinh, saves it with NvGhi and resends state with
 * NvGuiTrangThai. Results go back through target RPCs to NhiemVuChinhUI. The logic bodies share
 * the cooldown field nvHanTrinh, and stages 9 and 11 keep their own timing and streak state in
 * fields on this object.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Serializing.Generated;
using FishNet.Transporting;
using UnityEngine;

public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// Client side of CmdNvTraHoiAm. It sends an empty payload under RPC number 92u. Each writer in
    /// this class uses its own number, from 92u to 104u.
    /// </summary>
    private void RpcWriter___Server_CmdNvTraHoiAm___2166136261()
    {
        // If the client is not initialized there is no connection to send on, so the call only
        // logs a warning and returns.
        if (!base.IsClientInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        // Only the owning client may send. The server repeats this check with OwnerMatches in the
        // reader.
        if (!base.IsOwner)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because you are not the owner of this object. .");
            return;
        }
        Channel channel = Channel.Reliable;
        // The writer is taken from a pool and handed back by Store only after SendServerRpc has
        // used its buffer.
        PooledWriter pooledWriter = WriterPool.Retrieve();
        base.SendServerRpc(92u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Accepts only stage 7, step 2, and only near the NPC that NvDungCanh matches as
    /// "NightHunterNPC". It then pays the stage reward and moves the player to stage 8, step 0.
    /// </summary>
    public void RpcLogic___CmdNvTraHoiAm___2166136261()
    {
        // Trao Hồi Âm cho Lão Gác Đêm — hoàn thành nhiệm vụ 7, chuyển sang nhiệm vụ 8.
        try
        {
            // A request that does not match the current stage changes nothing. It only resends the
            // server state so the client view catches up.
            if (!nvChinhDaNap || nvChinh.nv != 7 || nvChinh.buoc != 2)
            {
                NvGuiTrangThai();
                return;
            }
            if (!NvDungCanh("NightHunterNPC"))
            {
                TargetNotifyClient(base.Owner, "Hãy lại gần Lão Gác Đêm hơn!");
                return;
            }

            NhiemVuChinhConfig.Lay();
            // The order is: reward, then advance the stage, then save, then push the state. The
            // client therefore always receives the state that was saved.
            NvPhatQua(7, "Năm Lá Thư Không Tên");
            nvChinh.nv = 8;
            nvChinh.buoc = 0;
            // Stage 8 uses nghe as its list of people already heard, so clearing it here makes
            // that stage start from an empty list.
            nvChinh.nghe.Clear();
            NvGhi();
            NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 7.");
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Trao hồi âm: {loi}");
        }
    }

    /// <summary>
    /// Server side of RPC 92u. A call is dropped if the server is not initialized or if conn is not
    /// the owner of this object.
    /// </summary>
    private void RpcReader___Server_CmdNvTraHoiAm___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        if (!base.IsServerInitialized)
        {
            return;
        }
        if (!base.OwnerMatches(conn))
        {
            return;
        }
        RpcLogic___CmdNvTraHoiAm___2166136261();
    }

    /// <summary>
    /// Server-to-owner result for the letter delivery, sent as RPC 93u. The reader depends on the
    /// field order ketQua, nguoi, sap.
    /// </summary>
    private void RpcWriter___Target_TargetNvDuaThuKetQua___70229263(NetworkConnection conn, int ketQua, int nguoi, int sap)
    {
        if (!base.IsServerInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteInt32(ketQua);
        pooledWriter.WriteInt32(nguoi);
        pooledWriter.WriteInt32(sap);
        base.SendTargetRpc(93u, pooledWriter, channel, DataOrderType.Default, conn, false, true);
        pooledWriter.Store();
    }

    /// <summary>
    /// Runs on the receiving client and only forwards the three values to NhiemVuChinhUI. conn is
    /// not used.
    /// </summary>
    private void RpcLogic___TargetNvDuaThuKetQua___70229263(NetworkConnection conn, int ketQua, int nguoi, int sap)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaDuaThu(ketQua, nguoi, sap);
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả đưa thư: {loi}");
        }
    }

    /// <summary>
    /// Reads the three ints in the order the writer wrote them, then uses the local connection as
    /// conn.
    /// </summary>
    private void RpcReader___Target_TargetNvDuaThuKetQua___70229263(PooledReader PooledReader0, Channel channel)
    {
        int ketQua = PooledReader0.ReadInt32();
        int nguoi = PooledReader0.ReadInt32();
        int sap = PooledReader0.ReadInt32();
        if (!base.IsClientInitialized)
        {
            return;
        }
        RpcLogic___TargetNvDuaThuKetQua___70229263(base.LocalConnection, ketQua, nguoi, sap);
    }

    /// <summary>
    /// Sends the player's answer array under RPC 94u. The array is written by
    /// GeneratedWriters___Internal.hsl, and the reader reads it back with
    /// GeneratedReaders___Internal.hwx.
    /// </summary>
    private void RpcWriter___Server_CmdNvLenDay___3431215272(int[] dien)
    {
        if (!base.IsClientInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        if (!base.IsOwner)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because you are not the owner of this object. .");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        GeneratedWriters___Internal.hsl(pooledWriter, dien);
        base.SendServerRpc(94u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Grades the stage 8 answer on the server. The client sends only dien, and the expected data
    /// comes from nvChinh.monDung and nvChinh.nhacKhoang.
    /// </summary>
    public void RpcLogic___CmdNvLenDay___3431215272(int[] dien)
    {
        // Chấm Hộp Nhạc Phương Xa trên server từ chuỗi người chơi điền.
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 8 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }
            // Each entry of NhiemVu8DuLieu.NGUOI_NHO must have its ma in nvChinh.nghe. The first
            // missing entry stops the request with a notice.
            for (int i = 0; i < NhiemVu8DuLieu.NGUOI_NHO.Length; i++)
            {
                if (!nvChinh.nghe.Contains(NhiemVu8DuLieu.NGUOI_NHO[i].ma))
                {
                    TargetNotifyClient(base.Owner, "Hãy nghe đủ ba người ngân trước đã!");
                    return;
                }
            }
            if (!NvDungCanh("NPCMerchantInteraction"))
            {
                TargetNotifyClient(base.Owner, "Mang về cho Thương Nhân Phương Xa lên dây nhé!");
                return;
            }
            // nvHanTrinh is the same cooldown field that CmdNvTraoKhan uses. It is set before
            // grading, so every graded attempt costs a wait. For example, if giayChoTrinhLai is 2
            // and an attempt is accepted at time 10.0, the next one is accepted from 12.0.
            if (Time.time < nvHanTrinh)
            {
                TargetNotifyClient(base.Owner, "Từ từ thôi, để bánh răng nghỉ chút đã!");
                return;
            }
            nvHanTrinh = Time.time + NhiemVuChinhConfig.Lay().giayChoTrinhLai;

            // A negative score ends the request without sending a result. The cooldown set just
            // before is still used up.
            int matDung = NhiemVu8DuLieu.Cham(nvChinh.monDung, nvChinh.nhacKhoang, dien);
            if (matDung < 0)
            {
                return;
            }
            // The score is sent before the completion check, so the client sees every graded
            // attempt, not only the one that completes the stage.
            TargetNvLenDayKetQua(base.Owner, matDung);

            // Only a score of exactly 7 completes the stage. Any other value leaves nvChinh
            // unchanged.
            if (matDung != 7)
            {
                return;
            }

            NhiemVuChinhConfig.Lay();
            NvPhatQua(8, "Hộp Nhạc Phương Xa");
            // Moves to stage 9, step 0, and clears nghe again so it is empty for later stages.
            nvChinh.nv = 9;
            nvChinh.buoc = 0;
            nvChinh.nghe.Clear();
            NvGhi();
            NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 8.");
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Lên dây hộp nhạc: {loi}");
        }
    }

    /// <summary>
    /// Reads the array first, then applies the same server and owner checks as the other readers
    /// before grading.
    /// </summary>
    private void RpcReader___Server_CmdNvLenDay___3431215272(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        int[] dien = GeneratedReaders___Internal.hwx(PooledReader0);
        if (!base.IsServerInitialized)
        {
            return;
        }
        if (!base.OwnerMatches(conn))
        {
            return;
        }
        RpcLogic___CmdNvLenDay___3431215272(dien);
    }

    /// <summary>
    /// Sends the stage 8 score back to the owner as RPC 95u.
    /// </summary>
    private void RpcWriter___Target_TargetNvLenDayKetQua___2681120339(NetworkConnection conn, int matDung)
    {
        if (!base.IsServerInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteInt32(matDung);
        base.SendTargetRpc(95u, pooledWriter, channel, DataOrderType.Default, conn, false, true);
        pooledWriter.Store();
    }

    /// <summary>
    /// Forwards the score to NhiemVuChinhUI on the receiving client. conn is not used.
    /// </summary>
    private void RpcLogic___TargetNvLenDayKetQua___2681120339(NetworkConnection conn, int matDung)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaLenDay(matDung);
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả lên dây: {loi}");
        }
    }

    /// <summary>
    /// Reads the single int score and passes the local connection as conn.
    /// </summary>
    private void RpcReader___Target_TargetNvLenDayKetQua___2681120339(PooledReader PooledReader0, Channel channel)
    {
        int matDung = PooledReader0.ReadInt32();
        if (!base.IsClientInitialized)
        {
            return;
        }
        RpcLogic___TargetNvLenDayKetQua___2681120339(base.LocalConnection, matDung);
    }

    /// <summary>
    /// Asks the server to start the stage 9 timer, as RPC 96u with no payload.
    /// </summary>
    private void RpcWriter___Server_CmdNvBatDauGhep___2166136261()
    {
        if (!base.IsClientInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        if (!base.IsOwner)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because you are not the owner of this object. .");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        base.SendServerRpc(96u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// For stage 9, step 1, near the NPC matched as "NPC_GemUpgrade", this records the start time
    /// and tells the client. It does not change the stage. Calling it again restarts the timer.
    /// </summary>
    public void RpcLogic___CmdNvBatDauGhep___2166136261()
    {
        // Nhiệm vụ 9: ghi mốc thời gian bắt đầu ghép.
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 9 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }
            if (!NvDungCanh("NPC_GemUpgrade"))
            {
                TargetNotifyClient(base.Owner, "Hãy lại gần Thợ Ghép Ngọc hơn!");
                return;
            }
            // CmdNvGhepXong later measures the elapsed time from this value. A value of 0 means no
            // start has been recorded.
            nvGhepBatDau = Time.time;
            TargetNvBatDauGhep(base.Owner);
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Bắt đầu ghép: {loi}");
        }
    }

    /// <summary>
    /// Server-side reader for RPC 96u. Only an initialized server acting on a request from the
    /// owner starts the timer.
    /// </summary>
    private void RpcReader___Server_CmdNvBatDauGhep___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        if (!base.IsServerInitialized)
        {
            return;
        }
        if (!base.OwnerMatches(conn))
        {
            return;
        }
        RpcLogic___CmdNvBatDauGhep___2166136261();
    }

    /// <summary>
    /// Reports that stage 9 is finished, as RPC 97u with no payload. Elapsed time is measured on
    /// the server, not sent by the client.
    /// </summary>
    private void RpcWriter___Server_CmdNvGhepXong___2166136261()
    {
        if (!base.IsClientInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        if (!base.IsOwner)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because you are not the owner of this object. .");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        base.SendServerRpc(97u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Accepts the report only if it falls within the configured time window after CmdNvBatDauGhep.
    /// If it does, the stage 9 reward is paid and the player moves to stage 10.
    /// </summary>
    public void RpcLogic___CmdNvGhepXong___2166136261()
    {
        // Nhiệm vụ 9: kiểm thời gian ghép trước khi phát quà.
        try
        {
            // nvGhepBatDau <= 0 means no start is pending, either because none was recorded or
            // because an earlier report already used it up.
            if (!nvChinhDaNap || nvChinh.nv != 9 || nvChinh.buoc != 1 || nvGhepBatDau <= 0f)
            {
                NvGuiTrangThai();
                return;
            }
            NhiemVuChinhConfig ngan = NhiemVuChinhConfig.Lay();
            // For example, a start at 100s, a report at 150s, giayGhepNv9 = 60 and giayToiThieuNv9
            // = 20 give tonCong = 50. That is within 60 + 15 and at least 20, so it passes.
            float tonCong = Time.time - nvGhepBatDau;
            // The upper limit allows 15 seconds beyond giayGhepNv9.
            bool kipThoiGian = tonCong <= ngan.giayGhepNv9 + 15f;
            // Players with IsAdmin > 0 skip the minimum duration but are still held to the upper
            // limit.
            bool duLauToiThieu = tonCong >= ngan.giayToiThieuNv9 || IsAdmin > 0;
            // The start time is cleared before the result is sent, so each start allows only one
            // report. After a failure, a new CmdNvBatDauGhep is needed.
            nvGhepBatDau = 0f;
            TargetNvGhepKetQua(base.Owner, kipThoiGian && duLauToiThieu);
            if (!kipThoiGian || !duLauToiThieu)
            {
                // Only a report that came too fast is logged. A report that came too late fails
                // without a log entry.
                if (!duLauToiThieu)
                {
                    Debug.LogWarning($"[Nhiệm vụ chính] {accountUsername} báo ghép xong sau {tonCong:F1}s — nhanh bất thường, không tính.");
                }
                return;
            }

            NvPhatQua(9, "Tấm Ảnh Kỷ Niệm");
            // Advances to stage 10, step 0. Unlike the earlier stages, nghe is not cleared here.
            nvChinh.nv = 10;
            nvChinh.buoc = 0;
            NvGhi();
            NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 9 sau {tonCong:F0}s.");
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Ghép xong: {loi}");
        }
    }

    /// <summary>
    /// Server-side reader for RPC 97u, with the same initialization and ownership gate as the other
    /// readers.
    /// </summary>
    private void RpcReader___Server_CmdNvGhepXong___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        if (!base.IsServerInitialized)
        {
            return;
        }
        if (!base.OwnerMatches(conn))
        {
            return;
        }
        RpcLogic___CmdNvGhepXong___2166136261();
    }

    /// <summary>
    /// Tells the owner that the timer started, as RPC 98u with no payload.
    /// </summary>
    private void RpcWriter___Target_TargetNvBatDauGhep___328543758(NetworkConnection conn)
    {
        if (!base.IsServerInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        base.SendTargetRpc(98u, pooledWriter, channel, DataOrderType.Default, conn, false, true);
        pooledWriter.Store();
    }

    /// <summary>
    /// Forwards the start notice to NhiemVuChinhUI. conn is not used.
    /// </summary>
    private void RpcLogic___TargetNvBatDauGhep___328543758(NetworkConnection conn)
    {
        try
        {
            NhiemVuChinhUI.NhanBatDauGhep();
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận bắt đầu ghép: {loi}");
        }
    }

    /// <summary>
    /// Has nothing to read and passes the local connection once the client is initialized.
    /// </summary>
    private void RpcReader___Target_TargetNvBatDauGhep___328543758(PooledReader PooledReader0, Channel channel)
    {
        if (!base.IsClientInitialized)
        {
            return;
        }
        RpcLogic___TargetNvBatDauGhep___328543758(base.LocalConnection);
    }

    /// <summary>
    /// Sends the stage 9 pass/fail flag to the owner as RPC 99u.
    /// </summary>
    private void RpcWriter___Target_TargetNvGhepKetQua___214505783(NetworkConnection conn, bool dung)
    {
        if (!base.IsServerInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteBoolean(dung);
        base.SendTargetRpc(99u, pooledWriter, channel, DataOrderType.Default, conn, false, true);
        pooledWriter.Store();
    }

    /// <summary>
    /// Forwards the pass/fail flag to NhiemVuChinhUI. conn is not used.
    /// </summary>
    private void RpcLogic___TargetNvGhepKetQua___214505783(NetworkConnection conn, bool dung)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaGhep(dung);
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả ghép: {loi}");
        }
    }

    /// <summary>
    /// Reads the flag written by the writer before checking client state.
    /// </summary>
    private void RpcReader___Target_TargetNvGhepKetQua___214505783(PooledReader PooledReader0, Channel channel)
    {
        bool dung = PooledReader0.ReadBoolean();
        if (!base.IsClientInitialized)
        {
            return;
        }
        RpcLogic___TargetNvGhepKetQua___214505783(base.LocalConnection, dung);
    }

    /// <summary>
    /// Names the receiving player's NetworkObject and sends it as RPC 100u.
    /// </summary>
    private void RpcWriter___Server_CmdNvTraoKhan___3323014238(NetworkObject nguoi)
    {
        if (!base.IsClientInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        if (!base.IsOwner)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because you are not the owner of this object. .");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteNetworkObject(nguoi);
        base.SendServerRpc(100u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// For stage 10, step 1, this player gives the item to the player in nguoi. The server writes
    /// to both players' nvChinh, saves both and notifies both. The result code sent back is 0 for
    /// success, 1 if the target already has it, 2 if NvDuocNhan refuses, 3 if out of range and 4 if
    /// the target's data is not loaded.
    /// </summary>
    public void RpcLogic___CmdNvTraoKhan___3323014238(NetworkObject nguoi)
    {
        // Trao khăn qua mạng: server tự kiểm khoảng cách và việc người nhận đã nhận khăn chưa.
        try
        {
            if (!nvChinhDaNap || nvChinh.nv != 10 || nvChinh.buoc != 1)
            {
                NvGuiTrangThai();
                return;
            }
            // A null or missing NetworkObject leaves nguoiNhan null, and the next check rejects
            // it.
            PlayerStats nguoiNhan = nguoi != null ? nguoi.GetComponent<PlayerStats>() : null;
            // Targeting yourself, a player in another scene, or an object with no valid owner is
            // dropped silently, with no result code.
            if (nguoiNhan == null || nguoiNhan == this || nguoiNhan.gameObject.scene != gameObject.scene
                || nguoiNhan.Owner == null || !nguoiNhan.Owner.IsValid)
            {
                return;
            }
            // Uses the shared nvHanTrinh field with a fixed 1 second wait. Because it is set
            // before the range check, an out-of-range attempt also costs the second.
            if (Time.time < nvHanTrinh)
            {
                return;
            }
            nvHanTrinh = Time.time + 1f;

            string tenNguoiNhan = nguoiNhan.playerName.Value;
            NhiemVuChinhConfig ngan = NhiemVuChinhConfig.Lay();
            float banKinh = ngan.banKinhServer;
            // The offset is cast to Vector2 so z is ignored, and it is compared squared to avoid a
            // square root. For example, banKinh 3 gives a limit of 9, and an offset of (2, 2) has
            // a squared length of 8, which passes.
            if (((Vector2)(nguoiNhan.transform.position - transform.position)).sqrMagnitude > banKinh * banKinh)
            {
                TargetNvTraoKhanKetQua(base.Owner, 3, tenNguoiNhan, 0);
                return;
            }
            if (!nguoiNhan.nvChinhDaNap || nguoiNhan.nvChinh == null)
            {
                TargetNvTraoKhanKetQua(base.Owner, 4, tenNguoiNhan, 0);
                return;
            }
            // If the target already has the item, the server sets the target's nvDaNhanKhan to
            // true again so other views agree, and returns code 1 with no reward.
            if (nguoiNhan.nvChinh.daNhanKhan)
            {
                nguoiNhan.nvDaNhanKhan.Value = true;
                TargetNvTraoKhanKetQua(base.Owner, 1, tenNguoiNhan, 0);
                return;
            }
            if (!nguoiNhan.NvDuocNhan())
            {
                TargetNvTraoKhanKetQua(base.Owner, 2, tenNguoiNhan, 0);
                return;
            }

            // The coin amount is drawn once and the same value is used everywhere after: the
            // target's record, AddCoins, both notices and the broadcast.
            int xu = NhiemVu10DuLieu.BocXu(ngan);
            // The target's record is filled in and saved before coins are added. AddCoins is
            // skipped when xu is 0 or less.
            nguoiNhan.nvChinh.daNhanKhan = true;
            nguoiNhan.nvChinh.khanTu = playerName.Value;
            nguoiNhan.nvChinh.khanXu = xu;
            nguoiNhan.nvDaNhanKhan.Value = true;
            nguoiNhan.NvGhi();
            if (xu > 0)
            {
                nguoiNhan.AddCoins(xu);
            }
            // The target gets its notice on its own connection through its own PlayerStats,
            // followed by a state refresh.
            nguoiNhan.TargetNvNhanKhan(nguoiNhan.Owner, playerName.Value, xu);
            nguoiNhan.NvGuiTrangThai();

            // The giver's side is updated only after the target's side is saved. It records who
            // received the item and for how much, then advances to stage 11.
            nvChinh.khanTraoCho = tenNguoiNhan;
            nvChinh.khanTraoXu = xu;
            NvPhatQua(10, "Chiếc Khăn Truyền Tay");
            nvChinh.nv = 11;
            nvChinh.buoc = 0;
            NvGhi();
            TargetNvTraoKhanKetQua(base.Owner, 0, tenNguoiNhan, xu);
            NvGuiTrangThai();
            Debug.Log($"[Nhiệm vụ chính] {accountUsername} trao khăn cho {nguoiNhan.accountUsername} ({tenNguoiNhan}) → {xu} xu.");

            // A world chat broadcast is sent only when xu reaches xuLenTheGioiNv10 and a
            // ServerManager exists. The message embeds both player names in rich-text color tags.
            if (xu >= ngan.xuLenTheGioiNv10 && InstanceFinder.ServerManager != null)
            {
                InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
                {
                    senderName = "Bà Tuyết Mùa Đông",
                    message = "<color=#FFD54A><b>" + playerName.Value + "</b></color> trao Chiếc Khăn Len May Mắn cho "
                        + "<color=#FFD54A><b>" + tenNguoiNhan + "</b></color>, "
                        + $"khăn tan thành tuyết để lại <color=#FFD54A><b>{xu:N0} xu</b></color>! May mắn quá đi mất!"
                }, true, Channel.Reliable);
            }
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Trao khăn: {loi}");
        }
    }

    /// <summary>
    /// Reads the NetworkObject reference before the server and owner checks.
    /// </summary>
    private void RpcReader___Server_CmdNvTraoKhan___3323014238(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        NetworkObject nguoi = PooledReader0.ReadNetworkObject();
        if (!base.IsServerInitialized)
        {
            return;
        }
        if (!base.OwnerMatches(conn))
        {
            return;
        }
        RpcLogic___CmdNvTraoKhan___3323014238(nguoi);
    }

    /// <summary>
    /// Sends the item result code, the target's name and the coin amount to the giver, as RPC 101u,
    /// in the order int, string, int.
    /// </summary>
    private void RpcWriter___Target_TargetNvTraoKhanKetQua___852719592(NetworkConnection conn, int ketQua, string ten, int xu)
    {
        if (!base.IsServerInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteInt32(ketQua);
        pooledWriter.WriteString(ten);
        pooledWriter.WriteInt32(xu);
        base.SendTargetRpc(101u, pooledWriter, channel, DataOrderType.Default, conn, false, true);
        pooledWriter.Store();
    }

    /// <summary>
    /// Forwards the code, name and amount to NhiemVuChinhUI on the giver's client. conn is not
    /// used.
    /// </summary>
    private void RpcLogic___TargetNvTraoKhanKetQua___852719592(NetworkConnection conn, int ketQua, string ten, int xu)
    {
        try
        {
            NhiemVuChinhUI.NhanKetQuaTraoKhan(ketQua, ten, xu);
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận kết quả trao khăn: {loi}");
        }
    }

    /// <summary>
    /// Reads int, string, int in the writer's order. The string is read with ReadStringAllocated.
    /// </summary>
    private void RpcReader___Target_TargetNvTraoKhanKetQua___852719592(PooledReader PooledReader0, Channel channel)
    {
        int ketQua = PooledReader0.ReadInt32();
        string ten = PooledReader0.ReadStringAllocated();
        int xu = PooledReader0.ReadInt32();
        if (!base.IsClientInitialized)
        {
            return;
        }
        RpcLogic___TargetNvTraoKhanKetQua___852719592(base.LocalConnection, ketQua, ten, xu);
    }

    /// <summary>
    /// Notifies the receiving player who gave the item and how many coins it left, as RPC 102u.
    /// </summary>
    private void RpcWriter___Target_TargetNvNhanKhan___3905681115(NetworkConnection conn, string nguoiTrao, int xu)
    {
        if (!base.IsServerInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteString(nguoiTrao);
        pooledWriter.WriteInt32(xu);
        base.SendTargetRpc(102u, pooledWriter, channel, DataOrderType.Default, conn, false, true);
        pooledWriter.Store();
    }

    /// <summary>
    /// Forwards the giver's name and the amount to NhiemVuChinhUI on the receiver's client. conn is
    /// not used.
    /// </summary>
    private void RpcLogic___TargetNvNhanKhan___3905681115(NetworkConnection conn, string nguoiTrao, int xu)
    {
        try
        {
            NhiemVuChinhUI.NhanKhan(nguoiTrao, xu);
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Nhận khăn: {loi}");
        }
    }

    /// <summary>
    /// Reads the name and then the amount, in the same order as the writer.
    /// </summary>
    private void RpcReader___Target_TargetNvNhanKhan___3905681115(PooledReader PooledReader0, Channel channel)
    {
        string nguoiTrao = PooledReader0.ReadStringAllocated();
        int xu = PooledReader0.ReadInt32();
        if (!base.IsClientInitialized)
        {
            return;
        }
        RpcLogic___TargetNvNhanKhan___3905681115(base.LocalConnection, nguoiTrao, xu);
    }

    /// <summary>
    /// Sends one rock-paper-scissors throw as an int, as RPC 103u.
    /// </summary>
    private void RpcWriter___Server_CmdNvKbb___3316948804(int nuoc)
    {
        if (!base.IsClientInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        if (!base.IsOwner)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because you are not the owner of this object. .");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteInt32(nuoc);
        base.SendServerRpc(103u, pooledWriter, channel, DataOrderType.Default);
        pooledWriter.Store();
    }

    /// <summary>
    /// Plays one round of stage 11 against the current opponent, CAO_THU[kbbNguoi], using the rules
    /// locked in nvChinh.kbbLuat. Winning enough rounds in a row moves to the next opponent, and
    /// beating the last one completes the stage.
    /// </summary>
    public void RpcLogic___CmdNvKbb___3316948804(int nuoc)
    {
        // Xử lý lượt kéo búa bao trên server với luật đã khóa trong nvChinh.
        try
        {
            // With no kbbLuat there are no rules to play by, so the request only resends state.
            if (!nvChinhDaNap || nvChinh.nv != 11 || nvChinh.buoc != 1 || nvChinh.kbbLuat == null)
            {
                NvGuiTrangThai();
                return;
            }
            // Only throws 0, 1 and 2 are valid. Anything else is dropped silently and starts no
            // cooldown.
            if (nuoc < 0 || nuoc > 2)
            {
                return;
            }
            // The stored opponent index is clamped into the array. For example, with five entries,
            // a stored 7 becomes 4.
            int viTri = Mathf.Clamp(nvChinh.kbbNguoi, 0, NhiemVu11DuLieu.CAO_THU.Length - 1);
            NhiemVu11DuLieu.CaoThu caoThu = NhiemVu11DuLieu.CAO_THU[viTri];
            if (!NvDungCanh(caoThu.ma))
            {
                TargetNotifyClient(base.Owner, "Hãy lại gần " + caoThu.ten + " hơn!");
                return;
            }
            NhiemVuChinhConfig ngan = NhiemVuChinhConfig.Lay();
            // nvKbbHen is a cooldown separate from nvHanTrinh. Rounds that arrive before it
            // expires are ignored without a reply.
            if (Time.time < nvKbbHen)
            {
                return; // Mỗi lượt có khoảng nghỉ tối thiểu
            }
            nvKbbHen = Time.time + ngan.giayChoKbbNv11;

            // The NPC's throw is computed from nvKbbLs before this throw is added, so it cannot
            // depend on the player's current move.
            int nuocNpc = NhiemVu11DuLieu.NuocCua(viTri, nvChinh.kbbLuat, nvKbbLs);
            int ketQua = NhiemVu11DuLieu.KetQua(nuoc, nuocNpc);
            nvKbbLs.Add(nuoc);
            // Only a result of 1 extends the streak, and any other result resets it to 0. For
            // example, with soThangLienNv11 = 3, win, win, loss gives streaks of 1, 2, 0.
            nvKbbThangLien = ketQua == 1 ? nvKbbThangLien + 1 : 0;
            // Mathf.Max(1, …) means a configured value of 0 or less still requires one win.
            bool haGuc = nvKbbThangLien >= Mathf.Max(1, ngan.soThangLienNv11);
            // Every valid round is reported, whether or not it ends the match.
            TargetNvKbbKetQua(base.Owner, nuoc, nuocNpc, ketQua, nvKbbThangLien, viTri, haGuc);
            if (!haGuc)
            {
                return;
            }

            // History and streak are reset so the next opponent starts fresh.
            nvKbbLs.Clear();
            nvKbbThangLien = 0;
            // Moves to the next opponent. Moving past the last one completes stage 11. NvGhi saves
            // the new index either way.
            nvChinh.kbbNguoi = viTri + 1;
            if (nvChinh.kbbNguoi >= NhiemVu11DuLieu.CAO_THU.Length)
            {
                NvPhatQua(11, "Năm Cao Thủ Kéo Búa Bao");
                nvChinh.nv = 12;
                nvChinh.buoc = 0;
                Debug.Log($"[Nhiệm vụ chính] {accountUsername} hoàn thành nhiệm vụ 11.");
            }
            NvGhi();
            NvGuiTrangThai();
        }
        catch (System.Exception loi)
        {
            Debug.LogError($"[Nhiệm vụ chính] Kéo búa bao: {loi}");
        }
    }

    /// <summary>
    /// Reads the throw before the server and owner checks.
    /// </summary>
    private void RpcReader___Server_CmdNvKbb___3316948804(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        int nuoc = PooledReader0.ReadInt32();
        if (!base.IsServerInitialized)
        {
            return;
        }
        if (!base.OwnerMatches(conn))
        {
            return;
        }
        RpcLogic___CmdNvKbb___3316948804(nuoc);
    }

    /// <summary>
    /// Sends one round's outcome as RPC 104u. The order is: player throw, NPC throw, result,
    /// streak, opponent index, then the defeat flag.
    /// </summary>
    private void RpcWriter___Target_TargetNvKbbKetQua___1793747894(NetworkConnection conn, int nguoi, int npc, int ketQua, int thangLien, int caoThu, bool haGuc)
    {
        if (!base.IsServerInitialized)
        {
            base.NetworkManager.LogWarning($"Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }
        Channel channel = Channel.Reliable;
        PooledWriter pooledWriter = WriterPool.Retrieve();
        pooledWriter.WriteInt32(nguoi);
        pooledWriter.WriteInt32(npc);
        pooledWriter.WriteInt32(ketQua);
        pooledWriter.WriteInt32(thangLien);
        pooledWriter.WriteInt32(caoThu);
        pooledWriter.WriteBoolean(haGuc);
        base.SendTargetRpc(104u, pooledWriter, channel, DataOrderType.Default, conn, false, true);
        pooledWriter.Store();
    }

    // ---- Các RPC mà phần sinh mã ở trên thực thi ----
    [ServerRpc] public void CmdNvTraHoiAm() => RpcLogic___CmdNvTraHoiAm___2166136261();
    /// <summary>
    /// Each method below with a TargetRpc or ServerRpc attribute calls its logic body directly,
    /// passing the same arguments.
    /// </summary>
    [TargetRpc] void TargetNvDuaThuKetQua(NetworkConnection conn, int ketQua, int nguoi, int sap) => RpcLogic___TargetNvDuaThuKetQua___70229263(conn, ketQua, nguoi, sap);
    [ServerRpc] public void CmdNvLenDay(int[] dien) => RpcLogic___CmdNvLenDay___3431215272(dien);
    [TargetRpc] void TargetNvLenDayKetQua(NetworkConnection conn, int matDung) => RpcLogic___TargetNvLenDayKetQua___2681120339(conn, matDung);
    [ServerRpc] public void CmdNvBatDauGhep() => RpcLogic___CmdNvBatDauGhep___2166136261();
    [ServerRpc] public void CmdNvGhepXong() => RpcLogic___CmdNvGhepXong___2166136261();
    [TargetRpc] void TargetNvBatDauGhep(NetworkConnection conn) => RpcLogic___TargetNvBatDauGhep___328543758(conn);
    [TargetRpc] void TargetNvGhepKetQua(NetworkConnection conn, bool dung) => RpcLogic___TargetNvGhepKetQua___214505783(conn, dung);
    [ServerRpc] public void CmdNvTraoKhan(NetworkObject nguoi) => RpcLogic___CmdNvTraoKhan___3323014238(nguoi);
    [TargetRpc] void TargetNvTraoKhanKetQua(NetworkConnection conn, int ketQua, string ten, int xu) => RpcLogic___TargetNvTraoKhanKetQua___852719592(conn, ketQua, ten, xu);
    [TargetRpc] void TargetNvNhanKhan(NetworkConnection conn, string nguoiTrao, int xu) => RpcLogic___TargetNvNhanKhan___3905681115(conn, nguoiTrao, xu);
    [ServerRpc] public void CmdNvKbb(int nuoc) => RpcLogic___CmdNvKbb___3316948804(nuoc);
}
