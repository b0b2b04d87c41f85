namespace JellyDock.Services;

/// <summary>Failed sign-ins per user name and address, in memory.</summary>
public class LoginThrottle
{
    // 5 failures for the same name from the same address within 15 minutes lock that pair for 15 minutes;
    // a successful sign-in clears it.
    private const int MaxFailures = 5;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan LockTime = TimeSpan.FromMinutes(15);

    private sealed class Entry
    {
        public int Failures;
        public DateTime First;
        public DateTime LockedUntil;
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _entries = new();

    private static string Key(string name, string ip) => name.ToLowerInvariant() + "|" + ip;

    /// <summary>The time left of a lock, or <c>null</c> when sign-in is allowed.</summary>
    public TimeSpan? LockedFor(string name, string ip)
    {
        lock (_lock)
        {
            if (!_entries.TryGetValue(Key(name, ip), out var e)) return null;
            var left = e.LockedUntil - DateTime.UtcNow;
            return left > TimeSpan.Zero ? left : null;
        }
    }

    public void Failed(string name, string ip)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // Forget pairs whose window and lock have both passed.
            foreach (var k in _entries.Where(p => p.Value.LockedUntil <= now && now - p.Value.First > Window).Select(p => p.Key).ToList())
                _entries.Remove(k);
            var key = Key(name, ip);
            if (!_entries.TryGetValue(key, out var e)) _entries[key] = e = new Entry { First = now };
            if (now - e.First > Window) { e.Failures = 0; e.First = now; }
            if (++e.Failures >= MaxFailures)
            {
                e.LockedUntil = now + LockTime;
                e.Failures = 0;
                e.First = now;
            }
        }
    }

    public void Succeeded(string name, string ip)
    {
        lock (_lock) { _entries.Remove(Key(name, ip)); }
    }
}
