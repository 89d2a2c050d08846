using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics;

/// <summary>
/// Progress, Shared and Started each get their own delegate type, so every event carries an
/// argument type specific to that stage.
/// </summary>
public delegate void DiagnosticsProgressEventHandler(object sender, DiagnosticsProgressEventArgs e);
public delegate void DiagnosticsSharedEventHandler(object sender, DiagnosticsSharedEventArgs e);
public delegate void DiagnosticsStartedEventHandler(object sender, DiagnosticsStartedEventArgs e);
/// <summary>
/// Provides a simple contract for implementing <see cref="IDiagnosticsRunner">diagnostics runner</see>.
/// </summary>
public interface IDiagnosticsRunner : IDisposable
{
    // Events
    event DiagnosticsCompletedEventHandler? Completed;
    /// <summary>
    /// Handlers should be null-checked before raising, since every event is declared nullable and
    /// may have no subscribers.
    /// </summary>
    event DiagnosticsErrorEventHandler? Error;
    /// <summary>
    /// The Running flag and Context describe the run that raises these events; runners are
    /// disposable, so release them after the last event.
    /// </summary>
    event DiagnosticsProgressEventHandler? Progress;
    event DiagnosticsSharedEventHandler? Shared;
    event DiagnosticsStartedEventHandler? Started;

    // Properties
    /// <summary>
    /// Gets the diagnostics running context. Containing any data from current running.
    /// </summary>
    DiagnosticsRunContext? Context { get; }
    /// <summary>
    /// Gets current diagnostics running state.
    /// </summary>
    bool Running { get; }
    /// <summary>
    /// Gets the default estimate runner time.
    /// </summary>
    int DefaultEstimateTime { get; }

    // Methods
    /// <summary>
    /// Performs diagnostics runner.
    /// </summary>
    void Run(DiagnosticsRunContext context);

    /// <summary>
    /// Stops diagnostics runner.
    /// </summary>
    void Cancel();
}
