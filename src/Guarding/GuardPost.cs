/*
 * Runs a shrine that stores a fitted weapon, its ammo and a key as packed item bytes on its
 * networked ZDO, and reports what the shrine still needs before guard workers can use it. Player
 * use goes through UseItem into fit requests sent over GuardNetwork, and no local ZDO write is
 * made for them. Reads go through a cache keyed by the ZDO's data revision, so hover text, setup
 * checks and GuardArms lookups unpack the bytes once per change. After Awake, Initialize repeats
 * every second, and the owner stamps the post's identity there. Destroying the piece drops
 * whatever items it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fenvelor.Farming;
using Fenvelor.Mining;
using UnityEngine;

namespace Fenvelor.Guarding
{
    // A fitted weapon is inventory cargo stored directly on the post's ZDO.
    // Ammo for a bow or a crossbow is separate cargo beside it.
    // The weapon, its ammo and a fitted key drop with the post.
    internal sealed class GuardPost : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Keys into the post's ZDO. Renaming any of them leaves data already saved under the old
        /// string unread.
        /// </summary>
        internal const string IdentityKey = "fenvelor.guard.post.v1";
        internal const string WeaponKey = "fenvelor.guard.weapon.v1";
        internal const string WeaponPlayerKey = "fenvelor.guard.weapon.player.v1";
        internal const string AmmoKey = "fenvelor.guard.ammo.v1";
        internal const string AmmoPlayerKey = "fenvelor.guard.ammo.player.v1";
        internal const string RadiusKey = "rb_guard_radius";
        internal const string SettingsRevisionKey = "rb_guard_settings_rev";
        /// <summary>
        /// Radius bounds used by ClampRadius: a stored radius is pulled into 10..200, and a
        /// non-finite one becomes 50.
        /// </summary>
        internal const float DefaultRadius = 50f;
        internal const float BaseRadius = DefaultRadius;
        internal const float MaxRadius = 200f;
        internal const float MinRadius = 10f;
        internal const string Name = "Hearthguard shrine";

        /// <summary>
        /// Set in Awake. Every ZDO access below first checks that it is present and valid, since
        /// the view can be unset or invalid.
        /// </summary>
        internal ZNetView View;
        WearNTear wear;
        /// <summary>
        /// Last built hover text and its unscaled time. GetHoverText reuses it for HoverSeconds, so
        /// the ZDO reads and string building run at most about four times a second.
        /// </summary>
        string hoverText;
        float hoverAt;
        // Posts currently loaded.
        internal static readonly List<GuardPost> Loaded = new List<GuardPost>();
        internal const float HoverSeconds = 0.25f;

        void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
            // Runs 0.1 s after spawn and then every second until OnDestroy cancels it. A client
            // that becomes owner later still does the setup on its next tick.
            InvokeRepeating("Initialize", 0.1f, 1f);
            wear = GetComponent<WearNTear>();
            // Stored items fall to the ground when the piece breaks. The handler is removed again
            // in OnDestroy.
            if (wear) wear.m_onDestroyed += DropWeapon;
        }

        void Initialize()
        {
            // Runs on every client each tick, before the ownership check below.
            GuardAttachment.ObserveWorld();
            if (!View || !View.IsValid() || !View.IsOwner()) return;
            ZDO post = View.GetZDO();
            // The identity is set once, as 32 hex digits. GuardRecord derives slot tokens from it,
            // so a new value would leave existing slot records unmatched.
            if (string.IsNullOrEmpty(post.GetString(IdentityKey, "")))
                post.Set(IdentityKey, Guid.NewGuid().ToString("N"));
            // A missing value reads as -1 and is replaced by 1. Any value of 0 or more is kept.
            if (post.GetLong("fenvelor.post.work.v1", -1L) < 0)
                post.Set("fenvelor.post.work.v1", 1L);
            // Runs before EnsureSlots, which reads GuardAttachment.WorkerSlots to decide how many
            // slot records to create. EnsureSlots returns at once unless this peer is the server.
            GuardAttachment.RefreshPost(post);
            GuardRecord.EnsureSlots(post);
        }

        internal const string NoWeapon = "Fit a weapon: hold it and use the shrine";
        void OnDestroy()
        {
            CancelInvoke();
            Loaded.Remove(this);
            if (wear) wear.m_onDestroyed -= DropWeapon;
        }

        void DropWeapon()
        {
            // Only the owner clears the bytes and spawns the drops, so one peer drops the items
            // instead of every client that sees the piece break.
            if (!View || !View.IsValid() || !View.IsOwner()) return;
            ZDO post = View.GetZDO();
            ItemDrop.ItemData key = DungeonKey.Read(post);
            if (key != null)
            {
                // The stored bytes are emptied before the drop, so this ZDO no longer holds the
                // key that was just spawned.
                post.Set("fenvelor.dungeon.key.v1", Array.Empty<byte>());
                ItemDrop.DropItem(key, key.m_stack, transform.position + Vector3.up, Quaternion.identity);
            }
            ItemDrop.ItemData ammo = ReadAmmo(post);
            if (ammo != null)
            {
                post.Set(AmmoKey, Array.Empty<byte>());
                ItemDrop.DropItem(ammo, ammo.m_stack, transform.position + Vector3.up, Quaternion.identity);
            }
            ItemDrop.ItemData item = ReadWeapon(post);
            // Key and ammo are already handled at this point, so each of the three items drops on
            // its own even when the weapon is missing.
            if (item == null)
                return;
            post.Set(WeaponKey, Array.Empty<byte>());
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        }

        internal static bool IsWeapon(ItemDrop.ItemData item)
        {
            // Any item that GuardArms assigns some kind counts as a weapon. Kind.None covers
            // everything else.
            return GuardArms.KindOf(item) != GuardArms.Kind.None;
        }

        // Missing, corrupt or multi-item state reads as absence.
        static ItemDrop.ItemData ReadItem(ZDO post, string key, Func<ItemDrop.ItemData, bool> fits)
        {
            byte[] bytes = post.GetByteArray(key);
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                List<ItemDrop.ItemData> items = FarmCargo.Unpack(bytes);
                // Only a list of exactly one item that passes fits is returned. An empty list, two
                // or more items, or a rejected item all give null. Exceptions other than the three
                // caught types propagate.
                return items.Count == 1 && fits(items[0]) ? items[0] : null;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException)
            {
                return null;
            }
        }

        // Each post's cargo is unpacked once per data revision.
        static readonly Dictionary<ZDOID, Cached> weapons = new Dictionary<ZDOID, Cached>();

        /// <summary>
        /// Revision is the ZDO's DataRevision at unpack time. When the two differ, the entry is
        /// rebuilt from the bytes.
        /// </summary>
        sealed class Cached
        {
            internal uint Revision;
            internal ItemDrop.ItemData Weapon;
            internal ItemDrop.ItemData Ammo;
            internal GuardArms Arms;
        }

        /// <summary>
        /// Returns null only for a null post. Otherwise it returns an entry whose fields may be
        /// null. A hit needs the same id and an equal DataRevision.
        /// </summary>
        static Cached Fitted(ZDO post)
        {
            if (post == null) return null;
            Cached cached;
            if (weapons.TryGetValue(post.m_uid, out cached) && cached.Revision == post.DataRevision) return cached;
            ItemDrop.ItemData weapon = ReadItem(post, WeaponKey, IsWeapon);
            ItemDrop.ItemData ammo = ReadItem(post, AmmoKey, GuardArms.IsAmmo);
            // The whole table is cleared once it holds more than 128 entries, so it never grows
            // past 129. At 128 entries a miss adds a 129th, and the next miss clears it.
            if (weapons.Count > 128) weapons.Clear();
            return weapons[post.m_uid] = new Cached
            {
                Revision = post.DataRevision,
                Weapon = weapon,
                Ammo = ammo,
                Arms = GuardArms.Build(weapon, ammo)
            };
        }

        internal static ItemDrop.ItemData ReadWeapon(ZDO post) { return Fitted(post)?.Weapon; }
        internal static ItemDrop.ItemData ReadAmmo(ZDO post) { return Fitted(post)?.Ammo; }

        internal static GuardArms Arms(ZDO post) { return Fitted(post)?.Arms; }

        /// <summary>
        /// Armed is true exactly when GuardArms.Build returned an object for the fitted pair.
        /// </summary>
        internal static bool Armed(ZDO post) { return Arms(post) != null; }
        internal const string NoArrows = "Fit arrows for the bow: hold them and use the shrine";
        internal const string NoBolts = "Fit bolts for the crossbow: hold them and use the shrine";

        internal static string WeaponText(ItemDrop.ItemData weapon)
        {
            // A quality 3 weapon reads as its localized name plus " (level 3)". At quality 1 or
            // less it shows the name alone.
            return weapon == null ? "none"
                : Localization.instance.Localize(weapon.m_shared.m_name)
                    + (weapon.m_quality > 1 ? " (level " + weapon.m_quality + ")" : "");
        }

        internal static string AmmoText(ItemDrop.ItemData ammo)
        {
            return ammo == null ? "none" : Localization.instance.Localize(ammo.m_shared.m_name);
        }

        internal static float Radius(ZDO post)
        {
            // Stored radius is clamped first, then capped by the attachment limit. A stored 250
            // becomes 200, and then the smaller of 200 and RadiusLimit. A null post starts from
            // 50.
            return Mathf.Min(ClampRadius(post?.GetFloat(RadiusKey, DefaultRadius) ?? DefaultRadius),
                GuardAttachment.RadiusLimit(post));
        }

        internal static float ClampRadius(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? DefaultRadius
                : Mathf.Clamp(value, MinRadius, MaxRadius);
        }

        internal static bool Inside(Vector3 anchor, Vector3 point, float radius)
        {
            // Circle test in the horizontal plane only; height is ignored. It is false for invalid
            // census points, a NaN radius, or a radius under 10 or over 220.
            if (!FarmCensus.Point(anchor).IsValid || !FarmCensus.Point(point).IsValid || float.IsNaN(radius)
                || radius < MinRadius || radius > 220f)
                return false;
            // Squared distances avoid a square root. Anchor (0,0,0) and point (30,5,40) give
            // 900+1600=2500, which is not more than 50²=2500, so the point is inside at radius 50.
            float dx = point.x - anchor.x, dz = point.z - anchor.z;
            return dx * dx + dz * dz <= radius * radius;
        }

        internal static float Flat(Vector3 a, Vector3 b)
        {
            // Vector3 is a struct passed by value, so zeroing y here leaves the caller's vectors
            // unchanged and the result is the horizontal distance.
            a.y = b.y = 0;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// A post with no stored revision reads 0. A null post reads -1.
        /// </summary>
        internal static long SettingsRevision(ZDO post) { return post?.GetLong(SettingsRevisionKey, 0L) ?? -1; }

        internal static void Bump(ZDO post)
        {
            long revision = SettingsRevision(post);
            // Counts up by one but stays at long.MaxValue instead of wrapping to a negative
            // number.
            post.Set(SettingsRevisionKey, revision < long.MaxValue ? revision + 1 : revision);
        }

        // The reason a shrine's setup is incomplete for its ammo. A bow or a
        // crossbow cannot shoot unloaded, so fitting a weapon alone is not enough.
        internal static string AmmoGap(ZDO post)
        {
            ItemDrop.ItemData weapon = ReadWeapon(post);
            // No gap when there is no weapon, when the weapon takes no ammo, or when the fitted
            // ammo fits it.
            if (weapon == null || !GuardArms.NeedsAmmo(weapon) || GuardArms.Fits(weapon, ReadAmmo(post))) return null;
            // Crossbows get the bolts message, and every other ammo-taking weapon gets the arrows
            // message.
            return GuardArms.KindOf(weapon) == GuardArms.Kind.Crossbow ? NoBolts : NoArrows;
        }

        // A weapon, its ammo where needed and at least one linked chest complete the setup.
        internal static string SetupGap(ZDO post)
        {
            // The checks run in a fixed order so only the first missing piece is reported: weapon,
            // then ammo, then a linked chest.
            if (post == null) return "Shrine unavailable";
            if (ReadWeapon(post) == null) return NoWeapon;
            string ammo = AmmoGap(post);
            if (ammo != null) return ammo;
            GuardOutputs outputs = GuardOutputs.Of(post);
            return outputs == null || outputs.Chests.Count == 0 ? "Link a chest with the command wand" : null;
        }

        // The single gate workers check: null when the setup is complete or the object is no guard post.
        internal static string WorkGate(ZDO post)
        {
            // An object of any other prefab passes the gate with null, so callers may pass any
            // ZDO.
            if (post == null || post.GetPrefab() != "Fenvelor_GuardPost".GetStableHashCode()) return null;
            return SetupGap(post);
        }

        public string GetHoverName() { return Name; }
        public float GetHoverOffset() { return 1.2f; }

        public string GetHoverText()
        {
            if (!View || !View.IsValid()) return Name;
            if (hoverText != null && Time.unscaledTime - hoverAt < HoverSeconds) return hoverText;
            hoverAt = Time.unscaledTime;
            ZDO post = View.GetZDO();
            GuardOutputs outputs = GuardOutputs.Of(post);
            int living = GuardRecord.Living(post);
            int allowed = GuardAttachment.WorkerSlots(post);
            ItemDrop.ItemData weapon = ReadWeapon(post);
            ItemDrop.ItemData ammo = ReadAmmo(post);
            // True for any ammo-taking weapon, crossbows included. It shows the ammo line even
            // when no ammo is fitted yet.
            bool bow = GuardArms.NeedsAmmo(weapon);
            ItemDrop.ItemData key = DungeonKey.Read(post);
            // Only the first part goes through Localize, which turns $KEY_Use into the bound key.
            // The rest is appended as plain text, and chests are shown against a fixed 6.
            return hoverText = Localization.instance.Localize(Name
                + "\n[<color=yellow><b>$KEY_Use</b></color>] Configure")
                + "\nHearthguards: " + living + "/" + allowed
                + "\nWeapon: " + WeaponText(weapon)
                + (bow || ammo != null ? "\nAmmo: " + AmmoText(ammo) : "")
                + (key != null ? "\nKey: " + DungeonKey.Text(key) : "")
                + "\nChests: " + (outputs != null ? outputs.Chests.Count : 0) + "/" + 6
                + (living < allowed ? "\nUse a Hearthguard summoning stone here to summon a Hearthguard" : "")
                + (weapon == null
                    ? "\nHold a weapon and use the shrine to fit it: melee, a bow, a crossbow or a staff that deals damage"
                    : "")
                + (AmmoGap(post) == null ? ""
                    : "\nHold " + GuardArms.AmmoWord(weapon) + " and use the shrine to fit them. They are never used up")
                + (GuardClearing.BeingClearedFromHome(post, out Vector2s phase)
                    ? "\n" + GuardClearing.Label(phase) : "");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use, or a use by anyone but the local player, does nothing and reports not
            // handled.
            if (hold || user != Player.m_localPlayer) return false;
            GuardPanel.OpenPost(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items are tested in order: wand, weapon, ammo, a staff that deals no damage, key,
            // offering. The first match wins, so an item that counts as both weapon and ammo is
            // fitted as a weapon.
            if (user != Player.m_localPlayer || item == null || !item.m_dropPrefab) return false;
            if (FarmCommandWand.IsWand(item)) return GuardSelection.Use(View && View.IsValid() ? View.GetZDO() : null, null, user, item);
            if (IsWeapon(item)) return Fit(item);
            if (GuardArms.IsAmmo(item)) return FitAmmo(item);
            if (GuardArms.OtherStaff(item))
            {
                GuardNetwork.Say("The Hearthguards can't use this staff. Only staffs that deal damage themselves fit, not ones that summon or shield.");
                // Returning true reports the use as handled, so the message is all that happens.
                return true;
            }
            if (DungeonKey.IsKey(item)) return FitKey(item);
            if (item.m_dropPrefab.name != "Fenvelor_GuardOffering") return false;
            // False when no GuardNetwork instance exists. Otherwise the result of the summon
            // request for this post.
            return GuardNetwork.Instance && GuardNetwork.Instance.Request(new GuardNetwork.Command
                { Action = GuardNetwork.Action.Summon, Subject = View.GetZDO().m_uid });
        }

        bool FitKey(ItemDrop.ItemData item)
        {
            if (!View || !View.IsValid() || !GuardNetwork.Instance) return false;
            ZDO post = View.GetZDO();
            // Refused on this client while a key is stored. The use is still reported as handled
            // so the message stands.
            if (DungeonKey.Read(post) != null)
            {
                GuardNetwork.Say("A key is already in this shrine. Take it back with the red cross in the shrine's window first.");
                return true;
            }
            // A request rather than a local write, because the post may be owned by
            // another player and a non-owner ZDO write is discarded without an error.
            return GuardNetwork.Instance.Request(new GuardNetwork.Command
            {
                Action = GuardNetwork.Action.FitKey, Subject = post.m_uid,
                Revision = SettingsRevision(post), Data = FarmWorkerInventory.Signature(item)
            });
        }

        bool FitAmmo(ItemDrop.ItemData item)
        {
            if (!View || !View.IsValid() || !GuardNetwork.Instance) return false;
            ZDO post = View.GetZDO();
            // Ammo only fits after a bow or a crossbow that takes it.
            ItemDrop.ItemData weapon = ReadWeapon(post);
            // Without a bow or crossbow fitted, the player is told so and the use is reported as
            // handled.
            if (!GuardArms.NeedsAmmo(weapon))
            {
                GuardNetwork.Say("Fit a bow or a crossbow first. Arrows and bolts go in after it.");
                return true;
            }
            // Ammo of the wrong kind, such as bolts for a bow, is refused with a message naming
            // what the weapon needs.
            if (!GuardArms.Fits(weapon, item))
            {
                GuardNetwork.Say("These don't go with the fitted " + GuardArms.WeaponWord(weapon)
                    + ". It needs " + GuardArms.AmmoWord(weapon) + ".");
                return true;
            }
            if (ReadAmmo(post) != null)
            {
                GuardNetwork.Say("Ammo is already fitted. Take it back with the red cross in the shrine's window first.");
                return true;
            }
            return GuardNetwork.Instance.Request(new GuardNetwork.Command
            {
                Action = GuardNetwork.Action.FitAmmo, Subject = post.m_uid,
                Revision = SettingsRevision(post), Data = FarmWorkerInventory.Signature(item)
            });
        }

        bool Fit(ItemDrop.ItemData item)
        {
            if (!View || !View.IsValid() || !GuardNetwork.Instance) return false;
            ZDO post = View.GetZDO();
            // Refused on this client while a weapon is stored. Only one weapon can sit in the
            // shrine at a time.
            if (ReadWeapon(post) != null)
            {
                GuardNetwork.Say("A weapon is already fitted. Take it back with the red cross in the shrine's window first.");
                return true;
            }
            // A request rather than a local write, because the post may be owned by
            // another player and a non-owner ZDO write is discarded without an error.
            return GuardNetwork.Instance.Request(new GuardNetwork.Command
            {
                Action = GuardNetwork.Action.FitWeapon, Subject = post.m_uid,
                Revision = SettingsRevision(post), Data = FarmWorkerInventory.Signature(item)
            });
        }
    }
}
