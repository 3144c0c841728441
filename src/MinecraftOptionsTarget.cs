/*
 * Names a file location that a repair of the given kind targets.
 */
using TalneVio.App.Core;

namespace TalneVio.App;

internal sealed record MinecraftOptionsTarget(
    MinecraftRepairKind Kind,
    string DisplayName,
    string Path);
