/*
 * Controls Hyper-V on the Windows host by building PowerShell scripts, running them through
 * PowerShellRunner.RunAsync and parsing what they print. Every string placed into a script,
 * whether a VM name, snapshot id, folder or zone, goes through PowerShellRunner.Q. The per-VM
 * listings print one "name|value" line per VM, while the snapshot and settings queries print
 * compressed JSON that is deserialized here. StartAsync writes the host time zone into the VM's
 * KVP exchange before Start-VM, so the guest can read it at boot; if that hand-over fails, the
 * failure is logged and the start goes ahead.
 */
using System.Text.Json;
using JellyDock.Models;
#pragma warning disable CA1416 // Hyper-V is Windows only.

namespace JellyDock.Services;

public class HyperVService(ILogger<HyperVService> log)
{
    /// <summary>
    /// GetSnapshotsAsync sets SnapshotInfo.Auto by an ordinal, case-sensitive prefix match on this
    /// value, so only names starting exactly with it count as automatic.
    /// </summary>
    public const string AutoPrefix = "jellydock-auto-";
    /// <summary>
    /// The guest reads the time zone from its KVP pool under this exact name, so the two must stay
    /// equal.
    /// </summary>
    public const string TimezoneKvpKey = "JellyDockTimezone";

    public async Task<Dictionary<string, string>> GetStatesAsync()
    {
        // Prints one line per VM, e.g. "node1|Running".
        var result = await PowerShellRunner.RunAsync("Get-VM | ForEach-Object { $_.Name + '|' + [string]$_.State }");
        var states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splits at the last '|', so "a|b|Off" gives the name "a|b" and the state "Off"; lines
            // with no '|' or a leading '|' (i <= 0) are skipped.
            var i = line.LastIndexOf('|');
            // The dictionary ignores case, so two VM names that differ only in case keep the later
            // line.
            if (i > 0) states[line[..i]] = line[(i + 1)..];
        }
        return states;
    }

    /// <summary>Oldest first. Snapshots whose name starts with <see cref="AutoPrefix"/> count as automatic.</summary>
    public async Task<List<SnapshotInfo>> GetSnapshotsAsync(string vmName)
    {
        // $cur holds the VM's parent snapshot id, which marks the snapshot it currently runs from;
        // @() with -InputObject keeps the output a JSON array even for zero or one snapshot.
        var json = await PowerShellRunner.RunAsync(
                "$vm = " + PowerShellRunner.Q(vmName) + "\r\n" +
                "$cur = [string](Get-VM -Name $vm).ParentSnapshotId\r\n" +
                "$items = @(Get-VMSnapshot -VMName $vm | Sort-Object CreationTime | ForEach-Object {\r\n" +
                "  @{ id = [string]$_.Id; name = $_.Name; created = $_.CreationTime.ToUniversalTime().ToString('o'); type = [string]$_.SnapshotType; current = ([string]$_.Id -eq $cur) } })\r\n" +
                "ConvertTo-Json -InputObject $items -Compress");
        var list = new List<SnapshotInfo>();
        // Empty output gives an empty list instead of a parse error.
        if (string.IsNullOrWhiteSpace(json)) return list;
        using var doc = JsonDocument.Parse(json);
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            var name = e.GetProperty("name").GetString() ?? "";
            // The time is written in UTC with the 'o' format; RoundtripKind keeps Kind = Utc, so
            // callers can convert it to local time.
            list.Add(new SnapshotInfo(
                e.GetProperty("id").GetString() ?? "",
                name,
                DateTime.Parse(e.GetProperty("created").GetString()!, null, System.Globalization.DateTimeStyles.RoundtripKind),
                name.StartsWith(AutoPrefix, StringComparison.Ordinal),
                e.GetProperty("type").GetString() ?? "",
                e.GetProperty("current").GetBoolean()));
        }
        return list;
    }

    public Task CreateSnapshotAsync(string vmName, string snapshotName) =>
        PowerShellRunner.RunAsync("Checkpoint-VM -Name " + PowerShellRunner.Q(vmName) + " -SnapshotName " + PowerShellRunner.Q(snapshotName));

    /// <summary>
    /// Matches the snapshot by id, not by name, because names can repeat; a vanished id throws
    /// instead of silently doing nothing.
    /// </summary>
    public Task RestoreSnapshotAsync(string vmName, string snapshotId) =>
        PowerShellRunner.RunAsync(
            "$s = Get-VMSnapshot -VMName " + PowerShellRunner.Q(vmName) + " | Where-Object { [string]$_.Id -eq " + PowerShellRunner.Q(snapshotId) + " }\r\n" +
            "if (-not $s) { throw 'That snapshot no longer exists.' }\r\n" +
            "Restore-VMSnapshot -VMSnapshot $s -Confirm:$false");

    public Task RemoveSnapshotAsync(string vmName, string snapshotId) =>
        PowerShellRunner.RunAsync(
            "$s = Get-VMSnapshot -VMName " + PowerShellRunner.Q(vmName) + " | Where-Object { [string]$_.Id -eq " + PowerShellRunner.Q(snapshotId) + " }\r\n" +
            "if (-not $s) { throw 'That snapshot no longer exists.' }\r\n" +
            "Remove-VMSnapshot -VMSnapshot $s -Confirm:$false");

    public async Task<Dictionary<string, int>> GetCpuCountsAsync()
    {
        // A line whose count does not parse as an int is dropped, so that VM is missing from the
        // result.
        var result = await PowerShellRunner.RunAsync("Get-VM | ForEach-Object { $_.Name + '|' + [string](Get-VMProcessor -VMName $_.Name).Count }");
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = line.LastIndexOf('|');
            if (i > 0 && int.TryParse(line[(i + 1)..], out var count)) counts[line[..i]] = count;
        }
        return counts;
    }

    /// <summary>CPU of this VM as a share of the whole machine, the way Hyper-V measures it. <c>null</c> when it is not
    /// running, or no value is reported.</summary>
    public async Task<double?> GetCpuPercentAsync(string vmName)
    {
        // A stopped VM prints nothing, so TryParse fails on the empty text and the method returns
        // null.
        var result = await PowerShellRunner.RunAsync(
            "$v = Get-VM -Name " + PowerShellRunner.Q(vmName) + "; if ($v.State -eq 'Running') { [string]$v.CPUUsage }");
        return double.TryParse(result, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var cpu) ? cpu : null;
    }

    public async Task<NodeSettings> GetSettingsAsync(string vmName)
    {
        var name = PowerShellRunner.Q(vmName);
        // Only the first virtual disk counts. Example: a 127 GB virtual disk whose file takes
        // 12.34 GB gives diskGb 127 and diskUsedGb 12.3. autoStart is true for any start action
        // other than Nothing.
        var result = await PowerShellRunner.RunAsync(
            "$v = Get-VM -Name " + name + "\r\n" +
            "$disk = Get-VMHardDiskDrive -VMName " + name + " | Select-Object -First 1\r\n" +
            "if (-not $disk) { throw 'The VM has no virtual disk.' }\r\n" +
            "$vhd = Get-VHD -Path $disk.Path\r\n" +
            "@{\r\n" +
            "  cpuCount = [int](Get-VMProcessor -VMName " + name + ").Count\r\n" +
            "  memoryMb = [int]((Get-VMMemory -VMName " + name + ").Startup / 1MB)\r\n" +
            "  diskGb = [int][math]::Round($vhd.Size / 1GB)\r\n" +
            "  diskUsedGb = [math]::Round($vhd.FileSize / 1GB, 1)\r\n" +
            "  state = [string]$v.State\r\n" +
            "  autoStart = [bool]($v.AutomaticStartAction -ne 'Nothing')\r\n" +
            "} | ConvertTo-Json -Compress");
        // Case-insensitive binding maps the camelCase keys onto the record's constructor
        // parameters.
        return JsonSerializer.Deserialize<NodeSettings>(
            result, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    public Task SetComputeAsync(string vmName, int? cpuCount, int? memoryMb)
    {
        // A null argument leaves that setting as it is, and when both are null no PowerShell runs.
        var name = PowerShellRunner.Q(vmName);
        var script = "";
        if (cpuCount is { } c) script += "Set-VMProcessor -VMName " + name + " -Count " + c + "\n";
        // The unit conversion happens in PowerShell, e.g. 2048 becomes 2048 * 1MB = 2 GiB of
        // startup memory.
        if (memoryMb is { } m) script += "Set-VMMemory -VMName " + name + " -StartupBytes (" + m + " * 1MB)\n";
        return script.Length == 0 ? Task.CompletedTask : PowerShellRunner.RunAsync(script);
    }

    // Start automatically when the Windows host starts, so a restart of the machine does not leave every machine stopped.
    public Task SetAutoStartAsync(string vmName, bool enabled) =>
        PowerShellRunner.RunAsync(enabled
            ? "Set-VM -Name " + PowerShellRunner.Q(vmName) + " -AutomaticStartAction Start -AutomaticStartDelay 20"
            : "Set-VM -Name " + PowerShellRunner.Q(vmName) + " -AutomaticStartAction Nothing");

    // This only ever grows a disk, so a typo cannot lose data.
    public Task ResizeDiskAsync(string vmName, int diskGb) =>
        PowerShellRunner.RunAsync(
            "$disk = Get-VMHardDiskDrive -VMName " + PowerShellRunner.Q(vmName) + " | Select-Object -First 1\r\n" +
            "if (-not $disk) { throw 'The VM has no virtual disk.' }\r\n" +
            "if (" + diskGb + " * 1GB -le (Get-VHD -Path $disk.Path).Size) { throw 'The new size must be larger than the current disk.' }\r\n" +
            "Resize-VHD -Path $disk.Path -SizeBytes (" + diskGb + " * 1GB)");

    public Task StopAsync(string vmName, bool force) =>
        PowerShellRunner.RunAsync(force
            ? "Stop-VM -Name " + PowerShellRunner.Q(vmName) + " -TurnOff -Force"   // pulls the plug: no clean shutdown (crash recovery applies)
            : "Stop-VM -Name " + PowerShellRunner.Q(vmName) + " -Force");          // via the Hyper-V integration service: a clean shutdown

    /// <summary>Removes the VM. With <c>deleteDisk</c> the virtual disks are deleted too, but only where they live
    /// inside the JellyDock data folder: never a disk that was pointed at from another folder.
    /// Snapshot disks belong to the node too and are deleted the same way.</summary>
    public async Task<List<string>> RemoveAsync(string vmName, bool deleteDisk, string dataDir)
    {
        // $dir gets a trailing backslash so that the prefix test matches whole folders; with
        // C:\Data, the path C:\DataOld\x.vhdx does not match.
        var name = PowerShellRunner.Q(vmName);
        // Disk paths, including the parents they follow up the ParentPath chain, are collected
        // before Remove-VM, because the VM's drives cannot be queried afterwards. When the VM does
        // not exist, $paths stays empty and nothing is deleted.
        var result = await PowerShellRunner.RunAsync(
            "$dir = ([IO.Path]::GetFullPath(" + PowerShellRunner.Q(dataDir) + ")).TrimEnd('\\') + '\\'\r\n" +
            "$v = Get-VM -Name " + name + " -ErrorAction SilentlyContinue\r\n" +
            "$paths = @()\r\n" +
            "if ($v) {\r\n" +
            "  $paths = @(Get-VMHardDiskDrive -VMName " + name + " | ForEach-Object { $_.Path })\r\n" +
            "  # With snapshots the VM runs on a differencing disk; its parents (the snapshots' disks) belong to the node too.\r\n" +
            "  $chain = @()\r\n" +
            "  foreach ($p in $paths) { $q = $p; while ($q) { $chain += $q; $q = (Get-VHD -Path $q -ErrorAction SilentlyContinue).ParentPath } }\r\n" +
            "  $paths = @($chain | Select-Object -Unique)\r\n" +
            "  if ($v.State -ne 'Off') { Stop-VM -Name " + name + " -TurnOff -Force }\r\n" +
            "  Remove-VM -Name " + name + " -Force\r\n" +
            "}\r\n" +
            "if (" + (deleteDisk ? "$true" : "$false") + ") {\r\n" +
            "  foreach ($p in $paths) {\r\n" +
            "    $full = [IO.Path]::GetFullPath($p)\r\n" +
            "    if ($full.StartsWith($dir, [StringComparison]::OrdinalIgnoreCase) -and (Test-Path -LiteralPath $full)) {\r\n" +
            "      Remove-Item -LiteralPath $full -Force\r\n" +
            "      'deleted ' + $full\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "}");
        // Only the lines the script prints for deleted files are returned, with the 8-character
        // "deleted " prefix cut off.
        return result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.StartsWith("deleted ")).Select(l => l[8..]).ToList();
    }

    /// <summary>Hands the host's time zone to the VM by writing it into the Hyper-V KVP exchange. Readable by anything
    /// on the host, so read as no more secret than a time zone is.</summary>
    public Task SetGuestTimezoneAsync(string vmName, string ianaZone)
    {
        // The zone is checked here, before it is placed into the script.
        if (!HostTimeZone.IsValid(ianaZone)) throw new ArgumentException("Not a time zone name.", nameof(ianaZone));
        // The WQL filter doubles backslashes and escapes quotes in the VM name. If the call
        // returns 4096, the script polls the job every 200 ms until its state reaches 7 or higher;
        // any end state other than 7 throws, and any other nonzero return value also throws.
        return PowerShellRunner.RunAsync(
            "$ns = 'root\\virtualization\\v2'\r\n" +
            "$n = " + PowerShellRunner.Q(vmName) + "\r\n" +
            "$vm = Get-WmiObject -Namespace $ns -Class Msvm_ComputerSystem -Filter (\"ElementName='\" + $n.Replace('\\', '\\\\').Replace(\"'\", \"\\'\") + \"'\")\r\n" +
            "if (-not $vm) { throw 'The VM does not exist.' }\r\n" +
            "$svc = Get-WmiObject -Namespace $ns -Class Msvm_VirtualSystemManagementService\r\n" +
            "$item = ([wmiclass]'root\\virtualization\\v2:Msvm_KvpExchangeDataItem').CreateInstance()\r\n" +
            "$item.Name = " + PowerShellRunner.Q(TimezoneKvpKey) + "\r\n" +
            "$item.Data = " + PowerShellRunner.Q(ianaZone) + "\r\n" +
            "$item.Source = 0\r\n" +
            "$text = $item.PSBase.GetText([System.Management.TextFormat]::CimDtd20)\r\n" +
            "# An item with this name cannot be added twice: remove the old one first (an error here only means there was none).\r\n" +
            "try { $null = $svc.RemoveKvpItems($vm, @($text)) } catch { }\r\n" +
            "$r = $svc.AddKvpItems($vm, @($text))\r\n" +
            "if ($r.ReturnValue -eq 4096) {\r\n" +
            "  $job = [wmi]$r.Job\r\n" +
            "  while ($job.JobState -lt 7) { Start-Sleep -Milliseconds 200; $job = [wmi]$r.Job }\r\n" +
            "  if ($job.JobState -ne 7) { throw ('Hyper-V could not hand over the time zone: ' + $job.ErrorDescription) }\r\n" +
            "} elseif ($r.ReturnValue -ne 0) { throw ('Hyper-V could not hand over the time zone (code ' + $r.ReturnValue + ').') }");
    }

    public async Task StartAsync(string vmName)
    {
        // Best effort: a machine that cannot be started for lack of the Hyper-V service should fail with that, not on this.
        try
        {
            // If HostTimeZone.Current() returns null, no zone is handed over and the VM starts
            // with whatever is already in its KVP exchange.
            if (HostTimeZone.Current() is { } zone) await SetGuestTimezoneAsync(vmName, zone);
        }
        catch (Exception ex)
        {
            log.LogWarning("Could not hand the time zone to {Vm} before starting it: {Message}", vmName, ex.Message);
        }
        // Any failure here propagates to the caller, unlike the time zone step above.
        await PowerShellRunner.RunAsync("Start-VM -Name " + PowerShellRunner.Q(vmName));
    }
}
