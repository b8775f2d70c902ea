using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class InventoryItemData
{
    public string itemName;
    public int amount;
    public string instanceId;

    /// <summary>
    /// Cấp nâng hiện tại của TRANG BỊ (0 = base).
    /// </summary>
    public int upgradeLevel = 0;

    /// <summary>
    /// Must equal the number of indices LayHeSo and DatHeSo handle. Raising it without adding a
    /// case makes the new index read the sell-price multiplier again.
    /// </summary>
    public const int SO_CHI_SO = 5;

    public float randMaxHealth;
    public float randHealthPercent;
    public float randHealthRegenPercent;
    public float randExpPercent;
    public float randSellPricePercent;
    public float randTocDo;

    public float boiTocDo;
    public float boiMau;
    public float boiPhanTramMau;
    public float boiHoiMau;
    public float boiKinhNghiem;
    public float boiGiaBan;

    public int saoThu;
    public int mauNhuom;
    public int mauDay;

    public bool useRandomStatsOnly;

    /// <summary>
    /// Snapshot ngày tuyệt đối của trang bị; <c>0</c> = không hạn.
    /// </summary>
    public int expireAbsDay = 0;

    /// <summary>Lấy hệ số theo index chỉ số (0=MaxHealth, 1=HealthPercent, 2=HealthRegen, 3=ExpPercent, 4=SellPrice).</summary>
    public float LayHeSo(int chiSo)
    {
        // Any index other than 0 to 3, including negative or out-of-range ones, falls through to
        // heSoSellPrice, so index 4 is only one of many values that read it.
        switch (chiSo)
        {
            case 0: return heSoMaxHealth;
            case 1: return heSoHealthPercent;
            case 2: return heSoHealthRegen;
            case 3: return heSoExpPercent;
            default: return heSoSellPrice;
        }
    }

    /// <summary>Đặt hệ số theo index chỉ số.</summary>
    public void DatHeSo(int chiSo, float giaTri)
    {
        // Like LayHeSo, any index outside 0 to 3 writes heSoSellPrice, so a bad index silently
        // overwrites that multiplier.
        switch (chiSo)
        {
            case 0: heSoMaxHealth = giaTri; break;
            case 1: heSoHealthPercent = giaTri; break;
            case 2: heSoHealthRegen = giaTri; break;
            case 3: heSoExpPercent = giaTri; break;
            default: heSoSellPrice = giaTri; break;
        }
    }

    /// <summary>
    /// Có ít nhất một hệ số riêng khác 1.
    /// </summary>
    public bool CoHeSoRieng()
    {
        for (int i = 0; i < SO_CHI_SO; i++)
        {
            // Multipliers are floats that default to 1f, so an approximate compare keeps tiny
            // rounding drift from counting as a custom multiplier.
            if (!Mathf.Approximately(LayHeSo(i), 1f))
                return true;
        }
        return false;
    }

    /// <summary>Số đá chỉ số đã gắn.</summary>
    public int SoDaChiSo => daChiSo == null ? 0 : daChiSo.Length;
    /// <summary>Có bất kỳ đá nào (thường / đặc biệt).</summary>
    public bool CoDaNao => SoDaChiSo > 0 || !string.IsNullOrEmpty(daDacBiet);
    /// <summary>Món thường (không GUID, hệ số riêng, cường hóa, đá hay hạn dùng): món mới cùng tên chồng thêm vào được.</summary>
    public bool LaMonThuong => string.IsNullOrEmpty(instanceId) && !CoHeSoRieng() && upgradeLevel == 0 && !CoDaNao && expireAbsDay == 0;

    /// <summary>
    /// Chuỗi đại diện các chỉ số riêng của trang bị; "" khi không có gì khác mặc định.
    /// </summary>
    public string StatsSignature()
    {
        // An item in its default state maps to "" rather than a string of default numbers. The
        // rand fields use exact zero compares, so any non-zero remainder gives a non-empty
        // signature.
        if (upgradeLevel == 0 && expireAbsDay == 0 && !useRandomStatsOnly
            && !CoHeSoRieng() && !CoDaNao
            && randMaxHealth == 0f && randHealthPercent == 0f && randHealthRegenPercent == 0f
            && randExpPercent == 0f && randSellPricePercent == 0f && randTocDo == 0f
            && string.IsNullOrEmpty(maThuCuoi))
            return "";
        // Fixed field order, "|" separators and invariant "F4" keep the result independent of
        // locale. For example, upgrade 2 with everything else default gives "2|0|B|1.0000|…".
        // Values that differ only past 4 decimals share a signature. The boi, sao and mau fields
        // are not part of it. Reordering the fields changes every non-empty signature.
        return upgradeLevel.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "|" + expireAbsDay.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "|" + (useRandomStatsOnly ? "R" : "B")
            + "|" + heSoMaxHealth.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + heSoHealthPercent.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + heSoHealthRegen.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + heSoExpPercent.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + heSoSellPrice.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + randMaxHealth.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + randHealthPercent.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + randHealthRegenPercent.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + randExpPercent.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + randSellPricePercent.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + (daChiSo != null ? string.Join(",", daChiSo) : "")
            + "|" + (daDacBiet ?? "")
            + "|" + randTocDo.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + (maThuCuoi ?? "");
    }

    /// <summary>Sao chép toàn bộ chỉ số từ <paramref name="src"/> (không đổi tên, số lượng, instanceId).</summary>
    public void CopyStatsFrom(InventoryItemData src)
    {
        // A null source leaves every field unchanged.
        if (src == null)
            return;
        upgradeLevel = src.upgradeLevel;
        heSoMaxHealth = src.heSoMaxHealth;
        heSoHealthPercent = src.heSoHealthPercent;
        heSoHealthRegen = src.heSoHealthRegen;
        heSoExpPercent = src.heSoExpPercent;
        heSoSellPrice = src.heSoSellPrice;
        randMaxHealth = src.randMaxHealth;
        randHealthPercent = src.randHealthPercent;
        randHealthRegenPercent = src.randHealthRegenPercent;
        randExpPercent = src.randExpPercent;
        randSellPricePercent = src.randSellPricePercent;
        randTocDo = src.randTocDo;
        // Nulls become "" so that StatsSignature and CoDaNao never see a null.
        maThuCuoi = src.maThuCuoi ?? "";
        boiTocDo = src.boiTocDo;
        boiMau = src.boiMau;
        boiPhanTramMau = src.boiPhanTramMau;
        boiHoiMau = src.boiHoiMau;
        boiKinhNghiem = src.boiKinhNghiem;
        boiGiaBan = src.boiGiaBan;
        saoThu = src.saoThu;
        mauNhuom = src.mauNhuom;
        mauDay = src.mauDay;
        useRandomStatsOnly = src.useRandomStatsOnly;
        expireAbsDay = src.expireAbsDay;
        // Cloning the array stops later edits to either item's stones from reaching the other.
        daChiSo = src.daChiSo != null ? (string[])src.daChiSo.Clone() : new string[0];
        daDacBiet = src.daDacBiet ?? "";
    }

    /// <summary>
    /// Hệ số RIÊNG theo từng chỉ số; 1f = mặc định.
    /// </summary>
    public float heSoMaxHealth = 1f;
    public float heSoHealthPercent = 1f;
    public float heSoHealthRegen = 1f;
    public float heSoExpPercent = 1f;
    public float heSoSellPrice = 1f;

    public string maThuCuoi = "";
    public string[] daChiSo = new string[0];
    public string daDacBiet = "";
}

[Serializable]
public class InventorySaveData
{
    public int dauChanBat;
    public int khungChatBat;
    public int tenBat;
    public bool sieuCapTat;
    public int vaoMapBat;

    public int unlockedSlots = 30;
    public List<InventoryItemData> items = new List<InventoryItemData>();

    public string[] equippedItems = new string[5];
    public InventoryItemData[] equippedItemsData = new InventoryItemData[5];

    public string thuCuoiChon = "";
    public string bongBayChon = "";
    public string suuTamDaHoc = "";
    public string moTalnetixVien = "";
}
