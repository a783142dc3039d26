/*
 * Defines a disposable spawner that starts a worker asynchronously and returns its id.
 */
namespace RentaZa.Agent.Desktop;

public interface IElevatedWorkerSpawner : IDisposable
{
    bool IsAlive { get; }

    Task<int> SpawnWorkerAsync(uint sessionId, bool onWinlogon, string pipeName, CancellationToken ct);

    /// <summary>
    /// Takes the id returned by SpawnWorkerAsync with its session id.
    /// </summary>
    void KillWorker(int pid, uint sessionId);
}
