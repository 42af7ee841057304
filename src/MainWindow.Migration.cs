using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Management.Automation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorleRel
{
    public partial class MainWindow : Window
    {
        // === Migration run: sequential per VM, live progress, report ==========
        private async void OnStartMigration(object sender, RoutedEventArgs e)
        {
            // Guards against re-entry: this async handler can be clicked again while a run is
            // awaiting.
            if (_migRunning) return;
            _migRunning = true; _cancelRequested = false;
            logBox.Document.Blocks.Clear(); _logText.Clear();

            var lic = LicenseGate.Read();
            if (!lic.Licensed && lic.TrialRemaining <= 0)
            {
                _migRunning = false;
                ShowLicenseDialog(true);
                return;
            }
            // int.MaxValue makes the licensed case pass the per-VM trial check below without a
            // separate branch.
            int licRemaining = lic.Licensed ? int.MaxValue : lic.TrialRemaining;
            if (!lic.Licensed)
            {
                AddLog("w", "trial", "TRIAL MODE - up to " + licRemaining + " VM migration(s) on this host. Activate a license (About -> Enter license key) for unlimited.");
            }

            var hostName = hvHost.Text.Trim();
            bool remote = !IsLocalName(hostName);
            string where = remote ? hostName : "this Hyper-V host";
            _reportHvWhere = where;
            string subformat = (vhdxFormatCombo.SelectedIndex == 1) ? "fixed" : "dynamic";
            bool compact = chkCompact.IsChecked == true;
            // Rows already done are skipped, so a second Start after a partial run acts as a
            // retry; skipped counts every non-pending queue row, not just done ones.
            int total = _queue.Count(q => q.Row.Sel && !q.Done);
            int skipped = _queue.Count - total;
            AddLog("t", "ready", "migrating " + total + " VM(s) on " + where
                   + (skipped > 0 ? "  (retry - skipping " + skipped + " already done)" : "") + " ...");

            // Pre-flight capacity checks — warn BEFORE any copy runs. A Cluster Shared
            // Volume with no room is the classic way to hang a whole cluster: Windows
            // pauses every VM writing to a volume that fills, and the UI goes silent
            // until the copy errors out. Better to say so up front.
            {
                string dest = vhdxPath.Text?.Trim();
                // The disk check uses the VHDX folder, or the working folder if none is set.
                if (string.IsNullOrWhiteSpace(dest)) dest = workDir.Text?.Trim();

                // Size of the fullest disk in the queue (actual used is the right measure
                // for a dynamic VHDX; a fixed one is at least its provisioned size).
                double worstGb = 0; string worstVm = "";
                foreach (var q in _queue)
                {
                    if (q.Row == null || !q.Row.Sel || q.Done) continue;
                    // A fixed VHDX is sized by its provisioned size; dynamic uses used space,
                    // falling back to provisioned when the scan reported no used size.
                    double v = subformat == "fixed" ? q.Row.SizeGB
                               : (q.Row.ActualGB > 0 ? q.Row.ActualGB : q.Row.SizeGB);
                    if (v > worstGb) { worstGb = v; worstVm = q.Name; }
                }

                CsvSpace cv = FindTargetCsv(dest);
                if (cv != null)
                {
                    // Only the single largest disk is checked against free space here, not the
                    // batch total; worstGb of 0 means nothing to measure and never blocks.
                    if (worstGb > 0 && cv.FreeGB < worstGb)
                    {
                        AddLog("w", "system", string.Format("BLOCKED — CSV {0} reports {1:0.0} GB free, but a {2} VHDX for '{3}' needs ~{4:0} GB. A CSV that fills pauses every clustered VM on it. Free space there (or point the VHDX folder at another volume), then Start again.",
                            cv.Path, cv.FreeGB, subformat, worstVm, worstGb));
                        // cancelMig is re-enabled on this early return because the finally further
                        // down does not cover it.
                        _migRunning = false; cancelMig.IsEnabled = true;
                        return;
                    }
                }
                else
                {
                    long freeBytes = -1; string root = "";
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(dest))
                        {
                            root = System.IO.Path.GetPathRoot(dest);
                            if (!string.IsNullOrWhiteSpace(root))
                                freeBytes = new System.IO.DriveInfo(root).AvailableFreeSpace;
                        }
                    } catch { freeBytes = -1; }

                    // 1073741824 bytes is 1 GiB; e.g. a 40 GB disk needs 42,949,672,960 free
                    // bytes. freeBytes stays -1 if the drive can't be read, and then nothing is
                    // blocked.
                    if (freeBytes >= 0 && worstGb > 0 && freeBytes < (long)(worstGb * 1073741824.0))
                    {
                        AddLog("w", "system", string.Format("BLOCKED — drive {0} has {1:0.0} GB free, but a {2} VHDX here needs ~{3:0} GB. Point the VHDX / working folder at a larger drive on the Target screen, then Start again.",
                            root, freeBytes / 1073741824.0, subformat, worstGb));
                        _migRunning = false; cancelMig.IsEnabled = true;
                        return;
                    }
                }
            }

            // RAM pre-flight: would the selected VMs even start? A VM past the host's
            // free memory still builds fine, but Windows refuses to start it with
            // "There is not enough memory in the system". Warn before any copy begins.
            try
            {
                var selRam = _queue.Where(q => q.Row != null && q.Row.Sel && !q.Done)
                                   .Select(q => q.Row).ToList();
                if (_placeMode == "node" && _isCluster)
                {
                    // One node's RAM, not the cluster-wide pool. Only checked when the
                    // operator assigned VMs to nodes explicitly — in Auto, clustering
                    // spreads VMs across nodes and the pool is the right number.
                    string selfNode = BuildHostNodeName(hostName, remote) ?? "";
                    // VMs targeted at the node named for this host get an empty key and are
                    // skipped below; others group by upper-cased node name to match _nodeMem keys.
                    foreach (var perNode in selRam.GroupBy(r => string.Equals(r.Target ?? "", selfNode, StringComparison.OrdinalIgnoreCase)
                                                           ? "" : (r.Target ?? "").ToUpperInvariant()))
                    {
                        // A node missing from _nodeMem, or reporting negative free memory, is not
                        // checked.
                        double[] mem; if (string.IsNullOrEmpty(perNode.Key) || !_nodeMem.TryGetValue(perNode.Key, out mem) || mem[0] < 0) continue;
                        double need = perNode.Sum(VmRamGB);
                        if (need > mem[0])
                            AddLog("w", "system", string.Format("RAM check — {0}: {1:0.#} GB of VM RAM lands there, but it reported {2:0.#} GB free. VMs past the free RAM build but do not start — free memory on {0}, then start them.",
                                perNode.Key, need, mem[0]));
                    }
                }
                else if (_hostMemFree >= 0)
                {
                    double need = selRam.Sum(VmRamGB);
                    if (need > _hostMemFree)
                        AddLog("w", "system", string.Format("RAM check — {0}: the selected VMs total {1:0.#} GB of RAM, but it reported {2:0.#} GB free. VMs past the free RAM build but do not start — free memory, then start them.",
                            where, need, _hostMemFree));
                }
            }
            catch { }

            // CSV free-space check — the classic way to hang a whole cluster is a volume
            // that fills mid-copy: Windows then pauses every VM writing to it and the
            // operation wedges silently. Estimate this batch's writes and compare with
            // the volume the destination sits on.
            try
            {
                CsvSpace cs = FindTargetCsv(vhdxPath.Text?.Trim());
                if (cs != null)
                {
                    // Unlike the blocking check above, this sums every pending VM and only warns.
                    double need = _queue.Where(q => q.Row != null && q.Row.Sel && !q.Done)
                                        .Sum(q => QueueItemWriteGB(q));
                    if (need > cs.FreeGB)
                        AddLog("w", "system", string.Format("CSV check — {0}: this batch writes ~{1:0.#} GB but the volume reports {2:0.#} GB free. A CSV that fills pauses every clustered VM on it — review before continuing.",
                            cs.Path, need, cs.FreeGB));
                }
            }
            catch { }

            try
            {
                EnsureHost();
                string targetSwitch = switchCombo.SelectedItem?.ToString() ?? "";

                // Collect user selections from combos
                var networkMap = new Hashtable();
                foreach (var kv in _netMapRows)
                {
                    string picked = kv.Value.SelectedItem?.ToString();
                    if (!string.IsNullOrWhiteSpace(picked)) networkMap[kv.Key] = picked;
                }

                // ToList snapshots the queue so the loop is not affected if the queue changes
                // while awaiting.
                foreach (var q in _queue.ToList())
                {
                    if (_cancelRequested) break;
                    if (q.Done || q.Row == null || !q.Row.Sel) continue;

                    // Trial cap (once per VM, before it starts).
                    if (!lic.Licensed && licRemaining <= 0)
                    {
                        q.St.Text = "trial limit — activate";
                        q.St.Foreground = B("#F0A52A");
                        AddLog("w", q.Name, "skipped: trial limit reached on this host. Activate a license (About -> Enter license key) to migrate the rest.");
                        continue;
                    }

                    _activeItem = q;
                    q.Pb.Value = 0; q.St.Text = "migrating...";
                    if (q.RollBtn != null) { q.RollBtn.Visibility = Visibility.Collapsed; q.RollBtn.IsEnabled = true; }

                    var rec = new MigrationRecord { Name = q.Name, Src = q.Row, Start = DateTime.Now, Status = "Failed" };

                    // Compute the switches that would ACTUALLY be applied (operator pick →
                    // the target default) and record them
                    // FIRST, so the report shows what happened even when the migration
                    // then fails. Computed deliberately outside the try below: computing
                    // it inside would mean a throw leaves rec.NetMap blank on exactly the
                    // runs that need diagnosing.
                    rec.NetMap = ResolveAppliedNetMap(q.Row, networkMap, targetSwitch);
                    rec.VhdxFormat = (subformat == "fixed" ? "Fixed" : "Dynamic") + (compact && subformat != "fixed" ? " (compacted)" : "");

                    // Reset any integrity stats from an earlier failed run of this row so a
                    // Clean-up retry is not judged against a phantom missing log file.
                    q.IntegrityPassed = 0;
                    q.IntegrityOther = 0;
                    string osDisk = q.Row?.DiskFiles?.FirstOrDefault() ?? "";
                    // The first disk file is the OS disk; the rest are passed as one pipe-joined
                    // string.
                    string dataDisks = q.Row?.DiskFiles != null && q.Row.DiskFiles.Length > 1
                                       ? string.Join("|", q.Row.DiskFiles.Skip(1))
                                       : "";
                    if (string.IsNullOrEmpty(osDisk))
                    {
                        q.St.Text = "skipped"; q.St.Foreground = bDim;
                        AddLog("w", q.Name, "no source disk (connect live to migrate real VMs)");
                        rec.Status = "Skipped"; rec.Error = "no source disk"; rec.End = DateTime.Now;
                        UpsertReport(rec);
                        continue;
                    }
                    // Source OS classification → MAC advanced flag: BSD-family guests
                    // (pfSense/FreeBSD/TrueNAS!) hang at boot with spoofing off.
                    string osLower = (q.Row?.Os ?? "").ToLowerInvariant();
                    bool bsdOs = osLower.Contains("bsd") || osLower.Contains("pfsense")
                                 || osLower.Contains("opnsense") || osLower.Contains("truenas")
                                 || osLower.Contains("freenas");
                    var args = new Dictionary<string, object> {
                        { "VmName", q.Name }, { "DiskFile", osDisk }, { "DataDiskFiles", dataDisks },
                        { "MacAddressSpoofing", bsdOs },
                        // Source firmware recorded by the scan: the target machine defaults
                        // to gen 1, so a UEFI guest must boot as generation 2 too.
                        { "TargetGen", (q.Row.TargetGen == 2 ? 2 : 1) },
                        { "SwitchName", targetSwitch }, { "NetworkMap", networkMap },
                        { "VhdxSubformat", subformat }, { "CompactVhdx", compact },
                    };
                    if (!string.IsNullOrWhiteSpace(vhdxPath.Text)) args["VhdxDir"] = vhdxPath.Text.Trim();
                    // Scratch folder for VM export/extract (governed) — defaults to the VHDX folder
                    // on the engine side, which is usually too small for a fresh export.
                    if (!string.IsNullOrWhiteSpace(workDir.Text)) args["WorkDir"] = workDir.Text.Trim();
                    // Create the target machine sized to the SOURCE VM's own specification
                    // (RVTools vCPU/vRAM) instead of the 1 vCPU / 512 MB bootstrap.
                    if (q.Row.Cpu > 0) args["CpuCount"] = q.Row.Cpu;
                    // MemGB to bytes: 4 GB gives 4 × 1024³ = 4,294,967,296.
                    if (q.Row.MemGB > 0) args["MemoryBytes"] = (long)(q.Row.MemGB * 1024.0 * 1024.0 * 1024.0);
                    args["StartAfter"] = chkPowerOn.IsChecked == true;
                    if (chkOverwrite.IsChecked == true) args["AllowOverwrite"] = true;
                    args["QuarantineSource"] = chkQuarantine.IsChecked == true;
                    if (chkClusterHA.Visibility == Visibility.Visible && chkClusterHA.IsChecked == true)
                    {
                        args["MakeHighlyAvailable"] = true;
                        // A per-node preference, because a clustered role CANNOT be
                        // placed via VMLocationPath (that discards the HA resource —
                        // observed). The operator's chosen node is registered as the
                        // preferred owner instead.
                        if (_placeMode == "node" && q.Row != null && !string.IsNullOrWhiteSpace(q.Row.Target))
                            args["PreferredOwner"] = q.Row.Target;
                    }
                    // Volume assignment: the VM's VHDXs go to the volume the operator chose
                    // for it (its own folder on that volume).
                    if (_placeMode == "volume" && q.Row != null && !string.IsNullOrWhiteSpace(q.Row.Target))
                        args["VhdxDir"] = q.Row.Target;
                    if (remote) { args["HvComputerName"] = hostName; args["HvUser"] = hvUser.Text.Trim(); args["HvPassword"] = hvPass.Password; }

                    try
                    {
                        var outObjs = await _host.InvokeAsync("Invoke-BravevanMigrateVm", args, OnEngineLog);
                        q.Pb.IsIndeterminate = false;
                        // Cancel can also finish as a normal return rather than an exception, so
                        // it is checked on both paths.
                        if (_cancelRequested)
                        {
                            // Not a failure: the operator asked us to stop. Reset the bar.
                            q.Pb.Value = 0; q.St.Text = "cancelled"; q.St.Foreground = bDim;
                            rec.Status = "Cancelled";
                            if (q.RollBtn != null) { q.RollBtn.Content = "Clean up"; q.RollBtn.Visibility = Visibility.Visible; }
                            break;
                        }
                        q.Pb.Value = 100; q.Done = true;
                        // Count only migrations that actually completed against the trial.
                        if (!lic.Licensed) { LicenseGate.RecordMigration(); licRemaining--; RefreshLicenseBadge(); }

                        // Extract + apply integrity stats from the engine's returned pipeline
                        // objects (NOT _logText — it holds progress lines, not these test results).
                        ExtractTarget(outObjs, rec);
                        rec.IntegrityPassed = q.IntegrityPassed;
                        rec.IntegrityOther = q.IntegrityOther;

                        // A VM that built but did NOT start is not losing disk data, but the
                        // operation is not complete either — flag it clearly instead of a
                        // green "done" that would hide the failed boot.
                        bool wantedRun = chkPowerOn.IsChecked == true;
                        // Only a run that asked for power-on and got a target back is judged on
                        // state; without a target it counts as success.
                        if (rec.HasTarget && wantedRun
                            && !string.Equals(rec.TgtState, "Running", StringComparison.OrdinalIgnoreCase))
                        {
                            rec.Status = "Built (not started)";
                            q.St.Text = "built — did not start";
                            q.St.Foreground = B("#F0A52A");
                            AddLog("w", q.Name, "migration OK, but the VM did not power on (state: "
                                   + (string.IsNullOrEmpty(rec.TgtState) ? "unknown" : rec.TgtState)
                                   + ") - see the error above. Free resources on the host, then start it.");
                        }
                        else
                        {
                            rec.Status = "Success";
                            q.St.Text = "✔ done"; q.St.Foreground = bGreen;
                        }
                        if (q.RollBtn != null) { q.RollBtn.Content = "Roll back"; q.RollBtn.Visibility = Visibility.Visible; }
                    }
                    catch (Exception ex)
                    {
                        StopCopyTimer();
                        q.Pb.IsIndeterminate = false;
                        if (_cancelRequested)
                        {
                            // A cancelled pipeline surfaces as an exception; classify it as
                            // cancelled (not failed), no log noise.
                            q.St.Text = "cancelled"; q.St.Foreground = bDim;
                            rec.Status = "Cancelled";
                            if (q.RollBtn != null) { q.RollBtn.Content = "Clean up"; q.RollBtn.Visibility = Visibility.Visible; }
                            break;
                        }
                        q.St.Text = "failed"; q.St.Foreground = B("#FF5A5A");
                        // Runtime exceptions from the engine are often wrapped, so the inner
                        // message is preferred for the report and log.
                        rec.Status = "Failed"; rec.Error = ex.InnerException?.Message ?? ex.Message;
                        if (q.RollBtn != null) { q.RollBtn.Content = "Clean up"; q.RollBtn.Visibility = Visibility.Visible; }
                        AddLog("w", q.Name, "ERROR: " + (ex.InnerException?.Message ?? ex.Message));
                    }
                    finally
                    {
                        // Every attempted VM, including cancelled and failed, is written to the
                        // report here; the skip path above writes its own.
                        rec.End = DateTime.Now;
                        UpsertReport(rec);
                    }
                }

                AddLog("t", _cancelRequested ? "cancelled" : "done",
                       _cancelRequested ? "migration cancelled" : "all selected VMs processed");
            }
            finally
            {
                // Runs after early exits inside the try too, so the running flag and buttons are
                // always restored.
                StopCopyTimer();
                _migRunning = false; _activeItem = null;
                cancelMig.IsEnabled = true;
                // Allow export once the run is over, as long as there are results to write.
                btnSaveReport.IsEnabled = _report.Count > 0;
            }
        }

        /// <summary>The queue: a row per selected VM. An item of a VM already in the queue keeps
        /// Done, so a second Start skips what finished.</summary>
        private void BuildQueue()
        {
            var old = _queue.ToList();
            _queue.Clear(); queuePanel.Children.Clear();
            foreach (var r in _rows.Where(x => x.Sel))
            {
                var prev = old.FirstOrDefault(x => x.Row == r);
                var item = new QueueItem { Name = r.Name, Row = r, Done = prev != null && prev.Done };
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                var name = new TextBlock { Text = r.Name, Width = 200, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                item.RollBtn = new Button { Content = "Roll back", Tag = item, Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2),
                                            Visibility = item.Done ? Visibility.Visible : Visibility.Collapsed };
                item.RollBtn.Click += Rollback_Click;
                item.St = new TextBlock { Text = item.Done ? "✔ done" : "pending", Foreground = item.Done ? bGreen : bDim, Width = 300, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                item.Pb = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Value = item.Done ? 100 : 0, VerticalAlignment = VerticalAlignment.Center,
                                            Foreground = bCyan, Background = B("#0B0F17"), BorderBrush = bLine };
                DockPanel.SetDock(name, Dock.Left); DockPanel.SetDock(item.RollBtn, Dock.Right); DockPanel.SetDock(item.St, Dock.Right);
                row.Children.Add(name); row.Children.Add(item.RollBtn); row.Children.Add(item.St); row.Children.Add(item.Pb);
                queuePanel.Children.Add(row);
                _queue.Add(item);
            }
        }

        /// <summary>Source network → the switch the engine applies: the operator's pick, else the
        /// target switch.</summary>
        private static Dictionary<string, string> ResolveAppliedNetMap(VmRow row, Hashtable networkMap, string targetSwitch)
        {
            var map = new Dictionary<string, string>();
            foreach (string net in (row == null || row.SourceNetworks == null) ? new string[0] : row.SourceNetworks)
                map[net] = networkMap.ContainsKey(net) ? networkMap[net].ToString() : targetSwitch;
            return map;
        }

        /// <summary>The engine's result object (the one carrying State) into the record.</summary>
        private static void ExtractTarget(IEnumerable<PSObject> objs, MigrationRecord rec)
        {
            PSObject o = objs == null ? null : objs.LastOrDefault(x => x != null && x.Properties["State"] != null);
            if (o == null) return;
            int n;
            rec.TgtState = PropText(o, "State"); rec.TgtSecureBoot = PropText(o, "SecureBoot"); rec.TgtVhdx = PropText(o, "Vhdx");
            rec.TgtNic = PropText(o, "Nic"); rec.TgtSwitch = PropText(o, "Switch");
            if (int.TryParse(PropText(o, "Gen"), out n)) rec.TgtGen = n;
            if (int.TryParse(PropText(o, "Cpu"), out n)) rec.TgtCpu = n;
            if (int.TryParse(PropText(o, "MemMB"), out n)) rec.TgtMemMB = n;
            if (int.TryParse(PropText(o, "DataDisks"), out n)) rec.TgtDataDisks = n;
            rec.HasTarget = true;
        }

        /// <summary>Replaces the record of that VM, or adds it.</summary>
        private void UpsertReport(MigrationRecord rec)
        {
            int i = _report.FindIndex(r => r.Name == rec.Name);
            if (i >= 0) _report[i] = rec; else _report.Add(rec);
        }

        /// <summary>Writes every record, all its fields, to a CSV file the user picks.</summary>
        private void SaveReport()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "migration-report-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv" };
            if (dlg.ShowDialog(this) != true) return;
            Func<object, string> q = v => { string t = Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""; return "\"" + t.Replace("\"", "\"\"") + "\""; };
            var sb = new StringBuilder();
            sb.AppendLine("Host,VM,Status,Error,Start,End,Duration,SourceOs,SourceFirmware,SourceCpu,SourceMemGB,SourceSizeGB,SourceDisks,"
                          + "TargetState,TargetGen,TargetCpu,TargetMemMB,TargetSecureBoot,TargetVhdx,TargetDataDisks,TargetNic,TargetSwitch,"
                          + "VhdxFormat,IntegrityPassed,IntegrityOther,NetMap");
            foreach (var r in _report)
            {
                var src = r.Src ?? new VmRow();
                var cells = new object[] { _reportHvWhere, r.Name, r.Status, r.Error, r.Start.ToString("s"), r.End.ToString("s"), r.Duration.ToString(@"hh\:mm\:ss"),
                    src.Os, src.Firmware, src.Cpu, src.MemGB, src.SizeGB, string.Join(" | ", src.DiskFiles ?? new string[0]),
                    r.HasTarget ? r.TgtState : "", r.HasTarget ? (object)r.TgtGen : "", r.HasTarget ? (object)r.TgtCpu : "", r.HasTarget ? (object)r.TgtMemMB : "",
                    r.TgtSecureBoot, r.TgtVhdx, r.HasTarget ? (object)r.TgtDataDisks : "", r.TgtNic, r.TgtSwitch,
                    r.VhdxFormat, r.IntegrityPassed, r.IntegrityOther, string.Join("; ", r.NetMap.Select(kv => kv.Key + " " + ARR + " " + kv.Value)) };
                sb.AppendLine(string.Join(",", cells.Select(q)));
            }
            try { File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8); AddLog("o", "report", "saved " + dlg.FileName); }
            catch (Exception ex) { AddLog("w", "report", "could not save the report: " + ex.Message); }
        }

        /// <summary>The node name of the Hyper-V host: this machine's name when local, else the
        /// host's short name (an IP address stays as it is).</summary>
        private static string BuildHostNodeName(string host, bool remote)
        {
            if (!remote) return Environment.MachineName;
            System.Net.IPAddress ip;
            return System.Net.IPAddress.TryParse(host, out ip) ? host : host.Split('.')[0];
        }

    }
}
