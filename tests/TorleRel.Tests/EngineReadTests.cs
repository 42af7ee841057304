/*
 * Read-side engine tests: an offline scan of an export folder, a connection to the ESXi side, and
 * queries of the Hyper-V host, all run through StandIns' PowerShell host. Scan and connect return
 * one PSObject per source VM, read with P and Strings; host queries return host, cluster and
 * memory records that reflect the host.json written by MakeHyperV. MakeOva is public and static so
 * the migrate tests can reuse the same appliance.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Xunit;

namespace TorleRel.Tests
{
    /// <summary>Scan, connect and the target host's reads, through the embedded engine.</summary>
    public class EngineReadTests : IDisposable
    {
        private readonly StandIns _s = new StandIns();
        public void Dispose() { _s.Dispose(); }

        /// <summary>
        /// Properties[n] is null for an unknown name, so a misspelt property fails with
        /// NullReferenceException.
        /// </summary>
        private static object P(PSObject o, string n) { return o.Properties[n].Value; }
        private static string[] Strings(PSObject o, string n)
        {
            // Unwraps a PSObject so the underlying collection can be enumerated; each element
            // becomes a string, and a plain string value would be split into characters.
            object v = P(o, n); if (v is PSObject) v = ((PSObject)v).BaseObject;
            return ((System.Collections.IEnumerable)v).Cast<object>().Select(x => x.ToString()).ToArray();
        }

        /// <summary>
        /// Minimal OVF descriptor: rasd ResourceType 3 is the CPU (2), 4 the memory in MB (3072,
        /// i.e. 3 GB), 6 the SCSI controller, 10 a NIC on LAN and 17 the disk. Capacity 2 in units
        /// 'byte * 2^30' is a 2 GB disk, and with no firmware element BIOS is expected.
        /// </summary>
        private const string Ovf = @"<?xml version=""1.0""?>
<Envelope xmlns=""http://schemas.dmtf.org/ovf/envelope/1"" xmlns:ovf=""http://schemas.dmtf.org/ovf/envelope/1""
  xmlns:rasd=""http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ResourceAllocationSettingData""
  xmlns:vmw=""http://www.vmware.com/schema/ovf"">
  <References><File ovf:href=""appliance-disk1.vmdk"" ovf:id=""file1""/></References>
  <DiskSection><Disk ovf:capacity=""2"" ovf:capacityAllocationUnits=""byte * 2^30"" ovf:diskId=""vmdisk1"" ovf:fileRef=""file1""/></DiskSection>
  <NetworkSection><Network ovf:name=""LAN""/></NetworkSection>
  <VirtualSystem ovf:id=""appliance"">
    <Name>appliance</Name>
    <OperatingSystemSection ovf:id=""101"" vmw:osType=""debian11_64Guest""/>
    <VirtualHardwareSection>
      <Item><rasd:AllocationUnits>hertz * 10^6</rasd:AllocationUnits><rasd:ResourceType>3</rasd:ResourceType><rasd:VirtualQuantity>2</rasd:VirtualQuantity></Item>
      <Item><rasd:AllocationUnits>byte * 2^20</rasd:AllocationUnits><rasd:ResourceType>4</rasd:ResourceType><rasd:VirtualQuantity>3072</rasd:VirtualQuantity></Item>
      <Item><rasd:ResourceSubType>lsilogic</rasd:ResourceSubType><rasd:ResourceType>6</rasd:ResourceType></Item>
      <Item><rasd:Connection>LAN</rasd:Connection><rasd:ResourceType>10</rasd:ResourceType></Item>
      <Item><rasd:HostResource>ovf:/disk/vmdisk1</rasd:HostResource><rasd:ResourceType>17</rasd:ResourceType></Item>
    </VirtualHardwareSection>
  </VirtualSystem>
</Envelope>";

        /// <summary>An .ova of one VM (2 vCPU, 3 GB, BIOS, a 2 GB disk, network LAN).</summary>
        public static string MakeOva(string dir)
        {
            // Built in a scratch folder that is deleted afterwards, so only the .ova is left in
            // dir.
            string work = Path.Combine(dir, "ova-src");
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(work, "appliance.ovf"), Ovf);
            // streamOptimized is the VMDK subformat used inside OVA packages; 2G sets the virtual
            // size while the file stays small.
            StandIns.QemuImg("create", "-q", "-f", "vmdk", "-o", "subformat=streamOptimized", Path.Combine(work, "appliance-disk1.vmdk"), "2G");
            string ova = Path.Combine(dir, "appliance.ova");
            // An OVA is a tar archive in Ustar format; leaveOpen false makes disposing the writer
            // close the file.
            using (var tar = new TarWriter(File.Create(ova), TarEntryFormat.Ustar, false))
            {
                // The descriptor goes in first, as OVF packaging requires.
                tar.WriteEntry(Path.Combine(work, "appliance.ovf"), "appliance.ovf");
                tar.WriteEntry(Path.Combine(work, "appliance-disk1.vmdk"), "appliance-disk1.vmdk");
            }
            Directory.Delete(work, true);
            return ova;
        }

        [Fact]
        public void ScanOfFolderReadsVmxWithTwoDisksAndOva()
        {
            string dir = Path.Combine(_s.Root, "exports");
            string vmDir = Path.Combine(dir, "app01");
            // Disks of 64 MB and 32 MB, so SizeGB is 96/1024 = 0.09375, rounded to 0.09.
            string os = StandIns.MakeDisk(vmDir, "app01.vmdk", 64);
            string data = StandIns.MakeDisk(vmDir, "app01_1.vmdk", 32);
            // 8192 MB gives MemGB 8, and EFI firmware gives target generation 2.
            StandIns.WriteVmx(Path.Combine(vmDir, "app01.vmx"), "app01", 4, 8192, "efi", new[] { "app01.vmdk", "app01_1.vmdk" }, new[] { "VM Network", "DMZ" });
            string ova = MakeOva(dir);
            string snapDir = Path.Combine(dir, "snap");
            StandIns.MakeDisk(snapDir, "snap.vmdk", 16);
            // A child disk backed by snap.vmdk (-b names the backing file, -F its format), so the
            // snap VM runs on a snapshot and is expected to read as Warning.
            StandIns.QemuImg("create", "-q", "-f", "vmdk", "-b", "snap.vmdk", "-F", "vmdk", Path.Combine(snapDir, "snap-000001.vmdk"));
            StandIns.WriteVmx(Path.Combine(snapDir, "snap.vmx"), "snap", 1, 1024, null, new[] { "snap-000001.vmdk" }, new string[0]);

            var vms = _s.Run("Invoke-BravevanScanOffline", new Dictionary<string, object> { { "Path", dir } });

            // Three VMs: app01, the OVA's appliance and snap.
            Assert.Equal(3, vms.Count);
            Assert.Equal("Warning", P(vms.Single(v => (string)P(v, "Name") == "snap"), "Readiness"));
            var app = vms.Single(v => (string)P(v, "Name") == "app01");
            Assert.Equal(4, Convert.ToInt32(P(app, "Cpu")));
            Assert.Equal(8.0, Convert.ToDouble(P(app, "MemGB")));
            Assert.Equal("efi", P(app, "Firmware"));
            Assert.Equal(2, Convert.ToInt32(P(app, "TargetGen")));
            Assert.Equal(Math.Round(96.0 / 1024, 2), Convert.ToDouble(P(app, "SizeGB")));
            Assert.Equal(new[] { os, data }, Strings(app, "DiskFiles"));
            Assert.Equal(new[] { "VM Network", "DMZ" }, Strings(app, "SourceNetworks"));
            Assert.Equal("Ready", P(app, "Readiness"));

            var appliance = vms.Single(v => (string)P(v, "Name") == "appliance");
            Assert.Equal(2, Convert.ToInt32(P(appliance, "Cpu")));
            Assert.Equal(3.0, Convert.ToDouble(P(appliance, "MemGB")));
            Assert.Equal("bios", P(appliance, "Firmware"));
            // BIOS firmware gives generation 1.
            Assert.Equal(1, Convert.ToInt32(P(appliance, "TargetGen")));
            // 2.0 matches the declared 2 GB capacity, not the small streamOptimized file.
            Assert.Equal(2.0, Convert.ToDouble(P(appliance, "SizeGB")));
            // OVA disks are reported as <ova path>/<entry name>, joined with a forward slash.
            Assert.Equal(new[] { ova + "/appliance-disk1.vmdk" }, Strings(appliance, "DiskFiles"));
            Assert.Equal(new[] { "LAN" }, Strings(appliance, "SourceNetworks"));
        }

        [Fact]
        public void ScanBlocksAMissingDiskAndFindsNothingWhereNothingIsMigratable()
        {
            string dir = Path.Combine(_s.Root, "broken");
            Directory.CreateDirectory(dir);
            // The VMX names a disk file that does not exist.
            StandIns.WriteVmx(Path.Combine(dir, "gone.vmx"), "gone", 1, 1024, null, new[] { "gone.vmdk" }, new string[0]);
            var vm = Assert.Single(_s.Run("Invoke-BravevanScanOffline", new Dictionary<string, object> { { "Path", dir } }));
            Assert.Equal("Blocked", P(vm, "Readiness"));
            Assert.Contains("disk missing", (string)P(vm, "Reason"));

            string empty = Path.Combine(_s.Root, "empty");
            Directory.CreateDirectory(empty);
            // A folder with no VMX or OVA yields no output at all.
            File.WriteAllText(Path.Combine(empty, "notes.txt"), "nothing here");
            Assert.Empty(_s.Run("Invoke-BravevanScanOffline", new Dictionary<string, object> { { "Path", empty } }));
        }

        /// <summary>
        /// Credential set for Invoke-BravevanConnect: root on port 443.
        /// </summary>
        private Dictionary<string, object> Login(string host, string password)
        {
            var pw = new System.Security.SecureString();
            foreach (char c in password) pw.AppendChar(c);
            return new Dictionary<string, object> { { "Server", host }, { "Port", 443 }, { "Credential", new PSCredential("root", pw) } };
        }

        [Fact]
        public void ConnectListsTheHostsVmsAndRefusesAWrongPasswordOrHost()
        {
            _s.MakeEsxi("s3cret");

            // MakeEsxi leaves web01 powered on, so it reads as Warning with a 'powered on' reason.
            var vm = Assert.Single(_s.Run("Invoke-BravevanConnect", Login("esxi.lab", "s3cret")));
            Assert.Equal("web01", P(vm, "Name"));
            Assert.Equal(new[] { "[datastore1] web01/web01.vmdk" }, Strings(vm, "DiskFiles"));
            Assert.Equal(new[] { "VM Network", "Backup" }, Strings(vm, "SourceNetworks"));
            Assert.Equal(2, Convert.ToInt32(P(vm, "Cpu")));
            Assert.Equal("Warning", P(vm, "Readiness"));
            Assert.Contains("powered on", (string)P(vm, "Reason"));

            // A wrong password and an unknown host must both throw, with messages that tell the
            // two apart.
            var bad = Assert.ThrowsAny<Exception>(() => _s.Run("Invoke-BravevanConnect", Login("esxi.lab", "wrong")));
            Assert.Contains("incorrect user name or password", bad.Message);
            var missing = Assert.ThrowsAny<Exception>(() => _s.Run("Invoke-BravevanConnect", Login("nohost.lab", "s3cret")));
            Assert.Contains("no such host", missing.Message);
        }

        /// <summary>
        /// Queries localhost, which is answered from the Hyper-V state.
        /// </summary>
        private static Dictionary<string, object> Local() { return new Dictionary<string, object> { { "ComputerName", "localhost" } }; }

        [Fact]
        public void StandaloneHostGivesSwitchesVhdxPathAndNoCluster()
        {
            // No nodes: a standalone host HV01 with 20480 MB available.
            _s.MakeHyperV("D:\\Hyper-V\\Virtual Hard Disks");

            var info = Assert.Single(_s.Run("Get-BravevanHvInfo", Local()));
            Assert.Equal("D:\\Hyper-V\\Virtual Hard Disks", P(info, "VhdxPath"));
            Assert.Equal(new[] { "LAN", "DMZ" }, Strings(info, "Switches"));
            var cl = Assert.Single(_s.Run("Get-BravevanClusterInfo", Local()));
            Assert.False((bool)P(cl, "Clustered"));
            var mem = Assert.Single(_s.Run("Get-BravevanMemoryInfo", Local()));
            Assert.Equal("HV01", P(mem, "Node"));
            // 20480 MB / 1024 = 20 GB.
            Assert.Equal(20.0, Convert.ToDouble(P(mem, "FreeGB")));
        }

        [Fact]
        public void ClusteredHostGivesNodesCsvDetailAndMemoryPerNode()
        {
            // Two nodes: MakeHyperV gives HV01 20480 MB and HV02 30720 MB available, and one CSV.
            _s.MakeHyperV("C:\\ClusterStorage\\Volume1\\VHDs", "HV01", "HV02");

            var cl = Assert.Single(_s.Run("Get-BravevanClusterInfo", Local()));
            Assert.True((bool)P(cl, "Clustered"));
            Assert.Equal("CL01", P(cl, "ClusterName"));
            Assert.Equal(new[] { "HV01", "HV02" }, Strings(cl, "Nodes"));
            // CsvDetail reads path|free GB|size GB: 536870912000 bytes is 500 GB and 1099511627776
            // bytes is 1024 GB.
            Assert.Equal(new[] { "C:\\ClusterStorage\\Volume1|500|1024" }, Strings(cl, "CsvDetail"));
            var mem = _s.Run("Get-BravevanMemoryInfo", Local());
            Assert.Equal(new[] { "HV01", "HV02" }, mem.Select(m => (string)P(m, "Node")).ToArray());
            // Memory comes per node in node order: 20 GB and 30 GB.
            Assert.Equal(new[] { 20.0, 30.0 }, mem.Select(m => Convert.ToDouble(P(m, "FreeGB"))).ToArray());
        }
    }
}
