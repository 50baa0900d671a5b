/*
 * Collects timing for named work loops and sub-parts into static arrays through disposable
 * samples, and a component's LateUpdate turns them into periodic log lines. Callers wrap work in a
 * using on Sample or PartSample, and disposal adds elapsed milliseconds, a running maximum and a
 * call count under the enum's index. LateUpdate waits until a world is live and then 15 s more,
 * counts frames of 50 ms or longer, and every 10 s logs the window only if a slow frame occurred.
 * ResetWindow ends each window and discards anything recorded while not live or warming up.
 */
using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace Fenvelor.Diagnostics;

internal sealed class RuntimePerformance : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// This must stay declared before the arrays it sizes, because static fields initialise in text
    /// order; below them the arrays would be zero-length. A new Loop member grows the arrays on its
    /// own, but the report names members one by one, so it only prints once added there.
    /// </summary>
    private static readonly int loops = Enum.GetValues(typeof(Loop)).Length;
    private static readonly double[] total = new double[loops];
    internal enum Loop
    {
        FarmAndPlant,
        Hauler,
        PlantTargets,
        PlantPlan,
        PlantSearch,
        General,
        Breeding,
        Mining,
        MiningSearch,
        MiningStrike,
        MiningCut,
        MiningSites,
        Reports
    }
    private static readonly double[] longest = new double[loops];
    private static readonly int[] calls = new int[loops];

    /// <summary>
    /// The same ordering rule applies to the part arrays. Unlike the loop report, the part report
    /// walks every member, so new parts print automatically.
    /// </summary>
    private static readonly int parts = Enum.GetValues(typeof(Part)).Length;
    private static readonly double[] partTotal = new double[parts];
    private static readonly double[] partLongest = new double[parts];
    private static readonly int[] partCalls = new int[parts];
    private static readonly long[] partBytes = new long[parts];
    internal enum Part
    {
        Pulse,
        Schedule,
        Area,
        Witnesses,
        Execute,
        Context,
        Pick,
        Plan,
        PlanCrop,
        TeamRead,
        Discover,
        SharedStock,
        StateRead,
        RecordRead,
        Census
    }

    private const float SlowFrameMs = 50f;
    private const float ReportEverySeconds = 10f;

    // Census records counted in the current report window.
    private static long censusRecords;
    /// <summary>
    /// Adds to the window's record total, which is printed with the part report and zeroed by
    /// ResetWindow.
    /// </summary>
    internal static void CensusRecords(int count)
    {
        censusRecords += count;
    }

    // Times one part in milliseconds and adds the managed heap growth across it.
    internal readonly struct PartSample : IDisposable
    {
        private readonly int part;
        private readonly long started;
        private readonly long heap;
        internal PartSample(Part part)
        {
            this.part = (int)part;

            // Heap is read before the clock starts so the read itself is not timed.
            heap = GC.GetTotalMemory(false);
            started = Stopwatch.GetTimestamp();
        }
        public void Dispose()
        {
            // Converts Stopwatch ticks to milliseconds: at a frequency of 10,000,000 per second,
            // 25,000 ticks gives 2.5 ms.
            var elapsed = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            partTotal[part] += elapsed;
            partLongest[part] = Math.Max(partLongest[part], elapsed);
            partCalls[part]++;

            // A collection during the part makes the difference negative; count none.
            partBytes[part] += Math.Max(0L, GC.GetTotalMemory(false) - heap);
        }
    }

    internal readonly struct Sample : IDisposable
    {
        private readonly int loop;
        private readonly long started;

        internal Sample(Loop loop)
        {
            this.loop = (int)loop;
            started = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            var elapsed = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            total[loop] += elapsed;
            longest[loop] = Math.Max(longest[loop], elapsed);
            calls[loop]++;
        }
    }

    /// <summary>
    /// True once a frame has seen a live world. While false, the next live frame starts a fresh
    /// warmup.
    /// </summary>
    private bool playing;
    private float nextReport;
    /// <summary>
    /// Zero once warmup is over. While positive, every frame clears the window.
    /// </summary>
    private float warmupUntil;
    private int slowFrames;
    /// <summary>
    /// Gen 0 collection count at the last reset, used as the baseline for the report's GC figure.
    /// </summary>
    private int collections;
    private float worstFrame;

    private void LateUpdate()
    {
        // A zero time scale counts as not live, so pausing and resuming the game also restarts the
        // 15 s warmup.
        var live = Player.m_localPlayer && ZNet.instance && Time.timeScale > 0f;
        if (!live || !playing)
        {
            // While not live, this branch repeats each frame, clearing samples and pushing the
            // warmup end forward. The first live frame sets playing and starts the real warmup
            // from that point.
            playing = live;
            ResetWindow();

            // Give a freshly loaded world time to settle before frames are counted.
            warmupUntil = Time.unscaledTime + 15f;
            return;
        }

        if (warmupUntil > 0f)
        {
            // Samples taken during warmup are thrown away each frame, so the first window starts
            // clean.
            ResetWindow();
            if (Time.unscaledTime < warmupUntil)
                return;
            warmupUntil = 0f;
            // The first window after warmup lasts 10 s, the same length as ReportEverySeconds.
            nextReport = Time.unscaledTime + 10f;
        }

        // Count stalls every frame. Unscaled time: 50 ms of frame time is what a
        // player feels, whatever the time scale.
        var frame = Time.unscaledDeltaTime * 1000f;
        // The test is inclusive, so a frame of exactly 0.05 s counts as slow.
        if (frame >= SlowFrameMs)
        {
            slowFrames++;
            worstFrame = Mathf.Max(worstFrame, frame);
        }

        // Unscaled time, because a raised time scale must not extend or squash the
        // diagnostic's own measurement window.
        if (Time.unscaledTime < nextReport)
            return;

        // Only a window that had slow frames is reported.
        if (slowFrames > 0)
            Jotunn.Logger.LogInfo($"Fenvelor frame timing: slow frames={slowFrames}, worst={worstFrame:F1}ms; " +
                                  $"farm/plant tick max={longest[(int)Loop.FarmAndPlant]:F2}ms total={total[(int)Loop.FarmAndPlant]:F1}ms calls={calls[(int)Loop.FarmAndPlant]}; " +
                                  $"hauler tick max={longest[(int)Loop.Hauler]:F2}ms total={total[(int)Loop.Hauler]:F1}ms calls={calls[(int)Loop.Hauler]}; " +
                                  $"plant targets max={longest[(int)Loop.PlantTargets]:F2}ms; plant plan max={longest[(int)Loop.PlantPlan]:F2}ms; plant search max={longest[(int)Loop.PlantSearch]:F2}ms; " +
                                  $"general tick max={longest[(int)Loop.General]:F2}ms total={total[(int)Loop.General]:F1}ms calls={calls[(int)Loop.General]}; " +
                                  $"breeding max={longest[(int)Loop.Breeding]:F2}ms total={total[(int)Loop.Breeding]:F1}ms calls={calls[(int)Loop.Breeding]}; " +
                                  $"mining tick max={longest[(int)Loop.Mining]:F2}ms total={total[(int)Loop.Mining]:F1}ms calls={calls[(int)Loop.Mining]} " +
                                  $"(search max={longest[(int)Loop.MiningSearch]:F2}ms total={total[(int)Loop.MiningSearch]:F1}ms calls={calls[(int)Loop.MiningSearch]}, " +
                                  $"strike max={longest[(int)Loop.MiningStrike]:F2}ms total={total[(int)Loop.MiningStrike]:F1}ms calls={calls[(int)Loop.MiningStrike]}, " +
                                  $"cut max={longest[(int)Loop.MiningCut]:F2}ms total={total[(int)Loop.MiningCut]:F1}ms calls={calls[(int)Loop.MiningCut]}, " +
                                  $"sites max={longest[(int)Loop.MiningSites]:F2}ms total={total[(int)Loop.MiningSites]:F1}ms calls={calls[(int)Loop.MiningSites]}); " +
                                  $"GC collections={GC.CollectionCount(0) - collections}; time scale={Time.timeScale:F2}");

        // The part line also needs at least one Pulse sample, so a window without one prints only
        // the loop line.
        if (slowFrames > 0 && partCalls[(int)Part.Pulse] > 0)
        {
            var sb = new StringBuilder("Fenvelor seedsower timing:");
            // KB figures use integer division, so 1500 bytes shows as 1KB and anything under 1024
            // bytes as 0KB.
            for (var i = 0; i < parts; i++)
                sb.Append(' ').Append((Part)i).Append(" max=").Append(partLongest[i].ToString("F2")).Append("ms total=").Append(partTotal[i].ToString("F1")).Append("ms calls=").Append(partCalls[i]).Append(" alloc=").Append(partBytes[i] / 1024L).Append("KB;");
            sb.Append(" census records=").Append(censusRecords);
            Jotunn.Logger.LogInfo(sb.ToString());
        }

        // The window is cleared whether or not anything was logged, so counts never carry across
        // windows.
        ResetWindow();

        nextReport = Time.unscaledTime + ReportEverySeconds;
    }

    private void ResetWindow()
    {
        Array.Clear(total, 0, total.Length);
        Array.Clear(longest, 0, longest.Length);
        Array.Clear(calls, 0, calls.Length);

        Array.Clear(partTotal, 0, parts);
        Array.Clear(partLongest, 0, parts);
        Array.Clear(partCalls, 0, parts);
        Array.Clear(partBytes, 0, parts);
        censusRecords = 0;
        slowFrames = 0;
        worstFrame = 0f;

        // Gen 0 count; the report shows how many collections happened since here.
        collections = GC.CollectionCount(0);
    }

    /// <summary>
    /// The arrays are static and outlive the component, so they are cleared when it is destroyed.
    /// </summary>
    private void OnDestroy() => ResetWindow();
}
