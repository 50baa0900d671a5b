/*
 * Decides whether a farm harvest job is still current and ties an animal record to the job's
 * operation, player and radius. AnimalPolicy first looks for a binding stored on the record under
 * the three keys. When the stored operation differs, it takes the player from the post's chest
 * entry and the radius from the post's settings, then writes them with BindAnimal so later calls
 * for the same operation use the stored path.
 */
using System; using System.IO; using System.Text; using Fenvelor.Planting; using UnityEngine;
namespace Fenvelor.Farming
{
    internal static class WorkerJobBoundary
    {
        internal const string AnimalOperation = "fenvelor.farm.job.operation.v1";
        internal const string AnimalPlayer = "fenvelor.farm.job.player.v1";
        internal const string AnimalRadius = "fenvelor.farm.job.radius.v1";
        internal static bool Current(FarmHarvestState state)
        {
            // With no planting entries the job is judged by harvest phase alone; otherwise the
            // planting work decides.
            return state != null && (state.Planting.Length == 0 ? FarmHarvestAllowance.Active(state.Phase) : PlantWork.CurrentJob(state));
        }
        internal static void BindAnimal(ZDO record, FarmHarvestState state, long player, float radius)
        {
            record.Set(AnimalOperation, state.Operation.ToString("N"));
            record.Set(AnimalPlayer, player);
            record.Set(AnimalRadius, radius);
        }
        internal static bool AnimalPolicy(ZDO record, FarmHarvestState state, ZDO post, out long player, out float radius)
        {
            player = 0L; radius = 0f;
            if (state.Operation == Guid.Empty || record == null || post == null) return false;
            if (record.GetString(AnimalOperation) == state.Operation.ToString("N"))
            {
                player = record.GetLong(AnimalPlayer); radius = record.GetFloat(AnimalRadius);
                // A stored binding counts only with a nonzero player and a finite radius from 5 to
                // 40.
                return player != 0 && FarmMembership.Finite(radius) && radius >= 5f && radius <= 40f;
            }
            FarmStorageState storage; FarmSettings settings;
            if (!FarmStorageState.ReadWork(post, state, out storage) || storage.Get(state.Chest) == null || !FarmSettings.TryDeserialize(post.GetByteArray("fenvelor.settings"), out settings)) return false;
            player = storage.Get(state.Chest).Player; radius = settings.Radius;
            if (player == 0) return false;
            BindAnimal(record, state, player, radius); return true;
        }
    }
}
