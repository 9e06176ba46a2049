// Stand-in for Application.SetHighDpiMode and HighDpiMode, .NET 5+ Windows Forms members that net48
// lacks and that no served package supplies. Mono has no DPI modes, so nothing is set and the call
// answers false, as it does where a mode cannot be changed.
namespace System.Windows.Forms;

public enum HighDpiMode
{
    SystemAware = 1
}

public static class ApplicationHighDpiExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
