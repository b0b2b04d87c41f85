/*
 * Validates a node-creation request, then runs an ordered plan of steps on a background task. The
 * steps are PowerShell scripts for the Hyper-V check, switch and NAT, ISO download and VM
 * creation, then a serial-console session that types an install script into the guest and runs it,
 * a poll of the guest's Docker TCP port, and a call into SecureNodeService. Start claims the
 * single job slot under _lock and writes the chosen host IP, guest IP and VM name into the shared
 * options object. Later steps read those values back when they run. ExecutePlanAsync stops at the
 * first failing step and records its message, and GetJob hands callers a copy of the step states.
 * Guest progress is detected from JD_ marker lines that the guest prints on COM1; the host reads
 * them through a named pipe and mirrors them to serial.log.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>
/// Creates a complete Docker node: Alpine Linux in a Linux VM on Hyper-V, Docker in it
/// (installed from the internet by automation over the VM's serial console)
/// and a client-certificate bundle for the new node. Runs as a background job.
/// </summary>
public class SetupService
{
    /// <summary>
    /// Pairs the step shown to the UI with the async work that produces its log text; a thrown
    /// exception marks the step as failed.
    /// </summary>
    private record PlanItem(SetupStep Step, Func<Task<string>> Run);

    /// <summary>
    /// Node names start with a letter or digit and have 1 to 32 characters in total. For example,
    /// "Docker-1" passes and "-x" is rejected.
    /// </summary>
    private static readonly Regex NodeNameRegex = new("^[A-Za-z0-9][A-Za-z0-9_-]{0,31}$");

    private NodeStore nodes;
    private SecureNodeService secure;

    /// <summary>
    /// The options object is mutated by Start (HostIp, GuestIp, VmName), so plan scripts and step
    /// methods read the values of the job being set up.
    /// </summary>
    private readonly JellyDockOptions _opt;
    /// <summary>
    /// Guards _running, _finished, _error, _node, _steps and each step's State and Log, which the
    /// background job writes while GetJob reads them.
    /// </summary>
    private readonly object _lock = new();
    private List<SetupStep> _steps = new();
    private bool _running;
    private bool _finished;
    private string? _error;
    private string? _node;
    /// <summary>
    /// Last result of GetChecksAsync; returned instead of a new query while a job runs, and cleared
    /// when the job ends.
    /// </summary>
    private SetupChecks? _cachedChecks;

    public SetupService(IOptions<JellyDockOptions> options, NodeStore nodes, SecureNodeService secure)
    {
        this.nodes = nodes;
        this.secure = secure;
        _opt = options.Value;
    }
    public bool IsRunning { get { lock (_lock) return _running; } }

    private string NetPrefix => string.Join('.', _opt.HostIp.Split('.').Take(3)) + ".";

    /// <summary>
    /// Only stored nodes whose .vhdx file still exists in VmPath count, so entries whose disk was
    /// deleted free their name and IP again.
    /// </summary>
    private List<Node> ExistingNodes() =>
        nodes.All().Where(n => File.Exists(Path.Combine(_opt.VmPath, n.Name + ".vhdx"))).ToList();

    /// <summary>
    /// Suggests a free guest IP and node name, and reports whether no node exists yet, which is the
    /// only case in which Start lets the network change.
    /// </summary>
    public SetupSettings GetSettings()
    {
        var existing = ExistingNodes();
        static bool HasName(List<Node> e, string n) => e.Any(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase));

        // Name: suggest DockerHost, or the next unused DockerHost<n>.
        string name = "DockerHost";
        // Names are compared case-insensitively. For example, with DockerHost and DockerHost2
        // present, the loop tries 2, then 3, and suggests DockerHost3.
        for (int n = 2; HasName(existing, name); n++) name = "DockerHost" + n;

        // Candidates run from .10 to .254 (Range(10, 245)). The first one not used by an existing
        // node wins, so with .10 and .11 taken it suggests .12. An empty string is returned if all
        // are taken.
        string net = Enumerable.Range(10, 245).Select(n => NetPrefix + n).FirstOrDefault(c => existing.All(e => e.Ip != c)) ?? "";
        return new SetupSettings(net, _opt.HostIp, name, existing.Count == 0);
    }

    /// <summary>The shared node network: private and /24. The host takes the last number.</summary>
    private static string? ValidateHostIp(string ip)
    {
        // The four-part check rejects short forms such as "10.1" that IPAddress.TryParse also
        // accepts.
        if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork
            || ip.Split('.').Length != 4)
            return "The network address is not a valid IPv4 address.";
        var b = addr.GetAddressBytes();
        bool isPrivate = b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
        if (!isPrivate)
            return "Use a private address range: 10.x.x.x, 172.16.x.x to 172.31.x.x or 192.168.x.x.";
        // Host last octet 1–200; guests are validated separately in ValidateGuestIp.
        if (b[3] < 1 || b[3] > 200)
            return "The last number of the host address must be between 1 and 200 (e.g. 192.168.100.1).";
        return null;
    }

    /// <summary>Persists the network next to the VM disks, for jobs that run after a restart.</summary>
    private void PersistNetwork()
    {
        try
        {
            // Failures are swallowed, so a setup step never fails because this file cannot be
            // written.
            Directory.CreateDirectory(_opt.VmPath);
            File.WriteAllText(Path.Combine(_opt.VmPath, "network.json"),
                JsonSerializer.Serialize(new { JellyDock = new { HostIp = _opt.HostIp } },
                    new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private string? ValidateGuestIp(string ip, string hostIp)
    {
        if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork
            || ip.Split('.').Length != 4)
            return "Invalid IPv4 address.";
        string prefix = string.Join('.', hostIp.Split('.').Take(3)) + '.';
        var octets = ip.Split('.');
        if (!ip.StartsWith(prefix) || !int.TryParse(octets[3], out int host) || host < 2 || host > 254 || ip == hostIp)
            return $"IP must be in the network {prefix}0/24 (e.g. {prefix}10) and must not be {hostIp}.";
        return null;
    }
    public SetupJob GetJob()
    {
        // Copies each step into a DTO under the lock, so the caller gets a snapshot that the
        // running job cannot change.
        lock (_lock)
            return new(_running, _finished, _error, _node,
                _steps.Select(s => new SetupStepDto(s.Title, s.State, s.Log)).ToList());
    }

    /// <summary>Hyper-V state + switch existence, for the modal pre-check.</summary>
    public async Task<SetupChecks> GetChecksAsync()
    {
        // While the job is running, a fresh check would launch more Hyper-V queries
        // that compete with the running job. Serve the last known result instead.
        if (IsRunning && _cachedChecks != null)
            return _cachedChecks;

        string name = PowerShellRunner.Q(_opt.VmName);
        string sw = PowerShellRunner.Q(_opt.SwitchName);
        string json = await PowerShellRunner.RunAsync(
            $$"""
            $r = @{ hyperV = $false; vSwitch = $false; vm = $false; vmState = $null }
            $r.hyperV = ((Get-WindowsFeature Hyper-V).InstallState -eq 'Installed')
            if ($r.hyperV) {
              $r.vSwitch = [bool](Get-VMSwitch -Name {{sw}} -ErrorAction SilentlyContinue)
              $v = Get-VM -Name {{name}} -ErrorAction SilentlyContinue
              if ($v) { $r.vm = $true; $r.vmState = [string]$v.State }
            }
            $r | ConvertTo-Json -Compress
            """);
        // The PowerShell hashtable keys (hyperV, vSwitch, vm, vmState) bind to SetupChecks through
        // case-insensitive matching; the result is also stored for use while a job runs.
        return _cachedChecks = JsonSerializer.Deserialize<SetupChecks>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }
    public string? Start(SetupRequest req)
    {
        // Returns null when the job was started, or a message when it was refused. Resource limits
        // are checked first, before any disk or Hyper-V state is looked at.
        if (req.MemoryMb is < 512 or > 65536) return "RAM must be between 512 and 65536 MB.";
        if (req.CpuCount is < 1 or > 32) return "CPUs must be between 1 and 32.";
        if (req.DiskGb is < 5 or > 2048) return "Disk must be between 5 and 2048 GB.";

        var defaults = GetSettings();
        // A host IP that differs from the configured one is accepted only while no node exists,
        // because all nodes share one /24 network and NAT.
        string hostIp = string.IsNullOrWhiteSpace(req.HostIp) ? _opt.HostIp : req.HostIp.Trim();
        if (hostIp != _opt.HostIp)
        {
            if (ExistingNodes().Count > 0)
                return "All nodes share one network. The network range can only be chosen when the first node is created.";
            if (ValidateHostIp(hostIp) is { } hostError) return hostError;
        }
        string ip = string.IsNullOrWhiteSpace(req.GuestIp)
            ? (hostIp == _opt.HostIp ? defaults.GuestIp : string.Join('.', hostIp.Split('.').Take(3)) + ".10")
            : req.GuestIp.Trim();
        if (ValidateGuestIp(ip, hostIp) is { } ipError) return ipError;
        string vmName = string.IsNullOrWhiteSpace(req.NodeName) ? defaults.VmName : req.NodeName.Trim();
        if (!NodeNameRegex.IsMatch(vmName)) return "Node name: 1–32 characters; letters, digits, '-' and '_' only.";
        string vhdPath = Path.Combine(_opt.VmPath, vmName + ".vhdx");
        if (File.Exists(vhdPath))
            return $"The virtual disk '{vhdPath}' already exists. Delete it or choose a different node name.";
        // Only nodes that still have a disk are compared, matching the rule in ExistingNodes.
        if (ExistingNodes().FirstOrDefault(n => n.Ip == ip) is { } dup)
            return $"IP {ip} is already used by node '{dup.Name}'.";

        // The running check and the claim happen in one lock, so two concurrent Start calls cannot
        // both pass. The chosen values are written into _opt here because BuildPlan and the step
        // methods read them from there.
        lock (_lock)
        {
            if (_running) return "Setup is already running.";
            _running = true; _opt.HostIp = hostIp; _opt.GuestIp = ip; _opt.VmName = vmName; _node = vmName;
        }

        // BuildPlan embeds the values now in _opt into its scripts, so it must run after they are
        // set above.
        var plan = BuildPlan(req);
        lock (_lock)
        {
            _running = true;
            _finished = false;
            _error = null;
            // Replaces the previous job's steps, so GetJob shows only the new plan from here on.
            _steps = plan.Select(p => p.Step).ToList();
        }
        // Not awaited: the request returns at once, and progress is read through GetJob.
        // ExecutePlanAsync resets _running when it ends.
        _ = Task.Run(() => ExecutePlanAsync(plan));
        return null;
    }

    private List<PlanItem> BuildPlan(SetupRequest req)
    {
        // Wraps a script as a step; the script's output becomes the step log, and a thrown error
        // fails the step.
        PlanItem Ps(string title, string script) =>
            new(new SetupStep(title), () => PowerShellRunner.RunAsync(script));

        // Runs a script and records the new node (name + IP) in nodes.json.
        PlanItem CreateVm(string script) => new(new SetupStep("Create VM"), async () =>
        {
            // The node is recorded only when the script returned without throwing, so a failed VM
            // creation leaves nodes.json unchanged.
            var result = await PowerShellRunner.RunAsync(script);
            nodes.Upsert(new Node(_opt.VmName, _opt.GuestIp, false, false));
            PersistNetwork();
            return result;
        });

        // Values taken from _opt are passed through PowerShellRunner.Q before they are embedded in
        // script text.
        string vm = PowerShellRunner.Q(_opt.VmName);
        string sw = PowerShellRunner.Q(_opt.SwitchName);
        string hostIp = PowerShellRunner.Q(_opt.HostIp);
        string netAddr = string.Join('.', _opt.HostIp.Split('.').Take(3)) + ".0";
        string vmPath = PowerShellRunner.Q(_opt.VmPath);
        string iso = PowerShellRunner.Q(_opt.IsoUrl);

        // If the host IP already sits on an existing Hyper-V switch adapter ("vEthernet (<name>)"),
        // that switch is used instead of the configured switch name.
        string reuseSwitch = $"$sw = {sw}; $ip = Get-NetIPAddress -IPAddress {hostIp} -ErrorAction SilentlyContinue; " +
            "if ($ip -and $ip.InterfaceAlias -match '^vEthernet \\((.+)\\)$' -and (Get-VMSwitch -Name $Matches[1] -ErrorAction SilentlyContinue)) { $sw = $Matches[1] }";

        // The steps run strictly in this order. The network step defines the $sw and $ip variables
        // through reuseSwitch and uses them afterwards. The VM's COM1 pipe name must stay equal to
        // PipeName, which the install and Docker steps connect to. Boot from disk relies on the
        // install script powering the VM off.
        return new List<PlanItem>
        {
            Ps("Check Hyper-V", $$"""
                if ((Get-WindowsFeature Hyper-V).InstallState -ne 'Installed') {
                  throw 'Hyper-V role is missing. Install with: Install-WindowsFeature Hyper-V -IncludeManagementTools -Restart'
                }
                # The node network must not overlap with a network this server is already connected to.
                $others = @(Get-NetIPAddress -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.IPAddress.StartsWith('{{string.Join('.', _opt.HostIp.Split('.').Take(3))}}.') -and $_.IPAddress -ne {{hostIp}} })
                if ($others.Count -gt 0) {
                  throw ('The network {{netAddr}}/24 is already used on this server (adapter ' + $others[0].InterfaceAlias + ', ' + $others[0].IPAddress + '). Choose another network range.')
                }
                # Hyper-V accepts two VMs with the same name; JellyDock identifies nodes by that name.
                if (Get-VM -Name {{vm}} -ErrorAction SilentlyContinue) {
                  throw ('A VM named ' + {{vm}} + ' already exists in Hyper-V. Choose another node name.')
                }
                'Hyper-V is installed.'
                """),
            Ps("Set up network", $$"""
                {{reuseSwitch}}
                if (-not (Get-VMSwitch -Name $sw -ErrorAction SilentlyContinue)) {
                  New-VMSwitch -Name $sw -SwitchType Internal | Out-Null
                }
                $a = Get-NetAdapter | Where-Object { $_.Name -eq ('vEthernet (' + $sw + ')') }
                if (-not $a) { throw 'vEthernet adapter not found.' }
                if ($ip -and $ip.InterfaceIndex -ne $a.ifIndex) {
                  throw ('Host IP ' + {{hostIp}} + ' is assigned to an adapter that is not a Hyper-V switch: ' + $ip.InterfaceAlias)
                }
                if (-not $ip) {
                  New-NetIPAddress -InterfaceIndex $a.ifIndex -IPAddress {{hostIp}} -PrefixLength 24 | Out-Null
                }
                Remove-NetFirewallRule -DisplayName 'JellyDock Setup' -ErrorAction SilentlyContinue
                try { Set-NetConnectionProfile -InterfaceIndex $a.ifIndex -NetworkCategory Private -ErrorAction Stop } catch { }
                if (-not (Get-NetNat | Where-Object { $_.InternalIPInterfaceAddressPrefix -eq '{{netAddr}}/24' })) {
                  New-NetNat -Name $sw -InternalIPInterfaceAddressPrefix '{{netAddr}}/24' | Out-Null
                }
                'Switch ' + $sw + ' + NAT {{netAddr}}/24 ready.'
                """),
            Ps("Download Alpine ISO", $$"""
                New-Item -ItemType Directory -Force -Path {{vmPath}} | Out-Null
                $iso = Join-Path {{vmPath}} 'alpine-virt.iso'
                if (-not (Test-Path $iso)) {
                  [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
                  Invoke-WebRequest -Uri {{iso}} -OutFile $iso -UseBasicParsing
                }
                $iso
                """),
            CreateVm($$"""
                if (Get-VM -Name {{vm}} -ErrorAction SilentlyContinue) { throw 'VM already exists.' }
                {{reuseSwitch}}
                $iso = Join-Path {{vmPath}} 'alpine-virt.iso'
                $vhd = Join-Path {{vmPath}} ({{vm}} + '.vhdx')
                if (Test-Path $vhd) { throw ('Virtual disk already exists: ' + $vhd) }
                New-VM -Name {{vm}} -Generation 2 -MemoryStartupBytes ({{req.MemoryMb}} * 1MB) `
                  -NewVHDPath $vhd -NewVHDSizeBytes ({{req.DiskGb}} * 1GB) -SwitchName $sw | Out-Null
                Set-VMProcessor -VMName {{vm}} -Count {{req.CpuCount}}
                Set-VM -Name {{vm}} -AutomaticStartAction Start -AutomaticStartDelay 20
                Set-VMFirmware -VMName {{vm}} -EnableSecureBoot Off
                Add-VMDvdDrive -VMName {{vm}} -Path $iso
                Set-VMFirmware -VMName {{vm}} -FirstBootDevice (Get-VMDvdDrive -VMName {{vm}})
                Enable-VMIntegrationService -VMName {{vm}} -Name 'Key-Value Pair Exchange' -ErrorAction SilentlyContinue
                Set-VMComPort -VMName {{vm}} -Number 1 -Path ('\\.\pipe\jellydock-' + {{vm}})
                Start-VM -Name {{vm}}
                'VM created and started.'
                """),
            new(new SetupStep("Install Alpine (automatic, approx. 3–5 min)"), InstallAlpineAsync),
            Ps("Boot from disk", $"""
                Get-VMDvdDrive -VMName {vm} | Set-VMDvdDrive -Path $null
                Set-VMFirmware -VMName {vm} -FirstBootDevice (Get-VMHardDiskDrive -VMName {vm})
                Start-VM -Name {vm}
                'ISO ejected, VM is booting from disk.'
                """),
            new(new SetupStep("Set up Docker (first boot, approx. 1–3 min)"), WaitForDockerAsync),
            new(new SetupStep("Secure the Docker API (certificates)"), SecureNewNodeAsync),
        };
    }

    /// <summary>
    /// Runs the steps one after another, marking each as running, then done with its log or error
    /// with the exception message. The first failure ends the job without running later steps.
    /// </summary>
    private async Task ExecutePlanAsync(List<PlanItem> plan)
    {
        try
        {
            foreach (var item in plan)
            {
                lock (_lock) item.Step.State = "running";
                try
                {
                    string log = await item.Run();
                    lock (_lock) { item.Step.State = "done"; item.Step.Log = log; }
                }
                catch (Exception ex)
                {
                    lock (_lock) { item.Step.State = "error"; item.Step.Log = ex.Message; _error = ex.Message; }
                    return;
                }
            }
            // Set only when every step completed; an early return from a failed step leaves it
            // false.
            lock (_lock) _finished = true;
        }
        finally
        {
            // Runs on success and on failure, so a new Start is allowed again and the next
            // GetChecksAsync queries Hyper-V afresh.
            lock (_lock) { _running = false; _cachedChecks = null; }
        }
    }

    /// <summary>
    /// Must match the pipe path given to Set-VMComPort in the Create VM script.
    /// </summary>
    private string PipeName => "jellydock-" + _opt.VmName;

    /// <summary>
    /// Installs Alpine into the freshly created VM. There is no Hyper-V API for running
    /// commands inside a guest, so the installer image's serial console (COM1, exposed as
    /// a named pipe and logged to serial.log) is the one reliable channel.
    /// </summary>
    private async Task<string> InstallAlpineAsync()
    {
        string vm = PowerShellRunner.Q(_opt.VmName);
        using var cts = new CancellationTokenSource();
        string logPath = Path.Combine(_opt.VmPath, "serial.log");
        // Starts serial.log empty for this install; the Docker step appends to it later.
        try { File.WriteAllText(logPath, ""); } catch { }
        var serial = new StringBuilder();
        NamedPipeClientStream? pipe = null;
        try
        {
            // Strips ANSI escape sequences and control characters but keeps tab and newline, then
            // returns the last n characters. Marker and prompt checks therefore see plain text
            // lines.
            string Tail(int n = 400)
            {
                lock (serial)
                {
                    string s = Regex.Replace(serial.ToString(), @"\x1B\[[0-9;?]*[A-Za-z]|[\x00-\x08\x0B-\x1F]", "");
                    return s.Length <= n ? s : s[^n..];
                }
            }
            // Sends raw ASCII bytes to the guest console; "\r" acts as Enter at the prompt.
            async Task Type(string s)
            {
                await pipe!.WriteAsync(Encoding.ASCII.GetBytes(s));
                await pipe.FlushAsync();
            }

            // Connect to the VM's COM1 pipe (Hyper-V starts serving it when the VM starts).
            var connectDeadline = DateTime.UtcNow.AddSeconds(90);
            // Each attempt waits up to 2 s, with 1 s between attempts. Once the 90 s deadline has
            // passed, the filter no longer matches and the failure is rethrown as a COM1 error.
            while (pipe == null)
            {
                var p = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try { await p.ConnectAsync(2000); pipe = p; }
                catch (Exception) when (DateTime.UtcNow < connectDeadline) { p.Dispose(); await Task.Delay(1000); }
                catch (Exception ex) { p.Dispose(); throw new InvalidOperationException("Serial console (COM1) not reachable: " + ex.Message); }
            }
            // Updated by the reader on each chunk; the main loop uses it to detect a console that
            // has gone quiet for 10 s.
            var lastData = DateTime.UtcNow;

            // Background reader: appends everything the VM writes to COM1 to serial.log.
            _ = Task.Run(async () =>
            {
                var buf = new byte[1024];
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        int n = await pipe!.ReadAsync(buf, cts.Token);
                        // A zero-byte read does not end the reader; it waits 200 ms and reads
                        // again.
                        if (n == 0) { await Task.Delay(200, cts.Token); continue; }
                        string chunk = Encoding.UTF8.GetString(buf, 0, n);
                        try { File.AppendAllText(logPath, chunk); } catch { }
                        lock (serial)
                        {
                            serial.Append(chunk);
                            // Bounds memory: once the buffer passes 20000 characters it is cut to
                            // the newest 10000, which still exceeds the 4000-character window that
                            // is searched.
                            if (serial.Length > 20000) serial.Remove(0, serial.Length - 10000);
                        }
                        lastData = DateTime.UtcNow;
                    }
                    catch { break; }
                }
            });

            // The script is written to /tmp/jd.sh one line at a time and md5-verified before
            // it runs, so a script garbled on the serial line never runs.
            string script = GuestInstallScript();
            // Hash of the exact bytes the transfer reproduces; the guest checks it with md5sum -c
            // before running anything.
            string md5 = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(script))).ToLowerInvariant();
            // The shell deadline limits waiting for a login or root prompt; the overall deadline
            // applies once the script is running.
            var shellDeadline = DateTime.UtcNow.AddMinutes(6);
            var deadline = DateTime.UtcNow.AddMinutes(30);
            bool scriptRunning = false;
            // Counts how often the script was sent; the third failed checksum ends the step.
            int transfers = 0;
            while (true)
            {
                string window = Tail(4000);
                // The guest script builds its markers from M=JD_, so the marker text appears only
                // when the script actually prints it, not in the script source.
                if (window.Contains("JD_DONE")) break;
                if (window.Contains("JD_FAILED:"))
                {
                    // Skips the 10 characters of "JD_FAILED:" and keeps the rest of that line as
                    // the failure reason.
                    string msgF = window[(window.IndexOf("JD_FAILED:") + 10)..].Split('\n')[0].Trim();
                    string infoF = await HostNetworkInfoAsync();
                    throw new InvalidOperationException($"Install script in the VM failed: {msgF}. Host network: {infoF}. Last console output: {Tail(800)}");
                }
                if (window.Contains("JD_TRANSFER_BAD"))
                {
                    if (transfers >= 3)
                        throw new InvalidOperationException("Install script arrived corrupted over the serial console (3 attempts).");
                    // Clearing the buffer keeps the old marker from firing again, and the shorter
                    // 2-minute shell deadline bounds the retry.
                    lock (serial) serial.Clear();
                    scriptRunning = false;
                    shellDeadline = DateTime.UtcNow.AddMinutes(2);
                    // With an empty window, the prompt checks below fail and only the
                    // quiet-console wake-up can fire this round, so the next pass reads fresh
                    // output.
                    window = "";
                }

                if (!scriptRunning)
                {
                    if (DateTime.UtcNow > shellDeadline)
                        throw new TimeoutException("No shell on the serial console (COM1). Last console output: " + Tail());

                    // Only the last line is checked, so an older prompt further up cannot trigger
                    // an action.
                    string last = window.Split('\n').LastOrDefault()?.TrimEnd() ?? "";
                    if (last.EndsWith("login:", StringComparison.OrdinalIgnoreCase))
                    {
                        await Type("root\r");
                        // Cleared so the same login prompt is not answered twice on the next pass.
                        lock (serial) serial.Clear();
                    }
                    else if (last.EndsWith('#'))
                    {
                        // A trailing '#' is taken as a root shell prompt, which starts a new
                        // transfer.
                        transfers++;
                        lock (serial) serial.Clear();
                        await TransferAndRunScriptAsync();
                        scriptRunning = true;
                    }
                    else
                    {
                        // The wake-up is sent only while waiting for a prompt; once the script
                        // runs, only the 30-minute deadline is checked.
                        if (DateTime.UtcNow - lastData > TimeSpan.FromSeconds(10))
                        {
                            await Type("\r"); // wake the console if it went quiet
                            lastData = DateTime.UtcNow;
                        }
                    }
                }
                else if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("Alpine installation in the VM did not finish in time. Last console output: " + Tail(800));

                // Each pass polls once a second.
                await Task.Delay(1000);
            }

            // The script shuts the VM down at the end (poweroff).
            for (int i = 0; i < 60; i++)
            {
                // Polls the VM state up to 60 times, 2 s apart, about 2 minutes in all, because
                // the script ends with poweroff.
                string state = await PowerShellRunner.RunAsync($"[string](Get-VM -Name {vm}).State");
                if (state == "Off") return "Alpine installed, VM shut down.";
                await Task.Delay(2000);
            }
            // Force the VM off only as a last resort.
            await PowerShellRunner.RunAsync("Stop-VM -Name " + vm + " -TurnOff -Force");
            // Returned after the forced stop, because JD_DONE was already seen after the disk was
            // synced.
            return "Alpine installed.";

            // Local function declared after the return statement; C# lets the loop above call it.
            async Task TransferAndRunScriptAsync()
            {
                // Echo off keeps the typed script out of the console output searched for markers,
                // and 250 columns keeps long lines from wrapping.
                await Type("stty -echo cols 250; export TERM=dumb\r");  // no echo, wide lines, plain terminal
                await Task.Delay(1000);
                await Type("cat > /tmp/jd.sh\r");
                await Task.Delay(1000);
                // The script ends with exactly one "\n", so trimming and appending "\n" to each
                // line reproduces it byte for byte, which the md5 check depends on.
                foreach (var line in script.TrimEnd('\n').Split('\n'))
                {
                    await Type(line + "\n");
                    await Task.Delay(20); // spacing between lines
                }
                // Ctrl-D after the final newline ends cat's input at the start of a line, closing
                // /tmp/jd.sh.
                await Type("\u0004"); // EOF
                await Task.Delay(1000);
                // The quotes in JD_"TRANSFER_BAD" keep the typed command itself from containing
                // the marker; only the shell's output does. Stdin from /dev/null stops the script
                // from reading later console input.
                await Type($"if echo \"{md5}  /tmp/jd.sh\" | md5sum -c -s; then sh /tmp/jd.sh </dev/null; else echo JD_\"TRANSFER_BAD\"; fi\r");
            }
        }
        finally
        {
            // Stops the background reader and closes the pipe on every exit path, so the Docker
            // step can open the pipe itself.
            cts.Cancel();
            pipe?.Dispose();
        }
    }

    /// <summary>The network as the host currently sees it — for error messages.</summary>
    private async Task<string> HostNetworkInfoAsync()
    {
        // Never throws: any failure becomes a short text, so error messages built from it still
        // reach the user.
        try
        {
            return await PowerShellRunner.RunAsync(
                $"$ip = Get-NetIPAddress -IPAddress {PowerShellRunner.Q(_opt.HostIp)} -ErrorAction SilentlyContinue\r\n" +
                "$ips = if ($ip) { $ip.InterfaceAlias } else { 'host IP not assigned' }\r\n" +
                "$nat = (Get-NetNat | ForEach-Object { $_.Name + '=' + $_.InternalIPInterfaceAddressPrefix }) -join ','\r\n" +
                $"$nic = (Get-VMNetworkAdapter -VMName {PowerShellRunner.Q(_opt.VmName)} | ForEach-Object {{ $_.SwitchName + '/' + $_.Status }}) -join ','\r\n" +
                "'host IP on: ' + $ips + '; NAT: ' + $nat + '; VM adapter: ' + $nic");
        }
        catch (Exception ex) { return "unavailable (" + ex.Message + ")"; }
    }

    /// <summary>Alpine unattended install (no swap, whole disk, root login). Ends with poweroff.</summary>
    private string GuestInstallScript()
    {
        // The script is built with this job's guest IP, host IP (used as gateway), VM name and
        // Docker port. It installs to /dev/sda and leaves a local.d start script that installs
        // Docker on the first boot from disk, reboots, and reports JD_DOCKER_STARTED or
        // JD_DOCKER_FAILED on COM1.
        string s = $$"""
#!/bin/sh
M=JD_
fail() { echo "${M}FAILED: $1"; exit 1; }
echo "[jellydock] script started"
ip link set eth0 up
ip addr add {{_opt.GuestIp}}/24 dev eth0 2>/dev/null
ip route add default via {{_opt.HostIp}} 2>/dev/null
printf 'nameserver 1.1.1.1\nnameserver 8.8.8.8\n' > /etc/resolv.conf
V=$(cut -d. -f1,2 /etc/alpine-release)
cat > /etc/apk/repositories <<EOF
https://dl-cdn.alpinelinux.org/alpine/v$V/main
https://dl-cdn.alpinelinux.org/alpine/v$V/community
EOF
echo "[jellydock] checking internet access through NAT"
OK=0
for i in 1 2 3 4 5 6; do
  if apk update; then OK=1; break; fi
  sleep 5
done
if [ "$OK" != 1 ]; then
  ip -4 addr show eth0
  ip route
  ip neigh
  fail "no internet access from the VM (apk update failed), check NAT and DNS on the host"
fi
echo {{_opt.VmName.ToLowerInvariant()}} > /etc/hostname
cat > /etc/network/interfaces <<EOF
auto lo
iface lo inet loopback

auto eth0
iface eth0 inet static
    address {{_opt.GuestIp}}
    netmask 255.255.255.0
    gateway {{_opt.HostIp}}
EOF
rc-update add networking boot
mkdir -p /etc/local.d
cat > /etc/local.d/10-jellydock.start <<'EOF'
#!/bin/sh
# Runs on every boot until it succeeds. Output goes to COM1 (read by the host) and a log file.
M=JD_
OUT=/dev/null
( : > /dev/ttyS0 ) 2>/dev/null && OUT=/dev/ttyS0
run() {
  echo "[jellydock] first boot: installing Docker"
  i=0
  until apk update && apk add docker; do
    i=$((i+1))
    if [ "$i" -ge 20 ]; then
      ip -4 addr show eth0
      ip route
      echo "${M}DOCKER_FAILED: apk could not install docker (no network in the installed system?)"
      return 1
    fi
    echo "[jellydock] apk failed, retry $i"
    sleep 10
  done
  apk add hvtools || true
  sed -i '/^DOCKER_OPTS/d' /etc/conf.d/docker
  echo 'DOCKER_OPTS="-H unix:///var/run/docker.sock -H tcp://{{_opt.GuestIp}}:{{_opt.DockerPort}}"' >> /etc/conf.d/docker
  # Docker is not started from here: inside the boot-time "local" service OpenRC refuses with
  # "cannot start docker as cgroups would not start". Register the services and reboot instead,
  # so OpenRC brings them up in its normal order.
  rc-update add cgroups sysinit
  rc-update add docker default
  rc-update add hv_kvp_daemon default 2>/dev/null
cat > /etc/local.d/20-jellydock-check.start <<'CHK'
#!/bin/sh
# Reports the Docker state on COM1 after the reboot; removes itself once Docker runs.
M=JD_
OUT=/dev/null
( : > /dev/ttyS0 ) 2>/dev/null && OUT=/dev/ttyS0
{
  if rc-service docker status >/dev/null 2>&1; then
    echo "${M}DOCKER_STARTED"
    rm -f /etc/local.d/20-jellydock-check.start
  else
    rc-status -a
    rc-service cgroups status
    rc-service docker status
    tail -n 20 /var/log/docker.log
    echo "${M}DOCKER_FAILED: docker service is not running after the reboot"
  fi
} 2>&1 | tee -a /var/log/jellydock.log > $OUT
CHK
  chmod +x /etc/local.d/20-jellydock-check.start
  rm -f /etc/local.d/10-jellydock.start
  echo "[jellydock] Docker installed, rebooting"
  touch /tmp/jellydock-reboot
}
run 2>&1 | tee -a /var/log/jellydock.log > $OUT
[ -f /tmp/jellydock-reboot ] && reboot
EOF
chmod +x /etc/local.d/10-jellydock.start
rc-update add local default
echo "[jellydock] installing to /dev/sda"
export ERASE_DISKS=/dev/sda
setup-disk -m sys -s 0 /dev/sda || fail "setup-disk"
sync
echo "${M}DONE"
poweroff
""";
        // A raw string literal keeps the source file's line endings; normalising to "\n" gives the
        // guest Unix lines and fixes the bytes that are hashed.
        return s.Replace("\r\n", "\n") + "\n";
    }

    /// <summary>
    /// Secures the new node's Docker API with certificates.
    /// </summary>
    private async Task<string> SecureNewNodeAsync()
    {
        // Looks the node up by the VM name that Create VM stored.
        var node = nodes.Find(_opt.VmName);
        if (node == null) return "Node not found; skipped.";

        // No auto-retry here: the setup job already runs for a few minutes, and the node
        // serves plain HTTP until the certificates are applied — the user can retry from
        // the node page ("Secure Docker API").
        try
        {
            // On success, the step log is the list of steps returned by SecureAsync, one per line.
            var steps = await secure.SecureAsync(node, true, CancellationToken.None);
            return string.Join('\n', steps);
        }
        catch (SecureFailedException ex)
        {
            // Returned instead of thrown, so this step counts as done and the job still finishes.
            // Any other exception type fails the step.
            return "The node was created but its Docker API is NOT secured yet: " + ex.Message
                + "\nOpen the node page and use \"Secure Docker API\" to try again.\n"
                + string.Join('\n', ex.Steps);
        }
    }

    /// <summary>
    /// Succeeds as soon as a TCP connection to the guest's Docker port works. Otherwise it fails on
    /// a JD_DOCKER_FAILED marker, on a port still closed 2 minutes after JD_DOCKER_STARTED, or
    /// after 15 minutes.
    /// </summary>
    private async Task<string> WaitForDockerAsync()
    {
        string guestIp = _opt.GuestIp;
        int port = _opt.DockerPort;
        var deadline = DateTime.UtcNow.AddMinutes(15);

        var serial = new StringBuilder();
        using var stop = new CancellationTokenSource();
        string logPath = Path.Combine(_opt.VmPath, "serial.log");
        // Reconnects every second after the pipe closes, because the pipe goes away while the VM
        // stops, including the guest's reboot after installing Docker. Each connection adds a
        // separator line to serial.log.
        var reader = Task.Run(async () =>
        {
            var buf = new byte[1024];
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.In, PipeOptions.Asynchronous);
                    await pipe.ConnectAsync(2000, stop.Token);
                    try { File.AppendAllText(logPath, "\n--- first boot from disk ---\n"); } catch { }
                    while (true)
                    {
                        int n = await pipe.ReadAsync(buf, stop.Token);
                        // A zero-byte read means the pipe closed, so the loop leaves this
                        // connection and reconnects.
                        if (n == 0) break;
                        string chunk = Encoding.UTF8.GetString(buf, 0, n);
                        try { File.AppendAllText(logPath, chunk); } catch { }
                        lock (serial)
                        {
                            serial.Append(chunk);
                            if (serial.Length > 20000) serial.Remove(0, serial.Length - 10000);
                        }
                    }
                }
                catch (OperationCanceledException) { return; }
                catch { /* pipe disappears when the VM stops */ }

                try { await Task.Delay(1000, stop.Token); }
                catch { return; }
            }
        });

        string Tail(int n = 800)
        {
            lock (serial)
            {
                string s = Regex.Replace(serial.ToString(), @"\x1B\[[0-9;?]*[A-Za-z]|[\x00-\x08\x0B-\x1F]", "");
                return s.Length <= n ? s : s[^n..];
            }
        }

        try
        {
            DateTime? startedAt = null;
            var peerWait = TimeSpan.FromMinutes(2);

            // Each pass takes about 3 s of delay plus up to 3 s for the connect attempt.
            while (DateTime.UtcNow < deadline)
            {
                // 1) Can the host reach Docker in the VM? This is what the secure step does next.
                try
                {
                    using var tcp = new TcpClient();
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await tcp.ConnectAsync(guestIp, port, cts.Token);
                    return $"Docker reachable at {guestIp}:{port}.";
                }
                catch { /* nothing listening / no route yet */ }

                // 2) What has the VM itself reported on COM1?
                string window = Tail(4000);
                if (window.Contains("JD_DOCKER_FAILED:"))
                {
                    // Skips the 17 characters of "JD_DOCKER_FAILED:" and keeps the rest of that
                    // line.
                    string msg = window[(window.IndexOf("JD_DOCKER_FAILED:") + 17)..].Split('\n')[0].Trim();
                    string info = await HostNetworkInfoAsync();
                    throw new InvalidOperationException($"Docker setup in the VM failed: {msg}. Host network: {info}. Last console output: {Tail()}");
                }
                if (window.Contains("JD_DOCKER_STARTED"))
                {
                    // Records the first time the marker was seen; the buffer is never cleared
                    // here, so later passes keep seeing it.
                    startedAt ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - startedAt > peerWait)
                    {
                        string info = await HostNetworkInfoAsync();
                        throw new TimeoutException($"Docker runs in the VM, but {guestIp}:{port} is not reachable from the host. Host network: {info}. Last console output: {Tail()}");
                    }
                }

                await Task.Delay(3000);
            }

            // An empty tail means nothing arrived on COM1 during the whole wait, which selects the
            // message about the disk boot.
            string seen = Tail();
            string info2 = await HostNetworkInfoAsync();
            throw new TimeoutException($"Docker in the VM is not reachable at {guestIp}:{port}. Host network: {info2}. " +
                (seen.Length == 0
                    ? "The VM sent nothing on COM1, so it probably did not boot from disk (check the VM console)."
                    : "Last console output: " + seen));
        }
        finally
        {
            // Cancels the reader and awaits it, so it cannot outlive the step or keep writing to
            // serial.log.
            stop.Cancel();
            try { await reader; } catch { }
        }
    }
}
