using System.Windows;

namespace TorleRel
{
    /// <summary>The start: App.xaml opens MainWindow.</summary>
    public partial class App : Application
    {
    }
}
