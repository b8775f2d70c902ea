/// <summary>
/// Shape kinds: Quat 0, Duong 1 and Tron 2, explicitly numbered.
/// </summary>
public enum SVHinh
{
    Quat = 0,   
    Duong = 1,  
    Tron = 2,   
}
