/*
 * Records which characters the local player damaged recently, and carries out follow and send-home
 * commands for a guard. Start installs a Harmony prefix on Character.Damage that timestamps each
 * non-player victim of the local player; PlayerHit reads those stamps for GuardCombat.Threat.
 * Execute changes a GuardState according to a network command, saves it to its ZDO record and
 * leaves a feedback message on the command.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Guarding;

internal static class GuardFollow
{
    private static readonly Dictionary<Character, float> hits = new Dictionary<Character, float>();
    private static Harmony patches;

    internal static void Start()
    {
        // Unpatching first lets Start be called again without stacking a second prefix.
        Stop();
        patches = new Harmony("com.calnotro.fenvelor.guard.follow");
        patches.Patch(
            AccessTools.Method(typeof(Character), "Damage"),
            prefix: new HarmonyMethod(typeof(GuardFollow), nameof(Damage)));
    }

    internal static void Stop()
    {
        patches?.UnpatchSelf();
        patches = null;
        hits.Clear();
    }

    /// <summary>
    /// Runs before every Character.Damage call and never blocks it. It only stamps the victim when
    /// the attacker's ZDOID is the local player's.
    /// </summary>
    private static void Damage(Character __instance, HitData hit)
    {
        if (!__instance || hit == null || !Player.m_localPlayer ||
            hit.m_attacker != Player.m_localPlayer.GetZDOID() || __instance.IsPlayer())
        {
            return;
        }
        // Old entries are not pruned one by one: once the table exceeds 64 entries it is emptied,
        // which also forgets recent hits.
        if (hits.Count > 64)
        {
            hits.Clear();
        }
        hits[__instance] = Time.time;
    }

    internal static bool PlayerHit(Character c)
        => c && hits.TryGetValue(c, out var time) && Time.time - time <= GuardCombat.MemorySeconds;

    internal static string Name(ZDO character)
        => character?.GetString(ZDOVars.s_playerName, "") is { Length: > 0 } n ? n : "a player";

    internal static void Execute(ZDO record, GuardState s, GuardNetwork.Command c)
    {
        if (c.Action == GuardNetwork.Action.SendHome)
        {
            // Ignored when the guard is not following anyone. Otherwise it is allowed for the
            // followed player, for commands with Peer 0, or for anyone with access at the guard's
            // anchor.
            if (s.FollowPlayer == 0L || (c.Player != s.FollowPlayer && c.Peer != 0L
                && !Fenvelor.Farming.FarmSettingsNetwork.HasAccess(s.Anchor, c.Player)))
            {
                return;
            }
            s.FollowPlayer = 0L;
            s.FollowName = "";
            s.FollowActive = false;
            // Status and retry are reset only when the guard is idle, so a guard in the middle of
            // a task keeps its current status text.
            if (s.Phase == GuardState.Step.Idle)
            {
                s.Status = "Going home";
                s.RetryAt = 0L;
            }
            GuardRecord.Save(record, s);
            // Feedback is written only for commands with a nonzero Peer.
            if (c.Peer != 0L)
            {
                c.Feedback = "Hearthguard " + (s.Slot + 1) +
                    " is going home to its shrine.";
            }
            return;
        }
        if (c.Action != GuardNetwork.Action.Follow)
        {
            return;
        }
        // The checks run in order: an empty slot is reported before any follow conflict, and a
        // pending transfer blocks following.
        if (!s.Living)
        {
            c.Feedback = "That Hearthguard slot is empty.";
        }
        else if (s.FollowPlayer == c.Player)
        {
            c.Feedback = "Hearthguard " + (s.Slot + 1) + " is already following you.";
        }
        else if (s.FollowPlayer != 0L)
        {
            c.Feedback = "Hearthguard " + (s.Slot + 1) + " is following " + s.FollowName +
                ". They have to send it home first.";
        }
        else if (s.Pending)
        {
            c.Feedback = "That Hearthguard is still moving items. Try again in a moment.";
        }
        else
        {
            // Abandoning collection first releases the loot claim held under this worker token,
            // then clears the task. Abandoning delivery just drops its link.
            if (s.Phase == GuardState.Step.Collect)
            {
                if (s.Current != null)
                {
                    GuardLoot.Release(s.Current.Target, s.Worker);
                }
                s.Current = null;
                s.Phase = GuardState.Step.Idle;
            }
            if (s.Phase == GuardState.Step.Deliver)
            {
                s.DeliverLink = null;
                s.Phase = GuardState.Step.Idle;
            }
            if (s.Assigned)
            {
                s.Unassign();
            }
            s.FollowPlayer = c.Player;
            s.FollowName = Name(ZDOMan.instance.GetZDO(c.Character));
            s.FollowActive = true;
            s.RetryAt = 0L;
            if (s.Phase == GuardState.Step.Idle)
            {
                s.Status = "Following " + s.FollowName;
            }
            GuardRecord.Save(record, s);
            // A downed guard still records the follow and gets a message saying it will follow
            // after healing.
            c.Feedback = "Hearthguard " + (s.Slot + 1) + (s.Phase == GuardState.Step.Down
                ? " will follow you once it has healed."
                : " is following you. It fights what attacks you and what you attack.");
        }
    }
}
