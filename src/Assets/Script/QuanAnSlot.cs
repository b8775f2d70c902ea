/*
 * Shop slot with item name, price, diamond-payment flag and fixed-item flag.
 */
using UnityEngine;

public struct QuanAnSlot
{
    public string itemName;
    public int price;


    public bool traBangKimCuong;


    public bool laHangCoDinh;
}
