/*
 * End-to-end migration tests that run the engine's migrate and rollback commands through StandIns,
 * which keeps ESXi and Hyper-V state as files under a fresh temp root and records every log line.
 * Each test writes that state first (host JSON, VMX files, flat VMDKs or an OVA), runs a command
 * with the argument set from Args, then reads back the per-VM JSON under the Hyper-V folder and
 * compares disks with qemu-img. xUnit creates a new instance for each test, so each test gets its
 * own StandIns and Dispose removes its temp root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text.Json;
using Xunit;

namespace TorleRel.Tests
{
    /// <summary>Migrate and roll back, through the embedded engine, on the stand-ins and qemu-img.</summary>
    public class EngineMigrateTests : IDisposable
    {
        /// <summary>
        /// One StandIns per test instance; its constructor rewrites process-wide environment
        /// variables, which is why parallel runs are turned off for the assembly.
        /// </summary>
        private readonly StandIns _s = new StandIns();
        public void Dispose() { _s.Dispose(); }

        /// <summary>
        /// Target folder passed as VhdxDir; the tests expect each VM's disks in a subfolder named
        /// after the VM, e.g. vhdx/app01/app01.vhdx.
        /// </summary>
        private string VhdxDir { get { return Path.Combine(_s.Root, "vhdx"); } }

        /// <summary>
        /// Reads the VM record kept as vms/&lt;name&gt;.json; ReadAllText throws if the VM was
        /// never created, so removal is checked with File.Exists instead.
        /// </summary>
        private JsonElement HostVm(string name)
        {
            return JsonDocument.Parse(File.ReadAllText(Path.Combine(_s.HyperV, "vms", name + ".json"))).RootElement;
        }

        /// <summary>
        /// Re-read on every call, so assertions see the power and disconnection changes written
        /// during the run.
        /// </summary>
        private JsonElement Esxi() { return JsonDocument.Parse(File.ReadAllText(Path.Combine(_s.Esxi, "esxi.json"))).RootElement; }

        /// <summary>
        /// Baseline arguments: no MAC spoofing, 'VM Network' mapped to LAN with DMZ as the switch
        /// the tests expect for unmapped networks, dynamic uncompacted VHDX, no start.
        /// DataDiskFiles is one string, empty for none; tests change the returned dictionary to add
        /// options.
        /// </summary>
        private Dictionary<string, object> Args(string name, string disk, string data)
        {
            return new Dictionary<string, object> {
                { "VmName", name }, { "DiskFile", disk }, { "DataDiskFiles", data }, { "MacAddressSpoofing", false },
                { "SwitchName", "DMZ" }, { "NetworkMap", new Hashtable { { "VM Network", "LAN" } } },
                { "VhdxSubformat", "dynamic" }, { "CompactVhdx", false }, { "VhdxDir", VhdxDir },
                { "WorkDir", Path.Combine(_s.Root, "work") }, { "StartAfter", false },
            };
        }

        [Fact]
        public void OfflineVmxWithDataDiskMigratesAndASecondRunNeedsOverwrite()
        {
            // No nodes, so a standalone host.
            _s.MakeHyperV(VhdxDir);
            string dir = Path.Combine(_s.Root, "exports", "app01");
            string os = StandIns.MakeDisk(dir, "app01.vmdk", 64);
            string data = StandIns.MakeDisk(dir, "app01_1.vmdk", 32);
            // EFI firmware, two disks and two networks; 'Backup' has no entry in NetworkMap.
            StandIns.WriteVmx(Path.Combine(dir, "app01.vmx"), "app01", 4, 2048, "efi", new[] { "app01.vmdk", "app01_1.vmdk" }, new[] { "VM Network", "Backup" });
            var args = Args("app01", os, data);
            // 2048L << 20 is 2048 MB in bytes, 2,147,483,648.
            args["TargetGen"] = 2; args["CpuCount"] = 4; args["MemoryBytes"] = 2048L << 20;

            // Assert.Single requires the command to output exactly one object.
            var result = Assert.Single(_s.Run("Invoke-BravevanMigrateVm", args));

            string osVhdx = Path.Combine(VhdxDir, "app01", "app01.vhdx"), dataVhdx = Path.Combine(VhdxDir, "app01", "app01-data1.vhdx");
            // A differing image makes QemuImg append ' (exit 1)', so only an identical copy passes
            // this equality.
            Assert.Equal("Images are identical.", StandIns.QemuImg("compare", "-f", "vmdk", "-F", "vhdx", os, osVhdx));
            Assert.Equal("Images are identical.", StandIns.QemuImg("compare", "-f", "vmdk", "-F", "vhdx", data, dataVhdx));
            var vm = HostVm("app01");
            Assert.Equal(2, vm.GetProperty("Generation").GetInt32());
            Assert.Equal(4, vm.GetProperty("ProcessorCount").GetInt32());
            Assert.Equal(2048L << 20, vm.GetProperty("MemoryStartup").GetInt64());
            // OS disk first, then the data disk named <vm>-data1.vhdx.
            Assert.Equal(new[] { osVhdx, dataVhdx }, vm.GetProperty("HardDrives").EnumerateArray().Select(e => e.GetString()));
            // In source order: 'VM Network' maps to LAN through NetworkMap, and the unmapped
            // 'Backup' falls back to SwitchName DMZ.
            Assert.Equal(new[] { "LAN", "DMZ" }, vm.GetProperty("NetworkAdapters").EnumerateArray().Select(e => e.GetProperty("SwitchName").GetString()));
            // EFI on a generation 2 target is expected to come out with Secure Boot on.
            Assert.Equal("On", vm.GetProperty("SecureBoot").GetString());
            Assert.True(_s.Logged("CONVERTINFO", "100") && _s.Logged("HOSTCOPY", "app01") && _s.Logged("INFO", "integrity check passed"));
            // StartAfter is false, so the VM stays Off.
            Assert.Equal("Off", result.Properties["State"].Value);
            Assert.Equal(1, Convert.ToInt32(result.Properties["DataDisks"].Value));
            Assert.Equal("LAN, DMZ", result.Properties["Switch"].Value);

            // Without AllowOverwrite, a second run for the same name must throw because app01
            // already exists.
            var again = Assert.ThrowsAny<Exception>(() => _s.Run("Invoke-BravevanMigrateVm", Args("app01", os, data)));
            Assert.Contains("already exists", again.Message);
            // The overwrite run passes no data disk and no TargetGen, so generation 1 with a
            // single drive shows the old VM was replaced, not merged.
            var overwrite = Args("app01", os, "");
            overwrite["AllowOverwrite"] = true;
            Assert.Equal(1, Convert.ToInt32(Assert.Single(_s.Run("Invoke-BravevanMigrateVm", overwrite)).Properties["Gen"].Value));
            Assert.Equal(1, HostVm("app01").GetProperty("HardDrives").GetArrayLength());
        }

        [Fact]
        public void OvaMigratesCompactedAsAClusterRoleOnThePreferredNodeAndAStartWithoutMemoryIsReported()
        {
            // Two nodes make the host clustered, with HV01 as the host name.
            _s.MakeHyperV(VhdxDir, "HV01", "HV02");
            string ova = EngineReadTests.MakeOva(Path.Combine(_s.Root, "exports"));
            // A disk inside an OVA is addressed as <ova path>/<entry name>.
            var args = Args("appliance", ova + "/appliance-disk1.vmdk", "");
            args["CompactVhdx"] = true; args["MakeHighlyAvailable"] = true; args["PreferredOwner"] = "HV02";
            // 64L << 30 is 64 GB, more than the 20 GB and 30 GB free that MakeHyperV gives the
            // nodes, so the start fails with 'Not enough memory' while the run still returns State
            // Off.
            args["StartAfter"] = true; args["MemoryBytes"] = 64L << 30;

            var result = Assert.Single(_s.Run("Invoke-BravevanMigrateVm", args));

            Assert.True(_s.Logged("EXPORTINFO", "appliance") && _s.Logged("ERROR", "Not enough memory"));
            Assert.Equal("Off", result.Properties["State"].Value);
            var vm = HostVm("appliance");
            Assert.Equal("HV02", vm.GetProperty("OwnerNode").GetString());
            // PreferredOwner is expected to narrow the role's possible owners to HV02 alone.
            Assert.Equal(new[] { "HV02" }, vm.GetProperty("Owners").EnumerateArray().Select(e => e.GetString()));
            // The OVA's only network, LAN, has no NetworkMap entry, so it lands on the fallback
            // switch DMZ.
            Assert.Equal(new[] { "DMZ" }, vm.GetProperty("NetworkAdapters").EnumerateArray().Select(e => e.GetProperty("SwitchName").GetString()));
            Assert.True(_s.Logged("INFO", "integrity check passed") && File.Exists(Path.Combine(VhdxDir, "appliance", "appliance.vhdx")));
            // The per-VM work folder is expected to be gone after the run.
            Assert.False(Directory.Exists(Path.Combine(_s.Root, "work", "appliance")));
        }

        [Fact]
        public void LiveVmMigratesQuarantinedAndRollsBack()
        {
            _s.MakeHyperV(VhdxDir);
            _s.MakeEsxi("pw");
            var pw = new System.Security.SecureString();
            foreach (char c in "pw") pw.AppendChar(c);
            // Connecting first lets the migrate run find web01 on the ESXi side; the SecureString
            // is filled one character at a time because PSCredential takes one.
            _s.Run("Invoke-BravevanConnect", new Dictionary<string, object> { { "Server", "esxi.lab" }, { "Port", 443 }, { "Credential", new PSCredential("root", pw) } });
            // A datastore path selects the live VM as the source instead of a local file.
            var args = Args("web01", "[datastore1] web01/web01.vmdk", "");
            args["QuarantineSource"] = true;

            _s.Run("Invoke-BravevanMigrateVm", args);

            // The copy log line is tab-separated: flat extent name, its size 67108864 (the 64 MB
            // MakeDisk size), VM name and kind.
            Assert.True(_s.Logged("COPYINFO", "web01-flat.vmdk\t67108864\tweb01\tdisk"));
            // QuarantineSource is expected to power the source off and disconnect both of its
            // NICs.
            Assert.Equal("poweredOff", Esxi().GetProperty("Power").GetProperty("web01").GetString());
            Assert.Equal(new[] { "ethernet-0", "ethernet-1" }, Esxi().GetProperty("Disconnected").GetProperty("web01").EnumerateArray().Select(e => e.GetString()));
            string vhdx = Path.Combine(VhdxDir, "web01", "web01.vhdx");
            Assert.True(File.Exists(vhdx));
            Assert.False(Directory.Exists(Path.Combine(_s.Root, "work", "web01")));

            // Rollback with UnquarantineSource removes the Hyper-V VM and its VHDX and reconnects
            // the source NICs.
            _s.Run("Invoke-BravevanRollback", new Dictionary<string, object> { { "VmName", "web01" }, { "UnquarantineSource", true } });

            Assert.False(File.Exists(Path.Combine(_s.HyperV, "vms", "web01.json")));
            Assert.False(File.Exists(vhdx));
            Assert.Empty(Esxi().GetProperty("Disconnected").GetProperty("web01").EnumerateArray());
            // A second rollback finds nothing left and only logs it.
            _s.Run("Invoke-BravevanRollback", new Dictionary<string, object> { { "VmName", "web01" }, { "UnquarantineSource", false } });
            Assert.True(_s.Logged("INFO", "nothing to remove"));
        }
    }
}
