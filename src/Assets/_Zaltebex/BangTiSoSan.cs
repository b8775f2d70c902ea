using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Bang dien tu hien ti so cua san bong co pitchIndex tuong ung.
///
/// Moi man hinh gom 5 o sprite, dat tu trai qua phai:
///     [ ]   0   -   3   [ ]
/// San khong co tran thi chi con dau gach.
/// </summary>
public class BangTiSoSan : MonoBehaviour
{
    [System.Serializable]
    public class ManHinh
    {
        public int pitchIndex;
        public SpriteRenderer[] o = new SpriteRenderer[5];
        // o[0] = hang chuc ben trai (trong neu < 10)
        // o[1] = hang don vi ben trai
        // o[2] = DAU GACH
        // o[3] = hang chuc ben phai (hang don vi neu < 10)
        // o[4] = hang don vi ben phai (trong neu < 10)
    }

    public Sprite gach;
    public Sprite[] so = new Sprite[10];

    public ManHinh[] manHinh;

    private FootballPitch[] san;
    private float henDoc;
    private float henTim;

    private void Update()
    {
        if (Time.unscaledTime < henDoc) return;
        henDoc = Time.unscaledTime + 0.25f;

        // Tim lai cac san moi 3s de bat duoc san vua sinh ra.
        if (san == null || Time.unscaledTime >= henTim)
        {
            san = FindObjectsByType<FootballPitch>(FindObjectsSortMode.None);
            henTim = Time.unscaledTime + 3f;
        }

        foreach (ManHinh mh in manHinh)
        {
            FootballPitch p = null;
            foreach (FootballPitch x in san)
            {
                if (x != null && x.pitchIndex == mh.pitchIndex) { p = x; break; }
            }

            bool coTran = p != null && p.trangThai.Value != FootballConfig.PITCH_IDLE;
            Ve(mh, coTran ? p.tiSo1.Value : -1, coTran ? p.tiSo2.Value : -1);
        }
    }

    private void Ve(ManHinh mh, int trai, int phai)
    {
        if (mh.o == null || mh.o.Length < 5) return;

        Dat(mh.o[2], gach);

        // A pitch that is idle or missing passes -1, leaving only the dash lit.
        if (trai < 0)
        {
            for (int i = 0; i < 5; i++) if (i != 2) Dat(mh.o[i], null);
            return;
        }

        // Left digits fill o[0]–o[1] and right digits fill o[3]–o[4], so a single digit sits next
        // to the dash. Example: 12–3 gives 1, 2, -, 3, blank. Scores of 100 or more show only
        // their last two digits.
        Dat(mh.o[0], trai >= 10 ? so[(trai / 10) % 10] : null);
        Dat(mh.o[1], so[trai % 10]);
        Dat(mh.o[3], so[(phai >= 10 ? phai / 10 : phai) % 10]);
        Dat(mh.o[4], phai >= 10 ? so[phai % 10] : null);
    }

    /// <summary>
    /// Gan sprite truoc roi moi bat/tat renderer, de khong hien lai con so cu
    /// trong 1 khung hinh.
    /// </summary>
    private static void Dat(SpriteRenderer r, Sprite s)
    {
        if (r == null) return;
        // Each property is written only when it changes, so a steady score makes no renderer
        // writes.
        if (r.sprite != s) r.sprite = s;
        bool bat = s != null;
        if (r.enabled != bat) r.enabled = bat;
    }
}
