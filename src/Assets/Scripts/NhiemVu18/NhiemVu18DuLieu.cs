using System;
using UnityEngine;

/// <summary>
/// NV 18 — "Lá Đơn Ba Chữ Ký": xin 3 nguoi choi khac ky don; moi nguoi ky phai GOP XU ngau nhien.
/// </summary>
public static class NhiemVu18DuLieu
{
    /// <summary>Ten nhiem vu.</summary>
    public const string TEN = "Lá Đơn Ba Chữ Ký";

    /// <summary>NPC giao/tra (Can Bo Bau Cu, Lang).</summary>
    public const string NGUOI_GIAO = "NPCElectionInteraction";

    /// <summary>Ten NPC giao hien thi.</summary>
    public const string TEN_NGUOI_GIAO = "Cán Bộ Bầu Cử";

    /// <summary>Ten la don hien tren hop thoai ky.</summary>
    public const string TEN_DON = "Lá Đơn Làm Lại Cầu Gỗ";

    /// <summary>Thong diep luc dang choi, co {0}/3 chu ky.</summary>
    public const string LOI_DANG = "Đơn đã có {0}/3 chữ ký. Đứng gần một người chơi khác, bấm \"Xin chữ ký\" dưới chân họ.";

    /// <summary>Thong diep khi da du 3 chu ky.</summary>
    public const string LOI_CO = "Đủ ba chữ ký rồi à? Để ta xem nào... chữ ký đẹp cả! Cầu mới sắp có rồi.";

    /// <summary>Thong diep sau khi da tra xong.</summary>
    public const string LOI_DA_XONG = "Đơn đã gửi lên rồi, đang chờ thợ về làm cầu đấy.";

    /// <summary>Loi moi ky: {0} = nguoi xin, {1} = ten don, {2}/{3} = muc xu thap/cao.</summary>
    public const string LOI_MOI = "<b>{0}</b> xin chữ ký của bạn vào {1}.\n\nAi ký đơn phải GÓP XU làm cầu: mất ngẫu nhiên từ {2} tới {3} xu (không quá số xu bạn đang có). Ký tên không được gì cả, chỉ là giúp người ta thôi.\n\nBạn có ký không?";

    /// <summary>
    /// Boc so xu gop theo muc va ti trong trong cau hinh (cfg.mucXuKyNv18/tiLeKyNv18);
    /// ha xuong muc thap hon neu vuot qua so xu dang co. -1 neu khong du muc thap nhat.
    /// </summary>
    public static int BocXuGop(NhiemVuChinhConfig c, int coXu)
    {
        int[] muc = c.mucXuKyNv18;
        float[] ti = c.tiLeKyNv18;
        // The fallback also applies when the two arrays differ in length, since ti[idx] must exist
        // for every muc[idx].
        if (muc == null || ti == null || muc.Length == 0 || muc.Length != ti.Length)
        {
            // du phong khi cau hinh rong hoac lech do dai
            muc = new int[] { 11, 111, 1111, 11111, 111111 };
            ti = new float[] { 45f, 30f, 15f, 8f, 2f };
        }

        // Assumes muc is ascending: muc[0] is taken as the cheapest level, and -1 means the signer
        // cannot pay even that.
        if (coXu < muc[0]) return -1;

        // boc theo phan phoi tich luy cua ti trong
        float tong = 0f;
        // Negative weights count as 0 here and in the loop below.
        foreach (float t in ti) tong += Mathf.Max(0f, t);

        int idx = 0;
        if (tong > 0f)
        {
            // UnityEngine.Random.value is in [0, 1] inclusive and comes from the global generator,
            // not a passed-in seed. With the fallback weights tong = 100. A roll of 50 leaves 5
            // after 45 and -25 after 30, giving idx 1 (111 xu).
            float roll = UnityEngine.Random.value * tong;
            // The last weight is never subtracted, so any leftover lands on the last level. tong 0
            // keeps idx 0.
            for (idx = 0; idx < muc.Length - 1; idx++)
            {
                roll -= Mathf.Max(0f, ti[idx]);
                if (roll <= 0f) break;
            }
        }

        while (idx > 0 && muc[idx] > coXu) idx--;
        // The loop above steps down to the highest level the signer can afford. For example, coXu
        // 500 and idx 3 (11111) ends at idx 1 (111). Max clamps a negative configured level to 0.
        return Mathf.Max(0, muc[idx]);
    }

    /// <summary>Muc xu thap nhat. 11 khi cau hinh rong.</summary>
    public static int MucThap(NhiemVuChinhConfig c)
    {
        // Reads the first entry as the lowest level, which holds only while the levels are
        // ascending.
        if (c.mucXuKyNv18 == null || c.mucXuKyNv18.Length == 0) return 11;
        return c.mucXuKyNv18[0];
    }

    /// <summary>Muc xu cao nhat. 111111 khi cau hinh rong.</summary>
    public static int MucCao(NhiemVuChinhConfig c)
    {
        // Reads the last entry as the highest level, under the same ascending assumption.
        if (c.mucXuKyNv18 == null || c.mucXuKyNv18.Length == 0) return 111111;
        return c.mucXuKyNv18[c.mucXuKyNv18.Length - 1];
    }

    /// <summary>So ngay hien tai dang yyyymmdd.</summary>
    public static int HomNay()
    {
        DateTime h = DateTime.Now;
        // The local date is packed as an int, so month 3, day 5 ends in 0305. Values compare in
        // calendar order and change at local midnight.
        return h.Year * 10000 + h.Month * 100 + h.Day;
    }

    /// <summary>Loi giao nhiem vu, tung cau.</summary>
    public static readonly string[] LOI_GIAO = new string[]
    {
        // cau 1
        "Cháu đến đúng lúc! Cây cầu gỗ ra Đồng Đất mục hết rồi, làng muốn xin làm cầu mới mà phải có đơn đủ chữ ký.",
        // cau 2
        "Đơn cần ba chữ ký của ba người khác nhau. Cháu cầm đi, gặp ai thì xin họ ký giúp.",
        // cau 3
        "Ta nói trước nhé: ai ký đơn là phải góp chút xu làm cầu, nhiều ít tuỳ may, cũng tuỳ túi tiền người ta. Không phải ai cũng vui vẻ ký đâu, khéo mà nhờ!"
    };

    /// <summary>Loi ket — da hoan thanh (du 3 chu ky).</summary>
    public static readonly string[] LOI_KET = new string[]
    {
        "Ta sẽ mang đơn lên Thành Phố ngay. Ba người ký đơn đã góp xu, còn cháu góp công chạy việc. Đây là phần của cháu.",
        "Mai kia cầu mới làm xong, ta sẽ khắc tên cháu lên thành cầu!",
        "À, Bếp Trưởng trên Thành Phố vừa nghe được một tin đồn ghê lắm, cứ đứng ngồi không yên. Cháu lên hỏi xem."
    };
}
