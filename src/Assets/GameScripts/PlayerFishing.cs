using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using TMPro;
using UnityEngine;

/// <summary>
/// Câu cá bằng rọ (gắn trên player prefab).
/// - Client thả rọ (BatDauCau) → server kiểm tra rọ trong ba lô và bờ nước, trừ rọ, mở minigame.
/// - UI_FishingMinigame chơi xong báo NotifyMinigameResult → server bốc cá theo bảng rơi của rọ
///   (normalTrapDrops / vipTrapDrops của UI_FishingMinigame trong scene) rồi cho vào ba lô.
/// - Dòng trạng thái ngắn trên màn hình (ShowActionStatus) dùng chung cho các việc đứng chờ (lấy mật...).
/// </summary>
public class PlayerFishing : NetworkBehaviour
{
    [Header("Thả rọ")]
    [Tooltip("Phải đứng cách vùng nước (thẻ WaterArea) không quá chừng này.")]
    public float tamToiNuoc = 3f;

    [Header("Dòng trạng thái")]
    [Tooltip("Chữ trạng thái (ví dụ 'Đang lấy mật...'). Để trống thì hiện bằng thông báo.")]
    public TextMeshProUGUI txtTrangThai;

    private PlayerStats stats;
    private string roDangTha = "";      // server: rọ đang thả, chờ kết quả minigame
    private bool roVip;
    private float hetTrangThai;

    public override void Awake()
    {
        stats = GetComponent<PlayerStats>();
    }

    /// <summary>Client: thả một rọ cá trong ba lô xuống nước.</summary>
    public void BatDauCau(ItemData trapItem)
    {
        if (!IsOwner || trapItem == null) return;
        CmdThaRo(trapItem.itemName);
    }

    [ServerRpc]
    private void CmdThaRo(string tenRo)
    {
        if (stats == null) return;
        ItemData ro = ItemData.FindItem(tenRo);
        bool laRo = ro != null && (ro.category == ItemData.ItemCategory.FishTrap_Normal || ro.category == ItemData.ItemCategory.FishTrap_VIP);
        if (!laRo) return;
        if (!string.IsNullOrEmpty(roDangTha)) { stats.TargetNotifyClient(Owner, "Bạn đang kéo một rọ rồi!"); return; }
        if (!GanNuoc()) { stats.TargetNotifyClient(Owner, "Phải đứng sát bờ nước mới thả rọ được."); return; }
        if (!stats.ServerTryConsumeItem(ro.itemName, 1)) { stats.TargetNotifyClient(Owner, "Bạn không có " + ro.itemName + "."); return; }
        stats.TargetRemoveItemFromBackpack(Owner, ro.itemName, 1);
        roDangTha = ro.itemName;
        roVip = ro.category == ItemData.ItemCategory.FishTrap_VIP;
        TargetMoMinigame(Owner, ro.itemName);
    }

    private bool GanNuoc()
    {
        GameObject[] nuoc;
        try { nuoc = GameObject.FindGameObjectsWithTag("WaterArea"); }
        catch { return false; }   // thẻ chưa khai báo
        foreach (var n in nuoc)
            if (n != null && n.scene == gameObject.scene && Vector2.Distance(n.transform.position, transform.position) <= tamToiNuoc)
                return true;
        return false;
    }

    [TargetRpc]
    private void TargetMoMinigame(NetworkConnection c, string tenRo)
    {
        var ui = FindFirstObjectByType<UI_FishingMinigame>(FindObjectsInactive.Include);
        if (ui != null) ui.StartMinigame(ItemData.FindItem(tenRo));
        else NotifyMinigameResult(false);
    }

    /// <summary>Client: minigame báo thắng/thua.</summary>
    public void NotifyMinigameResult(bool win)
    {
        if (IsOwner) CmdKetQua(win);
    }

    [ServerRpc]
    private void CmdKetQua(bool win)
    {
        if (stats == null || string.IsNullOrEmpty(roDangTha)) return;
        bool vip = roVip;
        roDangTha = "";
        if (!win) { stats.TargetNotifyClient(Owner, "Cá đã sổng mất, rọ trôi theo dòng nước."); return; }
        ItemData ca = BocCa(vip);
        if (ca == null) { stats.TargetNotifyClient(Owner, "Rọ kéo lên trống trơn."); return; }
        if (stats.ServerAddItem(ca, 1) <= 0) { stats.TargetNotifyClient(Owner, "Ba lô đầy, con cá nhảy về nước mất rồi!"); return; }
        stats.TargetLoadInventory(Owner, stats.serverInventoryJson);
        stats.GtRoiKhiCauCa(vip);
        stats.CkRoiKhiCauCa();
        stats.SaveToDatabase();
        stats.TargetNotifyClient(Owner, "Bắt được " + ca.itemName + "!");
    }

    /// Bốc cá theo tỉ lệ rơi (%) của bảng rọ thường hoặc rọ VIP.
    private static ItemData BocCa(bool vip)
    {
        var ui = FindFirstObjectByType<UI_FishingMinigame>(FindObjectsInactive.Include);
        List<FishDrop> bang = ui == null ? null : vip ? ui.vipTrapDrops : ui.normalTrapDrops;
        if (bang == null) return null;
        float tong = 0f;
        foreach (var d in bang) if (d != null && d.fishItem != null) tong += Mathf.Max(0f, d.dropRate);
        if (tong <= 0f) return null;
        float r = Random.Range(0f, tong);
        foreach (var d in bang)
        {
            if (d == null || d.fishItem == null) continue;
            r -= Mathf.Max(0f, d.dropRate);
            if (r <= 0f) return d.fishItem;
        }
        return null;
    }

    /// <summary>Client: hiện một dòng trạng thái trong vài giây.</summary>
    public void ShowActionStatus(string message, float seconds)
    {
        if (txtTrangThai == null) { GameNotice.Show(message, GameNotice.Kind.Info); return; }
        txtTrangThai.text = message;
        txtTrangThai.gameObject.SetActive(true);
        hetTrangThai = Time.time + Mathf.Max(0.5f, seconds);
    }

    private void Update()
    {
        if (txtTrangThai != null && txtTrangThai.gameObject.activeSelf && Time.time >= hetTrangThai)
            txtTrangThai.gameObject.SetActive(false);
    }
}
