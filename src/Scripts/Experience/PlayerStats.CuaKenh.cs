/*
 * Carries the network messages for two seasonal events on the player object: the crab event (Ck)
 * and the Christmas event (Gs). Each message has up to three parts. A writer checks state, packs
 * the arguments into a pooled writer and sends them under a fixed numeric id; a reader unpacks the
 * same fields in the same order; a logic method does the work. Client-to-server commands reach
 * their logic on the server only after the sender's connection matches this object's owner, while
 * server-to-client messages target one connection and hand their data to client-side display
 * classes. The snow-building command checks the pile, distance, held snow and stamina before it
 * changes any state.
 */
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Serializing.Generated;
using FishNet.Transporting;
using UnityEngine;

// ====================================================================
// Sự kiện Cua Kềnh và Giáng Sinh — cầu RPC của PlayerStats.
// Logic ở CuaKenh / GiangSinh (server), hiển thị ở CuaKenhClient,
// GiangSinhClient, DongTuyetVe và XeTuanLocVe (client).
// ====================================================================
public partial class PlayerStats
{
    // ---------- Cua Kềnh ----------

    void RpcReader___Target_TargetCkMo___2318113014(
        PooledReader PooledReader0,
        Channel channel)
    {
        // Fields must be read with the same types and in the same order the sender wrote them: two
        // ints, a string array, then two int arrays. Every field is read before the initialization
        // check, so the whole payload is taken from the reader whether or not the message is then
        // dropped.
        int giaTri1;
        giaTri1 = PooledReader0.ReadInt32();
        int giaTri2;
        giaTri2 = PooledReader0.ReadInt32();
        string[] ten;
        ten = GeneratedReaders___Internal.hww(PooledReader0);
        int[] dem1;
        dem1 = GeneratedReaders___Internal.hwx(PooledReader0);
        int[] dem2;
        dem2 = GeneratedReaders___Internal.hwx(PooledReader0);
        // A client that is not initialized discards the message; otherwise the values go to
        // TargetCkMo together with the local connection.
        if (!base.IsClientInitialized) { return; };
        TargetCkMo(base.LocalConnection, giaTri1, giaTri2,
            ten, dem1, dem2);
    }

    /// <summary>
    /// Client side of the request. Nothing is sent unless the client is active and owns this
    /// object, and each failed check only logs a warning. The single flag kemTop is the whole
    /// payload, sent reliably under id 289.
    /// </summary>
    void RpcWriter___Server_CmdCkXin___1140765316(bool kemTop)
    {
        if (!IsClientInitialized)
        {
            base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }

        if (!IsOwner)
        {
            base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            return;
        }

        var channel = Channel.Reliable;
        // The writer comes from a pool and is handed back with Store after the send, so it must
        // not be touched once Store has run.
        var writer = WriterPool.Retrieve();
        writer.WriteBoolean(kemTop);
        base.SendServerRpc(289u, writer, channel, DataOrderType.Default);
        writer.Store();
    }

    /// <summary>
    /// Runs on the server only after the reader has matched the owner. If CkChanSpam(0.5f) returns
    /// true, the request ends here. Otherwise the call order is CuaKenh.DamBao, then
    /// CkGuiTrangThai, then CkGuiThongTin, which receives kemTop.
    /// </summary>
    public void RpcLogic___CmdCkXin___1140765316(bool kemTop)
    {
        // 0.5 giây mỗi PC: xin hàng loạt dồn cục thì chậm người thôi,
        // không cần chặn dứt khoát.
        if (CkChanSpam(0.5f)) return;

        CuaKenh.DamBao();
        CkGuiTrangThai();
        CkGuiThongTin(kemTop);                    // thông tin cá nhân về PC vừa xin
    }

    /// <summary>
    /// The flag is read first. The message is then dropped if the server is not running or if conn
    /// is not this object's owner, so one player's connection cannot run the command on another
    /// player's object.
    /// </summary>
    void RpcReader___Server_CmdCkXin___1140765316(
        PooledReader PooledReader0,
        Channel channel,
        NetworkConnection conn)
    {
        bool kemTop;
        kemTop = PooledReader0.ReadBoolean();
        if (!base.IsServerInitialized) { return; };
        if (!base.OwnerMatches(conn)) { return; };
        RpcLogic___CmdCkXin___1140765316(kemTop);
    }

    /// <summary>
    /// Server-only send to a single connection: three ints, an int array, a bool, a string array
    /// and a second int array, in exactly the order the reader below takes them back. Changing one
    /// side without the other shifts every later field.
    /// </summary>
    void RpcWriter___Target_TargetCkThongTin___1957058700(
        NetworkConnection conn,
        int diem,
        int tong,
        int hang,
        int[] dem,
        bool coTop,
        string[] ten,
        int[] so)
    {
        if (!IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        PooledWriter pooledWriter0 = WriterPool.Retrieve();
        pooledWriter0.WriteInt32(diem);
        pooledWriter0.WriteInt32(tong);
        pooledWriter0.WriteInt32(hang);
        GeneratedWriters___Internal.hsl(pooledWriter0, dem);
        pooledWriter0.WriteBoolean(coTop);
        GeneratedWriters___Internal.hsk(pooledWriter0, ten);
        GeneratedWriters___Internal.hsl(pooledWriter0, so);
        base.SendTargetRpc(290u, pooledWriter0, Channel.Reliable, DataOrderType.Default, conn, false, true);
        pooledWriter0.Store();
    }

    void RpcLogic___TargetCkThongTin___1957058700(
        NetworkConnection conn,
        int diem,
        int tong,
        int hang,
        int[] dem,
        bool coTop,
        string[] ten,
        int[] so)
    {
        // Client side: the received values go unchanged to CuaKenhClient.NhanThongTin; conn is not
        // used here.
        CuaKenhClient.NhanThongTin(diem, tong, hang, dem, coTop, ten, so);
    }

    void RpcReader___Target_TargetCkThongTin___1957058700(
        PooledReader PooledReader0,
        Channel channel)
    {
        int diem;
        diem = PooledReader0.ReadInt32();
        int tong;
        tong = PooledReader0.ReadInt32();
        int hang;
        hang = PooledReader0.ReadInt32();
        int[] dem;
        dem = GeneratedReaders___Internal.hwx(PooledReader0);
        bool coTop;
        coTop = PooledReader0.ReadBoolean();
        string[] ten;
        ten = GeneratedReaders___Internal.hww(PooledReader0);
        int[] so;
        so = GeneratedReaders___Internal.hwx(PooledReader0);
        // The check comes after all seven fields are read, so a client that is not initialized
        // still consumes them before dropping the message.
        if (!base.IsClientInitialized) { return; };
        RpcLogic___TargetCkThongTin___1957058700(base.LocalConnection, diem, tong,
            hang, dem, coTop, ten, so);
    }

    /// <summary>
    /// Sends the command number and the day count as two ints under id 291. The same active and
    /// owner checks as the other client commands apply here; admin rights are checked only on the
    /// server.
    /// </summary>
    void RpcWriter___Server_CmdCkAdmin___1692629761(int lenh, int soNgay)
    {
        if (!IsClientInitialized)
        {
            base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }

        if (!IsOwner)
        {
            base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            return;
        }

        var channel = Channel.Reliable;
        var writer = WriterPool.Retrieve();
        writer.WriteInt32(lenh);
        writer.WriteInt32(soNgay);
        base.SendServerRpc(291u, writer, channel, DataOrderType.Default);
        writer.Store();
    }

    /// <summary>
    /// Lệnh admin sự kiện Cua Kềnh — phản hồi gửi lại TargetCkAdmin cho
    /// ĐÚNG admin đó, không phát cả kênh.
    /// </summary>
    public void RpcLogic___CmdCkAdmin___1692629761(int lenh, int soNgay)
    {
        // Admin rights are judged on the server: an IsAdmin value of zero or below ends the
        // command silently. Because this check comes first, non-admin requests never reach the
        // one-second spam guard.
        if (IsAdmin <= 0) return;
        if (CkChanSpam(1f)) return;

        string cau;
        // Commands 1 to 4 call AdminBat, AdminGiaHan, AdminKetThuc and AdminGoiCua. Any other
        // number, such as 0 or 99, falls to AdminTrangThai. For example, lenh 2 with soNgay 3
        // calls CuaKenh.AdminGiaHan(3).
        switch (lenh)
        {
            case 1:  cau = CuaKenh.AdminBat(soNgay);    break;
            case 2:  cau = CuaKenh.AdminGiaHan(soNgay); break;
            case 3:  cau = CuaKenh.AdminKetThuc();      break;
            case 4:  cau = CuaKenh.AdminGoiCua();       break;
            default: cau = CuaKenh.AdminTrangThai();    break;
        }
        // Each admin command is logged on the server with the account name, the command number and
        // the returned text.
        Debug.Log(string.Format("[Admin] {0} · sự kiện Cua Kềnh lệnh {1}: {2}",
            accountUsername, lenh, cau));
        // The reply goes only to the Owner connection. It joins the command's own result text and
        // a freshly read status, separated by a newline.
        TargetCkAdmin(Owner, cau + "\n" + CuaKenh.AdminTrangThai());
    }

    void RpcReader___Server_CmdCkAdmin___1692629761(
        PooledReader PooledReader0,
        Channel channel,
        NetworkConnection conn)
    {
        int lenh;
        lenh = PooledReader0.ReadInt32();
        int soNgay;
        soNgay = PooledReader0.ReadInt32();
        // Both ints are read before the server and owner checks, so a dropped command still
        // consumes its payload.
        if (!base.IsServerInitialized) { return; };
        if (!base.OwnerMatches(conn)) { return; };
        RpcLogic___CmdCkAdmin___1692629761(lenh, soNgay);
    }

    /// <summary>
    /// Server-only; the reply text is written as one string under id 292 to the given connection.
    /// </summary>
    void RpcWriter___Target_TargetCkAdmin___2971853958(NetworkConnection conn, string cau)
    {
        if (!IsServerInitialized)
        {
            base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }

        var channel = Channel.Reliable;
        var writer = WriterPool.Retrieve();
        writer.WriteString(cau);
        base.SendTargetRpc(292u, writer, channel, DataOrderType.Default, conn, false, true);
        writer.Store();
    }

    /// <summary>Dòng phản hồi lệnh admin sự kiện Cua Kềnh (chỉ admin đó).</summary>
    void RpcLogic___TargetCkAdmin___2971853958(NetworkConnection conn, string cau)
    {
        // Client side: the text is passed on to CuaKenhClient.NhanAdmin.
        CuaKenhClient.NhanAdmin(cau);
    }

    void RpcReader___Target_TargetCkAdmin___2971853958(
        PooledReader PooledReader0,
        Channel channel)
    {
        string cau;
        cau = PooledReader0.ReadStringAllocated();
        if (!base.IsClientInitialized) { return; };
        RpcLogic___TargetCkAdmin___2971853958(base.LocalConnection, cau);
    }

    // ---------- Giáng Sinh ----------

    void RpcWriter___Target_TargetGsTrangThai___535253015(NetworkConnection conn, bool chay, long ketThuc)
    {
        // Sends the running flag and the end value as a 64-bit integer under id 293, so the reader
        // must take a bool and then an Int64.
        if (!IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        PooledWriter pooledWriter0 = WriterPool.Retrieve();
        pooledWriter0.WriteBoolean(chay);
        pooledWriter0.WriteInt64(ketThuc);
        base.SendTargetRpc(293u, pooledWriter0, Channel.Reliable, DataOrderType.Default, conn, false, true);
        pooledWriter0.Store();
    }

    void RpcLogic___TargetGsTrangThai___535253015(NetworkConnection conn, bool chay, long ketThuc)
    {
        // The client passes both values to GiangSinhClient.NhanTrangThai without change.
        GiangSinhClient.NhanTrangThai(chay, ketThuc);
    }

    void RpcReader___Target_TargetGsTrangThai___535253015(
        PooledReader PooledReader0,
        Channel channel)
    {
        bool chay;
        chay = PooledReader0.ReadBoolean();
        long ketThuc;
        ketThuc = PooledReader0.ReadInt64();
        if (!base.IsClientInitialized) { return; };
        RpcLogic___TargetGsTrangThai___535253015(base.LocalConnection, chay, ketThuc);
    }

    /// <summary>
    /// Uses the same guards as the other commands, written as one if-else chain. The command has no
    /// arguments, so an empty pooled writer is sent under id 294.
    /// </summary>
    void RpcWriter___Server_CmdGsLayTuyet___2166136261()
    {
        FishNet.Managing.NetworkManager networkManager;
        if (!IsClientInitialized)
        {
            networkManager = base.NetworkManager;
            networkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
        }
        else if (!IsOwner)
        {
            networkManager = base.NetworkManager;
            networkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
        }
        else
        {
            var channel = Channel.Reliable;
            var writer = WriterPool.Retrieve();
            SendServerRpc(294u, writer, channel, DataOrderType.Default);
            writer.Store();
        }
    }

    /// <summary>Tới gần Ông Già Noel, bấm nhận 1 cục tuyết (tay trống).</summary>
    public void RpcLogic___CmdGsLayTuyet___2166136261()
    {
        // The checks run in this order: the 0.6-second spam guard and GsSanSang, then
        // GiangSinh.GanNoel(this, 3f), then the player's event record. A null record ends the
        // command with no message to the player.
        if (GsChanSpam(0.6f) || !GsSanSang()) return;
        if (!GiangSinh.GanNoel(this, 3f))
        {
            GsBao(L.S("Hãy lại gần Ông Già Noel hơn!"));
            return;
        }
        GiangSinh.Nguoi phien = GsNguoi();
        if (phien == null) return;
        // If the record already shows snow, no second piece is given. gsCamTuyet is still set to
        // true, so the player's flag agrees with the record again before the reminder is sent.
        if (GiangSinh.CamTuyet(phien))
        {
            gsCamTuyet.Value = true;
            GsBao(L.S("Bạn đang cầm tuyết rồi — mang tới đống tuyết để đắp nhé!"));
            return;
        }
        // The record and the gsCamTuyet flag are changed together, so the server record and the
        // flag keep the same answer about holding snow.
        GiangSinh.DatCamTuyet(phien, true);
        gsCamTuyet.Value = true;
        GsBao(L.S("Nhận 1 cục tuyết! Đi khắp các map tìm đống tuyết để đắp người tuyết."));
        // A sparkle sound plays at the player's position, then GsGuiThongTin sends this player the
        // updated info.
        GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 14f);
        GsGuiThongTin();
    }

    void RpcReader___Server_CmdGsLayTuyet___2166136261(
        PooledReader PooledReader0,
        Channel channel,
        NetworkConnection conn)
    {
        // There is no payload, so only the server and owner checks run before the logic.
        if (!base.IsServerInitialized) { return; };
        if (!base.OwnerMatches(conn)) { return; };
        RpcLogic___CmdGsLayTuyet___2166136261();
    }

    /// <summary>
    /// Sends the pile id picked on the client as one int under id 295. The server looks the pile up
    /// and checks the distance itself.
    /// </summary>
    void RpcWriter___Server_CmdGsDap___3316948804(int id)
    {
        if (!IsClientInitialized)
        {
            base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }

        if (!IsOwner)
        {
            base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            return;
        }

        var channel = Channel.Reliable;
        var writer = WriterPool.Retrieve();
        writer.WriteInt32(id);
        base.SendServerRpc(295u, writer, channel, DataOrderType.Default);
        writer.Store();
    }

    /// <summary>Đắp 1 cục vào đống tuyết tại map MÌNH đang đứng.</summary>
    public void RpcLogic___CmdGsDap___3316948804(int id)
    {
        // Every check happens before any change, so a refused request leaves the held snow, the
        // stamina and the points as they were. The pile must exist and lie in the same scene as
        // this player object; a pile from another map is answered the same way as a missing one.
        if (GsChanSpam(0.5f) || !GsSanSang()) return;
        GiangSinhConfig cfg = GiangSinhConfig.Lay();
        GiangSinh.Dong d = GiangSinh.TimDong(id);
        if (d == null || d.map != gameObject.scene.name)
        {
            GsBao(L.S("Đống tuyết này không còn nữa."));
            GsGuiDongCuaMap();                    // máy còn thấy thì gỡ dùm
            return;
        }
        // A pile marked xong refuses further pieces, even if the player is holding snow.
        if (d.xong)
        {
            GsBao(L.S("Người tuyết này đã đắp xong rồi — tìm đống khác nhé!"));
            return;
        }
        // Distance is measured in 2D between the player and the pile point d.p. For example, with
        // banKinhDap 2, a player 2.5 units away is told to come closer and keeps the snow.
        if (Vector2.Distance(transform.position, d.p) > cfg.banKinhDap)
        {
            GsBao(L.S("Lại gần đống tuyết hơn chút nữa!"));
            return;
        }
        GiangSinh.Nguoi phien = GsNguoi();
        if (phien == null) return;
        // The event record, not the gsCamTuyet flag, decides whether the player is holding snow.
        if (!GiangSinh.CamTuyet(phien))
        {
            GsBao(L.S("Bạn chưa cầm tuyết — tới Ông Già Noel lấy 1 cục nhé!"));
            return;
        }
        // Sức khỏe: tốn 1 thể lực cho mỗi lần đắp
        SucKhoeSuKienConfig skk = SucKhoeSuKienConfig.Lay();
        // SkkDu checks that one point of gsDap stamina is available. When it returns false, the
        // command ends before anything has been changed.
        if (!SkkDu(skk.gsDap, 1)) return;
        // ---- đắp ----
        GiangSinh.DatCamTuyet(phien, false);
        gsCamTuyet.Value = false;
        SkkTru(skk.gsDap, 1);
        GiangSinh.CongDiem(phien, cfg.diemMoiCuc);
        bool rotTat = false;
        // A sock can drop only while today's count is below tatToiDaNgay and a roll passes.
        // Random.value times 100 is compared with phanTramTat, so phanTramTat 25 gives roughly one
        // drop in four tries. Once the daily cap is reached, the && skips the roll entirely.
        if (GiangSinh.TatHomNay(phien) < cfg.tatToiDaNgay
            && Random.value * 100f < cfg.phanTramTat)
        {
            ItemData tat = ItemData.FindItem("GS_tat_noel");
            // If the item GS_tat_noel is not found, nothing is given, the daily count is not
            // raised and rotTat stays false.
            if (tat != null)
            {
                SkThemDo(tat, 1, L.S("Chiếc Tất Noel"), L.S("Quà Giáng Sinh (ba lô đầy)"));
                GiangSinh.DemTat(phien);
                rotTat = true;
            }
        }
        // GiangSinh.Dap returns true for the piece that completes the pile. Both point awards then
        // apply, so the message shows their sum: with diemMoiCuc 5 and diemHoanThanh 50, the
        // player reads +55.
        if (GiangSinh.Dap(d))
        {   // cục cuối — người tuyết xong, đắp phát rơi Túi Quà Noel
            GiangSinh.CongDiem(phien, cfg.diemHoanThanh);
            ItemData qua = ItemData.FindItem("GS_tui_qua_noel");
            if (qua != null)
                SkThemDo(qua, 1, L.S("Túi Quà Noel"), L.S("Quà Giáng Sinh (ba lô đầy)"));
            // The sock note is added to the completion message only when a sock dropped on this
            // same piece.
            GsBao(L.S("Bạn đắp cục cuối — NGƯỜI TUYẾT HOÀN THÀNH! +1 Túi Quà Noel, +{0} điểm.",
                       cfg.diemHoanThanh + cfg.diemMoiCuc)
                + (rotTat ? L.S(" Lại còn nhặt được 1 Chiếc Tất!") : ""));
            GameAudioManager.PlayAt("coin", transform.position, gameObject, 14f);
        }
        else
        {
            // On a piece that does not complete the pile, the message and the sound depend on the
            // sock: sparkle with a sock, ui_click without one.
            GsBao(rotTat
                ? L.S("Đắp thêm 1 cục (+{0} điểm) — trong tuyết có 1 Chiếc Tất Noel!", cfg.diemMoiCuc)
                : L.S("Đắp thêm 1 cục tuyết (+{0} điểm). Quay về Ông Noel lấy cục mới!", cfg.diemMoiCuc));
            GameAudioManager.PlayAt(rotTat ? "sparkle" : "ui_click", transform.position, gameObject, 14f);
        }
        // khói tuyết báo hiệu cho cả map
        foreach (PlayerStats p in GiangSinh.NguoiTrongMap(d.map))
            p.GsGuiDapFx(d.id);
        // After the effect message has gone to every player that GiangSinh.NguoiTrongMap lists for
        // the pile's map, only the builder receives the updated info.
        GsGuiThongTin();
    }

    void RpcReader___Server_CmdGsDap___3316948804(
        PooledReader PooledReader0,
        Channel channel,
        NetworkConnection conn)
    {
        int id;
        id = PooledReader0.ReadInt32();
        // The pile id is read before the server and owner checks; its validity is left to the
        // logic method.
        if (!base.IsServerInitialized) { return; };
        if (!base.OwnerMatches(conn)) { return; };
        RpcLogic___CmdGsDap___3316948804(id);
    }

    /// <summary>
    /// This command carries no payload and is sent under id 296 after the usual active and owner
    /// checks.
    /// </summary>
    void RpcWriter___Server_CmdGsXinDong___2166136261()
    {
        if (!IsClientInitialized)
        {
            base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            return;
        }

        if (!IsOwner)
        {
            base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            return;
        }

        var channel = Channel.Reliable;
        var writer = WriterPool.Retrieve();
        base.SendServerRpc(296u, writer, channel, DataOrderType.Default);
        writer.Store();
    }

    /// <summary>Xin lại đống tuyết của map mình đang đứng, kèm xe nếu
    /// đang ở map xe.</summary>
    public void RpcLogic___CmdGsXinDong___2166136261()
    {
        // Throttled at 0.5 seconds. It calls GiangSinh.DamBao and then sends the piles of the
        // scene this player is in. Cart data is added only when GiangSinh.XeDang is set and the
        // player's scene name equals sceneXe from the config.
        if (GsChanSpam(0.5f)) return;
        GiangSinh.DamBao();
        GsGuiDongCuaMap();                   // đống tuyết của map mình đang đứng
        if (GiangSinh.XeDang != null
            && gameObject.scene.name == GiangSinhConfig.Lay().sceneXe)
            GsGuiXe();
    }

    void RpcReader___Server_CmdGsXinDong___2166136261(
        PooledReader PooledReader0,
        Channel channel,
        NetworkConnection conn)
    {
        if (!base.IsServerInitialized) { return; };
        if (!base.OwnerMatches(conn)) { return; };
        RpcLogic___CmdGsXinDong___2166136261();
    }

    /// <summary>
    /// Writes the map name, then id and dang as int arrays and x and y as float arrays, under id
    /// 297. The reader takes them back in that same order.
    /// </summary>
    void RpcWriter___Target_TargetGsDong___3187431624(
        NetworkConnection conn,
        string map,
        int[] id,
        int[] dang,
        float[] x,
        float[] y)
    {
        if (!IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        PooledWriter pooledWriter0 = WriterPool.Retrieve();
        pooledWriter0.WriteString(map);
        GeneratedWriters___Internal.hsl(pooledWriter0, id);
        GeneratedWriters___Internal.hsl(pooledWriter0, dang);
        GeneratedWriters___Internal.hsm(pooledWriter0, x);
        GeneratedWriters___Internal.hsm(pooledWriter0, y);
        base.SendTargetRpc(297u, pooledWriter0, Channel.Reliable, DataOrderType.Default, conn, false, true);
        pooledWriter0.Store();
    }

    void RpcLogic___TargetGsDong___3187431624(
        NetworkConnection conn,
        string map,
        int[] id,
        int[] dang,
        float[] x,
        float[] y)
    {
        // The client hands the map name and all four arrays, as received, to
        // DongTuyetVe.NhanDanhSach.
        DongTuyetVe.NhanDanhSach(map, id, dang, x, y);
    }

    void RpcReader___Target_TargetGsDong___3187431624(
        PooledReader PooledReader0,
        Channel channel)
    {
        string map;
        map = PooledReader0.ReadStringAllocated();
        int[] id;
        id = GeneratedReaders___Internal.hwx(PooledReader0);
        int[] dang;
        dang = GeneratedReaders___Internal.hwx(PooledReader0);
        float[] x;
        x = GeneratedReaders___Internal.hwy(PooledReader0);
        float[] y;
        y = GeneratedReaders___Internal.hwy(PooledReader0);
        if (!base.IsClientInitialized) { return; };
        RpcLogic___TargetGsDong___3187431624(base.LocalConnection, map, id, dang, x, y);
    }

    /// <summary>
    /// Uses the same fields as the list message, but for a single pile and as plain values instead
    /// of arrays, under id 298.
    /// </summary>
    void RpcWriter___Target_TargetGsDongMoi___12443656(
        NetworkConnection conn,
        string map,
        int id,
        int dang,
        float x,
        float y)
    {
        if (!IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        PooledWriter pooledWriter0 = WriterPool.Retrieve();
        pooledWriter0.WriteString(map);
        pooledWriter0.WriteInt32(id);
        pooledWriter0.WriteInt32(dang);
        pooledWriter0.WriteSingle(x);
        pooledWriter0.WriteSingle(y);
        base.SendTargetRpc(298u, pooledWriter0, Channel.Reliable, DataOrderType.Default, conn, false, true);
        pooledWriter0.Store();
    }

    void RpcLogic___TargetGsDongMoi___12443656(
        NetworkConnection conn,
        string map,
        int id,
        int dang,
        float x,
        float y)
    {
        // The client passes the single pile's values to DongTuyetVe.NhanMoi.
        DongTuyetVe.NhanMoi(map, id, dang, x, y);
    }

    void RpcReader___Target_TargetGsDongMoi___12443656(
        PooledReader PooledReader0,
        Channel channel)
    {
        string map;
        map = PooledReader0.ReadStringAllocated();
        int id;
        id = PooledReader0.ReadInt32();
        int dang;
        dang = PooledReader0.ReadInt32();
        float x;
        x = PooledReader0.ReadSingle();
        float y;
        y = PooledReader0.ReadSingle();
        if (!base.IsClientInitialized) { return; };
        RpcLogic___TargetGsDongMoi___12443656(base.LocalConnection, map, id, dang,
            x, y);
    }

    /// <summary>
    /// Carries only one int, under id 299. The effect message below has the same layout under id
    /// 300, so the two differ only in their id and in the client method they reach.
    /// </summary>
    void RpcWriter___Target_TargetGsDongDi___2681120339(
        NetworkConnection conn,
        int id)
    {
        if (!IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        PooledWriter pooledWriter0 = WriterPool.Retrieve();
        pooledWriter0.WriteInt32(id);
        base.SendTargetRpc(299u, pooledWriter0, Channel.Reliable, DataOrderType.Default, conn, false, true);
        pooledWriter0.Store();
    }

    void RpcLogic___TargetGsDongDi___2681120339(
        NetworkConnection conn,
        int id)
    {
        // The client passes the id to DongTuyetVe.NhanDi.
        DongTuyetVe.NhanDi(id);
    }

    void RpcReader___Target_TargetGsDongDi___2681120339(
        PooledReader PooledReader0,
        Channel channel)
    {
        int id;
        id = PooledReader0.ReadInt32();
        if (!base.IsClientInitialized) { return; };
        RpcLogic___TargetGsDongDi___2681120339(base.LocalConnection, id);
    }

    /// <summary>
    /// CmdGsDap sends this to each player in the pile's map after a piece has been added.
    /// </summary>
    void RpcWriter___Target_TargetGsDapFx___2681120339(
        NetworkConnection conn,
        int id)
    {
        if (!IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        PooledWriter pooledWriter0 = WriterPool.Retrieve();
        pooledWriter0.WriteInt32(id);
        base.SendTargetRpc(300u, pooledWriter0, Channel.Reliable, DataOrderType.Default, conn, false, true);
        pooledWriter0.Store();
    }

    void RpcLogic___TargetGsDapFx___2681120339(
        NetworkConnection conn,
        int id)
    {
        // The client passes the id to DongTuyetVe.NhanDap.
        DongTuyetVe.NhanDap(id);
    }

    void RpcReader___Target_TargetGsDapFx___2681120339(
        PooledReader PooledReader0,
        Channel channel)
    {
        int id;
        id = PooledReader0.ReadInt32();
        if (!base.IsClientInitialized) { return; };
        RpcLogic___TargetGsDapFx___2681120339(base.LocalConnection, id);
    }

    /// <summary>
    /// This is the largest message here: the map name, the cart id, two points split into x and y
    /// floats, the floats giay and daBay, then four arrays in the order id, x, y and roi, all under
    /// id 301.
    /// </summary>
    void RpcWriter___Target_TargetGsXe___2711856285(
        NetworkConnection conn,
        string map,
        int idXe,
        float ax,
        float ay,
        float bx,
        float by,
        float giay,
        float daBay,
        int[] id,
        float[] x,
        float[] y,
        float[] roi)
    {
        if (!IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        PooledWriter pooledWriter0 = WriterPool.Retrieve();
        pooledWriter0.WriteString(map);
        pooledWriter0.WriteInt32(idXe);
        pooledWriter0.WriteSingle(ax);
        pooledWriter0.WriteSingle(ay);
        pooledWriter0.WriteSingle(bx);
        pooledWriter0.WriteSingle(by);
        pooledWriter0.WriteSingle(giay);
        pooledWriter0.WriteSingle(daBay);
        GeneratedWriters___Internal.hsl(pooledWriter0, id);
        GeneratedWriters___Internal.hsm(pooledWriter0, x);
        GeneratedWriters___Internal.hsm(pooledWriter0, y);
        GeneratedWriters___Internal.hsm(pooledWriter0, roi);
        base.SendTargetRpc(301u, pooledWriter0, Channel.Reliable, DataOrderType.Default, conn, false, true);
        pooledWriter0.Store();
    }

    void RpcLogic___TargetGsXe___2711856285(
        NetworkConnection conn,
        string map,
        int idXe,
        float ax,
        float ay,
        float bx,
        float by,
        float giay,
        float daBay,
        int[] id,
        float[] x,
        float[] y,
        float[] roi)
    {
        // Points a and b are rebuilt as Vector2 values on the client before the call to
        // XeTuanLocVe.NhanXe.
        XeTuanLocVe.NhanXe(map, idXe, new Vector2(ax, ay), new Vector2(bx, by),
            giay, daBay, id, x, y, roi);
    }

    void RpcReader___Target_TargetGsXe___2711856285(
        PooledReader PooledReader0,
        Channel channel)
    {
        // The float order ax, ay, bx, by, giay, daBay must match the writer exactly. Swapping two
        // of them raises no error but delivers the wrong values.
        string map;
        map = PooledReader0.ReadStringAllocated();
        int idXe;
        idXe = PooledReader0.ReadInt32();
        float ax;
        ax = PooledReader0.ReadSingle();
        float ay;
        ay = PooledReader0.ReadSingle();
        float bx;
        bx = PooledReader0.ReadSingle();
        float by;
        by = PooledReader0.ReadSingle();
        float giay;
        giay = PooledReader0.ReadSingle();
        float daBay;
        daBay = PooledReader0.ReadSingle();
        int[] id;
        id = GeneratedReaders___Internal.hwx(PooledReader0);
        float[] x;
        x = GeneratedReaders___Internal.hwy(PooledReader0);
        float[] y;
        y = GeneratedReaders___Internal.hwy(PooledReader0);
        float[] roi;
        roi = GeneratedReaders___Internal.hwy(PooledReader0);
        if (!base.IsClientInitialized) { return; };
        RpcLogic___TargetGsXe___2711856285(base.LocalConnection, map, idXe, ax, ay,
            bx, by, giay, daBay, id, x, y, roi);
    }

    /// <summary>
    /// Sends one int to a single connection under id 302, with the same one-int layout as the pile
    /// removal and effect messages.
    /// </summary>
    void RpcWriter___Target_TargetGsQuaDi___2681120339(
        NetworkConnection conn,
        int id)
    {
        if (!IsServerInitialized) { base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component."); return; }
        PooledWriter pooledWriter0 = WriterPool.Retrieve();
        pooledWriter0.WriteInt32(id);
        base.SendTargetRpc(302u, pooledWriter0, Channel.Reliable, DataOrderType.Default, conn, false, true);
        pooledWriter0.Store();
    }
}
