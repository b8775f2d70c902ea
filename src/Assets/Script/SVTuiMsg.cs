/*
 * Inventory snapshot: backpack, weapon, skill and armor item arrays, the held weapon slot index,
 * health, mana, armor and score.
 */
using FishNet.Broadcast;
using UnityEngine;

public struct SVTuiMsg
{

    public SVMonMsg[] baLo;

    public SVMonMsg[] vuKhi;
    public SVMonMsg[] kyNang;
    public SVMonMsg[] giap;
    public int oVuKhiDangCam;

    public float mau;
    public float mauToiDa;
    public float mp;
    public float mpToiDa;
    public float giap_;

    public int diem;
}
