// The start: does the host's part and no more. It makes the stand-in world, loads the plug-in as
// BepInEx's chainloader does (by its [BepInPlugin] attribute), raises Jotunn's events in the game's
// order, runs frames, and hands each line typed on standard input to the game's console as the
// player's typed command. End of input ends it, and the plug-in's OnDestroy runs.
using System;
using System.Reflection;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        StandInWorld.Start();
        StandInWorld.LoadPlugin(Assembly.Load("Fenvelor"));
        StandInWorld.RaiseJotunnEvents();
        StandInWorld.RunFrames(10);
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            System.Console.WriteLine("> " + line);
            // In the game a command that throws is logged and play goes on.
            try { StandInWorld.RunCommand(line); }
            catch (Exception e) { System.Console.WriteLine(e); }
            StandInWorld.RunFrames(10);
        }
        StandInWorld.Stop();
    }
}
