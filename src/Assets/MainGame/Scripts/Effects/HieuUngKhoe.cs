/*
 * Plays a card showoff that rides above a followed transform for a set duration. KhoiDong stores
 * the inputs and, when a back sprite is assigned, builds the assembly pieces or trailing ghosts
 * and the timing marks. Each LateUpdate then advances troi, which drives several things: the card
 * pose (through TamTheCoLat or a simple pop-and-wobble), the glow, waves, rays, column and name
 * text, and a late shatter into shards. One-shot flags (daCup, daHienMatTruoc, daVo) make the
 * snap, face reveal and shatter happen only once. At the end the object may spawn a DuAnhTan
 * afterimage, then destroys itself.
 */
using UnityEngine;

/// <summary>
/// Hieu ung khoe the: the bay len theo chu nhan, tu mat sau lat sang mat truoc
/// (co the ghep lai tu cac manh truoc khi lat), kem raldavex, song xung, tia sang
/// va cot sang; cuoi cung mo dan hoac vo thanh manh roi tu huy.
/// </summary>
public class HieuUngKhoe : MonoBehaviour
{
    public SpriteRenderer the;
    public SpriteRenderer raldavex;
    public SpriteRenderer songXung;
    public SpriteRenderer songXung2;
    public SpriteRenderer tiaSang;
    public SpriteRenderer cotSang;
    public TMPro.TextMeshPro chuTen;
    public ParticleSystem hatDom;
    public ParticleSystem hatKimTuyen;
    /// <summary>
    /// Phase offset added inside the raldavex breathing sine.
    /// </summary>
    public float phaTho;

    // Cac manh dung khi the vo o cuoi hieu ung.
    public PetCardShowoff.MieuManh[] manhVo;
    /// <summary>
    /// Once set, the card's alpha is no longer driven and CapNhatManh animates the shards each
    /// frame.
    /// </summary>
    private bool daVo;

    // Mat sau / mat truoc cua the va cac manh ghep lai thanh mat sau.
    public Sprite matSau;
    public Sprite matTruoc;
    public PetCardShowoff.MieuManh[] manhGhep;
    /// <summary>
    /// True only when assembly pieces exist, giayGhep is positive and at least one piece was
    /// actually created.
    /// </summary>
    private bool coGhep;
    private bool daCup;
    private bool daHienMatTruoc;
    /// <summary>
    /// These marks are built by TinhCacMoc. They are the end of the entry phase (assembly or
    /// fly-up), the flip start after the pause, the flip end, and the bounce end.
    /// </summary>
    private float mocVaoSan;
    private float mocLat;
    private float mocHetLat;
    private float mocHetNhay;

    /// <summary>
    /// A negative value means the pulse has not happened yet; XungSang returns 0 for it.
    /// </summary>
    private float mocCup = -99f;
    private float mocLoMat = -99f;
    private readonly System.Collections.Generic.List<ManhGhep> dsGhep = new System.Collections.Generic.List<ManhGhep>();
    private readonly System.Collections.Generic.List<SpriteRenderer> dsBong = new System.Collections.Generic.List<SpriteRenderer>();

    private Transform chu;
    private float caoHonDau;
    private float bayLen;
    private float tong;
    private float troi;
    private Color mau;
    private int muc;
    private float alphaChu;

    // === Kich thuoc & cuong do ===
    public float coTheGoc = 1f;
    public float coRaldavexGoc = 1f;
    public float coSongXungCuoi = 2f;
    public float coSongXung2Cuoi = 1.4f;
    public float tocDoXoay = 30f;
    public float nhipTho = 4.2f;

    // === Vo manh — chi chay khi co manhVo ===
    public float giayVoTan = 1.3f;

    // Luc vang manh ra xa tam.
    public float lucVangManh = 1.1f;

    public int thuTuManh = 21;

    private readonly System.Collections.Generic.List<MotManh> dsManh = new System.Collections.Generic.List<MotManh>();

    // === Bay len, dung nhip, lat, nhay ===
    public float giayBayLenUp = 0.4f;
    public float giayDungNhip = 0.18f;
    public float giayLat = 0.42f;
    public float giayNhay = 0.34f;
    public float coKhiNhay = 1.28f;
    public float coMatSauGoc = 1f;

    // So bong mo di theo the luc bay len.
    public int soBong = 3;
    public int thuTuBong = 20;

    // Thoi gian du anh sau khi hieu ung ket thuc.
    public float giayDuAnh = 0.5f;
    public float giayMoDan = 1.2f;

    // Thoi gian cac manh ghep lai thanh the.
    public float giayGhep = 0.95f;

    public void KhoiDong(Transform chuNhan, float cao, float len, float thoiGian, Color mauBac, int mucDo)
    {
        chu = chuNhan;
        caoHonDau = cao;
        bayLen = len;
        // Sets a half-second floor on the total duration, which also keeps ti from dividing by
        // zero.
        tong = Mathf.Max(0.5f, thoiGian);
        troi = 0f;
        mau = mauBac;
        muc = mucDo;
        // Stores the starting name alpha so later fades multiply it instead of compounding.
        alphaChu = chuTen != null ? chuTen.color.a : 1f;

        if (matSau != null && the != null)
        {
            the.sprite = matSau;
            coGhep = manhGhep != null && manhGhep.Length != 0 && giayGhep > 0f;
            if (coGhep)
            {
                TaoManhGhep();
                // If every piece lacked a sprite, the effect falls back to the plain fly-up entry.
                if (dsGhep.Count == 0) coGhep = false;
            }
            TinhCacMoc();

            // phan mo dau khong chiem qua 55% tong thoi gian
            float toiDa = tong * 0.55f;
            // With the defaults and no assembly, the marks are 0.4, 0.58, 1.0 and 1.34. If tong =
            // 2, the limit is 1.1, so heSo ≈ 0.82 shrinks every duration until the bounce ends at
            // 1.1. The public fields are overwritten, so a second KhoiDong starts from the
            // shortened values.
            if (mocHetNhay > toiDa)
            {
                float heSo = toiDa / mocHetNhay;
                giayBayLenUp *= heSo;
                giayDungNhip *= heSo;
                giayLat *= heSo;
                giayNhay *= heSo;
                giayGhep *= heSo;
                TinhCacMoc();
            }

            // Trailing ghosts are used only for the fly-up entry, not alongside assembly pieces.
            if (!coGhep) TaoBong();
        }
    }

    private void TinhCacMoc()
    {
        // When assembling, the assembly time replaces the fly-up time as the entry phase.
        mocVaoSan = coGhep ? giayGhep : giayBayLenUp;
        mocLat = mocVaoSan + giayDungNhip;
        mocHetLat = mocLat + giayLat;
        mocHetNhay = mocHetLat + giayNhay;
    }

    private void TaoBong()
    {
        if (soBong <= 0 || the == null) return;

        for (int i = 0; i < soBong; i++)
        {
            GameObject go = new GameObject("Bong" + i.ToString());
            // Ghosts share the card's parent, not the card itself, so they sit in the same local
            // space without inheriting the card's pose.
            go.transform.SetParent(the.transform.parent, false);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = matSau;
            sr.sortingLayerID = the.sortingLayerID;
            sr.sortingOrder = thuTuBong;
            sr.color = new Color(1f, 1f, 1f, 0f);
            dsBong.Add(sr);
        }
    }

    private void LateUpdate()
    {
        // Also reached when KhoiDong was never called, because the followed transform is still
        // null.
        if (chu == null) { Destroy(gameObject); return; }

        troi += Time.deltaTime;
        float ti = Mathf.Clamp01(troi / tong);

        transform.position = chu.position + Vector3.up * (caoHonDau + bayLen * ti);

        // Stays 1 until the last giayMoDan seconds, then falls to 0. For example, tong = 3 and
        // troi = 2.4 give InverseLerp(3, 1.8, 2.4) = 0.5.
        float mo = Mathf.InverseLerp(tong, tong - Mathf.Max(0.1f, giayMoDan), troi);

        if (the != null && matSau != null)
        {
            TamTheCoLat();
        }
        else if (the != null)
        {
            float co;
            // During the first 15% the card pops. At k = 0.5 the sine gives 1.42, and
            // SmoothStep(0.3, 1, 0.5) = 0.65, so the scale is about 0.92 × coTheGoc.
            if (ti < 0.15f)
            {
                float k = ti / 0.15f;
                co = coTheGoc * (1f + 0.42f * Mathf.Sin(k * Mathf.PI));
                co *= Mathf.SmoothStep(0.3f, 1f, k);
            }
            else
            {
                co = coTheGoc * (1f + 0.035f * Mathf.Sin(troi * 3.1f));
            }
            the.transform.localScale = Vector3.one * co;
            the.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(troi * 1.7f) * 3.5f);
            the.transform.localPosition = new Vector3(0f, Mathf.Sin(troi * 2.2f) * 0.045f, 0f);
        }

        // After the shatter the card is disabled and the shards carry their own alpha.
        if (the != null && !daVo) DatAlpha(the, mo);

        // The shatter starts giayVoTan before the end, or on the first frame if giayVoTan exceeds
        // tong. The shards get the time elapsed since that moment.
        float mocVo = tong - giayVoTan;
        if (manhVo != null && manhVo.Length != 0 && !daVo && troi >= mocVo)
        {
            daVo = true;
            NoTungManh();
        }
        if (daVo) CapNhatManh(troi - mocVo);

        if (raldavex != null)
        {
            float tho = 1f + 0.14f * Mathf.Sin(troi * nhipTho + phaTho);
            // Combines two decaying flashes: 0.3 s after the face reveal and 0.22 s after the
            // assembly snap, with the snap flash at 60% strength.
            float xung = Mathf.Max(XungSang(mocLoMat, 0.3f), XungSang(mocCup, 0.22f) * 0.6f);
            raldavex.transform.localScale = Vector3.one * (coRaldavexGoc * (tho + xung * 0.55f));
            DatAlpha(raldavex, Mathf.Min(1f, mo * (0.55f + xung * 0.8f)));
        }

        if (songXung != null)
        {
            // The first wave grows during the first 35% of progress while its alpha drops from
            // 0.85 to 0.
            float k = Mathf.Clamp01(ti / 0.35f);
            float co = Mathf.Lerp(coSongXungCuoi * 0.15f, coSongXungCuoi, EaseRa(k));
            songXung.transform.localScale = Vector3.one * co;
            DatAlpha(songXung, (1f - k) * 0.85f);
        }

        if (songXung2 != null)
        {
            // The second wave stays hidden until 12% of progress, then grows and fades out by 50%.
            float k = Mathf.Clamp01((ti - 0.12f) / 0.38f);
            float co = Mathf.Lerp(coSongXung2Cuoi * 0.15f, coSongXung2Cuoi, EaseRa(k));
            songXung2.transform.localScale = Vector3.one * co;
            DatAlpha(songXung2, ti < 0.12f ? 0f : (1f - k) * 0.6f);
        }

        if (tiaSang != null)
        {
            tiaSang.transform.localRotation = Quaternion.Euler(0f, 0f, troi * tocDoXoay);
            float hien = Mathf.Clamp01(ti / 0.2f);
            DatAlpha(tiaSang, mo * hien * 0.42f);
        }

        if (cotSang != null)
        {
            DatAlpha(cotSang, mo * 0.5f * (1f + 0.18f * Mathf.Sin(troi * 5f)));
        }

        if (chuTen != null)
        {
            // In flip mode the name fades in over 0.25 s after the flip ends; otherwise it fades
            // in between 10% and 25% of progress.
            float hien = matSau != null
                ? Mathf.Clamp01((troi - mocHetLat) / 0.25f)
                : Mathf.Clamp01((ti - 0.1f) / 0.15f);
            Color c = chuTen.color;
            chuTen.color = new Color(c.r, c.g, c.b, alphaChu * mo * hien);
        }

        // Turning off emission stops new particles, while ones already emitted play out.
        if (ti > 0.72f)
        {
            NgungNha(hatDom);
            NgungNha(hatKimTuyen);
        }

        if (troi >= tong)
        {
            // The afterimage is created before Destroy so it can copy the card's final world
            // position and scale.
            TaoDuAnh();
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// A cubic ease-out: for example, k = 0.5 gives 1 - 0.125 = 0.875. The card uses it directly
    /// and the ghosts use it with their delays.
    /// </summary>
    private float TienDoBayLen(float thoiDiem)
    {
        float k = Mathf.Clamp01(thoiDiem / Mathf.Max(0.01f, giayBayLenUp));
        return 1f - Mathf.Pow(1f - k, 3f);
    }

    private void TamTheCoLat()
    {
        // While assembling, the card is hidden and only the pieces move; returning skips the card
        // pose entirely.
        if (coGhep && troi < mocVaoSan)
        {
            if (the.enabled) the.enabled = false;
            CapNhatGhep(troi);
            return;
        }

        // Runs on each frame after assembly, but daCup limits the cleanup and flash to the first
        // one.
        if (coGhep) XongGhep();

        float y;
        float nhip;
        float gocLat = 0f;
        float gocNghieng;

        // Reached only without assembly, because with assembly the early return covers this time
        // range.
        if (troi < mocVaoSan)
        {
            float k = TienDoBayLen(troi);
            y = Mathf.Lerp(-0.85f, 0f, k);
            nhip = Mathf.Lerp(0.45f, 1f, k);
            gocNghieng = Mathf.Lerp(-14f, 0f, k);
        }
        else
        {
            y = 0f;
            nhip = 1f;
            gocNghieng = 0f;

            // After the snap, a damped cosine wobble of up to 9% scale lasts at most 0.16 s, never
            // longer than the pause.
            float giayCup = Mathf.Min(0.16f, giayDungNhip);
            if (coGhep && giayCup > 0f && troi < mocVaoSan + giayCup)
            {
                float k = (troi - mocVaoSan) / giayCup;
                nhip = 1f + 0.09f * (1f - k) * Mathf.Cos(k * Mathf.PI * 2f);
            }

            if (troi >= mocLat)
            {
                if (troi < mocHetLat)
                {
                    // The angle eases from 0 to 180. Past 90 it is shifted by -180 (for example,
                    // 120 becomes -60), so the card turns back toward the viewer while
                    // HienMatTruoc swaps in the front sprite.
                    float goc = Mathf.SmoothStep(0f, 180f, (troi - mocLat) / giayLat);
                    if (goc <= 90f)
                    {
                        gocLat = goc;
                    }
                    else
                    {
                        gocLat = goc - 180f;
                        HienMatTruoc();
                    }
                }
                else
                {
                    HienMatTruoc();
                    if (troi < mocHetNhay && giayNhay > 0f)
                    {
                        float k = (troi - mocHetLat) / giayNhay;
                        // The bounce peaks and then dips below 1 before settling. With coKhiNhay =
                        // 1.28 and k = 1/3, nhip = 1 + 0.28 × 1 × 2/3 ≈ 1.19.
                        nhip = 1f + (coKhiNhay - 1f) * Mathf.Sin(k * Mathf.PI * 1.5f) * (1f - k);
                    }
                    else
                    {
                        // The idle bob after the bounce uses the same amplitudes as the non-flip
                        // wobble.
                        float sau = troi - mocHetNhay;
                        nhip = 1f + 0.035f * Mathf.Sin(sau * 3.1f);
                        y = Mathf.Sin(sau * 2.2f) * 0.045f;
                        gocNghieng = Mathf.Sin(sau * 1.7f) * 3.5f;
                    }
                }
            }
        }

        // The back and front can have different base sizes, and the switch happens at the face
        // reveal.
        float co = (daHienMatTruoc ? coTheGoc : coMatSauGoc) * nhip;
        the.transform.localScale = new Vector3(co, co, 1f);
        the.transform.localRotation = Quaternion.Euler(0f, gocLat, gocNghieng);
        the.transform.localPosition = new Vector3(0f, y, 0f);

        if (!coGhep) CapNhatBong();
    }

    private void TaoManhGhep()
    {
        if (manhGhep == null || manhGhep.Length == 0) return;
        if (the == null || matSau == null) return;

        // Piece centres are fractions of the back sprite's size. For example, tam (0.25, -0.5) on
        // a 2 × 3 sprite at scale 1 targets (0.5, -1.5).
        float rong = matSau.bounds.size.x;
        float cao = matSau.bounds.size.y;
        float donVi = Mathf.Max(0.01f, cao * coMatSauGoc);

        for (int i = 0; i < manhGhep.Length; i++)
        {
            PetCardShowoff.MieuManh mieu = manhGhep[i];
            if (mieu.anh == null) continue;

            Vector3 dich = new Vector3(mieu.tam.x * rong, mieu.tam.y * cao, 0f) * coMatSauGoc;
            float gocHuong = Random.Range(0f, Mathf.PI * 2f);
            Vector3 huong = new Vector3(Mathf.Cos(gocHuong), Mathf.Sin(gocHuong), 0f);

            // Each piece starts 1.7 to 3.2 card heights out along a random direction. It then
            // hovers 0.13 heights out with slight jitter before snapping home.
            ManhGhep m = new ManhGhep
            {
                dich = dich,
                xuatPhat = dich + huong * (donVi * Random.Range(1.7f, 3.2f)),
                treo = dich + huong * (donVi * 0.13f)
                    + new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * (donVi * 0.02f),
                dungDua = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * (donVi * 0.012f),
                gocDau = Random.Range(-190f, 190f),
                gocTreo = Random.Range(-11f, 11f),
                tre = Random.Range(0f, 0.35f)
            };

            GameObject go = new GameObject(string.Format("ManhGhep_{0}", i));
            go.transform.SetParent(transform, false);
            go.transform.localScale = Vector3.one * coMatSauGoc;
            go.transform.localPosition = m.xuatPhat;
            go.transform.localRotation = Quaternion.Euler(0f, 0f, m.gocDau);

            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = mieu.anh;
            sr.sortingLayerID = the.sortingLayerID;
            sr.sortingOrder = the.sortingOrder;
            sr.color = new Color(1f, 1f, 1f, 0f);

            m.goc = go.transform;
            m.sr = sr;
            dsGhep.Add(m);
        }
    }

    private void CapNhatGhep(float th)
    {
        // The assembly runs in three parts: 0 to 55% fly-in, 55 to 80% hover, and 80 to 100% snap
        // into place.
        float k = Mathf.Clamp01(th / Mathf.Max(0.05f, giayGhep));

        for (int i = 0; i < dsGhep.Count; i++)
        {
            ManhGhep m = dsGhep[i];
            if (m == null || m.goc == null) continue;

            Vector3 viTri;
            float goc;
            float alpha = 1f;

            if (k < 0.55f)
            {
                // bay vao gan dich
                float p = Mathf.Clamp01((k / 0.55f - m.tre) / Mathf.Max(0.05f, 1f - m.tre));
                float e = 1f - Mathf.Pow(1f - p, 4f);
                viTri = Vector3.Lerp(m.xuatPhat, m.treo, e);
                goc = Mathf.LerpAngle(m.gocDau, m.gocTreo, e);
                // Alpha reaches 1 after the first quarter of a piece's flight and stays there in
                // the later phases.
                alpha = Mathf.Clamp01(p / 0.25f);
            }
            else if (k < 0.8f)
            {
                // lo lung quanh cho treo
                float p = (k - 0.55f) / 0.25f;
                viTri = m.treo + m.dungDua * Mathf.Sin(p * Mathf.PI * 2f);
                goc = m.gocTreo;
            }
            else
            {
                // cup vao dung cho
                float p = (k - 0.8f) / (1f - 0.8f);
                // The squared ease speeds up into the target, ending with zero rotation.
                float e = p * p;
                viTri = Vector3.Lerp(m.treo, m.dich, e);
                goc = Mathf.LerpAngle(m.gocTreo, 0f, e);
            }

            m.goc.localPosition = viTri;
            m.goc.localRotation = Quaternion.Euler(0f, 0f, goc);
            DatAlpha(m.sr, alpha);
        }
    }

    private void XongGhep()
    {
        if (daCup) return;
        daCup = true;
        // Records the snap time for the snap flash and the squash wobble.
        mocCup = troi;

        for (int i = 0; i < dsGhep.Count; i++)
        {
            if (dsGhep[i] != null && dsGhep[i].goc != null)
                Destroy(dsGhep[i].goc.gameObject);
        }
        // The pieces are removed and the real card is shown in their place.
        dsGhep.Clear();

        if (the != null) the.enabled = true;
    }

    private float XungSang(float moc, float dai)
    {
        // The flash falls off quadratically: halfway through its length it is (1 - 0.5)² = 0.25.
        if (moc < 0f) return 0f;
        float k = Mathf.Clamp01((troi - moc) / Mathf.Max(0.01f, dai));
        return (1f - k) * (1f - k);
    }

    private void HienMatTruoc()
    {
        if (daHienMatTruoc) return;
        daHienMatTruoc = true;
        // Records the reveal time for the reveal flash.
        mocLoMat = troi;
        if (matTruoc != null) the.sprite = matTruoc;
    }

    private void CapNhatBong()
    {
        if (dsBong.Count == 0) return;

        // Ghosts are visible only during the fly-up, and are deactivated after it.
        bool dangBay = troi < giayBayLenUp;
        for (int i = 0; i < dsBong.Count; i++)
        {
            SpriteRenderer sr = dsBong[i];
            if (sr == null) continue;

            if (!dangBay)
            {
                if (sr.gameObject.activeSelf) sr.gameObject.SetActive(false);
                continue;
            }

            // Each ghost lags 0.055 s more than the one before it. Its alpha starts at 0.3 / (i +
            // 1) and reaches 0 when the fly-up ends. For example, the first ghost at troi = 0.2
            // with a 0.4 s fly-up has alpha 0.15.
            float tre = (i + 1) * 0.055f;
            if (troi < tre)
            {
                sr.color = new Color(1f, 1f, 1f, 0f);
                continue;
            }

            float k = TienDoBayLen(troi - tre);
            float co = coMatSauGoc * Mathf.Lerp(0.45f, 1f, k);
            sr.transform.localScale = new Vector3(co, co, 1f);
            sr.transform.localPosition = new Vector3(0f, Mathf.Lerp(-0.85f, 0f, k), 0f);
            sr.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(-14f, 0f, k));
            float alpha = 0.3f / (i + 1) * (1f - Mathf.Clamp01(troi / giayBayLenUp));
            sr.color = new Color(1f, 1f, 1f, alpha);
        }
    }

    private void TaoDuAnh()
    {
        // An afterimage is made only if the front was revealed, a duration and front sprite exist,
        // and no shatter is configured.
        if (giayDuAnh <= 0f || !daHienMatTruoc) return;
        if (the == null || matTruoc == null) return;
        if (manhVo != null && manhVo.Length != 0) return;

        GameObject go = new GameObject("DuAnhThe");
        go.transform.position = the.transform.position;
        // The afterimage has no parent, so lossyScale reproduces the card's world size.
        go.transform.localScale = the.transform.lossyScale;

        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = matTruoc;
        sr.sortingLayerID = the.sortingLayerID;
        sr.sortingOrder = the.sortingOrder;
        sr.color = new Color(1f, 1f, 1f, 0.34f);

        go.AddComponent<DuAnhTan>().KhoiDong(giayDuAnh);
    }

    private void NoTungManh()
    {
        if (manhVo == null || manhVo.Length == 0) return;
        if (the == null) return;

        // The card's pose is captured before it is disabled so the shards appear exactly where the
        // card was.
        Vector3 viTri = the.transform.localPosition;
        float co = the.transform.localScale.x;
        Quaternion xoay = the.transform.localRotation;
        float alpha = the.color.a;
        the.enabled = false;

        Sprite anh = the.sprite;
        float cao = anh != null ? anh.bounds.size.y : 1f;
        float rong = anh != null ? anh.bounds.size.x : 1f;

        for (int i = 0; i < manhVo.Length; i++)
        {
            PetCardShowoff.MieuManh mieu = manhVo[i];
            if (mieu.anh == null) continue;

            float x = mieu.tam.x;
            float y = mieu.tam.y;

            GameObject go = new GameObject(string.Format("Manh_{0}", i));
            go.transform.SetParent(transform, false);
            go.transform.localScale = Vector3.one * co;
            go.transform.localRotation = xoay;
            // Each shard's offset is scaled by the card size and rotated by the card's rotation
            // around the card position.
            go.transform.localPosition = viTri + xoay * new Vector3(x * rong * co, y * cao * co, 0f);

            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = mieu.anh;
            sr.sortingOrder = thuTuManh;
            sr.color = new Color(1f, 1f, 1f, alpha);

            // Shards fly outward from the centre with an upward bias; a piece at the centre goes
            // straight up.
            Vector3 huong = new Vector3(x, y, 0f).normalized;
            if (huong.sqrMagnitude < 0.001f) huong = Vector3.up;
            huong = (huong + Vector3.up * 0.45f).normalized;

            dsManh.Add(new MotManh
            {
                goc = go.transform,
                sr = sr,
                viTriDau = go.transform.localPosition,
                gocDau = xoay,
                huong = huong * lucVangManh * Random.Range(0.75f, 1.3f),
                xoay = Random.Range(-160f, 160f)
            });
        }
    }

    private void CapNhatManh(float troiTuLucVo)
    {
        float k = Mathf.Clamp01(troiTuLucVo / Mathf.Max(0.1f, giayVoTan));
        // Ease-out means the shards move fast at first and slow as they fade.
        float e = 1f - (1f - k) * (1f - k);

        foreach (MotManh m in dsManh)
        {
            if (m == null || m.goc == null) continue;
            m.goc.localPosition = m.viTriDau + m.huong * e;
            // The spin builds up at xoay degrees per second on top of the card's rotation at break
            // time.
            m.goc.localRotation = m.gocDau * Quaternion.Euler(0f, 0f, m.xoay * troiTuLucVo);
            DatAlpha(m.sr, 1f - k);
        }
    }

    private static void DatAlpha(SpriteRenderer sr, float a)
    {
        if (sr == null) return;
        Color c = sr.color;
        sr.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(a));
    }

    private static void NgungNha(ParticleSystem ps)
    {
        if (ps == null) return;
        ParticleSystem.EmissionModule em = ps.emission;
        if (em.enabled) em.enabled = false;
    }

    private static float EaseRa(float k)
    {
        return 1f - (1f - k) * (1f - k);
    }

    /// <summary>
    /// Per-shard state: transform, renderer, start pose, travel vector and spin rate.
    /// </summary>
    private class MotManh
    {
        public Transform goc;
        public SpriteRenderer sr;
        public Vector3 viTriDau;
        public Vector3 huong;
        public float xoay;          // toc do xoay (do/giay)
        public Quaternion gocDau;
    }

    /// <summary>
    /// Per-piece assembly path: start, hover point, hover sway, final target, start and hover
    /// angles, and fly-in delay.
    /// </summary>
    private class ManhGhep
    {
        public Transform goc;
        public SpriteRenderer sr;
        public Vector3 dich;
        public Vector3 xuatPhat;
        public Vector3 treo;
        public Vector3 dungDua;
        public float gocDau;
        public float gocTreo;
        public float tre;
    }
}
