/*
 * Keeps the versioned list of chest links stored in a ZDO byte array, each link naming a chest by
 * Guid with a ZDOID hint, position, linking player and prefab hash. Callers parse bytes with
 * TryRead or TryReadRole, apply one add or remove through TryApply or TryApplyRole, which build a
 * new state and leave the current one unchanged, then store Serialize's output. Revision and the
 * Last fields record the latest operation, so a repeated request is recognised instead of applied
 * twice. Candidates and Priority pick which linked chest to try, in round-robin order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Fenvelor.Planting;

namespace Fenvelor.Farming;
internal sealed class FarmStorageState
{
    internal const string Key = "fenvelor.storage.v1";
    internal const string SourceKey = "fenvelor.storage.source.v1";
    internal const string TreeKey = "fenvelor.storage.tree.v1";
    internal const string TreeSourceKey = "fenvelor.storage.tree.source.v1";
    internal const string ChestKey = "fenvelor.storage.identity.v1";
    internal const int MaxChests = 3;
    /// <summary>
    /// Zero only for a never-changed state; each applied operation raises it by one, and TryApply
    /// accepts an operation only when the caller's expected revision matches it.
    /// </summary>
    internal long Revision;
    internal Guid LastRequest, LastChest;
    internal long LastPlayer;
    internal bool LastRemove;
    internal readonly List<Link> Chests = new();
    internal sealed class Link { internal Guid Chest; internal ZDOID Hint; internal Vector3 Position; internal long Player; internal int Prefab; }
    internal Link Get(Guid identity) => Chests.FirstOrDefault(c => c.Chest == identity);
    internal static string RoleKey(bool source) => source ? SourceKey : Key;
    internal static string TwinKey(bool source, bool tree) => !tree ? RoleKey(source) : source ? TreeSourceKey : TreeKey;
    internal static string WorkKey(FarmHarvestState state) => TwinKey(false, PlantTwins.IsTree(state));
    /// <summary>
    /// With a planting assignment the read goes through PlantStorage; otherwise the plain Key field
    /// is parsed, and a missing field gives an empty state.
    /// </summary>
    internal static bool ReadWork(ZDO post, FarmHarvestState state, out FarmStorageState links) => state.Planting?.Length > 0 ? PlantStorage.ReadRole(post, false, PlantTwins.IsTree(state), out links) : TryRead(post?.GetByteArray(Key), out links);
    internal static bool TryReadRole(byte[] bytes, bool source, out FarmStorageState state)
    {
        state = null;
        // A source side holds at most one chest: 109 bytes is the 57-byte header plus one 52-byte
        // link, and the count is checked again after parsing.
        return (!source || bytes == null || bytes.Length <= 109) && TryRead(bytes, out state) && (!source || state.Chests.Count <= 1);
    }
    internal static bool TryApplyRole(FarmStorageState current, FarmStorageState other, bool source, long expected, Guid request, Guid chest,
        ZDOID hint, Vector3 position, long player, int prefab, bool remove, out FarmStorageState updated)
    {
        updated = current;
        // One side holds at most one chest and the other up to MaxChests. An add is refused if the
        // other side already has the chest, if a work-side add finds the other side empty, or if
        // this side is full, unless this side's last request is this one, so TryApply can answer
        // the retry.
        return current is not null && other is not null && current.Chests.Count <= (source ? 1 : MaxChests) &&
            other.Chests.Count <= (source ? MaxChests : 1) && other.LastRequest != request && !((!remove && other.Get(chest) is not null) || (!remove && !source &&
            other.Chests.Count == 0) || (!remove && current.LastRequest != request && current.Chests.Count >= (source ? 1 : MaxChests))) &&
            TryApply(current, expected, request, chest, hint, position, player, prefab, remove, out updated);
    }
    /// <summary>
    /// The remembered chest counts only while the harvest state's LinkRevision equals Revision, so
    /// any link change restarts from the first chest; after a storage-full reason the next chest is
    /// tried first.
    /// </summary>
    internal Link Priority(FarmHarvestState state) => Candidates(state.LinkRevision == Revision ? state.Chest : Guid.Empty,
        state.Reason == "Storage full — checking the next chest in order" || state.Reason == "Storage full").FirstOrDefault();
    internal byte[] Serialize()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Header: int version, long revision, two 16-byte Guids, long player, one bool byte and
        // int count, 57 bytes; each link adds 16 + 8 + 4 + 12 + 8 + 4 = 52 bytes, matching
        // TryRead's length checks.
        writer.Write(Chests.Count == 4 ? 3 : 2); writer.Write(Revision); writer.Write(LastRequest.ToByteArray()); writer.Write(LastChest.ToByteArray());
        writer.Write(LastPlayer); writer.Write(LastRemove); writer.Write(Chests.Count);
        foreach (var c in Chests) { writer.Write(c.Chest.ToByteArray()); writer.Write(c.Hint.UserID); writer.Write(c.Hint.ID); writer.Write(c.Position.x); writer.Write(c.Position.y); writer.Write(c.Position.z); writer.Write(c.Player); writer.Write(c.Prefab); }
        return stream.ToArray();
    }
    internal static bool TryRead(byte[] bytes, out FarmStorageState state)
    {
        state = null;
        if (bytes == null) { state = new(); return true; }
        // 57 is an empty header and 265 is 57 + 4 × 52.
        if (bytes.Length is < 57 or > 265) return false;
        using var reader = new BinaryReader(new MemoryStream(bytes, false));
        int version = reader.ReadInt32();
        // Version 1 holds only the revision, request Guid and one link: 4 + 8 + 16 + 52 = 80
        // bytes.
        if (version is < 1 or > MaxChests || (version == 1 && bytes.Length != 80)) return false;
        var candidate = new FarmStorageState { Revision = reader.ReadInt64(), LastRequest = new(reader.ReadBytes(16)) };
        int count = 1;
        if (version >= 2)
        {
            candidate.LastChest = new(reader.ReadBytes(16)); candidate.LastPlayer = reader.ReadInt64();
            byte lastRemove = reader.ReadByte(); if (lastRemove > 1) return false; candidate.LastRemove = lastRemove == 1;
            count = reader.ReadInt32(); if (count < 0 || count > (version == 3 ? 4 : MaxChests) || (version == 3 && count != 4) || bytes.Length != 57 + (count * 52)) return false;
        }
        for (int i = 0; i < count; i++)
        {
            var link = new Link { Chest = new(reader.ReadBytes(16)), Hint = new(reader.ReadInt64(), reader.ReadUInt32()), Position = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()), Player = reader.ReadInt64(), Prefab = reader.ReadInt32() };
            // In version 1 an all-zero link means no chest and is skipped; an empty Guid with
            // other data set is rejected.
            if (version == 1 && link.Chest == Guid.Empty)
            {
                if (link.Hint == ZDOID.None && link.Position == Vector3.zero && link.Player == 0 && link.Prefab == 0) continue;
                return false;
            }
            if (link.Chest == Guid.Empty || link.Player == 0 || link.Prefab == 0 || !FarmCensus.Point(link.Position).IsValid || candidate.Get(link.Chest) is not null) return false;
            candidate.Chests.Add(link);
            if (version == 1) { candidate.LastChest = link.Chest; candidate.LastPlayer = link.Player; }
        }
        if (candidate.Revision < 0) return false;
        // A zero revision must be an empty state; a positive one must name its last request, chest
        // and player, with LastRemove agreeing with whether that chest is still listed.
        if (candidate.Revision == 0)
        {
            if (candidate.LastRequest != Guid.Empty || candidate.LastChest != Guid.Empty || candidate.LastPlayer != 0 || candidate.LastRemove || candidate.Chests.Count != 0) return false;
        }
        else if (candidate.LastRequest == Guid.Empty || candidate.LastChest == Guid.Empty || candidate.LastPlayer == 0 || (candidate.Get(candidate.LastChest) is null) != candidate.LastRemove) return false;
        state = candidate; return true;
    }
    internal static bool TryApply(FarmStorageState current, long expected, Guid request, Guid chest, ZDOID hint, Vector3 position, long player, int prefab, bool remove, out FarmStorageState updated)
    {
        updated = current;
        // long.MaxValue is refused so expected + 1 cannot overflow.
        if (current == null || expected is < 0 or long.MaxValue || request == Guid.Empty || chest == Guid.Empty || player == 0 || (!remove && (prefab == 0 || !FarmCensus.Point(position).IsValid))) return false;
        // A request equal to the last one applied is a retry: it succeeds, leaving the state as
        // is, only when it matches what was recorded and the revision is one above expected.
        if (current.LastRequest == request) return current.Revision == expected + 1 && current.LastChest == chest && current.LastPlayer == player && current.LastRemove == remove;
        if (current.Revision != expected) return false;
        var old = current.Get(chest);
        // The ternary binds after ||: a remove needs the chest present, an add needs it absent and
        // fewer than MaxChests links.
        if (remove ? old == null : old != null || current.Chests.Count >= MaxChests) return false;
        updated = new() { Revision = expected + 1, LastRequest = request, LastChest = chest, LastPlayer = player, LastRemove = remove };
        updated.Chests.AddRange(current.Chests.Where(c => c.Chest != chest));
        if (!remove) updated.Chests.Add(new() { Chest = chest, Hint = hint, Position = position, Player = player, Prefab = prefab });
        return true;
    }
    internal IEnumerable<Link> Candidates(Guid previous, bool retryNext)
    {
        // Example: three chests, previous at index 2 with retryNext gives start 3, yielding
        // indices 0, 1, 2. An unknown previous starts at 0; an empty list yields nothing.
        int start = Chests.FindIndex(c => c.Chest == previous);
        if (start < 0) start = 0; else if (retryNext) start++;
        for (int i = 0; i < Chests.Count; i++) yield return Chests[(start + i) % Chests.Count];
    }
}
