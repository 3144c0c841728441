using System.Windows;

namespace TalneVio.App;

internal partial class LauncherSettingsWindow : Window
{
}
