/*
 * Decides whether a Runekeeper may work a recipe at a station by asking a gate delegate, in order,
 * about the station, then the recipe output's content tier, then each ingredient; the first answer
 * that is not Open ends the check, and that gate is reported as blocking.
 */
namespace Fenvelor.General;

using System;
using System.Collections.Generic;
using System.Linq;
using global::Fenvelor.Progression;
using UnityEngine;

internal static class GeneralGate
{
    /// <summary>
    /// Replaceable delegate, WorkGates.Check by default; every gate below is answered through it.
    /// </summary>
    internal static Func<Gate, GateState> Answer = WorkGates.Check;
    internal static bool Open(GameObject station, GeneralRecipe recipe, out string reason)
    {
        GateState state = Check(station, recipe, out Gate gate);
        // reason is null exactly when the state is Open.
        reason = state == GateState.Open ? null : WorkGates.Reason(gate, state); return state == GateState.Open;
    }
    internal static Gate Station(GameObject station) => new(WorkGates.Station(Utils.GetPrefabName(station)), null);
    internal static GateState Check(GameObject station, GeneralRecipe recipe, out Gate blocking)
    {
        blocking = default;
        // A missing station or a null recipe counts as Open, with a default blocking gate.
        return !station || recipe == null ? GateState.Open : Check(Station(station), recipe, out blocking);
    }
    internal static GateState Check(Gate station, GeneralRecipe recipe, out Gate blocking)
    {
        blocking = station; GateState state = Answer(station); if (state != GateState.Open || recipe == null) return state;
        ItemDrop output = recipe.Native ? recipe.Native.m_item : recipe.Output;
        Gate? content = output ? Content(output.gameObject.name, AllRecipesUnlocked) : null;
        // An output is content-gated only when it has a content tier and the AllRecipesUnlocked
        // global key is off.
        if (content is { } unlock && (state = Answer(blocking = unlock)) != GateState.Open) return state;
        // Each ingredient is checked as a Meadows-tier gate named by its prefab.
        foreach (string id in Ingredients(recipe)) if ((state = Answer(blocking = new(Tier.Meadows, id))) != GateState.Open) return state;
        return GateState.Open;
    }
    internal static Gate? Content(string output, Func<bool> allRecipesUnlocked)
    {
        Tier? restriction = WorkGates.ContentTier(output); return restriction is { } t && !allRecipesUnlocked() ? new Gate(t, null) : null;
    }
    /// <summary>
    /// A native recipe needing only one of its ingredients gates none of them; otherwise each
    /// resource with an item, not an upgrade resource and with an amount above 0 at quality 1 is
    /// counted once.
    /// </summary>
    internal static IEnumerable<string> Ingredients(GeneralRecipe recipe) => recipe == null ? Enumerable.Empty<string>() :
        recipe.Native ? (recipe.Native.m_requireOnlyOneIngredient ? Enumerable.Empty<string>() : recipe.Native.m_resources.Where(r => r != null && r.m_resItem && !r.m_upgraderResource && r.GetAmount(1) > 0).Select(r => r.m_resItem.gameObject.name).Distinct()) :
        recipe.Input ? new[] { recipe.Input.gameObject.name } : Enumerable.Empty<string>();
    internal static readonly Func<bool> AllRecipesUnlocked = () => ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllRecipesUnlocked);
}
