/// <summary>
/// Tier enum with explicit values 0 to 3; Thuong is the default.
/// </summary>
public enum SVBac
{
    Thuong = 0,  

    Kha = 1,  
    Hiem = 2,  

    Co = 3  

}
