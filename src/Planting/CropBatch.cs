/*
 * Holds a single constant giving the task count per worker for crop batches.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class CropBatch
    {
        internal const int TasksPerWorker = 16;
    }
}
