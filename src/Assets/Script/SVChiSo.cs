/// <summary>
/// Ten stat kinds numbered 0 to 9, starting at Cong = 0.
/// </summary>
public enum SVChiSo
{

    Cong = 0,  
    ChiMang,   
    HungTan,   
    Tam,       
    Nhanh,     
    Hut,       
    Mau,       
    Noi,       
    Giap,      
    Nhe        
}
