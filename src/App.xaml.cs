using Microsoft.Win32.TaskScheduler;
using System.Windows;
using System.Windows.Controls;
using System.Security.Principal;
using System.Net.Http;
using static System.Net.WebRequestMethods;
using System.Security.AccessControl;
using System.Windows.Media.TextFormatting;
using MOST_install;

namespace MOST_install
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
