namespace SaveBackups.Adapters;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The Unity half of the mod: Unity calls its Update() on the main thread every frame.</summary>
public sealed class Ticker : MonoBehaviour
{
    internal static Action<string> Log = _ => { };
    /// <summary>Called when the game quits.</summary>
    internal static Action Quit = () => { };
    internal static Session Session;
    public Ticker(IntPtr pointer) : base(pointer) { }

    void OnApplicationQuit()
    {
        // Errors during shutdown are swallowed so quitting is never held up by the callback.
        try { Quit(); } catch (Exception) { }
    }

    void Update()
    {
        // Each call has its own guard so a throw in Session does not stop LiveMaxes from ticking
        // that frame.
        try { Session?.Update(); } catch (Exception exception) { ReportFailure(exception); }
        try { LiveMaxes.Tick(); } catch (Exception exception) { ReportFailure(exception); }
    }

    const int MaxReportedFailures = 20;
    static readonly HashSet<string> ReportedFailures = new();

    /// <summary>Update runs every frame, so a failure that occurs every frame is logged once, not every
    /// frame, and the number of distinct failures logged is bounded.</summary>
    static void ReportFailure(Exception exception)
    {
        // Once the limit is reached nothing more is logged, not even failures not yet seen.
        if (ReportedFailures.Count >= MaxReportedFailures) { return; }
        // Failures are keyed by type and message, so the same error repeated each frame is logged
        // only the first time.
        if (!ReportedFailures.Add(exception.GetType().FullName + ": " + exception.Message)) { return; }
        Log("update failed (each distinct failure reported once): " + exception);
        // The cap notice is written exactly once, on the failure that fills the set.
        if (ReportedFailures.Count == MaxReportedFailures)
        {
            Log($"{MaxReportedFailures} distinct update failures reported; further ones are not logged");
        }
    }
}
