/*
 * Each field holds the stable hash of one prefab name and is computed once when the class is first
 * used, for comparison with values such as a ZDO's prefab. The hashes come from the same
 * GetStableHashCode call used elsewhere, so equal names always give equal values here and in
 * PostSpacing.
 */
namespace Fenvelor.Farming;

// Stable prefab hashes used to recognise posts, spirits and animals.
internal static class PrefabHashes {
    /// <summary>
    /// These three post hashes equal the farm, crop and tree values PostSpacing.Of computes,
    /// because they hash the same names.
    /// </summary>
    internal static readonly int FarmPost = StringExtensionMethods.GetStableHashCode("Fenvelor_FarmPost");
    internal static readonly int CropPost = StringExtensionMethods.GetStableHashCode("Fenvelor_PlantingPost");
    internal static readonly int TreePost = StringExtensionMethods.GetStableHashCode("Fenvelor_TreePost");
    internal static readonly int FarmSpirit = StringExtensionMethods.GetStableHashCode("Fenvelor_Spirit");
    internal static readonly int CropSpirit = StringExtensionMethods.GetStableHashCode("Fenvelor_PlantSpirit");
    internal static readonly int TreeSpirit = StringExtensionMethods.GetStableHashCode("Fenvelor_TreeSpirit");
    internal static readonly int RecoveryRecord = StringExtensionMethods.GetStableHashCode("Fenvelor_RecoveryRecord");
    /// <summary>
    /// The animal fields come in pairs: an adult prefab followed by a second prefab named after the
    /// same animal.
    /// </summary>
    internal static readonly int Boar = StringExtensionMethods.GetStableHashCode("Boar");
    internal static readonly int Piglet = StringExtensionMethods.GetStableHashCode("Boar_piggy");
    internal static readonly int Wolf = StringExtensionMethods.GetStableHashCode("Wolf");
    internal static readonly int Cub = StringExtensionMethods.GetStableHashCode("Wolf_cub");
    internal static readonly int Lox = StringExtensionMethods.GetStableHashCode("Lox");
    internal static readonly int Calf = StringExtensionMethods.GetStableHashCode("Lox_Calf");
    internal static readonly int Deer = StringExtensionMethods.GetStableHashCode("Deer");
    internal static readonly int Fawn = StringExtensionMethods.GetStableHashCode("Fenvelor_Fawn");
    internal static readonly int Hen = StringExtensionMethods.GetStableHashCode("Hen");
    internal static readonly int Chick = StringExtensionMethods.GetStableHashCode("Chicken");
    internal static readonly int Asksvin = StringExtensionMethods.GetStableHashCode("Asksvin");
    internal static readonly int Hatchling = StringExtensionMethods.GetStableHashCode("Asksvin_hatchling");
    internal static readonly int Moose = StringExtensionMethods.GetStableHashCode("Moose");
    internal static readonly int MooseCalf = StringExtensionMethods.GetStableHashCode("Moose_calf");
    /// <summary>
    /// The last two fields hash prefab names ending in Egg.
    /// </summary>
    internal static readonly int HenEgg = StringExtensionMethods.GetStableHashCode("ChickenEgg");
    internal static readonly int AsksvinEgg = StringExtensionMethods.GetStableHashCode("AsksvinEgg");
}
