using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Bùa yểm của nhiệm vụ 32 ở máy người chơi: giữ danh sách vật (trong BoBuaNv32) đang bị yểm cùng hiệu ứng,
/// đặt một lớp lấp lánh lên vùng của vật, tìm vật dưới chỗ người chơi chạm và gỡ bùa khi server báo đã giải.
/// </summary>
public class BuaLangNv32 : MonoBehaviour
{
    /// <summary>
    /// Key is the object id in BoBuaNv32, value is its effect. lop holds only the overlays that
    /// could be drawn, so an id can be in hieu without an overlay.
    /// </summary>
    readonly Dictionary<int, int> hieu = new Dictionary<int, int>();     // vật đang yểm → hiệu ứng
    readonly Dictionary<int, GameObject> lop = new Dictionary<int, GameObject>();
    static Sprite nen;

    static Sprite Nen()
    {
        var t = Texture2D.whiteTexture;
        // pixelsPerUnit equals the texture width, so the sprite is 1 world unit square and
        // localScale sets its size directly. It is built once and shared.
        if (nen == null) nen = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), t.width);
        return nen;
    }

    public static BuaLangNv32 Tao(Transform cha)
    {
        var go = new GameObject("BuaLang_NV32");
        go.transform.SetParent(cha, false);
        return go.AddComponent<BuaLangNv32>();
    }

    /// <summary>Còn vật đang yểm ở scene người chơi đang đứng không.</summary>
    public bool CoVatDangYem
    {
        get
        {
            var bo = BoBuaNv32.Lay();
            var me = PlayerStats.Instance;
            if (bo == null || me == null) return false;
            foreach (int v in hieu.Keys)
            {
                var vat = bo.LayVat(v);
                if (vat != null && vat.scene == me.gameObject.scene.name) return true;
            }
            return false;
        }
    }

    /// <summary>Dàn lại bùa theo gói trạng thái (null = gỡ hết).</summary>
    public void DatDe(IList<int> vat, IList<int> hieuUng, IList<int> xong)
    {
        // Every call starts from nothing. A null list leaves no overlays and no active objects.
        foreach (var g in lop.Values) if (g != null) Destroy(g);
        lop.Clear(); hieu.Clear();
        if (vat == null || hieuUng == null) return;
        var bo = BoBuaNv32.Lay();
        // Objects and effects are paired by index. Extra entries in the longer list are ignored.
        for (int i = 0; i < vat.Count && i < hieuUng.Count; i++)
        {
            // Objects in xong are already cleared and get no overlay.
            if (xong != null && xong.Contains(vat[i])) continue;
            hieu[vat[i]] = hieuUng[i];
            var v = bo != null ? bo.LayVat(vat[i]) : null;
            if (v == null) continue;
            var go = new GameObject("Yem" + vat[i]);
            go.transform.SetParent(transform, false);
            go.transform.position = v.tam;
            // A 0.1 floor keeps a zero-size object from getting an invisible, degenerate overlay.
            go.transform.localScale = new Vector3(Mathf.Max(0.1f, v.co.x), Mathf.Max(0.1f, v.co.y), 1f);
            int h = hieuUng[i];
            go.transform.rotation = Quaternion.Euler(0f, 0f, h == NhiemVu32DuLieu.HU_LON_NGUOC ? 180f : h == NhiemVu32DuLieu.HU_NAM_NGANG ? 90f : 0f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = Nen();
            sr.color = h == NhiemVu32DuLieu.HU_MO ? NhiemVu32DuLieu.MAU_MO : NhiemVu32DuLieu.MauNhuom(vat[i]);
            lop[vat[i]] = go;
        }
    }

    /// <summary>Vật đang yểm nằm dưới điểm <paramref name="the"/> (toạ độ thế giới) trong scene; -1 nếu không có.</summary>
    public int TimVat(Vector3 the, Scene scene)
    {
        var bo = BoBuaNv32.Lay();
        if (bo == null) return -1;
        foreach (int v in hieu.Keys)
        {
            var vat = bo.LayVat(v);
            if (vat == null || vat.scene != scene.name) continue;
            Vector2 lech = (Vector2)the - vat.tam;
            // Axis-aligned box test with co as full width and height. The overlay's rotation is
            // not considered. The first match in dictionary order wins.
            if (Mathf.Abs(lech.x) <= vat.co.x / 2f && Mathf.Abs(lech.y) <= vat.co.y / 2f) return v;
        }
        return -1;
    }

    public void GiaiBua(int vat)
    {
        // Unknown ids are harmless, since both Remove calls ignore missing keys.
        hieu.Remove(vat);
        if (lop.TryGetValue(vat, out var go) && go != null) Destroy(go);
        lop.Remove(vat);
    }
}
