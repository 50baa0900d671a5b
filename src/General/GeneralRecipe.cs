/*
 * Describes one conversion (output, inputs, amounts, family and linked native recipe) and turns it
 * into display text; the second type pairs a prefab name with an amount and an optional quality.
 */
using System;
using UnityEngine;
using NativeRecipe = global::Recipe;

namespace Fenvelor.General;

internal sealed class GeneralRecipe
{
    internal string Id;
    internal ItemDrop Output;
    internal ItemDrop Input;
    internal string Ingredient = "";
    internal ItemDrop[] InputOptions = Array.Empty<ItemDrop>();
    internal int Amount = 1;
    internal int InputAmount = 1;
    internal NativeRecipe Native;
    internal GeneralFamily Family;
    internal bool RecordsCrafter;
    internal bool FullDurability;

    internal bool DestroyAll => Family == GeneralFamily.Incinerator && Id == "obliterate:all";
    internal bool AllWood => Family == GeneralFamily.Smelter && Id == "smelt:allwood";
    /// <summary>
    /// Uses the prefab name when localization is not available, and Id when there is no Output.
    /// </summary>
    internal string Name => Output ? Localization.instance?.Localize(Output.m_itemData.m_shared.m_name) ?? Output.name : Id;
    /// <summary>
    /// Checked in order: all-wood coal, destroy-all, other incinerator entries, smelter with an
    /// input (giving "Name from InputName"), hive or sap collection, otherwise plain Name.
    /// </summary>
    internal string Label => AllWood ? "Coal from all wood" : DestroyAll ? "Destroy all" : Family == GeneralFamily.Incinerator ? "Obliterate " + ItemName(Input) : Family == GeneralFamily.Smelter && Input ? Name + " from " + ItemName(Input) : Family == GeneralFamily.Hive || Family == GeneralFamily.Sap ? "Collect " + Name : Name;

    internal static string ItemName(ItemDrop item)
    {
        // A missing item yields an empty string.
        return item ? Localization.instance?.Localize(item.m_itemData.m_shared.m_name) ?? item.name : "";
    }
}

internal sealed class GeneralRequirement
{
    internal string Prefab;
    internal int Amount;
    internal int Quality = -1;

    internal GeneralRequirement(string prefab, int amount, int quality = -1)
    {
        Prefab = prefab;
        Amount = amount;
        Quality = quality;
    }
}
