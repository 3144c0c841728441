using System.Windows;
using TalneVio.App.Core;

namespace TalneVio.App;

/// <summary>
/// The pupil's App Inventor password, shown above the browser once the portal has opened there. It
/// stays on top so the pupil can type it into the page.
/// </summary>
internal sealed partial class AppInventorCredentialsWindow : Window
{
    public AppInventorCredentialsWindow(string password)
    {
        InitializeComponent();
        PasswordValue.Text = password;
        Closed += (_, _) => PasswordValue.Clear();
    }

    /// <summary>Shows the window only if the session it was fetched for is still the same.</summary>
    public async Task ShowAfterBrowserLaunchAsync(CancellationToken cancellationToken, Func<bool> isStillValid)
    {
        await RecentBrowserLaunchService.WaitForBrowserAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (isStillValid()) Show();
        else PasswordValue.Clear();
    }

    /// <summary>
    /// Closing an owned window hands the focus back to its owner; without the owner the launcher
    /// stays where it is and the browser keeps the focus.
    /// </summary>
    public void CloseWithoutOwnerActivation()
    {
        Owner = null;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseWithoutOwnerActivation();
}
