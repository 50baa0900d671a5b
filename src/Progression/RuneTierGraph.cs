/*
 * Declares gate states and progression tiers, the tiers numbered 1 to 8 in ascending order.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Progression
{
    internal enum GateState { Open, Waiting, TierLocked, NotObtained }
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no named tier.
    /// </summary>
    internal enum Tier
    {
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
