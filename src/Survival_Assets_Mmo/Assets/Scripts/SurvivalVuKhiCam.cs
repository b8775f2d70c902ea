using UnityEngine;

/// Vũ khí cầm tay. Các kiểu:
///   Vung (kiem)                 — vung ngang phía trước
///   Dam (thuong)                — đâm thẳng: rút lui rồi tới
///   Dao                         — vung cao bổ xuống, mũi vạch cung
///   Hat (daidao)                — vung sang rồi MÓC từ trên xuống
///   Bua                         — giơ lên (đòn nặng)
///   Chia (gaybang/gayset)       — quẫy ngang, hai đầu
///   Keo (sungcaosu)             — bóp giật
///   Nem (luudan)                — ném
///   Dat (bom)                   — giơ cao rồi đặt xuống
///   Cung (cung/no)              — không vung; ẩn khi đang bắn
public class SurvivalVuKhiCam : MonoBehaviour
{
    public enum CachCam : byte { Tay, LungKiem, LungThuong, Nguoc, Thor, Dung, Rui, NguocDao }
    public enum Kieu : byte { Vung, Dam, Dao, Hat, Bua, Chia, Keo, Nem, Dat, Cung }

    struct Mon
    {
        public Vector2 cam;      // tay trỏ, đơn vị ảnh/64px (gốc trái-dưới, phe Dưới quay sang phải)
        public float gocAnh;     // góc ảnh, độ, quay ngược chiều kim đồng hồ
        public float daiAnh, daiNguoi; // dài, px ảnh / px thế giới
        public Kieu kieu; public CachCam cach;
        public Mon(float cx, float cy, float goc, float daiAnh, float daiNguoi, Kieu k, CachCam c)
        { cam = new Vector2(cx, cy); gocAnh = goc; this.daiAnh = daiAnh; this.daiNguoi = daiNguoi; kieu = k; cach = c; }
    }

    static readonly System.Collections.Generic.Dictionary<string, Mon> BANG = new System.Collections.Generic.Dictionary<string, Mon>
    {
        { "vk_bua", new Mon(0.484f, 0.492f, 45f, 60.8f, 14f, Kieu.Bua, CachCam.Thor) },
        { "vk_daidao", new Mon(0.25f, 0.2f, 45f, 71.4f, 15f, Kieu.Hat, CachCam.Nguoc) },
        { "vk_dao", new Mon(0.336f, 0.336f, 45f, 53f, 9f, Kieu.Dao, CachCam.NguocDao) },
        { "vk_kiem", new Mon(0.239f, 0.239f, 45f, 70f, 14f, Kieu.Vung, CachCam.LungKiem) },
        { "vk_thuong", new Mon(0.339f, 0.324f, 45f, 80.6f, 22f, Kieu.Dam, CachCam.LungThuong) },
        // cung (no) dung chung cach cam voi cung.
        { "vk_cung", new Mon(0.587f, 0.391f, 45f, 78.5f, 15f, Kieu.Cung, CachCam.Tay) },
        { "vk_no", new Mon(0.298f, 0.302f, 45f, 63.6f, 14f, Kieu.Cung, CachCam.Tay) },
        { "vk_phitieu", new Mon(0.5f, 0.5f, 90f, 42f, 7f, Kieu.Nem, CachCam.Dung) },
        { "vk_sungcaosu", new Mon(0.5f, 0.27f, 90f, 44f, 9f, Kieu.Keo, CachCam.Rui) },
        { "vk_bom", new Mon(0.492f, 0.5f, 90f, 36f, 7f, Kieu.Dat, CachCam.Dung) },
        { "vk_luudan", new Mon(0.484f, 0.5f, 90f, 40f, 7f, Kieu.Nem, CachCam.Dung) },
        { "vk_gaybang", new Mon(0.266f, 0.242f, 45f, 78.5f, 19f, Kieu.Chia, CachCam.Tay) },
        { "vk_gaylua", new Mon(0.309f, 0.24f, 45f, 74.2f, 19f, Kieu.Chia, CachCam.Tay) },
        { "vk_gayset", new Mon(0.309f, 0.243f, 45f, 77.8f, 19f, Kieu.Chia, CachCam.Tay) },
        { "vk_luoi", new Mon(0.870f, 0.890f, 225f, 85f, 11f, Kieu.Nem, CachCam.Rui) },
        { "vk_xichkeo", new Mon(0.500f, 0.490f, 90f, 53f, 9f, Kieu.Nem, CachCam.Dung) },
        { "vk_mindinh", new Mon(0.500f, 0.500f, 90f, 16f, 6f, Kieu.Nem, CachCam.Dung) },
    };

    static readonly Vector2[] TAY = { new Vector2(-6f, -3f), new Vector2(6f, -3f), new Vector2(-2f, -3f), new Vector2(2f, -3f) };
    static bool CamDoi(string ma) { return ma == "vk_dao"; }
    struct TuThe { public Vector2[] tay; public float[] goc; public bool[] sau; }
    static readonly System.Collections.Generic.Dictionary<CachCam, TuThe> TU_THE = new System.Collections.Generic.Dictionary<CachCam, TuThe>
    {
        // Tay: cầm từ trên xuống.
        { CachCam.Tay,      new TuThe { tay = TAY, goc = new[] { 115f, 65f, 120f, 60f }, sau = new[] { false, true, false, false } } },

        // Lưng kiếm: úp cả tay, kiếm WORLD -115°. Xuôi hướng: W90/A180/S270/D0.
        { CachCam.LungKiem, new TuThe { tay = new[] { new Vector2(-7f, 5f), new Vector2(4f, 4f), new Vector2(7f, 6f), new Vector2(-7f, 6f) },
            goc = new[] { 290f, 240f, 240f, 300f }, sau = new[] { true, false, true, true } } },
        // Lưng thương: ngửa cả tay, kiếm WORLD +115°.
        { CachCam.LungThuong, new TuThe { tay = new[] { new Vector2(2f, -2f), new Vector2(-2f, -2f), new Vector2(3f, -2f), new Vector2(-3f, -2f) },
            goc = new[] { 115f, 65f, 100f, 80f }, sau = new[] { true, false, true, true } } },
        // Ngược (đại đao): úp cả tay, vai nghiêng, kiếm WORLD -120°.
        { CachCam.Nguoc,    new TuThe { tay = new[] { new Vector2(-6f, -1f), new Vector2(6f, -1f), new Vector2(-2f, -1f), new Vector2(2f, -1f) },
            goc = new[] { 240f, 240f, 290f, 250f }, sau = new[] { false, true, false, false } } },
        // Ngược đao: hai tay cầm mặt dưới gần hai vai.
        { CachCam.NguocDao, new TuThe { tay = new[] { new Vector2(-5f, -5f), new Vector2(5.5f, -4f), new Vector2(-1f, -5f), new Vector2(1f, -5f) },
            goc = new[] { 240f, 240f, 290f, 250f }, sau = new[] { false, true, false, false } } },
        // Thor: hai tay úp bẻ ngang, vũ khí WORLD +70°.
        { CachCam.Thor,     new TuThe { tay = new[] { new Vector2(-6f, -3f), new Vector2(6f, -3f), new Vector2(-2f, -3f), new Vector2(2f, -3f) },
            goc = new[] { 105f, 75f, 110f, 70f }, sau = new[] { false, true, false, false } } },
        // Đứng: cán luôn hướng thẳng đầu.
        { CachCam.Dung,     new TuThe { tay = TAY, goc = new[] { 90f, 90f, 100f, 80f }, sau = new[] { false, true, false, false } } },
        // Rìu: cán nằm dọc.
        { CachCam.Rui,      new TuThe { tay = TAY, goc = new[] { 270f, 270f, 280f, 260f }, sau = new[] { false, true, false, false } } },
    };
    // Tay thứ hai (cầm đôi): đặt ngược phía với tay chính.
    static readonly TuThe TAY_KIA_NGUOC = new TuThe { tay = new[] { new Vector2(5f, -5f), new Vector2(-5.5f, -4f), new Vector2(2f, -5f), new Vector2(-2f, -5f) },
        goc = new[] { 300f, 300f, 290f, 250f }, sau = new[] { false, true, true, true } };
    static readonly Vector2[] TAY_KIA = { new Vector2(6f, -3f), new Vector2(-6f, -3f), new Vector2(3f, -3f), new Vector2(-3f, -3f) };

    SpriteRenderer than;
    SurvivalThanAo thanAo;
    Transform tay, lat;
    SpriteRenderer anh;
    Transform tay2, lat2;
    SpriteRenderer anh2;
    float gocHienTai2, gocBatDau2; Vector2 vtHienTai2, vtBatDau2;
    Mon mon;
    bool coMon;
    float giayVung;
    float hetGiauDo;
    float gocHienTai; Vector2 vtHienTai;
    float gocBatDau; Vector2 vtBatDau;

    public static SurvivalVuKhiCam Gan(GameObject nguoi, SpriteRenderer thanNguoi)
    {
        var c = nguoi.GetComponent<SurvivalVuKhiCam>();
        if (c == null) c = nguoi.AddComponent<SurvivalVuKhiCam>();
        c.than = thanNguoi != null ? thanNguoi : nguoi.GetComponent<SpriteRenderer>();
        c.Dung();
        return c;
    }

    void Dung()
    {
        // Builds the child objects only once, so Gan and DatVuKhi can call this repeatedly.
        if (tay != null) return;
        tay = new GameObject("VuKhiCam").transform; tay.SetParent(transform, false);
        lat = new GameObject("Lat").transform; lat.SetParent(tay, false);
        var go = new GameObject("Anh"); go.transform.SetParent(lat, false);
        anh = go.AddComponent<SpriteRenderer>(); anh.sharedMaterial = SurvivalWorldBar.MatAnDen(); anh.enabled = false;
        tay2 = new GameObject("VuKhiCam2").transform; tay2.SetParent(transform, false);
        lat2 = new GameObject("Lat").transform; lat2.SetParent(tay2, false);
        var go2 = new GameObject("Anh"); go2.transform.SetParent(lat2, false);
        anh2 = go2.AddComponent<SpriteRenderer>(); anh2.sharedMaterial = SurvivalWorldBar.MatAnDen(); anh2.enabled = false;
    }

    string ma = "";
    public void DatVuKhi(string maMoi)
    {
        Dung();
        maMoi = maMoi ?? "";
        // Re-sending the same code keeps the current swing and flare state. null maps to "", which
        // also equals the initial code.
        if (maMoi == ma) return;
        ma = maMoi;
        coMon = BANG.TryGetValue(ma, out mon);
        Sprite s = null;
        if (coMon)
        {
            // Mìn đinh: không có ảnh riêng; dùng ảnh mìn của hiệu ứng kỹ năng.
            if (ma == "vk_mindinh") s = SurvivalSkillFx.AnhMin();
            else s = Resources.Load<Sprite>("SurvivalVuKhiCam/" + ma);
            // A listed code whose sprite fails to load is treated as no weapon.
            if (s == null) coMon = false;
        }
        anh.sprite = s;
        // Only the dual-wield code gets a second sprite. Visibility for both sprites is decided in
        // LateUpdate.
        anh2.sprite = coMon && CamDoi(ma) ? s : null; anh2.enabled = false;
        batDauVung = -1;
        hetGiauDo = 0f;
        anhGoc = s;
        // Bộ ảnh loe theo vũ khí.
        var bLoe = SurvivalThucTinh.BoAnhLoe(ma);
        khungLoe = string.IsNullOrEmpty(bLoe) ? null : SurvivalSpriteFx.Bo(bLoe);
        if (!coMon) { anh.enabled = false; return; }
        // Body pixels-per-unit, with 16 assumed when there is no body sprite.
        float ppu = than != null && than.sprite != null ? than.sprite.pixelsPerUnit : 16f;
        float daiNguoiDungChung = mon.daiNguoi / ppu;
        float daiAnh = mon.daiAnh / s.pixelsPerUnit;
        // Scale so the sprite shows daiNguoi world px. For example, daiNguoi 14 at ppu 16 is 0.875
        // units; daiAnh 70 at sprite ppu 64 is 1.094 units, so dat = 0.8. The Max guards against
        // division by zero.
        float dat = daiNguoiDungChung / Mathf.Max(0.0001f, daiAnh);
        anh.transform.localScale = Vector3.one * dat;
        anh.transform.localRotation = Quaternion.Euler(0, 0, -mon.gocAnh);
        // Đặt ảnh sao cho điểm cầm trùng với gốc tay
        Vector2 camLech = (mon.cam - new Vector2(0.5f, 0.5f)) * (s.rect.width / s.pixelsPerUnit) * dat;
        anh.transform.localPosition = -(Vector2)(Quaternion.Euler(0, 0, -mon.gocAnh) * camLech);
        // Bản thứ hai dùng chung kích thước/góc/vị trí.
        anh2.transform.localScale = anh.transform.localScale;
        anh2.transform.localRotation = anh.transform.localRotation;
        anh2.transform.localPosition = anh.transform.localPosition;
        var tt = TU_THE[mon.cach];
        gocHienTai = tt.goc[huong];
        // Snap straight to the rest pose of the new grip instead of easing in from the old
        // weapon's pose.
        vtHienTai = tt.tay[huong] / ppu;
        gocHienTai2 = TAY_KIA_NGUOC.goc[huong];
        vtHienTai2 = TAY_KIA_NGUOC.tay[huong] / ppu;
    }

    byte huong; bool an, dangDi, dangBan;
    public void DatTrangThai(byte t)
    {
        // Ẩn (12 ngã, 13 uống): giấu luôn — không để vũ khí lòi ra
        an = t == 12 || t == 13;
        if (an) return;
        // t packs the facing in t % 4 and the action in t / 4. Codes 12 and 13 return earlier. For
        // example, t = 17 gives facing 1 and action 4 (shooting).
        huong = (byte)(t % 4);
        int dy = t / 4;
        dangDi = dy == 1 || dy == 8;
        dangBan = dy == 4;
    }

    public void DatBac(byte b)
    {
        // Flare restarts only when the tier rises and is at least 2.
        if (b > bac && b >= 2) batDauLoe = Time.time;
        bac = b;
    }

    float batDauVung = -1f;
    float nguongGiau = 2f;  // ra tay trước bao nhiêu phần cú rồi mới giấu thân. 2 = không giấu

    public void Vung(Vector2 huongNham, float giay) { Vung(huongNham, giay, 0f, ""); }

    public void Vung(Vector2 huongNham, float giay, float lao, string dien)
    {
        // A zero-length aim cannot give an angle, so the swing is ignored.
        if (!coMon || huongNham.sqrMagnitude < 0.0001f) return;
        // Cung không vung
        if (mon.kieu == Kieu.Cung) return;
        dienRieng = dien ?? "";
        // A lao of 0.01 or less falls back to 0.18 s.
        laoVung = lao > 0.01f ? lao : 0.18f;
        Vector2 h = huongNham.normalized;
        gocNham = Mathf.Atan2(h.y, h.x) * Mathf.Rad2Deg;
        batDauVung = Time.time;
        nguongGiau = 2f;
        gocBatDau = gocHienTai; vtBatDau = vtHienTai;
        gocBatDau2 = gocHienTai2; vtBatDau2 = vtHienTai2;
        // A dead zone of 0.2 on x. Near-vertical aims take the side from facing: 1 goes right,
        // every other facing goes left.
        phia = h.x > 0.2f ? 1 : h.x < -0.2f ? -1 : (huong == 1 ? 1 : -1);
        switch (mon.kieu)
        {
            case Kieu.Dam:
                giayVung = 0.5f;
                if (dienRieng == "phongthuong")
                {
                    // Sets the hide window to 0.3888889 * 2 + 1 + 0.1 ≈ 1.878 s. With a 0.35 s
                    // thrust and threshold 0.3, the weapon hides after about 0.105 s.
                    float nhip = 0.3888889f;
                    giayVung = 0.35f;
                    nguongGiau = 0.3f;
                    hetGiauDo = Time.time + nhip * 2f + 1f + 0.1f;
                }
                break;
            case Kieu.Dao:
                giayVung = laoVung + 0.28f;
                SurvivalThanAo.Nhay(transform, laoVung + 0.06f, laoVung > 0.2f ? 0.85f : 0.55f, Vector2.zero);
                break;
            case Kieu.Bua:
                giayVung = Mathf.Max(0.3f, ThoiGianBuaDap());
                if (bac >= 3)
                {
                    float nhip = 0.3125f;
                    // At tier 3 or higher the swing lasts at least 0.6 + 0.3125 * 2 + 0.15 = 1.375
                    // s.
                    giayVung = Mathf.Max(giayVung, 0.6f + nhip * 2f + 0.15f);
                }
                // Hide threshold at 0.12 s into the swing, the moment the raise finishes. For
                // example, giayVung 0.6 gives 0.2.
                nguongGiau = 0.12f / giayVung;
                hetGiauDo = Time.time + giayVung;
                break;
            case Kieu.Keo:
                giayVung = 0.42f;
                SurvivalThanAo.Nhay(transform, 0.32f, 0.3f, -h * 0.35f);
                break;
            case Kieu.Nem:
            case Kieu.Dat:
                giayVung = Mathf.Clamp(giay, 0.25f, 0.5f);
                nguongGiau = mon.kieu == Kieu.Dat ? 0.45f : 0.22f;
                hetGiauDo = Time.time + giayVung + 0.15f;
                break;
            default:
                giayVung = Mathf.Clamp(giay, 0.25f, 0.5f);
                break;
        }
    }

    static float ThoiGianBuaDap()
    {
        var bo = SurvivalSpriteFx.Bo("buadap");
        // Falls back to 0.6 s when the buadap frames are missing.
        if (bo == null) return 0.6f;
        return bo.Length / SurvivalSkillFx.FpsBuaDap(bo.Length);
    }

    void LateUpdate()
    {
        if (anh == null) return;
        if (thanAo == null) thanAo = GetComponent<SurvivalThanAo>();
        bool dang = thanAo != null && thanAo.DangDien;
        bool coTay = coMon && !an && than != null && (than.enabled || dang) && than.color.a > 0.05f;
        // CUNG chỉ ẩn khi đang BẮN.
        if (mon.kieu == Kieu.Cung && dangBan) coTay = false;
        // With no swing started, batDauVung is -1 and t01 is set to 2, so dangVung stays false.
        // Every Vung call sets giayVung before it sets batDauVung.
        float t01 = batDauVung >= 0f ? (Time.time - batDauVung) / giayVung : 2f;
        bool dangVung = t01 >= 0f && t01 < 1f;
        // While hetGiauDo is ahead, the weapon hides once the swing passes the nguongGiau
        // fraction, and also when no swing is playing. The default nguongGiau of 2 is never
        // reached inside a swing (t01 < 1), so the weapon only hides after the swing ends.
        if (Time.time < hetGiauDo && (t01 > nguongGiau || !dangVung)) coTay = false;
        bool coTay2 = coTay && anh2.sprite != null;
        anh.enabled = coTay; anh2.enabled = coTay2;
        if (!coTay) return;

        Loe(coTay2);
        float ppu = than.sprite != null ? than.sprite.pixelsPerUnit : 16f;
        float unit = 1f / ppu;
        float tyLe = dang ? thanAo.TiLe : 1f;
        Vector2 lech = dang ? thanAo.Lech : Vector2.zero;
        // The main hand swings from TAY for the current facing whatever the grip. The second hand
        // swings mirrored, from TAY_KIA with -phia.
        DatMot(anh, tay, lat, TU_THE[mon.cach], TAY[huong] * unit, t01, dangVung, phia, gocBatDau, vtBatDau, ref gocHienTai, ref vtHienTai, unit, tyLe, lech);
        if (coTay2)
        {
            // The second weapon runs 0.06 s behind the first, so the two blades do not move in
            // lockstep.
            float t01b = batDauVung >= 0f ? (Time.time - batDauVung - 0.06f) / giayVung : 2f;
            bool dangb = t01b >= 0f && t01b < 1f;
            DatMot(anh2, tay2, lat2, TAY_KIA_NGUOC, TAY_KIA[huong] * unit, t01b, dangb, -phia, gocBatDau2, vtBatDau2, ref gocHienTai2, ref vtHienTai2, unit, tyLe, lech);
        }
    }

    byte bac;
    Sprite anhGoc;
    Sprite[] khungLoe;
    const float FPS_LOE_HIEM = 18f;
    const float FPS_LOE_CO = 13f;
    const float CHU_KY_LOE = 3f;
    float batDauLoe = -10f, hanLoe, hanTiaLoe, laoVung = 0.18f;
    string dienRieng = "";
    SurvivalFighter fighter;
    Color mauLoe = Color.white;
    void Loe(bool doi)
    {
        mauLoe = Color.white;
        if (bac < 2 || anhGoc == null)
        {
            // Bậc thấp: trả ảnh gốc.
            if (anh.sprite != anhGoc) anh.sprite = anhGoc;
            if (doi && anh2.sprite != anhGoc) anh2.sprite = anhGoc;
            return;
        }
        bool coBac = bac >= 3;

        Sprite ten = anhGoc;
        // Vũ khí chỉ đổi ảnh loe, không thêm lớp màu/sáng. Frame theo nhịp riêng.
        if (khungLoe != null && khungLoe.Length > 0)
        {
            if (coBac)
            {
                // Tier 3 and above loop the frames at 13 fps. Lower tiers play them once every 3 s
                // at 18 fps and show the base sprite in between.
                int f = Mathf.FloorToInt(Time.time * FPS_LOE_CO) % khungLoe.Length;
                ten = khungLoe[f];
            }
            else
            {
                if (Time.time >= hanLoe) { batDauLoe = Time.time; hanLoe = Time.time + CHU_KY_LOE; }
                int f = Mathf.FloorToInt((Time.time - batDauLoe) * FPS_LOE_HIEM);
                // Past the last frame of the one-shot play, the base sprite shows.
                ten = f >= 0 && f < khungLoe.Length ? khungLoe[f] : anhGoc;
            }
        }
        else
        {
            // Không có ảnh loe riêng: dùng tint giống thân, nhưng biên độ nhỏ hơn
            // để không thành khối vàng trên ảnh vũ khí.
            Color mau = SurvivalConfig.MauCuaBac((SVBac)bac);
            float cuong = coBac
                ? 0.35f + 0.35f * Mathf.Sin(Time.time * 6f)
                : Mathf.Max(0f, 1f - (Time.time - batDauLoe) / 0.5f) * 0.6f;
            // The cycle restarts after cuong is computed, so the frame that wraps still uses the
            // old start time.
            if (!coBac && Time.time >= hanLoe) { batDauLoe = Time.time; hanLoe = Time.time + CHU_KY_LOE; }
            mauLoe = Color.Lerp(Color.white, Color.Lerp(mau, Color.white, 0.35f), Mathf.Clamp01(cuong));
        }
        anh.sprite = ten; if (doi) anh2.sprite = ten;

        // Bậc cao: tia sáng từ vũ khí
        if (coBac && Time.time >= hanTiaLoe)
        {
            hanTiaLoe = Time.time + 0.09f;
            if (fighter == null) fighter = GetComponent<SurvivalFighter>();
            // Sparks are only spawned for the local owner, for fighters not yet
            // client-initialized, or for those inside the visible area.
            if (fighter == null || !fighter.IsClientInitialized || fighter.IsOwner || SurvivalDarkness.TrongTamNhin(anh.transform.position))
                SurvivalSkillFx.DomSangVuKhi(anh.transform.position, SurvivalConfig.MauCuaBac(SVBac.Co));
        }
    }

    void DatMot(SpriteRenderer a, Transform tayX, Transform latX, TuThe tt, Vector2 tayVung, float t01, bool dangVung, int ph, float gocBD, Vector2 vtBD, ref float gocHT, ref Vector2 vtHT, float px, float co, Vector2 lech)
    {
        var mau = mauLoe; mau.a = than.color.a; a.color = mau;
        a.sortingLayerID = than.sortingLayerID;
        // Drawn behind the body only at rest and only for facings marked sau. During a swing the
        // weapon is always in front.
        a.sortingOrder = than.sortingOrder + (tt.sau[huong] && !dangVung ? -1 : 1);

        Vector2 tayDich = tt.tay[huong] * px;
        float gocDich = tt.goc[huong];

        // Khi đi: nhấp nhô nhẹ
        if (dangDi && !dangVung)
            tayDich.y -= (0.5f - 0.5f * Mathf.Cos(Time.time * Mathf.PI * 8f)) * px;

        float gocOutput;
        Vector2 vtOutput;
        if (dangVung)
        {
            DongTac(t01, tayVung, px, ph, gocBD, vtBD, out vtOutput, out gocOutput);
        }
        else
        {
            // Ngoài đòn: đuổi theo góc/vị trí của hướng đang nhìn
            gocOutput = Mathf.LerpAngle(gocHT, gocDich, Time.deltaTime * 14f);
            vtOutput = Vector2.Lerp(vtHT, tayDich, Time.deltaTime * 16f);
        }
        gocHT = gocOutput;
        vtHT = vtOutput;
        // Lật trục Y của LAT khi vũ khí chĩa sang trái, để ảnh không lộn ngược
        tayX.localPosition = vtOutput * co + lech;
        tayX.localRotation = Quaternion.Euler(0, 0, gocOutput);
        tayX.localScale = new Vector3(co, co, 1);
        float cosY = Mathf.Cos(gocOutput * Mathf.Deg2Rad);
        // Pointing left (cos < -0.05) flips lat on Y so the sprite is not drawn upside down. The
        // small margin keeps near-vertical angles unflipped.
        latX.localScale = new Vector3(1, cosY < -0.05f ? -1 : 1, 1);
    }

    // Động tác vung — t01 = 0→1 trên suốt thời gian đòn. Gốc (gocBD, vtBD) là tư thế ngay trước đòn.
    int phia;
    float gocNham;
    void DongTac(float t, Vector2 tayVung, float px, int phia, float gocBD, Vector2 vtBD, out Vector2 vt, out float goc)
    {
        float N = gocNham;
        Vector2 NL = new Vector2(Mathf.Cos(N * Mathf.Deg2Rad), Mathf.Sin(N * Mathf.Deg2Rad));

        Vector2 quetXa = tayVung + NL * 4f * px;
        float gocBD2 = gocBD;
        Vector2 vtBD2 = vtBD;

        switch (mon.kieu)
        {
            case Kieu.Dam:
            {
                // Quay về hướng nhắm, rồi đâm lặp: lùi 2 tới 8, cuối cú thu về.
                goc = Mathf.LerpAngle(gocBD2, N, Mathf.Clamp01(t / 0.08f));
                float tien;
                // From 0.08 to 0.86 the thrust repeats every 0.26 of t, giving three thrusts
                // ((0.86 - 0.08) / 0.26 = 3). Each one goes from -2 back to +8 px along the aim.
                // The last 0.14 eases back to 0.
                if (t < 0.08f) tien = 0f;
                else if (t < 0.86f) { float u = Mathf.Repeat((t - 0.08f) / 0.26f, 1f); tien = -2f + 10f * Mathf.Pow(Mathf.Sin(u * Mathf.PI), 0.7f); }
                else tien = Mathf.Lerp(-2f, 0f, (t - 0.86f) / 0.14f);
                vt = Vector2.Lerp(vtBD2, tayVung, Mathf.Clamp01(t / 0.08f)) + NL * tien * px;
                break;
            }
            case Kieu.Dao:
            {
                // Đao: lao lên cao, rồi bổ xuống qua trước mặt, giữ cuối cung.
                float f1 = laoVung / giayVung;
                float dich = N - phia * 70f;
                Vector2 dinh = tayVung + new Vector2(0, 7f * px) - NL * 1f * px;
                Vector2 nghi = tayVung + NL * 6f * px + new Vector2(0, -2f * px);
                float u;
                if (t < f1)
                {
                    u = ChamDan(t / f1);
                    goc = Mathf.LerpAngle(gocBD2, N + phia * 100f, u);
                    vt = Vector2.Lerp(vtBD2, dinh, u);
                }
                else if (t < f1 + 0.18f)
                {
                    u = ChamDan((t - f1) / 0.18f);
                    // Linear rather than LerpAngle, so the blade always sweeps the phia side
                    // through the front. The same holds in the Hat and Vung sweeps, whose arcs
                    // reach 195° and 180°, where LerpAngle would take the short way round or pick
                    // an arbitrary side.
                    goc = (N + phia * 100f) + (dich - (N + phia * 100f)) * u;
                    vt = Vector2.Lerp(dinh, nghi, u);
                }
                else { goc = dich; vt = nghi; }
                break;
            }
            case Kieu.Hat:
            {
                // Đại đao: DỰNG cao sang phía sau vai, rồi MÓC xuống trước thân.
                float dung = N - phia * 120f;                         // dựng cao sau chếch vai
                float meo = N + phia * 75f;                           // điểm móc trước thân
                Vector2 dung_vt = tayVung - new Vector2(0, 2f * px) - NL * 2f * px;
                Vector2 meo_vt = quetXa + new Vector2(0, 3f * px);
                float u;
                // Phases: 0–0.12 raise behind the shoulder, 0.12–0.36 hook down across 195°, then
                // hold.
                if (t < 0.12f) { u = ChamDan(t / 0.12f); goc = Mathf.LerpAngle(gocBD2, dung, u); vt = Vector2.Lerp(vtBD2, dung_vt, u); }
                else if (t < 0.36f) { u = ChamDan((t - 0.12f) / 0.24f); goc = dung + (meo - dung) * u; vt = Vector2.Lerp(dung_vt, meo_vt, u); }
                else { goc = meo; vt = meo_vt; }
                break;
            }
            case Kieu.Bua:
            {
                // Giơ búa lên thẳng đứng trong 0.12s rồi giữ.
                float u = ChamDan(Mathf.Clamp01(t * giayVung / 0.12f));
                goc = Mathf.LerpAngle(gocBD2, 90f, u);
                vt = Vector2.Lerp(vtBD2, new Vector2(0, 9f * px), u);
                break;
            }
            case Kieu.Chia:
            {
                // Hai đầu: vung ra lệch một bên đến 0.15, quay về hướng nhắm 0.15-0.3, rồi giữ
                float ra = N + phia * 35f;
                if (t < 0.15f) goc = Mathf.LerpAngle(gocBD2, ra, t / 0.15f);
                else if (t < 0.3f) goc = Mathf.LerpAngle(ra, N, ChamDan((t - 0.15f) / 0.15f));
                else goc = N;
                // Cú đánh (0.3-0.42) lùi nhẹ về sau.
                float tien = t >= 0.3f && t < 0.42f ? -1.5f : 0f;
                vt = Vector2.Lerp(vtBD2, quetXa, Mathf.Clamp01(t / 0.3f)) + NL * tien * px;
                break;
            }
            case Kieu.Keo:
            {
                // Bóp: kéo lùi tới 0.25, bật giật tới 0.32, rồi trả về (0.32-0.82).
                goc = Mathf.LerpAngle(gocBD2, N, Mathf.Clamp01(t / 0.12f));
                // Offset along the aim: pulls back to -2.5 px by 0.25, snaps to +1 px by 0.32,
                // then returns to 0 by 0.82.
                float tien = t < 0.25f ? -2.5f * (t / 0.25f) : t < 0.32f ? Mathf.Lerp(-2.5f, 1f, (t - 0.25f) / 0.07f) : Mathf.Lerp(1f, 0f, Mathf.Clamp01((t - 0.32f) / 0.5f));
                vt = Vector2.Lerp(vtBD2, quetXa, Mathf.Clamp01(t / 0.12f)) + NL * tien * px;
                break;
            }
            case Kieu.Dat:
            {
                // Giơ lên rồi đặt xuống.
                float u = Mathf.Clamp01(t / 0.4f);
                goc = Mathf.LerpAngle(gocBD2, 90f, u);
                vt = Vector2.Lerp(vtBD2, new Vector2(tayVung.x * 0.4f, -9f * px), ChamDan(u));
                break;
            }
            case Kieu.Nem:
            {
                // Ném: vung ra sau đến 0.1, rồi quật về hướng nhắm.
                float ra = N + phia * 120f;
                // Swings 120° back by 0.1, then whips to the aim over the next 0.12 of t.
                goc = t < 0.1f ? Mathf.LerpAngle(gocBD2, ra, t / 0.1f) : Mathf.LerpAngle(ra, N, ChamDan(Mathf.Clamp01((t - 0.1f) / 0.12f)));
                vt = Vector2.Lerp(vtBD2, quetXa, Mathf.Clamp01(t / 0.22f));
                break;
            }
            default: // Vung
            {
                // Chém vòng: xoay trọn 360 độ quanh tay.
                if (dienRieng == "chemvong")
                {
                    float u = ChamDan(Mathf.Clamp01(t / 0.45f));
                    // Full 360° turn in the first 45% of the swing. The hand orbits 3 px from
                    // tayVung.
                    goc = N + phia * 360f * u;
                    vt = Vector2.Lerp(vtBD2, tayVung + new Vector2(Mathf.Cos(goc * Mathf.Deg2Rad), Mathf.Sin(goc * Mathf.Deg2Rad)) * 3f * px, Mathf.Clamp01(t / 0.1f));
                    break;
                }
                // Vung thường: giương ra sau đến 0.12, quét qua trước mặt tới 0.35, rồi giữ.
                float ra = N + phia * 130f, laiXoay = N - phia * 50f;
                if (t < 0.12f)
                {
                    float u = ChamDan(t / 0.12f);
                    goc = Mathf.LerpAngle(gocBD2, ra, u);
                    vt = Vector2.Lerp(vtBD2, tayVung - NL * 2f * px, u);
                }
                else if (t < 0.35f)
                {
                    float u = ChamDan((t - 0.12f) / 0.23f);
                    goc = ra + (laiXoay - ra) * u;
                    vt = Vector2.Lerp(tayVung - NL * 2f * px, quetXa, u);
                }
                else { goc = laiXoay; vt = quetXa; }
                break;
            }
        }
    }
    /// <summary>
    /// Cubic ease-out clamped to 0..1. For example, 0.5 maps to 0.875.
    /// </summary>
    static float ChamDan(float x) { x = Mathf.Clamp01(x); float a = 1f - x; return 1f - a * a * a; }
}
