using System;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Gán vào prefab client_player, cạnh PlayerStats. Phía server của hệ đào thẻ cho một người chơi:
/// nạp/ghi dữ liệu đào, nhận lệnh từ owner rồi chuyển cho các manager, gửi kết quả về client.
/// </summary>
public class PlayerDigging : NetworkBehaviour
{
    /// <summary>Owner-local, gán ở OnStartClient khi IsOwner.</summary>
    public static PlayerDigging Local { get; private set; }

    public static event Action<DigStateMsg> OnTrangThai;
    public static event Action<DigResultMsg> OnKetQua;
    public static event Action<CardPricePageMsg> OnBangGia;
    public static event Action<DigRankMsg> OnBangXepHang;
    public static event Action<DoiDanhSachMsg> OnDanhSachDoi;
    public static event Action<float> OnBatDauDao;

    /// <summary>Trạng thái đào cuối cùng client nhận được.</summary>
    public static DigStateMsg TrangThaiCuoi { get; private set; }
    public static bool CoDuLieu { get; private set; }

    private PlayerStats stats;
    private bool daNapDuLieu;
    private DigSaveData duLieu = new DigSaveData();

    public PlayerStats Stats => stats;
    public DigSaveData DuLieu => duLieu;

    public override void Awake()
    {
        base.Awake();
        // Cached in Awake because NapDuLieu in OnStartServer and the Rpc handlers need stats
        // already set.
        stats = GetComponent<PlayerStats>();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Local is set only for the owning client's object, so the static helpers below always
        // read this player's position and state.
        if (IsOwner) Local = this;
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        // Only the owner instance clears Local, so stopping another player's object does not null
        // it.
        if (Local == this) Local = null;
    }

    #region Vòng đời server

    public override void OnStartServer()
    {
        base.OnStartServer();
        NapDuLieu();
    }

    /// <summary>Gọi lại NapDuLieu từ bên ngoài, để thử nạp lại nếu lần trước chưa được.</summary>
    public void ServerNapDuLieuDao() => NapDuLieu();

    public override void OnStopServer()
    {
        base.OnStopServer();
        // The dig turn is cancelled before the final save, so any state the cancel changes is
        // written too.
        if (DigQuestManager.Instance != null) DigQuestManager.Instance.HuyLuotDao(this);
        LuuDuLieuNgay();
    }

    /// <summary>Tắt game: lưu ngay.</summary>
    private void OnApplicationQuit() => LuuDuLieuNgay();

    /// <summary>
    /// Loading has three outcomes. A null read is a database error and leaves the player unloaded
    /// so a later call can retry. An empty string is a confirmed new record. Unparseable JSON also
    /// leaves the player unloaded, so every later save is refused until the row is repaired.
    /// </summary>
    private void NapDuLieu()
    {
        if (daNapDuLieu) return;
        if (stats == null || DatabaseManager.Instance == null) return;
        if (string.IsNullOrEmpty(stats.accountUsername)) return;

        string json = DatabaseManager.Instance.LoadDigPlayer(stats.accountUsername);
        if (json == null)
        {
            // null = lỗi đọc CSDL -> không nạp, không ghi đè.
            Debug.LogError($"[PlayerDigging] Không đọc được dữ liệu đào của '{stats.accountUsername}' (lỗi CSDL) — chưa nạp, thử lại lần sau.");
            return;
        }

        DigSaveData nap;
        if (json.Length > 0)
        {
            try { nap = JsonUtility.FromJson<DigSaveData>(json); }
            catch (Exception e) { Debug.LogError($"[PlayerDigging] JSON hỏng của '{stats.accountUsername}': {e.Message}"); nap = null; }

            // JSON hỏng = KHÓA nguyên player, TUYỆT ĐỐI không ghi đè bằng rỗng.
            if (nap == null)
            {
                Debug.LogError($"[PlayerDigging] Dữ liệu đào của '{stats.accountUsername}' hỏng — KHOÁ, không nạp, không ghi đè (cần admin xem bảng dig_player).");
                return;   // KHOÁ — không daNapDuLieu
            }
        }
        else
        {
            nap = new DigSaveData();   // bản ghi MỚI THẬT: (xác nhận DB rỗng)
        }

        duLieu = nap;
        daNapDuLieu = true;
        // A stored record may omit the list. Later code indexes duLieu.diem without a null check
        // on this path.
        if (duLieu.diem == null) duLieu.diem = new List<DigDiem>();
        DonDiemChet();
    }

    /// <summary>Bỏ các điểm rỗng hoặc trỏ tới mốc không còn tồn tại trong registry.</summary>
    private void DonDiemChet()
    {
        // This runs only after a successful load. It drops null entries and points whose marker
        // code the registry no longer resolves. A save is scheduled only if something was removed.
        if (duLieu.diem == null || duLieu.diem.Count == 0) return;

        int truoc = duLieu.diem.Count;
        duLieu.diem.RemoveAll(p => p == null || DigMarkerRegistry.TimTheoMa(p.maMoc) == null);
        if (duLieu.diem.Count != truoc)
        {
            Debug.Log($"[PlayerDigging] {stats.accountUsername}: bo {truoc - duLieu.diem.Count} diem " +
                      "tro toi moc khong con ton tai.");
            LuuDuLieu();
        }
    }

    /// <summary>Đánh dấu cần ghi; ghi gộp sau GIAY_GOM_GHI giây.</summary>
    public void LuuDuLieu()
    {
        if (!IsServerInitialized) return;
        if (!duLieuBan)
        {
            duLieuBan = true;
            hanGhiKeTiep = Time.time + GIAY_GOM_GHI;
        }
    }

    private bool duLieuBan;
    private float hanGhiKeTiep;
    private const float GIAY_GOM_GHI = 2.5f;

    private void Update()
    {
        if (!duLieuBan) return;
        // Saves are batched, so changes made within GIAY_GOM_GHI seconds share one database write.
        if (Time.time < hanGhiKeTiep) return;

        LuuDuLieuNgay();
    }

    /// <summary>Ghi ngay, không hẹn. Dùng khi rời trò chơi.</summary>
    public void LuuDuLieuNgay()
    {
        // The pending flag is cleared before the early returns, so Update does not retry every
        // frame when stats or the database are missing. That pending change is dropped.
        duLieuBan = false;
        if (stats == null || DatabaseManager.Instance == null) return;
        if (string.IsNullOrEmpty(stats.accountUsername)) return;

        // Chưa nạp được thì không ghi, tránh đè mất bản cũ.
        if (!daNapDuLieu)
        {
            Debug.LogWarning($"[PlayerDigging] Bo qua luot ghi cho '{stats.accountUsername}': " +
                             "chua nap duoc du lieu dao, ghi luc nay se de mat ban cu.");
            return;
        }

        DatabaseManager.Instance.SaveDigPlayer(
            stats.accountUsername,
            JsonUtility.ToJson(duLieu));
    }

    /// <summary>Cổng chung cho các ServerRpc: tự nạp nếu chưa nạp; vẫn không được thì
    /// báo người chơi và từ chối.</summary>
    private bool SanSang()
    {
        // This retries the load on every gated command, so a player whose first load failed
        // recovers without reconnecting. A corrupt record stays locked.
        NapDuLieu();
        if (daNapDuLieu) return true;
        Bao("Máy chủ chưa đọc được dữ liệu đào của bạn, thử lại sau ít phút nhé!");
        return false;
    }

    #endregion

    #region Lệnh từ owner

    /// <summary>Mở bảng điều khiển: nhận quà chờ rồi gửi trạng thái đào.</summary>
    [ServerRpc]
    public void CmdXemTrangThai()
    {
        if (!SanSang()) return;
        if (DigQuestManager.Instance != null) DigQuestManager.Instance.ServerNhanQuaCho(this);
        GuiTrangThai();
    }

    /// <summary>Mở bảng xếp hạng.</summary>
    [ServerRpc]
    public void CmdXemBXH() { NapDuLieu(); GuiBangXepHang(); }

    /// <summary>Mở bảng đổi thẻ.</summary>
    [ServerRpc]
    public void CmdXemDoi() => GuiDanhSachDoi();

    /// <summary>Đổi thẻ ở ô chiSo rồi gửi lại danh sách đổi.</summary>
    [ServerRpc]
    public void CmdDoiThe(int chiSo)
    {
        if (PetCardExchangeManager.Instance == null || !SanSang()) return;
        PetCardExchangeManager.Instance.ServerDoi(this, chiSo);
        GuiDanhSachDoi();
    }

    /// <summary>Mua máy đào; DigQuestManager xử lý.</summary>
    [ServerRpc]
    public void CmdMuaMay()
    {
        if (DigQuestManager.Instance == null) return;
        if (!SanSang()) return;
        DigQuestManager.Instance.ServerMuaMay(this);
    }

    [ServerRpc]
    public void CmdNhanNhiemVu()
    {
        if (DigQuestManager.Instance == null) return;
        if (!SanSang()) return;
        DigQuestManager.Instance.ServerNhanNhiemVu(this);
    }

    /// <summary>Bắt đầu đào một mốc.</summary>
    [ServerRpc]
    public void CmdBatDauDao(string maMoc)
    {
        if (DigQuestManager.Instance == null) return;
        if (!SanSang()) return;
        DigQuestManager.Instance.ServerBatDauDao(this, maMoc);
    }

    [ServerRpc]
    public void CmdDungBanDo()
    {
        if (DigQuestManager.Instance == null) return;
        if (!SanSang()) return;
        DigQuestManager.Instance.ServerDungBanDo(this);
    }

    /// <summary>Bán thẻ theo mã thẻ và số lượng; server tự kiểm.</summary>
    [ServerRpc]
    public void CmdBanThe(string maThe, int soLuong)
    {
        if (DigQuestManager.Instance == null) return;
        if (!SanSang()) return;
        DigQuestManager.Instance.ServerBanThe(this, maThe, soLuong);
    }

    /// <summary>Xem một trang bảng giá thẻ.</summary>
    [ServerRpc]
    public void CmdXemBangGia(int trang) => GuiBangGia(trang);

    /// <summary>Khoe thẻ: DigQuestManager xử lý phía server.</summary>
    [ServerRpc]
    public void CmdKhoeThe(string maThe)
    {
        if (DigQuestManager.Instance == null) return;
        DigQuestManager.Instance.ServerKhoeThe(this, maThe);
    }

    /// <summary>Mã mốc chưa đào gần nhất trong scene đang đứng, trong tầm 1.6.</summary>
    public static string MaMocGanNhatDangDung()
    {
        // Returns an empty string when no state has arrived yet, when there is no local owner, or
        // when no undug point is in range.
        if (!CoDuLieu || Local == null) return "";
        if (TrangThaiCuoi.diem == null) return "";

        // Points are filtered by the scene name of the local player object, so points in other
        // loaded scenes are never returned.
        string tenScene = Local.gameObject.scene.name;
        Vector3 vt = Local.transform.position;
        string coBan = "";
        float ganNhat = float.MaxValue;
        foreach (DigPointMsg d in TrangThaiCuoi.diem)
        {
            if (d.daDao) continue;
            if (d.tenScene != tenScene) continue;

            // Only x and y are compared, so z is ignored. A point at exactly 1.6 still counts. On
            // equal distances the first point in the list is kept.
            float dist = Vector2.Distance(new Vector2(vt.x, vt.y), new Vector2(d.x, d.y));
            if (dist > 1.6f) continue;
            if (dist < ganNhat) { ganNhat = dist; coBan = d.maMoc; }
        }
        return coBan;
    }

    /// <summary>Mọi mốc chưa đào trong scene đang đứng, để hiển thị.</summary>
    public static List<DigPointMsg> DiemTrongSceneNay()
    {
        var ds = new List<DigPointMsg>();
        if (!CoDuLieu || Local == null) return ds;
        if (TrangThaiCuoi.diem == null) return ds;

        string tenScene = Local.gameObject.scene.name;
        foreach (DigPointMsg d in TrangThaiCuoi.diem)
        {
            if (d.daDao) continue;
            if (d.tenScene != tenScene) continue;
            ds.Add(d);
        }
        return ds;
    }

    #endregion

    #region Server -> client owner

    /// <summary>Khoá di chuyển của owner qua TargetRpc.</summary>
    public void ServerKhoaDiChuyen() => TargetDatKhoa(Owner, true);

    /// <summary>Mở khoá di chuyển của owner.</summary>
    public void ServerMoKhoaDiChuyen() => TargetDatKhoa(Owner, false);

    [TargetRpc]
    private void TargetDatKhoa(FishNet.Connection.NetworkConnection c, bool khoa)
    {
        // This runs on the owner client, so the lock applies to that client's own
        // PlayerController.
        PlayerController pc = GetComponent<PlayerController>();
        if (pc != null) pc.DatKhoaDiChuyen(khoa);
    }

    /// <summary>Gửi thông báo tới client owner qua PlayerStats.</summary>
    public void Bao(string cau)
    {
        // When stats is missing the message is dropped without any error.
        if (stats != null) stats.TargetNotifyClient(Owner, cau);
    }

    /// <summary>Báo client owner bắt đầu đào trong `giay` giây.</summary>
    public void BatDauDao(float giay) => TargetBatDauDao(Owner, giay);

    /// <summary>Gửi kết quả đào tới client owner.</summary>
    public void GuiKetQua(DigResultMsg m) => TargetKetQua(Owner, m);

    /// <summary>Gửi toàn bộ trạng thái đào xuống đúng client owner.</summary>
    public void GuiTrangThai(string ghiChu = null)
    {
        if (!IsServerInitialized) return;
        int soDiem = duLieu.diem != null ? duLieu.diem.Count : 0;
        DigPointMsg[] diem = new DigPointMsg[soDiem];
        for (int i = 0; i < soDiem; i++)
        {
            DigDiem d = duLieu.diem[i];
            DigMarkerCatalog.Moc m = DigMarkerRegistry.TimTheoMa(d.maMoc);
            diem[i] = new DigPointMsg
            {
                maMoc     = d.maMoc,
                tenScene  = d.tenScene,
                x         = m != null ? m.viTri.x : 0f,   // không tìm thấy mã: không ném NRE, tọa độ 0
                y         = m != null ? m.viTri.y : 0f,
                daDao     = d.daDao
            };
        }

        // Without the quest manager the client still gets a state, using fallback values of 100
        // for max durability and 5 for the guarantee threshold.
        int doBen = DigQuestManager.Instance != null ? DigQuestManager.Instance.doBenMay : 100;
        int nguong = DigQuestManager.Instance != null ? DigQuestManager.Instance.nguongBaoDam : 5;

        TargetTrangThai(Owner, new DigStateMsg
        {
            coMayDao     = duLieu.coMayDao,
            doBenConLai  = duLieu.doBenConLai,
            doBenToiDa   = doBen,
            diem         = diem,
            doiBanDo     = duLieu.doiBanDo,
            demKhongRaThe = duLieu.demKhongRaThe,
            nguongBaoDam = nguong,
            ghiChu       = ghiChu ?? ""
        });
    }

    /// <summary>Bảng giá thẻ 12 dòng/trang, chỉ gồm thẻ đã phát (DaPhat > 0).</summary>
    private void GuiBangGia(int trang)
    {
        if (!IsServerInitialized || stats == null) return;
        const int CO = 12;

        var tat = PetCardRegistry.TatCa();
        var ds2 = new List<ItemData>();
        foreach (var t in tat) if (PetCardMarket.DaPhat(t.name) > 0) ds2.Add(t);
        // Bậc cao đặt trước; trong cùng bậc thì số đã phát nhiều hơn đặt trước.
        ds2.Sort((a, b) =>
        {
            // The comparison is b against a, so both keys sort descending.
            int c = ((int)b.cardRarity).CompareTo((int)a.cardRarity);
            if (c != 0) return c;
            return PetCardMarket.DaPhat(b.name).CompareTo(PetCardMarket.DaPhat(a.name));
        });
        // With 25 listed cards there are 3 pages. A request for page 5 is clamped to page 2, which
        // starts at index 24 and has 1 row. With no cards there is still 1 page, and it has 0
        // rows.
        int soTrang = Mathf.Max(1, Mathf.CeilToInt(ds2.Count / (float)CO));
        // A negative or too large page from the client is clamped, so the index into ds2 never
        // goes out of range.
        trang = Mathf.Clamp(trang, 0, soTrang - 1);
        int tu = trang * CO;
        int soDong = Mathf.Clamp(ds2.Count - tu, 0, CO);
        var rows = new CardPriceRow[soDong];
        for (int i = 0; i < soDong; i++)
        {
            ItemData t = ds2[tu + i];
            rows[i] = new CardPriceRow
            {
                maThe        = t.name,
                tenThe       = t.itemName,
                bac          = (int)t.cardRarity,
                daPhat       = PetCardMarket.DaPhat(t.name),
                hanNgach     = t.cardQuota,
                giaThuMua    = PetCardMarket.GiaThuMua(t),
                minhDangCo   = stats.ServerCountItem(t.itemName)
            };
        }
        TargetBangGia(Owner, new CardPricePageMsg { dong = rows, trang = trang, tongSoTrang = soTrang });
    }

    private void GuiBangXepHang()
    {
        if (!IsServerInitialized || stats == null) return;
        DigLeaderboardManager boQuan = DigLeaderboardManager.Instance;
        if (boQuan == null)
        {
            Bao("Bảng xếp hạng chưa sẵn sàng. Báo quản trị viên.");
            Debug.LogError("[PlayerDigging] Khong tim thay DigLeaderboardManager. Chay tool Cai dat he dao the buoc 1 o SampleScene.");
            return;
        }
        global::TimeManager tb = global::TimeManager.Instance;
        var bxh = boQuan.LayBangXepHang(stats.accountUsername, out int hang, out long giaTri);
        boQuan.LayThuong(out int[] vang, out int[] kimCuong);
        TargetBangXepHang(Owner, new DigRankMsg
        {
            dong         = bxh,
            hangCuaMinh  = hang,
            giaTriCuaMinh = giaTri,
            thangGame    = tb != null ? tb.currentMonth.Value : 0,
            soQuaCho     = duLieu.quaCho != null ? duLieu.quaCho.Count : 0,
            giayConLai   = DigLeaderboardManager.GiayConLai(),
            thuongVang   = vang,
            thuongKimCuong = kimCuong
        });
    }

    /// <summary>Gửi bảng đổi thẻ do PetCardExchangeManager gom.</summary>
    private void GuiDanhSachDoi()
    {
        if (!IsServerInitialized || stats == null) return;
        PetCardExchangeManager bo = PetCardExchangeManager.Instance;
        if (bo == null)
        {
            Bao("Chức năng đổi thẻ chưa sẵn sàng. Báo quản trị viên.");
            Debug.LogError("[PlayerDigging] Khong tim thay PetCardExchangeManager. Chay tool Cai dat he dao the buoc 1 o SampleScene.");
            return;
        }
        TargetDanhSachDoi(Owner, bo.GomDanhSach(stats));
    }

    [TargetRpc]
    private void TargetTrangThai(FishNet.Connection.NetworkConnection c, DigStateMsg m)
    {
        // The static state is set before the event fires, so handlers that read TrangThaiCuoi or
        // CoDuLieu see the new message.
        TrangThaiCuoi = m;
        CoDuLieu = true;
        OnTrangThai?.Invoke(m);
    }

    [TargetRpc]
    private void TargetKetQua(FishNet.Connection.NetworkConnection c, DigResultMsg m)
    {
        OnKetQua?.Invoke(m);
    }

    /// <summary>Hiệu ứng khoe thẻ phát tới mọi observer; bên nhận tự xử lý qua sự kiện này.</summary>
    public static event Action<PlayerDigging, string, int> OnKhoeThe;

    public void PhatHieuUngKhoe(string maThe, int bac) => RpcKhoeThe(maThe, bac);

    [ObserversRpc]
    private void RpcKhoeThe(string maThe, int bac) { OnKhoeThe?.Invoke(this, maThe, bac); }

    /// <summary>Bảng giá thẻ một trang, server gửi về client owner.</summary>
    [TargetRpc]
    private void TargetBangGia(FishNet.Connection.NetworkConnection c, CardPricePageMsg m)
        => OnBangGia?.Invoke(m);

    [TargetRpc]
    private void TargetBangXepHang(FishNet.Connection.NetworkConnection c, DigRankMsg m)
        => OnBangXepHang?.Invoke(m);

    [TargetRpc]
    private void TargetDanhSachDoi(FishNet.Connection.NetworkConnection c, DoiDanhSachMsg m)
        => OnDanhSachDoi?.Invoke(m);

    [TargetRpc]
    private void TargetBatDauDao(FishNet.Connection.NetworkConnection c, float giay)
        => OnBatDauDao?.Invoke(giay);

    #endregion
}
