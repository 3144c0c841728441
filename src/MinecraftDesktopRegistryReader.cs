/*
 * Read scans the 64-bit view first and then the 32-bit view, appending to one shared list. Each
 * uninstall subkey yields a registration whose display name, publisher and install location may
 * each be null. The result is marked complete only when neither view lost a subkey to an access or
 * I/O failure. Errors from opening the base key or listing subkeys are not caught here and reach
 * the caller.
 */
using TalneVio.App.Core;
using Microsoft.Win32;

namespace TalneVio.App;

/// <summary>
/// Enumerates the Windows Installer's per-machine uninstall registrations for both the
/// native 64-bit and WOW 32-bit views. Discovery is read-only and contains no install or
/// network operation.
/// </summary>
internal sealed class MinecraftDesktopRegistryReader
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public ReadResult Read()
    {
        var registrations = new List<MinecraftDesktopRegistration>();
        bool native64 = ReadView(RegistryView.Registry64, registrations);
        bool wow32 = ReadView(RegistryView.Registry32, registrations);
        return new ReadResult(registrations, native64 && wow32);
    }

    private static bool ReadView(
        RegistryView view,
        ICollection<MinecraftDesktopRegistration> registrations)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using RegistryKey? root = baseKey.OpenSubKey(UninstallKey, writable: false);
        // A view with no uninstall key has nothing to read, so it counts as complete rather than
        // failed.
        if (root is null) return true;

        bool complete = true;
        foreach (string name in root.GetSubKeyNames())
        {
            try
            {
                using RegistryKey? product = root.OpenSubKey(name, writable: false);
                // A subkey that disappears between listing and opening returns null and is skipped
                // without marking the view incomplete.
                if (product is null) continue;
                // The as-string casts turn missing or non-string values, such as DWORDs, into
                // null.
                registrations.Add(new MinecraftDesktopRegistration(
                    product.GetValue("DisplayName") as string,
                    product.GetValue("Publisher") as string,
                    product.GetValue("InstallLocation") as string));
            }
            catch (Exception exception) when (
                exception is System.Security.SecurityException or
                UnauthorizedAccessException or
                IOException)
            {
                // One unreadable subkey flags the view as incomplete, but the loop still reads the
                // remaining subkeys.
                complete = false;
            }
        }

        return complete;
    }

    internal sealed record ReadResult(
        IReadOnlyList<MinecraftDesktopRegistration> Registrations,
        bool Complete);
}
