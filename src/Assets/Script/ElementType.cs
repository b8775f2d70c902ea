/// <summary>
/// Elements Fire, Water and Lightning, with None as the zero default.
/// </summary>
public enum ElementType { 
  None, 
  Fire, 
  Water, 
  Lightning 
}
