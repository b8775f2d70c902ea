/*
 * Collects every TextMeshPro component whose text changes while this object is enabled, and in
 * LateUpdate replaces each text with L.T of it when L.HienTai is not NgonNgu.vi and L.CoBanDich
 * accepts it. cauGoc keeps the text as it was before the write, and daGhi keeps the text written.
 * This lets the change event raised by its own write be recognised and skipped. DichLaiTatCa
 * applies L.T again to every stored original, then handles scene texts not yet tracked.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class ChuTuDich : MonoBehaviour
{
    private static ChuTuDich inst;
    private readonly HashSet<TMP_Text> choXuLy = new HashSet<TMP_Text>();
    private readonly List<TMP_Text> tam = new List<TMP_Text>();
    private readonly Dictionary<TMP_Text, string> cauGoc = new Dictionary<TMP_Text, string>();
    private readonly Dictionary<TMP_Text, string> daGhi = new Dictionary<TMP_Text, string>();
    private readonly HashSet<TMP_Text> laONhap = new HashSet<TMP_Text>();
    private readonly HashSet<TMP_Text> khongPhaiONhap = new HashSet<TMP_Text>();

    /// <summary>
    /// Only one persistent instance is created, and it survives scene loads; later calls return at
    /// once.
    /// </summary>
    public static void TaoNeuChuaCo()
    {
        if (inst != null) return;
        GameObject go = new GameObject("[ChuTuDich]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<ChuTuDich>();
    }

    void OnEnable() { TMPro_EventManager.TEXT_CHANGED_EVENT.Add(KhiDoiChu); }
    void OnDisable() { TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(KhiDoiChu); }

    void KhiDoiChu(Object o)
    {
        if (o is TMP_Text t) choXuLy.Add(t);
    }

    void LateUpdate()
    {
        // The set is copied and cleared first, because XuLy assigns t.text, which can raise the
        // event again during the loop.
        if (choXuLy.Count == 0) return;
        tam.Clear();
        tam.AddRange(choXuLy);
        choXuLy.Clear();
        for (int i = 0; i < tam.Count; i++) XuLy(tam[i]);
    }

    private void XuLy(TMP_Text t)
    {
        if (t == null) return;
        string T = t.text;

        if (!L.DaCoFontCJK && L.CoChuCJK(T)) L.DamBaoFontCJK();

        if (daGhi.TryGetValue(t, out var ghi) && ghi == T) return;

        // Any other text means the component received new content, so its stored original is
        // dropped before deciding again.
        cauGoc.Remove(t);
        daGhi.Remove(t);

        if (L.HienTai == NgonNgu.vi || string.IsNullOrEmpty(T)) return;
        if (LaONhap(t)) return;
        if (!L.CoBanDich(T)) return;

        string kq = L.T(T);
        cauGoc[t] = T;
        daGhi[t] = kq;
        t.text = kq;
    }

    private bool LaONhap(TMP_Text t)
    {
        if (laONhap.Contains(t)) return true;
        if (khongPhaiONhap.Contains(t)) return false;
        // Counts only the text component of an enclosing TMP_InputField as input; the result is
        // cached per component.
        TMP_InputField inf = t.GetComponentInParent<TMP_InputField>(true);
        bool onhap = inf != null && inf.textComponent == t;
        if (onhap) laONhap.Add(t); else khongPhaiONhap.Add(t);
        return onhap;
    }

    public static void DichLaiTatCa()
    {
        if (inst == null) TaoNeuChuaCo();
        inst.DichLai();
    }

    private void DichLai()
    {
        var da = new List<KeyValuePair<TMP_Text, string>>(cauGoc);
        for (int i = 0; i < da.Count; i++)
        {
            TMP_Text t = da[i].Key;
            if (t == null) { cauGoc.Remove(t); daGhi.Remove(t); continue; }
            string kq = L.T(da[i].Value);
            daGhi[t] = kq;
            t.text = kq;
            // Under NgonNgu.vi, the component is written once more and then no longer tracked.
            if (L.HienTai == NgonNgu.vi) { cauGoc.Remove(t); daGhi.Remove(t); }
        }

        if (L.HienTai != NgonNgu.vi)
        {
            var moi = FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < moi.Length; i++)
                if (moi[i] != null && !cauGoc.ContainsKey(moi[i])) XuLy(moi[i]);
        }

        laONhap.RemoveWhere(x => x == null);
        khongPhaiONhap.RemoveWhere(x => x == null);
    }
}
