using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Ghép ngọc: 5 viên [Ngọc Cấp 1] tuỳ màu → 1 viên [Ngọc Cấp 2] cùng màu.
/// Ghép thất bại: vẫn mất 5 viên gốc, nhưng hoàn lại 3 viên Cấp 1.
/// Ghép Cấp 2 → Cấp 3: thêm một công thức tương tự cho từng màu.
/// 
/// ═══════════════════════════════════════════════════════════════
/// GHÉP TRÊN INSPECTOR (KHÔNG CẦN CODE)
/// ═══════════════════════════════════════════════════════════════
///   1. Mỗi màu (Xanh lá / Đỏ / Xanh dương / Vàng), tạo ĐÚNG 3 loại item ItemData:
///        • Ngọc [Màu] Cấp 1  →  ItemCategory: Gem_Green / Gem_Red / Gem_Blue / Gem_Yellow
///                                (hiện có sẵn — ĐỪNG đổi enum)
///        • Ngọc [Màu] Cấp 2  →  CÙNG ItemCategory, nhưng gemLevel = 2
///        • Ngọc [Màu] Cấp 3  →  CÙNG ItemCategory, nhưng gemLevel = 3
///      PHÂN CẤP DỰA VÀO THUỘC TÍNH gemLevel (số 1, 2, 3) trên ItemData — KHÔNG
///      phải là loại item khác / tên gốc khác.
///
///   2. Công thức ghép TỰ ĐỘNG (không cần tạo asset):
///        Nhóm ItemCategory bất kỳ × (Cấp 1 → Cấp 2) và (Cấp 2 → Cấp 3)
///        → Mỗi cặp ra 1 dòng trong GemUpgradeUI, tỉ lệ lấy ở successRateLv1To2/Lv2To3.
///      Vậy để THÊM một màu ngọc mới chỉ việc tạo 3 ItemData (Cấp 1/2/3) đúng
///      category + gemLevel — ghép ngay cả Cấp 1 → Cấp 2 lẫn Cấp 2 → Cấp 3.
///
///   3. Viên Cầu Vồng (Gem_Rainbow) cấp N: ghép 1 viên mỗi màu cùng cấp N.
/// ═══════════════════════════════════════════════════════════════
/// </summary>
public class GemUpgradeManager : NetworkBehaviour
{
    public static GemUpgradeManager Instance;

    /// <summary>
    /// Five gems go in; on failure three come back, for a net loss of two.
    /// </summary>
    public const int GEMS_REQUIRED = 5;
    public const int GEMS_RETURNED_ON_FAIL = 3;

    private List<GemRecipe> cachedRecipes;

    [Header("Tỉ lệ thành công (%)")]
    [Tooltip("Ghép 5 viên Cấp 1 để lên Cấp 2")]
    [Range(0f, 100f)]
    public float successRateLv1To2 = 70f;

    [Tooltip("Ghép 5 viên Cấp 2 để lên Cấp 3")]
    [Range(0f, 100f)]
    public float successRateLv2To3 = 40f;

    [Tooltip("Ghép 4 viên CÙNG CẤP (Xanh Lá + Đỏ + Xanh Dương + Vàng) thành 1 viên Cầu Vồng cùng cấp.\n100 = luôn thành công. Hỏng thì mất cả 4 viên.")]
    [Range(0f, 100f)]
    public float successRateCauVong = 100f;

    /// <summary>Các màu cần cho viên Cầu Vồng, mỗi màu 1 viên cùng cấp.</summary>
    public static readonly ItemData.ItemCategory[] MAU_CAU_VONG = new ItemData.ItemCategory[]
    {
        ItemData.ItemCategory.Gem_Green,
        ItemData.ItemCategory.Gem_Red,
        ItemData.ItemCategory.Gem_Blue,
        ItemData.ItemCategory.Gem_Yellow
    };

    /// <summary>
    /// Một công thức ghép ngọc.
    /// </summary>
    public class GemRecipe
    {
        // MODE CŨ — 1 loại → 1 loại có sẵn (Cấp 1/2/3 cùng màu)
        public ItemData source;        // loại ngọc sẽ bị mất
        public ItemData result;        // loại ngọc sẽ nhận được

        // MODE MỚI — nhiều loại → 1 loại ĐẶC BIỆT (viên cầu vồng, cùng cấp).
        // nguyenLieu != null thì công thức này là cầu vồng: ghép đủ MỌI viên trong
        // danh sách cùng lúc, mỗi viên đúng 1 cái.
        public ItemData[] nguyenLieu;  // null => công thức 1→1 bình thường
        public bool LaCauVong { get { return nguyenLieu != null; } }

        public int fromLevel;          // cấp của viên nguyên liệu
        public string displayName;     // chữ hiển thị trên UI
        /// <summary>MÃ CÔNG THỨC client gửi lên server: tên viên nguồn với công thức 1→1,
        /// "CAUVONG_&lt;cấp&gt;" với công thức cầu vồng.</summary>
        public string ma;
    }

    public override void Awake()
    {
        // A duplicate destroys its whole GameObject, not only this component, and Instance keeps
        // the first manager.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    /// <summary>
    /// Đoán xem 1 ItemData có phải ngọc không. Dựa vào ItemCategory (Gem_Red, Gem_Blue...).
    /// QUAN TRỌNG: chỉ xét NHÓM Gem_* — tuyệt đối không dùng trường nào chung với thứ
    /// khác (đất, bùn, hạt giống).
    /// </summary>
    private static bool IsGemCategory(ItemData.ItemCategory c)
    {
        // Gem_Rainbow is included so rainbow assets land in byColor. They are skipped as 1→1
        // sources but used as rainbow results.
        return c == ItemData.ItemCategory.Gem_Green
            || c == ItemData.ItemCategory.Gem_Red
            || c == ItemData.ItemCategory.Gem_Yellow
            || c == ItemData.ItemCategory.Gem_Rainbow
            || c == ItemData.ItemCategory.Gem_Blue;
    }

    /// <summary>
    /// Dò toàn bộ ItemData từ Resources/Items và dựng danh sách công thức (lưu cache).
    ///   - Mỗi màu: Cấp 1 → Cấp 2, Cấp 2 → Cấp 3 (mã = tên viên nguồn).
    ///   - Cầu vồng cấp 1..3: 1 viên mỗi màu trong MAU_CAU_VONG (mã = "CAUVONG_&lt;cấp&gt;").
    /// </summary>
    public List<GemRecipe> GetRecipes()
    {
        // Recipes are built once and the same list object is returned to every caller. Items added
        // to Resources/Items after the first call are not picked up.
        if (cachedRecipes != null) return cachedRecipes;

        cachedRecipes = new List<GemRecipe>();

        ItemData[] all = Resources.LoadAll<ItemData>("Items");
        if (all == null) return cachedRecipes;

        // Gom ngọc theo màu 1 lần.
        Dictionary<ItemData.ItemCategory, List<ItemData>> byColor =
            new Dictionary<ItemData.ItemCategory, List<ItemData>>();
        foreach (ItemData it in all)
        {
            if (it == null) continue;
            if (!IsGemCategory(it.category)) continue;

            if (!byColor.ContainsKey(it.category))
                byColor[it.category] = new List<ItemData>();
            byColor[it.category].Add(it);
        }

        // This array fixes the recipe order regardless of asset load order. A Gem_* category
        // absent from it never gets a 1→1 recipe.
        ItemData.ItemCategory[] orderNhomMau = new ItemData.ItemCategory[] {
            ItemData.ItemCategory.Gem_Green,
            ItemData.ItemCategory.Gem_Blue,
            ItemData.ItemCategory.Gem_Red,
            ItemData.ItemCategory.Gem_Yellow,
            ItemData.ItemCategory.Gem_Rainbow,
        };

        foreach (ItemData.ItemCategory cat in orderNhomMau)
        {
            if (!byColor.ContainsKey(cat)) continue;
            // Rainbow gems are never a 1→1 source; they appear only as results of the recipes
            // below.
            if (cat == ItemData.ItemCategory.Gem_Rainbow) continue;

            List<ItemData> viens = byColor[cat];
            // Only 1→2 and 2→3 are built, so a level-3 gem is never a source.
            for (int i = 1; i <= 2; i++)
            {
                // Find takes the first asset with that gemLevel, so if two assets in one colour
                // share a level, load order decides which one is used. A colour with levels 1 and
                // 3 but no level 2 gets no recipe at all.
                ItemData vienNguon = viens.Find(g => g.gemLevel == i);
                ItemData vienKetQua = viens.Find(g => g.gemLevel == i + 1);
                if (vienNguon == null || vienKetQua == null) continue;

                // Mã công thức = tên viên nguồn.
                cachedRecipes.Add(new GemRecipe {
                    source = vienNguon,
                    result = vienKetQua,
                    fromLevel = i,
                    displayName = string.Format("{0}  →  Cấp {1}", NameOf(vienNguon), i + 1),
                    ma = NameOf(vienNguon)
                });
            }
        }

        // --- CẦU VỒNG: 4 viên cùng cấp → 1 viên Cầu Vồng cùng cấp ---
        if (byColor.ContainsKey(ItemData.ItemCategory.Gem_Rainbow))
        {
            // A rainbow level is added only if a rainbow asset and one gem of every MAU_CAU_VONG
            // colour exist at that level.
            for (int i = 1; i <= 3; i++)
            {
                ItemData vienCauVong = byColor[ItemData.ItemCategory.Gem_Rainbow]
                    .Find(g => g.gemLevel == i);
                if (vienCauVong == null) continue;

                // Mỗi màu trong MAU_CAU_VONG lấy đúng 1 viên cùng cấp.
                ItemData[] vienNguyenLieu = new ItemData[MAU_CAU_VONG.Length];
                for (int m = 0; m < MAU_CAU_VONG.Length; m++)
                {
                    vienNguyenLieu[m] = byColor.ContainsKey(MAU_CAU_VONG[m])
                        ? byColor[MAU_CAU_VONG[m]].Find(g => g.gemLevel == i)
                        : null;
                }

                // BỎ QUA — chỉ thêm công thức nếu đủ mọi màu.
                bool duMau = true;
                for (int m = 0; m < MAU_CAU_VONG.Length; m++)
                    if (vienNguyenLieu[m] == null) { duMau = false; }
                if (!duMau) continue;

                // Mã công thức: "CAUVONG_<cấp>"
                string ten = NameOf(vienCauVong);
                cachedRecipes.Add(new GemRecipe {
                    source = vienNguyenLieu[0],
                    result = vienCauVong,
                    fromLevel = i,
                    nguyenLieu = vienNguyenLieu,
                    displayName = string.Format("{0}  ←  1 viên mỗi màu cấp {1}", ten, i),
                    ma = "CAUVONG_" + i
                });
            }
        }

        return cachedRecipes;
    }

    /// <summary>Tên viên ngọc: itemName, trống thì lấy tên asset.</summary>
    public static string NameOf(ItemData it)
    {
        if (it == null) return "";
        // The server counts and consumes items by this name, so changing itemName also changes
        // recipe codes and which inventory entries match.
        if (string.IsNullOrEmpty(it.itemName)) return it.name;
        return it.itemName;
    }

    /// <summary>Tìm công thức theo mã; không có thì trả null.</summary>
    public GemRecipe FindRecipeBySource(string sourceName)
    {
        // A null or empty code matches nothing.
        if (string.IsNullOrEmpty(sourceName)) return null;

        foreach (GemRecipe r in GetRecipes())
        {
            // Matching ignores case, so two source gems whose names differ only by case share one
            // code, and the earlier recipe wins.
            if (string.Equals(r.ma, sourceName, StringComparison.OrdinalIgnoreCase))
                return r;
        }
        return null;
    }

    /// <summary>Tỉ lệ thành công của một công thức.</summary>
    public float GetSuccessRate(GemRecipe r)
    {
        if (r != null && r.LaCauVong) return successRateCauVong;
        // A null recipe falls back to the level-1 rate.
        return GetSuccessRate(r != null ? r.fromLevel : 1);
    }

    /// <summary>Giữ nguyên API cũ — tỉ lệ theo cấp nguyên liệu.</summary>
    public float GetSuccessRate(int fromLevel)
    {
        // Every level other than 1, including 0 or 3, gets the 2→3 rate.
        return (fromLevel == 1) ? successRateLv1To2 : successRateLv2To3;
    }

    /// <summary>
    /// Client gửi mã công thức; server kiểm tra, trừ nguyên liệu, quay tỉ lệ
    /// rồi báo kết quả về client.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void UpgradeGemServerRpc(string sourceItemName, NetworkConnection conn = null)
    {
        // A caller with no first object, or one without PlayerStats, gets no reply at all.
        PlayerStats stats = GetPlayerStats(conn);
        if (stats == null) return;

        GemRecipe recipe = FindRecipeBySource(sourceItemName);
        if (recipe == null || recipe.source == null || recipe.result == null)
        {
            TargetGemResult(conn, false, false, "", "", "Không ghép được loại ngọc này!");
            return;
        }

        // ----- CẦU VỒNG (mode nhiều loại → 1 loại đặc biệt) -----
        // Đủ MỌI viên trong recipe.nguyenLieu (mỗi viên đúng 1 cái) thì ghép.
        // Bắt buộc đủ, không ghép được bằng cách xếp chồng viên cùng tên.
        if (recipe.LaCauVong)
        {
            GhepCauVong(stats, conn, recipe);
            return;
        }

        string srcReal = NameOf(recipe.source);
        string resultReal = NameOf(recipe.result);
        int have = stats.ServerCountItem(srcReal);

        // Không đủ nguyên liệu → trả lỗi, không trừ gì cả.
        if (have < GEMS_REQUIRED)
        {
            TargetGemResult(conn, false, false, srcReal, resultReal,
                string.Format("Không đủ nguyên liệu!\n\nCần {0} viên {1}, bạn đang có {2} viên.",
                              GEMS_REQUIRED, srcReal, have));
            return;
        }

        // Kết quả là món mới mà balo đầy → báo lỗi TRƯỚC khi trừ nguyên liệu.
        if (stats.ServerCountItem(resultReal) <= 0 && !stats.ServerHasFreeBagSlot())
        {
            TargetGemResult(conn, false, false, srcReal, resultReal,
                "Balo đầy! Hãy dọn bớt chỗ trống rồi ghép lại.");
            return;
        }

        // Trừ nguyên liệu TRƯỚC. Nếu không trừ được thì dừng — KHÔNG được tiếp tục
        // ra quà.
        if (!stats.ServerTryConsumeItem(srcReal, GEMS_REQUIRED))
        {
            TargetGemResult(conn, false, false, srcReal, resultReal, "Không trừ được nguyên liệu, thử lại!");
            return;
        }
        // Random 0-100, nhỏ hơn hoặc bằng tỉ lệ thì thành công, ngược lại thì thất bại.
        float rate = Mathf.Clamp(GetSuccessRate(recipe.fromLevel), 0f, 100f);
        // Unity's float Range includes both ends, so a rate of 100 always succeeds, and even at 0
        // a roll of exactly 0 succeeds.
        bool success = UnityEngine.Random.Range(0f, 100f) <= rate;

        string msg;
        if (success)
        {
            // Ghép thành công: đã trừ rồi, cộng thêm 1 viên Cấp cao hơn.
            if (stats.ServerAddItem(recipe.result, 1) <= 0)
            {
                // Không cộng được kết quả → hoàn nguyên liệu.
                stats.ServerAddItem(recipe.source, GEMS_REQUIRED);   // hoàn về
                PushInventory(stats, conn);
                TargetGemResult(conn, false, false, srcReal, resultReal,
                    "Balo đầy! Hãy dọn bớt chỗ trống rồi ghép lại.");
                return;
            }
            msg = "Ghép thành công!\n\nBạn nhận được 1 viên <color=#7FFFD4>" + resultReal + "</color>.";
        }
        else
        {
            // Ghép thất bại: mất 5 viên gốc (đã trừ), nhưng hoàn 3 viên loại cũ.
            stats.ServerAddItem(recipe.source, GEMS_RETURNED_ON_FAIL);
            int lost = GEMS_REQUIRED - GEMS_RETURNED_ON_FAIL;
            msg = string.Format("Ghép thất bại!\n\nMất {0} viên, còn lại {1} viên {2}.",
                                lost, GEMS_RETURNED_ON_FAIL, srcReal);
        }

        PushInventory(stats, conn);
        TargetGemResult(conn, true, success, srcReal, resultReal, msg);

        Debug.Log("[GemUpgrade] " + stats.playerName.Value + " ghép " + srcReal + " -> " + resultReal + ": " + (success ? "THÀNH CÔNG" : "THẤT BẠI") + string.Format(" (tỉ lệ {0}%).", rate));
    }

    /// <summary>
    /// Ghép CẦU VỒNG: đủ CẢ 4 màu cùng lúc (1 viên mỗi màu) cùng cấp
    /// thành 1 viên Cầu Vồng cùng cấp. Bắt buộc đủ mỗi thứ 1 cái.
    /// </summary>
    private void GhepCauVong(PlayerStats stats, NetworkConnection conn,
                             GemRecipe recipe)
    {
        string resultReal = NameOf(recipe.result);
        // The first colour's name is sent as sourceName in every rainbow reply.
        string per1stColor = NameOf(recipe.nguyenLieu[0]);

        // 1) Kiểm tra đủ 4 màu (mỗi màu 1 viên) trước khi động vào gì cả.
        List<string> thieu = new List<string>();
        // Every colour is checked before anything is consumed, and all missing colours are
        // reported in one message.
        foreach (ItemData vien in recipe.nguyenLieu)
        {
            if (stats.ServerCountItem(NameOf(vien)) < 1)
                thieu.Add(NameOf(vien));
        }
        if (thieu.Count > 0)
        {
            TargetGemResult(conn, false, false, per1stColor, resultReal,
                "Không đủ nguyên liệu! Còn thiếu: " + string.Join(", ", thieu));
            return;
        }

        // 2) Kiểm tra chỗ trống TRƯỚC khi trừ, tránh mất nguyên liệu.
        // Món mới mà balo đầy → không ghép. (Cộng dồn món đã có thì được.)
        if (stats.ServerCountItem(resultReal) <= 0 && !stats.ServerHasFreeBagSlot())
        {
            TargetGemResult(conn, false, false, per1stColor, resultReal,
                "Balo đầy! Hãy dọn bớt chỗ trống rồi ghép lại.");
            return;
        }

        // 3) Trừ mỗi màu 1 viên. Hỏng giữa chừng → hoàn nguyên trước khi báo.
        List<ItemData> consumed = new List<ItemData>();
        // consumed holds only gems actually taken, so a mid-way failure returns exactly those, one
        // of each.
        foreach (ItemData vien in recipe.nguyenLieu)
        {
            if (!stats.ServerTryConsumeItem(NameOf(vien), 1))
            {
                foreach (ItemData done in consumed) stats.ServerAddItem(done, 1);
                PushInventory(stats, conn);
                TargetGemResult(conn, false, false, per1stColor, resultReal,
                    "Không trừ được nguyên liệu, thử lại!");
                return;
            }
            consumed.Add(vien);
        }

        // 4) Tỉ lệ thành công áp dụng 1 lần duy nhất cho cả lần ghép.
        // Tỉ lệ >= 100 thì luôn thành công.
        float rate = Mathf.Clamp(successRateCauVong, 0f, 100f);
        // At 100 the roll is skipped. On failure nothing is refunded: all four consumed colours
        // stay gone, unlike the 1→1 path.
        bool success = rate >= 100f || UnityEngine.Random.Range(0f, 100f) <= rate;

        string msg;
        if (success)
        {
            // Không cộng được kết quả → hoàn lại nguyên liệu.
            if (stats.ServerAddItem(recipe.result, 1) <= 0)
            {
                foreach (ItemData dieu4A in consumed) stats.ServerAddItem(dieu4A, 1);
                PushInventory(stats, conn);
                TargetGemResult(conn, false, false, per1stColor, resultReal,
                    "Balo đầy! Hãy dọn bớt chỗ trống rồi ghép lại.");
                return;
            }
            msg = "Ghép thành công!\n\nBạn nhận được 1 viên <color=#7FFFD4>" + resultReal + "</color>.";
        }
        else
        {
            msg = string.Format("Ghép thất bại!\n\nMất 4 viên đá cấp {0}.", recipe.fromLevel);
        }

        PushInventory(stats, conn);
        TargetGemResult(conn, true, success, per1stColor, resultReal, msg);

        Debug.Log("[GemUpgrade] " + stats.playerName.Value + " ghép cầu vồng cấp " + recipe.fromLevel + ": " + (success ? "THÀNH CÔNG" : "THẤT BẠI") + ".");
    }

    /// <summary>Đồng bộ Inventory đã sửa xuống client.</summary>
    private void PushInventory(PlayerStats stats, NetworkConnection conn)
    {
        // With no connection the server-side change stands, but no inventory is sent to any
        // client.
        if (stats == null || conn == null) return;
        stats.TargetLoadInventory(conn, stats.serverInventoryJson);
    }

    /// <summary>
    /// Server → Client: kết quả ghép (thành công / thất bại) + thông báo hiển thị.
    /// </summary>
    [TargetRpc]
    private void TargetGemResult(NetworkConnection conn, bool accepted, bool success,
                                  string sourceName, string resultName, string message)
    {
        // Rejected requests play "error"; accepted ones play the success or fail sound depending
        // on the roll.
        GameAudioManager.Play(!accepted ? "error" : (success ? "upgrade_success" : "upgrade_fail"));

        if (GemUpgradeUI.Instance != null)
            GemUpgradeUI.Instance.OnServerResult(accepted, success, sourceName, resultName, message);
        else
            Debug.Log("[GemUpgrade] " + message);
    }

    private PlayerStats GetPlayerStats(NetworkConnection conn)
    {
        if (conn == null || conn.FirstObject == null) return null;
        return conn.FirstObject.GetComponent<PlayerStats>();
    }
}
