using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using WF6000MultiDownLoader.Model;
using WF6000MultiDownLoader.ViewModel;

namespace WF6000MultiDownLoader
{
    /// <summary>
    /// Holds the run settings that all port panels share, the four panels and the run log.
    /// </summary>
    public partial class MainWindow : Window
    {
        private SettingInfo _Si = new SettingInfo { BaudRate = 115200 };
        private List<UCDownLoadViewModel> _panels = new List<UCDownLoadViewModel>();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _Si;

            for (int i = 0; i < 4; i++)
            {
                UCDownLoadViewModel vm = new UCDownLoadViewModel(i, _Si);
                vm.UpdateDone += (sender, text) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    xLog.Items.Add(string.Format("{0} {1}", vm.COMPortName, text));
                }));
                _panels.Add(vm);
            }
            xPanels.ItemsSource = _panels;
        }

        private void FirmwareBtnClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            if (dialog.ShowDialog(this) == true)
            {
                _Si.FWImage = File.ReadAllBytes(dialog.FileName);
                xFirmwarePath.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// With the main window as sender, each panel leaves itself alone when it has no port or
        /// is already downloading.
        /// </summary>
        private void StartAllBtnClick(object sender, RoutedEventArgs e)
        {
            foreach (UCDownLoadViewModel vm in _panels)
                vm.StartBtnCommand.Execute(this);
        }
    }
}
