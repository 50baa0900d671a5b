/*
 * Keeps a mining shrine's roster of linked output chests as a versioned ZPackage byte array on the
 * shrine ZDO. Read and Of decode it, giving an empty roster when nothing is stored and null when
 * the bytes are malformed, and Serialize writes it back. Candidates rotates through the chests for
 * deliveries, and Validate explains why one chest can't take a round. Edit runs on the shrine's
 * owner: it checks the sender, then applies an ore toggle, a radius and ore-mask change, a chest
 * link or an unlink. Each successful change writes the ZDO, calls MiningPost.Bump and sets
 * command.Feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Mining;
// A mining shrine's output chests: up to six linked storage chests, stored on
// the shrine's ZDO. The post panel's edits (ore ticks, radius, linking and
// unlinking chests) are applied here by the shrine's owner.
sealed class MiningOutputs {
	// The shrine's chest roster. Layout: int version 1, then the link count and
	// the links in roster order.
	internal const string Key = "fenvelor.mining.outputs.v1";

	// Further links are refused until one is unlinked.
	internal const int MaxChests = 6;

	/// <summary>
	/// Each chest's own ZDO holds a Guid under this key, written as 32 hex digits. Links match
	/// chests by this Guid (Chest), not by the ZDO uid.
	/// </summary>
	const string IdentityKey = "fenvelor.storage.identity.v1";
	/// <summary>
	/// The distance is squared so that checks can compare sqrMagnitude directly.
	/// </summary>
	const float ReachSquared = 8f * 8f;
	/// <summary>
	/// This is only quoted in the radius feedback, when the shrine's own limit is below it.
	/// </summary>
	const float BeaconRadius = 1000f;

	internal readonly List<FarmStorageState.Link> Chests = new List<FarmStorageState.Link>();

	internal byte[] Serialize() {
		var package = new ZPackage();
		package.Write(1); // version 1: the layout above
		package.Write(Chests.Count);
		foreach (var link in Chests) HaulerState.WriteLink(package, link);
		return package.GetArray();
	}

	// No bytes = no chest list was ever written: an empty roster. A list that
	// exists but can't be parsed is null, not empty.
	internal static MiningOutputs Read(byte[] bytes) {
		if (bytes == null || bytes.Length == 0) return new MiningOutputs();
		// A non-empty roster holds at least the version and the count, two ints or 8 bytes.
		if (bytes.Length < 8 || bytes.Length > 4096) return null;
		try {
			var package = new ZPackage(bytes);
			if (package.ReadInt() != 1) return null; // absent-key default is handled above
			var count = package.ReadInt();
			if (count is < 0 or > MaxChests) return null; // a forged count can't allocate or loop big
			var outputs = new MiningOutputs();
			for (var n = 0; n < count; n++) {
				var link = HaulerState.ReadLink(package);
				// Duplicates reject the whole list.
				if (outputs.Chests.Any(l => l.Chest == link.Chest)) return null;
				outputs.Chests.Add(link);
			}
			// Bytes left over after the last link mean the layout doesn't match, so the whole
			// roster is rejected.
			return package.GetPos() == package.Size() ? outputs : null;
		} catch (Exception exception) when (exception is System.IO.IOException or System.IO.InvalidDataException
			or ArgumentException or OverflowException) {
			return null;
		}
	}

	internal static MiningOutputs Of(ZDO post) {
		// A null post or an absent key gives null bytes, and therefore an empty roster.
		return Read(post?.GetByteArray(Key, null));
	}

	// Every linked chest once, starting at the one the last round used (or the
	// one after it when retrying).
	internal IEnumerable<FarmStorageState.Link> Candidates(Guid previous, bool retryNext) {
		// With chests A, B, C and previous = B, start is 1 and the order is B, C, A. With
		// retryNext it is C, A, B. An unknown previous starts at A. If previous is the last chest
		// and retryNext is set, start equals Count and the modulo wraps it to 0. An empty roster
		// yields nothing.
		var start = Chests.FindIndex(c => c.Chest == previous);
		if (start < 0) start = 0;
		else if (retryNext) start++;
		for (var i = 0; i < Chests.Count; i++) yield return Chests[(start + i) % Chests.Count];
	}

	// Why a linked chest can't take a round right now, or null when it can.
	internal static string Validate(ZDO post, FarmStorageState.Link link, out Container chest) {
		chest = null;
		if (post == null) return "Shrine unavailable";
		if (link == null) return "Not assigned";
		var center = post.GetPosition();
		var radius = MiningPost.Radius(post);
		// The stored position is checked before resolving the chest, and the live position is
		// checked again below.
		if (!MiningPost.Inside(center, link.Position, radius)) return "Outside the mining radius";
		chest = FarmStorage.Resolve(link);
		if (!chest) return "Not loaded / missing";
		var position = chest.transform.position;
		if (!MiningPost.Inside(center, position, radius)) return "Outside the mining radius";
		// Access is checked for the player who made the link, at both the chest and the shrine.
		if (!chest.CheckAccess(link.Player) || !FarmSettingsNetwork.HasAccess(position, link.Player)
			|| !FarmSettingsNetwork.HasAccess(center, link.Player)) return "Access denied";
		if (chest.IsInUse()) return "Chest in use";
		if (WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO())) return "Transfer pending";
		return null;
	}

	// Applies a panel command on the shrine owner's machine, after checking the
	// sender's character, ownership and area access.
	internal static void Edit(ZDO post, MiningNetwork.Command command) {
		// The sender's character must be alive, owned by the sending peer and match the claimed
		// player id. Any failed check returns silently, with no feedback.
		var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(command.Character));
		if (post == null || post.GetOwner() != ZNet.GetUID() || !player || player.IsDead()
			|| player.GetOwner() != command.Peer || player.GetPlayerID() != command.Player
			|| !FarmSettingsNetwork.HasAccess(post.GetPosition(), command.Player)) return;

		// Ore toggles are handled before the roster is read, so they still work when the chest
		// list can't be parsed.
		if (command.Action == MiningNetwork.Action.Ores) {
			if ((player.transform.position - post.GetPosition()).sqrMagnitude > ReachSquared) {
				command.Feedback = "Stay within 8 m of the shrine.";
				return;
			}
			// Amount 1 means mine again and 2 means skip; any other value is ignored.
			if (command.Index < 0 || command.Index >= MiningOreFilter.Ores.Length || command.Amount < 1 || command.Amount > 2) return;
			var ore = MiningOreFilter.Ores[command.Index];
			var skipped = MiningOreFilter.Skipped(post);
			var skip = command.Amount == 2;
			if (skip) skipped.Add(ore.Item);
			else skipped.Remove(ore.Item);
			post.Set(MiningOreFilter.Key, MiningOreFilter.Write(skipped));
			MiningPost.Bump(post);
			MiningTargets.Rescan(post);
			command.Feedback = skip
				? "The Orebringers will leave " + MiningOreFilter.Label(ore) + " in the ground. Jobs already started finish first."
				: "The Orebringers will mine " + MiningOreFilter.Label(ore) + " again.";
			return;
		}

		var outputs = Of(post);
		if (outputs == null) {
			command.Feedback = "This shrine's chest list can't be read right now. Nothing was changed.";
			return;
		}

		if (command.Action == MiningNetwork.Action.Radius) {
			if ((player.transform.position - post.GetPosition()).sqrMagnitude > ReachSquared) {
				command.Feedback = "Stay within 8 m of the shrine.";
				return;
			}
			var limit = MiningPost.Limit(post);
			var radius = MiningPost.ClampRadius(command.Amount, limit);
			post.Set("rb_mining_radius", radius);
			var skipped = MiningOreFilter.Skipped(post);
			var changed = false;
			for (var n = 0; n < MiningOreFilter.Ores.Length; n++) {
				var item = MiningOreFilter.Ores[n].Item;
				// Bit n of command.X skips Ores[n]. For example, X = 5 sets bits 0 and 2, which
				// skips CopperOre and IronScrap and unskips the others. Add and Remove return true
				// only when the set actually changes, so a mask that matches the current filter
				// causes no write and no rescan.
				changed |= (command.X >> n & 1) != 0 ? skipped.Add(item) : skipped.Remove(item);
			}
			if (changed) post.Set(MiningOreFilter.Key, MiningOreFilter.Write(skipped));
			MiningPost.Bump(post);
			if (changed) MiningTargets.Rescan(post);
			command.Feedback = "Changes saved." + (command.Amount > limit
				? " This shrine's limit is " + limit.ToString("0") + " m"
					+ (limit < BeaconRadius ? "; an Orebringer beacon allows " + BeaconRadius.ToString("0") + " m" : "") + "."
				: "");
			return;
		}

		if (command.Action == MiningNetwork.Action.Link) {
			var view = FarmRecoveryRecord.Instance<ZNetView>(ZDOMan.instance.GetZDO(command.Target));
			var container = view ? view.GetComponent<Container>() : null;
			// The chest must be loaded and owned on this machine, eligible, openable by the
			// player, in an accessible area and within 8 m of the player.
			if (!view || !view.IsOwner() || !FarmStorage.Eligible(container) || !container.CheckAccess(command.Player)
				|| !FarmSettingsNetwork.HasAccess(view.transform.position, command.Player)
				|| (view.transform.position - player.transform.position).sqrMagnitude > ReachSquared) {
				command.Feedback = "The chest wasn't linked. Stand within 8 m of a chest you built and can open, then click it again.";
				return;
			}
			if (!MiningPost.Inside(post.GetPosition(), view.transform.position, MiningPost.Radius(post))) {
				command.Feedback = "This chest is outside the mining area. Move it inside or make the area bigger.";
				return;
			}
			var zdo = view.GetZDO();
			Guid identity;
			if (!FarmStorage.Identity(zdo, IdentityKey, out identity)) {
				// A stored identity that fails to parse aborts silently instead of being
				// overwritten.
				if (!string.IsNullOrEmpty(zdo.GetString(IdentityKey, ""))) return;
				identity = Guid.NewGuid();
				zdo.Set(IdentityKey, identity.ToString("N"));
			}
			var index = command.Index;
			// Index is the slot being replaced. The chest may already be in that slot, which
			// refreshes the link, but not in any other slot.
			if (outputs.Chests.Where((l, i) => i != index).Any(l => l.Chest == identity)) {
				command.Feedback = "This chest is already an output of this shrine.";
				return;
			}
			var link = new FarmStorageState.Link {
				Chest = identity, Hint = zdo.m_uid, Position = view.transform.position,
				Player = command.Player, Prefab = zdo.GetPrefab()
			};
			// An in-range index replaces that slot. Any other index appends, subject to MaxChests.
			if (command.Index >= 0 && command.Index < outputs.Chests.Count) {
				outputs.Chests[command.Index] = link;
			} else {
				if (outputs.Chests.Count >= MaxChests) {
					command.Feedback = "All " + MaxChests + " output chests are used. Unlink one first.";
					return;
				}
				outputs.Chests.Add(link);
			}
			post.Set(Key, outputs.Serialize());
			MiningPost.Bump(post);
			command.Feedback = "Output chest "
				+ (command.Index >= 0 && command.Index < outputs.Chests.Count ? "replaced." : outputs.Chests.Count + " linked. ")
				+ (outputs.Chests.Count < MaxChests ? "Click another chest, or press Escape when you're done." : "");
			// This is set only on a successful link; every failure path above leaves Data
			// untouched.
			command.Data = new byte[] { 1 };
			return;
		}

		if (command.Action != MiningNetwork.Action.Remove || command.Index < 0 || command.Index >= outputs.Chests.Count) return;
		// Being near either the shrine or the removed chest's stored position is enough.
		if ((player.transform.position - post.GetPosition()).sqrMagnitude > ReachSquared
			&& (player.transform.position - outputs.Chests[command.Index].Position).sqrMagnitude > ReachSquared) {
			command.Feedback = "Stay within 8 m of the shrine or the chest.";
			return;
		}
		outputs.Chests.RemoveAt(command.Index);
		post.Set(Key, outputs.Serialize());
		MiningPost.Bump(post);
		// When the last chest is removed while work is enabled, the work revision stored under
		// this key is advanced.
		if (outputs.Chests.Count == 0 && PostWork.Enabled(post))
			post.Set("fenvelor.post.work.v1", PostWork.Revision(post) + 1L);
		command.Feedback = "Output chest unlinked." + (outputs.Chests.Count == 0
			? " Work is now OFF until a chest is linked."
			: " The Orebringers' cargo goes to the other output chests.");
	}
}
