/*
 * Keeps a per-shrine list of up to six linked chests, stored as a byte array on the shrine's ZDO
 * under a versioned key. Serialize and Read are mirror images: a version of 1, a count, then one
 * link per chest. Edit runs on the shrine's owning peer: it reads the list through Of, applies a
 * radius change, a link or a removal, writes the list back and bumps the post. Validate checks one
 * link against the shrine's current radius and access before a chest is used, and Candidates gives
 * the order in which chests are tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Guarding;

internal sealed class GuardOutputs
{
    internal const string Key = "fenvelor.guard.outputs.v1";
    /// <summary>
    /// Both Read and appending in Edit enforce this cap.
    /// </summary>
    internal const int MaxChests = 6;
    internal readonly List<FarmStorageState.Link> Chests = new();

    internal byte[] Serialize()
    {
        ZPackage package = new();
        package.Write(1);
        package.Write(Chests.Count);
        foreach (FarmStorageState.Link chest in Chests) Hauling.HaulerState.WriteLink(package, chest);
        return package.GetArray();
    }

    internal static GuardOutputs Read(byte[] bytes)
    {
        // A missing or empty array means no chests yet, not a corrupt list.
        if (bytes == null || bytes.Length == 0) return new GuardOutputs();
        // Eight bytes is the smallest valid payload, the version and count ints with no links; the
        // upper bound rejects oversized data before parsing.
        if (bytes.Length < 8 || bytes.Length > 4096) return null;
        try
        {
            ZPackage package = new(bytes);
            if (package.ReadInt() != 1) return null;
            int count = package.ReadInt();
            if (count < 0 || count > MaxChests) return null;
            GuardOutputs result = new();
            for (int index = 0; index < count; index++)
            {
                FarmStorageState.Link link = Hauling.HaulerState.ReadLink(package);
                // A repeated chest identity makes the whole list invalid rather than being
                // dropped.
                if (result.Chests.Any(chest => chest.Chest == link.Chest)) return null;
                result.Chests.Add(link);
            }
            // Trailing unread bytes also count as corrupt, so the list is only accepted when the
            // reader ends exactly at the end.
            return package.GetPos() == package.Size() ? result : null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    internal static GuardOutputs Of(ZDO post) => Read(post?.GetByteArray(Key));

    /// <summary>
    /// Gives every chest once, rotated to start at the previously used one, or the one after it
    /// when retryNext is set; e.g. with A, B, C and previous B, retryNext gives C, A, B, otherwise
    /// B, C, A. An unknown previous starts at A.
    /// </summary>
    internal IEnumerable<FarmStorageState.Link> Candidates(Guid previous, bool retryNext)
    {
        int start = Chests.FindIndex(chest => chest.Chest == previous);
        if (start < 0) start = 0;
        else if (retryNext) start++;
        for (int index = 0; index < Chests.Count; index++) yield return Chests[(start + index) % Chests.Count];
    }

    /// <summary>
    /// Returns null when the link is usable, otherwise a short reason; chest stays null until the
    /// link is resolved.
    /// </summary>
    internal static string Validate(ZDO post, FarmStorageState.Link link, out Container chest)
    {
        chest = null;
        if (post == null) return "Shrine unavailable";
        if (link == null) return "Not assigned";
        Vector3 shrine = post.GetPosition();
        float radius = GuardPost.Radius(post);
        // The stored position is checked first, then the resolved chest's real position, so a
        // chest moved outside the radius is also rejected.
        if (!GuardPost.Inside(shrine, link.Position, radius)) return "Outside the work radius";
        chest = FarmStorage.Resolve(link);
        if (!chest) return "Not loaded / missing";
        if (!GuardPost.Inside(shrine, chest.transform.position, radius)) return "Outside the work radius";
        if (!chest.CheckAccess(link.Player) || !FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player) || !FarmSettingsNetwork.HasAccess(shrine, link.Player)) return "Access denied";
        if (chest.IsInUse()) return "Chest in use";
        if (WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO())) return "Transfer pending";
        return null;
    }

    internal static void Edit(ZDO post, GuardNetwork.Command c)
    {
        Player editor = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        // Ignores the command silently unless this peer owns the shrine and the editor character
        // is alive and matches the command's peer and player ID.
        if (post == null || post.GetOwner() != ZNet.GetUID() || !editor || editor.IsDead() || editor.GetOwner() != c.Peer || editor.GetPlayerID() != c.Player || !FarmSettingsNetwork.HasAccess(post.GetPosition(), c.Player)) return;
        GuardOutputs outputs = Of(post);
        if (outputs == null)
        {
            c.Feedback = "This shrine's chest list can't be read right now. Nothing was changed.";
            return;
        }
        if (c.Action == GuardNetwork.Action.Radius)
        {
            // Compares squared distances, so 8 * 8 is an 8 m limit.
            if ((editor.transform.position - post.GetPosition()).sqrMagnitude > 8 * 8f) { c.Feedback = "Stay within 8 m of the shrine."; return; }
            float value = GuardPost.ClampRadius(c.Amount);
            post.Set("rb_guard_radius", value);
            GuardPost.Bump(post);
            c.Feedback = "Changes saved." + (c.Amount > GuardAttachment.RadiusLimit(post) ? " This shrine's limit is " + GuardAttachment.RadiusLimit(post).ToString("0") + " m" + (GuardAttachment.Active(post, 1) ? "." : " (build a Hearthguard watchtower for " + 200f.ToString("0") + " m).") : "");
            return;
        }
        if (c.Action == GuardNetwork.Action.Link)
        {
            ZNetView view = FarmRecoveryRecord.Instance<ZNetView>(ZDOMan.instance.GetZDO(c.Target));
            Container chest = view ? view.GetComponent<Container>() : null;
            if (!view || !view.IsOwner() || !FarmStorage.Eligible(chest) || !chest.CheckAccess(c.Player) || !FarmSettingsNetwork.HasAccess(view.transform.position, c.Player) || (view.transform.position - editor.transform.position).sqrMagnitude > 8 * 8f) { c.Feedback = "The chest wasn't linked. Stand within 8 m of a chest you built and can open, then click it again."; return; }
            if (!GuardPost.Inside(post.GetPosition(), view.transform.position, GuardPost.Radius(post))) { c.Feedback = "This chest is outside the work area. Move it inside or make the area bigger."; return; }
            ZDO chestZDO = view.GetZDO();
            if (!FarmStorage.Identity(chestZDO, "fenvelor.storage.identity.v1", out Guid identity))
            {
                // A stored identity that exists but doesn't parse is left as is, and the command
                // ends without feedback.
                if (!string.IsNullOrEmpty(chestZDO.GetString("fenvelor.storage.identity.v1"))) return;
                identity = Guid.NewGuid();
                chestZDO.Set("fenvelor.storage.identity.v1", identity.ToString("N"));
            }
            // The slot being replaced is left out, so a chest can be linked again into its own
            // slot.
            if (outputs.Chests.Where((l, i) => i != c.Index).Any(l => l.Chest == identity)) { c.Feedback = "This chest is already linked to this shrine."; return; }
            FarmStorageState.Link resolved = new()
            {
                Chest = identity,
                Hint = chestZDO.m_uid,
                Position = view.transform.position,
                Player = c.Player,
                Prefab = chestZDO.GetPrefab()
            };
            // An index inside the list replaces that slot; any other index appends, subject to
            // MaxChests.
            if (c.Index >= 0 && c.Index < outputs.Chests.Count) outputs.Chests[c.Index] = resolved;
            else
            {
                if (outputs.Chests.Count >= MaxChests) { c.Feedback = "All " + MaxChests.ToString() + " chests are used. Unlink one first."; return; }
                outputs.Chests.Add(resolved);
            }
            post.Set(Key, outputs.Serialize());
            GuardPost.Bump(post);
            c.Feedback = "Chest " + (c.Index >= 0 && c.Index < outputs.Chests.Count ? "replaced." : outputs.Chests.Count.ToString() + " linked. ") + (outputs.Chests.Count < MaxChests ? "Click another chest, or press Escape when you're done." : "");
            c.Data = new byte[1] { 1 };
            return;
        }
        if (c.Action != GuardNetwork.Action.Remove || c.Index < 0 || c.Index >= outputs.Chests.Count) return;
        // Removal is allowed near either the shrine or the removed chest's stored position.
        if ((editor.transform.position - post.GetPosition()).sqrMagnitude > 8 * 8f && (editor.transform.position - outputs.Chests[c.Index].Position).sqrMagnitude > 8 * 8f) { c.Feedback = "Stay within 8 m of the shrine or the chest."; return; }
        outputs.Chests.RemoveAt(c.Index);
        post.Set(Key, outputs.Serialize());
        GuardPost.Bump(post);
        c.Feedback = "Chest unlinked." + (outputs.Chests.Count == 0 ? " The Hearthguards stop until a chest is linked." : " What they bring back goes to the other linked chests.");
    }
}
