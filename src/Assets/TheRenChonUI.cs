using System;
using UnityEngine;

/// <summary>
/// Hỏi dùng Thẻ Thợ Rèn trước khi đập (NPC_UpgradeEquipment): ba lô có thẻ thì hiện bảng chọn
/// (mỗi loại đang có một nút + "Không dùng thẻ"); không có thẻ nào thì gửi luôn (mã 0).
/// </summary>
public static class TheRenChonUI
{
    private static GameObject bang;

    /// <summary>Gọi <paramref name="gui"/>(mã thẻ) — ngay nếu không có thẻ, hoặc sau khi người chơi chọn.</summary>
    public static void HoiNeuCo(bool dungKimCuong, float tiLe, Action<int> gui)
    {
        if (gui == null) return;
        DongNeuDangMo();
        InventoryManager kho = InventoryManager.Instance;
        var coThe = new System.Collections.Generic.List<LoaiTheRen>();
        foreach (LoaiTheRen loai in Enum.GetValues(typeof(LoaiTheRen)))
        {
            if (loai == LoaiTheRen.KhongPhai || (loai == LoaiTheRen.BaoHiem && dungKimCuong)) continue;
            ItemData the = TheRen.Item(loai);
            if (the != null && kho != null && kho.GetItemCount(the.itemName) > 0) coThe.Add(loai);
        }
        if (coThe.Count == 0) { gui(0); return; }

        Vector2 co = new Vector2(760f, 220f + 90f * coThe.Count);
        RectTransform khung = GiaoDienChung.DungBang(null, "BangChonTheRen", L.T("Dùng thẻ rèn?"), co, 960, DongNeuDangMo, out bang);
        GiaoDienChung.Chu(khung, "TiLe", L.F("Tỷ lệ thành công hiện tại: {0:0.#}%", tiLe),
            new Vector2(0f, co.y / 2f - 130f), new Vector2(640f, 44f), 26f, GiaoDienChung.NAU);
        float y = co.y / 2f - 210f;
        foreach (LoaiTheRen loai in coThe)
        {
            int ma = (int)loai;
            GiaoDienChung.NutVang(khung, "The" + ma, L.T(TheRen.TenHien(loai)), new Vector2(0f, y), new Vector2(480f, 76f), 26f, out _)
                .onClick.AddListener(() => { DongNeuDangMo(); gui(ma); });
            y -= 90f;
        }
        GiaoDienChung.NutVang(khung, "KhongDung", L.T("Không dùng thẻ"), new Vector2(0f, y), new Vector2(480f, 76f), 26f, out _)
            .onClick.AddListener(() => { DongNeuDangMo(); gui(0); });
    }

    public static void DongNeuDangMo()
    {
        if (bang != null) UnityEngine.Object.Destroy(bang);
        bang = null;
    }
}
