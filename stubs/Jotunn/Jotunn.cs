// Stand-in for the Jotunn modding library: only the members src/ calls.
using System;
using System.Collections.Generic;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
    public static class Logger { }
}
namespace Jotunn.Managers
{
    public class PrefabManager { }
    public class PieceManager { }
    public class ItemManager { }
    public class CommandManager { }
    public class GUIManager { }
    public class LocalizationManager { }
}
namespace Jotunn.Entities
{
    public class CustomPiece { }
    public class CustomItem { }
    public class CustomPrefab { }
    public class CustomRecipe { }
    public class CustomPieceTable { }
    public class CustomLocalization { }
    public abstract class ConsoleCommand { }
}
namespace Jotunn.Configs
{
    public class PieceConfig { }
    public class ItemConfig { }
    public class RecipeConfig { }
    public class RequirementConfig { }
    public class PieceTableConfig { }
}
namespace Jotunn.Utils
{
    public enum CompatibilityLevel { }
    public enum VersionStrictness { }
    public class NetworkCompatibilityAttribute : Attribute { }
}
namespace Jotunn.Extensions
{
    public static class ExtensionMethods { }
}
