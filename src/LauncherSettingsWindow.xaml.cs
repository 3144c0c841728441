using System.Windows;

namespace TalneVio.App;

internal partial class LauncherSettingsWindow : Window
{
    public LauncherSettings Result { get; private set; }
    public LauncherSettingsWindow(Window owner, LauncherSettings current)
    {
        Owner = owner; Result = current;
        InitializeComponent();
        RobloxCheck.IsChecked = current.ApplyRobloxSettings;
        VsCodeCheck.IsChecked = current.ApplyVsCodeSettings;
        MinecraftCheck.IsChecked = current.OptimizeMinecraftOnLaunch;
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Save_Click(object sender, RoutedEventArgs e) { Result = Result with { ApplyRobloxSettings = RobloxCheck.IsChecked == true, ApplyVsCodeSettings = VsCodeCheck.IsChecked == true, OptimizeMinecraftOnLaunch = MinecraftCheck.IsChecked == true }; DialogResult = true; }
}
