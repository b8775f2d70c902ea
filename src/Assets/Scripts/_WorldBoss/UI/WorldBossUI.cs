/*
 * Builds and refreshes one panel for the world boss fight, showing the boss picture, name and
 * health, the player's status and the active pet. The first call to Mo creates a single instance
 * that survives scene loads, builds its widgets once with GiaoDienChung helpers, then hides the
 * canvas. Mo stores the NPC that was touched, shows the canvas and redraws. While the panel is
 * open, Update redraws at most every 0.25 s of unscaled time from WorldBossManager and the
 * player's PlayerPetManager. The two buttons only forward clicks to the stored NPC.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Giao diện **Boss Thế Giới**: khung tròn dập, viền vàng, nền tối mờ, nút vàng.
/// Nội dung riêng của Boss Thế Giới: ảnh boss, tên, máu hiện tại, trạng thái, và thú cưng ra trận
/// (tên · cấp) — cùng 2 hành động: thả thú cưng vào trận (tốn sức khoẻ) hoặc bỏ qua chờ (tốn kim cương).
/// Mở từ <see cref="WorldBossNPC"/>.
/// </summary>
public class WorldBossUI : MonoBehaviour
{
    #region —— Singleton + mở/đóng ——

    /// <summary>
    /// Shared instance; it stays null until the first call to Mo.
    /// </summary>
    private static WorldBossUI may;
    /// <summary>NPC đang mở (để nút gọi lại đúng instance đã chạm).</summary>
    private WorldBossNPC npc;
    /// <summary>
    /// True only when the instance exists, its canvas has been built and the canvas is active, so
    /// Update does nothing while the panel is hidden.
    /// </summary>
    public static bool DangMo
    {
        get { return may != null && may.canvasGo != null && may.canvasGo.activeSelf; }
    }

    /// <summary>Mở bảng cho NPC vừa chạm (khởi tạo instance lần đầu nếu cần).</summary>
    public static void Mo(WorldBossNPC n)
    {
        if (may == null)
        {
            var go = new GameObject("WorldBossUI");
            // Keeps the object alive across scene loads, so may and the canvas built under its
            // transform stay valid for later Mo calls.
            DontDestroyOnLoad(go);
            may = go.AddComponent<WorldBossUI>();
            may.Dung();
        }
        // Each call replaces npc. The button lambdas read it at click time, so a click always acts
        // on the NPC that opened the panel most recently.
        may.npc = n;
        may.canvasGo.SetActive(true);
        // Redraws right away so the panel never shows stale content until the next Update tick.
        may.VeLai();
    }

    /// <summary>
    /// Only hides the canvas and keeps the instance and npc. It is also passed to DungBang as the
    /// close callback.
    /// </summary>
    public static void Dong()
    {
        if (may != null && may.canvasGo != null) may.canvasGo.SetActive(false);
    }

    #endregion

    #region —— Dựng khung (UI chung GiaoDienChung) ——

    private GameObject canvasGo;
    private Image anhBoss;
    private Image thanhMau;
    private TextMeshProUGUI chuTen, chuMau, chuTrangThai, chuPet, chuNutTha, chuNutBoQua;
    private Button nutTha, nutBoQua;

    private void Dung()
    {
        // Khung TO: phía trái là ảnh boss lớn, cạnh phải là cột thông tin; nút vàng dài dưới đáy.
        Vector2 kt = new Vector2(1100f, 620f);
        RectTransform khung = GiaoDienChung.DungBang(transform, "BossTheGioiUI", "Boss Thế Giới", kt, 300, Dong, out canvasGo);

        // —— Trái: ảnh boss to ——
        RectTransform trai = GiaoDienChung.Khung(khung, "AnhBoss", new Vector2(-300f, 0f), new Vector2(400f, 400f));
        anhBoss = GiaoDienChung.Anh(trai, "AnhBoss", new Vector2(0f, 30f), new Vector2(300f, 300f));
        anhBoss.preserveAspect = true;
        chuTen = GiaoDienChung.Chu(trai, "TenBoss", "", new Vector2(0f, -155f), new Vector2(380f, 50f), 32f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);

        // —— Phải: thông tin (máu · trạng thái · pet) ——
        RectTransform phai = GiaoDienChung.Khung(khung, "TrangThai", new Vector2(230f, 55f), new Vector2(520f, 290f));
        GiaoDienChung.Chu(phai, "NhanMau", "Máu Boss", new Vector2(0f, 110f), new Vector2(480f, 40f), 26f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        Image nenMau = GiaoDienChung.Anh(phai, "NenMau", new Vector2(0f, 68f), new Vector2(470f, 38f), null, new Color(0f, 0f, 0f, 0.6f));
        thanhMau = GiaoDienChung.Anh(nenMau.transform, "ThanhMau", Vector2.zero, new Vector2(464f, 32f), null, new Color(0.86f, 0.22f, 0.2f)); // đỏ, fill theo % máu
        var gd = GiaoDienChung.Lay();
        // When this style is available, the background gets the frame sprite and the bar is shrunk
        // and recoloured to fit inside it.
        if (GiaoDienChung.CoC && gd.ray != null)
        {
            GiaoDienChung.DatAnh(nenMau, gd.ray);
            thanhMau.rectTransform.sizeDelta = new Vector2(454f, 24f);
            thanhMau.color = new Color32(224, 90, 110, 255);
        }
        // A horizontal fill with origin 0 grows from the left. VeLai sets fillAmount on every
        // redraw.
        thanhMau.type = Image.Type.Filled; thanhMau.fillMethod = Image.FillMethod.Horizontal; thanhMau.fillOrigin = 0;
        chuMau = GiaoDienChung.Chu(nenMau.transform, "ChuMau", "", Vector2.zero, new Vector2(460f, 36f), 22f, GiaoDienChung.CoC ? GiaoDienChung.C_CHU : Color.white, TextAlignmentOptions.Center);
        chuTrangThai = GiaoDienChung.Chu(phai, "ChuTrangThai", "", new Vector2(0f, 2f), new Vector2(480f, 80f), 25f, GiaoDienChung.KEM, TextAlignmentOptions.Center);
        chuPet = GiaoDienChung.Chu(phai, "ChuPet", "", new Vector2(0f, -100f), new Vector2(480f, 70f), 21f, GiaoDienChung.KEM, TextAlignmentOptions.Center);

        // —— Dưới: 2 nút hành động ——
        nutTha = GiaoDienChung.NutVang(khung, "NutTha", "", new Vector2(100f, -160f), new Vector2(270f, 80f), 22f, out chuNutTha);
        // The null check runs at click time, so a destroyed or missing NPC makes the click do
        // nothing.
        nutTha.onClick.AddListener(() => { if (npc != null) npc.OnClickAttack(); });
        nutBoQua = GiaoDienChung.NutVang(khung, "NutBoQua", "", new Vector2(370f, -160f), new Vector2(240f, 80f), 22f, out chuNutBoQua);
        nutBoQua.onClick.AddListener(() => { if (npc != null) npc.OnClickSkipWait(); });

        GiaoDienChung.Chu(khung, "GhiChu",
            $"Thả thú cưng vào trận tốn {5f:0} sức khoẻ. Pet gục ngã phải nghỉ hồi sức, " +
            $"hoặc dùng {5} kim cương để vào lại ngay.",
            new Vector2(0f, -237f), new Vector2(1000f, 40f), 19f, GiaoDienChung.NAU_NEN);
        // Starts hidden; only Mo shows it.
        canvasGo.SetActive(false);
    }

    #endregion

    #region —— Cập nhật theo trạng thái server ——

    private void Update()
    {
        if (!DangMo) return;
        // A destroyed NPC compares equal to null in Unity, so leaving or destroying it closes the
        // panel.
        if (npc == null || PlayerStats.Instance == null) { Dong(); return; }
        // veLaiLuc starts at 0, so the first open frame passes. For example, after a redraw at
        // t=10.1, the next one waits until t≥10.35.
        if (Time.unscaledTime < veLaiLuc) return;
        veLaiLuc = Time.unscaledTime + 0.25f;
        VeLai();
    }

    private float veLaiLuc;

    private void VeLai()
    {
        if (canvasGo == null) return;

        WorldBossManager m = WorldBossManager.Instance;
        WorldBossBaseData d = (m != null) ? m.bossData : null;
        anhBoss.sprite = (d != null) ? d.icon : null;
        anhBoss.enabled = anhBoss.sprite != null;
        chuTen.text = (d != null && !string.IsNullOrWhiteSpace(d.bossName)) ? d.bossName.Trim() : "Boss Thế Giới";

        bool hoatDong = (m != null) && m.isBossActive.Value;
        // max is at least 1, so the division never divides by zero, and Clamp01 caps an hp above
        // max. For example, hp 2500 of 10000 gives a fill of 0.25 and the text "2,500 / 10,000",
        // with a culture-dependent separator.
        int hp = hoatDong ? Mathf.Max(0, m.currentHp.Value) : 0;
        int max = (d != null) ? Mathf.Max(1, d.hp) : 1;
        thanhMau.fillAmount = hoatDong ? Mathf.Clamp01(hp / (float)max) : 0f;
        chuMau.text = hoatDong ? $"{hp:N0} / {max:N0}" : "—";

        // Pet đang dùng (đọc trực tiếp từ dữ liệu hệ thống pet, cùng nguồn với menu hệ thống)
        PlayerPetManager pm = (PlayerStats.Instance != null) ? PlayerStats.Instance.GetComponent<PlayerPetManager>() : null;
        GameSave.PlayerPetData petDuocChon = null;
        // Finds the pet whose id equals activePetId. Find returns null when none matches, which
        // shows the no-pet message.
        if (pm != null && pm.petSystemData != null && !string.IsNullOrEmpty(pm.petSystemData.activePetId))
            petDuocChon = pm.petSystemData.pets.Find(p => p != null && p.id == pm.petSystemData.activePetId);
        // If no asset exists at "Pets/" plus petId, the label falls back to the raw petId.
        PetBaseData loai = (petDuocChon != null) ? Resources.Load<PetBaseData>("Pets/" + petDuocChon.petId) : null;
        chuPet.text = petDuocChon != null
            ? $"Thú cưng ra trận: <b>{(loai != null ? L.T(loai.petName) : petDuocChon.petId)}</b>  ·  cấp {petDuocChon.currentLevel}"
            : "<color=#FF9C8C>Bạn chưa có thú cưng đi theo.</color>";

        bool dangDanh = pm != null && pm.isFightingWorldBoss.Value;
        string ten = (PlayerStats.Instance != null) ? PlayerStats.Instance.playerName.Value : "";
        // The remaining wait is looked up by the player's name, not by an id.
        float choCon = (m != null) ? m.GiayChoConLai(ten) : 0f;

        if (!hoatDong)
        {
            chuTrangThai.text = "Boss chưa xuất hiện hoặc đã bị tiêu diệt!";
            nutTha.gameObject.SetActive(false); nutBoQua.gameObject.SetActive(false);
            return;
        }

        nutTha.gameObject.SetActive(true);
        chuNutTha.text = $"Thả Pet Vào Trận\n<size=75%>−{5f:0} sức khoẻ</size>";
        chuNutBoQua.text = $"Bỏ Qua Chờ\n<size=75%>{5} kim cương</size>";

        // The checks go in order: fighting, then waiting, then ready. A pet that is still fighting
        // never shows the skip button, even if a wait is pending.
        if (dangDanh)
        {
            chuTrangThai.text = "<color=#8FE3A8>Thú cưng của bạn đang chiến đấu với boss!</color>";
            nutTha.interactable = false; nutBoQua.gameObject.SetActive(false);
        }
        else if (choCon > 0f)
        {
            // Rounding up shows 3.2 s as 4, so the text never reads 0 while choCon is still above
            // zero.
            chuTrangThai.text = $"Thú cưng đang hồi sức… còn <b>{Mathf.CeilToInt(choCon)}</b> giây";
            nutTha.interactable = false; nutBoQua.gameObject.SetActive(true);
        }
        else
        {
            chuTrangThai.text = (petDuocChon != null) ? "<color=#8FE3A8>Thú cưng đã sẵn sàng ra trận!</color>" : "Hãy cho một thú cưng đi theo trước.";
            // Attacking is allowed only when an active pet was found.
            nutTha.interactable = (petDuocChon != null);
            nutBoQua.gameObject.SetActive(false);
        }
    }

    #endregion
}
