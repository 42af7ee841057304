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
