/*
 * Shows a login and password in two text fields and lets the user copy either one to the
 * clipboard. Each copy records the value and restarts a one-minute timer. When the timer fires, it
 * clears the clipboard only if the clipboard still holds that same text. Closing the window
 * empties both fields.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace TalneVio.App;

internal sealed partial class MinecraftCredentialsWindow : Window
{
    private string? _lastCopied;
    private readonly DispatcherTimer _clipboardTimer;
    public MinecraftCredentialsWindow(string login, string password)
    {
        _clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        InitializeComponent();
        LoginValue.Text = login;
        PasswordValue.Text = password;
        _clipboardTimer.Tick += (_, _) =>
        {
            _clipboardTimer.Stop();
            try
            {
                // Comparing against the recorded value stops the timer from wiping text the user
                // copied from elsewhere after using this window.
                if (_lastCopied != null && Clipboard.ContainsText() && Clipboard.GetText() == _lastCopied)
                {
                    Clipboard.Clear();
                }
            }
            catch (ExternalException)
            {
            }

            // The recorded value is reset even if the clipboard check threw, so a later tick has
            // nothing to match.
            _lastCopied = null;
        };
        Closed += (_, _) =>
        {
            LoginValue.Clear();
            PasswordValue.Clear();
        };
    }

    private void CopyLogin_Click(object sender, RoutedEventArgs e) => Copy(LoginValue.Text, "Skopiowano login.");
    private void CopyPassword_Click(object sender, RoutedEventArgs e) => Copy(PasswordValue.Text, "Skopiowano hasło.");
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Copy(string value, string confirmation)
    {
        try
        {
            Clipboard.SetText(value);
            _lastCopied = value;
            // Stopping before starting restarts the countdown, so every copy gets a full minute.
            _clipboardTimer.Stop();
            _clipboardTimer.Start();
            CopyStatusText.Text = confirmation;
        }
        catch (ExternalException)
        {
            // Clipboard access can fail while another process holds it open; the window reports
            // the failure instead of crashing.
            CopyStatusText.Text = "Nie udało się skopiować danych. Spróbuj ponownie.";
        }
    }
}
