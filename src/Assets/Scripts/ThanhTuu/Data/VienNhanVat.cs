using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Viền Danh Vọng quanh nhân vật (mọi máy): mỗi lớp hình của người chơi có một lớp viền phía sau
/// (VienBanSao) tô màu theo mã đang đeo; mã 0 là bỏ viền.
/// </summary>
public class VienNhanVat : MonoBehaviour
{
    readonly List<SpriteRenderer> lop = new List<SpriteRenderer>();
    readonly List<VienBanSao> vien = new List<VienBanSao>();
    byte ma;

    public void ThemLop(SpriteRenderer sr) { if (sr != null && !lop.Contains(sr)) lop.Add(sr); }

    public byte Ma
    {
        get => ma;
        set
        {
            if (value == ma) return;
            ma = value;
            foreach (var v in vien) if (v != null) Destroy(v.gameObject);
            vien.Clear();
            if (ma == 0) return;
            Color mau = VienDanhVong.Mau((byte)VienDanhVong.So(ma));
            if (VienDanhVong.Kieu(ma) == 0) mau.a = 0.8f;
            foreach (var sr in lop) { var v = VienBanSao.Gan(sr, mau); if (v != null) vien.Add(v); }
        }
    }
}
