/*
 * Declares the enums and the interface that describe a General's station work: the family of
 * station it serves, the ports items pass through, the steps of its task, and what an adapter for
 * each station type must answer.
 */
using System.Collections.Generic;

namespace Fenvelor.General
{
    internal enum GeneralFamily
    {
        /// <summary>
        /// As the first member, None is the enum's zero value, so an unset family reads as None.
        /// </summary>
        None,
        Craft,
        Smelter,
        Cooking,
        Fermenter,
        Hive,
        Sap,
        Incinerator
    }

    internal enum GeneralPort
    {
        Station,
        Chest,
        Ingredient,
        Fuel,
        Drop
    }

    internal enum GeneralStep
    {
        Idle,
        Source,
        Station,
        Collect,
        Deliver,
        ReturnInputs,
        Craft,
        Recover,
        Dropping,
        Dead,
        Configure
    }

    internal interface IGeneralStationAdapter
    {
        GeneralFamily Family { get; }
        IReadOnlyList<GeneralRecipe> Recipes { get; }
        string Readiness(GeneralRecipe recipe);
        float OutputUrgency { get; }
        /// <summary>
        /// Both planners report success as a bool and return their plan through out parameters;
        /// PlanInput also returns a reason string.
        /// </summary>
        bool PlanInput(GeneralPort port, ItemDrop.ItemData item, out GeneralInput input, out string reason);
        bool PlanOutput(GeneralTask task, out GeneralExtraction output);
    }
}
