# Stand-in for govc and the VMware ESXi host behind it, so the engine runs here without one.
# Production runs the real govc.exe against a real host. The host is the folder named by
# $env:BRAVEVAN_STANDIN_ESXI: esxi.json (Host, User, Password, Power: VM name -> power state,
# Disconnected: VM name -> card names) and <datastore>/<vm folder>/ holding .vmx and .vmdk files.
# Only the commands and flags the engine calls; failures in govc's words, exit code 1.

$root = $env:BRAVEVAN_STANDIN_ESXI
$stateFile = Join-Path $root 'esxi.json'
$state = Get-Content -Raw -LiteralPath $stateFile | ConvertFrom-Json -AsHashtable
foreach ($k in 'Power', 'Disconnected') { if (-not $state[$k]) { $state[$k] = @{} } }

function Fail([string]$Message) {
    Write-Error $Message -ErrorAction Continue
    exit 1
}

function Save { $state | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath $stateFile }

# Every VM: its name (displayName), datastore, folder and parsed .vmx.
function Get-Vms {
    foreach ($ds in Get-ChildItem -LiteralPath $root -Directory) {
        foreach ($vmx in Get-ChildItem -LiteralPath $ds.FullName -Recurse -Filter *.vmx) {
            $keys = @{}
            foreach ($line in Get-Content -LiteralPath $vmx.FullName) {
                if ($line -match '^\s*([^=]+?)\s*=\s*"(.*)"\s*$') { $keys[$Matches[1].ToLowerInvariant()] = $Matches[2] }
            }
            $rel = [System.IO.Path]::GetRelativePath($ds.FullName, $vmx.FullName) -replace '\\', '/'
            [pscustomobject]@{ Name = $keys['displayname']; Datastore = $ds.Name; VmxPath = "[$($ds.Name)] $rel"; Dir = $vmx.DirectoryName; Keys = $keys }
        }
    }
}

function Find-Vm([string]$Name) {
    $leaf = $Name -replace '^.*/', ''
    $vm = Get-Vms | Where-Object Name -eq $leaf | Select-Object -First 1
    if (-not $vm) { Fail "vm '$Name' not found" }
    return $vm
}

# The value after a flag, taken out of the remaining arguments.
function Get-Flag([string]$Flag) {
    $i = $script:rest.IndexOf($Flag)
    if ($i -lt 0) { return $null }
    $v = $script:rest[$i + 1]
    $script:rest.RemoveRange($i, 2)
    return $v
}

# The session: GOVC_URL's host and the credentials must match the host's.
$url = [uri]$env:GOVC_URL
if ($url.Host -ne $state.Host) {
    Fail ('Post "https://{0}:{1}/sdk": dial tcp: lookup {0}: no such host' -f $url.Host, $url.Port)
}
if ($env:GOVC_USERNAME -ne $state.User -or $env:GOVC_PASSWORD -ne $state.Password) {
    Fail 'ServerFaultCode: Cannot complete login due to an incorrect user name or password.'
}

$command = $args[0]
$script:rest = [System.Collections.Generic.List[string]]@($args | Select-Object -Skip 1)
switch ($command) {
    'find' {
        foreach ($vm in Get-Vms) { "/ha-datacenter/vm/$($vm.Name)" }
    }
    'vm.info' {
        $rest = @($script:rest | Where-Object { $_ -ne '-json' })
        $list = foreach ($n in $rest) {
            $vm = Find-Vm $n
            $power = if ($state.Power[$vm.Name]) { $state.Power[$vm.Name] } else { 'poweredOff' }
            [ordered]@{
                name    = $vm.Name
                config  = @{ files = @{ vmPathName = $vm.VmxPath } }
                runtime = @{ powerState = $power }
                guest   = @{ toolsRunningStatus = $(if ($power -eq 'poweredOn') { 'guestToolsRunning' } else { 'guestToolsNotRunning' }) }
                summary = @{ storage = @{ committed = (Get-ChildItem -LiteralPath $vm.Dir -File | Measure-Object Length -Sum).Sum } }
            }
        }
        @{ virtualMachines = @($list) } | ConvertTo-Json -Depth 6
    }
    'datastore.download' {
        $ds = Get-Flag '-ds'
        $src = Join-Path $root $ds $script:rest[0]
        if (-not (Test-Path -LiteralPath $src -PathType Leaf)) { Fail "File [$ds] $($script:rest[0]) was not found" }
        if ($script:rest[1] -eq '-') { Get-Content -LiteralPath $src }
        else { Copy-Item -LiteralPath $src -Destination $script:rest[1] -Force }
    }
    'vm.power' {
        $off = $script:rest -contains '-off'
        $vm = Find-Vm ($script:rest | Where-Object { $_ -notlike '-*' } | Select-Object -Last 1)
        $state.Power[$vm.Name] = if ($off) { 'poweredOff' } else { 'poweredOn' }
        Save
    }
    'device.ls' {
        $vm = Find-Vm (Get-Flag '-vm')
        $types = @{ vmxnet3 = 'VirtualVmxnet3'; e1000 = 'VirtualE1000'; e1000e = 'VirtualE1000e' }
        foreach ($k in $vm.Keys.Keys | Sort-Object) {
            if ($k -match '^ethernet(\d+)\.present$' -and $vm.Keys[$k] -eq 'TRUE') {
                $n = $Matches[1]
                $type = $types[$vm.Keys["ethernet$n.virtualdev"]]
                '{0,-14} {1,-16} {2}' -f "ethernet-$n", $(if ($type) { $type } else { 'VirtualPCNet32' }), $vm.Keys["ethernet$n.networkname"]
            }
        }
    }
    { $_ -in 'device.connect', 'device.disconnect' } {
        $vm = Find-Vm (Get-Flag '-vm')
        $off = [System.Collections.Generic.List[string]]@($state.Disconnected[$vm.Name] | Where-Object { $_ })
        foreach ($d in $script:rest) {
            if ($vm.Keys["$($d -replace '-', '').present"] -ne 'TRUE') { Fail "device '$d' not found" }
            if ($command -eq 'device.disconnect') { if (-not $off.Contains($d)) { $off.Add($d) } } else { [void]$off.Remove($d) }
        }
        $state.Disconnected[$vm.Name] = @($off)
        Save
    }
    default { Fail "govc: unknown command '$command'" }
}
exit 0
