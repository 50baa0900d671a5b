/*
 * Adapts a station GameObject to IGeneralStationAdapter by passing each member, together with the
 * wrapped object, to static GeneralStations or GeneralRecipes calls. It keeps no state beyond that
 * reference.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.General;

internal sealed class NativeGeneralStation : IGeneralStationAdapter
{
    /// <summary>
    /// Set once by the constructor and never checked for null here.
    /// </summary>
    private readonly GameObject station;

    internal NativeGeneralStation(GameObject station)
    {
        this.station = station;
    }

    /// <summary>
    /// Family, Recipes and OutputUrgency are computed again on every access, not cached.
    /// </summary>
    public GeneralFamily Family => GeneralStations.Family(station);
    public IReadOnlyList<GeneralRecipe> Recipes => GeneralRecipes.For(station);

    public string Readiness(GeneralRecipe recipe)
    {
        return GeneralStations.Readiness(station, recipe);
    }

    public float OutputUrgency => GeneralStations.OutputUrgency(station);

    public bool PlanInput(GeneralPort port, ItemDrop.ItemData item, out GeneralInput input, out string reason)
    {
        return GeneralStations.PlanInput(station, port, item, out input, out reason);
    }

    public bool PlanOutput(GeneralTask task, out GeneralExtraction output)
    {
        return GeneralStations.PlanOutput(station, task, out output);
    }
}
