/*
 * Registers the Skald's lectern as a hammer piece once the vanilla prefabs exist. Start subscribes
 * Register and FreeStation to Jotunn events, and Register unsubscribes itself before building the
 * piece. The piece comes from CustomPiece, gets its scripts stripped, a new visual, a cleared
 * crafting station and the SkaldLectern script, and is then handed to PieceManager. FreeStation
 * clears the station a second time on the prefab found by name after pieces are registered.
 * Failures are logged, not thrown.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Guide
{
    // Built on a copy of the vanilla cartography table (or a plain pole when that is
    // missing): the copy loses its map table, switch and guide point scripts and its
    // crafting station, and gets the lectern's own look and script.
    internal static class LecternRegistration
    {
        private const string Model = "piece_cartographytable";
        private const string Fallback = "wood_pole";

        private static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // GetPrefab's result is tested with Unity's object truth check, so a missing table
                // falls back to the pole.
                string model = PrefabManager.Instance.GetPrefab(Model) ? Model : Fallback;
                var piece = new CustomPiece(LecternCatalog.Prefab, model, new PieceConfig
                {
                    Name = LecternCatalog.Name,
                    Description = "Read it to see what each biome opens and a checklist of what to do next.",
                    PieceTable = "Hammer",
                    Category = "Misc",
                    Enabled = true,
                    Requirements = new[]
                    {
                        new RequirementConfig("Wood", 5, 0, true),
                        new RequirementConfig("Stone", 3, 0, true)
                    }
                });
                GameObject prefab = piece.PiecePrefab;
                Strip(prefab);
                BlenderPieceVisual.Install(prefab, BlenderPieceVisual.SkaldLectern);
                prefab.GetComponent<Piece>().m_craftingStation = null;
                prefab.AddComponent<SkaldLectern>();
                // A refused piece is turned into an exception so it reaches the same error log as
                // any other failure.
                if (!PieceManager.Instance.AddPiece(piece)) throw new InvalidOperationException("Skald's lectern registration failed");
                if (model != Model)
                    Jotunn.Logger.LogWarning($"Fenvelor: {Model} not found; {LecternCatalog.Name} stands on a plain pole.");
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogError("Fenvelor Skald's lectern registration failed: " + error);
            }
        }

        // Removes the table's map table, switch and guide point scripts.
        internal static void Strip(GameObject prefab)
        {
            // Passing true includes inactive children. DestroyImmediate removes the components at
            // once, before Register goes on configuring the prefab.
            foreach (var script in prefab.GetComponentsInChildren<MapTable>(true))
                UnityEngine.Object.DestroyImmediate(script);
            foreach (var script in prefab.GetComponentsInChildren<Switch>(true))
                UnityEngine.Object.DestroyImmediate(script);
            foreach (var marker in prefab.GetComponentsInChildren<GuidePoint>(true))
                UnityEngine.Object.DestroyImmediate(marker);
        }

        internal static void Start()
        {
            // Unsubscribing first means repeated Start calls leave exactly one subscription per
            // event.
            Stop();
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            PieceManager.OnPiecesRegistered += FreeStation;
        }

        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            PieceManager.OnPiecesRegistered -= FreeStation;
        }

        // Clears the crafting station on the registered prefab as well.
        private static void FreeStation()
        {
            var prefab = PrefabManager.Instance.GetPrefab(LecternCatalog.Prefab);
            // If no prefab by that name exists, the method does nothing.
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece) piece.m_craftingStation = null;
        }
    }
}
