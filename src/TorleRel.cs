/*
 * Defines a row model for a list of virtual machines and a two-state license mode. VmRow holds
 * each machine's descriptive, sizing, network and display fields. Only Sel and Target raise
 * PropertyChanged, so a bound view sees later changes to those two alone. The other properties are
 * plain auto-properties that a binding reads only when it first evaluates them.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TorleRel
{
    public class VmRow : INotifyPropertyChanged
    {
        private bool _sel;
        /// <summary>
        /// The setter raises the change event on every assignment, even when the value is the same.
        /// </summary>
        public bool Sel { get { return _sel; } set { _sel = value; OnPropertyChanged("Sel"); } }
        public string Name { get; set; }
        public string Os { get; set; }
        public string Firmware { get; set; }
        public string Controller { get; set; }
        public string Disk { get; set; }
        public string Tools { get; set; }
        public string Readiness { get; set; }
        public double SizeGB { get; set; }
        public double ActualGB { get; set; }
        public string Reason { get; set; }
        public int TargetGen { get; set; }
        /// <summary>
        /// A null assignment is stored as an empty string, so Target is never null, matching the
        /// field's initial value.
        /// </summary>
        public string Target { get { return _target; } set { _target = value ?? ""; OnPropertyChanged("Target"); } }
        private string _target = "";
        public string State { get; set; }
        public string[] DiskFiles { get; set; }

        public int Cpu { get; set; }

        public double MemGB { get; set; }

        public string[] SourceNetworks { get; set; }

        public Brush DotBrush { get; set; }
        public Color GlowColor { get; set; }
        public Brush TextBrush { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The event is raised only when at least one handler is attached.
        /// </summary>
        private void OnPropertyChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    enum LicMode { Trial, Licensed }
}
