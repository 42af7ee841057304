# Stand-in for the Hyper-V module and the Hyper-V host it manages, so the engine runs here
# without one; production loads Windows' own Hyper-V module. The host is the folder named by
# $env:BRAVEVAN_STANDIN_HYPERV: host.json (ComputerName, VirtualHardDiskPath, Switches,
# Memory: node -> TotalMB/AvailableMB, Cluster) and vms/<name>.json, one per VM built.
# Only the cmdlets and parameters the engine calls; -ComputerName/-Credential are accepted and
# name this one host. Refuses what Hyper-V refuses: a missing VHDX, a duplicate VM name, an
# unknown switch, a start without the memory for it.

function Get-HostState { Get-Content -Raw -LiteralPath (Join-Path $env:BRAVEVAN_STANDIN_HYPERV 'host.json') | ConvertFrom-Json }
function Get-VmFile([string]$Name) { Join-Path $env:BRAVEVAN_STANDIN_HYPERV 'vms' "$Name.json" }
function Save-Vm($Vm) {
    New-Item -ItemType Directory -Force -Path (Join-Path $env:BRAVEVAN_STANDIN_HYPERV 'vms') | Out-Null
    $Vm | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath (Get-VmFile $Vm.Name)
}
function Read-Vm([string]$Name) {
    $f = Get-VmFile $Name
    if (-not (Test-Path -LiteralPath $f)) { throw "Hyper-V was unable to find a virtual machine with name `"$Name`"." }
    return Get-Content -Raw -LiteralPath $f | ConvertFrom-Json
}
function Assert-Switch([string]$Name) {
    if ($Name -and (Get-HostState).Switches -notcontains $Name) { throw "Hyper-V was unable to find a virtual switch with name `"$Name`"." }
}
function Assert-File([string]$Path) {
    if (-not (Test-Path -LiteralPath $Path -PathType Leaf)) { throw "Failed to add device 'Virtual Hard Disk': the system cannot find the file specified ($Path)." }
}

function Get-VMHost {
    [CmdletBinding()] param([string]$ComputerName, [pscredential]$Credential)
    $s = Get-HostState
    [pscustomobject]@{ ComputerName = $s.ComputerName; Name = $s.ComputerName; VirtualHardDiskPath = $s.VirtualHardDiskPath }
}

function Get-VMSwitch {
    [CmdletBinding()] param([string]$ComputerName, [pscredential]$Credential)
    foreach ($sw in (Get-HostState).Switches) { [pscustomobject]@{ Name = $sw; SwitchType = 'External' } }
}

function Get-VMHostNumaNode {
    [CmdletBinding()] param([string]$ComputerName, [pscredential]$Credential)
    $s = Get-HostState
    $node = if ($ComputerName) { $ComputerName } else { $s.ComputerName }
    $m = $s.Memory.$node
    if (-not $m) { throw "The operation on computer '$node' failed: the WinRM client cannot process the request." }
    [pscustomobject]@{ NodeId = 0; ComputerName = $node; MemoryAvailable = $m.AvailableMB; MemoryTotal = $m.TotalMB }
}

function Get-VM {
    [CmdletBinding()] param([string]$Name, [string]$ComputerName, [pscredential]$Credential)
    if (-not (Test-Path -LiteralPath (Get-VmFile $Name))) {
        Write-Error "Hyper-V was unable to find a virtual machine with name `"$Name`"."
        return
    }
    Read-Vm $Name
}

function New-VM {
    [CmdletBinding()]
    param([string]$Name, [int]$Generation = 1, [long]$MemoryStartupBytes = 512MB, [string]$VHDPath, [string]$Path,
          [string]$SwitchName, [string]$ComputerName, [pscredential]$Credential)
    if (Test-Path -LiteralPath (Get-VmFile $Name)) { throw "A virtual machine named '$Name' already exists." }
    if ($Generation -notin 1, 2) { throw "Generation $Generation is not supported." }
    if ($VHDPath) { Assert-File $VHDPath }
    Assert-Switch $SwitchName
    $vm = [pscustomobject]@{
        Name = $Name; Generation = $Generation; ProcessorCount = 1; MemoryStartup = $MemoryStartupBytes; Path = $Path; State = 'Off'
        SecureBoot = $(if ($Generation -eq 2) { 'On' } else { $null }); HardDrives = @($VHDPath | Where-Object { $_ })
        NetworkAdapters = @([pscustomobject]@{ Name = 'Network Adapter'; SwitchName = $SwitchName; MacAddressSpoofing = 'Off' })
    }
    Save-Vm $vm
    $vm
}

function Set-VMProcessor {
    [CmdletBinding()] param([string]$VMName, [long]$Count, [string]$ComputerName, [pscredential]$Credential)
    $vm = Read-Vm $VMName
    if ($Count -lt 1 -or $Count -gt 240) { throw "The processor count $Count is out of range." }
    $vm.ProcessorCount = $Count
    Save-Vm $vm
}

function Add-VMHardDiskDrive {
    [CmdletBinding()] param([string]$VMName, [string]$Path, [string]$ComputerName, [pscredential]$Credential)
    $vm = Read-Vm $VMName
    Assert-File $Path
    $vm.HardDrives = @($vm.HardDrives) + $Path
    Save-Vm $vm
}

function Get-VMHardDiskDrive {
    [CmdletBinding()] param([string]$VMName, [string]$ComputerName, [pscredential]$Credential)
    foreach ($p in (Read-Vm $VMName).HardDrives) { [pscustomobject]@{ VMName = $VMName; Path = $p } }
}

function Add-VMNetworkAdapter {
    [CmdletBinding()] param([string]$VMName, [string]$Name = 'Network Adapter', [string]$SwitchName, [string]$ComputerName, [pscredential]$Credential)
    $vm = Read-Vm $VMName
    Assert-Switch $SwitchName
    $vm.NetworkAdapters = @($vm.NetworkAdapters) + [pscustomobject]@{ Name = $Name; SwitchName = $SwitchName; MacAddressSpoofing = 'Off' }
    Save-Vm $vm
}

function Get-VMNetworkAdapter {
    [CmdletBinding()] param([string]$VMName, [string]$ComputerName, [pscredential]$Credential)
    (Read-Vm $VMName).NetworkAdapters
}

function Set-VMNetworkAdapter {
    [CmdletBinding()] param([string]$VMName, [ValidateSet('On', 'Off')][string]$MacAddressSpoofing, [string]$ComputerName, [pscredential]$Credential)
    $vm = Read-Vm $VMName
    foreach ($a in $vm.NetworkAdapters) { $a.MacAddressSpoofing = $MacAddressSpoofing }
    Save-Vm $vm
}

function Set-VMFirmware {
    [CmdletBinding()] param([string]$VMName, [ValidateSet('On', 'Off')][string]$EnableSecureBoot, [string]$ComputerName, [pscredential]$Credential)
    $vm = Read-Vm $VMName
    if ($vm.Generation -ne 2) { throw "Set-VMFirmware applies to generation 2 virtual machines only ('$VMName' is generation 1)." }
    $vm.SecureBoot = $EnableSecureBoot
    Save-Vm $vm
}

function Get-VMFirmware {
    [CmdletBinding()] param([string]$VMName, [string]$ComputerName, [pscredential]$Credential)
    $vm = Read-Vm $VMName
    if ($vm.Generation -ne 2) { throw "Get-VMFirmware applies to generation 2 virtual machines only." }
    [pscustomobject]@{ VMName = $VMName; SecureBoot = $vm.SecureBoot }
}

function Start-VM {
    [CmdletBinding()] param([string]$Name, [string]$ComputerName, [pscredential]$Credential)
    $vm = Read-Vm $Name
    $s = Get-HostState
    $owner = if ($vm.PSObject.Properties['OwnerNode'] -and $vm.OwnerNode) { $vm.OwnerNode } else { $s.ComputerName }
    $free = $s.Memory.$owner.AvailableMB
    if ($vm.MemoryStartup / 1MB -gt $free) { throw "'$Name' failed to start. Not enough memory in the system to start the virtual machine $Name." }
    $vm.State = 'Running'
    Save-Vm $vm
}

function Stop-VM {
    [CmdletBinding()] param([string]$Name, [switch]$TurnOff, [switch]$Force, [string]$ComputerName, [pscredential]$Credential)
    $vm = Read-Vm $Name
    $vm.State = 'Off'
    Save-Vm $vm
}

function Remove-VM {
    [CmdletBinding()] param([string]$Name, [switch]$Force, [string]$ComputerName, [pscredential]$Credential)
    $vm = Read-Vm $Name
    if ($vm.State -ne 'Off') { throw "The operation cannot be performed while the virtual machine '$Name' is in its current state ($($vm.State))." }
    Remove-Item -LiteralPath (Get-VmFile $Name)
}

# Compacts by rewriting the VHDX through qemu-img, which leaves out unused blocks.
function Optimize-VHD {
    [CmdletBinding()] param([string]$Path, [string]$Mode, [string]$ComputerName, [pscredential]$Credential)
    Assert-File $Path
    $tmp = "$Path.compact"
    & qemu-img convert -f vhdx -O vhdx -o subformat=dynamic $Path $tmp
    if ($LASTEXITCODE -ne 0) { throw "Optimize-VHD failed for $Path" }
    Move-Item -LiteralPath $tmp -Destination $Path -Force
}
