/*
 * Keeps a player-chosen name for each chest as a string in that chest's networked ZDO, under a
 * versioned key. Ask opens the game's text dialog with a Receiver bound to one chest. The dialog
 * reads the current name through GetText and saves through SetText, which cleans the text and
 * claims ownership before the write. Hover puts a stored name above the chest's hover text.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Hauling
{
    internal static class ChestNames
    {
        internal const string Key = "fenvelor.chest.name.v1";
        internal const int MaxLength = 24;

        internal static string Get(ZDO z)
        {
            // A null ZDO or a missing key both give an empty string, so callers only need to test
            // Length.
            return z != null ? z.GetString(Key, "") : "";
        }

        internal static string Get(Container chest)
        {
            ZNetView view = chest ? chest.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? Get(view.GetZDO()) : "";
        }

        internal static string Clean(string name)
        {
            // Line breaks become spaces so the name stays on one hover line. Then trim and cut to
            // 24 characters: a 30-character name keeps its first 24, and null becomes empty.
            name = (name ?? "").Replace("\n", " ").Replace("\r", " ").Trim();
            return name.Length > MaxLength ? name.Substring(0, MaxLength) : name;
        }

        internal static void Set(Container chest, string name)
        {
            ZNetView view = chest ? chest.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return;
            }
            view.ClaimOwnership();
            view.GetZDO().Set(Key, Clean(name));
        }

        internal static void Hover(Container __instance, ref string __result)
        {
            string name = Get(__instance);
            if (name.Length > 0)
            {
                // An empty name leaves the game's text unchanged.
                __result = name + "\n" + __result;
            }
        }

        internal static void Ask(Container chest)
        {
            if (chest && TextInput.instance)
            {
                // The dialog limits input to MaxLength, and Set still cleans the text, so pasted
                // line breaks are still removed.
                TextInput.instance.RequestText(new Receiver(chest), "Name this chest", MaxLength);
            }
        }

        internal sealed class Receiver : TextReceiver
        {
            private readonly Container chest;

            internal Receiver(Container chest)
            {
                this.chest = chest;
            }

            public string GetText()
            {
                return ChestNames.Get(chest);
            }

            public void SetText(string text)
            {
                ChestNames.Set(chest, text);
            }
        }
    }
}
