/*
 * Stores several game features in a MySQL-compatible database from one partial DatabaseManager:
 * pet card state, tunnel JSON, pet dungeon progress and its leaderboard, the achievement book with
 * a pending reward queue and golden board, memorial land plots, and the tutorial step. Every
 * method except HuongDanDanhDauMoi opens its own connection from connectionString and disposes it.
 * Reads run synchronously and return their value. Most writes are wrapped in a delegate handed to
 * XepHangGhi or GhiCoThuTu, so callers get no result or exception back. The Tao methods add the
 * columns, tables and indexes that the readers and writers expect, and every method catches and
 * logs database errors instead of throwing them.
 */
using UnityEngine;
using MySql.Data.MySqlClient;
using System;
using System.Data;

public partial class DatabaseManager : MonoBehaviour
{
    // Lưu issued + held của từng thẻ thú cưng (chạy trên luồng nền qua XepHangGhi).
    public void SaveCardState(string cardId, int issued, int held)
    {
        // The upsert and the empty-id check both run inside the delegate given to XepHangGhi. An
        // empty cardId is therefore dropped there without a log, and the caller never sees a
        // database error.
        XepHangGhi(() =>
        {
            if (string.IsNullOrEmpty(cardId)) return;
            // Each queued write opens and disposes its own connection inside the delegate, so no
            // connection is shared between queued writes.
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // EnsureDigTables runs on the open connection before every dig query, here and
                    // in LoadDigPlayer and SaveDigPlayer, so these methods do not rely on a
                    // separate table-creation step at startup.
                    EnsureDigTables(conn);
                    // ON DUPLICATE KEY replaces an existing card's issued and held values instead
                    // of adding to them. For example, saving (3, 1) and then (5, 2) for the same
                    // card leaves one row holding 5 and 2.
                    string sql = @"
                        INSERT INTO pet_card_state (card_id, issued, held)
                        VALUES (@id, @iss, @held)
                        ON DUPLICATE KEY UPDATE issued = @iss, held = @held;
                    ";
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", cardId);
                        cmd.Parameters.AddWithValue("@iss", issued);
                        cmd.Parameters.AddWithValue("@held", held);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Dig DB] SaveCardState error: " + ex.Message); }
            }
        });
    }

    // JSON đường hầm của một tài khoản. Đọc đồng bộ.
    // Tra null khi loi DB (giu save co), "" khi chua co du lieu.
    public string LoadDigPlayer(string username)
    {
        // An empty username returns "" just like a missing row, not null. Callers cannot tell it
        // apart from a player with no saved tunnel.
        if (string.IsNullOrEmpty(username)) return "";
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureDigTables(conn);
                using (MySqlCommand cmd = new MySqlCommand("SELECT data FROM dig_player WHERE username=@u;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    object o = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches and DBNull when the data column
                    // is NULL, and both become "". Only the catch below returns null, so a caller
                    // can keep its existing save when the read failed instead of treating the
                    // player as empty.
                    return o != null && o != DBNull.Value ? o.ToString() : "";
                }
            }
            catch (Exception ex) { Debug.LogError("[Dig DB] LoadDigPlayer error: " + ex.Message); return null; }
        }
    }

    // Ghi JSON đường hầm (luồng nền qua XepHangGhi).
    public void SaveDigPlayer(string username, string json)
    {
        XepHangGhi(() =>
        {
            if (string.IsNullOrEmpty(username)) return;
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    EnsureDigTables(conn);
                    string sql = @"
                        INSERT INTO dig_player (username, data) VALUES (@u, @d)
                        ON DUPLICATE KEY UPDATE data = @d;
                    ";
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@u", username);
                        // A null json is stored as an empty string. LoadDigPlayer later reads it
                        // back as "", the same as having no data.
                        cmd.Parameters.AddWithValue("@d", json ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Dig DB] SaveDigPlayer error: " + ex.Message); }
            }
        });
    }

    // =============================================================
    //  HẦM NGỤC THÚ CƯNG — PUSH TOWER
    //  - Tiến độ: lưu trên cột accounts (json + tầng + thời gian + thú).
    //  - Bảng xếp hạng sort THEO CỘT nên không cần thêm bảng riêng;
    //    chỉ thêm 1 chỉ số trên cột tầng.
    // =============================================================

    private void TaoCotHamNguc()
    {
        // Adds the four dungeon columns and the floor index to accounts. With IF NOT EXISTS, each
        // statement does nothing when the column or index already exists, so this can run on every
        // start.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string[] colSql = {
                    "ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `pet_dungeon_data` TEXT NULL",
                    "ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `pet_dungeon_floor` INT NOT NULL DEFAULT 0",
                    "ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `pet_dungeon_time` INT NOT NULL DEFAULT 0",
                    "ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `pet_dungeon_pet` VARCHAR(64) NULL",
                    "CREATE INDEX IF NOT EXISTS `idx_pet_dungeon_floor` ON accounts (`pet_dungeon_floor`)"
                };
                foreach (string s in colSql)
                {
                    // Each statement has its own try, so one failing ALTER is logged as a warning
                    // and the remaining columns and the index are still attempted. Only a failed
                    // Open reaches the outer catch.
                    try { using (MySqlCommand cmd = new MySqlCommand(s, conn)) cmd.ExecuteNonQuery(); }
                    catch (Exception e) { Debug.LogWarning("[Hầm Ngục DB] " + e.Message); }
                }
            }
            catch (Exception ex) { Debug.LogError("[Hầm Ngục DB] Tạo cột: " + ex.Message); }
        }
    }

    // Đọc tiến độ của một tài khoản (đồng bộ).
    public string HamNgucDoc(string username)
    {
        if (string.IsNullOrEmpty(username)) return "";
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT pet_dungeon_data FROM accounts WHERE username=@u LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    object o = cmd.ExecuteScalar();
                    // Same convention as LoadDigPlayer: "" for an empty username, an unknown
                    // account or a NULL column, and null only when the query throws.
                    return o != null && o != DBNull.Value ? o.ToString() : "";
                }
            }
            catch (Exception ex) { Debug.LogError("[Hầm Ngục DB] Đọc " + username + ": " + ex.Message); return null; }
        }
    }

    // Ghi tiến độ (luồng nền qua XepHangGhi).
    public void HamNgucGhi(string username, string json, int tang, int tick, string petDanDau)
    {
        // The empty-username check runs before queuing, unlike SaveCardState, so nothing reaches
        // XepHangGhi for such a call.
        if (string.IsNullOrEmpty(username)) return;
        XepHangGhi(() =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // This is a plain UPDATE, so if no accounts row has this username, zero rows
                    // change and nothing is logged. Floor and tick, which HamNgucDocBxh sorts on,
                    // are written in the same statement as the JSON, so the leaderboard and the
                    // saved progress change together.
                    using (MySqlCommand cmd = new MySqlCommand(
                        "UPDATE accounts SET pet_dungeon_data=@d, pet_dungeon_floor=@f, " +
                        "pet_dungeon_time=@t, pet_dungeon_pet=@p WHERE username=@u;", conn))
                    {
                        cmd.Parameters.AddWithValue("@d", json ?? "");
                        cmd.Parameters.AddWithValue("@f", tang);
                        cmd.Parameters.AddWithValue("@t", tick);
                        // A null lead pet becomes "". This matches the IFNULL(pet_dungeon_pet,'')
                        // that the leaderboard query applies when reading.
                        cmd.Parameters.AddWithValue("@p", petDanDau ?? "");
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Hầm Ngục DB] Ghi " + username + ": " + ex.Message); }
            }
        });
    }

    // Bảng xếp hạng: đỉnh cao nhất thế giới.
    // Thứ tự: TẦNG CAO trước, CÙNG TẦNG THÌ THỜI GIAN NHANH TRƯỚC (tick nhỏ hơn).
    // Người chưa leo (floor=0), ADMIN và tài khoản đang bị khoá không lên bảng.
    public System.Collections.Generic.List<HamNgucBxhDong> HamNgucDocBxh(int soNguoi)
    {
        System.Collections.Generic.List<HamNgucBxhDong> ds = new System.Collections.Generic.List<HamNgucBxhDong>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Rows sort by floor descending, then by tick ascending. Example: C at floor 13
                // with 2000 ticks, B at floor 12 with 700, and A at floor 12 with 900 come out as
                // C, B, A. An account whose banned_until is already in the past is listed again.
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT char_name, pet_dungeon_floor, pet_dungeon_time, IFNULL(pet_dungeon_pet,'') AS pet " +
                    "FROM accounts " +
                    "WHERE pet_dungeon_floor > 0 AND IFNULL(is_admin,0) = 0 AND (banned_until IS NULL OR banned_until < NOW()) " +
                    "ORDER BY pet_dungeon_floor DESC, pet_dungeon_time ASC LIMIT @n;", conn))
                {
                    // soNguoi goes straight into LIMIT, so the list holds at most that many rows
                    // and is empty if none qualify.
                    cmd.Parameters.AddWithValue("@n", soNguoi);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            ds.Add(new HamNgucBxhDong {
                                ten = r["char_name"] != DBNull.Value ? r["char_name"].ToString() : "",
                                tang = Convert.ToInt32(r["pet_dungeon_floor"]),
                                tick = Convert.ToInt32(r["pet_dungeon_time"]),
                                petId = r["pet"].ToString()
                            });
                }
            }
            catch (Exception ex) { Debug.LogError("[Hầm Ngục DB] Đọc BXH: " + ex.Message); }
        }
        // The list is created before the try, so it is never null. After an error it holds
        // whatever rows were read before the failure, possibly none.
        return ds;
    }

    // =============================================================
    //  SỔ THÀNH TỰU — cột JSON + điểm, bảng hàng chờ, Bảng Vàng
    //  - Cột: achievement_data (JSON trên dòng accounts) +
    //    achievement_points (tổng điểm — Bảng Vàng xếp theo điểm này).
    //  - Hàng chờ achievement_pending: các khoản cộng dồn chờ
    //    người chơi lấy về.
    // =============================================================

    private void TaoBangThanhTuu()
    {
        // Adds achievement_data and achievement_points to accounts and creates
        // achievement_pending. Its AUTO_INCREMENT id grows with each insert, and ThanhTuuLayCho
        // uses that ordering to delete only the rows it has read.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string[] sql = {
                    "ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `achievement_data` LONGTEXT NULL",
                    "ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `achievement_points` INT NOT NULL DEFAULT 0",
                    @"CREATE TABLE IF NOT EXISTS `achievement_pending` (
                        `id`       INT AUTO_INCREMENT PRIMARY KEY,
                        `username` VARCHAR(50) NOT NULL,
                        `loai`     VARCHAR(40) NOT NULL,
                        `so`       BIGINT NOT NULL DEFAULT 0,
                        INDEX `idx_user` (`username`)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
                };
                foreach (string s in sql)
                {
                    try { using (MySqlCommand cmd = new MySqlCommand(s, conn)) cmd.ExecuteNonQuery(); }
                    catch (Exception e) { Debug.LogWarning("[Thành Tựu DB] " + e.Message); }
                }
                // The points index is created outside the loop with an empty catch, so a failure
                // here leaves no log at all.
                try { using (MySqlCommand cmd = new MySqlCommand("CREATE INDEX IF NOT EXISTS `idx_achievement_points` ON accounts (`achievement_points`)", conn)) cmd.ExecuteNonQuery(); } catch { }
            }
            catch (Exception ex) { Debug.LogError("[Thành Tựu DB] Tạo cột/bảng: " + ex.Message); }
        }
    }

    // Đọc sổ thành tựu (đồng bộ, như HamNgucDoc — 1 truy vấn rất nhẹ).
    public string ThanhTuuDoc(string username)
    {
        if (string.IsNullOrEmpty(username)) return "";
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT achievement_data FROM accounts WHERE username=@u LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    object o = cmd.ExecuteScalar();
                    // Returns "" for an empty username, no row or NULL data, and null only on a
                    // query error, matching HamNgucDoc.
                    return o != null && o != DBNull.Value ? o.ToString() : "";
                }
            }
            catch (Exception ex) { Debug.LogError("[Thành Tựu DB] Đọc sổ " + username + ": " + ex.Message); return null; }
        }
    }

    // Ghi sổ qua luồng ghi CÓ THỨ TỰ theo tài khoản (GhiCoThuTu).
    public void ThanhTuuGhi(string username, string json, int diem, bool ngay)
    {
        if (string.IsNullOrEmpty(username)) return;
        // The write is built as a delegate and handed to GhiCoThuTu with the key "tt:" plus the
        // username and the ngay flag, rather than to XepHangGhi like the other writes here.
        // achievement_points is overwritten with diem, the total the golden board sorts by, not
        // incremented.
        Action a = () =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (MySqlCommand cmd = new MySqlCommand(
                        "UPDATE accounts SET achievement_data=@d, achievement_points=@p " +
                        "WHERE username=@u;", conn))
                    {
                        cmd.Parameters.AddWithValue("@d", json ?? "");
                        cmd.Parameters.AddWithValue("@p", diem);
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Thành Tựu DB] Ghi sổ " + username + ": " + ex.Message); }
            }
        };
        GhiCoThuTu("tt:" + username, a, ngay);
    }

    // Ghi vào hàng chờ — theo tài khoản, hoặc theo tên nhân vật khi không có tài khoản.
    public void ThanhTuuGhiCho(string username, string tenNhanVat, string loai, long so)
    {
        // Amounts of zero or less and an empty type are dropped before queuing, and so is a call
        // with neither a username nor a character name.
        if (so <= 0 || string.IsNullOrEmpty(loai)) return;
        if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(tenNhanVat)) return;
        XepHangGhi(() =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // With a username, the row is inserted directly. Otherwise INSERT ... SELECT
                    // looks up the account by char_name. If no account has that name, the SELECT
                    // yields nothing and zero rows are inserted, with no error or log.
                    using (MySqlCommand cmd = new MySqlCommand(
                        !string.IsNullOrEmpty(username)
                            ? "INSERT INTO achievement_pending (username, loai, so) VALUES (@u, @l, @s);"
                            : "INSERT INTO achievement_pending (username, loai, so) SELECT username, @l, @s FROM accounts WHERE char_name=@c LIMIT 1;", conn))
                    {
                        // Only the placeholder used by the chosen statement is bound: @u for the
                        // direct insert, @c for the lookup by character name.
                        if (!string.IsNullOrEmpty(username)) cmd.Parameters.AddWithValue("@u", username);
                        else cmd.Parameters.AddWithValue("@c", tenNhanVat);
                        cmd.Parameters.AddWithValue("@l", loai);
                        cmd.Parameters.AddWithValue("@s", so);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Thành Tựu DB] Ghi hàng chờ: " + ex.Message); }
            }
        });
    }

    // Lấy và xoá hàng chờ (đồng bộ).
    // Chỉ xoá những dòng đã đọc (id <= id lớn nhất vừa lấy).
    public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>> ThanhTuuLayCho(string username)
    {
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>> ds =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>>();
        if (string.IsNullOrEmpty(username)) return ds;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // maxId stays 0 when the user has no pending rows, and that skips the DELETE
                // below.
                int maxId = 0;
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT id, loai, so FROM achievement_pending WHERE username=@u;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            // Each row becomes its own pair, so repeated types are not summed
                            // here. Two pending rows of one type with 5 and 3 reach the caller as
                            // two entries.
                            maxId = Math.Max(maxId, r.GetInt32(0));
                            ds.Add(new System.Collections.Generic.KeyValuePair<string, long>(
                                r.GetString(1), r.GetInt64(2)));
                        }
                }
                // Dòng ghi thêm sau lần đọc (id lớn hơn) được giữ lại cho lần lấy sau.
                if (maxId > 0)
                {
                    // Example: reading ids 4, 7 and 9 gives maxId 9, so only those three are
                    // removed. A row with id 11, inserted between the SELECT and this DELETE,
                    // survives for the next call.
                    using (MySqlCommand cmd = new MySqlCommand(
                        "DELETE FROM achievement_pending WHERE username=@u AND id<=@id;", conn))
                    {
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.Parameters.AddWithValue("@id", maxId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Lỗi DB: trả danh sách rỗng để không nhân đôi thưởng;
                // hàng chờ còn nguyên cho lần sau.
                Debug.LogError("[Thành Tựu DB] Lấy hàng chờ " + username + ": " + ex.Message);
                // ds may already hold rows read before the failure. Clearing them means a partial
                // read is never granted, and nothing was deleted unless the DELETE itself had
                // finished.
                ds.Clear();
            }
        }
        return ds;
    }

    // Bảng Vàng: top N theo điểm thành tựu (index idx_achievement_points).
    // anAdmin = true thì bỏ tài khoản admin khỏi bảng.
    public System.Collections.Generic.List<DatabaseManager.BangVangTho> ThanhTuuDocBangVang(int soNguoi, bool anAdmin)
    {
        System.Collections.Generic.List<DatabaseManager.BangVangTho> ds = new System.Collections.Generic.List<DatabaseManager.BangVangTho>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // anAdmin only decides whether the admin filter is spliced into the SQL; the ban
                // and zero-point filters always apply. Ties on points fall back to the higher
                // level, then to more coins.
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT username, char_name, IFNULL(gender,0) AS gender, level, coins, diamonds, achievement_points, inventory_data " +
                    "FROM accounts " +
                    "WHERE achievement_points > 0 AND (banned_until IS NULL OR banned_until < NOW()) " +
                      (anAdmin ? "AND IFNULL(is_admin,0) = 0 " : "") +
                    "ORDER BY achievement_points DESC, level DESC, coins DESC LIMIT @n;", conn))
                {
                    cmd.Parameters.AddWithValue("@n", soNguoi);
                    // A NULL level, coin count or diamond count maps to 1, 0 and 0. gender already
                    // arrives through IFNULL as 0.
                    using (MySqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            ds.Add(new DatabaseManager.BangVangTho {
                                username = r["username"] != null ? r["username"].ToString() : "",
                                ten = r["char_name"] != DBNull.Value ? r["char_name"].ToString() : "",
                                gioiTinh = Convert.ToInt32(r["gender"]),
                                capDo = r["level"] != DBNull.Value ? Convert.ToInt32(r["level"]) : 1,
                                xu = r["coins"] != DBNull.Value ? Convert.ToInt32(r["coins"]) : 0,
                                kimCuong = r["diamonds"] != DBNull.Value ? Convert.ToInt32(r["diamonds"]) : 0,
                                diem = Convert.ToInt32(r["achievement_points"]),
                                khoDo = r["inventory_data"] != DBNull.Value ? r["inventory_data"].ToString() : ""
                            });
                }
            }
            catch (Exception ex) { Debug.LogError("[Thành Tựu DB] Đọc Bảng Vàng: " + ex.Message); }
        }
        return ds;
    }

    // Ngoại hình (giới tính + kho đồ) của một danh sách nhân vật theo tên.
    public System.Collections.Generic.List<DatabaseManager.NgoaiHinhTho> ThanhTuuDocNgoaiHinh(System.Collections.Generic.List<string> ten)
    {
        System.Collections.Generic.List<DatabaseManager.NgoaiHinhTho> ds = new System.Collections.Generic.List<DatabaseManager.NgoaiHinhTho>();
        // A null or empty list returns early, which also avoids building an invalid "IN ()"
        // clause.
        if (ten == null || ten.Count == 0) return ds;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                System.Collections.Generic.List<string> thamSo = new System.Collections.Generic.List<string>();
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    cmd.Connection = conn;
                    // One placeholder per name keeps every name a bound parameter. Example: three
                    // names give @t0, @t1 and @t2 and the clause IN (@t0,@t1,@t2).
                    for (int i = 0; i < ten.Count; i++)
                    {
                        string p = "@t" + i;
                        thamSo.Add(p);
                        cmd.Parameters.AddWithValue(p, ten[i]);
                    }
                    cmd.CommandText = "SELECT char_name, IFNULL(gender,0) AS gender, inventory_data FROM accounts WHERE char_name IN (" + string.Join(",", thamSo) + ");";
                    // Rows come back in the database's order, not the input order. Names with no
                    // matching account are simply absent, so callers should match results by ten.
                    using (MySqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            ds.Add(new DatabaseManager.NgoaiHinhTho {
                                ten = r["char_name"] != DBNull.Value ? r["char_name"].ToString() : "",
                                gioiTinh = Convert.ToInt32(r["gender"]),
                                khoDo = r["inventory_data"] != DBNull.Value ? r["inventory_data"].ToString() : ""
                            });
                }
            }
            catch (Exception ex) { Debug.LogError("[Talnetix Danh DB] Đọc ngoại hình: " + ex.Message); }
        }
        return ds;
    }

    // ---------------------------------------------------------
    //  ĐẤT KỶ NIỆM THÚ CƯNG — bảng dat_manh
    //  Mỗi tài khoản giữ nhiều nhất một mảnh (uq_dat_manh_chu);
    //  ghi mảnh = một lệnh upsert nền (XepHangGhi).
    // ---------------------------------------------------------
    private void TaoBangDatKyNiem()
    {
        // manh_id is the primary key and chu_tk is unique. Each plot id therefore maps to one row,
        // and an account can own at most one row; du_lieu holds raw bytes.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "CREATE TABLE IF NOT EXISTS dat_manh ( " +
                        "manh_id INT NOT NULL PRIMARY KEY, " +
                        "chu_tk VARCHAR(64) NOT NULL, " +
                        "chu_ten VARCHAR(64) NOT NULL, " +
                        "ngay_mua BIGINT NOT NULL DEFAULT 0, " +
                        "lan_cuoi BIGINT NOT NULL DEFAULT 0, " +
                        "du_lieu MEDIUMBLOB NULL, " +
                        "UNIQUE KEY uq_dat_manh_chu (chu_tk)" +
                    ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;", conn))
                    cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Debug.LogError("[Đất Kỷ Niệm DB] Tạo bảng: " + ex.Message); }
        }
    }
    /// <summary>
    /// Loads every plot row in one query. A NULL du_lieu becomes a null array, while plots saved
    /// through DatKyNiemGhi with null data read back as an empty array.
    /// </summary>
    public System.Collections.Generic.List<DatabaseManager.DatManhTho> DatKyNiemDocTatCa()
    {
        System.Collections.Generic.List<DatabaseManager.DatManhTho> ds = new System.Collections.Generic.List<DatabaseManager.DatManhTho>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // The catch returns null, whereas an empty table gives an empty list, so callers
                // can tell a failed read from having no plots.
                using (MySqlCommand cmd = new MySqlCommand("SELECT manh_id, chu_tk, chu_ten, ngay_mua, lan_cuoi, du_lieu FROM dat_manh;", conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        ds.Add(new DatabaseManager.DatManhTho {
                            id = r.GetInt32(0), chuTk = r.GetString(1), chuTen = r.GetString(2),
                            ngayMua = r.GetInt64(3), lanCuoi = r.GetInt64(4),
                            duLieu = r.IsDBNull(5) ? null : (byte[])r[5]
                        });
            }
            catch (Exception ex) { Debug.LogError("[Đất Kỷ Niệm DB] Đọc: " + ex.Message); return null; }
        }
        return ds;
    }
    /// <summary>
    /// Upserts one plot row, and ON DUPLICATE KEY fires on either key. An existing manh_id row is
    /// overwritten. If instead chu_tk already owns another plot, that row is updated and keeps its
    /// own manh_id, because manh_id is not in the update list.
    /// </summary>
    public void DatKyNiemGhi(int id, string chuTk, string chuTen, long ngayMua, long lanCuoi, byte[] duLieu)
    {
        XepHangGhi(delegate
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (MySqlCommand cmd = new MySqlCommand(
                        "INSERT INTO dat_manh (manh_id, chu_tk, chu_ten, ngay_mua, lan_cuoi, du_lieu) " +
                        "VALUES (@i,@tk,@ten,@m,@c,@d) " +
                        "ON DUPLICATE KEY UPDATE chu_tk=@tk, chu_ten=@ten, ngay_mua=@m, lan_cuoi=@c, du_lieu=@d;", conn))
                    {
                        cmd.Parameters.AddWithValue("@i", id);
                        cmd.Parameters.AddWithValue("@tk", chuTk ?? "");
                        cmd.Parameters.AddWithValue("@ten", chuTen ?? "");
                        cmd.Parameters.AddWithValue("@m", ngayMua);
                        cmd.Parameters.AddWithValue("@c", lanCuoi);
                        // Null data is stored as a zero-length blob, so this method never writes a
                        // NULL du_lieu.
                        cmd.Parameters.AddWithValue("@d", duLieu ?? new byte[0]);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Đất Kỷ Niệm DB] Ghi mảnh " + id + ": " + ex.Message); }
            }
        });
    }
    /// <summary>
    /// Renames the owner on that account's plot row, matched by chu_tk. The unique key means at
    /// most one row changes, and none if the account owns no plot.
    /// </summary>
    public void DatKyNiemDoiTenChu(string chuTk, string tenMoi)
    {
        XepHangGhi(delegate
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (MySqlCommand cmd = new MySqlCommand(
                        "UPDATE dat_manh SET chu_ten=@t WHERE chu_tk=@u;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tenMoi ?? "");
                        // A null account becomes "", which would match a plot that DatKyNiemGhi
                        // saved with a null chuTk.
                        cmd.Parameters.AddWithValue("@u", chuTk ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Đất Kỷ Niệm DB] Đổi tên chủ: " + ex.Message); }
            }
        });
    }

    // ---------------------------------------------------------
    //  HƯỚNG DẪN — bước hướng dẫn của từng tài khoản (mặc định 1000 = đã xong)
    // ---------------------------------------------------------
    private void TaoCotHuongDan()
    {
        // DEFAULT 1000 makes every existing account count as having finished the tutorial.
        // HuongDanDanhDauMoi resets newly created accounts to 0.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `huong_dan` INT NOT NULL DEFAULT 1000", conn))
                    cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Debug.LogError("[Hướng dẫn DB] Tạo cột: " + ex.Message); }
        }
    }

    // Đánh dấu tài khoản mới bắt đầu hướng dẫn, dùng kết nối của lệnh tạo tài khoản.
    private void HuongDanDanhDauMoi(MySqlConnection conn, string username)
    {
        // Lỗi ở đây chỉ cảnh báo, không làm hỏng lệnh tạo tài khoản.
        try
        {
            // Runs on the caller's connection, which must already be open; this method neither
            // opens nor disposes it. Because it is an UPDATE, the account row must already exist,
            // so this call has to follow the insert.
            using (MySqlCommand cmd = new MySqlCommand(
                "UPDATE accounts SET huong_dan=0 WHERE username=@u;", conn))
            {
                cmd.Parameters.AddWithValue("@u", username);
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // A failure is only a warning and is not rethrown. The account is still created but
            // keeps the default 1000, so it skips the tutorial.
            Debug.LogWarning("[Hướng dẫn DB] Đánh dấu tài khoản mới " + username + ": " + ex.Message);
        }
    }

    // Đọc bước hướng dẫn (đồng bộ); trả 1000 khi không có dữ liệu hoặc lỗi.
    public int HuongDanDoc(string username)
    {
        if (string.IsNullOrEmpty(username)) return 1000;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT huong_dan FROM accounts WHERE username=@u LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    object o = cmd.ExecuteScalar();
                    // 1000 also covers an empty username, a missing account, a NULL value and any
                    // query error, so every failure reads as tutorial finished.
                    return o != null && o != DBNull.Value ? Convert.ToInt32(o) : 1000;
                }
            }
            catch (Exception ex) { Debug.LogError("[Hướng dẫn DB] Đọc " + username + ": " + ex.Message); return 1000; }
        }
    }

    // Ghi bước hướng dẫn (luồng nền qua XepHangGhi).
    public void HuongDanGhi(string username, int buoc)
    {
        if (string.IsNullOrEmpty(username)) return;
        XepHangGhi(() =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // This is a plain UPDATE, so an unknown username changes nothing. buoc is
                    // stored as given, with no range check against 0 or 1000.
                    using (MySqlCommand cmd = new MySqlCommand(
                        "UPDATE accounts SET huong_dan=@b WHERE username=@u;", conn))
                    {
                        cmd.Parameters.AddWithValue("@b", buoc);
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Hướng dẫn DB] Ghi " + username + ": " + ex.Message); }
            }
        });
    }
}
