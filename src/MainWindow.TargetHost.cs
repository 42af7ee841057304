/*
 * Reads the Hyper-V target through PowerShell commands run by `_host`, then fills the switch
 * dropdown, the VHDX path, the failover-cluster flags, the CSV free-space list and the per-node
 * memory figures. LoadHvInfoAsync drives this and calls LoadMemoryInfo, AddCsvDetail and
 * RefreshStepperShape along the way. BuildNetMapRows copies whatever `switchCombo` holds at that
 * moment, so its choices follow the last successful host read. Rollback_Click undoes one migrated
 * VM through a separate command and updates that queue item and its report entry.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TorleRel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// With `announce` false, nothing is written to `hvState`, so every failure, including an
        /// empty reply, passes silently.
        /// </summary>
        private async Task LoadHvInfoAsync(bool announce) {
            try {
                EnsureHost();
                string ip = hvHost.Text.Trim();
                // Credentials go into the argument set only for a remote name; a local read
                // carries just ComputerName.
                bool remote = !IsLocalName(ip);
                if (announce) hvState.Text = remote ? "reading " + ip + " ..." : "reading this machine ...";
                Dictionary<string,object> args = new Dictionary<string,object> { { "ComputerName", ip } };
                if (remote) { args["User"] = hvUser.Text.Trim(); args["Password"] = hvPass.Password; }
                Collection<PSObject> res = await _host.InvokeAsync("Get-BravevanHvInfo", args);
                PSObject o = res.FirstOrDefault();
                if (o == null) { if (announce) hvState.Text = "no response from host"; return; }
                string vp = o.Properties["VhdxPath"] == null ? null : (o.Properties["VhdxPath"].Value == null ? null : o.Properties["VhdxPath"].Value.ToString());
                // A VHDX path from the host only fills an empty box, so a path the user typed is
                // kept.
                if (!string.IsNullOrWhiteSpace(vp) && string.IsNullOrWhiteSpace(vhdxPath.Text)) vhdxPath.Text = vp;
                // fill the switch dropdown
                var names = new List<string>();
                var sw = o.Properties["Switches"] == null ? null : o.Properties["Switches"].Value;
                // Switches may arrive as one string or as a collection, either wrapped in a
                // PSObject; BaseObject unwraps it first.
                var swo = sw as PSObject; if (swo != null) sw = swo.BaseObject;
                var swStr = sw as string;
                // The string case is tested before IEnumerable because a string is itself
                // enumerable and would otherwise add one entry per character, e.g. "External"
                // becoming eight names.
                if (swStr != null) { if (!string.IsNullOrWhiteSpace(swStr)) names.Add(swStr); }
                else { var swk = sw as System.Collections.IEnumerable;
                    if (swk != null) { foreach (var item in swk) {
                        var n = item is PSObject ? ((PSObject)item).BaseObject : item;
                        var s = n == null ? null : n.ToString();
                        if (!string.IsNullOrWhiteSpace(s)) names.Add(s);
                    } } }
                // The dropdown is rebuilt only when at least one name came back, so an empty reply
                // leaves the previous list in place.
                if (names.Count > 0) {
                    var prevSwitch = switchCombo.SelectedItem as string;
                    switchCombo.Items.Clear();
                    foreach (string s in names) switchCombo.Items.Add(s);
                    // The earlier pick is restored if the host still reports it; otherwise the
                    // first switch is selected.
                    if (prevSwitch != null && names.Contains(prevSwitch)) switchCombo.SelectedItem = prevSwitch;
                    if (switchCombo.SelectedIndex < 0) switchCombo.SelectedIndex = 0;
                }
                // Failover Cluster info -> CSV placement hints (best effort)
                try {
                    var ci = await _host.InvokeAsync("Get-BravevanClusterInfo", args);
                    var cl = ci.FirstOrDefault();
                    bool clustered = false;
                    // A missing Clustered value converts to false; a value that cannot convert
                    // throws and is swallowed, leaving false.
                    try { clustered = cl != null && Convert.ToBoolean(cl.Properties["Clustered"] == null ? null : cl.Properties["Clustered"].Value); } catch { }
                    if (clustered) {
                        string cname = cl.Properties["ClusterName"] == null ? "" : (cl.Properties["ClusterName"].Value == null ? "" : cl.Properties["ClusterName"].Value.ToString());
                        var csvs = new List<string>();
                        var cv = cl.Properties["Csvs"] == null ? null : cl.Properties["Csvs"].Value;
                        var cvo = cv as PSObject; if (cvo != null) cv = cvo.BaseObject;
                        var cvStr = cv as string;
                        if (cvStr != null) { if (!string.IsNullOrWhiteSpace(cvStr)) csvs.Add(cvStr); }
                        else { var cvk = cv as System.Collections.IEnumerable;
                            if (cvk != null) { foreach (var item in cvk) { var n = item is PSObject ? ((PSObject)item).BaseObject : item; var s = n == null ? null : n.ToString(); if (!string.IsNullOrWhiteSpace(s)) csvs.Add(s); } } }
                        // The first CSV listed becomes the primary one, used for the default disk
                        // path and the hint text.
                        string primary = csvs.Count > 0 ? csvs[0] : null;
                        // The cached CSV space is emptied before refilling, so stale volumes from
                        // an earlier host do not survive.
                        _csvSpace.Clear();
                        var cd = cl.Properties["CsvDetail"] == null ? null : cl.Properties["CsvDetail"].Value;
                        var cdo = cd as PSObject; if (cdo != null) cd = cdo.BaseObject;
                        var cdStr = cd as string;
                        if (cdStr != null) AddCsvDetail(cdStr);
                        else { var cdk = cd as System.Collections.IEnumerable;
                            if (cdk != null) { foreach (var item in cdk) { var n = item is PSObject ? ((PSObject)item).BaseObject : item; AddCsvDetail(n == null ? null : n.ToString()); } } }
                        chkClusterHA.Visibility = Visibility.Visible;
                        // A path that already mentions ClusterStorage is left alone; otherwise,
                        // with primary "C:\ClusterStorage\Volume1" and path "D:\VMs", the box
                        // becomes "C:\ClusterStorage\Volume1\VHDs".
                        if (!string.IsNullOrWhiteSpace(primary) && (string.IsNullOrWhiteSpace(vhdxPath.Text) || vhdxPath.Text.IndexOf("ClusterStorage", StringComparison.OrdinalIgnoreCase) < 0))
                            vhdxPath.Text = System.IO.Path.Combine(primary, "VHDs");
                        var nodesList = new List<string>();
                        var nv = cl.Properties["Nodes"] == null ? null : cl.Properties["Nodes"].Value;
                        var nvo = nv as PSObject; if (nvo != null) nv = nvo.BaseObject;
                        var nvStr = nv as string;
                        if (nvStr != null) { if (!string.IsNullOrWhiteSpace(nvStr)) nodesList.Add(nvStr); }
                        else { var nvk = nv as System.Collections.IEnumerable;
                            if (nvk != null) { foreach (var item in nvk) { var n = item is PSObject ? ((PSObject)item).BaseObject : item; var s = n == null ? null : n.ToString(); if (!string.IsNullOrWhiteSpace(s)) nodesList.Add(s); } } }
                        // These two fields, together with `_csvSpace`, form the cluster state that
                        // the rest of the window reads.
                        _isCluster = true; _clusterNodes = nodesList;
                        prefOwnerPanel.Visibility = Visibility.Collapsed;
                        clusterHint.Visibility = Visibility.Visible;
                        clusterHint.Text = "Cluster detected: '" + cname + "' (" + nodesList.Count + " node" + (nodesList.Count == 1 ? "" : "s") + ").  Checked = each VM is registered as a highly-available role; its disk + config go on a CSV (" + (primary ?? "C:\\ClusterStorage\\...") + ").  With HA checked and more than one node, Next opens the Placement step so you can put each VM on a specific node.  The mapped switch must exist on every node.";
                    } else { _isCluster = false; _clusterNodes = null; _csvSpace.Clear();
                        chkClusterHA.IsChecked = false; chkClusterHA.Visibility = Visibility.Collapsed;
                        clusterHint.Visibility = Visibility.Collapsed; prefOwnerPanel.Visibility = Visibility.Collapsed; }
                } catch { _isCluster = false; _clusterNodes = null; _csvSpace.Clear();
                    chkClusterHA.IsChecked = false; chkClusterHA.Visibility = Visibility.Collapsed;
                    clusterHint.Visibility = Visibility.Collapsed; prefOwnerPanel.Visibility = Visibility.Collapsed; }
                // Memory is read and the stepper reshaped only after the cluster fields are
                // settled.
                await LoadMemoryInfo(ip, remote);
                RefreshStepperShape();
                if (announce) {
                    string where = remote ? ip : "this machine";
                    // With zero switches, the message also flags a missing VHDX path as a hint
                    // that the Hyper-V role may be absent.
                    if (names.Count == 0) hvState.Text = "reached " + where + " but found no virtual switches" + (string.IsNullOrWhiteSpace(vp) ? " (and no VHDX path - is the Hyper-V role installed there?)" : "");
                    else hvState.Text = "✔ " + where + "  ·  " + names.Count + " switch(es)" + (string.IsNullOrWhiteSpace(vp) ? "" : "  ·  VHDX path loaded");
                }
            } catch (Exception ex) {
                // When an inner exception exists, its message is shown instead of the outer
                // wrapper's.
                if (announce) hvState.Text = "load failed: " + (ex.InnerException == null ? ex.Message : ex.InnerException.Message);
            }
        }

        /// <summary>
        /// A fire-and-forget wrapper for event-style callers; LoadHvInfoAsync catches its own
        /// exceptions, so nothing escapes this async void.
        /// </summary>
        private async void LoadHvInfo(bool announce) { await LoadHvInfoAsync(announce); }

        /// <summary>Free and total memory of each cluster node, or of the standalone host; the host
        /// figures are the sum (the cluster's pool). Left at -1 when the read fails.</summary>
        private async Task LoadMemoryInfo(string ip, bool remote) {
            // Resetting first means a failed or empty read leaves both host figures at -1 and no
            // node entries.
            _nodeMem.Clear(); _hostMemFree = -1; _hostMemTotal = -1;
            try {
                var args = new Dictionary<string,object> { { "ComputerName", ip } };
                if (remote) { args["User"] = hvUser.Text.Trim(); args["Password"] = hvPass.Password; }
                double free = 0, total = 0; int read = 0;
                foreach (PSObject o in await _host.InvokeAsync("Get-BravevanMemoryInfo", args)) {
                    double f, t;
                    // These parses use the current culture, unlike AddCsvDetail; a row where
                    // either number fails to parse is skipped and not counted.
                    if (!double.TryParse(PropText(o, "FreeGB"), out f) || !double.TryParse(PropText(o, "TotalGB"), out t)) continue;
                    // Rows are keyed by node name, so a repeated name overwrites the map entry but
                    // still adds to the sums; nodes reporting 12/64 and 20/64 give free 32 and
                    // total 128.
                    _nodeMem[PropText(o, "Node")] = new[] { f, t };
                    free += f; total += t; read++;
                }
                // The sums are stored only if at least one row parsed.
                if (read > 0) { _hostMemFree = free; _hostMemTotal = total; }
            } catch { }
        }

        /// <summary>One CsvDetail entry, "path|freeGB|sizeGB" in the invariant culture.</summary>
        private void AddCsvDetail(string s) {
            if (string.IsNullOrWhiteSpace(s)) return;
            // For example, "C:\ClusterStorage\Volume1|512.5|1024" yields path
            // "C:\ClusterStorage\Volume1", free 512.5 and size 1024; fields past the third are
            // ignored.
            string[] p = s.Split('|');
            double free, size;
            // An entry with fewer than three fields or an unparseable number is dropped without
            // error.
            if (p.Length < 3 || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out free)
                || !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out size)) return;
            _csvSpace.Add(new CsvSpace { Path = p[0].Trim(), FreeGB = free, SizeGB = size });
        }

        /// <summary>A row per distinct source network of the selected VMs, each with the host's
        /// switches; a pick made earlier is kept, else a switch of the same name, else none (the
        /// target switch applies).</summary>
        private void BuildNetMapRows() {
            // Only selected rows count, and network names are de-duplicated case-insensitively, so
            // "LAN" and "lan" share one row.
            var nets = _rows.Where(r => r.Sel && r.SourceNetworks != null).SelectMany(r => r.SourceNetworks).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Earlier picks are captured before the rows are cleared so they can be restored by
            // network name.
            var prev = _netMapRows.ToDictionary(kv => kv.Key, kv => kv.Value.SelectedItem as string, StringComparer.OrdinalIgnoreCase);
            _netMapRows.Clear(); netMapPanel.Children.Clear();
            foreach (string net in nets) {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var label = new TextBlock { Text = net, Width = 260, FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(label, Dock.Left); row.Children.Add(label);
                var combo = new ComboBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
                // Each row gets its own copy of the host's switch names as strings.
                foreach (object sw in switchCombo.Items) combo.Items.Add(sw.ToString());
                string want; prev.TryGetValue(net, out want);
                // With no earlier pick, a switch whose name matches the network exactly is
                // preselected; otherwise the selection stays empty.
                if (want == null && combo.Items.Contains(net)) want = net;
                combo.SelectedItem = want;
                row.Children.Add(combo);
                netMapPanel.Children.Add(row);
                // Each network name maps to its combo, which is how the chosen switch is later
                // looked up.
                _netMapRows[net] = combo;
            }
            // A placeholder line replaces the empty panel when no network is reported.
            if (nets.Count == 0) netMapPanel.Children.Add(new TextBlock { Text = "the selected VMs report no source networks", Foreground = bDim });
        }

        // ---------- rollback ----------
        private bool ConfirmRollback(string name, int disks, bool unquarantine) {
            // The disk count only appears in the prompt; the removal itself is done by the engine
            // command.
            string text = "Remove the Hyper-V VM '" + name + "', its cluster role and its " + disks + " VHDX file(s)?"
                        + (unquarantine ? "\n\nThe ESXi source's network cards are connected again." : "");
            return MessageBox.Show(this, text, "Roll back " + name, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
        private async void Rollback_Click(object sender, RoutedEventArgs e) {
            QueueItem item = ((Button)sender).Tag as QueueItem;
            if (item == null) return;
            // Rollback is refused while a migration runs, so the two never touch the host at once.
            if (_migRunning) { AddLog("w","system","can't roll back while a migration is running - cancel it first."); return; }
            // A first disk path beginning with '[' (the ESXi datastore form) turns on reconnecting
            // the source's NICs; a missing row or no disks gives false.
            bool unquarantine = item.Row?.DiskFiles?.FirstOrDefault()?.StartsWith("[") ?? false;
            if (!ConfirmRollback(item.Name, item.Row?.DiskFiles?.Length ?? 0, unquarantine)) return;
            // The button is disabled before the await so it cannot be clicked again while the
            // rollback is in progress.
            item.RollBtn.IsEnabled = false; item.St.Text = "rolling back..."; item.St.Foreground = bDim;
            var args = new Dictionary<string,object> { { "VmName", item.Name }, { "UnquarantineSource", unquarantine } };
            string hvIp = hvHost.Text.Trim();
            // Hyper-V credentials are passed only when the target is remote, as in the info reads.
            if (!IsLocalName(hvIp)) {
                args["HvComputerName"] = hvIp;
                args["HvUser"] = hvUser.Text.Trim();
                args["HvPassword"] = hvPass.Password;
            }
            try {
                EnsureHost();
                // OnEngineLog receives the command's log output while it runs.
                await _host.InvokeAsync("Invoke-BravevanRollback", args, OnEngineLog);
                // On success, the item returns to a not-done state with its progress at zero and
                // its rollback button hidden.
                item.St.Text = "rolled back"; item.St.Foreground = bDim; item.Pb.Value = 0; item.Done = false;
                item.RollBtn.Visibility = Visibility.Collapsed;
                // Only the first report entry with this exact name is marked.
                var rr = _report.FirstOrDefault(r => r.Name == item.Name);
                if (rr != null) rr.Status = "Rolled back";
            } catch (Exception ex) {
                // On failure, the button is enabled again so the rollback can be retried.
                item.St.Text = "rollback failed"; item.St.Foreground = B("#FF5A5A"); item.RollBtn.IsEnabled = true;
                AddLog("w", item.Name, "ROLLBACK ERROR: " + (ex.InnerException == null ? ex.Message : ex.InnerException.Message));
            }
        }
    }
}
