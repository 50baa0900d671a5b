/*
 * Opens the worker's inventory view by handing the worker straight to FarmInventoryPanel.Open.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Fenvelor.Planting;

namespace Fenvelor.Farming;

static internal class FarmWorkerInventoryPanel
{
    internal static void Open(FarmSpirit worker)
    {
        FarmInventoryPanel.Open(worker);
    }
}
