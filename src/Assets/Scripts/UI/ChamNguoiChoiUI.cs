using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Chạm vào nhân vật của người chơi khác (PlayerNameUI.OnMouseDown): bảng nhỏ Thông tin / Hành Động / Kết Duyên /
/// Tặng quà (món đang chọn trong ba lô) / Thách Đấu (đấu Thú Cưng). Bảng tự đứng một mình, dựng lúc mở lần đầu.
/// </summary>
public class ChamNguoiChoiUI : MonoBehaviour
{
    const int THU_TU_VE = 3050;
    static ChamNguoiChoiUI may;
    GameObject bang;
    TextMeshProUGUI chuTen;
    string tenDich = "";

    public static void Mo(string ten)
    {
        if (string.IsNullOrEmpty(ten)) return;
        if (may == null)
        {
            var go = new GameObject("[ChamNguoiChoiUI]");
            DontDestroyOnLoad(go);
            may = go.AddComponent<ChamNguoiChoiUI>();
        }
        may.tenDich = ten;
        if (may.bang == null) may.Dung();
        may.chuTen.text = ten;
        may.bang.SetActive(true);
        GameAudioManager.Play("ui_open");
    }

    public static void Dong()
    {
        if (may != null && may.bang != null) may.bang.SetActive(false);
    }

    void Dung()
    {
        var bangT = GiaoDienChung.DungBang(transform, "BangChamNguoiChoi", L.T("Người chơi"),
            new Vector2(520f, 640f), THU_TU_VE, Dong, out bang);
        chuTen = GiaoDienChung.Chu(bangT, "Ten", "", new Vector2(0f, 160f), new Vector2(440f, 40f), 28f, GiaoDienChung.C_CHU);
        Nut(bangT, "ThongTin", L.T("Thông tin"), 80f, () => PlayerInfoManager.Instance?.RequestPlayerInfo(tenDich));
        Nut(bangT, "HanhDong", L.T("Hành Động"), 0f, () => HanhDongVuiUI.Mo(tenDich));
        Nut(bangT, "KetDuyen", L.T("Kết Duyên"), -80f, () => KetDuyenUI.MoVoi(tenDich));
        Nut(bangT, "TangQua", L.T("Tặng quà"), -160f, TangQua);
        Nut(bangT, "ThachDau", L.T("Thách Đấu"), -240f, () => PetCombatManager.Instance?.CmdSendChallengeRequest(tenDich));
    }

    void Nut(Transform cha, string ten, string chu, float y, Action lam)
    {
        GiaoDienChung.NutVang(cha, ten, chu, new Vector2(0f, y), new Vector2(360f, 66f), 28f, out _).onClick.AddListener(() =>
        {
            GameAudioManager.Play("ui_click");
            Dong();
            lam();
        });
    }

    // Tặng 1 món đang chọn trong ba lô (trong dịp Hoa: bó hoa; còn lại qua hòm thư).
    void TangQua()
    {
        InventoryManager inv = InventoryManager.Instance;
        InventorySlot o = inv != null ? inv.SelectedSlot : null;
        if (o == null || o.currentItem == null || PlayerStats.Instance == null)
        {
            GameNotice.Show(L.T("Mở ba lô bấm chọn món muốn tặng trước đã."), GameNotice.Kind.Info);
            return;
        }
        PlayerStats.Instance.CmdGiftItem(inv.GetSlotIndex(o), 1, tenDich, o.currentItem.itemName);
    }
}
