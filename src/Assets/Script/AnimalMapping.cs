/*
 * Serializable pairing of an animal ItemData with a GameObject prefab, editable in the inspector.
 */
using UnityEngine;

[System.Serializable]
public struct AnimalMapping
{

    public ItemData animalItem;


    public GameObject animalPrefab;
}
