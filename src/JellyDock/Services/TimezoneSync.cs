/*
 * Runs a minute-by-minute loop that reads the host's IANA zone, asks Hyper-V for the state of each
 * VM, and handles each stored node that Hyper-V reports. The zone is handed over through data
 * exchange whatever the VM's state, but applied inside the guest only while it is "Running". Three
 * in-memory dictionaries keyed by node name record what each node has received, so after a restart
 * every node is handed the zone and gets it applied again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JellyDock.Services
{
    // Keeps the time zone of the node VMs equal to the Windows host's one. The hand-over through Hyper-V data
    // exchange alone does not reliably reach the time zone inside Alpine, so this service looks every minute: it
    // hands the zone to every known VM and applies it inside the running ones whenever it has changed.
    public class TimezoneSync : BackgroundService
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(3);

        private readonly NodeStore _nodes;
        private readonly HyperVService _hyperV;
        private readonly GuestTimezoneService _guestZone;
        private readonly Microsoft.Extensions.Logging.ILogger<TimezoneSync> _log;
        private readonly Dictionary<string, string> _handedOver; // zone last handed over through Hyper-V data exchange
        private readonly Dictionary<string, string> _applied;    // zone last applied inside the VM
        /// <summary>
        /// Earliest UTC time at which a failed guest apply may be tried again for that node.
        /// </summary>
        private readonly Dictionary<string, DateTime> _retryAt;

        public TimezoneSync(NodeStore nodes, HyperVService hyperV, GuestTimezoneService guestZone,
            Microsoft.Extensions.Logging.ILogger<TimezoneSync> log)
        {
            _nodes = nodes;
            _hyperV = hyperV;
            _guestZone = guestZone;
            _log = log;
            _handedOver = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _applied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _retryAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        }

        protected override async Task ExecuteAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                // Let the nodes come up first.
                await Task.Delay(TimeSpan.FromSeconds(20), ct);
                // A failed check is logged and the loop goes on, so one error never ends the
                // service.
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        await CheckAsync(ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                    catch (Exception e) { _log.LogWarning("Time zone check failed: {Message}", e.Message); }
                    // On cancellation this throws, and the outer catch ends the service without
                    // logging.
                    await Task.Delay(Interval, ct);
                }
            }
            catch (OperationCanceledException) { }
        }

        private async Task CheckAsync(System.Threading.CancellationToken ct)
        {
            var zone = HostTimeZone.Current();
            // With no IANA name nothing is changed, and the check runs again a minute later.
            if (zone is null)
            {
                _log.LogWarning("The time zone of this computer ({Id}) has no matching IANA name; the nodes keep theirs.", TimeZoneInfo.Local.Id);
                return;
            }
            var states = await _hyperV.GetStatesAsync();
            foreach (var node in _nodes.All())
            {
                // Nodes that Hyper-V does not report are skipped entirely.
                if (!states.TryGetValue(node.Name, out var state)) continue;

                // The entry is written only on success, so a failed hand-over is tried again on
                // the next check.
                if (_handedOver.GetValueOrDefault(node.Name) != zone)
                {
                    try
                    {
                        await _hyperV.SetGuestTimezoneAsync(node.Name, zone);
                        _handedOver[node.Name] = zone;
                    }
                    catch (Exception e) { _log.LogWarning("Could not hand the time zone to {Node}: {Message}", node.Name, e.Message); }
                }

                if (state != "Running") continue;
                // The zone is applied again only after it changes, for example when the host moves
                // from one zone to another.
                if (_applied.GetValueOrDefault(node.Name) == zone) continue;
                // After a failure at 10:00, retryAt is 10:03, so the checks at 10:01 and 10:02
                // skip the node.
                if (_retryAt.TryGetValue(node.Name, out var retryAt) && retryAt > DateTime.UtcNow) continue;

                try
                {
                    // ApplyAsync throws for an invalid zone name, and that lands in the catch
                    // below like any other failure.
                    var output = await _guestZone.ApplyAsync(node, zone, ct);
                    _applied[node.Name] = zone;
                    _retryAt.Remove(node.Name);
                    _log.LogInformation("{Node}: {Result}", node.Name,
                        output.Split('\n').LastOrDefault()?.Trim());
                }
                catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
                {
                    // Cancellation of ct is left uncaught by the filter, so it reaches
                    // ExecuteAsync and stops the loop.
                    _retryAt[node.Name] = DateTime.UtcNow + RetryAfter;
                    _log.LogWarning("Could not set the time zone {Zone} on {Node}: {Message}", zone, node.Name, e.Message);
                }
            }
        }
    }
}
