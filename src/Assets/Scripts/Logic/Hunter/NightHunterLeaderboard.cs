using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet;
using UnityEngine;

/// <summary>
/// BXH "Thợ Săn Ban Đêm" — ai được nhiều Hồn nhất. SERVER ONLY, ghi file JSON riêng trong
/// persistentDataPath.
///
/// Cộng Hồn dồn theo tài khoản. Hết tuần (theo ngày trong game, qua TimeManager.OnDayChanged)
/// thì chia thưởng top N rồi reset. Lưu tên + số Hồn vào file để không phụ thuộc ai đang online.
///
/// THƯỞNG THEO MỐC HẠNG. Mỗi mốc trả: Xu + vật phẩm + danh hiệu (đồ có hạn, qua
/// ServerThemDoCoHan). KHÔNG trả Hồn.
/// </summary>
public class NightHunterLeaderboard : MonoBehaviour
{
    public static NightHunterLeaderboard Instance { get; private set; }

    [Header("Cấu hình")]
    [Label("Số hạng hiển thị/thưởng")]
    public int topCount = 10;

    [Tooltip("Mỗi dòng phủ một KHOẢNG HẠNG. Hạng ngoài khoảng cuối không nhận gì.\n\n" +
             "Trước đây là mảng int thưởng thẳng Linh Hồn — bỏ vì nó phá cây nâng cấp.")]
    [Label("Bảng thưởng theo khoảng hạng")]
    public List<MocThuongThoSan> bangThuong = new List<MocThuongThoSan>();

    /// <summary>
    /// JsonUtility cannot serialize a Dictionary. The map and the debts are flattened into these
    /// lists for the file.
    /// </summary>
    [System.Serializable]
    class Entry
    {
        public string user;
        public string name;
        public int souls;
    }

    readonly Dictionary<string, Entry> map = new Dictionary<string, Entry>();
    /// <summary>
    /// -1 means no week is recorded yet. Start replaces it with the current week.
    /// </summary>
    int lastWeekIndex = -1;

    [System.Serializable]
    class SaveData
    {
        public int weekIndex = -1;
        public List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Danh hiệu còn nợ người chơi offline lúc phát thưởng. Key: username.
        /// Trả khi người đó đăng nhập (ServerTraNoDanhHieu).
        /// </summary>
        public List<NoDong> no = new List<NoDong>();
    }

    [System.Serializable]
    public class NoDanhHieu
    {
        public string tenItem;
        public int soNgay;
    }

    /// <summary>
    /// Serialized form of a noDanhHieu pair, with the key stored in user.
    /// </summary>
    [System.Serializable]
    class NoDong
    {
        public string user;
        public string tenItem;
        public int soNgay;
    }

    readonly Dictionary<string, NoDanhHieu> noDanhHieu = new Dictionary<string, NoDanhHieu>();

    string FilePath => Path.Combine(Application.persistentDataPath, "night_hunter_leaderboard.json");

    void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        // DontDestroyOnLoad only works on root objects, so the object is detached first.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
        // Loading in Awake runs before Start, so a week index read from the file is kept rather
        // than overwritten.
        Load();
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        // OnDayChanged is static and must be unsubscribed, or it would keep calling a destroyed
        // instance.
        TimeManager.OnDayChanged -= OnDay;
    }

    void Start()
    {
        // With no saved week, the current week becomes the baseline. This stops the first day
        // change from counting as a week rollover.
        if (lastWeekIndex < 0) lastWeekIndex = CurrentWeek();
        TimeManager.OnDayChanged += OnDay;
    }

    void OnDay(int day)
    {
        if (!InstanceFinder.IsServerStarted) return;
        int w = CurrentWeek();
        if (w != lastWeekIndex)
        {
            // Prizes read the map, so they must be paid before it is cleared. Save comes last so
            // the new week and the empty board are written together.
            DistributePrizes();
            map.Clear();
            lastWeekIndex = w;
            Save();
        }
    }

    int CurrentWeek()
    {
        TimeManager tm = TimeManager.Instance;
        if (tm == null) return 0;
        // Uses 360-day years and 30-day months, with a 0-based day. Example: year 1, month 2, day
        // 8 → 37 → week 5. Weeks do not line up with months.
        int day = (tm.currentYear.Value - 1) * 360 + (tm.currentMonth.Value - 1) * 30 + (tm.currentDay.Value - 1);
        return day / 7;
    }

    // ════════════════════════════ GHI NHẬN ════════════════════════════

    float saveDebounce;

    public void ServerRecordSouls(string user, string name, int souls)
    {
        if (!InstanceFinder.IsServerStarted || string.IsNullOrEmpty(user) || souls <= 0) return;
        // Keyed by account username. The display name is refreshed on every record.
        if (!map.TryGetValue(user, out Entry e)) { e = new Entry { user = user, name = name, souls = 0 }; map[user] = e; }
        e.name = name;
        e.souls += souls;
        // Each record resets the timer, so the save happens 3 s after the last record. Steady
        // recording keeps pushing the save back.
        saveDebounce = 3f;
    }

    void Update()
    {
        if (saveDebounce <= 0f) return;
        saveDebounce -= Time.deltaTime;
        if (saveDebounce <= 0f) Save();
    }

    // ════════════════════════════ DỮ LIỆU GỬI CLIENT ════════════════════════════

    public string GetTopJson()
    {
        // At least 1 row even if topCount is 0 or less. Ties keep the dictionary's enumeration
        // order.
        List<Entry> top = map.Values.OrderByDescending(x => x.souls).Take(Mathf.Max(1, topCount)).ToList();
        int n = top.Count;
        NightLbRow[] rows = new NightLbRow[n];
        for (int i = 0; i < n; i++)
            rows[i] = new NightLbRow { name = top[i].name, souls = top[i].souls };
        return JsonUtility.ToJson(new NightLbData { rows = rows });
    }

    // ════════════════════════════ PHÁT THƯỞNG ════════════════════════════

    void DistributePrizes()
    {
        // Same selection as GetTopJson, so the paid ranks match the ranks displayed.
        List<Entry> top = map.Values.OrderByDescending(x => x.souls).Take(Mathf.Max(1, topCount)).ToList();
        int n = top.Count;
        if (n == 0) return;

        // Ai đang online thì cộng thẳng vào, không ghi đè dữ liệu cũ của chính họ.
        PlayerStats[] tatCa = FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);

        for (int i = 0; i < n; i++)
        {
            // Ranks are 1-based.
            MocThuongThoSan moc = TimMoc(i + 1);
            if (moc == null) continue;
            if (top[i].souls <= 0) continue; // không cày hồn nào thì khỏi nhận
            PhatThuong(tatCa, top[i].user, top[i].name, moc, i + 1);
        }

        Announce(top);
        Debug.Log($"[NightHunterLB] Đã phát thưởng kỳ cho {n} thợ săn dẫn đầu.");
    }

    /// <summary>Tìm mốc chứa hạng X. Khoảng chồng nhau → lấy mốc đầu tiên khớp; không có thì null.</summary>
    MocThuongThoSan TimMoc(int hang)
    {
        if (bangThuong == null) return null;
        foreach (MocThuongThoSan moc in bangThuong)
        {
            if (moc == null) continue;
            if (hang >= moc.hangTu && hang <= moc.hangDen) return moc;
        }
        return null;
    }

    void PhatThuong(PlayerStats[] tatCa, string user, string name, MocThuongThoSan moc, int hang)
    {
        const string tieuDe = "🏆 Thưởng BXH Thợ Săn Ban Đêm";
        string noi = $"Chúc mừng! Bạn hạng {hang} kỳ vừa rồi.";

        PlayerStats ps = null;
        if (tatCa != null)
        {
            foreach (PlayerStats p in tatCa)
            {
                // Matched by account username, not display name.
                if (p != null && p.accountUsername == user) { ps = p; break; }
            }
        }

        // ── ĐANG ONLINE → trao thẳng ──
        if (ps != null)
        {
            if (moc.xu > 0) ps.AddCoins(moc.xu);

            if (moc.vatPham != null)
                foreach (QuaVatPhamThoSan q in moc.vatPham)
                {
                    if (q == null || q.item == null || q.soLuong <= 0) continue;
                    int remaining = ps.ServerAddItem(q.item, q.soLuong);
                    // ServerAddItem returns the count it could not place. That remainder goes
                    // through TargetAddItemToBackpack.
                    if (remaining > 0) ps.TargetAddItemToBackpack(ps.Owner, q.item, remaining);
                }

            TraoDanhHieu(ps, moc);
            // One save covers coins, items and title together.
            ps.SaveToDatabase();
            ps.TargetNotifyClient(ps.Owner, noi + " Mở ba lô xem quà nhé!");
            return;
        }

        // ── OFFLINE → gửi thư qua DatabaseManager. Không có nó thì bỏ qua thưởng offline.
        if (DatabaseManager.Instance == null) return;

        // Thư chỉ chở 1 vật phẩm → mỗi món một thư. Vàng kèm món đầu tiên.
        List<KeyValuePair<ItemData, int>> dsVp = new List<KeyValuePair<ItemData, int>>();
        if (moc.vatPham != null)
            foreach (QuaVatPhamThoSan q in moc.vatPham)
            {
                if (q != null && q.item != null && q.soLuong > 0)
                    dsVp.Add(new KeyValuePair<ItemData, int>(q.item, q.soLuong));
            }

        // Danh hiệu có hạn không gửi bằng thư được → ghi nợ, trả khi người đó đăng nhập.
        if (moc.danhHieu != null && moc.soNgayDanhHieu > 0)
            GhiNoDanhHieu(user, moc);

        // Mail is addressed by display name, not username.
        if (dsVp.Count == 0)
        {
            if (moc.xu > 0) DatabaseManager.Instance.GuiThuVatPhamOffline(name, tieuDe, noi, "", 0, moc.xu, 0);
            return;
        }
        // Gold rides only on the first letter so it is paid once. Example: 3 items and 500 gold →
        // 3 letters, and only the first carries 500.
        for (int i = 0; i < dsVp.Count; i++)
        {
            DatabaseManager.Instance.GuiThuVatPhamOffline(
                name, tieuDe, noi,
                dsVp[i].Key.itemName, dsVp[i].Value,
                (i == 0) ? moc.xu : 0,
                0);
        }
    }

    /// <summary>
    /// Trao danh hiệu có hạn kèm thưởng cho người chơi đang online.
    /// </summary>
    void TraoDanhHieu(PlayerStats ps, MocThuongThoSan moc)
    {
        if (ps == null || moc.danhHieu == null || moc.soNgayDanhHieu <= 0) return;
        int absDay = PlayerStats.CalcExpireAbsDay(moc.soNgayDanhHieu);
        if (absDay <= 0) return;

        if (!ps.ServerThemDoCoHan(moc.danhHieu, absDay)) return;

        ps.TargetNotifyClient(ps.Owner,
            $"Bạn nhận {moc.danhHieu.itemName} — dùng được {moc.soNgayDanhHieu} ngày trong game.");
    }

    /// <summary>
    /// Ghi nợ danh hiệu cho người chơi offline; ServerTraNoDanhHieu trả khi người đó đăng nhập.
    /// </summary>
    void GhiNoDanhHieu(string user, MocThuongThoSan moc)
    {
        if (string.IsNullOrEmpty(user) || moc.danhHieu == null) return;
        // Only one debt per user is kept. A newer one overwrites any unpaid older one.
        noDanhHieu[user] = new NoDanhHieu { tenItem = moc.danhHieu.name, soNgay = moc.soNgayDanhHieu };
        // Saved at once so the debt survives a server restart.
        Save();
    }

    /// <summary>
    /// Trả danh hiệu còn nợ. Gọi sau đăng nhập; không còn nợ thì thôi, không trao được thì giữ lại trả lần sau.
    /// Lưu dưới TÊN ITEM: không cần giữ tham chiếu ItemData nào giữa các lần tải.
    /// </summary>
    public void ServerTraNoDanhHieu(PlayerStats ps)
    {
        if (ps == null || string.IsNullOrEmpty(ps.accountUsername)) return;
        if (!noDanhHieu.TryGetValue(ps.accountUsername, out NoDanhHieu no) || no == null) return;

        ItemData moc = ItemData.FindItem(no.tenItem);
        // Expiry is computed at claim time from the stored day count, not from when the prize was
        // awarded.
        int absDay = PlayerStats.CalcExpireAbsDay(no.soNgay);
        // If the item name no longer resolves, the debt is kept.
        if (moc == null || absDay <= 0) return;

        if (!ps.ServerThemDoCoHan(moc, absDay)) return; // chưa trao được → giữ nợ đến lần sau

        noDanhHieu.Remove(ps.accountUsername);
        Save();
        ps.TargetNotifyClient(ps.Owner,
            $"Phần thưởng BXH Thợ Săn còn giữ lại cho bạn: {moc.itemName} — dùng được {no.soNgay} ngày trong game.");
    }

    void Announce(List<Entry> top)
    {
        if (InstanceFinder.ServerManager == null || top == null || top.Count == 0) return;
        System.Text.StringBuilder sb = new System.Text.StringBuilder("🏆 BXH THỢ SĂN BAN ĐÊM tuần qua: ");
        int show = Mathf.Min(3, top.Count);
        for (int i = 0; i < show; i++)
            sb.Append($"{i + 1}.{top[i].name}({top[i].souls} hồn) ");
        sb.Append("— Chúc mừng!");
        WorldChatBroadcastMsg msg = new WorldChatBroadcastMsg { senderName = "Hệ Thống", message = sb.ToString() };
        InstanceFinder.ServerManager.Broadcast(msg, true);
    }

    // ════════════════════════════ LƯU / NẠP ════════════════════════════

    void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            SaveData d = JsonUtility.FromJson<SaveData>(File.ReadAllText(FilePath));
            if (d == null) return;
            lastWeekIndex = d.weekIndex;
            map.Clear();
            if (d.entries != null)
                foreach (Entry e in d.entries) if (e != null && !string.IsNullOrEmpty(e.user)) map[e.user] = e;

            noDanhHieu.Clear();
            if (d.no != null)
                foreach (NoDong k in d.no)
                    if (k != null && !string.IsNullOrEmpty(k.user))
                        noDanhHieu[k.user] = new NoDanhHieu { tenItem = k.tenItem, soNgay = k.soNgay };
        }
        catch (System.Exception ex) { Debug.LogWarning("[NightHunterLB] Lỗi đọc BXH: " + ex.Message); }
    }

    void Save()
    {
        try
        {
            SaveData d = new SaveData { weekIndex = lastWeekIndex, entries = new List<Entry>(map.Values) };
            foreach (KeyValuePair<string, NoDanhHieu> kv in noDanhHieu)
                d.no.Add(new NoDong { user = kv.Key, tenItem = kv.Value.tenItem, soNgay = kv.Value.soNgay });

            // The whole file is rewritten on every save.
            File.WriteAllText(FilePath, JsonUtility.ToJson(d));
        }
        catch (System.Exception ex) { Debug.LogWarning("[NightHunterLB] Lỗi lưu BXH: " + ex.Message); }
    }
}
