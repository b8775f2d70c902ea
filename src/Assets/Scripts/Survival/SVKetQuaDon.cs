using System.Collections.Generic;
using UnityEngine;

// Đòn đánh đã dựng xong: các vết, các vùng, và những việc trận phải làm thêm cho người ra đòn.
public class SVKetQuaDon
{
    public readonly List<SVVetDanh> vet = new List<SVVetDanh>();
    public readonly List<SVVung> vung = new List<SVVung>();
    public float mpTon;
    public string dienRieng = "";
    public SVHieuUngTuThan tuThan;
    public bool taoVongTieu;
    public bool tatVongTieu;
    public bool gaiBang;
    public Vector2 gaiTu;
    public Vector2 gaiDen;
}
