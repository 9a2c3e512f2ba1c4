/*
 * Builds compiled delegates that read properties of an InventoryGui's private m_selectedRecipe
 * field, so callers get the selected craft's recipe or item without per-call reflection.
 */
using System;
using System.Linq.Expressions;
using HarmonyLib;

namespace AllaRio.CoreInventory;

public static class CraftSelection
{
    static Func<InventoryGui, T> Compile<T>(string property)
    {
        var gui = Expression.Parameter(typeof(InventoryGui), "gui");
        // The expression is gui.m_selectedRecipe.<property>, and it is built and compiled once
        // when the static fields initialize.
        return Expression.Lambda<Func<InventoryGui, T>>(Expression.Property(Expression.Field(gui, AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe")), property), gui).Compile();
    }
    public static readonly Func<InventoryGui, Recipe> Recipe = Compile<Recipe>("Recipe");
    public static readonly Func<InventoryGui, ItemDrop.ItemData> Item = Compile<ItemDrop.ItemData>("ItemData");
}
