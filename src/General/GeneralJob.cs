/*
 * Lets task settings be edited while a worker is busy. Edits to the running task go into a
 * deferred copy, a flag asks for a replan, and the deferred tasks replace the live ones only once
 * the worker is idle and nothing is pending; a follower also flags a replan when its leader's
 * matching task differs.
 */
using System;
using System.Collections.Generic;

namespace Fenvelor.General
{
    internal static class GeneralJob
    {
        internal static bool Active(GeneralState s) { return s != null && s.Alive && s.Focus != null && (s.Step == GeneralStep.Source || s.Step == GeneralStep.Station || s.Step == GeneralStep.Craft || s.Step == GeneralStep.Collect || s.Step == GeneralStep.Deliver || s.Step == GeneralStep.ReturnInputs); }
        internal static GeneralTask EditTask(GeneralState s, int slot)
        {
            if (!Active(s) || slot != s.TaskIndex) return s.Tasks[slot];
            if (s.DeferredTasks[slot] == null)
            {
                // The copy is made by writing the task to a package and reading it back, then its
                // cargo is emptied. Apply later restores the inputs and outputs from the live
                // task, so cargo is never taken from the stale copy.
                ZPackage p = new ZPackage(); s.Tasks[slot].Write(p); s.DeferredTasks[slot] = GeneralTask.Read(new ZPackage(p.GetArray())); s.DeferredTasks[slot].Extra.AddRange(s.Tasks[slot].Extra);
                s.DeferredTasks[slot].Inputs = s.DeferredTasks[slot].Outputs = Array.Empty<byte>();
            }
            return s.DeferredTasks[slot];
        }
        internal static void Edited(GeneralState s, string status = "Idle")
        {
            if (Active(s) || s.Pending) s.ReplanAfterAction = true;
            else s.Idle(status);
            s.RetryAt = 0;
        }
        internal static void Apply(GeneralState s)
        {
            if (s.Pending || s.Step != GeneralStep.Idle) return;
            // Each deferred task takes over the live task's current cargo before replacing it, and
            // the deferred slot is then cleared.
            for (int i = 0; i < 6; i++) if (s.DeferredTasks[i] != null) { s.DeferredTasks[i].Inputs = s.Tasks[i].Inputs; s.DeferredTasks[i].Outputs = s.Tasks[i].Outputs; s.Tasks[i] = s.DeferredTasks[i]; s.DeferredTasks[i] = null; }
            s.ReplanAfterAction = false;
        }
        internal static void Complete(GeneralState before, GeneralState after)
        {
            if (!before.ReplanAfterAction && before.Enabled) return;
            after.Idle(after.Enabled ? "Applying updated settings" : "Work OFF"); Apply(after);
        }
        internal static void ObserveParent(GeneralState s)
        {
            if (s.Leader == Guid.Empty || !Active(s)) return;
            GeneralState leader = GeneralRecord.Read(GeneralTeam.LeaderRecord(s));
            if (leader == null) return;
            GeneralTask ours = leader.Tasks[s.TaskIndex], ownTask = s.Task;
            // A replan is triggered when the leader's enabled flag, station, source, destinations,
            // recipe or ingredient differs from ours, or when the leader's task is changing or
            // being removed.
            if (leader.Enabled == s.Enabled && ours.Station?.Id == ownTask.Station?.Id && ours.Source?.Id == ownTask.Source?.Id && ours.SameDestinations(ownTask) && ours.Recipe == ownTask.Recipe && ours.Ingredient == ownTask.Ingredient && !ours.Changing && !ours.Removing) return;
            s.Enabled = leader.Enabled; s.ReplanAfterAction = true;
        }
    }
}
