/*
 * Pet rarity letters C, B, A and S, valued 0 to 3.
 */
using UnityEngine;

public enum PetRarity { C, B, A, S }
