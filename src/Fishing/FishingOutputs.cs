/*
 * Keeps a fishing post's list of linked output chests as a versioned byte blob in the post's ZDO,
 * and applies the UI commands that change that list or the post's radius. Serialize writes a
 * version, a count and then each link through HaulerState. Read accepts only that exact layout,
 * with no duplicate chest identity, at most MaxChests entries and no trailing bytes. It returns an
 * empty list when no data is stored and null when the data is malformed. Edit acts only when the
 * local peer owns the post, then checks the sender and writes Feedback. Candidates gives a
 * rotating chest order, and Validate returns why a link can't be used now, or null when it can.
 */
using System;
using Fenvelor.Farming;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Fishing
{
    // Same chest list as the crop-field hopper, on a fishing spot. A chest may serve
    // several shrines and several spots at once: the sets are independent here.
    internal sealed class FishingOutputs
    {
        internal const string Key = "fenvelor.fishing.outputs.v1";
        /// <summary>
        /// Read rejects blobs with more entries than this, and Edit refuses to append past it,
        /// though replacing an existing slot still works when the list is full.
        /// </summary>
        internal const int MaxChests = 6;
        internal readonly List<FarmStorageState.Link> Chests = new List<FarmStorageState.Link>();
        /// <summary>
        /// Layout is int version 1, int count, then each link in list order; Read expects exactly
        /// this sequence.
        /// </summary>
        internal byte[] Serialize()
        {
            ZPackage Package = new ZPackage();
            Package.Write(1);
            Package.Write(Chests.Count);
            foreach (FarmStorageState.Link Chest in Chests) HaulerState.WriteLink(Package, Chest);
            return Package.GetArray();
        }
        internal static FishingOutputs Read(byte[] Bytes)
        {
            // Missing data means no list has been saved yet, so it yields a valid empty list;
            // every null return below means the stored bytes are unusable.
            if (Bytes == null || Bytes.Length == 0) return new FishingOutputs();
            // Eight bytes is the smallest blob that holds the two leading ints; the 4096 cap
            // rejects oversized input before any parsing.
            if (Bytes.Length < 8 || Bytes.Length > 4096) return null;
            try
            {
                ZPackage Package = new ZPackage(Bytes);
                if (Package.ReadInt() != 1) return null;
                int Count = Package.ReadInt();
                if (Count < 0 || Count > MaxChests) return null;
                FishingOutputs Value = new FishingOutputs();
                for (int Index = 0; Index < Count; Index++)
                {
                    FarmStorageState.Link Chest = HaulerState.ReadLink(Package);
                    // A repeated chest identity rejects the whole blob rather than dropping the
                    // duplicate entry.
                    if (Value.Chests.Any(l => l.Chest == Chest.Chest)) return null;
                    Value.Chests.Add(Chest);
                }
                // Leftover bytes after the last link also make the blob invalid.
                return Package.GetPos() == Package.Size() ? Value : null;
            }
            catch (Exception Exception) when (Exception is System.IO.IOException || Exception is System.IO.InvalidDataException || Exception is ArgumentException || Exception is OverflowException)
            {
                return null;
            }
        }
        internal static FishingOutputs Of(ZDO Post)
        {
            // A null Post passes null bytes to Read, so it yields an empty list rather than null.
            return Read(Post?.GetByteArray(Key, null));
        }
        internal IEnumerable<FarmStorageState.Link> Candidates(Guid Previous, bool RetryNext)
        {
            // Example with chests A, B, C and Previous B: RetryNext false yields B, C, A, while
            // true yields C, A, B. A Previous not in the list starts at A. An empty list yields
            // nothing, so the modulo never runs.
            int Start = Chests.FindIndex(c => c.Chest == Previous);
            if (Start < 0) Start = 0;
            else if (RetryNext) Start++;
            for (int Index = 0; Index < Chests.Count; Index++) yield return Chests[(Start + Index) % Chests.Count];
        }
        internal static string Validate(ZDO Post, FarmStorageState.Link Link, out Container Chest)
        {
            // Chest stays null until the link resolves, but after that it can be non-null even
            // when a failure message is returned.
            Chest = null;
            if (Post == null) return "Shrine unavailable";
            if (Link == null) return "Not assigned";
            Vector3 Position = Post.GetPosition();
            float Radius = FishingPost.Radius(Post);
            // The stored link position is checked first, and the live chest position is checked
            // again once the chest is loaded.
            if (!FishingPost.Inside(Position, Link.Position, Radius)) return "Outside the fishing radius";
            Chest = FarmStorage.Resolve(Link);
            if (!Chest) return "Not loaded / missing";
            if (!FishingPost.Inside(Position, Chest.transform.position, Radius)) return "Outside the fishing radius";
            // Three checks must all pass: the chest's own access for the link's player, and area
            // access at both the chest and the post.
            if (!Chest.CheckAccess(Link.Player) || !FarmSettingsNetwork.HasAccess(Chest.transform.position, Link.Player) || !FarmSettingsNetwork.HasAccess(Position, Link.Player)) return "Access denied";
            if (Chest.IsInUse()) return "Chest in use";
            if (WorkerResources.Prepared(Chest.GetComponent<ZNetView>().GetZDO())) return "Transfer pending";
            return null;
        }
        // The fishing hopper UI's wire contract: radius / link / remove,
        // owning peer and owning character verified, access re-checked at mutation time.
        internal static void Edit(ZDO Post, FishingNetwork.Command Command)
        {
            Player Character = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(Command.Character));
            // Any failed check here returns without Feedback, so the command is silently dropped.
            if (Post == null || Post.GetOwner() != ZNet.GetUID() || !Character || Character.IsDead() || Character.GetOwner() != Command.Peer || Character.GetPlayerID() != Command.Player || !FarmSettingsNetwork.HasAccess(Post.GetPosition(), Command.Player)) return;
            FishingOutputs State = Of(Post);
            if (State == null)
            {
                // An unreadable list is never overwritten, so corrupt data is not replaced by an
                // empty list.
                Command.Feedback = "This shrine's chest list can't be read right now. Nothing was changed.";
                return;
            }
            if (Command.Action == FishingNetwork.Action.Radius)
            {
                if ((Character.transform.position - Post.GetPosition()).sqrMagnitude > 8f * 8f)
                {
                    Command.Feedback = "Stay within 8 m of the shrine.";
                    return;
                }
                // The 100 m note only reports the limit to the player; the clamping itself is done
                // by ClampRadius.
                float Radius = FishingPost.ClampRadius(Command.Amount);
                Post.Set("rb_fishing_radius", Radius);
                FishingPost.Bump(Post);
                FishingCatalog.Forget();
                Command.Feedback = "Changes saved."
                    + (Command.Amount > 100f ? " This shrine's limit is " + 100f.ToString("0") + " m." : "");
                return;
            }
            if (Command.Action == FishingNetwork.Action.Link)
            {
                Guid Identity;
                ZNetView Candidate = FarmRecoveryRecord.Instance<ZNetView>(ZDOMan.instance.GetZDO(Command.Target));
                Container Storage = Candidate ? Candidate.GetComponent<Container>() : null;
                // The local peer must also own the chest's ZDO, because a missing identity is
                // written to it below.
                if (!Candidate || !Candidate.IsOwner() || !FarmStorage.Eligible(Storage) || !Storage.CheckAccess(Command.Player) || !FarmSettingsNetwork.HasAccess(Candidate.transform.position, Command.Player) || (Candidate.transform.position - Character.transform.position).sqrMagnitude > 8f * 8f)
                {
                    Command.Feedback = "The chest wasn't linked. Stand within 8 m of a chest you built and can open, then click it again.";
                    return;
                }
                // A chest may serve several shrines/fields: the fishing set is
                // independent of the hopper's set and of every other shrine's set.
                if (!FishingPost.Inside(Post.GetPosition(), Candidate.transform.position, FishingPost.Radius(Post)))
                {
                    Command.Feedback = "This chest is outside the fishing area. Move it inside or make the area bigger.";
                    return;
                }
                ZDO CandidateState = Candidate.GetZDO();
                if (!FarmStorage.Identity(CandidateState, "fenvelor.storage.identity.v1", out Identity))
                {
                    // An identity string that exists but doesn't parse aborts silently instead of
                    // being overwritten; only a chest with no identity gets a fresh Guid, stored
                    // in "N" form.
                    if (!string.IsNullOrEmpty(CandidateState.GetString("fenvelor.storage.identity.v1", string.Empty))) return;
                    Identity = Guid.NewGuid();
                    CandidateState.Set("fenvelor.storage.identity.v1", Identity.ToString("N"));
                }
                // The slot being replaced is skipped, so relinking the same chest into its own
                // slot is allowed.
                if (State.Chests.Where((_, Index) => Index != Command.Index).Any(l => l.Chest == Identity))
                {
                    Command.Feedback = "This chest is already linked to this shrine.";
                    return;
                }
                FarmStorageState.Link Value = new FarmStorageState.Link { Chest = Identity, Hint = CandidateState.m_uid, Position = Candidate.transform.position, Player = Command.Player, Prefab = CandidateState.GetPrefab() };
                // An out-of-range Index such as -1 means append. With six chests and Index 6, the
                // append is refused below.
                bool Replaced = Command.Index >= 0 && Command.Index < State.Chests.Count;
                if (Replaced) State.Chests[Command.Index] = Value;
                else
                {
                    if (State.Chests.Count >= MaxChests)
                    {
                        Command.Feedback = "All " + MaxChests + " chests are used. Unlink one first.";
                        return;
                    }
                    State.Chests.Add(Value);
                }
                Post.Set(Key, State.Serialize());
                FishingPost.Bump(Post);
                // Example: appending a third chest gives "Chest 3 linked. Click another chest, or
                // press Escape when you're done."
                Command.Feedback = "Chest " + (Replaced ? "replaced. " : State.Chests.Count + " linked. ") + (State.Chests.Count < MaxChests ? "Click another chest, or press Escape when you're done." : "");
                // Data is set only on a successful link.
                Command.Data = new byte[] { 1 };
                return;
            }
            // Other actions and out-of-range indexes are ignored without Feedback.
            if (Command.Action != FishingNetwork.Action.Remove || Command.Index < 0 || Command.Index >= State.Chests.Count) return;
            // Removal is allowed only while the player is within 8 m of the post or the chest.
            if ((Character.transform.position - Post.GetPosition()).sqrMagnitude > 64f && (Character.transform.position - State.Chests[Command.Index].Position).sqrMagnitude > 64f)
            {
                Command.Feedback = "Stay within 8 m of the shrine or the chest.";
                return;
            }
            State.Chests.RemoveAt(Command.Index);
            Post.Set(Key, State.Serialize());
            FishingPost.Bump(Post);
            // Removing the last chest while work is enabled writes the next work revision, which
            // the Feedback text reports as work turned off.
            if (State.Chests.Count == 0 && PostWork.Enabled(Post)) Post.Set("fenvelor.post.work.v1", PostWork.Revision(Post) + 1L);
            Command.Feedback = "Chest unlinked." + (State.Chests.Count == 0 ? " Work is now OFF until a chest is linked." : " The catch goes to the other linked chests.");
        }
    }
}
