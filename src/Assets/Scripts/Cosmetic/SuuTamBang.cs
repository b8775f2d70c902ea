using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bảng hiệu ứng sưu tầm, dựng một lần từ các ItemData sưu tầm (suuTam + suuTamSo) trong Resources/Items.
/// Mã một hiệu ứng = PlayerStats.MaSuuTam(loại, số), ví dụ "D3" = dấu chân số 3.
/// </summary>
public static class SuuTamBang
{
    private static Dictionary<string, ItemData> theoMa;
    private static Dictionary<ItemData.LoaiSuuTam, string[]> maTheoLoai;

    private static void Dung()
    {
        if (theoMa != null) return;
        theoMa = new Dictionary<string, ItemData>();
        maTheoLoai = new Dictionary<ItemData.LoaiSuuTam, string[]>();
        var soLon = new Dictionary<ItemData.LoaiSuuTam, int>();
        foreach (string thuMuc in ItemData.THU_MUC_VAT_PHAM)
            foreach (ItemData it in Resources.LoadAll<ItemData>(thuMuc))
            {
                if (it == null || !it.LaSuuTam()) continue;
                theoMa[PlayerStats.MaSuuTam(it.suuTam, it.suuTamSo)] = it;
                soLon[it.suuTam] = Mathf.Max(soLon.TryGetValue(it.suuTam, out int n) ? n : 0, it.suuTamSo);
            }
        foreach (var cap in soLon)
        {
            var ma = new string[cap.Value];
            for (int i = 0; i < ma.Length; i++) ma[i] = PlayerStats.MaSuuTam(cap.Key, i + 1);
            maTheoLoai[cap.Key] = ma;
        }
    }

    /// <summary>Mã của mọi biến thể thuộc một loại, theo số 1..n.</summary>
    public static string[] Ma(ItemData.LoaiSuuTam loai)
    {
        Dung();
        return maTheoLoai.TryGetValue(loai, out string[] ma) ? ma : new string[0];
    }

    /// <summary>Tên file ItemData của hiệu ứng (để lấy icon); "" nếu không có.</summary>
    public static string FileItem(string ma)
    {
        Dung();
        return !string.IsNullOrEmpty(ma) && theoMa.TryGetValue(ma, out ItemData it) ? it.name : "";
    }

    public static string Ten(ItemData.LoaiSuuTam loai, int so)
    {
        Dung();
        return theoMa.TryGetValue(PlayerStats.MaSuuTam(loai, so), out ItemData it) ? it.itemName : "";
    }
}
