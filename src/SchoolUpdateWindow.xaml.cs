using System.Windows;

namespace TalneVio.App;

/// <summary>Offers the restart into a ready school update; true from ShowDialog means "restart now".</summary>
internal sealed partial class SchoolUpdateWindow : Window
{
    public SchoolUpdateWindow() => InitializeComponent();

    private void Restart_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
