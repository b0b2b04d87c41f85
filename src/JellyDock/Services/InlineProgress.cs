namespace JellyDock.Services;

/// <summary>Progress that is reported on the caller's thread, so what a Docker stream reported is known when its call
/// returns. <see cref="Progress{T}"/> hands each report to the thread pool, where it may come too late.</summary>
public sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
