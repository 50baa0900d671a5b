// Stand-in for BepInEx: only the members src/ calls.
using System;
using System.Collections.Generic;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    public class BepInPluginAttribute : Attribute { }
    public class BepInDependencyAttribute : Attribute { }
}
namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public class ConfigEntry<T> { }
    public struct KeyboardShortcut { }
}
namespace BepInEx.Logging
{
    public class ManualLogSource { }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader { }
}
