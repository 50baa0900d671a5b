/*
 * Hovering a placed lectern shows a localized Read prompt, and using it opens the lectern window
 * for the local player when its network view is valid and not a ghost.
 */
using UnityEngine;

namespace Fenvelor.Guide
{
    // Lectern interactable; reading it opens the lectern window.
    internal sealed class SkaldLectern : MonoBehaviour, Hoverable, Interactable
    {
        internal ZNetView View;

        private void Awake()
        {
            // View stays null if no ZNetView is attached, and Interact then always refuses.
            View = GetComponent<ZNetView>();
        }

        public string GetHoverName() { return "Skald's lectern"; }

        public float GetHoverOffset() { return 1f; }

        public string GetHoverText()
        {
            return Localization.instance.Localize(
                "Skald's lectern" + "\n" +
                "[<color=yellow><b>$KEY_Use</b></color>] Read");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Rejecting held presses keeps a held key from reopening the window, and only the
            // local player may open it.
            if (hold || user != Player.m_localPlayer || View == null ||
                !View.IsValid() || View.m_ghost)
            {
                return false;
            }
            LecternWindow.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // No item can be used on the lectern.
            return false;
        }
    }
}
