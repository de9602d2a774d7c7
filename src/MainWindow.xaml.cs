using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalriVex
{
    /// <summary>
    /// The view only joins the view model to the window; the work is all in MainWindowViewModel.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel = new MainWindowViewModel();

        public MainWindow()
        {
            InitializeComponent();
            _viewModel.Window = this;
            _viewModel.InitCommandBindings(this);
            DataContext = _viewModel;
            Loaded += _viewModel.Window_Loaded;
            Closing += _viewModel.Window_Closing;
        }

        /// <summary>
        /// A click on a stored waveform loads it into the sliders before the list box selects it.
        /// </summary>
        private void WaveFormListBoxItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _viewModel.ListBoxPreviewMouseDownToSelectHandler(sender, e);
        }

        /// <summary>
        /// A ComboBox has no command, so the chosen name is sent to PlaybackDeviceSelectCommand here.
        /// </summary>
        private void DeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MainWindowViewModel.PlaybackDeviceSelectCommand.Execute(DeviceComboBox.SelectedItem, this);
        }
    }
}
