/*
 * Builds a random delivery quest from a QuestConfig. Items are grouped by category and optionally
 * filtered by player level. A level-based number of distinct items is then drawn, with each
 * category chosen by weight, and each item gets a quantity. Gold is each item's sell value times
 * its own random multiplier, and experience combines total quantity with total value.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public struct DeliveryQuest
{
    public string questID;
    public List<ItemRequirement> requiredItems;
    public int rewardGold;
    public int rewardExp;
    public bool isOnCooldown;
    public string cooldownEndTime;

    private const float EXP_VALUE_RATE = 0.04f;
    private const float EXP_MOI_CAI = 5f;

    private static readonly NhomNhiemVu[] CAC_NHOM = new NhomNhiemVu[]
    {
        NhomNhiemVu.CayTrong, NhomNhiemVu.VatNuoi, NhomNhiemVu.NguyenLieuMo, NhomNhiemVu.MonAn, NhomNhiemVu.Ca
    };

    public static DeliveryQuest GenerateQuest(int playerLevel, QuestConfig config)
    {
        DeliveryQuest quest = default(DeliveryQuest);
        quest.questID = System.Guid.NewGuid().ToString();
        quest.requiredItems = new List<ItemRequirement>();
        // With no config or no items, the quest still gets an ID and an empty, non-null item list.
        if (config == null || config.allAvailableItems == null || config.allAvailableItems.Count == 0)
            return quest;

        // gom món theo nhóm, lọc theo cấp nếu bật
        var gio = new Dictionary<NhomNhiemVu, List<QuestItemPool>>();
        foreach (NhomNhiemVu nhom in CAC_NHOM)
            gio[nhom] = new List<QuestItemPool>();
        foreach (QuestItemPool mon in config.allAvailableItems)
        {
            if (mon == null || mon.item == null) continue;
            if (config.locTheoCap && (mon.minLevelRequire > playerLevel || playerLevel > mon.maxLevelAllow)) continue;
            if (gio.ContainsKey(mon.nhom))
                gio[mon.nhom].Add(mon);
        }

        // The item cap grows by one every 12 levels and stays within 1 to 5. At level 30, 30/12+1
        // = 3, so 1 to 3 items are asked for, because the int overload of Random.Range excludes
        // its max.
        int soMonToiDa = Mathf.Clamp(playerLevel / 12 + 1, 1, 5);
        int soMon = Random.Range(1, soMonToiDa + 1);
        float tongGiaTri = 0f;
        float tongVang = 0f;
        int tongSoLuong = 0;
        var daChon = new HashSet<string>();
        // Ordering the bounds keeps the multiplier range valid even if the config stores them
        // reversed.
        float heSoMin = Mathf.Min(config.heSoThapNhat, config.heSoCaoNhat);
        float heSoMax = Mathf.Max(config.heSoThapNhat, config.heSoCaoNhat);

        for (int i = 0; i < soMon; i++)
        {
            QuestItemPool mon = BocMotMon(config, gio, daChon);
            // The loop stops early when no weighted category has an unpicked item left, so the
            // quest can end up with fewer items than soMon.
            if (mon == null) break;
            daChon.Add(mon.item.itemName);
            int soLuong = TinhSoLuong(config, mon);
            ItemRequirement yeuCau = default(ItemRequirement);
            yeuCau.itemName = mon.item.itemName;
            yeuCau.amount = soLuong;
            quest.requiredItems.Add(yeuCau);
            float giaTri = mon.item.sellPrice * soLuong;
            tongGiaTri += giaTri;
            tongSoLuong += soLuong;
            tongVang += giaTri * Random.Range(heSoMin, heSoMax);
        }

        quest.rewardGold = Mathf.RoundToInt(tongVang);
        // Non-positive config values fall back to 5 exp per unit and 0.04 exp per coin of value.
        // For example, 4 units worth 100 give 4*5 + 100*0.04 = 24 exp.
        float expMoiCai = config.expMoiCai > 0f ? config.expMoiCai : EXP_MOI_CAI;
        float expMoiXu = config.expMoiXu > 0f ? config.expMoiXu : EXP_VALUE_RATE;
        quest.rewardExp = Mathf.RoundToInt(tongSoLuong * expMoiCai + tongGiaTri * expMoiXu);
        return quest;
    }

    /// <summary>Bốc một nhóm theo trọng số (bỏ nhóm đã hết món), rồi một món chưa chọn trong nhóm đó.</summary>
    private static QuestItemPool BocMotMon(QuestConfig config, Dictionary<NhomNhiemVu, List<QuestItemPool>> gio, HashSet<string> daChon)
    {
        // A category with no unpicked item, judged by item name, gets weight zero and so can never
        // be drawn.
        int tongTrongSo = 0;
        int[] trongSo = new int[CAC_NHOM.Length];
        for (int i = 0; i < CAC_NHOM.Length; i++)
        {
            List<QuestItemPool> ds = gio[CAC_NHOM[i]];
            bool conMon = false;
            for (int j = 0; j < ds.Count; j++)
            {
                if (!daChon.Contains(ds[j].item.itemName))
                {
                    conMon = true;
                    break;
                }
            }
            trongSo[i] = conMon ? config.TrongSo(CAC_NHOM[i]) : 0;
            tongTrongSo += trongSo[i];
        }
        if (tongTrongSo <= 0) return null;

        // Roulette selection: with weights 3,0,2 and a total of 5, a draw of 4 passes the first
        // category (4-3=1), skips the zero, and lands in the third.
        int boc = Random.Range(0, tongTrongSo);
        NhomNhiemVu nhomChon = CAC_NHOM[0];
        for (int i = 0; i < CAC_NHOM.Length; i++)
        {
            if (boc < trongSo[i])
            {
                nhomChon = CAC_NHOM[i];
                break;
            }
            boc -= trongSo[i];
        }

        List<QuestItemPool> dsChon = gio[nhomChon];
        // The chosen list is scanned circularly from a random start, so any unpicked item can be
        // returned without shuffling.
        int batDau = Random.Range(0, dsChon.Count);
        for (int i = 0; i < dsChon.Count; i++)
        {
            QuestItemPool mon = dsChon[(batDau + i) % dsChon.Count];
            if (!daChon.Contains(mon.item.itemName))
                return mon;
        }
        return null;
    }

    private static int TinhSoLuong(QuestConfig config, QuestItemPool p)
    {
        int min = Mathf.Clamp(Mathf.Min(p.soLuongMin, p.soLuongMax), 1, 99);
        int max = Mathf.Clamp(Mathf.Max(p.soLuongMin, p.soLuongMax), min, 99);
        if (!config.canBangTheoGiaTri)
            return Random.Range(min, max + 1);
        int gia = Mathf.Max(1, p.item.sellPrice);
        // In value-balanced mode the quantity targets giaTriMoiDong worth per line. With 100 and a
        // sell price of 15, 100/15 rounds to 7, which is then clamped into 1..99 and the item's
        // bounds. The price is floored at 1 to avoid dividing by zero.
        return Mathf.Clamp(Mathf.RoundToInt((float)config.giaTriMoiDong / (float)gia), min, max);
    }
}
