using UnityEngine;

namespace Fenvelor.Building
{
    /// <summary>The parts of the game's own placement rules that need no placement ray.</summary>
    internal static class PlanRules
    {
        internal enum Block
        {
            None,
            NoBuild,
            Ward,
            Dungeon,
        }

        /// <summary>
        /// The rules are checked in this order, and only the first one broken is reported.
        /// </summary>
        internal static Block At(Piece piece, Vector3 at)
        {
            if (Location.IsInsideNoBuildLocation(at))
            {
                return Block.NoBuild;
            }

            // Only a piece that is itself a ward checks with its own radius and in ward mode; any
            // other piece checks a single point.
            PrivateArea ward = piece ? piece.GetComponent<PrivateArea>() : null;
            if (!WardAllows(at, ward ? ward.m_radius : 0.0f, ward))
            {
                return Block.Ward;
            }

            if (piece && !piece.m_allowedInDungeons && InDungeon(at))
            {
                return Block.Dungeon;
            }

            return Block.None;
        }

        /// <summary>The game's own check, for where feet are rather than a cursor.</summary>
        /// <remarks>Only ownership is judged here: a protected spot is the game's call when
        /// a piece is actually placed, and a plan asked of a single position says less.</remarks>
        internal static bool WardAllows(Vector3 at, float radius, bool wardCheck)
        {
            // With no enabled ward covering the point, building is allowed.
            bool inAnArea = false;
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (!area || !area.IsEnabled() || !area.IsInside(at, radius))
                {
                    continue;
                }

                // A ward check is about the spot, so it tests each ward here; a build
                // check is about using it, where any one of your wards lets you.
                if (wardCheck)
                {
                    if (!area.HaveLocalAccess())
                    {
                        return false;
                    }

                    continue;
                }

                if (area.HaveLocalAccess())
                {
                    return true;
                }
                // Covered by a ward without access: refused unless a later ward grants it.
                inAnArea = true;
            }

            return !inAnArea;
        }

        internal static bool InDungeon(Vector3 at)
        {
            if (!Character.InInterior(at))
            {
                return false;
            }

            // Either the environment's interior override or the dungeon-build world key lifts the
            // ban.
            bool overridden = EnvMan.instance != null && EnvMan.instance.CheckInteriorBuildingOverride();
            bool dungeonBuild = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild);
            return !overridden && !dungeonBuild;
        }

        /// <summary>How many of a group of plans can't be built where they stand.</summary>
        internal static string Words(Block block, int count)
        {
            string thing = count == 1 ? "1 piece" : count + " pieces";
            switch (block)
            {
                case Block.NoBuild:
                    return thing + " would be where building isn't allowed (shown red)";
                case Block.Ward:
                    return thing + " would be inside a ward you can't use (shown red)";
                case Block.Dungeon:
                    return thing + " can't be built in here (shown red)";
                default:
                    return thing + " would be where you can't build (shown red)";
            }
        }
    }
}
