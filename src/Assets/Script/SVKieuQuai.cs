/// <summary>
/// Two monster attack styles: Chem = 0 and Ban = 1.
/// </summary>
public enum SVKieuQuai
{
    Chem = 0,   
    Ban = 1,    
}
