/*
 * Picks a random spot in a loaded scene for a buried item, sorting the scene's tilemaps by object
 * name. ChonDiem gathers ground and blocking tilemaps and builds one world-space box around all
 * ground tiles. It then samples up to 800 points inside that box, snapping each to a cell centre
 * of the first ground tilemap. HopLe accepts a point only if every offset in a square around it
 * lies on ground and on no blocking tile, and no solid collider from the same scene sits within
 * 0.8 units.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;

// Que Dò Của Thợ Đào — dữ liệu chuỗi NV phụ 3 (đào hũ bạc chôn ở Đồng Đất).
public static class NhiemVu12DuLieu
{
    public const string TEN = "Que Dò Của Thợ Đào";
    public const string NGUOI_GIAO = "NPC_Digger";
    public const string TEN_NGUOI_GIAO = "Thợ Đào";
    public const string SCENE = "Land";
    public const string TEN_HU = "Hũ Bạc Của Thợ Đào";
    public const int SO_COC = 12;

    public static readonly string[] LOI_GIAO = {
        "Hồi trẻ tôi cũng mê đào lắm. Có lần đào được một hũ bạc, sợ bị trộm nên đem chôn lại ở Đồng Đất...",
        "...rồi quên béng mất chỗ chôn. Mấy chục năm rồi, giờ có đứng ngay trên nó tôi cũng chẳng nhận ra.",
        "Cầm lấy cây que dò này. Đứng chỗ nào nó cũng rung báo còn bao nhiêu bước nữa tới hũ, nhưng chẳng chỉ hướng đâu. Ngày xưa thầy tôi dò ba chỗ là đoán ra.",
        "Que yếu pin rồi, mỗi lần chỉ dò được vài lượt, đào hụt cũng mất một lượt. Hết lượt thì về đây tôi sạc cho. Chỗ nào dò rồi tôi cắm cọc ghi số cho mà nhớ.",
    };
    public static readonly string[] LOI_KET = {
        "Bạc trong hũ thì tôi giữ làm vốn mua máy đào mới. Còn phần này là của cháu, coi như tiền công đi dò.",
        "À này, sáng nay Quản Giáo hớt hải đi tìm người giúp. Nghe đâu trên Thành Phố có chuyện lạ lắm, cháu ghé ông ấy xem sao.",
    };
    public const string LOI_DANG = "Hũ bạc nằm đâu đó trên ĐỒNG ĐẤT. Đứng đâu cũng bấm \"Dò\" được, que báo còn bao nhiêu bước. Dò vài chỗ rồi tự khoanh vùng, đúng chỗ thì bấm \"Đào\".";
    public const string LOI_HET_LUOT = "Que hết pin rồi à? Đưa đây tôi sạc. Hũ vẫn nằm chỗ cũ, mấy cái cọc cháu cắm vẫn đúng đấy.";
    public const string LOI_CO_HU = "Trời ơi, đúng cái hũ này! Nắp còn buộc dây gai tôi thắt năm ấy. Cháu giỏi quá!";
    public const string LOI_DA_XONG = "Cây que dò tôi treo trên tường rồi. Đào bằng máy vẫn sướng hơn!";

    /// <summary>
    /// Chọn một điểm trong Land để giấu hũ — nghiêm ngặt: phải là NỀN ĐẤT thật
    /// (tilemap "NenDat"), mep ô quanh đều là nền đất, không có nước,
    /// không cây cối/vật cản. Không đạt hết số lần thử thì trả false.
    /// </summary>
    public static bool ChonDiem(Scene canh, int mep, out Vector2 diem)
    {
        diem = Vector2.zero;
        // Without a valid, loaded scene there are no root objects to scan, so the out value stays
        // at zero and false is returned.
        if (!canh.IsValid() || !canh.isLoaded) return false;
        var dat = new System.Collections.Generic.List<Tilemap>();
        var chan = new System.Collections.Generic.List<Tilemap>();
        // Inactive children are included, so disabled tilemaps still count.
        foreach (var root in canh.GetRootGameObjects())
            foreach (var t in root.GetComponentsInChildren<Tilemap>(true))
            {
                string n = t.gameObject.name.ToLowerInvariant();
                // Blocking wins: a tilemap with a TilemapCollider2D or a blocking word in its name
                // goes to chan and skips the ground check, even if its name also contains nendat.
                if (t.GetComponent<TilemapCollider2D>() != null
                    || n.Contains("vatcan") || n.Contains("nuoc") || n.Contains("water") || n.Contains("vungcam"))
                { chan.Add(t); continue; }
                if (n.Contains("nendat")) dat.Add(t);
            }
        if (dat.Count == 0) return false;
        bool coKhung = false;
        Bounds khung = default;
        foreach (var t in dat)
        {
            var bounds = t.cellBounds;
            // Empty tilemaps are skipped; if every ground tilemap is empty, no box exists and
            // false is returned below.
            if (bounds.size.x <= 0 || bounds.size.y <= 0) continue;
            var min = t.CellToWorld(bounds.min);
            var max = t.CellToWorld(bounds.max);
            // CellToWorld of the exclusive max cell gives the far corner, so this box spans the
            // tilemap's full cell area; z is fixed at 1 because only x and y are sampled.
            var r = new Bounds((min + max) / 2f, new Vector3(Mathf.Abs(max.x - min.x), Mathf.Abs(max.y - min.y), 1f));
            if (!coKhung) { khung = r; coKhung = true; } else khung.Encapsulate(r);
        }
        if (!coKhung) return false;
        // A negative margin is clamped to zero, which makes HopLe test only the point itself.
        mep = Mathf.Max(0, mep);
        for (int tay = 0; tay < 800; tay++)
        {
            var p = new Vector3(UnityEngine.Random.Range(khung.min.x, khung.max.x), UnityEngine.Random.Range(khung.min.y, khung.max.y), 0f);
            var o = dat[0].WorldToCell(p);
            // Snapping to the cell centre keeps the chosen spot aligned to the first ground
            // tilemap's grid, whichever ground tilemap covers it.
            p = dat[0].GetCellCenterWorld(o);
            p.z = 0f;
            if (HopLe(p, mep, dat, chan, canh))
            { diem = p; return true; }
        }
        return false;
    }

    private static bool HopLe(Vector3 p, int mep, System.Collections.Generic.List<Tilemap> dat,
        System.Collections.Generic.List<Tilemap> chan, Scene canh)
    {
        // Offsets step by one world unit, so a margin of 1 checks 9 points and a margin of 2
        // checks 25; each must hit ground on some tilemap and no tile on any blocking one.
        for (int dx = -mep; dx <= mep; dx++)
            for (int dy = -mep; dy <= mep; dy++)
            {
                var q = p + new Vector3(dx, dy, 0f);
                bool coDat = false;
                foreach (var t in dat)
                    if (t.HasTile(t.WorldToCell(q))) { coDat = true; break; }
                if (!coDat) return false;          // phải là đất trọn vẹn
                foreach (var t in chan)
                    if (t.HasTile(t.WorldToCell(q))) return false; // tránh nước/vật cản/vùng cấm
            }
        // Trigger colliders and colliders belonging to other scenes are ignored.
        foreach (var h in Physics2D.OverlapCircleAll(p, 0.8f))
            if (h != null && !h.isTrigger && h.gameObject.scene == canh) return false; // vật cản/cây
        return true;
    }
}
