/*
 * Builds the placement step, where each selected VM is assigned a cluster node or a local volume.
 * BuildPlaceTargets picks the mode ("node", "volume" or "none") and fills _placeTargets, and
 * PopulatePlacement reads both to build the banner, the set-all combo and one row per VM. Each
 * row's combo writes the chosen target id into VmRow.Target, and RenderPlaceCards then shows one
 * summary card per target plus an Auto card. SpreadEvenly and ApplyTargets reassign every VM at
 * once. _placeVms, _placeCombos and _placeDots stay index-aligned, and _placeUpdating mutes the
 * combo handlers during bulk writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorleRel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows an explanation panel and returns when there is at most one target. Otherwise it
        /// rebuilds the banner, headings, set-all combo and one row per VM. Each row's combo and
        /// dot are appended in _placeVms order, so entry i of _placeCombos and _placeDots belongs
        /// to _placeVms[i], which ApplyTargets relies on.
        /// </summary>
        private void PopulatePlacement()
        {
            // Rebuilt on every call from the rows currently selected, so its order sets the row
            // order and the index used by every other list here.
            _placeVms = _rows.Where(r => r.Sel).ToList();
            bool nodeMode = _placeMode == "node";

            if (_placeTargets.Count <= 1)               // nothing to choose — say so instead of an empty list
            {
                placeAssignBar.Visibility = Visibility.Collapsed;
                placeTablePanel.Visibility = Visibility.Collapsed;
                placeCards.Visibility = Visibility.Collapsed;
                placeBanner.Visibility = Visibility.Collapsed;
                placeNothingPanel.Visibility = Visibility.Visible;

                // With one target the message names it, for example "N1 (the only cluster node)"
                // in node mode. With none it falls back to generic host wording or the trimmed
                // host-name text.
                string where = _placeTargets.Count == 1
                    ? _placeTargets[0].Primary + (nodeMode ? " (the only cluster node)" : "  " + _placeTargets[0].Sub)
                    : (nodeMode ? "this host, as a highly available VM" : (IsLocalName(hvHost.Text) ? "this machine (local Hyper-V)" : hvHost.Text.Trim()));
                placeHeading.Text = "Placement";
                placeSub.Text     = "";
                placeNothingHead.Text = "Nothing to place here";
                placeNothingBody.Text = "All " + _placeVms.Count + (_placeVms.Count == 1 ? " selected VM " : " selected VMs ")
                    + "will build on " + where + ". There is no per-VM placement to choose here — continue to start the migration.";
                // Leaving here builds no rows or cards, since a single destination leaves nothing
                // to choose.
                return;
            }

            placeNothingPanel.Visibility = Visibility.Collapsed;
            placeAssignBar.Visibility = Visibility.Visible;
            placeTablePanel.Visibility = Visibility.Visible;
            placeCards.Visibility = Visibility.Visible;
            placeBanner.Visibility = Visibility.Visible;

            // ---- cluster (nodes) or standalone (volumes) ----
            placeBanner.BorderBrush = B(nodeMode ? "#3A8C5A" : "#1E6E86");
            placeBanner.Background  = B(nodeMode ? "#0F1E17" : "#0C1A22");
            var bannerRow = new DockPanel { VerticalAlignment = VerticalAlignment.Center, LastChildFill = true };
            var badge = new Border {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13), BorderThickness = new Thickness(1.5),
                BorderBrush = B(nodeMode ? "#34D07F" : "#2FD6EE"), Margin = new Thickness(0,0,12,0),
                VerticalAlignment = VerticalAlignment.Center };
            badge.Child = new TextBlock { Text = nodeMode ? "✓" : "▣", Foreground = B(nodeMode ? "#34D07F" : "#2FD6EE"),
                FontWeight = FontWeights.Bold, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(badge, Dock.Left);
            bannerRow.Children.Add(badge);
            // Trimmed so that a blank note adds no extra line break to the banner text below.
            string note = (nodeMode ? CsvSpaceNote() : HostRamNote()).Trim();
            bannerRow.Children.Add(new TextBlock {
                VerticalAlignment = VerticalAlignment.Center, FontSize = 13, Foreground = B("#8A98AC"), TextWrapping = TextWrapping.Wrap,
                Text = (nodeMode
                        ? ("Failover cluster — " + _placeTargets.Count + " nodes. Disks land on the shared CSV, so any node can own any VM; placement is an instant ownership move.")
                        : ("Standalone host — " + _placeTargets.Count + " local volumes. Each VM's VHDX lands on the volume you pick; the tool flags a drive before it overfills."))
                       + (note.Length>0 ? "\n" + note : "")
            });
            placeBanner.Child = bannerRow;

            placeHeading.Text = nodeMode ? "Place each VM on a node" : "Place each VM on a volume";
            placeSub.Text     = nodeMode
                ? "Every VM is built on the shared storage, then moved to the node you choose (Live if running, else Quick). Spread the batch across the cluster, or send specific VMs to specific hosts."
                : "This host has more than one drive. Send each VM to a specific volume, or spread the batch so no single drive fills up.";
            placeTargetHdr.Text = nodeMode ? "ENDS UP ON (NODE)" : "ENDS UP ON (VOLUME)";
            btnSpread.Content   = nodeMode ? "Spread across nodes" : "Spread across drives";
            // AutoLabel depends on _placeMode, so it must be read after BuildPlaceTargets has set
            // the mode.
            btnLetDecide.Content = AutoLabel;

            // ---- the one control: "Set all to…" ----
            cboSetAll.Items.Clear();
            // Index 0 is only a prompt, so target k sits at index k+1, the same offset the per-VM
            // combos get from their Auto entry.
            cboSetAll.Items.Add("Set all to…");
            foreach (var pt in _placeTargets)
                cboSetAll.Items.Add(nodeMode ? pt.Primary : (pt.Primary + "  " + pt.Sub));
            cboSetAll.SelectedIndex = 0;

            // ---- the per-VM list (rows built here; cards are handled by RenderPlaceCards) ----
            placeList.Children.Clear();
            // All three lists are cleared together so the rebuilt rows restart the index alignment
            // at zero.
            _placeCombos.Clear();
            _placeDots.Clear();

            foreach (var vm in _placeVms)
            {
                var row = new Grid { Margin = new Thickness(0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

                var name = new TextBlock { Text = vm.Name, Foreground = B("#E7EDF5"), FontFamily = new FontFamily("Consolas"), FontSize = 13, FontWeight = FontWeights.SemiBold,
                                           VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14,10,4,10), TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(name, 0); row.Children.Add(name);
                var os = new TextBlock { Text = vm.Os, Foreground = B("#8A98AC"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                                         Margin = new Thickness(4,10,4,10), TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(os, 1); row.Children.Add(os);
                // Rounded to whole GB. VmSizeGB uses the used size when it is positive, else the
                // provisioned size.
                var size = new TextBlock { Text = ((int)Math.Round(VmSizeGB(vm))) + " GB", Foreground = B("#C6D0DE"), FontFamily = new FontFamily("Consolas"), FontSize = 13,
                                           VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4,10,4,10) };
                Grid.SetColumn(size, 2); row.Children.Add(size);

                // destination: a dot + a combo (Auto / each volume / each node)
                var dest = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14,8,12,8), VerticalAlignment = VerticalAlignment.Center };
                var dot = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Margin = new Thickness(0,0,9,0), VerticalAlignment = VerticalAlignment.Center };
                var combo = new ComboBox { Width = 250, VerticalAlignment = VerticalAlignment.Center };
                // Item 0 is Auto and items 1..N follow _placeTargets order, which is the +1/-1
                // offset IndexOfTargetId and IdAtIndex convert across.
                combo.Items.Add(AutoLabel);
                foreach (var pt in _placeTargets)
                    combo.Items.Add(nodeMode ? pt.Primary : (pt.Primary + "   ·   " + FmtGB(pt.FreeBytes) + " free"));
                // Restores an earlier choice. An empty or unknown id resolves to index 0, so the
                // combo shows Auto.
                combo.SelectedIndex = IndexOfTargetId(vm.Target);
                PaintDot(dot, ColorForId(vm.Target));
                // Skipped while ApplyTargets writes SelectedIndex in bulk, so cards are not
                // re-rendered once per row. Otherwise it stores the id (empty for Auto), recolours
                // this row's dot and redraws the cards.
                combo.SelectionChanged += (s, e) => { if (_placeUpdating) return; vm.Target = IdAtIndex(combo.SelectedIndex); PaintDot(dot, ColorForId(vm.Target)); RenderPlaceCards(); };
                dest.Children.Add(dot); dest.Children.Add(combo);
                Grid.SetColumn(dest, 3); row.Children.Add(dest);

                var wrap = new Border { BorderBrush = B("#1B2431"), BorderThickness = new Thickness(0,0,0,1), Child = row };
                placeList.Children.Add(wrap);
                _placeCombos.Add(combo);
                _placeDots.Add(dot);
            }
            // Drawn once after all rows exist, because the cards sum VM sizes over the whole
            // _placeVms list.
            RenderPlaceCards();
        }

        /// <summary>The placement targets: the cluster's nodes when HA is checked and there is more
        /// than one, else the fixed drives of a local standalone host with more than one; else none.</summary>
        private void BuildPlaceTargets()
        {
            var targets = new List<PlacementTarget>();
            string mode = "none";
            // The HA box counts only when it is both visible and checked.
            bool ha = chkClusterHA.Visibility == Visibility.Visible && chkClusterHA.IsChecked == true;
            if (_isCluster && ha && _clusterNodes != null && _clusterNodes.Count > 1)
            {
                mode = "node";
                foreach (string n in _clusterNodes)
                {
                    double[] mem;
                    var t = new PlacementTarget { Id = n, Primary = n, Sub = "", HasCapacity = false };
                    // A _nodeMem entry holds free memory at [0] and total at [1]. Nodes without an
                    // entry keep the target's default memory values.
                    if (_nodeMem.TryGetValue(n, out mem)) { t.MemFreeGB = mem[0]; t.MemTotalGB = mem[1]; }
                    targets.Add(t);
                }
            }
            else if (!_isCluster && IsLocalName(hvHost.Text))
            {
                var drives = new List<System.IO.DriveInfo>();
                // Any failure while enumerating drives leaves the list empty, so the mode stays
                // "none".
                try { drives = System.IO.DriveInfo.GetDrives().Where(d => d.DriveType == System.IO.DriveType.Fixed && d.IsReady).ToList(); } catch { }
                if (drives.Count > 1)
                {
                    mode = "volume";
                    // The same folder as the VHDX path, on each drive.
                    string p = vhdxPath.Text.Trim(), root = string.IsNullOrEmpty(p) ? "" : System.IO.Path.GetPathRoot(p);
                    string rel = string.IsNullOrEmpty(p) ? "Hyper-V\\Virtual Hard Disks" : p.Substring(root.Length);
                    foreach (var d in drives)
                        targets.Add(new PlacementTarget { Id = System.IO.Path.Combine(d.RootDirectory.FullName, rel), Primary = d.Name,
                            Sub = string.IsNullOrEmpty(d.VolumeLabel) ? "Local Disk" : d.VolumeLabel, FreeBytes = d.AvailableFreeSpace, HasCapacity = true });
                }
            }
            // Colours cycle through the palette by target index. With four colours, the fifth
            // target reuses the first.
            for (int i = 0; i < targets.Count; i++) targets[i].ColorHex = _placeColors[i % _placeColors.Length];
            _placeMode = mode;
            _placeTargets = targets;
        }

        /// <summary>
        /// Shown as item 0 in every per-VM combo, and its wording follows the current mode.
        /// </summary>
        private string AutoLabel { get { return _placeMode == "node" ? "Auto - the cluster decides" : "Auto - the host picks"; } }

        /// <summary>The combo index of a target id: 0 (Auto) for an empty or unknown id.</summary>
        private int IndexOfTargetId(string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            // The match ignores case. FindIndex returns -1 for a miss, and the +1 turns that into
            // 0 (Auto).
            return _placeTargets.FindIndex(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) + 1;
        }

        /// <summary>
        /// Inverse of IndexOfTargetId. Index 0 or an out-of-range index gives the empty id, which
        /// means Auto.
        /// </summary>
        private string IdAtIndex(int i) { return (i <= 0 || i > _placeTargets.Count) ? "" : _placeTargets[i - 1].Id; }

        private string ColorForId(string id)
        {
            int i = IndexOfTargetId(id);
            // Auto and unknown ids get the grey that RenderPlaceCards also uses for the Auto card.
            return i == 0 ? "#5B6980" : _placeTargets[i - 1].ColorHex;
        }

        /// <summary>Used size, else provisioned.</summary>
        private static double VmSizeGB(VmRow r) { return r.ActualGB > 0 ? r.ActualGB : r.SizeGB; }

        /// <summary>The VM's memory; one without a figure is built with the engine's 512 MB.</summary>
        private static double VmRamGB(VmRow r) { return r.MemGB > 0 ? r.MemGB : 0.5; }

        /// <summary>What the VHDX writes: a fixed one its provisioned size, a dynamic one the used size.</summary>
        private double VmDiskWriteGB(VmRow r) { return vhdxFormatCombo.SelectedIndex == 1 ? r.SizeGB : VmSizeGB(r); }

        /// <summary>
        /// Finds the CSV that holds the VHDX path and compares its free space with the batch's
        /// total disk write. For example, 400 GB free against a 450 GB batch appends the "MORE THAN
        /// IS FREE" warning. With no matching CSV it returns an empty note.
        /// </summary>
        private string CsvSpaceNote()
        {
            CsvSpace cs = FindTargetCsv(vhdxPath.Text?.Trim());
            if (cs == null) return "";
            double need = _placeVms.Sum(VmDiskWriteGB);
            return string.Format("CSV {0}: {1:0.#} of {2:0.#} GB free  ·  this batch writes ~{3:0.#} GB{4}", cs.Path, cs.FreeGB, cs.SizeGB, need,
                need > cs.FreeGB ? "  -  MORE THAN IS FREE" : "");
        }

        private string HostRamNote()
        {
            // A negative free figure means host memory is unknown, so no note is shown.
            if (_hostMemFree < 0) return "";
            return string.Format("Host RAM: {0:0.#} of {1:0.#} GB free  ·  the selected VMs need {2:0.#} GB", _hostMemFree, _hostMemTotal, _placeVms.Sum(VmRamGB));
        }

        /// <summary>The CSV the path lies under (the longest matching mount path), or null.</summary>
        private CsvSpace FindTargetCsv(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Appending "\" stops "C:\ClusterStorage\Volume1" from matching a path under
            // "...\Volume10". When both "C:\ClusterStorage" and "C:\ClusterStorage\Volume1" match
            // "C:\ClusterStorage\Volume1\VMs", the longer one wins.
            return _csvSpace.Where(c => !string.IsNullOrEmpty(c.Path)
                                        && (path.Equals(c.Path, StringComparison.OrdinalIgnoreCase)
                                            || path.StartsWith(c.Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                            .OrderByDescending(c => c.Path.Length).FirstOrDefault();
        }

        private static void PaintDot(System.Windows.Shapes.Ellipse dot, string hex)
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            dot.Fill = new SolidColorBrush(c);
            // A zero-depth shadow in the same colour gives the dot a glow rather than an offset
            // shadow.
            dot.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = c, BlurRadius = 7, ShadowDepth = 0, Opacity = 0.9 };
        }

        /// <summary>
        /// Divides by 1024³ and rounds, so 1.5 GiB prints as "2 GB". N0 adds the culture's
        /// thousands separator.
        /// </summary>
        private static string FmtGB(long bytes) { return ((long)Math.Round(bytes / (1024.0 * 1024.0 * 1024.0))).ToString("N0") + " GB"; }

        /// <summary>
        /// The pick function gets each VM and its index and returns a target id. That id is written
        /// to the VM, its combo and its dot, with the combo handlers muted by _placeUpdating, and
        /// the cards are redrawn once at the end.
        /// </summary>
        private void ApplyTargets(Func<VmRow, int, string> pick)
        {
            _placeUpdating = true;
            for (int i = 0; i < _placeVms.Count; i++)
            {
                string id = pick(_placeVms[i], i);
                _placeVms[i].Target = id;
                _placeCombos[i].SelectedIndex = IndexOfTargetId(id);
                PaintDot(_placeDots[i], ColorForId(id));
            }
            _placeUpdating = false;
            RenderPlaceCards();
        }

        private void SpreadEvenly()
        {
            // longest-processing-time greedy: biggest VM first, onto the target with the lowest fill
            // ratio (load vs usable space; a node has no capacity, so it gets a flat 1 TB nominal weight).
            var load = _placeTargets.ToDictionary(t => t.Id, t => 0.0);
            // The original index is carried along, but the assignment is keyed by the VmRow
            // itself.
            var bySize = _placeVms.Select((v, i) => new { v, i }).OrderByDescending(x => VmSizeGB(x.v)).ToList();
            var choice = new Dictionary<VmRow, string>();                 // robust even for duplicate names
            foreach (var x in bySize)
            {
                // Only a strictly lower ratio replaces the current best, so ties go to the
                // earliest target.
                string best = _placeTargets[0].Id; double bestR = double.MaxValue;
                foreach (var t in _placeTargets)
                {
                    // Free space below 1 GB counts as 1 GB, which avoids dividing by zero. Because
                    // every node gets the same weight, node mode simply balances total GB. For
                    // example, volumes with 100 and 300 GB free and VMs of 80, 60 and 50 GB give
                    // 80 to the first (tie at 0), 60 to the second (0.8 vs 0), and 50 to the
                    // second (0.8 vs 0.2).
                    double denom = t.HasCapacity ? Math.Max(1.0, t.FreeBytes / (1024.0 * 1024.0 * 1024.0)) : 1000.0;
                    double r = load[t.Id] / denom;
                    if (r < bestR) { bestR = r; best = t.Id; }
                }
                choice[x.v] = best; load[best] += VmSizeGB(x.v);
            }
            // The chosen target was computed per VM above, so the index argument is ignored.
            ApplyTargets((vm, i) => choice[vm]);
        }

        /// <summary>
        /// Rebuilds every card from the current VmRow.Target values, with one card per target in
        /// _placeTargets order plus an Auto card when any VM is unassigned.
        /// </summary>
        private void RenderPlaceCards()
        {
            placeCards.Items.Clear();
            bool nodeMode = _placeMode == "node";

            // The heaviest target's GB, at least 1, scales the bars that have no capacity to
            // compare against. With loads of 200 and 50 GB, the bars read 100% and 25%.
            double max = 1;
            foreach (var t in _placeTargets)
            { double g = _placeVms.Where(v => v.Target == t.Id).Sum(VmSizeGB); if (g > max) max = g; }

            foreach (var t in _placeTargets)
            {
                var here = _placeVms.Where(v => v.Target == t.Id).ToList();
                double gb = here.Sum(VmSizeGB);
                // Only volumes can overflow on disk, since nodes write to the shared CSV.
                bool over = t.HasCapacity && gb > t.FreeBytes / (1024.0 * 1024.0 * 1024.0);
                double freeGB = t.FreeBytes / (1024.0 * 1024.0 * 1024.0);
                // For a volume, 150 GB against 300 GB free gives 50%, capped at 100. Free space
                // under 1 GB is treated as 1.
                double pct = t.HasCapacity ? Math.Min(100, gb / Math.Max(1, freeGB) * 100.0) : (gb / max * 100.0);
                // The int cast truncates, so being 20.7 GB over shows "over by 20".
                string meta = t.HasCapacity ? (over ? ("over by " + (int)(gb - freeGB) + " GB") : ((int)(freeGB - gb) + " GB left")) : "shared CSV";

                // RAM load (cluster nodes only): how much of this node's free memory the assigned VMs would sit on.
                string ramLine = null; bool ramOver = false;
                if (nodeMode)
                {
                    double ramWanted = here.Sum(VmRamGB);
                    // A negative free figure is treated as unreadable memory.
                    if (t.MemFreeGB >= 0) {
                        ramOver = ramWanted > t.MemFreeGB;
                        ramLine = $"RAM  {t.MemFreeGB:0.#} of {t.MemTotalGB:0.#} GB free  ·  assigned {ramWanted:0.#} GB";
                        // In node mode the bar and footer show RAM use rather than disk. For
                        // example, 12 GB assigned against 48 GB free gives 25%. The 0.1 floor
                        // avoids dividing by zero when no memory is free.
                        pct = Math.Min(100, ramWanted / Math.Max(0.1, t.MemFreeGB) * 100.0);   // fuller = free RAM burning down
                        meta = ramOver ? $"over free RAM by {ramWanted - t.MemFreeGB:0.#} GB" : $"{t.MemFreeGB - ramWanted:0.#} GB RAM left";
                    } else {
                        ramLine = "RAM  could not be read from this node";
                    }
                }
                // Disk and RAM overflow both turn the card red, while ramOver alone colours the
                // RAM line. The volume label is left off in node mode.
                placeCards.Items.Add(BuildCard(t.ColorHex, t.Primary, nodeMode ? "" : t.Sub, here.Count, gb, over || ramOver, pct, meta, ramLine, ramOver));
            }

            // VMs left on Auto are gathered into one grey card, scaled against the same maximum
            // and never flagged as over.
            int auto = _placeVms.Count(v => string.IsNullOrEmpty(v.Target));
            if (auto > 0)
            {
                double gb = _placeVms.Where(v => string.IsNullOrEmpty(v.Target)).Sum(VmSizeGB);
                placeCards.Items.Add(BuildCard("#5B6980", nodeMode ? "cluster decides" : "host picks", "", auto, gb, false, gb / max * 100.0, "chosen at migration"));
            }
        }

        /// <summary>
        /// Builds a card with a header (dot, name, optional label, VM count), an optional RAM line,
        /// a usage bar and a footer with size and status. The bar is two star columns sized pct and
        /// 100-pct after clamping to 0–100, so 30 gives 30* filled and 70* empty. The over flag
        /// turns the border, bar fill and size text red.
        /// </summary>
        private UIElement BuildCard(string colorHex, string primary, string sub, int count, double gb, bool over, double pct, string meta, string ramLine = null, bool ramOver = false)
        {
            var col = (Color)ColorConverter.ConvertFromString(colorHex);
            var card = new Border { BorderBrush = B(over ? "#8A3A3A" : "#2A3648"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                                    Background = B("#131A24"), Padding = new Thickness(13,12,14,12), Margin = new Thickness(0,0,12,0) };
            var stack = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Margin = new Thickness(0,0,8,0), VerticalAlignment = VerticalAlignment.Center, Fill = new SolidColorBrush(col) };
            head.Children.Add(dot);
            head.Children.Add(new TextBlock { Text = primary, Foreground = B("#E7EDF5"), FontFamily = new FontFamily("Consolas"), FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            if (!string.IsNullOrEmpty(sub))
                head.Children.Add(new TextBlock { Text = "  " + sub, Foreground = B("#5B6980"), FontFamily = new FontFamily("Consolas"), FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
            head.Children.Add(new TextBlock { Text = count + (count == 1 ? " VM" : " VMs"), Foreground = B("#8A98AC"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10,0,0,0) });
            stack.Children.Add(head);

            if (ramLine != null)
                stack.Children.Add(new TextBlock { Text = ramLine, Foreground = ramOver ? B("#FF5A5A") : B("#8A98AC"), FontFamily = new FontFamily("Consolas"),
                    FontSize = 11.5, FontWeight = ramOver ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0,7,0,0) });

            var track = new Border { Height = 7, CornerRadius = new CornerRadius(4), Background = B("#0B0F17"), BorderBrush = B("#2A3648"), BorderThickness = new Thickness(1),
                                     Margin = new Thickness(0,9,0,8), ClipToBounds = true };
            var grid = new Grid();
            double used = Math.Max(0, Math.Min(100, pct));
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(used, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - used, GridUnitType.Star) });
            var fill = new Border { CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(over ? (Color)ColorConverter.ConvertFromString("#FF5A5A") : col) };
            Grid.SetColumn(fill, 0); grid.Children.Add(fill);
            track.Child = grid;
            stack.Children.Add(track);

            var foot = new DockPanel { LastChildFill = false };
            var size = new TextBlock { Text = ((int)Math.Round(gb)) + " GB", Foreground = over ? B("#FF5A5A") : B("#8A98AC"), FontFamily = new FontFamily("Consolas"), FontSize = 11.5, FontWeight = over ? FontWeights.SemiBold : FontWeights.Normal };
            DockPanel.SetDock(size, Dock.Left);
            var status = new TextBlock { Text = meta, Foreground = B("#5B6980"), FontFamily = new FontFamily("Consolas"), FontSize = 11.5, Margin = new Thickness(8,0,0,0), TextTrimming = TextTrimming.CharacterEllipsis };
            DockPanel.SetDock(status, Dock.Right);
            foot.Children.Add(size); foot.Children.Add(status);
            stack.Children.Add(foot);

            card.Child = stack;
            return card;
        }
    }
}
