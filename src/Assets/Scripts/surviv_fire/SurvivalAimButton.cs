/*
 * Turns a pointer drag on a UI area into an aim direction and shows it in the world. OnPointerDown
 * sets DangNham and runs OnDrag, which maps the screen point into the area's local space. OnDrag
 * zeroes the direction inside the dead zone and otherwise scales it by banKinh. LateUpdate then
 * draws the SurvivalAimIndicator from the local fighter each frame. OnPointerUp hides both
 * indicators, passes the last direction to KhiNha, then resets it, so a quick tap reports zero.
 * DatKieu resizes both indicators for a line, cone or circle shape.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class SVNutNham : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    [Tooltip("Chỉ báo hướng, đặt trên MẶT ĐẤT chứ không phải trong Canvas.")]
    public Transform chiBao;

    [Tooltip("Bán kính vùng kéo, tính bằng pixel.")]
    public float banKinh = 80f;

    [Tooltip("Kéo ngắn hơn mức này thì coi như bấm nhanh, không phải nhắm.")]
    public float nguongNham = 18f;

    private RectTransform vung;
    private Canvas canvas;
    /// <summary>
    /// Awake creates this arrow as its own root object rather than a child, so OnDestroy has to
    /// destroy it explicitly.
    /// </summary>
    private SurvivalAimIndicator muiTen;

    public enum KieuChiBao { DuongThang = 0, HinhQuat = 1, VongTron = 2 }

    public bool DangNham { get; private set; }
    public Vector2 HuongNham { get; private set; }
    public Action<Vector2> KhiNha;

    private void Awake()
    {
        vung = GetComponent<RectTransform>();
        canvas = GetComponentInParent<Canvas>();
        var go = new GameObject("SV_MuiTenNham");
        muiTen = go.AddComponent<SurvivalAimIndicator>();
        AnChiBao();
    }

    private void OnDestroy() { if (muiTen != null) Destroy(muiTen.gameObject); }

    private void LateUpdate()
    {
        if (!DangNham || muiTen == null) return;
        // The arrow is hidden instead of drawn when the direction is shorter than 0.1 or there is
        // no local fighter.
        if (HuongNham.sqrMagnitude < 0.01f || SurvivalFighter.Local == null) { muiTen.An(); return; }
        muiTen.Hien(SurvivalFighter.Local.transform.position, HuongNham, Mathf.Clamp01(HuongNham.magnitude));
    }

    public void OnPointerDown(PointerEventData e)
    {
        DangNham = true;
        OnDrag(e);
    }

    public void OnDrag(PointerEventData e)
    {
        if (vung == null) return;
        // An overlay canvas needs a null camera for the conversion, while other render modes use
        // the canvas's worldCamera.
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        Vector2 cuc;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(vung, e.position, cam, out cuc)) return;
        if (cuc.magnitude < nguongNham) { HuongNham = Vector2.zero; AnChiBao(); return; }
        // With banKinh 80, a 40-pixel drag gives length 0.5, and drags past 80 pixels clamp to 1.
        // Max(1, banKinh) keeps the divisor at least one.
        HuongNham = cuc.normalized * Mathf.Clamp01(cuc.magnitude / Mathf.Max(1f, banKinh));
        HienChiBao();
    }

    public void OnPointerUp(PointerEventData e)
    {
        DangNham = false;
        AnChiBao();
        KhiNha?.Invoke(HuongNham);
        HuongNham = Vector2.zero;
    }

    private void HienChiBao()
    {
        if (chiBao == null || SurvivalFighter.Local == null) return;
        chiBao.gameObject.SetActive(true);
        chiBao.position = SurvivalFighter.Local.transform.position;
        float goc = Mathf.Atan2(HuongNham.y, HuongNham.x) * Mathf.Rad2Deg;
        chiBao.rotation = Quaternion.Euler(0f, 0f, goc);
    }

    private void AnChiBao()
    {
        if (chiBao != null) chiBao.gameObject.SetActive(false);
        if (muiTen != null) muiTen.An();
    }

    public void DatKieu(KieuChiBao kieu, float tam, float gocQuet, float banKinhNo = 0f)
    {
        if (muiTen != null) muiTen.DatKieu(kieu, tam, gocQuet, banKinhNo);
        if (chiBao == null) return;
        switch (kieu)
        {
            case KieuChiBao.DuongThang:
                chiBao.localScale = new Vector3(Mathf.Max(0.5f, tam), 0.18f, 1f);
                break;
            case KieuChiBao.HinhQuat:
                // The sweep angle over 90 sets the width, so 90 degrees gives 1 and 45 degrees
                // gives 0.5, with a floor of 0.3.
                chiBao.localScale = new Vector3(Mathf.Max(0.5f, tam), Mathf.Max(0.3f, gocQuet / 90f), 1f);
                break;
            case KieuChiBao.VongTron:
                // The circle uses banKinhNo when it is positive and tam otherwise, never below
                // 0.5.
                chiBao.localScale = Vector3.one * Mathf.Max(0.5f, banKinhNo > 0f ? banKinhNo : tam);
                break;
        }
    }
}
