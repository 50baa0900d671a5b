/*
 * Declares a four-value gate state enum and an eight-value tier enum.
 */
using UnityEngine;

namespace Fenvelor.Progression
{
    internal enum GateState
    {
        Open,
        Waiting,
        TierLocked,
        NotObtained
    }

    internal enum Tier
    {
        /// <summary>
        /// Starting at one leaves default(Tier), zero, without a named member.
        /// </summary>
        Meadows = 1,
        BlackForest = 2,
        Swamp = 3,
        Mountains = 4,
        Plains = 5,
        Mistlands = 6,
        Ashlands = 7,
        DeepNorth = 8
    }
}
