/*
 * Keeps the ordered list of up to six chests linked to an upkeep shrine, stored as a byte blob on
 * the shrine's ZDO under Key. Serialize writes a version int, the count and each link via
 * HaulerState.WriteLink, and Read reverses this, returning null for anything malformed but an
 * empty list for a missing blob. Candidates walks the list round-robin from the previously used
 * chest, and Validate checks one link against radius, loading, access and busy state. Edit applies
 * radius, link and remove commands on the peer that owns the shrine and bumps the shrine after
 * each saved change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;

namespace Fenvelor.Upkeep;

internal sealed class UpkeepOutputs
{
    internal const string Key = "fenvelor.upkeep.outputs.v1";
    internal const int MaxChests = 6;

    internal readonly List<FarmStorageState.Link> Chests = new();

    /// <summary>
    /// The layout is the int 1, the chest count, then each link in list order; Read accepts exactly
    /// this shape and nothing after it.
    /// </summary>
    internal byte[] Serialize()
    {
        var package = new ZPackage();
        package.Write(1);
        package.Write(Chests.Count);
        foreach (var link in Chests)
            HaulerState.WriteLink(package, link);
        return package.GetArray();
    }

    internal static UpkeepOutputs? Read(byte[]? bytes)
    {
        // A missing or empty blob means no chests linked yet, so it yields an empty list; null is
        // kept for unreadable data, which makes Edit refuse to change anything.
        if (bytes == null || bytes.Length == 0) return new UpkeepOutputs();
        // Eight bytes is the least that holds the two leading ints; the upper bound caps how much
        // input is parsed at all.
        if (bytes.Length < 8 || bytes.Length > 4096) return null;
        try
        {
            var package = new ZPackage(bytes);
            if (package.ReadInt() != 1) return null;
            var count = package.ReadInt();
            if (count < 0 || count > MaxChests) return null;
            var result = new UpkeepOutputs();
            for (var index = 0; index < count; index++)
            {
                var link = HaulerState.ReadLink(package);
                // A repeated chest identity rejects the whole blob rather than keeping the first
                // copy.
                if (result.Chests.Any(l => l.Chest == link.Chest)) return null;
                result.Chests.Add(link);
            }
            // Leftover bytes after the last link count as a mismatch and reject the blob.
            return package.GetPos() == package.Size() ? result : null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    internal static UpkeepOutputs? Of(ZDO? post) => Read(post?.GetByteArray(Key));

    /// <summary>
    /// With chests A, B, C and previous B, retryNext gives C, A, B and no retry gives B, C, A; an
    /// unknown previous starts at A, and previous C with retry gives start 3, which the modulo
    /// wraps back to A. An empty list yields nothing.
    /// </summary>
    internal IEnumerable<FarmStorageState.Link> Candidates(Guid previous, bool retryNext)
    {
        var start = Chests.FindIndex(l => l.Chest == previous);
        if (start < 0) start = 0;
        else if (retryNext) start++;
        for (var offset = 0; offset < Chests.Count; offset++)
            yield return Chests[(start + offset) % Chests.Count];
    }

    /// <summary>
    /// Returns null on success with chest set; otherwise a reason, and chest can still be non-null
    /// if the failure came after Resolve.
    /// </summary>
    internal static string? Validate(ZDO? post, FarmStorageState.Link? link, out Container? chest)
    {
        chest = null;
        if (post == null) return "Shrine unavailable";
        if (link == null) return "Not assigned";
        var postPosition = post.GetPosition();
        var radius = UpkeepPost.Radius(post);
        // The stored position is checked before resolving, then the live position again, since the
        // chest may have moved since it was linked.
        if (!UpkeepPost.Inside(postPosition, link.Position, radius)) return "Outside the work radius";
        chest = FarmStorage.Resolve(link);
        if (!chest) return "Not loaded / missing";
        if (!UpkeepPost.Inside(postPosition, chest.transform.position, radius)) return "Outside the work radius";
        if (!chest.CheckAccess(link.Player) || !FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player) ||
            !FarmSettingsNetwork.HasAccess(postPosition, link.Player)) return "Access denied";
        if (chest.IsInUse()) return "Chest in use";
        // A chest with a prepared worker transfer on its ZDO counts as busy.
        if (WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO())) return "Transfer pending";
        return null;
    }

    internal static void Edit(ZDO? post, UpkeepNetwork.Command c)
    {
        var character = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        // Any failed identity, ownership or access check returns silently with no feedback.
        if (post == null || post.GetOwner() != ZNet.GetUID() || !character || character.IsDead() || character.GetOwner() != c.Peer
            || character.GetPlayerID() != c.Player || !FarmSettingsNetwork.HasAccess(post.GetPosition(), c.Player)) return;
        var state = UpkeepOutputs.Of(post);
        if (state == null)
        {
            c.Feedback = "This shrine's chest list can't be read right now. Nothing was changed.";
            return;
        }
        if (c.Action == UpkeepNetwork.Action.Radius)
        {
            // 64 is 8 squared, compared against the squared distance.
            if ((character.transform.position - post.GetPosition()).sqrMagnitude > 64f) // same 8 m rule as every other edit
            {
                c.Feedback = "Stay within 8 m of the shrine."; return;
            }
            var radius = UpkeepPost.ClampRadius(c.Amount);
            post.Set("rb_upkeep_radius", radius);
            UpkeepPost.Bump(post);
            UpkeepScan.Forget();
            // The limit note depends only on the requested Amount exceeding 50, not on what
            // ClampRadius returned.
            c.Feedback = "Changes saved." + (c.Amount > 50f
                ? $" This shrine's limit is {50f:0} m." : "");
            return;
        }
        if (c.Action == UpkeepNetwork.Action.Link)
        {
            var view = FarmRecoveryRecord.Instance<ZNetView>(ZDOMan.instance.GetZDO(c.Target));
            var container = view ? view.GetComponent<Container>() : null;
            // The chest must also be owned by this peer, so its identity can be written below.
            if (!view || !view.IsOwner() || !FarmStorage.Eligible(container) || !container!.CheckAccess(c.Player)
                || !FarmSettingsNetwork.HasAccess(view.transform.position, c.Player)
                || (view.transform.position - character.transform.position).sqrMagnitude > 64f)
            { c.Feedback = "The chest wasn't linked. Stand within 8 m of a chest you built and can open, then click it again."; return; }
            if (!UpkeepPost.Inside(post.GetPosition(), view.transform.position, UpkeepPost.Radius(post)))
            { c.Feedback = "This chest is outside the work area. Move it inside or make the area bigger."; return; }
            var zdo = view.GetZDO();
            if (!FarmStorage.Identity(zdo, "fenvelor.storage.identity.v1", out Guid identity))
            {
                // An identity string that exists but doesn't parse is left untouched, and the
                // command ends without feedback.
                if (!string.IsNullOrEmpty(zdo.GetString("fenvelor.storage.identity.v1"))) return;
                identity = Guid.NewGuid();
                zdo.Set("fenvelor.storage.identity.v1", identity.ToString("N"));
            }
            // The slot being replaced is skipped, so relinking the same chest into its own slot is
            // allowed.
            if (state.Chests.Where((_, i) => i != c.Index).Any(l => l.Chest == identity))
            { c.Feedback = "This chest is already linked to this shrine."; return; }
            var link = new FarmStorageState.Link
            { Chest = identity, Hint = zdo.m_uid, Position = view.transform.position, Player = c.Player, Prefab = zdo.GetPrefab() };
            // An Index outside the list means append, which is refused once MaxChests links exist.
            var replaced = c.Index >= 0 && c.Index < state.Chests.Count;
            if (replaced) state.Chests[c.Index] = link;
            else
            {
                if (state.Chests.Count >= MaxChests) { c.Feedback = $"All {MaxChests} chests are used. Unlink one first."; return; }
                state.Chests.Add(link);
            }
            post.Set(Key, state.Serialize());
            UpkeepPost.Bump(post);
            c.Feedback = "Chest " + (replaced ? "replaced." : $"{state.Chests.Count} linked. ")
                + (state.Chests.Count < MaxChests ? "Click another chest, or press Escape when you're done." : "");
            // Data is set only when a link is saved.
            c.Data = new byte[] { 1 };
            return;
        }
        // Unknown actions and out-of-range indexes end here with no feedback.
        if (c.Action != UpkeepNetwork.Action.Remove || c.Index < 0 || c.Index >= state.Chests.Count) return;
        // Unlinking needs only one of the two distances within 8 m: the shrine, or the chest's
        // stored position.
        if ((character.transform.position - post.GetPosition()).sqrMagnitude > 64f // same 8 m rule as every other edit,
            && (character.transform.position - state.Chests[c.Index].Position).sqrMagnitude > 64f) // but opening the chest is enough to unlink it
        { c.Feedback = "Stay within 8 m of the shrine or the chest."; return; }
        state.Chests.RemoveAt(c.Index);
        post.Set(Key, state.Serialize());
        UpkeepPost.Bump(post);
        c.Feedback = "Chest unlinked." + (state.Chests.Count == 0
            ? " Fires won't get fuel until a chest is linked." : " Fuel comes from the other linked chests.");
    }
}
