/*
 * Contract for the tray icon status; Initialize must come first, because SetState does nothing
 * until it has run.
 */
using System;
using System.Threading;

namespace NativeDsqSignatureApp
{
    public interface ITrayStateService : IDisposable
    {
        TrayState CurrentState { get; }
        void Initialize(SynchronizationContext uiContext, Action onExit, Action onRestart);
        void SetState(TrayState state, string? message = null);
        void RestartApplication();
    }
}
