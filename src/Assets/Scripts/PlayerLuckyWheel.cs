using UnityEngine;
using FishNet.Object;
using FishNet.Connection;

public class PlayerLuckyWheel : NetworkBehaviour
{
    [Header("Chi phí quay")]
    public int coinCost = 100;
    public int diamondCost = 5;

    [Header("KHO QUÀ — thêm bao nhiêu món cũng được (Trao trực tiếp trên Server)")]
    [Tooltip("Kho quà vòng XU. Không giới hạn số món. Mỗi lượt quay server rút ra 16 món bày lên vòng.\nWeight = trọng số trúng: món có weight 100 dễ trúng gấp đôi món weight 50.")]
    public System.Collections.Generic.List<WheelReward> coinRewards = new System.Collections.Generic.List<WheelReward>();

    [Tooltip("Kho quà vòng KIM CƯƠNG. Không giới hạn số món. Mỗi lượt quay server rút ra 16 món bày lên vòng.")]
    public System.Collections.Generic.List<WheelReward> diamondRewards = new System.Collections.Generic.List<WheelReward>();

    [Header("Bảng lịch sử quay")]
    [Tooltip("Món có tỉ lệ trúng DƯỚI ngưỡng này (%) được tô nổi (chữ hồng, nền tím) trên bảng lịch sử.")]
    public float nguongHiemPhanTram = 3f;

    public const int SO_O = 16; // số ô trên vòng — client xoay tới chỉ số server gửi về
    public const int SO_DONG_LICH_SU = 10; // hiện tối đa 10 dòng trên bảng lịch sử

    // --- Lịch sử quay (server giữ danh sách chung, ai cũng xem được, MỚI nhất lên đầu) ---
    private struct LuotQuay { public string nguoi, mon; public int soLuong; public bool kimCuong, hiem; public System.DateTime luc; public float hienTu; }
    private static readonly System.Collections.Generic.List<LuotQuay> s_lichSu = new System.Collections.Generic.List<LuotQuay>();
    private const float GIAY_GIAU_LUOT_MOI = 7f;   // lượt quay mới bị giấu 7s với người khác (đợi vòng xoay xong rồi mới hiện)

    // [Server] gọi sau khi trao quà — ghi lượt quay vào bảng "Vừa quay được", món hiếm được đánh dấu.
    [Server]
    private static void GhiLichSu(string nguoi, WheelReward r, bool kimCuong, bool hiem) {
        // Empty slots are not recorded in the history.
        if (r.item == null || r.amount <= 0) return;
        // Newest entries go first. The list is static, so it is shared by every player on this
        // server. It is trimmed to 20 entries, more than the 10 ever sent.
        s_lichSu.Insert(0, new LuotQuay {
            nguoi = nguoi ?? "", mon = r.item.name, soLuong = r.amount, kimCuong = kimCuong, hiem = hiem,
            luc = System.DateTime.UtcNow, hienTu = Time.unscaledTime + GIAY_GIAU_LUOT_MOI
        });
        while (s_lichSu.Count > 20) s_lichSu.RemoveAt(s_lichSu.Count - 1); // giữ 20 tối đa
    }

    // RPC xin lịch sử khi mở bảng (đúng pattern cmd*/Target* có sẵn)
    const float GIAY_CHO_HOI_LICH_SU = 1f;   // chống spam RPC lịch sử
    private float lanHoiCuoi = -999f;
    [ServerRpc(RequireOwnership = true)]
    public void CmdXinLichSu(NetworkConnection conn = null) {
        // lanHoiCuoi belongs to this component, so each player gets at most one reply per second.
        // Starting at -999 lets the first request through.
        if (Time.unscaledTime - lanHoiCuoi < GIAY_CHO_HOI_LICH_SU) return;
        lanHoiCuoi = Time.unscaledTime;
        var ps = PlayerStats.GetPlayerStatsOfConnection(conn);
        string ten = ps != null ? ps.playerName.Value : null;
        // Dòng của chính MÌNH hiện ngay; dòng của người khác đợi hết thời gian giấu mới hiện
        var hien = new System.Collections.Generic.List<LuotQuay>(SO_DONG_LICH_SU);
        foreach (var x in s_lichSu) {
            if (hien.Count >= SO_DONG_LICH_SU) break;
            // A player's own rows match by name and show at once. An empty name never matches, so
            // that player only sees rows whose hide time has passed.
            if ((!string.IsNullOrEmpty(ten) && x.nguoi == ten) || Time.unscaledTime >= x.hienTu) hien.Add(x);
        }
        int n = hien.Count;
        var tenArr = new string[n]; var monArr = new string[n]; var slArr = new int[n];
        var kim = new bool[n]; var hiemArr = new bool[n]; var giay = new int[n];
        var gio = System.DateTime.UtcNow;
        for (int i = 0; i < n; i++) { tenArr[i] = hien[i].nguoi; monArr[i] = hien[i].mon; slArr[i] = hien[i].soLuong;
            // This is sent as elapsed whole seconds, clamped at 0, rather than as a timestamp. A
            // spin logged 42.7 seconds ago is sent as 42.
            kim[i] = hien[i].kimCuong; hiemArr[i] = hien[i].hiem; giay[i] = Mathf.Max(0, (int)(gio - hien[i].luc).TotalSeconds); }
        TargetLichSu(conn, tenArr, monArr, slArr, kim, hiemArr, giay); // (giayTruoc = số GIÂY ĐÃ TRÔI, không phải mốc thời gian)
    }
    [TargetRpc]
    private void TargetLichSu(NetworkConnection conn, string[] nguoi, string[] mon, int[] soLuong, bool[] kimCuong, bool[] hiem, int[] giayTruoc)
    {
        if (LuckyWheelUI.Instance != null) LuckyWheelUI.Instance.NhanLichSu(nguoi, mon, soLuong, kimCuong, hiem, giayTruoc);
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdSpinWheel(bool isDiamond, float power, NetworkConnection conn = null)
    {
        PlayerStats playerStats = PlayerStats.GetPlayerStatsOfConnection(conn);

        // Cổng tính năng: tắt vòng quay là không quay được cả hai vòng.
        if (GameFeatureGate.Blocked(GameFeature.LuckyWheel, playerStats)) { TargetSpinFailed(conn); return; }

        if (playerStats == null)
        {
            Debug.LogError("[LuckyWheel Server] Không thể tìm thấy PlayerStats cho kết nối mạng!");
            TargetSpinFailed(conn);
            return;
        }

        int cost = isDiamond ? diamondCost : coinCost;
        var pool = isDiamond ? diamondRewards : coinRewards;

        // Bảo vệ chống NullReference/Crash khi danh sách thưởng rỗng (do mất cấu hình inspector)
        if (pool == null || pool.Count == 0)
        {
            Debug.LogError("[LuckyWheel Server] Danh sách phần thưởng đang trống! Không thể thực hiện quay.");
            playerStats.TargetNotifyClient(conn, "Hệ thống vòng quay đang gặp sự cố (thiếu cấu hình phần thưởng)!");
            TargetSpinFailed(conn);
            return;
        }

        // Anti-cheat: Kiểm tra số lượng tiền tệ trên Server trước khi quay! Tuyệt đối không tin tưởng phía Client gửi lên
        if (isDiamond)
        {
            if (playerStats.diamonds.Value < cost)
            {
                playerStats.TargetNotifyClient(conn, "Bạn không đủ Kim Cương để quay!");
                TargetSpinFailed(conn);
                return;
            }
        }
        else
        {
            if (playerStats.coins.Value < cost)
            {
                playerStats.TargetNotifyClient(conn, "Bạn không đủ Xu để quay!");
                TargetSpinFailed(conn);
                return;
            }
        }

        // Tính tổng trọng số để chọn ngẫu nhiên ô trúng thưởng
        float totalWeight = 0f;
        foreach (var r in pool) totalWeight += r.weight;

        // A pool whose weights add up to zero or less is refused before any currency is taken.
        if (totalWeight <= 0)
        {
            Debug.LogError("[LuckyWheel Server] Tổng trọng số (weight) của danh sách phần thưởng bằng 0!");
            playerStats.TargetNotifyClient(conn, "Lỗi cấu hình vòng quay: Trọng số bằng 0!");
            TargetSpinFailed(conn);
            return;
        }

        // Random trúng thưởng dựa trên trọng số trọng lượng món đồ
        float randomWeight = Random.Range(0f, totalWeight);
        float cumulative = 0f;
        // This stays 0 if rounding lets the loop finish without a break, so the index is always
        // valid. With weights 100 and 50 the total is 150, and a draw up to 100 picks index 0, two
        // times in three.
        int winningIndex = 0;

        for (int i = 0; i < pool.Count; i++)
        {
            cumulative += pool[i].weight;
            if (randomWeight <= cumulative)
            {
                winningIndex = i;
                break;
            }
        }

        // Được bốc lại: rút thêm 1 lần, nếu món mới hiếm hơn (weight nhỏ hơn) thì dùng món mới.
        if (DaKham.DuocBocLai(playerStats))
        {
            float w2 = Random.Range(0f, totalWeight);
            float c2 = 0f;
            // The second draw only replaces the first when it lands on a strictly smaller weight,
            // so a reroll can never give a more common item. An equal weight keeps the first pick.
            for (int i = 0; i < pool.Count; i++) { c2 += pool[i].weight; if (w2 <= c2) {
                if (pool[i].weight < pool[winningIndex].weight) { winningIndex = i; DaKham.BaoMayManBocLai(playerStats); }
                break; } }
        }

        WheelReward winningReward = pool[winningIndex];

        // Bảo mật tuyệt đối & Chống Duping: Đồng bộ hóa hành trang trên Server rồi mới cộng phần thưởng
        InventorySaveData data = null;
        if (!string.IsNullOrEmpty(playerStats.serverInventoryJson))
        {
            try {
                data = JsonUtility.FromJson<InventorySaveData>(playerStats.serverInventoryJson);
            } catch (System.Exception ex) {
                Debug.LogError("[LuckyWheel Server] Lỗi giải mã hành trang JSON: " + ex.Message);
            }
        }
        
        if (data == null)
        {
            // A missing or unreadable saved inventory starts as an empty bag with 30 unlocked
            // slots. That bag is what gets stored when a reward is granted.
            data = new InventorySaveData();
            data.unlockedSlots = 30;
            data.items = new System.Collections.Generic.List<InventoryItemData>();
        }

        // Kiểm tra không gian túi đồ trước khi trừ tiền / trao thưởng
        if (winningReward.item != null && winningReward.amount > 0)
        {
            // This check mirrors the grant loop below and must stay in step with it. It looks for
            // an existing stack with the same item name, ignoring case, that can take the whole
            // amount; failing that, it needs a free slot. Running it before spending means a full
            // bag costs the player nothing.
            bool hasSpace = false;
            if (winningReward.item.isStackable)
            {
                // A maxStack of zero or less falls back to 99.
                int itemStackLimit = winningReward.item.maxStack > 0 ? winningReward.item.maxStack : 99;
                foreach (var slot in data.items)
                {
                    if (slot != null && slot.itemName.Equals(winningReward.item.itemName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (slot.amount + winningReward.amount <= itemStackLimit)
                        {
                            hasSpace = true;
                            break;
                        }
                    }
                }
            }
            // Entries in the list are counted against unlockedSlots. This only matters when no
            // existing stack can take the reward.
            if (!hasSpace && data.items.Count >= data.unlockedSlots)
            {
                playerStats.TargetNotifyClient(conn, "Hành trang của bạn đã đầy! Hãy dọn chỗ trống trước khi quay.");
                TargetSpinFailed(conn);
                return;
            }
        }

        // Trừ tiền tệ bền vững trên bộ nhớ Server
        if (isDiamond)
            playerStats.SpendDiamonds(cost);
        else
            playerStats.SpendCoins(cost);

        // === TRAO QUÀ AN TOÀN VÀ ĐỒNG BỘ TRÊN SERVER (CHỐNG DUPING) ===
        if (winningReward.item != null && winningReward.amount > 0)
        {
            bool added = false;
            if (winningReward.item.isStackable)
            {
                int itemStackLimit = winningReward.item.maxStack > 0 ? winningReward.item.maxStack : 99;
                foreach (var slot in data.items)
                {
                    if (slot != null && slot.itemName.Equals(winningReward.item.itemName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (slot.amount + winningReward.amount <= itemStackLimit)
                        {
                            slot.amount += winningReward.amount;
                            added = true;
                            break;
                        }
                    }
                }
            }

            if (!added)
            {
                InventoryItemData nv = new InventoryItemData();
                nv.itemName = winningReward.item.itemName;
                nv.amount = winningReward.amount;
                data.items.Add(nv);
            }
            
            // Đồng bộ hành trang bền vững trên Server và đẩy xuống Client
            playerStats.serverInventoryJson = JsonUtility.ToJson(data);
            // The client reloads from the same JSON the server just stored.
            playerStats.TargetLoadInventory(conn, playerStats.serverInventoryJson);
        }

        // Lưu dữ liệu tiền tệ & hành trang của người chơi xuống database
        playerStats.SaveToDatabase();

        Debug.Log($"[LuckyWheel Server] {playerStats.playerName.Value} quay trúng ô index: {winningIndex} (isDiamond: {isDiamond}). Đã trừ tiền và trao quà an toàn.");

        // Bày 16 món lên vòng (món do server rút xen kẽ món thường khác, ô trúng để đúng chỗ) rồi báo quay + lịch sử
        string[] lenVong; int[] slLenVong; int oTrungVong;
        BayMonLenVong(pool, winningIndex, out lenVong, out slLenVong, out oTrungVong);

        // Thông báo quay thành công kèm theo phần thưởng kết quả cho Client hiển thị popup thông báo
        string message = (winningReward.item != null && winningReward.amount > 0) 
            ? $"Chúc mừng! Bạn nhận được {winningReward.item.itemName} x{winningReward.amount} từ Vòng Quay May Mắn!"
            : "Ô này trống — chúc bạn may mắn lần sau!";

        // An entry counts as rare when its weight's share of the pool is below the threshold. A
        // weight of 2 in a total of 100 is 2%, which is under the default 3, so that row is
        // highlighted.
        GhiLichSu(playerStats.playerName.Value, winningReward, isDiamond, (winningReward.weight / totalWeight * 100f) < nguongHiemPhanTram);
        // Gửi kết quả (ảnh + số trên thẻ + ô đích) cho Client tự chơi hiệu ứng kéo nẩy
        TargetReceiveSpinResult(conn, oTrungVong, power, isDiamond, lenVong, slLenVong, message);
    }

    [TargetRpc]
    private void TargetReceiveSpinResult(NetworkConnection conn, int oTrung, float power, bool isDiamond,
        string[] tenMon, int[] soLuong, string thongBao)
    {
        if (LuckyWheelUI.Instance != null) LuckyWheelUI.Instance.StartSpinEffect(oTrung, power, isDiamond, tenMon, soLuong, thongBao);
        else GameNotice.Show(thongBao, GameNotice.Kind.Good);
    }

    /// <summary>Bày SO_O món lên vòng cho client xoay tới: các món khác được xáo rồi rút không lặp,
    /// nếu rút hết chưa đủ 16 thì lặp lại ngẫu nhiên (không có món khác thì lặp món trúng). Món trúng luôn ở oTrung ngẫu nhiên.</summary>
    private static void BayMonLenVong(System.Collections.Generic.List<WheelReward> kho, int chiSoTrung,
        out string[] tenMon, out int[] soLuong, out int oTrung)
    {
        tenMon  = new string[SO_O];
        soLuong = new int[SO_O];
        var khac = new System.Collections.Generic.List<int>();
        for (int i = 0; i < kho.Count; i++) if (i != chiSoTrung && kho[i].item != null) khac.Add(i);
        // Fisher–Yates shuffle: j is drawn from 0..i inclusive, so every order of the other
        // entries is equally likely.
        for (int i = khac.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (khac[i], khac[j]) = (khac[j], khac[i]); } // xáo
        // The client rotates to this slot index, not to the pool index, so the winner lands in a
        // random position on every spin.
        oTrung = UnityEngine.Random.Range(0, SO_O);
        int k = 0;
        for (int i = 0; i < SO_O; i++)
        {
            // Slot oTrung always gets the winning entry. The other slots take the shuffled entries
            // without repeats, then random repeats once those run out. If no other entry has an
            // item, the winner fills every slot. With three other entries, 3 of the 15 remaining
            // slots are distinct and 12 are repeats.
            int chiSo = (i == oTrung) ? chiSoTrung : (k < khac.Count ? khac[k++] : (khac.Count > 0 ? khac[UnityEngine.Random.Range(0, khac.Count)] : chiSoTrung));
            var phan = kho[chiSo];
            tenMon[i]  = phan.item != null ? phan.item.name : "";
            soLuong[i] = phan.amount;
        }
    }

    [TargetRpc]
    public void TargetSpinFailed(NetworkConnection conn)
    {
        if (LuckyWheelUI.Instance != null)
        {
            LuckyWheelUI.Instance.OnSpinFailed();
        }
    }
}
