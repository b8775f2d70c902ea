/*
 * Builds a deduction puzzle. Each side splits 15 people (5 of each of three types, with strength
 * 3, 2 and 1) into three matches of 5 people. The player needs a split that wins at least 2
 * matches against every opposing split that still fits 4 clue cards. CACH_CHIA lists every valid
 * split once. Dung tests a clue against a split, Loc filters a list by a clue, and CoCachChac asks
 * whether a guaranteed split exists. Tao caches a puzzle for each seed, and Sinh retries ThuSinh
 * until a usable puzzle is built. CachChac recovers a winning answer from the cards.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Chia người cho ba trận. Thuần dữ liệu, không đụng Unity.
/// </summary>
public static class NhiemVu38De
{
    /// <summary>
    /// A split is an array of 9 ints indexed p[match*3+type]. Each match row and each type column
    /// sums to MOI_TRAN.
    /// </summary>
    public const int SO_TRAN = 3, SO_LOAI = 3, MOI_TRAN = 5, SO_TIN = 4;
    public static readonly int[] SUC = { 3, 2, 1 }; // khoẻ thường gầy
    public static readonly string[] TEN_LOAI = { "khoẻ", "thường", "gầy" };

    // Loại thẻ tin: tin = { loại thẻ, trận, loại người hoặc trận khác, số }.
    public const int T_SO_LOAI = 0, T_TONG = 1, T_SO_SANH = 2, T_DON = 3, T_IT_NHAT = 4;

    /// <summary>Mọi cách chia 15 người (mỗi loại 5) vào 3 trận, mỗi trận 5 người.</summary>
    public static readonly List<int[]> CACH_CHIA = LietKe();

    private static List<int[]> LietKe()
    {
        List<int[]> ds = new List<int[]>();
        for (int k = 0; k <= 5; k++)
            for (int t = 0; t + k <= 5; t++)
                for (int t2 = 0; t2 + k <= 5; t2++)
                    for (int t3 = 0; t2 + t3 <= 5 && t + t3 <= 5; t3++)
                    {
                        // k, t, t2 and t3 are p[0], p[1], p[3] and p[4]. The other five cells come
                        // from the sums of 5. For example, k=5, t=0, t2=0, t3=5 gives {5,0,0,
                        // 0,5,0, 0,0,5}.
                        int g3 = 5 - t - k, x3 = 5 - t2 - t3, b3 = 5 - k - t2, b31 = 5 - t - t3, x31 = 5 - g3 - x3;
                        // Negative derived cells are rejected here, and the sum test keeps the
                        // third match at 5 people.
                        if (b3 >= 0 && b31 >= 0 && x31 >= 0 && b3 + b31 + x31 == 5)
                            ds.Add(new int[] { k, t, g3, t2, t3, x3, b3, b31, x31 });
                    }
        return ds;
    }

    public static readonly string[] NGUOI_TIN =
    {
        "NPCMayorInteraction", "NPCElectionInteraction", "NPCMerchantInteraction",
        "NPC_FarmWorkerShop", "NPCShopInteraction", "NPC_EquipmentShop",
        "NPC_UpgradeEquipment", "NPC_GemUpgrade", "NPCPetUpgradeInteraction",
        "NPCLuckyWheelInteraction", "SurvivalRegisterNPC", "NPCSpringEventInteraction",
        "NPCSummerEventInteraction", "NPC_AutumnEvent",
        "NPC_WinterEvent", "NPC_HamNguc", "NightHunterNPC",
        "NPC_LandLord", "NPC_Digger", "PrisonWardenNPC",
        "NPC_Wanderer", "NPC_BlackMarket", "WorldBossNPC",
    };

    /// <summary>Tổng sức của một trận: khoẻ 3, thường 2, gầy 1; p[trận*3+loại].</summary>
    public static int Suc(int[] p, int tran) { return p[tran * 3] * 3 + p[tran * 3 + 1] * 2 + p[tran * 3 + 2]; }

    /// <summary>Số trận bên mình mạnh hơn bên họ.</summary>
    public static int SoTranThang(int[] minh, int[] ho)
    {
        int dem = 0;
        for (int t = 0; t < SO_TRAN; t++)
            if (Suc(minh, t) > Suc(ho, t)) dem++;
        return dem;
    }

    public static bool HopLe(IList<int> p)
    {
        // Accepts only 9 counts from 0 to 5 whose per-match and per-type totals are each 5. This
        // is the same rule that LietKe enumerates.
        if (p == null || p.Count != SO_TRAN * SO_LOAI) return false;
        for (int i = 0; i < p.Count; i++) if (p[i] < 0 || p[i] > MOI_TRAN) return false;
        for (int t = 0; t < SO_TRAN; t++) if (p[t * 3] + p[t * 3 + 1] + p[t * 3 + 2] != MOI_TRAN) return false;
        for (int k = 0; k < SO_LOAI; k++) if (p[k] + p[3 + k] + p[6 + k] != MOI_TRAN) return false;
        return true;
    }

    public static bool Dung(int[] tin, int[] ho)
    {
        // tin[0] is the clue kind and tin[1] a 0-based match. tin[2] is a type or a second match,
        // and tin[3] a count or a strength. An unknown kind counts as false.
        switch (tin[0])
        {
            case T_SO_LOAI: return ho[tin[1] * SO_LOAI + tin[2]] == tin[3];
            case T_TONG: return Suc(ho, tin[1]) == tin[3];
            case T_SO_SANH: return Suc(ho, tin[1]) > Suc(ho, tin[2]);
            // True only when this match has strictly more strong people than every other match. A
            // tie, such as 2 and 2, makes it false.
            case T_DON:
                for (int t = 0; t < SO_TRAN; t++) if (t != tin[1] && ho[t * 3] >= ho[tin[1] * 3]) return false;
                return true;
            case T_IT_NHAT: return ho[tin[1] * SO_LOAI + tin[2]] >= tin[3];
            default: return false;
        }
    }

    public static string Chu(int[] tin)
    {
        switch (tin[0])
        {
            case T_SO_LOAI:
                // Matches are shown 1-based. A count of 0 uses separate "nobody of this type"
                // wording.
                return tin[3] == 0 ? string.Format("Trận {0} họ chẳng cử ai {1} cả.", tin[1] + 1, TEN_LOAI[tin[2]])
                                   : string.Format("Trận {0} họ cử đúng {1} người {2}.", tin[1] + 1, tin[3], TEN_LOAI[tin[2]]);
            case T_TONG: return string.Format("Đội trận {0} của họ cộng lại sức đúng {1}.", tin[1] + 1, tin[3]);
            case T_SO_SANH: return string.Format("Đội trận {0} của họ mạnh hơn đội trận {1}.", tin[1] + 1, tin[2] + 1);
            case T_DON: return string.Format("Mấy người khoẻ của họ dồn nhiều nhất vào trận {0}.", tin[1] + 1);
            case T_IT_NHAT: return string.Format("Trận {0} họ có ít nhất {1} người {2}.", tin[1] + 1, tin[3], TEN_LOAI[tin[2]]);
            default: return "";
        }
    }

    private static readonly Dictionary<int, De> boNho = new Dictionary<int, De>();

    public sealed class De
    {
        public int seed;
        public int[] ho, nguoi;     // cách chia của họ; người báo tin (chỉ số trong NGUOI_TIN)
        public int[][] tin;         // 4 thẻ tin
        public int soKhop;
        public double tiLeBua;
        public int soLanThu;
    }

    public static De Tao(int seed)
    {
        // Results are stored per seed under a lock. Once more than 64 are stored, the whole table
        // is cleared before the new entry is added. A null from Sinh is stored too.
        lock (boNho)
        {
            De cu;
            if (boNho.TryGetValue(seed, out cu)) return cu;
            De moi = Sinh(seed);
            if (boNho.Count > 64) boNho.Clear();
            boNho[seed] = moi;
            return moi;
        }
    }
    public static bool CoCachChac(List<int[]> khop)
    {
        // Scans CACH_CHIA in order for a split that wins at least 2 of the 3 matches against each
        // split in khop. If khop is empty, the first split qualifies.
        foreach (int[] c in CACH_CHIA)
        {
            bool ok = true;
            foreach (int[] k in khop) if (SoTranThang(c, k) < 2) { ok = false; break; }
            if (ok) return true;
        }
        return false;
    }

    public static List<int[]> Loc(List<int[]> ds, int[] tin)
    {
        List<int[]> r = new List<int[]>();
        foreach (int[] c in ds) if (Dung(tin, c)) r.Add(c);
        return r;
    }

    private static double TiLeBua(int[] ho)
    {
        int thang = 0;
        // Returns the share of all splits that beat ho in 2 or more matches, that is, how often a
        // random split would win.
        foreach (int[] c in CACH_CHIA) if (SoTranThang(c, ho) >= 2) thang++;
        return (double)thang / CACH_CHIA.Count;
    }

    private static De Sinh(int seed)
    {
        // If all 500 ThuSinh tries return null, the result is null.
        NhiemVu34De.Rng r = new NhiemVu34De.Rng(seed ^ 0x38383838);
        for (int thu = 1; thu <= 500; thu++)
        {
            De d = ThuSinh(r);
            if (d == null) continue;
            d.seed = seed;
            d.soLanThu = thu;
            return d;
        }
        return null;
    }

    private static De ThuSinh(NhiemVu34De.Rng r)
    {
        int[] ho = CACH_CHIA[r.N(CACH_CHIA.Count)];
        double tile = TiLeBua(ho);
        if (tile > 0.30) return null; // chia bừa mà dễ thắng quá thì bỏ

        // Every candidate clue is true for ho, so ho always survives filtering. The candidates
        // are: exact counts, "at least count-1" when a count is 2 or more, each match total, each
        // strictly weaker match, and the strong-majority clue when it holds.
        List<int[]> ung = new List<int[]>();
        for (int t = 0; t < SO_TRAN; t++)
        {
            for (int k = 0; k < SO_LOAI; k++)
            {
                ung.Add(new int[] { T_SO_LOAI, t, k, ho[t * 3 + k] });
                if (ho[t * 3 + k] >= 2) ung.Add(new int[] { T_IT_NHAT, t, k, ho[t * 3 + k] - 1 });
            }
            ung.Add(new int[] { T_TONG, t, 0, Suc(ho, t) });
            for (int t2 = 0; t2 < SO_TRAN; t2++) if (t2 != t && Suc(ho, t) > Suc(ho, t2)) ung.Add(new int[] { T_SO_SANH, t, t2, 0 });
            int[] don = { T_DON, t, 0, 0 };
            if (Dung(don, ho)) ung.Add(don);
        }
        // Fisher–Yates shuffle, so the greedy pick below depends on the Rng.
        for (int i = ung.Count - 1; i > 0; i--) { int j = r.N(i + 1); int[] x = ung[i]; ung[i] = ung[j]; ung[j] = x; }

        List<int[]> tin = new List<int[]>(), con = new List<int[]>(CACH_CHIA);
        foreach (int[] c in ung)
        {
            List<int[]> loc = Loc(con, c);
            // A clue that removes no remaining split is skipped. Selection stops once a guaranteed
            // split exists or 4 clues have been kept.
            if (loc.Count == con.Count) continue;
            tin.Add(c);
            con = loc;
            if (CoCachChac(con)) break;
            if (tin.Count >= 4) break;
        }
        // Requires a guaranteed split and at least 3 informative clues. A set where any pair of
        // clues alone already gives a guaranteed split is rejected.
        if (!CoCachChac(con) || tin.Count < 3) return null;
        for (int i = 0; i < tin.Count; i++)
            for (int j = i + 1; j < tin.Count; j++)
                if (CoCachChac(Loc(Loc(CACH_CHIA, tin[i]), tin[j]))) return null; // thẻ thừa

        // Pads with unused candidates up to 4 cards. Extra true clues only shrink the candidate
        // set, so the guaranteed split still holds.
        foreach (int[] c in ung)
        {
            if (tin.Count >= SO_TIN) break;
            if (!tin.Contains(c)) tin.Add(c);
        }
        if (tin.Count != SO_TIN) return null;
        for (int i = tin.Count - 1; i > 0; i--) { int j = r.N(i + 1); int[] x = tin[i]; tin[i] = tin[j]; tin[j] = x; }

        List<int> nguoi = new List<int>();
        // Draws 4 distinct informant indices into NGUOI_TIN by rejection.
        while (nguoi.Count < SO_TIN)
        {
            int id = r.N(NGUOI_TIN.Length);
            if (!nguoi.Contains(id)) nguoi.Add(id);
        }
        De d = new De { ho = ho, tin = tin.ToArray(), nguoi = nguoi.ToArray(), tiLeBua = tile };
        List<int[]> con2 = new List<int[]>(CACH_CHIA);
        foreach (int[] c in d.tin) con2 = Loc(con2, c);
        // Counts the opposing splits that still fit all 4 cards. ho is always one of them.
        d.soKhop = con2.Count;
        return d;
    }

    /// <summary>Cách chia thắng ít nhất 2 trận trước mọi cách chia của họ còn khớp
    /// với các thẻ tin; null nếu không có.</summary>
    public static int[] CachChac(De d)
    {
        // Rebuilds the candidate set from the cards. It then returns the first split in CACH_CHIA
        // order that wins at least 2 matches against every candidate.
        List<int[]> con = new List<int[]>(CACH_CHIA);
        foreach (int[] c in d.tin) con = Loc(con, c);
        foreach (int[] c in CACH_CHIA)
        {
            bool ok = true;
            foreach (int[] k in con) if (SoTranThang(c, k) < 2) { ok = false; break; }
            if (ok) return c;
        }
        return null;
    }
}
