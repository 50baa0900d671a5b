/*
 * Stores a tamed serpent's state in its ZDO: one serialized state blob plus separate keys for the
 * tame flag, pending tame data, status, recording flag, cargo mode and name. Read only returns
 * state for ZDOs of the Serpent prefab with the tame flag set, and stamps it with the ZDO id. Save
 * is allowed only for the owner; it bumps the revision and mirrors the recording and cargo flags
 * into their own keys. Tick relies on that recording flag to append the owner-side body position
 * to the route draft while recording.
 */
using System;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Serpents
{
    internal static class SerpentRecord
    {
        internal const string TameKey = "rb_serpent_tamed";
        internal const string PendingKey = "rb_serpent_tame_pending";
        internal const string StatusKey = "rb_serpent_status";
        internal const string RecordingKey = "rb_serpent_recording";
        internal const string CargoKey = "rb_serpent_cargo";
        internal const string NameKey = "rb_serpent_name";

        internal static string CustomName(ZDO z)
            => SerpentFleet.CleanName(z?.GetString(NameKey, "") ?? "");

        internal static bool Marked(ZDO z) => z != null &&
            z.GetPrefab() == "Serpent".GetStableHashCode() && z.GetBool(TameKey);

        internal static SerpentState Read(ZDO z)
        {
            if (!Marked(z)) return null;
            // The full state is kept as one serialized byte array under this key.
            var state = SerpentState.Read(z.GetByteArray("fenvelor.serpent.state.v1"));
            // State without a valid ZDO id is treated as unloaded.
            if (state == null || z.m_uid == ZDOID.None) return null;
            state.Body = z.m_uid;
            return state;
        }

        internal static void Save(ZDO z, SerpentState state)
        {
            // Saving is refused if this peer no longer owns the ZDO, the state belongs to another
            // body, or the revision would overflow.
            if (z == null || z.GetOwner() != ZNet.GetUID() || state.Body != z.m_uid
                || state.Revision == long.MaxValue)
                throw new InvalidOperationException("Serpent authority changed before saving");
            state.Revision++;
            z.Set("fenvelor.serpent.state.v1", state.Serialize());
            // These mirrored bools let readers check recording and cargo mode without
            // deserializing the state.
            z.Set(RecordingKey, state.Draft?.Recording ?? false);
            z.Set(CargoKey, state.TravelMode == SerpentState.Mode.Cargo);
        }

        internal static string Status(ZDO z) => z?.GetString(StatusKey, "") ?? "";

        internal static void SetStatus(ZDO z, string value)
        {
            // Only the owner writes the status, and the text passes through BoundedReason first.
            if (z != null && z.GetOwner() == ZNet.GetUID())
                z.Set(StatusKey, FarmHarvestState.BoundedReason(value));
        }

        /// <summary>
        /// A tame is pending when the byte array exists and is not empty.
        /// </summary>
        internal static bool HasPendingTame(ZDO z) => z?.GetByteArray(PendingKey)?.Length > 0;

        internal static void Tick(SerpentBody body, long now)
        {
            if (!body || !body.View || !body.View.IsValid() ||
                !body.View.IsOwner() || body.Character.IsDead())
                return;
            ZDO z = body.View.GetZDO();
            // The cheap bool check skips deserializing the state for serpents that are not
            // recording.
            if (!z.GetBool(RecordingKey)) return;
            SerpentState state = Read(z);
            if (state?.Draft == null || !state.Draft.Recording) return;
            // Points are only taken while the draft's editor is driving.
            if (body.DriverPlayer != state.Draft.Editor)
            {
                SetStatus(z, "Recording paused — the route editor must drive.");
                return;
            }
            var position = body.transform.position;
            if (!SerpentDepot.WaterPosition(position))
            {
                SetStatus(z, "Recording paused — return to water.");
                return;
            }
            string error;
            // A point that Append rejects leaves the state unsaved and shows the returned error as
            // the status.
            if (!state.Draft.Append(position, now, out error))
            {
                SetStatus(z, error);
                return;
            }
            state.Position = position;
            SetStatus(z, "Recording journey");
            // Each accepted point saves the state, which also increments its revision.
            Save(z, state);
        }
    }
}
