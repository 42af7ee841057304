# TorleRel migration engine. PowerShellHost runs this script once in its runspace; the window
# then calls the Invoke-Bravevan* / Get-Bravevan* functions by name. Progress goes out as
# Information records "LEVEL<TAB>message"; a failure throws.

function Write-BvLog([string]$Level, [string]$Message) {
    Write-Information ("{0}`t{1}" -f $Level, $Message)
}

# The tool the window points at (beside the exe), else the same name on PATH.
function Get-BvTool([string]$Configured, [string]$Name) {
    if ($Configured -and (Test-Path -LiteralPath $Configured -PathType Leaf)) { return $Configured }
    return $Name
}

# Runs govc; returns its standard output lines, or throws with govc's own error text.
function Invoke-BvGovc {
    $govc = Get-BvTool $env:BRAVEVAN_GOVC 'govc'
    $ErrorActionPreference = 'Continue'
    $errors = [System.Collections.Generic.List[string]]::new()
    $global:LASTEXITCODE = 0
    $out = @(& $govc @args 2>&1 | ForEach-Object {
        if ($_ -is [System.Management.Automation.ErrorRecord]) { $errors.Add("$_") } else { "$_" }
    })
    if ($LASTEXITCODE -ne 0) {
        throw ("govc {0}: {1}" -f $args[0], (($errors + $out | Where-Object { $_ }) -join ' '))
    }
    return $out
}

function Test-BvLocal([string]$Name) {
    return (-not $Name) -or $Name -eq '.' -or $Name -eq 'localhost' -or $Name -eq '127.0.0.1' -or
        $Name -eq [Environment]::MachineName
}

# -ComputerName/-Credential for the Hyper-V cmdlets; nothing for this machine.
function Get-BvHvArgs([string]$ComputerName, [string]$User, [string]$Password) {
    $a = @{}
    if (-not (Test-BvLocal $ComputerName)) {
        $a.ComputerName = $ComputerName
        if ($User) {
            $a.Credential = [pscredential]::new($User, (ConvertTo-SecureString ([string]$Password) -AsPlainText -Force))
        }
    }
    return $a
}

function Get-BvCluster([hashtable]$Hv) {
    try {
        if ($Hv.ComputerName) { return Get-Cluster -Name $Hv.ComputerName -ErrorAction Stop }
        return Get-Cluster -ErrorAction Stop
    } catch {
        return $null
    }
}

# ---------------------------------------------------------------- parsers (live and offline)

# .vmx: key = "value" lines; keys in lower case.
function ConvertFrom-BvVmx([string]$Text) {
    $map = @{}
    foreach ($line in ($Text -split "`r?`n")) {
        if ($line -match '^\s*([^#=\s][^=]*?)\s*=\s*"?(.*?)"?\s*$') { $map[$Matches[1].ToLowerInvariant()] = $Matches[2] }
    }
    return $map
}

# A .vmdk descriptor's text: createType, its extents (sectors, type, file) and a snapshot's parent.
function ConvertFrom-BvVmdkDescriptor([string]$Text) {
    $d = [pscustomobject]@{ CreateType = ''; Extents = @(); SizeBytes = [long]0; Parent = '' }
    foreach ($line in ($Text -split "`r?`n")) {
        if ($line -match '^\s*createType\s*=\s*"?([^"]*)"?') { $d.CreateType = $Matches[1] }
        elseif ($line -match '^\s*parentFileNameHint\s*=\s*"?([^"]*)"?') { $d.Parent = $Matches[1] }
        elseif ($line -match '^\s*(RW|RDONLY|NOACCESS)\s+(\d+)\s+(\w+)(?:\s+"([^"]*)")?') {
            $d.Extents += [pscustomobject]@{ Sectors = [long]$Matches[2]; Type = $Matches[3]; File = $Matches[4] }
            $d.SizeBytes += [long]$Matches[2] * 512
        }
    }
    return $d
}

# A local .vmdk: a text descriptor, or a sparse file (KDMV header) with the descriptor inside.
function Read-BvVmdk([string]$Path) {
    $fs = [System.IO.File]::OpenRead($Path)
    try {
        $br = [System.IO.BinaryReader]::new($fs)
        if ($fs.Length -ge 512 -and $br.ReadUInt32() -eq 0x564D444B) {
            $fs.Position = 12; $capacity = $br.ReadUInt64()
            $fs.Position = 28; $descOffset = $br.ReadUInt64(); $descSize = $br.ReadUInt64()
            $text = ''
            if ($descOffset -gt 0 -and $descSize -gt 0) {
                $fs.Position = [long]$descOffset * 512
                $text = [System.Text.Encoding]::ASCII.GetString($br.ReadBytes([int]$descSize * 512)).TrimEnd([char]0)
            }
            $d = ConvertFrom-BvVmdkDescriptor $text
            $d.SizeBytes = [long]$capacity * 512
            $d.Extents = @()
            return $d
        }
        # A large file with no header is a raw extent, not a descriptor.
        if ($fs.Length -gt 1MB) { return ConvertFrom-BvVmdkDescriptor '' }
    } finally { $fs.Dispose() }
    return ConvertFrom-BvVmdkDescriptor ([System.IO.File]::ReadAllText($Path))
}

function Get-BvAttr($Node, [string]$LocalName) {
    foreach ($a in $Node.Attributes) { if ($a.LocalName -eq $LocalName) { return $a.Value } }
    return $null
}

function Get-BvChild($Node, [string]$LocalName) {
    foreach ($c in $Node.ChildNodes) { if ($c.LocalName -eq $LocalName) { return $c.InnerText } }
    return $null
}

# "byte * 2^20" and the like, as a byte multiplier.
function Get-BvUnits([string]$Units) {
    if ($Units -match '2\s*\^\s*(\d+)') { return [math]::Pow(2, [int]$Matches[1]) }
    switch -regex ($Units) { '^(KB|kilo)' { return 1KB } '^(MB|mega)' { return 1MB } '^(GB|giga)' { return 1GB } }
    return 1
}

# The hardware read from one source, whatever its format.
function New-BvFacts {
    return [pscustomobject]@{
        Name = ''; Os = ''; Firmware = 'bios'; Controller = ''; Tools = 'n/a (offline)'; State = 'offline'
        Cpu = 1; MemMB = 0; Networks = @(); Disks = @(); ActualBytes = [long]-1
    }
}

# One disk: where it is, whether it was found, its size and createType.
function New-BvDisk([string]$File, [bool]$Exists, [long]$SizeBytes, [long]$UsedBytes, [string]$CreateType) {
    return [pscustomobject]@{ File = $File; Exists = $Exists; SizeBytes = $SizeBytes; UsedBytes = $UsedBytes; CreateType = $CreateType }
}

# The VM facts of a .vmx; $ReadDisk maps a disk file name to a disk object.
function Get-BvVmxFacts([string]$Text, [scriptblock]$ReadDisk) {
    $v = ConvertFrom-BvVmx $Text
    $f = New-BvFacts
    $f.Name = $v['displayname']
    $f.Os = $v['guestos']
    if ($v['firmware'] -eq 'efi') { $f.Firmware = 'efi' }
    if ($v['numvcpus']) { $f.Cpu = [int]$v['numvcpus'] }
    if ($v['memsize']) { $f.MemMB = [int]$v['memsize'] }
    foreach ($bus in 'scsi0', 'sata0', 'nvme0', 'ide0') {
        if ($v["$bus.present"] -eq 'TRUE' -or $v["$bus.virtualdev"]) {
            $f.Controller = if ($v["$bus.virtualdev"]) { $v["$bus.virtualdev"] } else { $bus -replace '\d+$', '' }
            break
        }
    }
    $order = @{ scsi = 0; nvme = 1; sata = 2; ide = 3 }
    $slots = foreach ($k in $v.Keys) {
        if ($k -match '^(scsi|sata|nvme|ide)(\d+):(\d+)\.filename$') {
            $rank = $order[$Matches[1]] * 10000 + [int]$Matches[2] * 100 + [int]$Matches[3]
            $slot = $k -replace '\.filename$', ''
            if ($v[$k] -notmatch '\.vmdk$' -or $v["$slot.present"] -eq 'FALSE' -or $v["$slot.devicetype"] -match 'cdrom') { continue }
            [pscustomobject]@{ Rank = $rank; File = $v[$k] }
        }
    }
    $f.Disks = @($slots | Sort-Object Rank | ForEach-Object { & $ReadDisk $_.File })
    $nics = foreach ($k in $v.Keys) {
        if ($k -match '^ethernet(\d+)\.present$' -and $v[$k] -eq 'TRUE') {
            [pscustomobject]@{ N = [int]$Matches[1]; Net = $v["ethernet$($Matches[1]).networkname"] }
        }
    }
    $f.Networks = @($nics | Sort-Object N | ForEach-Object { $_.Net } | Where-Object { $_ } | Select-Object -Unique)
    return $f
}

# The VM facts of each VirtualSystem of an .ovf; $DiskPath maps a File href to a disk location.
function Get-BvOvfFacts([string]$Text, [scriptblock]$ReadDisk) {
    $xml = [xml]$Text
    $files = @{}
    foreach ($n in $xml.SelectNodes("//*[local-name()='References']/*[local-name()='File']")) {
        $files[(Get-BvAttr $n 'id')] = [pscustomobject]@{ Href = (Get-BvAttr $n 'href'); Size = (Get-BvAttr $n 'size') }
    }
    $disks = @{}
    foreach ($n in $xml.SelectNodes("//*[local-name()='DiskSection']/*[local-name()='Disk']")) {
        $cap = [double](Get-BvAttr $n 'capacity') * (Get-BvUnits (Get-BvAttr $n 'capacityAllocationUnits'))
        $disks[(Get-BvAttr $n 'diskId')] = [pscustomobject]@{ Capacity = [long]$cap; File = $files[(Get-BvAttr $n 'fileRef')]; Populated = (Get-BvAttr $n 'populatedSize') }
    }
    foreach ($vs in $xml.SelectNodes("//*[local-name()='VirtualSystem']")) {
        $f = New-BvFacts
        $f.Name = Get-BvChild $vs 'Name'
        if (-not $f.Name) { $f.Name = Get-BvAttr $vs 'id' }
        $os = $vs.SelectSingleNode(".//*[local-name()='OperatingSystemSection']")
        if ($os) { $f.Os = Get-BvAttr $os 'osType'; if (-not $f.Os) { $f.Os = Get-BvChild $os 'Description' } }
        foreach ($c in $vs.SelectNodes(".//*[local-name()='Config']")) {
            if ((Get-BvAttr $c 'key') -eq 'firmware' -and (Get-BvAttr $c 'value') -eq 'efi') { $f.Firmware = 'efi' }
        }
        $nets = @(); $diskList = @()
        foreach ($item in $vs.SelectNodes(".//*[local-name()='VirtualHardwareSection']/*[local-name()='Item' or local-name()='StorageItem' or local-name()='EthernetPortItem']")) {
            switch ([int](Get-BvChild $item 'ResourceType')) {
                3 { $f.Cpu = [int](Get-BvChild $item 'VirtualQuantity') }
                4 { $f.MemMB = [int]([double](Get-BvChild $item 'VirtualQuantity') * (Get-BvUnits (Get-BvChild $item 'AllocationUnits')) / 1MB) }
                { $_ -in 5, 6, 20 } {
                    if (-not $f.Controller) {
                        $sub = Get-BvChild $item 'ResourceSubType'
                        $f.Controller = if ($sub) { $sub } else { @{ 5 = 'ide'; 6 = 'scsi'; 20 = 'sata' }[$_] }
                    }
                }
                10 { $nets += Get-BvChild $item 'Connection' }
                17 {
                    $res = Get-BvChild $item 'HostResource'
                    $disk = $disks[($res -replace '^.*/', '')]
                    if ($disk -and $disk.File) { $diskList += & $ReadDisk $disk }
                }
            }
        }
        $f.Networks = @($nets | Where-Object { $_ } | Select-Object -Unique)
        $f.Disks = $diskList
        $f
    }
}

# The VM object the window reads (VmRow's names), with one readiness rule set.
function ConvertTo-BvVm($Facts) {
    $blocked = @(); $warn = @()
    if ($Facts.Disks.Count -eq 0) { $blocked += 'no disk found' }
    foreach ($d in $Facts.Disks) {
        if (-not $d.Exists) { $blocked += "disk missing: $($d.File)" }
        elseif ($d.File -match '-\d{6}\.vmdk$' -or $d.CreateType -in 'vmfsSparse', 'seSparse') { $warn += "snapshot disk: $($d.File) (consolidate snapshots first)" }
    }
    if ($Facts.State -eq 'poweredOn') { $warn += 'source is powered on (power it off for a consistent copy)' }
    $size = ($Facts.Disks | Measure-Object SizeBytes -Sum).Sum
    $used = if ($Facts.ActualBytes -ge 0) { $Facts.ActualBytes } else { ($Facts.Disks | Measure-Object UsedBytes -Sum).Sum }
    $types = @($Facts.Disks | ForEach-Object CreateType | Where-Object { $_ } | Select-Object -Unique)
    [pscustomobject]@{
        Name           = $Facts.Name
        Os             = $Facts.Os
        Firmware       = $Facts.Firmware
        Controller     = $Facts.Controller
        Disk           = "$($Facts.Disks.Count) x vmdk" + $(if ($types) { ' (' + ($types -join ', ') + ')' } else { '' })
        Tools          = $Facts.Tools
        Readiness      = if ($blocked) { 'Blocked' } elseif ($warn) { 'Warning' } else { 'Ready' }
        SizeGB         = [math]::Round([double]$size / 1GB, 2)
        ActualGB       = [math]::Round([double]$used / 1GB, 2)
        Reason         = (@($blocked) + @($warn)) -join '; '
        TargetGen      = if ($Facts.Firmware -eq 'efi') { 2 } else { 1 }
        State          = $Facts.State
        DiskFiles      = [string[]]@($Facts.Disks | ForEach-Object File)
        Cpu            = $Facts.Cpu
        MemGB          = [math]::Round($Facts.MemMB / 1024, 2)
        SourceNetworks = [string[]]@($Facts.Networks)
    }
}

# ---------------------------------------------------------------- offline sources

function Read-BvLocalDisk([string]$Path) {
    if (-not (Test-Path -LiteralPath $Path -PathType Leaf)) { return New-BvDisk $Path $false 0 0 '' }
    $d = Read-BvVmdk $Path
    $dir = Split-Path -Parent $Path
    $used = (Get-Item -LiteralPath $Path).Length
    $ok = $true
    foreach ($e in $d.Extents) {
        if (-not $e.File) { continue }
        $ep = Join-Path $dir $e.File
        if (Test-Path -LiteralPath $ep -PathType Leaf) { $used += (Get-Item -LiteralPath $ep).Length } else { $ok = $false }
    }
    return New-BvDisk $Path $ok $d.SizeBytes $used $d.CreateType
}

function Read-BvOva([string]$Path) {
    $members = @{}; $ovfText = $null
    $stream = [System.IO.File]::OpenRead($Path)
    try {
        $tar = [System.Formats.Tar.TarReader]::new($stream)
        while ($null -ne ($entry = $tar.GetNextEntry())) {
            $members[$entry.Name] = $entry.Length
            if ($entry.Name -match '\.ovf$' -and -not $ovfText) { $ovfText = [System.IO.StreamReader]::new($entry.DataStream).ReadToEnd() }
        }
    } finally { $stream.Dispose() }
    if (-not $ovfText) { Write-Warning "no .ovf inside $Path"; return }
    $reader = {
        param($disk)
        $name = $disk.File.Href
        $len = if ($members.ContainsKey($name)) { $members[$name] } else { 0 }
        New-BvDisk "$Path/$name" $members.ContainsKey($name) $disk.Capacity $(if ($disk.Populated) { [long]$disk.Populated } else { $len }) 'streamOptimized'
    }.GetNewClosure()
    Get-BvOvfFacts $ovfText $reader
}

function Read-BvOfflinePath([string]$Path, [bool]$Recurse) {
    $item = Get-Item -LiteralPath $Path -ErrorAction Stop
    $files = if ($item.PSIsContainer) { @(Get-ChildItem -LiteralPath $Path -File -Recurse:$Recurse) } else { @($item) }
    $listed = [System.Collections.Generic.HashSet[string]]::new([StringComparer]::OrdinalIgnoreCase)
    foreach ($f in $files | Where-Object { $_.Extension -eq '.vmdk' }) { foreach ($e in (Get-BvExtentPaths $f.FullName)) { [void]$listed.Add($e) } }
    $facts = @()
    foreach ($f in $files | Where-Object { $_.Extension -in '.vmx', '.ovf', '.ova' }) {
        $dir = $f.DirectoryName
        switch ($f.Extension.ToLowerInvariant()) {
            '.vmx' {
                $reader = { param($name) Read-BvLocalDisk $(if ([System.IO.Path]::IsPathRooted($name)) { $name } else { Join-Path $dir $name }) }.GetNewClosure()
                $facts += Get-BvVmxFacts ([System.IO.File]::ReadAllText($f.FullName)) $reader
            }
            '.ovf' {
                $reader = {
                    param($disk)
                    $d = Read-BvLocalDisk (Join-Path $dir $disk.File.Href)
                    $d.SizeBytes = $disk.Capacity
                    $d
                }.GetNewClosure()
                $facts += Get-BvOvfFacts ([System.IO.File]::ReadAllText($f.FullName)) $reader
            }
            '.ova' { $facts += Read-BvOva $f.FullName }
        }
    }
    foreach ($x in $facts) { foreach ($d in $x.Disks) { [void]$listed.Add($d.File) } }
    # A disk that no .vmx/.ovf lists, and that is no other disk's extent or parent, is a VM of its own.
    foreach ($f in $files | Where-Object { $_.Extension -eq '.vmdk' -and -not $listed.Contains($_.FullName) }) {
        $d = Read-BvLocalDisk $f.FullName
        if (-not $d.SizeBytes) { continue }
        $x = New-BvFacts
        $x.Name = $f.BaseName
        $x.Disks = @($d)
        $facts += $x
    }
    $facts
}

function Get-BvExtentPaths([string]$Path) {
    if (-not (Test-Path -LiteralPath $Path -PathType Leaf) -or $Path -notmatch '\.vmdk$') { return @() }
    $dir = Split-Path -Parent $Path
    $d = Read-BvVmdk $Path
    return @(@($d.Extents | ForEach-Object File) + $d.Parent | Where-Object { $_ } | ForEach-Object { [System.IO.Path]::Combine($dir, $_) })
}

function Invoke-BravevanScanOffline {
    param([Parameter(Mandatory)][string]$Path)
    Write-BvLog INFO "scanning $Path"
    foreach ($f in (Read-BvOfflinePath $Path $true)) { ConvertTo-BvVm $f }
}

# ---------------------------------------------------------------- live sources (ESXi through govc)

# "[datastore] dir/file" as its datastore and path.
function Split-BvDsPath([string]$DsPath) {
    if ($DsPath -notmatch '^\[([^\]]+)\]\s*(.*)$') { throw "not a datastore path: $DsPath" }
    return [pscustomobject]@{ Datastore = $Matches[1]; Path = $Matches[2] }
}

function Read-BvDsText([string]$DsPath) {
    $p = Split-BvDsPath $DsPath
    return (Invoke-BvGovc datastore.download -ds $p.Datastore $p.Path -) -join "`n"
}

# A disk named in a .vmx as a datastore path: relative to the VM folder, or /vmfs/volumes/<ds>/...
function Resolve-BvDsDisk([string]$Name, [string]$Datastore, [string]$Dir) {
    if ($Name -match '^/vmfs/volumes/([^/]+)/(.*)$') { return "[$($Matches[1])] $($Matches[2])" }
    if ($Name -match '^\[') { return $Name }
    return "[$Datastore] " + $(if ($Dir) { "$Dir/$Name" } else { $Name })
}

function Read-BvLiveDisk([string]$DsPath) {
    try { $d = ConvertFrom-BvVmdkDescriptor (Read-BvDsText $DsPath) }
    catch { return New-BvDisk $DsPath $false 0 0 '' }
    return New-BvDisk $DsPath $true $d.SizeBytes 0 $d.CreateType
}

# Every VM of the connected host (or the one named), read from vm.info and its .vmx.
function Get-BvLiveFacts([string]$Name) {
    [string[]]$paths = if ($Name) { $Name } else { Invoke-BvGovc find / -type m | Where-Object { $_ } }
    if (-not $paths) { return }
    $info = (Invoke-BvGovc vm.info -json @paths) -join "`n" | ConvertFrom-Json
    foreach ($vm in $info.virtualMachines) {
        $vmx = Split-BvDsPath $vm.config.files.vmPathName
        $ds = $vmx.Datastore
        $dir = $vmx.Path -replace '/?[^/]*$', ''
        $reader = { param($n) Read-BvLiveDisk (Resolve-BvDsDisk $n $ds $dir) }.GetNewClosure()
        $f = Get-BvVmxFacts (Read-BvDsText $vm.config.files.vmPathName) $reader
        if (-not $f.Name) { $f.Name = $vm.name }
        $f.State = $vm.runtime.powerState
        $f.Tools = $vm.guest.toolsRunningStatus
        if ($null -ne $vm.summary.storage.committed) { $f.ActualBytes = [long]$vm.summary.storage.committed }
        $f
    }
}

function Invoke-BravevanConnect {
    param([Parameter(Mandatory)][string]$Server, [int]$Port = 443, [Parameter(Mandatory)][pscredential]$Credential)
    $env:GOVC_URL = "https://${Server}:$Port/sdk"
    $env:GOVC_USERNAME = $Credential.UserName
    $env:GOVC_PASSWORD = $Credential.GetNetworkCredential().Password
    $env:GOVC_INSECURE = '1'
    Write-BvLog INFO "connecting to ${Server}:$Port"
    $n = 0
    foreach ($f in (Get-BvLiveFacts)) { $n++; ConvertTo-BvVm $f }
    Write-BvLog OK "$n VM(s) found on $Server"
}

# ---------------------------------------------------------------- the target Hyper-V host

function Get-BravevanHvInfo {
    param([string]$ComputerName, [string]$User, [string]$Password)
    $hv = Get-BvHvArgs $ComputerName $User $Password
    $h = Get-VMHost @hv -ErrorAction Stop
    [pscustomobject]@{ VhdxPath = $h.VirtualHardDiskPath; Switches = [string[]]@(Get-VMSwitch @hv | ForEach-Object Name) }
}

function Get-BravevanClusterInfo {
    param([string]$ComputerName, [string]$User, [string]$Password)
    $cl = Get-BvCluster (Get-BvHvArgs $ComputerName $User $Password)
    if (-not $cl) {
        return [pscustomobject]@{ Clustered = $false; ClusterName = ''; Nodes = [string[]]@(); Csvs = [string[]]@(); CsvDetail = [string[]]@() }
    }
    $csvs = @(); $detail = @()
    foreach ($v in Get-ClusterSharedVolume -Cluster $cl.Name) {
        foreach ($i in $v.SharedVolumeInfo) {
            $csvs += $i.FriendlyVolumeName
            $detail += [string]::Format([cultureinfo]::InvariantCulture, '{0}|{1:0.##}|{2:0.##}', $i.FriendlyVolumeName, $i.Partition.FreeSpace / 1GB, $i.Partition.Size / 1GB)
        }
    }
    [pscustomobject]@{
        Clustered = $true; ClusterName = $cl.Name
        Nodes = [string[]]@(Get-ClusterNode -Cluster $cl.Name | ForEach-Object Name)
        Csvs = [string[]]$csvs; CsvDetail = [string[]]$detail
    }
}

function Get-BravevanMemoryInfo {
    param([string]$ComputerName, [string]$User, [string]$Password)
    $hv = Get-BvHvArgs $ComputerName $User $Password
    $cl = Get-BvCluster $hv
    $targets = @($hv)
    if ($cl) {
        $targets = @(Get-ClusterNode -Cluster $cl.Name | ForEach-Object {
            $t = @{ ComputerName = $_.Name }
            if ($hv.Credential) { $t.Credential = $hv.Credential }
            $t
        })
    }
    foreach ($t in $targets) {
        $numa = @(Get-VMHostNumaNode @t -ErrorAction Stop)
        [pscustomobject]@{
            Node    = $numa[0].ComputerName
            FreeGB  = [math]::Round(($numa | Measure-Object MemoryAvailable -Sum).Sum / 1024, 1)
            TotalGB = [math]::Round(($numa | Measure-Object MemoryTotal -Sum).Sum / 1024, 1)
        }
    }
}

# ---------------------------------------------------------------- migrate and roll back

# Where the host's file lies for this machine: the same path, or the admin share of a remote host.
function Get-BvHostFsPath([string]$HostPath, [hashtable]$Hv) {
    if (-not $Hv.ComputerName) { return $HostPath }
    return '\\' + $Hv.ComputerName + '\' + ($HostPath -replace '^([A-Za-z]):', '$1$')
}

# An admin-share session with the host's credentials, for the copy and the clean-up.
function Connect-BvHostShare([string]$HostPath, [hashtable]$Hv) {
    if (-not $Hv.ComputerName -or -not $Hv.Credential) { return }
    $share = '\\' + $Hv.ComputerName + '\' + ($HostPath.Substring(0, 1) + '$')
    if (-not (Get-PSDrive | Where-Object { $_.Root -eq $share })) {
        New-PSDrive -Name ('bv' + [guid]::NewGuid().ToString('N').Substring(0, 8)) -PSProvider FileSystem -Root $share -Credential $Hv.Credential -Scope Global -ErrorAction Stop | Out-Null
    }
}

# The source VM as read by scan or connect, for its networks.
function Get-BvSourceVm([string]$VmName, [string]$DiskFile) {
    if ($DiskFile.StartsWith('[')) { $facts = @(Get-BvLiveFacts $VmName) }
    elseif ($DiskFile -match '^(.*\.ova)/') { $facts = @(Read-BvOfflinePath $Matches[1] $false) }
    else { $facts = @(Read-BvOfflinePath (Split-Path -Parent $DiskFile) $false) }
    $match = @($facts | Where-Object { $_.Disks.Count -and $_.Disks[0].File -eq $DiskFile })
    if (-not $match) { $match = @($facts | Where-Object Name -eq $VmName) }
    return $match | Select-Object -First 1
}

# Brings one source disk into the work folder (or reads a local one in place); returns its path.
function Get-BvStagedDisk([string]$DiskFile, [string]$Work, [string]$VmName, [string]$Kind) {
    if ($DiskFile.StartsWith('[')) {
        $p = Split-BvDsPath $DiskFile
        $dir = $p.Path -replace '/?[^/]*$', ''
        $local = Join-Path $Work ($p.Path -replace '^.*/', '')
        Invoke-BvGovc datastore.download -ds $p.Datastore $p.Path $local | Out-Null
        foreach ($e in (Read-BvVmdk $local).Extents | Where-Object File) {
            $dest = Join-Path $Work $e.File
            Write-BvLog COPYINFO ("{0}`t{1}`t{2}`t{3}" -f $dest, ($e.Sectors * 512), $VmName, $Kind)
            Invoke-BvGovc datastore.download -ds $p.Datastore $(if ($dir) { "$dir/$($e.File)" } else { $e.File }) $dest | Out-Null
        }
        return $local
    }
    if ($DiskFile -match '^(.*\.ova)/(.+)$') {
        $ova = $Matches[1]; $member = $Matches[2]
        $local = Join-Path $Work $member
        if (-not (Test-Path -LiteralPath $local)) {
            Write-BvLog EXPORTINFO ("{0}`t{1}`t{2}" -f $Work, (Get-Item -LiteralPath $ova).Length, $VmName)
            [System.Formats.Tar.TarFile]::ExtractToDirectory($ova, $Work, $true)
        }
        return $local
    }
    if (-not (Test-Path -LiteralPath $DiskFile -PathType Leaf)) { throw "source disk not found: $DiskFile" }
    return $DiskFile
}

# qemu-img convert to VHDX, reporting its percentage; the bar's convert band is $From to $To.
function Convert-BvDisk([string]$Source, [string]$Target, [string]$Subformat, [double]$From, [double]$To) {
    $qemu = Get-BvTool $env:BRAVEVAN_QEMU 'qemu-img'
    $ErrorActionPreference = 'Continue'
    $last = -1; $messages = @()
    $global:LASTEXITCODE = 0
    & $qemu convert -p -f vmdk -O vhdx -o "subformat=$Subformat" $Source $Target 2>&1 | ForEach-Object {
        $text = "$_"
        $found = [regex]::Matches($text, '\((\d+(?:\.\d+)?)/100%\)')
        if ($found.Count -eq 0) { if ($text.Trim()) { $messages += $text.Trim() }; return }
        $pct = [int][math]::Floor([double]::Parse($found[$found.Count - 1].Groups[1].Value, [cultureinfo]::InvariantCulture))
        if ($pct -ne $last) {
            $last = $pct
            Write-BvLog CONVERTINFO $pct
            Write-BvLog PROGRESS ([int]($From + ($To - $From) * $pct / 100))
        }
    }
    if ($LASTEXITCODE -ne 0) { throw "qemu-img convert failed for ${Source}: $($messages -join ' ')" }
}

# Compares the source disk with the VHDX made from it, sector by sector.
function Test-BvDiskCopy([string]$Source, [string]$Target) {
    $qemu = Get-BvTool $env:BRAVEVAN_QEMU 'qemu-img'
    $ErrorActionPreference = 'Continue'
    $global:LASTEXITCODE = 0
    $out = (& $qemu compare -f vmdk -F vhdx $Source $Target 2>&1 | ForEach-Object { "$_" }) -join ' '
    if ($LASTEXITCODE -eq 0) { Write-BvLog INFO "integrity check passed: $([System.IO.Path]::GetFileName($Target)) matches its source ($out)" }
    else { Write-BvLog WARN "integrity check failed: $([System.IO.Path]::GetFileName($Target)) - $out" }
}

# Copies a file to the host in chunks, reporting each one.
function Copy-BvToHost([string]$Source, [string]$Dest, [string]$VmName, [bool]$Data) {
    $total = (Get-Item -LiteralPath $Source).Length
    Write-BvLog HOSTCOPY (("{0}`t{1}" -f $total, $VmName) + $(if ($Data) { "`tdata" } else { '' }))
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $Dest) | Out-Null
    $in = [System.IO.File]::OpenRead($Source)
    try {
        $out = [System.IO.File]::Create($Dest)
        try {
            $buffer = [byte[]]::new(64MB); $done = [long]0
            while (($n = $in.Read($buffer, 0, $buffer.Length)) -gt 0) {
                $out.Write($buffer, 0, $n); $done += $n
                Write-BvLog HOSTCOPYP ("{0}`t{1}" -f $done, $total)
            }
        } finally { $out.Dispose() }
    } finally { $in.Dispose() }
}

function Invoke-BravevanMigrateVm {
    param(
        [Parameter(Mandatory)][string]$VmName, [Parameter(Mandatory)][string]$DiskFile, [string]$DataDiskFiles = '',
        [bool]$MacAddressSpoofing, [int]$TargetGen = 1, [string]$SwitchName, [hashtable]$NetworkMap = @{},
        [string]$VhdxSubformat = 'dynamic', [bool]$CompactVhdx, [string]$VhdxDir, [string]$WorkDir,
        [int]$CpuCount = 1, [long]$MemoryBytes = 512MB, [bool]$StartAfter, [bool]$AllowOverwrite, [bool]$QuarantineSource,
        [bool]$MakeHighlyAvailable, [string]$PreferredOwner, [string]$HvComputerName, [string]$HvUser, [string]$HvPassword
    )
    $ErrorActionPreference = 'Stop'
    $hv = Get-BvHvArgs $HvComputerName $HvUser $HvPassword
    Write-BvLog STATUS 'checking the target host'
    if (-not $VhdxDir) { $VhdxDir = (Get-VMHost @hv).VirtualHardDiskPath }
    if (-not $WorkDir) { $WorkDir = $VhdxDir }
    if (Get-VM @hv -Name $VmName -ErrorAction SilentlyContinue) {
        if (-not $AllowOverwrite) { throw "a VM named '$VmName' already exists on the target host - roll it back, or tick Overwrite" }
        Write-BvLog WARN "replacing the existing VM '$VmName'"
        Remove-BvBuiltVm $VmName $hv $false | Out-Null
    }
    $live = $DiskFile.StartsWith('[')
    $source = Get-BvSourceVm $VmName $DiskFile
    $networks = @(if ($source) { $source.Networks })

    $disks = @($DiskFile) + @($DataDiskFiles -split '\|' | Where-Object { $_ })
    $work = Join-Path $WorkDir $VmName
    New-Item -ItemType Directory -Force -Path $work | Out-Null
    $hostDir = Join-Path $VhdxDir $VmName
    Connect-BvHostShare $hostDir $hv
    $hostDisks = @(); $stagedFiles = @()
    for ($i = 0; $i -lt $disks.Count; $i++) {
        $data = $i -gt 0
        Write-BvLog STATUS ("reading disk {0} of {1}" -f ($i + 1), $disks.Count)
        $staged = Get-BvStagedDisk $disks[$i] $work $VmName $(if ($data) { 'data' } else { 'disk' })
        $vhdx = Join-Path $work ($(if ($data) { "$VmName-data$i" } else { $VmName }) + '.vhdx')
        Write-BvLog STATUS ("converting disk {0} of {1} to VHDX ({2})" -f ($i + 1), $disks.Count, $VhdxSubformat)
        Convert-BvDisk $staged $vhdx $VhdxSubformat (40 + 42 * $i / $disks.Count) (40 + 42 * ($i + 1) / $disks.Count)
        if ($CompactVhdx -and $VhdxSubformat -eq 'dynamic') {
            Write-BvLog STATUS 'compacting the VHDX'
            Optimize-VHD -Path $vhdx -Mode Full
        }
        Test-BvDiskCopy $staged $vhdx
        if ($staged -ne $disks[$i]) { $stagedFiles += @($staged) + @(Get-BvExtentPaths $staged) }
        $hostPath = Join-Path $hostDir ([System.IO.Path]::GetFileName($vhdx))
        Write-BvLog STATUS 'copying the VHDX to the host'
        if ((Get-BvHostFsPath $hostPath $hv) -ne $vhdx) {
            Copy-BvToHost $vhdx (Get-BvHostFsPath $hostPath $hv) $VmName $data
            Remove-Item -LiteralPath $vhdx -Force
        }
        $hostDisks += $hostPath
    }
    # The VHDX files are on the host: what was staged for this VM goes; a local source read in place stays.
    if ($DiskFile -match '^(.*\.ova)/') {
        $stream = [System.IO.File]::OpenRead($Matches[1])
        try { $tar = [System.Formats.Tar.TarReader]::new($stream); while ($null -ne ($e = $tar.GetNextEntry())) { $stagedFiles += Join-Path $work $e.Name } }
        finally { $stream.Dispose() }
    }
    foreach ($f in $stagedFiles) { Remove-Item -LiteralPath $f -Force -ErrorAction SilentlyContinue }
    if ((Get-BvHostFsPath $hostDir $hv) -ne $work -and -not (Get-ChildItem -LiteralPath $work -Force)) { Remove-Item -LiteralPath $work -Force }
    Write-BvLog PROGRESS 95

    Write-BvLog STATUS 'building the Hyper-V VM'
    $switches = @(if ($networks) { $networks | ForEach-Object { if ($NetworkMap[$_]) { [string]$NetworkMap[$_] } else { $SwitchName } } } else { $SwitchName })
    $newVm = @{ Name = $VmName; Generation = $TargetGen; MemoryStartupBytes = $MemoryBytes; VHDPath = $hostDisks[0]; Path = $VhdxDir }
    if ($switches[0]) { $newVm.SwitchName = $switches[0] }
    New-VM @hv @newVm | Out-Null
    Set-VMProcessor @hv -VMName $VmName -Count $CpuCount
    foreach ($d in $hostDisks | Select-Object -Skip 1) { Add-VMHardDiskDrive @hv -VMName $VmName -Path $d }
    for ($n = 1; $n -lt $switches.Count; $n++) {
        $adapter = @{ VMName = $VmName; Name = "Network Adapter $($n + 1)" }
        if ($switches[$n]) { $adapter.SwitchName = $switches[$n] }
        Add-VMNetworkAdapter @hv @adapter
    }
    if ($MacAddressSpoofing) { Set-VMNetworkAdapter @hv -VMName $VmName -MacAddressSpoofing On }
    if ($TargetGen -eq 2) { Set-VMFirmware @hv -VMName $VmName -EnableSecureBoot On }
    if ($MakeHighlyAvailable) {
        Write-BvLog STATUS 'adding the cluster role'
        $cl = Get-BvCluster $hv
        if (-not $cl) { throw 'the target host is not in a failover cluster' }
        Add-ClusterVirtualMachineRole -VMName $VmName -Cluster $cl.Name | Out-Null
        if ($PreferredOwner) {
            Set-ClusterOwnerNode -Group $VmName -Owners $PreferredOwner -Cluster $cl.Name | Out-Null
            Move-ClusterVirtualMachineRole -Name $VmName -Node $PreferredOwner -MigrationType Quick -Cluster $cl.Name | Out-Null
        }
    }
    if ($StartAfter) {
        Write-BvLog STATUS 'starting the VM'
        try { Start-VM @hv -Name $VmName } catch { Write-BvLog ERROR "the VM did not start: $($_.Exception.Message)" }
    }
    if ($QuarantineSource -and $live) {
        Write-BvLog STATUS 'quarantining the ESXi source'
        $state = ((Invoke-BvGovc vm.info -json $VmName) -join "`n" | ConvertFrom-Json).virtualMachines[0].runtime.powerState
        if ($state -ne 'poweredOff') { Invoke-BvGovc vm.power -off -force $VmName | Out-Null }
        [string[]]$cards = Get-BvSourceCards $VmName
        if ($cards) { Invoke-BvGovc device.disconnect -vm $VmName @cards | Out-Null }
        Write-BvLog INFO "source '$VmName' powered off, $($cards.Count) network card(s) disconnected"
    }
    Write-BvLog PROGRESS 100
    $vm = Get-VM @hv -Name $VmName
    $nics = @(Get-VMNetworkAdapter @hv -VMName $VmName)
    Write-BvLog OK "'$VmName' built on Hyper-V (generation $TargetGen, $($hostDisks.Count) disk(s), $($nics.Count) adapter(s))"
    [pscustomobject]@{
        State      = "$($vm.State)"
        Gen        = $vm.Generation
        Cpu        = $vm.ProcessorCount
        MemMB      = [int]($vm.MemoryStartup / 1MB)
        SecureBoot = if ($TargetGen -eq 2) { "$((Get-VMFirmware @hv -VMName $VmName).SecureBoot)" } else { 'n/a (generation 1)' }
        Vhdx       = $hostDisks[0]
        DataDisks  = $hostDisks.Count - 1
        Nic        = $nics.Count
        Switch     = (@($nics | ForEach-Object SwitchName | Where-Object { $_ } | Select-Object -Unique) -join ', ')
    }
}

function Get-BvSourceCards([string]$VmName) {
    Invoke-BvGovc device.ls -vm $VmName | ForEach-Object { ($_ -split '\s+')[0] } | Where-Object { $_ -like 'ethernet-*' }
}

# Removes the VM of that name, its cluster role and (when asked) the VHDX files attached to it.
function Remove-BvBuiltVm([string]$VmName, [hashtable]$Hv, [bool]$Files) {
    $vm = Get-VM @Hv -Name $VmName -ErrorAction SilentlyContinue
    if (-not $vm) { return $false }
    $paths = @(Get-VMHardDiskDrive @Hv -VMName $VmName | ForEach-Object Path)
    $cl = Get-BvCluster $Hv
    if ($cl -and (Get-ClusterGroup -Cluster $cl.Name -Name $VmName -ErrorAction SilentlyContinue)) {
        Remove-ClusterGroup -Cluster $cl.Name -Name $VmName -RemoveResources -Force | Out-Null
        Write-BvLog INFO "removed the cluster role '$VmName'"
    }
    if ("$($vm.State)" -ne 'Off') { Stop-VM @Hv -Name $VmName -TurnOff -Force }
    Remove-VM @Hv -Name $VmName -Force
    Write-BvLog INFO "removed the Hyper-V VM '$VmName'"
    if ($Files) {
        foreach ($p in $paths) {
            Connect-BvHostShare $p $Hv
            Remove-Item -LiteralPath (Get-BvHostFsPath $p $Hv) -Force -ErrorAction SilentlyContinue
            Write-BvLog INFO "deleted $p"
        }
    }
    return $true
}

function Invoke-BravevanRollback {
    param([Parameter(Mandatory)][string]$VmName, [bool]$UnquarantineSource, [string]$HvComputerName, [string]$HvUser, [string]$HvPassword)
    $ErrorActionPreference = 'Stop'
    $hv = Get-BvHvArgs $HvComputerName $HvUser $HvPassword
    if (-not (Remove-BvBuiltVm $VmName $hv $true)) { Write-BvLog INFO "nothing to remove: no VM named '$VmName' on the target host" }
    if ($UnquarantineSource) {
        [string[]]$cards = Get-BvSourceCards $VmName
        if ($cards) { Invoke-BvGovc device.connect -vm $VmName @cards | Out-Null }
        Write-BvLog INFO "source '$VmName': $($cards.Count) network card(s) connected again"
    }
    Write-BvLog OK "rolled back '$VmName'"
}
