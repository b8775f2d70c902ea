using System;
using System.Collections.Generic;

/// <summary>
/// Sinh đề cho nhiệm vụ thư Hội Đèn Đêm: năm người, mỗi người một khung giờ
/// rảnh và một lá sáp. Bộ gợi ý sinh ra luôn có đúng một cách phát thư khớp
/// với mọi gợi ý.
/// </summary>
public static class NhiemVu7De
{
    public const int SO = 5;
    /// <summary>
    /// Holder codes 0–6 follow the numbering of NhiemVu7DuLieu.ChiSoGiu, which the clue text and
    /// the manh list both rely on.
    /// </summary>
    public const int SO_GIU = SO + 2;       // năm người nhận thư và hai người buôn chuyện
    /// <summary>
    /// 7 lies outside the holder codes 0..SO_GIU-1, so it never matches a recipient or gossip, and
    /// NhiemVu7DuLieu.NguoiGiu returns null for it.
    /// </summary>
    public const int LAO = 7;               // mã người giữ manh: chính lão
    /// <summary>
    /// Sinh gives the first MANH_CUA_LAO clues of every puzzle to LAO.
    /// </summary>
    public const int MANH_CUA_LAO = 2;      // số manh lão tự nhớ

    // ---- Loại gợi ý. a, b là chỉ số người, lá hoặc khung tuỳ loại;
    // g[] là khung mỗi người, s[] là chỉ số lá mỗi người. ----
    public const int KHONG_SAP = 0;   // người a không nhận lá b
    public const int KHONG_GIO = 1;   // người a không rảnh lúc khung b
    public const int TRUOC = 2;       // người a rảnh trước người b
    public const int NGAY_SAU = 3;    // người b rảnh ngay sau người a
    public const int TRUOC_SAP = 4;   // người a rảnh trước người nhận lá b
    public const int SAU_SAP = 5;     // người a rảnh sau người nhận lá b
    public const int SAP_NGAY_SAU = 6;// người nhận lá b rảnh ngay sau người nhận lá a
    public const int SAP_SOM_NHAT = 7;// lá a là của người rảnh sớm nhất
    public const int SAP_MUON_NHAT = 8;// lá a là của người rảnh muộn nhất

    /// <summary>Đúng-sai của một gợi ý với một cách gán cụ thể. g: khung mỗi người; s: hoán vị lá mỗi người đang giữ; nguoiCuaSap: s⁻¹.</summary>
    public static bool Dung(int loai, int a, int b, int[] g, int[] s, int[] nguoiCuaSap)
    {
        switch (loai)
        {
            case KHONG_SAP: return s[a] != b;
            case KHONG_GIO: return g[a] != b;
            case TRUOC: return g[a] < g[b];
            case NGAY_SAU: return g[a] + 1 == g[b];
            case TRUOC_SAP: return g[a] < g[nguoiCuaSap[b]];
            case SAU_SAP: return g[a] > g[nguoiCuaSap[b]];
            case SAP_NGAY_SAU: return g[nguoiCuaSap[a]] + 1 == g[nguoiCuaSap[b]];
            case SAP_SOM_NHAT: return g[nguoiCuaSap[a]] == 0;
            // 4 is the last of the SO frames, which is where LoiDanDung emits this type (SO - 1).
            case SAP_MUON_NHAT: return g[nguoiCuaSap[a]] == 4;
        }
        // An unknown type is false, so a malformed clue rules out every layout.
        return false;
    }

    /// <summary>
    /// s must be a permutation of 0..Length-1. Example: s = {2,0,1,4,3} gives {1,2,0,4,3}, so leaf
    /// 0 belongs to person 1.
    /// </summary>
    public static int[] NghichDao(int[] s)
    {
        int[] n = new int[s.Length];
        for (int i = 0; i < s.Length; i++) n[s[i]] = i;
        return n;
    }

    private static int[][] hoanVi;   // xác định, tính một lần
    private static int[][] nghich;

    /// <summary>
    /// Builds the 120 permutations of 0..SO-1 once. The same table serves frame and leaf
    /// permutations, and nghich[i] is the inverse of hoanVi[i].
    /// </summary>
    private static void ChuanBi()
    {
        if (hoanVi != null) return;
        var ds = new List<int[]>();
        HoanVi(new int[SO], new bool[SO], 0, ds);
        hoanVi = ds.ToArray();
        nghich = new int[hoanVi.Length][];
        for (int i = 0; i < hoanVi.Length; i++) nghich[i] = NghichDao(hoanVi[i]);
    }

    private static void HoanVi(int[] cur, bool[] dung, int k, List<int[]> ds)
    {
        // cur keeps changing after this, so each stored permutation needs its own copy.
        if (k == SO) { ds.Add((int[])cur.Clone()); return; }
        for (int v = 0; v < SO; v++)
        {
            if (dung[v]) continue;
            dung[v] = true; cur[k] = v;
            HoanVi(cur, dung, k + 1, ds);
            dung[v] = false;
        }
    }

    /// <summary>Mọi gợi ý đúng với bố cục này.</summary>
    private static List<int[]> LoiDanDung(int[] g, int[] s)
    {
        // Every clue emitted holds for (g, s), so the real layout survives any subset of them.
        int[] sapCua = NghichDao(s);
        var ds = new List<int[]>();
        for (int a = 0; a < SO; a++)
        {
            for (int b = 0; b < SO; b++)
            {
                if (s[a] != b) ds.Add(new[] { KHONG_SAP, a, b });
                if (g[a] != b) ds.Add(new[] { KHONG_GIO, a, b });
            }
        }
        for (int a = 0; a < SO; a++)
        {
            for (int b = 0; b < SO; b++)
            {
                if (a == b) continue;
                if (g[a] < g[b]) ds.Add(new[] { TRUOC, a, b });
                if (g[a] + 1 == g[b]) ds.Add(new[] { NGAY_SAU, a, b });
            }
            // g is a permutation, so when c != a exactly one of TRUOC_SAP and SAU_SAP holds. c ==
            // a is the person's own leaf and is skipped.
            for (int b = 0; b < SO; b++)
            {
                int c = sapCua[b];
                if (c == a) continue;
                ds.Add(new[] { g[a] < g[c] ? TRUOC_SAP : SAU_SAP, a, b });
            }
        }
        for (int a = 0; a < SO; a++)
        {
            for (int b = 0; b < SO; b++)
                if (a != b && g[sapCua[a]] + 1 == g[sapCua[b]]) ds.Add(new[] { SAP_NGAY_SAU, a, b });
            // b is not used by these two types and is set to 0.
            if (g[sapCua[a]] == 0) ds.Add(new[] { SAP_SOM_NHAT, a, 0 });
            if (g[sapCua[a]] == SO - 1) ds.Add(new[] { SAP_MUON_NHAT, a, 0 });
        }
        return ds;
    }

    /// <summary>Đếm cách phát lá cho thư đúng với mọi gợi ý. Trả ngay khi quá tran.</summary>
    public static int DemLoiGiai(List<int[]> ds, int tran = int.MaxValue)
    {
        // Every call scans 120 × 120 = 14400 layouts against the clues.
        ChuanBi();
        int dem = 0;
        for (int gi = 0; gi < hoanVi.Length; gi++)
        {
            for (int si = 0; si < hoanVi.Length; si++)
            {
                bool ok = true;
                foreach (var l in ds)
                {
                    if (!Dung(l[0], l[1], l[2], hoanVi[gi], hoanVi[si], nghich[si])) { ok = false; break; }
                }
                // With tran = 1 the scan stops at the second match and returns 2, so the result is
                // a lower bound once it exceeds tran.
                if (ok && ++dem > tran) return dem;
            }
        }
        return dem;
    }

    /// <summary>
    /// Bộ gợi ý tối giản đã kiểm chứng là giải được một nghĩa: mỗi gợi ý
    /// được giữ lại chỉ khi nếu cắt nó đi thì có NHIỀU HƠN một cách phát
    /// ăn khớp.
    /// </summary>
    private static List<int[]> BoToiGian(int[] g, int[] s, System.Random rd)
    {
        ChuanBi();
        var chon = LoiDanDung(g, s);
        // Shuffling decides which clues the greedy pass below picks first.
        Tron(chon, rd);
        // Lọc tuần tự: chỉ giữ gợi ý nào loại bớt được cách phát còn ăn khớp.
        var conLai = new List<int>(hoanVi.Length * hoanVi.Length);
        for (int m = 0; m < hoanVi.Length * hoanVi.Length; m++) conLai.Add(m);
        var giu = new List<int[]>();
        foreach (var l in chon)
        {
            var loc = new List<int>(conLai.Count);
            foreach (int m in conLai)
            {
                // A layout m is stored as gi * 120 + si.
                int gi = m / hoanVi.Length, si = m % hoanVi.Length;
                if (Dung(l[0], l[1], l[2], hoanVi[gi], hoanVi[si], nghich[si])) loc.Add(m);
            }
            // The real layout is never filtered out. Together, the KHONG_SAP and KHONG_GIO clues
            // fix g and s, so this pass ends with exactly one layout left.
            if (loc.Count < conLai.Count) { giu.Add(l); conLai = loc; }
            if (conLai.Count <= 1) break; // còn đúng một cách phát → đủ rồi
        }
        Tron(giu, rd);
        // Removing clues can only widen the solution set. A clue restored here stays necessary, so
        // every clue left is needed for a single solution.
        for (int i = giu.Count - 1; i >= 0; i--)
        {
            var cat = giu[i];
            giu.RemoveAt(i);
            if (DemLoiGiai(giu, 1) != 1) giu.Insert(i, cat); // cắt đi thì mất một nghĩa
        }
        return giu;
    }

    public class De
    {
        public int[] gio = new int[SO];   // khung rảnh của từng người
        public int[] sap = new int[SO];   // lá sáp mỗi người nhận
        public List<int> manh = new List<int>(); // (người giữ, loại, a, b) từng gợi ý
    }

    /// <summary>Bóc một bố cục giờ và lá ngẫu nhiên, lấy bộ gợi ý ngắn nhất.</summary>
    public static De Sinh(System.Random rd, int toiThieu, int toiDa)
    {
        // The minimum is at least SO + 4 = 9 clues, and toiDa is never below toiThieu.
        toiThieu = Math.Max(toiThieu, SO + 4);
        toiDa = Math.Max(toiDa, toiThieu);
        var de = new De();
        List<int[]> best = null;
        // This tries up to 12 layouts and keeps the shortest set. If no layout fits toiDa, best
        // can end above it.
        for (int lan = 0; lan < 12; lan++) // sinh nhiều cho có bộ ngắn
        {
            var g = BocHoanVi(rd);
            var s = BocHoanVi(rd);
            var bo = BoToiGian(g, s, rd);
            if (best == null || bo.Count < best.Count) { best = bo; de.gio = g; de.sap = s; }
            if (best.Count <= toiDa) break;
        }
        // Extra clues that are true of the same layout cannot add solutions, so the answer stays
        // unique.
        if (best.Count < toiThieu)
        {
            // Bộ gợi ý ngắn quá, thêm gợi ý thừa (vẫn đúng) cho đủ.
            var them = LoiDanDung(de.gio, de.sap);
            Tron(them, rd);
            foreach (var l in them)
            {
                if (best.Count >= toiThieu) break;
                if (!best.Exists(x => x[0] == l[0] && x[1] == l[1] && x[2] == l[2])) best.Add(l);
            }
        }
        // After this shuffle, the two clues handed to LAO are a random pick from the whole set,
        // padding included.
        Tron(best, rd);
        var khac = new List<int>();
        // SO + SO - 3 = 7 holder codes 0–6. Clues after LAO's cycle through this shuffled order,
        // so holder counts differ by at most one.
        for (int i = 0; i < SO + SO - 3; i++) khac.Add(i);
        Tron(khac, rd);
        for (int i = 0; i < best.Count; i++)
        {
            // manh stores four ints per clue: holder, type, a, b.
            int ma = i < MANH_CUA_LAO ? LAO : khac[(i - MANH_CUA_LAO) % (SO + SO - 3)];
            de.manh.Add(ma);
            de.manh.Add(best[i][0]);
            de.manh.Add(best[i][1]);
            de.manh.Add(best[i][2]);
        }
        return de;
    }

    private static int[] BocHoanVi(System.Random rd)
    {
        var ds = new List<int>();
        for (int i = 0; i < SO; i++) ds.Add(i);
        Tron(ds, rd);
        return ds.ToArray();
    }

    /// <summary>
    /// Fisher–Yates shuffle, in place.
    /// </summary>
    private static void Tron<T>(List<T> ds, System.Random rd)
    {
        for (int i = ds.Count - 1; i > 0; i--)
        {
            int j = rd.Next(i + 1);
            T t = ds[i]; ds[i] = ds[j]; ds[j] = t;
        }
    }
}
