using System.Windows;

namespace JalriVex
{
    /// <summary>
    /// Starts MainWindow through StartupUri in App.xaml.
    /// </summary>
    public partial class App : Application
    {
    }
}
