using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    /// <summary>
    /// The dev console: binds EnableDevCommands and, only while it is on, registers every console
    /// command of this folder with Jotunn. With it off, no rb command exists to be typed, and the
    /// worker watch and rbraid's server side stay off too.
    /// </summary>
    internal static class DevConsole
    {
        internal const string Section = "Development", SettingName = "EnableDevCommands";
        private static ConfigEntry<bool> setting;

        /// <summary>Reads false before Start has run, so dev commands are off by default.</summary>
        internal static bool Enabled { get { return setting != null && setting.Value; } }

        internal static void Start(ConfigFile config)
        {
            if (config == null) return;
            setting = config.Bind(Section, SettingName, false,
                "Registers Fenvelor's rb console commands for testing (rbstat, rbfill, rbreset, rbprog, rbraid, rbsee, ...). Read at start.");
            if (!Enabled) return;
            // Every concrete console command of this namespace, nested ones included.
            foreach (Type type in typeof(DevConsole).Assembly.GetTypes()
                .Where(t => t.Namespace == typeof(DevConsole).Namespace && !t.IsAbstract && typeof(ConsoleCommand).IsAssignableFrom(t)))
                CommandManager.Instance.AddConsoleCommand((ConsoleCommand)Activator.CreateInstance(type, true));
        }

        internal static void Stop()
        {
            setting = null;
        }

        /// <summary>
        /// Makes the player know every recipe, material, build piece and station in ObjectDB and the
        /// build tools' piece tables. Answers with an "rbmax:" line.
        /// </summary>
        internal static string UnlockEverything(Player player)
        {
            int recipes = 0, materials = 0, pieces = 0, stations = 0;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe && recipe.m_item && player.m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name)) recipes++;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!drop) continue;
                if (player.m_knownMaterial.Add(drop.m_itemData.m_shared.m_name)) materials++;
                PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
                if (!table) continue;
                foreach (GameObject piecePrefab in table.m_pieces)
                {
                    Piece piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null;
                    if (piece && player.m_knownRecipes.Add(piece.m_name)) pieces++;
                    CraftingStation station = piecePrefab ? piecePrefab.GetComponent<CraftingStation>() : null;
                    if (station && !player.m_knownStations.ContainsKey(station.m_name)) { player.m_knownStations[station.m_name] = 1; stations++; }
                }
            }
            player.UpdateAvailablePiecesList();
            return "rbmax: " + recipes + " recipes, " + materials + " materials, " + pieces + " pieces and " + stations + " stations newly known.";
        }
    }
}
