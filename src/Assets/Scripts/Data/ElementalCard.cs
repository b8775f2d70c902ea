/*
 * Serializable value holder for one card (kind, element, number, magic kind, optional sprite) that
 * builds the card's on-screen name from those fields.
 */
using UnityEngine;
using System;

[Serializable]
public class ElementalCardData
{
    public ElementalCardType type;
    public ElementType element;
    public int number;
    public MagicType magicType;
    public Sprite cardSprite;

    public ElementalCardData(ElementalCardType t, ElementType e, int n, MagicType m, Sprite s = null)
    {
        type = t; element = e; number = n; magicType = m; cardSprite = s;
    }

    public string GetCardName()
    {
        if (type == ElementalCardType.Element)
        {
            // Any element other than Fire or Water gets the third label, and the result is that
            // label, a space, then the number.
            string elName = element == ElementType.Fire ? "LỬA" : element == ElementType.Water ? "NƯỚC" : "SÉT";
            return $"{elName} {number}";
        }
        else
        {
            if (magicType == MagicType.Reflect) return "PHẢN ĐÒN";
            if (magicType == MagicType.Double) return "NHÂN ĐÔI x2";
            if (magicType == MagicType.Skip) return "BỎ LƯỢT";
        }
        // Returned for non-element cards whose magic type is not Reflect, Double or Skip.
        return "UNKNOWN MAGIC";
    }
}
