/*
 * Contract for the named pipe listener, which accepts clients until the given token is cancelled.
 */
using System.Threading.Tasks;
using System.Threading;

namespace NativeDsqSignatureApp
{
    public interface IPipeServerService
    {
        Task StartAsync(CancellationToken token);
    }
}
