using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using MySql.Data.MySqlClient;
using UnityEngine;

/// <summary>
/// Xoá SẠCH toàn bộ dữ liệu trên database — để thi triển lại từ đầu.
///
/// Cách kích hoạt rất CỐ Ý (phòng sửa file nhầm là mất sạch):
///   Đặt 1 file tên <c>XoaSachTatCa.lenh</c> cạnh file db.txt, rồi khởi động server.
///
/// ĂN CHẮC: TRƯỚC khi xoá, chép sẵn bản SAO LƯU (DDL + dữ liệu) ra SaoLuuDB/&lt;thời điểm&gt;/
/// rồi mới TRUNCATE. Lỡ tay xoá thật thì vẫn khôi phục được bằng cách nạp lại file đó.
///
/// Giữ lại: tài khoản admin (để vào game dựng lại server) và bảng giftcodes.
///
/// Các file JSON (dig_leaderboard.json, turtle_leaderboard.json, night_hunter_*.json) cũng
/// bị xoá (có sao lưu) trước khi nạp scene.
/// </summary>
public static class XoaSachDuLieu
{
    /// <summary>
    /// This file is found through DatabaseManager.DuongDanFileLenh. Its mere existence arms the
    /// wipe, both here and in ThucHienNeuCo.
    /// </summary>
    public const string FILE_LENH = "XoaSachTatCa.lenh";
    public const string CHU_XAC_NHAN = "XOA TAT CA";

    /// <summary>Bảng KHÔNG truncate (giữ giftcodes).</summary>
    private static readonly HashSet<string> GIU_NGUYEN = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "giftcodes",
    };

    /// <summary>Leaderboard mirror dạng JSON — cũng phải xoá.</summary>
    private static readonly string[] FILE_JSON =
    {
        "dig_leaderboard.json", "night_hunter_leaderboard.json",
        "night_hunter_market.json", "turtle_leaderboard.json",
    };

    // ═════ LẤY FILE LỆNH ═════

    public static string DuongDanLenh => DatabaseManager.DuongDanFileLenh(FILE_LENH);
    public static bool CoLenh => File.Exists(DuongDanLenh);

    private static string thuMucSaoLuu;

    private static string ThuMucSaoLuu()
    {
        // The folder is cached so the JSON backups and the SQL dump of one run land in the same
        // timestamped folder.
        if (thuMucSaoLuu != null) return thuMucSaoLuu;
        thuMucSaoLuu = Path.Combine(Directory.GetParent(Application.dataPath).FullName,
            "SaoLuuDB", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(thuMucSaoLuu);
        return thuMucSaoLuu;
    }

    /// <summary>Chạy ĐẦU TIÊN, trước khi bất kỳ Awake nào đọc file JSON.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void XoaFileJsonTruocKhiNap()
    {
        // The cache is reset on each load so every start gets its own backup folder.
        thuMucSaoLuu = null;
        if (!CoLenh) return;
        try
        {
            string root = Application.persistentDataPath;
            string sao = ThuMucSaoLuu();
            foreach (string ten in FILE_JSON)
            {
                string duong = Path.Combine(root, ten);
                if (!File.Exists(duong)) continue;
                // Each file is copied before it is deleted. Any exception aborts the loop, so
                // later files are left in place.
                File.Copy(duong, Path.Combine(sao, ten), true);
                File.Delete(duong);
                Debug.LogWarning("[XoaSach] đã xoá file " + ten + " (bản sao lưu ở " + sao + ")");
            }
        }
        catch (Exception e) { Debug.LogError("[XoaSach] Lỗi xoá file JSON: " + e.Message); }
    }

    // ═════ THỰC HIỆN ═════

    /// <summary>
    /// Trả về true nếu vừa xoá sạch.
    /// </summary>
    public static bool ThucHienNeuCo(string chuoiKetNoi)
    {
        // With no command file or no connection string, this does nothing and returns false.
        if (!CoLenh || string.IsNullOrEmpty(chuoiKetNoi)) return false;
        Debug.LogWarning("[XoaSach] ===== CÓ LỆNH XOÁ SẠCH TOÀN BỘ DỮ LIỆU =====");

        using (var conn = new MySqlConnection(chuoiKetNoi))
        {
            try { conn.Open(); }
            catch (Exception e)
            {
                // The command file stays in place on every failure path, so the next start tries
                // again.
                Debug.LogError("[XoaSach] Không kết nối được DB: " + e.Message + " — KHÔNG xoá gì, giữ lệnh cho lần sau.");
                return false;
            }

            var bang = LayDanhSachBang(conn);

            // ── BƯỚC 1: SAO LƯU sẵn → xoá thật ──
            string fileSaoLuu;
            // The full dump must finish before anything destructive runs. If it throws, no table
            // is touched.
            try { fileSaoLuu = SaoLuuDb(conn, bang); }
            catch (Exception e)
            {
                Debug.LogError("[XoaSach] SAO LƯU HỎNG: " + e.Message + " — KHÔNG xoá gì để an toàn. Giữ lệnh cho lần sau.");
                return false;
            }
            Debug.LogWarning("[XoaSach] Đã sao lưu toàn bộ DB: " + fileSaoLuu);

            try
            {
                // ── BƯỚC 2: đọc lại tài khoản admin (RAM) ──
                var ad = new List<string[]>();
                // Admin rows are held in memory across the truncate. Only these five columns are
                // restored, so any other columns get the table defaults.
                if (bang.Exists(b => b.Equals("accounts", StringComparison.OrdinalIgnoreCase)))
                {
                    using (var cmd = new MySqlCommand(
                        "SELECT username, password, char_name, gender, is_admin FROM accounts WHERE IFNULL(is_admin,0) <> 0;", conn))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) ad.Add(new[]
                        {
                            r.IsDBNull(0) ? "" : r.GetValue(0).ToString(),
                            r.IsDBNull(1) ? "" : r.GetValue(1).ToString(),
                            r.IsDBNull(2) ? "" : r.GetValue(2).ToString(),
                            r.IsDBNull(3) ? "0" : r.GetValue(3).ToString(),
                            r.IsDBNull(4) ? "1" : r.GetValue(4).ToString(),
                        });
                }

                // ── BƯỚC 3: TRUNCATE từng bảng ──
                Chay(conn, "SET FOREIGN_KEY_CHECKS=0;");
                // Foreign key checks were turned off just before this, so tables can be truncated
                // in any order.
                int dem = 0;
                foreach (var b in bang)
                {
                    // The keep list is compared case-insensitively.
                    if (GIU_NGUYEN.Contains(b)) { Debug.LogWarning("[XoaSach]   GIỮ bảng " + b); continue; }
                    Chay(conn, "TRUNCATE TABLE " + TenBang(b) + ";");
                    dem++;
                }
                Chay(conn, "SET FOREIGN_KEY_CHECKS=1;");

                // ── BƯỚC 4: tạo lại admin y như mới ──
                foreach (var a in ad)
                {
                    using (var cmd = new MySqlCommand(
                        "INSERT INTO accounts (username, password, char_name, gender, is_admin) VALUES (@u,@p,@c,@g,@a);", conn))
                    {
                        cmd.Parameters.AddWithValue("@u", a[0]);
                        cmd.Parameters.AddWithValue("@p", a[1]);
                        cmd.Parameters.AddWithValue("@c", a[2]);
                        cmd.Parameters.AddWithValue("@g", int.TryParse(a[3], out int g) ? g : 0);
                        cmd.Parameters.AddWithValue("@a", int.TryParse(a[4], out int iad) ? iad : 1);
                        cmd.ExecuteNonQuery();
                    }
                    Debug.LogWarning("[XoaSach]   tạo lại tài khoản admin '" + a[0] + "' (" + a[2] + ") như mới");
                }

                Debug.LogWarning("[XoaSach] ===== XONG: xoá trắng " + dem + " bảng, giữ " + GIU_NGUYEN.Count + " bảng, "
                    + "tạo lại " + ad.Count + " admin. Sao lưu: " + Path.GetDirectoryName(fileSaoLuu) + " =====");
            }
            catch (Exception e)
            {
                // Checks are restored before the error is reported. A failure here is ignored so
                // the original error is still the one logged.
                try { Chay(conn, "SET FOREIGN_KEY_CHECKS=1;"); } catch { }
                Debug.LogError("[XoaSach] LỖI giữa chừng: " + e.Message + " — giữ lệnh, lần khởi động sau làm lại. "
                    + "Cần khôi phục thì chạy file sao lưu: " + fileSaoLuu);
                return false;
            }
        }

        // ── BƯỚC 5: xoá file lệnh để khỏi làm lại nếu restart ──
        try { File.Delete(DuongDanLenh); }
        catch (Exception e) { Debug.LogError("[XoaSach] Không xoá được file lệnh: " + e.Message); }
        // This is also reached when the command file could not be deleted, and in that case the
        // next start runs the wipe again.
        return true;
    }

    private static List<string> LayDanhSachBang(MySqlConnection conn)
    {
        var list = new List<string>();
        // Only base tables are listed, so views are neither dumped nor truncated. Column 0 holds
        // the table name.
        using (var cmd = new MySqlCommand("SHOW FULL TABLES WHERE Table_type = 'BASE TABLE';", conn))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Tên bảng trong dấu backtick, backtick bên trong được nhân đôi.</summary>
    private static string TenBang(string b)
    {
        // Example: a`b becomes `a``b`.
        return "`" + b.Replace("`", "``") + "`";
    }

    /// <summary>Chạy một lệnh SQL không trả dữ liệu (timeout 600 giây).</summary>
    private static void Chay(MySqlConnection conn, string sql)
    {
        // The long timeout allows for truncating large tables.
        using (var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 600 })
            cmd.ExecuteNonQuery();
    }

    // ═════ SAO LƯU: tự viết trình in DDL + dump dữ liệu (không cần mysqldump) ═════

    /// <summary>Chép mọi dòng ra .sql: CREATE TABLE + từng INSERT. Phục hồi = nạp lại y như ban đầu.</summary>
    private static string SaoLuuDb(MySqlConnection conn, List<string> bang)
    {
        string duong = Path.Combine(ThuMucSaoLuu(), "nongtrai_db_truoc_khi_xoa.sql");
        // The dump is written as UTF-8 without a BOM, to match the SET NAMES utf8mb4 line.
        using (var w = new StreamWriter(duong, false, new UTF8Encoding(false)))
        {
            w.WriteLine("-- Sao lưu tự động trước khi XOÁ SẠCH dữ liệu, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            w.WriteLine("SET NAMES utf8mb4;");
            w.WriteLine("SET FOREIGN_KEY_CHECKS=0;");
            foreach (var b in bang)
            {
                w.WriteLine();
                // Each table is dropped before it is recreated, so loading the dump replaces
                // existing tables instead of failing.
                w.WriteLine("DROP TABLE IF EXISTS " + TenBang(b) + ";");
                using (var c = new MySqlCommand("SHOW CREATE TABLE " + TenBang(b) + ";", conn))
                using (var r = c.ExecuteReader())
                    if (r.Read()) w.WriteLine(r.GetString(1) + ";");

                // INSERTs carry no column list, so replay relies on the column order from the
                // CREATE TABLE written just above.
                using (var cmd = new MySqlCommand("SELECT * FROM " + TenBang(b) + ";", conn) { CommandTimeout = 600 })
                using (var r = cmd.ExecuteReader())
                {
                    var cot = new StringBuilder();
                    while (r.Read())
                    {
                        cot.Clear();
                        cot.Append("INSERT INTO ").Append(TenBang(b)).Append(" VALUES (");
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            if (i > 0) cot.Append(',');
                            cot.Append(GiaTriSql(r.GetValue(i)));
                        }
                        cot.Append(");");
                        w.WriteLine(cot.ToString());
                    }
                }
            }
            w.WriteLine("SET FOREIGN_KEY_CHECKS=1;");
        }
        return duong;
    }

    private static string GiaTriSql(object v)
    {
        if (v == null || v is DBNull) return "NULL";
        if (v is bool bo) return bo ? "1" : "0";
        // Example: bytes 0A FF become the literal 0x0AFF. An empty array becomes '' because "0x"
        // on its own is not a valid literal.
        if (v is byte[] bin) return bin.Length == 0 ? "''" : "0x" + BitConverter.ToString(bin).Replace("-", "");
        // Fractional seconds are dropped.
        if (v is DateTime dt) return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        if (v is sbyte || v is byte || v is short || v is ushort || v is int || v is uint
            || v is long || v is ulong || v is decimal) return Convert.ToString(v, CultureInfo.InvariantCulture);
        // "R" keeps enough digits for the value to round-trip exactly.
        if (v is float f) return f.ToString("R", CultureInfo.InvariantCulture);
        if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
        // Anything else, strings included, is escaped and single-quoted.
        return "'" + MySqlHelper.EscapeString(v.ToString()) + "'";
    }
}
