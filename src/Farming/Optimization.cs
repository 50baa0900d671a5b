using System;
using System.Diagnostics;
using UnityEngine;

namespace Fenvelor.Farming
{
    /// <summary>
    /// Decides whether a centre-screen message should close the mod's open windows, and records
    /// whether the last one did.
    /// </summary>
    internal static class Notice
    {
        // Set when the last centre message closed at least one of the mod's windows.
        internal static bool Lingering { get; private set; }

        // Work switch receipts are shown in the centre but close nothing.
        internal static bool Confirms(string text)
        {
            // Ordinal, case-sensitive prefix check. A null text is not a receipt.
            return text != null && text.StartsWith("Work turned ", StringComparison.Ordinal);
        }

        // What counts as shutting down: a centre message with a text that is not a receipt.
        internal static bool Closes(bool center, string text)
        {
            // Non-centre messages, null or empty texts, and receipts never close anything.
            return center && !string.IsNullOrEmpty(text) && !Confirms(text);
        }

        // Is one of the calls coming out of our own code? Frames of this class and of its
        // message wrapper don't count; nested types count as the type that holds them.
        internal static bool Ours(System.Diagnostics.StackTrace trace)
        {
            // Any one frame from this assembly is enough, except frames of Notice and
            // CenterMessageWrap.
            for (int i = 0; i < trace.FrameCount; i++)
            {
                // A frame with no method or no declaring type is passed over.
                Type declaring = trace.GetFrame(i)?.GetMethod()?.DeclaringType;
                // Walked up to the outermost type, so a type nested in Notice is skipped like
                // Notice itself.
                while (declaring != null && declaring.IsNested)
                {
                    declaring = declaring.DeclaringType;
                }

                if (declaring != null
                    && declaring.Assembly == typeof(Notice).Assembly
                    && declaring != typeof(Notice)
                    && declaring != typeof(CenterMessageWrap))
                {
                    return true;
                }
            }

            return false;
        }

        // The mod's windows; a centre message said from our own code closes every one that is open.
        internal static readonly Type[] Windows =
        {
            typeof(FarmSettingsPanel),
            typeof(global::Fenvelor.Planting.CropSettingsPanel),
            typeof(global::Fenvelor.Planting.TreeSettingsPanel),
            typeof(global::Fenvelor.Hauling.HaulerPanel),
            typeof(global::Fenvelor.Hauling.HaulerFilterPanel),
            typeof(global::Fenvelor.General.GeneralPanel),
            typeof(global::Fenvelor.General.GeneralStationPanel),
            typeof(global::Fenvelor.Serpents.SerpentPanel),
            typeof(global::Fenvelor.Serpents.SerpentDepotPanel),
            typeof(global::Fenvelor.Mining.MiningPanel),
            typeof(global::Fenvelor.Fishing.FishingPanel),
            typeof(global::Fenvelor.Upkeep.UpkeepPanel),
            typeof(global::Fenvelor.Foraging.ForagePanel),
            typeof(global::Fenvelor.Guarding.GuardPanel),
            typeof(global::Fenvelor.Building.BuilderPanel),
            typeof(global::Fenvelor.Guide.LecternWindow),
            typeof(global::Fenvelor.Guide.ReevesBoardWindow),
        };

        internal static void Shown(MessageHud.MessageType type, string __1)
        {
            // Cleared first, so an early return or an exception leaves it false rather than
            // carried over from an earlier message.
            Lingering = false;
            try
            {
                if (!Closes(type == MessageHud.MessageType.Center, __1))
                {
                    return;
                }

                // The stack is only inspected once, when the first open window is found;
                // if the message did not come from our own code, nothing is closed.
                bool found = false;
                bool ours = false;
                foreach (Type window in Windows)
                {
                    foreach (UnityEngine.Object found1 in UnityEngine.Object.FindObjectsOfType(window))
                    {
                        // A destroyed Unity object tests false even while it is still returned, so
                        // it is skipped.
                        if (!(found1 is UnityEngine.Component component) || !component)
                        {
                            continue;
                        }

                        if (!found)
                        {
                            // Skips this method's own frame and reads no file info. The trace is
                            // taken only once, at the first open window, so a message with no
                            // window open costs no trace. If the message is not ours, the return
                            // leaves every window open.
                            if (!(ours = Ours(new StackTrace(1, false))))
                            {
                                return;
                            }
                        }

                        // Unity destroys at the end of the frame, so the window stays until then.
                        // The whole GameObject goes, not only the component.
                        UnityEngine.Object.Destroy(component.gameObject);
                        found = true;
                    }
                }

                // found is set only after ours passed, so this is true exactly when a window was
                // destroyed.
                Lingering = found && ours;
            }
            catch (Exception e)
            {
                // Swallowed so the message itself still shows. Lingering stays false even if some
                // windows were already destroyed.
                Jotunn.Logger.LogWarning("Fenvelor: a window stayed open over a message. " + e.Message);
            }
        }
    }

    internal static class Packages
    {
        // Presizes the stream when the caller expects to write more than 256 bytes.
        internal static ZPackage Sized(int capacity)
        {
            ZPackage package = new ZPackage();
            if (capacity > 256)
            {
                package.m_stream.Capacity = capacity;
            }
            return package;
        }

        // Wraps the bytes in a package positioned for reading from the start.
        internal static ZPackage Over(byte[] data)
        {
            // With 1000 bytes the stream is presized to 1000; with 200 bytes it keeps its default
            // size. Position is reset to 0 so reads begin at the first byte. Null data throws
            // here.
            ZPackage package = Sized(data.Length);
            package.m_stream.Write(data, 0, data.Length);
            package.m_stream.Position = 0;
            return package;
        }
    }
}
