/*
 * Helpers for planting posts and their twinned tree worker, all read from networked ZDO fields.
 * TreeToken derives the tree worker's identity from the post's summon request. TryRecord and
 * TryRecordInRecords use that token to find the tree's recovery record among nearby objects, and
 * Linked, Vacant and PartnerDead build their checks on that lookup. Status and Activity turn the
 * post's roster into one text line per slot.
 */
using System;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    /// <summary>Pairing and status of the twinned workers (<see cref="FarmTwins"/>).</summary>
    internal static class PlantTwins
    {
        /// <summary>
        /// String and bool keys shared by posts, recovery records and tree workers. PairKey holds
        /// the summon request in "N" form.
        /// </summary>
        internal const string PairKey = "fenvelor.twins.pair.v1";
        internal const string ReadyKey = "fenvelor.twins.ready.v1";
        internal const string IssuedKey = "fenvelor.twins.issued.v1";

        internal static bool IsTree(ZDO worker) => worker != null && worker.GetPrefab() == PrefabHashes.TreeSpirit;

        internal static bool IsTree(FarmHarvestState state) => state is { TreeWorker: true };

        /// <summary>Deterministic identity for a summoned tree spirit.</summary>
        internal static Guid TreeToken(Guid crop)
        {
            // An unset request yields an empty token rather than a hash.
            if (crop == Guid.Empty) return Guid.Empty;
            // The first 16 bytes of the SHA-256 digest become the Guid, so the same request always
            // gives the same token and any peer can recompute it.
            using var hash = System.Security.Cryptography.SHA256.Create();
            return new Guid(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                "Fenvelor.TreeTwin.v1:" + crop.ToString("N"))).Take(16).ToArray());
        }

        /// <summary>The tree twin's recovery record for the post, or null if there is none.</summary>
        internal static ZDO Record(ZDO post) => TryRecord(post, out var record) ? record : null;
        /// <summary>
        /// True means the answer is settled, with record null when there is none. False means it
        /// could not be settled, for example a non-planting post or a census that is not ready.
        /// </summary>
        internal static bool TryRecord(ZDO post, out ZDO record)
        {
            record = null;
            if (!WorkerContext.IsPlanting(post) || !WorkerContext.IsPost(post) ||
                !FarmSpiritNetwork.ReadSlot(post, out var state)) return false;
            if (state.Status != FarmSpiritState.Stage.Summoned) return true;   // no summoned pair, so no record
            // Gathers objects within 2 units of the post and only searches them once the census
            // reports Ready.
            return FarmCensus.Collect(post.GetPosition(), 2f, out var records) == FarmCensus.State.Ready
                && TryRecordInRecords(post, records, out record);
        }

        /// <summary>Role-local match for <paramref name="records"/>; null if this post has no awaiting partner.</summary>
        internal static bool TryRecordInRecords(ZDO post, System.Collections.Generic.IList<ZDO> records, out ZDO record)
        {
            record = null;
            // Null input or more than 20000 records gives up as undetermined.
            if (post == null || records == null || records.Count > 20000) return false;
            if (!FarmSpiritNetwork.ReadSlot(post, out var summon)) return false;
            if (summon.Status != FarmSpiritState.Stage.Summoned) return true;   // no summoned pair, so no record
            var tree = TreeToken(summon.Request);
            // Keeps recovery records whose worker field matches the token, then merges entries for
            // the same ZDO id.
            var wanted = records.Where(r => r != null && r.IsValid() && r.GetPrefab() == PrefabHashes.RecoveryRecord &&
                r.GetString("fenvelor.harvest.worker.v1", "") == tree.ToString("N")).GroupBy(r => r.m_uid).Select(g => g.First()).ToArray();
            // Two distinct matching records are ambiguous and count as undetermined.
            if (wanted.Length > 1) return false;
            record = wanted.FirstOrDefault();
            if (record == null) return true;
            var state = FarmRecoveryRecord.Read(record);
            // A single match must also agree on tree role, worker, pair key, farm identity and
            // pending work. If any fails the result is false, although record stays assigned.
            return state != null && state.TreeWorker && state.Worker == tree &&
                record.GetString(PairKey, "") == summon.Request.ToString("N") &&
                post.GetString("fenvelor.identity.v1", "") == state.Farm.ToString("N") &&
                PlantWork.Peek(state) != null;
        }

        /// <summary>The spirit state of a post of the given kind, or null if it has none.</summary>
        internal static FarmSpiritState ReadState(ZDO post, bool tree)
        {
            return WorkerContext.IsPost(post) && WorkerContext.IsPlanting(post) &&
                WorkerContext.IsTreePost(post) == tree &&
                FarmSpiritNetwork.ReadSlot(post, out var state) ? state : null;
        }

        internal static ZDO Worker(ZDO post, bool tree)
        {
            var state = ReadState(post, tree);
            // Returns the post's target connection, or null when the post's kind differs or no ZDO
            // manager exists.
            return state == null ? null : ZDOMan.instance?.GetZDO(post.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
        }

        /// <summary>Whether this exact worker is still the post's authenticated partner.</summary>
        internal static bool Linked(ZDO post, ZDO tree)
            => IsTree(tree) && FarmSpiritNetwork.ReadSlot(post, out var state) &&
                state.Status == FarmSpiritState.Stage.Summoned &&
                tree.GetString("fenvelor.spirit.token", "") == TreeToken(state.Request).ToString("N") &&
                tree.GetString(PairKey, "") == state.Request.ToString("N") &&
                Record(post) is ZDO record && record.GetBool(ReadyKey) &&
                record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target) == tree.m_uid;

        /// <summary>
        /// An unset id counts as gone. Otherwise the object must be absent and also listed among
        /// dead ZDOs, so an object that is merely unloaded is not treated as gone.
        /// </summary>
        internal static bool ProvenGone(ZDOID id)
            => id == ZDOID.None || ZDOMan.instance is { } m && m.GetZDO(id) == null && m.m_deadZDOs.ContainsKey(id);

        /// <summary>Whether a post has no tree twin left to wait on.</summary>
        internal static bool Vacant(ZDO post) => !WorkerContext.IsPlanting(post) || (TryRecord(post, out var record)
            && (record == null || (record.GetBool(ReadyKey)
                && ProvenGone(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target)))));

        /// <summary>
        /// Only a linked pair with a ready record can report a death.
        /// </summary>
        internal static bool PartnerDead(ZDO post, ZDO worker)
        {
            if (!WorkerContext.Linked(post, worker) || Record(post) is not { } record || !record.GetBool(ReadyKey)) return false;
            // For the tree worker the partner is the post's target; otherwise it is the record's
            // target, the tree.
            var id = (IsTree(worker) ? post : record).GetConnectionZDOID(ZDOExtraData.ConnectionType.Target);
            var zdo = ZDOMan.instance?.GetZDO(id);
            // A missing health value defaults to 60, so only a stored value of 0 or less counts as
            // dead.
            return ProvenGone(id) || (zdo != null && zdo.GetFloat(ZDOVars.s_health, 60f) <= 0f);
        }

        /// <summary>Plain-language status of each post's own role, for the keeper's screen.</summary>
        internal static string Status(ZDO post)
        {
            // A pending split overrides every other status.
            if (PlantPostSplit.Pending(post)) return "Separating the existing tree worker; saved items retained.";
            if (WorkerContext.IsPlanting(post) && FarmRoster.Read(post, out var roster))
            {
                // Each worker reports its own state: a half-summoned pair must not read as a finished one.
                string name = WorkerContext.IsTreePost(post) ? "Grovetender" : "Seedsower";
                if (roster.Slots[0].Status == FarmSpiritState.Stage.Empty)
                    return "Use one " + name + " summoning stone to summon two.";
                // One line per roster slot up to the post's capacity, numbered from 1.
                return string.Join("\n", Enumerable.Range(0, FarmRoster.Capacity(post)).Select(i =>
                    name + " " + (i + 1) + ": " + (roster.Slots[i].Status == FarmSpiritState.Stage.Reserved
                        ? "Companion is on its way" : WorkerStatus(FarmRoster.Worker(post, roster, i)))));
            }
            // Fallback when the post is not planting or its roster cannot be read.
            var worker = Worker(post, WorkerContext.IsTreePost(post));
            return worker == null
                ? "None here yet (or still loading). Use a " +
                    (WorkerContext.IsTreePost(post) ? "Grovetender" : "Seedsower") + " summoning stone to summon one."
                : WorkerStatus(worker);
        }

        /// <summary>Current activity of each worker at the post.</summary>
        internal static string Activity(ZDO post)
        {
            if (post == null || !WorkerContext.IsPlanting(post) || !FarmRoster.Read(post, out var roster)) return "";
            string name = WorkerContext.IsTreePost(post) ? "Grovetender" : "Seedsower";
            return string.Join("\n", Enumerable.Range(0, FarmRoster.Capacity(post)).Select(i =>
                name + " " + (i + 1) + ": " + (roster.Slots[i].Status == FarmSpiritState.Stage.Empty
                    ? "Empty" : roster.Slots[i].Status == FarmSpiritState.Stage.Reserved
                    ? "Joining" : WorkerActivity(FarmRoster.Worker(post, roster, i)))));
        }

        private static string WorkerActivity(ZDO zdo)
        {
            // "Out of range" covers both an unfound ZDO and a ZDO without a loaded spirit.
            var spirit = zdo == null ? null : FarmRecoveryRecord.Instance<FarmSpirit>(zdo);
            return spirit ? spirit.Activity() : "Out of range";
        }

        private static string WorkerStatus(ZDO zdo)
        {
            // A null ZDO is reported as absent rather than treated as an error.
            if (zdo == null) return "absent / synchronizing";
            var spirit = FarmRecoveryRecord.Instance<FarmSpirit>(zdo);
            return spirit ? spirit.PlayerStatus() : "present / not loaded";
        }
    }
}
