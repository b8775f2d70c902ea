/*
 * Inspector entry pairing an item with a price and a payment-currency flag.
 */
using UnityEngine;

[System.Serializable]
public struct HangCoDinh
{
    public ItemData vatPham;

    [Tooltip("Để 0 thì lấy buyPrice của chính vật phẩm.")]
    public int gia;

    [Tooltip("BẬT: trả bằng Kim Cương. TẮT: trả bằng Xu.")]
    public bool traBangKimCuong;
}
