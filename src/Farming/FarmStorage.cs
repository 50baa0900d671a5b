/*
 * Links a farm post to a storage chest and checks that the link still holds, and draws outlines
 * around chests. A saved chest is found again by searching nearby network records of its prefab
 * for one whose stored identity matches the saved Guid. Validate runs its checks in order and
 * returns a player-facing message for the first one that fails. FarmStorageHighlight renders the
 * chosen renderers into a temporary mask texture, then blits that mask onto the camera target
 * through an outline material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class FarmStorage
    {
        /// <summary>
        /// Each thread gets its own list, created on first use by Find and reused by later lookups
        /// on that thread.
        /// </summary>
        [ThreadStatic]
        private static List<ZDO> matches;

        /// <summary>
        /// Only placed, networked containers qualify; processing stations, self-destroying
        /// containers, root-overridden ones and anything under a wagon or ship are refused.
        /// </summary>
        internal static bool Eligible(Container chest)
        {
            return chest && chest.GetComponent<Piece>() && chest.GetComponent<ZNetView>() &&
                !chest.m_rootObjectOverride && !chest.m_autoDestroyEmpty && !chest.GetComponent<CraftingStation>() &&
                !chest.GetComponent<Smelter>() && !chest.GetComponent<CookingStation>() && !chest.GetComponent<Fermenter>() &&
                !chest.GetComponent<Beehive>() && !chest.GetComponent<SapCollector>() && !chest.GetComponent<Incinerator>() &&
                !chest.GetComponentInParent<Vagon>(true) && !chest.GetComponentInParent<Ship>(true);
        }

        internal static bool Identity(ZDO zdo, string key, out Guid id)
        {
            // The "N" format is 32 hex digits without hyphens. A null record gives a null string,
            // so parsing fails and this returns false; an all-zero Guid is also refused.
            return Guid.TryParseExact(zdo?.GetString(key, string.Empty), "N", out id) && id != Guid.Empty;
        }

        internal static bool Inside(Vector3 center, Vector3 point, float radius)
        {
            // Radius must be finite and within 5 to 40. Squared distances avoid a square root:
            // with radius 10, a point 6 across and 8 along gives 36 + 64 = 100 <= 100, so it
            // counts as inside.
            return FarmCensus.Point(center).IsValid && FarmCensus.Point(point).IsValid && FarmMembership.Finite(radius) &&
                radius >= 5f && radius <= 40f && (point - center).sqrMagnitude <= radius * radius;
        }

        internal static ZDO Find(Vector3 center, float reach, string key, Guid identity, int prefab)
        {
            if (identity == Guid.Empty) return null;
            List<ZDO> records = matches ??= new List<ZDO>();
            // Records are searched only when the census reports Ready; any other state yields
            // null.
            return FarmCensus.CollectPrefab(center, reach, prefab, records) != FarmCensus.State.Ready ?
                null : FindInRecords(records, key, identity, prefab);
        }

        internal static ZDO FindInRecords(IList<ZDO> records, string key, Guid identity, int prefab)
        {
            // More than 20000 records is treated as no result.
            if (records == null || records.Count > 20000 || identity == Guid.Empty) return null;
            ZDO winner = null;
            foreach (ZDO record in records)
            {
                if (record == null || !record.IsValid() || record.GetPrefab() != prefab) continue;
                if (!Identity(record, key, out Guid id) || id != identity) continue;
                // Two different records carrying the same identity make the link ambiguous, so
                // nothing is returned; the same record listed twice is tolerated.
                if (winner != null && winner.m_uid != record.m_uid) return null;
                winner = record;
            }
            return winner;
        }

        internal static FarmPost PostFor(FarmSpirit spirit)
        {
            if (!spirit || !spirit.View || !spirit.View.IsValid()) return null;
            ZDO spiritZdo = spirit.View.GetZDO();
            if (!Identity(spiritZdo, "fenvelor.spirit.farm", out Guid id)) return null;
            // A missing anchor falls back to a vector with NaN in x.
            Vector3 anchor = spiritZdo.GetVec3("fenvelor.spirit.anchor", new Vector3(float.NaN, 0f, 0f));
            ZDO postZdo = WorkerContext.Find(anchor, 2f, "fenvelor.identity.v1", id, true);
            // The post must match the spirit and be linked back to it.
            if (!WorkerContext.Matches(postZdo, spiritZdo) || !WorkerContext.Linked(postZdo, spiritZdo)) return null;
            GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(postZdo.m_uid) : null;
            return instance ? instance.GetComponent<FarmPost>() : null;
        }

        internal static Container Resolve(FarmStorageState.Link state)
        {
            if (state == null || state.Chest == Guid.Empty || !ZNetScene.instance) return null;
            ZDO zdo = Find(state.Position, 2f, "fenvelor.storage.identity.v1", state.Chest, state.Prefab);
            GameObject instance = zdo == null ? null : ZNetScene.instance.FindInstance(zdo.m_uid);
            Container chest = instance ? instance.GetComponent<Container>() : null;
            // Eligibility is checked again on the found object, so a record now holding an
            // unsuitable container resolves to nothing.
            return Eligible(chest) ? chest : null;
        }

        /// <summary>
        /// Returns null on success; otherwise the message for the first failed check. chest is set
        /// only once resolution is reached.
        /// </summary>
        internal static string Validate(FarmPost post, FarmStorageState.Link state, out Container chest)
        {
            chest = null;
            FarmSettings settings = post ? post.ReadSettings() : null;
            if (settings == null || state == null) return "Chest list unavailable right now";
            if (state.Chest == Guid.Empty) return "No chest linked — link one with the command wand";
            // The saved position is checked before any lookup; the live position is checked again
            // after resolving because it can differ.
            if (!Inside(post.transform.position, state.Position, settings.Radius))
                return "Chest is outside the area — make the area bigger or link another chest";
            chest = Resolve(state);
            if (!chest) return "Chest is missing or too far away to load — go near it or link another chest";
            if (!Inside(post.transform.position, chest.transform.position, settings.Radius))
                return "Chest is outside the area — make the area bigger or link another chest";
            // Access must hold for the linked player on the chest itself, at the chest's spot and
            // at the post's spot.
            if (!chest.CheckAccess(state.Player) || !FarmSettingsNetwork.HasAccess(chest.transform.position, state.Player) ||
                !FarmSettingsNetwork.HasAccess(post.transform.position, state.Player))
                return "Chest access denied — check its wards or link another chest";
            return null;
        }
    }

    internal static class FarmStorageHighlight
    {
        private static readonly int MaskId = Shader.PropertyToID("_FenvelorChestMask");
        private static readonly List<Material> Materials = new List<Material>(8);

        internal static void Draw(UnityEngine.Rendering.CommandBuffer buffer, IEnumerable<Renderer> subjects, Material mask, Material outline)
        {
            buffer.Clear();
            // Width and height of -1 size the mask to the camera's pixels.
            buffer.GetTemporaryRT(MaskId, -1, -1, 0, FilterMode.Point, RenderTextureFormat.ARGB32);
            buffer.SetRenderTarget(MaskId);
            // Only color is cleared to transparent; depth is left as is.
            buffer.ClearRenderTarget(false, true, Color.clear);
            foreach (Renderer subject in subjects)
            {
                if (!subject || !subject.enabled || !subject.gameObject.activeInHierarchy) continue;
                subject.GetSharedMaterials(Materials);
                // One mask draw per sub-mesh index, using the shared material count as the number
                // of sub-meshes.
                for (int pass = 0; pass < Materials.Count; pass++) buffer.DrawRenderer(subject, mask, pass);
            }
            // Clearing the shared list keeps it from holding material references between calls.
            Materials.Clear();
            buffer.Blit(MaskId, UnityEngine.Rendering.BuiltinRenderTextureType.CameraTarget, outline);
            buffer.ReleaseTemporaryRT(MaskId);
        }
    }
}
