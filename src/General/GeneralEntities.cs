/*
 * Plain data holders for a planned input and a planned extraction. Each instance gets its own new
 * GeneralPatch, so two plans never share one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.General;

internal sealed class GeneralInput
{
    internal int Amount;
    internal Inventory ContainerAfter;
    internal GeneralPatch Patch = new GeneralPatch();
}

internal sealed class GeneralExtraction
{
    internal Vector3 Position;
    internal float Delay;
    internal Vector3 Velocity;
    internal List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
    /// <summary>
    /// Identity means no rotation unless the planner sets one.
    /// </summary>
    internal Quaternion Rotation = Quaternion.identity;
    internal GeneralFamily Family;
    internal GeneralPatch Patch = new GeneralPatch();
}
