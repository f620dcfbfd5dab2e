// Compile-only stand-in for the code the XAML compiler generates from Talvivex/src/App.xaml.
// The XAML compiler runs only on Windows, where the real InitializeComponent is generated and
// this file is left out of the build; off Windows the app is compiled, never run.
namespace Talvivex;

public sealed partial class TalvivexApplication
{
    private void InitializeComponent() =>
        throw new System.PlatformNotSupportedException("App.xaml is compiled only on Windows.");
}
