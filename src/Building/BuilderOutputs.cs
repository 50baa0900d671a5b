/*
 * Keeps the list of up to six chests linked to a builder shrine, stored as a byte array on the
 * shrine's ZDO under Key. Serialize writes a format number 1, a count, and then each link through
 * HaulerState's link writer. Read reverses this and returns null for any malformed record, while
 * absent data gives an empty list. Edit runs on the shrine's owner, checks the requesting player,
 * and applies a radius, rebuild, link or remove command, writing back and calling
 * BuilderPost.Bump. Candidates and Validate let callers pick a chest in rotation and check that it
 * is usable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Building {
internal sealed class BuilderOutputs {
    internal const string Key = "fenvelor.builder.outputs.v1";
    internal const int MaxChests = 6;
    /// <summary>
    /// Edit compares Command.Amount only against RebuildOn, so 2 turns rebuild on and every other
    /// amount turns it off.
    /// </summary>
    internal const int RebuildOff = 1, RebuildOn = 2;
    internal readonly List<FarmStorageState.Link> Chests = new List<FarmStorageState.Link>();

    internal byte[] Serialize() {
        ZPackage p = new ZPackage();
        // The leading 1 is a format number; Read returns null when it differs.
        p.Write(1); p.Write(Chests.Count);
        foreach (FarmStorageState.Link c in Chests) HaulerState.WriteLink(p, c);
        return p.GetArray();
    }
    internal static BuilderOutputs Read(byte[] bytes) {
        // Null or empty data means nothing was saved yet and gives an empty list, while a null
        // result means unreadable, and Edit then refuses to change anything.
        if (bytes == null || bytes.Length == 0) return new BuilderOutputs();
        // Fewer than 8 bytes cannot hold the version and count ints.
        if (bytes.Length < 8 || bytes.Length > 4096) return null;
        try {
            ZPackage p = new ZPackage(bytes);
            if (p.ReadInt() != 1) return null;
            int n = p.ReadInt();
            if (n < 0 || n > MaxChests) return null;
            BuilderOutputs o = new BuilderOutputs();
            for (int i = 0; i < n; i++) {
                FarmStorageState.Link c = HaulerState.ReadLink(p);
                // A duplicate chest identity rejects the whole record instead of dropping the
                // extra entry.
                if (o.Chests.Any(l => l.Chest == c.Chest)) return null;
                o.Chests.Add(c);
            }
            // Leftover bytes after the last link also count as malformed.
            return p.GetPos() == p.Size() ? o : null;
        } catch (Exception e) when (e is System.IO.IOException || e is System.IO.InvalidDataException || e is ArgumentException || e is OverflowException) { return null; }
    }
    internal static BuilderOutputs Of(ZDO post) { return Read(post == null ? null : post.GetByteArray(Key, null)); }
    /// <summary>
    /// Rotates through the chests starting at the previous one, or at the one after it when
    /// retryNext is set; an unknown previous starts at index 0. With 3 chests, previous at index 2
    /// and retryNext, start is 3 and the order is 0, 1, 2. An empty list yields nothing, so the
    /// modulo never divides by zero.
    /// </summary>
    internal IEnumerable<FarmStorageState.Link> Candidates(Guid previous, bool retryNext) {
        int start = Chests.FindIndex(c => c.Chest == previous);
        if (start < 0) start = 0; else if (retryNext) start++;
        for (int i = 0; i < Chests.Count; i++) yield return Chests[(start + i) % Chests.Count];
    }
    /// <summary>
    /// Returns null when the chest is usable, otherwise a short status message; chest may already
    /// be set when a later check fails. The stored position is checked before resolving, then the
    /// live position, since the chest can have moved.
    /// </summary>
    internal static string Validate(ZDO post, FarmStorageState.Link link, out Container chest) {
        chest = null;
        if (post == null) return "Shrine unavailable";
        if (link == null) return "Not assigned";
        Vector3 center = post.GetPosition(); float r = BuilderPost.Radius(post);
        if (!BuilderPost.Inside(center, link.Position, r)) return "Outside the work radius";
        chest = FarmStorage.Resolve(link);
        if (!chest) return "Not loaded / missing";
        if (!BuilderPost.Inside(center, chest.transform.position, r)) return "Outside the work radius";
        if (!chest.CheckAccess(link.Player) || !FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player)
            || !FarmSettingsNetwork.HasAccess(center, link.Player)) return "Access denied";
        if (chest.IsInUse()) return "Chest in use";
        if (WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO())) return "Transfer pending";
        return null;
    }

    // Server authority: the Player object's owner and persistent player id must both still match the request.
    internal static void Edit(ZDO post, BuilderNetwork.Command c) {
        Player p = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        // Failed checks return without any Feedback.
        if (post == null || post.GetOwner() != ZNet.GetUID() || !p || p.IsDead()
            || p.GetOwner() != c.Peer || p.GetPlayerID() != c.Player
            || !FarmSettingsNetwork.HasAccess(post.GetPosition(), c.Player)) return;
        BuilderOutputs outputs = Of(post);
        // An unreadable list blocks every action, so the record is never overwritten by a partial
        // list.
        if (outputs == null) { c.Feedback = "This shrine's chest list can't be read right now. Nothing was changed."; return; }
        if (c.Action == BuilderNetwork.Action.Radius) {
            // 64 is 8 m squared.
            if ((p.transform.position - post.GetPosition()).sqrMagnitude > 64f) { c.Feedback = "Stay within 8 m of the shrine."; return; }
            float r = BuilderPost.ClampRadius(c.Amount);
            post.Set("rb_builder_radius", r); BuilderPost.Bump(post); BuilderScan.Forget();
            c.Feedback = "Changes saved." + (c.Amount > 100f ? " This shrine's limit is " + 100f.ToString("0") + " m." : "");
        } else if (c.Action == BuilderNetwork.Action.Rebuild) {
            if ((p.transform.position - post.GetPosition()).sqrMagnitude > 64f) { c.Feedback = "Stay within 8 m of the shrine."; return; }
            bool on = c.Amount == RebuildOn;
            post.Set("rb_builder_rebuild", on); BuilderPost.Bump(post);
            c.Feedback = on ? "Rebuild on: broken pieces in range will be planned again." : "Rebuild off: broken pieces stay broken.";
        } else if (c.Action == BuilderNetwork.Action.Link) {
            ZNetView v = FarmRecoveryRecord.Instance<ZNetView>(ZDOMan.instance.GetZDO(c.Target));
            Container chest = v ? v.GetComponent<Container>() : null;
            if (!v || !v.IsOwner() || !FarmStorage.Eligible(chest) || !chest.CheckAccess(c.Player)
                || !FarmSettingsNetwork.HasAccess(v.transform.position, c.Player)
                || (v.transform.position - p.transform.position).sqrMagnitude > 64f) {
                c.Feedback = "The chest wasn't linked. Stand within 8 m of a chest you built and can open, then click it again."; return;
            }
            if (!BuilderPost.Inside(post.GetPosition(), v.transform.position, BuilderPost.Radius(post))) {
                c.Feedback = "This chest is outside the work area. Move it inside or make the area bigger."; return;
            }
            Guid identity;
            ZDO chestZ = v.GetZDO();
            if (!FarmStorage.Identity(chestZ, "fenvelor.storage.identity.v1", out identity)) {
                // A stored identity that does not parse stops the link silently instead of being
                // replaced.
                if (!string.IsNullOrEmpty(chestZ.GetString("fenvelor.storage.identity.v1", ""))) return;
                identity = Guid.NewGuid(); chestZ.Set("fenvelor.storage.identity.v1", identity.ToString("N"));
            }
            // Skipping the slot being replaced lets a chest be relinked into its own slot.
            if (outputs.Chests.Where((l, i) => i != c.Index).Any(l => l.Chest == identity)) {
                c.Feedback = "This chest is already linked to this shrine."; return;
            }
            FarmStorageState.Link link = new FarmStorageState.Link { Chest = identity, Hint = chestZ.m_uid, Position = v.transform.position, Player = c.Player, Prefab = chestZ.GetPrefab() };
            // An in-range Index replaces that slot; any other Index appends, subject to MaxChests.
            if (c.Index >= 0 && c.Index < outputs.Chests.Count) outputs.Chests[c.Index] = link;
            else {
                if (outputs.Chests.Count >= MaxChests) { c.Feedback = "All " + MaxChests + " chests are used. Unlink one first."; return; }
                outputs.Chests.Add(link);
            }
            post.Set(Key, outputs.Serialize()); BuilderPost.Bump(post);
            c.Feedback = "Chest " + (c.Index >= 0 && c.Index < outputs.Chests.Count ? "replaced." : outputs.Chests.Count + " linked. ")
                + (outputs.Chests.Count < MaxChests ? "Click another chest, or press Escape when you're done." : "");
            // Data is set only after a successful link.
            c.Data = new byte[] { 1 };
        } else if (c.Action == BuilderNetwork.Action.Remove && c.Index >= 0 && c.Index < outputs.Chests.Count) {
            // Removal is allowed near either the shrine or the chest's stored position.
            if ((p.transform.position - post.GetPosition()).sqrMagnitude > 64f &&
                (p.transform.position - outputs.Chests[c.Index].Position).sqrMagnitude > 64f) { c.Feedback = "Stay within 8 m of the shrine or the chest."; return; }
            outputs.Chests.RemoveAt(c.Index); post.Set(Key, outputs.Serialize()); BuilderPost.Bump(post);
            c.Feedback = "Chest unlinked." + (outputs.Chests.Count == 0 ? " Nothing gets built until a chest is linked." : " Materials come from the other linked chests.");
        }
    }
}

}
