// Stands in for the MahApps.Metro package, which the NuGet registry here does not serve.
// The windows derive from MetroWindow and call no member of its own, so it is a plain Window.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
