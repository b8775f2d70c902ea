/*
 * Computes a weapon's damage, range and attack interval, turns one attack into a list of hit
 * shapes (SVVetDanh) inside an SVKetQuaDon, and tests and scores hits on those shapes. DungDon is
 * the entry point: it picks a base builder by weapon family, lets ApDangBac add tier-specific
 * moves, then applies the transforms the weapon holds in the order ApPhan, ApNo, ApXuyen, ApRe,
 * ApDoi, ApVong. Because each transform walks kq.vet as it stands, later transforms also reach
 * shapes added by earlier ones. Building reads and writes cooldown timers on SVNguoiChoi, so
 * DungDon has side effects on the player unless the player is null, as in DonPhanThan. Hit testing
 * is separate: TrungVet checks shape and wall cover, and ChotSatThuong rolls crits and applies
 * armor once a shape lands.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Tính toán chiến đấu: sát thương, dựng đòn đánh theo hồ vũ khí, biến hóa và kiểm tra trúng.</summary>
public static class SurvivalCombat
{
    #region Tính toán & trúng

    /// <summary>Sát thương gộp: nền × hệ số bậc + đá, cộng tăng công tạm thời.</summary>
    public static float SatThuongGoc(SVNguoiChoi nc, SVVatPham vk)
    {
        // A missing weapon or base entry gives unarmed damage 6, the same value DungDon uses for
        // its unarmed fan.
        if (vk == null) return 6f;
        SVMon mon = vk.Goc();
        if (mon == null) return 6f;
        // Example: base 10, a HeSoBac result of 1.5 for the tier and 4 from attack stones give 10
        // × 1.5 + 4 = 19.
        float dam = mon.satThuong * SurvivalConfig.HeSoBac(vk.bac) + vk.TongDa(SVChiSo.Cong);
        // The buff counts only while Time.time is before its end time; with mucTangCong 0.2, 19
        // becomes 22.8.
        if (nc != null && Time.time < nc.hetTangCong) dam *= 1f + nc.mucTangCong;
        return dam;
    }

    /// <summary>
    /// Range is the base range scaled by the range stones as a fraction; base 2 with stones 0.25
    /// gives 2.5. A missing weapon falls back to 1.2, the unarmed fan's reach.
    /// </summary>
    public static float Tam(SVVatPham vk)
    {
        if (vk == null) return 1.2f;
        SVMon mon = vk.Goc();
        if (mon == null) return 1.2f;
        return mon.tam * (1f + vk.TongDa(SVChiSo.Tam));
    }

    /// <summary>
    /// Returns seconds between attacks, not attacks per second.
    /// </summary>
    public static float NhipDanh(SVVatPham vk)
    {
        if (vk == null) return 0.5f;
        SVMon mon = vk.Goc();
        // A rate of zero or less would divide by zero below, so it falls back to 0.5 s like a
        // missing weapon.
        if (mon == null || mon.nhipDanh <= 0f) return 0.5f;
        // Speed stones are capped at 0.6, so the interval never drops below 40% of 1/rate; rate 2
        // with stones 0.3 gives 0.5 × 0.7 = 0.35 s.
        return 1f / mon.nhipDanh * (1f - Mathf.Clamp(vk.TongDa(SVChiSo.Nhanh), 0f, 0.6f));
    }

    /// <summary>Cái trúng mục tiêu: bảo đảm chí mạng hoặc xổ may rủi.</summary>
    public static float ChotSatThuong(SVNguoiChoi nguoiDanh, SVVatPham vk, SVVetDanh vet, float giapMucTieu, out bool chiMang)
    {
        float dam = vet.satThuong;
        // Base crit chance is 5% plus crit stones; a flagged shape skips the roll entirely.
        float tiLe = 0.05f + (vk != null ? vk.TongDa(SVChiSo.ChiMang) : 0f);
        chiMang = vet.chacChiMang || UnityEngine.Random.value < tiLe;
        if (chiMang)
        {
            // Crit multiplier is 1.5 plus the stone bonus; 20 damage with a bonus of 0.3 becomes
            // 20 × 1.8 = 36.
            float boi = 1.5f + (vk != null ? vk.TongDa(SVChiSo.HungTan) : 0f);
            dam *= boi;
        }
        float gia = giapMucTieu;
        // Armor-ignoring shapes halve the target's armor before SurvivalConfig.SauGiap reduces the
        // damage.
        if (vet.boQuaGiap) gia *= 0.5f;
        return SurvivalConfig.SauGiap(dam, gia);
    }
    #endregion

    #region Đòn đánh

    /// <summary>Dựng một đòn đánh: hồ + chiêu theo bậc + biến hóa vũ khí.</summary>
    public static SVKetQuaDon DungDon(SVNguoiChoi nc, SVVatPham vk, Vector2 viTri, Vector2 huong)
    {
        SVKetQuaDon kq = new SVKetQuaDon();
        // Drag length, clamped to 0–1, shortens only the explosive family's throw distance.
        float heSoKeo = Mathf.Clamp01(huong.magnitude);   // kéo ngắn = vết ngắn
        // A near-zero drag (a tap) counts as a full throw, so tapping does not drop the blast at
        // the player's feet.
        if (heSoKeo < 0.05f) heSoKeo = 1f;
        // A zero direction falls back to straight down; otherwise it is normalized, and every
        // builder below relies on a unit direction.
        if (huong.sqrMagnitude < 0.0001f) huong = Vector2.down; else huong = huong.normalized;
        SVMon mon = vk != null ? vk.Goc() : null;
        if (mon == null)
        {
            // Unarmed: a single 70° fan of 6 damage. No mana cost is set and no transforms run.
            kq.vet.Add(new SVVetDanh { hinh = SVHinh.Quat, goc = viTri, huong = huong, tam = 1.2f, gocQuet = 70f, satThuong = 6f, fx = "danh_tay" });
            return kq;
        }
        kq.mpTon = mon.mpMoiDon;
        float dam = SatThuongGoc(nc, vk);
        float tam = Tam(vk);

        // A family outside these cases adds no base shape, and ApDangBac then returns early
        // because it needs kq.vet[0].
        switch (mon.ho)
        {
            case SVHo.Can: DungCan(kq, mon, viTri, huong, dam, tam); break;
            case SVHo.Ban: DungBan(kq, mon, viTri, huong, dam, tam); break;
            // The pierce transform is passed in here because it decides whether the landing point
            // is pulled back in front of walls.
            case SVHo.No: DungNo(kq, mon, viTri, huong, dam, tam * heSoKeo, vk != null && vk.CoBienHoa(SVBienHoa.Xuyen)); break;
            case SVHo.Phep: DungPhep(kq, mon, viTri, huong, dam, tam); break;
            case SVHo.Dac: DungDac(kq, mon, viTri, huong, dam, tam); break;
        }

        // Chiêu riêng theo bậc
        if (SurvivalThucTinh.BienChieu(vk.bac)) ApDangBac(kq, mon, vk, nc, viTri, huong, dam, tam);

        // Biến hóa vũ khí
        if (vk.CoBienHoa(SVBienHoa.Phan)) ApPhan(kq, mon);
        // ApPhan runs before these, so the side branches it adds are also visited by the later
        // transforms.
        if (vk.CoBienHoa(SVBienHoa.No)) ApNo(kq, mon);
        if (vk.CoBienHoa(SVBienHoa.Xuyen)) ApXuyen(kq, mon);
        if (vk.CoBienHoa(SVBienHoa.Re)) ApRe(kq, mon);
        if (vk.CoBienHoa(SVBienHoa.Doi)) ApDoi(kq, mon);
        // ApVong runs last, so its repeats are made from shapes that already carry every earlier
        // change.
        if (vk.CoBienHoa(SVBienHoa.Vong)) ApVong(kq, mon);

        // Riêng từng vũ khí
        if (mon.ma == "vk_gaybang")
            foreach (var v in kq.vet) { v.cham = Mathf.Max(v.cham, 0.3f); v.giayCham = Mathf.Max(v.giayCham, 1.5f); v.dongBang = true; }
        // Like the ice-staff slow and freeze floor just above, this runs after all transforms, so
        // it also reaches shapes those transforms added.
        if (mon.ma == "vk_no" && SurvivalThucTinh.BienChieu(vk.bac))
            foreach (var v in kq.vet) if (LaMuiTen(v.fx)) v.fx += "_x";

        return kq;
    }

    /// <summary>Đòn phụ từ phân thân: dựng lại đòn và nhân sát thương theo hệ số.</summary>
    public static List<SVVetDanh> DonPhanThan(SVVatPham vk, Vector2 viTri, Vector2 huong, float heSo)
    {
        var ds = new List<SVVetDanh>();
        if (vk == null || vk.Goc() == null) return ds;
        // Rebuilding with a null player means no attack buff, a combo count of 0, so counted moves
        // never fire, and no player cooldown timers are read or written.
        SVKetQuaDon goc = DungDon(null, vk, viTri, huong);
        foreach (var v in goc.vet)
        {
            // Return legs (veChu) are dropped, so a clone never gets a thrown weapon's homing leg.
            if (v.veChu) continue;
            // Pull and mine flags are cleared on clone shapes.
            v.keo = 0f; v.lanMin = false;
            v.satThuong *= heSo;
            v.noSatThuong *= heSo;
            // Follow-up shapes attached to a hit are scaled too; with heSo 0.5 a 30-damage shot
            // and its 20-damage follow-up become 15 and 10.
            if (v.theoDich != null) foreach (var e in v.theoDich) e.satThuong *= heSo;
            ds.Add(v);
        }
        return ds;
    }

    /// <summary>Chiêu riêng theo bậc của từng vũ khí; thức tỉnh mở thêm hiệu ứng.</summary>
    private static void ApDangBac(SVKetQuaDon kq, SVMon g, SVVatPham vk, SVNguoiChoi nc, Vector2 vt, Vector2 h, float st, float tam)
    {
        bool thucTinh = SurvivalThucTinh.ThucTinh(vk.bac);
        // The combo count comes from the player; counted moves fire when it is a positive multiple
        // of 3 or 4.
        int dem = nc != null ? nc.demDon : 0;
        float heSoTam = 1f + vk.TongDa(SVChiSo.Tam);
        // Runs before the transforms, so index 0 is still the base builder's first shape.
        SVVetDanh chinh = kq.vet.Count > 0 ? kq.vet[0] : null;
        if (chinh == null) return;

        switch (g.ma)
        {
            case "vk_dao":
                chinh.fx = "dao_bo";
                break;
            case "vk_kiem":
            {
                // Awakened sword spins on attack counts 3, 6, 9 and so on: full circle, 20% more
                // reach.
                bool vong = thucTinh && dem > 0 && dem % 3 == 0;
                if (vong)
                {
                    chinh.gocQuet = 360f;
                    chinh.tam *= 1.2f;
                    chinh.fx = "chemvong";
                    kq.dienRieng = "chemvong";
                }
                float xa = SurvivalConfig.KIEM_KHI_TAM * heSoTam;
                // new float[1] holds one 0 offset, so a normal swing fires a single blade wave
                // straight ahead; a spin fires three at -25°, 0° and 25°.
                float[] cacGoc = vong ? new[] { -25f, 0f, 25f } : new float[1];
                float rong = vong ? 0.7f : 0.45f;
                // Delay is the time to fly half the distance, so each wave registers mid-flight.
                foreach (float o in cacGoc)
                    kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = vt, huong = Xoay(h, o), tam = xa, banKinh = rong, satThuong = st * 0.6f, xuyen = 99, nuaRong = rong, tre = xa * 0.5f / SurvivalConfig.KIEM_KHI_TOC_BAY, fx = "kiemkhi", phu = true });
                break;
            }
            case "vk_daidao":
            {
                float rong = thucTinh ? 1f : 0.55f;
                float xa = SurvivalConfig.DAI_DAO_TAM_BAY * heSoTam;
                // The throw end is pulled in front of walls, with a 0.5 minimum so the return leg
                // always has length.
                Vector2 diem = SurvivalVaCham.DiemChan(vt, vt + h * xa);
                xa = Mathf.Max(0.5f, Vector2.Distance(vt, diem));
                float bay = xa / SurvivalConfig.DAI_DAO_TOC_BAY;
                kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = vt, huong = h, tam = xa, banKinh = rong, satThuong = st * 0.6f, xuyen = 99, nuaRong = rong, tre = bay * 0.5f, fx = "daidaobay", phu = true });
                // The return leg starts at the landing point facing back and waits for the outward
                // flight plus 0.12 s, then half a flight; it pulls only when awakened.
                kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = diem, huong = -h, tam = xa, satThuong = st * 0.6f, xuyen = 99, nuaRong = rong, tre = bay + 0.12f + bay * 0.5f, veChu = true, keo = thucTinh ? 2f : 0f, fx = "", phu = true });
                break;
            }
            case "vk_thuong":
            {
                // The spear acts only on every third attack: unawakened it doubles reach; awakened
                // it replaces all shapes with a throw.
                if (!(dem > 0 && dem % 3 == 0)) break;
                if (!thucTinh) { chinh.tam *= 2f; break; }
                kq.vet.Clear();
                kq.dienRieng = "phongthuong";
                float xa = tam * 2.5f;
                Vector2 diem = SurvivalVaCham.DiemChan(vt, vt + h * xa);
                xa = Mathf.Max(0.5f, Vector2.Distance(vt, diem));
                float bay = xa / SurvivalConfig.THUONG_TOC_BAY;
                kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = vt, huong = h, tam = xa, satThuong = st * 1.2f, xuyen = 99, nuaRong = 0.35f, tre = bay * 0.5f, fx = "phongthuong" });
                // A 0-damage root circle lands exactly when the spear arrives (tre equals the
                // flight time).
                kq.vet.Add(new SVVetDanh { hinh = SVHinh.Tron, goc = diem, huong = h, banKinh = 1.2f, satThuong = 0f, troi = 0.6f, tre = bay, khongDoi = true, fx = "", phu = true });
                // The return leg also waits THUONG_GIAY_CAM while the spear stays planted.
                kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = diem, huong = -h, tam = xa, satThuong = st * 0.6f, xuyen = 99, nuaRong = 0.35f, tre = bay + SurvivalConfig.THUONG_GIAY_CAM + bay * 0.5f, veChu = true, fx = "", phu = true });
                break;
            }
            case "vk_bua":
            {
                // The impact point sits 0.6 of the range ahead; each ring's inner radius equals
                // the previous ring's outer, so the three tile 1.4–4.7 without overlap.
                Vector2 tamNo = vt + h * tam * 0.6f;
                float[] trong = { 1.4f, 2.5f, 3.6f };
                float[] ngoai = { 2.5f, 3.6f, 4.7f };
                // Rings fire at 0.57, 0.73 and 0.89 s, a wave moving outward.
                for (int i = 0; i < 3; i++)
                    kq.vet.Add(new SVVetDanh { hinh = SVHinh.Tron, goc = tamNo, huong = h, banKinhTrong = trong[i], banKinh = ngoai[i], satThuong = st * 0.45f, tre = 0.57f + 0.16f * i, fx = "chandat_vong", phu = true });
                if (!thucTinh) break;
                float xa = SurvivalConfig.BUA_TAM_BAY * heSoTam;
                Vector2 diem = SurvivalVaCham.DiemChan(tamNo, tamNo + h * xa);
                xa = Mathf.Max(0.5f, Vector2.Distance(tamNo, diem));
                // The awakened throw waits 0.6 s after the swing before flying.
                float cho = 0.6f;
                float bay = xa / SurvivalConfig.BUA_TOC_BAY;
                kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = tamNo, huong = h, tam = xa, banKinh = 0.5f, satThuong = st * 0.7f, xuyen = 99, nuaRong = 0.5f, tre = cho + bay * 0.5f, fx = "loithan", phu = true });
                kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = diem, huong = -h, tam = xa, satThuong = st * 0.7f, xuyen = 99, nuaRong = 0.5f, tre = cho + bay + 0.1f + bay * 0.5f, veChu = true, fx = "", phu = true });
                break;
            }
            case "vk_cung":
            {
                // Two side arrows at ±12° carry 70% of the main arrow's damage.
                SVVetDanh trai = chinh.Sao(); trai.huong = Xoay(chinh.huong, 12f); trai.satThuong = chinh.satThuong * 0.7f; trai.phu = true;
                SVVetDanh phai = chinh.Sao(); phai.huong = Xoay(chinh.huong, -12f); phai.satThuong = chinh.satThuong * 0.7f; phai.phu = true;
                kq.vet.Add(trai);
                kq.vet.Add(phai);
                if (!thucTinh || dem <= 0 || dem % 4 != 0) break;
                // On every fourth attack, awakened, a rain area rides on the main arrow as a
                // follow-up.
                chinh.theoDich = new List<SVVetDanh>
                {
                    new SVVetDanh { hinh = SVHinh.Tron, banKinh = 2.5f, satThuong = st * 0.8f, tre = 0.45f, fx = "muaten", phu = true },
                };
                break;
            }
            case "vk_no":
            {
                // Every crossbow bolt pierces up to 99 and is thickened; awakened, two extra
                // volleys follow at 0.12 s and 0.24 s.
                foreach (var v in kq.vet) { v.xuyen = 99; v.day = 1.4f; }
                if (!thucTinh) break;
                SVVetDanh lan2 = chinh.Sao(); lan2.tre += 0.12f; lan2.phu = true;
                SVVetDanh lan3 = chinh.Sao(); lan3.tre += 0.24f; lan3.phu = true;
                kq.vet.Add(lan2);
                kq.vet.Add(lan3);
                break;
            }
            case "vk_sungcaosu":
                foreach (var v in kq.vet)
                {
                    // Bounce count is 2, or 3 when awakened, each bounce reaching 4 units at 80%
                    // damage.
                    v.nayNguoi = thucTinh ? 3 : 2;
                    v.nayTam = 4f;
                    v.nayHeSo = 0.8f;
                    v.nayFx = "cao_su";
                    if (thucTinh) v.choang = 0.5f;
                }
                break;
            case "vk_phitieu":
            {
                foreach (var v in kq.vet) v.doc = 1;
                if (thucTinh && nc != null)
                {
                    // With a ring active, the attack fires three extra stars and asks to end it;
                    // otherwise it asks for a new ring. Both flags are acted on outside this
                    // builder.
                    if (Time.time < nc.hetVongTieu)
                    {
                        foreach (float o in new[] { -14f, 0f, 14f })
                            kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = vt, huong = Xoay(h, o), tam = tam * 1.2f, satThuong = st * 0.9f, doc = 1, fx = "phitieu", phu = true });
                        kq.tatVongTieu = true;
                    }
                    else kq.taoVongTieu = true;
                }
                if (!thucTinh) break;
                foreach (var v in kq.vet) if (v.fx == "phitieu") v.fx = "phitieu_co";
                break;
            }
            case "vk_bom":
            {
                // Three bomblets sit 120° apart at a random starting angle, 1.8 units out, pulled
                // in front of walls, landing 0.45 s after the main blast.
                float lech = UnityEngine.Random.Range(0f, 360f);
                for (int i = 0; i < 3; i++)
                {
                    Vector2 diem = chinh.goc + Xoay(Vector2.right, lech + 120f * i) * 1.8f;
                    diem = SurvivalVaCham.DiemChan(chinh.goc, diem);
                    kq.vet.Add(new SVVetDanh { hinh = SVHinh.Tron, goc = diem, huong = h, banKinh = 1.2f, satThuong = st * 0.4f, tre = chinh.tre + 0.45f, fx = "bom_con", phu = true });
                }
                if (!thucTinh) break;
                // The pull zone starts 1 s before the main blast but never earlier than 0.05 s.
                kq.vet.Add(new SVVetDanh { hinh = SVHinh.Tron, goc = chinh.goc, huong = h, banKinh = chinh.banKinh * 1.6f, satThuong = 0f, hut = 2f, tre = Mathf.Max(0.05f, chinh.tre - 1f), khongDoi = true, fx = "bom_hut", phu = true });
                break;
            }
            case "vk_luudan":
            {
                float[] lui = { 1.4f, 0.6f };
                float[] heSoTre = { 0.55f, 0.8f };
                // Two small blasts land 1.4 and 0.6 units back from the impact, at 55% and 80% of
                // the main delay.
                for (int i = 0; i < 2; i++)
                    kq.vet.Add(new SVVetDanh { hinh = SVHinh.Tron, goc = chinh.goc - h * lui[i], huong = h, banKinh = chinh.banKinh * 0.55f, satThuong = st * 0.35f, tre = chinh.tre * heSoTre[i], fx = "no_luu_nho", phu = true });
                if (!thucTinh) break;
                chinh.vungKhiNo = new SVVung { kieu = "vung_lua", banKinh = chinh.banKinh * 0.9f, giay = 3f, nhip = 0.5f, satThuong = 7f, chay = 2f };
                break;
            }
            case "vk_mindinh":
                chinh.lanMin = true;
                break;
            case "vk_gaylua":
                // Ground fire is placed at most once per 0.6 s per player; with no player it is
                // always placed.
                if (nc == null || Time.time >= nc.hetDatChay)
                {
                    kq.vung.Add(new SVVung { kieu = "vung_lua", tam = vt + h * tam * 0.7f, banKinh = 1.1f, giay = 3f, nhip = 0.5f, satThuong = 5f, chay = 1.5f });
                    if (nc != null) nc.hetDatChay = Time.time + 0.6f;
                }
                // The fire whirl needs awakening and has a 4 s per-player cooldown.
                if (!thucTinh || (nc != null && Time.time < nc.hetLocLua)) break;
                kq.vung.Add(new SVVung { kieu = "vung_loclua", tam = vt + h * 0.8f, vanToc = h * 2.6f, banKinh = 0.9f, giay = 3f, nhip = 0.3f, satThuong = st * 0.8f, chay = 2f, giayMoiKe = 0.6f });
                if (nc != null) nc.hetLocLua = Time.time + 4f;
                break;
            case "vk_gaybang":
                foreach (var v in kq.vet) v.demBang = true;
                // Ice spikes have a 3 s cooldown and run from 1.2 units ahead to at most 6 units,
                // stopped by walls.
                if (!thucTinh || (nc != null && Time.time < nc.hetGaiBang)) break;
                kq.gaiBang = true;
                kq.gaiTu = vt + h * 1.2f;
                kq.gaiDen = SurvivalVaCham.DiemChan(vt, vt + h * Mathf.Min(tam, 6f));
                if (nc != null) nc.hetGaiBang = Time.time + 3f;
                break;
            case "vk_gayset":
                chinh.nayNguoi = 2;
                chinh.nayTam = 3.5f;
                chinh.nayHeSo = 0.7f;
                chinh.nayFx = "set_nay";
                if (!thucTinh) break;
                chinh.theoDich = new List<SVVetDanh>
                {
                    new SVVetDanh
                    {
                        // A zero-radius, zero-damage follow-up exists only to leave a lightning
                        // zone where the hit lands.
                        hinh = SVHinh.Tron, banKinh = 0f, satThuong = 0f, khongDoi = true, fx = "", phu = true,
                        vungKhiNo = new SVVung { kieu = "vung_causet", banKinh = 2.5f, giay = 3f, nhip = 0.5f, satThuong = st * 0.35f, motKe = true },
                    },
                };
                break;
            case "vk_luoi":
                // The net becomes wider and passes through 3 targets; awakening only changes the
                // effect.
                chinh.xuyen = 3;
                chinh.nuaRong = 0.6f;
                if (thucTinh) chinh.fx = "luoi_dien";
                break;
            case "vk_xichkeo":
                if (thucTinh) { chinh.xuyen = 2; chinh.choang = 0.8f; }
                break;
        }
    }
    #endregion

    #region Nhánh hồ (đòn gốc)

    /// <summary>
    /// Every melee weapon gets one fan with the weapon's sweep angle; the hammer's fan is delayed
    /// 0.45 s.
    /// </summary>
    private static void DungCan(SVKetQuaDon kq, SVMon g, Vector2 vt, Vector2 h, float st, float tam)
    {
        kq.vet.Add(new SVVetDanh
        {
            hinh = SVHinh.Quat, goc = vt, huong = h, tam = tam, gocQuet = g.gocQuet, satThuong = st,
            tre = g.ma == "vk_bua" ? 0.45f : 0f,
            fx = g.ma == "vk_thuong" ? "dam" : g.ma == "vk_dao" ? "dao" : g.ma == "vk_daidao" ? "daidao" : g.ma == "vk_bua" ? "bua" : "chem",
        });
    }

    private static void DungBan(SVKetQuaDon kq, SVMon g, Vector2 vt, Vector2 h, float st, float tam)
    {
        int soDan = Mathf.Max(1, g.soDanMoiDon);
        for (int i = 0; i < soDan; i++)
        {
            // Shots spread evenly across the sweep angle: 3 shots over 30° aim at -15°, 0° and
            // 15°; a single shot goes straight.
            float goc = soDan == 1 ? 0f : -g.gocQuet * 0.5f + g.gocQuet * i / (soDan - 1f);
            kq.vet.Add(new SVVetDanh
            {
                hinh = SVHinh.Duong, goc = vt, huong = Xoay(h, goc), tam = tam, satThuong = st,
                nay = g.ma == "vk_sungcaosu" ? 2 : 0,
                fx = g.ma == "vk_phitieu" ? "phitieu" : g.ma == "vk_sungcaosu" ? "cao_su" : g.ma == "vk_no" ? "dan_no" : "ten",
            });
        }
    }

    private static void DungNo(SVKetQuaDon kq, SVMon g, Vector2 vt, Vector2 h, float st, float tam, bool xuyenTuong)
    {
        // The bomb explodes at the feet; other explosives land at full range, pulled in front of
        // walls unless piercing.
        Vector2 diem = g.ma == "vk_bom" ? vt : vt + h * tam;   // Bom nổ dưới chân; còn lại theo vết quét
        if (g.ma != "vk_bom" && !xuyenTuong) diem = SurvivalVaCham.DiemChan(vt, diem);
        kq.vet.Add(new SVVetDanh
        {
            hinh = SVHinh.Tron, goc = diem, huong = h, banKinh = g.banKinhNo, satThuong = st,
            tre = g.treNo,
            fx = g.ma == "vk_luudan" ? "luudan" : g.ma == "vk_bom" ? "bom" : "min",
        });
    }

    private static void DungPhep(SVKetQuaDon kq, SVMon g, Vector2 vt, Vector2 h, float st, float tam)
    {
        // The lightning staff and any other magic weapon fall to the default line passing through
        // 3 targets.
        switch (g.ma)
        {
            case "vk_gaylua": kq.vet.Add(new SVVetDanh { hinh = SVHinh.Quat, goc = vt, huong = h, tam = tam, gocQuet = g.gocQuet, satThuong = st, chay = 3f, fx = "lua" }); break;
            case "vk_gaybang": kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = vt, huong = h, tam = tam, satThuong = st, cham = 0.4f, giayCham = 2f, fx = "bang" }); break;
            default: kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = vt, huong = h, tam = tam, satThuong = st, xuyen = 3, fx = "set" }); break;   // Gậy Sét
        }
    }

    private static void DungDac(SVKetQuaDon kq, SVMon g, Vector2 vt, Vector2 h, float st, float tam)
    {
        // The net does no damage and roots for the weapon's duration; any other special weapon
        // pulls by the weapon's value.
        if (g.ma == "vk_luoi")
            kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = vt, huong = h, tam = tam, satThuong = 0f, troi = g.thoiLuong, fx = "luoi" });
        else
            kq.vet.Add(new SVVetDanh { hinh = SVHinh.Duong, goc = vt, huong = h, tam = tam, satThuong = st, keo = g.giaTri, fx = "xich" });
    }
    #endregion

    #region Biến hóa vũ khí

    private static void ApNo(SVKetQuaDon kq, SVMon g)
    {
        // Shapes flagged as secondary (phu) get no explosion, except in the explosive family,
        // where every radius grows.
        switch (g.ho)
        {
            // Melee: a radius-2 blast of half the shape's damage after 0.05 s.
            case SVHo.Can:
                // Cận chiến Nổ: nổ nhỏ tại điểm trúng, 50% sát thương
                foreach (var v in kq.vet) if (!v.phu) GanGoiNo(v, 2f, v.satThuong * 0.5f, 0.05f, 0f, "no_nho");
                break;
            // Arrow effects switch to the exploding arrow, and each hit bursts for half damage
            // with no delay.
            case SVHo.Ban:
                // Bắn Nổ: đổi sang tên nổ, nổ nhỏ tại điểm trúng
                foreach (var v in kq.vet)
                    if (!v.phu)
                    {
                        if (v.fx == "ten" || v.fx == "dan_no") v.fx = "ten_no";
                        GanGoiNo(v, 1.5f, v.satThuong * 0.5f, 0f, 0f, "no_nho");
                    }
                break;
            case SVHo.No:
                foreach (var v in kq.vet) v.banKinh *= 1.6f;  // Bom/Lựu đạn Nổ: bán kính ×1.6
                break;
            // Magic blasts deal 35% damage after 0.4 s and burn 3 s; the effect follows the staff
            // type.
            case SVHo.Phep:
                // Gậy Lửa/Băng/Sét: nổ tại điểm trúng, 35% sát thương
                string fx = g.ma == "vk_gaybang" ? "no_bang" : g.ma == "vk_gayset" ? "no_set" : "vung_lua";
                foreach (var v in kq.vet)
                    if (!v.phu) GanGoiNo(v, 2f, v.satThuong * 0.35f, 0.4f, 3f, fx);
                break;
            case SVHo.Dac:
                // Special weapons get a fixed 35-damage blast, whatever their damage, because nets
                // deal none.
                foreach (var v in kq.vet) if (!v.phu) GanGoiNo(v, 2.2f, 35f, 1.8f, 0f, "no_nho");  // nổ cố định 35 sát thương
                break;
        }
    }

    private static void ApXuyen(SVKetQuaDon kq, SVMon g)
    {
        switch (g.ho)
        {
            case SVHo.Can:
                // Melee ignores half the armor (see ChotSatThuong); line shapes also pierce at
                // least 3.
                foreach (var v in kq.vet) { v.boQuaGiap = true; if (v.hinh == SVHinh.Duong) v.xuyen = Mathf.Max(v.xuyen, 3); }
                break;
            case SVHo.Ban:
                // The "_x" effect suffix marks piercing arrows, stars and pellets.
                foreach (var v in kq.vet) { v.xuyen = Mathf.Max(v.xuyen, 3); if (LaMuiTen(v.fx) || v.fx == "phitieu" || v.fx == "phitieu_co" || v.fx == "cao_su") v.fx += "_x"; }
                break;
            case SVHo.No:
                foreach (var v in kq.vet) v.xuyenTuong = true;
                break;
            case SVHo.Phep:
                // Magic ignores armor; explosive and special shapes instead ignore wall cover in
                // TrungVet.
                foreach (var v in kq.vet) v.boQuaGiap = true;
                break;
            case SVHo.Dac:
                foreach (var v in kq.vet) v.xuyenTuong = true;
                break;
        }
    }

    private static void ApRe(SVKetQuaDon kq, SVMon g)
    {
        switch (g.ho)
        {
            case SVHo.Can:
                // Melee slow is set outright, overriding any earlier slow.
                foreach (var v in kq.vet) { v.cham = 0.4f; v.giayCham = 2f; } // rê chậm
                break;
            case SVHo.Ban:
                foreach (var v in kq.vet) v.troi = Mathf.Max(v.troi, 1f);     // trói ít nhất 1s
                break;
            // Adds a 3 s, 0-damage root circle over each existing shape, 0.1 s after it.
            case SVHo.No:
                // thêm vùng trói 3s tại điểm nổ
                ThemVet(kq, v => new SVVetDanh { hinh = SVHinh.Tron, goc = v.goc, huong = v.huong, banKinh = v.banKinh, satThuong = 0f, tre = v.tre + 0.1f, troi = 3f, fx = "re" });
                break;
            case SVHo.Phep:
                foreach (var v in kq.vet) v.troi = Mathf.Max(v.troi, 1.2f);  // trói ít nhất 1.2s
                break;
            case SVHo.Dac:
                // Doubling leaves a shape with no root at zero, so only the net gains here.
                foreach (var v in kq.vet) v.troi *= 2f;                     // trói gấp đôi
                break;
        }
    }

    private static void ApVong(SVKetQuaDon kq, SVMon g)
    {
        switch (g.ho)
        {
            case SVHo.Can:
                // ThemVet copies every shape present at this point, so the shape count doubles.
                ThemVet(kq, v => { var s = v.Sao(); s.tre = v.tre + 0.18f; return s; });   // chém hồi lần 2
                break;
            case SVHo.Ban:
                ThemVet(kq, v => { var s = v.Sao(); s.huong = Xoay(v.huong, 8f); return s; }); // nhả thêm 1 phát lệch nhẹ
                break;
            case SVHo.No:
                ThemVet(kq, v => { var s = v.Sao(); s.tre = v.tre + 0.8f; return s; });    // nổ lần 2
                break;
            case SVHo.Phep:
                ThemVet(kq, v => { var s = v.Sao(); s.tre = v.tre + 0.5f; return s; });    // lặp lại sau 0.5s
                break;
            case SVHo.Dac:
                // Special weapons repeat by a flag for an extra attack instead of extra shapes.
                kq.tuThan.danhThemLan = true;                               // thêm 1 lần đánh
                break;
        }
    }

    private static void ApPhan(SVKetQuaDon kq, SVMon g)
    {
        // Ranged branches split 25° off; every other family splits 40°.
        float goc = g.ho == SVHo.Ban ? 25f : 40f;  // Hồ bắn tách 25°; còn lại 40°
        var ds = new List<SVVetDanh>();
        foreach (var v in kq.vet)
        {
            // Example: a 100-damage shape drops to 85, and each branch gets 0.7 × 85 = 59.5.
            v.satThuong *= 0.85f;
            SVVetDanh b1 = v.Sao(); b1.huong = Xoay(v.huong, goc); b1.satThuong = v.satThuong * 0.7f;
            SVVetDanh b2 = v.Sao(); b2.huong = Xoay(v.huong, -goc); b2.satThuong = v.satThuong * 0.7f;
            if (g.ho == SVHo.No)
            {
                // Explosive branches are moved 1.6 units to each side of the impact with 70%
                // radius, not just turned.
                b1.goc = v.goc + Xoay(v.huong, 90f) * 1.6f; b2.goc = v.goc + Xoay(v.huong, -90f) * 1.6f;
                b1.banKinh = b2.banKinh = v.banKinh * 0.7f;
            }
            // Branches go to a side list and are added after the loop, since adding to kq.vet
            // while enumerating it would throw.
            ds.Add(b1); ds.Add(b2);
        }
        kq.vet.AddRange(ds);
    }

    private static void ApDoi(SVKetQuaDon kq, SVMon g)
    {
        switch (g.ho)
        {
            case SVHo.Can:
                // Melee grants 25 temporary armor for 2 s instead of changing shapes.
                kq.tuThan.giapTam = 25f; kq.tuThan.giayGiapTam = 2f;        // giáp tạm khi chém
                break;
            case SVHo.Ban:
                foreach (var v in kq.vet) v.nay = 3;                        // nảy 3
                break;
            // Each existing shape gets one 30%-damage fragment at a random point 2 units from it,
            // 0.15 s later.
            case SVHo.No:
                // thêm mảnh văng quanh điểm nổ
                ThemVet(kq, v => new SVVetDanh { hinh = SVHinh.Tron, goc = v.goc + UnityEngine.Random.insideUnitCircle.normalized * 2f, huong = v.huong, banKinh = 1.2f, satThuong = v.satThuong * 0.3f, tre = v.tre + 0.15f, fx = "manh" });
                break;
            case SVHo.Phep:
                foreach (var v in kq.vet) v.nay = 2;                        // nảy 2
                break;
            case SVHo.Dac:
                ThemVet(kq, v => { var s = v.Sao(); s.huong = -v.huong; return s; }); // thêm phát ngược chiều
                break;
        }
    }

    #endregion

    #region Kỹ thuật chung

    /// <summary>Gán gói nổ cho vết, nổ tại điểm trúng.</summary>
    private static void GanGoiNo(SVVetDanh v, float banKinh, float satThuong, float tre, float chay, string fx)
    {
        v.noBanKinh = banKinh; v.noSatThuong = satThuong; v.noTre = tre; v.noChay = chay; v.noFx = fx;
    }

    /// <summary>Nhân đôi mọi vết hiện có (ghép).</summary>
    private static void ThemVet(SVKetQuaDon kq, Func<SVVetDanh, SVVetDanh> tao)
    {
        // Works on a snapshot so new shapes are not fed back into tao and the list is not changed
        // while enumerated; a null result adds nothing.
        var cu = new List<SVVetDanh>(kq.vet);
        foreach (var v in cu)
        {
            var moi = tao(v);
            if (moi != null) kq.vet.Add(moi);
        }
    }

    /// <summary>Vết là mũi tên hoặc đạn.</summary>
    public static bool LaMuiTen(string fx)
    {
        // Used to pick shapes that take the "_x" suffix.
        return fx == "ten" || fx == "dan_no" || fx == "ten_no";
    }

    /// <summary>Điểm có nằm trên dải giữa a và b hay không; doc = quãng dọc theo đường.</summary>
    public static bool TrenDuongBay(Vector2 a, Vector2 b, Vector2 p, float nuaRong, out float doc)
    {
        Vector2 ab = b - a;
        float dai = ab.magnitude;
        // A near-zero segment uses the default down direction so the division cannot blow up.
        Vector2 phuong = dai > 0.0001f ? ab / dai : Vector2.down;
        Vector2 rel = p - a;
        doc = Vector2.Dot(rel, phuong);
        // Both ends are extended by the half width; from a (0,0) to b (4,0), p (2, 0.3) with half
        // width 0.5 gives doc 2 and side distance 0.3, so it is inside.
        if (doc < -nuaRong || doc > dai + nuaRong) return false;
        // The 2D cross product gives the perpendicular distance because the direction is unit
        // length.
        return Mathf.Abs(rel.x * phuong.y - rel.y * phuong.x) <= nuaRong;
    }

    public static Vector2 Xoay(Vector2 v, float doGoc)
    {
        // Rotates counterclockwise by degrees: (1,0) by 90 gives (0,1).
        float r = doGoc * Mathf.Deg2Rad;
        float c = Mathf.Cos(r), s = Mathf.Sin(r);
        return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
    }

    /// <summary>Kiểm tra vết trúng điểm. banKinhThan > 0 = tính cả bán kính thân mục tiêu.
    /// Vết không xuyên tường thì bị tường che.</summary>
    public static bool TrungVet(SVVetDanh v, Vector2 diem, float banKinhThan)
    {
        // Shape first, then wall cover along the line from the shape's origin to the point.
        if (!TrungHinh(v, diem, banKinhThan)) return false;
        if (v.xuyenTuong) return true;
        return !SurvivalVaCham.BiChe(v.goc, diem);
    }

    private static bool TrungHinh(SVVetDanh v, Vector2 diem, float banKinhThan)
    {
        // A negative body radius is treated as 0.
        float em = Mathf.Max(0f, banKinhThan);
        switch (v.hinh)
        {
            case SVHinh.Duong:
            {
                Vector2 r = diem - v.goc;
                // Assumes huong is unit length, which DungDon's normalize gives for built shapes.
                float doc = Vector2.Dot(r, v.huong);
                if (doc < -em || doc > v.tam + em) return false;
                float roi = Vector2.Distance(r, v.huong * doc);
                // A line without a half width uses 0.22.
                float nua = v.nuaRong > 0 ? v.nuaRong : 0.22f;          // dải vết mảnh mặc định
                return roi <= nua + em;
            }
            case SVHinh.Tron:
            {
                float d = Vector2.Distance(diem, v.goc);
                if (d > v.banKinh + em) return false;
                // Ring shapes exclude points inside the inner radius, widened by the body radius.
                return v.banKinhTrong <= 0f || d >= v.banKinhTrong - em;
            }
            default:
            {   // quat: hình rẻ quạt, biên bo theo bán kính thân để không hụt mục tiêu sát mép
                Vector2 r = diem - v.goc;
                float d = r.magnitude;
                if (d > v.tam + em) return false;
                // A target whose body overlaps the origin always counts as hit, which also avoids
                // dividing by zero below.
                if (d <= em) return true;
                // The edge widens by the body's angular size: body radius 0.5 at distance 2 adds
                // asin(0.25), about 14.5°.
                float bo = Mathf.Asin(Mathf.Clamp01(em / d)) * Mathf.Rad2Deg;
                return Vector2.Angle(v.huong, r / d) <= v.gocQuet * 0.5f + bo;
            }
        }
    }
    #endregion
}
