using System.IO.Ports;
using System.Windows.Controls;
using WF6000MultiDownLoader.ViewModel;

namespace WF6000MultiDownLoader.View
{
    /// <summary>
    /// Panel of one port; its DataContext is the port's UCDownLoadViewModel, which writes the
    /// progress bar that this panel hands it.
    /// </summary>
    public partial class UCDownLoad : UserControl
    {
        public UCDownLoad()
        {
            InitializeComponent();
            xPorts.ItemsSource = SerialPort.GetPortNames();
            DataContextChanged += (sender, e) =>
            {
                if (e.NewValue is UCDownLoadViewModel vm)
                    vm.xProgressbar = xProgressbar;
            };
        }
    }
}
