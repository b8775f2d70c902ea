/*
 * Plays skill visuals chosen by a string key. VeMoi receives the key, a start and end point, one
 * float and a delay, the owner transform and whether the local player owns the skill. The float
 * means something different per case: a radius, a duration, a rarity, a tier or a number to show.
 * Each case fetches frame sets through SurvivalSpriteFx.Bo and starts coroutines on this
 * component, often wrapped in SauRoi so they begin after a delay. The method returns false only
 * when a case needs art that is missing, so the caller plays the basic hit effect instead. DaoBo
 * and BienHinhTheoThan are two of these coroutines.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Hiệu ứng KỸ NĂNG của Sinh Tồn.
///
/// Mỗi hiệu ứng gọi theo TÊN, phần ảnh lấy qua <see cref="SurvivalSpriteFx"/>. Máy không đọc được hình
/// thì mỗi chỗ tự có hình dự phòng hoặc trả về để dùng hiệu ứng cơ bản của đòn.
/// </summary>
public partial class SurvivalSkillFx : MonoBehaviour
{
    /// <summary>Vẽ hiệu ứng theo tên; trả false khi không có hiệu ứng riêng (dùng hiệu ứng cơ bản của đòn).</summary>
    private bool VeMoi(string ten, Vector2 tu, Vector2 den, float banKinh, float tre,
                       Vector2 nguon, Transform chu, bool laCuaToi)
    {
        // Tuyệt kỹ: báo banner và vẽ vòng lóe theo độ hiếm.
        if (ten.StartsWith("tk_bat:"))
        {
            // The text after the "tk_bat:" prefix is the ultimate skill code. Here banKinh carries
            // the rarity, rounded to the nearest integer before the cast, so 2.4 becomes 2.
            string ma = ten.Substring("tk_bat:".Length);
            // The banner name comes from the owner's SurvivalFighter. With no owner, or an owner
            // without that component, an empty name is passed.
            SurvivalFighter ngươi = chu != null ? chu.GetComponent<SurvivalFighter>() : null;
            SurvivalTuyetKyUI.BaoTuyetKy(
                ngươi != null ? ngươi.tenHienThi.Value : "",
                ma, (SVDoHiemTK)Mathf.RoundToInt(banKinh), laCuaToi);
            // The banner is announced for every viewer, but the flash ring is drawn only where
            // NenVe allows it for this viewer.
            if (NenVe(tu, laCuaToi))
                StartCoroutine(VongLoe(tu, 0.4f, 3.2f,
                    SurvivalTuyetKy.MauDoHiem((SVDoHiemTK)Mathf.RoundToInt(banKinh)), 0.4f));
            // Returning here skips the direction maths and the switch below.
            return true;
        }
        // Direction from tu to den. If the two points coincide (length at most 0.001), it falls
        // back to straight down instead of dividing by zero. Example: tu=(0,0), den=(3,4) gives
        // dai=5 and huong=(0.6,0.8).
        Vector2 h = den - tu;
        float dai = h.magnitude;
        Vector2 huong = dai > 0.001f ? h / dai : Vector2.down;
        float goc = Mathf.Atan2(huong.y, huong.x);
        // Most cases return true even when they draw nothing, for example a missing owner or a
        // viewer rejected by NenVe. Such cases therefore get no fallback either.
        switch (ten)
        {
            case "dao_bo":
                // The whole delay tre is spent before the blade appears; DaoBo itself does not
                // wait.
                StartCoroutine(SauRoi(tre, DaoBo(tu, huong, dai)));
                return true;
            case "kiemkhi":
                // The start delay is shortened by dai*0.5/18 and floored at zero. With tre=0.5 and
                // dai=9 the wait is 0.25. A banKinh of 0.05 or less uses the default size 2.2;
                // otherwise the size is banKinh*4.9.
                StartCoroutine(SauRoi(Mathf.Max(0f, tre - dai * 0.5f / 18f),
                               KiemKhi(tu, den, banKinh > 0.05f ? banKinh * 4.9f : 2.2f)));
                return true;
            case "chemvong":
            {
                // Without the "chemvong" frames the case returns false and the basic hit effect is
                // used.
                Sprite[] bo = SurvivalSpriteFx.Bo("chemvong");
                if (bo == null) return false;
                // Height grows with distance but is at least 2.4. For example, dai=3 gives
                // 3*2/0.84, about 7.14.
                float cao = Mathf.Max(2.4f, dai * 2f / 0.84f);
                StartCoroutine(PhatDoan(bo, 1, bo.Length, 34f, tu, cao,
                               0f, Color.white, false, 0f, chu, Vector2.zero, false, LOP));
                RungGan(tu, dai, 0.3f);
                return true;
            }
            // Same delay pattern as kiemkhi but with the divisor 14. The last argument is never
            // below 0.3.
            case "daidaobay":
                StartCoroutine(SauRoi(Mathf.Max(0f, tre - dai * 0.5f / 14f),
                               DaiDaoBay(chu, tu, den, Mathf.Max(0.3f, banKinh))));
                return true;
            // The delay is shortened by dai*0.5/18, as in kiemkhi.
            case "phongthuong":
                StartCoroutine(SauRoi(Mathf.Max(0f, tre - dai * 0.5f / 18f),
                               PhongThuong(chu, tu, den)));
                return true;
            // Shares ChanDat with "dapchan". This case uses a minimum radius of 0.5 and 0.35 as
            // the last argument; "dapchan" uses 0.8 and 0.55.
            case "chandat_vong":
                StartCoroutine(ChanDat(tu, Mathf.Max(0.5f, banKinh), tre, 0.35f)); return true;
            // A further 0.6 is taken off the delay. With tre=1 and dai=8 the wait is
            // 1-0.6-0.25=0.15, and any negative result becomes zero.
            case "loithan":
                StartCoroutine(SauRoi(Mathf.Max(0f, tre - 0.6f - dai * 0.5f / 16f),
                               LoiThan(chu, tu, den)));
                return true;
            case "muaten":
                StartCoroutine(MuaTen(tu, Mathf.Max(0.5f, banKinh), tre)); return true;
            // Both keys share SetNoi; "set_chich" passes 0.6 and "set_nay" passes 1.
            case "set_nay":
            case "set_chich":
                SetNoi(tu, den, ten == "set_chich" ? 0.6f : 1f); return true;
            case "bom_con":
                StartCoroutine(BomCon(tu, Mathf.Max(0.4f, banKinh), tre)); return true;
            // Both keys run XoayHut; the final flag is true only for "bocpha_hut".
            case "bom_hut":
            case "bocpha_hut":
                StartCoroutine(XoayHut(tu, Mathf.Max(0.5f, banKinh), tre, ten == "bocpha_hut"));
                return true;
            case "no_luu_nho":
                StartCoroutine(NoLuuNhoSau(tu, Mathf.Max(0.4f, banKinh), tre)); return true;

            // The case returns true even when the mark is not the viewer's own. Other players
            // therefore see neither the mark nor the basic effect.
            case "minan":
                // Chỉ chính mình nhìn thấy dấu của mình.
                if (laCuaToi) StartCoroutine(MinAnNamCho(tu, den, tre));
                return true;
            // Removes the mark drawn at tu.
            case "minan_tat":
                XoaMinAn(tu);
                return true;
            case "gaibang":
                StartCoroutine(GaiBangMoc(tu, den, Mathf.Max(0.5f, banKinh))); return true;
            // The "luoi" frames are only checked here; LuoiBayAnh is given just the two points. If
            // they are missing, false hands over to the basic effect.
            case "luoi_dien":
                if (SurvivalSpriteFx.Bo("luoi") == null) return false;
                StartCoroutine(LuoiBayAnh(tu, den)); return true;
            case "luoidien_trung":
            {
                Sprite[] bo = SurvivalSpriteFx.Bo("luoidien");
                if (bo == null) return false;
                // The time shown comes from GiayHoacMacDinh, with 1.5 as its fallback argument.
                float xa = GiayHoacMacDinh(banKinh, "vk_luoi", 1.5f);
                StartCoroutine(PhatBaDoan(bo, 1, 3, 4, bo.Length, 0, 0, 20f, tu,
                               3f, xa, chu, new Vector2(0, 0.020f), Color.white, LOP));
                return true;
            }
            // With no owner nothing is attached, but the case still reports true.
            case "khien_gai":
                // Khiên BÁM theo nhân vật.
                if (chu != null)
                    SurvivalHaoRaldavexBua.Bat(chu, SurvivalHaoRaldavexBua.Loai.Khien,
                        GiayBua(banKinh, "kn_khien"), new Color(1f, 0.55f, 0.30f, 0.85f));
                return true;
            case "khien_no":
                // The blast is drawn at tu shifted by LECH_THAN, with a radius of at least 0.8.
                if (NenVe(tu, laCuaToi))
                    NoDaNo(tu + SurvivalHaoRaldavexBua.LECH_THAN, Mathf.Max(0.8f, banKinh), true);
                return true;
            // The key is handled whichever branch runs, so the basic effect never plays for it.
            case "phandon_doi":
                // Có hình thì bắn đầu đạn bay tới đích; không có hình thì nổ tại chỗ.
                if (SurvivalSpriteFx.Bo("danphandon") != null)
                    StartCoroutine(DanPhanDon(tu, den));
                else
                    StartCoroutine(PhanDonNo(tu, den));
                return true;

            case "dapchan":
                StartCoroutine(ChanDat(tu, Mathf.Max(0.8f, banKinh), tre, 0.55f)); return true;
            // The old mark is cleared before the art check. A missing "longgai" set therefore
            // still removes it, and then returns false.
            case "baytroi_gai":
                XoaDauBay(tu); // một dấu mỗi ô — đặt lại thì dấu cũ rời đi NGAY
                {
                    Sprite[] bo = SurvivalSpriteFx.Bo("longgai");
                    if (bo == null) return false;
                    float loi = GiayHoacMacDinh(banKinh, "kn_baytroi", 2f);
                    // The two offsets add up to +0.39 above tu.
                    Vector2 tam = tu + new Vector2(0f, -0.45f) + new Vector2(0f, 0.84f);
                    StartCoroutine(PhatBaDoan(bo, 1, 6, 7, 12, 13, bo.Length, DC_FPS, tam, 2.8f, loi,
                                   null, Vector2.zero, Color.white, LOP));
                    // Drawn only after the frames were found; it does not run when the art is
                    // missing.
                    Sang(tu, 10, new Color(0.75f, 0.5f, 1f), 1.2f, 0.3f);
                }
                return true;
            case "choang":
            {
                Sprite[] bo = SurvivalSpriteFx.Bo("choang");
                // This case needs both the frames and an owner to follow; otherwise the basic
                // effect takes over. The duration is at least 0.2.
                if (bo == null || chu == null) return false;
                float choang = Mathf.Max(0.2f, banKinh);
                StartCoroutine(PhatDoan(bo, 1, bo.Length, 14f, tu, 1.6f, 0f,
                               Color.white, true, choang, chu, new Vector2(0f, 0.62f), false, LOP + 2));
                return true;
            }
            case "dongbang":
            {
                // The freeze state goes on the character before the art check. A missing
                // "dongbang" set only loses the picture; the target is still frozen.
                float bang = Mathf.Max(0.2f, banKinh);
                if (chu != null)
                {
                    HieuUngNhanVat hieuUng = HieuUngNhanVat.Cua(chu.gameObject);
                    if (hieuUng != null) hieuUng.DatTrangThai(HieuUngNhanVat.TrangThai.DongBang, bang);
                }
                Sprite[] bo = SurvivalSpriteFx.Bo("dongbang");
                if (bo == null) return true; // nhân vật vẫn đông thật, chỉ thiếu hình
                // At most the first 15 frames are used, whatever the set length.
                StartCoroutine(PhatBaDoan(bo, 1, 6, 7, 10, 11, Mathf.Min(15, bo.Length), 18f, tu,
                               3f, bang, chu, new Vector2(0f, -0.05f), new Color(1f, 1f, 1f, 0.9f), LOP + 1));
                return true;
            }
            case "ngung":
            {
                // Applies the same DongBang state as "dongbang", but shows the clock frames. The
                // layer comes from LopSauNguoi for the owner.
                float bang = Mathf.Max(0.2f, banKinh);
                if (chu != null)
                {
                    HieuUngNhanVat hieuUng = HieuUngNhanVat.Cua(chu.gameObject);
                    if (hieuUng != null) hieuUng.DatTrangThai(HieuUngNhanVat.TrangThai.DongBang, bang);
                }
                Sprite[] bo = SurvivalSpriteFx.Bo("dongho");
                if (bo != null)
                    StartCoroutine(PhatDoan(bo, 1, bo.Length, 14f, tu, 1.8f, 0f,
                                   new Color(1f, 1f, 1f, 0.9f), true, bang, chu, LECH_CHAN + new Vector2(0f, 0.162f), false,
                                   LopSauNguoi(chu)));
                return true;
            }
            case "doc":
            {
                // Chồng thì gia hạn hình đang bám người thay vì vẽ thêm hình mới.
                float doc = Mathf.Max(0.2f, banKinh);
                if (chu != null)
                {
                    HieuUngNhanVat hieuUng = HieuUngNhanVat.Cua(chu.gameObject);
                    if (hieuUng != null) hieuUng.DatTrangThai(HieuUngNhanVat.TrangThai.TrungDoc, doc);
                }
                Sprite[] bo = SurvivalSpriteFx.Bo("doc");
                if (bo == null || chu == null) return true;
                // When GiaHanBamNguoi succeeds for the "doc" key, the existing visual has been
                // extended and nothing new is drawn.
                if (GiaHanBamNguoi(chu, "doc", doc)) return true;
                // This handle is shared with PhatDoan and registered by GhiBamNguoi, so the next
                // stack finds and extends this same visual.
                DoanAnh b = new DoanAnh();
                StartCoroutine(PhatDoan(bo, 1, bo.Length, DC_FPS, tu, 1.5f, 0f,
                               Color.white, true, doc, chu, new Vector2(0f, 0.15f), false, LOP + 1, b));
                GhiBamNguoi(chu, "doc", doc, b);
                return true;
            }
            case "chay":
            {
                // Chồng: gia hạn hình BÁM NGƯỜI y như Độc.
                if (chu == null) return true;
                // Unlike poison, the duration here is floored at zero, not at 0.2.
                float chay = Mathf.Max(0f, banKinh);
                DoanAnh c0 = BamNguoiDangChay(chu, "chay");
                if (c0 != null)
                {
                    // An existing burn visual is extended from now, not from its old end. A stack
                    // with chay=0 sets its end to now+0.02, so it stops almost at once.
                    c0.hetMoi = Time.time + Mathf.Max(0.02f, chay);
                    GhiBamNguoi(chu, "chay", Mathf.Max(0.02f, chay), c0);
                    return true;
                }
                // Durations under 0.05 never start a new visual.
                if (chay < 0.05f) return true;
                Sprite[] bo = SurvivalSpriteFx.Bo("chay");
                if (bo == null) return true;
                DoanAnh c = new DoanAnh();
                StartCoroutine(PhatDoan(bo, 1, bo.Length, 16f, tu, 2.2f, 0f,
                               Color.white, true, chay, chu, new Vector2(0f, LECH_CHAN.y + 0.05f + 0.572f), false, LOP + 1, c));
                GhiBamNguoi(chu, "chay", chay, c);
                return true;
            }
            case "thuctinh":
            {
                // banKinh carries the tier. It is rounded and clamped to 0..3, so 5.2 becomes tier
                // 3. The colour is then blended toward white by DC_THU.
                Color mau = Color.Lerp(
                    SurvivalConfig.MauCuaBac((SVBac)Mathf.Clamp(Mathf.RoundToInt(banKinh), 0, 3)),
                    Color.white, DC_THU);
                Sprite[] bo = SurvivalSpriteFx.Bo("thuctinh");
                if (bo != null)
                    StartCoroutine(PhatDoan(bo, 1, bo.Length, 18f, tu, 2.6f, 0f, mau, false, 0f, chu,
                                           LECH_CHAN + new Vector2(0f, 0.546f), false, LOP + 1));
                // The flash plays even when the frames are missing.
                Sang(tu, 20, mau, 2.2f, 0.45f);
                // The camera shakes only for the local player's own skill that has an owner.
                if (chu != null && laCuaToi) SurvivalHitFeel.Rung(0.30f);
                return true;
            }
            case "khoi":
            {
                Sprite[] bo = SurvivalSpriteFx.Bo("khoi");
                // With no "khoi" frames, KhoiTangHinh is used and the key still counts as handled.
                if (bo == null) { KhoiTangHinh(tu); return true; }
                // With banKinh=1 the height is 2/0.74, about 2.70; the minimum is 2.
                float cao = Mathf.Max(2f, banKinh * 2f / 0.74f);
                StartCoroutine(PhatDoan(bo, 1, bo.Length, 16f, tu, cao, 0f,
                               new Color(1f, 1f, 1f, 0.92f)));
                return true;
            }
            case "hutmau":
            {
                // Skipped only when NenVe rejects both ends for this viewer.
                if (!NenVe(tu, laCuaToi) && !NenVe(den, laCuaToi)) return true;
                Sprite[] bo = SurvivalSpriteFx.Bo("hutmau");
                if (bo != null)
                    StartCoroutine(PhatDoan(bo, 1, bo.Length, 18f, tu + new Vector2(0f, 0.05f), 1.4f, 0f,
                                   Color.white));
                // The blood stream between the points runs whether or not the frames exist.
                StartCoroutine(DongMau(tu, den));
                return true;
            }
            case "phuonghoang":
            {
                // Bùng phát TẠI NGƯỜI mình.
                Sprite[] bo = SurvivalSpriteFx.Bo("phuonghoang");
                if (bo != null)
                    StartCoroutine(PhatDoan(bo, 1, bo.Length, 16f, tu, 3.4f, 0f,
                                   Color.white, false, 0f, chu, new Vector2(0f, 0.30f), false, LOP));
                Sang(tu, 40, new Color(1f, 0.6f, 0.2f), 3f, 0.5f);
                RungGan(tu, 3f, 0.6f);
                return true;
            }
            case "tk_khonglo":
            {
                // The duration is at least 0.5 seconds.
                float giay = Mathf.Max(0.5f, banKinh);
                if (chu != null)
                {
                    // The owner is enlarged for giay seconds by a factor of 1.6. The
                    // transformation plays twice: at the start, and 0.35 seconds before the end.
                    // With giay=3 the second one starts at 2.65.
                    SurvivalThanAo.PhongTo(chu, giay, 1.6f);
                    StartCoroutine(BienHinhTheoThan(chu));
                    StartCoroutine(SauRoi(Mathf.Max(0f, giay - 0.35f), BienHinhTheoThan(chu)));
                }
                else
                {
                    // Không có người: bung vàng một phát tại chỗ.
                    VeMoi("thuctinh", tu, tu, 3f, 0f, nguon, chu, laCuaToi);
                }
                Sang(tu, 20, new Color(1f, 0.8f, 0.4f), 2.2f, 0.45f);
                RungGan(tu, 3f, 0.5f);
                return true;
            }
            case "tk_bongma":
                if (chu != null)
                {
                    StartCoroutine(BongMa(chu, Mathf.Max(0.3f, banKinh)));
                    // Unlike the cases below, there is no tinted fallback when HaoRaldavexVe
                    // cannot draw.
                    HaoRaldavexVe("bongma", chu, Mathf.Max(0.3f, banKinh), 3.2f, GIUA_THAN.y + 0.125f, 10f);
                }
                return true;
            case "tk_huyetquy":
                // When HaoRaldavexVe returns false, HaoRaldavexTam draws a tinted ring instead.
                // The next three keys follow the same pattern, each with its own size, height,
                // frame rate and colour.
                if (chu != null && !HaoRaldavexVe("huyetquy", chu, Mathf.Max(0.3f, banKinh), 3.2f, GIUA_THAN.y, DC_FPS))
                    StartCoroutine(HaoRaldavexTam(chu, Mathf.Max(0.3f, banKinh),
                                               new Color(1f, 0.15f, 0.2f, 0.55f), laCuaToi));
                return true;
            case "tk_thep":
                if (chu != null && !HaoRaldavexVe("thep", chu, Mathf.Max(0.3f, banKinh), 2.6f, GIUA_THAN.y, 10f))
                    StartCoroutine(HaoRaldavexTam(chu, Mathf.Max(0.3f, banKinh),
                                               new Color(0.7f, 0.82f, 0.95f, 0.6f), laCuaToi));
                return true;
            case "tk_phuonghoang_bat":
                if (chu != null && !HaoRaldavexVe("phuonghoang_hq", chu, Mathf.Max(0.3f, banKinh), 3.3f, GIUA_THAN.y + 0.34804687f, DC_FPS))
                    StartCoroutine(HaoRaldavexTam(chu, Mathf.Max(0.3f, banKinh),
                                               new Color(1f, 0.55f, 0.15f, 0.4f), laCuaToi));
                return true;
            case "tk_chusuong":
                if (chu != null && !HaoRaldavexVe("chusuong", chu, Mathf.Max(0.3f, banKinh), 2.9f, LECH_CHAN.y + 0.90625f, 10f))
                    StartCoroutine(HaoRaldavexTam(chu, Mathf.Max(0.3f, banKinh),
                                               new Color(0.7f, 0.4f, 1f, 0.45f), laCuaToi));
                return true;

            case "tk_phanthan":
            case "tk_soilinh":
            case "tk_trusuong":
            {
                // The three keys share one summon effect, drawn only if NenVe allows it.
                if (!NenVe(tu, laCuaToi)) return true;
                Sprite[] bo = SurvivalSpriteFx.Bo("trieuhoi");
                // Falls back to the "khoi" case with radius 1.2 and no owner. If smoke frames
                // exist, that gives a height of max(2, 1.2*2/0.74), about 3.24.
                if (bo == null) { VeMoi("khoi", tu, tu, 1.2f, 0f, nguon, null, laCuaToi); return true; }
                // Only "tk_soilinh" is shifted 0.8 to the right.
                Vector2 o = ten == "tk_soilinh" ? tu + new Vector2(0.8f, 0f) : tu;
                StartCoroutine(PhatDoan(bo, 1, bo.Length, 14f,
                               o + LECH_CHAN + new Vector2(0f, 0.6296875f), 2.6f, 0f, Color.white));
                return true;
            }
            case "thienthach":
                StartCoroutine(ThienThach(tu, Mathf.Max(0.5f, banKinh), tre)); return true;
            case "tk_daibocpha":
            {
                // Sóng xung kích từ tâm, rồi vòng nổ sau nhịp nghỉ.
                Sprite[] xung = SurvivalSpriteFx.Bo("gong");
                if (xung != null && chu != null)
                    StartCoroutine(PhatDoan(xung, 1, xung.Length, xung.Length / Mathf.Max(0.3f, tre),
                                   tu, 2.6f, 0f, Color.white, false, 0f, chu, Vector2.zero,
                                   false, LOP + 2));
                // The blast ring runs even when the wave frames or the owner are missing.
                StartCoroutine(DaiBocPhaSau(tu, Mathf.Max(1f, banKinh), tre));
                return true;
            }
            case "tk_ngungdong":
            {
                Sprite[] kim = SurvivalSpriteFx.Bo("dongho");
                if (kim != null)
                    StartCoroutine(PhatDoan(kim, 1, kim.Length, 14f, tu + LECH_CHAN, 3.4f, 0f,
                                   Color.white, true, 2f, chu, LECH_CHAN + new Vector2(0f, 0.306f), false, LopSauNguoi(chu)));
                // The ring's final size is twice the radius, and the radius is at least 1.
                StartCoroutine(VongLoeAnh(AnhVanhDay(), tu, 0.5f,
                               Mathf.Max(1f, banKinh) * 2f, new Color(0.75f, 0.9f, 1f, 0.9f), 0.5f));
                // The shake uses banKinh as given, without the minimum of 1 used for the ring.
                RungGan(tu, banKinh, 0.5f);
                return true;
            }
            case "tk_doicho":
            {
                Sprite[] cua = SurvivalSpriteFx.Bo("doicho");
                if (cua != null)
                {
                    Vector2 nhac = new Vector2(0f, 0.25f);
                    // Both portals use the same frames. The one at den passes two extra arguments,
                    // null and true.
                    StartCoroutine(PhatDoan(cua, 1, cua.Length, 14f, tu + nhac, 2.7f, 0f,
                                   Color.white, false, 0f, null, Vector2.zero, false, LOP));
                    StartCoroutine(PhatDoan(cua, 1, cua.Length, 14f, den + nhac, 2.7f, 0f,
                                   Color.white, false, 0f, null, Vector2.zero, false, LOP, null, true));
                }
                else
                {
                    // Without the "doicho" frames, a generic effect is played at both ends through
                    // SurvivalSpriteFx.Choi.
                    SurvivalSpriteFx.Choi("dichchuyen", tu, 0f, 1.7f, 14f, Color.white, false);
                    SurvivalSpriteFx.Choi("dichchuyen", den, 0f, 1.7f, 14f, Color.white, false);
                }
                // The ray joining the two points is drawn in both branches.
                StartCoroutine(TiaNoi(tu, den, new Color(0.7f, 0.5f, 1f, 1f), 0.25f));
                return true;
            }
            case "tk_tuanguoc":
                // Không có hình lốc thì dùng đồng hồ chạy ngược.
            {
                Sprite[] bo = SurvivalSpriteFx.Bo("tuanguoc");
                if (bo != null)
                {
                    // The "tuanguoc" frames play at both ends, on the layer given by LopSauNguoi
                    // for the owner.
                    int lop = LopSauNguoi(chu);
                    Vector2 lenThan = LECH_CHAN + new Vector2(0f, 0.3046875f);
                    StartCoroutine(PhatDoan(bo, 1, bo.Length, 14f, tu + lenThan, 3f, 0f, Color.white, false, 0f, null, Vector2.zero, false, lop));
                    StartCoroutine(PhatDoan(bo, 1, bo.Length, 14f, den + lenThan, 3f, 0f, Color.white, false, 0f, null, Vector2.zero, false, lop));
                    StartCoroutine(TiaNoi(tu, den, new Color(0.6f, 0.85f, 1f, 0.9f), 0.35f));
                }
                else
                {
                    // The fallback plays the clock frames through PhatNguoc at both ends. If the
                    // clock frames are missing too, only the ray remains.
                    Sprite[] kim = SurvivalSpriteFx.Bo("dongho");
                    if (kim != null)
                    {
                        int lop = LopSauNguoi(chu);
                        StartCoroutine(PhatNguoc(kim, 20f, tu + LECH_CHAN + new Vector2(0f, 0.216f), 2.4f, lop));
                        StartCoroutine(PhatNguoc(kim, 20f, den + LECH_CHAN + new Vector2(0f, 0.216f), 2.4f, lop));
                    }
                    StartCoroutine(TiaNoi(tu, den, new Color(0.6f, 0.85f, 1f, 0.9f), 0.35f));
                }
                return true;
            }
            case "tk_matthan":
                // Mắt mở trên đỉnh đầu, bám theo người.
            {
                Sprite[] mat = SurvivalSpriteFx.Bo("matthan");
                // Without the frames or an owner to follow, nothing is drawn, yet the key still
                // counts as handled.
                if (mat == null || chu == null) return true;
                StartCoroutine(PhatDoan(mat, 1, mat.Length, DC_FPS, tu, 1.3f, 0f,
                               Color.white, true, Mathf.Max(0.3f, banKinh), chu, new Vector2(0f, 1.05f), false, LOP + 2));
                return true;
            }

            case "tk_daotac":
            {
                Sprite[] tay = SurvivalSpriteFx.Bo("daotac");
                if (tay != null)
                {
                    // Hands start from the body centre (tu+GIUA_THAN), not from the feet.
                    BanTayDaoTac(tay, tu + GIUA_THAN, den);
                    StartCoroutine(DongHat(tu + GIUA_THAN, den, new Color(0.85f, 0.45f, 1f, 1f), 0.3f));
                }
                else StartCoroutine(TiaNoi(tu, den, new Color(0.85f, 0.4f, 1f, 1f), 0.3f));
                // The flash at the target plays in both branches.
                Sang(den, 14, new Color(0.9f, 0.6f, 1f), 1.4f, 0.35f);
                return true;
            }
            case "tru_ban":
            {
                // Arc height is dai/14, clamped to 0.08..0.40. For example, dai=2 gives about
                // 0.143, while dai=7 gives 0.5, clamped to 0.40.
                float cao = Mathf.Clamp(dai / 14f, 0.08f, 0.40f);
                Sprite[] dan = SurvivalSpriteFx.Bo("trusuong_dan");
                // Có hình thì bắn đầu đạn; không có thì vẽ vệt cong.
                StartCoroutine(dan != null
                    ? DanTruSuong(dan, tu, den, cao)
                    : CauTim(tu, den, cao));
                return true;
            }

            // Uses the unit direction computed above the switch.
            case "th_chem": VetChem.Ve(tu, huong, 1.2f, 110f, new Color(1f, 0.92f, 0.7f)); return true;
            // Here banKinh is the value to display, and a delay above 0.5 sets the flag.
            case "th_so": SurvivalDamageText.Hien(tu, banKinh, tre > 0.5f, new Color(1f, 0.85f, 0.4f)); return true;
        }
        return false; // hiệu ứng không tên — rơi về hiệu ứng cơ bản của đòn
    }

    // ───────── Chém / bắn: phần nào mượn hình thì bán bằng hình ─────────────────

    /// <summary>Đao/Trảm/Phủ bổ: bay về phía đích, tới nơi vệt chém tủa ra.</summary>
    private IEnumerator DaoBo(Vector2 tu, Vector2 h, float dai)
    {
        // The flying blade is placed 55% of the way along the direction, at least 0.5 out, and is
        // at least 2.4 in size. It is mirrored when the direction points left (x below -0.05).
        if (SurvivalSpriteFx.Co("daogam"))
        {
            SurvivalSpriteFx.Choi("daogam", tu + h * Mathf.Max(0.5f, dai * 0.55f), 0f,
                                  Mathf.Max(2.4f, dai * 2f), 24f, Color.white, false, 0f, h.x < -0.05f);
        }
        Sprite[] bo = SurvivalSpriteFx.Bo("boxuong");
        if (bo != null)
        {
            // The impact frames sit halfway along, at least 0.4 out, raised by 0.21*1.6=0.336.
            Vector2 tai = tu + h * Mathf.Max(0.4f, dai * 0.5f);
            StartCoroutine(PhatDoan(bo, 1, bo.Length, 30f, tai + new Vector2(0f, 0.21f * 1.6f), 2.4f, 0f, Color.white, false));
        }
        // The shake happens even when both sprite sets are missing.
        RungGan(tu, 1.5f, 0.25f);
        // All the work is done on the first step. Timing therefore comes only from the SauRoi
        // delay around this coroutine.
        yield break;
    }

    /// <summary>BIẾN HÌNH THEO THÂN: phát hình biến hình bám theo người, co giãn theo tỉ lệ thân.
    /// Không có hình riêng thì dùng hình thức tỉnh.</summary>
    private IEnumerator BienHinhTheoThan(Transform chu)
    {
        if (chu == null) yield break;
        Sprite[] bo = SurvivalSpriteFx.Bo("khonglo");
        // loai is true when the "khonglo" set exists. Otherwise the "thuctinh" frames are used,
        // tinted with the blended Co tier colour.
        bool loai = bo != null;
        if (!loai) bo = SurvivalSpriteFx.Bo("thuctinh");
        if (bo == null) yield break;
        float fps = loai ? 16f : 18f;
        float lenTam = loai ? 0.1484375f : 0.21f;
        Color mau = loai ? Color.white : Color.Lerp(SurvivalConfig.MauCuaBac(SVBac.Co), Color.white, DC_THU);
        // Cả khung scale theo tỉ lệ thân lúc VẼ.
        SurvivalThanAo nguoi = chu.GetComponent<SurvivalThanAo>();
        // The first frame's width is the reference for scaling. Target width 2.6*k over coAnh
        // gives the scale: with coAnh=1.3 and k=1.5 the scale is 3.9/1.3=3.
        float coAnh = bo[0].bounds.size.x;
        // The "khonglo" frames go on the owner's back layer; the fallback uses a fixed layer.
        SpriteRenderer sr = TaoHinh("fx_bienhinh", bo[0], mau, loai ? LopSauNguoi(chu) : 67);
        float t0 = Time.time;
        // The loop stops when the frames run out, or when the renderer or the owner is destroyed.
        while (sr != null && chu != null)
        {
            // The frame index comes from elapsed time. At 16 fps, 0.5 seconds in shows frame 8.
            int i = Mathf.FloorToInt((Time.time - t0) * fps);
            if (i >= bo.Length) break;
            // The body scale is read every frame and never goes below 1. Without SurvivalThanAo it
            // stays at 1.
            float k = Mathf.Max(1f, nguoi != null ? nguoi.TiLe : 1f);
            float anh = 2.6f * k;
            sr.sprite = bo[i];
            sr.transform.localScale = Vector3.one * (anh / coAnh);
            // Position follows the owner each frame; the foot offset and the lift both grow with
            // the body scale.
            sr.transform.position = (Vector2)chu.position + LECH_CHAN * k + new Vector2(0f, lenTam * anh);
            yield return null;
        }
        // Cleans up the renderer however the loop ended.
        if (sr != null) Destroy(sr.gameObject);
    }

    /// <summary>Chờ <paramref name="cho"/> giây (nếu đáng kể) rồi chạy việc.</summary>
    private IEnumerator SauRoi(float cho, IEnumerator viec)
    {
        // Delays of 0.01 or less skip the wait, so the nested routine starts in the same frame.
        if (cho > 0.01f)
            yield return new WaitForSeconds(cho);
        // Unity runs a yielded IEnumerator as a nested coroutine, so SauRoi ends only when viec
        // ends.
        yield return viec;
    }

}
