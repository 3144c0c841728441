namespace TalneVio.App;

/// <summary>
/// Result of Minecraft discovery. ExecutablePath is null for a Store-only installation.
/// </summary>
internal sealed record MinecraftInstallation(
    MinecraftInstallationKind Kind,
    string? ExecutablePath,
    bool DesktopInstalled,
    bool StoreInstalled)
{
    public bool IsInstalled => Kind is not MinecraftInstallationKind.None;

    /// <summary>
    /// Drops the Store flag, keeping <see cref="IsInstalled"/> and <see cref="Kind"/>
    /// consistent with the flags.
    /// </summary>
    public MinecraftInstallation WithoutStore()
    {
        // Without the desktop edition nothing remains, so the result becomes None with no
        // executable path.
        if (!DesktopInstalled)
        {
            return new MinecraftInstallation(
                MinecraftInstallationKind.None,
                ExecutablePath: null,
                DesktopInstalled: false,
                StoreInstalled: false);
        }

        // Desktop wins as Kind whenever it is present, whatever the Store flag.
        return new MinecraftInstallation(
            MinecraftInstallationKind.Desktop,
            ExecutablePath,
            DesktopInstalled: true,
            StoreInstalled: false);
    }

    /// <summary>
    /// Sets the Store flag while keeping the desktop edition intact.
    /// Kind and flags are always recomputed together.
    /// </summary>
    public MinecraftInstallation WithStorePresence(bool storeInstalled) =>
        storeInstalled ? WithStore() : WithoutStore();

    private MinecraftInstallation WithStore()
    {
        // Store-only installs never carry an executable path.
        if (!DesktopInstalled)
        {
            return new MinecraftInstallation(
                MinecraftInstallationKind.Store,
                ExecutablePath: null,
                DesktopInstalled: false,
                StoreInstalled: true);
        }

        // With both editions, Kind stays Desktop and the desktop executable path is kept.
        return new MinecraftInstallation(
            MinecraftInstallationKind.Desktop,
            ExecutablePath,
            DesktopInstalled: true,
            StoreInstalled: true);
    }
}

/// <summary>Desktop wins over Store whenever both editions are present.</summary>
internal enum MinecraftInstallationKind
{
    None,
    Desktop,
    Store,
}
