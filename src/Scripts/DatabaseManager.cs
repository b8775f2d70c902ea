/*
 * Reads and writes the event, quest and Teencode tables of a MySQL database from a Unity
 * MonoBehaviour: it creates tables, upserts per-player and per-event rows, and reads ranked lists.
 * Each method opens and disposes its own MySqlConnection, so calls share no connection state.
 * Write methods wrap their SQL in a lambda and hand it to XepHangGhi or GhiCoThuTu rather than
 * running it inline, while read methods run their query directly and return the result. SQL
 * failures are caught and logged through Debug, and the caller gets a null, false, empty or
 * default-valued result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MySql.Data.MySqlClient;
using UnityEngine;
using FishNet.Object;
using TMPro;

public partial class DatabaseManager : MonoBehaviour
{
    // ghi NHIỆM VỤ CHÍNH xuống 1 hàng accounts (fire-and-forget)
    public void NhiemVuChinhGhi(string username, string json)
    {
        // An empty or null username returns before any work is queued, so no write is scheduled
        // for it.
        if (string.IsNullOrEmpty(username)) return;
        // The SQL is handed to XepHangGhi as a closure, so the connection is created only when
        // that closure runs, not when this method is called.
        XepHangGhi(() =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // This is an UPDATE only: if no accounts row has this username, zero rows
                    // change and no error is logged.
                    using (MySqlCommand c = new MySqlCommand(
                        "UPDATE accounts SET nv_chinh=@j WHERE username=@u;", conn))
                    {
                        // A null json is stored as an empty string rather than passed as a null
                        // parameter.
                        c.Parameters.AddWithValue("@j", json ?? "");
                        c.Parameters.AddWithValue("@u", username);
                        c.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError($"[Nhiệm vụ chính DB] Ghi {username}: {ex.Message}"); }
            }
        });
    }

    // ===================== GIỖ TỔ =====================
    public SuKienNguoiDb GtDocNguoi(long dot, string user, out int phe)
    {
        // phe is set to 0 first so it has a value on every path, including the not-found and
        // exception returns.
        phe = 0;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // The Giỗ Tổ event uses two row codes, gt_son and gt_thuy, and a player is looked
                // up under either of them; LIMIT 1 makes the first matching row the result.
                using (MySqlCommand c = new MySqlCommand(
                    "SELECT ma, ten, diem, loc, ngay_hai FROM su_kien_nguoi " +
                    "WHERE ma IN (@s, @t) AND dot=@d AND username=@u LIMIT 1;", conn))
                {
                    c.Parameters.AddWithValue("@s", "gt_son");
                    c.Parameters.AddWithValue("@t", "gt_thuy");
                    c.Parameters.AddWithValue("@d", dot);
                    c.Parameters.AddWithValue("@u", user);
                    using (MySqlDataReader r = c.ExecuteReader())
                    {
                        // The object is built before Read, so a player with no row still gets a
                        // non-null result with only user set and phe left at 0; null is returned
                        // only on an exception.
                        SuKienNguoiDb nd = new SuKienNguoiDb { user = user };
                        if (r.Read())
                        {
                            // The code in column 0 picks the side: gt_son gives 1, and any other
                            // matched code (gt_thuy) gives 2.
                            phe = r.GetString(0) == "gt_son" ? 1 : 2;
                            nd.ten = r.GetString(1);
                            nd.diem = r.GetInt32(2);
                            nd.loc = r.GetInt32(3);
                            nd.ngayHai = r.GetInt32(4);
                        }
                        return nd;
                    }
                }
            }
            catch (Exception ex) { Debug.LogError($"[Giỗ Tổ DB] Đọc {user}: {ex.Message}"); return null; }
        }
    }

    // thống kê 1 lần đọc: số người đăng ký/người dâng/tổng lộc mỗi phe ngày n. [0]=0,[1]=Sơn,[2]=Thủy
    public bool GtThongKe(long dot, int ngay, int[] soNguoi, int[] nguoiDang, long[] tong)
    {
        // The caller supplies the three arrays, and each must hold at least three slots because
        // indices 1 and 2 are written directly.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // One grouped query gives both sides' figures. COUNT(*) counts every row in the
                // round, the first SUM counts rows that gave loc above zero on day @n, and the
                // second SUM totals that day's loc.
                using (MySqlCommand c = new MySqlCommand(
                    "SELECT ma, COUNT(*), SUM(CASE WHEN ngay_hai=@n AND loc>0 THEN 1 ELSE 0 END), " +
                    "SUM(CASE WHEN ngay_hai=@n THEN loc ELSE 0 END) " +
                    "FROM su_kien_nguoi WHERE ma IN (@s, @t) AND dot=@d GROUP BY ma;", conn))
                {
                    c.Parameters.AddWithValue("@s", "gt_son");
                    c.Parameters.AddWithValue("@t", "gt_thuy");
                    c.Parameters.AddWithValue("@d", dot);
                    c.Parameters.AddWithValue("@n", ngay);
                    // The arrays are zeroed after the connection opens, so a side with no rows
                    // reads as 0 rather than keeping a previous value. If Open throws, the arrays
                    // are left untouched and false is returned.
                    for (int i = 0; i < 3; i++) { soNguoi[i] = 0; nguoiDang[i] = 0; tong[i] = 0; }
                    using (MySqlDataReader r = c.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            int phe = r.GetString(0) == "gt_son" ? 1 : 2;
                            // Aggregates come back as wider numeric types, so they are read with
                            // GetValue and Convert instead of typed getters. Example: gt_son rows
                            // (day 3, loc 5), (day 3, loc 0) and (day 2, loc 7) with ngay 3 give
                            // soNguoi[1]=3, nguoiDang[1]=1 and tong[1]=5.
                            soNguoi[phe] = Convert.ToInt32(r.GetValue(1));
                            nguoiDang[phe] = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2));
                            tong[phe] = r.IsDBNull(3) ? 0 : Convert.ToInt64(r.GetValue(3));
                        }
                        // true means the query ran, even if neither side had rows.
                        return true;
                    }
                }
            }
            catch (Exception ex) { Debug.LogError($"[Giỗ Tổ DB] Thống kê: {ex.Message}"); return false; }
        }
    }

    // đọc hạng lộc phe trong ngày (kéo tạm), limit=gioiHan (0/âm=không giới hạn), lọc khoá
    public List<SuKienDongTop> GtDocTopNgay(string maPhe, long dot, int ngay, int gioiHan)
    {
        List<SuKienDongTop> ds = new List<SuKienDongTop>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // The LEFT JOIN keeps rows with no matching account, and the banned_until test
                // drops accounts whose ban is still in the future. Ties on loc go to the row whose
                // cap_nhat is older.
                using (MySqlCommand c = new MySqlCommand(
                    "SELECT s.username, s.ten, s.loc FROM su_kien_nguoi s " +
                    "LEFT JOIN accounts a ON a.username = s.username " +
                    "WHERE s.ma=@m AND s.dot=@d AND s.ngay_hai=@n AND s.loc >= 1 AND (a.banned_until IS NULL OR a.banned_until < NOW()) " +
                    "ORDER BY s.loc DESC, s.cap_nhat ASC" + (gioiHan > 0 ? " LIMIT " + gioiHan : "") + ";", conn))
                {
                    c.Parameters.AddWithValue("@m", maPhe);
                    c.Parameters.AddWithValue("@d", dot);
                    c.Parameters.AddWithValue("@n", ngay);
                    using (MySqlDataReader r = c.ExecuteReader())
                        while (r.Read()) ds.Add(new SuKienDongTop { user = r.GetString(0), ten = r.GetString(1), loc = r.GetInt32(2) });
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Giỗ Tổ DB] Đọc hạng (thử lại không lọc khoá): {ex.Message}");
                // Rows read before the failure are discarded so the retry does not append
                // duplicates.
                ds.Clear();
                try
                {
                    // The retry reuses the same connection and drops the join, so banned accounts
                    // can appear in this list.
                    using (MySqlCommand c = new MySqlCommand(
                        "SELECT username, ten, loc FROM su_kien_nguoi WHERE ma=@m AND dot=@d AND ngay_hai=@n AND loc >= 1 " +
                        "ORDER BY loc DESC, cap_nhat ASC" + (gioiHan > 0 ? " LIMIT " + gioiHan : "") + ";", conn))
                    {
                        c.Parameters.AddWithValue("@m", maPhe);
                        c.Parameters.AddWithValue("@d", dot);
                        c.Parameters.AddWithValue("@n", ngay);
                        using (MySqlDataReader r = c.ExecuteReader())
                            while (r.Read()) ds.Add(new SuKienDongTop { user = r.GetString(0), ten = r.GetString(1), loc = r.GetInt32(2) });
                    }
                }
                catch (Exception ex2) { Debug.LogError($"[Giỗ Tổ DB] Đọc hạng: {ex2.Message}"); }
            }
        }
        // The list is never null. It may be empty when nothing qualifies or when both attempts
        // failed.
        return ds;
    }

    // ===================== SỰ KIỆN TẾT (2 BẢNG: su_kien + su_kien_nguoi) =====================
    private void TaoBangSuKien()
    {
        // Creates the two tables used by the event methods below. IF NOT EXISTS makes this safe to
        // repeat, but it leaves an existing table's columns unchanged.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // su_kien holds one row per event code (ma), and su_kien_nguoi holds one row per
                // (ma, dot, username). Those primary keys are what the ON DUPLICATE KEY upserts in
                // SuKienGhiTrangThai and SuKienGhiNguoi rely on.
                string[] lenhs = {
                    @"CREATE TABLE IF NOT EXISTS `su_kien` (
                        `ma`         VARCHAR(20) NOT NULL PRIMARY KEY,
                        `dot`        BIGINT NOT NULL DEFAULT 0,
                        `ket_thuc`   BIGINT NOT NULL DEFAULT 0,
                        `trang_thai` TINYINT NOT NULL DEFAULT 0,
                        `tong_loc`   BIGINT NOT NULL DEFAULT 0
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
                    @"CREATE TABLE IF NOT EXISTS `su_kien_nguoi` (
                        `ma`        VARCHAR(20) NOT NULL,
                        `dot`       BIGINT NOT NULL,
                        `username`  VARCHAR(50) NOT NULL,
                        `ten`       VARCHAR(64) NOT NULL DEFAULT '',
                        `diem`      INT NOT NULL DEFAULT 0,
                        `loc`       INT NOT NULL DEFAULT 0,
                        `ngay_hai`  INT NOT NULL DEFAULT 0,
                        `cap_nhat`  BIGINT NOT NULL DEFAULT 0,
                        PRIMARY KEY (`ma`, `dot`, `username`),
                        INDEX `idx_loc` (`ma`, `dot`, `loc`)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
                };
                foreach (string l in lenhs)
                {
                    // Each statement has its own try, so a failure on the first table is logged as
                    // a warning and the second is still attempted.
                    try { using (MySqlCommand c = new MySqlCommand(l, conn)) c.ExecuteNonQuery(); }
                    catch (Exception ex) { Debug.LogWarning($"[Sự Kiện DB] {ex.Message}"); }
                }
            }
            catch (Exception ex) { Debug.LogError($"[Sự Kiện DB] Tạo bảng: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Reads one event's round, end time, state and loc total into a new object.
    /// </summary>
    public SuKienTrangThaiDb SuKienDocTrangThai(string ma)
    {
        // The result is never null. co stays false both when no row exists and when the query
        // fails, so callers cannot tell those two cases apart.
        SuKienTrangThaiDb td = new SuKienTrangThaiDb();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand c = new MySqlCommand(
                    "SELECT dot, ket_thuc, trang_thai, tong_loc FROM su_kien WHERE ma=@m LIMIT 1;", conn))
                {
                    c.Parameters.AddWithValue("@m", ma);
                    using (MySqlDataReader r = c.ExecuteReader())
                    {
                        if (r.Read()) { td.co = true; td.dot = r.GetInt64(0); td.ketThuc = r.GetInt64(1); td.trangThai = r.GetInt32(2); td.tongLoc = r.GetInt64(3); }
                    }
                }
            }
            catch (Exception ex) { Debug.LogError($"[Sự Kiện DB] Đọc trạng thái: {ex.Message}"); }
        }
        return td;
    }

    /// <summary>
    /// Upserts the whole su_kien row for one event code. Every column, including tong_loc, is
    /// overwritten, so a caller that omits tongLoc resets the stored total to 0.
    /// </summary>
    public void SuKienGhiTrangThai(string ma, long dot, long ketThuc, int trangThai, long tongLoc = 0, bool ngay = false)
    {
        System.Action viec = () =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (MySqlCommand c = new MySqlCommand(
                        "INSERT INTO su_kien (ma, dot, ket_thuc, trang_thai, tong_loc) VALUES (@m, @d, @k, @t, @l) " +
                        "ON DUPLICATE KEY UPDATE dot=@d, ket_thuc=@k, trang_thai=@t, tong_loc=@l;", conn))
                    {
                        c.Parameters.AddWithValue("@m", ma);
                        c.Parameters.AddWithValue("@d", dot);
                        c.Parameters.AddWithValue("@k", ketThuc);
                        c.Parameters.AddWithValue("@t", trangThai);
                        c.Parameters.AddWithValue("@l", tongLoc);
                        c.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError($"[Sự Kiện DB] Ghi trạng thái: {ex.Message}"); }
            }
        };
        // The work is passed to GhiCoThuTu with a key built from the event code, along with the
        // ngay flag unchanged.
        GhiCoThuTu("sk_tt:" + ma, viec, ngay);
    }

    /// <summary>
    /// Same lookup as GtDocNguoi, but for a single event code and without a side. It returns a
    /// user-only object when no row exists and null on an exception.
    /// </summary>
    public SuKienNguoiDb SuKienDocNguoi(string ma, long dot, string user)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand c = new MySqlCommand(
                    "SELECT ten, diem, loc, ngay_hai FROM su_kien_nguoi WHERE ma=@m AND dot=@d AND username=@u LIMIT 1;", conn))
                {
                    c.Parameters.AddWithValue("@m", ma);
                    c.Parameters.AddWithValue("@d", dot);
                    c.Parameters.AddWithValue("@u", user);
                    using (MySqlDataReader r = c.ExecuteReader())
                    {
                        SuKienNguoiDb nd = new SuKienNguoiDb { user = user };
                        if (r.Read()) { nd.ten = r.GetString(0); nd.diem = r.GetInt32(1); nd.loc = r.GetInt32(2); nd.ngayHai = r.GetInt32(3); }
                        return nd;
                    }
                }
            }
            catch (Exception ex) { Debug.LogError($"[Sự Kiện DB] Đọc {user}: {ex.Message}"); return null; }
        }
    }

    /// <summary>
    /// Copies the player's fields into locals before building the closure, so the queued write uses
    /// the values at call time even if n changes afterwards.
    /// </summary>
    public void SuKienGhiNguoi(string ma, long dot, SuKienNguoiDb n, bool ngay = false)
    {
        // A null object or an empty user is ignored, because username is part of the primary key.
        if (n == null || string.IsNullOrEmpty(n.user)) return;
        string user = n.user, ten = n.ten ?? "";
        int diem = n.diem, loc = n.loc, ngayHai = n.ngayHai;
        // The timestamp is taken now, when the write is requested, not when the queued work later
        // runs.
        long capNhat = SuKienTetConfig.BayGioUnix();
        System.Action viec = () =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // In the duplicate branch, cap_nhat is listed before loc=@l, so its IF still
                    // sees the old loc. It moves only when loc actually changes. That keeps the
                    // ASC tie-break in the top lists favouring whoever reached a score first, and
                    // moving loc=@l ahead of it would make the IF always see equal values.
                    using (MySqlCommand c = new MySqlCommand(
                        "INSERT INTO su_kien_nguoi (ma, dot, username, ten, diem, loc, ngay_hai, cap_nhat) " +
                        "VALUES (@m, @d, @u, @t, @di, @l, @n, @c) " +
                        "ON DUPLICATE KEY UPDATE cap_nhat=IF(loc<>@l, @c, cap_nhat), ten=@t, diem=@di, loc=@l, ngay_hai=@n;", conn))
                    {
                        c.Parameters.AddWithValue("@m", ma);
                        c.Parameters.AddWithValue("@d", dot);
                        c.Parameters.AddWithValue("@u", user);
                        c.Parameters.AddWithValue("@t", ten);
                        c.Parameters.AddWithValue("@di", diem);
                        c.Parameters.AddWithValue("@l", loc);
                        c.Parameters.AddWithValue("@n", ngayHai);
                        c.Parameters.AddWithValue("@c", capNhat);
                        c.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError($"[Sự Kiện DB] Ghi {user}: {ex.Message}"); }
            }
        };
        // The write key includes both the event code and the user, so writes for different players
        // get different keys.
        GhiCoThuTu("sk:" + ma + ":" + user, viec, ngay);
    }

    // đọc hạng: bỏ tài khoản đang bị khoá (lỗi thì đọc lại không lọc khoá). limit=gioiHan (≤0 = không giới hạn)
    public List<SuKienDongTop> SuKienDocTop(string ma, long dot, int locToiThieu, int gioiHan)
    {
        List<SuKienDongTop> ds = new List<SuKienDongTop>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand c = new MySqlCommand(
                    "SELECT s.username, s.ten, s.loc FROM su_kien_nguoi s " +
                    "LEFT JOIN accounts a ON a.username = s.username " +
                    "WHERE s.ma=@m AND s.dot=@d AND s.loc >= @l AND (a.banned_until IS NULL OR a.banned_until < NOW()) " +
                    "ORDER BY s.loc DESC, s.cap_nhat ASC" + (gioiHan > 0 ? " LIMIT " + gioiHan : "") + ";", conn))
                {
                    c.Parameters.AddWithValue("@m", ma);
                    c.Parameters.AddWithValue("@d", dot);
                    // The minimum is raised to at least 1, so a locToiThieu of 0 or -5 still
                    // excludes players with no loc.
                    c.Parameters.AddWithValue("@l", Math.Max(1, locToiThieu));
                    using (MySqlDataReader r = c.ExecuteReader())
                        while (r.Read()) ds.Add(new SuKienDongTop { user = r.GetString(0), ten = r.GetString(1), loc = r.GetInt32(2) });
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Sự Kiện DB] Đọc top (thử lại không lọc khoá): {ex.Message}");
                // The rows from the failed attempt are cleared before the unfiltered retry on the
                // same connection.
                ds.Clear();
                try
                {
                    using (MySqlCommand c = new MySqlCommand(
                        "SELECT username, ten, loc FROM su_kien_nguoi WHERE ma=@m AND dot=@d AND loc >= @l " +
                        "ORDER BY loc DESC, cap_nhat ASC" + (gioiHan > 0 ? " LIMIT " + gioiHan : "") + ";", conn))
                    {
                        c.Parameters.AddWithValue("@m", ma);
                        c.Parameters.AddWithValue("@d", dot);
                        c.Parameters.AddWithValue("@l", Math.Max(1, locToiThieu));
                        using (MySqlDataReader r = c.ExecuteReader())
                            while (r.Read()) ds.Add(new SuKienDongTop { user = r.GetString(0), ten = r.GetString(1), loc = r.GetInt32(2) });
                    }
                }
                catch (Exception ex2) { Debug.LogError($"[Sự Kiện DB] Đọc top: {ex2.Message}"); }
            }
        }
        // The result is empty rather than null when both queries fail.
        return ds;
    }

    // tạo các bảng Teencode (bài, tim, theo dõi, bình luận, báo cáo, ví, kho, shop, pk, sự kiện, giao diện)
    private void TaoBangTeencode()
    {
        // Creates eleven tables, each with IF NOT EXISTS, so existing tables and their data are
        // kept on repeated runs.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // The composite primary keys on tc_tim, tc_baocao, tc_theodoi, tc_kho and tc_pk
                // allow only one row per pair, so for example an account can have only one tc_tim
                // row per bai_id.
                string[] lenhs = {
                    @"CREATE TABLE IF NOT EXISTS tc_bai (id BIGINT NOT NULL PRIMARY KEY, tk VARCHAR(64) NOT NULL, ten VARCHAR(64) NOT NULL, icon VARBINARY(64) NOT NULL, loai TINYINT NOT NULL DEFAULT 0, dap_an VARCHAR(64) NOT NULL DEFAULT '', da_giai TINYINT NOT NULL DEFAULT 0, nguoi_giai VARCHAR(64) NOT NULL DEFAULT '', manh INT NOT NULL DEFAULT -1, goc BIGINT NOT NULL DEFAULT 0, tim INT NOT NULL DEFAULT 0, tim_hop_le INT NOT NULL DEFAULT 0, ruby_da_tra INT NOT NULL DEFAULT 0, bl INT NOT NULL DEFAULT 0, bao_cao INT NOT NULL DEFAULT 0, an TINYINT NOT NULL DEFAULT 0, luc BIGINT NOT NULL DEFAULT 0, day_toi BIGINT NOT NULL DEFAULT 0, tuan INT NOT NULL DEFAULT 0, KEY idx_tc_bai_tk (tk)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    @"CREATE TABLE IF NOT EXISTS tc_tim (bai_id BIGINT NOT NULL, tk VARCHAR(64) NOT NULL, luc BIGINT NOT NULL DEFAULT 0, PRIMARY KEY (bai_id, tk)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    @"CREATE TABLE IF NOT EXISTS tc_theodoi (tk VARCHAR(64) NOT NULL, theo_tk VARCHAR(64) NOT NULL, PRIMARY KEY (tk, theo_tk)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    @"CREATE TABLE IF NOT EXISTS tc_binhluan (id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, bai_id BIGINT NOT NULL, tk VARCHAR(64) NOT NULL, ten VARCHAR(64) NOT NULL, icon VARBINARY(32) NOT NULL, luc BIGINT NOT NULL DEFAULT 0, KEY idx_tc_bl_bai (bai_id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    @"CREATE TABLE IF NOT EXISTS tc_baocao (bai_id BIGINT NOT NULL, tk VARCHAR(64) NOT NULL, PRIMARY KEY (bai_id, tk)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    @"CREATE TABLE IF NOT EXISTS tc_vi (tk VARCHAR(64) NOT NULL PRIMARY KEY, ten VARCHAR(64) NOT NULL DEFAULT '', ruby INT NOT NULL DEFAULT 0, tong_kiem BIGINT NOT NULL DEFAULT 0, moc_da_nhan INT NOT NULL DEFAULT 0, ngay VARCHAR(10) NOT NULL DEFAULT '', ruby_tim_ngay INT NOT NULL DEFAULT 0, tim_tha_ngay INT NOT NULL DEFAULT 0, giai_do_ngay INT NOT NULL DEFAULT 0, do_duoc_giai_ngay INT NOT NULL DEFAULT 0, pk_ngay INT NOT NULL DEFAULT 0, ruby_xu_ngay INT NOT NULL DEFAULT 0, ruby_kc_ngay INT NOT NULL DEFAULT 0, bai_ngay INT NOT NULL DEFAULT 0, cam_dang_toi BIGINT NOT NULL DEFAULT 0) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    @"CREATE TABLE IF NOT EXISTS tc_kho (tk VARCHAR(64) NOT NULL, do_id INT NOT NULL, so INT NOT NULL DEFAULT 0, PRIMARY KEY (tk, do_id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    @"CREATE TABLE IF NOT EXISTS tc_shop (do_id INT NOT NULL PRIMARY KEY, da_ban INT NOT NULL DEFAULT 0) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    @"CREATE TABLE IF NOT EXISTS tc_pk (tuan INT NOT NULL, tk VARCHAR(64) NOT NULL, ten VARCHAR(64) NOT NULL DEFAULT '', diem INT NOT NULL DEFAULT 0, thang INT NOT NULL DEFAULT 0, thua INT NOT NULL DEFAULT 0, PRIMARY KEY (tuan, tk)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    @"CREATE TABLE IF NOT EXISTS tc_su_kien (tuan INT NOT NULL PRIMARY KEY, luc BIGINT NOT NULL DEFAULT 0) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    @"CREATE TABLE IF NOT EXISTS tc_giao_dien (tk VARCHAR(64) NOT NULL PRIMARY KEY, da_co VARCHAR(1024) NOT NULL DEFAULT '', bia INT NOT NULL DEFAULT 0, khung INT NOT NULL DEFAULT 0, hieu_ung INT NOT NULL DEFAULT 0) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;"
                };
                // As in TaoBangSuKien, one failing statement is logged as a warning and the
                // remaining tables are still created.
                foreach (string l in lenhs)
                {
                    try { using (MySqlCommand c = new MySqlCommand(l, conn)) c.ExecuteNonQuery(); }
                    catch (Exception ex) { Debug.LogWarning($"[Teencode DB] {ex.Message}"); }
                }
            }
            catch (Exception ex) { Debug.LogError($"[Teencode DB] Tạo bảng: {ex.Message}"); }
        }
    }
}
