/*
 * Registers a workbench recipe turning any one of twelve fish into 40 bait, and patches the
 * requirement check so the recipe cannot be discovered until bait is already a known material.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Fishing;

/// <summary>Starter bait and its twelve-fish education. It is never inferred from inventory.</summary>
internal static class FishingBait
{
  internal const string RecipeName="Recipe_Fenvelor_FishingBait";
  internal const string Bait="FishingBait";
  internal const string BaitName="$item_fishingbait";
  internal const string Station="piece_workbench";
  internal const int Amount=40;
  internal const int FishPerCraft=1;
  internal static readonly string[]Fish={
    "Fish1","Fish2","Fish5","Fish6",
    "Fish3","Fish8","Fish4_cave","Fish7",
    "Fish12","Fish9","Fish11","Fish10"
  };
  static Harmony patches;
  /// <summary>
  /// RequireOnlyOneIngredient makes the twelve requirements alternatives, each costing 1 fish.
  /// </summary>
  internal static CustomRecipe Recipe()=>new(new RecipeConfig
  {
    Name=RecipeName,Item=Bait,Amount=Amount,CraftingStation=Station,
    MinStationLevel=1,Enabled=true,RequireOnlyOneIngredient=true,
    Requirements=Fish.Select(f=>new RequirementConfig(f,FishPerCraft,0,true)).ToArray()
  });
  internal static void Register()
  {
    // Throws when the item manager rejects the recipe.
    if(!ItemManager.Instance.AddRecipe(Recipe()))throw new InvalidOperationException("Fishing bait recipe registration failed");
  }
  /// <summary>
  /// Blocks only the discovery check for this recipe, and only until bait is known; ordinary
  /// crafting checks pass unchanged.
  /// </summary>
  internal static bool Learnable(string recipeName,bool discover,bool baitKnown)=>!discover||recipeName!=RecipeName||baitKnown;
  internal static void StartPatches()
  {
    StopPatches();patches=new("com.calnotro.fenvelor.fishing.bait");
    patches.Patch(AccessTools.Method(typeof(Player),nameof(Player.HaveRequirements),new[]{typeof(Recipe),typeof(bool),typeof(int),typeof(int)}),postfix:new(typeof(FishingBait),nameof(AfterHaveRequirements)));
  }
  internal static void StopPatches(){patches?.UnpatchSelf();patches=null;}
  /// <summary>
  /// Can only turn a true result false, never grant requirements.
  /// </summary>
  static void AfterHaveRequirements(Player __instance,Recipe __0,bool __1,ref bool __result)
  {if(__result&&__0&&!Learnable(__0.name,__1,__instance.m_knownMaterial.Contains(BaitName)))__result=false;}
}
