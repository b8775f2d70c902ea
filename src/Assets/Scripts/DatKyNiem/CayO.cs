/// <summary>Một cây đang lên — một dòng của bảng cây.</summary>
public class CayO
{
   public const byte DA_CUOC = 1;   // đất vừa xới, gieo là mọc
   public const byte DANG_TRONG = 2; // lên dần; `giaiDoan` + `moc` tự đếm theo giờ

   public byte giaiDoan;
   /// <summary>
   /// Cleared on every stage advance, so each stage needs a fresh watering.
   /// </summary>
   public bool tuoi;
   public double moc;        // epoch giây của lần lên gần nhất
   public byte trangThai = DA_CUOC;
   public string hat = "";
   public string nguoiGieo = "";
}
