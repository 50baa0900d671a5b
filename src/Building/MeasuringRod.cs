/*
 * Harmony patches on Player turn the hammer's placement flow into plan placement for the local
 * player holding the rod. SetPlaceMode refreshes the rod's table from the hammer's,
 * HaveRequirements is answered by whether the piece is known, and UpdatePlacementGhost is followed
 * by a support check. TryPlacePiece is replaced by BuildPlan.Create, and PlacePiece is skipped
 * outright. Ghost writes the shared fields unsupported, noStation and ghostSupport on each ghost
 * update, and Place forces such an update before reading them. Start registers the table and
 * applies the patches; Stop removes the patches and clears the cached table and ghost.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Building
{
    // A tool that places build plans instead of pieces. Its table is a copy of the
    // Hammer's, so selection, categories and the placement ghost behave as they do with a
    // hammer. While it is held, a piece only has to be known rather than paid for, a ghost
    // is only valid where the piece would be supported, and placing makes a plan for a
    // Stonelayer to build.
    internal static class MeasuringRod
    {
        /// <summary>
        /// Start registers a table under this name and Table() looks it up by the same name.
        /// </summary>
        internal const string TableName = "Fenvelor_RodPieces";
        internal const string NoSupport = "Nothing would hold this up here";

        private static Harmony harmony;
        private static PieceTable table;
        /// <summary>
        /// Together with ghostColliders, this caches the colliders of the current placement ghost;
        /// the set is rebuilt only when a different ghost object turns up.
        /// </summary>
        private static GameObject cachedGhost;
        private static HashSet<Collider> ghostColliders;
        // Whether the ghost was refused for lack of support, so a refused placement can
        // say so.
        private static bool unsupported;
        // The station a piece placed from the rod is still waiting on, so the player who
        // places it is told so.
        private static string noStation;
        /// <summary>
        /// A cached list of planned stations; plannedAt set to -1 forces the next Planned() call to
        /// re-read it.
        /// </summary>
        private static List<BuilderNeeds.Source> planned;
        /// <summary>
        /// The support measured by the last Ghost run, or the material's maximum for pieces that
        /// need none; Place passes it to the new plan as its first recorded support.
        /// </summary>
        private static float ghostSupport;
        private static float plannedAt = -1f;

        internal static void Start()
        {
            // If any patch throws, Stop unpatches whichever ones were already applied, so the rod
            // is either fully patched or not at all.
            try
            {
                PieceManager.Instance.AddPieceTable(new CustomPieceTable(TableName,
                    new PieceTableConfig { UseCategories = true, UseCustomCategories = false }));

                harmony = new Harmony("com.calnotro.fenvelor.measuringrod");
                harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetPlaceMode)),
                    prefix: new HarmonyMethod(typeof(MeasuringRod), nameof(SetPlaceMode)));
                // HaveRequirements has overloads, so the parameter types pick the one taking a
                // Piece and a RequirementMode.
                harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) }),
                    prefix: new HarmonyMethod(typeof(MeasuringRod), nameof(Requirements)));
                harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost)),
                    postfix: new HarmonyMethod(typeof(MeasuringRod), nameof(Ghost)));
                harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece)),
                    prefix: new HarmonyMethod(typeof(MeasuringRod), nameof(Place)));
                harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.PlacePiece)),
                    prefix: new HarmonyMethod(typeof(MeasuringRod), nameof(NeverReal)));
            }
            catch (System.Exception e)
            {
                Stop();
                Jotunn.Logger.LogError($"Fenvelor measuring rod unavailable: {e}");
            }
        }

        internal static void Stop()
        {
            // UnpatchSelf removes only the patches made under this Harmony instance's id.
            try { harmony?.UnpatchSelf(); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning($"Measuring rod unpatch failed: {e}"); }
            harmony = null;
            table = null;
            cachedGhost = null;
            ghostColliders = null;
        }

        internal static PieceTable Table()
        {
            // The Unity null check re-fetches the table if the cached one was destroyed.
            if (!table) table = PieceManager.Instance.GetPieceTable(TableName);
            return table;
        }

        internal static bool IsRod(ItemDrop.ItemData item)
            => item != null && item.m_dropPrefab && item.m_dropPrefab.name == "Fenvelor_MeasuringRod";

        /// <summary>
        /// Only the local player counts, so placement by any other Player instance passes through
        /// the patches unchanged.
        /// </summary>
        internal static bool Held(Player player)
            => player && player == Player.m_localPlayer && !player.IsDead() && IsRod(player.GetRightItem());

        private static PieceTable Hammer()
            => ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;

        internal static bool InHammer(string prefab)
        {
            var hammer = Hammer();
            if (!hammer || string.IsNullOrEmpty(prefab)) return false;
            foreach (var p in hammer.m_pieces)
                if (p && p.name == prefab) return true;
            return false;
        }

        // The names of every piece the hammer's menu offers.
        internal static HashSet<string> HammerNames()
        {
            var hammer = Hammer();
            return hammer ? new HashSet<string>(hammer.m_pieces.Where(p => p).Select(p => p.name)) : new HashSet<string>();
        }

        internal static void Sync()
        {
            var ours = Table();
            var hammer = Hammer();
            if (!ours || !hammer) return;

            // A new list, so later changes to the rod's table never alter the hammer's own list;
            // null entries are dropped. If blueprints fail to load, the menu keeps just the
            // hammer's pieces.
            ours.m_pieces = new List<GameObject>(hammer.m_pieces.Where(p => p));
            try { ours.m_pieces.AddRange(Blueprints.MenuPieces()); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning($"Blueprints left out of the rod's menu: {e}"); }
            ours.m_categories = new List<Piece.PieceCategory>(hammer.m_categories);
            ours.m_categoryLabels = new List<string>(hammer.m_categoryLabels);
            ours.m_canRemovePieces = true;
            ours.m_canRemoveFeasts = false;
            ours.m_skill = Skills.SkillType.None;

            // These arrays only ever grow to the hammer's length, so the existing selection
            // survives when they are already long enough.
            if (ours.m_selectedPiece.Length < hammer.m_selectedPiece.Length)
                ours.m_selectedPiece = new Vector2Int[hammer.m_selectedPiece.Length];
            if (ours.m_lastSelectedPiece.Length < hammer.m_lastSelectedPiece.Length)
                ours.m_lastSelectedPiece = new Vector2Int[hammer.m_lastSelectedPiece.Length];
        }

        // Refreshes the rod's table from the hammer's whenever the local player switches to it.
        private static void SetPlaceMode(Player __instance, PieceTable __0)
        {
            // __0 is the table being switched to; switching to any other table leaves the rod's
            // alone.
            if (__0 && __0 == Table() && __instance == Player.m_localPlayer)
                Sync();
        }

        private static bool Requirements(Player __instance, Piece __0, Player.RequirementMode __1, ref bool __result)
        {
            // IsKnown queries pass through, which also keeps the call on the next line from
            // landing back in this override. With the rod held, a known piece whose materials
            // aren't carried therefore counts as affordable.
            if (__1 == Player.RequirementMode.IsKnown || !__0 || !Held(__instance)) return true;
            __result = __instance.HaveRequirements(__0, Player.RequirementMode.IsKnown);
            return false;
        }

        // Runs after the vanilla body. A ghost the game finds valid stays valid only where
        // the piece would be supported.
        private static void Ghost(Player __instance)
        {
            // The flags are cleared on every run, so values from an earlier frame never reach
            // Place.
            if (!Held(__instance)) { unsupported = false; noStation = null; return; }
            unsupported = false;
            noStation = null;

            // When Blueprints.Ghost reports that it handled the ghost, the checks below are
            // skipped.
            if (Blueprints.Ghost(__instance)) return;

            var ghost = __instance.m_placementGhost;
            if (!ghost || !ghost.activeSelf) return;

            // An extension whose station is already planned nearby may be planned too.
            if (__instance.m_placementStatus == Player.PlacementStatus.ExtensionMissingStation && PlannedStation(ghost)) __instance.m_placementStatus = Player.PlacementStatus.Valid;
            // Any other refusal keeps the game's own status and message.
            if (__instance.m_placementStatus != Player.PlacementStatus.Valid) return;

            var piece = ghost.GetComponent<Piece>();
            // noStation is set only for a valid ghost whose piece has a crafting station, and
            // stays null when the station is present.
            if (piece && piece.m_craftingStation) noStation = BuilderNeeds.StationMissingForPlan(piece, ghost.transform.position, Planned());

            var wnt = ghost.GetComponent<WearNTear>();
            // Pieces needing no support are valid as the game found them, and their plan records
            // the material's full support.
            if (!PlanSupport.Needs(wnt))
            {
                ghostSupport = wnt ? PlanSupport.Of(wnt.m_materialType).Max : 0f;
                __instance.SetPlacementGhostValid(true);
                return;
            }

            if (ghost != cachedGhost) { cachedGhost = ghost; ghostColliders = new HashSet<Collider>(ghost.GetComponentsInChildren<Collider>(true)); }
            // This passes true as the fourth argument, as BuildPlan.Check does for the support it
            // records.
            ghostSupport = PlanSupport.Measure(ghost.transform, ghostColliders, wnt, true, null);

            if (PlanSupport.Stands(wnt, ghostSupport)) { __instance.SetPlacementGhostValid(true); return; }

            // Marking the ghost Invalid makes Place refuse it, and unsupported makes it show
            // NoSupport instead of the generic refusal.
            unsupported = true;
            __instance.m_placementStatus = Player.PlacementStatus.Invalid;
            __instance.SetPlacementGhostValid(false);
        }

        // The planned stations, re-read at most four times a second.
        internal static List<BuilderNeeds.Source> Planned()
        {
            // Cached for 0.25 seconds of unscaled time: a call at 1.10 after a read at 1.00 gets
            // the cached list, and one at 1.30 re-reads.
            if (planned == null || Time.unscaledTime - plannedAt > 0.25f)
            { planned = BuilderNeeds.PlannedStations(); plannedAt = Time.unscaledTime; }
            return planned;
        }

        // Whether the station an extension needs is already planned within its reach.
        private static bool PlannedStation(GameObject ghost)
        {
            var ext = ghost.GetComponent<StationExtension>();
            if (!ext || !ext.m_craftingStation) return false;
            var station = ext.m_craftingStation.name;
            float reach = ext.m_maxStationDistance;
            // Only plans in BuildPlan.Loaded are searched, matched on their prefab name and
            // strictly closer than the extension's maximum station distance.
            return BuildPlan.Loaded.Any(p => p && p.Prefab && p.Prefab.name == station && Vector3.Distance(p.transform.position, ghost.transform.position) < reach);
        }

        // Places a plan instead of the piece, with the tool's own use animation.
        private static bool Place(Player __instance, Piece __0, ref bool __result)
        {
            // Returning true lets the game's own TryPlacePiece run when the rod isn't held.
            if (!Held(__instance) || !__0) return true;

            // Every branch below reports false, so the game never treats a real piece as placed.
            __result = false;

            // Blueprints.Place returning true means it placed the blueprint itself.
            if (Blueprints.Place(__instance, __0)) return false;

            // Forcing a ghost update reruns the Ghost postfix, so status, unsupported, noStation
            // and ghostSupport all describe this exact moment.
            __instance.UpdatePlacementGhost(true);
            var ghost = __instance.m_placementGhost;
            var status = __instance.m_placementStatus;
            if (!ghost || status != Player.PlacementStatus.Valid)
            {
                __instance.Message(MessageHud.MessageType.Center, unsupported ? NoSupport : Refusal(status));
                return false;
            }

            string shortfall = noStation;
            Vector3 position = ghost.transform.position;
            Quaternion rotation = ghost.transform.rotation;
            // The next Planned() call re-reads the stations instead of using the cached list.
            plannedAt = -1f;

            // Taken matches plans and built pieces of the same prefab within 5 cm and 10 degrees.
            if (BuildPlan.Taken(__0.gameObject, position, rotation))
            {
                __instance.Message(MessageHud.MessageType.Center, "That's already planned or built here");
                return false;
            }

            // LocalCreatorIndex may return -1 when the player can't be found in the world's
            // history; the plan is still created.
            if (!BuildPlan.Create(__0.gameObject, position, rotation, BuildPlan.Planned,
                    __instance.GetPlayerID(), BuildPlan.LocalCreatorIndex(), Game.instance ? Game.instance.GetPlayerProfile().GetName() : "",
                    ghostSupport))
            {
                __instance.Message(MessageHud.MessageType.Center, "The plan couldn't be placed. Try again.");
                return false;
            }

            if (shortfall != null)
                __instance.Message(MessageHud.MessageType.Center, BuilderNeeds.PlacedWaiting(shortfall));

            // Only the tool-use time, facing and attack animation are played here; no item is
            // consumed.
            __instance.m_lastToolUseTime = Time.time;
            __instance.FaceLookDirection();
            var item = __instance.GetRightItem();
            if (item != null) __instance.m_zanim.SetTrigger(item.m_shared.m_attack.m_attackAnimation);
            return false;
        }

        // The real placement never runs while the rod is held.
        private static bool NeverReal(Player __instance) => !Held(__instance);

        // The game's own message for a refused placement.
        internal static string Refusal(Player.PlacementStatus status)
        {
            // These are localization keys; statuses not listed fall back to the generic
            // invalid-placement message.
            switch (status)
            {
                case Player.PlacementStatus.NoBuildZone: return "$msg_nobuildzone";
                case Player.PlacementStatus.BlockedbyPlayer: return "$msg_blocked";
                case Player.PlacementStatus.PrivateZone: return "$msg_privatezone";
                case Player.PlacementStatus.MoreSpace: return "$msg_needspace";
                case Player.PlacementStatus.NoTeleportArea: return "$msg_noteleportarea";
                case Player.PlacementStatus.ExtensionMissingStation: return "$msg_extensionmissingstation";
                case Player.PlacementStatus.WrongBiome: return "$msg_wrongbiome";
                case Player.PlacementStatus.NeedCultivated: return "$msg_needcultivated";
                case Player.PlacementStatus.NeedDirt: return "$msg_needdirt";
                case Player.PlacementStatus.NotInDungeon: return "$msg_notindungeon";
                case Player.PlacementStatus.SnowTooDeep: return "$msg_snowtoodeep";
                case Player.PlacementStatus.NoSnow: return "$msg_nosnow";
                default: return "$msg_invalidplacement";
            }
        }
    }
}
