using System;
using System.Text.Json;
using JellyDock.Models;
using Microsoft.Extensions.Options;

namespace JellyDock.Models
{
    /// <summary>A node's automatic snapshots: on or off, the local time of day ("HH:mm") and how many are kept.</summary>
    public record SnapshotSchedule(bool Enabled, string Time, int Keep)
    {
        /// <summary>
        /// A node with no stored schedule gets this: off, 03:00, keep 7.
        /// </summary>
        public static SnapshotSchedule Default => new(false, "03:00", 7);
    }
}

namespace JellyDock.Services
{
    public record SnapshotInfo(string Id, string Name, DateTime Created, bool Auto, string Type, bool IsCurrent);

    /// <summary>
    /// Snapshots of the nodes through Hyper-V, and the daily automatic ones: once a node's time of day has passed and
    /// no automatic snapshot was taken today, it takes one and removes the oldest automatic ones beyond the number kept.
    /// Schedules are kept in snapshot-schedules.json in the data folder.
    /// </summary>
    public class SnapshotService : BackgroundService
    {
        public const int KeepMax = 30;

        /// <summary>
        /// The schedule is checked once a minute. A node whose automatic snapshot failed is left
        /// out of the checks for 15 minutes.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(15);

        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        private readonly HyperVService _hyperV;
        private readonly NodeStore _nodes;
        private readonly IOptions<JellyDockOptions> _options;
        private readonly ILogger<SnapshotService> _log;
        private readonly object _lock = new();
        /// <summary>
        /// Loaded on first use; read and written only under _lock.
        /// </summary>
        private Dictionary<string, SnapshotSchedule>? _schedules;
        // A failed automatic snapshot is tried again after a while, not on every pass.
        private readonly Dictionary<string, DateTime> _retryAt = new(StringComparer.OrdinalIgnoreCase);

        public SnapshotService(HyperVService hyperV, NodeStore nodes, IOptions<JellyDockOptions> options,
            ILogger<SnapshotService> log)
        {
            _hyperV = hyperV;
            _nodes = nodes;
            _options = options;
            _log = log;
        }

        private string FilePath => Path.Combine(_options.Value.VmPath, "snapshot-schedules.json");

        // ---- snapshots ---------------------------------------------------------------------------------------------

        /// <summary>Takes a snapshot of the node. Automatic ones are named <see cref="HyperVService.AutoPrefix"/> plus the
        /// time; a manual one gets the given name, or one with the time when none is given.</summary>
        public async Task CreateAsync(string node, string? name, bool scheduled, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var now = DateTime.Now;
            // Automatic names use local time to the second. Because GetSnapshotsAsync marks
            // automatic snapshots by prefix alone, a manual name beginning with AutoPrefix also
            // counts as automatic and can be pruned.
            var snapshotName = scheduled
                ? HyperVService.AutoPrefix + now.ToString("yyyyMMdd-HHmmss")
                : string.IsNullOrWhiteSpace(name) ? "Snapshot " + now.ToString("yyyy-MM-dd HH:mm") : name.Trim();
            await _hyperV.CreateSnapshotAsync(node, snapshotName);
            _log.LogInformation("Snapshot '{Snapshot}' of node {Node} taken", snapshotName, node);
        }

        public async Task RestoreAsync(string node, string id, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            await _hyperV.RestoreSnapshotAsync(node, id);
        }

        public async Task DeleteAsync(string node, string id, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            await _hyperV.RemoveSnapshotAsync(node, id);
            _log.LogInformation("Snapshot {Id} of node {Node} deleted", id, node);
        }

        // ---- schedules ---------------------------------------------------------------------------------------------

        public SnapshotSchedule GetSchedule(string node)
        {
            lock (_lock) { return Schedules().GetValueOrDefault(node) ?? SnapshotSchedule.Default; }
        }

        /// <summary>Error text, or null when the schedule was stored.</summary>
        public string? SetSchedule(string node, bool enabled, string time, int keep)
        {
            if (!TryParseTime(time, out var at))
                return "The time must be given as HH:mm, e.g. 03:00.";
            if (keep < 1 || keep > KeepMax)
                return $"Between 1 and {KeepMax} automatic snapshots can be kept.";

            lock (_lock)
            {
                // The parsed time is stored back as two-digit "HH:mm"; "3:00" fails TryParseExact
                // and is rejected.
                Schedules()[node] = new SnapshotSchedule(enabled, at.ToString("HH:mm"), keep);
                Save();
            }
            return null;
        }

        /// <summary>Drops the schedule of a node that was deleted.</summary>
        public void ForgetNode(string node)
        {
            lock (_lock)
            {
                if (Schedules().Remove(node)) Save();
                _retryAt.Remove(node);
            }
        }

        /// <summary>
        /// IO and access errors propagate and leave _schedules null, so the file is read again on
        /// the next call. Unreadable JSON is logged and replaced by an empty set, which the next
        /// Save writes over the file. Keys ignore case, like the VM lookups.
        /// </summary>
        private Dictionary<string, SnapshotSchedule> Schedules()
        {
            if (_schedules != null) return _schedules;
            try
            {
                if (File.Exists(FilePath))
                {
                    var read = JsonSerializer.Deserialize<Dictionary<string, SnapshotSchedule>>(File.ReadAllText(FilePath), Json);
                    if (read != null) return _schedules = new(read, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException) // a locked file fails this call and is read again next time
            {
                _log.LogWarning("Reading {File} failed: {Message}", FilePath, ex.Message);
            }
            return _schedules = new(StringComparer.OrdinalIgnoreCase);
        }

        private void Save()
        {
            Directory.CreateDirectory(_options.Value.VmPath);
            // Only called after Schedules(), so _schedules is not null here.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_schedules, Json));
        }

        private static bool TryParseTime(string? time, out TimeOnly at) =>
            TimeOnly.TryParseExact(time ?? "", "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out at);

        /// <summary>Whether the daily automatic snapshot is due: the schedule is on, its local time of day has passed and
        /// none of the node's automatic snapshots was taken today (local time).</summary>
        public static bool IsDue(SnapshotSchedule schedule, DateTime now, IEnumerable<SnapshotInfo> snapshots)
        {
            // A stored time that does not parse means the schedule is never due.
            if (!schedule.Enabled || !TryParseTime(schedule.Time, out var at)) return false;
            if (TimeOnly.FromDateTime(now) < at) return false;
            // Example: with a 03:00 schedule, a check at 02:59 is not due. A check at 09:00 is due
            // unless an automatic snapshot has a local creation date of today. A missed time is
            // caught up the same day, but missed earlier days are not.
            return !snapshots.Any(s => s.Auto && Local(s.Created).Date == now.Date);
        }

        private static DateTime Local(DateTime t) => t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t;

        // ---- loop --------------------------------------------------------------------------------------------------

        protected override async Task ExecuteAsync(CancellationToken ct)
        {
            try
            {
                // Let the nodes come up first.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                while (!ct.IsCancellationRequested)
                {
                    // Cancellation during shutdown ends the loop. Any other error is logged, and
                    // the next pass runs after Interval.
                    try { await CheckAsync(ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                    catch (Exception ex) { _log.LogWarning("Snapshot schedule check failed: {Message}", ex.Message); }
                    await Task.Delay(Interval, ct);
                }
            }
            catch (OperationCanceledException) { }
        }

        private async Task CheckAsync(CancellationToken ct)
        {
            List<(string Node, SnapshotSchedule Schedule)> due;
            // The due list is built under the lock, and the slow Hyper-V calls run outside it, so
            // SetSchedule and ForgetNode are not held up.
            lock (_lock)
            {
                var schedules = Schedules();
                due = _nodes.All()
                    .Select(n => (n.Name, schedules.GetValueOrDefault(n.Name)))
                    .Where(x => x.Item2 is { Enabled: true })
                    .Where(x => !_retryAt.TryGetValue(x.Name, out var at) || at <= DateTime.UtcNow)
                    .Select(x => (x.Name, x.Item2!))
                    .ToList();
            }

            foreach (var (node, schedule) in due)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var snapshots = await _hyperV.GetSnapshotsAsync(node);
                    // Being due is decided from the snapshots Hyper-V reports, not a stored last
                    // run, so a service restart does not take a second snapshot the same day.
                    if (!IsDue(schedule, DateTime.Now, snapshots)) continue;

                    await CreateAsync(node, null, scheduled: true, ct);

                    // Oldest first: remove the automatic ones beyond the number kept.
                    var auto = (await _hyperV.GetSnapshotsAsync(node)).Where(s => s.Auto).ToList();
                    // The list is read again after the new snapshot, so it is counted, and it
                    // comes oldest first. For example, keep 7 with 9 automatic snapshots deletes
                    // the 2 oldest. Manual snapshots are never pruned.
                    foreach (var old in auto.Take(Math.Max(0, auto.Count - schedule.Keep)))
                        await DeleteAsync(node, old.Id, ct);

                    lock (_lock) { _retryAt.Remove(node); }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
                {
                    // Any failure, including a failed prune after the snapshot was taken, delays
                    // this node. On retry, IsDue stops a second snapshot that day.
                    lock (_lock) { _retryAt[node] = DateTime.UtcNow + RetryAfter; }
                    _log.LogWarning("Automatic snapshot of node {Node} failed: {Message}", node, ex.Message);
                }
            }
        }
    }
}
