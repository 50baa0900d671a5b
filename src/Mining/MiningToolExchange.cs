/*
 * Handles the two pickaxe commands on a mining post, fitting the player's held pickaxe or handing
 * the fitted one back, and writes the result text to the command's Feedback. Checks on ownership,
 * the local player and the player's position run first, and any failure ends the call before the
 * post or inventory is touched. The fitted pickaxe is kept on the post's ZDO as packed bytes, and
 * an empty byte array means nothing is fitted. Each successful change calls MiningPost.Bump on the
 * post.
 */
using System;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Mining
{
    internal static class MiningToolExchange
    {
        internal static void Execute(ZDO post, MiningNetwork.Command c)
        {
            var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
            // These checks return with no feedback: only the post's owner may act, and only for
            // the living local player whose ID matches the command.
            if (post == null || post.GetOwner() != ZNet.GetUID() || player == null ||
                (UnityEngine.Object)player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() || player.IsDead() ||
                player.GetPlayerID() != c.Player)
                return;
            // 36 is 6 m squared, so the squared distance can be compared without a square root;
            // ward access is checked at the post's position.
            if ((player.transform.position - post.GetPosition()).sqrMagnitude > 36f ||
                !FarmSettingsNetwork.HasAccess(post.GetPosition(), c.Player))
            {
                c.Feedback = "Stand within 6 m of the shrine, and make sure no ward blocks you.";
                return;
            }

            var inv = player.GetInventory();
            if (c.Action == MiningNetwork.Action.FitTool)
            {
                if (MiningPost.ReadTool(post) != null)
                {
                    c.Feedback = "A pickaxe is already fitted. Return it first.";
                    return;
                }
                var held = player.GetRightItem();
                // The held item's signature must equal the command data, so the request is refused
                // if the player has changed items since asking.
                if (!MiningPost.IsPickaxe(held) || !FarmCargo.Equal(FarmWorkerInventory.Signature(held), c.Data))
                {
                    c.Feedback = "Hold the pickaxe you want to fit and use the shrine again.";
                    return;
                }
                // A clone is stored, unequipped and at grid position 0,0, so the packed copy
                // carries no inventory state.
                var fitted = held.Clone();
                fitted.m_equipped = false;
                fitted.m_gridPos = new Vector2i(0, 0);
                var signature = FarmCargo.Pack(new[] { fitted });
                player.UnequipItem(held, false);
                // The post is written before the pickaxe leaves the inventory. If removal fails,
                // the tool bytes go back to empty, but the player key keeps its new value.
                post.Set("rb_mining_tool", signature);
                post.Set("rb_mining_tool_player", c.Player);
                if (!inv.RemoveItem(held))
                {
                    post.Set("rb_mining_tool", Array.Empty<byte>());
                    c.Feedback = "Pickaxe unavailable; nothing fitted.";
                    return;
                }
                MiningPost.Bump(post);
                c.Feedback = "Pickaxe fitted: " + MiningPost.ToolText(fitted) +
                             ". Orebringers use it as a focus; it never wears.";
                return;
            }

            if (c.Action != MiningNetwork.Action.ReturnTool) return;
            var tool = MiningPost.ReadTool(post);
            if (tool == null)
            {
                c.Feedback = "No pickaxe is fitted.";
                return;
            }
            // The room check runs first, so a full inventory leaves the pickaxe fitted.
            if (!inv.CanAddItem(tool, tool.m_stack))
            {
                c.Feedback = "No room in your inventory for the pickaxe.";
                return;
            }
            var returned = tool.Clone();
            returned.m_equipped = false;
            // The post is cleared only after AddItem succeeds, so a failed add loses nothing.
            if (!inv.AddItem(returned))
            {
                c.Feedback = "Could not take the pickaxe; it stays fitted.";
                return;
            }
            post.Set("rb_mining_tool", Array.Empty<byte>());
            MiningPost.Bump(post);
            {
                // When the revision counts as enabled, it is advanced by one, and the increment is
                // skipped at long.MaxValue to avoid overflow.
                long r = PostWork.Revision(post);
                if (PostWork.IsEnabled(r) && r < long.MaxValue)
                    post.Set("fenvelor.post.work.v1", r + 1L);
            }
            c.Feedback = "Pickaxe returned. Work is now OFF; Orebringers finish their current section.";
        }
    }
}
