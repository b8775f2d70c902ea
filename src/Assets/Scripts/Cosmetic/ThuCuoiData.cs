using System;
using UnityEngine;

/// <summary>
/// Ảnh MỘT con thú cưỡi (tool 'Thú Cưỡi ▸ Dựng thú cưỡi' tạo), gắn vào ItemData.thuCuoi.
/// 4 hướng: 0 = xuống (quay mặt ra), 1 = trái, 2 = phải, 3 = lên. Toạ độ tính bằng pixel ảnh thú.
/// </summary>
[CreateAssetMenu(fileName = "ThuCuoi", menuName = "GameData/Thú cưỡi")]
public class ThuCuoiData : ScriptableObject
{
    [Serializable]
    public class Huong
    {
        public Sprite dung;                      // đứng yên
        public int nhunDung;                     // nhún (px) khi đứng
        public Sprite[] di = new Sprite[0];      // các khung đi
        public int[] nhun = new int[0];          // nhún (px) theo từng khung đi
        public Sprite[] canhXa = new Sprite[0];  // cánh phía xa (vẽ sau người)
        public Sprite[] canhGan = new Sprite[0]; // cánh phía gần (vẽ trước người)
        public Vector2 yen;                      // chỗ ngồi so với chân nhân vật
        public float rongThan = 26f;             // bề rộng thân — phóng quầng hào raldavex
        public float tamThanX;                   // tâm thân lệch ngang

        public bool CoCanh => canhGan != null && canhXa != null && canhGan.Length > 0 && canhXa.Length >= canhGan.Length;
    }

    public Huong[] huong = new Huong[4];
    public float ppu = 26f;
    public float khungDiMoiGiay = 8f;
    public float khungCanhMoiGiay = 10f;

    [Header("Khoe (động tác khoe của bộ đồ)")]
    public Sprite[] khoe = new Sprite[0];
    public float khoeMoiGiay = 8f;
    public Vector2 khoeLech;

    public bool CoKhoe => khoe != null && khoe.Length > 0;

    /// <summary>Ảnh theo hướng; thiếu hướng nào thì dùng hướng đối xứng / hướng đầu tiên có.</summary>
    public Huong LayHuong(int i)
    {
        if (huong == null || huong.Length == 0) return new Huong();
        if (i >= 0 && i < huong.Length && huong[i] != null && huong[i].dung != null) return huong[i];
        int doiXung = i == 1 ? 2 : i == 2 ? 1 : i;
        if (doiXung < huong.Length && huong[doiXung] != null && huong[doiXung].dung != null) return huong[doiXung];
        foreach (Huong h in huong) if (h != null && h.dung != null) return h;
        return huong[0] ?? new Huong();
    }
}
