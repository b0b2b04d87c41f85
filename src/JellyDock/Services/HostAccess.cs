using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace JellyDock.Services
{
    // The link between the Windows server and the node VMs: the node gets an address in the node IP range and
    // reaches the server through its alias 'host.docker.internal'. The nodes sit on a Hyper-V internal switch,
    // which talks to the Windows side through a vEthernet adapter. The firewall may block traffic from that
    // interface, so a rule opens the server address for the node network.
    public static class HostAccess
    {
        public const string Name = "host.docker.internal";
        public const string FirewallRuleName = "JellyDock node access";

        // The server side of the link: just an address, checked as such.
        public static string? ValidHostIp(string? ip)
        {
            if (IPAddress.TryParse(ip, out var parsed) && parsed.AddressFamily == AddressFamily.InterNetwork)
                return parsed.ToString();
            return null;
        }

        // The /24 network the chosen server address lives in.
        public static string? NodeNetwork(string? hostIp)
        {
            var valid = ValidHostIp(hostIp);
            if (valid is null) return null;
            return string.Join('.', valid.Split('.').Take(3)) + ".0/24";
        }

        // The firewall rule, idempotent: any existing rule with the same name goes first. Open on every profile,
        // limited to the server address and the node network.
        public static string FirewallScript(string hostIp, string network)
        {
            return
$"Remove-NetFirewallRule -DisplayName {PowerShellRunner.Q(FirewallRuleName)} -ErrorAction SilentlyContinue\n" +
$"New-NetFirewallRule -DisplayName {PowerShellRunner.Q(FirewallRuleName)} -Direction Inbound -Action Allow -Profile Any `\n" +
$"  -LocalAddress {PowerShellRunner.Q(hostIp)} -RemoteAddress {PowerShellRunner.Q(network)} | Out-Null";
        }

        // Builds the shell fragment that finds the project's compose file (and its override), lists the services
        // of the resolved configuration and writes an extra compose file pointing 'host.docker.internal' at the
        // server address in each of them; the options for using it are left in JD. An 'extra_hosts' entry is what
        // lands in every service's /etc/hosts. Services connected to another container's network (network_mode)
        // inherit it from that container, and services that already name the alias are left as they are, so both
        // are skipped.
        public static string OverrideScript(string project, string hostIp)
        {
            hostIp = ValidHostIp(hostIp) ?? "";
            var quotedProject = "'" + (project ?? "").Replace("'", "'\\''") + "'";
            return (
$"BASE=\"\"\n" +
$"for f in compose.yaml compose.yml docker-compose.yml docker-compose.yaml; do\n" +
$"  if [ -f \"$f\" ]; then BASE=\"$f\"; break; fi\n" +
$"done\n" +
$"FILES=\"\"\n" +
$"if [ -n \"$BASE\" ]; then\n" +
$"  FILES=\"-f $BASE\"\n" +
$"  STEM=\"${{BASE%%.*}}\"\n" +
$"  for o in \"$STEM.override.yaml\" \"$STEM.override.yml\"; do\n" +
$"    if [ -f \"$o\" ]; then FILES=\"$FILES -f $o\"; break; fi\n" +
$"  done\n" +
$"fi\n" +
$"JD=\"\"\n" +
$"if [ -n \"$FILES\" ]; then\n" +
$"  LIST=$(docker compose -p {quotedProject} $FILES config 2>/dev/null | awk '\n" +
$"    /^services:/ {{ ins = 1; next }}\n" +
$"    /^[^ #]/ {{ ins = 0 }}\n" +
$"    ins && /^  [^ #][^:]*:[ ]*$/ {{ name = $1; sub(/:$/, \"\", name); svc[++n] = name; next }}\n" +
$"    ins && /^    network_mode:/ {{ skip[name] = 1 }}\n" +
$"    ins && /host\\.docker\\.internal/ {{ skip[name] = 1 }}\n" +
$"    END {{ for (i = 1; i <= n; i++) if (!(svc[i] in skip)) print svc[i] }}\n" +
$"  ')\n" +
$"  if [ -n \"$LIST\" ]; then\n" +
$"    {{\n" +
$"      echo \"services:\"\n" +
$"      for s in $LIST; do\n" +
$"        echo \"  $s:\"\n" +
$"        echo \"    extra_hosts:\"\n" +
$"        echo \"      - \\\"{Name}:{hostIp}\\\"\"\n" +
$"      done\n" +
$"    }} > /tmp/jd-hosts.yml\n" +
$"    if [ -s /tmp/jd-hosts.yml ]; then\n" +
$"      JD=\"-f /tmp/jd-hosts.yml\"\n" +
$"      echo \"{Name} points to {hostIp} (this Windows server) for: $(echo $LIST)\"\n" +
$"    fi\n" +
$"  fi\n" +
$"fi").Replace("\r\n", "\n");
        }
    }
}
