/// <summary>
/// Elemental card categories, Element or Magic, and magic effects with a None default.
/// </summary>
public enum ElementalCardType
{
    Element,
    Magic
}
public enum MagicType
{
    None,

    Reflect,    
    Double,     
    Skip        
}
