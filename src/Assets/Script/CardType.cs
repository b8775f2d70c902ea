/// <summary>
/// Card kinds: five attack values, three defense values and four magic effects.
/// </summary>
public enum CardType { 
  Attack1, 
  Attack2, 
  Attack3, 
  Attack5, 
  Attack10,

  Defense0, 
  DefenseMinus5, 
  DefenseMinus10,


  MagicSkip, MagicDraw2, MagicSet21, MagicReshuffle
}
