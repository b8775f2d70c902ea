/*
 * Builds four child sprite layers, each with its own Animator, and fills them from item names to
 * show a character with outfit, wing, aura and title animations. Dung assigns a controller and a
 * start state to each layer. LateUpdate plays each armed state once from its start, and OnEnable
 * re-arms those states.
 */
using UnityEngine;

public class TuongNhanVat : MonoBehaviour
{
    private class Lop
    {
        public SpriteRenderer sr;
        public Animator anim;
        public string trangThai;
        public bool canPlay;
    }

    Lop haoRaldavex, canh, than, danhHieu;

    /// <summary>
    /// Runs once, guarded by than. The layers get orders from the base to base+3, so with base 1,
    /// HaoRaldavex draws at 1, under Canh at 2, Than at 3 and DanhHieu at 4.
    /// </summary>
    public void KhoiTao(int thuTuGoc)
    {
        if (than != null) return;
        haoRaldavex = TaoLop("HaoRaldavex", new Vector2(0f, -0.4f), thuTuGoc);
        canh     = TaoLop("Canh",     new Vector2(0f, 0.1f), thuTuGoc + 1);
        than     = TaoLop("Than",     Vector2.zero, thuTuGoc + 2);
        danhHieu = TaoLop("DanhHieu", new Vector2(0f, 1.2f), thuTuGoc + 3);
    }

    Lop TaoLop(string ten, Vector2 viTri, int thuTu)
    {
        var go = new GameObject(ten);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = viTri;
        var l = new Lop { sr = go.AddComponent<SpriteRenderer>(), anim = go.AddComponent<Animator>() };
        l.sr.sortingOrder = thuTu;
        l.anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        return l;
    }

    public void DatLopVe(int idLop)
    {
        foreach (var l in new[] { haoRaldavex, canh, than, danhHieu })
            if (l != null) l.sr.sortingLayerID = idLop;
    }

    public void Dung(int gioiTinh, string trangPhuc, string tenCanh, string tenHaoRaldavex, string tenDanhHieu)
    {
        // KhoiTao(1) only takes effect on first use; an earlier call keeps its own base order.
        KhoiTao(1);
        var cfg = ThanhTuuConfig.Lay();
        // A value of 1 uses hinhNu when it is set, otherwise hinhNam. A missing config leaves no
        // fallback, and a found outfit item with its own controller overrides both.
        RuntimeAnimatorController ctrlNguoi = cfg != null
            ? (gioiTinh == 1 && cfg.hinhNu != null ? cfg.hinhNu : cfg.hinhNam) : null;

        var itemTrangPhuc = string.IsNullOrEmpty(trangPhuc) ? null : ItemData.FindItem(trangPhuc);
        Gan(than, itemTrangPhuc != null && itemTrangPhuc.outfitAnimator != null
            ? itemTrangPhuc.outfitAnimator : ctrlNguoi, "Idle_Down");

        var itemCanh = string.IsNullOrEmpty(tenCanh) ? null : ItemData.FindItem(tenCanh);
        Gan(canh, itemCanh != null ? itemCanh.wingAnimator : null, "Wing_Thang");

        var itemHQ = string.IsNullOrEmpty(tenHaoRaldavex) ? null : ItemData.FindItem(tenHaoRaldavex);
        // An empty state name means these two layers are never played explicitly and run from the
        // controller's default state.
        Gan(haoRaldavex, itemHQ != null ? itemHQ.auraAnimator : null, "");

        var itemDH = string.IsNullOrEmpty(tenDanhHieu) ? null : ItemData.FindItem(tenDanhHieu);
        Gan(danhHieu, itemDH != null ? itemDH.titleAnimator : null, "");
    }

    static void Gan(Lop l, RuntimeAnimatorController ctrl, string trangThai)
    {
        l.anim.runtimeAnimatorController = ctrl;
        // Without a controller the last frame would stay visible, so the sprite is cleared.
        if (ctrl == null) l.sr.sprite = null;
        l.trangThai = trangThai;
        l.canPlay = ctrl != null && !string.IsNullOrEmpty(trangThai);
    }

    void OnEnable()
    {
        foreach (var l in new[] { haoRaldavex, canh, than, danhHieu })
            if (l != null && l.anim.runtimeAnimatorController != null && !string.IsNullOrEmpty(l.trangThai))
                l.canPlay = true;
    }

    void LateUpdate()
    {
        foreach (var l in new[] { haoRaldavex, canh, than, danhHieu })
        {
            if (l == null || !l.canPlay) continue;
            if (!l.anim.isActiveAndEnabled) continue;

            // The flag is cleared before playing so a missing state or an exception is not retried
            // every frame; HasState skips names the controller lacks.
            l.canPlay = false;
            try
            {
                if (l.anim.HasState(0, Animator.StringToHash(l.trangThai)))
                    l.anim.Play(l.trangThai, 0, 0f);
            }
            catch { }
        }
    }
}
