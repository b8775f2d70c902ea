using System.Collections;
using UnityEngine;

/// <summary>
/// Hiệu ứng LÚC CÂU ĐƯỢC CÁ: một con cá vọt khỏi mặt nước, bay vòng vòng lên một điểm cao,
/// rồi lao theo quán tính vào tay người câu và thu nhỏ dần rồi biến mất.
/// Kèm mấy giọt nước bắn lên quanh mặt nước.
///
/// Gọi:  FishCatchEffect.Play(transform, anhCa);
/// </summary>
public static class FishCatchEffect
{
    // Khoảng từ tâm người câu xuống mặt nước dưới chân (đv world).
    private const float SAU_DUOI_CHAN = 0.9f;

    // =========================================================
    //   Độ cao cá vọt lên so với người câu (đv world).
    //   Tăng = cao hơn.
    // =========================================================
    private const float CAO_DINH = 2.4f;

    // Độ lệch sang ngang của điểm đỉnh (đv world).
    private const float LECH_NGANG = 0.6f;

    // Thời gian từng pha (giây).
    private const float GIAY_VOT_LEN = 0.45f;   // vọt lên
    /// <summary>
    /// Phase 2 ends its spin at 345° and phase 3 starts there, so changing these durations does not
    /// cause a jump in angle.
    /// </summary>
    private const float GIAY_LON_MINH = 0.22f;  // lộn vòng trên đỉnh
    private const float GIAY_LAO_VAO = 0.38f;   // lao vào người

    // Cỡ cá (hệ số scale).
    private const float CO_CA = 1.24f;

    // =========================================================
    //   Số giọt nước bắn lên.
    // =========================================================
    private const int SO_BOT_NUOC = 6;

    private static Sprite anhBot;

    /// <summary>
    /// Internal copies let FishCatchRunner read the private constants.
    /// </summary>
    internal const float _SauDuoiChan = SAU_DUOI_CHAN;
    internal const float _CaoDinh = CAO_DINH;
    internal const float _LechNgang = LECH_NGANG;
    internal const float _GiayVotLen = GIAY_VOT_LEN;
    internal const float _GiayLonMinh = GIAY_LON_MINH;
    internal const float _GiayLaoVao = GIAY_LAO_VAO;
    internal const float _CoCa = CO_CA;
    internal const int _SoBotNuoc = SO_BOT_NUOC;

    private static Sprite AnhBotNuoc()
    {
        if (anhBot != null) return anhBot;

        // Vẽ một chấm tròn mờ dần ra mép bằng Texture2D.
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // HideAndDontSave keeps the cached texture out of the scene and alive across scene loads.
        tex.hideFlags = HideFlags.HideAndDontSave;

        var px = new Color32[16 * 16];
        // 7.5 is the middle of a 0..15 grid. Corner pixels land past d = 1 and get alpha 0. The
        // centre pixels peak near 0.82 × 235 ≈ 193.
        float tam = 7.5f;
        float ban = 7.5f;
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                float d = Mathf.Sqrt((x - tam) * (x - tam) + (y - tam) * (y - tam)) / ban;
                float a = Mathf.Clamp01(1f - d);
                a *= a;
                px[y * 16 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 235f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();

        // 16 pixels per unit makes the sprite 1 world unit wide, so a drop scale of 0.1–0.2 is its
        // size in world units.
        anhBot = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16f);
        anhBot.hideFlags = HideFlags.HideAndDontSave;
        return anhBot;
    }

    /// <summary>
    /// Chạy hiệu ứng cá vọt lên. nguoiChoi = Transform người câu.
    /// anhCa = sprite con cá câu được.
    /// </summary>
    public static void Play(Transform nguoiChoi, Sprite anhCa)
    {
        // Returns silently with no player or no sprite, and nothing is created.
        if (nguoiChoi == null || anhCa == null) return;

        // The runner object destroys itself when the animation ends, or earlier if the player
        // disappears.
        new GameObject("FishCatchFX").AddComponent<FishCatchRunner>().Batdau(nguoiChoi, anhCa);
    }

    internal static Sprite AnhBot()
    {
        return AnhBotNuoc();
    }
}

/// <summary>Chạy coroutine của hiệu ứng, tự huỷ khi xong.</summary>
internal class FishCatchRunner : MonoBehaviour
{
    private Transform nguoi;
    private SpriteRenderer srCa;

    public void Batdau(Transform nguoiChoi, Sprite anhCa)
    {
        nguoi = nguoiChoi;

        // Đồng bộ sortingLayer / order với object người câu.
        var srNguoi = nguoiChoi.GetComponent<SpriteRenderer>();
        // Falls back to a child renderer. With none at all, order 0 on the "Default" layer is
        // used.
        if (srNguoi == null) srNguoi = nguoiChoi.GetComponentInChildren<SpriteRenderer>();
        int order = srNguoi != null ? srNguoi.sortingOrder : 0;
        string layer = srNguoi != null ? srNguoi.sortingLayerName : "Default";

        // Object con cá
        var oCa = new GameObject("Ca");
        oCa.transform.SetParent(transform, false);
        srCa = oCa.AddComponent<SpriteRenderer>();
        srCa.sprite = anhCa;
        srCa.sortingLayerName = layer;
        srCa.sortingOrder = order + 5;   // đè lên người chơi

        BanBotNuoc(layer, order);
        StartCoroutine(Dien());
    }

    // =========================================================
    //   Giọt nước bắn lên quanh mặt nước dưới chân người câu.
    // =========================================================
    private void BanBotNuoc(string lop, int bacNguoi)
    {
        if (nguoi == null) return;

        Vector3 matNuoc = nguoi.position + Vector3.down * FishCatchEffect._SauDuoiChan;

        for (int i = 0; i < FishCatchEffect._SoBotNuoc; i++)
        {
            var go = new GameObject("Bot" + i);
            go.transform.SetParent(transform, false);
            go.transform.position = matNuoc;

            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = FishCatchEffect.AnhBot();
            sr.sortingLayerName = lop;
            // The player is at order, drops at +4 and the fish at +5, so drops sit above the
            // player and under the fish.
            sr.sortingOrder = bacNguoi + 4;   // ngay dưới con cá
            sr.color = new Color(0.65f, 0.88f, 1f, 0.9f);

            // Mỗi giọt bay theo một hướng chếch lên ngẫu nhiên
            float angle = UnityEngine.Random.Range(35f, 145f) * Mathf.Deg2Rad;
            var v = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * UnityEngine.Random.Range(1.4f, 2.6f);

            StartCoroutine(BayGiotNuoc(go.transform, sr, v));
        }
    }

    private IEnumerator BayGiotNuoc(Transform t, SpriteRenderer sr, Vector2 v)
    {
        float doi = UnityEngine.Random.Range(0.35f, 0.6f);
        float co = UnityEngine.Random.Range(0.1f, 0.2f);
        float t0 = 0f;

        while (t0 < doi && t != null)
        {
            t0 += Time.deltaTime;
            float a = t0 / doi;
            // Gravity of 7 units/s². A drop launched at 2.6 upward peaks after about 0.37 s.
            v.y -= 7f * Time.deltaTime;                       // trọng lực kéo giọt rơi xuống
            t.position += (Vector3)(v * Time.deltaTime);
            t.localScale = Vector3.one * co * (1f - a * 0.5f);
            var c = sr.color;
            c.a = Mathf.Lerp(0.9f, 0f, a);
            sr.color = c;
            yield return null;
        }

        if (t != null) Destroy(t.gameObject);
    }

    // =========================================================
    //   3 pha: (1) vọt lên cao, (2) lộn vòng, (3) lao vào người + thu nhỏ.
    //   Nếu người câu biến mất giữa chừng thì huỷ hiệu ứng.
    // =========================================================
    private IEnumerator Dien()
    {
        // The side is picked once, and all three phases lean and spin in that direction.
        float ben = UnityEngine.Random.value < 0.5f ? -1f : 1f;

        Vector3 dinh = ViTriNguoi() + new Vector3(ben * FishCatchEffect._LechNgang, FishCatchEffect._CaoDinh, 0f);

        // --- Phase 1: vọt từ mặt nước lên đỉnh, chậm dần ---
        float t0 = 0f;
        while (t0 < FishCatchEffect._GiayVotLen)
        {
            // Destroying the runner also removes the fish and any drops still flying, since they
            // are its children.
            if (nguoi == null) { Destroy(gameObject); yield break; }
            t0 += Time.deltaTime;
            float a = Mathf.Clamp01(t0 / FishCatchEffect._GiayVotLen);
            // Ease-out: a = 0.5 already gives 0.75 of the rise.
            float chamDan = 1f - (1f - a) * (1f - a);           // ease-out

            // Start and apex are recomputed from the player each frame so the fish follows a
            // moving player. The last apex is kept in dinh for phase 2.
            Vector3 d = ViTriNguoi() + Vector3.down * FishCatchEffect._SauDuoiChan;   // bám theo người câu
            Vector3 c = ViTriNguoi() + new Vector3(ben * FishCatchEffect._LechNgang, FishCatchEffect._CaoDinh, 0f);
            dinh = c;
            srCa.transform.position = Vector3.Lerp(d, c, chamDan);
            // Lúc vừa vọt lên cá nhỏ, to dần
            srCa.transform.localScale = Vector3.one * FishCatchEffect._CoCa * Mathf.Lerp(0.5f, 1f, chamDan);
            // Nghiêng cá theo hướng vọt
            srCa.transform.rotation = Quaternion.Euler(0f, 0f, ben * -55f * (1f - chamDan) + ben * -15f);
            yield return null;
        }

        // --- Phase 2: lộn một vòng trên đỉnh ---
        t0 = 0f;
        while (t0 < FishCatchEffect._GiayLonMinh)
        {
            if (nguoi == null) { Destroy(gameObject); yield break; }
            t0 += Time.deltaTime;
            float a = Mathf.Clamp01(t0 / FishCatchEffect._GiayLonMinh);

            // Bobs up to 0.12 units at mid-spin and is back at the apex when the spin ends.
            float bieu = Mathf.Sin(a * Mathf.PI) * 0.12f;
            srCa.transform.position = dinh + Vector3.up * bieu;
            srCa.transform.rotation = Quaternion.Euler(0f, 0f, ben * (-15f + 360f * a));
            yield return null;
        }

        // --- Phase 3: lao theo quán tính vào giữa người, thu nhỏ và mờ dần ---
        t0 = 0f;
        // The start point is frozen, while the target below keeps following the player.
        Vector3 tuDinh = srCa.transform.position;
        while (t0 < FishCatchEffect._GiayLaoVao)
        {
            if (nguoi == null) { Destroy(gameObject); yield break; }
            t0 += Time.deltaTime;
            float tienDo = Mathf.Clamp(t0 / FishCatchEffect._GiayLaoVao, 0f, 1f);
            float quanTinh = tienDo * tienDo;        // ease-in: nhanh dần vào tâm

            Vector3 m = ViTriNguoi() + Vector3.up * 0.15f;
            srCa.transform.position = Vector3.Lerp(tuDinh, m, quanTinh);
            srCa.transform.localScale = Vector3.one * FishCatchEffect._CoCa * Mathf.Lerp(1f, 0.12f, quanTinh);
            srCa.transform.rotation = Quaternion.Euler(0f, 0f, ben * (345f + 60f * quanTinh));
            var c = srCa.color;
            // Alpha uses tienDo⁴, so the fish stays mostly visible: at half time alpha is 1 -
            // 0.0625 ≈ 0.94.
            c.a = Mathf.Lerp(1f, 0f, quanTinh * quanTinh);
            srCa.color = c;
            yield return null;
        }

        Destroy(gameObject);
    }

    private Vector3 ViTriNguoi()
    {
        // Falls back to the runner's own position if the player is gone.
        return nguoi != null ? nguoi.position : transform.position;
    }
}
