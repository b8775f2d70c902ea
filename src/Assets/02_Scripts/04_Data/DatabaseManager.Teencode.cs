/*
 * Reads and writes the Teencode tables of a MySQL database for DatabaseManager, and declares
 * shared static state and nested data shapes used elsewhere in the class. TcNapTatCa and
 * TcDocBinhLuan query synchronously on a fresh connection and return null after logging any
 * exception. Every TcGhi method copies its inputs into locals and calls TcChay, which wraps the
 * SQL in a closure handed to XepHangGhi; that closure opens its own connection, binds parameters,
 * executes, and logs failures instead of throwing. Except for TcGhiBinhLuan, every write uses an
 * upsert, INSERT IGNORE or DELETE, so re-sending the same state does not fail on a duplicate key.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using MySql.Data.MySqlClient;

public partial class DatabaseManager : MonoBehaviour
{
    /// <summary>
    /// The default points at a local server; Unity's serialized Inspector value replaces it on the
    /// component, and every query in this file builds its connection from this field.
    /// </summary>
    [Header("Cấu hình chuỗi kết nối MySQL")]
    [Tooltip("Định dạng: Server=IP;Database=tên_db;Uid=tên_user;Pwd=mật_khẩu;")]
    public string connectionString = "Server=127.0.0.1;Database=nongtrai_db;Uid=root;Pwd=;CharSet=utf8mb4;";

    private static bool isCreatingBackup = false;
    private static bool schemaEnsured = false;
    /// <summary>
    /// Thread-safe blocking queue of Action items, static so every DatabaseManager instance shares
    /// the same one.
    /// </summary>
    private static readonly BlockingCollection<Action> hangGhi = new BlockingCollection<Action>();
    /// <summary>
    /// volatile so a write to these flags on one thread is seen by reads on other threads without
    /// taking a lock.
    /// </summary>
    private static volatile bool dangChayLuongGhi = false;
    private static volatile bool daDongHang = false;
    private static readonly Dictionary<string, VanTayGhi> vanTay = new Dictionary<string, VanTayGhi>();
    /// <summary>
    /// Each key maps to a SoGhi that carries its own lock object, so work on one key can be
    /// serialized without blocking other keys.
    /// </summary>
    private static readonly Dictionary<string, SoGhi> soGhiTheoKhoa = new Dictionary<string, SoGhi>();
    /// <summary>
    /// readonly stops the array reference from being replaced, but its nine elements can still be
    /// assigned.
    /// </summary>
    private static readonly string[] BANG_DU_LIEU_FAM = new string[]
    {
        "fam_farm_state", "fam_warehouse", "fam_applications", "fam_members", "fams",
        "fb_scorers", "fb_matches", "fb_teams", "fb_tournaments"
    };

    // ================= TEENCODE: NẠP TOÀN BỘ DỮ LIỆU =================

    public TcDuLieuNap TcNapTatCa(int tuanHienTai)
    {
        // Loads every Teencode table in one pass on a single connection into a TcDuLieuNap;
        // tuanHienTai only affects which tc_pk weeks are read. Any exception discards the partly
        // filled object and returns null, so callers must test for null rather than for an empty
        // result.
        TcDuLieuNap data = new TcDuLieuNap();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                long minId;

                // maxId is taken across all of tc_bai, including rows the next query skips by an,
                // and IFNULL turns an empty table into 0.
                using (MySqlCommand cmd = new MySqlCommand("SELECT IFNULL(MAX(id),0) FROM tc_bai;", conn))
                {
                    data.maxId = Convert.ToInt64(cmd.ExecuteScalar());
                }

                // Newest first by id, capped at 3000 rows, excluding rows whose an is 2 or higher;
                // the descending order is what lets the last element supply the lowest loaded id
                // below.
                using (MySqlCommand cmd = new MySqlCommand("SELECT id,tk,ten,icon,loai,dap_an,da_giai,nguoi_giai,manh,goc,tim,tim_hop_le,ruby_da_tra,bl,bao_cao,an,luc,day_toi,tuan FROM tc_bai WHERE an < 2 ORDER BY id DESC LIMIT @n;", conn))
                {
                    cmd.Parameters.AddWithValue("@n", 3000);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // icon is read as a raw byte array, and a nonzero da_giai byte becomes
                            // true.
                            data.bai.Add(new TcBai
                            {
                                id = reader.GetInt64(0),
                                tk = reader.GetString(1),
                                ten = reader.GetString(2),
                                icon = (byte[])reader[3],
                                loai = reader.GetByte(4),
                                dapAn = reader.GetString(5),
                                daGiai = reader.GetByte(6) != 0,
                                nguoiGiai = reader.GetString(7),
                                manh = reader.GetInt32(8),
                                goc = reader.GetInt64(9),
                                tim = reader.GetInt32(10),
                                timHopLe = reader.GetInt32(11),
                                rubyDaTra = reader.GetInt32(12),
                                bl = reader.GetInt32(13),
                                baoCao = reader.GetInt32(14),
                                an = reader.GetByte(15),
                                luc = reader.GetInt64(16),
                                dayToi = reader.GetInt64(17),
                                tuan = reader.GetInt32(18)
                            });
                        }
                    }
                }

                // The lowest loaded id, because the list is in descending order: with ids 5000
                // down to 2001 loaded, minId is 2001. With no posts it is 0, so the next two
                // queries read every row.
                minId = data.bai.Count > 0 ? data.bai[data.bai.Count - 1].id : 0L;

                // Filters by id range rather than by the loaded ids, so it also returns rows for
                // posts in that range that the an filter left out.
                using (MySqlCommand cmd = new MySqlCommand("SELECT bai_id, tk FROM tc_tim WHERE bai_id >= @m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", minId);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            data.tim.Add(new KeyValuePair<long, string>(reader.GetInt64(0), reader.GetString(1)));
                        }
                    }
                }

                using (MySqlCommand cmd = new MySqlCommand("SELECT bai_id, tk FROM tc_baocao WHERE bai_id >= @m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", minId);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            data.baoCao.Add(new KeyValuePair<long, string>(reader.GetInt64(0), reader.GetString(1)));
                        }
                    }
                }

                // Unlike the id-bounded queries above, follows, wallets, inventory, shop, events
                // and themes are read in full.
                using (MySqlCommand cmd = new MySqlCommand("SELECT tk, theo_tk FROM tc_theodoi;", conn))
                {
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            data.theoDoi.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
                        }
                    }
                }

                using (MySqlCommand cmd = new MySqlCommand("SELECT tk,ten,ruby,tong_kiem,moc_da_nhan,ngay,ruby_tim_ngay,tim_tha_ngay,giai_do_ngay,do_duoc_giai_ngay,pk_ngay,ruby_xu_ngay,ruby_kc_ngay,bai_ngay,cam_dang_toi FROM tc_vi;", conn))
                {
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            data.vi.Add(new TcVi
                            {
                                tk = reader.GetString(0),
                                ten = reader.GetString(1),
                                ruby = reader.GetInt32(2),
                                tongKiem = reader.GetInt64(3),
                                mocDaNhan = reader.GetInt32(4),
                                ngay = reader.GetString(5),
                                rubyTimNgay = reader.GetInt32(6),
                                timThaNgay = reader.GetInt32(7),
                                giaiDoNgay = reader.GetInt32(8),
                                doDuocGiaiNgay = reader.GetInt32(9),
                                pkNgay = reader.GetInt32(10),
                                rubyXuNgay = reader.GetInt32(11),
                                rubyKcNgay = reader.GetInt32(12),
                                baiNgay = reader.GetInt32(13),
                                camDangToi = reader.GetInt64(14)
                            });
                        }
                    }
                }

                // Counts of zero or less are skipped, which matches TcGhiKho deleting the row
                // instead of storing such a count.
                using (MySqlCommand cmd = new MySqlCommand("SELECT tk, do_id, so FROM tc_kho WHERE so > 0;", conn))
                {
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            data.kho.Add((reader.GetString(0), reader.GetInt32(1), reader.GetInt32(2)));
                        }
                    }
                }

                using (MySqlCommand cmd = new MySqlCommand("SELECT do_id, da_ban FROM tc_shop;", conn))
                {
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            data.shop.Add(new KeyValuePair<int, int>(reader.GetInt32(0), reader.GetInt32(1)));
                        }
                    }
                }

                // Keeps the current and the previous week: with tuanHienTai 10 the bound is 9, so
                // weeks 9, 10 and any later ones load.
                using (MySqlCommand cmd = new MySqlCommand("SELECT tuan, tk, ten, diem, thang, thua FROM tc_pk WHERE tuan >= @t;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tuanHienTai - 1);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            data.pk.Add(new TcPkTuan
                            {
                                tuan = reader.GetInt32(0),
                                tk = reader.GetString(1),
                                ten = reader.GetString(2),
                                diem = reader.GetInt32(3),
                                thang = reader.GetInt32(4),
                                thua = reader.GetInt32(5)
                            });
                        }
                    }
                }

                using (MySqlCommand cmd = new MySqlCommand("SELECT tuan FROM tc_su_kien;", conn))
                {
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            data.suKienDaTrao.Add(reader.GetInt32(0));
                        }
                    }
                }

                using (MySqlCommand cmd = new MySqlCommand("SELECT tk, da_co, bia, khung, hieu_ung FROM tc_giao_dien;", conn))
                {
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TcGD giaoDien = new TcGD
                            {
                                tk = reader.GetString(0),
                                bia = reader.GetInt32(2),
                                khung = reader.GetInt32(3),
                                hieuUng = reader.GetInt32(4)
                            };
                            // da_co holds the comma-separated ids written by TcGhiGiaoDien; empty
                            // pieces are dropped and pieces that do not parse as int are skipped,
                            // so "3,,7,x" yields 3 and 7.
                            foreach (string phan in reader.GetString(1).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                int doId;
                                if (int.TryParse(phan, out doId))
                                {
                                    giaoDien.daCo.Add(doId);
                                }
                            }
                            data.giaoDien.Add(giaoDien);
                        }
                    }
                }

                return data;
            }
            catch (Exception ex)
            {
                // Only the message is logged; the using block still disposes the connection on
                // this return.
                Debug.LogError("[Teencode DB] Nạp: " + ex.Message);
                return null;
            }
        }
    }

    // ================= TEENCODE: GHI DỮ LIỆU QUA HÀNG ĐỢI =================

    private void TcChay(string ten, string sql, Action<MySqlCommand> thamSo)
    {
        // Wraps the command in a closure and hands it to XepHangGhi instead of executing here, so
        // the caller gets no result or error back. The closure opens its own connection, lets
        // thamSo bind parameters on the command, then runs it as a non-query.
        XepHangGhi(() =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        thamSo(cmd);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged under the caller's ten label and swallowed, so a failed
                    // write does not throw out of the closure.
                    Debug.LogError("[Teencode DB] " + ten + ": " + ex.Message);
                }
            }
        });
    }

    public void TcGhiBai(TcBai b)
    {
        // Fields are copied into locals so the closure captures their values as of this call, not
        // whatever b holds when the closure runs.
        long id = b.id;
        long goc = b.goc;
        long luc = b.luc;
        long day = b.dayToi;
        string tk = b.tk;
        string ten = b.ten;
        string da = b.dapAn;
        string ng = b.nguoiGiai;
        // Clone gives the closure its own array, so later changes to the contents of b.icon do not
        // alter the bytes written; a null icon throws here, before anything is queued.
        byte[] ic = (byte[])b.icon.Clone();
        byte loai = b.loai;
        byte an = b.an;
        bool gi = b.daGiai;
        int manh = b.manh;
        int tim = b.tim;
        int thl = b.timHopLe;
        int rdt = b.rubyDaTra;
        int bl = b.bl;
        int bc = b.baoCao;
        int tuan = b.tuan;
        // On a duplicate key only the changing columns are updated; tk, ten, icon, loai, manh,
        // goc, luc and tuan keep the values from the first insert.
        TcChay("Ghi bài",
            "INSERT INTO tc_bai (id,tk,ten,icon,loai,dap_an,da_giai,nguoi_giai,manh,goc,tim,tim_hop_le,ruby_da_tra,bl,bao_cao,an,luc,day_toi,tuan) VALUES (@id,@tk,@ten,@ic,@lo,@da,@gi,@ng,@ma,@go,@ti,@th,@rd,@bl,@bc,@an,@lu,@dt,@tu) ON DUPLICATE KEY UPDATE dap_an=@da,da_giai=@gi,nguoi_giai=@ng,tim=@ti,tim_hop_le=@th,ruby_da_tra=@rd,bl=@bl,bao_cao=@bc,an=@an,day_toi=@dt;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@tk", tk);
                cmd.Parameters.AddWithValue("@ten", ten);
                cmd.Parameters.AddWithValue("@ic", ic);
                cmd.Parameters.AddWithValue("@lo", loai);
                // Null dap_an and nguoi_giai values are written as empty strings.
                cmd.Parameters.AddWithValue("@da", da ?? "");
                // The bool is stored as 1 or 0, the encoding the loader reads back with != 0.
                cmd.Parameters.AddWithValue("@gi", gi ? 1 : 0);
                cmd.Parameters.AddWithValue("@ng", ng ?? "");
                cmd.Parameters.AddWithValue("@ma", manh);
                cmd.Parameters.AddWithValue("@go", goc);
                cmd.Parameters.AddWithValue("@ti", tim);
                cmd.Parameters.AddWithValue("@th", thl);
                cmd.Parameters.AddWithValue("@rd", rdt);
                cmd.Parameters.AddWithValue("@bl", bl);
                cmd.Parameters.AddWithValue("@bc", bc);
                cmd.Parameters.AddWithValue("@an", an);
                cmd.Parameters.AddWithValue("@lu", luc);
                cmd.Parameters.AddWithValue("@dt", day);
                cmd.Parameters.AddWithValue("@tu", tuan);
            });
    }

    public void TcGhiTim(long baiId, string tk, long luc)
    {
        // INSERT IGNORE turns a row that hits an existing unique key into a no-op instead of an
        // error.
        TcChay("Ghi tim", "INSERT IGNORE INTO tc_tim (bai_id, tk, luc) VALUES (@b,@t,@l);", cmd =>
        {
            cmd.Parameters.AddWithValue("@b", baiId);
            cmd.Parameters.AddWithValue("@t", tk);
            cmd.Parameters.AddWithValue("@l", luc);
        });
    }

    public void TcGhiTheoDoi(string tk, string theoTk, bool theo)
    {
        // theo true inserts the follow pair and false deletes it; both statements use the same @a
        // and @b parameters.
        TcChay("Ghi theo dõi",
            theo ? "INSERT IGNORE INTO tc_theodoi (tk, theo_tk) VALUES (@a,@b);" : "DELETE FROM tc_theodoi WHERE tk=@a AND theo_tk=@b;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@a", tk);
                cmd.Parameters.AddWithValue("@b", theoTk);
            });
    }

    public void TcGhiBaoCao(long baiId, string tk)
    {
        // Same INSERT IGNORE pattern as TcGhiTim, so a duplicate that hits a unique key is skipped
        // without an error.
        TcChay("Ghi báo cáo", "INSERT IGNORE INTO tc_baocao (bai_id, tk) VALUES (@b,@t);", cmd =>
        {
            cmd.Parameters.AddWithValue("@b", baiId);
            cmd.Parameters.AddWithValue("@t", tk);
        });
    }

    public void TcGhiBinhLuan(long baiId, string tk, string ten, byte[] icon, long luc)
    {
        // Cloned for the same reason as the icon in TcGhiBai; unlike the other writers this is a
        // plain INSERT, so each call adds a new comment row.
        byte[] ic = (byte[])icon.Clone();
        TcChay("Ghi bình luận", "INSERT INTO tc_binhluan (bai_id, tk, ten, icon, luc) VALUES (@b,@t,@n,@i,@l);", cmd =>
        {
            cmd.Parameters.AddWithValue("@b", baiId);
            cmd.Parameters.AddWithValue("@t", tk);
            cmd.Parameters.AddWithValue("@n", ten);
            cmd.Parameters.AddWithValue("@i", ic);
            cmd.Parameters.AddWithValue("@l", luc);
        });
    }

    public List<TcBlDong> TcDocBinhLuan(long baiId, int toiDa)
    {
        // Runs synchronously on its own connection instead of going through TcChay, and returns up
        // to toiDa comments for one post, ordered oldest to newest.
        List<TcBlDong> list = new List<TcBlDong>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Takes the newest toiDa rows by descending id; for ids 1 to 10 with toiDa 3 it
                // reads 10, 9, 8.
                using (MySqlCommand cmd = new MySqlCommand("SELECT ten, icon, luc FROM tc_binhluan WHERE bai_id=@b ORDER BY id DESC LIMIT @n;", conn))
                {
                    cmd.Parameters.AddWithValue("@b", baiId);
                    cmd.Parameters.AddWithValue("@n", toiDa);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new TcBlDong
                            {
                                ten = reader.GetString(0),
                                icon = (byte[])reader[1],
                                luc = reader.GetInt64(2)
                            });
                        }
                    }
                }
                // Reversing turns 10, 9, 8 into 8, 9, 10. A post with no comments yields an empty
                // list, whereas an exception yields null.
                list.Reverse();
                return list;
            }
            catch (Exception ex)
            {
                Debug.LogError("[Teencode DB] Đọc bình luận: " + ex.Message);
                return null;
            }
        }
    }

    public void TcGhiVi(TcVi v)
    {
        // Locals snapshot v before the closure is built, as in TcGhiBai.
        string tk = v.tk;
        string ten = v.ten;
        string ngay = v.ngay;
        int ruby = v.ruby;
        int moc = v.mocDaNhan;
        int rt = v.rubyTimNgay;
        int tt = v.timThaNgay;
        int gd = v.giaiDoNgay;
        int dd = v.doDuocGiaiNgay;
        int pk = v.pkNgay;
        int rx = v.rubyXuNgay;
        int rk = v.rubyKcNgay;
        int bn = v.baiNgay;
        long tong = v.tongKiem;
        long cam = v.camDangToi;
        // Every column except the tk key is overwritten on conflict, so each call writes the whole
        // wallet row with absolute values rather than adding deltas.
        TcChay("Ghi ví",
            "INSERT INTO tc_vi (tk,ten,ruby,tong_kiem,moc_da_nhan,ngay,ruby_tim_ngay,tim_tha_ngay,giai_do_ngay,do_duoc_giai_ngay,pk_ngay,ruby_xu_ngay,ruby_kc_ngay,bai_ngay,cam_dang_toi) VALUES (@tk,@ten,@r,@tg,@m,@n,@rt,@tt,@gd,@dd,@pk,@rx,@rk,@bn,@ca) ON DUPLICATE KEY UPDATE ten=@ten,ruby=@r,tong_kiem=@tg,moc_da_nhan=@m,ngay=@n,ruby_tim_ngay=@rt,tim_tha_ngay=@tt,giai_do_ngay=@gd,do_duoc_giai_ngay=@dd,pk_ngay=@pk,ruby_xu_ngay=@rx,ruby_kc_ngay=@rk,bai_ngay=@bn,cam_dang_toi=@ca;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@tk", tk);
                // Null ten and ngay are stored as empty strings.
                cmd.Parameters.AddWithValue("@ten", ten ?? "");
                cmd.Parameters.AddWithValue("@r", ruby);
                cmd.Parameters.AddWithValue("@tg", tong);
                cmd.Parameters.AddWithValue("@m", moc);
                cmd.Parameters.AddWithValue("@n", ngay ?? "");
                cmd.Parameters.AddWithValue("@rt", rt);
                cmd.Parameters.AddWithValue("@tt", tt);
                cmd.Parameters.AddWithValue("@gd", gd);
                cmd.Parameters.AddWithValue("@dd", dd);
                cmd.Parameters.AddWithValue("@pk", pk);
                cmd.Parameters.AddWithValue("@rx", rx);
                cmd.Parameters.AddWithValue("@rk", rk);
                cmd.Parameters.AddWithValue("@bn", bn);
                cmd.Parameters.AddWithValue("@ca", cam);
            });
    }

    public void TcGhiKho(string tk, int doId, int so)
    {
        // A positive count upserts the absolute value; zero or a negative count deletes the row
        // (so 0 removes it), which keeps the table consistent with the loader's so > 0 filter.
        TcChay("Ghi kho",
            so > 0 ? "INSERT INTO tc_kho (tk, do_id, so) VALUES (@t,@d,@s) ON DUPLICATE KEY UPDATE so=@s;" : "DELETE FROM tc_kho WHERE tk=@t AND do_id=@d;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@t", tk);
                cmd.Parameters.AddWithValue("@d", doId);
                cmd.Parameters.AddWithValue("@s", so);
            });
    }

    public void TcGhiShop(int doId, int daBan)
    {
        // da_ban is set to daBan, not incremented, so the caller passes the running total.
        TcChay("Ghi shop", "INSERT INTO tc_shop (do_id, da_ban) VALUES (@d,@b) ON DUPLICATE KEY UPDATE da_ban=@b;", cmd =>
        {
            cmd.Parameters.AddWithValue("@d", doId);
            cmd.Parameters.AddWithValue("@b", daBan);
        });
    }

    public void TcGhiPk(TcPkTuan p)
    {
        int tuan = p.tuan;
        int diem = p.diem;
        int thang = p.thang;
        int thua = p.thua;
        string tk = p.tk;
        string ten = p.ten;
        // On conflict the name, points, wins and losses are replaced; the week and account are
        // written only by the insert.
        TcChay("Ghi PK", "INSERT INTO tc_pk (tuan,tk,ten,diem,thang,thua) VALUES (@u,@t,@n,@d,@w,@l) ON DUPLICATE KEY UPDATE ten=@n,diem=@d,thang=@w,thua=@l;", cmd =>
        {
            cmd.Parameters.AddWithValue("@u", tuan);
            cmd.Parameters.AddWithValue("@t", tk);
            cmd.Parameters.AddWithValue("@n", ten ?? "");
            cmd.Parameters.AddWithValue("@d", diem);
            cmd.Parameters.AddWithValue("@w", thang);
            cmd.Parameters.AddWithValue("@l", thua);
        });
    }

    public void TcGhiGiaoDien(TcGD g)
    {
        string tk = g.tk;
        // Serialized as comma-separated ids, the format the loader splits: {3, 7} becomes "3,7",
        // and an empty set becomes an empty string, which loads back as no items.
        string daCo = string.Join<int>(",", g.daCo);
        int bia = g.bia;
        int khung = g.khung;
        int hu = g.hieuUng;
        TcChay("Ghi giao diện", "INSERT INTO tc_giao_dien (tk, da_co, bia, khung, hieu_ung) VALUES (@t,@d,@b,@k,@h) ON DUPLICATE KEY UPDATE da_co=@d, bia=@b, khung=@k, hieu_ung=@h;", cmd =>
        {
            cmd.Parameters.AddWithValue("@t", tk);
            cmd.Parameters.AddWithValue("@d", daCo);
            cmd.Parameters.AddWithValue("@b", bia);
            cmd.Parameters.AddWithValue("@k", khung);
            cmd.Parameters.AddWithValue("@h", hu);
        });
    }

    public void TcGhiSuKien(int tuan, long luc)
    {
        // INSERT IGNORE keeps the first luc for a tuan that hits a unique key again; the loader
        // collects these tuan values into suKienDaTrao.
        TcChay("Ghi sự kiện", "INSERT IGNORE INTO tc_su_kien (tuan, luc) VALUES (@t,@l);", cmd =>
        {
            cmd.Parameters.AddWithValue("@t", tuan);
            cmd.Parameters.AddWithValue("@l", luc);
        });
    }

    // ================= CẤU TRÚC DỮ LIỆU NỘI BỘ =================

    private class VanTayGhi
    {
        public int inv;
        public int delivery;
        public int mail;
        public int cooking;
        public int mining;
        public int skill;
        public int pets;
    }

    private class SoGhi
    {
        /// <summary>
        /// daGhi is meant to be read and written under khoa; readonly keeps the lock object from
        /// being swapped, which would let two threads lock different objects.
        /// </summary>
        public long daGhi;
        public readonly object khoa = new object();
    }

    public class BangVangTho
    {
        public string username;
        public string ten;
        public string khoDo;
        public int capDo;
        public int xu;
        public int kimCuong;
        public int diem;
        public int gioiTinh;
    }

    public class NgoaiHinhTho
    {
        public string ten;
        public string khoDo;
        public int gioiTinh;
    }

    public class DatManhTho
    {
        public int id;
        public string chuTk;
        public string chuTen;
        public long ngayMua;
        public long lanCuoi;
        public byte[] duLieu;
    }

    public class SuKienNguoiDb
    {
        public string user;
        public string ten;
        public int diem;
        public int loc;
        public int ngayHai;
    }

    public struct ArenaMatchData
    {
        public int id;
        public int month;
        public int year;
        public int roundNumber;
        public int regId1;
        public int regId2;
        public int winnerRegId;
        public bool isDraw;
        public bool simulated;
    }

    public struct ArenaRegistrationData
    {
        public int id;
        public int month;
        public int year;
        public string ownerName;
        public string petUid;
        public string petBaseId;
        public int petLevel;
        public int petStar;
        public int petHp;
        public int petAtk;
        public int petDef;
        public int petSkillCharge;
        public float petCrit;
        public int totalWinsSnapshot;
        public int totalMatchesSnapshot;
        public bool hasClaimedReward;
    }

    public struct ArenaStandingData
    {
        public int id;
        public int month;
        public int year;
        public int regId;
        public string ownerName;
        public string petBaseId;
        public int points;
        public int wins;
        public int draws;
        public int losses;
        public int finalRank;
    }

    public struct LandRentalRecord
    {
        public bool isActive;
        public string plotGroupId;
        public string tenantUsername;
        public string tenantCharname;
        /// <summary>
        /// Rent end and grace end each carry their own day, month and year fields rather than one
        /// timestamp.
        /// </summary>
        public int rentEndDay;
        public int rentEndMonth;
        public int graceEndDay;
        public int graceEndMonth;
        public int rentEndYear;
        public int graceEndYear;
    }

    /// <summary>
    /// The inventory, delivery, mail, cooking, mining, skill and pets strings match the seven int
    /// fields of VanTayGhi one for one; minigameData has no counterpart there.
    /// </summary>
    public struct LoginResult
    {
        public bool success;
        public string charName;
        public int gender;
        public int level;
        public int coins;
        public int diamonds;
        public string inventoryData;
        public float currentXP;
        public float currentHealth;
        public string deliveryData;
        public string mailData;
        public string cookingData;
        public string miningData;
        public string skillData;
        public string petsData;
        public string minigameData;
        public int isAdmin;
        public int crimePoints;
        public int crimeNgay;
        public bool isBanned;
        public string banMessage;
    }

    public struct SuKienDongTop
    {
        public string user;
        public string ten;
        public int loc;
    }

    public struct SuKienTrangThaiDb
    {
        public bool co;
        public long dot;
        public long ketThuc;
        public long tongLoc;
        public int trangThai;
    }

    public struct WorldStateResult
    {
        public bool success;
        public bool dbError;
        public string farmData;
        public string livestockData;
        public string marketData;
        public string trapData;
        public string timeData;
        public string shopData;
        public string spawnerData;
        public string wheelData;
        public string bossData;
    }
}
