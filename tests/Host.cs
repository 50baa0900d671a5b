using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenvelor.Tests
{
    /// <summary>
    /// The plug-in as the program joins it: the stand-in world, the chainloader, Jotunn's events in
    /// the game's order and a few frames. The dev commands are switched on in the plug-in's config
    /// file before the start, as a user does.
    /// </summary>
    public sealed class Loaded : IDisposable
    {
        public Loaded()
        {
            File.WriteAllText(FenvelorPlugin.PluginGUID + ".cfg", "[Development]\nEnableDevCommands = true\n");
            // One seed, so every run rolls the same taming, spawns and drops.
            UnityEngine.Random.InitState(1);
            StandInWorld.Start();
            StandInWorld.LoadPlugin(typeof(FenvelorPlugin).Assembly);
            StandInWorld.RaiseJotunnEvents();
            StandInWorld.RunFrames(5);
        }

        public void Dispose() => StandInWorld.Stop();
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<Loaded> { }
}
