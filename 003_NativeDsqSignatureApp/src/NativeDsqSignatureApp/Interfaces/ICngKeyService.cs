/*
 * Contract for the shared smart card key: ExecuteLocked serializes card work, SetSingletonKey runs
 * inside it, and a heartbeat runs separately.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NativeDsqSignatureApp;

namespace NativeDsqSignatureApp
{
    public interface ICngKeyService : IDisposable
    {
        void SetSingletonKey(string containerName);
        Task RunHeartbeatAsync(CancellationToken token);
        void ExecuteLocked(Action action);
    }
}
