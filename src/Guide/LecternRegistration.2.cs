using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Guide;

/// <summary>
/// The Skald's lectern. Its model is the cartography table already in the game: the model only, never <see cref="MapTable"/>, so nothing here can open the world-map screen. With no interaction at all it would stand inert, so it has one: read it, to see what each biome opens and a checklist of what to do next.
/// </summary>
internal static class LecternRegistration
{
    private const string Model = "piece_cartographytable";
    private const string Fallback = "wood_pole";

    internal static void Start()
    {
        // Unhooking first means calling Start twice cannot subscribe the handlers twice.
        Stop();
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        PieceManager.OnPiecesRegistered += FreeStation;
    }

    internal static void Stop()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        PieceManager.OnPiecesRegistered -= FreeStation;
    }

    private static void Register()
    {
        // Unsubscribing before the work means the piece is registered only once, even if the event
        // fires again or the body throws.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        try
        {
            // A plain pole is in the vanilla set, so the piece can always be placed; the cartography table only replaces it when present.
            string model = PrefabManager.Instance.GetPrefab(Model) ? Model : Fallback;
            var lectern = new CustomPiece(LecternCatalog.Prefab, model, new PieceConfig
            {
                Name = LecternCatalog.Name, Description = "Read it to see what each biome opens and a checklist of what to do next.", PieceTable = "Hammer", Category = "Misc", Enabled = true,
                Requirements = new[] { new RequirementConfig("Wood", 5, 0, true), new RequirementConfig("Stone", 3, 0, true) },
            });
            GameObject prefab = lectern.PiecePrefab;
            Strip(prefab);
            BlenderPieceVisual.Install(prefab, BlenderPieceVisual.SkaldLectern);
            // The copied table's crafting-station requirement is cleared so the lectern can be
            // built anywhere.
            prefab.GetComponent<Piece>().m_craftingStation = null;
            prefab.AddComponent<SkaldLectern>();
            // AddPiece returning false is turned into an exception so it reaches the same error
            // log as any other failure here.
            if (!PieceManager.Instance.AddPiece(lectern)) throw new System.InvalidOperationException("Skald's lectern registration failed");
            if (model != Model) Jotunn.Logger.LogWarning("Fenvelor: " + Model + " not found; Skald's lectern stands on a plain pole.");
        }
        catch (System.Exception e) { Jotunn.Logger.LogError("Fenvelor Skald's lectern registration failed: " + e); }
    }

    /// <summary>Removes the cartography table's own behaviour, which a lectern must not inherit: its <see cref="MapTable"/>, <see cref="Switch"/> and <see cref="GuidePoint"/> components.</summary>
    internal static void Strip(GameObject prefab)
    {
        foreach (var greybeard in prefab.GetComponentsInChildren<MapTable>(true)) Object.DestroyImmediate(greybeard);
        foreach (var toggle in prefab.GetComponentsInChildren<Switch>(true)) Object.DestroyImmediate(toggle);
        foreach (var point in prefab.GetComponentsInChildren<GuidePoint>(true)) Object.DestroyImmediate(point);
    }

    /// <summary>
    /// Piece registration runs again after Register, so the station is cleared on the registered
    /// prefab as well.
    /// </summary>
    private static void FreeStation()
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(LecternCatalog.Prefab);
        var piece = prefab ? prefab.GetComponent<Piece>() : null;
        if (piece) piece.m_craftingStation = null;
    }
}

/// <summary>
/// Reading the lectern is <see cref="Interactable"/> and opens its window for the local player. The lectern keeps no state of its own.
/// </summary>
internal sealed class SkaldLectern : MonoBehaviour, Hoverable, Interactable
{
    internal ZNetView View;

    private void Awake() { View = GetComponent<ZNetView>(); }

    public string GetHoverName() => LecternCatalog.Name;

    public float GetHoverOffset() => 1f;

    /// <summary>The keybind is spelled as a token: the game localizes it against the player's own bindings, so rebinding the key changes what this prompt names.</summary>
    public string GetHoverText() => Localization.instance.Localize(LecternCatalog.Name + "\n[<color=yellow><b>$KEY_Use</b></color>] Read");

    /// <summary>Only the local player's read of a placed lectern opens the window.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A held key, another player's use, an object without a valid network view or a placement
        // ghost does nothing.
        if (hold || user != Player.m_localPlayer || !View || !View.IsValid() || View.m_ghost) return false;
        LecternWindow.Open(this);
        return true;
    }

    /// <summary>
    /// Using an item on the lectern is always refused.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
