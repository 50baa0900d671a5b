namespace Fenvelor.Farming;

using System;
using Fenvelor.Hauling;
using UnityEngine;

// One owner-locked switch on each managed shrine. Its revision is cumulative
// rather than a bit flip: identical retries cannot regress a newer decision.
// Enabled is even, because a new or replaced post defaults on; disabled is odd.
internal static class PostWork {
    internal const string Key = "fenvelor.post.work.v1";
    internal const string IdleStatus = "Work disabled - idle at shrine";

    internal static Func<ZDO, string> EnableGate;
    private const float AncestralStep = 1.6f;

    // A managed post: any worker post, or a hauler, mining, fishing, forage, upkeep, guard or builder post.
    internal static bool IsPost(ZDO post) {
        return WorkerContext.IsPost(post) || (post != null &&
            (post.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerPost")
             || post.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_MiningPost")
             || post.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_FishingPost")
             || post.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_ForagePost")
             || post.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_UpkeepPost")
             || post.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_GuardPost")
             || post.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_BuilderPost")));
    }
    /// <summary>
    /// A post without the key reads 0, which is on. A null post reads -1.
    /// </summary>
    internal static long Revision(ZDO post) {
        return post?.GetLong(Key, 0) ?? -1L;
    }
    internal static bool Enabled(ZDO post) { return IsPost(post) && IsEnabled(Revision(post)); }
    /// <summary>
    /// Negative revisions are never enabled.
    /// </summary>
    internal static bool IsEnabled(long revision) { return revision >= 0 && (revision & 1L) == 0L; }
    internal static bool Disabled(ZDO post) { return post != null && !Enabled(post); }

    // Only same-revision toggles are accepted. Overflow is deliberately refused
    // instead of wrapping around or aliasing an unrelated off revision.
    internal static bool TryChange(long current, long expected, bool enabled, out long updated) {
        updated = current;
        if (current < 0 || current != expected) return false;
        if (current == long.MaxValue) return false;
        if (IsEnabled(current) != enabled) updated = updated + 1;
        return true;
    }

    // Whether a switched-off shrine blocks this farm action.
    internal static bool BlocksFarm(ZDO post, FarmHarvestNetwork.Action action) {
        return Disabled(post) && FarmWorkerInventory.BlocksWork(action);
    }
    internal static bool BlocksFarm(ZDO post, FarmHarvestNetwork.Action action,
                                    FarmHarvestState state) {
        // Work at the current job boundary is not blocked, so a job in progress can finish.
        return BlocksFarm(post, action) && !WorkerJobBoundary.Current(state);
    }

    /// <summary>
    /// Only the post's owner applies the change, and only for the live player who sent it. 36 is 6
    /// m squared.
    /// </summary>
    internal static void Execute(ZDO post, HaulerNetwork.Command command) {
        Player player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance?.GetZDO(command.Character));
        ZNetView view = FarmRecoveryRecord.Instance<ZNetView>(post);
        if (!IsPost(post) || !view || !view.IsValid() || !view.IsOwner() || view.m_ghost
            || !player || player.IsDead() || player.GetOwner() != command.Peer
            || player.GetPlayerID() != command.Player) return;
        if ((player.transform.position - view.transform.position).sqrMagnitude > 36f
            || !FarmSettingsNetwork.HasAccess(view.transform.position, command.Player)) {
            command.Feedback = "Stand within 6 m of the shrine, and make sure no ward blocks you.";
            return;
        }
        // The gate is consulted only when turning work on; turning it off is always allowed.
        if (command.Source) {
            string refusal = EnableGate?.Invoke(post);
            if (refusal != null) {
                command.Feedback = refusal;
                return;
            }
        }
        long updated;
        if (!TryChange(Revision(post), command.Revision, command.Source, out updated)) {
            command.Feedback = "Someone else just changed this switch. Check it and try again.";
            return;
        }
        post.Set(Key, updated);
        command.Feedback = command.Source ? "Work turned on."
            : "Work turned off. The workers finish their current job, then wait at the shrine.";
    }

    // A stable spot beside the shrine for each worker, so several spirits do
    // not idle at one point.
    internal static Vector3 Home(Vector3 anchor, System.Guid worker) {
        // The angle comes from the first four bytes of the id modulo 360, placing each worker 1.1
        // m from the anchor.
        float angle = (float)(BitConverter.ToUInt32(worker.ToByteArray(), 0) % 360) * Mathf.Deg2Rad;
        return anchor + new Vector3(Mathf.Cos(angle) * 1.1f,
                                    AncestralStep, Mathf.Sin(angle) * 1.1f);
    }

    // Moves an idle worker smoothly to its spot at the shrine; only the owner moves it.
    internal static void IdleAtPost(Character character, Rigidbody body, ZNetView view,
                                    Vector3 anchor, System.Guid worker, float speed,
                                    ref Vector3 velocity, ref float turnVelocity) {
        // A non-owner clears its velocities so it starts from rest if it gains ownership.
        if (!view.IsOwner()) {
            velocity = Vector3.zero;
            turnVelocity = 0f;
            return;
        }
        Vector3 home = Home(anchor, worker);
        Vector3 next = Vector3.SmoothDamp(character.transform.position, home,
                                          ref velocity, 0.28f, speed, Time.fixedDeltaTime);
        // Snaps to the spot within 3 mm (0.003 squared) so damping does not creep forever.
        if ((next - home).sqrMagnitude < 0.000009f) {
            next = home;
            velocity = Vector3.zero;
        }
        FarmSpiritTravel.FaceTarget(character, body, next, ref turnVelocity, Time.fixedDeltaTime);
        // Body, transform and ZDO are all set to the same point so peers see the same position.
        body.position = next;
        character.transform.position = next;
        view.GetZDO().SetPosition(next);
        view.GetZDO().SetRotation(body.rotation);
    }
}
