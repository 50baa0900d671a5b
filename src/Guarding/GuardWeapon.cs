/*
 * Carries out shrine commands that fit or return a guard post's weapon and ammo, on the peer that
 * owns both the post ZDO and the local player. Execute checks ownership, identity, distance and
 * ward access, sends ammo actions to Ammo, and handles weapon actions itself. Fitting writes a
 * packed single-item copy and the fitting player's ID into the post ZDO before removing the
 * original from the inventory; if removal fails, the stored bytes are cleared again. Returning
 * adds a clone to the inventory first and clears the ZDO only after that succeeds. Each successful
 * change calls GuardPost.Bump, and every result message is written to c.Feedback.
 */
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Guarding;

internal static class GuardWeapon
{
    internal static void Execute(ZDO post, GuardNetwork.Command c)
    {
        var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        // The command runs only when this peer owns the post and the player resolved from
        // c.Character is the local player, owned here, alive and carrying the ID in c.Player. Any
        // other case returns silently, with no feedback.
        if (post == null || post.GetOwner() != ZNet.GetUID() || !player || player != Player.m_localPlayer ||
            player.GetOwner() != ZNet.GetUID() || player.IsDead() || player.GetPlayerID() != c.Player)
        {
            return;
        }

        // 64 is 8 m squared, compared against the squared distance.
        if ((player.transform.position - post.GetPosition()).sqrMagnitude > 64f ||
            !FarmSettingsNetwork.HasAccess(post.GetPosition(), c.Player))
        {
            c.Feedback = "Stand within 8 m of the shrine, and make sure no ward blocks you.";
            return;
        }

        var inventory = player.GetInventory();

        if (c.Action == GuardNetwork.Action.FitAmmo || c.Action == GuardNetwork.Action.ReturnAmmo)
        {
            Ammo(post, c, inventory);
            return;
        }

        if (c.Action == GuardNetwork.Action.FitWeapon)
        {
            if (GuardPost.ReadWeapon(post) != null)
            {
                c.Feedback = "A weapon is already fitted. Take it back first.";
                return;
            }

            // Takes the first inventory item that GuardPost.IsWeapon accepts and whose signature
            // equals the one sent in c.Data.
            var held = inventory.GetAllItems().FirstOrDefault(i => GuardPost.IsWeapon(i) && FarmCargo.Equal(FarmWorkerInventory.Signature(i), c.Data));
            if (held == null)
            {
                c.Feedback = "Hold the weapon you want to fit and use the shrine again.";
                return;
            }

            // The stored copy is cleared of its equipped flag and grid position.
            var copy = held.Clone();
            copy.m_equipped = false;
            copy.m_gridPos = new Vector2i(0, 0);
            var bytes = FarmCargo.Pack([copy]);
            if (held.m_equipped)
            {
                // The held weapon is unequipped before it leaves the inventory.
                player.UnequipItem(held, false);
            }

            post.Set("fenvelor.guard.weapon.v1", bytes);
            post.Set("fenvelor.guard.weapon.player.v1", c.Player);
            // Removed only now that the post owns a copy, and back on any failure.
            if (!inventory.RemoveItem(held))
            {
                post.Set("fenvelor.guard.weapon.v1", System.Array.Empty<byte>());
                c.Feedback = "Weapon unavailable; nothing fitted.";
                return;
            }

            GuardPost.Bump(post);
            // SetupGap names the post's next missing setup step, and the feedback appends a
            // matching hint only for these exact strings.
            var thus = GuardPost.SetupGap(post);
            c.Feedback = "Weapon fitted: " + GuardPost.WeaponText(copy) + ". Every Hearthguard here hits with it, and it never wears." +
                (thus == "Fit arrows for the bow: hold them and use the shrine" || thus == "Fit bolts for the crossbow: hold them and use the shrine" ? " Next, hold " + GuardArms.AmmoWord(copy) + " and use the shrine to fit them." : thus == "Link a chest with the command wand" ? " Next, link a chest with the command wand." : "");
            return;
        }

        // Any other action is ignored.
        if (c.Action != GuardNetwork.Action.ReturnWeapon)
        {
            return;
        }

        var fitted = GuardPost.ReadWeapon(post);
        if (fitted == null)
        {
            c.Feedback = "No weapon is fitted.";
            return;
        }

        // Checks for room for the whole stored stack before cloning, so a full inventory leaves
        // the weapon fitted.
        if (!inventory.CanAddItem(fitted, fitted.m_stack))
        {
            c.Feedback = "No room in your inventory for the weapon.";
            return;
        }

        var back = fitted.Clone();
        back.m_equipped = false;
        if (!inventory.AddItem(back))
        {
            c.Feedback = "Could not take the weapon; it stays fitted.";
            return;
        }

        // The post is cleared only after the clone is in the inventory.
        post.Set("fenvelor.guard.weapon.v1", System.Array.Empty<byte>());
        GuardPost.Bump(post);
        WorkOff(post);
        c.Feedback = "Weapon returned. Work is now OFF; the Hearthguards rest at the shrine.";
    }

    // Without a weapon the Hearthguards stand down.
    private static void WorkOff(ZDO post)
    {
        // Advances the stored work revision by one, only while IsEnabled reports it on and the
        // value can still grow without overflowing.
        var work = PostWork.Revision(post);
        if (PostWork.IsEnabled(work) && work < long.MaxValue)
        {
            post.Set("fenvelor.post.work.v1", work + 1);
        }
    }

    private static void Ammo(ZDO post, GuardNetwork.Command c, Inventory inventory)
    {
        var weapon = GuardPost.ReadWeapon(post);
        if (c.Action == GuardNetwork.Action.FitAmmo)
        {
            if (!GuardArms.NeedsAmmo(weapon))
            {
                c.Feedback = "Fit a bow or a crossbow first. Arrows and bolts go in after it.";
                return;
            }

            if (GuardPost.ReadAmmo(post) != null)
            {
                c.Feedback = "Ammo is already fitted. Take it back first.";
                return;
            }

            // Ammo must pass GuardArms.Fits for the fitted weapon as well as match the sent
            // signature.
            var held = inventory.GetAllItems().FirstOrDefault(i => GuardArms.Fits(weapon, i) && FarmCargo.Equal(FarmWorkerInventory.Signature(i), c.Data));
            if (held == null)
            {
                c.Feedback = "Hold the " + GuardArms.AmmoWord(weapon) + " you want to fit and use the shrine again.";
                return;
            }

            var copy = held.Clone();
            // Only one unit is stored, and RemoveItem(held, 1) takes a single unit from the held
            // stack.
            copy.m_stack = 1;
            copy.m_equipped = false;
            copy.m_gridPos = new Vector2i(0, 0);
            post.Set("fenvelor.guard.ammo.v1", FarmCargo.Pack([copy]));
            post.Set("fenvelor.guard.ammo.player.v1", c.Player);
            if (!inventory.RemoveItem(held, 1))
            {
                post.Set("fenvelor.guard.ammo.v1", System.Array.Empty<byte>());
                c.Feedback = "Ammo unavailable; nothing fitted.";
                return;
            }

            GuardPost.Bump(post);
            c.Feedback = GuardPost.AmmoText(copy) + " fitted: one is enough, the Hearthguards never use it up. Each shot hits with the " + GuardArms.WeaponWord(weapon) + "'s damage plus its own." +
                (GuardPost.SetupGap(post) == "Link a chest with the command wand" ? " Next, link a chest with the command wand." : "");
            return;
        }

        var fitted = GuardPost.ReadAmmo(post);
        if (fitted == null)
        {
            c.Feedback = "No ammo is fitted.";
            return;
        }

        // Room is checked for the stored stack, which was set to one when fitted.
        if (!inventory.CanAddItem(fitted, fitted.m_stack))
        {
            c.Feedback = "No room in your inventory for the ammo.";
            return;
        }

        var back = fitted.Clone();
        back.m_equipped = false;
        if (!inventory.AddItem(back))
        {
            c.Feedback = "Could not take the ammo; it stays fitted.";
            return;
        }

        post.Set("fenvelor.guard.ammo.v1", System.Array.Empty<byte>());
        GuardPost.Bump(post);
        // Returning ammo turns work off only when the fitted weapon needs ammo.
        if (GuardArms.NeedsAmmo(weapon))
        {
            // A bow or crossbow cannot shoot without its ammo.
            WorkOff(post);
            c.Feedback = GuardPost.AmmoText(back) + " returned. Work is now OFF; the Hearthguards rest at the shrine.";
            return;
        }

        c.Feedback = GuardPost.AmmoText(back) + " returned.";
    }
}
