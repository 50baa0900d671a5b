using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.Farming;

namespace Fenvelor.Building
{
    // Lets the eligible chests on the hammer's menu be placed without a crafting station.
    internal static class ChestStations
    {
        internal static void Start()
        {
            // Unsubscribing first keeps a second Start from registering Free twice.
            Stop();
            PieceManager.OnPiecesRegistered += Free;
        }

        internal static void Stop()
        {
            PieceManager.OnPiecesRegistered -= Free;
        }

        private static void Free()
        {
            var hammer = PieceManager.Instance.GetPieceTable("Hammer");
            // Free(null) returns 0, so counting before the null check is harmless.
            int freed = Free(hammer);
            if (!hammer) { Jotunn.Logger.LogWarning("Fenvelor: Hammer piece table not found; chests still need a workbench."); return; }
            if (freed > 0) Jotunn.Logger.LogInfo($"Fenvelor: {freed} chests placeable without a workbench.");
        }

        // Clears the crafting station of every eligible chest in the table and returns how
        // many were cleared. A chest already cleared is not counted again.
        internal static int Free(PieceTable pieces)
        {
            int freed = 0;
            if (!pieces || pieces.m_pieces == null) return freed;
            foreach (var prefab in pieces.m_pieces)
            {
                var piece = prefab ? prefab.GetComponent<Piece>() : null;
                // A prefab without a Container passes null to Eligible.
                if (piece && piece.m_craftingStation && FarmStorage.Eligible(prefab.GetComponent<Container>()))
                {
                    // This changes the prefab's own Piece, so every later placement of that prefab
                    // needs no station, whatever table it comes from.
                    piece.m_craftingStation = null;
                    freed++;
                }
            }
            return freed;
        }
    }
}
