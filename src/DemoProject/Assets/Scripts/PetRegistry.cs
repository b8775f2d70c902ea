using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// SỔ THÚ CƯNG — đăng ký lúc chạy, không khai tay ở Inspector.
///
/// Quét mọi ItemData Pet kèm PetBaseData, gom theo loài. Thêm loài mới
/// chỉ việc tạo file, sổ này tự nạp khi chạy.
/// </summary>
public static class PetRegistry
{
    /// <summary>
    /// This is set only at the end of Nap. Calling Nap again clears and reloads everything.
    /// </summary>
    static bool daNap;

    /// <summary>Nạp nếu CHƯA nạp lần nào.</summary>
    public static void DamBaoDaNap() { if (!daNap) Nap(); }

    /// <summary>
    /// All three maps ignore case, so ids or species names that differ only in case are treated as
    /// the same key.
    /// </summary>
    static readonly Dictionary<string, PetBaseData> theoId
        = new Dictionary<string, PetBaseData>(System.StringComparer.OrdinalIgnoreCase);

    static readonly Dictionary<string, ItemData> vatPhamTheoId
        = new Dictionary<string, ItemData>(System.StringComparer.OrdinalIgnoreCase); // (pet -> đồ)

    static readonly Dictionary<string, List<PetBaseData>> theoHo
        = new Dictionary<string, List<PetBaseData>>(System.StringComparer.OrdinalIgnoreCase);

    public static void Nap()
    {
        // Clearing first ensures that assets removed since the last load do not linger.
        theoId.Clear();
        vatPhamTheoId.Clear();
        theoHo.Clear();

        // Bước 1: đi từ phía VẬT PHẨM. Mỗi món type=Pet phải trỏ đúng
        // MỘT PetBaseData qua petReference.
        foreach (string thuMuc in ItemData.THU_MUC_VAT_PHAM)
        {
            foreach (var vp in Resources.LoadAll<ItemData>(thuMuc))
            {
                if (vp == null || vp.type != ItemData.ItemType.Pet || vp.petReference == null) continue;
                string id = vp.petReference.petId;
                if (string.IsNullOrEmpty(id)) continue;
                // The first item found wins. Which one that is depends on the folder order in
                // THU_MUC_VAT_PHAM and on load order.
                if (vatPhamTheoId.ContainsKey(id))
                {
                    Debug.LogWarning($"[PetRegistry] Có HAI món đồ cùng trỏ về pet '{id}': " +
                        $"'{vatPhamTheoId[id].name}' và '{vp.name}'. Dùng cái đầu, nhưng nên xoá bớt một cái đi.");
                    continue;
                }
                vatPhamTheoId[id] = vp;
            }
        }

        // Bước 2: đi từ PetBaseData trong Resources/Pets. Chỉ nhận con có
        // vật phẩm trỏ về.
        int thieuItem = 0;
        foreach (var goc in Resources.LoadAll<PetBaseData>("Pets"))
        {
            if (goc == null || string.IsNullOrEmpty(goc.petId)) continue;
            // A pet with no item pointing to it is left out of every map. Tim returns null for it,
            // and SoHinhDang does not count it.
            if (!vatPhamTheoId.ContainsKey(goc.petId)) { thieuItem++;
                Debug.LogWarning($"[PetRegistry] Pet '{goc.petId}' không có ItemData nào trỏ về nó nên KHÔNG được đưa vào sổ. Người chơi sẽ không bao giờ tiến hóa trúng con này. Tạo ItemData có petReference trỏ về nó để sửa."); continue; }

            theoId[goc.petId] = goc;

            if (!string.IsNullOrEmpty(goc.hoPet))
            {
                if (!theoHo.TryGetValue(goc.hoPet, out var ds))
                    theoHo[goc.hoPet] = ds = new List<PetBaseData>();
                ds.Add(goc);
            }
        }

        daNap = true;

        Debug.Log($"[PetRegistry] Đã nạp {theoId.Count} thú cưng thuộc {theoHo.Count} loài" +
                  (thieuItem > 0 ? $" (bỏ qua {thieuItem} con thiếu ItemData)." : "."));
    }

    public static PetBaseData Tim(string petId)
    {
        if (string.IsNullOrEmpty(petId)) return null;
        // The first lookup triggers loading, so callers never need to call Nap themselves.
        DamBaoDaNap();
        return theoId.TryGetValue(petId, out var p) ? p : null;
    }

    public static ItemData TimVatPham(string petId)
    {
        if (string.IsNullOrEmpty(petId)) return null;
        DamBaoDaNap();
        return vatPhamTheoId.TryGetValue(petId, out var vp) ? vp : null;
    }

    /// <summary>Bao nhiêu hình dạng trong một loài.</summary>
    public static int SoHinhDang(string hoPet)
    {
        if (string.IsNullOrEmpty(hoPet)) return 0;
        DamBaoDaNap();
        return theoHo.TryGetValue(hoPet, out var ds) ? ds.Count : 0;
    }

    /// <summary>
    /// Bốc ngẫu nhiên một hình trong loài, khác hình đang có. NULL nếu không có hình nào khác.
    /// </summary>
    public static PetBaseData ChonNgauNhienKhac(string hoPet, string petIdHienTai)
    {
        if (string.IsNullOrEmpty(hoPet)) return null;
        DamBaoDaNap();
        if (!theoHo.TryGetValue(hoPet, out var ds) || ds.Count == 0) return null;

        var cho = new List<PetBaseData>(ds.Count);
        foreach (var p in ds)
        {
            if (p == null) continue;
            // Lists are keyed by the hoPet value read at load time. This check only catches an
            // entry whose hoPet no longer matches that key.
            if (!string.Equals(p.hoPet, hoPet, System.StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogError($"[PetRegistry] '{p.petId}' nằm trong danh sách loài '{hoPet}' nhưng lại khai hoPet = '{p.hoPet}'. Đã loại khỏi lượt bốc. Chạy NongTrai Tools > Thú cưng > 3. Kiểm tra loài để soi lại.");
                continue;
            }
            // When no current id is given, every form in the species is eligible.
            if (string.IsNullOrEmpty(petIdHienTai)
                || !string.Equals(p.petId, petIdHienTai, System.StringComparison.OrdinalIgnoreCase))
                cho.Add(p);
        }
        // The integer Random.Range excludes its upper bound, so the index stays within the list.
        return cho.Count == 0 ? null : cho[Random.Range(0, cho.Count)];
    }
}
