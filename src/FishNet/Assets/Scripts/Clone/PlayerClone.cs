using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// PHÂN THÂN (Avatar) — bản thể ở nhà của một tài khoản.
///
///  • Gắn vào cùng prefab người chơi (cùng NetworkObject, cùng PlayerStats).
///  • Mỗi phiên đăng nhập = một bản, dữ liệu gắn với TÊN TÀI KHOẢN.
///  • Phân Thân KHÔNG di chuyển, không đánh nhau, không AI.
///  • KHÔNG sống tiếp khi đăng xuất: hễ chủ thoát game là tự ghi hồ sơ,
///    xoá nhân vật và hình Phân Thân đang đứng ngoài đời.
///  • Hồ sơ nằm trong PHÂN THÂN, không lưu ở PlayerStats.
///  • Ghi vào MySQL qua DatabaseManager.SaveClone/TryLoadClone (bảng PhanThan).
/// </summary>
public class PlayerClone : NetworkBehaviour
{
    public static PlayerClone Local { get; private set; }

    private PlayerStats stats;
    private CloneSaveData hoSo = new CloneSaveData();
    private bool daNap;

    public PlayerStats Stats  { get { return stats; } }
    /// <summary>Hồ sơ Phân Thân (đã áp lên hình nhìn thấy).</summary>
    public CloneSaveData HoSo { get { return hoSo; } }
    public bool DaNap         { get { return daNap; } }

    // =========================================================
    //  NẠP / TỰ SỬA HỒ SƠ
    // =========================================================
    /// <summary>Chỉ máy chủ ghi. Dùng khi chuộc Phân Thân / xoá nhân vật để
    /// chủ vẫn mở app xem trạng thái mới, không chờ đăng nhập lại.</summary>
    [Server]
    public void SrvDungChungHoSo(CloneSaveData d)
    {
        if (d == null) return;
        // A null record is ignored and the current hoSo kept. Otherwise the list is normalised so
        // the replacement never carries a null store.
        if (d.khoDo == null) d.khoDo = new List<CloneSlot>();
        hoSo = d;
    }

    void Awake()
    {
        stats = GetComponent<PlayerStats>();
    }

    // =========================================================
    //  NETWORK
    // =========================================================
    public override void OnStartClient()
    {
        base.OnStartClient();
        if (IsOwner) Local = this;
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        // Cleared only if it still points here, so stopping an old object does not unset a newer
        // owner.
        if (Local == this) Local = null;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // Chủ thoát game: trả hình Phân Thân ra khỏi nhà.
        LuuNgay();
        // With no account name the manager is not told, since it could not tell which record to
        // release.
        if (CloneManager.Instance != null && !string.IsNullOrEmpty(TenTaiKhoan))
        {
            CloneManager.Instance.ServerChuThoatGame(TenTaiKhoan, this);
        }
    }

    /// <summary>Thoát app đúng lúc: vẫn lưu, không mất việc Phân Thân đang đào.</summary>
    private void OnApplicationQuit()
    {
        // Writes only if this instance has loaded its record; otherwise LuuNgay returns false and
        // nothing is written.
        LuuNgay();
    }

    public string TenTaiKhoan
    {
        // Returns an empty string when stats is missing, so callers testing IsNullOrEmpty treat
        // the account as unknown.
        get { return stats != null ? stats.accountUsername : ""; }
    }

    /// <summary>
    /// NẠP HỒ SƠ — tách khỏi OnStartServer.
    /// Lý do: OnStartServer của Phân Thân có thể KHÔNG chạy nếu nó khởi động
    /// trước PlayerStats.OnStartServer (đọc char_data), và tên tài khoản vẫn
    /// rỗng lúc đó → hồ sơ bị đặt thành trống rồi bị GHI ĐÈ xuống DB.
    ///
    /// Giờ: không đủ tên tài khoản là KHÔNG nạp, cứ thử lại mỗi vài giây bằng
    /// Update — chạy ngay cả khi OnStartServer không bao giờ kích hoạt.
    /// </summary>
    public void ServerNapPhanThan()
    {
        if (daNap) return;
        if (stats == null || DatabaseManager.Instance == null) return;
        if (string.IsNullOrEmpty(stats.accountUsername)) return;   // chưa đọc xong — thử lại

        // "Có / không" phải tin HẦN DB, không tin bằng nấc thang.
        string duLieu;
        // A failed read leaves daNap false. Update then retries every GIAY_THU_NAP_LAI seconds,
        // and LuuNgay refuses to write until a read succeeds.
        if (!DatabaseManager.Instance.TryLoadClone(stats.accountUsername, out duLieu))
        {
            // Đọc lỗi — KHÔNG được coi là "chưa có hồ sơ" rồi mở khoá lưu.
            Debug.LogError("[Clone] Đọc hồ sơ phân thân của '" + stats.accountUsername
                + "' HỎNG. Tạm khoá mọi thao tác phân thân của tài khoản này, sẽ tự thử lại.");
            return;
        }

        // The read succeeded, so an empty value means the account has no record yet. Only this
        // case starts from a fresh CloneSaveData.
        if (!string.IsNullOrEmpty(duLieu))
        {
            CloneSaveData phucHoi = null;
            try { phucHoi = JsonUtility.FromJson<CloneSaveData>(duLieu); }
            catch { phucHoi = null; }

            if (phucHoi == null)
            {
                // Cột có chữ nhưng không phải phân thân — giữ nguyên, không ghi đè.
                Debug.LogError("[Clone] Hồ sơ phân thân của '" + stats.accountUsername
                    + "' bị hỏng định dạng. KHÔNG ghi đè. Nội dung: " + duLieu);
                return;
            }
            hoSo = phucHoi;
        }
        else
        {
            hoSo = new CloneSaveData();   // tài khoản mới thật: chưa có Phân Thân
        }

        // Once set, this method becomes a no-op. Later RPC calls never reload from the DB, so a
        // changed record has to arrive through SrvDungChungHoSo.
        daNap = true;

        if (hoSo.khoDo == null) hoSo.khoDo = new List<CloneSlot>();
        // KHÔNG còn chỉnh ngoại hình / dựng bóng ở đây.
        // Phân Thân giờ là CON SÚC VẬT NGỦ ở cổng — do CloneManager tạo và cập nhật.

        if (CloneManager.Instance != null)
            CloneManager.Instance.ServerChuVaoGame(stats.accountUsername, this);
    }

    // =========================================================
    //  LƯU — GOM LẠI, TỰ LƯU ĐỊNH KỲ, LƯU KHI THOÁT
    // =========================================================
    private bool banGhi;
    private float hanGhi;
    private const float GIAY_GOM_GHI = 2.5f;
    private const float GIAY_THU_NAP_LAI = 10f;
    private float hanThuNapLai;

    /// <summary>Lên lịch lưu: ghi sau GIAY_GOM_GHI giây, gom mọi thay đổi trong khoảng đó.</summary>
    public void Luu()
    {
        // Non-server instances return at once, so scheduling only ever happens on the server.
        if (!IsServerInitialized) return;
        // Only the first call in a window sets the deadline, and later calls do not push it out.
        // Example: Luu at t=10 and at t=11.9 give one write at t=12.5.
        if (!banGhi) { banGhi = true; hanGhi = Time.time + GIAY_GOM_GHI; }
    }

    void Update()
    {
        // ── NẠP FALLBACK: chuông cửa thứ hai ──
        // Nếu OnStartServer chưa kịp chạy, cứ vài giây thử lại cho tới khi đọc được DB.
        if (IsServerInitialized && !daNap && Time.time >= hanThuNapLai)
        {
            hanThuNapLai = Time.time + GIAY_THU_NAP_LAI;
            ServerNapPhanThan();
        }

        if (!banGhi) return;
        if (Time.time < hanGhi) return;
        LuuNgay();
    }

    /// <summary>Ghi xuống MySQL NGAY. Gọi khi tắt máy, huỷ, hoặc sắp mất object.</summary>
    /// <returns>true nếu đã lưu xuống DB. false = chưa thể lưu (chưa đọc xong
    /// hồ sơ / chưa rõ tài khoản / DB lỗi) — chỗ gọi PHẢI chờ, KHÔNG được xoá.</returns>
    public bool LuuNgay()
    {
        // The pending batch is cleared even when the write is refused below. Update does not retry
        // a refused save; only a new Luu call schedules another.
        banGhi = false;
        if (stats == null || DatabaseManager.Instance == null) return false;
        if (string.IsNullOrEmpty(stats.accountUsername)) return false;
        // QUAN TRỌNG: chưa nạp hồ sơ thì KHÔNG được GHI. Hồ sơ lúc này đang là
        // cái khung rỗng mới tinh — ghi xuống sẽ lao thẳng vào cột PhanThan và
        // xoá phăng phân thân còn sống.
        if (!daNap) return false;
        return DatabaseManager.Instance.SaveClone(stats.accountUsername, JsonUtility.ToJson(hoSo));
    }

    // =========================================================
    //  LỆNH TỪ MÁY CHỦ
    // =========================================================
    //
    //  Máy chủ kiểm tra MỌI điều kiện. Máy client chỉ xin, không tự trừ.
    //

    [ServerRpc]
    public void CmdGhepPhanThan()
    {
        ServerNapPhanThan();   // chắc chắn đã đọc hồ sơ mới ghép
        if (stats == null) return;
        // Tries to load first, so the manager sees the stored record when the DB can be read.
        if (CloneManager.Instance == null) { stats.TargetNotifyClient(Owner, "Hệ Phân Thân chưa sẵn sàng. Báo quản trị viên."); return; }
        CloneManager.Instance.ServerGhepPhanThan(this);
        GuiTrangThai();
    }

    [ServerRpc]
    public void CmdGiaoViec(int nghe)
    {
        if (CloneManager.Instance == null) return;
        // The client sends a raw int, so values with no CloneJob member are dropped before the
        // cast.
        if (!Enum.IsDefined(typeof(CloneJob), nghe)) return;
        CloneManager.Instance.ServerGiaoViec(this, (CloneJob)nghe);
        GuiTrangThai();
    }

    [ServerRpc]
    public void CmdBatTatTheoChu()
    {
        if (CloneManager.Instance == null) return;
        CloneManager.Instance.ServerBatTatTheoChu(this);
        GuiTrangThai();
    }

    [ServerRpc]
    public void CmdChoAn(string tenMon, int soLuong)
    {
        if (CloneManager.Instance == null) return;
        CloneManager.Instance.ServerChoAn(this, tenMon, soLuong);
        GuiTrangThai();
    }

    [ServerRpc]
    public void CmdDatTranHoiMau(int soKimCuong)
    {
        if (CloneManager.Instance == null) return;
        CloneManager.Instance.ServerDatTranHoiMau(this, soKimCuong);
        GuiTrangThai();
    }

    [ServerRpc]
    public void CmdThuHoach()
    {
        if (CloneManager.Instance == null) return;
        CloneManager.Instance.ServerThuHoach(this);
        GuiTrangThai();
    }

    [ServerRpc]
    public void CmdCapNhatNgoaiHinh()
    {
        if (CloneManager.Instance == null) return;
        CloneManager.Instance.ServerCapNhatNgoaiHinh(this);
        GuiTrangThai();
    }

    /// <summary>
    /// Bấm vào một hình Phân Thân. Gửi MẠNG CHÍNH NÓ thay vì tên,
    /// vì sau này Phân Thân của người khác cũng được đứng trong làng —
    /// đúng người là đúng người.
    /// </summary>
    [ServerRpc]
    public void CmdBamVaoPhanThan(NetworkObject hinh)
    {
        if (hinh == null || stats == null) return;
        ClonePuppet puppet = hinh.GetComponent<ClonePuppet>();
        if (puppet == null) return;

        // Ownership is compared case-insensitively. An empty own account name never matches any
        // puppet.
        bool cuaMinh = !string.IsNullOrEmpty(TenTaiKhoan)
            && string.Equals(puppet.ChuTaiKhoan, TenTaiKhoan, StringComparison.OrdinalIgnoreCase);

        if (!cuaMinh)
        {
            TargetKetQuaBam(Owner, false);
            return;
        }

        ServerNapPhanThan();   // đảm bảo vừa đọc từ DB xong, không mở cửa sổ bằng số liệu trống
        GuiTrangThai();
        TargetKetQuaBam(Owner, true);
    }

    [TargetRpc]
    private void TargetKetQuaBam(NetworkConnection c, bool cuaMinh)
    {
        if (!cuaMinh)
        {
            GameNotice.Show("Đây là Phân Thân của người khác.", GameNotice.Kind.Info);
            return;
        }
        if (ClonePanelUI.Instance != null) ClonePanelUI.Instance.Open();
    }

    /// <summary>Trả bảng trạng thái về cho đúng chủ — không ai khác biết số kho của nó.</summary>
    [ServerRpc]
    public void CmdXemBang()
    {
        ServerNapPhanThan();   // nhiều khi bảng được mở MÀ ĐĂNG NHẬP CHƯA XONG
        GuiTrangThai();
    }

    /// <summary>Bỏ đồ từ ba lô vào kho Phân Thân.</summary>
    [ServerRpc]
    public void CmdBoDoVaoKho(string tenMon, int soLuong)
    {
        if (stats == null || CloneManager.Instance == null) return;
        // Zero or negative amounts are ignored with no message.
        if (soLuong <= 0) return;

        CloneSaveData d = CloneManager.Instance.LayHoSo(TenTaiKhoan);
        if (d == null || !d.coPhanThan) return;

        ItemData it = ItemData.FindItem(tenMon);
        if (it == null) return;

        // Kho chỉ nhận ba loại đồ đúng như đã nói lúc giới thiệu.
        bool laHoiMau = it.healthRestoreAmount > 0f;
        bool laBayCa = it.category == ItemData.ItemCategory.FishTrap_Normal
                    || it.category == ItemData.ItemCategory.FishTrap_VIP;
        bool laMayDao = it.laMayDao;
        if (!laHoiMau && !laBayCa && !laMayDao)
        {
            stats.TargetNotifyClient(Owner, "Kho Phân Thân chỉ nhận đồ hồi máu, bẫy cá và máy đào.");
            return;
        }

        int coTrongTui = stats.ServerCountItem(it.itemName);
        // Only what the backpack holds is moved. Asking for 10 with 4 in the bag moves 4.
        int muonBo = Mathf.Min(soLuong, coTrongTui);
        if (muonBo <= 0) { stats.TargetNotifyClient(Owner, "Bạn không có món này."); return; }

        if (d.khoDo == null) d.khoDo = new List<CloneSlot>();
        CloneSlot oTrung = d.khoDo.Find(x => x != null && x.itemName == it.itemName);
        // The store holds at most 30 distinct items. Stacking onto an existing slot is still
        // allowed when all 30 are used.
        if (oTrung == null && d.khoDo.Count >= 30)
        {
            stats.TargetNotifyClient(Owner, "Kho Phân Thân đã đầy."); return;
        }

        // The backpack is debited before the store is credited. If the debit fails, the store is
        // left unchanged.
        if (!stats.ServerTryConsumeItem(it.itemName, muonBo))
        { stats.TargetNotifyClient(Owner, "Không lấy được đồ khỏi ba lô, thử lại."); return; }

        stats.TargetRemoveItemFromBackpack(Owner, it.itemName, muonBo);

        if (oTrung != null) oTrung.amount += muonBo;
        else d.khoDo.Add(new CloneSlot { itemName = it.itemName, amount = muonBo });

        // Both sides are persisted, the clone record through the manager and the backpack through
        // PlayerStats.
        CloneManager.Instance.ServerGhiHoSo(TenTaiKhoan);
        stats.SaveToDatabase();

        stats.TargetNotifyClient(Owner, string.Format("Đã bỏ {0} {1} vào kho Phân Thân.", muonBo, it.itemName));
        GuiTrangThai();
    }

    /// <summary>Chủ đặt Phân Thân vào rùa tối đa mấy lượt MỖI NGÀY. 0 = thôi.</summary>
    [ServerRpc]
    public void CmdDatGioiHanRua(int so)
    {
        if (CloneManager.Instance == null || stats == null) return;
        CloneSaveData d = CloneManager.Instance.LayHoSo(TenTaiKhoan);
        if (d == null || !d.coPhanThan) return;

        // Example: 50 becomes 20, and -3 becomes 0, which turns arena entry off.
        d.gioiHanVaoRua = Mathf.Clamp(so, 0, 20);
        CloneManager.Instance.ServerGhiHoSo(TenTaiKhoan);
        stats.TargetNotifyClient(Owner, d.gioiHanVaoRua > 0
            ? $"Phân Thân được ĐĂNG KÝ đấu trường rùa tối đa {d.gioiHanVaoRua} lần mỗi ngày "
              + "(mỗi lần 5 kim cương, dắt thoải mái tới khi bị hạ)."
            : "Phân Thân sẽ KHÔNG vào đấu trường rùa nữa.");
        GuiTrangThai();
    }

    /// <summary>Chủ đặt Phân Thân làm một việc mỗi mấy phút game. Chỉ NHẶT RƠI.</summary>
    [ServerRpc]
    public void CmdDatNhipHanhDong(int soPhut)
    {
        if (CloneManager.Instance == null || stats == null) return;
        CloneSaveData d = CloneManager.Instance.LayHoSo(TenTaiKhoan);
        if (d == null || !d.coPhanThan) return;

        if (!CloneJobInfo.ChoDatNhip(d.Nghe))
        {
            stats.TargetNotifyClient(Owner,
                $"Nghề này chạy theo nhịp cố định {CloneJobInfo.PhutMacDinh(d.Nghe)} phút game, không chỉnh được. "
              + "Chỉ nghề Nhặt đồ rơi mới cho đặt nhịp.");
            return;
        }

        // Zero or negative is stored as 0; other values are clamped to 1..120, so 500 becomes 120.
        // The message reports d.NhipHienTai, not the raw stored number.
        d.phutMoiHanhDong = soPhut <= 0 ? 0 : Mathf.Clamp(soPhut, 1, 120);
        CloneManager.Instance.ServerGhiHoSo(TenTaiKhoan);
        stats.TargetNotifyClient(Owner, $"Phân Thân sẽ làm một việc mỗi {d.NhipHienTai} phút game.");
        GuiTrangThai();
    }

    /// <summary>Chủ cho Phân Thân KIM CƯƠNG cá nhân để lo tiền hồi máu tới rùa.</summary>
    [ServerRpc]
    public void CmdBoKimCuongVaoKho(int so)
    {
        if (stats == null || CloneManager.Instance == null) return;
        if (so <= 0) return;

        CloneSaveData d = CloneManager.Instance.LayHoSo(TenTaiKhoan);
        if (d == null || !d.coPhanThan) return;

        if (stats.diamonds.Value < so)
        {
            stats.TargetNotifyClient(Owner, $"Bạn không đủ {so} kim cương.");
            return;
        }

        // The balance was checked above, and so is already known to be positive. The diamonds
        // leave the player before they are added to khoKimCuong.
        stats.SpendDiamonds(so);
        stats.SaveToDatabase();
        d.khoKimCuong += so;

        CloneManager.Instance.ServerGhiHoSo(TenTaiKhoan);
        stats.TargetNotifyClient(Owner, $"Đã bỏ {so} kim cương vào kho Phân Thân (còn {d.khoKimCuong}).");
        GuiTrangThai();
    }

    // ── Trạng thái gửi về CLIENT ──
    public static event Action<CloneStateMsg> OnTrangThai;

    // GIỮ LẠI bản mới nhất.
    // Vì sao: app hiện/ẩn panel (SetActive(false) ở Start). Đến lúc
    // OnEnable + nhận sự kiện, Enter/TargetRpc đã đến TỪ TRƯỚC
    // (thường xảy ra khi đăng nhập từ lần 2 trở đi, lúc gọi xin trạng thái
    // diễn ra sớm hơn lần đầu) → panel mở lên chữ trống / số sai.
    public static CloneStateMsg TrangThaiCuoi { get; private set; }
    public static bool CoDuLieu { get; private set; }

    [Server]
    public void GuiTrangThai()
    {
        if (stats == null || CloneManager.Instance == null) return;

        // CHẶN, KHÔNG điền số rác. Trước đây nếu chưa nạp hồ sơ thì gửi về
        // hồ sơ RỖNG → client tưởng tài khoản mới, bấm "Giới thiệu" cả tiếng
        // vẫn ra y nguyên. Nguyên nhân gốc trong log: "xử lý lỗi tại FillMySql",
        // rồi đăng ký mới bị chặn "tài khoản đã tồn tại" — nghĩa là đọc đi KHÔNG về.
        if (!daNap)
        {
            // Báo thẳng cho chủ biết thay vì để im lặng — lâu nay chính cái im
            // lặng này khiến tưởng nút không hoạt động.
            stats.TargetNotifyClient(Owner, "Máy chủ chưa đọc được dữ liệu Phân Thân của bạn, đang thử lại...");
            return;
        }

        // Lấy hồ sơ từ Manager — KHÔNG đọc thẳng từ DB mỗi lần bấm,
        // vì khách đăng xuất xong DB sẽ bị xoá, chủ quay về là mất mọi thứ.
        CloneSaveData d = CloneManager.Instance.LayHoSo(TenTaiKhoan) ?? hoSo;

        int sl = d.khoDo != null ? d.khoDo.Count : 0;
        // An empty or null store yields an empty array, never null.
        CloneSlotMsg[] arr = new CloneSlotMsg[sl];
        for (int i = 0; i < sl; i++)
        {
            arr[i] = new CloneSlotMsg
            {
                tenMon  = d.khoDo[i].itemName,
                soLuong = d.khoDo[i].amount,
            };
        }

        TargetTrangThai(Owner, new CloneStateMsg
        {
            coPhanThan = d.coPhanThan,
            nghe       = d.nghe,
            mau        = d.mau,
            mauToiDa   = d.mauToiDa > 0f ? d.mauToiDa : stats.maxHealth,
            khoVang    = d.khoVang,
            khoKimCuong = d.khoKimCuong,
            khoXp      = d.khoXp,
            tongGioLam = d.tongGioDaLam,
            gioiHanRua  = d.gioiHanVaoRua,
            nhipPhut    = d.NhipHienTai,
            doBenMayDao  = d.doBenMayDao,
            tranHoiMau  = d.kimCuongMoiLanHoi,
            kho        = arr,
        });
    }

    [TargetRpc]
    private void TargetTrangThai(NetworkConnection c, CloneStateMsg m)
    {
        // These are static, so the last message received by any instance overwrites the cached
        // one.
        TrangThaiCuoi = m;       // giữ lại — lỡ sự kiện bắn trước lúc panel bật
        CoDuLieu = true;
        OnTrangThai?.Invoke(m);
    }
}
