using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace JellyDock.Services
{
    // Makes the time zone of the Windows host apply inside the node VM. The hand-over happens before the VM
    // starts (Hyper-V data exchange) and carries the zone name from the host; inside the guest the matching zone
    // file becomes /etc/localtime and the name goes to /etc/timezone. The hand-over alone is flaky, so a boot script
    // re-reads it from the VM's own KVP pool and the background sync renews it from outside too. This class does
    // the guest side of the job.
    public class GuestTimezoneService
    {
        private readonly GuestDiskService _guest;

        public GuestTimezoneService(GuestDiskService guest) { _guest = guest; }

        // The guest script: installs tzdata, applies the zone, installs a boot script that reads the zone from the
        // host's KVP pool, and syncs the clock too. The clock belongs to this job on purpose: Hyper-V sets it once
        // at boot and nothing corrects it afterwards, so chrony steps it from the host's Hyper-V time device.
        private const string Script = @"set -e
ZONE='$ZONE'
apk add --no-cache tzdata >/dev/null
[ -f ""/usr/share/zoneinfo/$ZONE"" ] || { echo ""JD_UNSUPPORTED: unknown time zone $ZONE""; exit 3; }
cp ""/usr/share/zoneinfo/$ZONE"" /etc/localtime
echo ""$ZONE"" > /etc/timezone
mkdir -p /etc/local.d
cat > /etc/local.d/05-jellydock-timezone.start <<'EOF'
#!/bin/sh
# Time zone of the Windows host, handed over by JellyDock through Hyper-V data exchange before the VM starts.
# Runs in the background: the data exchange service of the VM may need a moment after boot.
(
  for i in $(seq 1 30); do
    Z=$(tr -s '\000' '\n' < /var/lib/hyperv/.kvp_pool_0 2>/dev/null | awk '$0==""JellyDockTimezone"" {getline; print; exit}')
    case ""$Z"" in ''|*[!A-Za-z0-9_+/-]*) Z= ;; esac
    if [ -n ""$Z"" ] && [ -f ""/usr/share/zoneinfo/$Z"" ]; then
      [ ""$(cat /etc/timezone 2>/dev/null)"" = ""$Z"" ] || { cp ""/usr/share/zoneinfo/$Z"" /etc/localtime; echo ""$Z"" > /etc/timezone; }
      break
    fi
    sleep 2
  done
) &
EOF
chmod +x /etc/local.d/05-jellydock-timezone.start
rc-update add local default >/dev/null 2>&1 || true

# Keep the clock itself right: Hyper-V sets it once at boot, nothing corrects it afterwards. chrony follows the
# clock of the Windows host (Hyper-V time device) and steps the clock at once if it is off. No internet needed.
apk add --no-cache chrony >/dev/null
PTP=/dev/ptp_hyperv
[ -e ""$PTP"" ] || PTP=/dev/ptp0
if [ -e ""$PTP"" ]; then
  mkdir -p /etc/chrony
  cat > /etc/chrony/chrony.conf <<CONF
refclock PHC $PTP poll 3 dpoll -2 offset 0
makestep 1.0 -1
CONF
  rc-update add chronyd default >/dev/null 2>&1 || true
  pkill chronyd 2>/dev/null || true
  rc-service chronyd restart >/dev/null 2>&1 || rc-service chronyd start >/dev/null 2>&1 || true
  chronyc waitsync 15 0.5 0 1 >/dev/null 2>&1 || true
  echo ""clock sync: $(chronyc tracking 2>&1 | grep -E 'System time|Leap' | tr '\n' ' ')""
else
  echo ""clock sync: no Hyper-V time device in this VM, chrony not set up""
fi
echo ""time zone: $ZONE, now $(date)""";

        public System.Threading.Tasks.Task<string> ApplyAsync(Node node, string zone, System.Threading.CancellationToken ct)
        {
            if (!HostTimeZone.IsValid(zone)) throw new ArgumentException("Not a time zone name.", nameof(zone));
            return _guest.RunInGuestAsync(node, "timezone",
                Script.Replace("$ZONE'", zone + "'"), "Setting the time zone and clock", ct, keepTask: true);
        }
    }
}
