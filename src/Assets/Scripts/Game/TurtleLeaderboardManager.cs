/*
 * Keeps a server-side tally of turtle deliveries per account for the current period, persists it
 * to a JSON file, and closes each period with prizes and a chat announcement. Deliveries enter
 * through ServerRecordDelivery, which bumps the account's Entry in the map and saves.
 * TimeManager's day event drives OnDay, which compares the period number from CurrentWeek with
 * lastWeekIndex; on a change it pays prizes from the old tally, clears the map, stores the new
 * index and saves. Prizes are looked up by rank range in bangThuong and mailed to an online
 * player's mailbox, or through DatabaseManager when the player is not found online.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using FishNet;
using FishNet.Connection;

/// <summary>
/// Bảng xếp hạng "Dắt Rùa về cho bưu tá" (theo kỳ).
/// Server-only: tự reset mỗi kỳ, tự phát thưởng theo khoảng hạng (qua thư),
/// và thông báo hệ thống tên những người dẫn đầu.
/// </summary>
public class TurtleLeaderboardManager : MonoBehaviour
{
    public static TurtleLeaderboardManager Instance { get; private set; }

    [Header("Cấu hình")]
    [Label("Số hạng hiển thị/thưởng")]
    public int topCount = 10;
    [Tooltip("Số NGÀY GAME của một kỳ. 28 ngày game = đúng 1 tuần THẬT (1 ngày game = 6 giờ thật).\n\n" +
             "Trước để 7 nên 'tuần' chỉ dài 1,75 ngày thật — chốt giải 4 lần mỗi tuần thật, vừa khó hiểu vừa buộc " +
             "phần thưởng phải bé tí.")]
    [Label("Số ngày game mỗi kỳ")]
    public int soNgayMoiKy = 28;

    [Tooltip("Mỗi dòng phủ một KHOẢNG HẠNG. Người ngoài khoảng cuối không nhận gì.\n\n" +
             "Trước chỉ là mảng vàng, và SampleScene còn giữ bộ số token cũ (100/60/40...) nên hạng nhất thực tế " +
             "chỉ nhận 100 vàng chứ không phải 100.000.")]
    [Label("Bảng thưởng theo khoảng hạng")]
    public List<MocThuongRua> bangThuong = new List<MocThuongRua>();

    [Serializable] private class Entry { public string user; public string name; public int count; }
    [Serializable] private class SaveData { public int weekIndex = -1; public List<Entry> entries = new List<Entry>(); }

    /// <summary>
    /// Keyed by account username; the stored name is the latest display name seen for that account.
    /// </summary>
    private readonly Dictionary<string, Entry> map = new Dictionary<string, Entry>();
    /// <summary>
    /// -1 means no period has been recorded yet.
    /// </summary>
    private int lastWeekIndex = -1;
    private string FilePath => Path.Combine(Application.persistentDataPath, "turtle_leaderboard.json");

    void Awake()
    {
        // Only the first instance survives; loading in Awake puts any saved period index in place
        // before Start runs.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;

        // Phải là gốc thì DontDestroyOnLoad mới có tác dụng.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
        Load();
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    void Start()
    {
        // A period index from the file is kept, so a period that ended while the server was down
        // is paid out on the first day change.
        if (lastWeekIndex < 0) lastWeekIndex = CurrentWeek();
        TimeManager.OnDayChanged += OnDay;
    }

    void OnApplicationQuit() { TimeManager.OnDayChanged -= OnDay; }

    private void OnDay(int day)
    {
        // Clients also receive day changes but must never pay prizes or reset the tally.
        if (!InstanceFinder.IsServerStarted) return;
        int w = CurrentWeek();
        if (w != lastWeekIndex)
        {
            DistributePrizes();
            map.Clear();
            lastWeekIndex = w;
            Save();
        }
    }

    private int CurrentWeek()
    {
        var tm = TimeManager.Instance;
        if (tm == null) return 0;
        // Every month counts as 30 days and every year as 12 months. Example: year 2, month 3, day
        // 5 gives 360 + 60 + 4 = 424 days, which with 28 days per period is period 15.
        int totalDays = (tm.currentYear.Value - 1) * 12 * 30 + (tm.currentMonth.Value - 1) * 30 + (tm.currentDay.Value - 1);
        // Mathf.Max keeps a zero or negative period length from dividing by zero.
        return totalDays / Mathf.Max(1, soNgayMoiKy);
    }

    /// <summary>Mốc thưởng có khoảng hạng chứa hạng này (1 = đầu), hoặc null.</summary>
    private MocThuongRua TimMoc(int hang)
    {
        if (bangThuong == null) return null;
        foreach (var m in bangThuong)
        {
            if (m == null) continue;
            // Ranges are inclusive and the first matching entry in list order wins, so with ranges
            // 1–1 and 2–5, rank 3 gets the second entry.
            if (hang >= m.hangTu && hang <= m.hangDen) return m;
        }
        return null;
    }

    /// <summary>Gọi khi SERVER giao được 1 con rùa lên bưu cục.</summary>
    public void ServerRecordDelivery(string user, string name)
    {
        if (!InstanceFinder.IsServerStarted) return;   // client KHÔNG được tạo Entry
        if (string.IsNullOrEmpty(user)) return;

        if (!map.TryGetValue(user, out var e))
        {
            e = new Entry { user = user, name = name, count = 0 };
            map[user] = e;
        }
        // The name is overwritten on every delivery so the board shows the most recent one.
        e.name = name;
        e.count++;
        // The whole tally is rewritten to disk on every delivery.
        Save();
    }

    /// <summary>JSON danh sách top hiện tại (đã xếp).</summary>
    public string GetTopJson()
    {
        // OrderByDescending is stable, so ties on count keep the map's enumeration order; a
        // topCount below 1 still yields one row.
        var list = map.Values.OrderByDescending(x => x.count).Take(Mathf.Max(1, topCount)).ToList();
        var rows = new TurtleLbRow[list.Count];
        for (int i = 0; i < list.Count; i++)
            rows[i] = new TurtleLbRow { name = list[i].name, count = list[i].count };
        return JsonUtility.ToJson(new TurtleLbData { rows = rows });
    }

    private void DistributePrizes()
    {
        if (DatabaseManager.Instance == null) return;
        // The same ordering as GetTopJson is used, so the paid ranks match the board players see.
        var top = map.Values.OrderByDescending(x => x.count).Take(Mathf.Max(1, topCount)).ToList();
        var all = UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);

        for (int i = 0; i < top.Count; i++)
        {
            int hang = i + 1;
            var moc = TimMoc(hang);   // khoảng hạng phủ đúng người này, hoặc null = ngoài top
            // Ranks without a range and entries with no deliveries are skipped, but the rank
            // number still advances for the next entry.
            if (moc == null || top[i].count <= 0) continue;

            // Gửi khi còn vàng hoặc còn vật phẩm.
            var quaHien = new List<KeyValuePair<ItemData, int>>();
            if (moc.vatPham != null)
                foreach (var qua in moc.vatPham)
                    if (qua != null && qua.item != null && qua.soLuong > 0) quaHien.Add(new KeyValuePair<ItemData, int>(qua.item, qua.soLuong));
            // A tier with no gold and no valid items sends nothing.
            if (moc.xu <= 0 && quaHien.Count == 0) continue;

            // Online players are matched by accountUsername, while the offline path addresses mail
            // by the stored display name.
            var pm = FindOnlineMailbox(all, top[i].user);
            const string tieuDe = "🏆 Thưởng BXH Dắt Rùa";
            string noiDung = $"Chúc mừng! Bạn hạng {hang} kỳ vừa rồi với {top[i].count} rùa đã dắt về.";

            if (pm != null)
            {
                if (quaHien.Count == 0)
                    pm.SendMail(tieuDe, $"{noiDung} Phần thưởng: {moc.xu:N0} vàng.", moc.xu, 0, "", 0);
                else
                    // Mỗi món một thư; dồn vàng vào thư đầu.
                    for (int i2 = 0; i2 < quaHien.Count; i2++)
                    {
                        // Gold goes only into the first mail so it is paid once. Example: 500 gold
                        // and two items make two mails, carrying 500 and then 0 gold.
                        int xuTrongThu = i2 == 0 ? moc.xu : 0;
                        pm.SendMail(tieuDe, noiDung, xuTrongThu, 0, quaHien[i2].Key.itemName, quaHien[i2].Value);
                    }
            }
            else
            {
                if (quaHien.Count == 0)
                    DatabaseManager.Instance.GuiThuVatPhamOffline(top[i].name, tieuDe,
                        $"{noiDung} Phần thưởng: {moc.xu:N0} vàng.", "", 0, moc.xu, 0);
                else
                    for (int i2 = 0; i2 < quaHien.Count; i2++)
                    {
                        int xuTrongThu = i2 == 0 ? moc.xu : 0;
                        DatabaseManager.Instance.GuiThuVatPhamOffline(top[i].name, tieuDe, noiDung,
                            quaHien[i2].Key.itemName, quaHien[i2].Value, xuTrongThu, 0);
                    }
            }
        }

        // The announcement names up to three leaders, including any that received no prize.
        AnnounceWinners(top);
        Debug.Log($"[TurtleLB] Đã phát thưởng tuần cho {top.Count} người dẫn đầu.");
    }

    private PlayerMailbox FindOnlineMailbox(PlayerStats[] all, string user)
    {
        if (all == null) return null;
        foreach (var p in all)
            if (p != null && p.accountUsername == user)
                return p.GetComponent<PlayerMailbox>();
        return null;
    }

    private void AnnounceWinners(List<Entry> top)
    {
        if (InstanceFinder.ServerManager == null || top == null || top.Count == 0) return;
        var sb = new System.Text.StringBuilder("🏆 BXH DẮT RÙA tuần qua: ");
        int shown = Mathf.Min(3, top.Count);
        for (int i = 0; i < shown; i++)
            sb.Append($"{i + 1}.{top[i].name}({top[i].count}) ");
        sb.Append("— Chúc mừng!");
        InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg { senderName = "Hệ Thống", message = sb.ToString() });
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            // A read or parse error is logged and leaves the tally as it was.
            var data = JsonUtility.FromJson<SaveData>(File.ReadAllText(FilePath));
            if (data == null) return;
            lastWeekIndex = data.weekIndex;
            map.Clear();
            if (data.entries != null)
                foreach (var e in data.entries)
                    if (e != null && !string.IsNullOrEmpty(e.user)) map[e.user] = e;
        }
        catch (Exception ex) { Debug.LogWarning("[TurtleLB] Lỗi đọc BXH: " + ex.Message); }
    }

    private void Save()
    {
        try
        {
            // The period index is saved with the entries so a restart can tell whether the period
            // changed.
            var data = new SaveData { weekIndex = lastWeekIndex, entries = map.Values.ToList() };
            File.WriteAllText(FilePath, JsonUtility.ToJson(data));
        }
        catch (Exception ex) { Debug.LogWarning("[TurtleLB] Lỗi lưu BXH: " + ex.Message); }
    }
}

/// <summary>Một KHOẢNG HẠNG: ai đứng trong đó cùng được gói này.</summary>
[Serializable]
public class MocThuongRua
{
    [Label("Vàng")] public int xu;
    [Label("Tên mốc (chỉ để dễ nhìn)")] public string tenMoc = "";
    /// <summary>
    /// hangTu and hangDen form an inclusive rank range where 1 is the top rank.
    /// </summary>
    [Label("Từ hạng"), Min(1)] public int hangTu = 1;
    [Label("Đến hạng")] public int hangDen = 1;
    [Label("Vật phẩm kèm theo")] public List<QuaVatPhamRua> vatPham = new List<QuaVatPhamRua>();
}

[Serializable]
public class QuaVatPhamRua
{
    [Label("Vật phẩm")] public ItemData item;
    [Label("Số lượng"), Min(1)] public int soLuong = 1;
}
