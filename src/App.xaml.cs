using System.Windows;

namespace WF6000MultiDownLoader
{
    public partial class App : Application
    {
    }
}
