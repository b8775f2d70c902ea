using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

/// <summary>
/// Phát hiện "click có đang chĩa vào giao diện hay không", để mấy thứ đặc
/// thù như bắn tên, đào đất, ném vật phẩm KHÔNG bị chèn khi bấm giao diện.
///
/// Cách dùng: trước khi thực hiện hành động chuột, hỏi nhanh:
///     if (UIClickGuard.IsPointerOverUI()) return;
///
/// Gom việc kiểm tra về 1 chỗ: xét trỏ chuột, mọi điểm chạm trên điện thoại
/// và raycast thủ công lên các GraphicRaycaster.
/// </summary>
public static class UIClickGuard
{
    private static readonly List<RaycastResult> ketQua = new List<RaycastResult>();
    private static PointerEventData ped;  // cấp phát lại chỉ khi đổi EventSystem, còn lại tái dùng
    /// <summary>
    /// -1 never equals a real frame count, so the first call always computes.
    /// </summary>
    private static int khungDaTinh = -1;
    private static bool ketQuaKhung = false;

    /// <summary>
    /// Chuột/ngón tay đang ở hiện trên giao diện (trên bất kỳ Canvas/GraphicRaycaster
    /// nào, bao gồm mũi tên, nút, khung chat, tiệm, hộp đồ).
    /// Chỉ tính đúng 1 lần MỖI KHUNG HÌNH: nhiều script cùng hỏi trong một khung
    /// sẽ không phải quét lại nhiều lần.
    /// </summary>
    public static bool IsPointerOverUI()
    {
        EventSystem es = EventSystem.current;
        if (es == null) return false;

        // Bộ nhớ đệm theo từng khung hình.
        if (Time.frameCount == khungDaTinh) return ketQuaKhung;
        khungDaTinh = Time.frameCount;
        ketQuaKhung = TinhNgay(es);
        return ketQuaKhung;
    }

    /// <summary>Kiểm tra đúng 1 vị trí màn hình cụ thể (dạng ngón tay chạm điện thoại).</summary>
    public static bool IsPointerOverUI(Vector2 viTriManHinh)
    {
        EventSystem es = EventSystem.current;
        if (es == null) return false;
        return CoUITai(es, viTriManHinh);
    }

    private static bool TinhNgay(EventSystem es)
    {
        // Trường hợp phổ biến nhất: EventSystem của Unity tự biết đang chạm chỗ UI.
        if (es.IsPointerOverGameObject()) return true;

        // Điện thoại: xét từng ngón tay đang chạm, chứ không chỉ kiểm tra trỏ chuột.
        // PointerEventData.position của ngón tay là tọa độ màn hình, phù hợp với raycast dưới đây.
        for (int i = 0; i < Input.touchCount; i++)
        {
            Touch ngon = Input.GetTouch(i);
            // Each finger is checked by its own fingerId, then by a raycast at its position.
            if (es.IsPointerOverGameObject(ngon.fingerId)) return true;
            if (CoUITai(es, ngon.position)) return true;
        }

        // Chỉ kiểm tra vị trí trỏ chuột khi có chuột hoặc đang có ngón tay chạm.
        if (Input.mousePresent || Input.touchCount > 0)
        {
            if (CoUITai(es, Input.mousePosition)) return true;
        }
        return false;
    }

    /// <summary>
    /// Raycast thủ công qua mọi raycaster của EventSystem, chỉ tính kết quả đến từ
    /// GraphicRaycaster. Danh sách kết quả và PointerEventData được tái dùng.
    /// </summary>
    private static bool CoUITai(EventSystem es, Vector2 viTri)
    {
        // PointerEventData is bound to one EventSystem, so it is rebuilt when EventSystem.current
        // changes.
        if (ped == null || pedCua != es)
        {
            ped = new PointerEventData(es);
            pedCua = es;
        }
        ped.Reset();
        ped.position = viTri;
        ketQua.Clear();
        es.RaycastAll(ped, ketQua);
        for (int i = 0; i < ketQua.Count; i++)
        {
            // Only GraphicRaycaster hits count. Hits from physics raycasters on world objects
            // never report UI.
            if (ketQua[i].gameObject != null && ketQua[i].module is GraphicRaycaster) return true;
        }
        return false;
    }

    private static EventSystem pedCua = null;
}
