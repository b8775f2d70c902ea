/*
 * Drives the screens for three main quests: a fading bell ripple and a pick-up button, a
 * river-crossing puzzle, and the dialogue and crate reset for the loading quest. The river puzzle
 * keeps all of its state in bitmasks and a trip list: songPhai is the right bank, songThuyen is
 * the boat, songOPhai is the boat's side and songChuyen holds the trips. Every change redraws the
 * whole panel through MoBangSong. Bell pickups and a finished crossing are sent to the server
 * through PlayerStats commands. The server's replies come back in KhiNhatChuong and
 * KhiCoKetQuaSong, and choNhat or choKetQua blocks input while a reply is pending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Giao diện NHIỆM VỤ CHÍNH 25, 26, 27: Nhắn Tin Nhớ Nhà, Chở Thú Qua Sông, Xếp Hàng Lên Xe.
/// Kết quả chở thú chỉ được xác nhận QUA MÁY CHỦ.
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    // ------------------------------------------------- Nhắn tin: chuông trên đường

    private void CapNhatSongChuong(PlayerStats me, bool bat)
    {
        // Turning the effect off only hides an existing ripple; it does not destroy it or touch
        // songT.
        if (!bat || me == null)
        {
            if (songChuong != null && songChuong.enabled) songChuong.enabled = false;
            return;
        }
        // The ripple renderer is created lazily, once, under this component's transform, and then
        // reused.
        if (songChuong == null)
        {
            var go = new GameObject("SongChuongNv25");
            go.transform.SetParent(transform, false);
            songChuong = go.AddComponent<SpriteRenderer>();
            songChuong.sprite = AnhVongSong();
        }
        // Unscaled time keeps the ripple moving while the game is paused. ph goes from 0 to 1 over
        // 1.1 s, so songT = 0.55 gives ph = 0.5. Once ph reaches 1 the ripple stays hidden until
        // songT is lowered elsewhere.
        songT += Time.unscaledDeltaTime;
        float ph = songT / 1.1f;
        if (ph >= 1f) { songChuong.enabled = false; return; }
        songChuong.enabled = true;

        // The ripple sits 0.1 units above the bottom centre of the sprite that HinhCua finds. If
        // there is no such sprite, it falls back to the player's position.
        var sr = HinhCua(MA_TOI, me.transform);
        songChuong.transform.position = sr != null && sr.sprite != null
            ? new Vector3(sr.bounds.center.x, sr.bounds.min.y + 0.1f, 0f)
            : me.transform.position;

        // Loe ra rồi tắt.
        float w = Mathf.Lerp(0.4f, 2.4f, ph);
        // Height is half the width, so the ring reads as a flat ellipse on the ground. At ph =
        // 0.5, w = 1.4 and the scale is 1.4 × 0.7.
        songChuong.transform.localScale = new Vector3(w, w * 0.5f, 1f);
        // Alpha fades linearly to zero as ph reaches 1. At ph = 0 the peak alpha is 0.15 when
        // songManh is 0 and 0.85 when songManh is 1.
        songChuong.color = new Color(0.78f, 0.92f, 1f, (1f - ph) * (0.15f + 0.7f * songManh));
        if (sr != null)
        {
            // Uses the same sorting layer as the target sprite, one order above it, so the ring
            // draws over that sprite.
            songChuong.sortingLayerID = sr.sortingLayerID;
            songChuong.sortingOrder = sr.sortingOrder + 1;
        }
    }

    /// <summary>Vòng nhạt dùng chung.</summary>
    private static Sprite AnhVongSong()
    {
        // The sprite is cached in a static field, so every instance shares the single texture
        // built below.
        if (anhVongSong != null) return anhVongSong;
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Pixel centres are mapped to -1..1 on each axis, so r is the distance from the
                // centre in units of the half-width.
                float dx = (x + 0.5f - 32f) / 32f, dy = (y + 0.5f - 32f) / 32f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // Viền mảnh, mềm: là VÒNG GỢN, không phải đám sương che mắt.
                float a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.82f) / 0.13f);
                // Alpha peaks at r = 0.82 and drops to zero 0.13 away, so only the band from 0.69
                // to 0.95 is visible. For example, r = 0.75 gives alpha ≈ 0.46.
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        t.SetPixels32(px);
        // No mipmaps are built, and the texture is made non-readable after upload, so its pixels
        // cannot be read back later.
        t.Apply(false, true);
        // At 64 pixels per unit the sprite is one world unit wide at scale 1, which is why the
        // ripple's localScale acts directly as its width in world units.
        anhVongSong = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
        return anhVongSong;
    }

    private void DamBaoNutChuong()
    {
        // Idempotent: the world-space canvas and its button are built only on the first call.
        if (canvasChuong != null) return;
        var go = new GameObject("CanvasChuongNv25", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        go.transform.SetParent(transform, false);
        canvasChuong = go.GetComponent<Canvas>();
        canvasChuong.renderMode = RenderMode.WorldSpace;
        canvasChuong.sortingOrder = THU_TU_NUT_NOI;
        var rt = (RectTransform)go.transform;
        // The button is 1.4 times as wide as the standard greeting button so the longer label
        // fits.
        var nk = new Vector2(CO_NUT_CHAO.x * 1.4f, CO_NUT_CHAO.y);
        rt.sizeDelta = nk;
        // The top-centre pivot makes the canvas position mark the button's top edge, so the button
        // hangs below that point.
        rt.pivot = new Vector2(0.5f, 1f);
        rt.localScale = Vector3.one * TI_LE_NUT;

        nutNhatChuong = GiaoDienChung.NutVang(go.transform, "NutNhat", L.T("Nhặt chuông"),
            Vector2.zero, nk, 26f, out _);
        nutNhatChuong.onClick.AddListener(() =>
        {
            // choNhat stops repeated taps from sending more pickup commands while the first one is
            // still waiting.
            if (choNhat || PlayerStats.Instance == null) return;
            choNhat = true;
            henChoNhat = Time.unscaledTime + 3f;  // máy chủ không phản hồi thì tự mở nút lại
            PlayerStats.Instance.CmdNvNhatChuong();
        });
    }

    /// <summary>Máy chủ trả lời sau khi kiểm tra và thật sự cấp — mỗi chuông một tiếng.</summary>
    private void KhiNhatChuong(int k)
    {
        // Any reply clears the waiting flag. Only indices 0 to 2 play that bell's sound and show
        // its name; other values are ignored silently.
        choNhat = false;
        if (k < 0 || k >= 3) return;
        HopNhac.ChoiChuong(k, 1f, 0f, 1f);
        GameNotice.Show(L.F("Nhặt được {0}!", L.T(NhiemVu25DuLieu.TEN_CHUONG[k])), GameNotice.Kind.Good);
    }

    // ------------------------------------------------------------------ Chở Thú Qua Sông (26)

    private void VeLaoLang26(NvChinhTienDo td)
    {
        // Shows quest 26 steps: 0 is the offer and 1 is in progress. Any other quest number is
        // treated as the finished step 3.
        int b = td.nv == 26 ? td.buoc : 3;
        switch (b)
        {
            case 0:
                TrangNhieu(NhiemVu26DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                return;
            case 1:
                TrangChu(L.T("Luật của bầy nhà ta ghi cả trên bảng đấy. Cứ thong thả mà tính, hỏng thì làm lại."), null);
                NutDuoi(L.T("Ra bến đò"), MoBangSong);
                return;
            default:
                // vuaXongNv26 is set by KhiCoKetQuaSong after a verified crossing. The praise line
                // compares the submitted trip count with qsIt: with qsIt = 7, 7 trips gets top
                // praise and 9 gets the "too many trips" line.
                if (vuaXongNv26)
                {
                    var lan = new List<string>();
                    // A trip count of zero skips the count remark and shows only the closing
                    // lines.
                    if (songSoChuyenNop > 0)
                        lan.Add(songSoChuyenNop <= td.qsIt
                            ? L.F("Chỉ {0} chuyến! Lái đò lâu năm cũng chỉ khéo đến thế là cùng.", songSoChuyenNop)
                            : L.F("Sang đủ cả rồi! Hơi nhiều chuyến ({0} chuyến, khéo thì {1} là đủ), nhưng không mất con nào là quý.", songSoChuyenNop, td.qsIt));
                    foreach (var s in NhiemVu26DuLieu.LOI_KET) lan.Add(s);
                    TrangNhieu(lan.ToArray(), L.T("Cảm ơn ông!"), () =>
                    {
                        // Clearing these fields makes later visits fall through to the plain
                        // after-quest line.
                        vuaXongNv26 = false;
                        songSoChuyenNop = 0;
                        DongHoiThoai();
                    });
                    return;
                }
                TrangChu(L.T("Chợ phiên vui lắm cháu ạ. Con bò nhà ta được khen béo nhất chợ!"), null);
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                return;
        }
    }

    /// <summary>
    /// Returns every animal to the left bank, empties the boat, moves the boat to the left side and
    /// forgets all trips.
    /// </summary>
    private void DatLaiSong()
    {
        songPhai = 0; songThuyen = 0; songOPhai = false;
        songChuyen.Clear();
    }

    // Mỗi con vật là một bit. Chèo là chuyển đúng các bit trên thuyền sang bờ bên kia.

    private void MoBangSong()
    {
        // Closes other dialogs and panels, then rebuilds this panel from scratch; every state
        // change calls it again.
        DongHoiThoai();
        DongBang();
        DongBangSong();
        var td = TD;
        // The board opens only during quest 26 step 1, and only when the puzzle data passes HopLe.
        if (td == null || td.nv != 26 || td.buoc != 1
            || !NhiemVu26DuLieu.HopLe(td.qsDo, td.qsHai, td.qsCho)) return;
        // The key is built from the puzzle parameters. Progress survives closing and reopening the
        // panel, but it resets when the server hands out a different puzzle.
        string khoa = td.qsDo + "|" + string.Join(",", td.qsHai) + "|" + td.qsCho + "|" + td.qsBo;
        if (khoa != songKhoa) { songKhoa = khoa; DatLaiSong(); songKqCuoi = ""; }

        var pn = GiaoDienChung.DungBang(transform, "BangQuaSong", L.T("Chở Thú Qua Sông"),
            new Vector2(1600f, 980f), THU_TU_SO, DongBangSong, out bangSong);
        GiaoDienChung.Chu(pn, "Chuyen", L.F("Đã chèo {0} chuyến", songChuyen.Count),
            new Vector2(-480f, 410f), new Vector2(560f, 44f), 26f, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(pn, "It", L.F("Khéo thì {0} chuyến", td.qsIt),
            new Vector2(480f, 410f), new Vector2(560f, 44f), 22f, TcUi.MO, TMPro.TextAlignmentOptions.Right, false);
        // Luật nằm trong khung riêng ở hàng trên.
        var luatKhung = GiaoDienChung.Khung(pn, "Luat", new Vector2(0f, 280f),
            new Vector2(1500f, 170f));
        var luat = GiaoDienChung.Chu(luatKhung, "Chu",
            L.T("Bờ nào VẮNG BẠN mà có:") + "\n" + LuatSong(td),
            Vector2.zero, new Vector2(1460f, 160f), 22f, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.TopLeft, false);
        // Auto-sizing shrinks the rules text from 22 down to 13 so long rule lists still fit
        // inside the frame.
        luat.enableAutoSizing = true;
        luat.fontSizeMin = 13f;
        luat.fontSizeMax = 22f;

        var MAU_BAI = new Color(0.4f, 0.6f, 0.3f, 1f);
        var MAU_NUOC = new Color(0.24f, 0.46f, 0.72f, 1f);
        var MAU_THUYEN = new Color(0.45f, 0.29f, 0.15f, 1f);
        float giua = -40f;
        GiaoDienChung.Anh(pn, "BoTrai", new Vector2(-610f, giua), new Vector2(330f, 440f), null, MAU_BAI);
        GiaoDienChung.Anh(pn, "Song", new Vector2(0f, giua), new Vector2(890f, 440f), null, MAU_NUOC);
        GiaoDienChung.Anh(pn, "BoPhai", new Vector2(610f, giua), new Vector2(330f, 440f), null, MAU_BAI);
        GiaoDienChung.Chu(pn, "TenTrai", L.T("Bờ bên này"), new Vector2(-610f, giua + 195f), new Vector2(320f, 36f),
            22f, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center);
        GiaoDienChung.Chu(pn, "TenPhai", L.T("Bờ bên kia (chợ phiên)"), new Vector2(610f, giua + 195f), new Vector2(320f, 36f),
            22f, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center);

        // Vật ở bờ — chạm một lần là lên thuyền.
        for (int bEn = 0; bEn < 2; bEn++)
        {
            int len = 0;
            for (int i = 0; i < NhiemVu26DuLieu.THU.Length; i++)
            {
                // Draws only animals that belong to this puzzle (bits in qsDo) and are not on the
                // boat.
                if ((td.qsDo & (1 << i)) == 0 || (songThuyen & (1 << i)) != 0) continue;
                bool phai = (songPhai & (1 << i)) != 0;
                if (phai != (bEn == 1)) continue;
                int ii = i;
                // Bank animals fill two columns, ±75 around the bank centre, in rows 135 apart.
                // For example, len = 3 lands at x = centre + 75, y = giua + 110 − 135.
                float x = (bEn == 0 ? -610f : 610f) + ((len % 2 == 0) ? -75f : 75f);
                float y = giua + 110f - (len / 2) * 135f;
                var nut = VeThuSong(pn, "Thu" + i, new Vector2(x, y), 128f, i);
                // Chỉ chạm được con vật ở bờ thuyền đang đậu.
                if (phai == songOPhai)
                {
                    nut.raycastTarget = true;
                    nut.gameObject.AddComponent<Button>().onClick.AddListener(() => ChoLenThuyen(ii));
                }
                len++;
            }
        }
        // Thuyền nằm sát bờ đang đậu.
        float phiaBen = songOPhai ? 255f : -255f;
        // The boat and the player label sit on whichever side songOPhai marks. They are placed
        // ±255 from the river centre, just inside the river area.
        GiaoDienChung.Anh(pn, "Thuyen", new Vector2(phiaBen, giua - 130f),
            new Vector2(330f, 64f), null, MAU_THUYEN);
        GiaoDienChung.Chu(pn, "Ban", L.T("Bạn"), new Vector2(phiaBen + (songOPhai ? 120f : -120f), giua - 70f),
            new Vector2(100f, 40f), 24f, GiaoDienChung.VANG);
        int k = 0;
        for (int i = 0; i < NhiemVu26DuLieu.THU.Length; i++)
        {
            if ((songThuyen & (1 << i)) == 0) continue;
            int ii = i;
            // Passengers are centred on the boat at 110 spacing, shifted 40 toward the river. With
            // two passengers on the left, k = 0 gives x = −255 + 40 − 55 = −270 and k = 1 gives
            // −160.
            var ton = VeThuSong(pn, "TrenThuyen" + i,
                new Vector2(phiaBen + ((songOPhai ? -40f : 40f)
                    + (k - 0.5f * (NhiemVu26DuLieu.Dem(songThuyen) - 1)) * 110f), giua - 50f), 104f, i);
            ton.raycastTarget = true;
            ton.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                // Unloading clears the animal's bit with no rule check, then redraws the panel.
                songThuyen &= ~(1 << ii);
                HopNhac.ChoiNot(1);
                MoBangSong();
            });
            k++;
        }

        var cheo = GiaoDienChung.NutVang(pn, "Cheo",
            songOPhai ? L.T("Chèo về bờ bên này") : L.T("Chèo sang bờ bên kia"),
            new Vector2(0f, -330f), new Vector2(440f, 70f), 27f, out _);
        // Rowing is disabled while a submitted crossing awaits the server's verdict.
        cheo.interactable = !choKetQua;
        cheo.onClick.AddListener(CheoSong);
        var reset = GiaoDienChung.NutVang(pn, "LamLai", L.T("Làm lại từ đầu"),
            new Vector2(-520f, -330f), new Vector2(300f, 64f), 23f, out _);
        reset.onClick.AddListener(() =>
        {
            if (choKetQua) return;
            DatLaiSong(); songKqCuoi = "";
            MoBangSong();
        });
        var lui = GiaoDienChung.NutVang(pn, "Lui", L.T("Lùi 1 chuyến"),
            new Vector2(520f, -330f), new Vector2(300f, 64f), 23f, out _);
        lui.interactable = songChuyen.Count > 0 && !choKetQua;
        lui.onClick.AddListener(() =>
        {
            if (songChuyen.Count == 0 || choKetQua) return;
            // Chơi lại từ đầu mọi chuyến trừ chuyến cuối.
            var luu = new List<int>(songChuyen);
            luu.RemoveAt(luu.Count - 1);
            // Undo restarts from an empty state and replays every trip but the last, applying each
            // mask to whichever side the boat is on. For example, trips [1, 0, 2] replay as [1,
            // 0]: animal bit 1 crosses, then an empty trip brings the boat back.
            DatLaiSong();
            foreach (int c in luu)
            {
                // Chuyến rỗng cũng đổi bờ.
                if (songOPhai) songPhai &= ~c; else songPhai |= c;
                songOPhai = !songOPhai;
                songChuyen.Add(c);
            }
            songKqCuoi = "";
            MoBangSong();
        });

        // This line shows the last warning or status and is refreshed on every redraw.
        GiaoDienChung.Chu(pn, "Kq", songKqCuoi, new Vector2(0f, -400f),
            new Vector2(1400f, 40f), 23f, TcUi.RUBY);

        var meo = GiaoDienChung.Chu(pn, "Meo",
            L.T("Chạm con vật ở bờ bạn đang đứng để cho lên thuyền, chạm lần nữa để cho xuống. ")
            + L.T("Mẹo: chèo không về cũng được, và CHỞ NGƯỢC một con về bờ cũ nhiều khi lại là nước hay."),
            new Vector2(0f, -448f), new Vector2(1440f, 44f), 18f, TcUi.MO, TMPro.TextAlignmentOptions.Center, false);
        // Auto-sizing keeps the two-sentence hint on one line, scaling it between 12 and 18.
        meo.enableAutoSizing = true;
        meo.fontSizeMin = 12f;
        meo.fontSizeMax = 18f;
    }

    /// <summary>Ô con vật: ảnh nếu có, kèm tên bên dưới.</summary>
    private UnityEngine.UI.Image VeThuSong(Transform cha, string ten, Vector2 tam, float co, int i)
    {
        // Each tile is a faint square; the picture, if there is one, is 70% of the tile's size,
        // with the name below it.
        var khung = GiaoDienChung.Anh(cha, ten, tam, new Vector2(co, co), null, new Color(1f, 1f, 1f, 0.16f));
        var hinh = NhiemVu26DuLieu.Anh(i);
        if (hinh != null)
        {
            var w = GiaoDienChung.Anh(khung.transform, "Hinh", new Vector2(0f, 10f),
                new Vector2(co * 0.7f, co * 0.7f), hinh, Color.white);
            w.preserveAspect = true;
        }
        GiaoDienChung.Chu(khung.transform, "Ten", L.T(NhiemVu26DuLieu.THU[i]),
            new Vector2(0f, -co * 0.38f), new Vector2(co, 26f), 18f, GiaoDienChung.KEM);
        return khung;
    }

    /// <summary>Lên thuyền: kiểm tra sức chở và luật con bò tại chỗ.</summary>
    private void ChoLenThuyen(int i)
    {
        var td = TD;
        if (td == null || choKetQua) return;
        // The animal is added to a trial mask, which is kept only if ChoDuoc accepts that load.
        int t2 = songThuyen | (1 << i);
        if (!NhiemVu26DuLieu.ChoDuoc(td.qsDo, songPhai, songOPhai, t2, td.qsCho, td.qsBo == 1))
        {
            // The message is chosen by count. With qsCho = 2 and two animals already aboard, a
            // third gives 3 > 2 and the capacity message. A rejected load that does not exceed
            // capacity is reported as the cow rule.
            songKqCuoi = NhiemVu26DuLieu.Dem(t2) > td.qsCho
                ? L.F("Thuyền chỉ chở được {0} con thôi!", td.qsCho)
                : L.T("Bò nặng quá, chở bò thì không chở thêm con nào!");
            HopNhac.ChoiNot(0);
        }
        else { songThuyen = t2; songKqCuoi = ""; HopNhac.ChoiNot(3); }
        MoBangSong();
    }

    /// <summary>Chèo một chuyến; cặp nào hỏng ở bờ vắng bạn thì làm lại từ đầu;
    /// sang đủ thì gửi các chuyến lên máy chủ kiểm tra.</summary>
    private void CheoSong()
    {
        var td = TD;
        if (td == null || choKetQua) return;
        // qsBo == 1 switches on the cow rule in ChoDuoc.
        bool muon = td.qsBo == 1;
        // An illegal load just empties the boat. No trip is counted and the banks are unchanged.
        if (!NhiemVu26DuLieu.ChoDuoc(td.qsDo, songPhai, songOPhai, songThuyen, td.qsCho, muon))
        {
            songThuyen = 0;
            MoBangSong();
            return;
        }
        // Bờ phải sau chuyến.
        int daoSau = songOPhai ? (songPhai & ~songThuyen) : (songPhai | songThuyen);
        // The bank checked is the one the player leaves behind. After leaving the right, that is
        // the new right set; after leaving the left, it is the puzzle's animals minus that set. A
        // negative result from CapHong means no pair is broken.
        int roi = NhiemVu26DuLieu.CapHong(songOPhai ? daoSau : (td.qsDo & ~daoSau), td.qsHai);
        // Any broken pair wipes the whole crossing, not just the last trip.
        if (roi >= 0)
        {
            HopNhac.ChoiLacTong();
            songKqCuoi = L.F("Vắng bạn, {0} Làm lại từ đầu nhé.", L.T(NhiemVu26DuLieu.HONG_CAP[roi]));
            GameNotice.Show(songKqCuoi, GameNotice.Kind.Warn);
            DatLaiSong();
            MoBangSong();
            return;
        }
        // The trip is recorded before the banks flip, because undo replays it and the whole list
        // is sent to the server.
        songChuyen.Add(songThuyen);
        songPhai = daoSau;
        songOPhai = !songOPhai;
        songThuyen = 0;
        songKqCuoi = "";
        HopNhac.ChoiNot(2);
        // The crossing is finished when the right bank holds every animal in qsDo and the boat is
        // on the right. The trip list is then submitted, and input is locked until the reply
        // arrives.
        if (songPhai == td.qsDo && songOPhai)
        {
            choKetQua = true;
            songKqCuoi = "...";
            PlayerStats.Instance?.CmdNvQuaSong(songChuyen.ToArray());
            StartCoroutine(MoKhoaLenDay());
        }
        MoBangSong();
    }

    private void DongBangSong()
    {
        // Destroys the panel object, if there is one, and clears the reference.
        if (bangSong != null) Destroy(bangSong);
        bangSong = null;
    }

    /// <summary>Máy chủ trả lời: đúng thì xong nhiệm vụ và mở lời lão; sai thì chở lại từ đầu.</summary>
    private void KhiCoKetQuaSong(bool dung, int soChuyen)
    {
        // The lock is released on both outcomes, so the board becomes usable again.
        choKetQua = false;
        if (dung)
        {
            DongBangSong();
            // Clearing songKhoa forces a fresh reset if the board is opened again.
            songKhoa = "";
            DatLaiSong();
            songKqCuoi = "";
            songSoChuyenNop = soChuyen;
            vuaXongNv26 = true;
            // trang is reset to 0 before MoHoiThoai opens the dialogue with "NPC_Wanderer".
            trang = 0;
            HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f);
            MoHoiThoai("NPC_Wanderer");
            return;
        }
        HopNhac.ChoiLacTong();
        songKqCuoi = L.T("Ông Lão đếm lại thấy thiếu, chở lại từ đầu nhé.");
        DatLaiSong();
        // On failure the board is redrawn only if it is still open.
        if (bangSong != null) MoBangSong();
    }

    // ------------------------------------------------ Xếp Hàng Lên Xe (27)

    private void VeThoTrangBi27(NvChinhTienDo td)
    {
        // Uses the same step scheme as quest 26; a quest number other than 27 means finished.
        int b = td.nv == 27 ? td.buoc : 3;
        switch (b)
        {
            case 0:
                TrangNhieu(NhiemVu27DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                return;
            case 1:
                TrangChu(L.T("Rương với hàng để cả đây. Chọn món, xoay cho vừa rồi đặt vào. Rương phải kín, không chừa ô nào."), null);
                NutDuoi(L.T("Xếp hàng"), MoBangRuong);
                return;
            default:
                if (vuaXongNv27)
                {
                    TrangNhieu(NhiemVu27DuLieu.LOI_KET, L.T("Cảm ơn anh!"), () =>
                    {
                        vuaXongNv27 = false;
                        DongHoiThoai();
                    });
                    return;
                }
                TrangChu(L.T("Lô hàng tới nơi an toàn, khách khen rương xếp gọn quá. Cảm ơn bạn!"), null);
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                return;
        }
    }

    /// <summary>
    /// Colours cycle through the rows of MAU. If MAU has 4 rows, piece 5 uses row 1.
    /// </summary>
    private static Color MauManh(int i)
    {
        int c = i % NhiemVu27DuLieu.MAU.GetLength(0);
        return new Color(NhiemVu27DuLieu.MAU[c, 0], NhiemVu27DuLieu.MAU[c, 1], NhiemVu27DuLieu.MAU[c, 2], 1f);
    }

    /// <summary>
    /// Each piece has three slots in ruongDat: the first is set to 0 and the next two to -1. Every
    /// rotation starts at 0, and the first piece is selected, or -1 is stored when n is 0.
    /// </summary>
    private void DatLaiRuong(int n)
    {
        ruongXoay = new int[n];
        ruongDat = new int[n * 3];                      // -1 là chưa đặt
        for (int i = 0; i < n; i++) { ruongDat[i * 3] = 0; ruongDat[i * 3 + 1] = -1; ruongDat[i * 3 + 2] = -1; }
        ruongChon = n > 0 ? 0 : -1;
    }
}
