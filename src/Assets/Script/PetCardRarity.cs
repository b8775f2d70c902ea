/*
 * Pet card rarity tiers with explicit values 0 to 4.
 */
using UnityEngine;

public enum PetCardRarity
{

    Trang = 0,

    Xanh = 1,

    Vang = 2,

    Cam = 3,

    Do = 4
}
