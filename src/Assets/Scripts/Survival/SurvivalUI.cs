using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Giấu mọi Canvas không cần dùng trong Survival, rồi trả lại đúng trạng thái cũ.
/// </summary>
public static class SurvivalUIHider
{
    /// <summary>
    /// Matched by exact GameObject name, and only among direct children of root Canvases.
    /// </summary>
    static readonly HashSet<string> GIU_LAI = new HashSet<string>
    {
        "SurvivalHUD", "SurvivalBagPanel", "SurvivalResultPanel", "SurvivalNpcPanel"
    };

    static readonly List<Luu> daCat = new List<Luu>();
    static bool dangCat;

    /// <summary>
    /// Cắt NGAY LÚC NÀY. Mọi mục con đang hiện của các Canvas gốc đều bị ẩn
    /// (trừ panel của ta).
    ///
    /// <b>CanvasGroup, không SetActive</b>: alpha về 0, không bấm được,
    /// không chặn raycast; trạng thái cũ được giữ lại để trả.
    /// </summary>
    public static void Cat()
    {
        // A second call before TraLai is ignored, so the saved states are not overwritten with the
        // already-hidden alpha 0.
        if (dangCat) return;
        dangCat = true;

        daCat.Clear();
        foreach (Canvas c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        {
            // Nested Canvases are skipped. They are covered through the child of the root they sit
            // under.
            if (c == null || c.transform.parent != null) continue;
            foreach (Transform con in c.transform)
            {
                GameObject go = con.gameObject;
                // Inactive children are not recorded, so TraLai never touches them.
                if (!go.activeSelf || GIU_LAI.Contains(go.name)) continue;

                CanvasGroup cg = go.GetComponent<CanvasGroup>();
                // An added CanvasGroup stays after TraLai. Its defaults are what get restored.
                if (cg == null) cg = go.AddComponent<CanvasGroup>();
                daCat.Add(new Luu { cg = cg, alpha = cg.alpha,
                                    bam = cg.interactable, chan = cg.blocksRaycasts });
                cg.alpha = 0f;
                cg.interactable = false;
                cg.blocksRaycasts = false;
            }
        }
    }

    /// <summary>
    /// Trả lại đúng alpha, tương tác, raycast cũ — KHÔNG đụng SetActive.
    /// </summary>
    public static void TraLai()
    {
        foreach (Luu l in daCat)
        {
            // Objects destroyed in the meantime are skipped.
            if (l.cg == null) continue;
            l.cg.alpha = l.alpha;
            l.cg.interactable = l.bam;
            l.cg.blocksRaycasts = l.chan;
        }
        daCat.Clear();
        dangCat = false;
    }

    private struct Luu
    {
        public CanvasGroup cg;
        public float alpha;
        public bool bam;
        public bool chan;
    }
}
