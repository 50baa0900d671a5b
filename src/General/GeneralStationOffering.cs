/*
 * Makes a station respond only to its offering item: plain interaction does nothing, using that
 * item goes to GeneralPatches.TryOffering, and hover shows the station's name.
 */
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.General;

internal sealed class GeneralStationOffering : MonoBehaviour, Interactable, Hoverable
{
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => item?.m_dropPrefab && item.m_dropPrefab.name == "Fenvelor_GeneralOffering"
        && GeneralPatches.TryOffering(gameObject, user, item);
    public string GetHoverName() => GeneralStations.Name(gameObject);
    public float GetHoverOffset() => 0f;
    public string GetHoverText() => GetHoverName();
}
