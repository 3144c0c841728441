/*
 * Checks the launcher's shared rules through assertions alone: how OperationGate lets claims block
 * one another and hands out its single installation slot, how ActionAvailabilityPolicy combines
 * its flags, and how WindowsTimeService reads w32time output. The gate tests call methods in order
 * on one gate, so each assertion depends on the claims and releases made before it. The time tests
 * build their input from the NtpClient template and check only the public results.
 */
using TalneVio.App.Core;

namespace TalneVio.App.Tests;

public sealed class ShellTests
{
    [Fact]
    public void AClaimBlocksItsRelatedKeysAndAReleaseFreesOnlyItsOwn()
    {
        var gate = new OperationGate();
        // The main key and both related keys are taken together, so any of the three now counts as
        // claimed.
        Assert.True(gate.TryClaim("MinecraftButton", ["OptimizeButton", "RepairMinecraftButton"]));

        Assert.True(gate.IsClaimed("OptimizeButton"));
        // A key held only as a related key still refuses a new claim with it as the main key.
        Assert.False(gate.TryClaim("OptimizeButton", []));
        // A claim that overlaps in one related key takes none of its keys.
        Assert.False(gate.TryClaim("CodeBuilderButton", ["RepairMinecraftButton"]));
        Assert.False(gate.IsClaimed("CodeBuilderButton"));

        // This independent claim is kept until the end, so the gate still reports activity after
        // the first claim is released.
        Assert.True(gate.TryClaim("VsCodeButton", []));
        // Releasing a key another operation holds as related leaves that claim alone.
        gate.Release("OptimizeButton", [], false);
        Assert.True(gate.IsClaimed("OptimizeButton"));

        // The release passes the same related list as the claim, and that frees all three keys.
        gate.Release("MinecraftButton", ["OptimizeButton", "RepairMinecraftButton"], false);
        Assert.False(gate.IsClaimed("MinecraftButton") || gate.IsClaimed("OptimizeButton") || gate.IsClaimed("RepairMinecraftButton"));
        // Only VsCodeButton's claim is left at this point.
        Assert.True(gate.HasActiveOperations);
        gate.Release("VsCodeButton", [], false);
        Assert.False(gate.HasActiveOperations);
    }

    [Fact]
    public void OneInstallationSlotIsFreedOnlyByItsHolder()
    {
        var gate = new OperationGate();
        // Both claims come first and their results are ignored; the test is about the installation
        // slot, not the keys.
        gate.TryClaim("RobloxStudioButton", []);
        gate.TryClaim("VsCodeButton", []);
        // The slot is single, so the first reservation wins and every later one fails until the
        // holder releases.
        Assert.True(gate.TryReserveInstallation("RobloxStudioButton"));

        Assert.False(gate.TryReserveInstallation("VsCodeButton"));
        // The operation whose reservation failed releases with false and keeps the holder's slot,
        // and even a true from a non-holder does not free it.
        gate.Release("VsCodeButton", [], false);
        Assert.True(gate.InstallationInProgress);
        gate.Release("VsCodeButton", [], true);
        Assert.True(gate.InstallationInProgress);

        // Only the holder releasing with true frees the slot, and the other operation can then
        // reserve it.
        gate.Release("RobloxStudioButton", [], true);
        Assert.False(gate.InstallationInProgress);
        Assert.True(gate.TryReserveInstallation("VsCodeButton"));
    }

    [Fact]
    public void AvailabilityFollowsClaimsInstallationsAndTheCatalog()
    {
        // An installed component stays usable while another one installs; one that needs
        // installing waits.
        Assert.True(ActionAvailabilityPolicy.CanUseInstallableAction(false, true, false, false));
        // This differs from the line above only in the third flag, and that flag alone turns the
        // answer to false.
        Assert.False(ActionAvailabilityPolicy.CanUseInstallableAction(false, true, true, false));
        // With the first flag true and the second false, the action is blocked even though the
        // other flags are false.
        Assert.False(ActionAvailabilityPolicy.CanUseInstallableAction(true, false, false, false));
        // A revoked catalog blocks even what is installed.
        Assert.False(ActionAvailabilityPolicy.CanUseInstallableAction(false, false, false, true));

        // Of the cases tested here, optimizing is allowed only for false then true.
        Assert.True(ActionAvailabilityPolicy.CanOptimizeMinecraft(false, true));
        Assert.False(ActionAvailabilityPolicy.CanOptimizeMinecraft(false, false));
        // Repair is refused for both true,true and false,false.
        Assert.False(ActionAvailabilityPolicy.CanRepairMinecraft(true, true));
        Assert.False(ActionAvailabilityPolicy.CanRepairMinecraft(false, false));
    }

    /// <summary>
    /// The template has placeholders {0} for Enabled, {1} for Type and {2} for NtpServer, laid out
    /// like w32time's provider listing; the second provider block is disabled.
    /// </summary>
    private const string NtpClient = """
        [TimeProviders]

        NtpClient (Local)
        DllName: C:\WINDOWS\system32\w32time.dll (Local)
        Enabled: {0} (Local)
        InputProvider: 1 (Local)
        Type: {1} (Local)
        NtpServer: {2} (Local)

        NtpServer (Local)
        DllName: C:\WINDOWS\system32\w32time.dll (Local)
        Enabled: 0 (Local)
        """;

    [Fact]
    public void TheTimeConfigurationNeedsRepairWhenItCannotKeepTheClock()
    {
        // Format fills the three fields, and Replace makes each line end with CRLF, so the parser
        // is tested against Windows-style lines.
        static string Client(string enabled, string type, string peers)
            => string.Format(NtpClient, enabled, type, peers).Replace("\n", "\r\n");

        // An enabled client of type NTP with a peer list needs no repair when the second argument
        // is false.
        Assert.False(WindowsTimeService.ConfigurationNeedsRepair(Client("1", "NTP", "time.windows.com,0x9"), false));
        // NT5DS with no peers passes only when the second argument is true.
        Assert.False(WindowsTimeService.ConfigurationNeedsRepair(Client("1", "NT5DS", ""), true));
        // Outside a domain there is no hierarchy to follow.
        Assert.True(WindowsTimeService.ConfigurationNeedsRepair(Client("1", "NT5DS", ""), false));
        // NTP with an empty peer list needs repair.
        Assert.True(WindowsTimeService.ConfigurationNeedsRepair(Client("1", "NTP", ""), false));
        // A NoSync type needs repair even when a peer is listed.
        Assert.True(WindowsTimeService.ConfigurationNeedsRepair(Client("1", "NoSync", "time.windows.com,0x9"), false));
        // Enabled set to 0 needs repair even when type and peers are good.
        Assert.True(WindowsTimeService.ConfigurationNeedsRepair(Client("0", "NTP", "time.windows.com,0x9"), false));
    }

    [Fact]
    public void TheStripchartGivesAnOffsetOrAnErrorCode()
    {
        // A heading line comes before the sample, and the value uses a comma as the decimal mark:
        // -45,2500000 parses to -45.25 seconds, and the code is null.
        Assert.Equal(TimeSpan.FromSeconds(-45.25), WindowsTimeService.ParseOffset("Śledzenie time.windows.com.\r\n10:15:02, -45,2500000s\r\n", out var none));
        Assert.Null(none);
        // An AM time, an explicit plus sign and a dot as the decimal mark still give 0.0123456
        // seconds.
        Assert.Equal(TimeSpan.FromSeconds(0.0123456), WindowsTimeService.ParseOffset("10:15:02 AM, +00.0123456s\r\n", out _));

        // An error sample gives no offset; its code is W32TM_ followed by the hex digits in upper
        // case without 0x.
        Assert.Null(WindowsTimeService.ParseOffset("10:15:02, error: 0x800705b4\r\n", out var code));
        Assert.Equal("W32TM_800705B4", code);
    }
}
