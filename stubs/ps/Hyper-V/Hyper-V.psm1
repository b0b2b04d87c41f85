# Stands in for the Windows host's Hyper-V, NetNat, NetTCPIP, NetAdapter, NetConnection, NetSecurity, ServerManager and
# CIM cmdlets that JellyDock's scripts call: plain record-keeping in the JSON file named by $env:JELLYDOCK_HYPERV_STATE.
# The VM named like the node stand-in (stubs/node) reports the CPU and disk use of that node, measured on this machine.

# The name of the VM that the node stand-in is.
function Get-NodeVMName { if ($env:JellyDock__VmName) { $env:JellyDock__VmName } else { 'DockerHost' } }

# The node's processes are the unshare of stubs/up.sh (/run/jdnode.pid) and everything under it; the CPU time they used
# and that of the children they waited for, in clock ticks (USER_HZ: 100 a second), from /proc.
function Get-NodeTicks {
    $children = @{}; $ticks = @{}
    foreach ($d in [IO.Directory]::GetDirectories('/proc')) {
        $p = [IO.Path]::GetFileName($d)
        if ($p -notmatch '^\d+$') { continue }
        try { $f = ([IO.File]::ReadAllText("$d/stat").Trim() -replace '^.*\) ').Split(' ') } catch { continue }
        $children[$f[1]] += @($p)
        $ticks[$p] = [long]$f[11] + [long]$f[12] + [long]$f[13] + [long]$f[14]
    }
    $total = 0L
    $todo = [Collections.Generic.Queue[string]]::new([string[]]@(Get-Content -LiteralPath /run/jdnode.pid -ErrorAction SilentlyContinue))
    while ($todo.Count) { $p = $todo.Dequeue(); $total += $ticks[$p]; foreach ($c in $children[$p]) { $todo.Enqueue($c) } }
    $total
}

# The share of its vCPUs that the node used over half a second, in percent.
function Measure-NodeCpu($count) {
    $before = Get-NodeTicks; $clock = [Diagnostics.Stopwatch]::StartNew()
    Start-Sleep -Milliseconds 500
    $used = (Get-NodeTicks) - $before
    [math]::Round([math]::Min(100, [math]::Max(0, $used / $clock.Elapsed.TotalSeconds / $count)), 1)
}

# The space the node uses on this machine: its Docker and containerd data and its own files (/var/lib/jdnode-*), in bytes.
function Measure-NodeDisk {
    $dirs = @(Get-Item -Path /var/lib/jdnode-* -ErrorAction SilentlyContinue | ForEach-Object FullName)
    if (-not $dirs) { return 0 }
    [long]((du -sxkc @dirs 2>$null | Select-Object -Last 1) -replace '\s.*') * 1KB
}

function New-State {
    $vm = Get-NodeVMName
    $hostIp = if ($env:JellyDock__HostIp) { $env:JellyDock__HostIp } else { '192.168.100.1' }
    $dir = if ($env:JellyDock__VmPath) { $env:JellyDock__VmPath } else { '/tmp/jellydock-data' }
    $vhd = Join-Path $dir "$vm.vhdx"
    if (-not (Test-Path -LiteralPath $vhd)) { New-Item -ItemType File -Force -Path $vhd | Out-Null }
    [ordered]@{
        vms = @([ordered]@{ Name = $vm; Id = [string](New-Guid); State = 'Running'; Generation = 2; ProcessorCount = 2; MemoryStartup = 2048MB
                AutomaticStartAction = 'Start'; AutomaticStartDelay = 20; ParentSnapshotId = $null; SwitchName = 'JellyDockSwitch'
                Disks = @($vhd); DvdDrives = @(@{ Path = $null }); SecureBoot = 'Off'; FirstBootDevice = $vhd
                ComPorts = @{ '1' = "\\.\pipe\jellydock-$vm" }; IntegrationServices = @('Key-Value Pair Exchange') })
        snapshots = @()
        vhds = @(@{ Path = $vhd; Size = 20GB; FileSize = 1536MB; ParentPath = $null })
        switches = @(@{ Name = 'JellyDockSwitch'; SwitchType = 'Internal' })
        adapters = @(@{ Name = 'Ethernet'; ifIndex = 4; NetworkCategory = 'Public' }, @{ Name = 'vEthernet (JellyDockSwitch)'; ifIndex = 12; NetworkCategory = 'Private' })
        ipAddresses = @(
            @{ IPAddress = '127.0.0.1'; PrefixLength = 8; InterfaceIndex = 1; InterfaceAlias = 'Loopback Pseudo-Interface 1' },
            @{ IPAddress = '192.0.2.10'; PrefixLength = 24; InterfaceIndex = 4; InterfaceAlias = 'Ethernet' },
            @{ IPAddress = $hostIp; PrefixLength = 24; InterfaceIndex = 12; InterfaceAlias = 'vEthernet (JellyDockSwitch)' })
        nats = @(@{ Name = 'JellyDockSwitch'; InternalIPInterfaceAddressPrefix = ($hostIp -replace '\.\d+$', '.0') + '/24' })
        natMappings = @()
        firewallRules = @()
        features = @(@{ Name = 'Hyper-V'; DisplayName = 'Hyper-V'; InstallState = 'Installed' })
        cim = @{ Win32_Service = @() }
    }
}

function Read-State {
    if (-not (Test-Path -LiteralPath $env:JELLYDOCK_HYPERV_STATE)) { Edit-State { } }
    Get-Content -Raw -LiteralPath $env:JELLYDOCK_HYPERV_STATE | ConvertFrom-Json -AsHashtable
}

# The lock file beside the state, held (flock) until the stream is disposed; waits while another process holds it.
function Lock-State {
    while ($true) {
        try { return [IO.File]::Open("$env:JELLYDOCK_HYPERV_STATE.lock", 'OpenOrCreate', 'ReadWrite', 'None') }
        catch [IO.IOException] { Start-Sleep -Milliseconds 20 }
    }
}

# Written to a temporary file first, so a script reading at the same time never sees half a file.
function Save-State($s) {
    $tmp = "$env:JELLYDOCK_HYPERV_STATE.$PID.tmp"
    $s | ConvertTo-Json -Depth 10 | Set-Content -LiteralPath $tmp
    Move-Item -Force -LiteralPath $tmp -Destination $env:JELLYDOCK_HYPERV_STATE
}

function Find-VM($s, $name) {
    $v = $s.vms | Where-Object { $_.Name -eq $name } | Select-Object -First 1
    if (-not $v) { throw "Hyper-V was unable to find a virtual machine with name `"$name`"." }
    $v
}

# Edit-State { param($s) ... } or Edit-State NAME { param($v, $s) ... }: loads the state under its lock, hands it (after
# the record of the VM NAME) to the block, then saves. No variables the block could see, so it sees those of the cmdlet
# that calls it.
function Edit-State {
    $private:lock = Lock-State
    try {
        $private:state = if (Test-Path -LiteralPath $env:JELLYDOCK_HYPERV_STATE) {
            Get-Content -Raw -LiteralPath $env:JELLYDOCK_HYPERV_STATE | ConvertFrom-Json -AsHashtable
        } else { New-State }
        if ($args.Count -gt 1) { & $args[1] (Find-VM $state $args[0]) $state } else { & $args[0] $state }
        Save-State $state
    }
    finally { $lock.Dispose() }
}

function ConvertTo-VMObject($v) {
    $i = 0; $j = 0
    $o = [pscustomobject]@{ Name = $v.Name; VMName = $v.Name; Id = $v.Id; State = $v.State; Generation = $v.Generation
        ProcessorCount = $v.ProcessorCount; MemoryStartup = $v.MemoryStartup
        AutomaticStartAction = $v.AutomaticStartAction; AutomaticStartDelay = $v.AutomaticStartDelay; ParentSnapshotId = $v.ParentSnapshotId
        HardDrives = @($v.Disks | ForEach-Object { [pscustomobject]@{ VMName = $v.Name; Path = $_; ControllerType = 'SCSI'; ControllerNumber = 0; ControllerLocation = $i++ } })
        DVDDrives = @($v.DvdDrives | ForEach-Object { [pscustomobject]@{ VMName = $v.Name; Path = $_.Path; DvdMediaType = if ($_.Path) { 'ISO' } else { 'None' }
            ControllerType = 'SCSI'; ControllerNumber = 0; ControllerLocation = $j++ } })
        NetworkAdapters = @([pscustomobject]@{ VMName = $v.Name; Name = 'Network Adapter'; SwitchName = $v.SwitchName; Status = if ($v.State -eq 'Running') { 'Ok' } else { '' } }) }
    # Measured when it is read: the sample takes half a second.
    if ($v.State -eq 'Running' -and $v.Name -eq (Get-NodeVMName)) { Add-Member -InputObject $o ScriptProperty CPUUsage { Measure-NodeCpu $this.ProcessorCount } }
    else { Add-Member -InputObject $o NoteProperty CPUUsage 0 }
    $o
}

function ConvertTo-SnapshotObject($p) {
    [pscustomobject]@{ VMName = $p.VMName; Id = $p.Id; Name = $p.Name; CreationTime = ([datetime]$p.CreationTime).ToLocalTime()
        SnapshotType = $p.SnapshotType; ParentSnapshotId = $p.ParentSnapshotId }
}

# ---- Hyper-V: machines ----

function Get-VM {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Name)
    $found = @((Read-State).vms | Where-Object { -not $Name -or $_.Name -like $Name })
    if ($Name -and -not $found) { Write-Error "Hyper-V was unable to find a virtual machine with name `"$Name`"."; return }
    $found | ForEach-Object { ConvertTo-VMObject $_ }
}

function New-VM {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name, [int]$Generation = 1, [long]$MemoryStartupBytes = 1GB,
        [string]$NewVHDPath, [long]$NewVHDSizeBytes, [string]$SwitchName)
    Edit-State {
        param($s)
        if ($NewVHDPath) {
            New-Item -ItemType File -Path $NewVHDPath | Out-Null
            $s.vhds += @{ Path = $NewVHDPath; Size = $NewVHDSizeBytes; FileSize = 4MB; ParentPath = $null }
        }
        $v = [ordered]@{ Name = $Name; Id = [string](New-Guid); State = 'Off'; Generation = $Generation; ProcessorCount = 1; MemoryStartup = $MemoryStartupBytes
            AutomaticStartAction = 'StartIfRunning'; AutomaticStartDelay = 0; ParentSnapshotId = $null; SwitchName = $SwitchName
            Disks = @($NewVHDPath | Where-Object { $_ }); DvdDrives = @(); SecureBoot = 'On'; FirstBootDevice = $null; ComPorts = @{}; IntegrationServices = @() }
        $s.vms += $v
        ConvertTo-VMObject $v
    }
}

function Start-VM {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name)
    Edit-State $Name { param($v) $v.State = 'Running' }
}

function Stop-VM {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name, [switch]$Force, [switch]$TurnOff)
    Edit-State $Name { param($v) $v.State = 'Off' }
}

function Remove-VM {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory, Position = 0)][string]$Name, [switch]$Force)
    Edit-State $Name { param($v, $s) $s.vms = @($s.vms | Where-Object { $_ -ne $v }); $s.snapshots = @($s.snapshots | Where-Object { $_.VMName -ne $Name }) }
}

function Set-VM {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$AutomaticStartAction, [int]$AutomaticStartDelay)
    $delay = $PSBoundParameters.ContainsKey('AutomaticStartDelay')
    Edit-State $Name {
        param($v)
        if ($AutomaticStartAction) { $v.AutomaticStartAction = $AutomaticStartAction }
        if ($delay) { $v.AutomaticStartDelay = $AutomaticStartDelay }
    }
}

function Get-VMProcessor {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName)
    Get-VM -Name $VMName | ForEach-Object { [pscustomobject]@{ VMName = $_.Name; Count = $_.ProcessorCount } }
}

function Set-VMProcessor {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName, [int]$Count)
    Edit-State $VMName { param($v) $v.ProcessorCount = $Count }
}

function Get-VMMemory {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName)
    Get-VM -Name $VMName | ForEach-Object { [pscustomobject]@{ VMName = $_.Name; Startup = $_.MemoryStartup; DynamicMemoryEnabled = $false } }
}

function Set-VMMemory {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName, [long]$StartupBytes)
    Edit-State $VMName { param($v) $v.MemoryStartup = $StartupBytes }
}

function Set-VMFirmware {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName, [string]$EnableSecureBoot, $FirstBootDevice)
    Edit-State $VMName {
        param($v)
        if ($EnableSecureBoot) { $v.SecureBoot = $EnableSecureBoot }
        if ($FirstBootDevice) { $v.FirstBootDevice = [string]$FirstBootDevice.Path }
    }
}

function Set-VMComPort {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName, [int]$Number, [string]$Path)
    Edit-State $VMName { param($v) $v.ComPorts["$Number"] = $Path }
}

function Enable-VMIntegrationService {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName, [string]$Name)
    Edit-State $VMName { param($v) if ($v.IntegrationServices -notcontains $Name) { $v.IntegrationServices += $Name } }
}

function Get-VMNetworkAdapter {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName)
    (Get-VM -Name $VMName).NetworkAdapters
}

# ---- Hyper-V: drives, disks, snapshots ----

function Get-VMHardDiskDrive {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName)
    (Get-VM -Name $VMName).HardDrives
}

function Get-VMDvdDrive {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName)
    (Get-VM -Name $VMName).DVDDrives
}

function Add-VMDvdDrive {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName, [string]$Path)
    Edit-State $VMName { param($v) $v.DvdDrives += @{ Path = $Path } }
}

function Set-VMDvdDrive {
    [CmdletBinding()] param([Parameter(Mandatory, ValueFromPipeline)]$VMDvdDrive, [string]$Path)
    process { Edit-State $VMDvdDrive.VMName { param($v) $v.DvdDrives[$VMDvdDrive.ControllerLocation].Path = if ($Path) { $Path } else { $null } } }
}

function Get-VHD {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Path)
    $s = Read-State
    $d = $s.vhds | Where-Object { $_.Path -eq $Path } | Select-Object -First 1
    if (-not $d) { Write-Error "The system cannot find the file specified: '$Path'."; return }
    $node = $s.vms | Where-Object { $_.Name -eq (Get-NodeVMName) -and $_.Disks -contains $Path }
    [pscustomobject]@{ Path = $d.Path; VhdFormat = 'VHDX'; VhdType = if ($d.ParentPath) { 'Differencing' } else { 'Dynamic' }
        Size = $d.Size; FileSize = if ($node) { Measure-NodeDisk } else { $d.FileSize }; ParentPath = $d.ParentPath }
}

function Resize-VHD {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Path, [long]$SizeBytes)
    Edit-State {
        param($s)
        $d = $s.vhds | Where-Object { $_.Path -eq $Path } | Select-Object -First 1
        if (-not $d) { throw "The system cannot find the file specified: '$Path'." }
        $d.Size = $SizeBytes
    }
}

function Get-VMSnapshot {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName)
    if (Get-VM -Name $VMName) { (Read-State).snapshots | Where-Object { $_.VMName -eq $VMName } | ForEach-Object { ConvertTo-SnapshotObject $_ } }
}

# The new snapshot keeps the VM's settings and becomes the one the VM now runs on.
function Checkpoint-VM {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$SnapshotName)
    Edit-State $Name {
        param($v, $s)
        $id = [string](New-Guid)
        $s.snapshots += @{ VMName = $Name; Id = $id; Name = $SnapshotName; CreationTime = (Get-Date).ToUniversalTime().ToString('o')
            SnapshotType = 'Standard'; ParentSnapshotId = $v.ParentSnapshotId
            Settings = @{ ProcessorCount = $v.ProcessorCount; MemoryStartup = $v.MemoryStartup; AutomaticStartAction = $v.AutomaticStartAction
                AutomaticStartDelay = $v.AutomaticStartDelay } }
        $v.ParentSnapshotId = $id
    }
}

function Restore-VMSnapshot {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory, ValueFromPipeline)]$VMSnapshot)
    process {
        foreach ($p in $VMSnapshot) {
            Edit-State $p.VMName {
                param($v, $s)
                $kept = ($s.snapshots | Where-Object { $_.Id -eq [string]$p.Id }).Settings
                foreach ($k in @($kept.Keys)) { $v[$k] = $kept[$k] }
                $v.ParentSnapshotId = [string]$p.Id
            }
        }
    }
}

# Children of the removed snapshot (and the VM, when it ran on it) move up to its parent.
function Remove-VMSnapshot {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory, ValueFromPipeline)]$VMSnapshot)
    process {
        foreach ($p in $VMSnapshot) {
            Edit-State $p.VMName {
                param($v, $s)
                $gone = $s.snapshots | Where-Object { $_.Id -eq [string]$p.Id }
                if (-not $gone) { throw "Unable to find a snapshot matching the given criteria." }
                foreach ($c in @($s.snapshots) + @($v)) { if ($c.ParentSnapshotId -eq $gone.Id) { $c.ParentSnapshotId = $gone.ParentSnapshotId } }
                $s.snapshots = @($s.snapshots | Where-Object { $_ -ne $gone })
            }
        }
    }
}

# ---- Hyper-V: switches ----

function Get-VMSwitch {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name)
    $found = @((Read-State).switches | Where-Object { $_.Name -like $Name })
    if (-not $found) { Write-Error "Hyper-V was unable to find a virtual switch with name `"$Name`"."; return }
    $found | ForEach-Object { [pscustomobject]$_ }
}

# An internal switch brings its host adapter "vEthernet (<name>)".
function New-VMSwitch {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$SwitchType = 'Private')
    Edit-State {
        param($s)
        $s.switches += @{ Name = $Name; SwitchType = $SwitchType }
        if ($SwitchType -eq 'Internal') {
            $s.adapters += @{ Name = "vEthernet ($Name)"; ifIndex = [int](1 + ($s.adapters | ForEach-Object { $_.ifIndex } | Measure-Object -Maximum).Maximum); NetworkCategory = 'Public' }
        }
        [pscustomobject]@{ Name = $Name; SwitchType = $SwitchType }
    }
}

# ---- host networking ----

function Get-NetAdapter {
    [CmdletBinding()] param()
    (Read-State).adapters | ForEach-Object { [pscustomobject]@{ Name = $_.Name; ifIndex = $_.ifIndex; InterfaceIndex = $_.ifIndex; Status = 'Up' } }
}

function Get-NetIPAddress {
    [CmdletBinding()] param([string]$IPAddress, [string]$AddressFamily)
    $found = @((Read-State).ipAddresses | Where-Object { (-not $IPAddress -or $_.IPAddress -eq $IPAddress) -and $AddressFamily -in '', 'IPv4' })
    if (-not $found) { Write-Error "No matching MSFT_NetIPAddress objects found (IPAddress '$IPAddress')."; return }
    $found | ForEach-Object { [pscustomobject]@{ IPAddress = $_.IPAddress; InterfaceIndex = $_.InterfaceIndex; InterfaceAlias = $_.InterfaceAlias
        AddressFamily = 'IPv4'; PrefixLength = $_.PrefixLength } }
}

function New-NetIPAddress {
    [CmdletBinding()] param([int]$InterfaceIndex, [string]$IPAddress, [int]$PrefixLength)
    Edit-State {
        param($s)
        $a = $s.adapters | Where-Object { $_.ifIndex -eq $InterfaceIndex }
        if (-not $a) { throw "No MSFT_NetAdapter objects found with property 'InterfaceIndex' equal to '$InterfaceIndex'." }
        $s.ipAddresses += @{ IPAddress = $IPAddress; PrefixLength = $PrefixLength; InterfaceIndex = $InterfaceIndex; InterfaceAlias = $a.Name }
    }
}

function Set-NetConnectionProfile {
    [CmdletBinding()] param([int]$InterfaceIndex, [string]$NetworkCategory)
    Edit-State {
        param($s)
        $s.adapters | Where-Object { $_.ifIndex -eq $InterfaceIndex } | ForEach-Object { $_.NetworkCategory = $NetworkCategory }
    }
}

function Get-NetNat {
    [CmdletBinding()] param()
    (Read-State).nats | ForEach-Object { [pscustomobject]$_ }
}

function New-NetNat {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Name, [string]$InternalIPInterfaceAddressPrefix)
    Edit-State {
        param($s)
        $s.nats += @{ Name = $Name; InternalIPInterfaceAddressPrefix = $InternalIPInterfaceAddressPrefix }
        [pscustomobject]@{ Name = $Name; InternalIPInterfaceAddressPrefix = $InternalIPInterfaceAddressPrefix }
    }
}

function Get-NetNatStaticMapping {
    [CmdletBinding()] param()
    (Read-State).natMappings | ForEach-Object { [pscustomobject]$_ }
}

function Add-NetNatStaticMapping {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$NatName, [string]$Protocol, [string]$ExternalIPAddress, [int]$ExternalPort,
        [string]$InternalIPAddress, [int]$InternalPort)
    Edit-State {
        param($s)
        if (-not ($s.nats | Where-Object { $_.Name -eq $NatName })) { throw "No NAT named '$NatName'." }
        $m = @{ StaticMappingID = [int](1 + (@(-1) + @($s.natMappings | ForEach-Object { $_.StaticMappingID }) | Measure-Object -Maximum).Maximum)
            NatName = $NatName; Protocol = $Protocol.ToUpperInvariant(); ExternalIPAddress = $ExternalIPAddress; ExternalPort = $ExternalPort
            InternalIPAddress = $InternalIPAddress; InternalPort = $InternalPort; Active = $true }
        $s.natMappings += $m
        [pscustomobject]$m
    }
}

function Remove-NetNatStaticMapping {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory)][int]$StaticMappingID)
    Edit-State {
        param($s)
        $s.natMappings = @($s.natMappings | Where-Object { $_.StaticMappingID -ne $StaticMappingID })
    }
}

# ---- firewall ----

function Get-NetFirewallRule {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$DisplayName)
    $found = @((Read-State).firewallRules | Where-Object { $_.DisplayName -like $DisplayName })
    if (-not $found) { Write-Error "No MSFT_NetFirewallRule objects found with property 'DisplayName' equal to '$DisplayName'."; return }
    $found | ForEach-Object { [pscustomobject]$_ }
}

function Get-NetFirewallApplicationFilter {
    [CmdletBinding()] param([Parameter(Mandatory, ValueFromPipeline)]$AssociatedNetFirewallRule)
    process { [pscustomobject]@{ InstanceID = $AssociatedNetFirewallRule.Name; Program = if ($AssociatedNetFirewallRule.Program) { $AssociatedNetFirewallRule.Program } else { 'Any' } } }
}

function New-NetFirewallRule {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$DisplayName, [string]$Direction, [string]$Action, [string]$Profile = 'Any',
        [string]$Program, [string]$LocalAddress = 'Any', [string]$RemoteAddress = 'Any')
    Edit-State {
        param($s)
        $r = @{ Name = '{' + (New-Guid) + '}'; DisplayName = $DisplayName; Enabled = 'True'; Direction = $Direction; Action = $Action; Profile = $Profile
            Program = $Program; LocalAddress = $LocalAddress; RemoteAddress = $RemoteAddress }
        $s.firewallRules += $r
        [pscustomobject]$r
    }
}

function Remove-NetFirewallRule {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$DisplayName)
    Edit-State {
        param($s)
        $keep = @($s.firewallRules | Where-Object { $_.DisplayName -notlike $DisplayName })
        if ($keep.Count -eq @($s.firewallRules).Count) { Write-Error "No MSFT_NetFirewallRule objects found with property 'DisplayName' equal to '$DisplayName'."; return }
        $s.firewallRules = $keep
    }
}

# ---- server features, services ----

function Get-WindowsFeature {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name)
    (Read-State).features | Where-Object { $_.Name -like $Name } | ForEach-Object { [pscustomobject]$_ }
}

# Only the "Property='value'" filter form the scripts use.
function Get-CimInstance {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$ClassName, [string]$Filter)
    $items = (Read-State).cim[$ClassName]
    if ($Filter -match "^\s*(\w+)\s*=\s*'(.*)'\s*$") { $key, $value = $Matches[1], $Matches[2]; $items = $items | Where-Object { $_[$key] -eq $value } }
    $items | ForEach-Object { [pscustomobject]$_ }
}
