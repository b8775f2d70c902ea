/*
 * Shows floating text above a player for changes in health, XP, coins and diamonds, read from a
 * PlayerStats on the same object. Until BatSau has been called and its 1.5-second delay has
 * passed, each LateUpdate only copies the current values into snapshot fields, so nothing from
 * spawning or loading is shown. After activation, any difference from the snapshot opens a
 * 0.12-second gathering window. When it closes, VeChenhLech queues labels for the changed values
 * and takes a new snapshot. Queued labels are released one at a time, then rise and fade, and
 * their GameObjects are kept in a pool for reuse.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

public class ChuNoiTrenDau : MonoBehaviour
{
    /// <summary>
    /// GIAY_GOM is both the gathering window in seconds and, in ChoBay, a threshold on normalized
    /// progress; CAO_DAU is only used when no HieuUngDau child was found.
    /// </summary>
    private const float GIAY_CHO_BAT = 1.5f, GIAY_GOM = 0.12f, GIAY_XEP = 0.18f, CAO_DAU = 1.35f;
    private GameFontRef cfg;
    private PlayerStats st;
    private bool daBat;
    /// <summary>
    /// xpTong is cumulative XP across all levels, so a level change still gives a true difference;
    /// if XpLenCap(1) is 100, level 2 with 90 XP snapshots as 190.
    /// </summary>
    private double xpTong;
    private float mau, mauMax;
    private int xu, kc;
    /// <summary>
    /// -1 means unset: batLuc stays -1 until BatSau, and veLuc is -1 whenever no gathering window
    /// is open; nhaTiepLuc is the earliest release time for the next queued label.
    /// </summary>
    private float batLuc = -1f, veLuc = -1f, nhaTiepLuc;
    private Transform dau;
    private class Chu
    {
        public GameObject go;
        public TextMeshPro chu;
        public float sinhLuc;
        public Color mau;
    }
    /// <summary>
    /// dangBay holds animating labels, roi holds inactive ones ready for reuse, and hangCho holds
    /// texts waiting to be released.
    /// </summary>
    private readonly List<Chu> dangBay = new List<Chu>();
    private readonly List<Chu> roi = new List<Chu>();
    private readonly Queue<(string ch, Color mau)> hangCho = new Queue<(string, Color)>();

    private float GiaySong => cfg != null ? Mathf.Max(0.3f, cfg.giaySongChuNoi) : 1.3f;
    private float BayLen => cfg != null ? cfg.doCaoBayChuNoi : 0.9f;

    private void Awake()
    {
        st = GetComponent<PlayerStats>();
        cfg = GameFontRef.Lay();
        foreach (var t in GetComponentsInChildren<Transform>(true))
            if (t.name == "HieuUngDau") { dau = t; break; }
        GhiNhan();
    }

    public void BatSau()
    {
        // Each call moves activation to 1.5 seconds from now, but once daBat is true, calling it
        // again has no effect.
        batLuc = Time.time + GIAY_CHO_BAT;
    }

    private void OnDisable()
    {
        // Returns every animating label to the pool and drops pending texts, so re-enabling never
        // resumes stale labels.
        foreach (var b in dangBay) if (b.go != null) b.go.SetActive(false);
        roi.AddRange(dangBay);
        dangBay.Clear();
        hangCho.Clear();
    }

    private void OnDestroy()
    {
        // Labels are created as separate root objects in LayRoi, so they are not destroyed along
        // with this object unless destroyed here.
        foreach (var b in dangBay) if (b.go != null) Destroy(b.go);
        foreach (var b in roi) if (b.go != null) Destroy(b.go);
    }

    private static double TongXp(int cap, float xp)
    {
        double t = 0; for (int i = 1; i < cap; i++) t += PlayerStats.XpLenCap(i);
        return t + xp;
    }

    private void GhiNhan()
    {
        if (st == null) return;
        xpTong = TongXp(st.currentLevel.Value, st.currentXP.Value);
        mau = st.currentHealth.Value;
        mauMax = st.syncMaxHealth.Value;
        xu = st.coins.Value;
        kc = st.diamonds.Value;
    }

    private void LateUpdate()
    {
        if (st == null) return;
        if (!daBat)
        {
            GhiNhan();
            if (batLuc > 0f && Time.time >= batLuc)
            {
                daBat = true;
                GhiNhan();
            }
            return;
        }

        // This uses exact equality, so even a tiny change opens a window; VeChenhLech rounds
        // before deciding what to show.
        bool bien = st.currentHealth.Value != mau || st.syncMaxHealth.Value != mauMax
                    || st.coins.Value != xu || st.diamonds.Value != kc
                    || TongXp(st.currentLevel.Value, st.currentXP.Value) != xpTong;
        // The window opens only once, so changes within the next 0.12 seconds are merged: two
        // quick 5-coin pickups show as a single +10 label.
        if (bien && veLuc < 0f) veLuc = Time.time + GIAY_GOM;
        if (veLuc > 0f && Time.time >= veLuc) { veLuc = -1f; VeChenhLech(); }

        NhaHangCho();
        ChoBay();
    }

    private void VeChenhLech()
    {
        // With effects off nothing is queued, but the snapshot is still refreshed at the end, so
        // skipped changes never appear later.
        bool tat = !EffectsSettings.Enabled;

        float dMau = st.currentHealth.Value - mau;
        bool doiToiDa = !Mathf.Approximately(st.syncMaxHealth.Value, mauMax);
        // Rounded to whole points, so a change of 0.4 shows nothing, yet the final GhiNhan still
        // absorbs it.
        int dSk = Mathf.RoundToInt(dMau);
        string nSk = cfg != null ? cfg.nhanSucKhoe : "SK";
        string nXp = cfg != null ? cfg.nhanXp : "XP";
        string nXu = cfg != null ? cfg.nhanXu : "Xu";
        string nKc = cfg != null ? cfg.nhanKimCuong : "KC";
        if (!tat && !doiToiDa && dSk != 0)
            Them((dSk > 0 ? "+" : "-") + So(Mathf.Abs(dSk)) + " " + nSk,
                dSk > 0 ? (cfg != null ? cfg.mauHoiSucKhoe : new Color(1f, 0.55f, 0.75f))
                        : (cfg != null ? cfg.mauMatSucKhoe : new Color(1f, 0.32f, 0.32f)));

        long dXp = (long)System.Math.Round(TongXp(st.currentLevel.Value, st.currentXP.Value) - xpTong);
        if (!tat && dXp != 0)
            Them((dXp > 0 ? "+" : "-") + So(System.Math.Abs(dXp)) + " " + nXp,
                dXp > 0 ? (cfg != null ? cfg.mauCongXp : new Color(0.35f, 1f, 0.35f))
                        : (cfg != null ? cfg.mauTruXp : new Color(1f, 0.6f, 0.25f)));

        long dXu = (long)st.coins.Value - xu;
        if (!tat && dXu != 0)
            Them((dXu > 0 ? "+" : "-") + So(System.Math.Abs(dXu)) + " " + nXu,
                cfg != null ? cfg.mauXu : new Color(1f, 0.86f, 0.25f));

        long dKc = (long)st.diamonds.Value - kc;
        if (!tat && dKc != 0)
            Them((dKc > 0 ? "+" : "-") + So(System.Math.Abs(dKc)) + " " + nKc,
                cfg != null ? cfg.mauKimCuong : new Color(0.45f, 0.9f, 1f));

        GhiNhan();
    }

    /// <summary>
    /// Groups digits with the current culture and turns commas into dots, e.g. 1234567 becomes
    /// 1.234.567 where the culture groups with commas.
    /// </summary>
    private static string So(long n) => n.ToString("#,0").Replace(',', '.');

    private void Them(string ch, Color mau)
    {
        // The check runs before enqueueing, so at most 13 texts wait, and any text after that is
        // dropped.
        if (hangCho.Count > 12) return;
        hangCho.Enqueue((ch, mau));
    }

    private void NhaHangCho()
    {
        // Releases at most one label per frame, then waits 0.18 seconds, so four queued labels
        // appear at 0, 0.18, 0.36 and 0.54 seconds.
        if (hangCho.Count == 0 || Time.time < nhaTiepLuc) return;
        var (ch, mau) = hangCho.Dequeue();
        nhaTiepLuc = Time.time + GIAY_XEP;
        Chu b = LayRoi();
        b.chu.text = ch;
        b.mau = mau;
        b.sinhLuc = Time.time;
        b.go.SetActive(true);
        dangBay.Add(b);
    }

    private void ChoBay()
    {
        Vector3 goc = dau != null
            ? new Vector3(transform.position.x, dau.position.y + 0.15f, transform.position.z)
            : transform.position + new Vector3(0f, CAO_DAU, 0f);

        // The loop runs backwards so RemoveAt does not skip the following label.
        for (int i = dangBay.Count - 1; i >= 0; i--)
        {
            Chu b = dangBay[i];
            float tien = (Time.time - b.sinhLuc) / GiaySong;
            if (b.go == null || tien >= 1f)
            {
                if (b.go != null) b.go.SetActive(false);
                dangBay.RemoveAt(i);
                roi.Add(b);
                continue;
            }

            float trai = 1f - tien;
            // Ease-out rise: with height 0.9 at progress 0.5, the offset is 0.9 × (1 − 0.25) =
            // 0.675.
            float nhoLen = BayLen * (1f - trai * trai);
            // Short pop: the label starts at scale 1 + 0.12 × 3 = 1.36 and shrinks linearly to 1
            // by progress 0.12.
            float phong = tien < GIAY_GOM ? 1f + (GIAY_GOM - tien) * 3f : 1f;
            b.go.transform.position = goc + new Vector3(0f, nhoLen, 0f);
            b.go.transform.localScale = Vector3.one * phong;
            // Alpha stays at 1 until progress 0.6, then falls linearly, e.g. to 0.5 at 0.8.
            float mo = tien < 0.6f ? 1f : 1f - (tien - 0.6f) / 0.4f;
            Color c = b.mau;
            c.a = mo;
            b.chu.color = c;
        }
    }

    private Chu LayRoi()
    {
        // Takes the most recent pooled label; if its GameObject was destroyed, the entry is
        // discarded and a new label is built.
        if (roi.Count > 0)
        {
            Chu b = roi[roi.Count - 1];
            roi.RemoveAt(roi.Count - 1);
            if (b.go != null) return b;
        }

        GameObject go = new GameObject("ChuNoi");
        var chu = go.AddComponent<TextMeshPro>();
        TMP_FontAsset font = cfg != null ? (cfg.fontChuNoi != null ? cfg.fontChuNoi : cfg.fontThongBao) : null;
        if (font != null) chu.font = font;
        chu.fontSize = cfg != null ? cfg.coChuNoi : 4.5f;
        chu.fontStyle = (cfg == null || cfg.chuNoiDam) ? FontStyles.Bold : FontStyles.Normal;
        chu.alignment = TextAlignmentOptions.Center;
        chu.enableWordWrapping = false;
        chu.rectTransform.sizeDelta = new Vector2(12f, 2f);
        chu.rectTransform.pivot = new Vector2(0.5f, 0f);
        float vien = cfg != null ? cfg.vienChuNoi : 0.25f;
        if (vien > 0f)
        {
            chu.outlineWidth = vien;
            chu.outlineColor = cfg != null ? (Color32)cfg.mauVienChuNoi : new Color32(0, 0, 0, 255);
        }
        chu.sortingOrder = 901;
        return new Chu { go = go, chu = chu };
    }
}
