using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sổ thẻ pet: mỗi loại thẻ có số đã phát (issued) và số đang nằm trong kho người chơi (held),
/// được giới hạn bởi hạn ngạch của thẻ và cất qua <see cref="DatabaseManager"/>.
/// </summary>
public static class PetCardMarket
{
    /// <summary>
    /// Sổ thẻ, key là item.name.
    /// </summary>
    static Dictionary<string, PetCardStateRow> so = new Dictionary<string, PetCardStateRow>();
    /// <summary>
    /// Set only after a successful load. Calls made while DatabaseManager.Instance is null try
    /// again on the next access.
    /// </summary>
    static bool daNap = false;

    public static void DamBaoDaNap()
    {
        if (daNap) return;
        if (DatabaseManager.Instance == null) return;
        // This replaces the whole dictionary, so rows that Dong created before the database
        // existed are dropped here.
        so = DatabaseManager.Instance.LoadAllCardState();
        if (so == null) so = new Dictionary<string, PetCardStateRow>();
        daNap = true;
        Debug.Log($"[PetCardMarket] Nap so cai the: {so.Count} loai da co ban ghi.");
    }

    /// <summary>
    /// Bỏ sổ đang giữ và nạp lại từ cơ sở dữ liệu.
    /// </summary>
    public static void NapLai()
    {
        daNap = false;
        // If the reload cannot reach the database, the ledger stays empty and unloaded until a
        // later call succeeds.
        so.Clear();
        DamBaoDaNap();
    }

    /// <summary>
    /// Returns the live row for a card id. A missing id gets a zero row in memory, which is not
    /// saved until something changes it.
    /// </summary>
    static PetCardStateRow Dong(string maThe)
    {
        DamBaoDaNap();
        if (!so.TryGetValue(maThe, out PetCardStateRow d))
        {
            d = new PetCardStateRow { cardId = maThe, issued = 0, held = 0 };
            so[maThe] = d;
        }
        return d;
    }

    static void LuuDong(PetCardStateRow d)
    {
        if (d == null || DatabaseManager.Instance == null) return;
        DatabaseManager.Instance.SaveCardState(d.cardId, d.issued, d.held);
    }

    /// <summary>Số thẻ loại này đã phát và số đang nằm trong kho người chơi.</summary>
    public static int DaPhat(string maThe) => Dong(maThe).issued;
    public static int DangGiu(string maThe) => Dong(maThe).held;

    /// <summary>Còn hạn ngạch để phát</summary>
    public static bool ConHang(ItemData the)
    {
        if (the == null || !the.LaThePet()) return false;
        // Quota is checked against held, not issued, so selling a card back frees a slot. A
        // negative quota counts as zero.
        return Dong(the.name).held < Mathf.Max(0, the.cardQuota);
    }

    /// <summary>Còn lại bao nhiêu trước khi hết hạn ngạch.</summary>
    public static int ConLai(ItemData the)
    {
        if (the == null || !the.LaThePet()) return 0;
        return Mathf.Max(0, the.cardQuota - Dong(the.name).held);
    }

    /// <summary>Giá bán lại cho shop</summary>
    public static long GiaThuMua(ItemData the)
    {
        if (the == null || !the.LaThePet()) return 0;
        PetCardRarityUtil.KhoangGia(the.cardRarity, out long san, out long tran);
        int hanNgach = Mathf.Max(1, the.cardQuota);
        // Price rises linearly from floor to ceiling as held fills the quota. For Vang with quota
        // 10 and held 5: 20000 + (80000 - 20000) * 0.5 = 50000. Held above quota stays at the
        // ceiling, and a quota of 0 or less divides by 1.
        float tiLe = Mathf.Clamp01((float)Dong(the.name).held / hanNgach);
        return san + (long)((tran - san) * tiLe);
    }

    /// <summary>
    /// Nhả một tấm thẻ mới. Trả <c>false</c> khi hết hạn ngạch.
    /// <para>Tự cộng sổ và cất tại đây.</para>
    /// </summary>
    public static bool ThuPhatMotBan(ItemData the)
    {
        if (the == null || !the.LaThePet()) return false;
        PetCardStateRow d = Dong(the.name);
        // This is the same held-versus-quota test as ConHang. Issued counts every card ever handed
        // out and only grows here.
        if (d.held >= Mathf.Max(0, the.cardQuota)) return false;
        d.issued++;
        d.held++;
        LuuDong(d);
        return true;
    }

    /// <summary>
    /// Trao thẻ vào kho người chơi trong giới hạn hạn ngạch, báo cho máy khách. Trả lại số đã trao thật.
    /// Phần kho không nhận được thì hoàn lại vào sổ.
    /// </summary>
    public static int TraoTheCoHanNgach(PlayerStats st, ItemData the, int so)
    {
        // Inside this method, so is the requested count and hides the ledger field of the same
        // name.
        if (st == null || the == null || !the.LaThePet() || so <= 0) return 0;

        int da = 0;
        // Cards are issued one at a time so the loop stops exactly at the quota. With quota 10,
        // held 8 and so 5, da is 2.
        for (int i = 0; i < so; i++)
        {
            if (!ThuPhatMotBan(the)) break; // hết hạn ngạch
            da++;
        }
        if (da <= 0) return 0;

        // ServerAddItem returns how many the backpack took. The rest are refunded to the ledger
        // before the client hears about the ones that arrived.
        int nhan = st.ServerAddItem(the, da);
        for (int i = nhan; i < da; i++) HoanLaiMotBan(the); // kho không nhận thì trả hạn ngạch
        if (nhan > 0)
            st.TargetAddItemToBackpack(st.Owner, the, nhan);
        return Mathf.Max(0, nhan);
    }

    /// <summary>Trả lại một tấm thẻ đã nhả mà không trao được, để sổ khớp số thật.</summary>
    public static void HoanLaiMotBan(ItemData the)
    {
        if (the == null || !the.LaThePet()) return;
        PetCardStateRow d = Dong(the.name);
        // This undoes ThuPhatMotBan, so both counters drop. Both are clamped so neither can go
        // below zero.
        d.issued = Mathf.Max(0, d.issued - 1);
        d.held = Mathf.Max(0, d.held - 1);
        LuuDong(d);
    }

    /// <summary>
    /// Ghi nhận bán lại: thẻ rời kho người chơi, số đang giữ giảm và hạn ngạch mở lại.
    /// </summary>
    public static void GhiNhanBanLai(ItemData the, int soLuong)
    {
        if (the == null || !the.LaThePet() || soLuong <= 0) return;
        PetCardStateRow d = Dong(the.name);
        // Only held drops. Issued keeps counting cards that have left inventories, while the freed
        // quota can be issued again.
        d.held = Mathf.Max(0, d.held - soLuong);
        LuuDong(d);
    }

    /// <summary>Gán tay, dùng khi dọn test hoặc đối chiếu.</summary>
    public static void DatLaiSoLieu(string maThe, int issued, int held)
    {
        // Values are clamped at zero but are not checked against cardQuota.
        PetCardStateRow d = Dong(maThe);
        d.issued = Mathf.Max(0, issued);
        d.held = Mathf.Max(0, held);
        LuuDong(d);
    }

    /// <summary>
    /// Đếm lại số thẻ đang giữ từ các kho đã cất và sửa sổ cho khớp.
    /// Trả số loại thẻ đã sửa, chi tiết nằm trong <paramref name="baoCao"/>.
    /// </summary>
    public static int QuetLaiTuKho(out string baoCao)
    {
        baoCao = "";
        if (DatabaseManager.Instance == null)
        {
            baoCao = "Chưa có DatabaseManager.";
            return 0;
        }
        DamBaoDaNap();

        List<string> moi = DatabaseManager.Instance.LoadAllInventoryJson();
        if (moi == null) moi = new List<string>();

        // Đếm thẻ trong mọi kho
        Dictionary<string, int> SoKho = new Dictionary<string, int>();
        int KhoLoi = 0;
        foreach (string js in moi)
        {
            InventorySaveData inv = null;
            try { inv = JsonUtility.FromJson<InventorySaveData>(js); } catch { inv = null; }
            // Cards in an unreadable inventory are not counted, so their type can be set lower
            // than what players really hold.
            if (inv == null || inv.items == null) { KhoLoi++; continue; } // kho đọc không được thì bỏ qua

            foreach (InventoryItemData it in inv.items)
            {
                if (it == null || string.IsNullOrEmpty(it.itemName)) continue;
                ItemData item = ItemData.FindItem(it.itemName);
                if (item == null || !item.LaThePet()) continue;
                // An amount of zero or less still counts as one card.
                int n = Mathf.Max(1, it.amount);
                // Counted under the asset name, the same key the ledger uses, even though
                // inventories store itemName.
                SoKho[item.name] = (SoKho.TryGetValue(item.name, out int cu) ? cu : 0) + n;
            }
        }

        // So với sổ
        HashSet<string> gop = new HashSet<string>(SoKho.Keys);
        // Ledger types found in no inventory are included so their held drops to zero.
        foreach (string maThe in so.Keys) gop.Add(maThe);

        System.Text.StringBuilder ghiChu = new System.Text.StringBuilder();
        int suaLoi = 0;
        foreach (string maThe in gop)
        {
            int thuc = SoKho.TryGetValue(maThe, out int t) ? t : 0;
            // Only held is corrected here; issued is left as recorded.
            PetCardStateRow d = Dong(maThe);
            if (d.held == thuc) continue;

            ItemData it = ItemData.FindItem(maThe);
            string ten = it != null && !string.IsNullOrEmpty(it.itemName) ? it.itemName : maThe;
            // For example, "sổ ghi 7 → thật 4 (mở lại 3 suất)" is written when three recorded
            // cards are not found in any inventory.
            ghiChu.AppendLine($"  {ten}: sổ ghi {d.held} → thật {thuc}" + (thuc < d.held ? $"  (mở lại {d.held - thuc} suất)" : ""));
            d.held = thuc;
            LuuDong(d);
            suaLoi++;
        }

        baoCao = $"Quét {moi.Count} kho" + (KhoLoi > 0 ? $" ({KhoLoi} kho đọc không được, bỏ qua)" : "") + $" — sửa {suaLoi} loại thẻ."
               + (suaLoi > 0 ? "\n" + ghiChu.ToString().TrimEnd() : "");
        Debug.Log($"[PetCardMarket] {baoCao}");
        return suaLoi;
    }
}
