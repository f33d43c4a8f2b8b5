/*
 * Result of an update install attempt, with its message and relaunch flag.
 */
namespace Dalrenor.App.Services;

public sealed record UpdateInstallOutcome(
    bool Installed,
    string Message,
    bool RelaunchScheduled = false);
