/*
 * Declares station families, ports and task steps, plus an adapter interface that exposes a
 * station's recipes and plans its inputs and outputs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.General
{
    internal enum GeneralFamily { None, Craft, Smelter, Cooking, Fermenter, Hive, Sap, Incinerator }
    internal enum GeneralPort { Station, Chest, Ingredient, Fuel, Drop }
    internal enum GeneralStep { Idle, Source, Station, Collect, Deliver, ReturnInputs, Craft, Recover, Dropping, Dead, Configure }

    /// <summary>
    /// Each planning method reports failure through its bool result; PlanInput also gives a reason.
    /// </summary>
    internal interface IGeneralStationAdapter
    {
        GeneralFamily Family { get; }
        IReadOnlyList<GeneralRecipe> Recipes { get; }
        string Readiness(GeneralRecipe recipe);
        float OutputUrgency { get; }
        bool PlanInput(GeneralPort port, ItemDrop.ItemData item, out GeneralInput input, out string reason);
        bool PlanOutput(GeneralTask task, out GeneralExtraction output);
    }
}
