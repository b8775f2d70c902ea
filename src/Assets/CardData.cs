/*
 * Plain serializable card record holding type, name, description, icon and count.
 */
using UnityEngine;

[System.Serializable]
public class CardData
{
    public CardType type;
    public string cardName;
    public string description;
    public Sprite icon;
    /// <summary>
    /// Starts at one unless set otherwise.
    /// </summary>
    public int quantity = 1;
}
