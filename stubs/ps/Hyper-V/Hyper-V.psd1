# Stands in for the Windows Hyper-V module (and the host cmdlets next to it); lists what it exports so PowerShell autoloads it.
@{
    RootModule        = 'Hyper-V.psm1'
    ModuleVersion     = '2.0.0'
    GUID              = '5b6f1f2e-6c1d-4c52-9a3e-0f7d2a9c4e11'
    FunctionsToExport = @(
        'Get-VM',
        'New-VM',
        'Start-VM',
        'Stop-VM',
        'Remove-VM',
        'Set-VM',
        'Get-VMProcessor',
        'Set-VMProcessor',
        'Get-VMMemory',
        'Set-VMMemory',
        'Set-VMFirmware',
        'Set-VMComPort',
        'Enable-VMIntegrationService',
        'Get-VMNetworkAdapter',
        'Get-VMHardDiskDrive',
        'Get-VMDvdDrive',
        'Add-VMDvdDrive',
        'Set-VMDvdDrive',
        'Get-VHD',
        'Resize-VHD',
        'Get-VMSnapshot',
        'Checkpoint-VM',
        'Restore-VMSnapshot',
        'Remove-VMSnapshot',
        'Get-VMSwitch',
        'New-VMSwitch',
        'Get-NetAdapter',
        'Get-NetIPAddress',
        'New-NetIPAddress',
        'Set-NetConnectionProfile',
        'Get-NetNat',
        'New-NetNat',
        'Get-NetNatStaticMapping',
        'Add-NetNatStaticMapping',
        'Remove-NetNatStaticMapping',
        'Get-NetFirewallRule',
        'Get-NetFirewallApplicationFilter',
        'New-NetFirewallRule',
        'Remove-NetFirewallRule',
        'Get-WindowsFeature',
        'Get-CimInstance'
    )
    CmdletsToExport   = @()
    VariablesToExport = @()
    AliasesToExport   = @()
}
