/*
 * Result message: the score table plus the viewer's score and rank, overall and daily.
 */
using FishNet.Broadcast;
using UnityEngine;

public struct SVKetQuaMsg
{
    public SVDongDiemMsg[] bang;
    public int diemCuaBan;
    public int hangCuaBan;
    public int diemTrongNgay;
    public int hangTrongNgay;
}
