// The memorial land's (Đất Kỷ Niệm) content: the client's plot renderer (DatKyNiemCanh) with its tilemaps in the "DatKyNiem" map; the
// animal prefab its animal table (Resources/DatKyNiem/BangVatNuoiNhe) names, with the AnimalAI figures the land reads; in the first
// scene, the HUD button that opens the land's board.
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

public static partial class Scenes
{
    static void MemorialLand(string scene)
    {
        if (scene == "DatKyNiem")
        {
            var canh = new GameObject("DatKyNiemCanh");
            foreach (string ten in new[] { "Tilemap_NenDat", "Lop_San", "Lop_TrangTri", "Lop_VatCan", "Lop_XemTruoc" })
                new GameObject(ten, typeof(Tilemap)).transform.SetParent(canh.transform, false);
            canh.AddComponent<DatKyNiemCanh>();
        }
        if (scene != First) return;
        // The HUD button that opens the land's overview board (DatKyNiemHUD: sold plots, buy, enter, go back).
        Button(Hud("DatKyNiemHUDCanvas"), "NutDatKyNiem").onClick.AddListener(DatKyNiemHUD.MoBang);
        // The table is kept by the game (a static cache) from one start to the next, the prefab is not: give it a live one.
        foreach (var a in BangVatNuoiNhe.Lay().danhSach)
            if (a.prefab == null || a.prefab.GetComponent<AnimalAI>() == null) a.prefab = GaTrang();
    }

    static GameObject GaTrang()
    {
        var ga = PlayerLoopStandIn.CreatePrefab("GaTrang", typeof(SpriteRenderer));   // its picture: a tap on it finds it
        var ai = ga.AddComponent<AnimalAI>();
        ai.goodHarvestItem = Resources.Load<ItemData>("Items/Trứng Gà");
        ai.poorHarvestItem = Resources.Load<ItemData>("Items/Trứng Gà Lép");
        ai.finalDropItem = Resources.Load<ItemData>("Items/Iteam_thitga");
        ai.maxHarvests = 2;
        ai.daysToAdult = 1;
        ai.daysPerProduct = 1;
        ai.poorItemChanceWhenSad = 100f;
        return ga;
    }
}
