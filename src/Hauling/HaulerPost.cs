/*
 * Runs the shrine object that anchors a hauling site. On wake it adds itself to the static Loaded
 * list and starts calling Initialize once a second. Initialize gives the post's ZDO a persistent
 * random identity when the local peer owns it, then hands that ZDO to
 * HaulerAttachment.RefreshPost. Hover text, Interact and UseItem pass the local player's actions
 * on to the boundary display, the configuration panel and a summon request to HaulerNetwork.
 */
using System.Collections.Generic;
using System.Linq;

namespace Fenvelor.Hauling
{
    internal sealed class HaulerPost : UnityEngine.MonoBehaviour, Interactable, Hoverable
    {
        internal const string IdentityKey = "fenvelor.hauler.post.v1";

        internal ZNetView View;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
            // Repeats every second, not once, so a post whose ownership passes to this peer later
            // still gets its identity and refresh.
            InvokeRepeating("Initialize", 0.1f, 1f);
        }

        private void Initialize()
        {
            HaulerAttachment.ObserveWorld();
            if (!View || !View.IsValid() || !View.IsOwner())
                return;
            // Only the owner writes the identity, and only when none is stored, so an existing
            // identity is never replaced.
            if (string.IsNullOrEmpty(View.GetZDO().GetString(IdentityKey, "")))
                View.GetZDO().Set(IdentityKey, System.Guid.NewGuid().ToString("N"));
            HaulerAttachment.RefreshPost(View.GetZDO());
        }

        private void OnDestroy()
        {
            CancelInvoke();
            Loaded.Remove(this);
        }

        public string GetHoverName() { return "Haulwright shrine"; }
        public float GetHoverOffset() { return 1.2f; }

        public string GetHoverText()
        {
            if (!View || !View.IsValid())
                return "Haulwright shrine";
            ZDO post = View.GetZDO();
            // Slots can yield null for missing records, and Read(null) gives null, so missing
            // slots count as not living.
            int living = HaulerRecord.Slots(post).Count(r => HaulerRecord.Read(r)?.Living ?? false);
            int slots = HaulerAttachment.WorkerSlots(post);
            return Localization.instance.Localize("Haulwright shrine\n[<color=yellow><b>$KEY_Use</b></color>] Configure\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Show area")
                + "\nHaulwrights: " + living + "/" + slots;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key and non-local users are ignored, so each press acts once and only
            // for the player on this client.
            if (hold || user != Player.m_localPlayer)
                return false;
            if (alt)
                HaulerBoundary.Toggle(this);
            else
                HaulerPanel.OpenPost(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || !item.m_dropPrefab)
                return false;
            if (Fenvelor.Farming.FarmCommandWand.IsWand(item))
            {
                HaulerNetwork.Say("Click a Haulwright with the wand (or press $KEY_Use on it) to set its routes.");
                return true;
            }
            if (item.m_dropPrefab.name != "Fenvelor_HaulerOffering")
                return false;
            // Sends the summon as a network command naming this post's ZDO id rather than spawning
            // anything here. With no HaulerNetwork instance, the offering is not consumed.
            if (HaulerNetwork.Instance)
                return HaulerNetwork.Instance.Request(new HaulerNetwork.Command { Action = HaulerNetwork.Action.Summon, Subject = View.GetZDO().m_uid });
            return false;
        }

        internal static readonly List<HaulerPost> Loaded = new List<HaulerPost>();
    }
}
