using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Một công thức nấu ăn: các nguyên liệu (lặp một món = cần nhiều cái) → món ăn.</summary>
[Serializable]
public class Recipe
{
    public List<ItemData> requiredIngredients = new List<ItemData>();
    public ItemData resultItem;
}

/// <summary>Sổ công thức nấu ăn (Resources/RecipeDatabase): server khớp nồi với công thức, Cookbook hiển thị.</summary>
[CreateAssetMenu(fileName = "RecipeDatabase", menuName = "GameData/Sổ công thức nấu ăn")]
public class RecipeDatabase : ScriptableObject
{
    public List<Recipe> allRecipes = new List<Recipe>();

    private static RecipeDatabase instance;

    /// <summary>Sổ nạp từ Resources/RecipeDatabase (null nếu không có).</summary>
    public static RecipeDatabase Instance
    {
        get
        {
            if (instance == null) instance = Resources.Load<RecipeDatabase>("RecipeDatabase");
            return instance;
        }
    }
}
