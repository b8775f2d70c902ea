/*
 * Reads and writes accounts.gift_day, the game day of an account's last mailbox gift. Each call
 * opens its own connection. Before querying, it adds the column (default -1) if it is absent, once
 * per DatabaseManager instance.
 */
using System;
using MySql.Data.MySqlClient;
using UnityEngine;

// Ngày game lần cuối tặng quà qua hòm thư (CmdGiftItem: mỗi ngày game 1 lần) — cột accounts.gift_day.
public partial class DatabaseManager : MonoBehaviour
{
    /// <summary>
    /// The flag is set only after the ALTER succeeds, so a failed attempt is retried on the next
    /// read or write.
    /// </summary>
    private bool daThemCotTangQua;

    private void DamBaoCotTangQua(MySqlConnection conn)
    {
        if (daThemCotTangQua) return;
        // Existing rows receive the default -1, the same value the reader returns for "never
        // gifted".
        using (var cmd = new MySqlCommand("ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `gift_day` INT NOT NULL DEFAULT -1", conn))
            cmd.ExecuteNonQuery();
        daThemCotTangQua = true;
    }

    /// <summary>Ngày game lần cuối tặng quà; -1 nếu chưa từng tặng hoặc đọc lỗi.</summary>
    public int DocNgayTangQua(string username)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                DamBaoCotTangQua(conn);
                using (var cmd = new MySqlCommand("SELECT gift_day FROM accounts WHERE username=@u", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    object kq = cmd.ExecuteScalar();
                    // No matching row gives null and a NULL column gives DBNull; both become -1,
                    // so an unknown username reads as never gifted.
                    return kq == null || kq == DBNull.Value ? -1 : Convert.ToInt32(kq);
                }
            }
            catch (Exception ex) { Debug.LogError("[TangQua DB] Đọc: " + ex.Message); }
        }
        // Reached only after an exception has been logged.
        return -1;
    }

    /// <summary>Ghi ngày tặng quà; false nếu CSDL lỗi.</summary>
    public bool GhiNgayTangQua(string username, int ngay)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                DamBaoCotTangQua(conn);
                using (var cmd = new MySqlCommand("UPDATE accounts SET gift_day=@n WHERE username=@u", conn))
                {
                    cmd.Parameters.AddWithValue("@n", ngay);
                    cmd.Parameters.AddWithValue("@u", username);
                    // An unknown username updates no rows and returns false, the same as a
                    // database error.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex) { Debug.LogError("[TangQua DB] Ghi: " + ex.Message); }
        }
        return false;
    }
}
