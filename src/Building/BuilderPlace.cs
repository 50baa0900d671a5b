using System;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;

namespace Fenvelor.Building
{
    // Turns a plan into the real piece it stands for, and hands the plan's creator on to
    // that piece.
    internal static class BuilderPlace
    {
        // Instantiates the plan's prefab at the plan's position and rotation, and records
        // the operation and the build time on the new piece's ZDO.
        internal static GameObject Piece(BuildPlan plan, Guid operation)
        {
            // A plan whose piece prefab is unknown in this world cannot be built, so null is
            // returned and nothing is spawned.
            GameObject prefab = plan.Prefab;
            if (!prefab) return null;

            Vector3 position = plan.transform.position;
            Quaternion rotation = plan.transform.rotation;
            ZDO src = plan.View.GetZDO();

            GameObject built;
            // The flag is on only for this one Instantiate; finally turns it off even if
            // Instantiate throws, so later instantiations are unaffected.
            TerrainModifier.SetTriggerOnPlaced(true);
            try { built = UnityEngine.Object.Instantiate(prefab, position, rotation); }
            finally { TerrainModifier.SetTriggerOnPlaced(false); }
            var nview = built ? built.GetComponent<ZNetView>() : null;
            // A piece without a valid network view cannot carry the records below, so it is
            // destroyed rather than left in the world.
            if (!nview || !nview.IsValid())
            {
                if (built) UnityEngine.Object.Destroy(built);
                return null;
            }

            ZDO fresh = nview.GetZDO();
            // "N" writes the operation as 32 hex digits without hyphens.
            fresh.Set("fenvelor.builder.placed.v1", operation.ToString("N"));
            fresh.Set("rb_builder_built_at", BuilderNetwork.Now);

            // The piece belongs to whoever made the plan.
            long creator = src.GetLong(ZDOVars.s_creator, 0L);
            int creatorIndex = src.GetInt(ZDOVars.s_creatorIndex, -1);
            var piece = built.GetComponent<Piece>();
            // A creator of 0 means the plan recorded none, and the piece keeps what Instantiate
            // gave it.
            if (piece && creator != 0L)
            {
                piece.m_creator = creator;
                piece.m_creatorPlatformUserIDIndex = creatorIndex;
                fresh.Set(ZDOVars.s_creator, creator);
                fresh.Set(ZDOVars.s_creatorIndex, creatorIndex, false);
            }

            // A ward is set up under the name of the plan's creator.
            built.GetComponent<PrivateArea>()?.Setup(src.GetString("rb_plan_creator", ""));

            built.GetComponent<WearNTear>()?.OnPlaced();
            built.GetComponent<ItemDrop>()?.MakePiece(true);

            // Everything else that reacts to being placed, except harvest pieces.
            foreach (var placed in built.GetComponents<IPlaced>())
            {
                // Each component runs under its own try, so one failure neither skips the rest nor
                // stops the piece being returned.
                if (placed is Piece p && p.m_harvest) continue;
                try { placed.OnPlaced(); }
                catch (Exception e) { Jotunn.Logger.LogWarning($"Fenvelor builder: OnPlaced of {prefab.name} failed: {e.Message}"); }
            }

            return built;
        }
    }
}
