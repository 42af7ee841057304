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
