/*
 * Server-side and client-side pieces of one player object. The bot helper gives a test account one
 * random equipment piece per empty slot, using a static per-slot list built on first use. The
 * achievement percentages computed by TinhPhanTramNhom feed VienMoKhoa's unlock bits, and those
 * bits decide, through DaMoVien, which frame ServerApDungVien syncs and what GuiVien sends to the
 * owner. The achievement and tutorial paths do nothing until thanhTuu or hdBuoc has been loaded
 * and its flag set, so ServerNapHuongDan must run before ServerHdLenMoc can grant anything. The
 * Cmd and Target members hand their work to RpcLogic methods.
 */
using Bayou;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Logging;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System.Threading.Tasks;
using UnityEngine.UI;
using Game1Bit;

public partial class PlayerStats : NetworkBehaviour
{
    // Tiền tố tên tài khoản bot dùng để thử game
    private const string TIEN_TO_TAI_KHOAN_BOT = "bot";
    /// <summary>
    /// Null means the command line has not been scanned yet. Because the field is static, one scan
    /// answers for every player object in the process.
    /// </summary>
    private static bool? choPhepBot;

    // Đồ trang bị theo ô, dựng một lần từ Resources/Items — chỉ dùng bên server
    private static List<ItemData>[] doTheoO;

    // Bản tổng quan gần nhất server gửi xuống
    public static DkTongQuan DkTongQuanGanNhat;

    [System.NonSerialized] private float hdvChoTiep;
    [System.NonSerialized] private float hanChopTiep;
    [System.NonSerialized] private float hanHoiMauHieuUng;
    private bool hdDaNap;
    [System.NonSerialized] private float kdChoXin;
    [System.NonSerialized] private float kdChoQT;
    private NvChinhTienDo nvChinh;
    private bool nvChinhDaNap;
    [System.NonSerialized] private float nvHanTrinh;
    [System.NonSerialized] private float nvGhepBatDau;
    [System.NonSerialized] private int nvKbbThangLien;
    [System.NonSerialized] private float nvKbbHen;
    [System.NonSerialized] private float nvDoHen;
    [System.NonSerialized] private float nvVachHen;
    [System.NonSerialized] private List<int[]> nvRenMau;
    [System.NonSerialized] private int nvRenCd;
    [System.NonSerialized] private float nvRenBatDau;
    [System.NonSerialized] private float nvRenHen;
    [System.NonSerialized] private float nvDoiHen;
    [System.NonSerialized] private string[] nvLatBan;
    [System.NonSerialized] private bool[] nvLatMo;
    [System.NonSerialized] private int nvLatLuot;
    [System.NonSerialized] private float nvLatHen;
    [System.NonSerialized] private float nvHgHen;
    [System.NonSerialized] private PlayerStats nvKyCho;
    [System.NonSerialized] private float nvKyHan;
    [System.NonSerialized] private float nvKyHen;
    [System.NonSerialized] private float nvGacHen;
    [System.NonSerialized] private float nvCanHen;
    [System.NonSerialized] private float nvKhoaHen;
    [System.NonSerialized] private float nvDuocHen;
    [System.NonSerialized] private float nvChuongHen;
    [System.NonSerialized] private float nvHanTang;
    [System.NonSerialized] private float nvHanTra;
    [System.NonSerialized] private float nvGiaiBuaHen;
    [System.NonSerialized] private float nvKhHen;
    [System.NonSerialized] private float nvKhDichHen;
    [System.NonSerialized] private float nvGiaoHangHen;
    [System.NonSerialized] private float nvBanhRangHen;
    [System.NonSerialized] private float nvKhoHen;
    [System.NonSerialized] private float nvKeoCoHen;
    [System.NonSerialized] private float nvDamChayHen;
    [System.NonSerialized] private float nvThiHen;
    [System.NonSerialized] private Task<int> nvThiBoc;
    [System.NonSerialized] private float nvHanThuGom;

    public const int NV_ADMIN_XEM = 0;
    public const int NV_ADMIN_CHO_QUA = 1;
    public const int NV_ADMIN_HOAN_THANH = 2;
    public const int NV_ADMIN_NHAY = 3;

    public static PlayerStats Instance;

    [Header("Điểm kỹ năng (Skill Points)")]
    [SerializeField]
    private int skillPoints;

    [Header("Chỉ số từ Trang bị")]
    public float equipmentBonusExpPercent;
    public float equipmentBonusSellPricePercent;
    public float equipmentHealthRegenPercent;

    internal bool committedCrimeThisDay;

    private const int BAG_UNLOCK_STEP = 10;
    private const int BAG_UNLOCK_COST_DIAMOND = 30;
    private const int BAG_MAX_SLOTS = 100;

    private float clientSyncTimer;
    private const float CLIENT_SYNC_INTERVAL = 5f;
    private bool isSkillDataLoadedFromServer;
    [System.NonSerialized] private bool daNapKyNangTrenServer;
    private float hanKiemThuoc;
    [System.NonSerialized] private bool canGuiKho;
    [System.NonSerialized] private float hanGuiKho;
    private const float GIAY_GOP_GUI_KHO = 0.25f;
    [System.NonSerialized] public int activeGamblingBet;
    private const float GIAY_GOM_GHI = 2.5f;
    private bool duLieuBan;
    private float hanGhiKeTiep;
    [System.NonSerialized] public int anKeSoLan;

    public const int KQ_KHAM = 0;
    public const int KQ_GHEP = 1;
    public const int KQ_PHAN_GIAI = 2;

    private const float HIEU_UNG_GIAN_CACH = 2.5f;

    [System.NonSerialized] private HamNgucLuu hnLuu;
    [System.NonSerialized] private bool hnDaNap;
    [System.NonSerialized] private bool hnDangChay;
    [System.NonSerialized] private int hnTang;
    [System.NonSerialized] private uint hnHatGiong;
    [System.NonSerialized] private HamNgucPetVao[] hnDoi;
    [System.NonSerialized] private float hnBatDauLuc;
    private static HamNgucBxhDong[] hnBxh;
    private static float hnBxhHan;
    private static bool dangHoanKho;
    private static float hoanKhoDen;
    private const float HOAN_KHO_MOI_HOP = 30f;

    [System.NonSerialized] private ThanhTuuSaveData thanhTuu;
    [System.NonSerialized] private bool daNapThanhTuu;
    [System.NonSerialized] private bool thanhTuuBan;
    [System.NonSerialized] private string khoDaQuetNgoaiTrang;
    [System.NonSerialized] private HashSet<string> tapNgoaiTrang;

    private float _hanCk;
    private float _hanGs;
    private float _hanGt;
    private float _hanHw;
    private float _hanSk;
    [System.NonSerialized] public int vaoMapBatClient;
    private float _hanHoa;
    private float _hanTangHoa;
    private float _hanTc;
    private float _hanTt;
    private float _hanVe;
    public static TcGiaoDienDong TcGiaoDienCuaToi;
    private float _hanBamSuuTam;
    private float _hanSieuCap;
    [System.NonSerialized] public InventoryItemData thuCuoiConClient;
    [System.NonSerialized] public InventoryItemData bongBayConClient;
    private float _hanBamCuoi;
    private float _hanBamBong;
    private bool biv;
    private bool biw;

    public static event System.Action<byte[]> OnDkManh;
    public static event System.Action<DkTongQuan> OnDkTongQuan;

    /// <summary>
    /// Bot là tài khoản có tên bắt đầu bằng "bot" và chỉ chạy khi server bật cờ -choPhepBot.
    /// </summary>
    private static bool ChoPhepBot()
    {
        // The scan runs once and then only the cached value is read. The argument must equal the
        // flag exactly apart from letter case, so "-CHOPHEPBOT" counts but "-choPhepBot=1" does
        // not.
        if (!choPhepBot.HasValue)
            choPhepBot = System.Array.Exists(System.Environment.GetCommandLineArgs(),
                a => a.Equals("-choPhepBot", System.StringComparison.OrdinalIgnoreCase));
        return choPhepBot.Value;
    }

    /// <summary>
    /// Đổ đồ cho bot — mỗi ô trang bị một món ngẫu nhiên, bỏ qua ô đã có món nên chạy lại không tặng thêm.
    /// </summary>
    private void ServerTangDoBot()
    {
        // Both a running server and the command-line flag are required before any account name is
        // checked.
        if (!IsServerInitialized || !ChoPhepBot()) return;
        // A null or empty username is rejected here. The prefix test ignores case, so "BotA"
        // qualifies as well as "bot1".
        if (string.IsNullOrEmpty(accountUsername)
            || !accountUsername.StartsWith(TIEN_TO_TAI_KHOAN_BOT, System.StringComparison.OrdinalIgnoreCase))
            return;

        // The slot table is static and filled only on the first bot call. It is shared by every
        // bot and is not refreshed after that.
        if (doTheoO == null)
        {
            // Four lists indexed by OTrangBiCua's result. The animator checks below tie 0 to
            // title, 1 to wing, 2 to aura and 3 to outfit.
            doTheoO = new List<ItemData>[4];
            for (int o = 0; o < doTheoO.Length; o++) doTheoO[o] = new List<ItemData>();
            foreach (ItemData d in Resources.LoadAll<ItemData>("Items"))
            {
                // Null entries, non-equipment, gift boxes and items for which LaQuaBangXepHang is
                // true never enter any slot list.
                if (d == null || d.type != ItemData.ItemType.Equipment || d.isGiftBox
                    || d.LaQuaBangXepHang()) continue;
                int viTri = OTrangBiCua(d.equipType);
                // An item is kept only if it has the animator matching its slot. A slot index
                // outside 0-3 matches none, and the range test on the next line also guards the
                // array.
                bool coBo = (viTri == 3 && d.outfitAnimator != null)
                    || (viTri == 1 && d.wingAnimator != null)
                    || (viTri == 2 && d.auraAnimator != null)
                    || (viTri == 0 && d.titleAnimator != null);
                if (viTri >= 0 && viTri < 4 && coBo) doTheoO[viTri].Add(d);
            }
        }

        // Without a parsed inventory nothing is granted, so the duplicate check below never runs
        // on missing data.
        InventorySaveData luu = ParseServerInventory();
        if (luu == null) return;
        // Names from both the bag and the equipped list go into one case-insensitive set. Owning
        // or wearing a piece therefore blocks that whole slot.
        HashSet<string> daCo = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        if (luu.items != null)
            foreach (InventoryItemData e in luu.items)
                if (e != null && !string.IsNullOrEmpty(e.itemName)) daCo.Add(e.itemName);
        if (luu.equippedItems != null)
            foreach (string t in luu.equippedItems)
                if (!string.IsNullOrEmpty(t)) daCo.Add(t);

        // The seed comes from the lowercased username's hash, so the pick depends on the name and
        // not on its letter case.
        System.Random viec = new System.Random(accountUsername.ToLowerInvariant().GetHashCode());
        int trung = 0;
        for (int o = 0; o < doTheoO.Length; o++)
        {
            List<ItemData> ds = doTheoO[o];
            if (ds.Count == 0) continue;
            // A slot is skipped when any of its candidates is already owned, matched by either
            // itemName or the asset name.
            if (ds.Exists(d => daCo.Contains(d.itemName) || daCo.Contains(d.name)))
                continue;
            ItemData vao = ds[viec.Next(ds.Count)];
            // ServerAddItem's return value is the quantity placed. A full bag gives 0, and that
            // slot then does not count toward trung.
            if (ServerAddItem(vao, 1) > 0) trung++;
        }
        if (trung > 0)
        {
            // The inventory push is scheduled only when at least one piece was actually added.
            HenGuiKho();
            Debug.Log($"[Bot] Tặng {trung} món đồ mặc cho tài khoản bot '{accountUsername}'.");
        }
    }

    /// <summary>
    /// With FishNet's defaults, these [ServerRpc] methods are accepted from the owning client only
    /// and run on the server.
    /// </summary>
    [ServerRpc]
    public void CmdDkVao(int manhDich) => RpcLogic___CmdDkVao___3316948804(manhDich);
    [ServerRpc]
    public void CmdDkVe() => RpcLogic___CmdDkVe___2166136261();
    [ServerRpc]
    public void CmdDkXinManh(int[] ids) => RpcLogic___CmdDkXinManh___3431215272(ids);
    [ServerRpc]
    public void CmdDkBoManh(int[] ids) => RpcLogic___CmdDkBoManh___3431215272(ids);

    [ServerRpc]
    public void CmdDkTongQuan() => RpcLogic___CmdDkTongQuan___2166136261();

    [ServerRpc]
    public void CmdDkMuaManh(int id, bool kimCuong) => RpcLogic___CmdDkMuaManh___3658436649(id, kimCuong);
    [ServerRpc]
    public void CmdDkMoMieng(int mieng, bool kimCuong) => RpcLogic___CmdDkMoMieng___3658436649(mieng, kimCuong);
    [ServerRpc]
    public void CmdDkXay(int idManh, int lop, int[] cacO, int gachId) => RpcLogic___CmdDkXay___3491777977(idManh, lop, cacO, gachId);
    [ServerRpc]
    public void CmdDkDatDo(int idManh, int doId, int o) => RpcLogic___CmdDkDatDo___1805552400(idManh, doId, o);
    [ServerRpc]
    public void CmdDkGoDo(int idManh, int o) => RpcLogic___CmdDkGoDo___1692629761(idManh, o);
    [ServerRpc]
    public void CmdDkCuoc(int o) => RpcLogic___CmdDkCuoc___3316948804(o);
    [ServerRpc]
    public void CmdDkGieo(int o, string hat) => RpcLogic___CmdDkGieo___2801973956(o, hat);
    [ServerRpc]
    public void CmdDkTuoi(int idManh, int o) => RpcLogic___CmdDkTuoi___1692629761(idManh, o);

    /// <summary>
    /// Only the owner moves its own object. The transform and the Rigidbody2D are both set, and
    /// velocity is zeroed so physics does not carry the body past the destination.
    /// </summary>
    public void DkDiToiTaiCho(Vector3 dich)
    {
        if (!IsOwner) return;
        transform.position = dich;
        Rigidbody2D rb = GetComponent<Rigidbody2D>();
        if (rb != null) { rb.position = dich; rb.linearVelocity = Vector2.zero; }
        // Teleport để NetworkTransform không nội suy, camera nhảy theo luôn
        FishNet.Component.Transforming.NetworkTransform nt =
            GetComponent<FishNet.Component.Transforming.NetworkTransform>();
        if (nt != null) nt.Teleport();
        CameraFollow cam = FindFirstObjectByType<CameraFollow>();
        if (cam != null) cam.SnapToTarget();
    }

    // ── Viền danh vọng & Áo Cầu Vồng ──────────────────────────────────────────

    /// <summary>
    /// Bảng Viền Danh Vọng về tới client: bit đã mở, phần trăm từng nhóm, vòng đang đeo,
    /// đã có Áo Cầu Vồng chưa và áo đang bật hay tắt.
    /// </summary>
    public static event System.Action<uint, byte[], byte, bool, bool> OnVienDanhVong;

    /// <summary>
    /// Gắn các thành phần hiệu ứng lên nhân vật — CHỈ phía client: server không có đồ hoạ.
    /// Lớp vẽ gồm thân và cánh (nếu có).
    /// </summary>
    private void KhoiDongHieuUngNhanVat()
    {
        // Either check alone skips the setup: a batch-mode build, or a process flagged as the
        // server.
        if (UnityEngine.Application.isBatchMode || GameAudioManager.IsServerProcess) return;
        SpriteRenderer boDatLieuThuong = GetComponent<SpriteRenderer>();
        WingVisualController boDatLieuCanh = GetComponent<WingVisualController>();
        HieuUngNhanVat huThuong = GetComponent<HieuUngNhanVat>();
        // Each component is added only when missing, so repeated calls do not stack duplicates.
        // The renderer layers are captured at the moment of adding, so a wing renderer that
        // appears later is not picked up here.
        if (huThuong == null)
        {
            huThuong = gameObject.AddComponent<HieuUngNhanVat>();
            huThuong.lop.Clear();
            if (boDatLieuThuong != null) huThuong.lop.Add(boDatLieuThuong);
            if (boDatLieuCanh != null && boDatLieuCanh.wingRenderer != null)
                huThuong.lop.Add(boDatLieuCanh.wingRenderer);
        }
        VienNhanVat vien = GetComponent<VienNhanVat>();
        if (vien == null)
        {
            vien = gameObject.AddComponent<VienNhanVat>();
            if (boDatLieuThuong != null) vien.ThemLop(boDatLieuThuong);
            if (boDatLieuCanh != null && boDatLieuCanh.wingRenderer != null) vien.ThemLop(boDatLieuCanh.wingRenderer);
        }
        if (GetComponent<HieuUngQuanhNguoi>() == null)
        {
            HieuUngQuanhNguoi huHoaSen = gameObject.AddComponent<HieuUngQuanhNguoi>();
            huHoaSen.than = boDatLieuThuong;
        }
        if (GetComponent<DongBoHieuUngNguoiChoi>() == null)
            gameObject.AddComponent<DongBoHieuUngNguoiChoi>();
    }

    /// <summary>
    /// Người chơi trúng đòn: trừ máu và cho mọi máy thấy nhân vật trúng đòn.
    /// Chỉ chạy trên server; <see cref="RpcTrungDon"/> được phát cách nhau ít nhất 0.12 giây.
    /// </summary>
    public void ServerNhanDon(float amount)
    {
        if (!IsServerInitialized) return;
        TakeDamage(amount);
        // Damage is applied on every call, but the hit RPC is throttled. For hits at 1.00, 1.05
        // and 1.13 s, RpcTrungDon fires at 1.00 and 1.13 only.
        if (Time.time >= hanChopTiep)
        {
            hanChopTiep = Time.time + 0.12f;
            RpcTrungDon();
        }
    }

    /// <summary>Server đặt trạng thái hiệu ứng thì phát xuống, máy nào cũng thấy.</summary>
    public void ServerTrangThai(HieuUngNhanVat.TrangThai tt, float giay)
    {
        if (!IsServerInitialized) return;
        // The enum is sent as a byte, so its values must fit in 0-255.
        RpcTrangThai((byte)tt, giay);
    }

    /// <summary>
    /// Tính phần trăm (0-100) cho từng nhóm trong 6 nhóm thành tựu.
    /// </summary>
    private byte[] TinhPhanTramNhom()
    {
        byte[] phan = new byte[6];
        ThanhTuuConfig cauHinh = ThanhTuuConfig.Lay();
        // If the config is missing or achievements are not loaded yet, the result is six zeros,
        // and every frame except code 0 then reads as locked.
        if (cauHinh == null || !daNapThanhTuu) return phan;
        int[] diem = new int[6], tran = new int[6];
        foreach (ThanhTuuDinhNghia d in cauHinh.danhSach)
        {
            if (d == null) continue;
            int nhom = (int)d.nhom;
            if (nhom < 0 || nhom >= 6) continue;
            // An achievement with no entry in mucThanhTuu counts as 0, which gives it the lowest
            // tier.
            long dem = mucThanhTuu.TryGetValue(d.loai, out ThanhTuuMuc m) ? m.dem : 0;
            diem[nhom] += d.BacDat(dem);          // số bậc đã qua, tối đa 5
            // Each definition adds 5 to its group's maximum, whatever tier it has reached.
            tran[nhom] += 5;
        }
        for (int i = 0; i < 6; i++)
            phan[i] = (byte)(tran[i] > 0 ? Mathf.Clamp((diem[i] * 100) / tran[i], 0, 100) : 0);
        return phan;
    }

    /// <summary>Bit đã mở của bảng Viền Danh Vọng, tính từ tiến độ thật.</summary>
    private uint VienMoKhoa(byte[] pt)
    {
        ThanhTuuConfig c = ThanhTuuConfig.Lay();
        uint moKhoa = 0;
        // Column cot owns byte cot*8 of the mask. Bits 1-6 mark each group that reached the
        // column's threshold, and bit 7 marks the whole column; bit 0 of every byte stays unused,
        // and the top bit used is 31, which fits in a uint.
        for (int cot = 0; cot < 4; cot++)
        {
            // Without a config the thresholds fall back to 40, 60, 80 and 100 for columns 0-3.
            int moc = c != null ? c.MocKieu(cot) : 40 + cot * 20;
            bool cotXong = true;
            for (int hang = 1; hang <= 6; hang++)
            {
                // Example: in column 2 with the fallback threshold 80, group 3 at 85% sets bit
                // 2*8+3 = 19.
                if (pt[hang - 1] >= moc) moKhoa |= 1u << (cot * 8 + hang);
                else cotXong = false;
            }
            // Column 1 never receives its bit 7. DaMoVien reads column 0's bit 7 for that case
            // instead.
            if (cotXong && cot != 1) moKhoa |= 1u << (cot * 8 + 7);
        }
        return moKhoa;
    }

    /// <summary>Vòng này đã mở khoá chưa.</summary>
    public static bool DaMoVien(uint moKhoa, byte ma)
    {
        // Code 0 is the plain frame and is always allowed.
        if (ma == 0) return true;
        int hang = VienDanhVong.So(ma), kieu = VienDanhVong.Kieu(ma);
        // Row numbers outside 1-7 are treated as locked.
        if (hang < 1 || hang > 7) return false;
        if (hang == 7 && kieu == 1) kieu = 0;             // kiểu 1 không có vòng 7, dùng bit của kiểu 0
        return (moKhoa & (1u << (kieu * 8 + hang))) != 0;
    }

    private static bool DuocDeo(uint moKhoa, byte ma) => DaMoVien(moKhoa, ma);

    /// <summary>Server áp lại vòng đáng đeo: vòng chưa mở thì thành vòng thường.</summary>
    [Server]
    public void ServerApDungVien()
    {
        if (!daNapThanhTuu || thanhTuu == null) return;
        // The stored value is clamped into byte range before it is decoded as a frame code.
        byte ma = (byte)Mathf.Clamp(thanhTuu.vien, 0, 255);
        // A locked frame is synced as 0, so every client sees the plain frame instead.
        syncVien.Value = DuocDeo(VienMoKhoa(TinhPhanTramNhom()), ma) ? ma : (byte)0;
        // The outfit shows only when it is both owned and switched on.
        syncAoCauVong.Value = thanhTuu.coAoCauVong && thanhTuu.batAoCauVong;
    }

    private void GuiVien()
    {
        // Sending to an invalid or absent owner is skipped.
        if (Owner == null || !Owner.IsValid) return;
        byte[] pt = TinhPhanTramNhom();
        // Percentages are recomputed for every send, so the unlock bits and the percent bytes come
        // from the same snapshot.
        TargetVien(Owner, VienMoKhoa(pt), pt, syncVien.Value,
            thanhTuu != null && thanhTuu.coAoCauVong, thanhTuu != null && thanhTuu.batAoCauVong);
    }

    /// <summary>
    /// Bùa Áo Cầu Vồng — dùng một lần là mở <b>vĩnh viễn</b>; từ đó bật/tắt ở bảng Viền Danh Vọng.
    /// </summary>
    public const string TEN_BUA_AO_CAU_VONG = "Bùa Áo Cầu Vồng";

    /// <returns>true nếu vật phẩm là bùa này và đã được xử lý tại đây</returns>
    private bool ServerDungBuaAoCauVong(string itemName, NetworkConnection conn)
    {
        // A different item name returns false so the caller handles that item itself. Every path
        // after this returns true, including failures, because the notice has already been sent.
        if (!string.Equals(itemName, TEN_BUA_AO_CAU_VONG, System.StringComparison.OrdinalIgnoreCase)) return false;
        if (!daNapThanhTuu || thanhTuu == null) { TargetNotifyClient(conn, "Dữ liệu chưa nạp xong, thử lại sau ít giây nhé!"); return true; }
        if (thanhTuu.coAoCauVong) { TargetNotifyClient(conn, "Bạn đã có Áo Cầu Vồng rồi! Bật/tắt ở bảng Viền Danh Vọng."); return true; }
        // The charm is consumed before any flag changes, so a failed consume leaves ownership
        // exactly as it was.
        if (!ServerTryConsumeItem(itemName, 1)) { TargetNotifyClient(conn, "Không có Bùa Áo Cầu Vồng!"); return true; }
        TargetRemoveItemFromBackpack(conn, itemName, 1);
        // The flags are set and saved before the sync value changes, so the synced look matches
        // what was stored.
        thanhTuu.coAoCauVong = true;
        thanhTuu.batAoCauVong = true;   // mặc ngay lần đầu
        thanhTuuBan = true;
        SaveToDatabase();
        syncAoCauVong.Value = true;
        TargetNotifyClient(conn, "Đã mở ÁO CẦU VỒNG vĩnh viễn! Bật/tắt ở bảng Viền Danh Vọng (Sổ Thành Tựu).");
        return true;
    }

    /// <summary>Kéo tiến độ hướng dẫn từ DB lên — để bước còn làm dở thì vào game là tiếp tục</summary>
    private void ServerNapHuongDan()
    {
        if (string.IsNullOrEmpty(accountUsername) || DatabaseManager.Instance == null) return;
        // Until this runs, hdDaNap stays false and ServerHdLenMoc ignores every milestone.
        hdBuoc = DatabaseManager.Instance.HuongDanDoc(accountUsername);
        hdDaNap = true;
    }

    private void ServerHdLenMoc(int moi)
    {
        // Progress that is not loaded yet, or already finished, is never moved.
        if (!hdDaNap || HuongDanConfig.LaKetThuc(hdBuoc)) return;
        if (moi <= hdBuoc) return;                       // tiến, không lùi
        // Only steps 1-6 and the finish value 1000 are accepted.
        if (moi > 6 && moi != 1000) return;              // chưa có bước đó
        int cu = hdBuoc;
        bool Qua(int moc) => cu < moc && moi >= moc;     // chỉ thưởng ở LẦN ĐẦU vượt mốc
        hdBuoc = moi;
        // The new step is written before rewards are handed out.
        DatabaseManager.Instance?.HuongDanGhi(accountUsername, hdBuoc);
        // Several milestones can be crossed in one call. From step 0 to 3, the rewards for 1, 2
        // and 3 are all given and 6 is not; a jump to 1000 also pays every milestone not yet
        // passed.
        if (Qua(1)) HdPhat("Hạt Giống Củ Cải Trắng", 1);
        if (Qua(2)) HdPhat("Củ Cải Trắng", 3);
        if (Qua(3)) AddCoins(300);
        if (Qua(6)) HdPhat("Trứng gà vàng", 1);
        if (moi == 1000)
        {
            AddCoins(2000);
            AddDiamonds(10);
            // Using the shorter of the two arrays keeps every index valid in both when their
            // lengths differ.
            int n = Mathf.Min(HuongDanConfig.QUA_CUOI_VAT_PHAM.Length, HuongDanConfig.QUA_CUOI_SO_LUONG.Length);
            for (int i = 0; i < n; i++) HdPhat(HuongDanConfig.QUA_CUOI_VAT_PHAM[i], HuongDanConfig.QUA_CUOI_SO_LUONG[i]);
            Debug.Log($"[Hướng dẫn] {accountUsername} hoàn thành hướng dẫn tân thủ.");
            NvGuiTrangThai(); // sổ nhiệm vụ biết ngay là đã được nhận nhiệm vụ
        }
    }

    private void HdPhat(string ten, int soLuong)
    {
        // A zero or negative count is ignored.
        if (soLuong <= 0) return;
        ItemData d = ItemData.FindItem(ten);
        if (d == null) { Debug.LogError($"[Hướng dẫn] Không tìm thấy vật phẩm '{ten}' — sửa HuongDanConfig."); return; }
        // dat is the quantity actually placed. The client is told only about that amount and
        // warned when it falls short, which includes when nothing fits.
        int dat = ServerAddItem(d, soLuong);
        if (dat > 0 && Owner != null && Owner.IsValid) TargetAddItemToBackpack(Owner, d, dat);
        if (dat < soLuong && Owner != null && Owner.IsValid) TargetNotifyClient(Owner, "Ba lô đầy, một phần quà hướng dẫn không nhận được!");
    }

    /// <summary>
    /// A TargetRpc reaches only the connection passed in as conn.
    /// </summary>
    [TargetRpc]
    private void TargetHdTrangThai(NetworkConnection conn, int buoc, bool xemLai) => RpcLogic___TargetHdTrangThai___338960014(conn, buoc, xemLai);


    /// <summary>Người chơi này đã có người ấy chưa</summary>
    public bool KdCoNguoiAy => !string.IsNullOrEmpty(kdNguoiAy.Value);

    /// <summary>
    /// Mốc kết duyên tính theo số ngày
    /// </summary>
    public int KdMoc => KetDuyenConfig.Moc(kdNgay.Value);

    /// <summary>Tối đa 1 lời xin mỗi giây</summary>
    private bool KdQuaNhanh()
    {
        // True means too fast. A rejected call does not push the window back: a request at 10.0
        // passes and blocks until 11.0, and a request at 10.5 is refused without changing that
        // limit. Unscaled time keeps the limit independent of timeScale.
        if (Time.unscaledTime < kdChoXin) return true;
        kdChoXin = Time.unscaledTime + 1f;
        return false;
    }

    [ServerRpc] public void CmdKdCauHon(string tenDich, byte loai, byte nhan) => RpcLogic___CmdKdCauHon___840533573(tenDich, loai, nhan);
    [ServerRpc] public void CmdKdTraLoi(bool dongY) => RpcLogic___CmdKdTraLoi___1140765316(dongY);
    [ServerRpc] public void CmdKdGiatChi() => RpcLogic___CmdKdGiatChi___2166136261();
    [ServerRpc] public void CmdKdDichChuyen() => RpcLogic___CmdKdDichChuyen___2166136261();
    [ServerRpc] public void CmdKdHanhDong(byte loai) => RpcLogic___CmdKdHanhDong___1246646286(loai);
    [ServerRpc] public void CmdKdTraLoiDiCung(bool dongY) => RpcLogic___CmdKdTraLoiDiCung___1140765316(dongY);
    [ServerRpc] public void CmdKdBuongTay() => RpcLogic___CmdKdBuongTay___2166136261();

    /// <summary>Bật/tắt đeo danh hiệu kết duyên</summary>
    [ServerRpc]
    public void CmdKdDeoDanhHieu(bool deo) => RpcLogic___CmdKdDeoDanhHieu___1140765316(deo);
}
