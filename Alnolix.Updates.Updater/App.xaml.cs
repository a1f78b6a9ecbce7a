using Alnolix.Updates;
using System.Windows;
using System.Windows.Interop;

namespace Alnolix.Updates.Updater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
		/// <summary>
		/// Empty: the main window opens through StartupUri in App.xaml.
		/// </summary>
		private void Application_Startup(object sender, StartupEventArgs e)
		{
		}
	}
}
