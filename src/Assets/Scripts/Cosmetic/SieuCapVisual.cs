using UnityEngine;

/// <summary>
/// Màn diễn Siêu Cấp: chủ nhân vật đứng yên đủ giayDungYenSieuCap thì xin server diễn (CmdSieuCap);
/// server phát RpcSieuCap với một seed chung → mọi máy gọi BatDau(seed) và diễn giống hệt nhau.
/// Trong lúc diễn, thú cưỡi được giấu (ThuCuoiVisual.sieuCapGiau).
/// </summary>
public class SieuCapVisual : MonoBehaviour
{
    const float GIAY_DIEN = 4f;

    private PlayerStats st;
    private ThuCuoiVisual thu;
    private Vector3 viTriCu;
    private float dungYenTu;
    private bool daXin;
    [System.NonSerialized] public bool dangDien;
    [System.NonSerialized] public int kieu;       // biến thể bốc theo seed (con vật lao tới)
    private float ketThucLuc;

    void Awake()
    {
        if (Application.isBatchMode) { enabled = false; return; }
        st = GetComponent<PlayerStats>();
        thu = GetComponent<ThuCuoiVisual>();
        viTriCu = transform.position;
        dungYenTu = Time.time;
    }

    void Update()
    {
        if (st == null) return;
        if (dangDien && Time.time >= ketThucLuc)
        {
            dangDien = false;
            if (thu != null) thu.sieuCapGiau = false;
        }
        if (!st.IsOwner) return;
        if ((transform.position - viTriCu).sqrMagnitude > 0.0004f)
        {
            viTriCu = transform.position;
            dungYenTu = Time.time;
            daXin = false;
            return;
        }
        if (!daXin && !dangDien && st.CoSieuCap && Time.time - dungYenTu >= ThuCuoiConfig.Lay().giayDungYenSieuCap)
        {
            daXin = true;   // đứng yên tiếp thì không xin lại, phải đi rồi dừng lần nữa
            st.CmdSieuCap();
        }
    }

    /// <summary>Bắt đầu màn diễn với seed <paramref name="hat"/> (mọi máy nhận cùng seed).</summary>
    public void BatDau(int hat)
    {
        kieu = new System.Random(hat).Next(0, 4);
        dangDien = true;
        ketThucLuc = Time.time + GIAY_DIEN;
        if (thu == null) thu = GetComponent<ThuCuoiVisual>();
        if (thu != null) thu.sieuCapGiau = true;
    }
}
