/*
 * Declares one internal constant: sixteen tasks per worker, for crop batching.
 */
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class CropBatch
    {
        internal const int TasksPerWorker = 16;
    }
}
