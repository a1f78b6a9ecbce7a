// Stand-in for Microsoft.Win32.SystemEvents (power events), compiled into the auth libraries only
// when the build is not on Windows; Windows builds use the real package. The event never fires here.
namespace Microsoft.Win32
{
    internal enum PowerModes
    {
        Resume = 1,
        Suspend = 3
    }

    internal class PowerModeChangedEventArgs : System.EventArgs
    {
        public PowerModes Mode { get; }
    }

    internal delegate void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e);

    internal static class SystemEvents
    {
        public static event PowerModeChangedEventHandler PowerModeChanged
        {
            add { }
            remove { }
        }
    }
}
