/*
 * Keeps a chest's custom name as a string on its networked ZDO, asks the player for it through the
 * text input dialog, and shows it above the chest's hover text. Reads return an empty string when
 * the chest or its view is missing or invalid.
 */
using UnityEngine;

namespace Fenvelor.Hauling;
internal static class ChestNames
{
    internal const string Key = "fenvelor.chest.name.v1";
    internal const int MaxLength = 24;

    internal sealed class Receiver : TextReceiver
    {
        private readonly Container chest;
        internal Receiver(Container chest) => this.chest = chest;
        public string GetText() => ChestNames.Get(chest);
        public void SetText(string text) => ChestNames.Set(chest, text);
    }

    internal static string Get(ZDO z) => z != null ? z.GetString(Key, "") : "";

    internal static string Get(Container chest)
    {
        var view = chest ? chest.GetComponent<ZNetView>() : null;
        return view && view.IsValid() ? Get(view.GetZDO()) : "";
    }

    internal static string Clean(string name)
    {
        // Line breaks become spaces so the name stays on one line. Trimming happens before the
        // cut, so a 30-character name keeps its first 24 characters.
        name = (name ?? "").Replace("\n", " ").Replace("\r", " ").Trim();
        return name.Length <= MaxLength ? name : name.Substring(0, MaxLength);
    }

    internal static void Set(Container chest, string name)
    {
        var view = chest ? chest.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid()) return;
        // This client claims ownership before writing the ZDO value.
        view.ClaimOwnership();
        view.GetZDO().Set(Key, Clean(name));
    }

    internal static void Hover(Container __instance, ref string __result)
    {
        var name = Get(__instance);
        // An empty name leaves the hover text unchanged.
        if (name.Length > 0) __result = name + "\n" + __result;
    }

    internal static void Ask(Container chest)
    {
        if (chest && TextInput.instance)
            TextInput.instance.RequestText(new Receiver(chest), "Name this chest", MaxLength);
    }
}
