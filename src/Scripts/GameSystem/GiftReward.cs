/*
 * Holds one possible gift-box reward: an item, its drop chance in percent, a colour tier for the
 * opened-box slot, and a count that SoLuongThat turns into the number actually received.
 */
using System;
using UnityEngine;

[Serializable]
public struct GiftReward
{
    public ItemData item;

    [Range(0f, 100f)]
    public float dropChance;

    [Tooltip("Màu ô khi mở hộp. 0 = TỰ TÍNH theo tỉ lệ (≥25% xám, 10–25% xanh, 3–10% tím, <3% vàng).\n1 xám · 2 xanh · 3 tím · 4 vàng · 5 cam — dùng cho hộp quá nhiều món (tỉ lệ món nào cũng nhỏ xíu).")]
    [Range(0f, 5f)]
    public int bacMau;

    [Tooltip("Trúng dòng này thì nhận BAO NHIÊU cái. Để 0 hoặc 1 đều là 1 cái.\n\nSinh ra cho Hộp Huy Chương Hầm Ngục: cùng một món huy chương nhưng khai nhiều dòng với số lượng 1..10, số lớn để tỉ lệ nhỏ. Mọi hộp cũ không có trường này nên Unity điền 0 — vẫn ra đúng 1 cái như trước.")]
    [Min(0f)]
    public int soLuong;

    // Số lượng thực nhận: 0 hoặc 1 đều tính là 1 cái.
    public int SoLuongThat
    {
        get
        {
            // Any value up to 1 becomes 1, so a default zero still gives one item; soLuong 5
            // returns 5.
            if (soLuong <= 1) return 1;
            return soLuong;
        }
    }
}
