using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// NV 16 — "Thú Cưng Trốn Hộp": lat hop tim cap thu cung giong nhau, anh lay tu Resources/Pets.
/// </summary>
public static class NhiemVu16DuLieu
{
    /// <summary>Ten nhiem vu.</summary>
    public const string TEN = "Thú Cưng Trốn Hộp";

    /// <summary>NPC giao/tra (Chuyen Gia Thu Cung, City).</summary>
    public const string NGUOI_GIAO = "NPCPetUpgradeInteraction";

    /// <summary>Ten nguoi giao hien thi tren bang nhiem vu.</summary>
    public const string TEN_NGUOI_GIAO = "Chuyên Gia Thú Cưng";

    /// <summary>Thong diep luc dang choi.</summary>
    public const string LOI_DANG = "Lũ thú vẫn trốn trong hộp kia kìa. Cháu sẵn sàng thì bắt đầu, nhớ kỹ con nào nằm ở đâu nhé.";

    /// <summary>Thong diep sau khi da tra xong.</summary>
    public const string LOI_DA_XONG = "Từ hôm ấy ta khoá chuồng hai lớp. Lũ nhóc vẫn nhớ cháu đấy, thấy cháu là vẫy đuôi.";

    /// <summary>Ten cac thu cung co icon trong Resources/Pets, sap xep theo thu tu.</summary>
    public static List<string> DanhSachThu()
    {
        List<string> ds = new List<string>();
        // LoadAll returns every PetBaseData under Resources/Pets. Entries without an icon are
        // dropped, so every listed name has a picture.
        PetBaseData[] tat = Resources.LoadAll<PetBaseData>("Pets");
        foreach (PetBaseData d in tat)
        {
            if (d == null || d.icon == null) continue;
            ds.Add(d.name);
        }
        // Ordinal sort makes the order independent of load order and culture, so the same seeded
        // Random gives the same board in BayBan.
        ds.Sort(StringComparer.Ordinal);
        return ds;
    }

    /// <summary>Nap anh theo ten, co bo nho dem. Tra null neu khong tim thay.</summary>
    public static Sprite Anh(string ten)
    {
        if (string.IsNullOrEmpty(ten)) return null;
        Sprite s;
        // A cached null is not returned, so a name that failed to load is retried with
        // Resources.Load on every call.
        if (boNho.TryGetValue(ten, out s) && s != null) return s;
        PetBaseData bd = Resources.Load<PetBaseData>("Pets/" + ten);
        s = bd != null ? bd.icon : null;
        boNho[ten] = s;
        return s;
    }

    /// <summary>
    /// Bay soCap cap thu. Tra: mang 2*soCap, moi thu xuat hien 2 lan, da xao ngau nhien.
    /// Null neu khong du soCap thu hoac soCap nho hon 2.
    /// </summary>
    public static string[] BayBan(System.Random rd, int soCap)
    {
        List<string> ds = DanhSachThu();
        // Returns null when soCap < 2 or fewer than soCap pets have icons. For example, 5 pets and
        // soCap 6 gives null.
        if (ds.Count < soCap || soCap < 2) return null;

        // This first shuffle only decides which soCap pets are used.
        for (int i = ds.Count - 1; i > 0; i--)
        {
            int j = rd.Next(i + 1);
            string t = ds[i]; ds[i] = ds[j]; ds[j] = t;
        }

        string[] dai = new string[soCap * 2];
        for (int i = 0; i < soCap; i++)
        {
            dai[i * 2] = ds[i];
            dai[i * 2 + 1] = ds[i];
        }

        // The second shuffle scatters the pairs, which were written side by side. soCap 3 gives 6
        // slots, with each chosen entry appearing exactly twice.
        for (int i = dai.Length - 1; i > 0; i--)
        {
            int j = rd.Next(i + 1);
            string t = dai[i]; dai[i] = dai[j]; dai[j] = t;
        }
        return dai;
    }

    /// <summary>Loi giao tung cau.</summary>
    public static readonly string[] LOI_GIAO = new string[]
    {
        // cau 1
        "Cháu đến đúng lúc quá! Ta vừa mở nắp chuồng cho lũ thú cưng ăn, thế là chúng nó ùa ra, chui tọt vào đống hộp quà ở đây.",
        // cau 2
        "Con nào cũng có một đứa sinh đôi, hai đứa trốn hai hộp khác nhau. Mở hai hộp mà gặp đúng một cặp thì mới tóm được cả hai.",
        // cau 3
        "Mở sai thì chúng nó lại thụt vào, nhớ cho kỹ con nào nằm hộp nào. Lâu quá chúng nó chán là chạy tán loạn, đổi chỗ hết đấy!"
    };

    /// <summary>Loi ket — da hoan thanh.</summary>
    public static readonly string[] LOI_KET = new string[]
    {
        "Đủ cả rồi! Đứa nào cũng về chuồng, đang rúc vào nhau ngủ ngon lành kìa. Trí nhớ cháu tốt thật đấy.",
        "Cầm lấy chút quà này. Lần sau ta cho ăn sẽ nhớ đóng cửa chuồng trước!",
        "À, Cô Hoa Mùa Xuân đang rầu rĩ chuyện hai người hàng xóm giận nhau. Cháu sang hỏi xem có giúp được gì không."
    };

    /// <summary>Bo nho anh theo ten, tranh nap lai lien tuc.</summary>
    private static readonly Dictionary<string, Sprite> boNho = new Dictionary<string, Sprite>();
}
