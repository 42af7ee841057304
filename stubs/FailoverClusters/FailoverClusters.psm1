# Stand-in for the FailoverClusters module and the failover cluster, so the engine runs here
# without one; production loads Windows' own module. The cluster is the "Cluster" entry of
# host.json (Name, Nodes, Csvs: Path/FreeBytes/SizeBytes) in the folder named by
# $env:BRAVEVAN_STANDIN_HYPERV; a host without it is standalone. Only the cmdlets and
# parameters the engine calls.

function Get-ClusterState {
    $c = (Get-Content -Raw -LiteralPath (Join-Path $env:BRAVEVAN_STANDIN_HYPERV 'host.json') | ConvertFrom-Json).Cluster
    if (-not $c) { throw 'The cluster service is not running. Make sure that the service is running on all nodes in the cluster.' }
    return $c
}

function Get-Cluster {
    [CmdletBinding()] param([string]$Name)
    $c = Get-ClusterState
    if ($Name -and $Name -ne $c.Name -and $c.Nodes -notcontains $Name) { throw "The cluster '$Name' was not found." }
    [pscustomobject]@{ Name = $c.Name }
}

function Get-ClusterNode {
    [CmdletBinding()] param([string]$Cluster)
    foreach ($n in (Get-ClusterState).Nodes) { [pscustomobject]@{ Name = $n; State = 'Up' } }
}

function Get-ClusterSharedVolume {
    [CmdletBinding()] param([string]$Cluster)
    $i = 0
    foreach ($v in (Get-ClusterState).Csvs) {
        $i++
        [pscustomobject]@{
            Name = "Cluster Disk $i"
            SharedVolumeInfo = @([pscustomobject]@{ FriendlyVolumeName = $v.Path; Partition = [pscustomobject]@{ FreeSpace = [long]$v.FreeBytes; Size = [long]$v.SizeBytes } })
        }
    }
}

# A VM's cluster role lives in its stand-in file (vms/<name>.json): OwnerNode, Owners.
function Get-RoleFile([string]$Name) {
    $f = Join-Path $env:BRAVEVAN_STANDIN_HYPERV 'vms' "$Name.json"
    if (-not (Test-Path -LiteralPath $f)) { throw "The cluster group '$Name' was not found." }
    return $f
}

function Update-Role([string]$Name, [hashtable]$Set) {
    $f = Get-RoleFile $Name
    $vm = Get-Content -Raw -LiteralPath $f | ConvertFrom-Json -AsHashtable
    foreach ($k in $Set.Keys) { $vm[$k] = $Set[$k] }
    $vm | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath $f
}

function Get-Role([string]$Name) {
    $vm = Get-Content -Raw -LiteralPath (Get-RoleFile $Name) | ConvertFrom-Json
    if (-not $vm.PSObject.Properties['OwnerNode'] -or -not $vm.OwnerNode) { throw "The cluster group '$Name' was not found." }
    return $vm
}

function Add-ClusterVirtualMachineRole {
    [CmdletBinding()] param([string]$VMName, [string]$Cluster)
    $c = Get-ClusterState
    $vm = Get-Content -Raw -LiteralPath (Get-RoleFile $VMName) | ConvertFrom-Json
    if ($vm.PSObject.Properties['OwnerNode'] -and $vm.OwnerNode) { throw "The virtual machine '$VMName' is already clustered." }
    Update-Role $VMName @{ OwnerNode = $c.Nodes[0]; Owners = @() }
    [pscustomobject]@{ Name = $VMName; OwnerNode = $c.Nodes[0]; State = 'Offline' }
}

function Get-ClusterGroup {
    [CmdletBinding()] param([string]$Cluster, [string]$Name)
    try { $vm = Get-Role $Name } catch { Write-Error $_.Exception.Message; return }
    [pscustomobject]@{ Name = $Name; OwnerNode = $vm.OwnerNode }
}

function Assert-Node([string]$Node) {
    if ((Get-ClusterState).Nodes -notcontains $Node) { throw "The node '$Node' is not a member of the cluster." }
}

function Set-ClusterOwnerNode {
    [CmdletBinding()] param([string]$Group, [string[]]$Owners, [string]$Cluster)
    Get-Role $Group | Out-Null
    foreach ($o in $Owners) { Assert-Node $o }
    Update-Role $Group @{ Owners = $Owners }
}

function Move-ClusterVirtualMachineRole {
    [CmdletBinding()] param([string]$Name, [string]$Node, [string]$MigrationType, [string]$Cluster)
    Get-Role $Name | Out-Null
    Assert-Node $Node
    Update-Role $Name @{ OwnerNode = $Node }
}

function Remove-ClusterGroup {
    [CmdletBinding()] param([string]$Cluster, [string]$Name, [switch]$RemoveResources, [switch]$Force)
    Get-Role $Name | Out-Null
    Update-Role $Name @{ OwnerNode = $null; Owners = @() }
}
