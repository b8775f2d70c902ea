/*
 * Closes a fixed list of game panels when the player changes area, one step per panel, in the
 * order listed. Each step is a small action handed to Thu, which runs it and turns any exception
 * into a warning so the later steps still run. Most steps fetch the panel's static Instance, and a
 * few search the scene. They skip the step through ?. or a null check when no instance exists.
 * Some steps first check that the panel is showing before calling its close method. No state is
 * kept between calls, so DongHet can be called again at any time.
 */
using UnityEngine;

/// <summary>
/// Đóng mọi panel mà người chơi tự mở (qua phím tắt, phím Esc hoặc nút mở),
/// khi người chơi vừa đổi khu vực.
/// </summary>
public static class DongPanelKhiQuaMap
{
    public static void DongHet()
    {
        // Static methods are passed as method groups, so no instance is looked up here; whatever
        // checks they need happen inside those methods.
        Thu("Hướng dẫn tân thủ", HuongDanUI.DungKhiQuaMap);

        Thu("Nấu ăn", () =>
        {
            CookingUI ui = CookingUI.Instance;
            // activeSelf reads only the panel object's own active flag, not whether a parent is
            // active, so CloseCookingUI runs only when that flag is on.
            if (ui != null && ui.cookingPanel != null && ui.cookingPanel.activeSelf)
                ui.CloseCookingUI();
        });
        Thu("Rương", () =>
        {
            ChestUI ui = ChestUI.Instance;
            if (ui != null && ui.DangMo) ui.DongRuong();
        });
        Thu("Ba lô", () =>
        {
            InventoryManager ui = InventoryManager.Instance;
            if (ui != null)
            {
                // Both calls run whenever the manager exists, even if the backpack is not open;
                // the action menu is hidden after the inventory is closed.
                ui.CloseInventory();
                ui.HideActionMenu();
            }
        });
        Thu("Ô đất", () => FarmUIManager.Instance?.HideAllPanels());

        // Bảng bán, shop NPC, tiệm: mỗi panel đang tự đóng, nhóm vào đây để khỏi vá lẻ.
        Thu("Bán hàng", () =>
        {
            ShopUIManager ui = ShopUIManager.Instance;
            if (ui != null && ui.shopPanel != null && ui.shopPanel.activeSelf)
                ui.CloseSellShop();
        });
        Thu("Thương nhân", () => MerchantUI.Instance?.CloseShop());
        Thu("Máy tinh luyện", () => RefineryUIManager.Instance?.CloseRefinery());
        Thu("Hòm thư", () => MailUIManager.Instance?.CloseMailbox());
        Thu("Thuê đất", () => LandRentalUI.Instance?.CloseUI());
        Thu("Thuê thợ", () => FarmWorkerHireUI.Instance?.CloseUI());
        Thu("Ba lô thợ", () => FarmWorkerBackpackUI.Instance?.CloseUI());
        Thu("Đấu trường pet", () => ArenaUIManager.Instance?.CloseArenaUI());
        Thu("Nâng cấp pet", () => PetUpgradeUIManager.Instance?.CloseUI());
        Thu("Thông tin pet", () =>
        {
            PetUIManager ui = PetUIManager.Instance;
            CanvasGroup cg = ui != null && ui.petPanel != null
                ? ui.petPanel.GetComponent<CanvasGroup>() : null;
            // Visibility here comes from the CanvasGroup alpha rather than the active flag: alpha
            // 1 calls TogglePetPanel, alpha 0 skips it, and a missing CanvasGroup also skips it.
            if (cg != null && cg.alpha > 0.5f) ui.TogglePetPanel();
        });
        Thu("Vòng quay", () => LuckyWheelUI.Instance?.CloseWheelUI());
        Thu("Trưởng làng", () => MayorUIManager.Instance?.HideMayorUI());
        Thu("Bầu cử", () => FarmElectionUIManager.Instance?.CloseUI());
        Thu("Cai ngục", () =>
        {
            WardenInteractionUI ui = WardenInteractionUI.Instance;
            if (ui != null && ui.mainPanel != null)
                ui.CloseUI();
        });
        Thu("Thợ đào", () => DiggerNpcUI.Instance?.Dong());
        Thu("Săn đêm", () => NightHunterShopUI.Instance?.Close());
        Thu("Fam", () => FamPanelUI.Instance?.CloseAll());
        Thu("Bán trang bị", () => EquipmentShopUI.Instance?.CloseUI());
        Thu("Nâng cấp đá", () => GemUpgradeUI.Instance?.CloseUI());
        Thu("Khảm đá", () =>
        {
            // KhamDaUI là panel bổ trợ, không có manager riêng.
            KhamDaUI ui = KhamDaUI.Instance;
            // With no close method to call, the step deactivates the KhamDaUI object itself.
            if (ui != null) ui.gameObject.SetActive(false);
        });
        Thu("Hành động vui", () =>
        {
            // The effects are cleared in the same step, right after the panel is closed.
            HanhDongVuiUI.Dong();
            HieuUngHanhDong.XoaHet();
        });
        Thu("Chuồng trại", () => BangThongTinChuongTraiUI.Instance?.Dong());
        Thu("Ông Lão", () => WandererUI.Instance?.CloseUI());
        Thu("Bảng talnetix danh", BangTalnetixDanhUI.Dong);
        Thu("Hầm ngục", HamNgucUI.Dong);
        Thu("Boss thế giới", WorldBossUI.Dong);
        Thu("Teencode", TeencodeUI.Dong);
        Thu("Đất Kỷ Niệm", DatKyNiemHUD.DongBang);
        Thu("Talnetix danh năm", () => YearlyHonorUIManager.Instance?.HidePanel());
        Thu("Sách nấu ăn", () => CookbookUI.Instance?.CloseCookbookUI());
        Thu("Giftcode", () =>
        {
            GiftcodeUIManager ui = GiftcodeUIManager.Instance;
            if (ui != null) ui.ClosePanel();
        });
        Thu("Hộp quà", () => GiftBoxUIManager.Instance?.ClosePopup());
        Thu("Sự kiện xuân", () =>
        {
            SpringEventUIManager ui = SpringEventUIManager.Instance;
            if (ui != null) ui.CloseAll();
        });
        Thu("Sự kiện hè", () =>
        {
            SummerEventUIManager ui = SummerEventUIManager.Instance;
            if (ui != null) ui.CloseAll();
        });
        Thu("Sự kiện thu", () =>
        {
            AutumnEventUIManager ui = AutumnEventUIManager.Instance;
            // This step deactivates the manager's own GameObject rather than calling a close
            // method.
            if (ui != null) ui.gameObject.SetActive(false);
        });
        Thu("Cửa hàng đông", () => WinterShopUIManager.Instance?.CloseShop());
        Thu("Bảng giao hàng", () => DeliveryUIManager.Instance?.CloseDeliveryBoard());
        Thu("Bạn bè", () =>
        {
            SocialUIManager ui = SocialUIManager.Instance;
            if (ui == null) return;
            // The two social panels are hidden independently, so a missing reference to one still
            // lets the other close.
            if (ui.socialPanel != null) ui.socialPanel.SetActive(false);
            if (ui.interactionMenuPanel != null) ui.interactionMenuPanel.SetActive(false);
        });
        Thu("Kỹ năng", () =>
        {
            PlayerUIManager ui = PlayerUIManager.Instance;
            if (ui != null && ui.skillWindow != null) ui.skillWindow.SetActive(false);
        });
        Thu("Cài đặt", () =>
        {
            // FindObjectsInactive.Include lets the search also find a settings manager on an
            // inactive object. The scene is searched again on each call.
            SettingsUIManager ui = Object.FindFirstObjectByType<SettingsUIManager>(
                FindObjectsInactive.Include);
            if (ui != null && ui.panelSettings != null) ui.panelSettings.SetActive(false);
        });
        Thu("Hướng dẫn", () =>
        {
            GuideUIManager ui = Object.FindFirstObjectByType<GuideUIManager>(
                FindObjectsInactive.Include);
            if (ui != null) ui.HideGuide();
        });
    }

    // ------------------------------------------------------------------
    /// <summary>
    /// Chạy một hàm đóng panel; lỗi thì chỉ ghi cảnh báo để các panel sau vẫn được đóng.
    /// </summary>
    private static void Thu(string ten, System.Action dong)
    {
        // Only the label and e.Message are logged, for example "[DongPanelKhiQuaMap] Đóng 'Rương'
        // lỗi: …". The stack trace is dropped, and control returns to DongHet for the next step.
        try { dong(); }
        catch (System.Exception e)
        {
            Debug.LogWarning("[DongPanelKhiQuaMap] Đóng '" + ten + "' lỗi: " + e.Message);
        }
    }
}
