/*
 * Self-effect state: a temporary armor amount, its duration, and an extra-hit flag.
 */
using UnityEngine;

public struct SVHieuUngTuThan
{
    public float giapTam;   
    public float giayGiapTam;
    public bool danhThemLan;
}
