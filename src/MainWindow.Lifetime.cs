/*
 * Manages how the main window shuts down and what its periodic timers do. Closing is held back in
 * two cases. While an MCreator install runs, the close is cancelled, that operation's cancellation
 * is requested and a flag records the close. In school mode, the close is cancelled until
 * CloseSchoolWindowAsync ends the school session and posts Close again, which then passes because
 * _schoolCloseCompleted is set. Timer ticks expire statuses, drop stale App Inventor credentials
 * and refresh the candidate session. Window_Closed stops the timers, cancels the shared lifetime
 * token and disposes the services.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalneVio.App.Core;
using IoPath = System.IO.Path;

namespace TalneVio.App;

public partial class MainWindow : Window
{
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_mcreatorInstalling)
        {
            e.Cancel = true;
            _closeAfterMCreator = true;
            _mcreatorCancellation?.Cancel();
            using (BeginStatus("MCreatorButton"))
            {
                SetStatus("Kończenie operacji MCreator przed zamknięciem aplikacji. Zakończ lub anuluj otwarty deinstalator.", false, false);
            }
            return;
        }

        CloseAppInventorCredentials();
        // Non-school sessions, and the second Close posted after the school close finishes, fall
        // through here and let the window close.
        if (_schoolCloseCompleted || _candidateAuth?.SchoolMode != true)
        {
            return;
        }

        e.Cancel = true;
        // A repeated close request while the school close is still running stays cancelled and
        // starts no second close.
        if (_schoolCloseInProgress)
        {
            return;
        }

        _schoolCloseInProgress = true;
        _authBusy = true;
        CloseSchoolWindowAsync();
    }

    private async void CloseSchoolWindowAsync()
    {
        try
        {
            // The session close is started before _lifetime is cancelled and the group drive
            // disconnected, and only awaited after both steps.
            var close = _candidateAuth.CloseSchoolSessionAsync();
            _lifetime.Cancel();
            _groupDrive.Disconnect();
            await close;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
        }
        finally
        {
            // This is set even when the close failed with an I/O, access or cancellation error, so
            // the posted Close is not cancelled again and the window can shut.
            _schoolCloseCompleted = true;
            _ = Dispatcher.BeginInvoke(Close);
        }
    }

    private async void ExpiryTimer_Tick(object? sender, EventArgs e)
    {
        ExpireStatuses();
        // Credentials are dropped when there is no session or the session generation differs from
        // the one they were issued under, e.g. generation 3 against a stored 2.
        if (_candidateAuth?.HasSession != true
            || _candidateAuth.SessionGeneration != _appInventorCredentialsGeneration)
        {
            CloseAppInventorCredentials();
        }
        await CheckSchoolSessionExpiryAsync();
    }

    private async void SchoolRefreshTimer_Tick(object? sender, EventArgs e) => await RestoreCandidateSessionAsync();
    private async void SchoolUpdateTimer_Tick(object? sender, EventArgs e) => await CheckSchoolUpdateAsync();

    private async void ProfileRefreshTimer_Tick(object? sender, EventArgs e)
    {
        await CheckSchoolSessionExpiryAsync();
        if (_schoolCloseInProgress)
        {
            return;
        }
        // Restores run at most once per five minutes since the last recorded attempt: a tick 4
        // minutes after it skips, one 5 minutes after restores.
        if (DateTimeOffset.UtcNow - _lastProfileRefreshAttempt >= TimeSpan.FromMinutes(5))
        {
            await RestoreCandidateSessionAsync();
        }
    }

    private void Window_PreviewMouseWheel(object? sender, EventArgs e) => FitToWorkArea();
    private void OverlayLayout_Changed(object sender, SizeChangedEventArgs e) => ScheduleProportionalFit();
    private void CardsScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e) => ScheduleProportionalFit();
    private void AllToolsToggle_CheckedChanged(object sender, RoutedEventArgs e)
    {
        _showAllTools = AllToolsToggle.IsChecked == true;
        RefreshToolLayout(_lessonDataLive);
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemPowerModeChanged;
        _statusExpiryTimer.Stop();
        _profileRefreshTimer.Stop();
        _schoolUpdateTimer.Stop();
        _schoolRefreshTimer.Stop();
        CloseAppInventorCredentials();
        // Cancelling before Dispose lets work observing the token see the cancellation before its
        // source is disposed.
        _lifetime.Cancel();
        _lifetime.Dispose();
        _runtime.Dispose();
        _telemetryHttp.Dispose();
        _candidateAuth?.Dispose();
        _assetHttp.Dispose();
        _groupDrive.Disconnect();
        _robloxStudio.Dispose();
        _anyDesk.Dispose();
        _learningEnvironment.Dispose();
        _mcreator.Dispose();
        RecentBrowserLaunchService.StopTracking();
    }

    private sealed record TelemetryInstallationState(int SchemaVersion, string LauncherVersion);
    private sealed record OperationStatus(
        string Message,
        bool IsError,
        bool IsActive,
        double? Progress,
        DateTimeOffset UpdatedAt,
        DateTimeOffset? ExpiresAt);

    /// <summary>
    /// On dispose, the AsyncLocal status context is put back to the value it had before the scope,
    /// so nested BeginStatus scopes unwind in order.
    /// </summary>
    private sealed class StatusScope(AsyncLocal<string?> context, string? previous) : IDisposable
    {
        public void Dispose() => context.Value = previous;
    }
}
