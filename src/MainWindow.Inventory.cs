/*
 * Turns VM objects returned by a PowerShell engine into VmRow entries and shows them in the
 * assessment list. ConnectSource builds a credential and argument dictionary from the source
 * fields and awaits Invoke-BravevanConnect on _host. It maps each returned PSObject with MapRow,
 * which reads properties through PropText and PropList, then passes the rows to PopulateAssess. On
 * failure it sorts the message into a bad login, an unreachable host or another error, then
 * disposes _host and sets it to null. Small holder classes for queue items, migration records and
 * placement targets are declared here too.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Language;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace TorleRel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static readonly, so ResolveLogPath runs once per type and every window shares the same
        /// path.
        /// </summary>
        private static readonly string _logFile = ResolveLogPath();

        private sealed class QueueItem
        {
            public string Name;
            public ProgressBar Pb;
            public TextBlock St;
            public VmRow Row;
            public bool Done;
            public int IntegrityPassed, IntegrityOther;
            public Button RollBtn;
        }

        private sealed class MigrationRecord
        {
            public string Name; public VmRow Src; public string Status, Error;
            /// <summary>
            /// Duration is zero rather than negative when End is not after Start, for example while
            /// End still holds its default value.
            /// </summary>
            public DateTime Start, End; public TimeSpan Duration { get { return (End > Start) ? (End - Start) : TimeSpan.Zero; } }
            public bool HasTarget; public string TgtState, TgtNic, TgtSwitch, TgtSecureBoot, TgtVhdx, VhdxFormat;
            public int TgtGen, TgtCpu, TgtDataDisks;
            public int IntegrityPassed, IntegrityOther;
            public int TgtMemMB;
            /// <summary>
            /// Initialized inline, so a new record never has a null NetMap.
            /// </summary>
            public Dictionary<string, string> NetMap = new Dictionary<string, string>();
        }

        private sealed class PlacementTarget
        {
            public string Id, Primary, Sub, ColorHex;
            public long FreeBytes; public bool HasCapacity;
            /// <summary>
            /// Both start at -1, a value no real memory figure can take, rather than 0.
            /// </summary>
            public double MemFreeGB = -1, MemTotalGB = -1;
        }
        private sealed class CsvSpace { public string Path; public double FreeGB, SizeGB; }
        private static readonly string[] _placeColors = { "#2FD6EE", "#8E9DFF", "#46E3C4", "#F0A52A", "#FF8A3A", "#5EE39B", "#C98BFF", "#4EA8FF" };

        private double QueueItemWriteGB(QueueItem q) { return VmDiskWriteGB(q.Row); }

        /// <summary>
        /// Yields "" for a missing property or a null value, so callers can TryParse or display the
        /// result without null checks.
        /// </summary>
        private static string PropText(PSObject o, string n) { PSPropertyInfo p = o.Properties[n]; object v = (p == null) ? null : p.Value; return (v == null) ? "" : v.ToString(); }

        /// <summary>
        /// Appends one paragraph: the key in the dim brush plus two spaces, then the value in vb
        /// or, when vb is null, a default light colour.
        /// </summary>
        private void AddInfoLine(RichTextBox rtb, string k, string v, Brush vb = null) { Paragraph pp = new Paragraph(); pp.Margin = new Thickness(0, 3, 0, 3); pp.Inlines.Add(new Run(k + "  ") { Foreground = bDim }); pp.Inlines.Add(new Run(v) { Foreground = ((vb == null) ? B("#E7EDF5") : vb) }); rtb.Document.Blocks.Add(pp); }

        /// <summary>A VmRow from the engine's VM object; its properties carry VmRow's names.</summary>
        private static VmRow MapRow(PSObject o)
        {
            double d; int n;
            var r = new VmRow
            {
                Name = PropText(o, "Name"), Os = PropText(o, "Os"), Firmware = PropText(o, "Firmware"),
                Controller = PropText(o, "Controller"), Disk = PropText(o, "Disk"), Tools = PropText(o, "Tools"),
                Readiness = PropText(o, "Readiness"), Reason = PropText(o, "Reason"), State = PropText(o, "State"),
                DiskFiles = PropList(o, "DiskFiles"), SourceNetworks = PropList(o, "SourceNetworks"),
            };
            // A failed parse, including the "" from a missing property, leaves the VmRow default
            // in place.
            if (double.TryParse(PropText(o, "SizeGB"), out d)) r.SizeGB = d;
            if (double.TryParse(PropText(o, "ActualGB"), out d)) r.ActualGB = d;
            if (double.TryParse(PropText(o, "MemGB"), out d)) r.MemGB = d;
            if (int.TryParse(PropText(o, "Cpu"), out n)) r.Cpu = n;
            // Falls back to generation 1 when TargetGen is missing or not numeric: "" gives 1 and
            // "2" gives 2.
            r.TargetGen = int.TryParse(PropText(o, "TargetGen"), out n) ? n : 1;
            return r;
        }

        /// <summary>A string array property: a single string, an array or nothing (empty).</summary>
        private static string[] PropList(PSObject o, string n)
        {
            PSPropertyInfo p = o.Properties[n];
            object v = (p == null) ? null : p.Value;
            // Unwraps a PSObject so that the underlying array or string is tested below.
            if (v is PSObject) v = ((PSObject)v).BaseObject;
            if (v == null) return new string[0];
            // Strings are handled before the IEnumerable check because a string is itself
            // enumerable; otherwise "abc" would become three one-letter entries.
            if (v is string) return string.IsNullOrWhiteSpace((string)v) ? new string[0] : new[] { (string)v };
            var list = new List<string>();
            var e = v as System.Collections.IEnumerable;
            // Null and blank items are dropped. A value that is neither a string nor enumerable
            // yields an empty array.
            if (e != null) foreach (var item in e) { string s = item == null ? null : item.ToString(); if (!string.IsNullOrWhiteSpace(s)) list.Add(s); }
            return list.ToArray();
        }

        /// <summary>Fills the assessment list; Blocked rows start unselected.</summary>
        private void PopulateAssess(List<VmRow> rows, string source)
        {
            // Clearing first makes a new connect replace the list instead of appending to it.
            _rows.Clear();
            foreach (var r in rows)
            {
                // Any readiness other than Ready or Warning, including Blocked or an empty string,
                // is shown in red.
                string hex = r.Readiness == "Ready" ? "#34D07F" : r.Readiness == "Warning" ? "#F0A52A" : "#FF5A5A";
                r.DotBrush = B(hex); r.TextBrush = B(hex);
                r.GlowColor = (Color)ColorConverter.ConvertFromString(hex);
                // Only Blocked rows start unselected; Warning and unrecognised values start
                // selected.
                r.Sel = r.Readiness != "Blocked";
                _rows.Add(r);
            }
            assessList.ItemsSource = _rows;
            // Three rows from host1 read "3 VMs from host1", and one row reads "1 VM from host1".
            assessHead.Text = rows.Count == 0 ? "No inventory yet - connect or scan on step 1"
                : rows.Count + (rows.Count == 1 ? " VM" : " VMs") + " from " + source;
        }

        /// <summary>
        /// ConnectSource matches these case-insensitively as substrings of the error message.
        /// </summary>
        private static readonly string[] _hostNotFoundMarkers =
        {
            "404", "no such host", "dial tcp", "no connection could be made", "actively refused",
            "connection refused", "no route to host", "i/o timeout", "timed out", "server misbehaving"
        };

        /// <summary>
        /// Async void, so every exception must be caught here; the button stays disabled until the
        /// finally block runs.
        /// </summary>
        private async void ConnectSource(bool advanceOnSuccess)
        {
            try
            {
                btnConnect.IsEnabled = false;
                EnsureHost();
                connState.Foreground = B("#8A98AC");
                connState.Text = "connecting to " + srcHost.Text.Trim() + " ...";
                authGlyph.Visibility = Visibility.Collapsed;
                statusDot.Visibility = Visibility.Visible;

                PSCredential cred = new PSCredential(srcUser.Text.Trim(), srcPass.SecurePassword);
                int parsedPort;
                // A blank or non-numeric port falls back to 443.
                int port = int.TryParse(srcPort.Text.Trim(), out parsedPort) ? parsedPort : 443;
                Dictionary<string, object> args = new Dictionary<string, object>
                {
                    { "Server", srcHost.Text.Trim() },
                    { "Port", port },
                    { "Credential", cred }
                };

                Collection<PSObject> found = await _host.InvokeAsync("Invoke-BravevanConnect", args, OnEngineLog);
                List<VmRow> rows = found.Select(MapRow).ToList();
                // With no VMs it returns early, so the list and _connected keep their previous
                // values.
                if (rows.Count == 0)
                {
                    connState.Text = "connected - no VMs found";
                    return;
                }

                PopulateAssess(rows, srcHost.Text.Trim());
                _connected = true;
                connState.Foreground = B("#34D07F");
                connState.Text = "✔ Connected  ·  " + rows.Count + " VMs discovered  ·  click Review Assessment";
                btnConnect.Content = "Review Assessment ▸";
                LoadHvInfo(false);
                if (advanceOnSuccess) Go(2);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when one exists, because it is the
                // one tested for the markers below.
                string msg = (ex.InnerException != null) ? ex.InnerException.Message : ex.Message;
                bool badLogin = msg.IndexOf("incorrect user name or password", StringComparison.OrdinalIgnoreCase) >= 0
                             || msg.IndexOf("Cannot complete login", StringComparison.OrdinalIgnoreCase) >= 0;
                // Evaluated only when the login check fails, so a message matching both is
                // reported as a bad login.
                bool hostMissing = !badLogin && _hostNotFoundMarkers.Any(m => msg.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);

                connState.Foreground = B("#FF5A5A");
                if (badLogin || hostMissing)
                {
                    statusDot.Visibility = Visibility.Collapsed;
                    authGlyph.Visibility = Visibility.Visible;
                    connState.Text = badLogin ? "Invalid username or password" : "Host not detected — check the IP or hostname";
                }
                else
                {
                    connState.Text = "connect failed: " + CleanErr(msg) + "  —  check the host / credentials, then click Assess Inventory to retry.";
                }
                _connected = false;
                // Errors from Dispose are swallowed so that the connect failure stays the reported
                // error.
                try { if (_host != null) _host.Dispose(); } catch { }
                _host = null;
            }
            finally
            {
                // Runs on every path, including the early return for zero VMs.
                btnConnect.IsEnabled = true;
            }
        }
    }
}
