using System.Net.Sockets;

namespace JellyDock.Services;

/// <summary>Retries Docker calls that failed on the way to the node (a node that is still booting refuses
/// connections for a moment). Docker API errors and cancellation are passed on at once.</summary>
public static class DockerRetry
{
    private const int Attempts = 4;
    private static readonly TimeSpan Delay = TimeSpan.FromSeconds(2);

    public static async Task<T> RunAsync<T>(Func<Task<T>> call, CancellationToken ct, ILogger? log = null)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return await call(); }
            catch (Exception ex) when (attempt < Attempts && !ct.IsCancellationRequested &&
                                       ex is HttpRequestException or SocketException or IOException)
            {
                log?.LogDebug(ex, "Docker call failed on attempt {Attempt}; trying again", attempt);
                await Task.Delay(Delay, ct);
            }
        }
    }

    public static Task RunAsync(Func<Task> call, CancellationToken ct, ILogger? log = null) =>
        RunAsync(async () => { await call(); return true; }, ct, log);
}
