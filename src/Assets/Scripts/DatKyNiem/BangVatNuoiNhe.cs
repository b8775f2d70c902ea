using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bảng ánh xạ vật phẩm thả thú → prefab con vật, khớp theo tên vật phẩm (không phân biệt hoa thường).
/// Không khớp thì Tim trả null.
/// </summary>
[System.Serializable]
public class VatNuoiAnhXa
{
    [Tooltip("Vật phẩm thả thú trong ba lô (lồng con vật).")]
    public ItemData vatPham;

    [Tooltip("Prefab con vật nuôi (có AnimalAI) — chỉ dùng để LẤY HÌNH và chỉ số, không spawn mạng.")]
    public GameObject prefab;
}

[CreateAssetMenu(fileName = "BangVatNuoiNhe", menuName = "NongTrai/Đất Kỷ Niệm/Bảng Vật Nuôi")]
public class BangVatNuoiNhe : ScriptableObject
{
    public List<VatNuoiAnhXa> danhSach = new List<VatNuoiAnhXa>();

    [System.NonSerialized] private Dictionary<string, VatNuoiAnhXa> theoTen;

    public VatNuoiAnhXa Tim(string tenVatPham)
    {
        if (string.IsNullOrEmpty(tenVatPham)) return null;
        // The lookup is built on first use. OnValidate clears it so edits in the editor are picked
        // up.
        if (theoTen == null)
        {
            // Names match ignoring case. Entries without an item or prefab are skipped, and when
            // names repeat, the first entry wins.
            theoTen = new Dictionary<string, VatNuoiAnhXa>(System.StringComparer.OrdinalIgnoreCase);
            foreach (VatNuoiAnhXa a in danhSach)
                if (a != null && a.vatPham != null && a.prefab != null && !theoTen.ContainsKey(a.vatPham.itemName))
                    theoTen[a.vatPham.itemName] = a;
        }
        theoTen.TryGetValue(tenVatPham, out VatNuoiAnhXa tra);
        return tra;
    }

    /// <summary>Chỉ số con vật lấy từ prefab — null khi prefab quên gắn AnimalAI.</summary>
    public static AnimalAI ChiSo(VatNuoiAnhXa a)
    {
        return a == null || a.prefab == null ? null : a.prefab.GetComponent<AnimalAI>();
    }
    private static BangVatNuoiNhe cache;
    private static bool daTim;

    public static BangVatNuoiNhe Lay()
    {
        // daTim is set even when the load returns null, so a missing asset is not searched for
        // again on every call.
        if (!daTim)
        {
            cache = Resources.Load<BangVatNuoiNhe>("DatKyNiem/BangVatNuoiNhe");
            daTim = true;
        }
        return cache;
    }

    private void OnValidate() { theoTen = null; }
}
