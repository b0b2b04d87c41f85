# Stands in for the Windows host's Hyper-V, NetNat, NetTCPIP, NetAdapter, NetConnection, NetSecurity, ServerManager and
# CIM cmdlets that JellyDock's scripts call: plain record-keeping in the JSON file named by $env:JELLYDOCK_HYPERV_STATE.

function New-State {
    $vm = if ($env:JellyDock__VmName) { $env:JellyDock__VmName } else { 'DockerHost' }
    $hostIp = if ($env:JellyDock__HostIp) { $env:JellyDock__HostIp } else { '192.168.100.1' }
    $dir = if ($env:JellyDock__VmPath) { $env:JellyDock__VmPath } else { '/tmp/jellydock-data' }
    $vhd = Join-Path $dir "$vm.vhdx"
    if (-not (Test-Path -LiteralPath $vhd)) { New-Item -ItemType File -Force -Path $vhd | Out-Null }
    [ordered]@{
        vms = @([ordered]@{ Name = $vm; Id = [string](New-Guid); State = 'Running'; Generation = 2; ProcessorCount = 2; MemoryStartup = 2048MB
                CPUUsage = 2; AutomaticStartAction = 'Start'; AutomaticStartDelay = 20; ParentSnapshotId = $null; SwitchName = 'JellyDockSwitch'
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
    if (-not (Test-Path -LiteralPath $env:JELLYDOCK_HYPERV_STATE)) { Save-State (New-State) }
    Get-Content -Raw -LiteralPath $env:JELLYDOCK_HYPERV_STATE | ConvertFrom-Json -AsHashtable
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

# Update-VMRecord NAME { param($v, $s) ... }: loads the state, hands the VM's record and the state to the block, then
# saves. No variables the block could see, so it sees those of the cmdlet that calls it.
function Update-VMRecord {
    $private:state = Read-State; & $args[1] (Find-VM $state $args[0]) $state; Save-State $state
}

function ConvertTo-VMObject($v) {
    $i = 0; $j = 0
    [pscustomobject]@{ Name = $v.Name; VMName = $v.Name; Id = $v.Id; State = $v.State; Generation = $v.Generation
        ProcessorCount = $v.ProcessorCount; MemoryStartup = $v.MemoryStartup; CPUUsage = if ($v.State -eq 'Running') { $v.CPUUsage } else { 0 }
        AutomaticStartAction = $v.AutomaticStartAction; AutomaticStartDelay = $v.AutomaticStartDelay; ParentSnapshotId = $v.ParentSnapshotId
        HardDrives = @($v.Disks | ForEach-Object { [pscustomobject]@{ VMName = $v.Name; Path = $_; ControllerType = 'SCSI'; ControllerNumber = 0; ControllerLocation = $i++ } })
        DVDDrives = @($v.DvdDrives | ForEach-Object { [pscustomobject]@{ VMName = $v.Name; Path = $_.Path; DvdMediaType = if ($_.Path) { 'ISO' } else { 'None' }
            ControllerType = 'SCSI'; ControllerNumber = 0; ControllerLocation = $j++ } })
        NetworkAdapters = @([pscustomobject]@{ VMName = $v.Name; Name = 'Network Adapter'; SwitchName = $v.SwitchName; Status = if ($v.State -eq 'Running') { 'Ok' } else { '' } }) }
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
    $s = Read-State
    if ($NewVHDPath) {
        New-Item -ItemType File -Path $NewVHDPath | Out-Null
        $s.vhds += @{ Path = $NewVHDPath; Size = $NewVHDSizeBytes; FileSize = 4MB; ParentPath = $null }
    }
    $v = [ordered]@{ Name = $Name; Id = [string](New-Guid); State = 'Off'; Generation = $Generation; ProcessorCount = 1; MemoryStartup = $MemoryStartupBytes
        CPUUsage = 0; AutomaticStartAction = 'StartIfRunning'; AutomaticStartDelay = 0; ParentSnapshotId = $null; SwitchName = $SwitchName
        Disks = @($NewVHDPath | Where-Object { $_ }); DvdDrives = @(); SecureBoot = 'On'; FirstBootDevice = $null; ComPorts = @{}; IntegrationServices = @() }
    $s.vms += $v
    Save-State $s
    ConvertTo-VMObject $v
}

function Start-VM {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name)
    Update-VMRecord $Name { param($v) $v.State = 'Running' }
}

function Stop-VM {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name, [switch]$Force, [switch]$TurnOff)
    Update-VMRecord $Name { param($v) $v.State = 'Off' }
}

function Remove-VM {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory, Position = 0)][string]$Name, [switch]$Force)
    Update-VMRecord $Name { param($v, $s) $s.vms = @($s.vms | Where-Object { $_ -ne $v }); $s.snapshots = @($s.snapshots | Where-Object { $_.VMName -ne $Name }) }
}

function Set-VM {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$AutomaticStartAction, [int]$AutomaticStartDelay)
    $delay = $PSBoundParameters.ContainsKey('AutomaticStartDelay')
    Update-VMRecord $Name {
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
    Update-VMRecord $VMName { param($v) $v.ProcessorCount = $Count }
}

function Get-VMMemory {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName)
    Get-VM -Name $VMName | ForEach-Object { [pscustomobject]@{ VMName = $_.Name; Startup = $_.MemoryStartup; DynamicMemoryEnabled = $false } }
}

function Set-VMMemory {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName, [long]$StartupBytes)
    Update-VMRecord $VMName { param($v) $v.MemoryStartup = $StartupBytes }
}

function Set-VMFirmware {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName, [string]$EnableSecureBoot, $FirstBootDevice)
    Update-VMRecord $VMName {
        param($v)
        if ($EnableSecureBoot) { $v.SecureBoot = $EnableSecureBoot }
        if ($FirstBootDevice) { $v.FirstBootDevice = [string]$FirstBootDevice.Path }
    }
}

function Set-VMComPort {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName, [int]$Number, [string]$Path)
    Update-VMRecord $VMName { param($v) $v.ComPorts["$Number"] = $Path }
}

function Enable-VMIntegrationService {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName, [string]$Name)
    Update-VMRecord $VMName { param($v) if ($v.IntegrationServices -notcontains $Name) { $v.IntegrationServices += $Name } }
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
    Update-VMRecord $VMName { param($v) $v.DvdDrives += @{ Path = $Path } }
}

function Set-VMDvdDrive {
    [CmdletBinding()] param([Parameter(Mandatory, ValueFromPipeline)]$VMDvdDrive, [string]$Path)
    process { Update-VMRecord $VMDvdDrive.VMName { param($v) $v.DvdDrives[$VMDvdDrive.ControllerLocation].Path = if ($Path) { $Path } else { $null } } }
}

function Get-VHD {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Path)
    $d = (Read-State).vhds | Where-Object { $_.Path -eq $Path } | Select-Object -First 1
    if (-not $d) { Write-Error "The system cannot find the file specified: '$Path'."; return }
    [pscustomobject]@{ Path = $d.Path; VhdFormat = 'VHDX'; VhdType = if ($d.ParentPath) { 'Differencing' } else { 'Dynamic' }
        Size = $d.Size; FileSize = $d.FileSize; ParentPath = $d.ParentPath }
}

function Resize-VHD {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Path, [long]$SizeBytes)
    $s = Read-State
    $d = $s.vhds | Where-Object { $_.Path -eq $Path } | Select-Object -First 1
    if (-not $d) { throw "The system cannot find the file specified: '$Path'." }
    $d.Size = $SizeBytes
    Save-State $s
}

function Get-VMSnapshot {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$VMName)
    if (Get-VM -Name $VMName) { (Read-State).snapshots | Where-Object { $_.VMName -eq $VMName } | ForEach-Object { ConvertTo-SnapshotObject $_ } }
}

# The new snapshot becomes the one the VM now runs on.
function Checkpoint-VM {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$SnapshotName)
    Update-VMRecord $Name {
        param($v, $s)
        $id = [string](New-Guid)
        $s.snapshots += @{ VMName = $Name; Id = $id; Name = $SnapshotName; CreationTime = (Get-Date).ToUniversalTime().ToString('o')
            SnapshotType = 'Standard'; ParentSnapshotId = $v.ParentSnapshotId }
        $v.ParentSnapshotId = $id
    }
}

function Restore-VMSnapshot {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory, ValueFromPipeline)]$VMSnapshot)
    process { foreach ($p in $VMSnapshot) { Update-VMRecord $p.VMName { param($v) $v.ParentSnapshotId = [string]$p.Id } } }
}

# Children of the removed snapshot (and the VM, when it ran on it) move up to its parent.
function Remove-VMSnapshot {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory, ValueFromPipeline)]$VMSnapshot)
    process {
        foreach ($p in $VMSnapshot) {
            Update-VMRecord $p.VMName {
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
    $s = Read-State
    $s.switches += @{ Name = $Name; SwitchType = $SwitchType }
    if ($SwitchType -eq 'Internal') {
        $s.adapters += @{ Name = "vEthernet ($Name)"; ifIndex = [int](1 + ($s.adapters | ForEach-Object { $_.ifIndex } | Measure-Object -Maximum).Maximum); NetworkCategory = 'Public' }
    }
    Save-State $s
    [pscustomobject]@{ Name = $Name; SwitchType = $SwitchType }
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
    $s = Read-State
    $a = $s.adapters | Where-Object { $_.ifIndex -eq $InterfaceIndex }
    if (-not $a) { throw "No MSFT_NetAdapter objects found with property 'InterfaceIndex' equal to '$InterfaceIndex'." }
    $s.ipAddresses += @{ IPAddress = $IPAddress; PrefixLength = $PrefixLength; InterfaceIndex = $InterfaceIndex; InterfaceAlias = $a.Name }
    Save-State $s
}

function Set-NetConnectionProfile {
    [CmdletBinding()] param([int]$InterfaceIndex, [string]$NetworkCategory)
    $s = Read-State
    $s.adapters | Where-Object { $_.ifIndex -eq $InterfaceIndex } | ForEach-Object { $_.NetworkCategory = $NetworkCategory }
    Save-State $s
}

function Get-NetNat {
    [CmdletBinding()] param()
    (Read-State).nats | ForEach-Object { [pscustomobject]$_ }
}

function New-NetNat {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Name, [string]$InternalIPInterfaceAddressPrefix)
    $s = Read-State
    $s.nats += @{ Name = $Name; InternalIPInterfaceAddressPrefix = $InternalIPInterfaceAddressPrefix }
    Save-State $s
    [pscustomobject]@{ Name = $Name; InternalIPInterfaceAddressPrefix = $InternalIPInterfaceAddressPrefix }
}

function Get-NetNatStaticMapping {
    [CmdletBinding()] param()
    (Read-State).natMappings | ForEach-Object { [pscustomobject]$_ }
}

function Add-NetNatStaticMapping {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$NatName, [string]$Protocol, [string]$ExternalIPAddress, [int]$ExternalPort,
        [string]$InternalIPAddress, [int]$InternalPort)
    $s = Read-State
    if (-not ($s.nats | Where-Object { $_.Name -eq $NatName })) { throw "No NAT named '$NatName'." }
    $m = @{ StaticMappingID = [int](1 + (@(-1) + @($s.natMappings | ForEach-Object { $_.StaticMappingID }) | Measure-Object -Maximum).Maximum)
        NatName = $NatName; Protocol = $Protocol.ToUpperInvariant(); ExternalIPAddress = $ExternalIPAddress; ExternalPort = $ExternalPort
        InternalIPAddress = $InternalIPAddress; InternalPort = $InternalPort; Active = $true }
    $s.natMappings += $m
    Save-State $s
    [pscustomobject]$m
}

function Remove-NetNatStaticMapping {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory)][int]$StaticMappingID)
    $s = Read-State
    $s.natMappings = @($s.natMappings | Where-Object { $_.StaticMappingID -ne $StaticMappingID })
    Save-State $s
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
    $s = Read-State
    $r = @{ Name = '{' + (New-Guid) + '}'; DisplayName = $DisplayName; Enabled = 'True'; Direction = $Direction; Action = $Action; Profile = $Profile
        Program = $Program; LocalAddress = $LocalAddress; RemoteAddress = $RemoteAddress }
    $s.firewallRules += $r
    Save-State $s
    [pscustomobject]$r
}

function Remove-NetFirewallRule {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$DisplayName)
    $s = Read-State
    $keep = @($s.firewallRules | Where-Object { $_.DisplayName -notlike $DisplayName })
    if ($keep.Count -eq @($s.firewallRules).Count) { Write-Error "No MSFT_NetFirewallRule objects found with property 'DisplayName' equal to '$DisplayName'."; return }
    $s.firewallRules = $keep
    Save-State $s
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
