/*
 * Runs one dungeon floor as a tick-based simulation in which the player walks the arena, a pet
 * team fights monster waves that spawn from the arena edges, and crystals dropped by kills pay for
 * upgrades. All randomness comes from a private seeded xorshift generator, and everything else is
 * integer arithmetic, so ChayLai can rebuild a run from the floor, seed, team and a log packed by
 * NhatKy (one direction per tick plus timed events). Each Buoc call advances one tick in a fixed
 * order: move the player, spawn due monsters, move and attack with monsters, act with pets, drop
 * crystals from the dead, collect or expire crystals, then check the card timer, the waves and the
 * end state. Purchases, skills and card picks enter through MuaNangCap, DungChieu and ChonThe, or
 * through ApSuKien during a replay, and they act between ticks.
 */
using System;
using System.Collections.Generic;

public class HamNgucMoPhong
{
    public readonly int tang;
    public readonly List<Pet> pets = new List<Pet>();
    public readonly List<Quai> quai = new List<Quai>();
    public readonly List<TinhThe> tinhThe = new List<TinhThe>();
    /// <summary>
    /// Upgrade levels by type: 0 scales pet attack, 1 speeds the pet attack timer, 2 scales max HP,
    /// and 3 scales skill damage.
    /// </summary>
    public readonly int[] capNangCap = new int[4];
    /// <summary>
    /// Count held of each of the 12 card codes; each code's effect is read where its index is used
    /// (0 lifesteal, 1 splash, 2 crit, 3 regen, 4 crystal bonus, 5 pickup radius, 6 thorns, 7
    /// low-HP damage, 8 slow, 9 player speed, 10 wave shield, 11 lower skill charge).
    /// </summary>
    public readonly int[] soThe = new int[12];
    /// <summary>
    /// The three card codes on offer; -1 in slot 0 means no offer is pending.
    /// </summary>
    public readonly int[] theMoi = new int[] { -1, -1, -1 };
    /// <summary>
    /// Visual events of the latest tick only, because Buoc clears the list first; read it after
    /// each step.
    /// </summary>
    public readonly List<SuKienHinh> hinh = new List<SuKienHinh>();

    /// <summary>
    /// The P fields hold the position from the start of the current tick.
    /// </summary>
    public int nguoiX, nguoiY, nguoiPX, nguoiPY;
    public int tickChoang, tickBatTu, huongNguoi;
    /// <summary>
    /// Crystal amounts are kept in hundredths; tongNhat100 counts only positive drops, so coins
    /// regained after a hit do not raise it.
    /// </summary>
    public int tinhThe100, tongNhat100;
    public int hoiChieuHoiMau, hoiChieuHuGoi;
    /// <summary>
    /// tick counts the whole run, while tickDot restarts at 0 with each wave and is the clock for
    /// choSinh.
    /// </summary>
    public int tick, dot, tickDot;
    public bool xong, thang;
    public int dotToi;
    public int soLanBiCham;
    public int tickMoiThe;

    /// <summary>
    /// Xorshift state; the constructor swaps a zero seed for a fixed nonzero value because a zero
    /// state would stay zero forever.
    /// </summary>
    private uint rng;
    /// <summary>
    /// Countdown between a cleared wave and the next one; -1 means no countdown is running.
    /// </summary>
    private int tickChoDotSau = -1;
    /// <summary>
    /// Pending spawns whose tick is measured against tickDot, not tick.
    /// </summary>
    private readonly List<ChoSinh> choSinh = new List<ChoSinh>();
    /// <summary>
    /// Shared id counter for both monsters and crystals.
    /// </summary>
    private int idKe = 1;

    public class Pet
    {
        /// <summary>
        /// nhip is the attack timer, lowered by 100 plus the speed upgrade per tick; no is the
        /// normal-hit charge spent by the skill; khien is a shield that takes damage before mau.
        /// </summary>
        public int x, y, px, py, mau, mauMax, mauGoc, cong, thu, nhip, no, tickThu, khien;
        /// <summary>
        /// Action weights; tongTiLe also includes the team entry's idle weight, which has no field
        /// of its own.
        /// </summary>
        public int tiLeDanh, tiLeThu, tiLeChieu, tiLeHoi, tongTiLe;
        public int heSoChieu100, noCan;
        public bool song;
        public int hanhDongCuoi;
        public int tickHanhDong = -999;
        public int huongX = 1;
        public int stt;
    }

    public class Quai
    {
        /// <summary>
        /// cd counts down the ticks to the next attack and is reset to nhip; tinhThe is the crystal
        /// value dropped on death.
        /// </summary>
        public int id, loai, x, y, px, py, mau, mauMax, cong, thu, toc, tam, nhip, cd, tinhThe;
        /// <summary>
        /// tickCham is slow time (70% speed) and tickDu is lure time, during which the monster
        /// chases the player.
        /// </summary>
        public int tickCham, tickDu;
        public bool song = true;
        public int tickDanh = -999;
        public int huongX = 1;
    }

    public class TinhThe
    {
        /// <summary>
        /// A negative giaTri100 marks coins the player dropped when hit; they are returned at face
        /// value.
        /// </summary>
        public int id, x, y, giaTri100, tuoi;
        public bool con = true;
    }

    public class NhatKy
    {
        private readonly List<byte> huong = new List<byte>();
        private readonly List<int> suKien = new List<int>();

        public void GhiHuong(int h) { huong.Add((byte)h); }

        /// <summary>
        /// Events are stored as flat triples of tick, type and parameter.
        /// </summary>
        public void GhiSuKien(int tick, int loai, int thamSo)
        {
            suKien.Add(tick);
            suKien.Add(loai);
            suKien.Add(thamSo);
        }

        /// <summary>
        /// Packs into version byte 1, a u16 run count, then per run a direction byte and a u16
        /// length, then a u16 event count and per event a u16 tick, a type byte and a parameter
        /// byte; for example directions 3,3,3,0 become runs (3,3) and (0,1).
        /// </summary>
        public byte[] DongGoi()
        {
            var o = new List<byte>();
            o.Add(1);
            var doan = new List<int>();
            for (var i = 0; i < huong.Count;)
            {
                int j = i;
                while (j < huong.Count && huong[j] == huong[i] && j - i < 65535) j++;
                doan.Add(huong[i]);
                doan.Add(j - i);
                i = j;
            }
            U16(o, doan.Count / 2);
            for (var i = 0; i < doan.Count; i += 2)
            {
                o.Add((byte)doan[i]);
                U16(o, doan[i + 1]);
            }
            U16(o, suKien.Count / 3);
            for (var i = 0; i < suKien.Count; i += 3)
            {
                U16(o, suKien[i]);
                o.Add((byte)suKien[i + 1]);
                o.Add((byte)suKien[i + 2]);
            }
            return o.ToArray();
        }

        /// <summary>
        /// Little-endian, with the low byte first, matching how ChayLai reads it back.
        /// </summary>
        private static void U16(List<byte> o, int v) { o.Add((byte)(v & 0xFF)); o.Add((byte)((v >> 8) & 0xFF)); }
    }

    private struct ChoSinh { public int tick, loai, x, y; }

    public struct SuKienHinh
    {
        public int loai; // 1 pet→quái, 2 quái→pet, 3 nổ, 4 chiêu võ, 5 nhặt TT, 6 người bị chạm, 7 hồi máu, 9 pet thủ
        /// <summary>
        /// so is the number shown, x2/y2 is the source position, phu is an extra flag or type, and
        /// pet is the pet's stt.
        /// </summary>
        public int x, y, so, x2, y2, phu, pet;
    }

    /// <summary>
    /// Event types that ApSuKien dispatches.
    /// </summary>
    public const int SK_MUA = 1;
    public const int SK_CHIEU = 2;
    public const int SK_THE = 3;

    /// <summary>
    /// Takes at most SoPetToiDa pets and clamps every stat; pets stand in a row at y 5500 with x =
    /// 9000 + (i-1)*1200, giving 7800, 9000 and 10200 for three pets.
    /// </summary>
    public HamNgucMoPhong(int tang, uint hatGiong, HamNgucPetVao[] doi)
    {
        this.tang = Math.Max(1, Math.Min(50, tang));
        rng = hatGiong == 0u ? 2463534242u : hatGiong;
        int n = doi != null ? Math.Min(doi.Length, HamNgucConfig.SoPetToiDa(this.tang)) : 0;
        for (int i = 0; i < n; i++)
        {
            var v = doi[i];
            var p = new Pet { stt = i + 1, x = 9000 + (i - 1) * 1200, y = 5500, mauGoc = Math.Max(1, v.mau), cong = Math.Max(1, v.cong), thu = Math.Max(0, v.thu),
                tiLeDanh = Math.Max(0, v.tiLeDanh), tiLeThu = Math.Max(0, v.tiLeThu), tiLeChieu = Math.Max(0, v.tiLeChieu), tiLeHoi = Math.Max(0, v.tiLeHoi),
                heSoChieu100 = Math.Max(100, Math.Min(1000, v.heSoChieu100)), noCan = Math.Max(1, Math.Min(10, v.noCan)), song = true, nhip = 1000 };
            // When the roll lands in the tiLeBo share, the pet does nothing that tick; if all
            // weights are zero, the pet only attacks.
            p.tongTiLe = p.tiLeDanh + p.tiLeThu + p.tiLeChieu + p.tiLeHoi + Math.Max(0, v.tiLeBo);
            if (p.tongTiLe <= 0) { p.tiLeDanh = 100; p.tongTiLe = 100; }
            p.mauMax = p.mau = p.mauGoc;
            p.px = p.x; p.py = p.y;
            pets.Add(p);
        }
        nguoiX = nguoiPX = 9000; nguoiY = nguoiPY = 3900;
        // An empty team ends the run as a loss at once, and no wave is started.
        if (pets.Count == 0) { xong = true; thang = false; return; }
        BatDauDot(1);
    }

    /// <summary>
    /// Xorshift32 with shifts 13, 17 and 5; the call order is part of the replay, so adding or
    /// reordering Rnd calls changes every later result.
    /// </summary>
    private uint Rnd() { rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5; return rng; }
    /// <summary>
    /// Returns 0 without drawing when n &lt;= 1, so no state is used up in that case.
    /// </summary>
    private int Rnd(int n) => n <= 1 ? 0 : (int)(Rnd() % (uint)n);

    /// <summary>
    /// Floor integer square root; the loops correct any double rounding, so 10 gives 3 exactly on
    /// every platform.
    /// </summary>
    private static int CanBac(long v)
    {
        if (v <= 0) return 0;
        long x = (long)Math.Sqrt(v);
        while (x * x > v) x--;
        while ((x + 1) * (x + 1) <= v) x++;
        return (int)x;
    }

    /// <summary>
    /// Squared distance in long, so callers compare against squared radii and avoid both overflow
    /// and square roots.
    /// </summary>
    private static long KC2(int ax, int ay, int bx, int by)
    {
        long dx = ax - bx, dy = ay - by;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Boss floors add one type-4 monster at wave tick 0 in wave 5 and halve the regular count,
    /// with a minimum of 3.
    /// </summary>
    private void BatDauDot(int d)
    {
        dot = d;
        dotToi = Math.Max(dotToi, d);
        tickDot = 0;
        tickChoDotSau = -1;
        int so = HamNgucConfig.SoQuai(tang, d);
        if (HamNgucConfig.LaTangTrum(tang) && d == 5)
        {
            ThemCho(0, 4);
            so = Math.Max(3, so / 2);
        }
        for (int i = 0; i < so; i++)
        {
            // A single roll picks the type: with all types unlocked, 0-9 gives 3, 10-24 gives 2,
            // 25-44 gives 1 and the rest gives 0; if type 3 is locked, rolls 0-9 fall through to
            // type 2.
            int tyLe = Rnd(100);
            int loai = 0;
            if (tang >= HamNgucConfig.QUAI[3].tuTang && tyLe < 10) loai = 3;
            else if (tang >= HamNgucConfig.QUAI[2].tuTang && tyLe < 25) loai = 2;
            else if (tang >= HamNgucConfig.QUAI[1].tuTang && tyLe < 45) loai = 1;
            ThemCho(Rnd(HamNgucConfig.TICK_SINH_QUAI), loai);
        }
        // The shield is set, not added, at each wave start to THE_KHIEN percent of max HP per
        // card.
        if (soThe[10] > 0)
            foreach (var p in pets)
                if (p.song) p.khien = (int)(p.mauMax * (long)HamNgucConfig.THE_KHIEN * soThe[10] / 100L);
    }

    private void ThemCho(int tickSinh, int loai)
    {
        // Picks one of the four arena edges and a random point along it.
        int mep = Rnd(4), x, y;
        if (mep == 0) { x = Rnd(HamNgucConfig.SAN_RONG); y = 0; }
        else if (mep == 1) { x = Rnd(HamNgucConfig.SAN_RONG); y = HamNgucConfig.SAN_CAO; }
        else if (mep == 2) { x = 0; y = Rnd(HamNgucConfig.SAN_CAO); }
        else { x = HamNgucConfig.SAN_RONG; y = Rnd(HamNgucConfig.SAN_CAO); }
        choSinh.Add(new ChoSinh { tick = tickSinh, loai = loai, x = x, y = y });
    }

    /// <summary>
    /// Stats are the floor and wave baseline scaled by the type's percentages, with a minimum of 1;
    /// a random cd of 0-9 staggers the first hits.
    /// </summary>
    private void SinhQuai(ChoSinh c)
    {
        HamNgucConfig.ChiSoQuaiCan(tang, dot, out int mauCan, out int congCan, out int thuCan);
        var g = HamNgucConfig.QUAI[c.loai];
        var q = new Quai
        {
            id = idKe++, loai = c.loai, x = c.x, y = c.y, px = c.x, py = c.y,
            mauMax = (int)Math.Max(1L, mauCan * (long)g.mau100 / 100L),
            cong = (int)Math.Max(1L, congCan * (long)g.cong100 / 100L),
            thu = thuCan, toc = g.toc, tam = g.tam, nhip = g.nhip, tinhThe = g.tinhThe,
            cd = Rnd(10)
        };
        q.mau = q.mauMax;
        quai.Add(q);
    }

    /// <summary>
    /// The price depends on the current level; only type 2 changes pets right away, rebuilding
    /// mauMax from mauGoc and healing a share of it, while the other types are read when used; dead
    /// pets are left untouched.
    /// </summary>
    public bool MuaNangCap(int loai)
    {
        if (xong || loai < 0 || loai > 3) return false;
        int gia = HamNgucConfig.GiaNangCap(loai, capNangCap[loai]);
        if (tinhThe100 < gia) return false;
        tinhThe100 -= gia;
        capNangCap[loai]++;
        if (loai == 2)
            foreach (var p in pets)
                if (p.song)
                {
                    p.mauMax = (int)((long)p.mauGoc * (100 + HamNgucConfig.NC_MOI_CAP[2] * capNangCap[2]) / 100L);
                    p.mau = (int)Math.Min((long)p.mauMax, p.mau + p.mauMax * (long)HamNgucConfig.PHAN_TRAM_HOI_KHI_MUA_MAU / 100L);
                }
        return true;
    }

    /// <summary>
    /// Not allowed while stunned. Skill 0 heals the living pet with the lowest HP ratio, comparing
    /// cross-products: 30/100 against 50/200 gives 3000 against 5000, so the second pet wins; ties
    /// keep the earlier pet.
    /// </summary>
    public bool DungChieu(int chieu)
    {
        if (xong || tickChoang > 0) return false;
        if (chieu == 0)
        {
            if (hoiChieuHoiMau > 0) return false;
            Pet yeu = null;
            foreach (var p in pets)
                if (p.song && (yeu == null || (long)p.mau * yeu.mauMax < (long)yeu.mau * p.mauMax)) yeu = p;
            if (yeu == null) return false;
            int hoi = (int)(yeu.mauMax * (long)HamNgucConfig.PHAN_TRAM_HOI_MAU / 100L);
            yeu.mau = Math.Min(yeu.mauMax, yeu.mau + hoi);
            hoiChieuHoiMau = HamNgucConfig.HOI_CHIEU_HOI_MAU;
            hinh.Add(new SuKienHinh { loai = 7, x = yeu.x, y = yeu.y, so = hoi, pet = yeu.stt });
            return true;
        }
        if (chieu == 1)
        {
            if (hoiChieuHuGoi > 0) return false;
            // Skill 1 lures monsters near the player; its cooldown starts even if no monster is in
            // range.
            long tam2 = (long)HamNgucConfig.TAM_HU_GOI * HamNgucConfig.TAM_HU_GOI;
            foreach (var q in quai)
                if (q.song && KC2(q.x, q.y, nguoiX, nguoiY) <= tam2) q.tickDu = HamNgucConfig.TICK_HU_GOI;
            hoiChieuHuGoi = HamNgucConfig.HOI_CHIEU_HU_GOI;
            return true;
        }
        return false;
    }

    public bool ChonThe(int i)
    {
        // Only allowed while an offer timer is running.
        if (xong || tickMoiThe <= 0 || i < 0 || i > 2 || theMoi[i] < 0) return false;
        NhanThe(theMoi[i]);
        return true;
    }

    /// <summary>
    /// Granting a card closes the offer and shortens any longer between-wave countdown to
    /// TICK_SAU_KHI_CHON.
    /// </summary>
    private void NhanThe(int ma)
    {
        soThe[ma]++;
        theMoi[0] = theMoi[1] = theMoi[2] = -1;
        tickMoiThe = 0;
        if (tickChoDotSau > HamNgucConfig.TICK_SAU_KHI_CHON) tickChoDotSau = HamNgucConfig.TICK_SAU_KHI_CHON;
    }

    /// <summary>
    /// Draws three distinct codes by shifting later draws past earlier ones: a=4, b=4 becomes 5,
    /// and c=4 steps past lo to 5 and then past hi to 6.
    /// </summary>
    private void MoiThe()
    {
        int a = Rnd(12), b = Rnd(11), c = Rnd(10);
        if (b >= a) b++;
        int lo = Math.Min(a, b), hi = Math.Max(a, b);
        if (c >= lo) c++;
        if (c >= hi) c++;
        theMoi[0] = a; theMoi[1] = b; theMoi[2] = c;
        tickMoiThe = HamNgucConfig.TICK_NGHI_CHON_THE;
    }

    /// <summary>
    /// Directions 1-8 run clockwise from +y (1 +y, 3 +x, 5 -y, 7 -x, even values diagonal); any
    /// other value stands still.
    /// </summary>
    public void Buoc(int huong)
    {
        if (xong) return;
        hinh.Clear();
        nguoiPX = nguoiX; nguoiPY = nguoiY;
        if (tickChoang > 0) tickChoang--;
        if (tickBatTu > 0) tickBatTu--;
        if (hoiChieuHoiMau > 0) hoiChieuHoiMau--;
        if (hoiChieuHuGoi > 0) hoiChieuHuGoi--;

        if (tickChoang <= 0 && huong >= 1 && huong <= 8)
        {
            int tocNguoi = HamNgucConfig.TOC_NGUOI * (100 + HamNgucConfig.THE_CHAY_NHANH * soThe[9]) / 100;
            // Diagonal components are about 0.7071 of the speed, so a speed of 100 moves 70 on
            // each axis.
            int cheo = tocNguoi * 7071 / 10000;
            int dX = 0, dY = 0;
            switch (huong)
            {
                case 1: dY = tocNguoi; break;
                case 2: dX = cheo; dY = cheo; break;
                case 3: dX = tocNguoi; break;
                case 4: dX = cheo; dY = -cheo; break;
                case 5: dY = -tocNguoi; break;
                case 6: dX = -cheo; dY = -cheo; break;
                case 7: dX = -tocNguoi; break;
                case 8: dX = -cheo; dY = cheo; break;
            }
            nguoiX = Math.Max(0, Math.Min(HamNgucConfig.SAN_RONG, nguoiX + dX));
            nguoiY = Math.Max(0, Math.Min(HamNgucConfig.SAN_CAO, nguoiY + dY));
            huongNguoi = huong;
        }

        // i-- keeps the loop from skipping the entry that shifts into the removed slot.
        for (int i = 0; i < choSinh.Count; i++)
            if (choSinh[i].tick <= tickDot) { SinhQuai(choSinh[i]); choSinh.RemoveAt(i); i--; }

        // Monsters act before pets, so a pet killed this tick does not attack; dead monsters are
        // cleared after pets, so their crystals appear the same tick.
        BuocQuai();
        BuocPet();
        DonQuaiChet();
        BuocTinhThe();

        if (tickMoiThe > 0)
        {
            tickMoiThe--;
            // When the offer expires, the first card is taken automatically.
            if (tickMoiThe == 0 && theMoi[0] >= 0) NhanThe(theMoi[0]);
        }

        tick++;
        tickDot++;

        // A wiped team loses before any wave logic runs.
        bool coPet = false;
        foreach (var p in pets) if (p.song) { coPet = true; break; }
        if (!coPet) { xong = true; thang = false; return; }

        // On a cleared wave: the last wave wins; otherwise the first tick opens a card offer and a
        // countdown, and the end of the countdown takes the first card if none was chosen and
        // starts the next wave.
        if (quai.Count == 0 && choSinh.Count == 0)
        {
            if (dot >= HamNgucConfig.SO_DOT) { xong = true; thang = true; return; }
            if (tickChoDotSau < 0)
            {
                if (theMoi[0] >= 0) NhanThe(theMoi[0]);
                MoiThe();
                tickChoDotSau = HamNgucConfig.TICK_NGHI_CHON_THE;
            }
            else if (--tickChoDotSau <= 0)
            {
                if (theMoi[0] >= 0) NhanThe(theMoi[0]);
                BatDauDot(dot + 1);
            }
        }
        else if (tickDot >= HamNgucConfig.TICK_HET_DOT && dot < HamNgucConfig.SO_DOT)
        {
            if (theMoi[0] >= 0) NhanThe(theMoi[0]);
            MoiThe();
            BatDauDot(dot + 1);
        }

        // A hard tick cap ends the run as a loss.
        if (tick >= HamNgucConfig.TICK_TOI_DA) { xong = true; thang = false; }
    }

    /// <summary>
    /// Each monster targets the nearest living pet; a lured monster instead walks to the player,
    /// reaching within TAM_CHAM_NGUOI, and never attacks pets.
    /// </summary>
    private void BuocQuai()
    {
        long tamNoLon2 = (long)HamNgucConfig.TAM_CHAM_NGUOI * HamNgucConfig.TAM_CHAM_NGUOI;
        foreach (var q in quai)
        {
            if (!q.song) continue;
            q.px = q.x; q.py = q.y;
            if (q.tickCham > 0) q.tickCham--;

            Pet mucPet = null;
            long dMuc = long.MaxValue;
            foreach (var p in pets)
            {
                if (!p.song) continue;
                long d = KC2(p.x, p.y, q.x, q.y);
                if (d < dMuc) { dMuc = d; mucPet = p; }
            }

            bool diTru = q.tickDu > 0;
            if (diTru) q.tickDu--;
            int dX = diTru || mucPet == null ? nguoiX : mucPet.x;
            int dY = diTru || mucPet == null ? nguoiY : mucPet.y;
            long dNguoi = KC2(dX, dY, q.x, q.y);
            int tamXa = diTru ? HamNgucConfig.TAM_CHAM_NGUOI : q.tam;

            if (dNguoi > (long)tamXa * tamXa)
            {
                int tocGio = q.tickCham > 0 ? q.toc * 70 / 100 : q.toc;
                int canh = Math.Max(1, CanBac(dNguoi));
                // The step is delta * speed / distance: going from (0,0) toward (3000,4000) at
                // speed 50 moves (30,40).
                q.x += (int)((dX - q.x) * (long)tocGio / canh);
                q.y += (int)((dY - q.y) * (long)tocGio / canh);
                if (dX != q.x) q.huongX = dX > q.x ? 1 : -1;
            }
            else if (!diTru && mucPet != null)
            {
                // Type 2 explodes instead of attacking.
                if (q.loai == 2) { No(q); continue; }
                if (--q.cd <= 0)
                {
                    q.cd = q.nhip;
                    q.tickDanh = tick;
                    DanhPet(mucPet, q.cong, q);
                }
            }

            // Any living monster except type 1 that touches the player hits them, or explodes if
            // it is type 2; invulnerability skips this check. The song check excludes monsters
            // killed by thorns earlier this tick.
            if (q.song && q.loai != 1 && tickBatTu <= 0 && KC2(q.x, q.y, nguoiX, nguoiY) <= tamNoLon2)
            {
                if (q.loai == 2) No(q);
                else NguoiBiCham();
            }
        }
    }

    /// <summary>
    /// Explosion damage passes no source, so thorns do not reflect it; the monster dies with its
    /// drop set to zero.
    /// </summary>
    private void No(Quai q)
    {
        long tam2 = (long)HamNgucConfig.TAM_NO * HamNgucConfig.TAM_NO;
        foreach (var p in pets)
            if (p.song && KC2(p.x, p.y, q.x, q.y) <= tam2) DanhPet(p, q.cong, null);
        if (tickBatTu <= 0 && KC2(nguoiX, nguoiY, q.x, q.y) <= tam2) NguoiBiCham();
        hinh.Add(new SuKienHinh { loai = 3, x = q.x, y = q.y });
        q.song = false;
        q.mau = 0;
        q.tinhThe = 0;
    }

    /// <summary>
    /// Stuns the player, makes them invulnerable, and drops a share of their coins at a diagonal
    /// offset clamped to the arena; picking the coins up before they expire returns the exact
    /// amount.
    /// </summary>
    private void NguoiBiCham()
    {
        soLanBiCham++;
        tickChoang = HamNgucConfig.TICK_CHOANG;
        tickBatTu = HamNgucConfig.TICK_BAT_TU;
        int mat = (int)(tinhThe100 * (long)HamNgucConfig.PHAN_TRAM_ROI_KHI_CHAM / 100L);
        if (mat > 0)
        {
            tinhThe100 -= mat;
            int x = Math.Max(0, Math.Min(HamNgucConfig.SAN_RONG, nguoiX + (Rnd(2) == 0 ? -1500 : 1500)));
            int y = Math.Max(0, Math.Min(HamNgucConfig.SAN_CAO, nguoiY + (Rnd(2) == 0 ? -1200 : 1200)));
            tinhThe.Add(new TinhThe { id = idKe++, x = x, y = y, giaTri100 = -mat });
        }
        hinh.Add(new SuKienHinh { loai = 6, x = nguoiX, y = nguoiY, so = mat });
    }

    private void DanhPet(Pet p, int satThuong, Quai nguon)
    {
        // Defense formula: defense equal to DEF_NUA halves damage; guarding halves it again; the
        // minimum is 1.
        long s = satThuong * (long)HamNgucConfig.DEF_NUA / (HamNgucConfig.DEF_NUA + p.thu);
        if (p.tickThu > 0) s /= 2;
        if (s < 1) s = 1;
        int phat = (int)s;
        // The shield absorbs first; the visual number shows the damage before the shield.
        if (p.khien > 0) { int khienDung = Math.Min(p.khien, phat); p.khien -= khienDung; phat -= khienDung; }
        p.mau -= phat;
        hinh.Add(new SuKienHinh { loai = 2, x = p.x, y = p.y, so = (int)s, x2 = nguon != null ? nguon.x : p.x, y2 = nguon != null ? nguon.y : p.y, phu = nguon != null ? nguon.loai + 1 : 0 });
        int phan = soThe[6];
        // Thorns reflect THE_GIAP_GAI percent per card, with a minimum of 1, and only onto a
        // living source.
        if (phan > 0 && nguon != null && nguon.song)
        {
            nguon.mau -= (int)Math.Max(1L, s * HamNgucConfig.THE_GIAP_GAI * phan / 100L);
            if (nguon.mau <= 0) nguon.song = false;
        }
        if (p.mau <= 0) { p.mau = 0; p.song = false; }
    }

    private void BuocPet()
    {
        int capCong = capNangCap[0], capTocDanh = capNangCap[1], capChieu = capNangCap[3];
        int hoiSoi = soThe[3];
        foreach (var p in pets)
        {
            if (!p.song) continue;
            p.px = p.x; p.py = p.y;
            if (p.tickThu > 0) p.tickThu--;
            // Regen heals one percent of max HP per card on every TICK_MOI_GIAY-th tick.
            if (hoiSoi > 0 && tick % HamNgucConfig.TICK_MOI_GIAY == 0)
                p.mau = (int)Math.Min((long)p.mauMax, p.mau + (long)p.mauMax * hoiSoi / 100L);

            Quai muc = null;
            long d2 = long.MaxValue;
            foreach (var q in quai)
            {
                if (!q.song) continue;
                long d = KC2(p.x, p.y, q.x, q.y);
                if (d < d2) { d2 = d; muc = q; }
            }
            // The timer keeps running while walking; after an attack NHIP_PET is added to the
            // remainder, so any overshoot carries over.
            if (p.nhip > 0) p.nhip -= 100 + HamNgucConfig.NC_MOI_CAP[1] * capTocDanh;

            if (muc == null)
            {
                long d3 = KC2(p.x, p.y, nguoiX, nguoiY);
                // With no monsters, a pet follows the player only when it is more than 2000 away.
                if (d3 > 2000L * 2000L) DiToi(p, nguoiX, nguoiY, d3);
                continue;
            }
            if (d2 > (long)HamNgucConfig.TAM_DANH_PET * HamNgucConfig.TAM_DANH_PET) { DiToi(p, muc.x, muc.y, d2); continue; }
            if (p.nhip > 0) continue;

            p.nhip += HamNgucConfig.NHIP_PET;
            p.huongX = muc.x >= p.x ? 1 : -1;
            long dmg = (long)p.cong * (100 + HamNgucConfig.NC_MOI_CAP[0] * capCong) / 100L;
            int hopLy = soThe[7];
            if (hopLy > 0 && p.mau * 2 < p.mauMax) dmg = dmg * (100 + HamNgucConfig.THE_CUONG_NO * hopLy) / 100L;
            int chiMang = soThe[2];
            if (chiMang > 0 && Rnd(100) < HamNgucConfig.THE_CHI_MANG * chiMang) dmg *= 2;

            // The roll walks the weights in order (attack, guard, skill, heal, idle): with weights
            // 50, 20, 20, 10, a roll of 75 leaves 25, then 5, and picks the skill.
            int r = Rnd(p.tongTiLe);
            p.tickHanhDong = tick;
            if (r < p.tiLeDanh) DanhThuong(p, muc, dmg);
            else if ((r -= p.tiLeDanh) < p.tiLeThu) { p.tickThu = HamNgucConfig.TICK_THU; p.hanhDongCuoi = 2; hinh.Add(new SuKienHinh { loai = 9, x = p.x, y = p.y, pet = p.stt }); }
            else if ((r -= p.tiLeThu) < p.tiLeChieu)
            {
                // Without enough charge the skill falls back to a normal hit, which adds one
                // charge.
                int noCan = Math.Max(1, p.noCan - soThe[11]);
                if (p.no >= noCan)
                {
                    p.no = 0;
                    p.hanhDongCuoi = 3;
                    // At skill upgrade level 0, dmg 200 with heSoChieu100 150 gives 300 to every
                    // monster near the target.
                    long dmgVo = dmg * p.heSoChieu100 / 100L * (100 + HamNgucConfig.NC_MOI_CAP[3] * capChieu) / 100L;
                    long tam2 = (long)HamNgucConfig.TAM_CHIEU * HamNgucConfig.TAM_CHIEU;
                    int cx = muc.x, cy = muc.y;
                    foreach (var q in quai)
                        if (q.song && KC2(q.x, q.y, cx, cy) <= tam2) DanhQuai(p, q, dmgVo);
                    hinh.Add(new SuKienHinh { loai = 4, x = cx, y = cy, pet = p.stt });
                }
                else DanhThuong(p, muc, dmg);
            }
            else if ((r -= p.tiLeChieu) < p.tiLeHoi)
            {
                int hoi = (int)(p.mauMax * (long)HamNgucConfig.PHAN_TRAM_TU_HOI / 100L);
                p.mau = Math.Min(p.mauMax, p.mau + hoi);
                p.hanhDongCuoi = 4;
                hinh.Add(new SuKienHinh { loai = 7, x = p.x, y = p.y, so = hoi, pet = p.stt });
            }
            else p.hanhDongCuoi = 0;
        }
    }

    private void DiToi(Pet p, int tx, int ty, long d2)
    {
        // Moves TOC_PET units along the straight line to the target.
        int canh = Math.Max(1, CanBac(d2));
        p.x += (int)((tx - p.x) * (long)HamNgucConfig.TOC_PET / canh);
        p.y += (int)((ty - p.y) * (long)HamNgucConfig.TOC_PET / canh);
        if (tx != p.x) p.huongX = tx > p.x ? 1 : -1;
    }

    private void DanhThuong(Pet p, Quai muc, long dmg)
    {
        p.hanhDongCuoi = 1;
        p.no++;
        // Splash centres on the target's position captured before the hit and skips the main
        // target.
        int cx = muc.x, cy = muc.y;
        DanhQuai(p, muc, dmg, true);
        int lan = soThe[1];
        if (lan > 0)
        {
            long tam2 = (long)HamNgucConfig.TAM_LAN * HamNgucConfig.TAM_LAN;
            foreach (var q in quai)
                if (q.song && q != muc && KC2(q.x, q.y, cx, cy) <= tam2)
                    DanhQuai(p, q, dmg * HamNgucConfig.THE_DANH_LAN * lan / 100L);
        }
    }

    private void DanhQuai(Pet p, Quai q, long dmg, bool chinh = false)
    {
        // Damage is capped at the remaining HP, so the number shown and the lifesteal never exceed
        // what the monster had.
        long s = dmg * HamNgucConfig.DEF_NUA / (HamNgucConfig.DEF_NUA + q.thu);
        if (s < 1) s = 1;
        if (s > q.mau) s = q.mau;
        q.mau -= (int)s;
        hinh.Add(new SuKienHinh { loai = 1, x = q.x, y = q.y, so = (int)s, x2 = p.x, y2 = p.y, phu = chinh ? 1 : 0, pet = p.stt });
        int hut = soThe[0];
        if (hut > 0 && p.song) p.mau = (int)Math.Min((long)p.mauMax, p.mau + s * HamNgucConfig.THE_HUT_MAU * hut / 100L);
        int bang = soThe[8];
        // Slow lasts THE_BANG_GIA_TICK plus 10 ticks per extra card and is refreshed, not stacked.
        if (bang > 0) q.tickCham = HamNgucConfig.THE_BANG_GIA_TICK + 10 * (bang - 1);
        if (q.mau <= 0) q.song = false;
    }

    private void DonQuaiChet()
    {
        for (int i = 0; i < quai.Count; i++)
        {
            var q = quai[i];
            if (q.song) continue;
            // Exploded monsters have tinhThe 0, so they drop nothing.
            if (q.tinhThe > 0)
                tinhThe.Add(new TinhThe { id = idKe++, x = q.x, y = q.y, giaTri100 = q.tinhThe * 100 });
            quai.RemoveAt(i);
            i--;
        }
    }

    private void BuocTinhThe()
    {
        // The pickup radius grows by one base radius per card, so one card doubles it.
        int tamNhat = HamNgucConfig.TAM_NHAT * (1 + soThe[5]);
        long tam2 = (long)tamNhat * tamNhat;
        int nhuan = 100 + HamNgucConfig.THE_TINH_THE * soThe[4];
        for (int i = 0; i < tinhThe.Count; i++)
        {
            var t = tinhThe[i];
            t.tuoi++;
            // A stunned player cannot pick up crystals.
            bool nhat = tickChoang <= 0 && KC2(t.x, t.y, nguoiX, nguoiY) <= tam2;
            if (nhat)
            {
                // The bonus applies only to drops from kills; coins returned after a hit come back
                // at face value and are not added to tongNhat100.
                int c = t.giaTri100 < 0 ? -t.giaTri100 : (int)((long)t.giaTri100 * nhuan / 100L);
                tinhThe100 += c;
                if (t.giaTri100 >= 0) tongNhat100 += c;
                hinh.Add(new SuKienHinh { loai = 5, x = t.x, y = t.y, so = c });
            }
            if (nhat || t.tuoi >= HamNgucConfig.TICK_TINH_THE_SONG)
            {
                t.con = false;
                tinhThe.RemoveAt(i);
                i--;
            }
        }
    }

    public static HamNgucMoPhong ChayLai(int tang, uint hatGiong, HamNgucPetVao[] doi, byte[] nk)
    {
        try
        {
            // The minimum of 5 bytes covers the version byte and both u16 counts; both length
            // checks run before any reading.
            if (nk == null || nk.Length < 5 || nk[0] != 1) return null;
            int v = 1;
            int nDoan = nk[v] | (nk[v + 1] << 8); v += 2;
            if (nk.Length < v + nDoan * 3 + 2) return null;
            int vHuong = v; v += nDoan * 3;
            int nSu = nk[v] | (nk[v + 1] << 8); v += 2;
            if (nk.Length < v + nSu * 4) return null;
            int vSu = v;
            int iSu = 0;
            var m = new HamNgucMoPhong(tang, hatGiong, doi);
            for (int i = 0; i < nDoan && !m.xong; i++)
            {
                int huong = nk[vHuong + i * 3], so = nk[vHuong + i * 3 + 1] | (nk[vHuong + i * 3 + 2] << 8);
                if (huong > 8) return null;
                for (int k = 0; k < so && !m.xong; k++)
                {
                    if (m.tick >= HamNgucConfig.TICK_TOI_DA) break;
                    // Events whose tick equals the current tick are applied just before that
                    // tick's Buoc; events with an earlier tick are skipped.
                    while (iSu < nSu)
                    {
                        int o = vSu + iSu * 4;
                        int tk = nk[o] | (nk[o + 1] << 8);
                        if (tk > m.tick) break;
                        if (tk == m.tick) m.ApSuKien(nk[o + 2], nk[o + 3]);
                        iSu++;
                    }
                    m.Buoc(huong);
                }
            }
            // A log that ends before the run finishes counts as a loss; any exception returns
            // null.
            if (!m.xong) { m.xong = true; m.thang = false; }
            return m;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns whether the action was accepted, under the same checks as a live call.
    /// </summary>
    public bool ApSuKien(int loai, int thamSo)
    {
        switch (loai)
        {
            case SK_MUA: return MuaNangCap(thamSo);
            case SK_CHIEU: return DungChieu(thamSo);
            case SK_THE: return ChonThe(thamSo);
            default: return false;
        }
    }
}
