using System.Collections.Generic;
using UnityEngine;
using FishNet;

/// <summary>
/// Bộ não server cho minh-đào.
///
/// Tách riêng khỏi PlayerDigging để 1 người = 1 thực thể. Mọi thứ tính theo NGƯỜI CHƠI.
/// Bộ nhớ phiên cũng thuộc về đây — PlayerManager chỉ giữ lại DỮ LIỆU THÔ.
///
/// Đường đi của 1 nhát đào, toàn bộ diễn ra ở server:
///   mua máy → nhận nhiệm vụ (bốc điểm) → đứng đúng chỗ → dùng máy (trừ bền) → đếm giờ →
///   quyết định ra gì (pity + tỉ lệ) → cộng quà → báo về làm animation.
/// </summary>
public class DigQuestManager : MonoBehaviour
{
    public static DigQuestManager Instance { get; private set; }

    // ==================== CẤU HÌNH ====================

    [Header("Máy đào")]
    [Tooltip("Giá một cái máy đào, tính bằng KIM CƯƠNG. Mua một lần, không tốn thêm mỗi nhát.")]
    public int giaMayKimCuong = 30;
    [Tooltip("Đào được bao nhiêu nhát thì máy hỏng.")]
    public int doBenMay = 100;

    [Header("Sức khoẻ")]
    [Tooltip("Mỗi nhát đào tốn bao nhiêu máu.")]
    public float mauMoiNhat = 5f;
    [Tooltip("Máu thấp hơn mức này thì không cho đào (để không ai đào đến chết).")]
    public float mauToiThieu = 15f;

    [Header("Nhiệm vụ")]
    [Tooltip("Số điểm mỗi nhiệm vụ thường. Map ít mốc thì tự giảm xuống cho vừa.")]
    public int soDiemMoiNhiemVu = 5;
    [Tooltip("Đào nhanh nhất mấy giây.")]
    public float giayDaoToiThieu = 1f;
    [Tooltip("Đào lâu nhất mấy giây.")]
    public float giayDaoToiDa = 30f;

    [Header("Tỉ lệ (phần trăm)")]
    [Tooltip("Tỉ lệ ra THẺ ở nhiệm vụ thường, khi điểm còn sạch.")]
    [Range(0f, 100f)] public float tiLeThe = 35f;
    [Tooltip("Tỉ lệ ra BẢN ĐỒ. Không bị giảm khi điểm bị trùng.")]
    [Range(0f, 100f)] public float tiLeBanDo = 25f;
    [Tooltip("Mỗi đời bản đồ cộng thêm bấy nhiêu % tỉ lệ ra thẻ.")]
    [Range(0f, 40f)] public float congTiLeMoiDoiBanDo = 12f;
    [Tooltip("Bản đồ đẻ ra bản đồ tối đa mấy đời. Đời cuối không ra bản đồ nữa.")]
    [Range(1f, 8f)] public int doiBanDoToiDa = 4;

    [Header("Mốc an ủi")]
    [Tooltip("Đào đủ bấy nhiêu nhát liên tiếp không ra thẻ thì nhát sau ép ra thẻ.")]
    public int nguongBaoDam = 5;

    [Header("Vật phẩm")]
    [Tooltip("Tên ItemData của tấm bản đồ. Phải khớp tên file trong Resources/Items.")]
    public string tenVatPhamBanDo = "BanDoKhoBau";
    [Tooltip("Tên ItemData của máy đào. Phải khớp tên file trong Resources/Items, và vật phẩm đó phải bật ô 'Là Máy Đào'.")]
    public string tenVatPhamMayDao = "MayDao";

    [Header("Khoe thẻ")]
    [Tooltip("Bấm khoe thẻ xong phải chờ bấy nhiêu giây mới khoe tiếp. Chặn ở SERVER.")]
    public float giayChoKhoeThe = 30f;

    // ==================== BỘ NHỚ SERVER ====================

    private readonly List<LuotDao> dangDao = new List<LuotDao>();
    /// <summary>
    /// Stores the last show-off time per account name, in Time.time seconds.
    /// </summary>
    private readonly Dictionary<string, float> lucKhoeCuoi = new Dictionary<string, float>();

    /// <summary>
    /// One pending dig. conLai is the seconds left, and diemBiNguoi is captured at start.
    /// </summary>
    private class LuotDao
    {
        public PlayerDigging nguoi;
        public string maMoc;
        public float conLai;
        public bool diemBiNguoi;
    }

    private void Awake()
    {
        // A second copy destroys itself and leaves the first instance in place.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // DontDestroyOnLoad acts only on root objects, so the manager is detached first.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // Timers run only on the server. Clients never settle a dig.
        if (!InstanceFinder.IsServerStarted) return;
        if (dangDao.Count == 0) return;

        float daQua = Time.deltaTime;
        // Iterating backwards lets RemoveAt run without skipping the next entry.
        for (int i = dangDao.Count - 1; i >= 0; i--)
        {
            LuotDao l = dangDao[i];
            // Người rớt mạng giữa chừng: bỏ luôn, không xử lý nữa.
            if (l.nguoi == null || l.nguoi.Stats == null)
            {
                dangDao.RemoveAt(i);
                continue;
            }
            l.conLai -= daQua;
            if (l.conLai > 0f) continue;

            // The entry is removed before it is settled, so it cannot complete twice.
            dangDao.RemoveAt(i);
            XongMotLuot(l);
        }
    }

    /// <summary>Người đã back khỏi màn: huỷ lượt của họ, KHÔNG trả quà.</summary>
    public void HuyLuotDao(PlayerDigging nguoi)
    {
        if (nguoi == null) return;
        // Every entry for this player is removed, and the unlock is called once per entry removed.
        for (int i = dangDao.Count - 1; i >= 0; i--)
        {
            if (dangDao[i].nguoi == nguoi)
            {
                dangDao.RemoveAt(i);
                nguoi.ServerMoKhoaDiChuyen(); // phòng trường hợp khoá vẫn kẹt
            }
        }
    }

    public bool DangDaoDo(PlayerDigging nguoi)
    {
        foreach (LuotDao l in dangDao) if (l.nguoi == nguoi) return true;
        return false;
    }

    // ==================== HÀNH ĐỘNG ====================

    /// <summary>
    /// Trả về tên vật phẩm theo TÊN HIỂN THỊ trong ItemData — cùng kiểu tra mà
    /// ItemData.FindItem đang dùng.
    /// </summary>
    private static string TenTrongBaLo(string tenCauHinh)
    {
        // Returns an empty string when no item matches. Callers test for that before consuming.
        ItemData mau = ItemData.FindItem(tenCauHinh);
        return mau != null ? mau.itemName : "";
    }

    public void ServerMuaMay(PlayerDigging nguoi)
    {
        if (nguoi == null || nguoi.Stats == null) return;
        DigSaveData d = nguoi.DuLieu;

        // An owner with durability left is never charged again. The missing item is only restored.
        if (d.coMayDao && d.doBenConLai > 0)
        {
            // Trả lại máy nếu nó đã bị rơi/thả/chuyển bản đồ. Nếu không thì người ta gánh bền
            // "vô hình": không thấy máy, không đào được, mà bị gạch nhát. Không hoàn tiền vì
            // máy chưa hề bị trừ.
            if (!BaoDamCoVatPhamMay(nguoi)) return;
            nguoi.Bao(string.Format("Máy đào của bạn vẫn còn {0} lần dùng.", d.doBenConLai));
            return;
        }
        if (nguoi.Stats.diamonds.Value < giaMayKimCuong)
        {
            nguoi.Bao(string.Format("Cần {0} kim cương để mua máy đào.", giaMayKimCuong));
            return;
        }

        ItemData may = ItemData.FindItem(tenVatPhamMayDao);
        if (may == null)
        {
            Debug.LogError("[DigQuestManager] Khong tim thay vat pham may dao '" + tenVatPhamMayDao + "'. Tao ItemData do trong Resources/Items va bat o 'La May Dao'.");
            nguoi.Bao("Máy đào chưa được thiết lập. Báo quản trị viên.");
            return;
        }
        // ĐÃ CÓ MÁY TRONG BA LÔ thì không cho thêm máy, chỉ nạp lại độ bền.
        if (nguoi.Stats.ServerCountItem(may.itemName) <= 0)
        {
            int khoLai = nguoi.Stats.ServerAddItem(may, 1);
            if (khoLai <= 0)
            {
                nguoi.Bao("Ba lô đầy, dọn bớt rồi mua lại.");
                return;
            }
            nguoi.Stats.TargetAddItemToBackpack(nguoi.Stats.Owner, may, khoLai);
        }

        // Diamonds are spent only after the item is placed or already present, so a full backpack
        // costs nothing.
        nguoi.Stats.SpendDiamonds(giaMayKimCuong);
        nguoi.Stats.SaveToDatabase(); // trừ kim cương + thêm vật phẩm phải lên DB
        d.coMayDao = true;
        d.doBenConLai = doBenMay;
        nguoi.LuuDuLieu();
        nguoi.Bao(string.Format("Đã mua máy đào! Dùng được {0} lần. Mở ba lô bấm DÙNG khi đứng đúng điểm.", doBenMay));
        nguoi.GuiTrangThai("Mua máy thành công.");
    }

    public void ServerNhanNhiemVu(PlayerDigging nguoi)
    {
        if (nguoi == null || nguoi.Stats == null) return;
        DigSaveData d = nguoi.DuLieu;

        if (!d.coMayDao || d.doBenConLai <= 0)
        {
            nguoi.Bao("Bạn cần mua máy đào trước đã.");
            return;
        }
        // A new quest is refused while any point is still undug.
        if (ConDiemChuaDao(d))
        {
            nguoi.Bao("Bạn còn nhiệm vụ đang làm dở.");
            nguoi.GuiTrangThai(null);
            return;
        }

        // Không có danh mục thì KHÔNG nhận nhiệm vụ. Nhận cũng chỉ lòi ra một bảng rỗng:
        // đào hoài không vào mốc nào mà lại trả báo "sai chỗ", nhìn giống lỗi game.
        if (!DigMarkerRegistry.SanSang())
        {
            nguoi.Bao("Chưa có điểm đào nào được thiết lập. Báo quản trị viên.");
            Debug.LogError("[DigQuestManager] Danh muc diem dao rong — chua nuong catalog.");
            return;
        }
        // A fresh quest resets the map generation, so the card-chance bonus from maps starts over.
        d.diem = BocDiem(soDiemMoiNhiemVu);
        d.doiBanDo = 0;
        nguoi.LuuDuLieu();

        // LUÔN trả kết quả, kể cả trường hợp 0 điểm.
        if (d.diem.Count == 0)
        {
            nguoi.Bao("Không tìm được điểm đào nào. Báo quản trị viên.");
            return;
        }
        nguoi.Bao(string.Format("Nhận nhiệm vụ: {0} điểm đào.", d.diem.Count));
        nguoi.GuiTrangThai("Đã nhận nhiệm vụ mới.");
    }

    /// <summary>Bốc ngẫu nhiên n điểm rải đều trên các map. Không trùng mốc trong cùng một nhiệm vụ.</summary>
    private List<DigDiem> BocDiem(int n)
    {
        List<DigDiem> kq = new List<DigDiem>();
        List<string> cacMap = DigMarkerRegistry.CacSceneCoMoc();
        if (cacMap.Count == 0) return kq;

        // Xáo map, rồi lần lượt lấy. Lấy xong hết map thì vòng ngược lại — 4 điểm trên 2 map
        // là 2+2, không phải 4 trên map đầu.
        for (int i = cacMap.Count - 1; i > 0; i--)
        {
            // This is a Fisher–Yates shuffle. The int Random.Range excludes its upper bound, so i
            // + 1 lets element i stay in place.
            int j = Random.Range(0, i + 1);
            string t = cacMap[i]; cacMap[i] = cacMap[j]; cacMap[j] = t;
        }

        HashSet<string> daBoc = new HashSet<string>();
        for (int i = 0; i < n; i++)
        {
            // Picks go round-robin over the shuffled maps. Five points on two maps come out 3 + 2.
            // A map with no unused marker skips its slot, so fewer than n points can come back.
            string scene = cacMap[i % cacMap.Count];
            List<DigMarkerCatalog.Moc> cua = DigMarkerRegistry.MocCuaScene(scene);
            if (cua.Count == 0) continue;

            // Chỉ bốc mốc CHƯA bốc trong nhiệm vụ này. Hai điểm trùng nghĩa là một điểm.
            List<DigMarkerCatalog.Moc> duocBoc = null;
            // Candidates are rebuilt on every pick, leaving out markers already taken in this
            // quest.
            foreach (DigMarkerCatalog.Moc m in cua)
                if (!daBoc.Contains(m.maMoc))
                    (duocBoc ??= new List<DigMarkerCatalog.Moc>()).Add(m);
            if (duocBoc == null || duocBoc.Count == 0) continue;

            DigMarkerCatalog.Moc chon = duocBoc[Random.Range(0, duocBoc.Count)];
            daBoc.Add(chon.maMoc);
            kq.Add(new DigDiem { maMoc = chon.maMoc, tenScene = chon.tenScene, daDao = false });
        }
        return kq;
    }

    private static bool ConDiemChuaDao(DigSaveData d)
    {
        if (d == null || d.diem == null) return false;
        foreach (DigDiem x in d.diem) if (!x.daDao) return true;
        return false;
    }

    /// <summary>
    /// Bắt đầu một nhát đào. Mọi điều kiện đều kiểm ở SERVER: hợp pháp là khoá di chuyển,
    /// trừ máu, trừ bền, đặt biển báo rồi chờ đủ giờ mới được quà. Client chỉ phát tín hiệu.
    /// </summary>
    public void ServerBatDauDao(PlayerDigging nguoi, string maMoc)
    {
        if (nguoi == null || nguoi.Stats == null) return;
        DigSaveData d = nguoi.DuLieu;

        // A player has at most one dig in progress at a time.
        if (DangDaoDo(nguoi)) { nguoi.Bao("Bạn đang đào rồi."); return; }

        if (!d.coMayDao || d.doBenConLai <= 0)
        {
            nguoi.Bao("Máy đào đã hỏng. Mua cái mới đi.");
            return;
        }

        DigDiem mauDuocChon = null;
        if (d.diem != null)
            foreach (DigDiem x in d.diem) if (x.maMoc == maMoc) { mauDuocChon = x; break; }
        if (mauDuocChon == null)
        {
            nguoi.Bao("Điểm này không thuộc nhiệm vụ của bạn.");
            return;
        }
        if (mauDuocChon.daDao)
        {
            nguoi.Bao("Điểm này bạn đào rồi.");
            return;
        }

        // Đứng đúng mốc, đúng scene. Client nói gì cũng không tin.
        // Dò theo SCENE HIỆN TẠI của người chơi.
        string sceneThat = nguoi.gameObject.scene.name;
        if (!DigMarkerRegistry.DungDuGan(maMoc, nguoi.transform.position, sceneThat))
        {
            nguoi.Bao("Bạn chưa đứng đúng chỗ.");
            return;
        }
        // Health must stay at or above mauToiThieu after the hit. With 5 and 15, a player at
        // exactly 20 may dig.
        if (nguoi.Stats.CurrentHealth - mauMoiNhat < mauToiThieu)
        {
            nguoi.Bao(string.Format("Không đủ sức. Cần trên {0:F0} máu mới đào được.", mauToiThieu + mauMoiNhat));
            return;
        }

        // Kiểm máy trước khi trừ MÁU: không bao giờ trừ tài nguyên rồi mới phát hiện
        // điều kiện tiền đề không thoả.
        if (!BaoDamCoVatPhamMay(nguoi)) return;

        nguoi.Stats.TakeDamage(mauMoiNhat);

        // Trừ bền
        d.doBenConLai = Mathf.Max(0, d.doBenConLai - 1);
        if (d.doBenConLai <= 0)
        {
            d.coMayDao = false;
            // Hỏng là hỏng: đem máy ra khỏi ba lô luôn, không để cái vỏ rỗng choán chỗ.
            string tenTrong = TenTrongBaLo(tenVatPhamMayDao);
            // The backpack display is removed only when the server actually consumed the item.
            if (!string.IsNullOrEmpty(tenTrong) && nguoi.Stats.ServerTryConsumeItem(tenTrong, 1))
            {
                // Gỡ luôn ô hiển thị, không thì báo hỏng mà máy vẫn nằm đó.
                nguoi.Stats.TargetRemoveItemFromBackpack(nguoi.Stats.Owner, tenTrong, 1);
            }
            nguoi.Bao("Máy đào đã hỏng sau nhát này. Mua cái mới ở chỗ Thợ Đào.");
        }
        nguoi.LuuDuLieu();

        nguoi.GuiTrangThai(""); 

        // Bắt đầu đếm giờ. Thời gian đào nằm ở SERVER — ai sửa client cũng không rút ngắn được.
        float day = Random.Range(giayDaoToiThieu, giayDaoToiDa);

        dangDao.Add(new LuotDao
        {
            nguoi = nguoi,
            maMoc = maMoc,
            conLai = day,
            diemBiNguoi = DigMarkerRegistry.DangNguoi(maMoc),
        });

        // Movement stays locked until XongMotLuot or HuyLuotDao unlocks it.
        nguoi.ServerKhoaDiChuyen();
        nguoi.BatDauDao(day);
    }

    /// <summary>
    /// Đảm bảo có vật phẩm máy đào, nếu MẤT thì trả lại và báo người chơi.
    ///
    /// Máy đào là vật phẩm thường, trong ba lô thường, còn rơi và bán được. Nếu không kiểm
    /// ở đây thì người ta đem máy đi rồi vẫn dùng máy cũ vô hạn: trừ bền một cái máy tàng
    /// hình.
    /// </summary>
    private bool BaoDamCoVatPhamMay(PlayerDigging nguoi)
    {
        ItemData may = ItemData.FindItem(tenVatPhamMayDao);
        if (may == null)
        {
            Debug.LogError("[DigQuestManager] Khong tim thay vat pham may dao '" + tenVatPhamMayDao + "'.");
            // Không chặn cứng vì lỗi cấu hình vật phẩm, chỉ log.
            return true;
        }

        // The item check matches the backpack by itemName, not by the configured asset name.
        if (nguoi.Stats.ServerCountItem(may.itemName) > 0) return true;

        // Được phép trả lại vào chỗ trống. Nếu ba lô đầy thì KHÔNG cho đào: bắt dọn ba lô
        // rồi đào lại.
        int chua = nguoi.Stats.ServerAddItem(may, 1);
        if (chua <= 0)
        {
            nguoi.Bao("Máy đào không có trong ba lô mà ba lô lại đầy. Dọn bớt rồi đào lại.");
            return false;
        }
        nguoi.Stats.TargetAddItemToBackpack(nguoi.Stats.Owner, may, chua);
        nguoi.Bao("Đã trả lại Máy Đào vào ba lô của bạn.");
        return true;
    }

    // ==================== QUYẾT ĐỊNH KẾT QUẢ ====================

    private void XongMotLuot(LuotDao l)
    {
        PlayerDigging nguoi = l.nguoi;
        nguoi.ServerMoKhoaDiChuyen();
        DigSaveData d = nguoi.DuLieu;

        // The point is marked dug only when the timer completes. A cancelled or dropped dig leaves
        // it undug, while the health and durability spent at start stay spent.
        if (d.diem != null)
            foreach (DigDiem x in d.diem)
                if (x.maMoc == l.maMoc) { x.daDao = true; break; }

        // Ghi nhận TRƯỚC khi tính kết quả, nhưng tính kết quả lại dùng cờ ĐÃ CHỤP LÚC BẮT ĐẦU.
        // Ghi trước là để lượt kế tiếp trên cùng mốc thấy mình không còn đơn độc nữa;
        // dùng cờ đã chụp là vì đến đây thì chính mình đã đẩy con số lên rồi.
        DigMarkerRegistry.GhiNhanDaDao(l.maMoc);

        // Điểm có người = tỉ lệ ra thẻ HẠ 50%.
        float hoSo = l.diemBiNguoi ? 0.5f : 1f;

        // Worked example: with tiLeThe 35, doiBanDo 2 and congTiLeMoiDoiBanDo 12, the card chance
        // is 35 + 24 = 59%. On an occupied point it drops to 29.5%. Map generations raise the
        // chance before the halving is applied.
        float tiLeTheDung = (tiLeThe + d.doiBanDo * congTiLeMoiDoiBanDo) * hoSo;
        // The counter holds the misses before this dig, so the +1 counts the dig being settled.
        // With nguongBaoDam 5, four misses in a row force a card on the fifth dig. A value of 1 or
        // less forces a card on every dig.
        bool baoDam = d.demKhongRaThe + 1 >= nguongBaoDam;

        DigOutcome ketCuc;
        if (baoDam)
        {
            ketCuc = DigOutcome.RaThe;
        }
        else
        {
            // One roll decides all outcomes. Below tiLeTheDung gives a card, the next tiLeBanDo
            // points give a map, and the rest give nothing. At 59 + 25, 16% gives nothing. Once
            // the sum passes 100, the map band is cut short and can disappear.
            float may = Random.Range(0f, 100f);
            if (may < tiLeTheDung) ketCuc = DigOutcome.RaThe;
            else if (may < tiLeTheDung + tiLeBanDo) ketCuc = DigOutcome.RaBanDo;
            else ketCuc = DigOutcome.Trat;
        }

        // The last map generation cannot roll another map. The roll becomes nothing, which matches
        // the refusal in ServerDungBanDo at the same limit.
        if (ketCuc == DigOutcome.RaBanDo && d.doiBanDo >= doiBanDoToiDa)
            ketCuc = DigOutcome.Trat;

        string tenQua = "";
        int bac = 0;
        string ghiChu;
        switch (ketCuc)
        {
            case DigOutcome.RaThe:
                ItemData the = PetCardRegistry.BocVaTruHanNgach();
                if (the == null)
                {
                    ketCuc = DigOutcome.Trat;
                    ghiChu = "Đào mãi chẳng thấy gì...";
                    // A forced card can still miss when no card is available. The counter keeps
                    // climbing, so the next dig is forced again.
                    d.demKhongRaThe++;
                }
                else
                {
                    // The card has already come out of the quota here, so any failure to store it
                    // has to give it back.
                    int chua = nguoi.Stats.ServerAddItem(the, 1);
                    if (chua <= 0)
                    {
                        // Đầy ba lô: thẻ đã trừ hạn ngạch thì phải HOÀN LẠI.
                        PetCardMarket.HoanLaiMotBan(the);
                        ketCuc = DigOutcome.Trat;
                        ghiChu = "Ba lô đầy! Thẻ đã tuột mất. Dọn ba lô rồi đào lại.";
                        d.demKhongRaThe++;
                    }
                    else
                    {
                        // Báo về NGAY SAU KHI kho nhận quà.
                        nguoi.Stats.TargetAddItemToBackpack(nguoi.Stats.Owner, the, chua);
                        tenQua = the.itemName;
                        bac = (int)the.cardRarity;
                        ghiChu = baoDam ? "Cuối cùng cũng có! (mốc an ủi)" : "Bạn đào được một tấm thẻ!";
                        d.demKhongRaThe = 0;
                        if (DigLeaderboardManager.Instance != null)
                            DigLeaderboardManager.Instance.GhiCong(nguoi.Stats.accountUsername, nguoi.Stats.playerName.Value, the);
                    }
                }
                break;

            case DigOutcome.RaBanDo:
                ItemData banDo = ItemData.FindItem(tenVatPhamBanDo);
                if (banDo == null)
                {
                    // Lỗi cấu hình HỆ THỐNG, không phải sự cố từng lượt, nên phải là Error.
                    Debug.LogError("[DigQuestManager] Khong tim thay vat pham ban do '" + tenVatPhamBanDo + "'. Tao ItemData do trong Resources/Items va dien dung ten vao Inspector.");
                    ketCuc = DigOutcome.Trat;
                    ghiChu = "Đào mãi chẳng thấy gì...";
                    d.demKhongRaThe++;
                }
                else
                {
                    int chua = nguoi.Stats.ServerAddItem(banDo, 1);
                    if (chua <= 0)
                    {
                        ketCuc = DigOutcome.Trat;
                        ghiChu = "Ba lô đầy! Tấm bản đồ đã tuột mất.";
                        d.demKhongRaThe++;
                    }
                    else
                    {
                        nguoi.Stats.TargetAddItemToBackpack(nguoi.Stats.Owner, banDo, chua);
                        tenQua = banDo.itemName;
                        ghiChu = "Một tấm bản đồ cũ! Dùng nó để mở thêm điểm đào.";
                        d.demKhongRaThe++; // bản đồ KHÔNG phải thẻ, không xoá mác chuỗi thẻ
                    }
                }
                break;

            default:
                ghiChu = l.diemBiNguoi ? "Chẳng có gì. Chỗ này vừa có người đào trước bạn..." : "Chẳng có gì cả.";
                d.demKhongRaThe++;
                break;
        }

        // The counter and the dug flag are saved once, after every branch has settled.
        nguoi.LuuDuLieu();
        nguoi.GuiKetQua(new DigResultMsg
        {
            ketCuc = (int)ketCuc,
            tenVatPham = tenQua,
            bacThe = bac,
            maMocVuaDao = l.maMoc,
            diemBiNguoi = l.diemBiNguoi,
            ghiChu = ghiChu,
        });
        nguoi.GuiTrangThai(null);
    }

    // ==================== BẢN ĐỒ ====================

    /// <summary>
    /// Tiêu bản đồ, đổi nhiệm vụ sang 1–2 điểm mới. Chuỗi bản đồ có giới hạn đời:
    /// khi đã tới đời giới hạn thì không dùng bản đồ được nữa.
    /// </summary>
    public void ServerDungBanDo(PlayerDigging nguoi)
    {
        if (nguoi == null || nguoi.Stats == null) return;
        DigSaveData d = nguoi.DuLieu;

        // A map cannot be used mid-quest, because it replaces the whole point list.
        if (ConDiemChuaDao(d))
        {
            nguoi.Bao("Làm xong nhiệm vụ đang có rồi hãy dùng bản đồ.");
            return;
        }
        if (d.doiBanDo >= doiBanDoToiDa)
        {
            nguoi.Bao("Chuỗi bản đồ này đã đến điểm cuối rồi.");
            return;
        }

        // KIỂM TRƯỚC khi đụng vào vật phẩm: danh mục rỗng thì không được tiêu bản đồ.
        if (!DigMarkerRegistry.SanSang())
        {
            nguoi.Bao("Chưa có điểm đào nào được thiết lập. Báo quản trị viên.");
            Debug.LogError("[DigQuestManager] Danh muc diem dao rong — chua nuong catalog.");
            return;
        }

        string tenBanDo = TenTrongBaLo(tenVatPhamBanDo);
        if (string.IsNullOrEmpty(tenBanDo))
        {
            nguoi.Bao("Bản đồ chưa được thiết lập. Báo quản trị viên.");
            Debug.LogError("[DigQuestManager] Khong tim thay ItemData '" + tenVatPhamBanDo + "'.");
            return;
        }

        // BỐC ĐIỂM TRƯỚC, TIÊU VẬT PHẨM SAU. Làm ngược lại là tiêu một tấm bản đồ mà
        // ra 0 điểm.
        List<DigDiem> dayMoi = BocDiem(Random.Range(1, 3));
        if (dayMoi.Count == 0)
        {
            nguoi.Bao("Không tìm được điểm đào nào lúc này. Bản đồ của bạn vẫn còn nguyên.");
            return;
        }

        // Atomic: chỉ ServerTryConsumeItem mới là gốc.
        if (!nguoi.Stats.ServerTryConsumeItem(tenBanDo, 1))
        {
            nguoi.Bao("Bạn không có tấm bản đồ nào.");
            return;
        }

        nguoi.Stats.TargetRemoveItemFromBackpack(nguoi.Stats.Owner, tenBanDo, 1);

        // The quest is replaced only after the map has been consumed, so a failed consume leaves
        // the old state untouched.
        d.diem = dayMoi;
        d.doiBanDo++;
        nguoi.LuuDuLieu();
        nguoi.Bao(string.Format("Bản đồ chỉ ra {0} điểm mới! Tỉ lệ ra thẻ cao hơn.", d.diem.Count));
        nguoi.GuiTrangThai("Đã mở bản đồ.");
    }

    // ==================== BÁN THẺ RA VÀNG ====================

    /// <summary>
    /// Bán bớt thẻ trùng ra VÀNG, theo từng thẻ.
    ///
    /// Bán là mất thẻ vĩnh viễn. Giá thu mua lấy từ PetCardMarket, có trần mỗi thẻ.
    /// </summary>
    public void ServerBanThe(PlayerDigging nguoi, string maThe, int soLuong)
    {
        if (nguoi == null || nguoi.Stats == null) return;

        if (soLuong <= 0)
        {
            nguoi.Bao("Số lượng không hợp lệ.");
            return;
        }

        ItemData mau = ItemData.FindItem(maThe);
        if (mau == null || !mau.LaThePet())
        {
            nguoi.Bao("Đây không phải thẻ pet.");
            return;
        }

        // The count gives a clear message, but the consume below still decides.
        int coSan = nguoi.Stats.ServerCountItem(mau.itemName);
        if (coSan < soLuong)
        {
            nguoi.Bao(string.Format("Bạn chỉ có {0} thẻ này.", coSan));
            return;
        }

        // The total is kept as a long and clamped to the coin ceiling at payout.
        long tam = PetCardMarket.GiaThuMua(mau) * soLuong;

        // Atomic: chỉ ServerTryConsumeItem mới là gốc.
        if (!nguoi.Stats.ServerTryConsumeItem(mau.itemName, soLuong))
        {
            nguoi.Bao("Không lấy được thẻ khỏi ba lô, thử lại.");
            return;
        }
        nguoi.Stats.TargetRemoveItemFromBackpack(nguoi.Stats.Owner, mau.itemName, soLuong);
        PetCardMarket.GhiNhanBanLai(mau, soLuong);

        // Bảng phải trừ luôn, không thì TheCuaToi vẫn hiện số cũ mà ba lô đã hết.
        DigLeaderboardManager.Instance?.TheRoiTay(nguoi.Stats.accountUsername, mau.name, soLuong);

        // Vàng chạm trần INT thì cắt ở trần.
        int chua = int.MaxValue - nguoi.Stats.coins.Value;
        nguoi.Stats.AddCoins((int)System.Math.Min(tam, (long)chua));
        nguoi.Stats.SaveToDatabase();

        nguoi.Bao(string.Format("Đã bán {0} × {1} được {2:N0} vàng.", soLuong, mau.itemName, tam));
        nguoi.GuiTrangThai(null);
    }

    // ==================== QUÀ CHỜ NHẬN ====================

    /// <summary>
    /// Trả quà BXH còn giữ hộ. Vàng và kim cương trả hết; vật phẩm nhét vừa bao nhiêu
    /// nhận bấy nhiêu, phần còn thiếu thì giữ lại ở hàng quà cho lần sau.
    /// </summary>
    public void ServerNhanQuaCho(PlayerDigging nguoi)
    {
        if (nguoi == null || nguoi.Stats == null) return;
        DigSaveData d = nguoi.DuLieu;
        if (d.quaCho == null || d.quaCho.Count == 0) return;

        var giuLai = new List<DigQuaCho>();
        int nhanHet = 0;      // hàng nhận đủ, xoá được
        bool cayTui = false;  // có vật phẩm không nhét đủ vào ba lô

        // Gold and diamonds are zeroed on the entry itself. If the entry is kept back for leftover
        // items, they are not paid a second time.
        foreach (DigQuaCho q in d.quaCho)
        {
            if (q == null) continue;

            // Vàng chạm trần INT thì cắt ở trần.
            if (q.vang > 0)
            {
                int chuaVang = int.MaxValue - nguoi.Stats.coins.Value;
                nguoi.Stats.AddCoins((int)System.Math.Min(q.vang, (long)chuaVang));
                // Gold is paid up to the int ceiling and the entry's gold is then zeroed. Any
                // amount above the ceiling is not kept for later. Worked example: coins
                // 2,147,000,000 leaves room for 483,647.
                q.vang = 0;
            }
            if (q.kimCuong > 0) { nguoi.Stats.AddDiamonds(q.kimCuong); q.kimCuong = 0; }

            // Vật phẩm: trả từng món vào KHO. Phần không vừa chỉ GIẢM số trên hàng quà
            // chứ không làm mất hàng.
            var conThieu = new List<DigVatPhamCho>();
            if (q.vatPham != null)
            {
                foreach (DigVatPhamCho v in q.vatPham)
                {
                    if (v == null || string.IsNullOrEmpty(v.tenVatPham) || v.soLuong <= 0) continue;
                    ItemData mau = ItemData.FindItem(v.tenVatPham);
                    if (mau == null)
                    {
                        // Mặt hàng bị xoá/đổi tên sau khi ghi quà: bỏ món đó, vẫn giữ vàng
                        // lẫn kim cương đã nhận ở trên.
                        Debug.LogWarning("[DigQuestManager] Qua BXH co vat pham '" + v.tenVatPham + "' khong con ton tai. Bo qua mon do.");
                        continue;
                    }
                    // THẺ PET đi qua cổng hạn ngạch phiên.
                    int vao = mau.LaThePet()
                        ? PetCardMarket.TraoTheCoHanNgach(nguoi.Stats, mau, v.soLuong)
                        : nguoi.Stats.ServerAddItem(mau, v.soLuong);
                    if (vao > 0)
                    {
                        // Thẻ pet không đi qua báo ba lô ở đây.
                        if (!mau.LaThePet())
                            nguoi.Stats.TargetAddItemToBackpack(nguoi.Stats.Owner, mau, vao);
                    }
                    // A negative return from the add counts as nothing delivered, so the whole
                    // quantity stays owed.
                    int conLai = v.soLuong - Mathf.Max(0, vao);
                    if (conLai > 0)
                        conThieu.Add(new DigVatPhamCho { tenVatPham = v.tenVatPham, soLuong = conLai });
                }
            }
            // The account is saved after each entry, so earlier entries are already on the
            // database if a later one throws.
            nguoi.Stats.SaveToDatabase();

            if (conThieu.Count > 0)
            {
                q.vatPham = conThieu;
                giuLai.Add(q);
                cayTui = true;
            }
            else
            {
                nhanHet++;
            }
        }

        // Only entries with undelivered items survive. Entries that were fully paid, and null
        // entries, are dropped here.
        d.quaCho = giuLai;
        nguoi.LuuDuLieu();
        if (nhanHet > 0)
            nguoi.Bao(string.Format("Đã nhận {0} phần thưởng bảng xếp hạng!", nhanHet));
        if (cayTui)
            nguoi.Bao("Ba lô đầy nên còn ít vật phẩm thưởng chưa nhận được. Dọn ba lô rồi mở lại bảng Thợ Đào.");
    }

    // ==================== KHOE THẺ ====================

    /// <summary>
    /// Khoe một tấm thẻ pet đang có: phát hiệu ứng cho mọi người. Chống spam ở SERVER,
    /// theo từng tài khoản.
    /// </summary>
    public void ServerKhoeThe(PlayerDigging nguoi, string maThe)
    {
        if (nguoi == null || nguoi.Stats == null) return;

        ItemData mau = ItemData.FindItem(maThe);
        if (mau == null || !mau.LaThePet()) return;
        // Phải đang sở hữu thẻ đó trong kho mới được khoe.
        if (nguoi.Stats.ServerCountItem(mau.itemName) <= 0)
        {
            nguoi.Bao("Bạn không có tấm thẻ này.");
            return;
        }

        // Hồi chiêu theo tài khoản, giữ thời điểm cuối ở SERVER.
        string key = nguoi.Stats.accountUsername;
        if (lucKhoeCuoi.TryGetValue(key, out float luc) )
        {
            // Worked example: with a 30-second wait and 12 seconds elapsed, 18 remain. F0 rounds
            // the number shown.
            float conLai = giayChoKhoeThe - (Time.time - luc);
            if (conLai > 0f)
            {
                nguoi.Bao(string.Format("Chờ {0:F0} giây nữa mới khoe tiếp được.", conLai));
                return;
            }
        }
        // The time is stamped only when the show is allowed, so rejected attempts do not extend
        // the wait.
        lucKhoeCuoi[key] = Time.time;

        nguoi.PhatHieuUngKhoe(mau.name, (int)mau.cardRarity);
    }
}
