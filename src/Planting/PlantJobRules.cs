/*
 * Stores a snapshot of planting settings on a ZDO record and reads it back only while the same
 * operation is still current. Operation takes the current id from PlantState, and a decoded tree
 * job wins over the state's own kind. Capture, Read and Adopt all check against that id, so a
 * snapshot saved for an earlier operation reads as absent.
 */
using System;
using Fenvelor.Farming;

namespace Fenvelor.Planting;

internal static class PlantJobRules
{
internal const string Key = "fenvelor.plant.job.settings.v1";
internal static Guid Operation(PlantState state)
{
    if (state == null) return Guid.Empty;
    if (state.TreeJob.Length != 0) return PlantTreeWork.Job.Read(state.TreeJob).Operation;
    return state.Kind != PlantState.Job.None ? state.Operation : Guid.Empty;
}
internal static bool Current(PlantState state) => Operation(state) != Guid.Empty;
internal static void Capture(ZDO record, PlantState state, PlantingSettings settings)
{
    var operation = Operation(state);
    if (record == null || operation == Guid.Empty || settings == null || !settings.IsValid()) return;
    // If a matching snapshot already exists, it is kept, so the first capture for an operation
    // stays until Clear runs or the operation id changes.
    if (Read(record, state, out _)) return;
    var package = new ZPackage();
    package.Write(1);
    package.Write(operation.ToByteArray());
    package.Write(settings.Serialize());
    record.Set(Key, package.GetArray());
}
internal static bool Read(ZDO record, PlantState state, out PlantingSettings settings)
{
    settings = null;
    var bytes = record?.GetByteArray(Key);
    var operation = Operation(state);
    if (operation == Guid.Empty || bytes == null || bytes.Length == 0 || bytes.Length > 256) return false;
    try
    {
        var package = new ZPackage(bytes);
        // The snapshot is accepted only if the version is 1, the stored id matches the current
        // operation, the settings parse and no bytes are left over.
        return package.ReadInt() == 1 && new Guid(FarmCargo.ReadBytes(package)) == operation &&
            PlantingSettings.TryDeserialize(FarmCargo.ReadBytes(package), out settings) && package.GetPos() == package.Size();
    }
    catch (Exception ex) when (ex is System.IO.IOException || ex is ArgumentException || ex is System.IO.InvalidDataException)
    {
        return false;
    }
}
internal static void Clear(ZDO record)
{
    if (record != null && record.GetByteArray(Key) is { Length: > 0 }) record.Set(Key, Array.Empty<byte>());
}
internal static void Adopt(ZDO record, PlantState state, ZDO post)
{
    if (!Current(state) || Read(record, state, out _) || post == null ||
        !PlantingSettings.TryDeserialize(post.GetByteArray("fenvelor.planting.settings.v1"), out var old)) return;
    // The inner radius grows until it reaches both the plant position and the state position from
    // the post, and it is capped at 40. For example, an old radius of 8 with the plant 12 away
    // gives 12. Tree posts get an outer radius of 0.
    var inner = Math.Min(40f, Math.Max(old.Radius,
        Math.Max((float)Math.Sqrt(PlantWorld.Horizontal(state.PlantPosition, post.GetPosition())),
        (float)Math.Sqrt(PlantWorld.Horizontal(state.Position, post.GetPosition())))));
    var outer = WorkerContext.IsTreePost(post) ? 0f : inner;
    Capture(record, state, new PlantingSettings(old.Revision, inner, outer, old.FoodParts, old.SeedParts, old.LastRequest));
}
}
