/*
 * Data classes for a post board: server-side records of posts, per-account wallets with daily
 * counters, weekly PK scores and profile themes, a bulk load container, and serializable row
 * classes sent to clients. Message and post kinds are plain int and byte constants rather than
 * enums, so they fit byte fields like loai without casts. The server records are mutable classes
 * with public fields, so one instance held in several collections shows every change to all of
 * them.
 */
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using UnityEngine;

/// <summary>
/// Int codes 0 to 6; being const, their values are compiled into each use site.
/// </summary>
public static class TcLoaiTin
{
    public const int MOI = 0;
    public const int NOI_BAT = 1;
    public const int THEO_DOI = 2;
    public const int HO_SO = 3;
    public const int CAU_DO = 4;
    public const int SU_KIEN = 5;
    public const int BAO_CAO = 6;
}

/// <summary>
/// Byte codes 0 to 3, matching the byte type of TcBai.loai and TcBaiDong.loai.
/// </summary>
public static class TcLoaiBai 
{ 
    public const byte THUONG = 0;
    public const byte CAU_DO = 1;
    public const byte SU_KIEN = 2;
    public const byte DANG_LAI = 3;
}

/// <summary>Một bài trên bảng tin (RAM server, ghi xuống tc_bai).</summary>
public class TcBai
{
    public long id, goc, luc, dayToi;
    public string tk, ten, dapAn, nguoiGiai;
    public byte[] icon;
    public byte loai, an;       // an: 0 hiện · 1 ẩn (báo cáo/admin) · 2 đã xoá
    public bool daGiai;
    public int manh, tim, timHopLe, rubyDaTra, bl, baoCao, tuan;
}

/// <summary>Ví Ruby và các hạn mức trong ngày của một tài khoản (tc_vi).</summary>
public class TcVi
{
    public string tk, ten, ngay;
    public int ruby, mocDaNhan, rubyTimNgay, timThaNgay, giaiDoNgay, doDuocGiaiNgay, pkNgay, rubyXuNgay, rubyKcNgay, baiNgay;
    public long tongKiem, camDangToi;
}

/// <summary>Điểm PK trong một tuần của một tài khoản (tc_pk).</summary>
public class TcPkTuan
{
    public int tuan, diem, thang, thua;
    public string tk, ten;
}

/// <summary>Giao diện hồ sơ đã mua và đang dùng (tc_giao_dien).</summary>
public class TcGD
{
    public string tk;
    /// <summary>
    /// Starts as an empty set rather than null, so a fresh TcGD accepts adds and lookups at once;
    /// the set also drops duplicate ids.
    /// </summary>
    public HashSet<int> daCo = new HashSet<int>();
    public int bia, khung, hieuUng;
}

/// <summary>Toàn bộ dữ liệu Teencode đọc từ DB khi server khởi động.</summary>
public class TcDuLieuNap
{
    public long maxId;
    /// <summary>
    /// Every list starts empty, so a load that finds no rows still yields usable empty collections.
    /// </summary>
    public List<TcBai> bai = new List<TcBai>();
    /// <summary>
    /// These are lists of pairs rather than dictionaries, so repeated keys are kept side by side.
    /// </summary>
    public List<KeyValuePair<long, string>> tim = new List<KeyValuePair<long, string>>();
    public List<KeyValuePair<long, string>> baoCao = new List<KeyValuePair<long, string>>();
    public List<KeyValuePair<string, string>> theoDoi = new List<KeyValuePair<string, string>>();
    public List<TcVi> vi = new List<TcVi>();
    /// <summary>
    /// Unnamed tuples of one string and two ints; callers rely on position, Item1 to Item3.
    /// </summary>
    public List<(string, int, int)> kho = new List<(string, int, int)>();
    /// <summary>
    /// A list of int pairs, which also allows repeated keys.
    /// </summary>
    public List<KeyValuePair<int, int>> shop = new List<KeyValuePair<int, int>>();
    public List<TcPkTuan> pk = new List<TcPkTuan>();
    public List<int> suKienDaTrao = new List<int>();
    public List<TcGD> giaoDien = new List<TcGD>();
}

// ===== Gói gửi xuống client =====
[Serializable]
public class TcViDong
{
    /// <summary>
    /// Client wallet view; unlike TcVi it has no account name or day string, and it adds the admin
    /// flag, week theme and follower counts.
    /// </summary>
    public int ruby;
    public long tongKiem;
    public int rubyTimNgay, rubyXuNgay, rubyKcNgay, giaiDoNgay, pkNgay, baiNgay;
    public bool laAdmin;
    public int tuan;
    public string chuDeTuan;
    public long camDangToi;
    public int nguoiTheoDoi, dangTheoDoi;
}

[Serializable]
public class TcBaiDong
{
    /// <summary>
    /// Per-post row; beyond TcBai's fields it adds daTim, cuaToi, dayLen and dangTheoDoi flags, the
    /// original post's name and icon, and the bia, khung and hieuUng theme ids.
    /// </summary>
    public long id;
    public string ten;
    public byte[] icon;
    public byte loai;
    public int tim, bl;
    public bool daTim, cuaToi;
    public long luc;
    public bool daGiai;
    public string nguoiGiai, dapAn;
    public int manh;
    public long goc;
    public string gocTen;
    public byte[] gocIcon;
    public bool dayLen, dangTheoDoi;
    public int tuan, baoCao;
    /// <summary>
    /// A bool here, while TcBai.an is a byte holding three states.
    /// </summary>
    public bool an;
    public int luotDoanCon, bia, khung, hieuUng;
}

[Serializable]
public class TcBlDong
{
    public string ten;
    public byte[] icon;
    public long luc;
}

[Serializable]
public class TcHoSoDong
{
    public string ten;
    public int baiSo, nguoiTheoDoi, dangTheoDoi;
    public bool toiTheoDoi;
    public int manh;
    public bool laToi;
    /// <summary>
    /// A long, while per-post tim counts are int, so a sum over many posts has more range.
    /// </summary>
    public long tongTim;
    public int bia, khung, hieuUng;
    public string ketDuyen;
}

[Serializable]
public class TcShopDong
{
    public int id, gia, daBan, gioiHan, soCo;
}

[Serializable]
public class TcPkDong
{
    public int trangThai;       // 0 rời · 1 đang chờ · 2 đang đấu · 3 kết thúc
    public string doiThu;
    public int cau, soCau;
    public byte[] icon;
    public int diemToi, diemDoi;
    public float giayCon;
    public string ketQua, dapAnCauTruoc;
}

[Serializable]
public class TcBxhDong
{
    /// <summary>
    /// Mirrors TcPkTuan's ten, diem, thang and thua without the account or week.
    /// </summary>
    public string ten;
    public int diem, thang, thua;
}

[Serializable]
public class TcGiaoDienDong
{
    /// <summary>
    /// An int array, while TcGD keeps a HashSet&lt;int&gt;; the array has an order and is a plain
    /// element list.
    /// </summary>
    public int[] daCo;
    public int bia, khung, hieuUng;
}
