/*
 * Holds one memorial plot's state and turns it into bytes and back. Open pieces are a bitmask
 * split over two ulongs, and the four tile layers are arrays that stay null until a nonzero tile
 * is set. Placed items, growing plants keyed by tile, animals, the permission list and the log sit
 * beside them. GhiNoiDung writes every field in a fixed order and DocNoiDung reads that same order
 * back, so the two must change together. NoiDungNhiPhan and NapNhiPhan wrap them in a
 * MemoryStream, and GhiLop/DocLop run-length encode each layer.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
///  Một mảnh đất kỷ niệm: lưới 10×10 miếng mở dần, 4 lớp gạch 50×50 ô, đồ đã đặt, cây đang lên,
///  vật nuôi mô phỏng nhẹ, danh sách người được cho phép và nhật ký. Nội dung ghi/đọc nhị phân gọn (RLE cho lớp).
/// </summary>
public class DatKyNiemManh
{
    public int id;
    public string chuTk = "";     // tài khoản chủ
    public string chuTen = "";    // tên nhân vật chủ
    public long ngayMua;          // epoch giây UTC
    public long lanCuoi;          // epoch giây UTC
    public int vatIdKe = 1;
    // 4 lớp gạch.
    public readonly ushort[][] lop = new ushort[DatKyNiemConfig.SO_LOP_GACH][];        // null = toàn trống; RLE lúc ghi
    public readonly List<DoDaDat> doVat = new List<DoDaDat>(); // đồ đã đặt
    public readonly Dictionary<short, CayO> cay = new Dictionary<short, CayO>();  // vị trí → cây ĐANG lên
    public readonly List<VatNuoiNhe> vat = new List<VatNuoiNhe>();  // mô phỏng nhẹ
    public readonly List<string> choPhep = new List<string>();  // người được cho phép
    public readonly List<string> nhatKy = new List<string>();   // giữ 12 dòng gần nhất
    public ulong mieng0;                    // miếng 0-63
    public ulong mieng1;                    // miếng 64-99
    public int mangAn;
    public long khoaXayToi;
    public const byte PHIEN_BAN = 1;

    public bool CoChu => !string.IsNullOrEmpty(chuTen);

    public bool CoMieng(int m)
    {
        if (m < 0 || m >= DatKyNiemConfig.SO_MIENG) return false;
        // Pieces below 64 use bit m of mieng0 and the rest use bit m-64 of mieng1, so m=70 tests
        // bit 6 of mieng1.
        return m < 64 ? (mieng0 & (1UL << m)) != 0 : (mieng1 & (1UL << (m - 64))) != 0;
    }
    public void MoMieng(int m)
    {
        if (m < 0 || m >= DatKyNiemConfig.SO_MIENG) return;
        if (m < 64) mieng0 |= 1UL << m; else mieng1 |= 1UL << (m - 64);
    }
    /// <summary>Số miếng đã mở.</summary>
    public int SoMieng()
    {
        int n = 0;
        // Counts by testing each piece one at a time rather than counting bits.
        for (int m = 0; m < DatKyNiemConfig.SO_MIENG; m++) if (CoMieng(m)) n++;
        return n;
    }
    /// <summary>Miếng chưa mở nằm cạnh một miếng đã mở trong lưới.</summary>
    public bool MiengMoDuoc(int m)
    {
        if (m < 0 || m >= DatKyNiemConfig.SO_MIENG || CoMieng(m)) return false;
        int cot = DatKyNiemConfig.SO_MIENG_CANH;
        // o is the column and h the row. The edge checks stop wrap-around: with a side of 10, m=20
        // is column 0, so piece 19 at the end of the row above is never tested.
        int o = m % cot, h = m / cot;
        return (o > 0 && CoMieng(m - 1)) || (o < cot - 1 && CoMieng(m + 1))
            || (h > 0 && CoMieng(m - cot)) || (h < cot - 1 && CoMieng(m + cot));
    }
    /// <summary>
    /// The tile is mapped to its piece through the config, so a tile is open exactly when its piece
    /// is.
    /// </summary>
    public bool ODaMo(int o) => o >= 0 && o < DatKyNiemConfig.SO_O_MANH
        && CoMieng(DatKyNiemConfig.MiengCuaO(o));

    public ushort Gach(int l, int o)
    {
        ushort[] t = lop[l];
        // A null layer or an out-of-range tile reads as 0 (empty).
        return t != null && o >= 0 && o < t.Length ? t[o] : (ushort)0;
    }
    public void DatGach(int l, int o, ushort v)
    {
        if (o < 0 || o >= DatKyNiemConfig.SO_O_MANH) return;
        // Layers are allocated lazily on the first nonzero write. The layer index l is not
        // range-checked, so a bad l throws.
        if (lop[l] == null)
        {
            if (v == 0) return;                       // xoá trên lớp trống thì thôi
            lop[l] = new ushort[DatKyNiemConfig.SO_O_MANH];
        }
        lop[l][o] = v;
    }

    /// <summary>Chỉ số đồ đã đặt chiếm ô o (lọc 0=mọi, 1=chỉ phẳng, 2=chỉ đứng); -1 = trống.
    /// Đồ đứng trả ngay; đồ phẳng lấy đồ đặt trước nhất.</summary>
    public int DoChiemO(int o, DanhMucDoTrangTri dm, int loc = 0)
    {
        // Tiles are laid out in rows O_XAY wide. Each item covers rong×cao tiles from its
        // catalogue entry, or 1×1 when dm is null or the id is unknown; such items count as
        // standing.
        int c = o % DatKyNiemConfig.O_XAY, h = o / DatKyNiemConfig.O_XAY;
        int trenDau = -1;
        for (int i = 0; i < doVat.Count; i++)
        {
            DoDaDat d = doVat[i];
            DoTrangTri dt = dm != null ? dm.Tim(d.doId) : null;
            int rong = dt != null ? dt.rong : 1, cao = dt != null ? dt.cao : 1;
            int c0 = d.o % DatKyNiemConfig.O_XAY, h0 = d.o / DatKyNiemConfig.O_XAY;
            if (c < c0 || c >= c0 + rong || h < h0 || h >= h0 + cao) continue;
            // Standing items return at once, so a standing match wins over any flat one whatever
            // the list order. For flat items only the earliest match is kept.
            if (dt != null && dt.phang) { if (loc != 2 && trenDau < 0) trenDau = i; }
            else if (loc != 1) return i;
        }
        return trenDau;
    }

    /// <summary>Ô o đã có đồ cùng loại (phẳng/đứng) với dt.</summary>
    public bool DoVuong(int o, DoTrangTri dt, DanhMucDoTrangTri dm)
    {
        // A flat dt checks only flat items and anything else, including null, checks only standing
        // ones.
        return DoChiemO(o, dm, dt != null && dt.phang ? 1 : 2) >= 0;
    }

    /// <summary>
    /// Returns true when the plant changed. It advances at most one stage per call, and only when
    /// watered and at least max(1, timePerStage) seconds have passed since moc. Example: moc=100
    /// and timePerStage=30 gives false at 125; at 130 the stage goes up, moc becomes 130 and
    /// watering is cleared, so each stage needs new watering.
    /// </summary>
    public static bool CapNhatCay(CayO c, double bayGio)
    {
        if (c == null || c.trangThai != CayO.DANG_TRONG || !c.tuoi) return false;
        ItemData d = ItemData.FindItem(c.hat);
        if (d == null || d.growthStages == null || d.growthStages.Length == 0) return false;
        int cuoi = d.growthStages.Length - 1;
        // At the last stage, watering is still cleared and the call reports a change.
        if (c.giaiDoan >= cuoi) { c.tuoi = false; return true; }          // chín đợi thì thôi
        if (bayGio - c.moc < Mathf.Max(1f, d.timePerStage)) return false; // chưa đủ timePerStage
        c.giaiDoan++; c.tuoi = false; c.moc = bayGio;
        return true;
    }

    public static bool CayChin(CayO c)
    {
        if (c == null || c.trangThai != CayO.DANG_TRONG) return false;
        ItemData d = ItemData.FindItem(c.hat);
        // Ripe means the stage index has reached the last entry of growthStages.
        return d != null && d.growthStages != null && c.giaiDoan >= d.growthStages.Length - 1;
    }

    /// <summary>Chủ, người được cho phép hoặc người cùng tài khoản chủ được thu.</summary>
    public bool DuocThu(string tenNhanVat)
    {
        if (string.IsNullOrEmpty(tenNhanVat)) return false;
        // Name matches ignore case, first against the owner and then against the allow list.
        if (string.Equals(tenNhanVat, chuTen, System.StringComparison.OrdinalIgnoreCase)) return true;
        foreach (string t in choPhep) if (string.Equals(t, tenNhanVat, System.StringComparison.OrdinalIgnoreCase)) return true;
        // Otherwise the answer comes from KetDuyenServer.LaNguoiAy with the owner's account.
        return KetDuyenServer.LaNguoiAy(chuTk, tenNhanVat);
    }

    public void GhiNhatKy(string dong)
    {
        // Newest entries go first, and the oldest are trimmed once the count passes
        // NHAT_KY_TOI_DA.
        nhatKy.Insert(0, dong);
        while (nhatKy.Count > DatKyNiemConfig.NHAT_KY_TOI_DA) nhatKy.RemoveAt(nhatKy.Count - 1);
    }

    /// <summary>Ghi NỘI DUNG mảnh (không kể id/chủ) — RLE nền để gọn.</summary>
    public void GhiNoiDung(BinaryWriter w, bool kemRieng)
    {
        // This order must match DocNoiDung field for field.
        w.Write(PHIEN_BAN);
        w.Write(mieng0);
        w.Write(mieng1);
        w.Write(mangAn);
        w.Write(vatIdKe);
        w.Write(khoaXayToi);
        for (int l = 0; l < DatKyNiemConfig.SO_LOP_GACH; l++) GhiLop(w, lop[l]);
        w.Write((ushort)doVat.Count);
        foreach (DoDaDat d in doVat) { w.Write(d.doId); w.Write(d.o); }
        w.Write((ushort)cay.Count);
        // Dictionary order is not fixed, but the reader keys each plant by its stored position, so
        // order does not matter.
        foreach (KeyValuePair<short, CayO> p in cay)
        {
            CayO c = p.Value;
            w.Write(p.Key); w.Write(c.trangThai); w.Write(c.hat ?? ""); w.Write(c.giaiDoan);
            w.Write(c.tuoi); w.Write(c.moc); w.Write(c.nguoiGieo ?? "");
        }
        // The count and the loop share the 255 cap, so the prefix always matches the entries
        // written.
        w.Write((byte)Mathf.Min(255, vat.Count));
        for (int i = 0; i < vat.Count && i < 255; i++)
        {
            VatNuoiNhe v = vat[i];
            w.Write(v.id); w.Write(v.vatPham ?? ""); w.Write(v.ngaySong);
            // The five flags use bits 1, 2, 4, 8 and 16, and DocNoiDung unpacks them with the same
            // masks.
            byte bit = (byte)((v.lon ? 1 : 0) | (v.vuotVe ? 2 : 0) | (v.an ? 4 : 0) | (v.coSanPham ? 8 : 0) | (v.cui ? 16 : 0));
            w.Write(bit); w.Write(v.luotCon);
        }
        if (kemRieng)
        {
            w.Write((byte)Mathf.Min(255, choPhep.Count));
            for (int i = 0; i < choPhep.Count && i < 255; i++) w.Write(choPhep[i] ?? "");
            w.Write((byte)Mathf.Min(255, nhatKy.Count));
            for (int i = 0; i < nhatKy.Count && i < 255; i++) w.Write(nhatKy[i] ?? "");
        }
        else { w.Write((byte)0); w.Write((byte)0); }
    }

    public void DocNoiDung(BinaryReader r)
    {
        byte ban = r.ReadByte();
        // The version is checked before any field is assigned, so a mismatch leaves the object
        // unchanged.
        if (ban != PHIEN_BAN) throw new InvalidDataException("Phiên bản dữ liệu mảnh lạ: " + ban);
        mieng0 = r.ReadUInt64();
        mieng1 = r.ReadUInt64();
        mangAn = r.ReadInt32();
        vatIdKe = r.ReadInt32();
        khoaXayToi = r.ReadInt64();
        // A layer stored with zero runs reads back as null.
        for (int l = 0; l < DatKyNiemConfig.SO_LOP_GACH; l++) lop[l] = DocLop(r);
        doVat.Clear();
        int n = r.ReadUInt16();
        for (int i = 0; i < n; i++) doVat.Add(new DoDaDat { doId = r.ReadInt16(), o = r.ReadInt16() });
        cay.Clear();
        n = r.ReadUInt16();
        for (int i = 0; i < n; i++)
        {
            short o = r.ReadInt16();
            CayO c = new CayO { trangThai = r.ReadByte(), hat = r.ReadString(), giaiDoan = r.ReadByte(),
                tuoi = r.ReadBoolean(), moc = r.ReadDouble(), nguoiGieo = r.ReadString() };
            // A repeated position overwrites the earlier plant.
            cay[o] = c;
        }
        vat.Clear();
        int m = r.ReadByte();
        for (int i = 0; i < m; i++)
        {
            VatNuoiNhe v = new VatNuoiNhe { id = r.ReadInt32(), vatPham = r.ReadString(), ngaySong = r.ReadInt16() };
            byte bit = r.ReadByte();
            v.lon = (bit & 1) != 0; v.vuotVe = (bit & 2) != 0; v.an = (bit & 4) != 0;
            v.coSanPham = (bit & 8) != 0; v.cui = (bit & 16) != 0;
            v.luotCon = r.ReadByte();
            vat.Add(v);
        }
        choPhep.Clear();
        m = r.ReadByte();
        for (int i = 0; i < m; i++) choPhep.Add(r.ReadString());
        nhatKy.Clear();
        m = r.ReadByte();
        for (int i = 0; i < m; i++) nhatKy.Add(r.ReadString());
    }

    /// <summary>Nội dung mảnh dạng nhị phân.</summary>
    public byte[] NoiDungNhiPhan(bool kemRieng)
    {
        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter w = new BinaryWriter(ms))
        {
            // Flush pushes the buffered bytes into the stream before ToArray copies them.
            GhiNoiDung(w, kemRieng); w.Flush(); return ms.ToArray();
        }
    }
    public void NapNhiPhan(byte[] b)
    {
        // Null or empty input leaves the current state as it is.
        if (b == null || b.Length == 0) return;
        using (MemoryStream ms = new MemoryStream(b))
        using (BinaryReader r = new BinaryReader(ms))
            DocNoiDung(r);
    }

    static void GhiLop(BinaryWriter w, ushort[] a)
    {
        if (a == null) { w.Write((ushort)0); return; }
        List<KeyValuePair<ushort, ushort>> v = new List<KeyValuePair<ushort, ushort>>();
        // Builds (value, length) runs, each capped at 65535 so it fits a ushort. For example,
        // [0,0,5,5,5] becomes (0,2),(5,3).
        for (int i = 0; i < a.Length;)
        {
            ushort g = a[i];
            int j = i + 1;
            while (j < a.Length && a[j] == g && j - i < 65535) j++;
            v.Add(new KeyValuePair<ushort, ushort>(g, (ushort)(j - i)));
            i = j;
        }
        // An all-zero layer is written like a null one, so it reads back as null.
        if (v.Count == 1 && v[0].Key == 0) { w.Write((ushort)0); return; }   // toàn trống = không lưu
        w.Write((ushort)v.Count);
        foreach (KeyValuePair<ushort, ushort> p in v) { w.Write(p.Key); w.Write(p.Value); }
    }

    static ushort[] DocLop(BinaryReader r)
    {
        int solan = r.ReadUInt16();
        if (solan == 0) return null;   // toàn trống: null
        // The array is always SO_O_MANH long: runs past its end are dropped and any shortfall
        // stays 0.
        ushort[] t = new ushort[DatKyNiemConfig.SO_O_MANH];
        int vt = 0;
        for (int lap = 0; lap < solan; lap++)
        {
            ushort g = r.ReadUInt16();
            int n = r.ReadUInt16();
            for (int k = 0; k < n && vt < t.Length; k++) t[vt++] = g;
        }
        return t;
    }
}
