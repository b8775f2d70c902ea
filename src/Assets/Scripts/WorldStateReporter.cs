using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Xuất một file TXT MỖI LẦN SERVER LƯU, để admin mở cho dễ đọc:
///
///   <thư mục cha của Assets>/worldstate_report.txt   (dự án Unity)
///   <thư mục cha của Data>/worldstate_report.txt     (bản đã build)
///
/// Đây là báo cáo ĐỌC CHO NGƯỜI, không phải nơi cất dữ liệu — server KHÔNG đọc lại
/// file này, nên sửa tay vào đây sẽ không có tác dụng gì. Chỗ lưu thật vẫn là MySQL.
///
/// Trước khi ghi đè, file cũ được chép sang worldstate_report_truoc.txt (giữ một thế hệ
/// để đối chiếu). Toàn bộ được bọc try/catch — không ghi được báo cáo thì
/// việc lưu thực sự vẫn phải thành công.
/// </summary>
public static class WorldStateReporter
{
    private const string FILE_NAME = "worldstate_report.txt";
    private const string BACKUP_NAME = "worldstate_report_truoc.txt";

    /// <summary>Thư mục chứa file báo cáo. Luôn là thư mục cha của Assets / thư mục game.</summary>
    private static string ReportFolder
    {
        get
        {
            // Both branches return the parent of dataPath: in the editor that is the project
            // folder (dataPath ends in Assets), and in a build it is the folder that holds the
            // Data folder.
            if (Application.isEditor)
                return Directory.GetParent(Application.dataPath).FullName;       // <dự án>
            return Path.GetDirectoryName(Application.dataPath);                  // <thư mục game>
        }
    }

    public static void WriteReport(GameSave.TimeSaveData time,
                                   List<GameSave.AnimalSaveData> animals, int maxAnimalCapacity,
                                   List<GameSave.FarmPlotSaveData> plots,
                                   List<GameSave.TroughSaveData> troughs,
                                   List<GameSave.TrapSaveData> traps,
                                   GameSave.WorldShopSaveData shop,
                                   string bossJson)
    {
        try
        {
            string folder = ReportFolder;
            // If no folder can be resolved, no report is written and no error is logged.
            if (string.IsNullOrEmpty(folder)) return;

            string path = Path.Combine(folder, FILE_NAME);

            // Giữ lại thế hệ trước: chép đè vào bản _truoc rồi mới viết file mới
            if (File.Exists(path))
            {
                string bak = Path.Combine(folder, BACKUP_NAME);
                // Overwrite is on, so only one previous report is kept, and it is replaced on
                // every save.
                File.Copy(path, bak, true);
            }

            var sb = new StringBuilder();
            sb.AppendLine("==================================================");
            sb.AppendLine("   BAO CAO TRANG THAI THE GIOI - NONG TRAI");
            sb.AppendLine("==================================================");
            // This is local wall-clock time, not in-game time.
            sb.AppendLine("Ghi luc (gio thuc): " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("File nay CHI DE DOC. Sua vao day khong lam thay doi game.");
            sb.AppendLine();

            // ── Thời gian ────────────────────────────────────────────────
            sb.AppendLine("--- THOI GIAN TRONG GAME ---");
            if (time != null)
            {
                sb.AppendLine(string.Format("  Ngay {0:00}/{1:00}/Nam {2}   |   {3:00}:{4:00}",
                    time.day, time.month, time.year, time.hour, time.minute));
                sb.AppendLine("  Mua: " + TenMua(time.month));
            }
            else sb.AppendLine("  (khong co du lieu)");
            sb.AppendLine();

            // ── Vật nuôi ─────────────────────────────────────────────────
            sb.AppendLine("--- VAT NUOI ---");
            sb.AppendLine(string.Format("  Suc chua toi da: {0}", maxAnimalCapacity));
            if (animals == null || animals.Count == 0)
                sb.AppendLine("  Hien khong co con nao.");
            else
            {
                // This total uses animals.Count, so null entries count here but not in the
                // per-species lines or in the adult and product counts below.
                sb.AppendLine(string.Format("  Tong so: {0} con", animals.Count));

                // Gom theo loài
                int truong = 0, coThu = 0;
                var theoLoai = new Dictionary<string, int>();
                foreach (var a in animals)
                {
                    if (a == null) continue;
                    string ten = string.IsNullOrEmpty(a.prefabName) ? "(khong ten)" : a.prefabName;
                    // The first animal of a species stores 1 and each later one adds 1, e.g. three
                    // cows and one pig print "cow: 3" and "pig: 1".
                    theoLoai[ten] = theoLoai.TryGetValue(ten, out int n) ? n + 1 : 1;
                    if (a.isAdult) truong++;
                    if (a.isProductReady) coThu++;
                }
                foreach (var kv in theoLoai)
                    sb.AppendLine(string.Format("    - {0}: {1} con", kv.Key, kv.Value));
                sb.AppendLine(string.Format("  Truong thanh: {0}   |   Dang co san pham cho thu: {1}", truong, coThu));
            }
            sb.AppendLine();

            // ── Đất trồng ────────────────────────────────────────────────
            sb.AppendLine("--- O DAT TRONG TROT ---");
            if (plots == null || plots.Count == 0)
                sb.AppendLine("  Chua co o dat nao duoc luu.");
            else
            {
                int coCay = 0;
                // A plot counts as planted only when seedName is non-empty, so null plots end up
                // in the empty count on the next line.
                foreach (var p in plots) if (p != null && !string.IsNullOrEmpty(p.seedName)) coCay++;
                sb.AppendLine(string.Format("  Tong so o: {0}", plots.Count));
                sb.AppendLine(string.Format("  Dang co cay: {0}   |   Trong: {1}", coCay, plots.Count - coCay));
                sb.AppendLine("  (Chi tiet tung o rat dai nen giu o MySQL, xem bang world_state.)");
            }
            sb.AppendLine();

            // ── Máng, bẫy ────────────────────────────────────────────────
            sb.AppendLine("--- MANG AN & BAY CA ---");
            sb.AppendLine(string.Format("  Mang an: {0}", troughs == null ? 0 : troughs.Count));
            sb.AppendLine(string.Format("  Bay ca dang dat: {0}", traps == null ? 0 : traps.Count));
            sb.AppendLine();

            // ── Cửa hàng thế giới ────────────────────────────────────────
            sb.AppendLine("--- CUA HANG THE GIOI ---");
            if (shop == null) sb.AppendLine("  (khong co du lieu)");
            else sb.AppendLine("  " + TomTatJson(JsonUtility.ToJson(shop)));
            sb.AppendLine();

            // ── Boss thế giới ────────────────────────────────────────────
            sb.AppendLine("--- BOSS THE GIOI ---");
            sb.AppendLine("  " + TomTatJson(bossJson));
            sb.AppendLine();

            sb.AppendLine("==================================================");
            sb.AppendLine("Muon KHOI PHUC du lieu: sua truc tiep trong MySQL,");
            sb.AppendLine("dung sua file nay (server khong doc no).");
            sb.AppendLine("==================================================");

            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }
        catch (System.Exception e)
        {
            // Every exception is swallowed here, so a failed report never makes the caller's save
            // fail.
            Debug.LogWarning("[WorldStateReporter] Khong ghi duoc bao cao: " + e.Message);
        }
    }

    private static string TenMua(int month)
    {
        // Months above 12 wrap around, e.g. month 14 gives 2 and "Xuan". C# % keeps the sign, so
        // month 0 or any negative month falls through to "Dong".
        int m = ((month - 1) % 12) + 1;
        if (m >= 1 && m <= 3) return "Xuan";
        if (m >= 4 && m <= 6) return "Ha";
        if (m >= 7 && m <= 9) return "Thu";
        return "Dong";
    }

    /// <summary>JSON rút gọn: cắt ngắn nếu quá dài, để file còn dễ xem.</summary>
    private static string TomTatJson(string json)
    {
        // Null, empty and "{}" all print as empty.
        if (string.IsNullOrEmpty(json) || json == "{}") return "(trong)";
        const int MAX = 500;
        if (json.Length <= MAX) return json;
        // Example: a 620-character JSON prints its first 500 characters plus a note that 120
        // remain.
        return json.Substring(0, MAX) + " ... (con " + (json.Length - MAX) + " ky tu, xem day du trong MySQL)";
    }
}
