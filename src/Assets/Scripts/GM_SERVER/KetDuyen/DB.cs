/*
 * Stores data in MySQL for several features: pair records linking two accounts, a per-year counter
 * with per-pair contribution rows, items placed in grid slots, and a text column on accounts. Each
 * method opens its own connection from connectionString, runs one parameterised statement or a
 * short batch, and disposes it through using. Errors are caught and logged. Methods that return a
 * value then give a fallback such as null, 0, -1, DateTime.MinValue, false or an empty list, so
 * callers must read these as "nothing found or failed". The table and column creators must run
 * before the readers and writers that use them. ToAmDocHet and ToAmGhi call TaoBangToAm
 * themselves.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using UnityEngine;

public partial class DatabaseManager : MonoBehaviour
{
    /// <summary>
    /// Creates the three pair-related tables if they are absent. Each statement has its own try, so
    /// one failing DDL only logs a warning and the others still run. If the connection cannot open,
    /// that is logged as an error and all three are skipped.
    /// </summary>
    private void TaoBangKetDuyen()
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // trang_thai starts at 1 for a new pair and is set to 0 by KdChiaTay. khac_ten can
                // only rise to 1, through the GREATEST in KdGhi. Its index (trang_thai,
                // ngay_ben_nhau) matches the active listing in KdBang.
                string[] ddl = {
                    @"CREATE TABLE IF NOT EXISTS `ket_duyen` (
                        `id` INT AUTO_INCREMENT PRIMARY KEY,
                        `tk_a` VARCHAR(50) NOT NULL, `tk_b` VARCHAR(50) NOT NULL,
                        `ten_a` VARCHAR(60) NOT NULL DEFAULT '', `ten_b` VARCHAR(60) NOT NULL DEFAULT '',
                        `loai` TINYINT NOT NULL DEFAULT 1,
                        `ngay_ket` DATETIME NOT NULL,
                        `ngay_ben_nhau` INT NOT NULL DEFAULT 0,
                        `ngay_vao_a` VARCHAR(10) NOT NULL DEFAULT '', `ngay_vao_b` VARCHAR(10) NOT NULL DEFAULT '',
                        `ngay_tinh` VARCHAR(10) NOT NULL DEFAULT '',
                        `da_le` TINYINT NOT NULL DEFAULT 0,
                        `xin_chia_tay` VARCHAR(50) NOT NULL DEFAULT '', `ngay_xin` DATETIME NULL,
                        `trang_thai` TINYINT NOT NULL DEFAULT 1, `ngay_chia_tay` DATETIME NULL,
                        `khac_ten` TINYINT NOT NULL DEFAULT 0,
                        INDEX `idx_a` (`tk_a`), INDEX `idx_b` (`tk_b`), INDEX `idx_tt` (`trang_thai`, `ngay_ben_nhau`)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                    @"CREATE TABLE IF NOT EXISTS `that_tich` (
                        `nam` INT PRIMARY KEY, `tien_do` INT NOT NULL DEFAULT 0, `muc_tieu` INT NOT NULL DEFAULT 0,
                        `xong` TINYINT NOT NULL DEFAULT 0, `sang_den` BIGINT NOT NULL DEFAULT 0
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                    @"CREATE TABLE IF NOT EXISTS `that_tich_gop` (
                        `nam` INT NOT NULL, `id_cap` INT NOT NULL, `ten_a` VARCHAR(60) NOT NULL DEFAULT '', `ten_b` VARCHAR(60) NOT NULL DEFAULT '',
                        `long_` INT NOT NULL DEFAULT 0, `ngay` VARCHAR(10) NOT NULL DEFAULT '', `long_ngay` INT NOT NULL DEFAULT 0,
                        PRIMARY KEY (`nam`, `id_cap`)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
                };
                foreach (var q in ddl)
                {
                    try
                    {
                        using var c = new MySqlCommand(q, conn);
                        c.ExecuteNonQuery();
                    }
                    catch (Exception e) { Debug.LogWarning("[Kết Duyên DB] " + e.Message); }
                }
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Tạo bảng: " + ex.Message); }
        }
    }

    // ─── Đọc / ghi cặp ───
    private static KdCap DocCap(MySqlDataReader r)
    {
        // Maps the reader's current row to a KdCap by column name, so the query must return all
        // these columns, as SELECT * does. ngay_xin is nullable, and a NULL becomes
        // DateTime.MinValue instead of making GetDateTime throw. trang_thai, ngay_chia_tay and
        // khac_ten are not read.
        return new KdCap
        {
            id = r.GetInt32("id"), tkA = r.GetString("tk_a"), tkB = r.GetString("tk_b"),
            tenA = r.GetString("ten_a"), tenB = r.GetString("ten_b"), loai = (byte)r.GetInt32("loai"),
            ngayKet = r.GetDateTime("ngay_ket"), ngayBenNhau = r.GetInt32("ngay_ben_nhau"),
            ngayVaoA = r.GetString("ngay_vao_a"), ngayVaoB = r.GetString("ngay_vao_b"), ngayTinh = r.GetString("ngay_tinh"),
            daLe = r.GetInt32("da_le") != 0, xinChiaTay = r.GetString("xin_chia_tay"),
            ngayXin = r.IsDBNull(r.GetOrdinal("ngay_xin")) ? DateTime.MinValue : r.GetDateTime("ngay_xin")
        };
    }

    /// <summary>
    /// Returns the active pair (trang_thai=1) with the account on either side. It returns null for
    /// an empty name, when no row matches, or on a database error. Because of LIMIT 1, if several
    /// active rows name the account, only one of them comes back, with no defined order.
    /// </summary>
    public KdCap KdDocCapCua(string tk)
    {
        if (string.IsNullOrEmpty(tk)) return null;
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("SELECT * FROM ket_duyen WHERE trang_thai=1 AND (tk_a=@u OR tk_b=@u) LIMIT 1;", c);
                cmd.Parameters.AddWithValue("@u", tk);
                using var r = cmd.ExecuteReader();
                if (r.Read()) return DocCap(r);
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Đọc cặp: " + ex.Message); }
        }
        return null;
    }

    /// <summary>
    /// Finds the latest ngay_chia_tay among ended pairs (trang_thai=0) that include the account.
    /// MAX over no rows yields NULL, which arrives as DBNull. An account that never ended a pair
    /// therefore gets DateTime.MinValue, the same value a failed query gives.
    /// </summary>
    public DateTime KdLanChiaTayCuoi(string tk)
    {
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("SELECT MAX(ngay_chia_tay) FROM ket_duyen WHERE trang_thai=0 AND (tk_a=@u OR tk_b=@u);", c);
                cmd.Parameters.AddWithValue("@u", tk);
                object v = cmd.ExecuteScalar();
                if (v != null && v != DBNull.Value) return Convert.ToDateTime(v);
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Chia tay cuối: " + ex.Message); }
        }
        return DateTime.MinValue;
    }

    /// <summary>
    /// Reads the gender column of accounts as an int. -1 covers three cases: no such account, a
    /// NULL gender, or an error, and callers cannot tell these apart.
    /// </summary>
    public int KdGioiTinh(string tk)
    {
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("SELECT gender FROM accounts WHERE username=@u LIMIT 1;", c);
                cmd.Parameters.AddWithValue("@u", tk);
                object v = cmd.ExecuteScalar();
                if (v != null && v != DBNull.Value) return Convert.ToInt32(v);
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Giới tính: " + ex.Message); }
        }
        return -1;
    }

    /// <summary>
    /// Inserts a new pair and returns its id. ngay_ket is the server's NOW(), ngay_ben_nhau starts
    /// at 0, and trang_thai, da_le and the rest take their table defaults. The batch ends with
    /// SELECT LAST_INSERT_ID(), which ExecuteScalar reads on the same connection. A return of 0
    /// means the insert failed. c.id is not set here, so the caller must store the returned value
    /// itself.
    /// </summary>
    public int KdThem(KdCap c)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = @"INSERT INTO ket_duyen (tk_a, tk_b, ten_a, ten_b, loai, ngay_ket, ngay_ben_nhau, ngay_vao_a, ngay_vao_b, ngay_tinh)
                      VALUES (@a, @b, @ta, @tb, @l, NOW(), 0, @va, @vb, @nt); SELECT LAST_INSERT_ID();";
                using var cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@a", c.tkA);
                cmd.Parameters.AddWithValue("@b", c.tkB);
                cmd.Parameters.AddWithValue("@ta", c.tenA);
                cmd.Parameters.AddWithValue("@tb", c.tenB);
                cmd.Parameters.AddWithValue("@l", c.loai);
                cmd.Parameters.AddWithValue("@va", c.ngayVaoA);
                cmd.Parameters.AddWithValue("@vb", c.ngayVaoB);
                cmd.Parameters.AddWithValue("@nt", c.ngayTinh);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Thêm cặp: " + ex.Message); }
        }
        return 0;
    }

    /// <summary>
    /// Writes back the changeable fields of an existing pair, matched by id. tk_a, tk_b, loai,
    /// ngay_ket and trang_thai are never changed here.
    /// </summary>
    public void KdGhi(KdCap c)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = @"UPDATE ket_duyen SET ten_a=@ta, ten_b=@tb, ngay_ben_nhau=@n, ngay_vao_a=@va, ngay_vao_b=@vb, ngay_tinh=@nt,
                      da_le=@le, xin_chia_tay=@x, ngay_xin=@nx, khac_ten=GREATEST(khac_ten, @kt) WHERE id=@id;";
                using var cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@ta", c.tenA);
                cmd.Parameters.AddWithValue("@tb", c.tenB);
                cmd.Parameters.AddWithValue("@n", c.ngayBenNhau);
                cmd.Parameters.AddWithValue("@va", c.ngayVaoA);
                cmd.Parameters.AddWithValue("@vb", c.ngayVaoB);
                cmd.Parameters.AddWithValue("@nt", c.ngayTinh);
                cmd.Parameters.AddWithValue("@le", c.daLe ? 1 : 0);
                // A null request name is stored as an empty string. When the name is empty,
                // ngay_xin is written as NULL, so DocCap later reads it back as DateTime.MinValue.
                cmd.Parameters.AddWithValue("@x", c.xinChiaTay ?? "");
                cmd.Parameters.AddWithValue("@nx", string.IsNullOrEmpty(c.xinChiaTay) ? (object)DBNull.Value : c.ngayXin);
                // khac_ten becomes 1 once ngayBenNhau reaches KetDuyenConfig.MOC_NGAY[4]. GREATEST
                // keeps it at 1 if a later save passes 0: a stored 1 with @kt = 0 stays 1.
                cmd.Parameters.AddWithValue("@kt", c.ngayBenNhau >= KetDuyenConfig.MOC_NGAY[4] ? 1 : 0);
                cmd.Parameters.AddWithValue("@id", c.id);
                cmd.ExecuteNonQuery();
                // ban is cleared only after the UPDATE returns without throwing, so a failed save
                // leaves it as it was.
                c.ban = false;
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Ghi cặp " + c.id + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Ends a pair. trang_thai 0 removes it from KdDocCapCua and from the active count,
    /// ngay_chia_tay feeds KdLanChiaTayCuoi, and any pending request name is cleared. khac_ten is
    /// left unchanged, so an ended pair can still appear in the khac_ten listing of KdBang.
    /// </summary>
    public void KdChiaTay(int id)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using var cmd = new MySqlCommand("UPDATE ket_duyen SET trang_thai=0, ngay_chia_tay=NOW(), xin_chia_tay='' WHERE id=@id;", conn);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Chia tay " + id + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Counts active pairs. A 0 returned after an error looks the same as having no pairs.
    /// </summary>
    public int KdDemCapDangGanBo()
    {
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("SELECT COUNT(*) FROM ket_duyen WHERE trang_thai=1;", c);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Đếm cặp: " + ex.Message); }
        }
        return 0;
    }

    /// <summary>Bảng Duyên: trang_thai 1 = đang gắn bó (đếm ngày tỏa), 2 = khắc tên (bia đá).</summary>
    public List<KdDongBang> KdBang(int trangThai, int soDong = 20)
    {
        var list = new List<KdDongBang>();
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                // trangThai 2 selects rows by khac_ten=1 whatever their trang_thai; any other
                // value lists active pairs. Both sort by ngay_ben_nhau descending. Only the active
                // list breaks ties by id ascending, so among equal counts the earlier-inserted
                // pair ranks first.
                string sql = trangThai == 2
                    ? "SELECT ten_a, ten_b, ngay_ben_nhau, loai FROM ket_duyen WHERE khac_ten=1 ORDER BY ngay_ben_nhau DESC LIMIT @n;"
                    : "SELECT ten_a, ten_b, ngay_ben_nhau, loai FROM ket_duyen WHERE trang_thai=1 ORDER BY ngay_ben_nhau DESC, id ASC LIMIT @n;";
                using var cmd = new MySqlCommand(sql, c);
                // soDong is bound as the LIMIT value, so the default of 20 returns at most 20
                // rows.
                cmd.Parameters.AddWithValue("@n", soDong);
                using var r = cmd.ExecuteReader();
                while (r.Read()) list.Add(new KdDongBang { tenA = r.GetString(0), tenB = r.GetString(1), ngay = r.GetInt32(2), loai = (byte)r.GetInt32(3) });
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Bảng Duyên: " + ex.Message); }
        }
        return list;
    }

    /// <summary>
    /// Loads the row for one year into the out values and returns true only when that row exists.
    /// With no row or on error, the outs stay at 0/false and the method returns false, so a missing
    /// year reads as all zeros.
    /// </summary>
    public bool KdThatTichDoc(int nam, out int tienDo, out int mucTieu, out bool xong, out long sangDen)
    {
        tienDo = mucTieu = 0; xong = false; sangDen = 0;
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("SELECT tien_do, muc_tieu, xong, sang_den FROM that_tich WHERE nam=@n;", c);
                cmd.Parameters.AddWithValue("@n", nam);
                using var r = cmd.ExecuteReader();
                if (r.Read()) { tienDo = r.GetInt32(0); mucTieu = r.GetInt32(1); xong = r.GetInt32(2) != 0; sangDen = r.GetInt64(3); return true; }
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Thất Tịch đọc: " + ex.Message); }
        }
        return false;
    }

    /// <summary>Mốc hiển thị lúc mở khung → lần đầu mới là 0.</summary>
    public long KdThatTichSangMoiNhat()
    {
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                // IFNULL turns MAX over an empty table into 0, so before any year is written the
                // result is 0, the same value as an error.
                using var cmd = new MySqlCommand("SELECT IFNULL(MAX(sang_den),0) FROM that_tich;", c);
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Thất Tịch sáng: " + ex.Message); }
        }
        return 0;
    }

    /// <summary>
    /// Upserts on the nam primary key. The first call for a year inserts the row; later calls
    /// overwrite all four values. Callers must therefore pass the full state, not an increment.
    /// </summary>
    public void KdThatTichGhi(int nam, int tienDo, int mucTieu, bool xong, long sangDen)
    {
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand(@"INSERT INTO that_tich (nam, tien_do, muc_tieu, xong, sang_den) VALUES (@n, @t, @m, @x, @s)
                      ON DUPLICATE KEY UPDATE tien_do=@t, muc_tieu=@m, xong=@x, sang_den=@s;", c);
                cmd.Parameters.AddWithValue("@n", nam);
                cmd.Parameters.AddWithValue("@t", tienDo);
                cmd.Parameters.AddWithValue("@m", mucTieu);
                cmd.Parameters.AddWithValue("@x", xong ? 1 : 0);
                cmd.Parameters.AddWithValue("@s", sangDen);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Thất Tịch ghi: " + ex.Message); }
        }
    }

    /// <summary>
    /// Reads one pair's contribution row for a year. With no row or on error, the outs stay at 0,
    /// "" and 0, so a pair's first contribution starts from zero.
    /// </summary>
    public void KdGopDoc(int nam, int idCap, out int tong, out string ngay, out int longNgay)
    {
        tong = 0; ngay = ""; longNgay = 0;
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("SELECT long_, ngay, long_ngay FROM that_tich_gop WHERE nam=@n AND id_cap=@c;", c);
                cmd.Parameters.AddWithValue("@n", nam);
                cmd.Parameters.AddWithValue("@c", idCap);
                using var r = cmd.ExecuteReader();
                if (r.Read()) { tong = r.GetInt32(0); ngay = r.GetString(1); longNgay = r.GetInt32(2); }
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Góp đọc: " + ex.Message); }
        }
    }

    /// <summary>
    /// Upserts on (nam, id_cap), refreshing ten_a and ten_b on every write so listings show the
    /// pair's current names. tong replaces the stored long_ rather than adding to it, so the caller
    /// passes the new total.
    /// </summary>
    public void KdGopGhi(int nam, KdCap c, int tong, string ngay, int longNgay)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using var cmd = new MySqlCommand(@"INSERT INTO that_tich_gop (nam, id_cap, ten_a, ten_b, long_, ngay, long_ngay) VALUES (@n, @c, @ta, @tb, @l, @d, @ln)
                      ON DUPLICATE KEY UPDATE ten_a=@ta, ten_b=@tb, long_=@l, ngay=@d, long_ngay=@ln;", conn);
                cmd.Parameters.AddWithValue("@n", nam);
                cmd.Parameters.AddWithValue("@c", c.id);
                cmd.Parameters.AddWithValue("@ta", c.tenA);
                cmd.Parameters.AddWithValue("@tb", c.tenB);
                cmd.Parameters.AddWithValue("@l", tong);
                cmd.Parameters.AddWithValue("@d", ngay);
                cmd.Parameters.AddWithValue("@ln", longNgay);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Góp ghi: " + ex.Message); }
        }
    }

    /// <summary>
    /// Lists up to 50 of a year's contribution rows whose long_ is at least 20, largest first. The
    /// long_ value goes into the ngay field of KdDongBang, and loai keeps its default.
    /// </summary>
    public List<KdDongBang> KdCauOThuoc(int nam)
    {
        var list = new List<KdDongBang>();
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("SELECT ten_a, ten_b, long_ FROM that_tich_gop WHERE nam=@n AND long_>=@m ORDER BY long_ DESC LIMIT 50;", c);
                cmd.Parameters.AddWithValue("@n", nam);
                cmd.Parameters.AddWithValue("@m", 20);
                using var r = cmd.ExecuteReader();
                while (r.Read()) list.Add(new KdDongBang { tenA = r.GetString(0), tenB = r.GetString(1), ngay = r.GetInt32(2) });
            }
            catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Cầu Ô Thước: " + ex.Message); }
        }
        return list;
    }

    /// <summary>
    /// Returns the latest year with xong=1. It returns 0 when no such year exists and also when the
    /// query fails.
    /// </summary>
    public int KdNamCauGanNhat()
    {
        using var c = new MySqlConnection(connectionString);
        try
        {
            c.Open();
            using var cmd = new MySqlCommand("SELECT IFNULL(MAX(nam),0) FROM that_tich WHERE xong=1;", c);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch (Exception ex) { Debug.LogError("[Kết Duyên DB] Năm cầu: " + ex.Message); }
        return 0;
    }

    /// <summary>
    /// Creates to_am_do at most once per DatabaseManager instance. The flag is set before the
    /// attempt, so if creation fails the method does not try again on later calls.
    /// </summary>
    private void TaoBangToAm()
    {
        if (daTaoBangToAm) return;
        daTaoBangToAm = true; // chỉ tạo một lần
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                // The primary key (manh, o) allows only one row per slot. ToAmGhi's REPLACE relies
                // on this key to overwrite a slot.
                using var cmd = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS `to_am_do` (
                        `manh` INT NOT NULL, `o` SMALLINT NOT NULL, `do_id` SMALLINT NOT NULL, `tk` VARCHAR(50) NOT NULL,
                        PRIMARY KEY (`manh`, `o`)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", c);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Debug.LogError("[Tổ Ấm DB] Tạo bảng: " + ex.Message); }
        }
    }

    /// <summary>
    /// Makes sure the table exists, then loads every row of to_am_do. If an error occurs partway
    /// through, the rows read so far are still returned, possibly as an empty list.
    /// </summary>
    public List<(int manh, short o, short doId, string tk)> ToAmDocHet()
    {
        TaoBangToAm();
        var list = new List<(int, short, short, string)>();
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("SELECT manh, o, do_id, tk FROM to_am_do;", c);
                using var r = cmd.ExecuteReader();
                while (r.Read()) list.Add((r.GetInt32(0), r.GetInt16(1), r.GetInt16(2), r.GetString(3)));
            }
            catch (Exception ex) { Debug.LogError("[Tổ Ấm DB] Đọc: " + ex.Message); }
        }
        return list;
    }

    /// <summary>
    /// REPLACE deletes any row with the same (manh, o) and inserts the new one. Writing to an
    /// occupied slot therefore overwrites its do_id and tk.
    /// </summary>
    public void ToAmGhi(int manh, short o, short doId, string tk)
    {
        TaoBangToAm();
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("REPLACE INTO to_am_do (manh, o, do_id, tk) VALUES (@m, @o, @d, @t);", c);
                cmd.Parameters.AddWithValue("@m", manh);
                cmd.Parameters.AddWithValue("@o", o);
                cmd.Parameters.AddWithValue("@d", doId);
                cmd.Parameters.AddWithValue("@t", tk);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Debug.LogError("[Tổ Ấm DB] Ghi: " + ex.Message); }
        }
    }

    /// <summary>
    /// Deletes the row at one slot. If the slot is empty, the statement affects zero rows and does
    /// not fail.
    /// </summary>
    public void ToAmXoa(int manh, short o)
    {
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("DELETE FROM to_am_do WHERE manh=@m AND o=@o;", c);
                cmd.Parameters.AddWithValue("@m", manh);
                cmd.Parameters.AddWithValue("@o", o);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Debug.LogError("[Tổ Ấm DB] Xoá: " + ex.Message); }
        }
    }

    /// <summary>
    /// Adds the nullable TEXT column nv_chinh to accounts. IF NOT EXISTS lets this run again
    /// without error where the server accepts the clause. Any failure is only logged.
    /// </summary>
    private void TaoCotNhiemVuChinh()
    {
        using var c = new MySqlConnection(connectionString);
        try
        {
            c.Open();
            using var cmd = new MySqlCommand("ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `nv_chinh` TEXT NULL", c);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { Debug.LogError("[Nhiệm vụ chính DB] Tạo cột: " + ex.Message); }
    }

    /// <summary>
    /// Returns null for an empty name or a database error. It returns "" both when the account does
    /// not exist (ExecuteScalar gives null) and when nv_chinh is NULL. NhiemVuChinhDocTaiKhoan is
    /// the variant that tells a missing account apart.
    /// </summary>
    public string NhiemVuChinhDoc(string username)
    {
        if (string.IsNullOrEmpty(username)) return null;
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("SELECT nv_chinh FROM accounts WHERE username=@u LIMIT 1;", c);
                cmd.Parameters.AddWithValue("@u", username);
                object v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? "" : Convert.ToString(v);
            }
            catch (Exception ex) { Debug.LogError("[Nhiệm vụ chính DB] Đọc " + username + ": " + ex.Message); return null; }
        }
    }

    /// <summary>
    /// Same read, but coTaiKhoan reports whether a row was found. An empty name returns null with
    /// false before any query. No row gives "" with false, a NULL column gives "" with true, and an
    /// error gives null with true. So false with "" appears only when the query succeeded and found
    /// no account.
    /// </summary>
    public string NhiemVuChinhDocTaiKhoan(string username, out bool coTaiKhoan)
    {
        coTaiKhoan = false;
        if (string.IsNullOrEmpty(username)) return null;
        using (var c = new MySqlConnection(connectionString))
        {
            try
            {
                c.Open();
                using var cmd = new MySqlCommand("SELECT nv_chinh FROM accounts WHERE username=@u LIMIT 1;", c);
                cmd.Parameters.AddWithValue("@u", username);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return "";
                coTaiKhoan = true;
                return r.IsDBNull(0) ? "" : r.GetString(0);
            }
            catch (Exception ex) { Debug.LogError("[Nhiệm vụ chính DB] Đọc " + username + ": " + ex.Message); coTaiKhoan = true; return null; }
        }
    }
}
