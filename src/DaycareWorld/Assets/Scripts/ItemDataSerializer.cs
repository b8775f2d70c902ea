/*
 * Sends an ItemData over FishNet as its asset name, with an empty string standing for null; the
 * reader rebuilds it by loading "Items/" plus that name from Resources.
 */
using System;
using FishNet.Serializing;
using UnityEngine;

public static class ItemDataSerializer {
	public static void WriteItemData(this Writer writer, ItemData value) {
		if (value == null) {
			writer.WriteString("");
		} else {
			writer.WriteString(value.name);
		}
	}
	public static ItemData ReadItemData(this Reader reader) {
		string itemName = reader.ReadStringAllocated();
		if (string.IsNullOrEmpty(itemName)) return null;
		ItemData data = Resources.Load<ItemData>("Items/" + itemName);
		if (data == null) {
			// When the Resources path misses, any loaded ItemData whose asset name or itemName
			// matches, ignoring case, is returned instead.
			ItemData[] all = Resources.FindObjectsOfTypeAll<ItemData>();
			foreach (var d in all) {
				if (d.name.Equals(itemName, StringComparison.OrdinalIgnoreCase) || d.itemName.Equals(itemName, StringComparison.OrdinalIgnoreCase)) {
					return d;
				}
			}
		}
		return data;
	}
}
