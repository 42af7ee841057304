/*
 * Test fixture that holds ESXi and Hyper-V state as JSON, VMX and VMDK files under a temp root,
 * points the engine at the repo's stubs folder through process environment variables, and runs
 * commands through a PowerShellHost created on first use while collecting its log lines. The
 * environment is process-wide, so parallel test runs are disabled for the whole assembly. Helpers
 * make disks with qemu-img, write VMX files and build the host JSON; Dispose closes the host and
 * deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleRel.Tests
{
    /// <summary>A temp folder with the ESXi and Hyper-V stand-ins' state, the process environment
    /// that points the engine at stubs/, and the real PowerShellHost.</summary>
    public sealed class StandIns : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// A new root per instance keeps each test's files apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "torlerel-" + Guid.NewGuid().ToString("N"));
        public string Esxi { get { return Path.Combine(Root, "esxi"); } }
        public string HyperV { get { return Path.Combine(Root, "hyperv"); } }
        /// <summary>
        /// Log lines from every Run, kept across commands; both Run's callback and Logged lock it.
        /// </summary>
        public readonly List<PsLogLine> Log = new List<PsLogLine>();
        /// <summary>
        /// Created on the first Run, so a test that runs no command never starts PowerShell.
        /// </summary>
        private PowerShellHost _host;

        public StandIns()
        {
            Directory.CreateDirectory(Esxi);
            Directory.CreateDirectory(HyperV);
            string stubs = Path.Combine(RepoRoot, "stubs");
            string psmp = Environment.GetEnvironmentVariable("PSModulePath") ?? "";
            // stubs is prepended only when it is not already listed, because the variable lasts
            // across instances in the process.
            if (!psmp.Split(Path.PathSeparator).Contains(stubs))
                Environment.SetEnvironmentVariable("PSModulePath", stubs + Path.PathSeparator + psmp);
            Environment.SetEnvironmentVariable("BRAVEVAN_GOVC", Path.Combine(stubs, "govc.ps1"));
            // Setting null removes BRAVEVAN_QEMU from the process environment.
            Environment.SetEnvironmentVariable("BRAVEVAN_QEMU", null);
            // Each constructor repoints the state folders to this instance's root.
            Environment.SetEnvironmentVariable("BRAVEVAN_STANDIN_ESXI", Esxi);
            Environment.SetEnvironmentVariable("BRAVEVAN_STANDIN_HYPERV", HyperV);
        }

        /// <summary>
        /// Walks up from the test binaries' folder to the first ancestor that holds stubs/; with
        /// none, d ends null and d.FullName throws NullReferenceException.
        /// </summary>
        private static string FindRepoRoot()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return d.FullName;
        }

        public Collection<PSObject> Run(string command, Dictionary<string, object> args)
        {
            if (_host == null) _host = new PowerShellHost();
            // Blocks on the async call; GetResult rethrows a failed command's own exception, which
            // the tests catch with ThrowsAny.
            return _host.InvokeAsync(command, args, l => { lock (Log) Log.Add(l); }).GetAwaiter().GetResult();
        }

        public bool Logged(string level, string text)
        {
            // Matches the exact level and a substring of the message.
            lock (Log) return Log.Any(l => l.Level == level && l.Message.Contains(text));
        }

        public static string QemuImg(params string[] args)
        {
            // Runs qemu-img from PATH with both output streams captured.
            var psi = new ProcessStartInfo("qemu-img") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in args) psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi))
            {
                // Stdout is read to its end before stderr, and the two are joined into one string.
                string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                // qemu-img compare exits 1 for differing images, so only codes above 1 count as
                // errors.
                if (p.ExitCode > 1) throw new InvalidOperationException("qemu-img " + string.Join(" ", args) + ": " + o);
                // Exit 0 returns the output alone; exit 1 appends ' (exit 1)', so differing images
                // never equal 'Images are identical.'.
                return o.Trim() + (p.ExitCode == 0 ? "" : " (exit " + p.ExitCode + ")");
            }
        }

        /// <summary>A monolithicFlat disk (descriptor plus -flat extent) holding some data.</summary>
        public static string MakeDisk(string dir, string name, int sizeMB)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            // monolithicFlat makes name.vmdk as a text descriptor plus name-flat.vmdk holding the
            // raw data.
            QemuImg("create", "-q", "-f", "vmdk", "-o", "subformat=monolithicFlat", path, sizeMB + "M");
            // Opened at offset 0, so the first 1 MB of the extent is overwritten and its size is
            // unchanged.
            using (var fs = new FileStream(Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + "-flat.vmdk"), FileMode.Open))
            {
                var data = new byte[1 << 20];
                // Seeded with the size, so disks of one size get the same bytes on every run.
                new Random(sizeMB).NextBytes(data);
                fs.Write(data, 0, data.Length);
            }
            return path;
        }

        public static void WriteVmx(string path, string name, int cpu, int memMB, string firmware, string[] disks, string[] networks)
        {
            // Values are quoted as in a VMX; guestOS and the SCSI controller lines are the same
            // for every VM.
            var lines = new List<string> { "displayName = \"" + name + "\"", "guestOS = \"windows2019srv-64\"", "numvcpus = \"" + cpu + "\"",
                "memsize = \"" + memMB + "\"", "scsi0.present = \"TRUE\"", "scsi0.virtualDev = \"pvscsi\"" };
            // null firmware writes no firmware line, which the scan tests read as BIOS.
            if (firmware != null) lines.Add("firmware = \"" + firmware + "\"");
            // Disk i goes to scsi0:i, so array order is the order read back.
            for (int i = 0; i < disks.Length; i++) lines.Add("scsi0:" + i + ".fileName = \"" + disks[i] + "\"");
            for (int i = 0; i < networks.Length; i++)
            {
                lines.Add("ethernet" + i + ".present = \"TRUE\"");
                lines.Add("ethernet" + i + ".virtualDev = \"vmxnet3\"");
                lines.Add("ethernet" + i + ".networkName = \"" + networks[i] + "\"");
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>The ESXi stand-in: esxi.host / root / the password, one powered-on VM
        /// web01 (2 vCPU, 4 GB, BIOS) with one disk on two networks.</summary>
        public void MakeEsxi(string password)
        {
            // Placed under datastore1/web01, matching the '[datastore1] web01/web01.vmdk' path the
            // connect test expects.
            string dir = Path.Combine(Esxi, "datastore1", "web01");
            MakeDisk(dir, "web01.vmdk", 64);
            WriteVmx(Path.Combine(dir, "web01.vmx"), "web01", 2, 4096, null, new[] { "web01.vmdk" }, new[] { "VM Network", "Backup" });
            // Power starts as poweredOn; the migrate test reads this file back to see it change.
            File.WriteAllText(Path.Combine(Esxi, "esxi.json"),
                "{ \"Host\": \"esxi.lab\", \"User\": \"root\", \"Password\": \"" + password + "\", \"Power\": { \"web01\": \"poweredOn\" } }");
        }

        /// <summary>The Hyper-V stand-in; clustered when nodes are given.</summary>
        public void MakeHyperV(string vhdxPath, params string[] nodes)
        {
            // Standalone hosts are named HV01; with nodes, the first node names the host.
            string node = nodes.Length > 0 ? nodes[0] : "HV01";
            // Node i gets 65536 MB total and 20480 + i*10240 MB available: 20480 for the first,
            // 30720 for the second.
            string mem = string.Join(", ", (nodes.Length > 0 ? nodes : new[] { node })
                .Select((n, i) => "\"" + n + "\": { \"TotalMB\": 65536, \"AvailableMB\": " + (20480 + i * 10240) + " }"));
            // Cluster is JSON null when standalone; otherwise CL01 with one CSV of 536870912000
            // bytes free out of 1099511627776. The path's backslashes are doubled twice, once for
            // C# and once for JSON.
            string cluster = nodes.Length == 0 ? "null"
                : "{ \"Name\": \"CL01\", \"Nodes\": [" + string.Join(", ", nodes.Select(n => "\"" + n + "\"")) + "], "
                  + "\"Csvs\": [ { \"Path\": \"C:\\\\ClusterStorage\\\\Volume1\", \"FreeBytes\": 536870912000, \"SizeBytes\": 1099511627776 } ] }";
            // vhdxPath goes through JsonSerializer so its backslashes are escaped; node names are
            // inserted as they are.
            File.WriteAllText(Path.Combine(HyperV, "host.json"),
                "{ \"ComputerName\": \"" + node + "\", \"VirtualHardDiskPath\": " + System.Text.Json.JsonSerializer.Serialize(vhdxPath)
                + ", \"Switches\": [\"LAN\", \"DMZ\"], \"Memory\": { " + mem + " }, \"Cluster\": " + cluster + " }");
        }

        public void Dispose()
        {
            // The host is disposed before the folder is deleted; an IOException during deletion is
            // ignored.
            _host?.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
