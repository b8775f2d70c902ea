/*
 * Match snapshot: phase, time left, player counts, current and next zone center and radius, fog
 * ring, and event.
 */
using FishNet.Broadcast;
using UnityEngine;

public struct SVTranMsg
{
    public byte pha;
    public float giayConLai;   
    public int soNguoiSong;
    public int soNguoiDangCho;
    public Vector2 tamBo;
    public float banKinhBo;

    public float banKinhBoKe;

    public byte vongSuong;


    public Vector2 tamBoKe;


    public byte bienCo;
}
