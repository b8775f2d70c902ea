using System;
using System.Collections.Generic;
using System.IO;
using FishNet;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Ô đất trồng qua mạng theo sự kiện. Ô không còn là NetworkObject riêng.
/// Server giữ trạng thái ô và gửi gói nén cho những người đang xem từng scene.
///
/// Luồng:
///  - Lệnh của client đi qua `Lenh` rồi tới FarmInteraction.
///  - Cây lớn thêm: server xét theo giờ mạng mỗi 0.5 giây.
///  - Người chơi vào map xin trạng thái ô của map đó một lần.
///  - Người đang xem nhận thay đổi của các ô đã đổi, gom theo từng lần gửi. Người xem rời đi thì được dọn.
/// </summary>
public class ODatMang : MonoBehaviour
{
    /// <summary>
    /// Changed plots are batched and sent at most once every 0.2 seconds, and growth is checked
    /// every 0.5 seconds, both measured in unscaled time.
    /// </summary>
    public const float GIAY_GOM_GUI = 0.2f;
    public const float GIAY_XET_CAY = 0.5f;
    public const float KC_LENH_TOI_DA = 8f;
    public const float KC_HIEU_UNG = 22f;
    /// <summary>
    /// The size check runs after a whole plot record is written, so a packet closes once it reaches
    /// this size and can run past it by one record.
    /// </summary>
    private const int BYTE_MOI_GOI = 6000;

    // Quy ước bit của 1 byte cờ trong gói trạng thái ô.
    private const byte C_TUOI = 1;
    /// <summary>
    /// These bits must match between GhiO and NhanGoi. A field whose bit is clear is neither
    /// written nor read.
    /// </summary>
    private const byte C_HAT = 2;
    private const byte C_TEN = 4;
    private const byte C_MA = 8;
    private const byte C_MOC = 16;

    private static ODatMang inst;
    private static bool serverDangChay;
    private float hanGui;
    private float hanXet;

    // ------------------------------------------------------------------
    // DANH SÁCH Ô: mỗi scene có cách đánh số RIÊNG.
    // ------------------------------------------------------------------
    // Khoá là TÊN SCENE. Hai máy cùng map thì có cùng tên.

    private class SceneO {
        public Scene scene;
        public List<FarmPlot> o = new List<FarmPlot>();
        public Dictionary<FarmPlot, int> ma = new Dictionary<FarmPlot, int>();
    }

    /// <summary>
    /// Each entry keeps its Scene as well as its name, so that a reloaded scene with the same name
    /// gets a fresh list instead of reusing the old one.
    /// </summary>
    private static readonly Dictionary<string, SceneO> theoScene = new Dictionary<string, SceneO>();

    // Ô thay đổi chờ gửi. Khi gửi sẽ gom theo scene.
    private static readonly HashSet<FarmPlot> canGui = new HashSet<FarmPlot>();

    // scene → người chơi ĐÃ XIN trạng thái ô của map đó
    private static readonly Dictionary<string, HashSet<PlayerStats>> nguoiXem =
        new Dictionary<string, HashSet<PlayerStats>>();

    // scene client chưa xin (chỉ gửi yêu cầu khi PlayerStats của mình đã spawn)
    private static readonly HashSet<string> canXin = new HashSet<string>();
    /// <summary>
    /// This is the PlayerStats that the current round of requests was made for. When a different
    /// one appears, every loaded scene is requested again.
    /// </summary>
    private static PlayerStats daXinCho;

    // Buồng tạm tái dùng
    private static readonly Dictionary<string, List<FarmPlot>> tamTheoScene = new Dictionary<string, List<FarmPlot>>();
    private static readonly List<PlayerStats> tamXoa = new List<PlayerStats>();
    private static readonly HashSet<FarmPlot> tamCoTrongAnh = new HashSet<FarmPlot>();

    public enum LoaiHieuUng : byte { Cuoc = 1, Tuoi = 2, BonPhan = 3, Pha = 4, Gieo = 5, Thu = 6 }

    /// <summary>Có MẠNG và mình là server (host hoặc dedicated).</summary>
    public static bool LaServer => InstanceFinder.IsServerStarted;

    /// <summary>Dedicated server THUẦN: có server, không có client.</summary>
    public static bool LaServerRieng => InstanceFinder.IsServerStarted && !InstanceFinder.IsClientStarted;

    // ------------------------------------------------------------------
    // KHỞI TẠO
    // ------------------------------------------------------------------
    // Tự sinh trước khi scene đầu tiên được tải, để FarmPlot luôn có chỗ đăng ký.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void TuDung()
    {
        DamBaoCo();
    }

    static void DamBaoCo()
    {
        if (inst != null) return;
        GameObject go = new GameObject("[ODatMang]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<ODatMang>();
        // Theo dõi việc nạp và gỡ scene để khởi động hoặc dọn danh sách ô.
        SceneManager.sceneUnloaded += KhiGoScene;
        SceneManager.sceneLoaded += KhiNapScene;
    }

    /// <summary>FarmPlot gọi khi tỉnh lại: client sẽ xin trạng thái ô của scene chứa nó.</summary>
    public static void DangKy(FarmPlot p)
    {
        DamBaoCo();
        if (p != null && !LaServerRieng) canXin.Add(p.gameObject.scene.name);
    }

    // ------------------------------------------------------------------
    // Ô THEO TỪNG SCENE: cache cục bộ để gửi cho người chơi trong map đó.
    // AllPlots (toàn thế giới) chỉ dùng cho việc xét sinh trưởng.
    // ------------------------------------------------------------------

    private static void KhoiDongScene(Scene s)
    {
        SceneO a = LayScene(s.name);
        if (a == null) return;
        foreach (FarmPlot o in a.o)
        {
            if (o == null) continue;
            try { o.KhoiDongServer(); }
            catch (Exception e) { Debug.LogError($"[Ô đất] Khởi động {o.name}: {e}"); }
        }
    }

    /// <summary>Map vừa được TẢI: khởi động các ô của nó trên server.</summary>
    private static void KhiNapScene(Scene s, LoadSceneMode mode)
    {
        if (LaServer) KhoiDongScene(s);
    }

    private static void KhiGoScene(Scene s)
    {
        if (!theoScene.TryGetValue(s.name, out SceneO o)) return;
        // If the entry were removed here, the newer scene's cache would be dropped together with
        // the stale one.
        if (o.scene != s) return;            // lần nạp cũ mà scene MỚI cùng tên bắn sau → bỏ
        theoScene.Remove(s.name);
        canXin.Remove(s.name);
        // Client báo cho server biết mình thôi xem scene này.
        if (!LaServer && PlayerStats.Instance != null && PlayerStats.Instance.IsSpawned)
        {
            try { PlayerStats.Instance.CmdODatBo(s.name); }
            catch { /* đang thoát game, mạng có thể đã đóng */ }
        }
    }

    static SceneO LayScene(string ten)
    {
        if (string.IsNullOrEmpty(ten)) return null;
        Scene sc = SceneManager.GetSceneByName(ten);
        if (!sc.IsValid() || !sc.isLoaded) return null;
        // A cached list is reused only for the same loaded Scene instance. Otherwise the plot list
        // and codes are rebuilt.
        if (theoScene.TryGetValue(ten, out SceneO o) && o.scene == sc) return o;

        o = new SceneO { scene = sc };
        foreach (GameObject g in sc.GetRootGameObjects())
            o.o.AddRange(g.GetComponentsInChildren<FarmPlot>(true));
        // THỨ TỰ PHẢI ỔN ĐỊNH giữa server và mọi client: sắp theo VỊ TRÍ rồi theo ĐƯỜNG DẪN,
        // không theo thứ tự của GetComponentsInChildren.
        o.o.Sort((a, b) =>
        {
            Vector3 va = a.transform.position, vb = b.transform.position;
            // Positions are rounded to hundredths, so small float differences between machines do
            // not reorder plots. For example, x = 1.004 and x = 1.0049 both become 100 and fall
            // through to y and then the path.
            int c = Mathf.RoundToInt(va.x * 100f).CompareTo(Mathf.RoundToInt(vb.x * 100f));
            if (c != 0) return c;
            c = Mathf.RoundToInt(va.y * 100f).CompareTo(Mathf.RoundToInt(vb.y * 100f));
            if (c != 0) return c;
            // Ordinal comparison keeps the order the same whatever culture each machine uses.
            return string.CompareOrdinal(DuongDan(a.transform), DuongDan(b.transform));
        });
        // A plot's code is its index in the sorted list. It is written as a ushort, so codes must
        // stay below 65536.
        for (int i = 0; i < o.o.Count; i++) o.ma[o.o[i]] = i;
        theoScene[ten] = o;
        return o;
    }

    static string DuongDan(Transform t)
    {
        string p = t.name;
        while (t.parent != null) { t = t.parent; p = t.name + "/" + p; }
        return p;
    }

    /// <summary>Mã ô TRONG SCENE CỦA Ô. Hai scene khác nhau có thể dùng trùng mã.</summary>
    public static bool LayMa(FarmPlot p, out string scene, out int ma)
    {
        // A null plot gives a null scene, so LayMa returns false with ma = -1.
        scene = p != null ? p.gameObject.scene.name : null;
        ma = -1;
        SceneO o = LayScene(scene);
        return o != null && o.ma.TryGetValue(p, out ma);
    }

    public static FarmPlot Tim(string scene, int ma)
    {
        SceneO o = LayScene(scene);
        return (o == null || ma < 0 || ma >= o.o.Count) ? null : o.o[ma];
    }

    // ------------------------------------------------------------------
    // VÒNG TỚI
    // ------------------------------------------------------------------
    private void Update()
    {
        bool laServer = LaServer;

        // Server mới bắt đầu: chạy các ô đang có.
        if (laServer && !serverDangChay)
        {
            // This runs once for each server start. When the server stops, pending changes and
            // viewers are cleared, so a restart does not send to stale viewers.
            serverDangChay = true;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene sc = SceneManager.GetSceneAt(i);
                if (sc.isLoaded) KhoiDongScene(sc);
            }
        }
        else if (!laServer && serverDangChay)
        {
            serverDangChay = false;
            canGui.Clear();
            nguoiXem.Clear();
        }

        // Đo bằng thời gian không co giãn, không phụ thuộc timeScale.
        float now = Time.unscaledTime;
        if (laServer)
        {
            if (now >= hanXet)
            {
                // The next deadline counts from now, so a long frame does not cause a burst of
                // catch-up checks.
                hanXet = now + GIAY_XET_CAY;
                XetCay();
            }
            // hanGui moves only when something is sent, so the first change after an idle period
            // goes out at once.
            if (canGui.Count > 0 && now >= hanGui)
            {
                hanGui = now + GIAY_GOM_GUI;
                GuiThayDoi();
            }
        }

        // Client xin trạng thái ô. PHẢI chờ PlayerStats đã spawn, vì yêu cầu đi theo
        // NetworkObject của mình.
        if (InstanceFinder.IsClientStarted)
        {
            PlayerStats ps = PlayerStats.Instance;
            if (ps != null && ps.IsSpawned && ps.IsOwner)
            {
                if (ps != daXinCho)
                {
                    // PlayerStats mới: xin lại mọi scene đang nạp có ô.
                    daXinCho = ps;
                    for (int i = 0; i < SceneManager.sceneCount; i++)
                    {
                        Scene sc = SceneManager.GetSceneAt(i);
                        if (!sc.isLoaded) continue;
                        SceneO so = LayScene(sc.name);
                        if (so != null && so.o.Count > 0) canXin.Add(sc.name);
                    }
                }
                if (canXin.Count > 0)
                {
                    foreach (string ten in canXin)
                    {
                        SceneO oo = LayScene(ten);
                        // Scenes that are not loaded or have no plots are skipped. The whole set
                        // is cleared afterwards whether or not each request was sent.
                        if (oo == null || oo.o.Count == 0) continue;
                        try { ps.CmdODatXem(ten); }
                        catch (Exception e) { Debug.LogWarning($"[Ô đất] Xin map {ten}: {e.Message}"); }
                    }
                    canXin.Clear();
                }
            }
        }
    }

    static void XetCay()
    {
        double bay = BayGio();
        var ds = FarmPlot.AllPlots;
        // Iterating backwards lets destroyed plots be removed without skipping the next entry.
        for (int i = ds.Count - 1; i >= 0; i--)
        {
            FarmPlot p = ds[i];
            if (p == null) { ds.RemoveAt(i); continue; }
            try { p.XetSinhTruong(bay); }
            catch (Exception e) { Debug.LogError($"[Ô đất] Xét cây {p.name}: {e.Message}"); }
        }
    }

    // ------------------------------------------------------------------
    // THỜI GIAN DÙNG CHUNG
    // ------------------------------------------------------------------
    // Giờ mạng (giây), tính từ tick của TimeManager.
    public static double BayGio()
    {
        var tm = InstanceFinder.TimeManager;
        // With no TimeManager the time is 0.
        return tm != null ? tm.TicksToTime(tm.Tick) : 0d;
    }

    // ------------------------------------------------------------------
    // THAY ĐỔI → BÁO CLIENT
    // ------------------------------------------------------------------
    public static void DanhDau(FarmPlot p)
    {
        // Because this is a set, marking the same plot many times sends it once per batch.
        if (p != null) canGui.Add(p);
    }

    static void GuiThayDoi()
    {
        // Gom theo scene, bỏ qua scene không còn ai xem.
        tamTheoScene.Clear();
        foreach (FarmPlot p in canGui)
        {
            if (p == null) continue;
            string sc = p.gameObject.scene.name;
            if (!tamTheoScene.TryGetValue(sc, out List<FarmPlot> l)) tamTheoScene[sc] = l = new List<FarmPlot>();
            l.Add(p);
        }
        // Changes in scenes that nobody is watching are dropped. A player who starts watching
        // later gets the full state through Xem.
        canGui.Clear();

        foreach (KeyValuePair<string, List<FarmPlot>> kv in tamTheoScene)
        {
            if (!nguoiXem.TryGetValue(kv.Key, out HashSet<PlayerStats> xem) || xem.Count == 0) continue;
            SceneO o = LayScene(kv.Key);
            if (o == null) continue;
            // Viewers are pruned before the loop, because the set cannot change while it is being
            // iterated.
            DonNguoiXem(xem);
            foreach (PlayerStats ps in xem)
            {
                try { GuiCho(ps, kv.Key, o, kv.Value, false); }
                catch (Exception e) { Debug.LogError($"[Ô đất] Gửi {kv.Key}: {e.Message}"); }
            }
        }
    }

    /// <summary>
    /// Dead entries are collected first and removed afterwards, because a HashSet cannot be changed
    /// during foreach.
    /// </summary>
    static void DonNguoiXem(HashSet<PlayerStats> xem)
    {
        tamXoa.Clear();
        foreach (PlayerStats ps in xem)
            if (ps == null || !ps.IsSpawned || ps.Owner == null || !ps.Owner.IsActive)
                tamXoa.Add(ps);
        foreach (PlayerStats ps in tamXoa) xem.Remove(ps);
    }

    /// <summary>Ô fam chỉ hiện với người được dùng vùng đó.</summary>
    static bool DuocThay(FarmPlot p, PlayerStats ps)
    {
        // A plot without a famZone is visible to everyone.
        if (p.famZone == null) return true;
        return FamFarmManager.Instance != null && FamFarmManager.Instance.ServerCanUseZone(p.famZone, ps);
    }

    static void GuiCho(PlayerStats ps, string scene, SceneO so, List<FarmPlot> ds, bool toanBo)
    {
        if (ps == null || ps.Owner == null || !ps.Owner.IsActive) return;

        // Tách thành nhiều gói, mỗi gói khoảng BYTE_MOI_GOI byte.
        MemoryStream ms = new MemoryStream(1024);
        BinaryWriter w = new BinaryWriter(ms);
        int dem = 0;
        bool goiDau = true;
        long viTriDem = 0;

        void MoGoi()
        {
            // Two bytes are reserved for the record count. DongGoi fills them in once the count is
            // known.
            ms.SetLength(0); w.Write((ushort)0);
            viTriDem = 0; dem = 0;
        }
        // Khi gửi toàn bộ: gói đầu mang cờ mở đầu, gói cuối mang cờ kết thúc.
        void DongGoi(bool cuoi)
        {
            w.Flush();
            // The code seeks back to write the real count and then returns to the end. ToArray
            // copies the whole stream whatever the Position is.
            ms.Position = viTriDem; w.Write((ushort)dem); w.Flush();
            ps.TargetODat(ps.Owner, scene, ms.ToArray(), toanBo && goiDau, toanBo && cuoi);
            goiDau = false;
            ms.Position = ms.Length;
        }

        MoGoi();
        foreach (FarmPlot p in ds)
        {
            if (p == null || !so.ma.TryGetValue(p, out int ma) || !DuocThay(p, ps)) continue;
            GhiO(w, ma, p);
            // If a split lands exactly after the last plot of a full send, the final packet
            // carries zero records and only the end flag.
            if (++dem > 0 && ms.Length >= BYTE_MOI_GOI) { DongGoi(false); MoGoi(); }
        }
        // Gửi toàn bộ thì luôn gửi, kể cả khi rỗng, để client biết map đã được báo xong.
        if (dem > 0 || toanBo) DongGoi(true);
    }

    // Mỗi ô gồm mã, trạng thái, cờ và bậc, rồi tới các trường có bật cờ.
    static void GhiO(BinaryWriter w, int ma, FarmPlot p)
    {
        // Null strings become "", so the length test alone decides each flag.
        string ten = p.plantedSeedName.Value ?? "";
        string chu = p.cropOwnerName.Value ?? "";
        string macha = p.cropOwnerID.Value ?? "";
        double moc = p.stageStartTime.Value;

        byte co = 0;
        if (p.isWatered.Value) co |= C_TUOI;
        if (ten.Length > 0) co |= C_HAT;
        if (chu.Length > 0) co |= C_TEN;
        if (macha.Length > 0) co |= C_MA;
        // A time of 0 is not written, and the receiver reads it back as 0.
        if (moc != 0) co |= C_MOC;

        // The record layout is: ushort code, byte state, byte flags, byte stage, then the optional
        // time and strings in this order. NhanGoi reads them in the same order.
        w.Write((ushort)ma);
        w.Write((byte)p.currentState.Value);
        w.Write(co);
        // The stage is clamped to one byte. For example, 300 is sent as 255.
        w.Write((byte)Mathf.Clamp(p.currentStage.Value, 0, 255));
        if ((co & C_MOC) != 0) w.Write(moc);
        if ((co & C_HAT) != 0) w.Write(ten);
        if ((co & C_TEN) != 0) w.Write(chu);
        if ((co & C_MA) != 0) w.Write(macha);
    }

    // ------------------------------------------------------------------
    // NGƯỜI CHƠI XIN / ĐỔI MAP / THOÁT
    // ------------------------------------------------------------------
    public static void Xem(PlayerStats ps, string scene)
    {
        if (ps == null || string.IsNullOrEmpty(scene)) return;
        SceneO o = LayScene(scene);
        // A map with no plots does not register the player as a viewer.
        if (o == null || o.o.Count == 0) return;

        if (!nguoiXem.TryGetValue(scene, out HashSet<PlayerStats> xem))
            nguoiXem[scene] = xem = new HashSet<PlayerStats>();
        // Calling this again for the same player keeps one entry and resends the full state.
        xem.Add(ps);
        GuiCho(ps, scene, o, o.o, true);
    }

    public static void BoXem(PlayerStats ps, string scene)
    {
        if (ps == null || string.IsNullOrEmpty(scene)) return;
        if (nguoiXem.TryGetValue(scene, out HashSet<PlayerStats> xem)) xem.Remove(ps);
    }

    public static void KhiRoiGame(PlayerStats ps)
    {
        if (ps == null) return;
        foreach (KeyValuePair<string, HashSet<PlayerStats>> kv in nguoiXem) kv.Value.Remove(ps);
    }

    // ------------------------------------------------------------------
    // LỆNH TỪ CLIENT
    // ------------------------------------------------------------------
    public static void Lenh(PlayerStats ps, string scene, int ma, byte hanhDong, string thamSo)
    {
        if (ps == null) return;
        FarmPlot p = Tim(scene, ma);
        if (p == null) return;
        // Scenes are compared as Scene values, not by name.
        if (ps.gameObject.scene != p.gameObject.scene) return;   // khác scene: bỏ
        // The distance is measured in 2D, so z is ignored.
        if (Vector2.Distance(ps.transform.position, p.transform.position) > KC_LENH_TOI_DA)
        {
            ps.TargetNotifyClient(ps.Owner, "Bạn đứng quá xa ô đất này, hãy lại gần hơn!");
            return;
        }
        FarmInteraction fi = p.GetComponent<FarmInteraction>();
        if (fi == null) return;
        fi.ServerThucHien((FarmInteraction.HanhDong)hanhDong, ps, thamSo ?? "");
    }

    public static void HieuUng(FarmPlot p, LoaiHieuUng loai, string chu)
    {
        if (p == null) return;
        Scene scene = p.gameObject.scene;
        string ten = scene.name;
        if (!nguoiXem.TryGetValue(ten, out HashSet<PlayerStats> xem) || xem.Count == 0) return;
        if (!LayMa(p, out string scene2, out int ma)) return;
        Vector2 vitri = p.transform.position;
        DonNguoiXem(xem);
        foreach (PlayerStats ps in xem)
        {
            if (ps.gameObject.scene != scene) continue;                 // khác scene: bỏ
            // Squared distances are compared to avoid a square root: 22 × 22 = 484.
            if (((Vector2)ps.transform.position - vitri).sqrMagnitude > KC_HIEU_UNG * KC_HIEU_UNG) continue;
            if (!DuocThay(p, ps)) continue;         // không thấy ô thì cũng không thấy hiệu ứng
            try { ps.TargetODatHieuUng(ps.Owner, ten, ma, (byte)loai, chu ?? ""); }
            catch (Exception e) { Debug.LogWarning($"[Ô đất] Hiệu ứng: {e.Message}"); }
        }
    }

    // ------------------------------------------------------------------
    // CLIENT NHẬN
    // ------------------------------------------------------------------
    public static void NhanGoi(string scene, byte[] goi, bool moDau, bool ketThuc)
    {
        SceneO o = LayScene(scene);
        if (o == null || goi == null) return;
        // moDau starts a new full snapshot, so plots listed in an earlier one are forgotten.
        if (moDau) tamCoTrongAnh.Clear();
        // Plots are recorded only while a full snapshot is being received. Incremental packets
        // outside one leave the set alone.
        bool thamGia = moDau || ketThuc || tamCoTrongAnh.Count > 0;

        using (BinaryReader r = new BinaryReader(new MemoryStream(goi)))
        {
            int n = r.ReadUInt16();
            for (int i = 0; i < n; i++)
            {
                int ma = r.ReadUInt16();
                FarmPlot.PlotState st = (FarmPlot.PlotState)r.ReadByte();
                byte co = r.ReadByte();
                int bac = r.ReadByte();
                double moc = (co & C_MOC) != 0 ? r.ReadDouble() : 0;
                string ten = (co & C_HAT) != 0 ? r.ReadString() : "";
                string chu = (co & C_TEN) != 0 ? r.ReadString() : "";
                string macha = (co & C_MA) != 0 ? r.ReadString() : "";
                // Every field is read before this check, so skipping an unknown code keeps the
                // reader aligned on the next record.
                if (ma < 0 || ma >= o.o.Count) continue;
                FarmPlot p = o.o[ma];
                if (p == null) continue;
                p.ApDungTuMang(st, (co & C_TUOI) != 0, bac, moc, ten, chu, macha);
                if (p.isFamPlot) p.DatAnTheoFam(false);   // ô fam có trong gói thì được thấy
                if (thamGia) tamCoTrongAnh.Add(p);
            }
        }
        if (ketThuc)
        {
            // ô fam mà gói toàn bộ KHÔNG NHẮC TỚI thì mình không được thấy → ẩn.
            foreach (FarmPlot p in o.o)
                if (p != null && p.isFamPlot && !tamCoTrongAnh.Contains(p)) p.DatAnTheoFam(true);
            tamCoTrongAnh.Clear();
        }
    }

    public static void NhanHieuUng(string scene, int ma, byte loai, string chu)
    {
        FarmPlot p = Tim(scene, ma);
        if (p == null) return;
        FarmInteraction.ChoiHieuUng(p, (LoaiHieuUng)loai, chu);
    }
}
