// Stand-in for the Jotunn modding library: only the members src/ calls, plus the Raise* methods a host uses to raise Jotunn's events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;

namespace Jotunn
{
    public static partial class Main { public const string ModGuid = "com.jotunn.jotunn"; }
    public static partial class Logger
    {
        /// <summary>
        /// Writes each message to standard output with a padded level tag, unlike Jotunn, which
        /// logs through a BepInEx log source.
        /// </summary>
        private static void Write(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":Jotunn] " + data);
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);
        public static void LogDebug(object data) => Write("Debug", data);
    }
}
namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;
        public readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject container;
        // Clones live under this inactive object, as Jotunn keeps them, so their components stay asleep until instantiated.
        internal Transform Container
        {
            get
            {
                if (!container) { container = new GameObject("_JotunnPrefabContainer"); container.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(container); }
                return container.transform;
            }
        }
        public bool AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid() || Prefabs.ContainsKey(customPrefab.Prefab.name)) return false;
            Prefabs.Add(customPrefab.Prefab.name, customPrefab);
            Register(customPrefab.Prefab);
            return true;
        }
        internal static void Register(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (!scene || !prefab) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out var custom)) return custom.Prefab;
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!found && ObjectDB.instance) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) { Logger.LogError("Failed to clone prefab " + baseName + ": not found"); return null; }
            return CreateClonedPrefab(name, source);
        }
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) return null;
            GameObject clone = UnityEngine.Object.Instantiate(prefab, Container);
            clone.name = name;
            return clone;
        }
        public void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable.SafeInvoke();
        internal void Reset() { Prefabs.Clear(); container = null; OnVanillaPrefabsAvailable = null; OnPrefabsRegistered = null; }
        public void RaisePrefabsRegistered()
        {
            foreach (var custom in Prefabs.Values) Register(custom.Prefab);
            OnPrefabsRegistered.SafeInvoke();
        }
        public static partial class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                GameObject prefab = Instance.GetPrefab(name);
                if (typeof(T) == typeof(GameObject)) return prefab as T;
                return prefab && typeof(Component).IsAssignableFrom(typeof(T)) ? prefab.GetComponent(typeof(T)) as T : null;
            }
        }
    }
    public partial class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        public readonly List<CustomItem> Items = new List<CustomItem>();
        public readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid() || Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, customItem.FixReference));
            Register(customItem);
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            return true;
        }
        private static void Register(CustomItem item)
        {
            var db = ObjectDB.instance;
            if (!db) return;
            if (!db.m_items.Contains(item.ItemPrefab)) { db.m_items.Add(item.ItemPrefab); db.UpdateRegisters(); }
        }
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || customRecipe.Recipe == null || Recipes.Contains(customRecipe)) return false;
            Recipes.Add(customRecipe);
            Register(customRecipe);
            return true;
        }
        private static void Register(CustomRecipe recipe)
        {
            recipe.Resolve();
            if (ObjectDB.instance && !ObjectDB.instance.m_recipes.Contains(recipe.Recipe)) ObjectDB.instance.m_recipes.Add(recipe.Recipe);
        }
        public void RaiseItemsRegistered()
        {
            foreach (var item in Items) Register(item);
            foreach (var recipe in Recipes) Register(recipe);
            OnItemsRegistered.SafeInvoke();
        }
        internal void Reset() { Items.Clear(); Recipes.Clear(); OnItemsRegistered = null; }
    }
    public partial class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        public readonly List<CustomPiece> Pieces = new List<CustomPiece>();
        public readonly List<CustomPieceTable> PieceTables = new List<CustomPieceTable>();
        private readonly Dictionary<string, Piece.PieceCategory> categories = new Dictionary<string, Piece.PieceCategory>();
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid() || Pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, customPiece.FixReference));
            Register(customPiece);
            return true;
        }
        private void Register(CustomPiece piece)
        {
            piece.Resolve();
            PieceTable table = GetPieceTable(piece.PieceTable);
            if (!table) return;
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            if (table.m_useCategories && !table.m_categories.Contains(piece.Piece.m_category))
            {
                table.m_categories.Add(piece.Piece.m_category);
                table.m_categoryLabels.Add(string.IsNullOrEmpty(piece.Category) ? piece.Piece.m_category.ToString() : piece.Category);
            }
        }
        public void AddPieceTable(CustomPieceTable customPieceTable)
        {
            if (customPieceTable == null || PieceTables.Any(t => t.PieceTablePrefab.name == customPieceTable.PieceTablePrefab.name)) return;
            PieceTables.Add(customPieceTable);
        }
        // A table by its own name, or by the name of the tool item that builds from it ("Hammer" finds "_HammerPieceTable").
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var custom = PieceTables.FirstOrDefault(t => t.PieceTablePrefab.name == name);
            if (custom != null) return custom.PieceTable;
            if (!ObjectDB.instance) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table && (item.name == name || table.name == name)) return table;
            }
            return null;
        }
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory vanilla) && Enum.IsDefined(typeof(Piece.PieceCategory), vanilla)) return vanilla;
            if (!categories.TryGetValue(name, out var category))
            {
                int first = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Where(v => v < 100).DefaultIfEmpty(-1).Max() + 1;
                categories[name] = category = (Piece.PieceCategory)(first + categories.Count);
            }
            return category;
        }
        public void RaisePiecesRegistered()
        {
            foreach (var piece in Pieces) Register(piece);
            OnPiecesRegistered.SafeInvoke();
        }
        internal void Reset() { Pieces.Clear(); PieceTables.Clear(); categories.Clear(); OnPiecesRegistered = null; }
    }
    public partial class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public readonly List<ConsoleCommand> CustomCommands = new List<ConsoleCommand>();
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || CustomCommands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase))) return;
            CustomCommands.Add(cmd);
        }
    }
    public partial class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static bool Headless { get; set; }
        /// <summary>
        /// Returns a flag the host sets, unlike Jotunn, which decides headless mode from the
        /// graphics device, so a dedicated server without a GPU counts as headless.
        /// </summary>
        public static bool IsHeadless() => Headless;
        public static GameObject CustomGUIFront { get; set; }
        public static GameObject CustomGUIBack { get; set; }
        public static int InputBlocks { get; private set; }
        /// <summary>
        /// In this stub the call only keeps a counter that cannot drop below zero and blocks no
        /// game input itself, unlike Jotunn, which holds back player and camera input while any
        /// block is open.
        /// </summary>
        public static void BlockInput(bool block) => InputBlocks = Math.Max(0, InputBlocks + (block ? 1 : -1));
        public Font AveriaSerif { get; set; }
        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position; rect.sizeDelta = new Vector2(width, height);
            return go;
        }
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
            => Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(UnityEngine.UI.Image));
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color,
            bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            // The outline, outlineColor and addContentSizeFitter arguments are ignored here,
            // unlike Jotunn, which adds an Outline component and a ContentSizeFitter when they are
            // set.
            var go = Make("Text", parent, anchorMin, anchorMax, position, width, height, typeof(UnityEngine.UI.Text));
            var label = go.GetComponent<UnityEngine.UI.Text>();
            label.text = text; label.font = font; label.fontSize = fontSize; label.color = color;
            return go;
        }
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 160f, float height = 30f)
        {
            var go = Make("Button", parent, anchorMin, anchorMax, position, width, height, typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
            var label = Make("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(UnityEngine.UI.Text));
            label.GetComponent<UnityEngine.UI.Text>().text = text;
            return go;
        }
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, UnityEngine.UI.InputField.ContentType contentType = UnityEngine.UI.InputField.ContentType.Standard,
            string placeholderText = "...", int fontSize = 16, float width = 150f, float height = 30f)
        {
            var go = Make("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.InputField));
            var text = Make("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(UnityEngine.UI.Text));
            var placeholder = Make("Placeholder", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(UnityEngine.UI.Text));
            placeholder.GetComponent<UnityEngine.UI.Text>().text = placeholderText;
            var field = go.GetComponent<UnityEngine.UI.InputField>();
            field.contentType = contentType;
            field.textComponent = text.GetComponent<UnityEngine.UI.Text>();
            field.textComponent.fontSize = fontSize;
            field.placeholder = placeholder.GetComponent<UnityEngine.UI.Text>();
            return go;
        }
        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize = 16, float width = 150f, float height = 30f)
            => Make("Dropdown", parent, anchorMin, anchorMax, position, width, height, typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Dropdown));
    }
    public partial class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        public readonly Dictionary<Assembly, CustomLocalization> Localizations = new Dictionary<Assembly, CustomLocalization>();
        public CustomLocalization GetLocalization()
        {
            Assembly owner = Assembly.GetCallingAssembly();
            if (!Localizations.TryGetValue(owner, out var localization)) Localizations[owner] = localization = new CustomLocalization();
            return localization;
        }
        public string TryTranslate(string word)
        {
            foreach (var localization in Localizations.Values)
                if (localization.TryTranslate(Localization.instance.GetSelectedLanguage(), word, out string translation)) return translation;
            return null;
        }
    }
}
namespace Jotunn.Entities
{
    public partial class CustomPrefab
    {
        public GameObject Prefab { get; }
        public bool FixReference { get; set; }
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
        public bool IsValid() => Prefab && !string.IsNullOrEmpty(Prefab.name);
    }
    public partial class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool FixReference { get; set; }
        private readonly PieceConfig config;
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            config = pieceConfig ?? new PieceConfig();
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (!PiecePrefab) return;
            Piece = PiecePrefab.GetComponent<Piece>() ?? PiecePrefab.AddComponent<Piece>();
            PieceTable = config.PieceTable;
            Category = config.Category;
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
            Piece.m_enabled = config.Enabled;
            if (!string.IsNullOrEmpty(Category)) Piece.m_category = Managers.PieceManager.Instance.AddPieceCategory(Category);
            Piece.m_resources = (config.Requirements ?? new RequirementConfig[0]).Select(r => r.GetRequirement()).ToArray();
        }
        // A requirement whose item was not registered yet takes it once it is.
        internal void Resolve()
        {
            if (Piece) RequirementConfig.Resolve(Piece.m_resources, config.Requirements);
        }
        public bool IsValid() => PiecePrefab && Piece && !string.IsNullOrEmpty(PieceTable);
    }
    public partial class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }
        public bool FixReference { get; set; }
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!ItemPrefab) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (itemConfig == null || !ItemDrop) return;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig.Name != null) ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            if (itemConfig.Requirements != null && itemConfig.Requirements.Length > 0)
                Recipe = new CustomRecipe(new RecipeConfig
                {
                    Name = "Recipe_" + name, Item = name, Amount = itemConfig.Amount, Enabled = itemConfig.Enabled,
                    CraftingStation = itemConfig.CraftingStation, MinStationLevel = itemConfig.MinStationLevel, Requirements = itemConfig.Requirements,
                });
        }
        public bool IsValid() => ItemPrefab && ItemDrop;
    }
    public partial class CustomRecipe
    {
        public Recipe Recipe { get; }
        public bool FixReference { get; set; }
        private readonly RecipeConfig config;
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            config = recipeConfig;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = config.Name ?? "Recipe_" + config.Item;
            Recipe.m_amount = config.Amount;
            Recipe.m_enabled = config.Enabled;
            Recipe.m_minStationLevel = config.MinStationLevel;
            Recipe.m_requireOnlyOneIngredient = config.RequireOnlyOneIngredient;
            Recipe.m_resources = (config.Requirements ?? new RequirementConfig[0]).Select(r => r.GetRequirement()).ToArray();
            Resolve();
        }
        // Names become the item and station they name once ZNetScene and ObjectDB hold them; what is already set stays.
        internal void Resolve()
        {
            if (!Recipe.m_item) Recipe.m_item = Managers.PrefabManager.Cache.GetPrefab<ItemDrop>(config.Item);
            if (!Recipe.m_craftingStation) Recipe.m_craftingStation = Managers.PrefabManager.Cache.GetPrefab<CraftingStation>(config.CraftingStation);
            RequirementConfig.Resolve(Recipe.m_resources, config.Requirements);
        }
    }
    public partial class CustomPieceTable
    {
        public GameObject PieceTablePrefab { get; }
        public PieceTable PieceTable { get; }
        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTablePrefab = new GameObject(name);
            PieceTablePrefab.transform.SetParent(Managers.PrefabManager.Instance.Container, false);
            PieceTable = PieceTablePrefab.AddComponent<PieceTable>();
            PieceTable.m_useCategories = config == null || config.UseCategories;
            if (config?.UseCustomCategories == true && config.CustomCategories != null)
                foreach (string category in config.CustomCategories)
                {
                    PieceTable.m_categories.Add(Managers.PieceManager.Instance.AddPieceCategory(category));
                    PieceTable.m_categoryLabels.Add(category);
                }
        }
    }
    public partial class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(string language, string key, string value)
        {
            if (!translations.TryGetValue(language, out var words)) translations[language] = words = new Dictionary<string, string>();
            words[key.TrimStart('$')] = value;
        }
        public void AddTranslation(string language, Dictionary<string, string> values) { foreach (var pair in values) AddTranslation(language, pair.Key, pair.Value); }
        public bool TryTranslate(string language, string word, out string translation)
        {
            translation = null;
            return word != null && translations.TryGetValue(language, out var words) && words.TryGetValue(word.TrimStart('$'), out translation);
        }
    }
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool IsSecret => false;
        /// <summary>
        /// Here Run has an empty body, so a command that does not override it does nothing, unlike
        /// Jotunn, which declares Run(string[]) abstract and makes each command implement it.
        /// </summary>
        public virtual void Run(string[] args) { }
        public virtual void Run(string[] args, Terminal context) => Run(args);
        public virtual List<string> CommandOptionList() => null;
    }
}
namespace Jotunn.Configs
{
    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
    public partial class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
    public partial class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool RequireOnlyOneIngredient { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
    public partial class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        public Piece.Requirement GetRequirement()
            => new Piece.Requirement { m_resItem = Managers.PrefabManager.Cache.GetPrefab<ItemDrop>(Item), m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        internal static void Resolve(Piece.Requirement[] resources, RequirementConfig[] configs)
        {
            if (resources == null || configs == null || resources.Length != configs.Length) return;
            for (int i = 0; i < resources.Length; i++)
                if (resources[i] != null && !resources[i].m_resItem) resources[i].m_resItem = Managers.PrefabManager.Cache.GetPrefab<ItemDrop>(configs[i].Item);
        }
    }
    public partial class PieceTableConfig
    {
        public bool UseCategories { get; set; } = true;
        public bool UseCustomCategories { get; set; }
        public string[] CustomCategories { get; set; } = new string[0];
    }
}
namespace Jotunn.Utils
{
    /// <summary>
    /// Only one member, with Jotunn's value, where Jotunn's enum defines several further
    /// compatibility levels.
    /// </summary>
    public enum CompatibilityLevel { EveryoneMustHaveMod = 2 }
    /// <summary>
    /// Only one member, with Jotunn's value, where Jotunn's enum also has looser strictness levels.
    /// </summary>
    public enum VersionStrictness { Patch = 3 }
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }
}
namespace Jotunn.Extensions
{
    public static partial class ExtensionMethods
    {
        // As Jotunn raises its events: each handler on its own, a throwing one logged and the others still run.
        internal static void SafeInvoke(this Action action)
        {
            if (action == null) return;
            foreach (Action handler in action.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Exception thrown at event " + handler.Method.DeclaringType + "." + handler.Method.Name + ":\n" + e); }
            }
        }
    }
}
