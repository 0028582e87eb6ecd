using System.Windows;

namespace ProMicroSimhubStandardLedDriverUtility
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
